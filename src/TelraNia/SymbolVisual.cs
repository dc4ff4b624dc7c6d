/*
 * Draws one of four annotation symbols as filled tapered strokes plus an optional dot. ShapeOf
 * gives each symbol's points and half-width factors in a -1 to 1 unit square. TaperedPolys maps
 * the points through UnitToLocal, scales the factors by HalfW and hands both to TaperPolygon, and
 * DotRect scales the dot the same way. Render fills each polygon via FillPolygon in the main
 * colour, then the dot, inside a rotation about Center. Unknown kinds are treated as the check
 * mark throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    /// <summary>
    /// 符号：4 种批注符号（√ × ? !）。每种符号由若干楔形笔画组成（沿折线半宽按系数变化），
    /// 可选一个小圆点；坐标与半宽归一化到 [−1,1]，绘制时按符号的本地矩形缩放。
    /// </summary>
    public class SymbolVisual : MarkVisualBase
    {
        public const double BaseSide = 100.0; // 基础边长

        protected override double BaseW => BaseSide;
        protected override double BaseH => BaseSide;
        protected override bool SupportsRotation => false;

        public static readonly string[] SymbolKeys = { "对勾", "叉号", "问号", "感叹号" };
        // 各符号对应的文字字形
        public static readonly string[] SymbolGlyphs = { "√", "×", "?", "!" };

        /// <summary>
        /// Any key not in SymbolKeys falls back to the check mark, so shape and ink lookups share
        /// one default.
        /// </summary>
        public static string SymbolName(string key) => SymbolKeys.Contains(key) ? key : "对勾";
        public string SymbolKind { get; set; } = "对勾"; // 当前符号

        // 着色：每种符号的默认语义色
        public static Color SymbolInk(string key) {
            // Cross is red, exclamation yellow, question blue, and check, along with any unknown
            // key, green, using the stamp's ink colours.
            switch (SymbolName(key)) {
                case "叉号": return StampVisual.RedInk;
                case "感叹号": return StampVisual.YellowInk;
                case "问号": return StampVisual.BlueInk;
                default: return StampVisual.GreenInk;
            }
        }

        public double Size {
            get => BaseSide * Scale;
            // The setter clamps to at least 1 before dividing by the 100 base side: a size of 50
            // gives Scale 0.5.
            set => Scale = Math.Max(1.0, value) / BaseSide;
        }

        public override string MarkName => "符号";

        // 形状 = 一个或多个楔形笔画 + 可选小圆点
        public struct Stroke { public double[] X, Y, Half; }
        /// <summary>
        /// Stroke arrays are parallel, with X[i], Y[i] and Half[i] describing the same point; a
        /// DotR of 0 means no dot.
        /// </summary>
        public struct SymbolShape { public Stroke[] Strokes; public double DotX, DotY, DotR; } // 圆点圆心 & 半径（0 = 没有圆点）

        // 坐标与半宽系数均为 −1..1 单位
        public static SymbolShape ShapeOf(string key) {
            // In every stroke below X, Y and Half have equal lengths; the check mark and cross set
            // no dot, so DotRect is empty for them.
            switch (SymbolName(key)) {
                // 叉号：两段笔画
                case "叉号":
                    return new SymbolShape { Strokes = new[] { new Stroke { X = new[] { -0.66, -0.34, -0.02, 0.32, 0.66 }, Y = new[] { -0.60, -0.28, 0.02, 0.32, 0.62 }, Half = new[] { 0.030, 0.070, 0.095, 0.070, 0.028 } }, new Stroke { X = new[] { 0.62, 0.30, -0.02, -0.32, -0.64 }, Y = new[] { -0.64, -0.30, 0.0, 0.32, 0.66 }, Half = new[] { 0.026, 0.066, 0.090, 0.072, 0.030 } } } };
                // 问号：一笔 + 下方圆点
                case "问号":
                    return new SymbolShape { Strokes = new[] { new Stroke { X = new[] { -0.54, -0.44, 0.02, 0.44, 0.34, 0.04, 0.00, 0.00 }, Y = new[] { -0.44, -0.72, -0.80, -0.54, -0.20, -0.02, 0.16, 0.34 }, Half = new[] { 0.038, 0.072, 0.094, 0.082, 0.056, 0.044, 0.050, 0.062 } } }, DotX = 0.0, DotY = 0.66, DotR = 0.105 };
                // 感叹号：三角外框 + 竖笔 + 圆点
                case "感叹号":
                    // The triangle outline starts and ends at (0, -0.75) so the stroke closes on
                    // itself; the bar ends at y 0.26, before the dot centred at 0.50.
                    return new SymbolShape { Strokes = new[] { new Stroke { X = new[] { 0.0, 0.12, 0.86, 0.83, 0.0, -0.83, -0.86, -0.12, 0.00 }, Y = new[] { -0.75, -0.72, 0.70, 0.74, 0.70, 0.74, 0.70, -0.72, -0.75 }, Half = new[] { 0.030, 0.058, 0.058, 0.030, 0.030, 0.030, 0.058, 0.058, 0.030 } }, new Stroke { X = new[] { 0.0, 0.010, -0.010, 0.00 }, Y = new[] { -0.30, -0.06, 0.18, 0.26 }, Half = new[] { 0.062, 0.086, 0.098, 0.062 } } }, DotX = 0.0, DotY = 0.50, DotR = 0.098 };
                default:
                    // 对勾：一笔
                    return new SymbolShape { Strokes = new[] { new Stroke { X = new[] { -0.74, -0.52, -0.36, -0.06, 0.30, 0.72 }, Y = new[] { -0.10, 0.16, 0.42, 0.20, -0.20, -0.64 }, Half = new[] { 0.040, 0.070, 0.105, 0.088, 0.058, 0.018 } } } };
            }
        }
        // 归一化单位 [−1,1] 坐标 → 画布本地坐标
        public Point[] UnitToPoly(IList<double> xs, IList<double> ys) {
            var pts = new Point[xs.Count];
            // ys needs at least as many entries as xs; extra ys are ignored.
            for (int i = 0; i < xs.Count; i++) pts[i] = UnitToLocal(xs[i], ys[i]);
            return pts;
        }

        /// <summary>每笔楔形笔画的多边形（半宽系数 × HalfW）。</summary>
        public List<Point[]> TaperedPolys() {
            SymbolShape shape = ShapeOf(SymbolKind);
            var list = new List<Point[]>();
            if (shape.Strokes != null) foreach (Stroke spec in shape.Strokes) {
                // Each unit factor is multiplied by HalfW so stroke width scales with the symbol;
                // empty polygons are dropped.
                Point[] poly = TaperPolygon(UnitToPoly(spec.X, spec.Y), spec.Half.Select(c => c * HalfW).ToArray());
                if (poly.Length > 0) list.Add(poly);
            }
            return list;
        }

        /// <summary>圆点的外接矩形；没有圆点时为 Rect.Empty。</summary>
        public Rect DotRect() {
            SymbolShape s = ShapeOf(SymbolKind);
            if (s.DotR <= 0) return Rect.Empty;
            // The dot radius scales like the stroke widths, so the question mark's 0.105 would be
            // 5.25 if HalfW were 50, giving a 10.5-wide square.
            double rr = s.DotR * HalfW;
            Point dc = UnitToLocal(s.DotX, s.DotY);
            return new Rect(dc.X - rr, dc.Y - rr, rr * 2.0, rr * 2.0);
        }

        public override void Render() {
            if (ClearIfHidden()) return;
            // 整体绕中心旋转
            using (var dc = RenderOpen()) {
              // The rotation is popped only after the selection marks, so the selection is drawn
              // in the same rotated frame.
              dc.PushTransform(new RotateTransform(-RotationDeg, Center.X, Center.Y));
              SolidColorBrush brush = BaseVisual.FrozenBrush(MainColor);
              foreach (var poly in TaperedPolys()) dc.DrawGeometry(brush, null, FillPolygon(poly));
              Rect dr = DotRect();
              if (!dr.IsEmpty) dc.DrawEllipse(brush, null, new Point(dr.X + dr.Width / 2.0, dr.Y + dr.Height / 2.0), dr.Width / 2.0, dr.Height / 2.0);
              if (IsSelected) DrawMarkSelection(dc);
              dc.Pop(); // 旋转变换
            }
        }

        /// <summary>闭合多边形填充几何（NonZero）；少于 3 个点时为空几何。</summary>
        public static Geometry FillPolygon(IList<Point> poly) {
            var geo = new StreamGeometry();
            geo.FillRule = FillRule.Nonzero;
            using (StreamGeometryContext ctx = geo.Open()) {
                // With fewer than three points no figure is added, giving an empty geometry that
                // fills nothing.
                if (poly != null && poly.Count >= 3) {
                    // The figure is filled and closed, so the last point joins back to the first,
                    // and Nonzero fill keeps self-overlapping parts of a stroke solid.
                    ctx.BeginFigure(poly[0], true, true);
                    for (int i = 1; i < poly.Count; i++) ctx.LineTo(poly[i], true, false);
                }
            }
            // Freezing makes the geometry read-only before it is returned for drawing.
            geo.Freeze();
            return geo;
        }

    }
}
