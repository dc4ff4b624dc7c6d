/*
 * Plain mutable record for one hatch boundary edge with no logic of its own; its defaults describe
 * a counter-clockwise line edge whose minor-to-major ratio is 1.
 */
namespace Rendering
{
    /// <summary>HATCH 边界上的一条边（DXF 组码 72：1 直线、2 圆弧、3 椭圆弧），角度以度存放。</summary>
    internal sealed class HatchEdge
    {
        public int Kind = 1;
        public double StartX;
        public double StartY;
        public double EndX;
        public double EndY;
        public double CenterX;
        public double CenterY;
        public double Radius;
        public double StartDeg;
        public double EndDeg;
        public bool Ccw = true;
        /// <summary>椭圆弧长轴端点（相对圆心）。</summary>
        public double AxisX;
        public double AxisY;
        /// <summary>椭圆弧短长比。</summary>
        public double Ratio = 1.0;
    }
}
