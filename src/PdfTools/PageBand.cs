/*
 * Holds one header or footer row: an optional text item, an optional page number and an optional
 * separator rule, each with its own alignment, size and color. Normalize coerces every field into
 * an allowed value through the static helpers, which PageSetup also calls directly. Bad or unknown
 * input falls back to a default instead of throwing. Clone copies all twelve fields, so a clone
 * can be normalized without touching the source.
 */
using System;

namespace PdfTools
{
    // ─────── 页眉 / 页脚的一行 ─────── 一行里最多各一项「文本」和「页码」：
    // 文本与页码各自的位置 / 字号 / 颜色分开设置；可选一根分割线，线型 / 粗细 / 颜色单独设置。
    // 也可以只填文本或只放页码。
    internal sealed class PageBand
    {
        /// <summary>
        /// All option values are lowercase strings; the Normalize helpers lowercase input before
        /// comparing against them.
        /// </summary>
        public const string AlignLeft = "left";
        public const string AlignCenter = "center";
        public const string AlignRight = "right";
        public const string NumberNone = "none";
        public const string NumberPlain = "plain";
        public const string NumberSlash = "slash";
        public const string NumberFull = "full";
        public const string NumberCurrent = "current";
        public const string NumberDeco = "deco";
        public const string RuleSolid = "solid";
        public const string RuleDouble = "double";
        public const string RuleDash = "dash";
        public const string RuleDot = "dot";
        public const string RuleDashDot = "dashdot";
        public const string RuleDashDotDot = "dashdotdot";
        public const string RuleTriple = "triple";
        public const double DefaultRuleWidthPt = 0.75;
        public const double DefaultSizePt = 8.5;
        public const string DefaultInk = "#8A8F98";
        /// <summary>
        /// Bounds applied by ClampSizePt to both the text size and the number size.
        /// </summary>
        public const double MinSizePt = 6d;
        public const double MaxSizePt = 24d;

        // 分割线可选的粗细（pt）。
        public static readonly double[] RuleWidthsPt = { 0.25, 0.5, 0.75, 1d, 1.5, 2.25, 3d, 4.5, 6d };

        public string Text = "";
        public string TextAlign = AlignLeft;
        public double TextSizePt = DefaultSizePt;
        public string TextColor = DefaultInk;
        public string NumberStyle = NumberNone;
        public string NumberAlign = AlignCenter;
        public double NumberSizePt = DefaultSizePt;
        public string NumberColor = DefaultInk;
        /// <summary>
        /// Off by default; Normalize never changes it, but still keeps the other rule fields valid
        /// while the rule is off.
        /// </summary>
        public bool RuleEnabled;
        public string RuleStyle = RuleSolid;
        public double RuleWidthPt = DefaultRuleWidthPt;
        public string RuleColor = DefaultInk;

        /// <summary>
        /// Whitespace-only text counts as no text.
        /// </summary>
        internal bool HasText => Text.Trim().Length > 0;
        /// <summary>
        /// Exact string comparison, so this is only reliable after Normalize: a raw "None" would
        /// count as a number.
        /// </summary>
        internal bool HasNumber => NumberStyle != NumberNone;

        internal PageBand Clone() => new PageBand
        {
            Text = Text, TextAlign = TextAlign, TextSizePt = TextSizePt, TextColor = TextColor,
            NumberStyle = NumberStyle, NumberAlign = NumberAlign, NumberSizePt = NumberSizePt, NumberColor = NumberColor,
            RuleEnabled = RuleEnabled, RuleStyle = RuleStyle, RuleWidthPt = RuleWidthPt, RuleColor = RuleColor,
        };

        // 把每一项收拢到合法取值（换行统一为 \n、字号夹在上下限、颜色写成 #RRGGBB）。
        internal void Normalize()
        {
            // CRLF is replaced before lone CR, so "a\r\nb" becomes "a\nb" rather than "a\n\nb".
            Text = (Text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            // Text defaults to left and the number to center, matching the field initializers.
            TextAlign = NormalizeAlign(TextAlign, AlignLeft);
            TextSizePt = ClampSizePt(TextSizePt);
            TextColor = NormalizeColor(TextColor, DefaultInk);
            NumberStyle = NormalizeNumberStyle(NumberStyle);
            NumberAlign = NormalizeAlign(NumberAlign, AlignCenter);
            NumberSizePt = ClampSizePt(NumberSizePt);
            NumberColor = NormalizeColor(NumberColor, DefaultInk);
            RuleStyle = NormalizeRuleStyle(RuleStyle);
            // Snaps any width onto one of the RuleWidthsPt steps.
            RuleWidthPt = NearestRuleWidth(RuleWidthPt);
            RuleColor = NormalizeColor(RuleColor, DefaultInk);
        }

        internal static string NormalizeAlign(string align, string fallback)
        {
            // " Center " becomes "center"; null, empty or unknown values return the fallback.
            string s = (align ?? "").Trim().ToLowerInvariant();
            if (s == AlignLeft || s == AlignCenter || s == AlignRight) return s;
            return fallback;
        }

        internal static string NormalizeNumberStyle(string style)
        {
            string s = (style ?? "").Trim().ToLowerInvariant();
            if (s == NumberPlain || s == NumberSlash || s == NumberFull || s == NumberCurrent || s == NumberDeco) return s;
            return NumberNone;
        }

        internal static string NormalizeRuleStyle(string style)
        {
            string s = (style ?? "").Trim().ToLowerInvariant();
            if (s == RuleDouble || s == RuleDash || s == RuleDot || s == RuleDashDot || s == RuleDashDotDot || s == RuleTriple) return s;
            return RuleSolid;
        }

        // 取最接近的可选粗细。
        internal static double NearestRuleWidth(double width)
        {
            // NaN or infinity returns the default 0.75 rather than an end of the list.
            if (double.IsNaN(width) || double.IsInfinity(width)) return DefaultRuleWidthPt;
            double best = RuleWidthsPt[0];
            double bestDiff = Math.Abs(width - best);
            for (int i = 1; i < RuleWidthsPt.Length; i++)
            {
                double diff = Math.Abs(width - RuleWidthsPt[i]);
                // Strict less-than keeps the earlier, smaller width on a tie: 0.625 is 0.125 from
                // both 0.5 and 0.75 and returns 0.5. Out-of-range input lands on an end: 10 gives
                // 6, -1 gives 0.25.
                if (diff < bestDiff)
                {
                    best = RuleWidthsPt[i];
                    bestDiff = diff;
                }
            }
            return best;
        }

        internal static double ClampSizePt(double size)
        {
            // NaN or infinity gives 8.5; 30 clamps to 24 and 4 clamps to 6.
            if (double.IsNaN(size) || double.IsInfinity(size)) return DefaultSizePt;
            if (size < MinSizePt) return MinSizePt;
            if (size > MaxSizePt) return MaxSizePt;
            return size;
        }

        // 接受 #RGB / #RRGGBB（# 可省），非法时回落到 fallback。
        internal static string NormalizeColor(string color, string fallback)
        {
            string s = (color ?? "").Trim();
            // Only one leading '#' is removed.
            if (s.StartsWith("#", StringComparison.Ordinal)) s = s.Substring(1);
            // The short form is expanded before the length check: "#abc" becomes "aabbcc" and is
            // returned as "#AABBCC".
            if (s.Length == 3) s = new string(new[] { s[0], s[0], s[1], s[1], s[2], s[2] });
            if (s.Length != 6) return fallback;
            for (int i = 0; i < 6; i++)
            {
                char ch = s[i];
                // Only ASCII hex digits pass; any other character returns the fallback.
                bool hex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                if (!hex) return fallback;
            }
            // Output is always '#' plus six uppercase digits.
            return "#" + s.ToUpperInvariant();
        }
    }
}
