/*
 * Holds one entity read back by the parser as a flat record, and a reader uses only the fields
 * that match Kind. Fields the entity does not use keep their defaults: layer 0, colour 256, unit
 * scales and ratio, a 0 to 360 degree sweep and spline degree 3. Points interleaves x and y, and
 * Knots keeps the spline knot values in file order.
 */
using System.Collections.Generic;

namespace Rendering
{
    /// <summary>读回的 DXF 实体种类。</summary>
    internal enum DxfEntityKind
    {
        Line,
        Polyline,
        Circle,
        Arc,
        Ellipse,
        Text,
        MText,
        Point,
        Hatch,
        Spline,
        Insert
    }

    /// <summary>DxfParser 读回的一个实体：按 Kind 取用其中对应的字段（角度以度存放）。</summary>
    internal sealed class DxfEntity
    {
        public DxfEntityKind Kind;
        public string Layer = "0";
        /// <summary>ACI 颜色号（组码 62）；256 = 随层。</summary>
        public int Color = 256;
        /// <summary>起点 / 圆心 / 插入点。</summary>
        public double X;
        public double Y;
        /// <summary>LINE 终点；TEXT 对齐点。</summary>
        public double X2;
        public double Y2;
        /// <summary>多段线顶点或样条控制点，按 x、y 交替存放。</summary>
        public readonly List<double> Points = new List<double>();
        public bool Closed;
        /// <summary>圆、圆弧半径；椭圆半长轴。</summary>
        public double Radius;
        /// <summary>
        /// Minor axis over major axis for an ellipse; it stays 1.0 when group 40 is absent.
        /// </summary>
        public double MinorRatio = 1.0;
        /// <summary>文字、块引用的旋转角；椭圆长轴方向。</summary>
        public double RotationDeg;
        /// <summary>圆弧起止角；椭圆起止参数（均为度）。</summary>
        public double StartDeg;
        public double EndDeg = 360.0;
        public string Text = "";
        public double TextHeight;
        public readonly List<HatchEdge> HatchEdges = new List<HatchEdge>();
        public string HatchPattern = "";
        public bool HatchSolid;
        public string BlockName = "";
        public double ScaleX = 1.0;
        public double ScaleY = 1.0;
        /// <summary>
        /// Overwritten from group 71 when a SPLINE is read, and forced to 1 for a spline given only
        /// by fit points.
        /// </summary>
        public int SplineDegree = 3;
        public readonly List<double> Knots = new List<double>();
    }
}
