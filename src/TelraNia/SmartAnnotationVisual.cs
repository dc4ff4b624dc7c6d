/*
 * Implements an annotation that pairs a text body (circle, rectangle, oblong or triangle) with an
 * optional leader or teardrop tail ending at a tip, with text optionally laid out as Markdown.
 * GetGeomSize is the cached source of half-sizes, and bounds, start edge, hit testing and Render
 * all build on it, so changing one shape's sizing changes how that shape is laid out, hit and
 * drawn. Annotations can snap into a tree through ParentNode, ParentDir and ChildrenNodes, which
 * Move, MoveSubtree and the detach methods keep consistent. A tip can instead attach to a host's
 * snap point, recorded in SnapHost and in the host's follower set. Horizontal-line annotations use
 * a separate snapping path and draw seams where neighbours meet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Licensing;

namespace TelraNia
{
    // 多级指引标注元素
    public class SmartAnnotationVisual : BaseVisual
    {
        // GetGeomSize 的缓存
        bool _gsValid;
        /// <summary>
        /// Each cache key mirrors one input that GetGeomSize reads, so changing text, font, size,
        /// bold, direction, Markdown mode or shape forces a recompute; _gsValid is false until the
        /// first computation.
        /// </summary>
        string _gsText, _gsFont, _gsShape;
        double _gsFs, _gsTd;
        bool _gsBold, _gsMd;
        Size _gsSize;
        public SmartAnnotationVisual() { }
        /// <summary>
        /// Bend points are absolute canvas coordinates, not offsets from Center, so Move shifts
        /// them explicitly; they sit between the start edge and the tip in GetLeaderPath.
        /// </summary>
        public List<Point> LeaderBends { get; set; } = new List<Point>();
        public Point Center { get; set; }
        /// <summary>
        /// The tip is stored relative to Center; (0,0) means there is no tail, and snapping to a
        /// parent sets it to (0,0).
        /// </summary>
        public Point TipOffset { get; set; }
        /// <summary>文本框（形状名以「文本」开头）或引线标注。</summary>
        public AnnoToolKind AnnoKind => (ShapeType ?? "").StartsWith("文本", StringComparison.Ordinal) ? AnnoToolKind.Text : AnnoToolKind.Callout;
        /// <summary>
        /// When set, Render adds an inflated outline and a crosshair anchor, but only for shapes
        /// that reach the end of Render; plain text shapes return before that point.
        /// </summary>
        internal bool PendingOutline { get; set; }
        public bool CanBendLeader
        {
            // Bends are only allowed on the three shapes that draw a plain polyline leader, and
            // only while the tail is visible and the fill colour is not fully transparent.
            get => HasTailVisible && FillColor.A > 0
                && (ShapeType == "横线文本" || ShapeType == "圆形(线)" || ShapeType == "矩形(线)");
        }
        // 指引线全折线路径(绝对坐标):边缘起点 → 折点 → 末端。
        public List<Point> GetLeaderPath()
        {
            // Capacity is bends plus two, one for the start edge and one for the tip.
            var p = new List<Point>((LeaderBends?.Count ?? 0) + 2);
            p.Add(GetStartEdge());
            if (LeaderBends != null) p.AddRange(LeaderBends);
            p.Add(GetAbsoluteTip());
            return p;
        }
        public bool TryInsertLeaderBend(Point p)
        {
            if (IsLocked || !CanBendLeader) return false;
            // bestD starts at 9, so the click must land within 9 units of a segment to count.
            var path = GetLeaderPath(); int bestSeg = -1; Point bestPt = default; double bestD = 9d;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                var a = path[i]; var b = path[i + 1];
                // Segments shorter than about 0.001 units are skipped so the projection never
                // divides by zero.
                double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy; if (l2 < 1e-6) continue;
                // t is the projection parameter along a→b; only strictly interior projections
                // count, so clicks beyond either end of a segment are ignored.
                double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2; if (t <= 0 || t >= 1) continue;
                var q = new Point(a.X + dx * t, a.Y + dy * t); double d = (p - q).Length;
                // Using <= means that on a tie the later segment wins.
                if (d <= bestD) { bestD = d; bestSeg = i; bestPt = q; }
            }
            if (bestSeg < 0) return false; // 未命中线上
            // Rejecting points within 3 units of a segment end stops near-duplicate bends from
            // stacking on existing vertices.
            if ((bestPt - path[bestSeg]).Length < 3 || (bestPt - path[bestSeg + 1]).Length < 3) return false; // 太靠端点
            if (LeaderBends == null) LeaderBends = new List<Point>();
            // Segment i runs from path[i] to path[i+1], and path[i+1] is LeaderBends[i], so
            // inserting at i puts the bend between them; for example, with bends [B0] and a hit on
            // B0→tip, i is 1 and the bend is appended after B0.
            LeaderBends.Insert(bestSeg, bestPt); Render(); return true;
        }
        public bool RemoveLeaderBendAt(int idx)
        {
            // Out-of-range indices return false rather than throwing.
            if (LeaderBends == null || idx < 0 || idx >= LeaderBends.Count) return false;
            LeaderBends.RemoveAt(idx); Render(); return true;
        }
        public double TextDirection { get; set; } = 0;//标注朝向角度。0水平/90垂直
        //智能标注的字体不允许倾斜
        public bool FontBold { get; set; }
        public bool HideTail { get; set; } = false;
        public double TextBorderWidth { get; set; } = 0;
        public bool TextMarkdown { get; set; }
        /// <summary>
        /// Cached Markdown layout plus the inputs it was built from; GetMarkdownLayout rebuilds it
        /// only when one of them changes.
        /// </summary>
        PageLayout _mdLayout;
        string _mdKeyText, _mdKeyFont; double _mdKeyFs, _mdKeyW; bool _mdKeyBold;
        internal PageLayout GetMarkdownLayout()
        {
            if (!TextMarkdown) return null;
            // The layout width comes from the font size on every call, so the width key also
            // catches any change in that computed width.
            double W = MarkdownRenderer.ComputeAutoWidth(FontSize);
            if (_mdLayout != null && _mdKeyText == TextContent && _mdKeyFont == FontFamily && _mdKeyFs == FontSize && _mdKeyBold == FontBold && _mdKeyW == W) return _mdLayout;
            _mdLayout = MarkdownRenderer.LayoutChatMarkdown(TextContent, FontSize, FontFamily, FontBold, W);
            _mdKeyText = TextContent; _mdKeyFont = FontFamily; _mdKeyFs = FontSize; _mdKeyBold = FontBold; _mdKeyW = W; return _mdLayout;
        }
        /// <summary>
        /// Normalises the angle into [0,180) and tests for 90 within 0.01; for example -90 gives
        /// (-90 + 180) % 180 = 90, and 270 also gives 90, so both count as odd quarter turns.
        /// </summary>
        private bool IsOddQuarterTurn => Math.Abs((TextDirection % 180d + 180d) % 180d - 90d) < 0.01;
        // 几何半尺寸(带缓存):圆形为半径,其余为半宽/半高
        public Size GetGeomSize()
        {
            // A cached result is returned only when every input matches what it was computed from.
            if (_gsValid && _gsFs == FontSize && _gsBold == FontBold && _gsTd == TextDirection && _gsMd == TextMarkdown
                && _gsText == TextContent && _gsFont == FontFamily && _gsShape == ShapeType) return _gsSize;
            var ml = GetMarkdownLayout();
            var ft = ml != null ? null : MakeText(TextContent, FontSize, Brushes.Black, FontFamily, FontBold);
            double hw, hh;
            // Markdown layouts get their padding here (0.3 of the font size horizontally, 0.45
            // vertically); plain text is padded later and only for non-circle shapes.
            if (ml != null) { hw = ml.Width / 2 + FontSize * 0.3; hh = ml.Height / 2 + FontSize * 0.45; }
            else { hw = ft.Width / 2; hh = ft.Height / 2; }
            // The full text width is captured before any padding because the triangle sizing below
            // is based on the raw text width.
            double textW = hw * 2;
            Size size;
            if (ShapeType.Contains("圆形"))
            {
                // The radius is the half-diagonal of the text plus 0.4 of the font size, floored
                // at 0.9 of the font size; for example hw 30, hh 10 and size 20 give √1000 + 8 ≈
                // 39.6.
                double r = Math.Max(Math.Sqrt(hw * hw + hh * hh) + FontSize * 0.4, FontSize * 0.9);
                size = new Size(r, r);
            }
            else
            {
                if (ml == null) { hw += FontSize * 0.3; hh += FontSize * 0.3; }
                // For oblongs, adding the half-height to the half-width leaves room for the
                // semicircular ends that Render draws with corner radius min(w,h).
                if (ShapeType.StartsWith("文本") && ShapeType.Contains("长圆")) hw += hh;
                else if (ShapeType.StartsWith("文本") && ShapeType.Contains("三角形"))
                {
                    double avail = textW * 0.95;
                    double lineH = FontSize * 0.92;
                    double pad = lineH * 0.32;
                    // The width-to-height ratio is clamped to [1.1, 2.1]; for example text width
                    // 100 at size 20 gives avail 95, lineH 18.4 and 95/18.4·0.6 ≈ 3.1, which
                    // clamps to 2.1.
                    double ratio = Math.Min(2.1, Math.Max(1.1, avail / lineH * 0.6));
                    double slant = Math.Sqrt(ratio * ratio + 4);
                    // Continuing the example, slant is √(2.1² + 4) = 2.9 and k is 0.8/5 = 0.16; k
                    // is also the fraction TriangleInnerOffset later returns, so the text shift
                    // stays consistent with this sizing.
                    double k = (slant - ratio) / (slant + ratio);
                    double edgePad = pad * slant / 2;
                    // With pad ≈ 5.89, edgePad ≈ 8.54, and halfH = (2·56.04/2.1 + 9.2)/1.16 ≈
                    // 53.9, giving hw = 2.1·53.9 ≈ 113.3.
                    double halfH = (2 * (avail / 2 + edgePad) / ratio + lineH / 2) / (1 + k);
                    hw = ratio * halfH;
                    hh = halfH;
                }
                // Non-text shapes turned by an odd quarter turn swap width and height, because
                // their outline is drawn unrotated while their text is rotated; text shapes
                // instead rotate their whole outline.
                size = !ShapeType.StartsWith("文本") && IsOddQuarterTurn ? new Size(hh, hw) : new Size(hw, hh);
            }
            // All cache keys are stored together with the size so the next call can take the early
            // return.
            _gsText = TextContent; _gsFont = FontFamily; _gsShape = ShapeType; _gsFs = FontSize;
            _gsBold = FontBold; _gsTd = TextDirection; _gsMd = TextMarkdown; _gsSize = size; _gsValid = true;
            return size;
        }
        // 横线文本的横线两端点(底边,随朝向旋转)
        public void GetHLineEndpoints(out Point a, out Point b)
        {
            Size g = GetGeomSize();
            bool odd = IsOddQuarterTurn;
            // GetGeomSize already swapped the axes for odd quarter turns, so they are swapped back
            // here to get the unrotated line half-length before rotating.
            double hw = odd ? g.Height : g.Width, hh = odd ? g.Width : g.Height;
            // Both endpoints lie on the bottom edge, hh below Center, before the rotation is
            // applied.
            a = new Point(Center.X - hw, Center.Y + hh);
            b = new Point(Center.X + hw, Center.Y + hh);
            if (Math.Abs(TextDirection) > 0.01)
            {
                // The rotation by -TextDirection about Center matches the transform Render pushes
                // for rotated text, so the line turns with its text.
                var rt = new RotateTransform(-TextDirection, Center.X, Center.Y);
                a = rt.Transform(a);
                b = rt.Transform(b);
            }
        }
        public string ShapeType { get; set; } = "圆形(线)";//文本:矩形、长圆、 水滴:矩形(线)、长圆(线)、圆形(线) 
        public string EndStyle { get; set; } = "实心圆点";
        public double EndSize { get; set; } = 15;
        public double TailWidth { get; set; } = 2;
        public double ArrowRatio { get; set; } = 4;
        public string FontFamily { get; set; } = "仿宋"; public Color TextColor { get; set; } = Colors.Red;
        public Color TextBgColor { get; set; } = Colors.Transparent;
        public Color TextBorderColor { get; set; } = Colors.Transparent;
        public SmartAnnotationVisual ParentNode { get; set; }
        // 尖端吸附的唯一宿主
        public BaseVisual SnapHost { get; set; }
        // 当前挂载到父节点的哪侧: "L"左 / "R"右 / "T"上 / "B"下
        public string ParentDir { get; set; }
        //可选: "L", "R", "T", "B"
        public Dictionary<string, SmartAnnotationVisual> ChildrenNodes = new Dictionary<string, SmartAnnotationVisual> {
            { "L", null }, { "R", null }, { "T", null }, { "B", null }
        };

        public Point GetAbsoluteTip() => new Point(Center.X + TipOffset.X, Center.Y + TipOffset.Y);
        // 指引线起点:横线取离尖端较近的端点,圆形取朝向尖端的圆周点,其余取离尖端最近的角点。
        public Point GetStartEdge()
        {
            // Shapes other than circles and horizontal lines measure from the unrotated corners,
            // so the start point ignores TextDirection for them.
            var tip = GetAbsoluteTip(); Size g = GetGeomSize();
            double w = g.Width, h = g.Height;
            if (ShapeType == "横线文本")
            {
                GetHLineEndpoints(out Point A0, out Point B0);
                return (tip - A0).Length <= (tip - B0).Length ? A0 : B0;
            }
            if (ShapeType.Contains("圆形"))
            {
                // The circle point lies along the direction of TipOffset, at radius w from Center.
                double ang = Math.Atan2(TipOffset.Y, TipOffset.X);
                return new Point(Center.X + w * Math.Cos(ang), Center.Y + w * Math.Sin(ang));
            }
            Point[] cs = { new Point(Center.X - w, Center.Y - h), new Point(Center.X + w, Center.Y - h),
                           new Point(Center.X + w, Center.Y + h), new Point(Center.X - w, Center.Y + h) };
            // Picks whichever of the four box corners is closest to the tip; on a tie the earlier
            // corner in the array is kept.
            return cs.OrderBy(c => (c - tip).Length).First();
        }
        private bool TailInteractive =>
            // 尖端仅在有填充色或水滴形状时响应命中/吸附
            FillColor.A > 0 || ShapeType.Contains("水滴");
        /// <summary>
        /// All conditions must hold: a non-zero offset, no parent, a non-text shape, the tail not
        /// hidden, and an interactive tail.
        /// </summary>
        private bool HasTailVisible =>
            (TipOffset.X != 0 || TipOffset.Y != 0)
            // 已挂接节点的 TipOffset 是挂接前的遗留值,不可作为退出点(会把退出射线拉到远处乱指)
            && ParentNode == null
            && !ShapeType.StartsWith("文本") && !HideTail
            && TailInteractive;                              // 尖端隐藏规则
        private bool IsRotatedPlainText => ShapeType.StartsWith("文本") && Math.Abs(TextDirection) > 0.01;
        private bool IsTrianglePlain => ShapeType.StartsWith("文本") && ShapeType.Contains("三角形");
        internal static Point[] MakeTriangleVertices(Point c, double w, double h) => new[] { new Point(c.X, c.Y - h), new Point(c.X + w, c.Y + h), new Point(c.X - w, c.Y + h) };
        /// <summary>
        /// Sign test on the three edge cross products: the point is outside only when signs are
        /// mixed, so points on an edge count as inside, whatever the winding.
        /// </summary>
        internal static bool IsPointInTriangle(Point p, Point[] t) { double d1 = Cross(t[0], t[1], p), d2 = Cross(t[1], t[2], p), d3 = Cross(t[2], t[0], p); return !((d1 < 0 || d2 < 0 || d3 < 0) && (d1 > 0 || d2 > 0 || d3 > 0)); }
        static double Cross(Point a, Point b, Point c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        // 三角形文本的文字纵向偏移
        internal static double TriangleInnerOffset(double w, double h)
        {
            // Non-positive or NaN sizes return 0, so no inset is applied.
            if (!(w > 0) || !(h > 0)) return 0;
            // For a triangle with half-width w and half-height h, this returns h·(s−w)/(s+w) with
            // s = √(w²+4h²); when w = ratio·h this equals k·h from the sizing in GetGeomSize, for
            // example 0.16·53.9 ≈ 8.6.
            double s = Math.Sqrt(w * w + 4 * h * h);
            return h * (s - w) / (s + w);
        }
        internal double GetTriangleInset(double w, double h) => IsTrianglePlain ? TriangleInnerOffset(w, h) : 0;
        // 旋转文本取旋转后的 AABB 半尺寸;圆形及未旋转时直接返回几何半尺寸。
        public Size GetCanvasHalfExtent()
        {
            Size g = GetGeomSize();
            if (!IsRotatedPlainText || ShapeType.Contains("圆形")) return g;
            double th = TextDirection * Math.PI / 180.0;
            double co = Math.Abs(Math.Cos(th)), si = Math.Abs(Math.Sin(th));
            // Axis-aligned half-extent of a box rotated by TextDirection; for example w 40, h 10
            // at 30° gives 40·0.866 + 10·0.5 ≈ 39.6 by 40·0.5 + 10·0.866 ≈ 28.7.
            return new Size(g.Width * co + g.Height * si, g.Width * si + g.Height * co);
        }
        Rect AddOutsideTip(Rect b)
        {
            // Adds a 10×10 box centred on the tip so that redraw and view bounds include an
            // outside tip.
            if (ParentNode == null && (TipOffset.X != 0 || TipOffset.Y != 0)) // 已挂接节点的 TipOffset 非真实出口,避免扩大视口失效
            { var T = GetAbsoluteTip(); b.Union(new Rect(T.X - 5, T.Y - 5, 10, 10)); }
            return b;
        }
        public Rect GetLocalBounds()
        {
            Size g = GetGeomSize();
            // Uses the unrotated body box plus the tip, so for rotated plain text GetBounds uses
            // the rotated extent instead.
            return AddOutsideTip(new Rect(Center.X - g.Width, Center.Y - g.Height, g.Width * 2, g.Height * 2));
        }
        public override Rect GetBounds()
        {
            if (!IsRotatedPlainText) return AddLeaderBendBounds(GetLocalBounds());
            Size g = GetCanvasHalfExtent();
            return AddLeaderBendBounds(AddOutsideTip(new Rect(Center.X - g.Width, Center.Y - g.Height, g.Width * 2, g.Height * 2)));
        }
        Rect AddLeaderBendBounds(Rect b)
        {
            if (LeaderBends == null) return b;
            // Each bend gets a 10×10 box, the same margin the tip receives.
            foreach (var p in LeaderBends) b.Union(new Rect(p.X - 5, p.Y - 5, 10, 10));
            return b;
        }
        public Rect GetSelectionBounds()
        {
            Size g = GetGeomSize();
            // Body box only: it excludes tip and bends, and Render uses it for the selection frame
            // and the pending outline.
            return new Rect(Center.X - g.Width, Center.Y - g.Height, g.Width * 2, g.Height * 2);
        }

        public override IEnumerable<Point> GetSnapPoints()
        {
            // The centre is always offered as a snap point; the tip is added only while the tail
            // is visible.
            yield return Center;// 文本块中心
            if (HasTailVisible)// 水滴尖端或文本末端
            { yield return GetAbsoluteTip(); }
        }
        public override void Render()
        {
            if (ClearIfHidden()) return;
            using (var dc = OpenRender())
            {
                var mb = FrozenBrush(MainColor);
                var tb = FrozenBrush(TextColor);
                var fb = FrozenBrush(FillColor);
                var pen = FrozenPen(MainColor, DocStrokeW(LineWidth));
                // The tail uses the fill colour unless it is fully transparent, in which case it
                // falls back to the main colour.
                var TailColor = FillColor.A == 0 ? MainColor : FillColor;
                var tailPen = FrozenPen(TailColor, DocStrokeW(TailWidth));
                // Alpha 1 white is almost invisible; it is used wherever no text background colour
                // is set.
                var whiteBg = FrozenBrush(Color.FromArgb(1, 255, 255, 255));
                Size g = GetGeomSize();
                double w = g.Width, h = g.Height;
                bool isDrop = ShapeType.Contains("水滴");
                bool isLine = ShapeType.Contains("线") && !ShapeType.Contains("横线");
                bool isHL = ShapeType == "横线文本";
                bool isPlain = ShapeType.StartsWith("文本");
                bool hasTail = HasTailVisible;
                Point tip = GetAbsoluteTip();
                // Without a visible tail the start edge is not needed, so Center is used instead.
                Point start = hasTail ? GetStartEdge() : Center;
                Geometry shape;
                if (ShapeType.Contains("圆形")) shape = new EllipseGeometry(Center, w, w);
                else if (isPlain && ShapeType.Contains("长圆"))
                {
                    // The corner radius equals the smaller half-size, so the short sides become
                    // full semicircles.
                    double rr = Math.Max(0, Math.Min(w, h));
                    shape = new RectangleGeometry(new Rect(Center.X - w, Center.Y - h, w * 2, h * 2), rr, rr);
                }
                else if (IsTrianglePlain)
                {
                    Point[] v = MakeTriangleVertices(Center, w, h);
                    // Apex at the top and base at the bottom, matching the point order of
                    // MakeTriangleVertices used in hit testing.
                    var sg = new StreamGeometry(); using (var c = sg.Open()) { c.BeginFigure(v[0], true, true); c.LineTo(v[1], true, false); c.LineTo(v[2], true, false); } sg.Freeze(); shape = sg;
                }
                else shape = new RectangleGeometry(new Rect(Center.X - w, Center.Y - h, w * 2, h * 2));
                if (isDrop)
                {
                    Geometry dropPath = null;
                    if (hasTail)
                    {
                        double d = new Vector(TipOffset.X, TipOffset.Y).Length;
                        // The teardrop tail is built only when the tip lies beyond distance w from
                        // Center.
                        if (d > w)
                        {
                            double a = Math.Atan2(TipOffset.Y, TipOffset.X);
                            // For circles, acos(w/d) is the angle to the tangent points seen from
                            // the tip, so the tail joins the circle smoothly; for example w 30 and
                            // d 60 give 60°. Rectangles use a fixed 0.8 rad on a circle of radius
                            // 0.8·min(w,h).
                            double da = ShapeType.Contains("圆形") ? Math.Acos(w / d) : .8;
                            double r = ShapeType.Contains("圆形") ? w : Math.Min(w, h) * .8;
                            var P1 = new Point(Center.X + r * Math.Cos(a + da), Center.Y + r * Math.Sin(a + da));
                            var P2 = new Point(Center.X + r * Math.Cos(a - da), Center.Y + r * Math.Sin(a - da));
                            var sg = new StreamGeometry(); using (var c = sg.Open()) { c.BeginFigure(P1, true, true); c.LineTo(tip, true, false); c.LineTo(P2, true, false); } sg.Freeze(); dropPath = sg;
                        }
                    }
                    if (dropPath != null)
                    {
                        var fill = FillColor.A > 0 ? fb : whiteBg;
                        // Drawing order matters: first the tail alone (with the body removed) is
                        // filled, then the union outline is stroked, then the body is drawn last
                        // so its background and stroke sit on top of the seam.
                        dc.DrawGeometry(fill, null, new CombinedGeometry(GeometryCombineMode.Exclude, dropPath, shape));
                        dc.DrawGeometry(whiteBg, pen, new CombinedGeometry(GeometryCombineMode.Union, shape, dropPath));
                        dc.DrawGeometry(TextBgColor.A > 0 ? FrozenBrush(TextBgColor) : whiteBg, pen, shape);
                    }
                    else
                        dc.DrawGeometry(TextBgColor.A > 0 ? FrozenBrush(TextBgColor) : whiteBg, pen, shape);
                }
                else if (isLine || isHL)
                {
                    if (hasTail && FillColor.A > 0)
                    {
                        var path = GetLeaderPath();
                        // pred is the last bend, or the start edge when there are no bends, and it
                        // sets the direction of the arrowhead at the tip.
                        var pred = path[path.Count - 2]; bool arr = IsArrowCap(EndStyle);
                        // For end styles that truncate the shaft, the final segment stops at the
                        // arrow base so the line does not run through the arrowhead.
                        Point tipEnd = TruncatesShaft(EndStyle) ? ArrowBasePoint(pred, tip, EndSize, ArrowRatio) : tip;
                        // The path is drawn segment by segment, and only the final segment uses
                        // the adjusted end point.
                        for (int k = 1; k < path.Count; k++) dc.DrawLine(tailPen, path[k - 1], k == path.Count - 1 ? tipEnd : path[k]);
                        var tipFill = fb;
                        if (EndStyle == "实心圆点") dc.DrawEllipse(tipFill, null, tip, EndSize / 2, EndSize / 2);
                        else if (arr)
                        {
                            if (EndStyle == "开式箭头") dc.DrawGeometry(null, tailPen, MakeArrowOpen(pred, tip, EndSize, ArrowRatio));
                            else { var ag = MakeArrow(pred, tip, EndSize, ArrowRatio); if (EndStyle == "空心箭头") dc.DrawGeometry(null, tailPen, ag); else dc.DrawGeometry(tipFill, null, ag); }
                        }
                    }
                    if (isHL)
                    {
                        GetHLineDrawEndpoints(out Point a, out Point b);
                        dc.DrawLine(pen, a, b);
                        // The seam points, when present, bridge the gap left by
                        // GetHLineDrawEndpoints trimming the line ends.
                        var jp = GetHLineSnapJoint();
                        if (jp != null) for (int k = 1; k < jp.Length; k++) dc.DrawLine(pen, jp[k - 1], jp[k]);
                    }
                    else if (ShapeType.Contains("圆形"))
                    {
                        dc.DrawEllipse(TextBgColor.A > 0 ? FrozenBrush(TextBgColor) : whiteBg, null, Center, w, w);
                        BaseVisual.DrawCircleStroke(dc, Center, w, pen);
                    }
                    else
                    {
                        var r = new Rect(Center.X - w, Center.Y - h, w * 2, h * 2);
                        dc.DrawRectangle(TextBgColor.A > 0 ? FrozenBrush(TextBgColor) : whiteBg, pen, r);
                    }
                }
                else
                {
                    // 文本:圆角矩形/长圆/三角形 + 文本(可旋转绘制，不含尖端)
                    var textBorderPen = TextBorderColor.A > 0 && TextBorderWidth > 0 ? FrozenPen(TextBorderColor, Math.Max(1, DocStrokeW(TextBorderWidth))) : null;
                    var textBgBrush = TextBgColor.A > 0 ? FrozenBrush(TextBgColor) : whiteBg;
                    var ml = GetMarkdownLayout();
                    var ft = ml != null ? null : MakeText(TextContent, FontSize, tb, FontFamily, FontBold);
                    bool rotateText = Math.Abs(TextDirection) > 0.01;
                    // The transform is pushed before the shape, so for plain text the outline,
                    // text and selection visuals all rotate together.
                    if (rotateText) dc.PushTransform(new RotateTransform(-TextDirection, Center.X, Center.Y));
                    dc.DrawGeometry(textBgBrush, textBorderPen, shape);
                    // Triangles shift the text down by the inset so it sits in the wider lower
                    // part; other shapes get 0.
                    double dy = GetTriangleInset(w, h);
                    if (ml != null) MarkdownRenderer.DrawLayout(dc, ml, new Point(Center.X - ml.Width / 2, Center.Y + dy - ml.Height / 2), TextColor, FontFamily, 1d, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    else DrawTextOrThin(dc, ft, new Point(Center.X - ft.Width / 2, Center.Y + dy - ft.Height / 2), TextColor);
                    if (IsSelected)
                    {
                        DrawSelectionBox(dc, GetSelectionBounds());
                        DrawHandles(dc, Center);
                        DrawLockedOverlay(dc, GetLocalBounds());
                    }
                    if (rotateText) dc.Pop();
                    // Plain text returns here, so the tip handles and the pending outline below
                    // never apply to it.
                    return;
                }
                var ml2 = GetMarkdownLayout();
                var ft2 = ml2 != null ? null : MakeText(TextContent, FontSize, tb, FontFamily, FontBold);
                bool rotateText2 = Math.Abs(TextDirection) > 0.01;
                // Here only the text rotates; the outline was drawn unrotated, with its width and
                // height already swapped by GetGeomSize for odd quarter turns.
                if (rotateText2) dc.PushTransform(new RotateTransform(-TextDirection, Center.X, Center.Y));
                if (ml2 != null) MarkdownRenderer.DrawLayout(dc, ml2, new Point(Center.X - ml2.Width / 2, Center.Y - ml2.Height / 2), TextColor, FontFamily, 1d, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                else DrawTextOrThin(dc, ft2, new Point(Center.X - ft2.Width / 2, Center.Y - ft2.Height / 2), TextColor);
                if (rotateText2) dc.Pop();
                if (IsSelected)
                {
                    DrawSelectionBox(dc, GetSelectionBounds());
                    DrawHandles(dc, Center);
                    if (hasTail) DrawCircleHandles(dc, tip);
                    // Bend handles are shown only while the tail is visible, which matches when
                    // HitTestHandle accepts "lb" handles.
                    if (hasTail && LeaderBends != null && LeaderBends.Count > 0) DrawHandles(dc, LeaderBends.ToArray());
                    DrawLockedOverlay(dc, GetBounds());
                }
                if (PendingOutline)
                {
                    var bb = GetSelectionBounds();
                    // The pending frame is the body box inflated by 3 on each side, with a
                    // crosshair of 9-unit arms around a 4.5-radius dot at the tip, or at Center
                    // when there is no tail.
                    dc.DrawRectangle(null, PendingBorderPen, new Rect(bb.X - 3, bb.Y - 3, bb.Width + 6, bb.Height + 6));
                    Point anchor = hasTail ? tip : Center;
                    dc.DrawEllipse(PendingAnchorFill, PendingAnchorPen, anchor, 4.5, 4.5);
                    dc.DrawLine(PendingAnchorPen, new Point(anchor.X - 9, anchor.Y), new Point(anchor.X + 9, anchor.Y));
                    dc.DrawLine(PendingAnchorPen, new Point(anchor.X, anchor.Y - 9), new Point(anchor.X, anchor.Y + 9));
                }
            }
        }
        public override string HitTestHandle(Point p)
        {
            bool hasTail = HasTailVisible;
            var tip = GetAbsoluteTip();
            // Checks run in priority order: tip within 10 units, then bend handles within 7, then
            // the body, then the teardrop tail, then leader segments.
            if (!IsLocked && hasTail && (p - tip).Length <= 10) return "tip";
            if (!IsLocked && hasTail && IsSelected && LeaderBends != null)
                for (int i = 0; i < LeaderBends.Count; i++)
                    if ((p - LeaderBends[i]).Length <= 7) return "lb" + i;
            Size gh = GetGeomSize();
            double w = gh.Width, h = gh.Height;
            // For rotated plain text the point is rotated by +TextDirection, undoing Render's
            // -TextDirection, so the unrotated shape tests below can be used.
            Point q = IsRotatedPlainText ? new RotateTransform(TextDirection, Center.X, Center.Y).Transform(p) : p;
            bool bodyHit;
            if (ShapeType.Contains("圆形")) bodyHit = NearEllipse(Center, w, w, q, 9) || NearText(q, Center, w * 0.65, w * 0.65);
            else if (ShapeType == "横线文本") { GetHLineEndpoints(out Point A, out Point B); bodyHit = NearLine(p, A, B, 9) || NearText(p, Center, w, h); }
            else if (IsTrianglePlain) bodyHit = IsPointInTriangle(q, MakeTriangleVertices(Center, w, h)) || NearText(q, Center, w * 0.55, h * 0.55);
            else { var r = new Rect(Center.X - w, Center.Y - h, w * 2, h * 2); bodyHit = NearRect(q, r, 9) || NearText(q, Center, w * 0.65, h * 0.65); }
            // The body can still be hit when the shape is locked; only the tip, bend, teardrop and
            // leader hits check IsLocked.
            if (bodyHit) return "body";
            if (!IsLocked && hasTail && ShapeType.Contains("水滴"))
            {
                double d = new Vector(TipOffset.X, TipOffset.Y).Length;
                // Rebuilds the same teardrop triangle as Render, so the hit area matches what is
                // drawn.
                if (d > w)
                {
                    double a = Math.Atan2(TipOffset.Y, TipOffset.X);
                    double da = ShapeType.Contains("圆形") ? Math.Acos(w / d) : .8;
                    double r = ShapeType.Contains("圆形") ? w : Math.Min(w, h) * .8;
                    var p1 = new Point(Center.X + r * Math.Cos(a + da), Center.Y + r * Math.Sin(a + da));
                    var p2 = new Point(Center.X + r * Math.Cos(a - da), Center.Y + r * Math.Sin(a - da));
                    if (PointInTri(p, p1, p2, tip)) return "outer";
                }
            }
            // Leader segments within 8 units report "outer", the same result as a teardrop hit.
            if (!IsLocked && hasTail && CanBendLeader)
            {
                var path = GetLeaderPath();
                for (int i = 1; i < path.Count; i++)
                    if (NearLine(p, path[i - 1], path[i], 8)) return "outer";
            }
            return null;
        }
        static bool PointInTri(Point p, Point a, Point b, Point c)
        {
            double d1 = EdgeSide(p, a, b), d2 = EdgeSide(p, b, c), d3 = EdgeSide(p, c, a);
            return !((d1 < 0 || d2 < 0 || d3 < 0) && (d1 > 0 || d2 > 0 || d3 > 0));
        }
        static double EdgeSide(Point a, Point b, Point c) => (c.X - b.X) * (a.Y - b.Y) - (c.Y - b.Y) * (a.X - b.X);
        public override void MoveHandle(string handle, Point p)
        {
            // The tip handle sets an absolute position, stored back relative to Center.
            if (handle == "tip") TipOffset = new Point(p.X - Center.X, p.Y - Center.Y);
            else if (handle == "body")
            {
                // For "body", p becomes the new Center rather than a delta.
                Vector delta = p - Center;
                // Subtracting the delta from TipOffset keeps the absolute tip fixed while the body
                // moves.
                if (TipOffset.X != 0 || TipOffset.Y != 0) TipOffset = new Point(TipOffset.X - delta.X, TipOffset.Y - delta.Y);
                Center = p;
                // Seeding the set with this node stops any child path from moving this node again.
                var moved = new HashSet<BaseVisual> { this };
                foreach (var c in ChildrenNodes.Values) c?.Move(delta, moved);
            }
            else if (handle != null && handle.Length > 2 && handle.StartsWith("lb") && int.TryParse(handle.Substring(2), out int bi)
                && LeaderBends != null && bi >= 0 && bi < LeaderBends.Count) LeaderBends[bi] = p;
            Render();
        }

        public override void Move(Vector delta, HashSet<BaseVisual> moved = null)
        {
            // The moved set prevents visiting a node twice, so shared or cyclic links cannot cause
            // endless recursion.
            if (moved == null) moved = new HashSet<BaseVisual>();
            if (moved.Contains(this)) return;
            moved.Add(this);
            // TipOffset is left unchanged, so the tip travels with the body, and the bends are
            // shifted to match.
            Center += delta;
            if (LeaderBends != null) for (int i = 0; i < LeaderBends.Count; i++) LeaderBends[i] += delta;
            Render();
            foreach (var child in ChildrenNodes.Values) child?.Move(delta, moved);
        }

        public void DetachFromParent()
        {
            if (SnapHost != null)
            {
                // Removing this node from the host's followers keeps the host from updating a
                // detached tip.
                SnapHost.SnapFollowers.Remove(this);
                SnapHost = null;
                Render();
            }
            if (ParentNode != null)
            {
                var oldParent = ParentNode;
                // The loop walks a copy of the keys so the dictionary can be written inside it.
                foreach (var dir in ParentNode.ChildrenNodes.Keys.ToList())
                    if (ParentNode.ChildrenNodes[dir] == this) ParentNode.ChildrenNodes[dir] = null;
                ParentNode = null; ParentDir = null;
                // A zero offset is what attaching left behind, so a default tip is made 110 units
                // out at 135°, (−77.8, 77.8), and any stale bends are dropped.
                if (TipOffset.X == 0 && TipOffset.Y == 0)
                {
                    double a = 3 * Math.PI / 4;
                    TipOffset = new Point(110 * Math.Cos(a), 110 * Math.Sin(a));
                    LeaderBends?.Clear();
                }
                // The old parent is redrawn because its seams or joints may have depended on this
                // child.
                oldParent.Render();
            }
        }
        // 与 DetachFromParent 相同,但不改 Center;解除宿主时不单独重绘,脱离父节点后再重绘自身。
        public void DetachFromParentKeepPos()
        {
            if (SnapHost != null)
            {
                SnapHost.SnapFollowers.Remove(this);
                SnapHost = null;
            }
            if (ParentNode != null)
            {
                var oldParent = ParentNode;
                foreach (var dir in ParentNode.ChildrenNodes.Keys.ToList())
                    if (ParentNode.ChildrenNodes[dir] == this) ParentNode.ChildrenNodes[dir] = null;
                ParentNode = null; ParentDir = null;
                if (TipOffset.X == 0 && TipOffset.Y == 0)
                {
                    double a = 3 * Math.PI / 4;
                    TipOffset = new Point(110 * Math.Cos(a), 110 * Math.Sin(a));
                    LeaderBends?.Clear();
                }
                oldParent.Render();
                // Unlike DetachFromParent, this node is redrawn here after leaving its parent, and
                // not when only the host is removed.
                Render();
            }
        }

        public override void PerformSnap(IEnumerable<BaseVisual> all)
        {
            if (ShapeType.StartsWith("文本")) return; // 文本不参与吸附
            if (ShapeType == "横线文本") { PerformSnapHLine(all); return; } // 横线文本专用吸附:独立轴向
            // While the host is still in the list, the tip stays attached and no other snapping is
            // tried.
            if (SnapHost != null)
            {
                bool stillPresent = false;
                foreach (var c in all)
                    if (c == SnapHost) { stillPresent = true; break; }
                if (!stillPresent)
                {
                    SnapHost.SnapFollowers.Remove(this);
                    SnapHost = null;
                }
                else return; // 宿主仍存在:保持尖端吸附
            }
            if (ParentNode != null) return;
            Size sg = GetGeomSize();
            bool selfCircle = ShapeType.Contains("圆形");
            bool selfDrop = ShapeType.Contains("水滴");
            double minD = double.MaxValue;
            SmartAnnotationVisual bestNode = null; string bestDir = null; Point bestPos = default;
            foreach (var c in all)
            {
                if (c == this) continue;
                var o = c as SmartAnnotationVisual;
                // Candidates must be other non-line annotations that are not already in this
                // node's subtree.
                if (o == null || o.ShapeType == "横线文本" || IsDescendant(o)) continue; // 自己的后代是自己的子树,不可作父节点(否则成环 → Render/Move 无限递归栈溢出)
                bool oDrop = o.ShapeType.Contains("水滴");
                bool oCircle = o.ShapeType.Contains("圆形");
                // Only the same kind can join: a teardrop with a teardrop, and a circle with a
                // circle.
                if (oDrop != selfDrop || selfCircle != oCircle) continue;
                Size so = o.GetGeomSize();
                // rx and ry are the centre distances at which the shapes touch; circles use the
                // radius sum on both axes.
                double rx = sg.Width + so.Width, ry = selfCircle ? rx : (sg.Height + so.Height);
                double dx = Center.X - o.Center.X, dy = Center.Y - o.Center.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                // Circles collide when their centres are closer than the radius sum, for example
                // 40 < 20 + 30; rectangles collide when their boxes overlap on both axes.
                bool collision = selfCircle ? dist < rx : (Math.Abs(dy) < sg.Height + so.Height && Math.Abs(dx) < rx)
                                                          || (Math.Abs(dx) < sg.Width + so.Width && Math.Abs(dy) < ry);
                if (!collision) continue;
                var candidates = new[] {
                    ("R", new Point(o.Center.X + rx, o.Center.Y)), ("L", new Point(o.Center.X - rx, o.Center.Y)),
                    ("B", new Point(o.Center.X, o.Center.Y + ry)), ("T", new Point(o.Center.X, o.Center.Y - ry))
                };
                foreach (var (d, pos) in candidates)
                {
                    // oppDir is this node's side that will face o; if this node goes into o's "R"
                    // slot, its own "L" faces o.
                    string oppDir = d == "L" ? "R" : d == "R" ? "L" : d == "T" ? "B" : "T";
                    ChildrenNodes.TryGetValue(oppDir, out var oppNode);
                    o.ChildrenNodes.TryGetValue(d, out var selfNode);
                    // A side is usable only if it is free on both nodes and is not the side either
                    // node already uses for its own parent.
                    if (oppNode == null && ParentDir != oppDir && selfNode == null && o.ParentDir != d)
                    {
                        double distToPos = (pos - Center).Length;
                        if (distToPos < minD) { minD = distToPos; bestNode = o; bestDir = d; bestPos = pos; }
                    }
                }
            }
            // When no annotation offers a free side, the code falls back to snapping the tip to
            // nearby shapes.
            if (bestDir == null) { SnapToNearestPoint(all); return; }
            string parentDir = bestDir == "L" ? "R" : bestDir == "R" ? "L" : bestDir == "T" ? "B" : "T";
            Vector deltaPos = bestPos - Center;
            ParentNode = bestNode; ParentDir = parentDir;
            bestNode.ChildrenNodes[bestDir] = this;
            // Attached nodes have no tail: the tip offset is zeroed and the bends are cleared,
            // which HasTailVisible and AddOutsideTip rely on.
            TipOffset = new Point(0, 0);
            LeaderBends?.Clear();
            var moved = new HashSet<BaseVisual>();
            // MoveSubtree carries the whole subtree over, so children keep their relative layout.
            MoveSubtree(deltaPos, moved);
            Render();
        }
        // 尖端吸附到附近图形的吸附点,并登记为该图形的跟随者。
        internal void SnapToNearestPoint(IEnumerable<BaseVisual> all)
        {
            // Attached nodes and nodes that already have a host are skipped, as are nodes without
            // a tail.
            if (ParentNode != null || SnapHost != null) return;
            if (TipOffset.X == 0 && TipOffset.Y == 0) return;
            Point T = GetAbsoluteTip();
            BaseVisual bestHost = null; Point bestJoint = default;
            // Only snap points strictly closer than 8 units count, and the closest one among all
            // eligible shapes wins.
            double minD = 8; // 吸附半径
            foreach (var c in all)
            {
                if (c == null || c == this) continue;
                if (!(c is LineVisual || c is ShapeVisual || c is PolylineVisual || c is RegularPolygonVisual || c is FreehandVisual || c is PastedImageVisual)) continue;
                if (c.IsHidden || c.IsLocked) continue;
                foreach (var P in c.GetSnapPoints())
                {
                    double d = (T - P).Length;
                    if (d < minD) { minD = d; bestHost = c; bestJoint = P; }
                }
            }
            if (bestHost == null) return;
            // The tip is placed exactly on the chosen point.
            TipOffset = new Point(bestJoint.X - Center.X, bestJoint.Y - Center.Y);
            SnapHost = bestHost; bestHost.SnapFollowers.Add(this);
            Render();
        }
        // 横线文本专用吸附(与通用吸附独立):只与同向横线挂接,候选位置沿自身轴向与垂直轴计算,
        // 已被其他横线占用的位置跳过。
        void PerformSnapHLine(IEnumerable<BaseVisual> all)
        {
            if (ParentNode != null) return;
            GetHLineEndpoints(out var A, out var B);
            var u0 = B - A; double L0 = u0.Length;
            // A zero-length line has no axis to align to, so it never snaps.
            if (L0 < 0.01) return;
            u0 /= L0;
            var u0p = new Vector(-u0.Y, u0.X);
            double half = L0 / 2;
            // H is the signed offset from Center to the line along the perpendicular u0p;
            // unrotated, u0p is (0,1), so H equals the half-height.
            double H = (A - Center).X * u0p.X + (A - Center).Y * u0p.Y; // 中心→A@垂直轴的有符号位移
            double minD = double.MaxValue;
            SmartAnnotationVisual bestNode = null; string bestDir = null; Point bestPos = default;
            var others = new List<(SmartAnnotationVisual o, double len, double H)>();
            foreach (var c in all)
            {
                if (c == this) continue;
                var o = c as SmartAnnotationVisual;
                if (o == null || o.ShapeType != "横线文本") continue;
                if (Math.Abs(o.TextDirection - TextDirection) > 0.01) continue; // 仅同向横线
                o.GetHLineEndpoints(out var oA, out var oB);
                // The other lines' half-lengths and perpendicular offsets are precomputed once,
                // because the occupancy check below reuses them for every candidate.
                others.Add((o, (oB - oA).Length / 2, (oA - o.Center).X * u0p.X + (oA - o.Center).Y * u0p.Y));
            }
            foreach (var (o, KidLen, oH) in others)
            {
                if (IsDescendant(o)) continue; // 自己的后代是自己的子树,不可作父节点(否则成环 → Render/Move 无限递归栈溢出)
                o.GetHLineEndpoints(out var oA, out var oB);
                var delta = o.Center - Center;
                double dx = delta.X * u0.X + delta.Y * u0.Y;   // 沿自身轴向
                double dH = delta.X * u0p.X + delta.Y * u0p.Y; // 垂直轴
                // Only lines close enough on both axes, with a 0.75 tolerance, are considered.
                if (Math.Abs(dx) > half + KidLen + 0.75) continue;
                if (Math.Abs(dH) > H + oH + 0.75) continue;
                var candidates = new[] {
                    ("R", oB + half * u0 - H * u0p),
                    ("L", oA - half * u0 - H * u0p),
                    ("B", oA + half * u0 + H * u0p),
                    ("T", oA + half * u0 - (2 * oH + H) * u0p)
                };
                foreach (var cand in candidates)
                {
                    var d = cand.Item1; var pos = cand.Item2;
                    string oppDir = d == "L" ? "R" : d == "R" ? "L" : d == "T" ? "B" : "T";
                    ChildrenNodes.TryGetValue(oppDir, out var oppNode);
                    if (oppNode != null || ParentDir == oppDir) continue;
                    o.ChildrenNodes.TryGetValue(d, out var selfNode);
                    if (selfNode != null || o.ParentDir == d) continue;
                    bool occ = false;
                    foreach (var (sib, sLen, sH) in others)
                    {
                        if (sib == o) continue;
                        var dv = sib.Center - pos;
                        // A candidate counts as occupied when another same-direction line overlaps
                        // its footprint on both axes, by more than 0.5 units.
                        if (Math.Abs(dv.X * u0.X + dv.Y * u0.Y) < half + sLen - 0.5 && Math.Abs(dv.X * u0p.X + dv.Y * u0p.Y) < H + sH - 0.5) { occ = true; break; }
                    }
                    if (occ) continue;
                    double d2min = (pos - Center).Length;
                    if (d2min < minD) { minD = d2min; bestNode = o; bestDir = d; bestPos = pos; }
                }
            }
            if (bestDir == null) return;
            string parentDir = bestDir == "L" ? "R" : bestDir == "R" ? "L" : bestDir == "T" ? "B" : "T";
            Vector dp = bestPos - Center;
            ParentNode = bestNode; ParentDir = parentDir;
            bestNode.ChildrenNodes[bestDir] = this;
            TipOffset = new Point(0, 0);
            LeaderBends?.Clear();
            var moved = new HashSet<BaseVisual>();
            MoveSubtree(dp, moved);      // 原地平移(横线)
            // The new parent is redrawn so GetHLineDrawEndpoints can trim its end at the new seam.
            bestNode.Render();    // 新父须重绘,以更新接缝处的线端
            Render();
        }
        // 同向横线挂接时的接缝折线(仅用于渲染);不满足条件时返回 null。
        public Point[] GetHLineSnapJoint()
        {
            if (ParentNode == null || ParentNode.ShapeType != "横线文本") return null;
            if (Math.Abs(ParentNode.TextDirection - TextDirection) > 0.01) return null;
            GetHLineEndpoints(out var A, out var B);
            ParentNode.GetHLineEndpoints(out var PA, out var PB);
            var u = B - A; double L = u.Length;
            if (L < 0.01) return null;
            u /= L; var up = new Vector(-u.Y, u.X);
            if (ParentDir == "L" || ParentDir == "R")
            {
                var attach = ParentDir == "L" ? A : B;
                var pAttach = ParentDir == "L" ? PB : PA;
                // A notch is drawn only when the two ends coincide within 0.75; otherwise the
                // lines are treated as not joined.
                if ((attach - pAttach).Length > 0.75) return null;
                double inset = HLineGap(FontSize);
                double amp = Math.Max(2, FontSize * 0.5);
                // The notch spans ±inset along the line with its middle point moved amp along the
                // perpendicular; for example, at size 20 inset is 6 and amp is 10.
                return new[] { attach - inset * u, attach + amp * up, attach + inset * u };
            }
            if (ParentDir == "T" || ParentDir == "B")
            {
                var D = PA - A; double axial = D.X * u.X + D.Y * u.Y;
                if (Math.Abs(axial) > 0.75) return null;
                double h = D.X * up.X + D.Y * up.Y;
                // The parent's line must lie on the side named by ParentDir by more than 0.75,
                // otherwise no connector is drawn.
                if (ParentDir == "B" ? h <= 0.75 : h >= -0.75) return null;
                // For vertical stacking, the connector is a straight segment joining the two left
                // ends.
                return new[] { A, PA };
            }
            return null;
        }
        // 横线接缝处的内收间隙
        static double HLineGap(double fontSize) => Math.Max(2, fontSize * 0.3);
        // 横线绘制端点:与同向横线父/子相接的一端按间隙内收(纯渲染,不改吸附几何)。
        public void GetHLineDrawEndpoints(out Point a, out Point b)
        {
            GetHLineEndpoints(out a, out b);
            var u = b - a; double L = u.Length;
            if (L < 0.01) return;
            u /= L;
            double delL = 0, delR = 0;
            if (ParentNode != null && ParentNode.ShapeType == "横线文本" && Math.Abs(ParentNode.TextDirection - TextDirection) <= 0.01)
            {
                if (ParentDir == "L" || ParentDir == "R")
                { ParentNode.GetHLineEndpoints(out var pA, out var pB); var att = ParentDir == "L" ? a : b; var pAtt = ParentDir == "L" ? pB : pA; if ((att - pAtt).Length <= 0.75) { if (ParentDir == "L") delL = HLineGap(FontSize); else delR = HLineGap(FontSize); } }
            }
            if (ChildrenNodes.TryGetValue("L", out var cL) && cL != null && cL.ShapeType == "横线文本" && Math.Abs(cL.TextDirection - TextDirection) <= 0.01)
            { cL.GetHLineEndpoints(out var cA, out var cB); if ((a - cB).Length <= 0.75) delL = HLineGap(cL.FontSize); }
            if (ChildrenNodes.TryGetValue("R", out var cR) && cR != null && cR.ShapeType == "横线文本" && Math.Abs(cR.TextDirection - TextDirection) <= 0.01)
            { cR.GetHLineEndpoints(out var cA, out var cB); if ((b - cA).Length <= 0.75) delR = HLineGap(cR.FontSize); }
            a = a + delL * u; b = b - delR * u;
        }
        // 重绘全部后代节点
        public void RenderDescendants()
        {
            // Recurses depth-first with no visited set, so it relies on the tree staying acyclic.
            foreach (var ch in ChildrenNodes.Values)
                if (ch != null)
                {
                    ch.Render();
                    ch.RenderDescendants();
                }
        }
        /// <summary>
        /// Unlike Move, this shifts only Center and leaves the bends in place.
        /// </summary>
        private void MoveSubtree(Vector delta, HashSet<BaseVisual> moved)
        {
            if (moved.Contains(this)) return;
            moved.Add(this);
            Center += delta;
            Render();
            foreach (var c in ChildrenNodes.Values) c?.MoveSubtree(delta, moved);
        }
        // 判断 c 是否位于本节点的子树中(直接或间接后代)。用于阻止把自己的后代当作父节点(成环 = 栈溢出)。
        private bool IsDescendant(SmartAnnotationVisual c) => IsDescendant(c, new HashSet<SmartAnnotationVisual>());
        private bool IsDescendant(SmartAnnotationVisual c, HashSet<SmartAnnotationVisual> seen)
        {
            // When this node has already been visited, it returns false instead of recursing
            // again.
            if (!seen.Add(this)) return false; // 已存在的环(防护):跳过,避免在此处再递归
            foreach (var n in ChildrenNodes.Values)
            {
                if (n != null && (n == c || n.IsDescendant(c, seen))) return true;
            }
            return false;
        }

    }
}
