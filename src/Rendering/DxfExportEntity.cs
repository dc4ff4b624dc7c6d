/*
 * One DXF entity to be written, held as a plain bag of public fields. DxfWriter reads only the
 * fields that the case for Kind uses, and RoundTripVerifier compares those same fields with what
 * is parsed back. Fields that Kind does not use are ignored.
 */
using System.Collections.Generic;

namespace Rendering
{
    /// <summary>要写出到 DXF 的一个实体：按 Kind 取用其中对应的字段。</summary>
    internal sealed class DxfExportEntity
    {
        public double X;
        public double Y;
        public double EndX;
        public double EndY;
        public bool Closed;
        public double Radius;
        public double MinorRatio;
        public bool MajorAxisVertical;
        public double TextHeight;
        public double RotationDeg;
        public string Kind = "LINE";
        public string Layer = "0";
        /// <summary>多段线顶点或样条控制点，按 x、y 交替存放。</summary>
        public readonly List<double> Points = new List<double>();
        public string Text = "";
        public readonly List<HatchEdge> HatchEdges = new List<HatchEdge>();
        public string HatchPattern = "SOLID";
        public bool HatchSolid = true;
        /// <summary>
        /// When HatchRings has entries it replaces HatchEdges. Each ring takes its flag from
        /// HatchRingFlags at the same index, or 1 when that list is shorter.
        /// </summary>
        public readonly List<List<HatchEdge>> HatchRings = new List<List<HatchEdge>>();
        public readonly List<int> HatchRingFlags = new List<int>();
        public string BlockName = "";
        public double ScaleX = 1.0;
        public double ScaleY = 1.0;
        public int SplineDegree = 3;
        public readonly List<double> Knots = new List<double>();
    }
}
