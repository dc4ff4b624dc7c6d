/*
 * Cuts vector paths against a closed erase region, working only on flattened polylines.
 * CutPathCore turns each SubPath into point chains through FlatChains and FlattenBezier. Open
 * chains, and closed outlines in stroked mode, go through ClipOpenLine. Filled closed chains go
 * through DifferenceClosed, which pairs boundary crossings from CollectCrossings and walks result
 * rings with BuildRing. For filled input the kept rings are then checked against an area estimated
 * by grid sampling, and any failed step sets PathCutResult.Fail and returns without setting Kept.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace TelraNia
{
    /// <summary>
    /// 擦除几何内核（纯函数，无副作用）：点命中、线段求交、贝塞尔展平（自适应）、
    /// 开口线按区域切断、闭合环对区域求差集、采样面积自检。
    /// </summary>
    public static class EraseCut
    {
        /// <summary>交点/容差统一精度阈值。</summary>
        public const double Eps = 1e-7;
        /// <summary>贝塞尔自适应展平的弦高容差（单位 = 连续坐标）。</summary>
        public const double BezierTol = 0.05;
        /// <summary>单条曲线展平点数硬上限；超限走 Fail。</summary>
        public const int BezierMaxPoints = 512;
        /// <summary>求交面积自检相对阈值（× 自检外接盒面积）。</summary>
        public const double AreaCheckRatio = 0.004;
        /// <summary>求交面积网格采样 N（N×N 均匀子样）。</summary>
        public const int CheckGrid = 64;

        // ------------------------------ 命中 & 几何 ------------------------------

        /// <summary>偶奇规则点命中。闭合环 loop 内外判定。</summary>
        public static bool InsideEvenOdd(List<Point> loop, Point p)
        {
            // Casts a ray toward +X from p and flips the state for each edge whose end Ys lie
            // strictly on opposite sides of p.Y. Because of that strict test, horizontal edges
            // never count and yj - yi below is never zero. A point exactly on the boundary may
            // land either way, and fewer than three points counts as outside.
            if (loop == null || loop.Count < 3) return false;
            bool inside = false;
            int n = loop.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double yi = loop[i].Y, yj = loop[j].Y;
                if ((yi > p.Y) != (yj > p.Y))
                {
                    double xi = loop[i].X, xj = loop[j].X;
                    // tx is where the edge meets the horizontal line through p. For edge
                    // (0,0)-(2,2) and p=(0.5,1), tx = 0 + (1-0)/(2-0)*2 = 1, and since 0.5 < 1 the
                    // edge counts.
                    double tx = xi + (p.Y - yi) / (yj - yi) * (xj - xi);
                    if (p.X < tx) inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>闭合环有符号面积（shoelace ×0.5；数学 Y 右手系 +=逆时针）。点序 CW 则负。</summary>
        public static double SignedArea(List<Point> loop)
        {
            // Sums cross products of consecutive vertices, wrapping the last back to the first.
            // For the unit square (0,0),(1,0),(1,1),(0,1) the terms are 0+1+1+0 = 2, so the area
            // is +1.
            if (loop == null || loop.Count < 3) return 0;
            double s = 0;
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                Point a = loop[i], b = loop[(i + 1) % n];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s * 0.5;
        }

        /// <summary>返回闭合环的副本，定向为正签名面积（面积为负时反转点序）。
        /// 用于把两个环都摆到同一方向以便后续求交。</summary>
        public static List<Point> OrientPositive(List<Point> loop)
        {
            // Works on a copy so the caller's list keeps its order; a null loop yields an empty
            // list.
            var r = loop == null ? new List<Point>() : new List<Point>(loop);
            if (SignedArea(r) < 0) r.Reverse();
            return r;
        }

        /// <summary>凸多边形判定。</summary>
        public static bool IsConvex(List<Point> loop)
        {
            // Takes the cross product of consecutive edges at every vertex and reports convex
            // unless both left and right turns beyond Eps occur. Nearly collinear vertices are
            // ignored, so a loop whose points all lie on one line also returns true.
            if (loop == null || loop.Count < 3) return false;
            int n = loop.Count;
            bool pos = false, neg = false;
            for (int i = 0; i < n; i++)
            {
                Point a = loop[i], b = loop[(i + 1) % n], c = loop[(i + 2) % n];
                double x = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                if (x > Eps) pos = true;
                if (x < -Eps) neg = true;
            }
            return !(pos && neg);
        }

        /// <summary>线段-线段求交（闭端）。</summary>
        public static bool SegmentsCross(Point a0, Point a1, Point b0, Point b1)
        {
            double dummyT, dummyU;
            return SegCrossT(a0, a1, b0, b1, out dummyT, out dummyU);
        }

        /// <summary>线段-线段求交（闭端）：返回各自 t∈[0,1]。平行/重合返回 false。</summary>
        public static bool SegCrossT(Point a0, Point a1, Point b0, Point b1, out double tA, out double tB)
        {
            tA = 0; tB = 0;
            double dxA = a1.X - a0.X, dyA = a1.Y - a0.Y;
            double dxB = b1.X - b0.X, dyB = b1.Y - b0.Y;
            // denom is the cross product of the two directions. Below Eps the segments count as
            // parallel, so collinear overlapping segments report no crossing.
            double denom = dxA * dyB - dyA * dxB;
            if (Math.Abs(denom) < Eps) return false;
            double dx = b0.X - a0.X, dy = b0.Y - a0.Y;
            // Solves a0 + u*(a1-a0) = b0 + v*(b1-b0), where u runs along A and v along B. For
            // a0=(0,0), a1=(2,0), b0=(1,-1), b1=(1,1): denom=4, u=(1*2-(-1)*0)/4=0.5 and
            // v=(1*0-(-1)*2)/4=0.5.
            double u = (dx * dyB - dy * dxB) / denom;
            double v = (dx * dyA - dy * dxA) / denom;
            // Parameters up to Eps outside [0,1] still count as hits at the ends, and they are
            // clamped so the returned t values lie on both segments.
            if (u < -Eps || u > 1 + Eps || v < -Eps || v > 1 + Eps) return false;
            tA = Clamp01(u); tB = Clamp01(v);
            return true;
        }

        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        private static Point Lerp(Point a, Point b, double t)
        {
            return new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        // ------------------------------ 贝塞尔展平 ------------------------------

        /// <summary>三次贝塞尔的自适应递推细分。</summary>
        public static List<Point> FlattenBezier(Point p0, Point p1, Point p2, Point p3, double tol)
        {
            // The result excludes p0 and ends with p3. Callers supply the start point themselves,
            // as FlatChains does with its pen position.
            var pts = new List<Point>();
            // A non-positive tolerance falls back to BezierTol.
            if (tol <= 0) tol = BezierTol;
            FlattenRec(p0, p1, p2, p3, tol, pts, 0);
            if (pts.Count == 0) pts.Add(p3);
            return pts;
        }

        private static void FlattenRec(Point p0, Point p1, Point p2, Point p3, double tol, List<Point> pts, int depth)
        {
            double dx = p3.X - p0.X, dy = p3.Y - p0.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // When start and end coincide, the distances of the control points from the start
            // stand in for their distances from the chord.
            // d1 and d2 are the distances of the two control points from the chord. Their sum
            // bounds how far the curve can bend away from it.
            double d1 = len < Eps ? PtDist(p1, p0) : Math.Abs((p1.X - p0.X) * dy - (p1.Y - p0.Y) * dx) / len;
            double d2 = len < Eps ? PtDist(p2, p0) : Math.Abs((p2.X - p0.X) * dy - (p2.Y - p0.Y) * dx) / len;
            // Subdivision stops when the control points lie within tol of the chord, at depth 14,
            // or once the list holds more than BezierMaxPoints points. After that cap each pending
            // half adds only its end point, so the list can exceed the cap, which FlatChains
            // treats as failure.
            if (d1 + d2 < tol || depth >= 14 || pts.Count > BezierMaxPoints)
            {
                pts.Add(p3);
                return;
            }
            // De Casteljau split at t = 0.5: q are midpoints of the control polygon and r are
            // midpoints of those. m is the curve point at t = 0.5, shared by both halves.
            Point q0 = Lerp(p0, p1, 0.5), q1 = Lerp(p1, p2, 0.5), q2 = Lerp(p2, p3, 0.5);
            Point r0 = Lerp(q0, q1, 0.5), r1 = Lerp(q1, q2, 0.5);
            Point m = Lerp(r0, r1, 0.5);
            // The left half goes first so points are appended in order along the curve.
            FlattenRec(p0, q0, r0, m, tol, pts, depth + 1);
            FlattenRec(m, r1, q2, p3, tol, pts, depth + 1);
        }

        // ------------------------------ 开口线按区域切分 ------------------------------

        /// <summary>开口折线按闭合区域切分。
        /// 顺序遍历相邻点对逐段求交：区域外的部分保留，跨越边界时取交点并翻转状态，区域内的部分丢弃。
        /// 返回多条独立开放子路径；首尾点重合的两点子路径被剔除。</summary>
        public static List<List<Point>> ClipOpenLine(List<Point> line, List<Point> regionLoop)
        {
            var result = new List<List<Point>>();
            // A line under two points or a region under three yields no pieces.
            if (line == null || line.Count < 2 || regionLoop == null || regionLoop.Count < 3) return result;
            var current = new List<Point>();
            // Inside/outside is tested only for the first point. After that it flips at each
            // crossing from CollectCutParams rather than being retested per vertex. current
            // collects the outside piece under construction.
            bool clipping = InsideEvenOdd(regionLoop, line[0]);
            Point lastPoint = line[0];
            if (!clipping) current.Add(lastPoint);
            for (int i = 1; i < line.Count; i++)
            {
                Point a = line[i - 1], b = line[i];
                var ts = CollectCutParams(a, b, regionLoop);
                // Example: line (0,0)-(10,0) against the square x in [4,6], y in [-1,1] gives t =
                // 0.4 and 0.6. The first crossing closes [(0,0),(4,0)], the second starts a new
                // piece at (6,0), and adding b yields [(6,0),(10,0)].
                foreach (double t in ts)
                {
                    Point cut = Lerp(a, b, t);
                    if (clipping)
                    {
                        // Leaving the region: a fresh outside piece begins at the exit point.
                        if (current.Count >= 2) result.Add(new List<Point>(current));
                        current.Clear();
                        current.Add(cut);
                    }
                    else
                    {
                        // Entering the region: the crossing ends the current outside piece, which
                        // is emitted if it has at least two points.
                        current.Add(cut);
                        if (current.Count >= 2) result.Add(new List<Point>(current));
                        current.Clear();
                    }
                    clipping = !clipping;
                    lastPoint = cut;
                }
                // Between the last crossing and b: while inside nothing is kept; while outside b
                // extends the piece, which is seeded with the last crossing or vertex if empty.
                if (clipping)
                {
                    if (current.Count >= 2) result.Add(new List<Point>(current));
                    current.Clear();
                }
                else
                {
                    if (current.Count == 0) current.Add(lastPoint);
                    current.Add(b);
                }
                lastPoint = b;
            }
            // The final outside piece is emitted if it has at least two points.
            if (current.Count >= 2) result.Add(current);
            var res2 = new List<List<Point>>();
            foreach (var seg in result)
            {
                if (seg.Count < 2) continue;
                // Two-point pieces whose ends coincide within Eps are dropped.
                if (seg.Count == 2 && PtDist(seg[0], seg[seg.Count - 1]) <= Eps) continue;
                res2.Add(seg);
            }
            return res2;
        }

        /// <summary>求 a→b 线段上所有与闭合环边的交点参数 t（不含端点，升序去重）。</summary>
        private static List<double> CollectCutParams(Point a, Point b, List<Point> loop)
        {
            var raw = new List<double>();
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                Point cp0 = loop[i], cp1 = loop[(i + 1) % n];
                double u, w;
                if (!SegCrossT(a, b, cp0, cp1, out u, out w)) continue;
                // Crossings within Eps of either end of a→b are skipped. This keeps a line vertex
                // lying on the boundary from being counted by both segments that share it.
                if (u <= Eps || u >= 1 - Eps) continue;
                raw.Add(u);
            }
            raw.Sort();
            var ucTol = new List<double>();
            foreach (var t in raw)
                if (ucTol.Count == 0 || Math.Abs(t - ucTol[ucTol.Count - 1]) > 1e-9) ucTol.Add(t);
            return ucTol;
        }

        private static double PtDist(Point a, Point b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // ------------------------------ 闭合环差集（链表切图）-----------------------------

        private sealed class IntersectionNode
        {
            /// <summary>
            /// Edge is the index of the segment's start vertex in its own ring, and Param is the
            /// position along that segment. Key = Edge + Param orders nodes around the ring, e.g.
            /// edge 2 at t 0.25 gives 2.25. Enter is true where the subject passes into the region.
            /// Other is the index of the matching node in the other sorted list.
            /// </summary>
            public int Edge;
            public double Param;
            public double Key;
            public bool Enter;
            public Point Point;
            public bool Visited;
            public int Other = -1;
        }

        private sealed class IntersectionPair
        {
            /// <summary>
            /// One crossing seen from both rings: Subject is the node on A and Region the node on
            /// B, at the same point and with the same Enter flag.
            /// </summary>
            public IntersectionNode Subject, Region;
        }

        /// <summary>主体闭合环 A 减去区域闭合环 B。
        /// 返回值：
        ///   - 若 A 全在 B 之内：返回 []
        ///   - 若 A 与 B 无交点且 A 不在 B 内：返回 [A]；若 B 在 A 内，另附反向的 B 作为洞
        ///   - 有交点时：返回沿 A 与 B 交替走出的独立环
        /// 返回 null 表示求交走不拢（退化等），调用方降级。
        ///
        /// 算法：先把两环都定向为正签名面积，按 A、B 各自的段序建交点表并互相关联；
        /// 从每个未访问的出点出发，沿 A 正向走到下一个入点，再沿 B 反向走到下一个出点，直到回到起点。</summary>
        public static List<List<Point>> DifferenceClosed(List<Point> subject, List<Point> regionLoop)
        {
            // Null here, as for a failed walk, makes CutPathCore report failure.
            if (subject == null || subject.Count < 3) return null;
            if (regionLoop == null || regionLoop.Count < 3) return null;
            // Both rings are made counterclockwise, i.e. positive area, so walking A forward and B
            // backward traces the part of A outside B.
            var A = OrientPositive(subject);
            var B = OrientPositive(regionLoop);

            var crosses = CollectCrossings(A, B);
            if (crosses.Count == 0)
            {
                // With no crossings the rings are nested or apart. Only A's first vertex and B's
                // first vertex are tested to tell which.
                if (InsideEvenOdd(B, A[0])) return new List<List<Point>>(); // A 全在 B 内 → 空
                var keep = new List<List<Point>> { A };
                // 区域在 A 内时，把反向的 B 作为洞返回
                if (InsideEvenOdd(A, B[0]))
                {
                    var holeRev = new List<Point>(B);
                    holeRev.Reverse();
                    keep.Add(holeRev);
                }
                return keep;
            }

            var aS = new List<IntersectionNode>();
            var bS = new List<IntersectionNode>();
            foreach (var c in crosses) { aS.Add(c.Subject); bS.Add(c.Region); }
            // Sorting by Key puts each list in order of travel around its own ring.
            aS.Sort((x, y) => x.Key.CompareTo(y.Key));
            bS.Sort((x, y) => x.Key.CompareTo(y.Key));
            // Nodes are found after sorting by reference search and linked through Other, so
            // aS[i].Other indexes bS and bS[j].Other indexes aS.
            for (int i = 0; i < crosses.Count; i++)
            {
                int ia = IndexOf(aS, crosses[i].Subject);
                int ib = IndexOf(bS, crosses[i].Region);
                if (ia < 0 || ib < 0) return null;
                aS[ia].Other = ib;
                bS[ib].Other = ia;
            }

            int n = A.Count, m = B.Count;
            var results = new List<List<Point>>();
            // Each ring starts at an unvisited exit node (Enter false), where A emerges from B.
            // Nodes consumed by an earlier ring are not reused as starts.
            for (int start = 0; start < aS.Count; start++)
            {
                if (aS[start].Enter) continue;
                if (aS[start].Visited) continue;
                var ring = BuildRing(A, B, aS, bS, start, n, m);
                if (ring == null) return null;
                // Rings shorter than three points are dropped.
                if (ring.Count >= 3) results.Add(ring);
            }
            // Crossings that produce no ring are treated as failure, not as an empty result.
            return results.Count == 0 ? null : results;
        }

        private static List<Point> BuildRing(List<Point> A, List<Point> B,
            List<IntersectionNode> aS, List<IntersectionNode> bS, int start, int n, int m)
        {
            var out_ = new List<Point>();
            // guard bounds the number of steps, so inconsistent crossing links end in null instead
            // of an endless loop.
            int guard = (aS.Count + bS.Count) * 6 + 32;
            int curIdx = start;
            int cur = -1;
            bool onA = true;
            aS[start].Visited = true;
            out_.Add(aS[start].Point);

            while (guard-- > 0)
            {
                // On A the walk goes forward from node to node. At an entry node it switches to B
                // at the partner node.
                if (onA)
                {
                    if (aS.Count < 2) return null;
                    int next = (curIdx + 1) % aS.Count;
                    // Coming back to the start node along A closes the ring with the points
                    // gathered so far.
                    if (next == start)
                    {
                        if (out_.Count < 3) return null;
                        return out_;
                    }
                    // A next node on the same edge but with a smaller Key means the walk wraps all
                    // the way around A. AppendEast adds the vertices from Edge+1 round to Edge-1,
                    // then A[Edge] completes the lap before the crossing.
                    if (aS[curIdx].Edge == aS[next].Edge && aS[next].Key < aS[curIdx].Key)
                    {
                        AppendEast(A, aS[curIdx].Edge, (aS[curIdx].Edge - 1 + n) % n, n, out_);
                        out_.Add(A[aS[curIdx].Edge]);
                    }
                    else AppendEast(A, aS[curIdx].Edge, aS[next].Edge, n, out_);
                    out_.Add(aS[next].Point);
                    // Reaching an already visited node before closing fails the whole difference.
                    if (aS[next].Visited) return null;
                    aS[next].Visited = true;
                    curIdx = next;
                    if (aS[next].Enter)
                    {
                        int o = aS[next].Other;
                        if (o < 0) return null;
                        bS[o].Visited = true;
                        cur = o;
                        onA = false;
                    }
                }
                else
                {
                    // Walks B backward from the entry node, skipping further entry nodes, until it
                    // finds a node whose A partner is an exit. It also stops at the partner of the
                    // start node, which closes the ring.
                    int step = 0;
                    int w = cur;
                    int exitIdx = -1;
                    while (step++ < bS.Count)
                    {
                        w = (w - 1 + bS.Count) % bS.Count; // B 反向
                        if (w == cur) return null;        // 一圈读完没有出点
                        int o = bS[w].Other;
                        if (o < 0) return null;
                        // Reference comparison: this B node is the start crossing, so the ring
                        // closes along B and the start point is appended again as its last vertex.
                        if (aS[o] == aS[start])
                        {
                            AppendCcw(B, bS[cur].Edge, bS[w].Edge, m, out_);
                            out_.Add(bS[w].Point);
                            if (out_.Count < 3) return null;
                            return out_;
                        }
                        if (!aS[o].Enter)
                        {
                            exitIdx = w;
                            break;
                        }
                    }
                    if (exitIdx < 0) return null;
                    AppendCcw(B, bS[cur].Edge, bS[exitIdx].Edge, m, out_);
                    out_.Add(bS[exitIdx].Point);
                    // Back on A at the exit's partner; if that node is already visited, the walk
                    // fails.
                    int nAIdx = bS[exitIdx].Other;
                    if (nAIdx < 0 || aS[nAIdx].Visited) return null;
                    aS[nAIdx].Visited = true;
                    curIdx = nAIdx;
                    cur = exitIdx;
                    onA = true;
                }
            }
            return null;
        }

        private static void AppendEast(List<Point> A, int from, int to, int n, List<Point> outPts)
        {
            // Appends A[from+1] through A[to] going forward with wraparound: the vertices between
            // a crossing on edge from and one on edge to. Equal edges add nothing. For n=5,
            // from=3, to=1 it adds A[4], A[0], A[1].
            if (from < 0 || to < 0 || from == to) return;
            int i = (from + 1) % n;
            for (int s = 0; s <= n; s++)
            {
                outPts.Add(A[i]);
                if (i == to) return;
                i = (i + 1) % n;
            }
        }

        private static void AppendCcw(List<Point> B, int from, int to, int m, List<Point> outPts)
        {
            // Appends B[from] down to B[to+1] going backward with wraparound: the vertices met
            // moving backward from a crossing on edge from to one on edge to. Equal edges add
            // nothing. For m=5, from=1, to=3 it adds B[1], B[0], B[4].
            if (from < 0 || to < 0 || from == to) return;
            int j = from;
            for (int s = 0; s <= m; s++)
            {
                outPts.Add(B[j]);
                int jn = (j - 1 + m) % m;
                if (jn == to) return;
                j = jn;
            }
        }

        private static int IndexOf(List<IntersectionNode> list, IntersectionNode v)
        {
            // Matches by reference, not by field values.
            for (int i = 0; i < list.Count; i++)
                if (list[i] == v) return i;
            return -1;
        }

        private static List<IntersectionPair> CollectCrossings(List<Point> A, List<Point> B)
        {
            var list = new List<IntersectionPair>();
            int n = A.Count, m = B.Count;
            for (int i = 0; i < n; i++)
            {
                Point a0 = A[i], a1 = A[(i + 1) % n];
                for (int j = 0; j < m; j++)
                {
                    Point b0 = B[j], b1 = B[(j + 1) % m];
                    double t, u;
                    if (!SegCrossT(a0, a1, b0, b1, out t, out u)) continue;
                    // Hits at the far end of an edge (t or u near 1) are skipped. A crossing at a
                    // shared vertex is therefore recorded once, on the edge that starts there.
                    if (t >= 1 - Eps || u >= 1 - Eps) continue;
                    var pt = Lerp(a0, a1, t);
                    // A is sampled 1e-6 before and after the crossing to decide direction; near a
                    // vertex the sample moves onto the previous or next edge of A. aJustAfterInB
                    // holds the before sample and afterOutA the after sample.
                    bool aJustAfterInB = t <= 1e-6
                        ? InsideEvenOdd(B, Lerp(A[(i - 1 + n) % n], a0, 1 - 1e-6))
                        : InsideEvenOdd(B, Lerp(a0, a1, t - 1e-6));
                    bool afterOutA = t + 1e-6 >= 1
                        ? InsideEvenOdd(B, Lerp(a1, A[(i + 2) % n], 1e-6))
                        : InsideEvenOdd(B, Lerp(a0, a1, t + 1e-6));
                    // Equal states mean A only touches B here, so no node is made.
                    if (aJustAfterInB == afterOutA) continue;
                    // Inside after the crossing means A enters B.
                    bool enterA = afterOutA;
                    var inA = new IntersectionNode { Edge = i, Param = t, Key = i + t, Enter = enterA, Point = pt };
                    var inR = new IntersectionNode { Edge = j, Param = u, Key = j + u, Enter = enterA, Point = pt };
                    list.Add(new IntersectionPair { Subject = inA, Region = inR });
                }
            }
            return list;
        }

        // ------------------------------ 区域内部判定

        /// <summary>是否有任一点位于区域偶奇内部且到区域边界的距离大于 margin。</summary>
        public static bool AnyDeepInside(List<Point> pts, List<Point> loop, double margin)
        {
            // No points, or a loop under three points, gives false.
            if (pts == null || pts.Count == 0 || loop == null || loop.Count < 3) return false;
            int n = loop.Count;
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (loop[i].X < minX) minX = loop[i].X;
                if (loop[i].X > maxX) maxX = loop[i].X;
                if (loop[i].Y < minY) minY = loop[i].Y;
                if (loop[i].Y > maxY) maxY = loop[i].Y;
            }
            foreach (var p in pts)
            {
                // The bounding box, widened by margin, rejects far points before the costlier
                // even-odd and distance tests. For the square 0..10 with margin 1, (5,5) lies
                // inside at distance 5 and returns true. (0.5,5) is inside but only 0.5 from an
                // edge and is skipped.
                if (p.X < minX - margin || p.X > maxX + margin || p.Y < minY - margin || p.Y > maxY + margin) continue;
                if (!InsideEvenOdd(loop, p)) continue;
                if (DistToLoop(p, loop) <= margin) continue;
                return true;
            }
            return false;
        }

        /// <summary>点到多边形边的最短距离。</summary>
        public static double DistToLoop(Point p, List<Point> loop)
        {
            // Takes the minimum over every edge, including the closing edge from the last point to
            // the first; an empty loop gives double.MaxValue.
            double best = double.MaxValue;
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                double d = DistPointSeg(p, loop[i], loop[(i + 1) % n]);
                if (d < best) best = d;
            }
            return best;
        }

        private static double DistPointSeg(Point p, Point a, Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // A segment shorter than Eps is treated as its start point, avoiding division by a
            // near-zero length.
            if (len2 <= Eps * Eps) return PtDist(p, a);
            // t projects p onto the line through a and b and is clamped so the nearest point stays
            // on the segment.
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            return PtDist(p, new Point(a.X + dx * t, a.Y + dy * t));
        }

        // ------------------------------ 求交面积网格自检 ------------------------------

        /// <summary>N×N 网格采样估算：采样点落在奇数个环内的面积。</summary>
        public static double SampleArea(List<List<Point>> loops, Rect domain, int grid)
        {
            // Samples the center of each cell of a grid×grid lattice over domain. Each sample
            // inside an odd number of loops adds one cell's area, so a loop nested in another acts
            // as a hole. For a 64×64 domain with grid 64 the cells are unit squares, so 100 hits
            // give area 100. Grids under 4 and empty or zero-size domains give 0.
            if (loops == null || loops.Count == 0 || grid < 4) return 0;
            if (domain.IsEmpty || double.IsNaN(domain.Width) || double.IsNaN(domain.Height)) return 0;
            if (!(domain.Width > 0 && domain.Height > 0)) return 0;
            double stepX = domain.Width / grid, stepY = domain.Height / grid;
            double cnt = 0;
            for (int yi = 0; yi < grid; yi++)
            {
                double y = domain.Top + (yi + 0.5) * stepY;
                for (int xi = 0; xi < grid; xi++)
                {
                    var p = new Point(domain.Left + (xi + 0.5) * stepX, y);
                    int hits = 0;
                    for (int li = 0; li < loops.Count; li++)
                        if (InsideEvenOdd(loops[li], p)) hits++;
                    if ((hits & 1) == 1) cnt++;
                }
            }
            return cnt * stepX * stepY;
        }

        /// <summary>预期保留面积：采样点落在奇数个主体环内且在区域之外的面积。</summary>
        public static double ExpectedOutsideArea(List<List<Point>> subjectLoops, List<Point> regionLoop, Rect domain, int grid)
        {
            // Uses the same lattice as SampleArea, so equal domain and grid test identical points.
            // A sample counts when it lies inside an odd number of subject loops and not inside
            // the region.
            if (subjectLoops == null || subjectLoops.Count == 0 || grid < 4) return 0;
            if (domain.IsEmpty || !(domain.Width > 0 && domain.Height > 0)) return 0;
            double stepX = domain.Width / grid, stepY = domain.Height / grid;
            double cnt = 0;
            for (int yi = 0; yi < grid; yi++)
            {
                double y = domain.Top + (yi + 0.5) * stepY;
                for (int xi = 0; xi < grid; xi++)
                {
                    var p = new Point(domain.Left + (xi + 0.5) * stepX, y);
                    int subHits = 0;
                    for (int li = 0; li < subjectLoops.Count; li++)
                        if (InsideEvenOdd(subjectLoops[li], p)) subHits++;
                    if ((subHits & 1) == 1 && !InsideEvenOdd(regionLoop, p)) cnt++;
                }
            }
            return cnt * stepX * stepY;
        }

        // ------------------------------ 路径切口 ------------------------------

        public static PathCutResult CutPath(List<SubPath> subs, EraseRegion region) { return CutPathCore(subs, region, false); }
        public static PathCutResult CutPathCore(List<SubPath> subs, EraseRegion region, bool stroked)
        {
            // Kept stays null unless every step succeeds; each failure returns early with Fail
            // set.
            var r = new PathCutResult { Kept = null, SubPathsIn = subs == null ? 0 : subs.Count };
            if (subs == null || subs.Count == 0 || region == null || !region.IsValid) { r.Fail = "输入或区域不合法"; return r; }

            // The region takes part only through this outline polygon and, in the area check, its
            // Bounds.
            var regionLoop = region.Outline();
            if (regionLoop.Count < 3) { r.Fail = "区域边界点太少"; return r; }

            // regionLoops holds the subject's closed flattened chains, not the region; they feed
            // the area check below.
            var regionLoops = new List<List<Point>>();
            var expanded = new List<List<FlatSubPath>>();
            foreach (var sp in subs)
            {
                // All sub-paths are flattened before any cutting, so a curve over the point cap
                // fails the call before anything is kept.
                var chains = FlatChains(sp, r);
                if (chains == null) { r.Fail = "曲线展平超限"; return r; }
                expanded.Add(chains);
                foreach (var ch in chains)
                {
                    if (ch.Closed && ch.Points.Count >= 3) regionLoops.Add(ch.Points);
                }
            }

            var keptSubs = new List<SubPath>();

            foreach (var chains in expanded)
            {
                foreach (var ch in chains)
                {
                    if (ch.Closed)
                    {
                        if (stroked)
                        {
                            // Stroked closed chain: if none of its edges crosses the region
                            // boundary, it is kept whole or dropped depending on whether its first
                            // point lies outside.
                            var curts = false;
                            int curn = ch.Points.Count;
                            for (int i = 0; i < curn && !curts; i++)
                            {
                                Point a0 = ch.Points[i], a1 = ch.Points[(i + 1) % curn];
                                if (CollectCutParams(a0, a1, regionLoop).Count > 0) curts = true;
                            }
                            if (!curts)
                            {
                                if (!InsideEvenOdd(regionLoop, ch.Points[0]))
                                {
                                    var sp = new SubPath { Closed = true };
                                    sp.Prims.Add(new PathPrim(PathPrimKind.Move, ch.Points[0]));
                                    for (int i = 1; i < curn; i++) sp.Prims.Add(new PathPrim(PathPrimKind.Line, ch.Points[i]));
                                    sp.Prims.Add(new PathPrim(PathPrimKind.Close, ch.Points[0]));
                                    keptSubs.Add(sp);
                                }
                            }
                            else
                            {
                                // Otherwise the first point is appended to close the outline, and
                                // it is clipped as an open line. The kept pieces become open
                                // sub-paths.
                                var loopCopy = new List<Point>(ch.Points);
                                loopCopy.Add(loopCopy[0]);
                                foreach (var seg in ClipOpenLine(loopCopy, regionLoop))
                                {
                                    if (seg.Count < 2) continue;
                                    var sp = new SubPath { Closed = false };
                                    sp.Prims.Add(new PathPrim(PathPrimKind.Move, seg[0]));
                                    for (int i = 1; i < seg.Count; i++) sp.Prims.Add(new PathPrim(PathPrimKind.Line, seg[i]));
                                    keptSubs.Add(sp);
                                }
                            }
                        }
                        else
                        {
                            // Filled mode: the region is subtracted from the ring, and a Close
                            // primitive ends each kept ring.
                            var ringsSet = DifferenceClosed(ch.Points, regionLoop);
                            if (ringsSet == null) { r.Fail = "闭合环差集走不拢"; return r; }
                            foreach (var rp in ringsSet)
                            {
                                if (rp.Count < 3) continue;
                                var sp = new SubPath { Closed = true };
                                sp.Prims.Add(new PathPrim(PathPrimKind.Move, rp[0]));
                                for (int i = 1; i < rp.Count; i++) sp.Prims.Add(new PathPrim(PathPrimKind.Line, rp[i]));
                                sp.Prims.Add(new PathPrim(PathPrimKind.Close, rp[0]));
                                keptSubs.Add(sp);
                            }
                        }
                    }
                    else
                    {
                        // Open chains are clipped the same way in both modes.
                        if (ch.Points.Count < 2) continue;
                        foreach (var seg in ClipOpenLine(ch.Points, regionLoop))
                        {
                            if (seg.Count < 2) continue;
                            var sp = new SubPath { Closed = false };
                            sp.Prims.Add(new PathPrim(PathPrimKind.Move, seg[0]));
                            for (int i = 1; i < seg.Count; i++) sp.Prims.Add(new PathPrim(PathPrimKind.Line, seg[i]));
                            keptSubs.Add(sp);
                        }
                    }
                }
            }

            // The area check runs only in filled mode. A 100×50 check box has area 5000, so tol =
            // 20, and each sample cell covers 100/64 × 50/64.
            if (!stroked && regionLoops.Count > 0)
            {
                var domain = BoundsFromLoop(regionLoops);
                var renderBounds = region.Bounds;
                if (domain.IsEmpty) { r.Fail = "路径退化无面积"; return r; }
                // The check box covers both the subject rings and the region bounds, so sampling
                // spans both the removed and the kept area.
                var checkDomain = UnionDomain(domain, renderBounds);
                if (double.IsNaN(checkDomain.Width) || checkDomain.Width <= 0 || checkDomain.Height <= 0) { r.Fail = "自检外接盒非法"; return r; }
                double expected = ExpectedOutsideArea(regionLoops, regionLoop, checkDomain, CheckGrid);
                // Only closed kept sub-paths are measured, since open pieces have no area.
                double actual = SampleArea(FlatSubLoops(keptSubs), checkDomain, CheckGrid);
                double tol = Math.Max(1e-6, checkDomain.Width * checkDomain.Height * AreaCheckRatio);
                if (Math.Abs(expected - actual) > tol) { r.Fail = string.Format("面积自检超差 期望{0:0.###} 实得{1:0.###}", expected, actual); return r; }
            }

            r.Kept = keptSubs;
            return r;
        }

        private sealed class FlatSubPath
        {
            /// <summary>
            /// A closed chain holds its points without a repeated start point.
            /// </summary>
            public bool Closed;
            public List<Point> Points = new List<Point>();
        }

        private static List<FlatSubPath> FlatChains(SubPath sp, PathCutResult r)
        {
            var res = new List<FlatSubPath>();
            // A null sub-path or one with no primitives yields no chains.
            if (sp == null || sp.Prims.Count == 0) return res;
            FlatSubPath cur = null;
            // last is the pen position; each primitive stores its end point in FirstPoint.
            Point last = default(Point);
            foreach (var pr in sp.Prims)
            {
                switch (pr.Kind)
                {
                    case PathPrimKind.Move:
                        cur = new FlatSubPath(); res.Add(cur);
                        last = pr.FirstPoint; cur.Points.Add(last);
                        break;
                    case PathPrimKind.Line:
                        // A Line or Bezier with no open chain, e.g. right after Close, starts a
                        // new chain at last, which Close set to the previous chain's start.
                        if (cur == null) { cur = new FlatSubPath(); res.Add(cur); cur.Points.Add(last); }
                        last = pr.FirstPoint; cur.Points.Add(last);
                        break;
                    case PathPrimKind.Bezier:
                        if (cur == null) { cur = new FlatSubPath(); res.Add(cur); cur.Points.Add(last); }
                        // The curve runs from last, through SecondPoint and ThirdPoint as control
                        // points, to FirstPoint as its end. The flattened points exclude last,
                        // which is already in the chain.
                        var flat = FlattenBezier(last, pr.SecondPoint, pr.ThirdPoint, pr.FirstPoint, BezierTol);
                        // More than BezierMaxPoints points returns null, which CutPathCore turns
                        // into a failure.
                        if (flat.Count > BezierMaxPoints) return null;
                        r.CurvesFlattened++;
                        foreach (var p in flat) { last = p; cur.Points.Add(last); }
                        break;
                    case PathPrimKind.Close:
                        // Close marks a chain closed only if it has at least three points; shorter
                        // chains stay open. A last point equal to the first within Eps is removed
                        // so the loop does not repeat its start.
                        if (cur != null && cur.Points.Count >= 3)
                        {
                            cur.Closed = true;
                            Point first = cur.Points[0], tail = cur.Points[cur.Points.Count - 1];
                            if (Math.Abs(first.X - tail.X) < Eps && Math.Abs(first.Y - tail.Y) < Eps)
                                cur.Points.RemoveAt(cur.Points.Count - 1);
                        }
                        if (cur != null && cur.Points.Count > 0) last = cur.Points[0];
                        cur = null;
                        break;
                }
            }
            // 子路径标记闭合但未显式追加 Close 时，首尾自动缝合
            if (sp.Closed && cur != null && cur.Points.Count >= 3 && !cur.Closed)
            {
                cur.Closed = true;
                Point first = cur.Points[0], tail = cur.Points[cur.Points.Count - 1];
                if (Math.Abs(first.X - tail.X) < Eps && Math.Abs(first.Y - tail.Y) < Eps)
                    cur.Points.RemoveAt(cur.Points.Count - 1);
            }
            var filtered = new List<FlatSubPath>();
            // Closed chains need three points and open chains two; smaller ones are dropped.
            foreach (var ch in res) { if (ch.Points.Count >= (ch.Closed ? 3 : 2)) filtered.Add(ch); }
            return filtered;
        }

        private static List<List<Point>> FlatSubLoops(List<SubPath> subs)
        {
            var loops = new List<List<Point>>();
            foreach (var sp in subs)
            {
                if (!sp.Closed) continue;
                var loop = new List<Point>();
                // Takes one vertex per non-Close primitive, which matches sub-paths built from
                // Move and Line only, as CutPathCore builds them.
                foreach (var pr in sp.Prims)
                {
                    if (pr.Kind == PathPrimKind.Close) continue;
                    loop.Add(pr.FirstPoint);
                }
                if (loop.Count >= 3) loops.Add(loop);
            }
            return loops;
        }

        private static Rect BoundsFromLoop(List<List<Point>> loops)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            bool any = false;
            foreach (var lp in loops)
                foreach (var p in lp)
                {
                    any = true;
                    if (p.X < minX) minX = p.X;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.Y > maxY) maxY = p.Y;
                }
            // No points gives Rect.Empty. Points all on one line give a zero-width or zero-height
            // rectangle, which is not Empty.
            if (!any) return Rect.Empty;
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        private static Rect UnionDomain(Rect a, Rect b)
        {
            // An empty side passes the other rectangle through unchanged.
            if (a.IsEmpty) return b;
            if (b.IsEmpty) return a;
            double minX = Math.Min(a.Left, b.Left), minY = Math.Min(a.Top, b.Top);
            double maxX = Math.Max(a.Right, b.Right), maxY = Math.Max(a.Bottom, b.Bottom);
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }
    }
}
