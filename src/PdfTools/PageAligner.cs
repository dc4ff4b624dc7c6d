/*
 * Pairs each element of an old page (A) with an element of a new page (B), either by a fixed index
 * offset or by content. Content alignment runs in stages that share MapB and claimedB. Elements
 * whose size-plus-text key occurs exactly once on each page become anchors. Each span between
 * consecutive anchors is aligned with Needleman–Wunsch, and anything still unpaired is matched
 * greedily by similarity as a move. Pairs that break B order are then also recorded as moves, and
 * the unmatched counts set a low-confidence flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PdfTools
{
    // ==================================================================================
    // 全頁內容對應：文字錨點 + 錨點間 Needleman–Wunsch + 搬動追蹤，
    // 把舊版物件對到新版物件；未對上的物件即為新增/刪除。
    // ==================================================================================
    internal static class PageAligner
    {
        internal const int MinTextChars = 8;
        /// <summary>
        /// Side length of the square gray grid; only a Gray array of exactly 24×24 = 576 cells gets
        /// an ink bounding box in BuildSignatures.
        /// </summary>
        internal const int GrayCells = 24;
        /// <summary>
        /// Lowest similarity for a pair to be accepted inside a gap; image pairs use the stricter
        /// MinPairSimGray instead.
        /// </summary>
        internal const double MinPairSim = 0.6;
        internal const double MinPairSimGray = 0.72;
        // NW 缺填（刪除/新增）懲罰
        internal const double GapPenalty = 0.6;
        /// <summary>
        /// For example, a 600×500 gap needs 300000 cells, so AlignGap skips NW for it and pairs
        /// elements by position.
        /// </summary>
        internal const int GapCellBudget = 250000; // 單一 NW 格子數上限
        // 兩版搬動配對的追蹤相似度門檻（灰塊版 0.8）
        internal const double MoveSim = 0.86;
        internal const double MoveSimGray = 0.8;
        // 空白格：peak ≤ BlankMaxInk、total ≤ BlankMaxTotalInk
        internal const int BlankMaxInk = 16;
        internal const int BlankMaxTotalInk = 1200;
        /// <summary>
        /// Only the first BigramCap+1 characters of a text contribute bigrams.
        /// </summary>
        internal const int BigramCap = 256;

        /// <summary>
        /// One page object: it counts as text when Text is non-empty, and otherwise it is compared
        /// through Gray when that is present.
        /// </summary>
        internal sealed class PageElement
        {
            public double Width;
            public double Height;
            public string Text;
            /// <summary>
            /// Compared as sets, so repeated bigram codes do not raise a score.
            /// </summary>
            public int[] Bigrams;
            public byte[] Gray;
        }

        /// <summary>
        /// Output of one page alignment; Moved holds pairs found by the greedy similarity stage
        /// plus pairs whose B order disagrees with A order.
        /// </summary>
        internal sealed class AlignmentResult
        {
            // MapB[i]：A 物件 i 對到的 B 物件索引（−1 表示無對應）
            public int[] MapB;
            public int Anchored; // 錨點列數
            /// <summary>
            /// Set when UnmappedA+UnmappedB exceeds max(2, (aN+bN)/10); with 30 elements on each
            /// page that means more than 6.
            /// </summary>
            public bool LowConfidence;
            public int UnmappedA, UnmappedB; // 搬動後仍無對應的物件（A 側＝刪除、B 側＝新增）
            public List<(int A, int B)> Moved = new List<(int, int)>();
        }
        /// <summary>
        /// Per-element data for the move stage, built once so sorting, deduplication and ink totals
        /// are not redone for every candidate pair.
        /// </summary>
        private sealed class ElementSignature
        {
            public bool IsText;
            /// <summary>
            /// Ascending distinct bigrams; only the first Count entries are meaningful.
            /// </summary>
            public int[] Sorted;
            public int Count;
            public byte[] Gray;
            public int GrayLen;
            public bool Blank;
            public long TotalInk;
            /// <summary>
            /// Ink bounding box in grid cells; for non-square grids it spans everything, so the
            /// overlap test always passes.
            /// </summary>
            public int RowStart, ColStart, RowEnd, ColEnd;
        }

        // ------------------------------------------------------------------
        // 單頁配對：依模式選擇不對應、固定位移或全頁內容對應。
        // ------------------------------------------------------------------
        internal static AlignmentResult SelectMapping(
            int aN, int bN,
            PageMapMode aT, int offB,
            PageElement[] aO, PageElement[] bO)
        {
            // None yields null rather than an empty result, so callers must handle a missing
            // mapping.
            if (aT == PageMapMode.None)
                return null;
            if (aT == PageMapMode.Offset)
            {
                var m = new AlignmentResult { MapB = OffsetIndexes(aN, bN, offB) };
                CountUnmapped(m, aN, bN);
                return m;
            }
            // Any other mode falls through to content alignment; aN, bN and offB are not used on
            // this path.
            return ComputeMapping(aO, bO);
        }

        /// <summary>
        /// Maps A index i to i+off when that lies in [0, bCount), else to -1; n=3, bCount=3, off=1
        /// gives [1, 2, -1]. Negative counts act as zero.
        /// </summary>
        internal static int[] OffsetIndexes(int n, int bCount, int off)
        {
            var a = new int[System.Math.Max(0, n)];
            for (int i = 0; i < a.Length; i++)
            {
                int j = i + off;
                a[i] = j >= 0 && j < System.Math.Max(0, bCount) ? j : -1;
            }
            return a;
        }

        // 去掉落在已對應範圍之外的 B 候選（A 側前後仍有物件時），回傳保留者
        internal static List<int> TrimOutsideAnchors(IList<int> aIdx, int[] mapB, int aN, IList<int> bIdx, out int trimmed)
        {
            trimmed = 0;
            var kept = new List<int>();
            if (aIdx == null || aIdx.Count == 0 || bIdx == null || bIdx.Count == 0) return kept;
            if (mapB == null) { kept.AddRange(bIdx); return kept; }
            // lo..hi becomes the B range the listed A elements already map to, and aLo..aHi the
            // span of those A indices.
            int lo = int.MaxValue, hi = -1, aLo = int.MaxValue, aHi = -1;
            foreach (int i in aIdx)
            {
                if (i < aLo) aLo = i;
                if (i > aHi) aHi = i;
                int j = i >= 0 && i < mapB.Length ? mapB[i] : -1;
                if (j >= 0) { if (j < lo) lo = j; if (j > hi) hi = j; }
            }
            // Candidates below lo are dropped only if A has elements before the group, and
            // candidates above hi only if A has elements after it. If none of aIdx is mapped, lo
            // stays int.MaxValue and hi stays -1, so every candidate is trimmed whenever either
            // flag is set.
            bool hasBefore = aLo > 0, hasAfter = aN > 0 && aHi < aN - 1;
            foreach (int j in bIdx)
            {
                if (hasBefore && j < lo) trimmed++;
                else if (hasAfter && j > hi) trimmed++;
                else kept.Add(j);
            }
            return kept;
        }

        // 內容錨點 + NW + 搬動追蹤 + 未對應物件統計。
        // 回傳的 MapB 長度 = 物件數(a)、對應值 = 索引或 -1。
        internal static AlignmentResult ComputeMapping(PageElement[] a, PageElement[] b)
        {
            // Null arrays count as empty; if either side is empty, every element is unmatched and
            // no stage runs.
            int aN = a != null ? a.Length : 0, bN = b != null ? b.Length : 0;
            var o = new AlignmentResult { MapB = new int[aN] };
            for (int i = 0; i < aN; i++) o.MapB[i] = -1;
            if (aN == 0 || bN == 0) { CountUnmapped(o, aN, bN); return o; }
            var claimedB = new bool[bN];
            // ----- 錨點：文字內容全域唯一（在兩版各出現且只出現 1 次）。-----
            string[] ka = new string[aN], kb = new string[bN];
            // firstB keeps the first B index per key, so a key that is unique in B resolves to its
            // only position.
            var cntA = new Dictionary<string, int>();
            var cntB = new Dictionary<string, int>();
            var firstB = new Dictionary<string, int>();
            for (int i = 0; i < aN; i++)
            {
                string k = ka[i] = AnchorKey(a != null ? a[i] : null);
                if (k != null) { cntA.TryGetValue(k, out int c); cntA[k] = c + 1; }
            }
            for (int j = 0; j < bN; j++)
            {
                string k = kb[j] = AnchorKey(b != null ? b[j] : null);
                if (k != null) { cntB.TryGetValue(k, out int c); cntB[k] = c + 1; if (!firstB.ContainsKey(k)) firstB[k] = j; }
            }
            var seeds = new List<(int I, int J)>();
            var usedText = new HashSet<string>();
            for (int i = 0; i < aN; i++)
            {
                string k = ka[i];
                // A key anchors only if it occurs exactly once in A and exactly once in B; a
                // heading that appears twice in B never anchors, even if it is unique in A.
                if (k == null || !firstB.TryGetValue(k, out int j) || cntA[k] != 1 || b[j] == null) continue;
                if (!usedText.Add(k) || !cntB.TryGetValue(k, out int bc) || bc != 1) continue; // 確保 token 唯一
                seeds.Add((i, j));
            }
            // The J values need not increase. When two anchors cross in B, the gap between them
            // gets an empty or negative B range, and AlignGap leaves that gap unaligned.
            seeds.Sort((x, y) => x.I.CompareTo(y.I)); // 依 I 遞增排序
            foreach (var (i, j) in seeds) { o.MapB[i] = j; claimedB[j] = true; }
            o.Anchored = seeds.Count;
            // ----- 錨點之間的間隔做 Needleman-Wunsch。-----
            int anchorI = -1, anchorJ = -1;
            // Runs seeds.Count+1 times. The last pass aligns the tail after the final anchor up to
            // aN and bN, and with no anchors the single pass covers both whole pages.
            for (int s = 0; s <= seeds.Count; s++)
            {
                int eI = s < seeds.Count ? seeds[s].I : aN, eJ = s < seeds.Count ? seeds[s].J : bN;
                AlignGap(a, b, anchorI + 1, eI, anchorJ + 1, eJ, o.MapB, claimedB);
                if (s < seeds.Count) { anchorI = seeds[s].I; anchorJ = seeds[s].J; }
            }
            // ----- 搬動追蹤：剩餘未對應物件依相似度由高到低貪婪配對。-----
            var unmatchedA = new List<int>();
            var unmatchedB = new List<int>();
            for (int i = 0; i < aN; i++) if (o.MapB[i] < 0) unmatchedA.Add(i);
            for (int j = 0; j < bN; j++) if (!claimedB[j]) unmatchedB.Add(j);
            // Only leftovers from the anchor and gap stages take part, so the cost is quadratic in
            // the unmatched counts, not in page size.
            if (unmatchedA.Count > 0 && unmatchedB.Count > 0)
            {
                var ga = BuildSignatures(a, unmatchedA);
                var gb = BuildSignatures(b, unmatchedB);
                var cand = new List<(double S, int I, int J)>();
                for (int x = 0; x < unmatchedA.Count; x++)
                {
                    int i = unmatchedA[x];
                    var ai = ga[x];
                    for (int y = 0; y < unmatchedB.Count; y++)
                    {
                        int j = unmatchedB[y];
                        var bj = gb[y];
                        double th = MoveThreshold(a[i], b[j]);
                        double sc;
                        if (ai.IsText && bj.IsText)
                        {
                            // Identical text scores 1 even when neither element has bigrams.
                            if (a[i].Text == b[j].Text) sc = 1;
                            else
                            {
                                int na = ai.Count, nb = bj.Count;
                                if (na == 0 || nb == 0) continue;
                                int mn = System.Math.Min(na, nb), mx = System.Math.Max(na, nb);
                                // Jaccard can be at most the ratio of the two set sizes. For
                                // example, 10 against 20 distinct bigrams (0.5) can never reach
                                // 0.86, so the pair is skipped before counting the intersection.
                                if ((double)mn / mx < th) continue; // 數量比已低於門檻就剪枝
                                int cm = SortedIntersectionCount(ai.Sorted, na, bj.Sorted, nb);
                                // With 12 and 14 distinct bigrams and 11 shared, the score is
                                // 11/15 ≈ 0.73, which is below the move threshold.
                                sc = (double)cm / (na + nb - cm);
                            }
                        }
                        else
                        {
                            // Text never pairs with an image, and images of different grid sizes
                            // are not compared.
                            if (ai.IsText || bj.IsText || ai.Gray == null || bj.Gray == null || ai.GrayLen != bj.GrayLen) continue;
                            if (ai.Blank && bj.Blank) { sc = 1; }
                            else
                            {
                                // Blank cases are settled before this test because a blank square
                                // block keeps its initial box values (r0 = int.MaxValue, r1 = -1).
                                if (ai.Blank || bj.Blank || ai.RowStart > bj.RowEnd || bj.RowStart > ai.RowEnd || ai.ColStart > bj.ColEnd || bj.ColStart > ai.ColEnd) continue;
                                long l1 = System.Math.Min(ai.TotalInk, bj.TotalInk), l2 = System.Math.Max(ai.TotalInk, bj.TotalInk);
                                // The per-cell min/max sums cannot exceed the ratio of ink totals,
                                // so low ratios are pruned early; Math.Max(1, …) avoids dividing
                                // by zero.
                                if ((double)l1 / Math.Max(1, l2) < th) continue;
                                sc = GrayscaleSimilarity(a[i].Gray, b[j].Gray);
                            }
                        }
                        if (sc >= th) cand.Add((sc, i, j));
                    }
                }
                // Highest scores come first; List.Sort is not stable, so the order among equal
                // scores is not fixed.
                cand.Sort((x, y) => y.S.CompareTo(x.S));
                var used = new HashSet<int>();
                var usedJ = new HashSet<int>();
                // Greedy one-to-one matching: a candidate is skipped once either its A or its B
                // index has been taken by a higher-scoring pair.
                foreach (var (_, i, j) in cand)
                {
                    if (used.Contains(i) || usedJ.Contains(j)) continue;
                    used.Add(i); usedJ.Add(j); o.MapB[i] = j; claimedB[j] = true; o.Moved.Add((i, j));
                }
            }
            // Runs on the final MapB, after the greedy move pairs have been added.
            MarkOutOfOrderMoves(o);
            CountUnmapped(o, aN, bN);
            o.LowConfidence = o.UnmappedA + o.UnmappedB > System.Math.Max(2, (aN + bN) / 10);
            return o;
        }

        // 文字內容 key：尺寸（半點精度）+ 文字；非文字物件回傳 null
        private static string AnchorKey(PageElement o)
        {
            if (o == null || string.IsNullOrEmpty(o.Text)) return null;
            // Doubling and rounding away from zero compares sizes at half-point resolution: 10.26
            // becomes 21 and 10.2 becomes 20. Equal text at different sizes therefore gets
            // different keys.
            return Math.Round(o.Width * 2, MidpointRounding.AwayFromZero) + "|" + Math.Round(o.Height * 2, MidpointRounding.AwayFromZero) + "|" + o.Text;
        }

        // 搬動追蹤用的物件摘要：文字取排序去重的 bigram，灰塊取總墨量、空白判定與墨跡範圍
        private static ElementSignature[] BuildSignatures(PageElement[] o, List<int> ids)
        {
            var ar = new ElementSignature[ids.Count];
            for (int t = 0; t < ids.Count; t++)
            {
                var e = o[ids[t]];
                var k = new ElementSignature();
                if (e != null && !string.IsNullOrEmpty(e.Text))
                {
                    k.IsText = true;
                    var bg = e.Bigrams;
                    if (bg != null && bg.Length > 0)
                    {
                        var s = (int[])bg.Clone(); Array.Sort(s);
                        // Deduplicates in place: c is the write position, so [3,3,5,7,7] becomes
                        // [3,5,7,…] with Count 3, and the rest of the array is left as it was.
                        int c = 1; for (int z = 1; z < s.Length; z++) if (s[z] != s[c - 1]) s[c++] = s[z];
                        k.Sorted = s; k.Count = c;
                    }
                }
                else if (e != null && e.Gray != null)
                {
                    k.Gray = e.Gray; k.GrayLen = e.Gray.Length;
                    // Background is the block's median gray; each cell's ink is how much darker
                    // than that median it is, and lighter cells contribute nothing.
                    byte fg = MedianGray(e.Gray); long tot = 0; int pk = 0;
                    bool square = e.Gray.Length == GrayCells * GrayCells; // 24×24 格
                    int r0 = int.MaxValue, c0 = int.MaxValue, r1 = -1, c1 = -1;
                    for (int u = 0; u < e.Gray.Length; u++)
                    {
                        int d = fg - e.Gray[u]; if (d < 0) d = 0;
                        if (d > 0)
                        {
                            // Cell u sits at row u / 24 and column u % 24; only cells with ink
                            // widen the box.
                            if (square) { int r = u / GrayCells, c = u % GrayCells; if (r < r0) r0 = r; if (r > r1) r1 = r; if (c < c0) c0 = c; if (c > c1) c1 = c; }
                            if (d > pk) pk = d;
                        }
                        tot += d;
                    }
                    // A square block with no ink keeps its empty box, but its peak and total are
                    // then 0, so it is always blank.
                    k.TotalInk = tot; k.Blank = pk <= BlankMaxInk && tot <= BlankMaxTotalInk;
                    if (square) { k.RowStart = r0; k.ColStart = c0; k.RowEnd = r1; k.ColEnd = c1; }
                    else { k.RowStart = 0; k.ColStart = 0; k.RowEnd = int.MaxValue / 2; k.ColEnd = int.MaxValue / 2; }
                }
                ar[t] = k;
            }
            return ar;
        }

        // 兩個已排序陣列的交集大小
        private static int SortedIntersectionCount(int[] s1, int n1, int[] s2, int n2)
        {
            // Merge walk over two ascending arrays that advances the smaller side; each shared
            // value counts once when the inputs are distinct.
            int i = 0, j = 0, c = 0;
            while (i < n1 && j < n2)
            {
                if (s1[i] < s2[j]) i++;
                else if (s1[i] > s2[j]) j++;
                else { c++; i++; j++; }
            }
            return c;
        }

        // 不在最長遞增序列上的對應（順序錯位）也記為搬動
        private static void MarkOutOfOrderMoves(AlignmentResult m)
        {
            // Pairs are listed in A order, and the longest strictly increasing run of their B
            // values serves as the in-order backbone.
            if (m?.MapB == null) return;
            var pairs = new List<(int A, int B)>();
            for (int i = 0; i < m.MapB.Length; i++) if (m.MapB[i] >= 0) pairs.Add((i, m.MapB[i]));
            if (pairs.Count < 2) return;
            int n = pairs.Count;
            var tails = new List<int>();
            var prev = new int[n];
            for (int k = 0; k < n; k++)
            {
                int v = pairs[k].B, lo = 0, hi = tails.Count;
                // Binary search for the first tail whose B is not below v, so an equal B replaces
                // a tail instead of extending it and the run stays strictly increasing.
                while (lo < hi) { int mid = (lo + hi) / 2; if (pairs[tails[mid]].B < v) lo = mid + 1; else hi = mid; }
                prev[k] = lo > 0 ? tails[lo - 1] : -1;
                if (lo == tails.Count) tails.Add(k); else tails[lo] = k;
            }
            var inOrder = new HashSet<int>();
            // Walks prev links back from the end of the longest run. For B values [0, 2, 1, 3] the
            // run is 0, 1, 3, so the pair with B = 2 is added as moved.
            for (int k = tails[tails.Count - 1]; k >= 0; k = prev[k]) inOrder.Add(k);
            // Pairs already recorded by the greedy stage are not added twice.
            var moved = new HashSet<int>(m.Moved.Select(t => t.A));
            for (int k = 0; k < n; k++)
                if (!inOrder.Contains(k) && !moved.Contains(pairs[k].A)) m.Moved.Add(pairs[k]);
        }

        // 錨點之間的一段做 NW；格子數超過上限時退回逐位置配對
        private static void AlignGap(PageElement[] a, PageElement[] b, int aLo, int aHi, int bLo, int bHi, int[] mapB, bool[] claimedB)
        {
            // Works on the half-open ranges [aLo, aHi) and [bLo, bHi); empty or negative ranges do
            // nothing.
            int n = aHi - aLo, m = bHi - bLo;
            if (n <= 0 || m <= 0 || a == null || b == null) return;
            if ((long)n * m > GapCellBudget)
            {
                // The fallback pairs the t-th element of each range when they are similar enough,
                // with no insertions or deletions.
                for (int k = System.Math.Min(n, m), t = 0; t < k; t++)
                    if (ElementSimilarity(a[aLo + t], b[bLo + t]) >= MinPairSimilarity(a[aLo + t], b[bLo + t])) { mapB[aLo + t] = bLo + t; claimedB[bLo + t] = true; }
                return;
            }
            int w = m + 1;
            var sc = new double[(n + 1) * w];
            var bt = new byte[(n + 1) * w]; // 0 對上 1 刪 2 插
            // The first column and first row hold the cost of deleting or inserting every element
            // up to that point, at -0.6 each.
            for (int i = 1; i <= n; i++) { sc[i * w] = sc[(i - 1) * w] - GapPenalty; bt[i * w] = 1; }
            for (int j = 1; j <= m; j++) { sc[j] = sc[j - 1] - GapPenalty; bt[j] = 2; }
            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    int p = i * w + j;
                    double best = double.NegativeInfinity; byte bb = 1;
                    double s = ElementSimilarity(a[aLo + i - 1], b[bLo + j - 1]);
                    // A diagonal step is allowed only when the pair meets its minimum similarity,
                    // and it scores that similarity. A single pair at 0.65 therefore scores +0.65,
                    // against -1.2 for deleting one element and inserting the other.
                    if (s >= MinPairSimilarity(a[aLo + i - 1], b[bLo + j - 1])) { double v = sc[p - w - 1] + s; if (v > best) { best = v; bb = 0; } }
                    double del = sc[p - w] - GapPenalty; if (del > best) { best = del; bb = 1; }
                    // Comparisons are strict, so on equal scores a match wins over a deletion, and
                    // a deletion wins over an insertion.
                    double ins = sc[p - 1] - GapPenalty; if (ins > best) { best = ins; bb = 2; }
                    sc[p] = best; bt[p] = bb;
                }
            }
            // Traceback starts at the bottom-right cell; along the borders the move is forced, so
            // it never reads outside the table.
            int ci = n, cj = m;
            while (ci > 0 || cj > 0)
            {
                int p = ci * w + cj;
                byte op = ci == 0 ? (byte)2 : cj == 0 ? (byte)1 : bt[p];
                // Decrementing first makes ci and cj index the two elements that were paired.
                if (op == 0) { ci--; cj--; mapB[aLo + ci] = bLo + cj; claimedB[bLo + cj] = true; }
                else if (op == 1) ci--;
                else cj--;
            }
        }

        // 統計未對應物件數
        private static void CountUnmapped(AlignmentResult m, int aN, int bN)
        {
            // With no MapB, no A element counts as unmatched, and B's surplus over A does.
            if (m?.MapB == null) { if (m != null) { m.UnmappedA = 0; m.UnmappedB = System.Math.Max(0, bN - aN); } return; }
            var claimed = new bool[System.Math.Max(0, bN)];
            // Out-of-range values mark no B element as claimed, but they still count as mapped on
            // the A side.
            for (int j = 0; j < m.MapB.Length; j++) if (m.MapB[j] >= 0 && m.MapB[j] < bN) claimed[m.MapB[j]] = true;
            m.UnmappedA = 0; for (int i = 0; i < m.MapB.Length; i++) if (m.MapB[i] < 0) m.UnmappedA++;
            m.UnmappedB = 0; for (int j = 0; j < bN; j++) if (!claimed[j]) m.UnmappedB++;
        }

        // 物件相似度：文字比 bigram，灰塊比灰度
        internal static double ElementSimilarity(PageElement a, PageElement b)
        {
            if (a == null || b == null) return 0;
            bool tx1 = !string.IsNullOrEmpty(a.Text), tx2 = !string.IsNullOrEmpty(b.Text);
            // Text and image never match each other; image pairs need gray arrays of equal length.
            if (tx1 && tx2) return a.Text == b.Text ? 1 : BigramJaccard(a.Bigrams, b.Bigrams);
            if (!tx1 && !tx2 && a.Gray != null && b.Gray != null && a.Gray.Length == b.Gray.Length)
                return GrayscaleSimilarity(a.Gray, b.Gray);
            return 0;
        }

        internal static double MinPairSimilarity(PageElement a, PageElement b)
        {
            // Gray pairs (both without text and both with gray) use 0.72; every other case,
            // including mixed and text pairs, uses 0.6.
            return a != null && b != null && string.IsNullOrEmpty(a.Text) && string.IsNullOrEmpty(b.Text) && a.Gray != null && b.Gray != null ? MinPairSimGray : MinPairSim;
        }

        internal static double MoveThreshold(PageElement a, PageElement b)
        {
            // The move stage uses the same split: 0.8 for gray pairs and 0.86 otherwise.
            return a != null && b != null && string.IsNullOrEmpty(a.Text) && string.IsNullOrEmpty(b.Text) && a.Gray != null && b.Gray != null ? MoveSimGray : MoveSim;
        }

        // 灰度相似度：以中值為背景的墨量 min/max 比；兩者皆空白為 1，僅一方空白為 0
        internal static double GrayscaleSimilarity(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length == 0 || a.Length != b.Length) return 0;
            // Each block uses its own median as background, so a uniform brightness shift does not
            // change the measured ink.
            byte m1 = MedianGray(a), m2 = MedianGray(b);
            long min = 0, max = 0; long tot1 = 0, tot2 = 0;
            int pk1 = 0, pk2 = 0;
            for (int i = 0; i < a.Length; i++)
            {
                int x = m1 - a[i]; if (x < 0) x = 0; int y = m2 - b[i]; if (y < 0) y = 0;
                // This is a weighted Jaccard: per-cell inks [40, 0] and [20, 20] give
                // (20+0)/(40+20) ≈ 0.33.
                min += x < y ? x : y; max += x > y ? x : y;
                tot1 += x; tot2 += y; if (x > pk1) pk1 = x; if (y > pk2) pk2 = y;
            }
            bool blank1 = pk1 <= BlankMaxInk && tot1 <= BlankMaxTotalInk, blank2 = pk2 <= BlankMaxInk && tot2 <= BlankMaxTotalInk;
            if (blank1 && blank2) return 1;
            // One blank and one non-blank block score 0; when both are non-blank, max is positive
            // because each peak exceeds 16.
            if (blank1 != blank2) return 0;
            return max == 0 ? 1 : (double)min / max;
        }

        // 灰度中值
        private static byte MedianGray(byte[] a)
        {
            // Sorts a copy, so the caller's array is left unchanged. For even lengths it takes the
            // upper middle, element 288 of 576, and it needs a non-empty array.
            var c = (byte[])a.Clone(); Array.Sort(c); return c[c.Length / 2];
        }

        // bigram 集合的 Jaccard 相似度
        internal static double BigramJaccard(int[] a, int[] b)
        {
            if (a == null || b == null || a.Length == 0 || b.Length == 0) return 0;
            // Building sets collapses repeated bigrams before counting.
            var sa = new HashSet<int>(a); var sb = new HashSet<int>(b);
            if (sa.Count == 0 || sb.Count == 0) return 0;
            int inter = 0;
            foreach (var t in sa) if (sb.Contains(t)) inter++;
            return (double)inter / (sa.Count + sb.Count - inter);
        }

        // 空白壓成單一空格、轉小寫
        internal static string NormalizeText(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            bool ws = false;
            // Whitespace runs become one space, and leading and trailing whitespace is dropped,
            // because a space is written only before the next non-space character and only once
            // output exists: "  Foo\t\nBar  " becomes "foo bar".
            foreach (var ch0 in s)
            {
                char ch = ch0;
                if (char.IsWhiteSpace(ch)) ws = true;
                else { if (ws && sb.Length > 0) sb.Append(' '); ws = false; sb.Append(char.ToLowerInvariant(ch)); }
            }
            return sb.ToString();
        }

        // 去空格後的字元 bigram（最多 BigramCap 個）
        internal static int[] ComputeBigrams(string s)
        {
            if (string.IsNullOrEmpty(s)) return Array.Empty<int>();
            // Only the space character is removed, so tabs and other whitespace stay in the
            // string.
            var t = s.Replace(" ", "");
            // A single character yields its own code as the only value.
            if (t.Length == 1) return new[] { (int)t[0] };
            int n = Math.Min(t.Length - 1, BigramCap); var bg = new int[n];
            // Because the second character is below 100003, each pair gets its own code as long as
            // c1*100003+c2 fits in an int, which holds for first characters up to code 21473. "ab
            // c" gives two codes, one for "ab" and one for "bc".
            for (int i = 0; i < n; i++) bg[i] = t[i] * 100003 + t[i + 1];
            return bg;
        }
    }
}
