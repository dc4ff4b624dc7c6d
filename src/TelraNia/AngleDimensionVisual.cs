/*
 * Draws a CAD-style angle dimension: two leg lines from a vertex, an arc between them whose radius
 * and side come from ArcPoint, a cap at each arc end, and a label pushed outward from the arc's
 * midpoint. CalcArc turns the four points into a start angle, a signed sweep and a radius. Render
 * uses these to draw the legs, extending them past the arc when needed. ArcRuns then splits the
 * arc around the cap spans and the padded text box, and DrawArrow draws the caps. Render stores
 * the measured text size and centre in _txtSize and _txtScene, which GetBounds and HitTestHandle
 * read afterwards. Each handle drag or move ends by calling Render again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    /// <summary>
    /// 角度标注（CAD「角度标注」）：顶点 + 两条边线 + 弧线，弧线位置点决定半径与弧所在一侧；
    /// 两端端头样式独立（无/实心圆点/斜线/开式箭头/实心箭头/空心箭头），文字沿角平分方向放在弧外侧。
    /// </summary>
    public class AngleDimensionVisual : BaseVisual
    {
        public Point RayStart { get; set; }      // 边线1端点
        public Point Vertex { get; set; }  // 顶点
        public Point RayEnd { get; set; }      // 边线2端点
        public Point ArcPoint { get; set; }   // 弧线位置点
        public bool FontBold { get; set; }
        // ── CAD 角度标注：箭头、边线、文字（默认值 = CAD）──
        /// <summary>箭头大小（径向宽度）。</summary>
        public double ArrowSize { get; set; } = 15;
        /// <summary>箭头比例（箭头沿弧长度 = ArrowSize × ArrowRatio）。</summary>
        public double ArrowRatio { get; set; } = 4;
        /// <summary>起点箭头样式。</summary>
        public string StartStyle { get; set; } = "实心箭头";
        /// <summary>终点箭头样式。</summary>
        public string EndStyle { get; set; } = "实心箭头";
        /// <summary>边线线宽。</summary>
        public double TailWidth { get; set; } = 2;
        /// <summary>弧半径超出边线长度时，边线越过弧线的外延长度。</summary>
        public double Overshoot { get; set; } = 15;
        /// <summary>文字距弧线的距离（沿径向外侧）。</summary>
        public double TextDistance { get; set; } = 5;
        /// <summary>边线颜色（A==0 时用 MainColor）。</summary>
        public Color ExtLineColor { get; set; } = Colors.Red;
        /// <summary>文字颜色。</summary>
        public Color TextColor { get; set; } = Colors.Red;
        /// <summary>文字背景颜色（A=0=无）。</summary>
        public Color TextBgColor { get; set; } = Colors.Transparent;
        /// <summary>文字边框颜色。</summary>
        public Color TextBorderColor { get; set; } = Colors.Transparent;
        /// <summary>文字边框宽。</summary>
        public double TextBorderWidth { get; set; } = 1;
        /// <summary>文字字体。</summary>
        public string FontFamily { get; set; } = "仿宋";
        /// <summary>true=按角度自动生成"NN.N°"；false=使用自定义 TextContent。</summary>
        public bool IsAutoText { get; set; } = true;
        /// <summary>文字外框尺寸（Render 时测得）。</summary>
        Size _txtSize = Size.Empty;
        /// <summary>文字中心（Render 时算得，供命中测试）。</summary>
        Point _txtScene;

        /// <summary>归一到 [-180,180)。</summary>
        public static double Norm180(double deg)
        { double v = (deg + 180) % 360; if (v < 0) v += 360; return v - 180; }

        /// <summary>
        /// Returns the absolute direction in (-180,180] via Atan2 of the scene delta; because scene
        /// Y points down, positive angles turn clockwise on screen.
        /// </summary>
        public static double RayDeg(Point from, Point to) =>
            Math.Atan2(to.Y - from.Y, to.X - from.X) * 180 / Math.PI;

        /// <summary>几何 → 起始射线绝对角 + 有向张角（度）+ 弧半径。
        /// 半径=弧线位置点离顶点距离（≤1 时取较短边线的 0.6 倍）；弧线位置点不在短张角一侧时取反向大弧。
        /// 任一边线长度 &lt; 1 返回 false。</summary>
        public static bool CalcArc(Point p1, Point vertex, Point p2, Point arcPt,
                                    out double a1, out double sweep, out double radius)
        {
            // All three outputs start at zero, so a false return leaves sweep and radius at 0,
            // which AngleDeg and ComputeAutoText rely on.
            a1 = sweep = radius = 0;
            double l1 = (p1 - vertex).Length, l2 = (p2 - vertex).Length;
            // A leg shorter than 1 has no usable direction, so the geometry is treated as
            // degenerate.
            if (l1 < 1 || l2 < 1) return false;
            a1 = RayDeg(vertex, p1);
            // Opposite rays normalise to -180, so a straight angle always sweeps negatively unless
            // ArcPoint sits on the other side.
            double raw = Norm180(RayDeg(vertex, p2) - a1);
            // The radius is simply ArcPoint's distance from the vertex; its direction is only used
            // below to pick the side.
            radius = (arcPt - vertex).Length;
            // An ArcPoint within 1 of the vertex falls back to the short arc at 0.6 × the shorter
            // leg. Example: legs 50 and 100 give radius 30.
            if (radius <= 1) { radius = Math.Min(l1, l2) * 0.6; sweep = raw; return true; }
            // ArcPoint's direction relative to leg 1, in the same [-180,180) range as raw.
            double ap = Norm180(RayDeg(vertex, arcPt) - a1);
            // ArcPoint is inside the short angle when its offset is no larger than raw and on the
            // same side, or exactly on leg 1. Example: raw 60, ap 30 is inside; ap -30 or ap 90 is
            // not.
            bool shortDir = Math.Abs(ap) <= Math.Abs(raw) + 1e-9 && (Math.Abs(ap) < 1e-9 || Math.Sign(ap) == Math.Sign(raw));
            // Outside the short angle the reflex arc is taken the other way round. Example: raw 60
            // gives sweep 60 - 360 = -300. A zero raw stays zero.
            sweep = (shortDir || Math.Abs(raw) < 1e-9) ? raw : raw - 360d * Math.Sign(raw);
            return true;
        }

        /// <summary>
        /// Magnitude of the chosen sweep, so a reflex arc reports more than 180; degenerate
        /// geometry gives 0.
        /// </summary>
        public double AngleDeg { get { TryGetArc(out _, out double sw, out _); return Math.Abs(sw); } }

        /// <summary>
        /// Static twin of PointAt that takes the centre explicitly, so the static helpers can use
        /// it.
        /// </summary>
        public static Point PolarAt(Point vertex, double deg, double rr) =>
            new Point(vertex.X + Math.Cos(deg * Math.PI / 180) * rr, vertex.Y + Math.Sin(deg * Math.PI / 180) * rr);

        /// <summary>斜线端头：过弧端点、与切线成 45° 的短线，半长 = 箭头大小/2（下限 0.5）→ 两端点。</summary>
        public static void ObliqueTickEndsAt(Point vertex, double r, double deg, double aw,
                                              out Point a, out Point b)
        {
            double rad = deg * Math.PI / 180;
            // Unit tangent to the arc at deg, perpendicular to the radius direction.
            Vector tRad = new Vector(-Math.Sin(rad), Math.Cos(rad));     // 切线方向
            const double k45 = 0.70710678118654752;                       // cos45 = sin45
            // Rotates the tangent by 45° and keeps unit length, giving the tick's slant direction.
            Vector n = new Vector((tRad.X + tRad.Y) * k45, (tRad.Y - tRad.X) * k45);
            Point p = PolarAt(vertex, deg, r);
            // Half-length is half the arrow size with a floor of 0.5. Example: aw 15 gives a tick
            // 15 long centred on the arc point.
            double half = Math.Max(0.5, aw / 2);
            a = p - n * half; b = p + n * half;
        }

        /// <summary>箭头在弧上的角跨（度·单侧）：箭头长度 ÷ 半径换算成角度，封顶为张角的 35%。</summary>
        public static double ArrowAngularDeg(double al, double r, double sweepAbs)
        {
            // A tiny radius or a non-positive length means no cap span at all.
            if (r <= 0.25 || al <= 0) return 0;
            // Converts arc length to degrees, capped at 35% of the sweep. Example: length 60 at r
            // 100 is 34.4°, but a 60° sweep caps it at 21°.
            return Math.Min(al / r * 180 / Math.PI, Math.Abs(sweepAbs) * 0.35);
        }

        /// <summary>CAD 回转箭头三角（贴标注线弧上）：尖端在弧上，底边横跨弧线（径向±aw/2）→ {尖端, 外底, 内底}。</summary>
        public static Point[] ArcArrowTri(Point vertex, double r, double apexDeg, double baseDeg, double aw)
        {
            // The inner base radius is floored at 0.05 so the triangle stays on the vertex's outer
            // side for small arcs.
            double ri = Math.Max(0.05, r - aw / 2);
            // The point order is tip, outer base, inner base; DrawArrow builds its open and closed
            // shapes from this order.
            return new[] { PolarAt(vertex, apexDeg, r), PolarAt(vertex, baseDeg, r + aw / 2), PolarAt(vertex, baseDeg, ri) };
        }

        /// <summary>弧线可绘区段：去掉两端箭头角跨和文字外框覆盖部分后的连续区段起止角（绝对度）。
        /// 返 list&lt;[startAbs, endAbs]&gt;；无可绘部分返空 list。
        /// 文字外框（四周膨胀 txtPad）相交判定按弧上每 0.5° 采样。</summary>
        public static List<double[]> ArcRuns(Point vertex, double a, double sw, double r, double arrowDeg,
                                              Rect txtRect, double txtPad)
            => ArcRuns(vertex, a, sw, r, arrowDeg, arrowDeg, txtRect, txtPad);

        /// <summary>双侧箭头版：arrowDegStart 作用于起始端（a 端），arrowDegEnd 作用于结束端（a+sw 端）。</summary>
        public static List<double[]> ArcRuns(Point vertex, double a, double sw, double r, double arrowDegStart, double arrowDegEnd,
                                              Rect txtRect, double txtPad)
        {
            // Each entry is a [start, end] pair of absolute degrees, ready for PolarAt.
            var res = new List<double[]>();
            double dir = Math.Sign(sw), ao = Math.Abs(sw);
            // Zero sweep or a tiny radius yields no runs.
            if (dir == 0 || ao <= 1e-6 || r <= 0.25) return res;
            // An empty or zero-size text rect disables text clipping.
            bool txtActive = !txtRect.IsEmpty && txtRect.Width > 0 && txtRect.Height > 0;
            Rect txtPadRect = txtActive
                ? new Rect(txtRect.X - txtPad, txtRect.Y - txtPad, txtRect.Width + 2 * txtPad, txtRect.Height + 2 * txtPad)
                : Rect.Empty;
            // Samples about every 0.5°, clamped to 16..1440 segments. Example: 90° gives 180
            // segments; 3° would give 6, so it is raised to 16.
            int nSegs = Math.Min(1440, Math.Max(16, (int)Math.Ceiling(ao / 0.5)));
            bool running = false; double rs = 0;
            for (int si = 0; si <= nSegs; si++)
            {
                double da = ao * si / nSegs;
                // Offsets strictly inside the two cap spans are drawable; both end samples fall
                // outside when the spans are zero or more.
                bool inside = da > arrowDegStart && da < ao - arrowDegEnd;
                // A sample landing in the padded text box is dropped, which opens a gap in the arc
                // around the label.
                if (inside && txtActive && txtPadRect.Contains(PolarAt(vertex, a + dir * da, r))) inside = false;
                // A new run starts at the first drawable sample after a gap.
                if (inside && !running) { rs = da; }
                // A run ends at the angle of the first non-drawable sample, so it reaches up to
                // one step into the gap.
                if (!inside && running) res.Add(new[] { a + dir * rs, a + dir * da });
                running = inside;
            }
            if (running) res.Add(new[] { a + dir * rs, a + dir * ao });
            return res;
        }

        /// <summary>CAD 角度数值：保留 1 位小数（无尾零），不含"°"。</summary>
        public static string FormatAngleValue(double deg)
            => Math.Round(deg, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>自动文字（角度 NN.N°·IsAutoText=false 时手改 TextContent）。</summary>
        public string ComputeAutoText()
        {
            // Degenerate geometry yields empty text, so no label is drawn.
            if (!TryGetArc(out _, out double sw, out _)) return "";
            // Example: a sweep of -300 shows as "300°"; 45.25 rounds away from zero to "45.3°",
            // and 90 shows as "90°".
            return FormatAngleValue(Math.Abs(sw)) + "°";
        }

        /// <summary>(startDeg, sweepDeg, radius)·三点求出的弧参数。</summary>
        bool TryGetArc(out double a, out double sw, out double r) => AngleDimensionVisual.CalcArc(RayStart, Vertex, RayEnd, ArcPoint, out a, out sw, out r);

        /// <summary>弧上点（度·长度）→ 场景 Y 下。</summary>
        Point PointAt(double deg, double r) => new Point(Vertex.X + Math.Cos(deg * Math.PI / 180) * r, Vertex.Y + Math.Sin(deg * Math.PI / 180) * r);

        // ── 几何（弧·度=视口顺时针 screen-CW）──
        public double ExtLen(double rayLen, double radius) => radius <= rayLen ? rayLen : radius + Overshoot;

        public override Rect GetBounds()
        {
            // Degenerate geometry has no bounds, although Render still draws the legs in that
            // case.
            if (!TryGetArc(out double a, out double sw, out double r)) return Rect.Empty;
            double l1 = (RayStart - Vertex).Length, l2 = (RayEnd - Vertex).Length;
            double e1 = ExtLen(l1, r), e2 = ExtLen(l2, r);
            // The arc extent is approximated by the two leg ends, the arc ends and sample points
            // at the midpoint and the quarters.
            var pts = new List<Point> { Vertex, PointAt(a, e1), PointAt(a + sw, e2), PointAt(a, r), PointAt(a + sw, r), PointAt(a + sw / 2, r) };
            pts.Add(PointAt(a + sw * 0.25, r)); pts.Add(PointAt(a + sw * 0.75, r));
            // Starts from the rect spanning the first two points, then unions every point.
            var b = new Rect(pts[0], pts[1]); foreach (var p in pts) b.Union(p);
            // 近似文字外框（渲染后亦吸纳 _txtSize 真框·见下）
            double tw = _txtSize.Width > 0.5 ? _txtSize.Width : Math.Max(12, (TextContent?.Length ?? 1) * FontSize * 0.6);
            double th = _txtSize.Height > 0.5 ? _txtSize.Height : FontSize;
            // Same centre formula as Render, so the estimate sits where the label will be drawn.
            Point tc = PointAt(a + sw / 2, r + TextDistance + th / 2);
            // Adds 4 to each side horizontally and 2 vertically around the text.
            b.Union(new Rect(tc.X - tw / 2 - 4, tc.Y - th / 2 - 2, tw + 8, th + 4));
            return b;
        }

        public override IEnumerable<Point> GetSnapPoints()
        {
            // Only the three defining points snap; ArcPoint and the label are not offered.
            yield return RayStart; yield return Vertex; yield return RayEnd;
        }

        public override void Render()
        {
            // Auto text is refreshed before the hidden check, so TextContent stays current even
            // when nothing is drawn.
            if (IsAutoText) TextContent = ComputeAutoText();
            if (ClearIfHidden()) return;
            using (var dc = OpenRender())
            {
                // With degenerate geometry only the legs are drawn, each one only if it is at
                // least 1 long.
                if (!TryGetArc(out double a, out double sw, out double r))   // 降级：退化三点
                {
                    // A fully transparent ExtLineColor falls back to MainColor, the same rule as
                    // extColA below.
                    var degPen = BaseVisual.FrozenPen(ExtLineColor.A == 0 ? MainColor : ExtLineColor, DocStrokeW(TailWidth), PenLineJoin.Miter); if ((RayStart - Vertex).Length >= 1) dc.DrawLine(degPen, Vertex, RayStart);
                    if ((RayEnd - Vertex).Length >= 1) dc.DrawLine(degPen, Vertex, RayEnd);
                    if (IsSelected) DrawHandles(dc, RayStart, Vertex, RayEnd);
                    return;
                }
                double l1 = (RayStart - Vertex).Length, l2 = (RayEnd - Vertex).Length;
                // Each leg reaches its own endpoint, or extends Overshoot past the arc when the
                // radius is longer.
                double e1 = ExtLen(l1, r), e2 = ExtLen(l2, r);
                var dimBr = FrozenBrush(MainColor); var txtBr = FrozenBrush(TextColor);
                var dimPen = FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Miter);
                Color extColA = ExtLineColor.A == 0 ? MainColor : ExtLineColor;
                var extPen = FrozenPen(extColA, DocStrokeW(TailWidth), PenLineJoin.Miter);
                double aw = ArrowSize;
                // Arrow length along the arc. Example: 15 × 4 = 60.
                double ah = aw * ArrowRatio;   // 箭头沿弧长度
                // The legs are drawn along angles a and a + sw; for a reflex sweep a + sw still
                // points along leg 2, one full turn away.
                Point P1v = PointAt(a, e1), P2v = PointAt(a + sw, e2);
                // 边线：自顶点至外延端
                dc.DrawLine(extPen, Vertex, P1v);    // 线1
                dc.DrawLine(extPen, Vertex, P2v);    // 线2
                // 弧线可绘条件：张角与半径均不退化
                bool pathOured = Math.Abs(sw) > 1e-6 && r > 0.5;
                // The label is measured before the arc is drawn, because the arc is clipped around
                // its box.
                var txt = DimRichText.Build(TextContent, FontSize, (c, px) => MakeText(c, px, txtBr, FontFamily, FontBold));
                _txtSize = new Size(txt.Width, txt.Height);
                // The label is centred on the bisector, half its height beyond TextDistance.
                // Example: r 100, distance 5, height 20 gives 115.
                double midDeg = a + sw / 2, radText = r + TextDistance + txt.Height / 2;
                _txtScene = PointAt(midDeg, radText);
                double tx0 = _txtScene.X - txt.Width / 2, ty0 = _txtScene.Y - txt.Height / 2;
                // Widened by 2 on each side; this one rect serves both the background fill and the
                // arc clipping.
                Rect txtRectF = new Rect(tx0 - 2, ty0, txt.Width + 4, txt.Height);
                if (pathOured)
                {
                    // One span is computed from the arrow length and used for both ends.
                    double arrowDegStart = ArrowAngularDeg(ah, r, Math.Abs(sw));
                    double dir = Math.Sign(sw);
                    double tS = r * arrowDegStart * Math.PI / 180;
                    bool straightStart = BaseVisual.CapIsStroked(StartStyle) || BaseVisual.CapIsStroked(EndStyle);
                    // The stroked-cap inset is converted from length to degrees. It is computed
                    // once if either end is stroked.
                    double capPullDegIn = straightStart && r > 0.25 ? BaseVisual.CapApexInset(dimPen.Thickness, aw / 2, tS) / r * 180 / Math.PI : 0;
                    // 仅描边类端头在弧端内缩
                    double arrowDegStartEff = BaseVisual.CapIsStroked(StartStyle) ? Math.Min(capPullDegIn, arrowDegStart * 0.9) : 0;
                    double arrowDegEndEff = BaseVisual.CapIsStroked(EndStyle) ? Math.Min(capPullDegIn, arrowDegStart * 0.9) : 0;
                    // 截断轴线的端头按整段箭头角跨裁去弧线
                    double arrowDegStartForClip = BaseVisual.TruncatesShaft(StartStyle) ? arrowDegStart : arrowDegStartEff;
                    double arrowDegEndForClip = BaseVisual.TruncatesShaft(EndStyle) ? arrowDegStart : arrowDegEndEff;
                    var runs = ArcRuns(Vertex, a, sw, r, arrowDegStartForClip, arrowDegEndForClip,
                        string.IsNullOrEmpty(TextContent) ? Rect.Empty : txtRectF, System.Math.Max(2, LineWidth));
                    foreach (var seg in runs)
                    {
                        // Zero-length runs are skipped; ArcTo would have no extent to draw.
                        double s1 = seg[0], s2 = seg[1]; if (Math.Abs(s2 - s1) < 1e-9) continue;
                        var arcG = new StreamGeometry();
                        using (var ctx = arcG.Open())
                        {
                            ctx.BeginFigure(PolarAt(Vertex, s1, r), false, false);
                            // The large-arc flag is set for runs over 180°. A positive sweep runs
                            // clockwise on screen because Y points down.
                            ctx.ArcTo(PolarAt(Vertex, s2, r), new Size(r, r), 0, Math.Abs(s2 - s1) > 180,
                                sw >= 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
                        }
                        arcG.Freeze();
                        dc.DrawGeometry(null, dimPen, arcG);
                    }
                    // Each cap's tip sits at the inset and its base at the full span. The end cap
                    // measures back from a + sw in the opposite direction.
                    DrawArrow(dc, StartStyle, a + dir * arrowDegStartEff, a + dir * arrowDegStart, arrowDegStart, dimBr, dimPen, aw, r);
                    DrawArrow(dc, EndStyle, a + sw - dir * arrowDegEndEff, a + sw - dir * arrowDegStart, arrowDegStart, dimBr, dimPen, aw, r);
                }
                if (!string.IsNullOrEmpty(TextContent))
                {
                    // The box is drawn only when its background or its border is visible; the
                    // border pen is optional.
                    if (TextBgColor.A > 0 || TextBorderColor.A > 0)
                    {
                        var bgPen = TextBorderColor.A > 0 ? FrozenPen(TextBorderColor, DocStrokeW(TextBorderWidth), PenLineJoin.Miter) : null;
                        dc.DrawRectangle(FrozenBrush(TextBgColor), bgPen, txtRectF);
                    }
                    // Draws the label from its top-left corner, matching the centre stored in
                    // _txtScene.
                    txt.Draw(dc, new Point(tx0, ty0));
                }
                if (IsSelected)
                {
                    // GetBounds is called after _txtSize is updated, so the selection box uses the
                    // measured text size.
                    DrawSelectionBox(dc, GetBounds());
                    // The circle handle at the arc midpoint is the "arc" handle that HitTestHandle
                    // and MoveHandle use.
                    DrawHandles(dc, RayStart, Vertex, RayEnd); DrawCircleHandles(dc, PointAt(midDeg, r));
                    if (!string.IsNullOrEmpty(TextContent)) DrawCircleHandles(dc, _txtScene);
                    DrawLockedOverlay(dc, GetBounds());
                }
            }
        }

        /// <summary>按端头样式在弧端绘制：无/实心圆点/斜线/开式箭头/实心箭头/空心箭头。</summary>
        void DrawArrow(DrawingContext dc, string style, double tipDeg, double baseDeg, double arrowDeg, SolidColorBrush dimBr, Pen dimPen, double aw, double r)
        {
            // "无" draws no cap.
            if (style == "无") return;
            var tip = PolarAt(Vertex, tipDeg, r);
            // Solid dot centred on the tip, radius aw/2.
            if (style == "实心圆点") { dc.DrawEllipse(dimBr, null, tip, aw / 2, aw / 2); return; }
            if (BaseVisual.IsObliqueCap(style))
            {
                // The oblique tick is centred on the tip angle and ignores baseDeg.
                ObliqueTickEndsAt(Vertex, r, tipDeg, aw, out var o1, out var o2);
                dc.DrawLine(dimPen, o1, o2);
                return;
            }
            // Any other style is drawn only if it is an arrow kind and has a positive span.
            if (!BaseVisual.IsArrowCap(style) || !(arrowDeg > 1e-9)) return;
            var tri = ArcArrowTri(Vertex, r, tipDeg, baseDeg, aw);
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // The open arrow is an unclosed polyline, outer base to tip to inner base; the
                // other arrow styles close the triangle.
                if (style == "开式箭头") { ctx.BeginFigure(tri[1], false, false); ctx.LineTo(tri[0], true, false); ctx.LineTo(tri[2], true, false); }
                else { ctx.BeginFigure(tri[0], true, true); ctx.LineTo(tri[1], true, false); ctx.LineTo(tri[2], true, false); }
            }
            g.Freeze();
            // The solid arrow is filled with no outline; the remaining closed style is outlined
            // only, which makes it hollow.
            if (style == "实心箭头") dc.DrawGeometry(dimBr, null, g);
            else dc.DrawGeometry(null, dimPen, g);
        }

        public override string HitTestHandle(Point p)
        {
            // A locked visual offers no drag handles, but it can still be hit as "body".
            if (!IsLocked)
            {
                // Handles are checked in a fixed order within 10, so overlapping handles resolve
                // to the first match.
                if ((RayStart - p).Length <= 10) return "p1";
                if ((Vertex - p).Length <= 10) return "vtx";
                if ((RayEnd - p).Length <= 10) return "p2";
                if (TryGetArc(out double a0, out double sw0, out double r0))
                    if ((PointAt(a0 + sw0 / 2, r0) - p).Length <= 10) return "arc";
                // The text handle uses the centre stored by the last Render.
                if (!string.IsNullOrEmpty(TextContent)) { if ((_txtScene - p).Length <= 14) return "txt"; }
            }
            if (!TryGetArc(out double a, out double sw, out double r)) return null;
            // 弧线
            if (Math.Abs((p - Vertex).Length - r) <= 7)
            {
                double pd = Norm180(RayDeg(Vertex, p) - a);
                // The point's offset from leg 1 must have the sweep's sign and be no larger than
                // the sweep; a zero sweep accepts any direction.
                if (Math.Abs(sw) < 1e-9 || (Math.Sign(pd) == Math.Sign(sw) && Math.Abs(pd) <= Math.Abs(sw) + 1e-9)) return "body";
            }
            // 边线（含外延）
            if (BaseVisual.NearLine(p, Vertex, PointAt(a, ExtLen((RayStart - Vertex).Length, r)), 7)) return "body";
            if (BaseVisual.NearLine(p, Vertex, PointAt(a + sw, ExtLen((RayEnd - Vertex).Length, r)), 7)) return "body";
            // Text counts as body within 24 of its centre, a larger radius than the 14 used for
            // the text handle.
            if (!string.IsNullOrEmpty(TextContent)) { if ((_txtScene - p).Length <= 24) return "body"; }
            return null;
        }

        public override void MoveHandle(string handle, Point p)
        {
            if (handle == "p1") RayStart = p;
            else if (handle == "vtx") Vertex = p;
            else if (handle == "p2") RayEnd = p;
            else if (handle == "txt" && TryGetArc(out _, out _, out double r)) { var ff = MakeText(TextContent, FontSize, FrozenBrush(TextColor), FontFamily, FontBold); TextDistance = Math.Max(0, (p - Vertex).Length - r - ff.Height / 2); }
            else if (handle == "arc") ArcPoint = p;
            // Redraws after every call, including one with an unknown handle name.
            Render();
        }

        /// <summary>
        /// ArcPoint moves too, so the radius and the chosen side are kept.
        /// </summary>
        public override void Move(Vector d, HashSet<BaseVisual> m = null) { RayStart += d; Vertex += d; RayEnd += d; ArcPoint += d; Render(); }

    }
}
