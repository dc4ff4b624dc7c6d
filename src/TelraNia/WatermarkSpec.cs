/*
 * Holds the settings of a tiled page watermark, normalizes them, and turns them into per-page tile
 * positions. Numeric settings pass through the Clamp helpers or NormalizeAngle whenever they are
 * compared or written, and most also when they are read, so out-of-range or missing values fall
 * back to defaults instead of failing. WriteTo and Read store the spec as string pairs under the
 * wm_ keys. Read starts from the field defaults, so a map written by WriteTo reads back with the
 * same normalized values. TileCenters supplies the drawing geometry: it lays a rotated square grid
 * over the page and keeps only the points that fall inside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PdfTools;

namespace TelraNia
{
    /// <summary>
    /// 水印参数。可作为“全局默认”(非可视对象，保存在 [Settings] 段)，亦可
    /// 作为某个可视对象的可选附加属性 <see cref="WatermarkVisual.Spec"/>。
    /// 坐标均相对于页面左上角，单位 pt（角度为度）。
    /// </summary>
    public sealed class WatermarkSpec
    {
        /// <summary>
        /// These are the limits the Clamp helpers apply. MaxTilesPerPage caps how many tile centers
        /// TileCenters returns for one page.
        /// </summary>
        public const double MinFontPt = 6, MaxFontPt = 400;
        public const double MinSpacingPt = 20, MaxSpacingPt = 2000;
        public const double MinImageWidthPt = 20, MaxImageWidthPt = 2000;
        public const double MinOpacity = 0.02, MaxOpacity = 1.0;
        public const int MaxTilesPerPage = 4000;

        /// <summary>
        /// These initial values are also what Read keeps for any key that is missing or cannot be
        /// parsed.
        /// </summary>
        public string Text = "CONFIDENTIAL";
        /// <summary>
        /// A non-blank ImagePath switches WatermarkVisual to image mode, and Text is then not
        /// drawn.
        /// </summary>
        public string ImagePath = "";
        public double FontPt = 48;
        public double ImageWidthPt = 120;
        /// <summary>
        /// Only the RGB channels are written and compared. The alpha used for drawing comes from
        /// Opacity through EffectiveColor.
        /// </summary>
        public Color Color = Color.FromRgb(128, 128, 128);
        public double Opacity = 0.15;
        public double AngleDeg = 45;
        public double SpacingPt = 120;
        /// <summary>
        /// Only used when Scope is Range, and passed unchanged to PageRanges.ContainsPage.
        /// </summary>
        public string RangeText = "";

        // 图案整体的偏移；仅偏移图案，不影响页面边界
        public double OffsetXPt = 0;
        public double OffsetYPt = 0;
        /// <summary>
        /// Decides which pages get the watermark; see AppliesToPage.
        /// </summary>
        public WatermarkPageScope Scope;
        public bool AboveContent = false;

        /// <summary>
        /// Non-finite input falls back to the 0.15 default. Anything else is pinned to 0.02..1.0,
        /// so 0 becomes 0.02 and 3 becomes 1.
        /// </summary>
        public static double ClampOpacity(double v)
        { return double.IsNaN(v) || double.IsInfinity(v) ? 0.15 : Math.Max(MinOpacity, Math.Min(1.0, v)); }
        /// <summary>
        /// Zero or negative sizes fall back to 48. Other values are pinned to 6..400, so 500
        /// becomes 400.
        /// </summary>
        public static double ClampFontPt(double v)
        { return v <= 0 ? 48 : Math.Max(MinFontPt, Math.Min(MaxFontPt, v)); }
        /// <summary>
        /// Zero or negative spacing falls back to 120. Other values are pinned to 20..2000.
        /// </summary>
        public static double ClampSpacingPt(double v)
        { return v <= 0 ? 120 : Math.Max(MinSpacingPt, Math.Min(MaxSpacingPt, v)); }
        public static double ClampImageWidthPt(double v)
        { return v <= 0 ? 120 : Math.Max(MinImageWidthPt, Math.Min(MaxImageWidthPt, v)); }

        /// <summary>有效 Alpha = 设置中的不透明度 × 255，限定在 1..255。</summary>
        public int EffectiveAlpha()
        {
            // Opacity 0.15 gives round(38.25) = 38. Because opacity is clamped to at least 0.02,
            // the result is at least 5, and the 1..255 bound keeps the byte cast in EffectiveColor
            // in range.
            double o = ClampOpacity(Opacity);
            int a = (int)Math.Round(o * 255);
            return Math.Max(1, Math.Min(255, a));
        }

        public Color EffectiveColor()
        {
            // Replaces the stored colour's own alpha with EffectiveAlpha. A grey at opacity 0.15
            // keeps its RGB and gets alpha 38.
            Color c = Color;
            return Color.FromArgb((byte)EffectiveAlpha(), c.R, c.G, c.B);
        }

        public static double NormalizeAngle(double deg)
        { return MarkVisualBase.NormalizeAngle(deg); }

        /// <summary>
        /// A shallow copy is enough because every field is a string, a number, a bool, a Color
        /// struct or an enum.
        /// </summary>
        public WatermarkSpec Clone()
        {
            return (WatermarkSpec)MemberwiseClone();
        }

        /// <summary>
        /// Lists the thirteen keys that WriteTo writes, in the same order.
        /// </summary>
        public static readonly string[] SettingKeys = new string[]
        {
            KeyText, KeyImage, KeyFont, KeyImgW, KeyColor, KeyOpacity,
            KeyAngle, KeySpacing, KeyOffX, KeyOffY, KeyScope, KeyRange, KeyAbove
        };

        /// <summary>
        /// These are the names in the settings map. Renaming one stops Read from finding values
        /// saved under the old name.
        /// </summary>
        public const string KeyText = "wm_text", KeyImage = "wm_image", KeyFont = "wm_font", KeyImgW = "wm_imgw";
        public const string KeyColor = "wm_color", KeyOpacity = "wm_opacity", KeyAngle = "wm_angle", KeySpacing = "wm_spacing";
        public const string KeyOffX = "wm_offx", KeyOffY = "wm_offy", KeyScope = "wm_scope", KeyRange = "wm_range", KeyAbove = "wm_above";

        public static bool AppliesToPage(WatermarkPageScope scope, string rangeText, int pageIndex0, int totalPages)
        {
            // pageIndex0 is zero-based. An index outside 0..totalPages-1, or a non-positive page
            // count, never matches.
            if (pageIndex0 < 0 || totalPages <= 0 || pageIndex0 >= totalPages) return false;
            switch (scope)
            {
                case WatermarkPageScope.All: return true;
                // Odd matches an even zero-based index, which is the 1st, 3rd, 5th page. A scope
                // value not handled here falls through and matches no page.
                case WatermarkPageScope.Odd: return pageIndex0 % 2 == 0;
                case WatermarkPageScope.Range: return PageRanges.ContainsPage(rangeText, totalPages, pageIndex0);
            }
            return false;
        }

        public bool AppliesToPage(int pageIndex0, int totalPages)
        { return AppliesToPage(Scope, RangeText, pageIndex0, totalPages); }

        /// <summary>两份规格是否描出同一份水印（决定能否合同一个撤消步骤）。</summary>
        public bool SameLayoutAs(WatermarkSpec o)
        {
            // Fields are compared after the same normalization used for drawing and saving. Text
            // is trimmed and case-sensitive, the image path is trimmed and case-insensitive, and
            // sizes are clamped and rounded to 3 decimals. Opacity goes through EffectiveAlpha, so
            // 0.15 and 0.1505 (both alpha 38) count as equal, and colour is compared by RGB only.
            if (o == null) return false;
            return string.Equals((Text ?? "").Trim(), (o.Text ?? "").Trim(), StringComparison.Ordinal)
                && string.Equals((ImagePath ?? "").Trim(), (o.ImagePath ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && Math.Round(ClampFontPt(FontPt), 3) == Math.Round(ClampFontPt(o.FontPt), 3)
                && Math.Round(ClampImageWidthPt(ImageWidthPt), 3) == Math.Round(ClampImageWidthPt(o.ImageWidthPt), 3)
                && EffectiveAlpha() == o.EffectiveAlpha()
                && System.Windows.Media.Color.FromRgb(Color.R, Color.G, Color.B) ==
                   System.Windows.Media.Color.FromRgb(o.Color.R, o.Color.G, o.Color.B)
                && Math.Round(NormalizeAngle(AngleDeg), 3) == Math.Round(NormalizeAngle(o.AngleDeg), 3)
                && Math.Round(ClampSpacingPt(SpacingPt), 3) == Math.Round(ClampSpacingPt(o.SpacingPt), 3)
                && N(OffsetXPt) == N(o.OffsetXPt) && N(OffsetYPt) == N(o.OffsetYPt)
                && Scope == o.Scope
                && string.Equals((RangeText ?? "").Trim(), (o.RangeText ?? "").Trim(), StringComparison.Ordinal)
                && AboveContent == o.AboveContent;
        }

        /// <summary>
        /// Offsets are never clamped, so for comparison NaN or infinite offsets count as 0 and the
        /// rest are rounded to 3 decimals.
        /// </summary>
        private static double N(double v) { return double.IsNaN(v) || double.IsInfinity(v) ? 0 : Math.Round(v, 3); }

        /// <summary>
        /// 按间距与角度计算每个页面上的水印位置；结果限定在页面边界内。
        /// </summary>
        public static List<Point> TileCenters(double pageW, double pageH, double spacing,
            double offX, double offY, double angleDeg)
        {
            List<Point> pts = new List<Point>();
            // Returns an empty list for non-positive page sizes, for NaN (since !(x > 0) is also
            // true for NaN), and for spacing of 0.5 or less.
            if (!(pageW > 0) || !(pageH > 0) || !(spacing > 0.5)) return pts;
            double cx = pageW / 2.0, cy = pageH / 2.0;
            double rad = angleDeg * Math.PI / 180.0;
            double co = Math.Cos(rad), si = Math.Sin(rad);
            double eff = spacing;
            // Raises the spacing so that one grid cell covers at least pageArea / MaxTilesPerPage.
            // For a 612 x 792 page that is sqrt(484704 / 4000) ≈ 11.0, so any smaller spacing
            // becomes 11.0.
            double minToAvoidCap = Math.Sqrt(pageW * pageH / MaxTilesPerPage);
            if (minToAvoidCap > eff) eff = minToAvoidCap;
            // Makes up to six passes. Each pass builds the grid, and if more than MaxTilesPerPage
            // points land on the page, it widens the spacing and tries again.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // The grid is unbounded in both directions, so only the offset modulo the spacing
                // matters. Wrapping it into 0..eff keeps the grid centered; an offset of -30 with
                // spacing 120 becomes 90.
                double modX = offX % eff; if (modX < 0) modX += eff;
                double modY = offY % eff; if (modY < 0) modY += eff;
                // After rotation the grid must reach past every page corner from the center. So it
                // spans half the page diagonal plus two cells, and N is that many cells on each
                // side.
                double reach = Math.Sqrt(pageW * pageW + pageH * pageH) / 2.0 + 2.0 * eff;
                int N = (int)Math.Ceiling(reach / eff) + 1;
                // Caps the grid at 801 x 801 candidates by stretching the spacing to reach /
                // MaxFontPt (400). That puts exactly 400 steps across the same reach.
                if (N > 400) { eff = reach / MaxFontPt; N = 400; }
                pts.Clear();
                for (int i = -N; i <= N; i++)
                {
                    for (int j = -N; j <= N; j++)
                    {
                        double uxRaw = i * eff + modX;
                        double uyRaw = j * eff + modY;

                        // 变量 x' = ux*cos(θ) + uy*sin(θ)
                        // 变量 y' = -ux*sin(θ) + uy*cos(θ)
                        double x = cx + uxRaw * co + uyRaw * si;
                        // Grid coordinates are rotated by the angle and then moved to the page
                        // center, so the pattern tilts around the middle of the page, not its
                        // corner.
                        double y = cy - uxRaw * si + uyRaw * co;

                        // The negated comparisons keep points that lie exactly on an edge.
                        if (!(x < 0) && !(x > pageW) && !(y < 0) && !(y > pageH))
                            pts.Add(new Point(x, y));
                    }
                }
                if (pts.Count <= MaxTilesPerPage) break;
                // Point count falls with the square of the spacing, so the factor is the square
                // root of the overshoot plus 2%. For example, 9000 points gives sqrt(2.25) × 1.02
                // = 1.53, and even a small overshoot still grows the spacing by at least 1.02.
                eff *= Math.Max(1.02, Math.Sqrt(pts.Count / (double)MaxTilesPerPage) * 1.02);
            }
            if (pts.Count > MaxTilesPerPage)
            {
                // If six passes did not get under the cap, every keep-th point is taken, where
                // keep is count / MaxTilesPerPage rounded up. For example, 4500 points gives keep
                // 2 and 2250 points.
                int keep = (pts.Count + MaxTilesPerPage - 1) / MaxTilesPerPage;
                List<Point> sub = new List<Point>(MaxTilesPerPage);
                for (int i = 0; i < pts.Count && sub.Count < MaxTilesPerPage; i += keep) sub.Add(pts[i]);
                return sub;
            }
            return pts;
        }

        /// <summary>
        /// Numbers are normalized and written in the round-trip R format under the invariant
        /// culture, so Read parses them back exactly in any locale. Offsets are written unclamped,
        /// the colour as #RRGGBB without alpha, Scope as its integer, and AboveContent as 1 or 0. A
        /// null map is ignored.
        /// </summary>
        public void WriteTo(IDictionary<string, string> map)
        {
            if (map == null) return;
            map[KeyText] = Text ?? "";
            map[KeyImage] = ImagePath ?? "";
            map[KeyFont] = ClampFontPt(FontPt).ToString("R", CultureInfo.InvariantCulture);
            map[KeyImgW] = ClampImageWidthPt(ImageWidthPt).ToString("R", CultureInfo.InvariantCulture);
            map[KeyColor] = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}",
                Color.R, Color.G, Color.B);
            map[KeyOpacity] = ClampOpacity(Opacity).ToString("R", CultureInfo.InvariantCulture);
            map[KeyAngle] = NormalizeAngle(AngleDeg).ToString("R", CultureInfo.InvariantCulture);
            map[KeySpacing] = ClampSpacingPt(SpacingPt).ToString("R", CultureInfo.InvariantCulture);
            map[KeyOffX] = OffsetXPt.ToString("R", CultureInfo.InvariantCulture);
            map[KeyOffY] = OffsetYPt.ToString("R", CultureInfo.InvariantCulture);
            map[KeyScope] = ((int)Scope).ToString(CultureInfo.InvariantCulture);
            map[KeyRange] = RangeText ?? "";
            map[KeyAbove] = AboveContent ? "1" : "0";
        }

        /// <summary>
        /// Starts from a default spec and overwrites only what the map supplies. A null map gives
        /// all defaults.
        /// </summary>
        public static WatermarkSpec Read(IDictionary<string, string> map)
        {
            WatermarkSpec s = new WatermarkSpec();
            if (map == null) return s;
            string sText; if (map.TryGetValue(KeyText, out sText)) s.Text = sText;
            string sImage; if (map.TryGetValue(KeyImage, out sImage)) s.ImagePath = sImage;
            s.FontPt = ClampFontPt(D(KeyFont, s.FontPt));
            s.ImageWidthPt = ClampImageWidthPt(D(KeyImgW, s.ImageWidthPt));
            string hex;
            // Only a # followed by exactly six characters is parsed. A malformed hex pair makes
            // byte.Parse throw before the assignment, and the catch leaves the default grey.
            if (map.TryGetValue(KeyColor, out hex) && !string.IsNullOrEmpty(hex) && hex[0] == '#' && hex.Length == 7)
            {
                try
                {
                    s.Color = System.Windows.Media.Color.FromRgb(
                        byte.Parse(hex.Substring(1, 2), global::System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
                        byte.Parse(hex.Substring(3, 2), global::System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
                        byte.Parse(hex.Substring(5, 2), global::System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));
                }
                catch { }
            }
            s.Opacity = ClampOpacity(D(KeyOpacity, s.Opacity));
            s.AngleDeg = NormalizeAngle(D(KeyAngle, s.AngleDeg));
            s.SpacingPt = ClampSpacingPt(D(KeySpacing, s.SpacingPt));
            // Offsets default to 0 and are not clamped, matching WriteTo.
            s.OffsetXPt = D(KeyOffX, 0);
            s.OffsetYPt = D(KeyOffY, 0);
            int sc;
            // A number that is not a defined WatermarkPageScope value is ignored, so Scope keeps
            // its default.
            if (int.TryParse(S(KeyScope), global::System.Globalization.NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out sc) && Enum.IsDefined(typeof(WatermarkPageScope), sc))
                s.Scope = (WatermarkPageScope)sc;
            string sRange; if (map.TryGetValue(KeyRange, out sRange)) s.RangeText = sRange;
            // Any value other than 1 after trimming reads as false.
            string sAbove; if (map.TryGetValue(KeyAbove, out sAbove)) s.AboveContent = sAbove.Trim() == "1";
            return s;

            string S(string k)
            {
                string v; return map.TryGetValue(k, out v) ? v : null;
            }
            // Falls back to the given default when the key is missing, does not parse as an
            // invariant-culture number, or parses to NaN or infinity.
            double D(string k, double d)
            {
                double v;
                string t = S(k);
                if (t == null || !double.TryParse(t, global::System.Globalization.NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || double.IsInfinity(v)) return d;
                return v;
            }
        }
    }
}
