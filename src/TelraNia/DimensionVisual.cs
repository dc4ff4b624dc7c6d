/*
 * Measures and draws a linear dimension from two measured points P1/P2 and a height point
 * HeightPt. HeightPt sets how far the dimension line sits from the points and, in auto mode,
 * whether it is aligned, horizontal or vertical. CalcModeAndTransforms builds a local frame whose
 * X axis runs along the dimension line from the base endpoint. Render, GetBounds, GetMeasureLine
 * and the hit-test and drag code all work in that frame through Sc and _toLocal. Label text may
 * carry ^{..}/_{..} markup, which DimTextMarkup parses and lays out and DimRichText turns into
 * positioned FormattedText runs. HitTestHandle and MoveHandle read the frame cached by the last
 * call that ran CalcModeAndTransforms, so they see the geometry as of that call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    // 上下标文本支持：解析 ^{..} 上标 / _{..} 下标，叠加布局到 FormattedText（绘/量共用，保证 m/dm 可上标）
    public enum DimScript { Normal, Super, Sub }
    /// <summary>
    /// One parsed piece of label text; Text holds the characters without the ^{ } or _{ } wrapper.
    /// </summary>
    public sealed class DimTextSeg { public DimScript Script = DimScript.Normal; public string Text = ""; }
    public static class DimTextMarkup
    {
        // 解析：普通字符积累为 Normal；^{x} → Super；_{x} → Sub（其余 ^/_ 按普通字符处理）
        public static List<DimTextSeg> Parse(string raw)
        {
            var list = new List<DimTextSeg>();
            // Null or empty input yields an empty list rather than one empty Normal segment.
            if (string.IsNullOrEmpty(raw)) return list;
            var sb = new System.Text.StringBuilder();
            int i = 0, n = raw.Length;
            while (i < n)
            {
                char c = raw[i];
                // A marker only counts when the next char is '{'; a lone ^ or _, or one at the end
                // of the string, falls through to plain text.
                if ((c == '^' || c == '_') && i + 1 < n && raw[i + 1] == '{')
                {
                    // The first '}' ends the script, so nesting is not supported: "^{a{b}c}" gives
                    // Super "a{b" followed by Normal "c}".
                    int close = raw.IndexOf('}', i + 2);
                    // IndexOf returns at least i+2 when it finds a brace, so this only rejects a
                    // missing brace; an unclosed "^{abc" stays as literal text.
                    if (close > 0)
                    {
                        // Pending plain text is emitted first so segment order matches the source;
                        // "^{}" yields an empty script segment.
                        Flush();
                        list.Add(new DimTextSeg { Text = raw.Substring(i + 2, close - (i + 2)), Script = c == '^' ? DimScript.Super : DimScript.Sub });
                        i = close + 1;
                        continue;
                    }
                }
                sb.Append(c); i++;
            }
            Flush();
            return list;
            // Skips an empty buffer so no empty Normal segments appear between adjacent scripts.
            void Flush()
            {
                if (sb.Length == 0) return;
                list.Add(new DimTextSeg { Text = sb.ToString(), Script = DimScript.Normal });
                sb.Clear();
            }
        }

        public static string Strip(string raw)
        {
            // Text without either opener is returned as is, with null becoming "", avoiding a
            // parse.
            if (string.IsNullOrEmpty(raw) || (raw.IndexOf("^{", StringComparison.Ordinal) < 0 && raw.IndexOf("_{", StringComparison.Ordinal) < 0)) return raw ?? "";
            var sb = new System.Text.StringBuilder();
            // Joining segment texts drops only the wrappers, e.g. "m^{2}" → "m2"; unclosed markers
            // survive because Parse kept them as text.
            foreach (var s in Parse(raw)) sb.Append(s.Text);
            return sb.ToString();
        }

        // 将富文本布局为水平基线对齐的 runs；返回总宽、总高（含上标抬升）与整体竖向偏移（便于绘制从基线为 0 起绘）
        public static List<DimRun> Layout(List<DimTextSeg> segs, double baseSize, Func<string, double, double> widthOf, Func<string, double, double> heightOf, Func<string, double, double> ascentOf, out double width, out double height, out double topShift)
        {
            var runs = new List<DimRun>();
            width = height = topShift = 0;
            if (segs == null || segs.Count == 0) return runs;
            // Script size is 62% of the base size but at least 1; baseSize 20 gives 12.4, with
            // superscript baselines at -6.8 and subscript baselines at +4.4 relative to the normal
            // baseline at 0.
            double scale = Math.Max(1, baseSize * 0.62);
            double rise = -baseSize * 0.34; // 上标/下标相对基线的竖向偏移
            double drop = baseSize * 0.22;
            // 逐段：上标与下标紧邻时叠放在同一 x 处，宽度取两者较大值
            for (int i = 0; i < segs.Count; i++)
            {
                var sg = segs[i];
                // Normal runs sit on baseline 0 at the base size and advance the pen by their
                // width.
                if (sg.Script == DimScript.Normal) { var r0 = Run(sg.Text, DimScript.Normal, baseSize, 0, width); runs.Add(r0); width += r0.W; continue; }
                // Only a Super/Sub pair of opposite kinds stacks; two consecutive Supers are
                // placed side by side.
                if (i + 1 < segs.Count && segs[i + 1].Script != DimScript.Normal && segs[i + 1].Script != sg.Script)
                {
                    // 当前 + 下一段方向相反 → 叠放
                    var nxt = segs[i + 1];
                    double off1 = sg.Script == DimScript.Super ? rise : drop;
                    double off2 = nxt.Script == DimScript.Super ? rise : drop;
                    var r1 = Run(sg.Text, sg.Script, scale, off1, width);
                    var r2 = Run(nxt.Text, nxt.Script, scale, off2, width);
                    // Both runs start at the same x, the pen advances by the wider one, and i++
                    // consumes the partner segment.
                    runs.Add(r1); runs.Add(r2); width += Math.Max(r1.W, r2.W); i++;
                    continue;
                }
                double off = sg.Script == DimScript.Super ? rise : drop;
                var r = Run(sg.Text, sg.Script, scale, off, width); runs.Add(r); width += r.W;
            }
            // 计算整体竖向跨度（基于各段联合外接框）
            double minTop = 0, maxBot = 0; bool first = true;
            foreach (var rr in runs)
            {
                if (first) { minTop = rr.Top; maxBot = rr.Top + rr.H; first = false; }
                else { if (rr.Top < minTop) minTop = rr.Top; if (rr.Top + rr.H > maxBot) maxBot = rr.Top + rr.H; }
            }
            // topShift = -minTop moves the highest run's top to y = 0, so Top + topShift lies
            // inside a box of the returned height; with no runs every output stays 0.
            if (!first) { height = maxBot - minTop; topShift = -minTop; }
            return runs;

            DimRun Run(string t, DimScript sc, double size, double off, double x)
            {
                double w = widthOf(t, size), h = heightOf(t, size), asc = ascentOf(t, size);
                // Top puts the run's baseline at off with the top edge asc above it, so ascentOf
                // must return the distance from a run's top to its baseline.
                return new DimRun { Text = t, Script = sc, Size = size, X = x, W = w, H = h, Top = off - asc };
            }
        }
    }

    /// <summary>
    /// A laid-out run before topShift: X is its left edge, Top its top edge relative to the normal
    /// baseline, W and H its measured size.
    /// </summary>
    public sealed class DimRun { public string Text = ""; public DimScript Script; public double Size; public double X, Top, W, H; }

    /// <summary>
    /// Holds FormattedText runs offset from the block's top-left plus the block's Width and Height,
    /// so callers measure and draw the same layout.
    /// </summary>
    public sealed class DimRichText
    {
        public double Width, Height;
        readonly List<(FormattedText ft, double x, double y)> _runs = new List<(FormattedText ft, double x, double y)>();

        public static DimRichText Build(string raw, double fs, Func<string, double, FormattedText> make)
        {
            var r = new DimRichText();
            if (string.IsNullOrEmpty(raw)) return r;
            var segs = DimTextMarkup.Parse(raw);
            // Layout asks for width, height and baseline of the same text separately and the final
            // loop asks again; this cache lets make run once per distinct size and text.
            var cache = new Dictionary<string, FormattedText>();
            FormattedText FT(string t, double size)
            {
                // The "R" format keeps the size exact, so different sizes never share an entry.
                string key = size.ToString("R") + "|" + t;
                if (cache.TryGetValue(key, out var ft)) return ft;
                ft = make(t, size); cache[key] = ft; return ft;
            }
            double shift;
            // The out parameters write straight into r.Width and r.Height; FormattedText.Baseline
            // serves as the ascent.
            var runs = DimTextMarkup.Layout(segs, fs,
                (t, size) => FT(t, size).Width,
                (t, size) => FT(t, size).Height,
                (t, size) => FT(t, size).Baseline,
                out r.Width, out r.Height, out shift);
            foreach (var run in runs)
            {
                var ft = FT(run.Text, run.Size);
                // Adding shift turns each Top into an offset from the block's top edge.
                r._runs.Add((ft, run.X, run.Top + shift));
            }
            return r;
        }

        public void Draw(System.Windows.Media.DrawingContext dc, Point topLeft)
        {
            // DrawText places FormattedText by its top-left corner, so each run lands at its
            // stored offset from topLeft.
            foreach (var (ft, x, y) in _runs) dc.DrawText(ft, new Point(topLeft.X + x, topLeft.Y + y));
        }
    }

    /// <summary>
    /// Points are stored in scene coordinates; the local frame and the _L/_dimY caches are rebuilt
    /// by every CalcModeAndTransforms call.
    /// </summary>
    public class DimensionVisual : BaseVisual
    {
        public Point P1 { get; set; }
        public Point P2 { get; set; }
        public Point HeightPt { get; set; }
        /// <summary>
        /// Arrow length is ArrowSize × ArrowRatio (60 with the defaults) and arrow width is
        /// ArrowSize.
        /// </summary>
        public double ArrowSize { get; set; } = 15;
        public double ArrowRatio { get; set; } = 4;
        public string StartStyle { get; set; } = "实心箭头";
        public string EndStyle { get; set; } = "实心箭头";
        public double TailWidth { get; set; } = 2;
        /// <summary>
        /// Distance the extension lines run past the dimension line, away from the measured points.
        /// </summary>
        public double Overshoot { get; set; } = 15;
        public double TextDistance { get; set; } = 5;
        // 延伸线颜色；未单独指定（A==0）时跟随主色；文本颜色可单独设
        public Color ExtLineColor { get; set; } = Colors.Red;
        public Color TextColor { get; set; } = Colors.Red;
        public Color TextBgColor { get; set; } = Colors.Transparent;
        public Color TextBorderColor { get; set; } = Colors.Transparent;
        public double TextBorderWidth { get; set; } = 1;
        /// <summary>
        /// Offset of the label centre from the dimension line's midpoint, along the line in local
        /// units; set by dragging the txt handle.
        /// </summary>
        public double TextShift { get; set; }
        public string FontFamily { get; set; } = "仿宋";
        public bool FontBold { get; set; }
        // true = 自动标注；为 true 时 Render() 会据当前比例刷新文本
        public bool IsAutoText { get; set; }

        // 标注模式：auto 时由 HeightPt 的位置决定（落在 P1P2 包围盒内 → aligned，否则 horiz / vert）
        string _mode = "auto";
        /// <summary>
        /// Null or empty resets to auto, so Mode never holds an empty string.
        /// </summary>
        internal string Mode { get => _mode; set => _mode = string.IsNullOrEmpty(value) ? "auto" : value; }

        // scene ↔ local 坐标变换（每次 CalcModeAndTransforms 重算），本地系：X 轴沿标注线，原点在基线端点，标注线在 dimY
        Matrix _toScene, _toLocal;
        double _L, _dimY;   // 长度（标注线像素长）、标注线所在的本地 y
        Point _txtScene;    // 文本场景坐标（Render 后更新，供点击/拾取锚定）

        // 比例数值/单位/前缀（默认 1/"" /""）；仅自动标注（GetRawLength × ScaleFactor）生效
        public double ScaleFactor { get; set; } = 1;
        public string ScalePrefix { get; set; } = "";
        public string ScaleUnit { get; set; } = "";
        // 例 1234.5678 → "1234.57"；1 → "1"；0.0016 → "0.002"
        public static string FormatDimValue(double val)
        {
            // Larger values get fewer decimals: from 10000 integers, from 100 one decimal, from 1
            // two, below 1 (negatives too) three; '#' drops trailing zeros and invariant culture
            // keeps '.'.
            string f = val >= 10000 ? "0" : val >= 100 ? "0.#" : val >= 1 ? "0.##" : "0.###";
            return val.ToString(f, CultureInfo.InvariantCulture);
        }
        // m^2 → m²，m^3 → m³（其余保留）
        public static string SuperscriptUnit(string s) => string.IsNullOrEmpty(s) || s.IndexOf('^') < 0 ? (s ?? "") : s.Replace("^2", "²").Replace("^3", "³");
        // 比例自动文本。创建端与 Render 复用
        public string ComputeAutoText()
        {
            double len = GetRawLength();
            // Lengths under half a unit give no text, including the 0 GetRawLength returns for
            // points closer than 1.
            if (len < 0.5) return "";
            string num = FormatDimValue(len * ScaleFactor);
            // Only literal ^2/^3 are replaced; ^{..} markup in unit or prefix passes through and
            // is rendered later by DimRichText.
            string unit = SuperscriptUnit(ScaleUnit), pre = SuperscriptUnit(ScalePrefix);
            // Unit follows a space while the prefix is glued on: length 250, ScaleFactor 0.01,
            // unit "m^2", prefix "L=" give "L=2.5 m²".
            string body = string.IsNullOrEmpty(unit) ? num : num + " " + unit;
            return string.IsNullOrEmpty(pre) ? body : pre + body;
        }

        void CalcModeAndTransforms(out Point a, out Point b, out Point hp, out double dimY, out double extY, out double vX2, out bool small, out string mode)
        {
            // Auto mode is resolved from HeightPt on every call, so moving any of the three points
            // can switch the mode.
            mode = _mode == "auto" ? PickByHeightPoint(HeightPt) : _mode;
            Point baseP, otherP;
            double rotation;
            // aligned and horiz take the left point as base (P1 on ties), so the other lies at
            // local x ≥ 0. Any other mode uses the vertical branch: base is the lower point
            // (larger Y), and -90° sends local +X up the screen.
            if (mode == "aligned") { baseP = P1.X <= P2.X ? P1 : P2; otherP = P1.X <= P2.X ? P2 : P1; rotation = Math.Atan2(otherP.Y - baseP.Y, otherP.X - baseP.X) * 180 / Math.PI; }
            else if (mode == "horiz") { baseP = P1.X <= P2.X ? P1 : P2; otherP = P1.X <= P2.X ? P2 : P1; rotation = 0; }
            else { baseP = P1.Y >= P2.Y ? P1 : P2; otherP = P1.Y >= P2.Y ? P2 : P1; rotation = -90; }

            // 先旋转使标注线变水平、再平移使基线端点到 (0,0)
            _toScene = Matrix.Identity;
            _toScene.Rotate(rotation);
            // Rotate then Translate appends, so local points rotate about the origin and then
            // shift by baseP; the base endpoint lands at local (0,0).
            _toScene.Translate(baseP.X, baseP.Y);
            // Matrix is a struct, so inverting the copy leaves _toScene intact.
            _toLocal = _toScene; _toLocal.Invert();
            a = _toLocal.Transform(P1);
            b = _toLocal.Transform(P2);
            hp = _toLocal.Transform(HeightPt);
            // The base maps to x = 0 and the other point to x ≥ 0, so the larger x is the line
            // length cached in _L.
            vX2 = _L = Math.Max(a.X, b.X);
            dimY = _dimY = hp.Y;
            // Extension lines overshoot away from the base: dimY 30 with Overshoot 15 gives extY
            // 45, dimY -30 gives -45; dimY 0 counts as positive.
            extY = dimY + (dimY >= 0 ? 1 : -1) * Overshoot;
            // Lines shorter than 2.5 arrow lengths (150 with defaults) are small, and their arrows
            // are drawn outside the extension lines.
            small = vX2 < 2.5 * ArrowSize * ArrowRatio;
        }
        string PickByHeightPoint(Point hpt)
        {
            // H 在 P1P2 包围盒内 → 标注线沿 P1P2 本身
            var bb = new Rect(P1, P2);
            bb.Union(P1); bb.Union(P2);
            // Contains includes edges; when P1P2 is horizontal or vertical the box has no area, so
            // only points on the segment pick aligned.
            if (bb.Contains(hpt)) return "aligned";
            // 以两端中点判断象限：上下方 → 水平标注，左右方 → 垂直标注
            double midX = (P1.X + P2.X) / 2, midY = (P1.Y + P2.Y) / 2;
            // Farther from the midpoint vertically than horizontally picks horiz, and ties go to
            // vert: midpoint (0,0) with H at (10,40) gives horiz.
            return Math.Abs(hpt.Y - midY) > Math.Abs(hpt.X - midX) ? "horiz" : "vert";
        }
        public void SetModeFromPoint(Point hpt)
        {
            // Stores a fixed mode instead of auto, so later point edits no longer re-pick it.
            _mode = PickByHeightPoint(hpt);
            HeightPt = hpt;
        }
        public double GetRawLength()
        {
            // Points under 1 unit apart count as zero length, matching the early exits in
            // GetBounds and Render.
            if ((P2 - P1).Length < 1) return 0;
            string mode = _mode == "auto" ? PickByHeightPoint(HeightPt) : _mode;
            switch (mode)
            {
                case "horiz": return Math.Abs(P2.X - P1.X);
                case "vert": return Math.Abs(P2.Y - P1.Y);
                default: return (P2 - P1).Length; // aligned & auto (slanted P1P2 counts at full length)
            }
        }

        /// <summary>
        /// Maps a local point (x along the line, y across it) to scene using the last computed
        /// frame.
        /// </summary>
        Point Sc(double x, double yLocal) => _toScene.Transform(new Point(x, yLocal));

        // 标注线两端点（场景坐标）
        public void GetMeasureLine(out Point a, out Point b)
        {
            // Recomputes the frame, so this call also refreshes the caches the hit test reads.
            CalcModeAndTransforms(out var _, out var _, out var _, out double dimY, out double extY, out double vX2, out bool small, out string _);
            a = Sc(0, dimY);
            b = Sc(vX2, dimY);
        }

        public override Rect GetBounds()
        {
            if ((P2 - P1).Length < 1) return Rect.Empty;
            CalcModeAndTransforms(out var a, out var b, out var _, out double dimY, out double extY, out double vX2, out bool small, out string _);
            double al = ArrowSize * ArrowRatio;
            // StartStyle belongs to P1 and EndStyle to P2; when P1 lies right of P2 in the local
            // frame the styles swap so the left end still gets P1's cap.
            string startStyle2 = a.X <= b.X ? StartStyle : EndStyle;
            string endStyle2 = a.X <= b.X ? EndStyle : StartStyle;
            // Horizontal extent covers caps sticking out past either end, plus 5 units.
            double l = -ArrowLenOut(startStyle2, al, ArrowSize, small) - 5;
            double r = vX2 + ArrowLenOut(endStyle2, al, ArrowSize, small) + 5;
            // Vertically the box reaches FontSize + 15 above the higher of base and dimension
            // line, and 10 below the lower, in local y.
            double t = Math.Min(0, dimY) - FontSize - 15;
            double bBottom = Math.Max(0, dimY) + 10;
            // All four corners go through the rotation, so the result is the axis-aligned hull of
            // the rotated rectangle.
            var corners = new[] { Sc(l, t), Sc(r, t), Sc(l, bBottom), Sc(r, bBottom) };
            var bb = new Rect(corners[0], corners[1]);
            foreach (var c in corners) bb.Union(c);
            return bb;
        }

        // 端帽向标注线外伸出的长度：圆点/斜撇为半个箭宽；箭头仅在 small（箭头外翻）时外伸
        static double ArrowLenOut(string s, double ah, double ar, bool small)
        {
            if (s == "实心圆点") return ar / 2;
            if (IsObliqueCap(s)) return ar / 2;
            // Styles with no cap add nothing, and arrows on lines that are not small sit inside
            // the line and add nothing.
            if (!IsArrowCap(s)) return 0;
            if (!small) return 0;
            // An outward arrow that truncates its shaft reports 2·ah, matching the -2·al shaft
            // extension Render draws for small lines.
            return TruncatesShaft(s) ? 2 * ah : ah;
        }

        public override IEnumerable<Point> GetSnapPoints()
        {
            // Only the measured points snap; the height point and label do not.
            yield return P1;
            yield return P2;
        }

        public override void Render()
        {
            // Auto text is refreshed before the hidden check, so TextContent stays current even
            // when nothing is drawn.
            if (IsAutoText) TextContent = ComputeAutoText();
            if (ClearIfHidden()) return;
            using (var dc = OpenRender())
            {
                var vec = P2 - P1;
                // Returning here still disposes the context through the using block.
                if (vec.Length < 1) return;

                CalcModeAndTransforms(out var a, out var b, out var _, out double dimY, out double extY, out double vX2, out bool small, out string mode);

                // A transparent ExtLineColor (A == 0) means follow MainColor.
                Color ext = ExtLineColor.A == 0 ? MainColor : ExtLineColor;
                var dimBr = FrozenBrush(MainColor);
                var txtBr = FrozenBrush(TextColor);
                var dimPen = FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat);
                var tailPen = FrozenPen(ext, DocStrokeW(TailWidth), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat);

                double al = ArrowSize * ArrowRatio;
                double aw = ArrowSize;

                // 延伸线（尾线，跟随延伸线颜色）
                dc.DrawLine(tailPen, Sc(a.X, a.Y), Sc(a.X, extY));
                // Each extension line runs from a measured point, at its own local y, to extY,
                // perpendicular to the dimension line.
                dc.DrawLine(tailPen, Sc(b.X, b.Y), Sc(b.X, extY));
                // sign picks which side of vx the cap occupies and ap insets the tip. Dots centre
                // on the tip with radius aw/2, oblique caps draw a tick through it, and arrows
                // form a triangle aw wide with its base at vx + sign·al. Other styles draw
                // nothing.
                void DrawCap(double vx, double sign, string style, double ap)
                {
                    Point tip = Sc(vx + sign * ap, dimY);
                    if (style == "实心圆点")
                    {
                        dc.DrawEllipse(dimBr, null, tip, aw / 2, aw / 2);
                        return;
                    }
                    if (IsObliqueCap(style))
                    {
                        ObliqueTickEnds(new Point(vx + sign * ap, dimY), aw, out var o1, out var o2);
                        dc.DrawLine(dimPen, Sc(o1.X, o1.Y), Sc(o2.X, o2.Y));
                        return;
                    }
                    if (!IsArrowCap(style)) return;
                    // The base corners ignore ap, so the inset only moves the tip.
                    Point p1 = Sc(vx + sign * al, dimY - aw / 2), p2 = Sc(vx + sign * al, dimY + aw / 2);
                    var g = new StreamGeometry();
                    using (var gc = g.Open())
                    {
                        // 开式箭头 is an open polyline stroked with dimPen; other arrows are closed
                        // triangles.
                        if (style == "开式箭头") { gc.BeginFigure(p1, false, false); gc.LineTo(tip, true, false); gc.LineTo(p2, true, false); }
                        else { gc.BeginFigure(tip, true, true); gc.LineTo(p1, true, false); gc.LineTo(p2, true, false); }
                    }
                    g.Freeze();
                    // Only 实心箭头 is filled; other closed arrows are outlined.
                    if (style == "实心箭头") dc.DrawGeometry(dimBr, null, g);
                    else dc.DrawGeometry(null, dimPen, g);
                }

                // m/dm 需要上标：用富文本布局（绘/量共用同一套）；标注线按文本宽度延长
                var rich = DimRichText.Build(TextContent, FontSize, (s, size) => MakeText(s, size, txtBr, FontFamily, FontBold));
                double mid = vX2 / 2 + TextShift;
                // Adds 2 units of padding per side, the same as the background rectangle.
                double textW = rich.Width + 4;

                // 标注线两端箭头类型（支持不同起止）
                bool ltr = a.X <= b.X;
                string aStart = ltr ? StartStyle : EndStyle;
                string aEnd = ltr ? EndStyle : StartStyle;
                // Caps that CapIsStroked reports get a tip inset from CapApexInset using pen
                // thickness, half width and arrow length; other caps keep the tip at the extension
                // line.
                double sh1 = BaseVisual.CapIsStroked(aStart) ? BaseVisual.CapApexInset(dimPen.Thickness, aw / 2, al) : 0;
                double sh2 = BaseVisual.CapIsStroked(aEnd) ? BaseVisual.CapApexInset(dimPen.Thickness, aw / 2, al) : 0;
                bool t1 = BaseVisual.TruncatesShaft(aStart), t2 = BaseVisual.TruncatesShaft(aEnd); // 切尖→线段终至尖端
                // ldx and rdx are the line's ends: 0 to vX2 normally; small lines extend outward
                // past each end, by 2·al for shaft-truncating caps or by the inset otherwise.
                double ldx = small ? (t1 ? -2 * al : -sh1) : 0, rdx = small ? (t2 ? vX2 + 2 * al : vX2 + sh2) : vX2;
                // 文本超出标注线范围时延长标注线
                if (mid - textW / 2 < ldx) ldx = mid - textW / 2 - 2;
                // E.g. vX2 200, TextShift 90, text width 76: textW 80 and mid 190 put the right
                // edge at 230, so rdx becomes 232.
                if (mid + textW / 2 > rdx) rdx = mid + textW / 2 + 2;
                double ls = small ? -1 : 1, re = small ? 1 : -1; // small：左箭头朝-x、右箭头朝+x；否反之
                // z1 and z2 are the shaft hidden behind each cap: a full arrow length for
                // truncating caps, the tip inset when arrows point inward, nothing when they sit
                // outside.
                double z1 = t1 ? al : small ? 0 : sh1, z2 = t2 ? al : small ? 0 : sh2;
                // [lAbs, rAbs] is that gap at the left end, on whichever side the cap lies;
                // [lBase, rBase] is the same at the right end.
                double lAbs = Math.Min(0, ls * z1), rAbs = Math.Max(0, ls * z1);
                double lBase = Math.Min(vX2, vX2 + re * z2), rBase = Math.Max(vX2, vX2 + re * z2);
                // The shaft is drawn around those gaps in up to three parts: outer left stub,
                // middle span, outer right stub; stubs appear only where the line extends past a
                // gap.
                if (ldx < lAbs) dc.DrawLine(dimPen, Sc(ldx, dimY), Sc(lAbs, dimY));
                dc.DrawLine(dimPen, Sc(rAbs, dimY), Sc(lBase, dimY));
                if (rdx > rBase) dc.DrawLine(dimPen, Sc(rBase, dimY), Sc(rdx, dimY));

                // 裁后画箭头
                DrawCap(0, ls, aStart, sh1);
                // Caps are drawn after the shaft so they paint over it.
                DrawCap(vX2, re, aEnd, sh2);

                // 文本
                if (!string.IsNullOrEmpty(TextContent))
                {
                    // The label centre sits TextDistance plus half the text height from the line,
                    // on the local -y side; the point is kept for hit testing and dragging.
                    _txtScene = Sc(mid, dimY - TextDistance - rich.Height / 2);

                    Point lp = P1.X <= P2.X ? P1 : P2, rp = P1.X <= P2.X ? P2 : P1;
                    // Each mode repeats the frame's rotation, so the label runs along the
                    // dimension line.
                    double rot = mode == "vert" ? -90 : mode == "aligned" ? Math.Atan2(rp.Y - lp.Y, rp.X - lp.X) * 180 / Math.PI : 0;

                    dc.PushTransform(new TranslateTransform(_txtScene.X, _txtScene.Y));
                    // The rotation is pushed inside the translation, so it turns the label about
                    // its centre.
                    dc.PushTransform(new RotateTransform(rot));

                    double left = -rich.Width / 2, top = -rich.Height / 2;
                    if (TextBgColor.A > 0 || TextBorderColor.A > 0)
                    {
                        Pen border = TextBorderColor.A > 0 ? FrozenPen(TextBorderColor, DocStrokeW(TextBorderWidth), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat) : null;
                        // The box is 2 units wider than the text on each side.
                        dc.DrawRectangle(FrozenBrush(TextBgColor), border, new Rect(left - 2, top, rich.Width + 4, rich.Height));
                    }
                    rich.Draw(dc, new Point(left, top));
                    dc.Pop();
                    dc.Pop();
                }

                // Square handles mark P1, P2 and both line ends; round handles mark the line
                // midpoint and label centre, the same spots HitTestHandle checks.
                if (IsSelected) { DrawSelectionBox(dc, GetBounds()); DrawHandles(dc, new[] { P1, P2 }); DrawHandles(dc, new[] { Sc(0, dimY), Sc(vX2, dimY) }); DrawCircleHandles(dc, new[] { Sc(vX2 / 2, dimY) }); if (!string.IsNullOrEmpty(TextContent)) DrawCircleHandles(dc, new[] { _txtScene }); DrawLockedOverlay(dc, GetBounds()); }
            }
        }

        public override string HitTestHandle(Point p)
        {
            // A locked dimension exposes no drag handles but can still be hit as body.
            if (!IsLocked)
            {
                if ((P1 - p).Length <= 10) return "p1";
                if ((P2 - p).Length <= 10) return "p2";
                // Positions come from _L and _dimY of the last frame computation, not from the
                // current points.
                Point hpL = Sc(0, _dimY), _p2 = Sc(_L, _dimY), _mid = Sc(_L / 2, _dimY);
                if ((hpL - p).Length <= 10) return "hpt1";
                if ((_p2 - p).Length <= 10) return "hpt2";
                if ((_mid - p).Length <= 10) return "hpt";
                // Earlier checks win where handles overlap; the text handle has a larger 14-unit
                // radius.
                if (!string.IsNullOrEmpty(TextContent) && (_txtScene - p).Length <= 14) return "txt";
            }
            // Body hits use the segments from each measured point to the line's ends, not the
            // overshoot to extY.
            if (BaseVisual.NearLine(p, P1, Sc(0, _dimY), 7) || BaseVisual.NearLine(p, P2, Sc(_L, _dimY), 7) || BaseVisual.NearLine(p, Sc(0, _dimY), Sc(_L, _dimY), 7)) return "body";
            if (!string.IsNullOrEmpty(TextContent) && (_txtScene - p).Length <= 24) return "body";
            return null;
        }

        public override void MoveHandle(string handle, Point p)
        {
            // hpt1/hpt2 keep the mode and move HeightPt to the line midpoint at the pointer's
            // local offset, changing only the line's distance. hpt re-picks and fixes the mode
            // from the pointer, and txt sets TextShift from the pointer's local x.
            if (handle == "p1") P1 = p;
            else if (handle == "p2") P2 = p;
            else if (handle == "hpt1" || handle == "hpt2") { Point hpL = _toLocal.Transform(p); HeightPt = Sc(_L / 2, hpL.Y); }
            else if (handle == "hpt") SetModeFromPoint(p);
            else if (handle == "txt") { Point hpL = _toLocal.Transform(p); TextShift = hpL.X - _L / 2; }
            // Re-rendering recomputes the frame, so the next hit test sees the moved geometry.
            Render();
        }

        /// <summary>
        /// All three points move together, so auto mode resolves the same and the label offset is
        /// kept.
        /// </summary>
        public override void Move(Vector d, HashSet<BaseVisual> m = null) { P1 += d; P2 += d; HeightPt += d; Render(); }
    }
}
