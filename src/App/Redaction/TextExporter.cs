/*
 * Turns per-page character boxes and vector line segments into plain text or Markdown. Each
 * PageContent groups its glyphs into visual lines on demand through ExtractLines, which splits
 * each line into cells with BuildCells, and caches the result until AddGlyphs adds more.
 * ExportDocument walks the pages in order. For text it writes each line with its cells separated
 * by tabs. For Markdown it splits lines into blocks with BuildBlocks, where DetectTable decides
 * whether a run of multi-cell lines is a table, and then renders tables or escaped paragraphs.
 * Encode and the file-name helpers turn the result into bytes and an output path.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Redaction
{
    /// <summary>
    /// All members are static; the thresholds below are shared by line grouping, cell splitting,
    /// table detection and paragraph rendering.
    /// </summary>
    internal static class TextExporter
    {
        /// <summary>
        /// GetExtension returns one of these two; ChangeExtension also treats .text and .markdown
        /// as replaceable.
        /// </summary>
        public const string TxtExtension = ".txt";
        public const string MdExtension = ".md";

        /// <summary>
        /// Constants ending in Em are multiplied by a glyph or line height, so they scale with the
        /// text size; for glyphs 10 high, a centre-Y difference of up to 5 still joins the current
        /// line.
        /// </summary>
        public const double LineTolEm = 0.5;
        /// <summary>
        /// Gap thresholds for BuildCells: with a height of 10, a gap of at least 1.8 becomes a
        /// space, at least 4 between two CJK characters, and at least 6 starts a new cell.
        /// </summary>
        public const double SpaceGapEm = 0.18;
        public const double SpaceGapEmCjk = 0.4;
        public const double CellGapEm = 0.6;
        /// <summary>
        /// Absolute tolerances in page coordinates for matching cell left edges (2.5) and right
        /// edges (5) to column anchors.
        /// </summary>
        public const double AlignTolPt = 2.5;
        public const double RightAlignTolPt = 5.0;
        /// <summary>
        /// Rule matching: RuleFlatPt and RuleMinLenPt decide which segments count as near
        /// horizontal or near vertical; RuleTolPt and RulePadMaxPt bound how far right or left of a
        /// column anchor a vertical rule may sit in HasRules.
        /// </summary>
        public const double RuleTolPt = 3.0;
        public const double RulePadMaxPt = 8.0;
        public const double RuleFlatPt = 1.5;
        public const double RuleMinLenPt = 5.0;
        /// <summary>
        /// A table needs at least this many lines, so a single line with several cells always stays
        /// text.
        /// </summary>
        public const int MinTableRows = 2;
        public const int MinTableCols = 2;
        /// <summary>
        /// Minimum average share of columns hit per line on the anchor-clustering path of
        /// DetectTable.
        /// </summary>
        public const double AlignScoreMin = 0.70;
        /// <summary>
        /// Upper limit on the mean ratio of cell width to column width; above it, a run without
        /// rules is not accepted as a table.
        /// </summary>
        public const double FillRatioMax = 0.80;
        /// <summary>
        /// Unruled tables need at least this many columns on both detection paths.
        /// </summary>
        public const int StrongAlignMinCols = 3;
        /// <summary>
        /// RenderParagraphs starts a new paragraph when the vertical gap between lines exceeds this
        /// multiple of the page's median line height.
        /// </summary>
        public const double ParaGapEm = 0.6;

        public const int MaxGlyphsPerPage = 2000000;

        /// <summary>
        /// Format key passed to the localizer with the page number and the total page count, and
        /// written inside a Markdown comment.
        /// </summary>
        public const string PageMarkerKey = "第 {0} 页 / 共 {1} 页";

        /// <summary>
        /// NeedsOcr treats a page with this many visible characters or fewer as sparse when it also
        /// has a full-page image.
        /// </summary>
        public const int OcrSparseTextMaxChars = 32;

        // ==================== 导出内部模型 ====================

        /// <summary>一个字符：X0/X1 为水平起止，Top/Bottom 为字符自身的垂直带；LooseTop/LooseBottom 为宽松垂直带，缺省与 Top/Bottom 相同。</summary>
        public sealed class Glyph
        {
            public readonly char Ch;
            public readonly double X0;
            public readonly double X1;
            public readonly double Top;
            public readonly double Bottom;
            /// <summary>
            /// The loose band only widens a line's LooseTop and LooseBottom in BuildLine; grouping
            /// and cell splitting use the tight Top/Bottom band.
            /// </summary>
            public readonly double LooseTop;
            public readonly double LooseBottom;

            /// <summary>
            /// Without a separate loose band, the loose edges equal the tight ones.
            /// </summary>
            public Glyph(char ch, double x0, double x1, double top, double bottom)
                : this(ch, x0, x1, top, bottom, top, bottom)
            {
            }

            public Glyph(char ch, double x0, double x1, double top, double bottom, double loose, double looseBottom)
            {
                Ch = ch;
                X0 = x0;
                X1 = x1;
                Top = top;
                Bottom = bottom;
                LooseTop = loose;
                LooseBottom = looseBottom;
            }

            /// <summary>
            /// Clamped at zero so a flipped box gives no negative height; ExtractLines further
            /// floors it at 0.5.
            /// </summary>
            public double Height { get { return Math.Max(0, Bottom - Top); } }
            /// <summary>
            /// Sort key and line-membership measure in ExtractLines.
            /// </summary>
            public double CenterY { get { return (Top + Bottom) * 0.5; } }

            /// <summary>数值是否可用于版面分析：排除 NaN/±Infinity 坐标、零高度和左右颠倒的字符，
            /// 避免排序比较出错。</summary>
            public bool Usable
            {
                get
                {
                    // The 0.01 slack accepts zero-width glyphs and rounding where X1 sits just
                    // left of X0; the height must exceed 0.01.
                    return !double.IsNaN(X0) && !double.IsNaN(X1) &&
                           !double.IsNaN(Top) && !double.IsNaN(Bottom) &&
                           !double.IsInfinity(X0) && !double.IsInfinity(X1) &&
                           !double.IsInfinity(Top) && !double.IsInfinity(Bottom) &&
                           (Bottom - Top) > 0.01 && X1 >= X0 - 0.01;
                }
            }
        }

        /// <summary>一段矢量线（用于表格网格识别），只有接近水平或接近垂直的线段参与判定。</summary>
        public sealed class RuleLine
        {
            public readonly double X0;
            public readonly double Y0;
            public readonly double X1;
            public readonly double Y1;

            public RuleLine(double x0, double y0, double x1, double y1)
            {
                X0 = x0;
                Y0 = y0;
                X1 = x1;
                Y1 = y1;
            }

            /// <summary>
            /// A segment at least 5 long on one axis and at most 1.5 off on the other qualifies: a
            /// 10 by 1 segment is horizontal, while a 3 by 0 segment is neither.
            /// </summary>
            public double Dx { get { return Math.Abs(X1 - X0); } }
            public double Dy { get { return Math.Abs(Y1 - Y0); } }
            public bool NearVertical { get { return Dy >= RuleMinLenPt && Dx <= RuleFlatPt; } }
            public bool NearHorizontal { get { return Dx >= RuleMinLenPt && Dy <= RuleFlatPt; } }
        }

        /// <summary>一个 PDF 页面的全部已抽取原料（UI/IO 无关）。</summary>
        public sealed class PageContent
        {
            /// <summary>
            /// Page number as supplied; ExportDocument falls back to the list position plus one
            /// when this is zero or negative.
            /// </summary>
            public readonly int Page;
            public readonly double WidthPt;
            public readonly double HeightPt;
            public readonly List<Glyph> Glyphs;
            public readonly List<RuleLine> Rules;
            /// <summary>
            /// Cache filled by GetLines; validity is tracked by _linesReady rather than a null
            /// check, and only AddGlyphs clears it.
            /// </summary>
            private List<TextLine> _lines;
            private int _lineSkipped;
            private bool _linesReady;

            public PageContent(int page, double widthPt, double heightPt, List<Glyph> glyphs, List<RuleLine> rules)
            {
                Page = page;
                WidthPt = widthPt;
                HeightPt = heightPt;
                // Null inputs become empty lists, so later loops and AddGlyphs need no null
                // checks.
                Glyphs = glyphs ?? new List<Glyph>();
                Rules = rules ?? new List<RuleLine>();
            }

            /// <summary>
            /// Read by NeedsOcr to decide whether a page with little text should be recognised.
            /// </summary>
            public bool HasFullPageImage { get; set; }

            /// <summary>按需把字符归并成行并缓存结果。</summary>
            public List<TextLine> GetLines(out int skippedGlyphs)
            {
                // The first call runs ExtractLines; later calls return the same list instance and
                // the skip count from that run.
                if (!_linesReady)
                {
                    _lines = ExtractLines(Glyphs, out _lineSkipped);
                    _linesReady = true;
                }
                skippedGlyphs = _lineSkipped;
                return _lines;
            }

            /// <summary>把额外识别出的字符并入本页，并让已有的行缓存失效。</summary>
            public void AddGlyphs(IEnumerable<Glyph> glyphs)
            {
                if (glyphs == null) return;
                bool changed = false;
                foreach (Glyph g in glyphs)
                {
                    // Null entries are ignored and do not invalidate the cache.
                    if (g == null) continue;
                    Glyphs.Add(g);
                    changed = true;
                }
                if (changed)
                {
                    // The next GetLines call regroups all glyphs, old and new, from scratch.
                    _linesReady = false;
                }
            }

            /// <summary>
            /// Forces the line grouping to be computed and cached without exposing the skip count.
            /// </summary>
            public void EnsureLines()
            {
                if (_linesReady) return;
                int sk;
                GetLines(out sk);
            }
        }

        // ==================== 文本 / Markdown 实现 ====================

        public enum ExportFormat
        {
            Txt = 0,
            Markdown = 1
        }

        public sealed class ExportResult
        {
            /// <summary>导出结果（已拼接好换行/分页标记）。</summary>
            public readonly string Text;
            /// <summary>实际采用的排版格式。</summary>
            public readonly ExportFormat Format;
            /// <summary>参与导出的页数（非 null 的页）。</summary>
            public readonly int Pages;
            /// <summary>
            /// Non-whitespace characters across all exported lines, counted from LineToText so tabs
            /// and inserted spaces are excluded.
            /// </summary>
            public readonly int Chars;
            /// <summary>
            /// Total visual lines across non-null pages, including lines whose cells are all empty.
            /// </summary>
            public readonly int Lines;
            /// <summary>
            /// Number of Markdown table blocks rendered; RuledTables is the subset confirmed by
            /// vector rules. Both stay zero for text export.
            /// </summary>
            public readonly int Tables;
            public readonly int RuledTables;
            /// <summary>因坐标不可用而被跳过的可见字符总数（诊断用）。</summary>
            public readonly int SkippedGlyphs;

            public ExportResult(string text, ExportFormat format, int pages, int chars, int lines,
                int tables, int ruledTables, int skippedGlyphs)
            {
                Text = text ?? "";
                Format = format;
                Pages = pages;
                Chars = chars;
                Lines = lines;
                Tables = tables;
                RuledTables = ruledTables;
                SkippedGlyphs = skippedGlyphs;
            }
        }

        public static string GetExtension(ExportFormat format)
        {
            // Any value other than Markdown, including an undefined enum value, maps to .txt.
            if (format != ExportFormat.Markdown) return TxtExtension;
            return MdExtension;
        }

        /// <summary>把导出文本编码成可直接写文件的字节。</summary>
        public static byte[] Encode(string text, ExportFormat format)
        {
            text = text ?? "";
            // For Txt, CRLF and lone CR are first collapsed to LF so the final LF-to-CRLF step
            // cannot produce CR CR LF; "a\r\nb\rc" becomes "a\r\nb\r\nc".
            if (format == ExportFormat.Txt)
            {
                // 纯文本：统一换行为 CRLF，并写成带 BOM 的 UTF-8。
                string normalized = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
                var enc = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);   // 带 BOM 的 UTF-8，老旧记事本在某些版本下需要它
                // The preamble is prepended by hand because GetBytes alone does not emit it.
                byte[] bom = enc.GetPreamble();
                byte[] body = enc.GetBytes(normalized);
                byte[] result = new byte[bom.Length + body.Length];
                Buffer.BlockCopy(bom, 0, result, 0, bom.Length);
                Buffer.BlockCopy(body, 0, result, bom.Length, body.Length);
                return result;
            }
            // Markdown: CRLF and lone CR both become LF, and no BOM is written.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text.Replace("\r\n", "\n").Replace("\r", "\n"));
        }

        /// <summary>根据源文件名/格式生成默认输出文件名（源文件名加 .txt / .md 扩展名）。</summary>
        public static string BuildFileName(string sourcePdfPath, ExportFormat format)
        {
            string ext = GetExtension(format);
            // A localized label is the fallback base name, used when the path is empty, yields a
            // blank name, or Path throws on invalid characters.
            string baseName = global::TelraNia.Localizer.T("文本导出");
            try { if (!string.IsNullOrEmpty(sourcePdfPath)) { string n = System.IO.Path.GetFileNameWithoutExtension(sourcePdfPath); if (!string.IsNullOrWhiteSpace(n)) baseName = n; } } catch { }
            // Only the last extension is dropped, so "a.b.pdf" gives "a.b.txt".
            return baseName + ext;
        }

        /// <summary>把任意路径换成扩展名为当前格式对应扩展的路径（统一以 .txt / .md 为准）；传入空白时返回原值。</summary>
        public static string ChangeExtension(string outputPath, ExportFormat format)
        {
            // Whitespace-only input is returned unchanged; null becomes "".
            if (string.IsNullOrWhiteSpace(outputPath)) return outputPath ?? "";
            string ext = GetExtension(format);
            string current;
            try { current = System.IO.Path.GetExtension(outputPath) ?? ""; } catch { current = ""; }
            // The comparison is case-insensitive, so "Report.TXT" becomes "Report.md" for
            // Markdown.
            string lower = current.ToLowerInvariant();
            if (lower == TxtExtension || lower == ".text" || lower == MdExtension || lower == ".markdown")
            {
                // If Path.ChangeExtension throws, the new extension is appended instead.
                try { return System.IO.Path.ChangeExtension(outputPath, ext); } catch { return outputPath + ext; }
            }
            // 没有后缀（或是不认识的后缀）：直接拼上当前格式的扩展名，不动用户原本可能希望保留的文件名。
            return outputPath + ext;
        }

        /// <summary>
        /// Delegates to PdfExporter.IsSameFile with the same arguments.
        /// </summary>
        public static bool CompareText(string path, string other)
        {
            return global::Rendering.PdfExporter.IsSameFile(path, other);
        }

        /// <summary>
        /// Delegates to PdfExporter.FormatByteSize.
        /// </summary>
        public static string FormatLong(long value)
        {
            return global::Rendering.PdfExporter.FormatByteSize(value);
        }

        /// <summary>按字符中心 Y 坐标把字符分组成视觉行（一组 glyph 即一行），行内再按 X 坐标排序。</summary>
        public static List<TextLine> ExtractLines(IList<Glyph> glyphs, out int skipped)
        {
            var result = new List<TextLine>();
            skipped = 0;
            // Null or empty input returns an empty list, with skipped left at 0.
            if (glyphs == null || glyphs.Count == 0) return result;

            // 坐标不可用的字符不参与版面分析；其中的可见字符计入 skipped。
            var usable = new List<Glyph>(glyphs.Count);
            foreach (Glyph g in glyphs)
            {
                // Null glyphs are dropped silently; an unusable glyph counts as skipped only if it
                // would have produced visible output, meaning it is not whitespace and SafeInline
                // keeps it.
                if (g != null && g.Usable)
                    usable.Add(g);
                else if (g != null && !IsSpace(g.Ch) && SafeInline(g.Ch) != '\0')
                    skipped++;
            }
            if (usable.Count == 0) return result;

            // Sorting by centre Y and then X lets a single pass build one line at a time; glyphs
            // with equal centre Y stay in left-to-right order.
            usable.Sort(delegate(Glyph a, Glyph b)
            {
                int c = a.CenterY.CompareTo(b.CenterY);
                return c != 0 ? c : a.X0.CompareTo(b.X0);
            });

            var group = new List<Glyph>();
            double sum_y = 0.0;
            double max_h = 0.0;
            foreach (var g in usable)
            {
                // The height is floored at 0.5 so very small glyphs still get a usable tolerance.
                double h = Math.Max(0.5, g.Height);
                // A glyph joins when its centre lies within half the tallest height so far (at
                // least 1) of the group's mean centre: with mean 100 and heights of 10, centre 104
                // joins and centre 106 starts a new line.
                bool joins = group.Count > 0 &&
                    Math.Abs(g.CenterY - (sum_y / group.Count)) <= Math.Max(1.0, Math.Max(max_h, h) * LineTolEm);
                if (!joins)
                {
                    // The finished group becomes a line before the accumulators reset.
                    if (group.Count > 0) result.Add(BuildLine(group));
                    group = new List<Glyph>();
                    max_h = 0.0;
                    sum_y = 0.0;
                }
                group.Add(g);
                sum_y += g.CenterY;
                if (h > max_h) max_h = h;
            }
            // Flushes the last group, which the loop itself never closes.
            if (group.Count > 0) result.Add(BuildLine(group));
            return result;
        }

        private static TextLine BuildLine(List<Glyph> glyphs)
        {
            // Copies the list so the caller's group is not reordered; within a line, glyphs are
            // ordered by X0, with centre Y breaking ties.
            var sorted = new List<Glyph>(glyphs);
            sorted.Sort(delegate(Glyph a, Glyph b)
            {
                int c = a.X0.CompareTo(b.X0);
                return c != 0 ? c : a.CenterY.CompareTo(b.CenterY);
            });

            // The tight band is the union of glyph Top/Bottom; the loose band only includes glyphs
            // whose own loose band is non-empty.
            double top = double.MaxValue, bottom = double.MinValue;
            double looseTop = double.MaxValue;
            double looseBottom = double.MinValue;
            foreach (Glyph g in sorted)
            {
                if (g.Top < top) top = g.Top;
                if (g.Bottom > bottom) bottom = g.Bottom;
                if (g.LooseBottom > g.LooseTop)
                {
                    if (g.LooseTop < looseTop) looseTop = g.LooseTop;
                    if (g.LooseBottom > looseBottom) looseBottom = g.LooseBottom;
                }
            }
            if (top > bottom) { top = 0; bottom = 1; }  // 不把 ±MaxValue 写进行，退化为一条 0~1 的线。
            // If no glyph contributed a loose band, the tight band is used.
            if (looseTop > looseBottom)
            {
                looseTop = top;
                looseBottom = bottom;
            }
            // The line's tight height, at least 0.5, scales the space and cell-gap thresholds for
            // every glyph in the line.
            List<TextCell> cells = BuildCells(sorted, Math.Max(0.5, bottom - top));
            return new TextLine(top, bottom, looseTop, looseBottom, cells);
        }

        /// <summary>
        /// 把一条行（字符已按 X 排序）水平聚合成单元格：间距达到单元格阈值就切开，
        /// 较小的间距按普通/CJK 阈值写成一个空格。
        /// </summary>
        public static List<TextCell> BuildCells(IList<Glyph> glyphs, double glyphHeight)
        {
            var result = new List<TextCell>();
            if (glyphs == null || glyphs.Count == 0) return result;

            // The minimums keep thresholds workable for tiny heights: with a height of 1, spaceGap
            // is 0.5 and cellGap is 1.0 rather than 0.18 and 0.6.
            double spaceGap = Math.Max(0.5, SpaceGapEm * glyphHeight);
            double spaceGapCjk = Math.Max(spaceGap, SpaceGapEmCjk * glyphHeight);  // CJK 字符之间按更大的间距才算空格
            double cellGap = Math.Max(spaceGap + 0.5, CellGapEm * glyphHeight);

            var sb = new StringBuilder();
            // NaN means no cell is open yet (cellLeft) and no glyph has been seen (lastRight).
            double cellLeft = double.NaN;
            double lastRight = double.NaN;
            // firstInCell is true at the start of a cell and after a whitespace glyph, so no gap
            // space is added at those points.
            bool firstInCell = true;
            // The last character actually written, used to choose the CJK threshold.
            char lastCh = '\0';

            foreach (Glyph g in glyphs)
            {
                bool space = IsSpace(g.Ch);
                if (!double.IsNaN(lastRight))
                {
                    // The gap is measured from the furthest right edge seen so far, so overlapping
                    // glyphs give a negative gap and never add a space.
                    double gap = g.X0 - lastRight;
                    // Whitespace glyphs never start a new cell, and an empty buffer is never
                    // emitted; a wide gap before the first visible glyph simply joins it to the
                    // open cell.
                    if (gap >= cellGap && sb.Length > 0 && !space)
                    {
                        // 跨单元格：切分
                        result.Add(new TextCell(cellLeft, lastRight, sb.ToString().TrimEnd()));
                        sb.Clear();
                        cellLeft = double.NaN;
                        firstInCell = true;
                    }
                    else if (!space && !firstInCell)
                    {
                        // Both neighbours must be CJK to use the wider threshold; a Latin
                        // character next to a CJK one uses the normal threshold.
                        if (gap >= (IsCjk(lastCh) && IsCjk(g.Ch) ? spaceGapCjk : spaceGap))
                            sb.Append(' ');
                    }
                }
                // A cell's left edge is the first glyph after a split, even when that glyph is
                // whitespace.
                if (double.IsNaN(cellLeft))
                    cellLeft = g.X0;
                if (space)
                {
                    // A whitespace glyph adds at most one space and none at the start of a cell;
                    // trailing spaces are trimmed when the cell closes.
                    if (sb.Length > 0 && !firstInCell) sb.Append(' ');
                    firstInCell = true;
                }
                else
                {
                    // Dropped characters leave firstInCell and lastCh unchanged, though they still
                    // extend lastRight below.
                    char ch = SafeInline(g.Ch);
                    if (ch != '\0')
                    {
                        sb.Append(ch);
                        firstInCell = false;
                        lastCh = ch;
                    }
                }
                lastRight = double.IsNaN(lastRight) ? g.X1 : Math.Max(lastRight, g.X1);
            }
            if (sb.Length > 0)
                result.Add(new TextCell(cellLeft, lastRight, sb.ToString().TrimEnd()));
            if (result.Count == 0) result.Add(new TextCell(0, 0, ""));   // 空行：保留一个空格子，后续导出自然成空白
            return result;
        }

        /// <summary>
        /// Covers U+2E80 through U+D7AF, the compatibility ideographs U+F900 to U+FAFF, and the
        /// halfwidth/fullwidth forms U+FF00 to U+FFEF.
        /// </summary>
        private static bool IsCjk(char c)
        {
            return (c >= '\u2E80' && c <= '\uD7AF') || (c >= '\uF900' && c <= '\uFAFF') ||
                   (c >= '\uFF00' && c <= '\uFFEF');
        }

        private static bool IsSpace(char c)
        {
            return c == ' ' || c == '\t' || char.IsWhiteSpace(c);
        }

        /// <summary>控制字符、BOM 和非字符码位返回 '\0'（不写出），其余原样返回。</summary>
        private static char SafeInline(char c)
        {
            // Tab is kept here so it survives into cell text; CleanForTable later turns it into a
            // space.
            if (c < ' ' && c != '\t') return '\0';
            if (c == '\x7f') return '\0';
            if (c == '\uFEFF') return '\0';
            if (c >= '\uFDD0' && c <= '\uFDEF') return '\0';
            // Covers U+FFFE and U+FFFF.
            if (c >= '\uFFFE') return '\0';
            return c;
        }

        private static string CleanForTable(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // Tabs become spaces because text output uses tabs to separate cells.
            return s.Replace('\t', ' ');
        }

        // ---------- 文本格式：按行输出，单元格之间用制表符分隔 ----------

        public static string LineToText(TextLine line)
        {
            // Cells are joined by single tabs; a line holding only the empty placeholder cell
            // yields "".
            if (line == null || line.Cells.Count == 0) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < line.Cells.Count; i++)
            {
                if (i > 0) sb.Append('\t');
                sb.Append(CleanForTable(line.Cells[i].Text));
            }
            return sb.ToString();
        }

        // ---------- 字数统计 ----------

        /// <summary>统计非空白字符数（不含空格、制表符、换行符等），即导出的"字数"。</summary>
        public static int CountNonWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int n = 0;
            foreach (char c in text) if (!char.IsWhiteSpace(c)) n++;
            return n;
        }

        /// <summary>
        /// Counts from the cached line grouping, so glyphs with unusable coordinates are excluded;
        /// CountPageChars counts raw glyphs instead.
        /// </summary>
        public static int CountChars(IList<PageContent> pages)
        {
            int n = 0;
            if (pages == null) return 0;
            foreach (PageContent p in pages)
            {
                if (p == null) continue;
                int sk;
                foreach (TextLine line in p.GetLines(out sk)) n += CountNonWhitespace(LineToText(line));
            }
            return n;
        }

        /// <summary>
        /// Counts every non-null glyph whose character survives SafeInline and is not whitespace,
        /// ignoring coordinates and without building lines.
        /// </summary>
        public static int CountPageChars(PageContent page)
        {
            if (page == null) return 0;
            int n = 0;
            foreach (Glyph g in page.Glyphs)
            {
                if (g == null) continue;
                char c = SafeInline(g.Ch);
                if (c != '\0' && !char.IsWhiteSpace(c)) n++;
            }
            return n;
        }

        public static bool HasText(PageContent page)
        {
            return CountPageChars(page) > 0;
        }

        /// <summary>
        /// True when a page has no visible characters, or has at most 32 of them and
        /// HasFullPageImage is set; a null page also returns true.
        /// </summary>
        public static bool NeedsOcr(PageContent page)
        {
            int chars = CountPageChars(page);
            if (chars <= 0) return true;
            return chars <= OcrSparseTextMaxChars && page != null && page.HasFullPageImage;
        }

        // ==================== 去除重叠字符 ====================
        public static int DropSuspectGlyphs(List<Glyph> glyphs, IList<Glyph> firm)
        {
            // Returns the number removed; nothing is removed when either list is null or empty,
            // not even null entries in glyphs.
            if (glyphs == null || glyphs.Count == 0 || firm == null || firm.Count == 0) return 0;
            int dropped = 0;
            // Walks backwards so RemoveAt does not shift entries not yet visited; null entries are
            // removed and counted too.
            for (int i = glyphs.Count - 1; i >= 0; i--)
            {
                Glyph g = glyphs[i];
                if (g == null || Overlaps(g, firm))
                {
                    glyphs.RemoveAt(i);
                    dropped++;
                }
            }
            return dropped;
        }

        private static bool Overlaps(Glyph g, IList<Glyph> firm)
        {
            double areaG = Math.Max(1e-9, (g.X1 - g.X0) * (g.Bottom - g.Top));
            foreach (Glyph f in firm)
            {
                if (f == null) continue;
                char fc = SafeInline(f.Ch);
                if (fc == '\0' || char.IsWhiteSpace(fc)) continue;   // 空格/控制字符不参与判定
                double ox = Math.Max(g.X0, f.X0);
                double ox2 = Math.Min(g.X1, f.X1);
                double oy = Math.Max(g.Top, f.Top);
                double oy2 = Math.Min(g.Bottom, f.Bottom);
                // Touching or separate boxes have no overlap and are skipped.
                if (ox2 <= ox || oy2 <= oy) continue;
                double overlapArea = (ox2 - ox) * (oy2 - oy);
                // Example: two 10 by 10 boxes offset by 5 horizontally overlap by 50, exactly half
                // the smaller area, so g is dropped; an offset of 6 gives 40 and g is kept.
                double areaF = Math.Max(1e-9, (f.X1 - f.X0) * (f.Bottom - f.Top));
                // 重叠面积占较小字符面积的 50% 以上
                if (overlapArea >= 0.5 * Math.Min(areaG, areaF)) return true;
            }
            return false;
        }

        // ==================== 表格识别 ====================

        /// <summary>一条视觉行及其单元格（按 X 升序）。</summary>
        public sealed class TextLine
        {
            public readonly double Top, Bottom;
            public readonly double LooseTop;
            public readonly double LooseBottom;
            public readonly List<TextCell> Cells;
            /// <summary>
            /// Without a separate loose band, the loose edges equal the tight ones.
            /// </summary>
            public TextLine(double top, double bottom, List<TextCell> cells)
            {
                Top = top; Bottom = bottom; LooseTop = top; LooseBottom = bottom;
                Cells = cells ?? new List<TextCell>();
            }

            public TextLine(double top, double bottom, double looseTop, double looseBottom, List<TextCell> cells)
            {
                Top = top;
                Bottom = bottom;
                LooseTop = looseTop;
                LooseBottom = looseBottom;
                Cells = cells ?? new List<TextCell>();
            }
            /// <summary>
            /// Floored at 0.5, the same floor BuildLine applies to the height it passes to
            /// BuildCells.
            /// </summary>
            public double Height { get { return Math.Max(0.5, Bottom - Top); } }
            /// <summary>
            /// Zero rather than 0.5 when the loose band is empty.
            /// </summary>
            public double LooseHeight { get { return Math.Max(0, LooseBottom - LooseTop); } }
        }

        /// <summary>行内的一个单元格：水平起止与文本。</summary>
        public sealed class TextCell
        {
            public readonly double X0, X1;
            public readonly string Text;
            public TextCell(double x0, double x1, string text) { X0 = x0; X1 = x1; Text = text ?? ""; }
        }

        /// <summary>识别出的表格：列锚点与逐行的单元格文本。</summary>
        public sealed class DetectedTable
        {
            /// <summary>
            /// Anchor X positions in ascending order; each entry of Rows holds one string per
            /// column for an input line, empty where no cell was mapped.
            /// </summary>
            public readonly List<double> Columns;
            public readonly List<string[]> Rows;
            public readonly bool Ruled;               // 是否由矢量线确认
            public readonly double AlignScore;        // 各行单元格对齐到列锚点的平均比例
            /// <summary>
            /// Rows2 is set to the number of input lines and Cols to the column count by
            /// BuildTable.
            /// </summary>
            public readonly int Rows2, Cols;

            public DetectedTable(List<double> columns, List<string[]> rows, bool ruled, double alignScore, int rows2, int cols)
            {
                Columns = columns ?? new List<double>(); Rows = rows ?? new List<string[]>();
                Ruled = ruled; AlignScore = alignScore; Rows2 = rows2; Cols = cols;
            }
        }

        public sealed class ContentBlock
        {
            /// <summary>
            /// Table is null for text blocks; Lines holds the original lines for both kinds of
            /// block.
            /// </summary>
            public readonly bool IsTable;
            public readonly List<TextLine> Lines;
            public readonly DetectedTable Table;
            private ContentBlock(bool isTable, List<TextLine> lines, DetectedTable table)
            { IsTable = isTable; Lines = lines ?? new List<TextLine>(); Table = table; }
            public static ContentBlock ForLines(List<TextLine> lines) { return new ContentBlock(false, lines, null); }
            public static ContentBlock ForTable(List<TextLine> lines, DetectedTable table) { return new ContentBlock(true, lines, table); }
        }

        /// <summary>
        /// 把一页的行拆成文本块和表格块：单元格少于两个的连续行成为文本块，
        /// 其余连续行尝试识别为表格，识别不出时仍作为文本块。
        /// </summary>
        public static List<ContentBlock> BuildBlocks(List<TextLine> lines, PageContent page)
        {
            var result = new List<ContentBlock>();
            if (lines == null || lines.Count == 0) return result;

            int i = 0;
            while (i < lines.Count)
            {
                // Lines with a single cell, including empty lines, form text blocks.
                if (lines[i].Cells.Count < 2)
                {
                    int j = i;
                    var text = new List<TextLine>();
                    for (; j < lines.Count && lines[j].Cells.Count < 2; j++) text.Add(lines[j]);
                    result.Add(ContentBlock.ForLines(text));
                    i = j;
                }
                else
                {
                    int j = i;
                    var run = new List<TextLine>();
                    // A maximal run of multi-cell lines is tested as a whole; it is not split when
                    // only part of it is tabular.
                    for (; j < lines.Count && lines[j].Cells.Count >= 2; j++) run.Add(lines[j]);
                    // A null page means no rules, so only the unruled conditions can succeed.
                    DetectedTable table = DetectTable(run, page != null ? page.Rules : null);
                    result.Add(table != null ? ContentBlock.ForTable(run, table) : ContentBlock.ForLines(run));
                    i = j;
                }
            }
            return result;
        }

        /// <summary>按单元格左边缘聚类得到列锚点，对齐度足够且有矢量线或填充率低时识别为表格；
        /// 否则再尝试每行单元格数一致的固定列表格。</summary>
        public static DetectedTable DetectTable(List<TextLine> lines, IList<RuleLine> rules)
        {
            if (lines == null || lines.Count < MinTableRows) return null;

            // The furthest cell right edge in the run serves as the end of the last column.
            double rightEdge = MaxRight(lines);
            var anchors = new List<double>();
            foreach (TextLine line in lines)
                foreach (TextCell cell in line.Cells)
                    anchors.Add(cell.X0);
            anchors.Sort();

            var clusters = new List<List<double>>();
            foreach (double x in anchors)
            {
                // Each left edge joins the current cluster if it lies within 2.5 of the cluster's
                // running mean: 100, 101.5 and 103 form one column at 101.5 (103 is 2.25 from the
                // mean 100.75), though 100 and 103 are 3 apart.
                if (clusters.Count > 0 && x - Mean(clusters[clusters.Count - 1]) <= AlignTolPt)
                    clusters[clusters.Count - 1].Add(x);
                else
                    clusters.Add(new List<double> { x });
            }

            var columns = new List<double>();
            // Because the anchors are sorted, the column positions come out in ascending order.
            foreach (List<double> cluster in clusters) columns.Add(Mean(cluster));

            if (columns.Count >= MinTableCols)
            {
                double score = 0.0;
                // Each line scores the share of columns it hits: in a 3-column run where one line
                // fills 2 columns and another fills 3, the score is (0.667 + 1) / 2, about 0.83,
                // above 0.70.
                foreach (TextLine line in lines)
                {
                    bool[] hit = new bool[columns.Count];
                    foreach (TextCell cell in line.Cells)
                    {
                        int col;
                        if (TryAssignColumn(columns, rightEdge, cell, out col)) hit[col] = true;
                    }
                    int n = 0;
                    for (int k = 0; k < hit.Length; k++) if (hit[k]) n++;
                    score += (double)n / columns.Count;
                }
                score /= lines.Count;
                if (score >= AlignScoreMin)
                {
                    // Rule support is checked first; without it, at least three columns and a mean
                    // fill ratio of 0.80 or less are required.
                    bool ruled = HasRules(lines, columns, rules);
                    bool strong = !ruled && columns.Count >= StrongAlignMinCols && FillRatio(lines, columns) <= FillRatioMax;
                    if (ruled || strong)
                        return BuildTable(lines, columns, ruled, score, rightEdge, false);
                }
            }
            // Reached when clustering finds fewer than two columns, the score is too low, or
            // neither condition holds.
            return DetectFixedColumnTable(lines, rules, rightEdge);
        }

        private static double MaxRight(List<TextLine> lines)
        {
            double right = double.MinValue;
            foreach (TextLine line in lines)
                foreach (TextCell cell in line.Cells)
                    if (cell.X1 > right) right = cell.X1;
            // With no cells, 0 is returned rather than double.MinValue.
            return right != double.MinValue ? right : 0.0;
        }

        /// <summary>左对齐、右对齐到下一列或右边界时返回 true；否则退而取左侧最近的列并返回 false。</summary>
        private static bool TryAssignColumn(List<double> columns, double rightEdge, TextCell cell, out int col)
        {
            // First choice: a column anchor within 2.5 of the cell's left edge.
            col = NearestWithin(columns, cell.X0, AlignTolPt);
            if (col >= 0) return true;
            // Next: a right edge within 5 of the following column's anchor; with columns at 100
            // and 200, a cell spanning 150 to 198 goes to column 0.
            for (int i = 0; i + 1 < columns.Count; i++)
            {
                if (Math.Abs(cell.X1 - columns[i + 1]) <= RightAlignTolPt)
                {
                    col = i;
                    return true;
                }
            }
            // Then: a right edge near the run's right edge maps to the last column.
            if (columns.Count > 0 && Math.Abs(cell.X1 - rightEdge) <= RightAlignTolPt)
            {
                col = columns.Count - 1;
                return true;
            }
            // The fallback picks the last anchor at or left of X0 plus 2.5, or else column 0, and
            // returns false so scoring does not count it.
            col = LastColumnAtOrLeft(columns, cell.X0);
            if (col < 0) col = 0;
            return false;
        }

        private static DetectedTable BuildTable(List<TextLine> lines, List<double> columns, bool ruled,
            double score, double rightEdge, bool byIndex)
        {
            var rows = new List<string[]>();
            foreach (TextLine line in lines)
            {
                // Every slot starts as "" so unmatched columns render empty.
                string[] row = new string[columns.Count];
                for (int k = 0; k < row.Length; k++) row[k] = "";
                for (int i = 0; i < line.Cells.Count; i++)
                {
                    TextCell cell = line.Cells[i];
                    int col;
                    // byIndex maps the i-th cell to column i and puts any extra cells into the
                    // last column.
                    if (byIndex)
                        col = Math.Min(i, columns.Count - 1);
                    else
                        TryAssignColumn(columns, rightEdge, cell, out col);
                    string text = CleanForTable(cell.Text);
                    // Several cells landing in one column are joined with a single space, in line
                    // order.
                    row[col] = row[col].Length == 0 ? text : row[col] + " " + text;
                }
                rows.Add(row);
            }
            return new DetectedTable(columns, rows, ruled, score, lines.Count, columns.Count);
        }

        /// <summary>每行单元格数相同（至少三列）且各列左对齐或右对齐时，按单元格序号组成表格。</summary>
        private static DetectedTable DetectFixedColumnTable(List<TextLine> lines, IList<RuleLine> rules, double rightEdge)
        {
            // Requires at least two lines and the same cell count, three or more, on every line.
            if (lines == null || lines.Count < MinTableRows) return null;
            int cols = lines[0] == null ? 0 : lines[0].Cells.Count;
            if (cols < StrongAlignMinCols) return null;
            foreach (TextLine line in lines)
                if (line == null || line.Cells.Count != cols) return null;

            double[] minLeft = new double[cols];
            double[] maxLeft = new double[cols];
            double[] minRight = new double[cols];
            double[] maxRight = new double[cols];
            // For each column, record the spread of left and right edges across all lines.
            for (int c = 0; c < cols; c++)
            {
                minLeft[c] = double.MaxValue;
                maxLeft[c] = double.MinValue;
                minRight[c] = double.MaxValue;
                maxRight[c] = double.MinValue;
                foreach (TextLine line in lines)
                {
                    TextCell cell = line.Cells[c];
                    if (cell.X0 < minLeft[c]) minLeft[c] = cell.X0;
                    if (cell.X0 > maxLeft[c]) maxLeft[c] = cell.X0;
                    if (cell.X1 < minRight[c]) minRight[c] = cell.X1;
                    if (cell.X1 > maxRight[c]) maxRight[c] = cell.X1;
                }
            }

            var columns = new List<double>(cols);
            bool anyRightAligned = false;
            for (int c = 0; c < cols; c++)
            {
                // A column must have left edges within 2.5 or, failing that, right edges within 5;
                // left alignment is checked first.
                bool leftAligned = maxLeft[c] - minLeft[c] <= AlignTolPt;
                bool rightAligned = !leftAligned && maxRight[c] - minRight[c] <= RightAlignTolPt;
                if (!leftAligned && !rightAligned) return null;
                if (rightAligned) anyRightAligned = true;
                // The anchor is the smallest left edge, even for right-aligned columns.
                columns.Add(minLeft[c]);
            }
            // At least one column must be right-aligned rather than left-aligned.
            if (!anyRightAligned) return null;
            // Anchors must strictly increase so that columns neither overlap nor swap.
            for (int i = 1; i < columns.Count; i++)
                if (columns[i] <= columns[i - 1]) return null;

            bool ruled = HasRules(lines, columns, rules);
            // Without rules, the fill ratio, which here includes the last column measured to
            // rightEdge, must be 0.80 or less.
            bool sparse = !ruled && FillRatioWithRight(lines, columns, rightEdge) <= FillRatioMax;
            if (!ruled && !sparse) return null;
            // The score is fixed at 1.0 and cells are mapped by position.
            return BuildTable(lines, columns, ruled, 1.0, rightEdge, true);
        }

        private static double Mean(List<double> values)
        {
            if (values == null || values.Count == 0) return 0.0;
            double sum = 0.0;
            foreach (double v in values) sum += v;
            return sum / values.Count;
        }

        private static int NearestWithin(List<double> columns, double x, double tolerance)
        {
            int best = -1;
            // Adding 1e-9 accepts a distance exactly equal to the tolerance; because the test is
            // <=, the later column wins a tie.
            double bestDist = tolerance + 1e-9;
            for (int i = 0; i < columns.Count; i++)
            {
                double d = Math.Abs(columns[i] - x);
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        private static int LastColumnAtOrLeft(List<double> columns, double x)
        {
            int result = -1;
            for (int i = 0; i < columns.Count; i++)
                if (columns[i] <= x + AlignTolPt) result = i;
            return result;
        }

        /// <summary>是否有矢量线支持表格：列之间有竖线，或行之间/表格上下沿至少有两条横线。</summary>
        private static bool HasRules(List<TextLine> lines, List<double> columns, IList<RuleLine> rules)
        {
            if (rules == null || rules.Count == 0) return false;

            double top = double.MaxValue;
            double bottom = double.MinValue;
            // The vertical span of the whole run is the union of its line bands.
            foreach (TextLine line in lines)
            {
                if (line.Top < top) top = line.Top;
                if (line.Bottom > bottom) bottom = line.Bottom;
            }

            int verticalHits = 0;
            // Column 0 is skipped, so only separators before the second and later anchors count.
            for (int i = 1; i < columns.Count; i++)
            {
                double x = columns[i];
                foreach (RuleLine r in rules)
                {
                    if (!r.NearVertical) continue;
                    double mid = (r.X0 + r.X1) * 0.5;
                    // A vertical rule counts if its midpoint lies between 8 left and 3 right of
                    // the anchor, a window reaching into the gap before the column's text, and if
                    // it overlaps the run vertically; one such rule is enough.
                    if (mid > x + RuleTolPt || mid < x - RulePadMaxPt) continue;
                    double y0 = Math.Min(r.Y0, r.Y1);
                    if (Math.Max(r.Y0, r.Y1) < top || y0 > bottom) continue;
                    verticalHits++;
                    break;
                }
            }
            if (verticalHits >= 1) return true;

            int horizontalHits = 0;
            // Each gap between consecutive lines counts at most once, when a horizontal rule's
            // midpoint lies within 3 of the gap and the rule starts no further right than the last
            // anchor plus 3.
            for (int i = 0; i + 1 < lines.Count; i++)
            {
                double gapTop = lines[i].Bottom;
                double gapBottom = lines[i + 1].Top;
                foreach (RuleLine r in rules)
                {
                    if (!r.NearHorizontal) continue;
                    double mid = (r.Y0 + r.Y1) * 0.5;
                    if (mid < gapTop - RuleTolPt || mid > gapBottom + RuleTolPt) continue;
                    if (Math.Min(r.X0, r.X1) > columns[columns.Count - 1] + RuleTolPt) continue;
                    horizontalHits++;
                    break;
                }
            }

            // With fewer than two gap rules, horizontal rules whose midpoint is within 6 of a
            // point 3 above the top or 3 below the bottom are added until two are counted.
            double above = top - RuleTolPt;
            double below = bottom + RuleTolPt;
            if (horizontalHits < 2)
            {
                foreach (RuleLine r in rules)
                {
                    if (!r.NearHorizontal) continue;
                    double mid = (r.Y0 + r.Y1) * 0.5;
                    if (Math.Abs(mid - above) <= 6.0 || Math.Abs(mid - below) <= 6.0)
                    {
                        horizontalHits++;
                        if (horizontalHits >= 2) break;
                    }
                }
            }
            return horizontalHits >= 2;
        }

        /// <summary>单元格宽度占所在列宽的平均比例（最后一列不计）；无可计算的单元格时为 1。</summary>
        private static double FillRatio(List<TextLine> lines, List<double> columns)
        {
            // Example: with anchors at 0, 100 and 200, a cell spanning 0 to 30 in column 0
            // contributes 0.3; cells in the last column or without a column are skipped.
            double sum = 0.0;
            int n = 0;
            foreach (TextLine line in lines)
            {
                foreach (TextCell cell in line.Cells)
                {
                    int col = NearestWithin(columns, cell.X0, AlignTolPt);
                    if (col < 0) col = LastColumnAtOrLeft(columns, cell.X0);
                    if (col >= 0 && col < columns.Count - 1)
                    {
                        double width = columns[col + 1] - columns[col];
                        // Near-zero column widths are skipped so the ratio stays finite.
                        if (width <= 0.5) continue;
                        sum += Math.Min(1.0, Math.Max(0.0, cell.X1 - cell.X0) / width);
                        n++;
                    }
                }
            }
            // When no cell can be measured the result is 1.0, which fails the 0.80 limit.
            return n == 0 ? 1.0 : sum / n;
        }

        /// <summary>同 FillRatio，但最后一列以右边界为列宽终点。</summary>
        private static double FillRatioWithRight(List<TextLine> lines, List<double> columns, double rightEdge)
        {
            double sum = 0.0;
            int n = 0;
            foreach (TextLine line in lines)
            {
                foreach (TextCell cell in line.Cells)
                {
                    int col;
                    // Uses the full assignment, including right alignment and the fallback, so
                    // every cell gets a column.
                    TryAssignColumn(columns, rightEdge, cell, out col);
                    if (col >= 0 && col < columns.Count)
                    {
                        // The last column's width runs to rightEdge.
                        double width = (col + 1 < columns.Count ? columns[col + 1] : rightEdge) - columns[col];
                        if (width <= 0.5) continue;
                        sum += Math.Min(1.0, Math.Max(0.0, cell.X1 - cell.X0) / width);
                        n++;
                    }
                }
            }
            return n == 0 ? 1.0 : sum / n;
        }

        // ==================== 导出 ====================

        public static ExportResult ExportDocument(IList<PageContent> pages, ExportFormat format)
        {
            // total includes null entries and is the page count shown in the Markdown markers,
            // while Pages in the result counts only non-null pages.
            int total = pages != null ? pages.Count : 0;
            var sb = new StringBuilder();
            int chars = 0;
            int lineCount = 0;
            int tables = 0;
            int ruledTables = 0;
            int skipped = 0;
            // A separator goes before every non-null page except the first, so nothing trails the
            // last page.
            bool needSeparator = false;

            for (int i = 0; i < total; i++)
            {
                PageContent page = pages[i];
                if (page == null) continue;
                if (needSeparator)
                    sb.Append(format == ExportFormat.Txt ? "\f\n" : "---\n\n");
                needSeparator = true;

                int sk;
                List<TextLine> lines = page.GetLines(out sk);
                skipped += sk;
                lineCount += lines.Count;
                // Chars is counted from the same tab-joined line text for both formats.
                foreach (TextLine line in lines) chars += CountNonWhitespace(LineToText(line));

                if (format == ExportFormat.Txt)
                {
                    // Text output skips table detection: each line is written as tab-separated
                    // cells.
                    foreach (TextLine line in lines) sb.Append(LineToText(line)).Append('\n');
                }
                else
                {
                    // The page number comes from the content when positive, otherwise from the
                    // position in the list, null entries included.
                    int pageNo = page.Page > 0 ? page.Page : i + 1;
                    // The marker is an HTML comment, so it does not appear in rendered Markdown.
                    sb.Append("<!-- ")
                      .Append(global::TelraNia.Localizer.Tf(PageMarkerKey, new object[] { pageNo, total }))
                      .Append(" -->\n\n");
                    // One median height per page drives paragraph breaks in all of that page's
                    // text blocks.
                    double lineHeight = MedianLineHeight(lines);
                    foreach (ContentBlock block in BuildBlocks(lines, page))
                    {
                        if (block.IsTable)
                        {
                            sb.Append(RenderTable(block.Table));
                            tables++;
                            if (block.Table.Ruled) ruledTables++;
                        }
                        else
                        {
                            sb.Append(RenderParagraphs(block.Lines, lineHeight));
                        }
                        // A blank line follows each block so that tables and paragraphs stay
                        // separate.
                        sb.Append("\n\n");
                    }
                }
            }

            // Trailing newlines are collapsed so a non-empty result ends with exactly one, while
            // an empty result stays empty.
            string text = sb.ToString().TrimEnd('\n');
            if (text.Length > 0) text += "\n";
            return new ExportResult(text, format, CountPages(pages), chars, lineCount, tables, ruledTables, skipped);
        }

        private static int CountPages(IList<PageContent> pages)
        {
            int n = 0;
            if (pages != null)
                foreach (PageContent p in pages)
                    if (p != null) n++;
            return n;
        }

        private static double MedianLineHeight(List<TextLine> lines)
        {
            // Empty input, or a median below 1, falls back to 10.
            if (lines == null || lines.Count == 0) return 10.0;
            var heights = new List<double>(lines.Count);
            foreach (TextLine line in lines) heights.Add(line.Height);
            heights.Sort();
            // For an even count this takes the upper middle value: heights 8, 10, 12 and 14 give
            // 12.
            double median = heights[heights.Count / 2];
            return median < 1.0 ? 10.0 : median;
        }

        /// <summary>把文本行写成 Markdown：行距明显大于常规行高时分段，否则用硬换行。</summary>
        private static string RenderParagraphs(List<TextLine> lines, double lineHeight)
        {
            var sb = new StringBuilder();
            bool first = true;
            TextLine previous = null;
            foreach (TextLine line in lines)
            {
                // Inline escaping runs before leading escaping, so the backslash added for a
                // leading marker is not itself escaped again.
                string text = EscapeLeadingMarkdown(EscapeInline(LineToText(line)));
                bool paragraphBreak = first;
                // A gap from the previous bottom to this top above 0.6 times the line height
                // breaks the paragraph: with a height of 10, a gap of 7 starts a new paragraph and
                // a gap of 5 becomes a hard line break.
                if (!first && previous != null && line.Top - previous.Bottom > ParaGapEm * lineHeight)
                    paragraphBreak = true;
                if (!first)
                    sb.Append(paragraphBreak ? "\n\n" : "  \n");
                sb.Append(text);
                previous = line;
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>转义会被 Markdown 当作块级标记的行首字符（标题、引用、列表、分隔线等）。</summary>
        public static string EscapeLeadingMarkdown(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            char first = s[0];
            // A run of up to nine digits followed by '.' or ')', and then the end of the line, a
            // space or a tab, would start an ordered list; the backslash goes before the
            // punctuation, so "12. Item" becomes "12\. Item" while "3.14" is unchanged.
            if (first >= '0' && first <= '9')
            {
                int n = 0;
                while (n < s.Length && s[n] >= '0' && s[n] <= '9') n++;
                if (n <= 9 && n < s.Length && (s[n] == '.' || s[n] == ')') &&
                    (n + 1 == s.Length || s[n + 1] == ' ' || s[n + 1] == '\t'))
                {
                    return s.Substring(0, n) + "\\" + s.Substring(n);
                }
                // Other lines starting with a digit are left unchanged.
                return s;
            }
            switch (first)
            {
                // Any of these as the first character gets a backslash, whatever follows it.
                case '#':
                case '>':
                case '-':
                case '+':
                case '*':
                case '=':
                case '_':
                case '`':
                case '~':
                case '<':
                    return "\\" + s;
            }
            return s;
        }

        /// <summary>转义行内 Markdown 标记字符；两侧都是字母数字的下划线保留原样。</summary>
        public static string EscapeInline(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Word context uses char.IsLetterOrDigit, so "snake_case" keeps its underscore
                // while "_note" and "a_" are escaped.
                bool prevWord = i > 0 && char.IsLetterOrDigit(s[i - 1]);
                bool nextWord = i + 1 < s.Length && char.IsLetterOrDigit(s[i + 1]);
                bool escape;
                switch (c)
                {
                    case '\\':
                    case '`':
                    case '*':
                    case '[':
                    case '<':
                    case '~':
                    // '&' is escaped so sequences such as "&amp;" stay literal instead of becoming
                    // entities. '|' is left to EscapePipes for tables.
                    case '&':
                        escape = true;
                        break;
                    case '_':
                        escape = !(prevWord && nextWord);
                        break;
                    default:
                        escape = false;
                        break;
                }
                // The backslash precedes the character, so "a*b" becomes "a\*b".
                if (escape) sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static string RenderTable(DetectedTable table)
        {
            // Null tables, tables without rows and tables without columns render as "".
            if (table == null || table.Rows.Count == 0 || table.Cols < 1) return "";
            var sb = new StringBuilder();
            for (int r = 0; r < table.Rows.Count; r++)
            {
                sb.Append("| ");
                string[] row = table.Rows[r];
                // Every row writes exactly Cols cells; short rows are padded with empty cells.
                for (int c = 0; c < table.Cols; c++)
                {
                    if (c > 0) sb.Append(" | ");
                    // Inline escaping runs before pipe escaping, so the backslash added before a
                    // pipe is not doubled.
                    sb.Append(EscapePipes(EscapeInline(c < row.Length ? row[c] : "")));
                }
                sb.Append(" |\n");
                // The first row becomes the header, followed by the delimiter row that Markdown
                // tables require.
                if (r == 0)
                {
                    sb.Append("|");
                    for (int c = 0; c < table.Cols; c++) sb.Append(" --- |");
                    sb.Append('\n');
                }
            }
            // No trailing newline is kept; ExportDocument adds the spacing between blocks.
            return sb.ToString().TrimEnd('\n');
        }

        private static string EscapePipes(string s)
        {
            // Null or empty input yields "".
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("|", "\\|");
        }
    }
}
