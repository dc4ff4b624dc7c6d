/*
 * Builds the tally table from markers on all pages. OrderTallies turns page-keyed visuals into
 * sorted rows, SummarizeGroups counts rows per group, and BuildCsv writes a summary block followed
 * by a detail block. Group names are compared case-insensitively throughout, and groups keep their
 * order of first appearance, so a summary computed from ordered rows lists groups in the same
 * order as the detail. Coordinates are formatted to text once, when rows are created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using TelraNia;
using PdfTools;

namespace App.Redaction
{
    /// <summary>
    /// Page is 1-based, and Position is already formatted text that BuildCsv only escapes.
    /// </summary>
    internal sealed class TallyEntry
    {
        /// <summary>
        /// The tally's own number, which is distinct from the serial number BuildCsv assigns to
        /// each detail line.
        /// </summary>
        public int Number;
        public string Group = "";
        public string Code = "";
        public int Page;
        public string Position = "";
    }

    /// <summary>
    /// Group spelling and Code come from the first row seen for that group.
    /// </summary>
    internal sealed class TallyGroup
    {
        public string Group = "";
        public string Code = "";
        public int Count;
    }

    /// <summary>
    /// 标记信息数据模型——点数结果表格的数据分组、排序、汇总与 CSV 导出。
    /// 纯数据逻辑，不依赖 UI 控件。
    /// </summary>
    internal static class TallyReport
    {
        /// <summary>
        /// Matches the six headers of the detail section written by BuildCsv.
        /// </summary>
        public const int ColumnCount = 6;   // 序号 / 组名 / 组代号 / 编号 / 页码 / 坐标

        /// <summary>
        /// 把所有页上的点数标记转换成表格行：按组首次出现顺序、编号、页码排序。
        /// transformPoint 可选——为空则坐标保持文档原始坐标。
        /// </summary>
        public static List<TallyEntry> OrderTallies(
            IEnumerable<KeyValuePair<int, BaseVisual>> keyedVisuals,
            Func<int, Point, Point>? transformPoint = null)
        {
            var rows = new List<TallyEntry>();
            if (keyedVisuals == null) return rows;
            // Sorting by page key makes group first appearance follow page order, and OrderBy is
            // stable for entries with the same key.
            foreach (var kv in keyedVisuals.OrderBy(k => k.Key))
            {
                // Negative keys are skipped; key 0 becomes page 1.
                if (kv.Key < 0) continue;
                if (kv.Value is not TallyVisual tally || tally.IsHidden) continue;
                rows.Add(new TallyEntry
                {
                    Group = GroupEntry.TrimName(tally.GroupName),
                    Code = GroupEntry.TrimCode(tally.GroupCode),
                    Number = tally.Number,
                    Page = kv.Key + 1,
                    Position = MeasurementCsv.FormatPoint(MeasurementCsv.TransformPoint(kv.Key, tally.Center, transformPoint))
                });
            }
            // 组名按其在 rows（页号顺序）中的首次出现排序，各组内部按编号、页码排序。
            var groupOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                // Assigns each group its first-seen index. For example, groups B, A, b give B=0
                // and A=1, and b shares B's index.
                if (!groupOrder.ContainsKey(r.Group)) groupOrder[r.Group] = groupOrder.Count;
            }
            // Final order is group index, then Number, then Page, so numbers from different pages
            // in one group interleave by number.
            return rows
                .OrderBy(r => groupOrder.TryGetValue(r.Group, out int order) ? order : int.MaxValue)
                .ThenBy(r => r.Number)
                .ThenBy(r => r.Page)
                .ToList();
        }

        /// <summary>按组名分组并按组首次出现的顺序汇总各组标记数量。</summary>
        public static List<TallyGroup> SummarizeGroups(IReadOnlyList<TallyEntry>? rows)
        {
            var summary = new List<TallyGroup>();
            // A null list gives an empty summary, and null entries are skipped.
            if (rows == null) return summary;
            var index = new Dictionary<string, TallyGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                if (r == null) continue;
                // Later rows with different case or a different Code join the existing group and
                // do not change its label or code.
                if (!index.TryGetValue(r.Group, out var s))
                {
                    s = new TallyGroup { Group = r.Group, Code = r.Code };
                    index[r.Group] = s;
                    summary.Add(s);
                }
                s.Count++;
            }
            return summary;
        }

        /// <summary>导出 CSV 文本：先各组标记数量汇总，再逐条明细。</summary>
        public static string BuildCsv(
            IReadOnlyList<TallyEntry>? rows,
            IReadOnlyList<TallyGroup>? groupSummary = null,
            string? coordColumnHeader = null)
        {
            var sb = new System.Text.StringBuilder();
            // A title line comes first, then the summary header, group lines, total line and
            // detail section.
            sb.Append(MeasurementCsv.EscapeCsvField(TelraNia.Localizer.T("点数标记")));
            sb.Append("\r\n");

            // A supplied summary is used as is, so its counts need not match rows.
            var groups = groupSummary ?? SummarizeGroups(rows);
            sb.Append(string.Join(",", new[] {
                TelraNia.Localizer.T("组名"), TelraNia.Localizer.T("组代号"), TelraNia.Localizer.T("标记数量") }.Select(MeasurementCsv.EscapeCsvField)));
            sb.Append("\r\n");
            // The total is the sum of the group counts, not the number of detail rows.
            int total = 0;
            foreach (var g in groups)
            {
                total += g.Count;
                // Group and code text pass through NeutralizeFormula before escaping; the numeric
                // count only gets escaped.
                sb.Append(string.Join(",", new[] {
                    MeasurementCsv.NeutralizeFormula(g.Group), MeasurementCsv.NeutralizeFormula(g.Code), g.Count.ToString(CultureInfo.InvariantCulture) }.Select(MeasurementCsv.EscapeCsvField)));
                sb.Append("\r\n");
            }
            sb.Append(string.Join(",", new[] {
                TelraNia.Localizer.T("合计"), "", total.ToString(CultureInfo.InvariantCulture) }.Select(MeasurementCsv.EscapeCsvField)));
            // A blank line separates the summary from the detail section.
            sb.Append("\r\n\r\n");

            sb.Append(string.Join(",", new[] {
                TelraNia.Localizer.T("序号"), TelraNia.Localizer.T("组名"), TelraNia.Localizer.T("组代号"), TelraNia.Localizer.T("编号"), TelraNia.Localizer.T("页码"),
                coordColumnHeader ?? TelraNia.Localizer.T("坐标(pt)") }.Select(MeasurementCsv.EscapeCsvField)));
            sb.Append("\r\n");
            if (rows != null)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    var r = rows[i];
                    // The serial is i+1 over the whole list, so a null entry leaves a gap in the
                    // numbering.
                    if (r == null) continue;
                    sb.Append(string.Join(",", new[] {
                        (i + 1).ToString(CultureInfo.InvariantCulture), MeasurementCsv.NeutralizeFormula(r.Group), MeasurementCsv.NeutralizeFormula(r.Code),
                        r.Number.ToString(CultureInfo.InvariantCulture), r.Page.ToString(CultureInfo.InvariantCulture), r.Position }.Select(MeasurementCsv.EscapeCsvField)));
                    sb.Append("\r\n");
                }
            }
            return sb.ToString();
        }
    }
}
