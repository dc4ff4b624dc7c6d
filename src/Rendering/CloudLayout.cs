/*
 * Groups non-identical diff items into rectangular clouds per page and writes a CSV listing of the
 * items. BuildClouds filters the items and gives each page that has whole-page items one
 * page-sized cloud. It sends the remaining boxes through ClusterOnePage, a top-to-bottom sweep
 * that uses a min-heap and horizontal grid buckets so that boxes within the gap merge. Each
 * cluster box is then padded, widened to a minimum side and intersected with the printable area,
 * and per-page and overall caps drop the surplus. ExportCsv reads a CloudResult to label each item
 * row with the 1-based serial of its cloud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Licensing;
using PdfTools;
using static TelraNia.Localizer;

namespace Rendering
{
    /// <summary>
    /// 差异云线聚类：按 item.Page 分页，把差异项的框聚成云线，并导出差异清单 CSV。
    ///
    /// 算法：padded(MergeGapPt) bbox 接触即合并（网格桶 + 最小堆扫描）→
    /// 每簇取 union bbox → pad(3pt) 并补足最小边长 → 裁进可印区。
    /// </summary>
    internal static class CloudLayout
    {
        /// <summary>合并间距（pt）：两框扩张后相交即合并为同一云线。</summary>
        internal const double MergeGapPt = 12.0;
        /// <summary>最终云线最小边长（pt）。</summary>
        internal const double MinSidePt = 28.0;
        /// <summary>生成时外扩（pt）后再裁进可打印区。</summary>
        internal const double PadPt = 3.0;
        /// <summary>可印区边距（pt）。</summary>
        internal const double PageInsetPt = 2.0;
        /// <summary>单页最多云线数。</summary>
        internal const int MaxCloudsPerPage = 200;
        /// <summary>导出最多合计云线数。</summary>
        internal const int MaxCloudsTotal = 1200;

        /// <summary>
        /// Bucket width for ClusterOnePage's horizontal grid. A box spanning x 10 to 140 with gap
        /// 12 covers floor(-2/64)=-1 through floor(152/64)=2, so it is listed in four buckets.
        /// </summary>
        private const double CellSizePt = 64.0;

        /// <summary>
        /// 把差异项按页聚成带框的云线（纯几何，不触 UI / 文件系统）。
        /// pageSizesMm：按页号索引的页面尺寸。
        /// 不改任一入参。
        /// </summary>
        internal static CloudResult BuildClouds(
            IReadOnlyList<DiffItem> items,
            IReadOnlyList<Size> pageSizesMm)
        {
            var res = new CloudResult();
            // Null or empty input returns a result with no clouds and every counter at zero.
            if (items == null || items.Count == 0) return res;

            // 非 identical 的有页项纳入；identical 不画云线。
            // 按 item.Page 分组。
            var wholeByPage = new Dictionary<int, List<int>>(); // 需整页云
            // These maps hold indices into items rather than the items, so every Cloud.Items entry
            // points back into the caller's list.
            var geoByPage = new Dictionary<int, List<int>>();   // 参与聚类的项下标
            var boxOf = new Dictionary<int, Rect>();            // index → 有效几何 bbox

            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it == null || it.Kind == DiffKind.Identical) continue;
                var psize = PageSizeMm(pageSizesMm, it.Page);
                // An item whose page index falls outside pageSizesMm, or whose size is not
                // positive, counts only in ItemsNoPage and appears in no cloud.
                if (psize.Width <= 0 || psize.Height <= 0) { res.ItemsNoPage++; continue; }
                res.ItemsUsed++;

                // 覆盖整页的项直接出整页云。
                if (it.CoversWholePage())
                {
                    AddTo(wholeByPage, it.Page, i);
                    continue;
                }

                // 近乎空的框计为空框，不参与聚类。
                var box = GetItemBox(it);
                // An item counts as empty only when both sides are under 0.5, so a 0.2 by 40 rule
                // line still takes part in clustering.
                if (box.Width < 0.5 && box.Height < 0.5) { res.ItemsEmptyBox++; continue; }
                boxOf[i] = box;
                AddTo(geoByPage, it.Page, i);
            }

            // 确定性页序：并集页号升序。
            var pagesOrdered = wholeByPage.Keys.Union(geoByPage.Keys).OrderBy(p => p);
            foreach (var page in pagesOrdered)
            {
                var clouds = new List<Cloud>();
                var psize = PageSizeMm(pageSizesMm, page);

                if (wholeByPage.TryGetValue(page, out var whole) && whole.Count > 0)
                {
                    // Only one whole-page cloud is made per page, however many whole-page items it
                    // has. Its box is the printable rectangle, and it skips the pad-and-clamp
                    // step.
                    var full = new Cloud { Page = page, WholePage = true, Box = PrintableRect(psize) };
                    full.Items.AddRange(whole);
                    clouds.Add(full);
                }

                if (geoByPage.TryGetValue(page, out var geo) && geo.Count > 0)
                {
                    // boxes and geo share one order, so position k in ClusterOnePage maps boxes[k]
                    // back to item index geo[k].
                    var boxes = geo.Select(i => boxOf[i]).ToList();
                    foreach (var c in ClusterOnePage(boxes, geo, MergeGapPt))
                    {
                        c.Page = page; // ClusterOnePage 内部 -1 占位，这里统一落页
                        clouds.Add(c);
                    }
                }

                // 页内逐云外扩并裁进可印区；整页云保持原框。
                var finalClouds = new List<Cloud>();
                foreach (var c in clouds)
                {
                    if (!c.WholePage)
                    {
                        // A cloud lying entirely off the printable area intersects to Rect.Empty,
                        // whose negative-infinite width fails the size test below. Its items are
                        // then added to both ItemsClamped and ItemsDropped.
                        var stay = InflateClampToPage(c.Box, psize, out var clamped);
                        if (clamped) res.ItemsClamped += c.Items.Count;
                        if (stay.Width < 1 || stay.Height < 1) { res.ItemsDropped += c.Items.Count; continue; }
                        c.Box = stay;
                    }
                    finalClouds.Add(c);
                }

                // Cap：多于 MaxCloudsPerPage 取项数最多的，其余计入丢弃。
                if (finalClouds.Count > MaxCloudsPerPage)
                {
                    // Over the cap, the clouds with the most items survive. Ties are broken by Top
                    // then Left, so the same input always drops the same clouds.
                    var arrangedForCap = finalClouds
                        .OrderByDescending(c => c.Items.Count)
                        .ThenBy(c => c.Box.Top)
                        .ThenBy(c => c.Box.Left)
                        .ToList();
                    foreach (var drop in arrangedForCap.Skip(MaxCloudsPerPage))
                        res.ItemsDropped += drop.Items.Count;
                    finalClouds = arrangedForCap.Take(MaxCloudsPerPage).ToList();
                }

                // 页内确定性：按 整页→上→左 排序。
                finalClouds = finalClouds.OrderBy(c => c.WholePage ? 0 : 1)
                    .ThenBy(c => c.Box.Top).ThenBy(c => c.Box.Left).ToList();
                res.Clouds.AddRange(finalClouds);
            }

            // 导出总上限：只取前 MaxCloudsTotal 个。
            if (res.Clouds.Count > MaxCloudsTotal)
            {
                // Pages were appended in ascending order, so the total cap drops clouds from the
                // highest pages first.
                foreach (var drop in res.Clouds.Skip(MaxCloudsTotal))
                    res.ItemsDropped += drop.Items.Count;
                res.Clouds = res.Clouds.Take(MaxCloudsTotal).ToList();
            }

            // Counted after the total cap, so pages whose clouds were all cut do not count.
            res.PagesWithClouds = res.Clouds.Select(c => c.Page).Distinct().Count();
            return res;
        }

        /// <summary>
        /// Differ 项在 BoxB 有效时覆盖两侧（BoxA 无效则只用 BoxB）；其余取 BoxA。
        /// </summary>
        internal static Rect GetItemBox(DiffItem item)
        {
            // BoxA is normalised first, so an empty BoxA carries Rect.Empty forward.
            var boxA = RectMm(item.BoxA);
            if (item.Kind == DiffKind.Differ)
            {
                var boxB = RectMm(item.BoxB);
                // BoxB is used only with positive width and height. A Differ item with an unusable
                // BoxB falls back to BoxA alone.
                if (boxB.Width > 0 && boxB.Height > 0)
                    return boxA.Width > 0 && boxA.Height > 0
                        ? Rect.Union(boxA, boxB)
                        : boxB;
            }
            return boxA;
        }

        // ---- 聚类核心（纯、可测） -------------------------------------

        /// <summary>
        /// 按 (Top, Left) 顺序扫描各框，产出含原 DiffItem 下标的 Cloud（Box 为 union bbox、
        /// 尚未 pad/clamp，Page 暂为 -1 由调用方落实）。
        /// <para>
        /// 最小堆以 bbox.Bottom + gap 为键，淘汰不再可能与后续框相交的簇。
        /// 均匀网格桶（边长 64pt）按横向范围查找候选簇。新框加入 Seq 最小的接触簇，
        /// 该簇扩大后继续吞并与之接触的簇，直到无新命中。
        /// </para>
        /// </summary>
        private static List<Cloud> ClusterOnePage(List<Rect> boxes, List<int> indices, double gapPt)
        {
            var clusters = new List<Cloud>();
            // The sweep must go in nondecreasing Top order: the heap expiry below assumes no later
            // box starts above the current one.
            var ordered = Enumerable.Range(0, boxes.Count)
                .OrderBy(k => boxes[k].Top)
                .ThenBy(k => boxes[k].Left)
                .ToList();
            var buckets = new Dictionary<long, List<Cloud>>();
            int seq = 0;
            // 小根堆（key=bbox.Bottom+gap）。懒删除：key 过时或簇已死的项弹出时再判定。
            var heap = new List<KeyValuePair<double, Cloud>>();

            foreach (var k in ordered)
            {
                var b = boxes[k];

                // 当前项 Top 已超过堆顶键 → 弹出复核；真实 Bottom+gap 仍在 Top 之上则重新入堆，否则终结。
                while (heap.Count > 0 && heap[0].Key < b.Top)
                {
                    var stale = PopHeap(out var key);
                    if (!stale.Dead)
                    {
                        var newBottom = stale.Box.Bottom + gapPt;
                        // A cluster retires only when Bottom+gap is strictly above the new Top, so
                        // a box exactly gap away still joins.
                        if (newBottom < b.Top)
                        {
                            stale.Dead = true;
                            UnindexCells(stale);
                        }
                        else
                        {
                            PushHeap(newBottom, stale);
                        }
                    }
                }

                Cloud? joined = null;
                int joinSeq = int.MaxValue;
                // No vertical test is needed here. After the expiry loop, each live cluster has
                // Bottom+gap at or below b.Top and began at a Top no lower than b.Top. Only
                // horizontal reach within gap is checked.
                for (long cidx = ToCellIndex(b.Left - gapPt); cidx <= ToCellIndex(b.Right + gapPt); cidx++)
                {
                    if (!buckets.TryGetValue(cidx, out var list)) continue;
                    foreach (var c in list)
                    {
                        if (c.Dead) continue;              // 已终结或已被合并的簇
                        // A cluster listed in several cells is seen more than once, and this Seq
                        // check skips repeats as well as later-born candidates.
                        if (c.Seq >= joinSeq) continue;    // 已有更早的候选簇
                        if (b.Left - gapPt > c.Box.Right || b.Right + gapPt < c.Box.Left) continue;
                        joined = c;
                        joinSeq = c.Seq;
                        // This break ends only the current bucket. Later cells can still replace
                        // the candidate with one of smaller Seq.
                        break; // 本桶内第一个接触簇
                    }
                }

                if (joined == null)
                {
                    // 新开簇：Seq=seq++。
                    joined = new Cloud { Page = -1, Box = b, Seq = seq++ };
                    joined.Items.Add(indices[k]);
                    clusters.Add(joined);
                    IndexCells(joined);
                    // Every cluster enters the heap when born, so the expiry loop can retire it
                    // once the sweep passes Bottom+gap.
                    PushHeap(b.Bottom + gapPt, joined);
                }
                else
                {
                    // 加入最早接触簇；union bbox 扩大后可能碰到其他簇，重复吞并直到无新命中。
                    joined.Box = Rect.Union(joined.Box, b);
                    joined.Items.Add(indices[k]);
                    // After each absorption the scan restarts from the leftmost cell. The grown
                    // box may reach new cells, and UnindexCells has just changed the bucket lists
                    // being walked.
                    bool merged = true;
                    while (merged)
                    {
                        merged = false;
                        for (long cidx = ToCellIndex(joined.Box.Left - gapPt); cidx <= ToCellIndex(joined.Box.Right + gapPt) && !merged; cidx++)
                        {
                            if (!buckets.TryGetValue(cidx, out var list)) continue;
                            // Walking backwards and stopping right after a merge keeps the index
                            // valid, because the bucket shrinks inside UnindexCells.
                            for (int t = list.Count - 1; t >= 0 && !merged; t--)
                            {
                                var c = list[t];
                                if (ReferenceEquals(c, joined)) continue;
                                if (c.Dead) continue;
                                if (joined.Box.Left - gapPt > c.Box.Right || joined.Box.Right + gapPt < c.Box.Left) continue;
                                // Absorption checks both axes, since the grown joined box may now
                                // reach clusters that sit beside it vertically.
                                if (joined.Box.Top - gapPt > c.Box.Bottom || joined.Box.Bottom + gapPt < c.Box.Top) continue;
                                // 被合簇置死并移出桶，其框与项归入 joined，并从结果中移除。
                                c.Dead = true;
                                UnindexCells(c);
                                joined.Box = Rect.Union(joined.Box, c.Box);
                                joined.Items.AddRange(c.Items);
                                // An absorbed cluster leaves the result list. Its heap entries
                                // stay and are skipped on pop because Dead is set.
                                clusters.Remove(c);
                                merged = true;
                            }
                        }
                    }
                    // Re-indexed after growth so later boxes find the cluster in every cell its
                    // wider box now reaches.
                    IndexCells(joined);
                    PushHeap(joined.Box.Bottom + gapPt, joined);
                }
            }

            // 簇内项按下标排序。
            foreach (var c in clusters) c.Items.Sort();
            return clusters;

            void IndexCells(Cloud cloud)
            {
                // Cells records exactly which buckets hold this cloud, which UnindexCells needs to
                // undo the listing.
                cloud.Cells.Clear();
                for (long cell = ToCellIndex(cloud.Box.Left - gapPt); cell <= ToCellIndex(cloud.Box.Right + gapPt); cell++)
                {
                    cloud.Cells.Add(cell);
                    if (!buckets.TryGetValue(cell, out var bucket))
                    {
                        bucket = new List<Cloud>();
                        buckets[cell] = bucket;
                    }
                    bucket.Add(cloud);
                }
            }

            void UnindexCells(Cloud cloud)
            {
                foreach (var cell in cloud.Cells)
                {
                    if (buckets.TryGetValue(cell, out var bucket))
                        bucket.Remove(cloud);
                }
                cloud.Cells.Clear();
            }

            void PushHeap(double heapKey, Cloud cloud)
            {
                // Array binary heap with parent at (i-1)/2. The new entry sifts up while its key
                // is smaller than its parent's.
                heap.Add(new KeyValuePair<double, Cloud>(heapKey, cloud));
                int child = heap.Count - 1;
                while (child > 0)
                {
                    int parent = (child - 1) / 2;
                    if (heap[parent].Key <= heap[child].Key) break;
                    var tmp = heap[parent];
                    heap[parent] = heap[child];
                    heap[child] = tmp;
                    child = parent;
                }
            }

            Cloud PopHeap(out double heapKey)
            {
                // Precondition: the heap is non-empty. The last entry moves to the root and sifts
                // down to its smaller child. A one-entry heap just becomes empty.
                var top = heap[0];
                heapKey = top.Key;
                int last = heap.Count - 1;
                heap[0] = heap[last];
                heap.RemoveAt(last);
                int pos = 0;
                while (true)
                {
                    int left = pos * 2 + 1;
                    int right = left + 1;
                    int smallest = pos;
                    if (left < heap.Count && heap[left].Key < heap[smallest].Key) smallest = left;
                    if (right < heap.Count && heap[right].Key < heap[smallest].Key) smallest = right;
                    if (smallest == pos) break;
                    var tmp = heap[smallest];
                    heap[smallest] = heap[pos];
                    heap[pos] = tmp;
                    pos = smallest;
                }
                return top.Value;
            }
        }

        // ---- 外扩与裁页 ---------------------------------------------

        private static Rect InflateClampToPage(Rect cloudBox, Size pageMm, out bool clamped)
            => InflateAndClip(cloudBox, PrintableRect(pageMm), PadPt, MinSidePt, out clamped);

        /// <summary>
        /// 扩张 pad，短边居中补足到 <paramref name="minSidePt"/>，再与可印区相交。无交集返回 Empty。
        /// </summary>
        internal static Rect InflateAndClip(Rect cloudBox, Rect printable, double pad, double minSidePt, out bool clamped)
        {
            // Worked example with pad 3 and min side 28. A 10 by 4 box at (100,200) pads to 16 by
            // 10 at (97,197). The width then grows by 12, split evenly, to x 91, and the height
            // grows by 18 to y 188, giving 28 by 28.
            double left = cloudBox.Left - pad;
            double top = cloudBox.Top - pad;
            double w = cloudBox.Width + pad * 2;
            double h = cloudBox.Height + pad * 2;
            if (w < minSidePt) { left -= (minSidePt - w) / 2; w = minSidePt; }
            if (h < minSidePt) { top -= (minSidePt - h) / 2; h = minSidePt; }

            var padded = new Rect(left, top, w, h);
            var intersect = Rect.Intersect(padded, printable);
            // True whenever the intersection trimmed anything, including when nothing overlaps at
            // all.
            clamped = !padded.Equals(intersect);

            return intersect.IsEmpty ? Rect.Empty : intersect;
        }

        private static Rect PrintableRect(Size pageMm)
        {
            // The inset is taken off both sides, so a page 595 wide gives a printable width of 591
            // from x 2. A page narrower than twice the inset gets width 0, not a negative width.
            double w = Math.Max(0, pageMm.Width - PageInsetPt * 2);
            double h = Math.Max(0, pageMm.Height - PageInsetPt * 2);
            return new Rect(PageInsetPt, PageInsetPt, w, h);
        }

        // ---- 内部工具 -------------------------------------------------

        private static Size PageSizeMm(IReadOnlyList<Size>? pageSizesMm, int page)
            => (pageSizesMm != null && page >= 0 && page < pageSizesMm.Count)
                   ? pageSizesMm[page]
                   : new Size(0, 0);

        private static void AddTo(Dictionary<int, List<int>> byPage, int page, int index)
        {
            // Creates the page's list on first use; indices stay in input order.
            if (!byPage.TryGetValue(page, out var list)) byPage[page] = list = new List<int>();
            list.Add(index);
        }

        private static Rect RectMm(Rect r)
        {
            // Empty passes through unchanged, so callers' positive width and height checks reject
            // it.
            if (r.IsEmpty) return Rect.Empty;
            // 规范化为左上角 + 非负宽高。
            double l = Math.Min(r.Left, r.Right);
            double t = Math.Min(r.Top, r.Bottom);
            return new Rect(l, t, Math.Abs(r.Width), Math.Abs(r.Height));
        }

        // ---- 差异清单 CSV 导出 ---------------------------------------

        internal static string ExportCsv(IReadOnlyList<DiffItem> items, CloudResult? clusters)
        {
            // index → cloud serial（1-based）。一项只属一簇。
            var serialOf = new Dictionary<int, int>();
            // Serials follow the order of clusters.Clouds starting at 1. If an index appeared in
            // two clouds, the first one keeps it.
            if (clusters != null)
            {
                int serial = 0;
                foreach (var c in clusters.Clouds)
                {
                    serial++;
                    foreach (var idx in c.Items)
                        if (!serialOf.ContainsKey(idx)) serialOf[idx] = serial;
                }
            }

            var sb = new System.Text.StringBuilder();
            // Header cells are localized through T and then escaped like data cells.
            sb.AppendLine(string.Join(",", new[] {
                T("序号"),T("页号"),T("B 页号"),T("类别"),T("内容类型"),
                T("位置 X(mm)"),T("位置 Y(mm)"),T("宽(mm)"),T("高(mm)"),
                T("页内方位"),T("位置说明"),T("云线序号"),T("说明") }.Select(MeasurementCsv.EscapeCsvField)));

            int emit = 0;
            // 按 页号→上→左 的位置顺序输出。
            var orderedItems = new List<KeyValuePair<int, DiffItem>>();
            // A null items list gives zero rows after the header.
            for (int k = 0; k < (items?.Count ?? 0); k++)
            {
                if (items[k] != null && items[k].Kind != DiffKind.Identical)
                    orderedItems.Add(new KeyValuePair<int, DiffItem>(k, items[k]));
            }
            // Rows are sorted by raw BoxA Top and Left, not the merged box used for clustering.
            // OrderBy is stable, so exact ties keep list order.
            foreach (var pair in orderedItems
                .OrderBy(p => p.Value.Page)
                .ThenBy(p => p.Value.BoxA.Top)
                .ThenBy(p => p.Value.BoxA.Left))
            {
                int i = pair.Key;
                var it = pair.Value;
                // Position columns are filled only for items with a positive A page size that is
                // not a canvas page. Otherwise they stay blank.
                var hasGeo = it.PageWA > 0 && it.PageHA > 0 && !it.PageIsCanvas;
                var row = new List<string>
                {
                    (++emit).ToString(),
                    (it.Page + 1).ToString(),
                    it.PageB >= 0 ? (it.PageB + 1).ToString() : "",
                    T(it.Kind == DiffKind.OnlyInA ? "A 独有" : it.Kind == DiffKind.OnlyInB ? "B 独有" : "都有但不同"),
                    T(it.Content == ContentKind.Text ? "文字" : it.Content == ContentKind.Image ? "图片" : it.Content == ContentKind.Region ? "区域" : "路径"),
                    hasGeo ? DiffItem.ToMillimetresText(it.BoxA.Left) : "",
                    hasGeo ? DiffItem.ToMillimetresText(it.BoxA.Top) : "",
                    hasGeo ? DiffItem.ToMillimetresText(it.BoxA.Width) : "",
                    hasGeo ? DiffItem.ToMillimetresText(it.BoxA.Height) : "",
                    hasGeo ? DiffItem.GridLocation(it.BoxA, it.PageWA, it.PageHA) : "",
                    MeasurementCsv.NeutralizeFormula(it.PositionText()),
                    clusters != null && serialOf.TryGetValue(i, out var sIdx) ? sIdx.ToString() : T("未成云"),
                    MeasurementCsv.NeutralizeFormula(it.DetailText()),
                };
                // Free-text columns went through NeutralizeFormula above. Every cell is escaped
                // here before joining with commas.
                sb.AppendLine(string.Join(",", row.Select(MeasurementCsv.EscapeCsvField)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Math.Floor sends negative coordinates to lower cells, so -2 maps to cell -1 rather than
        /// 0.
        /// </summary>
        internal static long ToCellIndex(double coordPt) => (long)Math.Floor(coordPt / CellSizePt);

        internal sealed class Cloud
        {
            internal int Page;
            /// <summary>
            /// BuildClouds replaces this box with the padded and clamped one, except for whole-page
            /// clouds.
            /// </summary>
            internal Rect Box;          // pre-inflate union；Clamp 阶段替换为 pad+clamp 结果
            internal bool WholePage;    // 整页云
            internal List<int> Items = new List<int>();
            /// <summary>云线内的差异条数。</summary>
            internal int ChangeCount => Items.Count;
            // --- 聚类内部字段 ---
            internal int Seq;
            /// <summary>
            /// Seq, Dead and Cells serve only ClusterOnePage. Dead marks a cluster as retired or
            /// absorbed so that buckets and heap entries pointing to it are ignored.
            /// </summary>
            internal bool Dead;
            internal readonly List<long> Cells = new List<long>();
        }

        internal sealed class CloudResult
        {
            internal List<Cloud> Clouds = new List<Cloud>();
            /// <summary>
            /// ItemsUsed counts every non-identical item with a valid page, including ones later
            /// counted as empty, clamped or dropped.
            /// </summary>
            internal int ItemsUsed;
            internal int ItemsNoPage;
            internal int ItemsEmptyBox;
            internal int ItemsDropped;
            internal int ItemsClamped;
            internal int PagesWithClouds;
        }
    }
}
