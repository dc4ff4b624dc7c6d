using System.Windows;

namespace Rendering
{
    /// <summary>
    /// 矢量文档（DXF / PLT / SVG）与画布之间的映射：Scale = 每个图纸单位合多少画布单位，
    /// (OriginX, OriginY) 是画布左上角对应的图纸坐标；图纸 Y 向上，画布 Y 向下。
    /// </summary>
    internal sealed class CanvasTransform
    {
        public double Scale = 1.0;
        public double OriginX;
        public double OriginY;
        public double CanvasW;
        public double CanvasH;

        /// <summary>画布坐标 → 图纸坐标。</summary>
        public Point ToWorld(double x, double y)
        {
            double s = Scale > 0 ? Scale : 1.0;
            return new Point(OriginX + x / s, OriginY - y / s);
        }

        /// <summary>图纸坐标 → 画布坐标。</summary>
        public Point ToCanvas(double x, double y)
        {
            double s = Scale > 0 ? Scale : 1.0;
            return new Point((x - OriginX) * s, (OriginY - y) * s);
        }
    }
}
