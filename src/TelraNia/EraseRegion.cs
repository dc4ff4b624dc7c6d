/*
 * Defines the geometry types for erase regions and path cutting. EraseShapes maps shape names to
 * EraseShapeKind and back. EraseRegion stores either a normalised box or a vertex list and answers
 * point containment, bounds, outline and rectangle overlap or full-containment queries. Circles
 * and ellipses are approximated by a 96-segment outline for edge tests, and polygon containment
 * and convexity come from EraseCut. PathPrim, SubPath and PathCutResult are plain data holders for
 * path commands and cut results.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace TelraNia
{
    /// <summary>
    /// 擦除区域 / 路径切割的核心类型：擦除形状名与 EraseShapeKind 的双向映射、
    /// EraseRegion 擦除区域、PathPrim/SubPath 路径命令结构、PathCutResult 切割结果。
    /// </summary>
    public static class EraseShapes
    {
        public const string NameRect = "矩形";
        public const string NameCircle = "圆形";
        public const string NameEllipse = "椭圆";
        public const string NamePolygon = "多边形";

        /// <summary>
        /// Any unrecognised or null name maps to Rect, so Of never fails.
        /// </summary>
        public static EraseShapeKind Of(string s)
        {
            if (s == NameCircle) return EraseShapeKind.Circle;
            if (s == NameEllipse) return EraseShapeKind.Ellipse;
            if (s == NamePolygon) return EraseShapeKind.Polygon;
            return EraseShapeKind.Rect;
        }

        /// <summary>
        /// Unknown enum values map to the rectangle name, which mirrors Of.
        /// </summary>
        public static string NameOf(EraseShapeKind k)
        {
            switch (k)
            {
                case EraseShapeKind.Circle: return NameCircle;
                case EraseShapeKind.Ellipse: return NameEllipse;
                case EraseShapeKind.Polygon: return NamePolygon;
                default: return NameRect;
            }
        }
    }

    /// <summary>擦除区域：矩形/圆/椭圆 用 Box(外接矩形)、多边形用 Poly。
    ///
    /// - Bounds 给快速相交测试用的外接矩形；
    /// - Outline 给闭合边界（圆/椭圆取 96 段，多边形即原始顶点）；
    /// - Contains 判定点是否在形状内；
    /// - IntersectsRect/ContainsRectFully 判定矩形与区域的相交 / 完全包含；
    /// - IsConvex 决定 ContainsRectFully 是否需要额外采样点。
    /// </summary>
    public sealed class EraseRegion
    {
        /// <summary>
        /// Each outline step is 2π/96, which is 3.75°.
        /// </summary>
        public const int EllipseSegments = 96;

        public EraseShapeKind Kind;
        public Rect Box;                 // 矩形/圆/椭圆：归一化外接矩形
        public List<Point> Poly;         // Polygon 专属：顶点

        /// <summary>
        /// Rebuilding the rectangle from its two corners gives a Box with non-negative size.
        /// </summary>
        public static EraseRegion MakeBox(Rect r, EraseShapeKind k) { Rect nr = new Rect(r.TopLeft, r.BottomRight); return new EraseRegion { Kind = k, Box = nr }; }
        public static EraseRegion MakePolygon(List<Point> pts) { return new EraseRegion { Kind = EraseShapeKind.Polygon, Poly = pts }; }

        /// <summary>矩形/圆/椭圆 要求外接矩形宽高为正；多边形至少 3 个顶点。</summary>
        public bool IsValid
        {
            get
            {
                // Only the first vertex is checked for NaN.
                if (Kind == EraseShapeKind.Polygon) return Poly != null && Poly.Count >= 3 && !double.IsNaN(Poly[0].X);
                if (Box == Rect.Empty || double.IsNaN(Box.X) || double.IsNaN(Box.Y)) return false;
                return Box.Width > 0 && Box.Height > 0;
            }
        }

        /// <summary>外接矩形；非法区域为 Rect.Empty。</summary>
        public Rect Bounds
        {
            get
            {
                // Box kinds report Empty when invalid, so callers can reject them with one test.
                if (Kind != EraseShapeKind.Polygon) return IsValid ? Box : Rect.Empty;
                if (Poly == null || Poly.Count == 0) return Rect.Empty;
                // For polygons the extremes are scanned directly, without the three-vertex
                // validity check.
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (Point p in Poly)
                {
                    if (p.X < x0) x0 = p.X;
                    if (p.X > x1) x1 = p.X;
                    if (p.Y < y0) y0 = p.Y;
                    if (p.Y > y1) y1 = p.Y;
                }
                return new Rect(x0, y0, x1 - x0, y1 - y0);
            }
        }

        /// <summary>闭合边界顶点列表（末点隐式回接首点）：多边形返回 Poly 副本，矩形 4 角，圆/椭圆 96 段。</summary>
        public List<Point> Outline()
        {
            // Polygons return a copy, so callers can modify the outline without changing Poly.
            if (Kind == EraseShapeKind.Polygon) return Poly != null ? new List<Point>(Poly) : new List<Point>();
            List<Point> list = new List<Point>();
            if (!IsValid) return list;
            if (Kind == EraseShapeKind.Rect)
            {
                list.Add(new Point(Box.Left, Box.Top));
                list.Add(new Point(Box.Right, Box.Top));
                list.Add(new Point(Box.Right, Box.Bottom));
                list.Add(new Point(Box.Left, Box.Bottom));
                return list;
            }
            double cx, cy, rx, ry;
            GetEllipse(out cx, out cy, out rx, out ry);
            for (int i = 0; i < EllipseSegments; i++)
            {
                // Angles run from 0 up to just under 2π; the closing edge back to the first point
                // is implied.
                double a = i * 2.0 * Math.PI / EllipseSegments;
                list.Add(new Point(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a)));
            }
            return list;
        }

        // 椭圆 / 圆：中心 + 半轴（圆取较短边的一半为半径）
        private void GetEllipse(out double cx, out double cy, out double rx, out double ry)
        {
            cx = Box.Left + Box.Width / 2.0;
            cy = Box.Top + Box.Height / 2.0;
            // A circle uses half the shorter side as its radius, centred in the box. For example,
            // a 100×60 box gives radius 30, so a circle leaves part of the box uncovered.
            if (Kind == EraseShapeKind.Circle) { rx = ry = Math.Min(Box.Width, Box.Height) / 2.0; return; }
            rx = Box.Width / 2.0;
            ry = Box.Height / 2.0;
        }

        /// <summary>判定点是否在形状内部（含边界）；非法区域恒 false。</summary>
        public bool Contains(Point p)
        {
            if (!IsValid) return false;
            if (Kind == EraseShapeKind.Rect) return p.X >= Box.Left && p.X <= Box.Right && p.Y >= Box.Top && p.Y <= Box.Bottom;
            if (Kind != EraseShapeKind.Polygon)
            {
                double cx, cy, rx, ry;
                GetEllipse(out cx, out cy, out rx, out ry);
                // Defensive guard; a valid box already has positive half-axes.
                if (rx <= 0 || ry <= 0) return false;
                // Scaling to a unit circle reduces the test to dx²+dy² ≤ 1. For example, for box
                // (0,0,20,10), the point (15,5) gives 0.25, so it is inside.
                double dx = (p.X - cx) / rx;
                double dy = (p.Y - cy) / ry;
                return dx * dx + dy * dy <= 1.0;
            }
            return EraseCut.InsideEvenOdd(Poly, p);
        }

        /// <summary>凸性：矩形/圆/椭圆 有效即为真；多边形由 EraseCut.IsConvex 判定。</summary>
        public bool IsConvex
        {
            get
            {
                // An invalid box is not treated as convex.
                if (Kind != EraseShapeKind.Polygon) return IsValid;
                return EraseCut.IsConvex(Poly);
            }
        }

        /// <summary>矩形 q 与本区域是否相交：外接矩形早筛；矩形区域直接比较；
        /// 其余测角点包含与边相交。</summary>
        public bool IntersectsRect(Rect q)
        {
            if (!IsValid || q.IsEmpty) return false;
            // 外接矩形 早筛
            Rect b = Bounds;
            // The bounds test is conservative for circles, whose box can be wider than the circle
            // itself.
            if (q.Right < b.Left || q.Left > b.Right || q.Bottom < b.Top || q.Top > b.Bottom) return false;
            // For rectangles, touching edges count as intersecting.
            if (Kind == EraseShapeKind.Rect) return !(q.Right < Box.Left || q.Left > Box.Right || q.Bottom < Box.Top || q.Top > Box.Bottom);
            // 算法：(a) 任一 q 角 ∈ R（包含）；(b) 任一 R 顶点 ∈ q（包含）；
            //     (c) R 边与 q 任一边相交。
            if (Contains(q.TopLeft) || Contains(q.TopRight) || Contains(q.BottomLeft) || Contains(q.BottomRight)) return true;
            // Curved shapes use their 96-point outline here, so hits within a sliver near the true
            // curve are approximate.
            List<Point> pts = Outline();
            foreach (Point p in pts) if (q.Contains(p)) return true;
            Point[][] qEdges = new Point[][]
            {
                new Point[] { q.TopLeft, q.TopRight },
                new Point[] { q.TopRight, q.BottomRight },
                new Point[] { q.BottomRight, q.BottomLeft },
                new Point[] { q.BottomLeft, q.TopLeft },
            };
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                Point a = pts[i];
                Point b2 = pts[(i + 1) % n];
                for (int e = 0; e < 4; e++)
                    if (EraseCut.SegmentsCross(a, b2, qEdges[e][0], qEdges[e][1])) return true;
            }
            return false;
        }

        /// <summary>q 4 顶点全部落在 R 内并且 R 凸时，q 完整落在 R 内。
        /// R 非凸时再采样每边 3 个等分点与中心（近似判定）。</summary>
        public bool ContainsRectFully(Rect q)
        {
            if (!IsValid || q.IsEmpty) return false;
            if (!Contains(q.TopLeft)) return false;
            if (!Contains(q.TopRight)) return false;
            if (!Contains(q.BottomLeft)) return false;
            if (!Contains(q.BottomRight)) return false;
            // Convexity makes the four corners sufficient, because the region then contains every
            // segment between two of its points.
            if (IsConvex) return true;   // 凸内 q 角点全包含 → q 完整
            // 降级：每边等分点 + 中心
            for (int k = 1; k < 4; k++)
            {
                // Samples at t = 0.25, 0.5 and 0.75 on each side: twelve points plus the centre,
                // so a narrow notch that falls between samples can go undetected.
                double t = k / 4.0;
                Point mTop = Lerp(q.TopLeft, q.TopRight, t);
                if (!Contains(mTop)) return false;
                Point mR = Lerp(q.TopRight, q.BottomRight, t);
                if (!Contains(mR)) return false;
                Point mB = Lerp(q.BottomRight, q.BottomLeft, t);
                if (!Contains(mB)) return false;
                Point mL = Lerp(q.BottomLeft, q.TopLeft, t);
                if (!Contains(mL)) return false;
            }
            return Contains(new Point(q.Left + q.Width / 2.0, q.Top + q.Height / 2.0));
        }

        private static Point Lerp(Point from, Point to, double t)
        {
            return new Point(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);
        }
    }

    /// <summary>路径命令：类型 + 三个点。</summary>
    public struct PathPrim
    {
        public PathPrimKind Kind;
        public Point FirstPoint;
        public Point SecondPoint;
        public Point ThirdPoint;
        /// <summary>
        /// With one point, all three slots hold that point, so readers of a later slot still get a
        /// defined value.
        /// </summary>
        public PathPrim(PathPrimKind k, Point a) { Kind = k; this.FirstPoint = a; this.SecondPoint = a; this.ThirdPoint = a; }
        public PathPrim(PathPrimKind k, Point a, Point b, Point c) { Kind = k; this.FirstPoint = a; this.SecondPoint = b; this.ThirdPoint = c; }
    }

    /// <summary>子路径：命令序列 + 是否闭合。</summary>
    public sealed class SubPath
    {
        /// <summary>
        /// Read-only reference, but the list itself stays mutable for appending commands.
        /// </summary>
        public readonly List<PathPrim> Prims = new List<PathPrim>();
        public bool Closed;
    }

    /// <summary>路径切割结果：保留的子路径与统计；Fail 为失败原因。</summary>
    public sealed class PathCutResult
    {
        /// <summary>
        /// Fail holds the failure reason; the other fields hold the output paths and counters.
        /// </summary>
        public List<SubPath> Kept;
        public int SubPathsIn;
        public int CurvesFlattened;
        public string Fail;
    }
}
