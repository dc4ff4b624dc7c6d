/*
 * Turns positioned text lines from PDF pages into a list of likely headings with page, level and
 * coordinates. BodySize estimates the body font size as a character-weighted median.
 * FilterRunningHeaders removes text that repeats at the same height band on many pages.
 * ExtractWithReport uses the body size and the IsHeading test to pick candidates, keeps one per
 * page and text up to MaxHeadings, groups their sizes into levels, and sorts them into reading
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelraNia
{
    /// <summary>
    /// 把「疑似标题」的文字行提取出来，供扫描生成与
    /// 「一键生成目录」共用。<para/>
    /// 输入 <see cref="OutlineTextLine"/> 均为用户坐标（左下原点、Y 向上），与
    /// <c>TextLine</c> 同坐标系；要做页眉页脚剔除时，会用 <see cref="OutlineTextLine.PageH"/>
    /// 与 <see cref="OutlineTextLine.Box"/>（视图坐标、左上原点、Y 朝下）换算，这两种方向转换都只在
    /// 本类内部进行。<para/>
    /// 识别标准：①比正文字号更大（相对文档正文字号估算） ②结合版式（居中且
    /// 较正文明显更大，或较大字号） ③可选「第X章」「1.1」中文数字编号等。返回标题文本、页码、层级、坐标。
    /// </summary>
    public sealed class OutlineTextLine
    {
        /// <summary>0 基页码。</summary>
        public int Page;
        /// <summary>该行文字。</summary>
        public string Text;
        /// <summary>视图坐标边界框。</summary>
        public System.Windows.Rect Box;
        /// <summary>页宽（用户坐单位），用于判定「居中」。</summary>
        public double PageW;
        /// <summary>页高，用于页眉页脚剔除按「本页高度比例」而非绝对值判定。-1/0 视为未知，剔除跳过。</summary>
        public double PageH;
        /// <summary>行字号（用户坐标行高）。≤ 0 的行不参与正文字号估算。</summary>
        public double Size;
        /// <summary>字符顶端用户 Y。跳转定位用。</summary>
        public double TopUser;
        /// <summary>字符左端用户 X；不可用时保存 <see cref="double.NaN"/>。用于预览初次定位。</summary>
        public double LeftUser = double.NaN;
    }

    /// <summary>一条提取出的标题。<see cref="Title"/> 已 Trim；<see cref="Level"/> 从 1 开始。</summary>
    public sealed class OutlineHeading
    {
        public string Title;
        public int Page;
        public int Level;
        /// <summary>用户坐标 Y，供跳转时合成 XSpecialDestination（但视图坐标换算是调用方的事）。</summary>
        public double Top;
        public double LeftUser;
        /// <summary>锚点行字号。</summary>
        public double Size;
        /// <summary>视图坐标行首 Y（Box.Top），用于阅读顺序排序。</summary>
        public double ViewTop;
        /// <summary>视图坐标行左端 X（Box.Left），用于阅读顺序排序。</summary>
        public double Left;
    }

    public static partial class PdfOutlineExtract
    {
        /// <summary>正文字号估算用的倍率下界：≥ 该值才可能是标题。data.md：大标题字号 &gt; 正文字号 × 1.2。</summary>
        public const double BodyFactor = 1.22;

        /// <summary>居中判定容差（相对页宽）。</summary>
        public const double CenterTol = 0.08;

        /// <summary>标题文本长度上限。</summary>
        public const int MaxTitleLen = 80;

        /// <summary>单次扫描标题数安全上限；超出部分截断。</summary>
        public const int MaxHeadings = 2000;

        /// <summary>页眉/页脚剔除：同一文本在同一行首带宽内出现的页数达到该比例（占页数）时视为重复页眉/页脚。</summary>
        public const double RunningHeaderPageShare = 0.3;
        /// <summary>文档至少有这么多页时才启用页眉/页脚剔除（短文档不足以判定重复）。</summary>
        public const int RunningHeaderMinPages = 3;
        /// <summary>判定「同一行首位置」的带宽，相对本页高度（5%）。</summary>
        public const double RunningHeaderBandFrac = 0.05;

        /// <summary>页眉带比例（相对本页高度）。</summary>
        public const double HeaderBandFrac = 0.05;

        /// <summary>页脚带比例（相对本页高度）。</summary>
        public const double FooterBandFrac = 0.05;

        /// <summary>
        /// 文档正文字号估算：按字符数加权，取字号的加权中位数。空或全无尺寸行 → 0。
        /// </summary>
        public static double BodySize(IList<OutlineTextLine> lines)
        {
            // Returns 0 for no input, and ExtractWithReport treats 0 as "no headings".
            if (lines == null || lines.Count == 0) return 0;
            // 收集 (size, weight)，按 size 升序取中值，逼近「正文字号」。
            var weighted = new List<KeyValuePair<double, double>>();
            double totalWeight = 0;
            foreach (var l in lines)
            {
                if (l == null || string.IsNullOrWhiteSpace(l.Text) || l.Size <= 0) continue;
                // Each line weighs as much as its trimmed character count (at least 1), so long
                // body paragraphs outweigh short large titles.
                double w = System.Math.Max(1, l.Text.Trim().Length);
                weighted.Add(new KeyValuePair<double, double>(l.Size, w));
                totalWeight += w;
            }
            if (weighted.Count == 0 || totalWeight <= 0) return 0;
            weighted.Sort((c, d) => c.Key.CompareTo(d.Key));
            double acc = 0;
            foreach (var kv in weighted)
            {
                acc += kv.Value;
                // Example: sizes 10 (weight 60), 10 (40), 16 (10), 20 (5) give a total of 115; the
                // first ascending entry already reaches 60 ≥ 57.5, so the result is 10.
                if (acc >= totalWeight * 0.5) return kv.Key;
            }
            // Reached only through floating-point rounding, since the running sum ends at
            // totalWeight.
            return weighted[weighted.Count - 1].Key;
        }

        /// <summary>
        /// 可选：标题文本本身带章节编号（「第X章」「第N节」「1.1」「(1)」「一、」「第一章」…）。
        /// 空串返回 false。
        /// </summary>
        public static bool HasHeadingNumbering(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Any one pattern is enough; for example "1.2.3 Scope" matches the dotted-number
            // pattern and "(3)" the parenthesised one.
            foreach (var rx in HeadingNumbering)
            {
                if (rx.IsMatch(text)) return true;
            }
            return false;
        }

        /// <summary>
        /// Every pattern is anchored with ^, so numbering has to start the text; the dotted-number
        /// and lettered forms also require whitespace after the number.
        /// </summary>
        private static readonly Regex[] HeadingNumbering = new[]
        {
            new Regex(@"^第\s*[一二三四五六七八九十百千零〇两]+\s*[章篇节回讲]"),
            new Regex(@"^第\s*\d{1,3}\s*[章篇节回讲]"),
            new Regex(@"^\d{1,3}(\.\d+){0,3}[.．]?\s"),          // 1.1 / 1.1.2 / 1.1.2.3
            new Regex(@"^\d{1,3}[、）)]"),                        // 1、 1）
            new Regex(@"^\(\d{1,3}\)"),                               // (1)
            new Regex(@"^[A-Z]\.\d+([.．]\d+)*[.．]?\s"),           // A.5.2（附录常见：字母+点+数字）
            new Regex(@"^(Chapter|Section|Part|Appendix)\s+\d+", RegexOptions.IgnoreCase),
            new Regex(@"^附录\s*[A-Z0-9一二三四五六七八九十]+"),
            new Regex(@"^[一二三四五六七八九十]{1,3}[、.．]"),
        };

        /// <summary>
        /// 页眉/页脚剔除（本页高度比例判定）。
        /// 规则：按「Trim 后的文本 + 行首所在带宽（Box.Top / (本页高 × <see cref="RunningHeaderBandFrac"/>)）」归簇，
        /// 出现页数 ≥ max(<see cref="RunningHeaderMinPages"/>, 文档页数 × <see cref="RunningHeaderPageShare"/>) 的簇视为重复页眉/页脚并剔除。
        /// 短文档 / PageH 未知的行 → 不剔除。返回新表而不改 <paramref name="lines"/>。
        /// </summary>
        /// <param name="removed">剔除条数，供日志「剔除重复页眉/页脚 N 条行」与复检。</param>
        public static List<OutlineTextLine> FilterRunningHeaders(IList<OutlineTextLine> lines, out int removed)
        {
            removed = 0;
            if (lines == null || lines.Count == 0) return new List<OutlineTextLine>();
            int pageCount = 0;
            foreach (var l in lines)
                if (l != null && l.Page + 1 > pageCount) pageCount = l.Page + 1;
            // Example: 20 pages give max(3, ceil(6)) = 6 pages needed; with fewer than 3 pages
            // need is 3 and the early return below always applies.
            int need = System.Math.Max(RunningHeaderMinPages,
                (int)System.Math.Ceiling(pageCount * RunningHeaderPageShare));
            if (pageCount <= 0 || pageCount < need)
                return new List<OutlineTextLine>(lines);

            // 第一轮：统计同一文本落在同一行首 5% 带宽时出现的页集合。
            var byTextBand = new Dictionary<string, HashSet<int>>();
            foreach (var l in lines)
            {
                if (l == null || string.IsNullOrWhiteSpace(l.Text)) continue;
                if (l.PageH <= 0) continue;
                // Bands are 5% of this line's page height: with PageH 800 a band is 40 units, so
                // Box.Top 30 falls in band 0 and 770 in band 19.
                int band = (int)System.Math.Floor(l.Box.Top / (l.PageH * RunningHeaderBandFrac));
                string key = l.Text.Trim() + "\u0001" + band;
                HashSet<int> pages;
                if (!byTextBand.TryGetValue(key, out pages))
                {
                    pages = new HashSet<int>();
                    byTextBand[key] = pages;
                }
                // A set of page numbers is used, so a text that repeats several times on one page
                // still counts as one page.
                pages.Add(l.Page);
            }
            // 满足「页数 ≥ need」的簇是候选页眉页脚。
            var dropKeys = new HashSet<string>();
            foreach (var kv in byTextBand)
                if (kv.Value.Count >= need) dropKeys.Add(kv.Key);
            if (dropKeys.Count == 0)
                return new List<OutlineTextLine>(lines);
            // 按每行本页高度换算带宽，逐行剔除命中的簇。
            var result = new List<OutlineTextLine>(lines.Count);
            foreach (var l in lines)
            {
                // Null, blank and unknown-height lines cannot be keyed; they pass through
                // unchanged, null entries included.
                if (l == null || string.IsNullOrWhiteSpace(l.Text) || l.PageH <= 0) { result.Add(l); continue; }
                // The band is recomputed the same way as in the first pass, so every line in a
                // dropped cluster, on any page, is removed.
                int band = (int)System.Math.Floor(l.Box.Top / (l.PageH * RunningHeaderBandFrac));
                if (dropKeys.Contains(l.Text.Trim() + "\u0001" + band))
                {
                    removed++;
                    continue;
                }
                result.Add(l);
            }
            return result;
        }

        /// <summary>
        /// 构建一张按阅读顺序的标题列表（<see cref="OutlineHeading"/>，最终层级 1 = 最大）。
        /// 算法：
        ///   1. 估算文档正文字号（<see cref="BodySize"/>）。
        ///   2. 遍历 <paramref name="lines"/>，用 IsHeading 判定候选；同页同文本只取第一条，最多 <see cref="MaxHeadings"/> 条。
        ///   3. 候选标题按字号收敛成 1..<paramref name="maxLevels"/> 档：字号降序，比上一档小于 85% 才开新档。
        ///   4. 按 (Page, ViewTop, Left) 排序；调用方再写入 outline。
        /// </summary>
        public static List<OutlineHeading> Extract(IList<OutlineTextLine> lines, int maxLevels = 3)
        {
            int truncated;
            // The truncation count is discarded here; callers that need it use ExtractWithReport.
            return ExtractWithReport(lines, maxLevels, out truncated);
        }

        /// <summary>
        /// <see cref="Extract"/> 的带截断报告版（返回截断条数），供调用方记录「行数超阈值 N 条已截断」。
        /// </summary>
        public static List<OutlineHeading> ExtractWithReport(IList<OutlineTextLine> lines, int maxLevels, out int truncatedByCap)
        {
            truncatedByCap = 0;
            var result = new List<OutlineHeading>();
            if (lines == null || lines.Count == 0) return result;
            // A maxLevels below 1 is raised to 1, so every heading then gets level 1.
            if (maxLevels < 1) maxLevels = 1;
            double body = BodySize(lines);
            if (body <= 0) return result;

            // 1. 标记候选
            var candidates = new List<OutlineHeading>();
            // The first pass only collects distinct page-and-text keys, so the cap below can be
            // measured against the number of unique candidates.
            var cand = new HashSet<string>();
            foreach (var l in lines)
            {
                if (!IsHeading(l, body)) continue;
                string t = l.Text.Trim();
                cand.Add(l.Page + "\u0001" + t);
            }
            if (cand.Count == 0) return result;

            // Example: 2,150 distinct candidates report 150 truncated.
            truncatedByCap = System.Math.Max(0, cand.Count - MaxHeadings);
            foreach (var l in lines)
            {
                if (candidates.Count >= MaxHeadings) break;
                if (!IsHeading(l, body)) continue;
                string t = l.Text.Trim();
                // Remove succeeds only the first time a key is met, so later lines with the same
                // trimmed text on the same page are skipped and the first one in input order is
                // kept.
                if (!cand.Remove(l.Page + "\u0001" + t)) continue;
                candidates.Add(new OutlineHeading
                {
                    Title = t,
                    Page = l.Page,
                    Top = l.TopUser,
                    LeftUser = l.LeftUser,
                    Size = l.Size,
                    ViewTop = l.Box.Top,
                    Left = l.Box.Left,
                });
            }
            if (candidates.Count == 0) return result;

            // 2. 字号收敛成按较大字号排序的 distinct 列表，映射成 1..maxLevels。
            var dist = new List<double>();
            foreach (double s in System.Linq.Enumerable.OrderByDescending(
                System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(candidates, c => c.Size)), s => s))
            {
                // A distinct size opens a new level only when it is below 85% of the last level's
                // size. Example with maxLevels 3 and sizes 24, 22, 18, 16, 14: 22 ≥ 20.4 joins 24,
                // 18 opens a level, 16 ≥ 15.3 joins it, 14 opens the third, giving [24, 18, 14].
                if (dist.Count == 0 || s < dist[dist.Count - 1] * 0.85) dist.Add(s);
                if (dist.Count >= maxLevels) break;
            }

            foreach (var c in candidates)
            {
                // A size that matches no level falls to the lowest level; with [24, 18, 14], size
                // 22 gets level 1, 16 gets level 2, and 11 gets level 3 by default.
                int level = dist.Count;
                for (int i = 0; i < dist.Count; i++)
                {
                    if (c.Size >= dist[i] * 0.85) { level = i + 1; break; }
                }
                c.Level = System.Math.Min(System.Math.Max(level, 1), maxLevels);
                result.Add(c);
            }
            // View coordinates grow downward, so ascending ViewTop means top-to-bottom within a
            // page, with Left breaking ties on the same line.
            result.Sort((a, b) =>
            {
                if (a.Page != b.Page) return a.Page.CompareTo(b.Page);
                int cmp = a.ViewTop.CompareTo(b.ViewTop);
                if (cmp != 0) return cmp;
                return a.Left.CompareTo(b.Left);
            });
            return result;
        }
    }
}
