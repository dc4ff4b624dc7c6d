/*
 * Copies a selection of PDF text objects to the clipboard as plain Unicode text, as RTF, and as a
 * serializable payload under a custom format name. CopyElements reads each object's text, base
 * font, size, fill color and bounds through native calls into a TextRunPayload, and gives up on
 * the whole copy if any object cannot be read. The runs are then grouped into rows by vertical
 * overlap and each row is ordered left to right. The Unicode and RTF builders share
 * ShouldSeparateRuns, so both insert spaces by the same rule. The set of installed font names is
 * built on first use and cached in a static field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using TelraNia;

namespace PdfTools
{
    internal static class PdfTextClipboard
    {
        /// <summary>
        /// Clipboard format name under which the PdfTextPayload is stored; any reader has to ask
        /// for exactly this name to get the structured runs back.
        /// </summary>
        public const string PayloadFormatName = "TelraNiaPdfTextPayload";

        /// <summary>
        /// Stays null until the first IsInstalledFontFamily call, then holds every localized name
        /// of every system font family, compared case-insensitively.
        /// </summary>
        private static HashSet<string> _installedFamilyNames;

        /// <summary>
        /// Assigned only after the clipboard accepts the data, and holds the runs in selection
        /// order, not in row order.
        /// </summary>
        public static List<TextRunPayload> LastCopiedRuns { get; private set; }

        /// <summary>
        /// Strips a leading font-subset tag of six uppercase letters and '+', e.g. "ABCDEF+Arial"
        /// becomes "Arial".
        /// </summary>
        private static readonly Regex SubsetPrefix = new Regex("^[A-Z]{6}\\+", RegexOptions.Compiled);

        /// <summary>
        /// Compound suffixes come before their parts because only the first match is removed: with
        /// "-Italic" first, "Arial-BoldItalic" would be left as "Arial-Bold".
        /// </summary>
        private static readonly string[] StyleSuffixes =
        {
            ",BoldItalic", ",BoldOblique", ",Bold", ",Italic", ",Oblique", ",Regular",
            "-BoldItalic", "-BoldOblique", "-Bold", "-Italic", "-Oblique", "-Regular"
        };

        /// <summary>
        /// Keys are matched ignoring case; the values are tried before the raw name, and the
        /// Chinese values match because the installed-name set includes localized family names.
        /// </summary>
        private static readonly Dictionary<string, string> AliasMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Helvetica", "Arial" },
            { "Times", "Times New Roman" },
            { "Times-Roman", "Times New Roman" },
            { "TimesNewRoman", "Times New Roman" },
            { "TimesNewRomanPS", "Times New Roman" },
            { "TimesNewRomanPSMT", "Times New Roman" },
            { "Courier", "Courier New" },
            { "CourierNew", "Courier New" },
            { "CourierNewPSMT", "Courier New" },
            { "SimSun", "宋体" },
            { "NSimSun", "新宋体" },
            { "SimHei", "黑体" },
            { "FangSong", "仿宋" },
            { "KaiTi", "楷体" },
            { "MicrosoftYaHei", "微软雅黑" },
        };

        /// <summary>
        /// GarbledFallback covers every run that cannot become text (empty selection, zero handle,
        /// blank or garbled content), not only garbled text.
        /// </summary>
        public enum CopyResult
        {
            Copied = 0,
            GarbledFallback = 1,
            ClipboardFailed = 2,
        }

        /// <summary>
        /// Bottom is the largest bottom edge of the runs joined so far; it grows as later runs join
        /// the row.
        /// </summary>
        private class TextRowGroup
        {
            public double Bottom;
            public List<TextRunPayload> Runs = new List<TextRunPayload>();
        }

        /// <summary>文本对象复制到剪贴板。</summary>
        public static CopyResult CopyElements(IList<PdfElementVisual> objs, IntPtr page)
        {
            if (objs == null || objs.Count == 0) return CopyResult.GarbledFallback;

            var payloads = new List<TextRunPayload>(objs.Count);
            foreach (var obj in objs)
            {
                // All or nothing: a single unreadable object aborts the copy before anything is
                // written to the clipboard.
                if (!TryBuildTextRunPayload(obj, page, out var payload)) return CopyResult.GarbledFallback;
                payloads.Add(payload);
            }

            // payloads[i] must belong to objs[i]; the grouping pairs them by index.
            var rows = GroupRowsByPosition(objs, payloads);

            var payload2 = new PdfTextPayload { Rows = rows };
            var unicode = BuildUnicodeText(rows);
            var rtf = BuildRtfText(rows);

            // All three formats go on one data object, so a paste target can take the richest
            // format it understands.
            var data = new DataObject();
            data.SetData(DataFormats.UnicodeText, unicode);
            data.SetData(DataFormats.Rtf, rtf);
            data.SetData(PayloadFormatName, payload2);
            // The clipboard can be held open by another process; there are up to three attempts,
            // with a 50 ms sleep after each failure. Passing true keeps the data on the clipboard
            // after the application exits.
            for (int retry = 0; retry < 3; retry++)
            {
                try
                {
                    Clipboard.SetDataObject(data, true);
                    LastCopiedRuns = payloads;
                    return CopyResult.Copied;
                }
                catch (System.Runtime.InteropServices.COMException) { System.Threading.Thread.Sleep(50); }
                catch (System.Runtime.InteropServices.ExternalException) { System.Threading.Thread.Sleep(50); }
            }
            // Reached only after all three attempts have thrown.
            return CopyResult.ClipboardFailed;
        }

        /// <summary>从文本对象内容打包成 TextRunPayload。</summary>
        private static bool TryBuildTextRunPayload(PdfElementVisual obj, IntPtr page, out TextRunPayload payload)
        {
            payload = null;
            if (obj.PdfHandle == IntPtr.Zero || page == IntPtr.Zero) return false;

            string content = PdfNativeApi.GetTextObjContent(obj.PdfHandle, page);
            // Whitespace-only content is rejected before the garble check.
            if (string.IsNullOrEmpty(content.Trim())) return false;
            if (IsGarbled(content)) return false;
            // Normalizes line endings to '\n' and drops trailing newlines, e.g. "a\r\nb\r\n"
            // becomes "a\nb"; the RTF escaping later turns each '\n' into \par.
            content = content.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');

            string basefont = "";
            IntPtr fontHandle = PdfNativeApi.FPDFTextObj_GetFont(obj.PdfHandle);
            // Without a font handle basefont stays empty, and ResolveFamily then falls back to its
            // default family.
            if (fontHandle != IntPtr.Zero) basefont = PdfNativeApi.FPDFFont_GetBaseFontName(fontHandle);
            ResolveFamily(basefont, out string family, out bool bold, out bool italic);

            float fontSz = PdfNativeApi.FPDFTextObj_GetFontSize(obj.PdfHandle);
            if (fontSz <= 0.01f)
            {
                // When the reported size is about zero, the length of the matrix's first column
                // (its x scale) is used instead: a=6, b=8 gives 10.
                if (PdfNativeApi.FPDFPageObj_GetMatrix(obj.PdfHandle, out var m))
                    fontSz = (float)Math.Sqrt(m.a * m.a + m.b * m.b);
                // Falls back to 12 pt when the matrix is unavailable or degenerate.
                if (fontSz <= 0.01f) fontSz = 12f;
            }

            var color = Colors.Black;
            // If no fill color can be read the text stays black; an alpha of 0 is treated as fully
            // opaque (255).
            if (PdfNativeApi.FPDFPageObj_GetFillColor(obj.PdfHandle, out uint r, out uint g, out uint b, out uint a))
                color = Color.FromArgb((byte)(a == 0 ? 255u : a), (byte)r, (byte)g, (byte)b);

            payload = new TextRunPayload
            {
                Text = content,
                Family = family,
                SizePt = fontSz,
                CanvasFontSz = obj.CanvasFontSz,
                Bold = bold,
                Italic = italic,
                Color = color,
                // 区域对象打包本块自身的框。
                Bounds = obj.GetBounds()
            };
            return true;
        }

        /// <summary>按 100 号字排版后测得的字形高度与字号之比；取不到时返回 0。</summary>
        public static double MeasureFontHeightRatio(string text, string family, bool bold, bool italic)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            try
            {
                // An empty family falls back to the same default family that ResolveFamily uses.
                var typeface = new Typeface(
                    new FontFamily(string.IsNullOrEmpty(family) ? "宋体" : family),
                    italic ? FontStyles.Italic : FontStyles.Normal,
                    bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStretches.Normal);
                // Lays the text out at size 100 and measures the ink bounds of the glyph outlines,
                // not the line height, so a bounds height of 72 gives a ratio of 0.72.
                var geometry = new FormattedText(
                    text.Replace("\r\n", "\n").Replace('\r', '\n'),
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    100,
                    Brushes.Black,
                    1).BuildGeometry(new Point(0, 0));
                if (geometry == null) return 0;
                Rect bounds = geometry.Bounds;
                // The negated comparison also rejects NaN; heights of 0.5 or less (e.g. text with
                // no visible glyphs) yield 0.
                if (!(bounds.Height > 0.5) || double.IsNaN(bounds.Height) || double.IsInfinity(bounds.Height))
                    return 0;
                return bounds.Height / 100;
            }
            catch
            {
                // Any layout failure, such as an unusable family name, is reported as 0 rather
                // than thrown.
                return 0;
            }
        }

        /// <summary>由测得的高度反推字号；测不出或结果不在 3..600 之间时返回 NaN。</summary>
        public static double ComputeScaleForHeight(string text, string family, bool bold, bool italic, double measuredHeight)
        {
            // Inverts MeasureFontHeightRatio: a measured height of 36 with a ratio of 0.72 gives a
            // size of 50.
            if (!(measuredHeight > 0.5) || double.IsNaN(measuredHeight) || double.IsInfinity(measuredHeight))
                return double.NaN;
            double unitHeight = MeasureFontHeightRatio(text, family, bold, italic);
            // A ratio below 0.02 is refused, because dividing by it would inflate the size far
            // past the accepted range.
            if (unitHeight < 0.02) return double.NaN;
            double fontSz = measuredHeight / unitHeight;
            if (double.IsNaN(fontSz) || double.IsInfinity(fontSz)) return double.NaN;
            if (fontSz < 3 || fontSz > 600) return double.NaN;
            return fontSz;
        }

        /// <summary>
        /// 文本是否为乱码：非空白字符中 U+FFFD 或私用区 U+E000..U+F8FF 字符占比超过 5%，
        /// 或者根本没有非空白字符。
        /// </summary>
        internal static bool IsGarbled(string text)
        {
            // Example: 100 non-whitespace characters with 6 bad ones give 0.06, which is garbled;
            // 5 bad ones give exactly 0.05, which is not.
            int bad = 0, total = 0;
            foreach (char ch in text)
            {
                if (char.IsWhiteSpace(ch)) continue;
                total++;
                if (ch == '\uFFFD' || (ch >= 0xE000 && ch <= 0xF8FF)) bad++;
            }
            return total == 0 || (double)bad / total > 0.05;
        }

        /// <summary>
        /// 把 PDF 字体名归一化：剥掉六个大写字母加 '+' 的子集前缀，识别粗体 / 斜体，
        /// 去掉样式后缀与逗号后的部分，再映射到已安装的字体族。
        /// </summary>
        internal static void ResolveFamily(string raw, out string family, out bool bold, out bool italic)
        {
            // Traced: "ABCDEF+Helvetica-BoldOblique" loses its prefix, sets italic (from Oblique)
            // and bold, loses "-BoldOblique", maps to "Arial", and tries "Arial" then "Helvetica".
            italic = false; bold = false;
            if (string.IsNullOrEmpty(raw)) { family = "宋体"; return; }
            string name = SubsetPrefix.Replace(raw, "");

            // 样式后缀转换为布尔标记。
            italic = name.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     name.IndexOf("Oblique", StringComparison.OrdinalIgnoreCase) >= 0;
            bold = name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0;

            foreach (string suffix in StyleSuffixes)
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                { name = name.Substring(0, name.Length - suffix.Length); break; }
            // Anything after a comma is cut, e.g. "Arial,Black" becomes "Arial"; a comma at index
            // 0 is left alone.
            int comma = name.IndexOf(',');
            if (comma > 0) name = name.Substring(0, comma);
            if (name.Length == 0) { family = "宋体"; return; }

            // 先试别名，再试原名，都没装就用第一个候选
            var candidates = new List<string>(2);
            if (AliasMap.TryGetValue(name, out string alias)) candidates.Add(alias);
            candidates.Add(name);
            // If neither candidate is installed, the first one is used, which is the alias
            // whenever one exists.
            family = candidates.FirstOrDefault(IsInstalledFontFamily) ?? candidates[0];
        }

        /// <summary>字体族是否已安装，已安装的名称缓存进 <c>_installedFamilyNames</c>。</summary>
        private static bool IsInstalledFontFamily(string family)
        {
            // Built once from every FamilyNames value, so a font matches under any of its
            // localized names.
            if (_installedFamilyNames == null)
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var ff in Fonts.SystemFontFamilies)
                    foreach (var kv in ff.FamilyNames) set.Add(kv.Value);
                _installedFamilyNames = set;
            }
            return _installedFamilyNames.Contains(family);
        }

        private static List<List<TextRunPayload>> GroupRowsByPosition(
            IList<PdfElementVisual> objs, List<TextRunPayload> payloads)
        {
            // Pairs each object with its payload by index and orders the pairs by top edge, so
            // rows form top to bottom.
            var entries = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Select(objs, (obj, i) =>
                        new Rendering.KeyedPayload<PdfElementVisual, TextRunPayload>(obj, payloads[i])),
                    e => e.Payload.Bounds.Top));

            var rows = new List<TextRowGroup>();
            TextRowGroup current = null;
            foreach (var e in entries)
            {
                // 顶边高于当前行底边减去半个块高的块并入当前行，并把行底扩展到它的底边。
                if (current != null && e.Payload.Bounds.Top < current.Bottom - 0.5 * e.Payload.Bounds.Height)
                {
                    current.Runs.Add(e.Payload);
                    current.Bottom = Math.Max(current.Bottom, e.Payload.Bounds.Bottom);
                }
                else
                {
                    current = new TextRowGroup { Bottom = e.Payload.Bounds.Bottom };
                    current.Runs.Add(e.Payload);
                    rows.Add(current);
                }
            }
            // Left-to-right order inside each row gives reading order for both text builders.
            foreach (var r in rows) r.Runs.Sort((a, b) => a.Bounds.Left.CompareTo(b.Bounds.Left));

            var result = new List<List<TextRunPayload>>(rows.Count);
            foreach (var r in rows) result.Add(r.Runs);
            return result;
        }

        private static string BuildUnicodeText(List<List<TextRunPayload>> rows)
        {
            var lines = System.Linq.Enumerable.Select(rows, BuildUnicodeLine);
            // Rows are joined with CRLF and no newline is added after the last row; newlines
            // inside a run stay as '\n'.
            return string.Join("\r\n", lines);
        }

        /// <summary>拼一行的 Unicode 文本。相邻块之间按需要补一个空格，CJK 旁边不补。</summary>
        private static string BuildUnicodeLine(List<TextRunPayload> row)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < row.Count; i++)
            {
                // The check looks at the last character built so far, which is the end of the
                // previous run.
                if (i > 0 && ShouldSeparateRuns(sb, row[i].Text)) sb.Append(' ');
                sb.Append(row[i].Text);
            }
            return sb.ToString();
        }

        private static bool ShouldSeparateRuns(System.Text.StringBuilder prev, string next)
        {
            // A space is added only between two non-whitespace, non-CJK characters: "Hello" +
            // "world" gives "Hello world", while a Chinese run followed by "world" is joined
            // directly.
            if (prev.Length == 0 || next.Length == 0) return false;
            char left = prev[prev.Length - 1];
            char right = next[0];
            if (char.IsWhiteSpace(left) || char.IsWhiteSpace(right)) return false;
            if (IsCjkOrFullwidth(left) || IsCjkOrFullwidth(right)) return false;
            return true;
        }

        /// <summary>是否为 CJK 字符、兼容表意字符或全角字符。</summary>
        private static bool IsCjkOrFullwidth(char c)
        {
            // Surrogate halves fall outside every range, so characters beyond the BMP count as
            // non-CJK and get spaces.
            if (c >= 0x2E80 && c <= 0x9FFF) return true; // 普通 CJK/兼容/部首/符号
            if (c >= 0xF900 && c <= 0xFAFF) return true; // 兼容表意
            if (c >= 0xFF00 && c <= 0xFFEF) return true; // 全角 ASCII/全角标点/半角全角
            return false;
        }

        private static string BuildRtfText(List<List<TextRunPayload>> rows)
        {
            // The font and color tables list each distinct value once, in first-seen order; the
            // indexes written later come from these lists.
            var families = new List<string>();
            var colors = new List<Color>();
            foreach (var row in rows)
                foreach (var payload in row)
                {
                    if (!families.Contains(payload.Family)) families.Add(payload.Family);
                    if (!colors.Contains(payload.Color)) colors.Add(payload.Color);
                }

            var sb = new System.Text.StringBuilder();
            sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0");
            sb.Append(@"{\fonttbl");
            for (int i = 0; i < families.Count; i++)
                sb.Append(@"{\f").Append(i).Append(@"\fnil\fcharset0 ")
                  .Append(EscapeRtfText(families[i])).Append(@";}");
            sb.Append(@"}");
            // The lone ';' right after \colortbl is table entry 0 (auto color), which is why color
            // indexes are written as IndexOf + 1.
            sb.Append(@"{\colortbl;");
            foreach (var c in colors)
                sb.Append(@"\red").Append(c.R).Append(@"\green").Append(c.G).Append(@"\blue").Append(c.B).Append(';');
            sb.Append(@"}");

            foreach (var row in rows)
            {
                TextRunPayload prev = null;
                foreach (var payload in row)
                {
                    // Uses the same spacing rule as the Unicode text, applied to the previous
                    // run's own text.
                    if (prev != null && ShouldSeparateRuns(new System.Text.StringBuilder(prev.Text), payload.Text)) sb.Append(' ');
                    sb.Append(@"\f").Append(families.IndexOf(payload.Family));
                    // RTF font size is in half-points, so 10.5 pt is written as \fs21.
                    sb.Append(@"\fs").Append((int)Math.Round(payload.SizePt * 2));
                    sb.Append(@"\cf").Append(colors.IndexOf(payload.Color) + 1);
                    if (payload.Bold) sb.Append(@"\b");
                    if (payload.Italic) sb.Append(@"\i");
                    // The space ends the preceding control word and is not part of the text.
                    sb.Append(' ').Append(EscapeRtfText(payload.Text));
                    // Bold and italic are switched off after every run, so one run's style cannot
                    // carry over into the next.
                    sb.Append(@"\b0\i0");
                    prev = payload;
                }
                // Each row ends with \par, including the last row.
                sb.Append(@"\par");
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>RTF 转义。\n 转成 \par，非 ASCII 字符按有符号 16 位码写成 \uN?。</summary>
        private static string EscapeRtfText(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': case '{': case '}': sb.Append('\\').Append(c); continue;
                }
                if (c == '\n') sb.Append(@"\par ");
                else if (c <= 127) sb.Append(c);
                else
                {
                    int code = c > 32767 ? c - 65536 : c;
                    sb.Append(@"\u").Append(code).Append('?');
                }
            }
            return sb.ToString();
        }
    }
}
