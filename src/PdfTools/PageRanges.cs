/*
 * Converts page-range strings such as "1-3,5" into 0-based page numbers and back again. GetPages
 * and ContainsPage both go through ParseEntry, which caches each successful parse by input string
 * and page count in a small LRU cache guarded by one lock. FormatPages turns 0-based pages back
 * into 1-based text that the parsers accept. ParseSpans is a separate, uncached parse. It returns
 * merged 1-based spans above a cutoff and has no page-count limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PdfTools
{
    // ─────── 打印页范围（「1-3,5,8-10」）───────
    //
    //  * GetPages 把串解析成按页码**升序**的去重页码；解析失败返回 null、不进缓存。
    //  * ContainsPage 判断某一页（0-based）是否落在范围内。
    //  * FormatPages 是反向工具：连续段合并成「a-b」、单页落成「n」。
    internal static class PageRanges
    {
        // 缓存：按 (输入串, 总页数) 成对缓存，最多 CacheCap 条，最久未用的先淘汰。
        private const int CacheCap = 32;
        /// <summary>
        /// One lock guards both Cache and Lru, because every hit, insert or eviction must change
        /// them together.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Each entry keeps its own list node, so a hit can move that node without searching the
        /// list.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> Cache = new Dictionary<string, CacheEntry>(StringComparer.Ordinal);
        /// <summary>
        /// The front holds the least recently used key and the back the most recent.
        /// </summary>
        private static readonly LinkedList<string> Lru = new LinkedList<string>();
        private sealed class ParsedRanges
        {
            public List<int> Pages;   // 升序、去重的 0-based 页码
            /// <summary>
            /// The same HashSet the parse built; Pages is its sorted copy.
            /// </summary>
            public HashSet<int> Set;  // 同一批页码的查询集合
        }
        private sealed class CacheEntry
        {
            public ParsedRanges Parsed;
            public LinkedListNode<string> Node;
        }

        public static List<int> GetPages(string input, int npgs)
        {
            var r = ParseEntry(input, npgs);
            // Returns a fresh copy, so callers cannot change the cached Pages list.
            return r != null ? new List<int>(r.Pages) : null;
        }

        public static bool ContainsPage(string input, int npgs, int page)
        {
            var r = ParseEntry(input, npgs);
            // page is 0-based; invalid or blank input gives false.
            return r != null && r.Set.Contains(page);
        }

        // 内部入口：返回带缓存的解析结果（含 Set）。
        private static ParsedRanges ParseEntry(string input, int npgs)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            // The page count is part of the key because clamping depends on it: "1-3" with 12
            // pages becomes "12\0" + "1-3".
            string key = npgs.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\0" + input;
            lock (Gate)
            {
                if (Cache.TryGetValue(key, out var e))
                {
                    // A hit moves its node to the back, marking it most recent.
                    Lru.Remove(e.Node);
                    Lru.AddLast(e.Node);
                    return e.Parsed;
                }
                var r = ParseUncached(input, npgs);
                // Failed parses are not cached, so an invalid string is parsed again on every
                // call.
                if (r == null) return null;
                var n = Lru.AddLast(key);
                Cache[key] = new CacheEntry { Parsed = r, Node = n };
                // Inserts add one entry at a time, so evicting the single front key keeps the
                // cache at 32.
                if (Cache.Count > CacheCap)
                {
                    string k0 = Lru.First.Value;
                    Lru.RemoveFirst();
                    Cache.Remove(k0);
                }
                return r;
            }
        }

        private static ParsedRanges ParseUncached(string input, int npgs)
        {
            var set = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(input)) return null;
            // A negative page count becomes 0, so ranges add no pages.
            int cap = Math.Max(0, npgs);
            // Splits on ASCII and full-width commas; empty pieces such as in "1,,3" are dropped.
            foreach (var raw in input.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var tok = raw.Trim();
                // Any hyphen takes the range path, so "-3" splits to "" and "3" and "1-2-3" gives
                // three parts; either makes the whole input invalid.
                if (tok.Contains('-'))
                {
                    var ab = tok.Split('-');
                    if (ab.Length != 2 || !int.TryParse(ab[0], out int a) || !int.TryParse(ab[1], out int b)) return null;
                    // "5-2" is read as "2-5".
                    if (a > b) (a, b) = (b, a);
                    // Ranges are clipped to 1..page count: "0-20" with 10 pages adds 0..9. A range
                    // fully outside adds nothing and is not an error.
                    int lo = Math.Max(a, 1), hi = Math.Min(b, cap);
                    for (int p = lo; p <= hi; p++) set.Add(p - 1);
                }
                else
                {
                    if (!int.TryParse(tok, out int p)) return null;
                    // An out-of-range single page is ignored, so an input with only out-of-range
                    // pages gives an empty list, not null; only non-numeric tokens fail.
                    if (p >= 1 && p <= npgs) set.Add(p - 1);
                }
            }
            var list = set.ToList();
            list.Sort();
            return new ParsedRanges { Pages = list, Set = set };
        }

        // 0-based 页码列表 → 可读范围串（连续合并为「a-b」，单独一页为「a」）。
        public static string FormatPages(IEnumerable<int> pages)
        {
            var set = new SortedSet<int>();
            // Null input and negative pages are skipped; the SortedSet also sorts and removes
            // duplicates.
            foreach (int p in pages ?? Enumerable.Empty<int>()) if (p >= 0) set.Add(p);
            if (set.Count == 0) return "";
            var sb = new StringBuilder();
            // start -1 means no segment is open yet. end -2 keeps end + 1 from matching any page.
            // Example: {0,1,2,4} gives "1-3, 5".
            int start = -1, end = -2;
            foreach (int p in set)
            {
                if (start < 0) start = p;
                else if (p != end + 1)
                {
                    AppendSeg(sb, start, end);
                    start = p;
                }
                end = p;
            }
            AppendSeg(sb, start, end);
            return sb.ToString();
        }

        private static void AppendSeg(StringBuilder sb, int a, int b)
        {
            // Segments are joined with ", "; the parsers trim tokens, so the output parses back.
            if (sb.Length > 0) sb.Append(", ");
            // Converts back to 1-based numbering.
            if (a == b) sb.Append((a + 1).ToString(CultureInfo.InvariantCulture));
            else sb.Append((a + 1).ToString(CultureInfo.InvariantCulture)).Append('-').Append((b + 1).ToString(CultureInfo.InvariantCulture));
        }

        // 解析出的范围区间（1-based，[lo, hi] 闭区间，升序、相邻或交叠的合并），
        // 只保留大于 after 的页码。与 GetPages 共用同一串语法（中英文逗号、反序自动交换、
        // 完全非法返回空列表）。
        public static List<(int Lo, int Hi)> ParseSpans(string input, int after)
        {
            var iv = new List<(int Lo, int Hi)>();
            if (string.IsNullOrWhiteSpace(input)) return iv;
            // A negative cutoff is treated as 0.
            int floor = Math.Max(0, after);
            foreach (var raw in input.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var tok = raw.Trim();
                if (tok.Contains('-'))
                {
                    var ab = tok.Split('-');
                    // Any bad token discards everything and returns an empty list, the same result
                    // as blank input.
                    if (ab.Length != 2 || !int.TryParse(ab[0], out int a) || !int.TryParse(ab[1], out int b)) return new List<(int, int)>();
                    if (a > b) (a, b) = (b, a);
                    // The start is raised above the cutoff and to at least 1. "2-8" with after 4
                    // gives (5, 8), and "1-3" with after 4 is dropped.
                    int lo = Math.Max(Math.Max(a, 1), floor + 1);
                    if (b >= lo) iv.Add((lo, b));
                }
                else
                {
                    if (!int.TryParse(tok, out int p)) return new List<(int, int)>();
                    if (p > floor && p >= 1) iv.Add((p, p));
                }
            }
            iv.Sort((x, y) => x.Lo.CompareTo(y.Lo));
            var merged = new List<(int Lo, int Hi)>();
            foreach (var r in iv)
            {
                // Spans that overlap or touch are merged: (1,3) and (4,6) become (1,6). Max keeps
                // a contained span from shrinking the end: (1,5) and (2,3) stay (1,5).
                if (merged.Count > 0 && r.Lo <= merged[merged.Count - 1].Hi + 1)
                {
                    var last = merged[merged.Count - 1];
                    merged[merged.Count - 1] = (last.Lo, Math.Max(last.Hi, r.Hi));
                }
                else merged.Add(r);
            }
            return merged;
        }
    }
}
