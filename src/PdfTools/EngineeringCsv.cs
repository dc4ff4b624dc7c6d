/*
 * Turns measurement overlays into spreadsheet rows and CSV bytes. CollectRows walks page/overlay
 * pairs in page order, hands each visible overlay to CreateRow and numbers only the rows that come
 * back. CreateRow reads linear, angle and area dimensions into display strings, formatting
 * positions and scales with the invariant culture. BuildCsv writes a header plus one
 * CRLF-terminated line per row, passing the free-text columns through NeutralizeFormula and then
 * every field through EscapeCsvField, and BuildCombinedCsv can append the tally block from
 * TallyReport. ToUtf8WithBom produces the bytes to write and BuildFileName the name to give them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using TelraNia;
using App.Redaction;

namespace PdfTools
{
    /// <summary>一行工程量记录。</summary>
    internal sealed class MeasurementRow
    {
        /// <summary>
        /// Sequence number set by CollectRows, counting only emitted rows from 1, so skipped
        /// overlays leave no gaps.
        /// </summary>
        public int No;
        public MeasurementKind Kind;             // 标注类型
        public int Page;           // 页码（1 起算）
        public string KindName = "";
        /// <summary>
        /// Filled by FormatPoint; because a non-empty value contains a comma, EscapeCsvField always
        /// quotes it in the output.
        /// </summary>
        public string Position = "";   // "x, y"
        public string Value = "";      // 测量值
        public string Unit = "";       // 单位
        public string Scale = "";      // 比例
        public string Text = "";       // 文本
        public string Note = "";       // 备注
    }

    /// <summary>工程量 CSV：从标注汇总生成、序列化、转成 UTF-8 带 BOM 的字节（Excel 兼容）。</summary>
    internal static class MeasurementCsv
    {
        /// <summary>
        /// Given without a leading dot; BuildFileName appends ".csv" itself.
        /// </summary>
        public const string Extension = "csv";
        /// <summary>
        /// Equals the number of header names BuildCsv writes and the number of fields in each row.
        /// </summary>
        public const int ColumnCount = 9;

        /// <summary>按页码升序收集各页标注的工程量行；页码为负或标注隐藏的跳过。</summary>
        public static List<MeasurementRow> CollectRows(IEnumerable<KeyValuePair<int, BaseVisual>> overlays, Func<int, Point, Point> coordinateTransform = null)
        {
            var list = new List<MeasurementRow>();
            // A null source yields an empty list rather than an exception.
            if (overlays == null) return list;

            int no = 0;
            // OrderBy is stable, so several overlays sharing a page keep their input order, and
            // numbering follows this sorted order.
            foreach (var kv in overlays.OrderBy(k => k.Key))
            {
                int pageIndex = kv.Key;
                if (pageIndex < 0) continue;
                var bv = kv.Value;
                if (bv == null || bv.IsHidden) continue;
                // CreateRow and coordinateTransform receive the zero-based index; only the stored
                // Page is shifted to one-based below.
                var row = CreateRow(bv, pageIndex, coordinateTransform);
                // Overlays of other kinds come back null and consume no number.
                if (row == null) continue;
                row.Page = pageIndex + 1;
                row.No = ++no;
                list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// 单个标注 → 工程量行；不是线性、角度或面积标注时返回 null。
        /// </summary>
        public static MeasurementRow CreateRow(BaseVisual bv, int pageIndex = -1, Func<int, Point, Point> coordinateTransform = null)
        {
            // —— 线性 ——
            if (bv is DimensionVisual dv)
            {
                // Lengths under half a unit count as unmeasured and leave Value empty; otherwise
                // raw length times ScaleFactor is formatted, e.g. raw 120 with factor 0.5 formats
                // 60.
                double raw = dv.GetRawLength();
                string val = raw < 0.5 ? "" : DimensionVisual.FormatDimValue(raw * dv.ScaleFactor);
                var notes = new List<string>();
                // The prefix is kept out of Value, so the note records that it was left off.
                if (!string.IsNullOrEmpty(dv.ScalePrefix)) notes.Add(Localizer.Tf("测量值不含前缀 {0}", dv.ScalePrefix));
                if (!dv.IsAutoText) notes.Add(Localizer.T("文本为手动输入"));
                return new MeasurementRow
                {
                    Kind = MeasurementKind.Linear,
                    KindName = Localizer.T("线性"),
                    Value = val,
                    Unit = dv.ScaleUnit ?? "",
                    Scale = FormatNumber(dv.ScaleFactor),
                    Position = FormatPoint(TransformPoint(pageIndex, new Point((dv.P1.X + dv.P2.X) / 2.0, (dv.P1.Y + dv.P2.Y) / 2.0), coordinateTransform)),
                    Text = Text(dv.TextContent, dv.IsAutoText, dv.ComputeAutoText),
                    Note = string.Join(Localizer.Semi, notes),
                };
            }

            // —— 角度 ——
            if (bv is AngleDimensionVisual av)
            {
                // Only the degrees output is used; when CalcArc reports failure Value stays empty,
                // and a negative sweep is reported by its magnitude.
                bool ok = AngleDimensionVisual.CalcArc(av.RayStart, av.Vertex, av.RayEnd, av.ArcPoint, out _, out double degrees, out _);
                return new MeasurementRow
                {
                    Kind = MeasurementKind.Angle,
                    KindName = Localizer.T("角度"),
                    Value = ok ? AngleDimensionVisual.FormatAngleValue(Math.Abs(degrees)) : "",
                    Unit = "°",
                    Scale = "",
                    Position = FormatPoint(TransformPoint(pageIndex, av.Vertex, coordinateTransform)),
                    Text = Text(av.TextContent, av.IsAutoText, av.ComputeAutoText),
                    Note = av.IsAutoText ? "" : Localizer.T("文本为手动输入"),
                };
            }

            // —— 面积 ——
            if (bv is AreaDimensionVisual ar)
            {
                // A net area below 1e-6 square pixels is treated as empty.
                string areaVal = ar.NetAreaPx2 < 1e-6 ? "" : DimensionVisual.FormatDimValue(ar.AreaValue);
                var notes = new List<string>();
                // The perimeter note uses the same half-unit threshold as linear lengths, and the
                // unit is appended only when ScaleUnit is set.
                if (ar.RawPerimPx >= 0.5)
                {
                    string perim = DimensionVisual.FormatDimValue(ar.PerimValue);
                    notes.Add(Localizer.Tf("外轮廓周长 {0}", string.IsNullOrEmpty(ar.ScaleUnit) ? perim : perim + " " + ar.ScaleUnit));
                }
                int holeCount = 0;
                // Only non-null holes with at least three points are counted, since fewer points
                // cannot enclose an area.
                if (ar.Holes != null) foreach (var hl in ar.Holes) if (hl != null && hl.Count >= 3) holeCount++;
                if (holeCount > 0) notes.Add(Localizer.Tf("含 {0} 个镂空", holeCount));
                if (!string.IsNullOrEmpty(ar.ScalePrefix)) notes.Add(Localizer.Tf("测量值不含前缀 {0}", ar.ScalePrefix));
                if (!ar.IsAutoText) notes.Add(Localizer.T("文本为手动输入"));
                return new MeasurementRow
                {
                    Kind = MeasurementKind.Area,
                    KindName = Localizer.T("面积"),
                    Value = areaVal,
                    Unit = ar.AreaUnitText ?? "",
                    Scale = FormatNumber(ar.ScaleFactor),
                    Position = FormatPoint(TransformPoint(pageIndex, AreaDimensionVisual.Centroid(ar.Pts), coordinateTransform)),
                    Text = Text(ar.TextContent, ar.IsAutoText, ar.ComputeAutoText),
                    Note = string.Join(Localizer.Semi, notes),
                };
            }

            // Callers treat null as "skip this overlay".
            return null;
        }

        /// <summary>手动文本优先；自动文本算不出来就留空。</summary>
        private static string Text(string manual, bool isAuto, Func<string> compute)
        {
            // Any non-empty manual text wins, even when IsAutoText is set.
            if (!string.IsNullOrEmpty(manual)) return manual;
            if (!isAuto || compute == null) return "";      // 手动文本但内容为空：如实留空
            // A computation that throws or returns null becomes an empty cell, so one bad overlay
            // cannot abort the whole export.
            try { return compute() ?? ""; }
            catch { return ""; }
        }

        /// <summary>应用坐标转换；缺失时保留画布坐标。</summary>
        internal static Point TransformPoint(int pageIndex, Point point, Func<int, Point, Point> coordinateTransform)
        {
            // With no transform the canvas point comes back unchanged, so the coordinate column is
            // then in canvas units.
            return coordinateTransform == null ? point : coordinateTransform(pageIndex, point);
        }

        // 坐标格式：各保留一位小数，非有限值给空串。
        public static string FormatPoint(Point p)
        {
            if (double.IsNaN(p.X) || double.IsInfinity(p.X) ||
                double.IsNaN(p.Y) || double.IsInfinity(p.Y)) return "";
            // "0.#" keeps at most one decimal and drops a trailing zero: (12.34, 5) becomes "12.3,
            // 5".
            return p.X.ToString("0.#", CultureInfo.InvariantCulture) + ", " +
                   p.Y.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats with up to four decimals in the invariant culture, e.g. 0.123456 gives "0.1235"
        /// and 2 gives "2"; NaN or infinity gives an empty cell.
        /// </summary>
        public static string FormatNumber(double factor)
        {
            if (double.IsNaN(factor) || double.IsInfinity(factor)) return "";
            return factor.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>序列化为 CSV 文本（不含 BOM）。</summary>
        public static string BuildCsv(IReadOnlyList<MeasurementRow> lines, string coordinateHeader = null)
        {
            var sb = new StringBuilder();

            // 列头：序号、类型、页码、坐标、测量值、单位、比例、文本内容、备注。
            // 坐标列名可由调用方传入，未传时用「坐标(pt)」。
            sb.Append(string.Join(",", new[]
            {
                Localizer.T("序号"), Localizer.T("类型"), Localizer.T("页码"), coordinateHeader ?? Localizer.T("坐标(pt)"), Localizer.T("测量值"), Localizer.T("单位"), Localizer.T("比例"), Localizer.T("文本内容"), Localizer.T("备注"),
            }.Select(EscapeCsvField)));
            // Every line, header included, ends with CRLF as RFC 4180 uses.
            sb.Append("\r\n");

            if (lines != null)
            {
                foreach (var r in lines)
                {
                    // Null entries are skipped without renumbering; the No column shows whatever
                    // number each row already holds.
                    if (r == null) continue;
                    // Only Unit, Text and Note carry user or localized text, so only they get the
                    // formula guard, and it runs before escaping so the added space lands inside
                    // any quotes.
                    sb.Append(string.Join(",", new[]
                    {
                        r.No.ToString(CultureInfo.InvariantCulture),
                        r.KindName,
                        r.Page.ToString(CultureInfo.InvariantCulture),
                        r.Position,
                        r.Value,
                        NeutralizeFormula(r.Unit),
                        r.Scale,
                        NeutralizeFormula(r.Text),
                        NeutralizeFormula(r.Note),
                    }.Select(EscapeCsvField)));
                    sb.Append("\r\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>工程量 CSV 后接统计区块；includeReview 为 false 时只输出统计区块。</summary>
        public static string BuildCombinedCsv(IReadOnlyList<MeasurementRow> lines, IReadOnlyList<TallyEntry> reviewCandidates, IReadOnlyList<TallyGroup> reviewItems = null, bool includeReview = true, string measureUnit = null)
        {
            // With includeReview false the measurement rows are dropped and only the tally block
            // is returned.
            if (!includeReview) return TallyReport.BuildCsv(reviewCandidates, reviewItems, measureUnit);
            // measureUnit serves both as the coordinate column header here and as the unit passed
            // to TallyReport.
            var sb = new StringBuilder(BuildCsv(lines, measureUnit));
            // Without tally candidates the result is exactly the measurement CSV, with no extra
            // blank line.
            if (reviewCandidates == null || reviewCandidates.Count == 0) return sb.ToString();
            // This extra CRLF leaves one empty line between the two blocks.
            sb.Append("\r\n");
            sb.Append(TallyReport.BuildCsv(reviewCandidates, reviewItems, measureUnit));
            return sb.ToString();
        }

        /// <summary>UTF-8 无 BOM + 前置 BOM（Excel 对中文 CSV 的兼容方案）。</summary>
        public static byte[] ToUtf8WithBom(string text)
        {
            // The encoding emits no preamble of its own, so the three bytes below are the only
            // mark; null text yields just those three bytes.
            byte[] body = new UTF8Encoding(false).GetBytes(text ?? "");
            byte[] bom = { 0xEF, 0xBB, 0xBF };
            var buf = new byte[bom.Length + body.Length];
            Buffer.BlockCopy(bom, 0, buf, 0, bom.Length);
            Buffer.BlockCopy(body, 0, buf, bom.Length, body.Length);
            return buf;
        }

        /// <summary>工程清单文件名：优先 裸文件名_工程量.csv，没有源文件名时退回「工程量.csv」。candidateHeader 可替换「工程量」。</summary>
        public static string BuildFileName(string pdfPath, string candidateHeader = null)
        {
            // The stem passes through Localizer.T whether it is the default or supplied by the
            // caller.
            string stem = Localizer.T(candidateHeader ?? "工程量");
            var name = stem;
            try
            {
                if (!string.IsNullOrEmpty(pdfPath))
                {
                    // For "D:\plans\a.pdf" the bare name is "a", giving "a_" plus the stem plus
                    // ".csv"; if this throws on bad path characters, the catch keeps the stem
                    // alone.
                    var bare = Path.GetFileNameWithoutExtension(pdfPath);
                    if (!string.IsNullOrWhiteSpace(bare)) name = bare + "_" + stem;
                }
            }
            catch { }
            return name + ".csv";
        }

        // 字段安全编码（RFC 4180）：含逗号 / 双引号 / CR / LF 时整体加引号，内部双引号翻倍。
        internal static string EscapeCsvField(string s)
        {
            // Null and empty both become an empty field.
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\r') >= 0 || s.IndexOf('\n') >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        // CSV 公式注入防护：以 = + - @ 开头的文本在 Excel 里会被当作公式求值，加空格前缀。
        internal static string NeutralizeFormula(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            char c0 = s[0];
            // e.g. "=SUM(A1)" becomes " =SUM(A1)"; any other first character is left as is.
            return (c0 == '=' || c0 == '+' || c0 == '-' || c0 == '@') ? " " + s : s;
        }
    }
}
