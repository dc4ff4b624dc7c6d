/*
 * Models a polygon area dimension: an outer point ring with optional hole rings, whose net area
 * (outer area minus each hole's overlap with the outer ring) and outer perimeter are scaled by
 * ScaleFactor and shown as two text labels. Static geometry helpers (shoelace area, ear-clipping
 * triangulation, convex clipping, ray-cast point tests) feed both the hole deduction and the label
 * placement. TryLayout is the one layout routine shared by Render, GetBounds and HitTestHandle.
 * Render caches measured text sizes that the other two reuse, and they fall back to font-size
 * estimates until Render has run. The handle strings HitTestHandle returns are the ones MoveHandle
 * parses, and MoveHandle and Move change points and then call Render.
 */
namespace TelraNia
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;

    public class AreaDimensionVisual : BaseVisual
    {
        public bool FontBold { get; set; } = false;
        /// <summary>
        /// Outer ring vertices in order; the edge from the last point back to the first is implied.
        /// With fewer than three points the visual draws as a polyline with no text.
        /// </summary>
        public List<Point> Pts { get; set; } = new List<Point>();

        public double TailWidth { get; set; } = 2.0;
        public double TextDistance { get; set; } = 5.0;
        public Color ExtLineColor { get; set; } = System.Windows.Media.Colors.Red;
        public Color TextColor { get; set; } = System.Windows.Media.Colors.Red;
        public Color TextBgColor { get; set; } = System.Windows.Media.Colors.Transparent;
        public Color TextBorderColor { get; set; } = System.Windows.Media.Colors.Transparent;
        public double TextBorderWidth { get; set; } = 1.0;
        public string FontFamily { get; set; } = "仿宋";

        /// <summary>
        /// While false, each layout places the area label with AutoLabelPoint; dragging the "txt"
        /// handle sets LabelPos and turns this on.
        /// </summary>
        public bool LabelPlaced { get; set; } = false;
        public Point LabelPos { get; set; }
        /// <summary>
        /// Length units per pixel; area multiplies by its square, so a factor of 0.01 turns 10000
        /// px² into 1 unit².
        /// </summary>
        public double ScaleFactor { get; set; } = 1.0;
        public string ScalePrefix { get; set; } = "";
        public string ScaleUnit { get; set; } = "";

        // true = 文字自动取面积（每次 Render 重算）；false = 保留用户输入的文本。
        public bool IsAutoText { get; set; } = true;

        // 周长文字沿最长边的位置比例（0..1），0.5 = 最长边中点。
        public double PerimShift { get; set; } = 0.5;

        // 区域可带挖空（Holes）：净面积 = 外轮廓面积 − 各孔与外轮廓的交集面积。
        public List<List<Point>> Holes { get; set; } = new List<List<Point>>();
        /// <summary>
        /// Each hole is clipped only against the outer ring, not against the other holes, and holes
        /// under three points are skipped. The result is 0 when there are no holes or the outer
        /// ring has under three points.
        /// </summary>
        public double DeductedAreaPx2
        {
            get
            {
                if (Holes.Count == 0 || Pts == null || Pts.Count < 3) return 0;
                double sum = 0;
                foreach (var h in Holes)
                {
                    if (h == null || h.Count < 3) continue;
                    sum += IntersectionArea(Pts, h);     // 挖空 = 孔∩外轮廓，出界部分不扣
                }
                return sum;
            }
        }
        /// <summary>
        /// Example: a 100×100 outer square (10000) with a 20×20 hole lying half outside it deducts
        /// 200, leaving 9800; the result is clamped at zero.
        /// </summary>
        public double NetAreaPx2 => Math.Max(0, RawArea(Pts) - DeductedAreaPx2);
        /// <summary>
        /// Sizes measured by the last Render; Size.Empty has negative-infinity width and height, so
        /// it fails the 0.5 test in TextWidthOr/TextHeightOr and the estimates are used.
        /// </summary>
        Size _areaTxtSize = Size.Empty;
        Size _perimTxtSize = Size.Empty;

        // 2× 有向面积
        public static double SignedArea2(IList<Point> p)
        {
            // Shoelace sum over every edge including the closing one. Square
            // (0,0),(1,0),(1,1),(0,1) gives 0+1+1+0 = 2, twice its area; the sign flips with
            // winding direction.
            int c = p?.Count ?? 0;
            if (c < 3) return 0;
            double s = 0;
            for (int i = 0; i < c; i++)
            {
                var a = p[i]; var b = p[(i + 1) % c];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s;
        }

        public static double RawArea(IList<Point> p) => Math.Abs(SignedArea2(p)) / 2;

        /// <summary>
        /// Closes the ring, so two points count their segment twice: (0,0),(3,4) gives 5+5 = 10.
        /// </summary>
        public static double RawPerimeter(IList<Point> p)
        {
            int c = p?.Count ?? 0;
            if (c < 2) return 0;
            double s = 0;
            for (int i = 0; i < c; i++) s += (p[(i + 1) % c] - p[i]).Length;
            return s;
        }

        /// <summary>
        /// Sign tells which side of the line c→d the point e lies on; zero when the three points
        /// are collinear.
        /// </summary>
        static double Cross(Point c, Point d, Point e) => (d.X - c.X) * (e.Y - c.Y) - (d.Y - c.Y) * (e.X - c.X); // 2× 有向面积

        /// <summary>
        /// Expects d, e, f wound so their Cross is positive, as Triangulate ensures; the -1e-9
        /// tolerance lets points on an edge count as inside.
        /// </summary>
        static bool InTriangle(Point c, Point d, Point e, Point f) =>
           Cross(d, e, c) >= -1e-9 && Cross(e, f, c) >= -1e-9 && Cross(f, d, c) >= -1e-9;

        // 去噪：去掉连续重合顶点与共线顶点，至少保留 3 个顶点
        public static List<Point> CleanRing(IList<Point> p)
        {
            // First pass drops each vertex equal to the one kept before it.
            var a = new List<Point>();
            int c = p?.Count ?? 0;
            for (int i = 0; i < c; i++)
            {
                var v = p[i];
                if (a.Count > 0 && (v - a[a.Count - 1]).Length < 1e-9) continue;
                a.Add(v);
            }
            // A ring stored with its first point repeated at the end loses the repeat.
            if (a.Count > 2 && (a[0] - a[a.Count - 1]).Length < 1e-9) a.RemoveAt(a.Count - 1);
            // Each pass removes at most one collinear vertex, including a vertex where the ring
            // doubles back on itself, and then rescans. It stops when a pass removes nothing or
            // three vertices remain. Input with fewer than three distinct points can still come
            // back with fewer than three.
            for (int it = 0; it < a.Count && a.Count > 3; it++)
            {
                bool o = false;
                for (int i = 0; i < a.Count && a.Count > 3; i++)
                {
                    var prev = a[(i + a.Count - 1) % a.Count]; var cur = a[i]; var next = a[(i + 1) % a.Count];
                    if (Math.Abs(Cross(prev, cur, next)) < 1e-9) { a.RemoveAt(i); o = true; break; }
                }
                if (!o) break;
            }
            return a;
        }

        // 耳切三角剖分 → 三角形（顶点数组）；退化返回空（只影响填充，边线由调用方另画）
        public static List<Point[]> Triangulate(IList<Point> poly)
        {
            // Ear clipping over the cleaned ring; each triangle is returned as its three points.
            var res = new List<Point[]>();
            var c = CleanRing(poly);
            if (c.Count < 3) return res;
            // Forces positive winding so that a positive Cross marks a convex vertex, the only
            // kind that can be an ear.
            if (SignedArea2(c) < 0) c.Reverse();
            // d holds the indices of vertices not yet clipped; removing from d keeps the points
            // themselves untouched.
            var d = new List<int>(); for (int i = 0; i < c.Count; i++) d.Add(i);
            int k = 0;
            // k caps the loop at 20000 rounds.
            while (d.Count > 3 && k++ < 20000)
            {
                bool m = false;
                for (int i = 0; i < d.Count; i++)
                {
                    int P = d[(i + d.Count - 1) % d.Count], Q = d[i], R = d[(i + 1) % d.Count];
                    Point p = c[P], q = c[Q], r = c[R];
                    // Reflex or flat corners cannot be ears.
                    if (Cross(p, q, r) <= 1e-9) continue;
                    bool e = false;
                    // The candidate is rejected if any other remaining vertex lies in or on its
                    // triangle.
                    for (int o = 0; o < d.Count; o++)
                    {
                        int s = d[o]; if (s == P || s == Q || s == R) continue;
                        if (InTriangle(c[s], p, q, r)) { e = true; break; }
                    }
                    // Clip the ear and restart the scan from the start of the shrunken ring.
                    if (!e) { res.Add(new[] { p, q, r }); d.RemoveAt(i); m = true; break; }
                }
                // No ear was found, as happens for a self-crossing ring; the triangles clipped so
                // far are returned without the rest.
                if (!m) break;
            }
            // The last three remaining vertices form the final triangle, so a square yields two
            // triangles.
            if (d.Count == 3) res.Add(new[] { c[d[0]], c[d[1]], c[d[2]] });
            return res;
        }

        // 直线 c-d 与直线 e-f 的交点；平行时返回 d
        static Point LineIntersect(Point c, Point d, Point e, Point f)
        {
            // Works on infinite lines: t is the position along c→d, so the returned point can lie
            // outside both segments.
            double x1 = c.X, y1 = c.Y, x2 = d.X, y2 = d.Y,
                   x3 = e.X, y3 = e.Y, x4 = f.X, y4 = f.Y;
            double den = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            if (Math.Abs(den) < 1e-12) return d;
            double t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / den;
            return new Point(x1 + t * (x2 - x1), y1 + t * (y2 - y1));
        }

        // 多边形按凸多边形 clip 裁剪（Sutherland–Hodgman）
        public static List<Point> ClipConvex(IList<Point> subject, IList<Point> clip)
        {
            // Sutherland–Hodgman: the subject is filtered against each clip edge in turn; an empty
            // result ends the loop early and is returned as is.
            var res = new List<Point>();
            if (subject == null || clip == null || subject.Count == 0 || clip.Count < 3) return res;
            res.AddRange(subject);
            var cl = new List<Point>(clip);
            // Clip winding is made positive so that "inside" means Cross >= 0 for every clip edge;
            // the subject keeps its winding.
            if (SignedArea2(cl) < 0) cl.Reverse();
            for (int e = 0; e < cl.Count && res.Count > 0; e++)
            {
                Point a = cl[e], b = cl[(e + 1) % cl.Count];
                var input = res;
                res = new List<Point>();
                for (int j = 0; j < input.Count; j++)
                {
                    Point cur = input[j], prev = input[(j + input.Count - 1) % input.Count];
                    // Points exactly on a clip edge count as inside and are kept.
                    bool curIn = Cross(a, b, cur) >= 0, prevIn = Cross(a, b, prev) >= 0;
                    if (curIn)
                    {
                        if (!prevIn) res.Add(LineIntersect(prev, cur, a, b));
                        res.Add(cur);
                    }
                    else if (prevIn) res.Add(LineIntersect(prev, cur, a, b));
                }
            }
            return res;
        }

        // 两多边形交集面积：互相包含时直接取面积，否则按三角剖分两两裁剪求和
        public static double IntersectionArea(IList<Point> a, IList<Point> b)
        {
            // Rejects on bounding boxes first, then handles containment, and otherwise sums
            // clipped pieces.
            if (a == null || b == null || a.Count < 3 || b.Count < 3) return 0;
            Rect ra = BoundsOf(a);
            Rect rb = BoundsOf(b);
            // Rect.Intersect turns ra into Empty when the boxes are disjoint; boxes that only
            // touch give zero width or height and are rejected too.
            ra.Intersect(rb);
            if (ra.IsEmpty || ra.Width <= 0 || ra.Height <= 0) return 0;
            bool bInA = true;
            // b counts as inside a when every vertex of b is inside a and no edges properly cross.
            foreach (var q in b) if (!PointInPolygon(q, a)) { bInA = false; break; }
            if (bInA && !EdgesCross(a, b)) return RawArea(b);
            bool aInB = true;
            foreach (var q in a) if (!PointInPolygon(q, b)) { aInB = false; break; }
            if (aInB && !EdgesCross(a, b)) return RawArea(a);
            // Triangles within each polygon do not overlap, so summing the area of every triangle
            // pair's overlap gives the total. Squares [0,10]² and [5,15]² fall through to here and
            // sum to 25.
            var ta = Triangulate(a);
            var tb = Triangulate(b);
            // A polygon that triangulates to nothing contributes 0.
            if (ta.Count == 0 || tb.Count == 0) return 0;
            double sum = 0;
            foreach (var x in ta)
                foreach (var y in tb)
                {
                    var part = ClipConvex(x, y);
                    if (part.Count >= 3) sum += RawArea(part);
                }
            return sum;
        }

        /// <summary>
        /// Needs at least one point, because c[0] seeds the rectangle.
        /// </summary>
        static Rect BoundsOf(IList<Point> c)
        {
            var r = new Rect(c[0], c[0]);
            foreach (var p in c) r.Union(p);
            return r;
        }

        // 两多边形是否有边严格相交
        static bool EdgesCross(IList<Point> c, IList<Point> d)
        {
            // Counts only proper crossings, where each segment's endpoints lie strictly on
            // opposite sides of the other's line. Touching, shared vertices and collinear overlaps
            // do not count.
            int e = c.Count, f = d.Count;
            for (int g = 0; g < e; g++)
            {
                Point i = c[g], j = c[(g + 1) % e];
                for (int k = 0; k < f; k++)
                {
                    Point l = d[k], m = d[(k + 1) % f];
                    double n = Cross(l, m, i), o = Cross(l, m, j);
                    double p = Cross(i, j, l), q = Cross(i, j, m);
                    if ((n > 1e-9 && o < -1e-9 || n < -1e-9 && o > 1e-9) &&
                        (p > 1e-9 && q < -1e-9 || p < -1e-9 && q > 1e-9))
                        return true;
                }
            }
            return false;
        }

        // 射线法点在多边形内
        public static bool PointInPolygon(Point q, IList<Point> p)
        {
            int c = p?.Count ?? 0;
            if (c < 3) return false;
            bool inside = false;
            // Even-odd ray cast toward +X. The half-open Y test counts a vertex shared by two
            // edges once and guarantees d.Y ≠ a.Y, so the division cannot be by zero. Points
            // exactly on the boundary can land either way.
            for (int i = 0, j = c - 1; i < c; j = i++)
            {
                Point a = p[i], d = p[j];
                if ((a.Y > q.Y) != (d.Y > q.Y) &&
                    q.X < (d.X - a.X) * (q.Y - a.Y) / (d.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        // 多边形面积重心；面积近 0（退化）时回退到顶点平均值
        public static Point Centroid(IList<Point> p)
        {
            int c = p?.Count ?? 0;
            if (c == 0) return new Point(0, 0);
            // A2 is twice the signed area, so dividing by A2 and by 3 matches dividing by 6A; the
            // sign cancels, so winding does not matter. Square (0,0),(2,0),(2,2),(0,2): A2 = 8,
            // sums 24 and 24, result (1,1).
            double A2 = SignedArea2(p);
            if (Math.Abs(A2) < 1e-9)
            {
                double sx = 0, sy = 0;
                foreach (var pt in p) { sx += pt.X; sy += pt.Y; }
                return new Point(sx / c, sy / c);
            }
            double cx = 0, cy = 0;
            for (int i = 0; i < c; i++)
            {
                var a = p[i]; var b = p[(i + 1) % c];
                double cross = a.X * b.Y - b.X * a.Y;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }
            return new Point(cx / A2 / 3, cy / A2 / 3);
        }

        // 重心落在多边形外（如凹形）时，取落在内部的最长顶点对中点；都不在内部则仍用重心
        public static Point AutoLabelPoint(IList<Point> p)
        {
            int c = p?.Count ?? 0;
            if (c == 0) return new Point(0, 0);
            // With one or two points this returns p[c/2], which is p[0] for one point and p[1] for
            // two.
            if (c < 3) return p[c / 2];
            Point cen = Centroid(p);
            if (PointInPolygon(cen, p)) return cen;
            // Searches every vertex pair for the longest one whose midpoint lies inside the ring;
            // this costs a quadratic number of pairs, each with a linear point test.
            double bestLen = -1; Point fallback = cen;
            for (int i = 0; i < c; i++)
            {
                for (int j = i + 1; j < c; j++)
                {
                    double len = (p[j] - p[i]).LengthSquared;
                    // Pairs not longer than the current best are skipped before the costlier point
                    // test.
                    if (len <= bestLen) continue;
                    var mid = new Point((p[i].X + p[j].X) / 2, (p[i].Y + p[j].Y) / 2);
                    if (PointInPolygon(mid, p)) { bestLen = len; fallback = mid; }
                }
            }
            // No inside midpoint was found, so fallback still equals the centroid and the outside
            // centroid is returned.
            if (!PointInPolygon(fallback, p)) return cen;
            return fallback;
        }

        // 最长边的起点索引
        public static int LongestEdgeIndex(IList<Point> p)
        {
            // Includes the closing edge; on ties the first edge wins, and an empty list gives 0.
            int c = p?.Count ?? 0, k = 0; double best = -1;
            for (int i = 0; i < c; i++)
            {
                double len = (p[(i + 1) % c] - p[i]).Length;
                if (len > best) { best = len; k = i; }
            }
            return k;
        }

        // 最长边的单位法线，指向背离 inside 的一侧（周长文字放在最长边外侧）
        public static Vector PerimNormal(IList<Point> p, Point inside)
        {
            int c = p?.Count ?? 0;
            if (c < 2) return new Vector(0, 1);
            int k = LongestEdgeIndex(p);
            Point a = p[k], b = p[(k + 1) % c];
            Vector e = b - a;
            double len = e.Length;
            if (len <= 1e-6) return new Vector(0, 1);
            e /= len;
            // Left-hand normal of the edge, flipped below if it points toward inside as seen from
            // the edge midpoint. The midpoint is used whatever PerimShift is.
            Vector n = new Vector(-e.Y, e.X);
            Vector dir = new Vector((a.X + b.X) / 2 - inside.X, (a.Y + b.Y) / 2 - inside.Y);
            if (n.X * dir.X + n.Y * dir.Y < 0) n = new Vector(-n.X, -n.Y);
            return n;
        }

        // 周长文字锚点 = 最长边上按 shift 比例取点，再沿法线外推 dist。
        public static Point PerimAnchor(IList<Point> p, Point inside, double shift, double dist)
        {
            int c = p?.Count ?? 0;
            if (c < 2) return c > 0 ? p[0] : new Point(0, 0);
            int k = LongestEdgeIndex(p);
            Point a = p[k]; Point b = p[(k + 1) % c];
            Vector e = b - a; double len = e.Length;
            if (len <= 1e-6) return a;
            e /= len;
            Vector n = PerimNormal(p, inside);
            // shift 0.5 = 边中心
            double ts = Math.Max(0, Math.Min(1, shift));
            // Example: edge (0,0)→(10,0), inside (5,5), shift 0.5, dist 4. The normal flips to
            // (0,-1), giving (5,-4).
            return new Point(a.X + e.X * len * ts + n.X * dist, a.Y + e.Y * len * ts + n.Y * dist);
        }

        public double RawAreaPx2 => RawArea(Pts);
        public double RawPerimPx => RawPerimeter(Pts);

        /// <summary>
        /// Holes reduce only the area; the perimeter counts the outer ring alone.
        /// </summary>
        public double AreaValue => NetAreaPx2 * ScaleFactor * ScaleFactor;
        public double PerimValue => RawPerimPx * ScaleFactor;

        public string AreaUnitText
        {
            get
            {
                var u = DimensionVisual.SuperscriptUnit(ScaleUnit);
                if (string.IsNullOrEmpty(u)) return "";
                // Appends ² unless the unit already ends in a power sign or ㎡, so "m" becomes "m²"
                // and "m²" stays as it is.
                return (u.EndsWith("²") || u.EndsWith("³") || u.EndsWith("㎡")) ? u : u + "²";
            }
        }

        public string ComputeAutoText()
        {
            // A zero or near-zero net area shows no text, and then Render skips the area label.
            if (NetAreaPx2 < 1e-6) return "";
            string num = DimensionVisual.FormatDimValue(AreaValue);
            string area = string.IsNullOrEmpty(AreaUnitText) ? num : num + " " + AreaUnitText;
            string pre = DimensionVisual.SuperscriptUnit(ScalePrefix);
            // The prefix is prepended with no space, while the unit follows the number after a
            // space.
            return string.IsNullOrEmpty(pre) ? area : pre + area;
        }

        public string ComputePerimText()
        {
            // Under half a pixel of perimeter shows no text; the unit here is not squared.
            if (RawPerimPx < 0.5) return "";
            string num = DimensionVisual.FormatDimValue(PerimValue);
            string unit = DimensionVisual.SuperscriptUnit(ScaleUnit);
            return !string.IsNullOrEmpty(unit) ? num + " " + unit : num;
        }

        // 由目标面积值反求比例系数：newFactor = √(value/NetAreaPx2)
        public bool TryRescaleFromAreaValue(double value, out double newFactor)
        {
            newFactor = 0;
            double net = NetAreaPx2;
            if (net <= 1e-6 || value <= 0) return false;
            // Example: net 10000 px² and a value of 4 give sqrt(4/10000) = 0.02, and AreaValue is
            // then 10000 × 0.0004 = 4. The caller must apply the factor; nothing here changes
            // ScaleFactor.
            newFactor = Math.Sqrt(Math.Abs(value) / net);
            return newFactor > 0 && !double.IsNaN(newFactor) && !double.IsInfinity(newFactor);
        }

        // 周长文字下方的横线：两端点、靠近 foot 的一端（引线连接点）、线色与线宽
        public static void PerimRule(Point center, double pw, double ph, Point foot, double fontSize, double lineWidth,
                                     double borderW, Color borderColor, Color outlineColor,
                                     out Point lineA, out Point lineB, out Point join, out Color lineClr, out double lineW)
        {
            // The text box is padded by 0.3 font sizes on each side, and the rule runs along its
            // bottom. With pw 40, ph 12 and font 10, halfW is 23, halfH is 9, and the line spans
            // center.X±23 at center.Y+9.
            double halfW = pw / 2 + fontSize * 0.3;
            double halfH = ph / 2 + fontSize * 0.3;
            double y = center.Y + halfH;
            lineA = new Point(center.X - halfW, y);
            lineB = new Point(center.X + halfW, y);
            join = (foot - lineA).Length <= (foot - lineB).Length ? lineA : lineB;
            // A visible text border sets the rule's colour and width; otherwise the outline colour
            // and line width are used, with the width never below 0.1.
            lineClr = borderColor.A > 0 ? borderColor : outlineColor;
            lineW = Math.Max(0.1, borderW > 0 ? borderW : lineWidth);
        }

        // 线段 c-d 是否与矩形 e 相交
        static bool SegmentHitsRect(Point c, Point d, Rect e)
        {
            double dy = d.Y - c.Y, dx = d.X - c.X;
            if (Math.Abs(dy) < 1e-9)
            {
                // 水平线段：先判 Y 是否在矩形范围内
                if (c.Y < e.Top || c.Y > e.Bottom) return false;
                return Math.Min(c.X, d.X) <= e.Right && Math.Max(c.X, d.X) >= e.Left;
            }
            // Clips the segment's parameter t to the rectangle's Y band. X is linear in t, so the
            // X range over that piece lies between xa and xb.
            double t0 = (e.Top - c.Y) / dy, t1 = (e.Bottom - c.Y) / dy;
            double tMin = Math.Max(0, Math.Min(t0, t1));
            double tMax = Math.Min(1, Math.Max(t0, t1));
            if (tMax < tMin) return false;
            double xAt(double t) => c.X + dx * t;
            double xa = xAt(tMin), xb = xAt(tMax);
            return Math.Min(xa, xb) <= e.Right && Math.Max(xa, xb) >= e.Left;
        }

        /// <summary>
        /// Layout result shared by rendering, bounds and hit testing.
        /// </summary>
        struct LabelLayout { public Point Label, Perim, PerimLineA, PerimLineB, PerimJoin; public Rect AreaRect, PerimRect; }

        /// <summary>
        /// c and d are the area text width and height; e and f are the perimeter text width and
        /// height. Returns false when the ring has under three points.
        /// </summary>
        bool TryLayout(double c, double d, double e, double f, out LabelLayout g)
        {
            g = default;
            if ((Pts?.Count ?? 0) < 3) return false;
            Point label = LabelPlaced ? LabelPos : AutoLabelPoint(Pts);
            g.Label = label;
            // The area box is centred on the label and widened by 2 on each side.
            g.AreaRect = new Rect(label.X - (c / 2) - 2, label.Y - (d / 2), c + 4, d);

            // The perimeter normal points away from the centroid, not away from the area label
            // point.
            Vector n = PerimNormal(Pts, Centroid(Pts));
            double pad = f / 2 + FontSize * 0.3;
            // alongA projects the padded half-box onto the normal, so the text clears the edge
            // whatever the edge's slant.
            double alongA = Math.Abs(n.X) * (e / 2 + FontSize * 0.3) + Math.Abs(n.Y) * pad;
            // Offset from the edge is TextDistance plus that projection, plus the pad weighted by
            // |n.Y| again, plus half of the thicker of the outline and leader strokes.
            double dist = Math.Max(0, TextDistance) + alongA + Math.Abs(n.Y) * pad + Math.Max(LineWidth, TailWidth) / 2;
            g.Perim = PerimAnchor(Pts, Centroid(Pts), PerimShift, dist);

            Point anchor = PerimAnchor(Pts, Centroid(Pts), PerimShift, 0);   // 周长文字在最长边上的垂足
            Point jtA, jtB; Color lc; double lw; Rect pr;
            // The overlap check runs only when there is perimeter text to lay out.
            if (e > 0.5)
            {
                PerimRule(g.Perim, e, f, anchor, FontSize, LineWidth, TextBorderWidth, TextBorderColor, MainColor,
                          out jtA, out jtB, out Point join, out lc, out lw);
                pr = new Rect(g.Perim.X - (e / 2) - 1, g.Perim.Y - f / 2 - 1, e + 2, f + 2);
                // The leader from the foot to the rule's nearer end would cross the text box.
                if (SegmentHitsRect(anchor, join, pr))
                {
                    // 引线穿过文字框：把文字横移到垂足的一侧
                    double side = e / 2 + FontSize * 0.3;
                    // Moves the text centre one padded half-width to either side of the foot and
                    // picks the smaller move. With foot X 100, side 30 and text X 110, cw is 20
                    // and ccw is -40, so the text moves to X 130.
                    double cw = anchor.X + side - g.Perim.X;
                    double ccw = anchor.X - side - g.Perim.X;
                    g.Perim = new Point(g.Perim.X + (Math.Abs(cw) <= Math.Abs(ccw) ? cw : ccw), g.Perim.Y);
                }
            }
            g.PerimRect = new Rect(g.Perim.X - e / 2 - 2, g.Perim.Y - f / 2, e + 4, f);
            // The rule is recomputed from the final, possibly shifted, position; its colour and
            // width are discarded here.
            PerimRule(g.Perim, e, f, anchor, FontSize, LineWidth, TextBorderWidth, TextBorderColor, MainColor,
                      out g.PerimLineA, out g.PerimLineB, out g.PerimJoin, out lc, out lw);
            return true;
        }

        static Rect Inflated(Rect c, double d) => new Rect(c.X - d, c.Y - d, c.Width + 2 * d, c.Height + 2 * d);

        public override Rect GetBounds()
        {
            int pts = Pts?.Count ?? 0;
            if (pts < 2) return Rect.Empty;
            // Seeded from the first two points, so at least two are required.
            Rect b = new Rect(Pts[0], Pts[1]);
            foreach (var p in Pts) b.Union(p);
            foreach (var h in Holes) if (h != null) foreach (var p in h) b.Union(p);
            // 包含面积/周长文字与周长横线（与 Render / 命中热区共用同一布局）
            if (pts >= 3 && TryLayout(TextWidthOr(_areaTxtSize, FontSize), TextHeightOr(_areaTxtSize, FontSize),
                       TextWidthOr(_perimTxtSize, FontSize), TextHeightOr(_perimTxtSize, FontSize), out LabelLayout ly))
            {
                b.Union(ly.AreaRect);
                b.Union(ly.PerimRect);
                b.Union(ly.PerimLineA);
                b.Union(ly.PerimLineB);
            }
            // Grows the box by half the line width on each side, never by less than 1.
            b.Inflate(Math.Max(LineWidth / 2, 1), Math.Max(LineWidth / 2, 1));
            return b;
        }

        /// <summary>
        /// Estimate when no measured width exists: font size 10 gives max(12, 22) = 22.
        /// </summary>
        static double TextWidthOr(Size f, double d) => f.Width > 0.5 ? f.Width : Math.Max(12, d * 2.2);
        static double TextHeightOr(Size f, double d) => f.Height > 0.5 ? f.Height : d;

        public bool TryLayoutOut(double aw, double ah, double pw, double ph,
                                 out Point label, out Point perim, out Point foot, out Rect areaRect, out Rect perimRect)
        {
            label = perim = foot = new Point(0, 0);
            areaRect = perimRect = Rect.Empty;
            if (!TryLayout(aw, ah, pw, ph, out LabelLayout ly)) return false;
            label = ly.Label; perim = ly.Perim; areaRect = ly.AreaRect; perimRect = ly.PerimRect;
            // foot is the zero-distance anchor on the longest edge, the point where the leader
            // starts.
            foot = PerimAnchor(Pts, Centroid(Pts), PerimShift, 0);
            return true;
        }

        public override IEnumerable<Point> GetSnapPoints()
        {
            // Only outer vertices snap; hole vertices are not offered.
            if (Pts != null)
                foreach (var p in Pts) yield return p;
        }

        static Geometry BuildRing(System.Collections.Generic.IList<Point> p, bool c)
        {
            var sg = new StreamGeometry();
            using (StreamGeometryContext ctx = sg.Open())
            {
                if (p == null || p.Count == 0) return sg;
                // Open rings are still closed by the c flag; only rings of three or more points
                // are filled.
                ctx.BeginFigure(p[0], c, p.Count >= 3);
                for (int i = 1; i < p.Count; i++) ctx.LineTo(p[i], true, false);
            }
            sg.Freeze();
            return sg;
        }

        /// <summary>
        /// Every ring becomes a separate figure of one geometry. StreamGeometry defaults to the
        /// EvenOdd fill rule, so hole areas inside the outer ring are left unfilled.
        /// </summary>
        Geometry BuildWithHoles(bool filled)
        {
            var sg = new StreamGeometry();
            using (StreamGeometryContext ctx = sg.Open())
            {
                AddRing(ctx, Pts, filled);
                foreach (var h in Holes) AddRing(ctx, h, filled);
            }
            sg.Freeze();
            return sg;
        }

        static void AddRing(StreamGeometryContext ctx, IList<Point> p, bool c)
        {
            if (p == null || p.Count < 2) return;
            ctx.BeginFigure(p[0], c, p.Count >= 3);
            for (int i = 1; i < p.Count; i++) ctx.LineTo(p[i], true, false);
        }

        // 区域填充色（轮廓色，半透明）
        public static Color FillOf(Color outline)
        {
            // Keeps the outline's RGB with a fixed alpha of 41 out of 255.
            return Color.FromArgb(41, outline.R, outline.G, outline.B);
        }

        public override void Render()
        {
            // Auto text is refreshed before the hidden check, so TextContent stays current even
            // when nothing is drawn.
            if (IsAutoText) TextContent = ComputeAutoText();
            if (ClearIfHidden()) return;
            using (DrawingContext dc = OpenRender())
            {
                int n = Pts?.Count ?? 0;
                if (n < 2) return;
                Pen pen = FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Round, PenLineCap.Flat, PenLineCap.Flat);

                // 三点及以上=封闭区域（半透明填充 + 轮廓线 + 挖空）；两点为普通折线
                bool filled = n >= 3;
                bool holed = filled && Holes.Count > 0;
                Geometry outline = holed ? BuildWithHoles(filled) : BuildRing(Pts, filled);
                if (filled)
                {
                    if (holed)
                    {
                        // 挖空：填充裁剪到外轮廓之内
                        dc.PushClip(BuildRing(Pts, true));
                        dc.DrawGeometry(FrozenBrush(FillOf(MainColor)), null, outline);
                        dc.Pop();
                    }
                    else
                        dc.DrawGeometry(FrozenBrush(FillOf(MainColor)), null, outline);
                }
                dc.DrawGeometry(null, pen, outline);
                DrawHitStroke(dc, outline);   // 命中热区 = 可见笔画

                if (n < 3)
                {
                    if (IsSelected) DrawHandles(dc, Pts.ToArray());
                    return;
                }

                var txtBr = FrozenBrush(TextColor);
                // Both texts are built with the same brush, font and weight.
                var a = DimRichText.Build(TextContent, FontSize, (c, d) => MakeText(c, d, txtBr, FontFamily, FontBold));
                string pt = ComputePerimText();
                var p = DimRichText.Build(pt, FontSize, (c, d) => MakeText(c, d, txtBr, FontFamily, FontBold));
                // Stores measured sizes for later GetBounds and HitTestHandle calls.
                _areaTxtSize = new Size(a.Width, a.Height);
                _perimTxtSize = new Size(p.Width, p.Height);
                bool hasA = !string.IsNullOrEmpty(TextContent), hasP = !string.IsNullOrEmpty(pt);
                // Missing texts are laid out with zero size, which also skips the leader overlap
                // check in TryLayout.
                if (!TryLayout(hasA ? a.Width : 0, hasA ? a.Height : 0,
                           hasP ? p.Width : 0, hasP ? p.Height : 0, out LabelLayout ly)) return;

                // A fully transparent ExtLineColor means the leader uses MainColor.
                Color extClr = ExtLineColor.A == 0 ? MainColor : ExtLineColor;
                var textBg = TextBgColor.A > 0 ? FrozenBrush(TextBgColor) : null;
                var textBorder = TextBorderColor.A > 0 && TextBorderWidth > 0
                    ? FrozenPen(TextBorderColor, DocStrokeW(TextBorderWidth), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat) : null;

                // 面积文字
                if (hasA)
                {
                    Rect ta = ly.AreaRect;
                    if (textBg != null || textBorder != null) dc.DrawRectangle(textBg, textBorder, ta);
                    a.Draw(dc, new Point(ly.Label.X - (a.Width / 2), ly.Label.Y - (a.Height / 2)));
                }

                // 周长文字：引线 + 横线 + 文字
                if (hasP)
                {
                    Point perimAnchor = PerimAnchor(Pts, Centroid(Pts), PerimShift, 0);
                    // Recomputed from the same measured size and final position TryLayout used, so
                    // the endpoints match ly.PerimLineA/B.
                    PerimRule(ly.Perim, p.Width, p.Height, perimAnchor, FontSize, LineWidth,
                              TextBorderWidth, TextBorderColor, MainColor,
                              out Point jtA, out Point jtB, out Point join, out Color lc, out double lw);
                    // Leader from the foot on the longest edge to the rule's nearer end, with a
                    // stroke of at least 0.5.
                    dc.DrawLine(FrozenPen(extClr, DocStrokeW(Math.Max(0.5, TailWidth)),
                                   PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat), perimAnchor, ly.PerimJoin);
                    dc.DrawLine(FrozenPen(lc, DocStrokeW(lw), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat), jtA, jtB);
                    Rect tp = ly.PerimRect;
                    if (textBg != null || textBorder != null) dc.DrawRectangle(textBg, textBorder, tp);
                    p.Draw(dc, new Point(ly.Perim.X - (p.Width / 2), ly.Perim.Y - (p.Height / 2)));
                }

                if (IsSelected)
                {
                    // GetBounds now sees the text sizes just cached above.
                    DrawSelectionBox(dc, GetBounds());
                    DrawHandles(dc, Pts.ToArray());
                    foreach (var h in Holes) if (h != null && h.Count > 0) DrawHandles(dc, h.ToArray());
                    if (hasA) DrawCircleHandles(dc, new[] { ly.Label });
                    if (hasP) DrawCircleHandles(dc, new[] { ly.Perim });
                    DrawLockedOverlay(dc, GetBounds());
                }
            }
        }

        public override string HitTestHandle(Point p)
        {
            if (Pts == null || Pts.Count < 2) return null;
            // Priority order: outer vertices, hole vertices "g{ring}_{index}", area text,
            // perimeter text with its rule, edges, interior. Locking skips the first four.
            if (!IsLocked)   // 锁定时不响应顶点与文字手柄
            {
                for (int i = 0; i < Pts.Count; i++)
                    if ((Pts[i] - p).Length <= 10) return "v" + i;
                for (int h = 0; h < Holes.Count; h++)
                {
                    var hole = Holes[h]; if (hole == null) continue;
                    for (int i = 0; i < hole.Count; i++)
                        if ((hole[i] - p).Length <= 10) return "g" + h + "_" + i;
                }
                if (Pts.Count >= 3 && TryLayout(TextWidthOr(_areaTxtSize, FontSize), TextHeightOr(_areaTxtSize, FontSize),
                           TextWidthOr(_perimTxtSize, FontSize), TextHeightOr(_perimTxtSize, FontSize), out LabelLayout ly))
                {
                    if (Inflated(ly.AreaRect, 4).Contains(p)) return "txt";   // 面积文字优先
                    // The perimeter hot zone joins the inflated text box with the rule's box,
                    // padded by 3.
                    Rect per = Rect.Union(Inflated(ly.PerimRect, 4), new Rect(
                        Math.Min(ly.PerimLineA.X, ly.PerimLineB.X) - 3,
                        Math.Min(ly.PerimLineA.Y, ly.PerimLineB.Y) - 3,
                        Math.Abs(ly.PerimLineB.X - ly.PerimLineA.X) + 6,
                        Math.Abs(ly.PerimLineB.Y - ly.PerimLineA.Y) + 6));
                    if (per.Contains(p)) return "perim";
                }
            }

            // Edges include the closing one, and the tolerance is at least 7.
            int count = Pts.Count;
            for (int i = 0; i < count; i++)
                if (NearLine(p, Pts[i], Pts[(i + 1) % count], Math.Max(7, LineWidth)))
                    return "body";

            // 点在外轮廓内也视为命中
            if (count >= 3 && PointInPolygon(p, Pts)) return "body";

            return null;
        }

        // 拖动：v{i}=外轮廓顶点，g{环}_{i}=挖空顶点，txt=面积文字，perim=周长文字沿最长边移动
        public override void MoveHandle(String handle, Point p)
        {
            if (Pts == null) return;
            if (handle != null && handle.Length > 1 && handle[0] == 'g')
            {
                int us = handle.IndexOf('_');
                // us > 1 requires at least one digit for the ring index.
                if (us > 1 && int.TryParse(handle.Substring(1, us - 1), out int h) &&
                    int.TryParse(handle.Substring(us + 1), out int i) && h >= 0 && h < Holes.Count)
                {
                    var hole = Holes[h];
                    if (hole != null && i >= 0 && i < hole.Count) { hole[i] = p; Render(); }
                    // A parsed hole handle returns here, and skips Render when either index is out
                    // of range. A handle that fails parsing falls through to the branches below
                    // and only reaches Render.
                    return;
                }
            }
            if (handle != null && handle.StartsWith("v") && int.TryParse(handle.Substring(1), out int vi)
                && vi >= 0 && vi < Pts.Count) Pts[vi] = p;
            else if (handle == "txt") { LabelPos = p; LabelPlaced = true; }
            else if (handle == "perim" && Pts.Count >= 3)
            {
                // PerimShift = 拖动点在最长边上的投影比例
                int k = LongestEdgeIndex(Pts);
                Point a = Pts[k], b = Pts[(k + 1) % Pts.Count];
                // Projects p onto the longest edge and clamps to [0,1]. Edge (0,0)→(10,0) and p =
                // (7,3) give 70/100 = 0.7.
                double ex = b.X - a.X, ey = b.Y - a.Y, el2 = ex * ex + ey * ey;
                if (el2 > 1e-9)
                    PerimShift = Math.Max(0, Math.Min(1, ((p.X - a.X) * ex + (p.Y - a.Y) * ey) / el2));
            }
            Render();
        }

        public override void Move(Vector d, HashSet<BaseVisual> m = null)
        {
            if (Pts == null) return;
            for (int i = 0; i < Pts.Count; i++) Pts[i] += d;
            foreach (var h in Holes) if (h != null) for (int i = 0; i < h.Count; i++) h[i] += d;
            // An unplaced label needs no shift because it is recomputed from the moved points.
            if (LabelPlaced) LabelPos += d;
            Render();
        }
    }
}
