/*
 * Draws a count mark: a circle split by a horizontal line, with the number in one half and the
 * group code (or the group name when the code is empty) in the other. ComputeAutoDiameter sets the
 * unscaled diameter from the font size and both texts, and AutoDiameter caches that value until
 * one of those inputs changes. CurrentLayout scales the diameter and font, and ComputeLayout then
 * shrinks each row's font to fit its half-cell and places the baselines. Render draws the ring,
 * the divider and both texts from that layout, and FlipLayout swaps which half holds the number.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;


namespace TelraNia
{
    /// <summary>
    /// 计点标识：外圆 + 中央横向分割线 + 上下两半格（编号 / 分组编码）。
    /// 外圆直径按字高与文字宽度自动求取；FlipLayout 交换上下两格。
    /// </summary>
    public class TallyVisual : MarkVisualBase
    {
        public static readonly System.Windows.Media.Color DefaultInk = System.Windows.Media.Color.FromRgb(0xD0, 0x1F, 0x22);
        /// <summary>
        /// Alpha is zero, so Render skips the fill ellipse until a fill with nonzero alpha is
        /// assigned.
        /// </summary>
        public static readonly System.Windows.Media.Color DefaultFill = System.Windows.Media.Color.FromArgb(0, 255, 255, 255);
        public const double DefaultFontSize = 20.0;
        public const double DefaultLineWidth = 2.0;
        /// <summary>
        /// RequiredRadius divides text width by this and FitFontSize multiplies the chord by it, so
        /// text gets a 10% margin either way.
        /// </summary>
        private const double WidthSafety = 0.9;
        /// <summary>
        /// Row height in ems; it is also the smallest radius ComputeAutoDiameter returns, and
        /// FitFontSize uses half of it (0.57) as the half glyph height.
        /// </summary>
        private const double LineHeightEm = 1.14;
        private const double CodeScale = 0.66;
        /// <summary>
        /// Applied on top of CodeScale for codes with no CJK-range character, giving 0.66 × 1.25 =
        /// 0.825 of the number size.
        /// </summary>
        public const double AsciiCodeOpticalScale = 1.25;

        /// <summary>
        /// A negative value forces the first AutoDiameter read to compute; the three fields after
        /// it are the inputs that value was computed from.
        /// </summary>
        private double _autoDia = -1.0;
        private double _adFs;
        private string _adNum;
        private string _adCode;

        public string GroupName { get; set; } = "";
        public string GroupCode { get; set; } = "";
        public int Number { get; set; } = 1;
        public string FontFamily { get; set; } = "黑体";
        public bool FontBold { get; set; } = true;
        public bool FlipLayout { get; set; }

        public TallyVisual()
        {
            MainColor = DefaultInk;
            FillColor = DefaultFill;
            LineWidth = DefaultLineWidth;
            FontSize = DefaultFontSize;
        }

        protected override double BaseW => AutoDiameter;
        protected override double BaseH => AutoDiameter;
        protected override bool SupportsRotation => false;
        public override string MarkName => "点数标记";

        public double Diameter => AutoDiameter * Scale;
        /// <summary>
        /// Floors keep the stroke and text visible at very small Scale values.
        /// </summary>
        public double ScaledLineWidth => System.Math.Max(0.4, LineWidth * Scale);
        public double ScaledFontSize => System.Math.Max(6.0 * Scale, FontSize * Scale);

        public string NumberText => Number.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// An empty GroupCode falls back to GroupName, so both the layout and the rendering use
        /// whichever is shown.
        /// </summary>
        public string CodeText => !string.IsNullOrEmpty(GroupCode) ? GroupCode : GroupName;

        // 原点=中心；外圆半径=Radius；分割线过中心；两半格中线距中心 Radius/2。
        public struct TallyLayout
        {
            public double Radius;         // 外圆半径
            /// <summary>分割线 Y（相对中心，上 -, 下 +）。</summary>
            public double DividerY;
            /// <summary>数字行字高。</summary>
            public double NumberFs;
            /// <summary>数字行中线 Y（相对中心）。</summary>
            public double NumberCY;
            /// <summary>数字行基线 Y。</summary>
            public double NumberBaseline;
            /// <summary>编码行字高。</summary>
            public double CodeFs;
            /// <summary>编码行中线 Y。</summary>
            public double CodeCY;
            /// <summary>编码行基线 Y。</summary>
            public double CodeBaseline;
        }

        /// <summary>按字高、编号与编码求得的外圆直径（未缩放），参数不变时复用缓存值。</summary>
        public double AutoDiameter
        {
            get
            {
                // Scale is not part of the cache key because the cached diameter is unscaled, and
                // callers multiply by Scale themselves.
                if (_autoDia > 0.0 && _adFs == FontSize && _adNum == NumberText && _adCode == CodeText)
                    return _autoDia;
                _adFs = FontSize;
                _adNum = NumberText;
                _adCode = CodeText;
                _autoDia = ComputeAutoDiameter(FontSize, _adNum, _adCode);
                return _autoDia;
            }
        }

        public static double HalfCellCY(double radius)
        {
            return radius / 2.0;
        }

        /// <summary>
        /// Radius starts at one line height and grows to fit the wider row. For example, at fs 20
        /// with a 1-unit text, h = 22.8, w = 22.2 and the needed radius is about 27.5, so the
        /// diameter is about 55.
        /// </summary>
        public static double ComputeAutoDiameter(double fontSize, string numberText, string codeText)
        {
            double fs = System.Math.Max(1.0, fontSize);
            double lineHeight = fs * LineHeightEm;
            double radius = lineHeight;
            radius = System.Math.Max(radius, RequiredRadius(numberText, fs, 1.0, lineHeight));
            // The code row is sized at its own reduced scale, so a long code needs less radius
            // than a number of the same length.
            radius = System.Math.Max(radius, RequiredRadius(codeText, fs, CodeScaleFor(codeText), lineHeight));
            return 2.0 * radius;
        }

        /// <summary>让一行文字（宽度含安全余量）放进半格所需的外圆半径。</summary>
        private static double RequiredRadius(string text, double fontSize, double textScale, double lineHeight)
        {
            // Widths below 0.6 units are raised to 0.6, which keeps a very short or empty text
            // from shrinking the circle below its height.
            double width = System.Math.Max(0.6, StampVisual.TextUnits(text)) * fontSize * textScale / WidthSafety;
            double height = lineHeight * textScale;
            // The positive root of 3R² − 2hR − (w² + h²) = 0 comes from requiring the chord at the
            // row's outer edge (R/2 + h/2 from the centre) to be at least w.
            return (height + System.Math.Sqrt(height * height + 3.0 * (width * width + height * height))) / 3.0;
        }

        /// <summary>在半径为 radius 的圆内、中线距中心 centerY 处能放下整行文字的字高。</summary>
        private static double FitFontSize(string text, double fontSize, double radius, double centerY)
        {
            double units = System.Math.Max(0.6, StampVisual.TextUnits(text));
            double halfGlyph = fontSize * 0.57;
            double edgeY = System.Math.Abs(centerY) + halfGlyph;
            // This is the circle's chord at the glyph edge farthest from the centre, narrowed by
            // the safety factor; a negative square-root argument is clamped to zero.
            double chord = System.Math.Sqrt(System.Math.Max(0.0, radius * radius - edgeY * edgeY)) * 2.0 * WidthSafety;
            // With radius 27.5, centre 13.75 and fs 20, the edge lies at 25.15 and the chord is
            // about 20.0, so a 1-unit text keeps size 20.
            double fitted = System.Math.Min(fontSize, chord / units);
            return System.Math.Max(0.5, fitted);
        }

        public static TallyLayout ComputeLayout(double diameter, double numberFs, double k, bool flip, string numberText, string codeText)
        {
            // Minimum sizes (a radius of 0.5, and font floors of 4k and 3k where k is Scale) keep
            // the layout usable for tiny diameters.
            double radius = System.Math.Max(0.5, diameter / 2.0);
            double cellCY = HalfCellCY(radius);
            double numberSize = System.Math.Max(4.0 * k, numberFs);
            double codeSize = System.Math.Max(3.0 * k, numberFs * CodeScaleFor(codeText));
            double numberFit = FitFontSize(numberText, numberSize, radius, cellCY);
            double codeFit = FitFontSize(codeText, codeSize, radius, cellCY);
            // Negative Y is the upper half, so the number sits on top unless flip is set.
            double numberCY = flip ? cellCY : -cellCY;
            double codeCY = flip ? -cellCY : cellCY;
            // Each baseline sits below its row centre by a fixed fraction of that row's fitted
            // font size.
            return new TallyLayout
            {
                Radius = radius,
                DividerY = 0.0,
                NumberFs = numberFit,
                NumberCY = numberCY,
                NumberBaseline = numberCY + numberFit * 0.3591,
                CodeFs = codeFit,
                CodeCY = codeCY,
                CodeBaseline = codeCY + codeFit * 0.3591
            };
        }

        /// <summary>当前布局（调 ComputeLayout）。</summary>
        public TallyLayout CurrentLayout()
        {
            // Diameter and font are scaled here, so the layout is in the same drawing units as
            // HalfW and Center.
            return ComputeLayout(AutoDiameter * Scale, ScaledFontSize, Scale, FlipLayout, NumberText, CodeText);
        }

        /// <summary>编码行相对数字行的字高比：含 CJK 字符时用基础比例，纯 ASCII 再做视觉放大。</summary>
        public static double CodeScaleFor(string codeText)
        {
            if (string.IsNullOrEmpty(codeText)) return CodeScale;
            for (int i = 0; i < codeText.Length; i++)
                if (codeText[i] >= '\u2E80') return CodeScale;
            return CodeScale * AsciiCodeOpticalScale;
        }

        public override string HitTestHandle(System.Windows.Point p)
        {
            string handle = base.HitTestHandle(p);
            // Handles other than the body pass through unchanged; the body hit is narrowed from
            // the bounding box to the circle.
            if (handle != "body") return handle;
            // A 3-unit tolerance beyond HalfW lets clicks on the outer stroke still select the
            // mark.
            if (!((ToLocal(p) - Center).Length <= HalfW + 3.0)) return null;
            return "body";
        }

        public override void Render()
        {
            if (ClearIfHidden()) return;
            using (DrawingContext dc = RenderOpen())
            {
                // The transform is popped at the end, after the selection overlay, so the
                // selection is drawn in the same rotated frame.
                dc.PushTransform(new RotateTransform(-RotationDeg, Center.X, Center.Y));
                TallyLayout layout = CurrentLayout();
                SolidColorBrush inkBrush = BaseVisual.FrozenBrush(MainColor);
                double lineWidth = ScaledLineWidth;

                if (FillColor.A > 0)
                    dc.DrawEllipse(BaseVisual.FrozenBrush(FillColor), null, Center, HalfW, HalfH);
                dc.DrawEllipse(null, BaseVisual.FrozenPen(MainColor, lineWidth, PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat), Center, HalfW, HalfH);
                // The divider is drawn at 60% of the ring width, but never thinner than 0.6.
                dc.DrawLine(BaseVisual.FrozenPen(MainColor, System.Math.Max(0.6, lineWidth * 0.6), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat),
                    LocalPt(-HalfW, layout.DividerY), LocalPt(HalfW, layout.DividerY));

                string numberText = NumberText;
                string codeText = CodeText;
                if (!string.IsNullOrEmpty(numberText))
                {
                    FormattedText numberFt = BaseVisual.MakeText(numberText, layout.NumberFs, inkBrush, FontFamily, FontBold);
                    // DrawText places the top-left corner, so the text is shifted left by half its
                    // width and up by its own baseline to land on the layout baseline.
                    dc.DrawText(numberFt, LocalPt(-numberFt.Width / 2.0, layout.NumberBaseline - numberFt.Baseline));
                }
                if (!string.IsNullOrEmpty(codeText))
                {
                    FormattedText codeFt = BaseVisual.MakeText(codeText, layout.CodeFs, inkBrush, FontFamily, FontBold);
                    dc.DrawText(codeFt, LocalPt(-codeFt.Width / 2.0, layout.CodeBaseline - codeFt.Baseline));
                }

                if (IsSelected) DrawMarkSelection(dc);
                dc.Pop();
            }
        }

        /// <summary>
        /// The AutoDiameter cache fields are not copied; the clone recomputes its diameter on first
        /// use.
        /// </summary>
        public TallyVisual CloneTally()
        {
            return new TallyVisual
            {
                Center = Center,
                Scale = Scale,
                RotationDeg = RotationDeg,
                GroupName = GroupName,
                GroupCode = GroupCode,
                Number = Number,
                FlipLayout = FlipLayout,
                FontFamily = FontFamily,
                FontBold = FontBold,
                MainColor = MainColor,
                FillColor = FillColor,
                LineWidth = LineWidth,
                FontSize = FontSize,
                TextContent = TextContent,
                IsHidden = IsHidden
            };
        }
    }

}
