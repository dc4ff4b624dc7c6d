/*
 * Compares the content objects of one page from two documents, A and B, and turns them into diff
 * entries. PairPage splits the objects by kind. For each kind, PairOneContent groups objects by
 * signature and lets PairSameSigGroup pair equal signatures by nearest centre; leftovers and
 * unsigned objects go to pools. GeomPairPool pairs the pools by position and size, and whatever
 * remains is reported as present on one side only. EmitPair judges each pair as identical or
 * different and writes a localised reason. ApplyImagePixelDiffs then replaces paired image entries
 * with pixel-level results, within a per-page pair limit and an item budget.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Licensing;
using Drawing = System.Drawing;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
namespace TelraNia
{
    public partial class MainWindow : Window
    {
        // 1/10 pt, integerised so a width compares as a string key.
        private static int ToTenthsRounded(double v) { return (int)(v * 10.0 + (v >= 0 ? 0.5 : -0.5)); }

        /// <summary>
        /// Style key of a path: fill and stroke colours, the stroke width, and whether the
        /// path is filled, stroked, or both.
        /// </summary>
        private static string PathStyleSig(IntPtr obj)
        {
            // Each channel comes back as a separate out value and goes into the key unchanged, so
            // any one-unit colour or alpha difference gives a different signature.
            PdfNativeApi.FPDFPageObj_GetFillColor(obj, out uint fr, out uint fg, out uint fb, out uint fa);
            PdfNativeApi.FPDFPageObj_GetStrokeColor(obj, out uint sr, out uint sg, out uint sb, out uint sa);
            PdfNativeApi.FPDFPageObj_GetStrokeWidth(obj, out float sw);
            PdfNativeApi.FPDFPath_GetDrawMode(obj, out int fill, out int stroke);
            // The width goes through ToTenthsRounded, so 0.96 and 1.04 both become 10 and share a
            // key. Rounding is half away from zero, so -0.26 becomes -3.
            return $"{fr},{fg},{fb},{fa}/{sr},{sg},{sb},{sa}/{ToTenthsRounded(sw)}/{fill}/{stroke}";
        }

        // Concatenates two matrices: the right argument is applied first, then the left one.
        private static PdfNativeApi.PdfMatrix MulMat(PdfNativeApi.PdfMatrix p, PdfNativeApi.PdfMatrix m)
        {
            // Example: with p a translation by (10,0) and m a scale by 2, the result has a = 2 and
            // e = 10, so x maps to 2x + 10: scaled first, then moved.
            return new PdfNativeApi.PdfMatrix
            {
                a = (float)(p.a * m.a + p.c * m.b),
                b = (float)(p.b * m.a + p.d * m.b),
                c = (float)(p.a * m.c + p.c * m.d),
                d = (float)(p.b * m.c + p.d * m.d),
                e = (float)(p.a * m.e + p.c * m.f + p.e),
                f = (float)(p.b * m.e + p.d * m.f + p.f),
            };
        }

        /// <summary>
        /// Applies a PDF-order matrix [a b c d e f] as x' = a·x + c·y + e and y' = b·x + d·y + f.
        /// The identity matrix with e = 5 moves (1,2) to (6,2).
        /// </summary>
        private static WpfPoint TransformPoint(PdfNativeApi.PdfMatrix m, double x, double y)
        {
            return new WpfPoint(m.a * x + m.c * y + m.e, m.b * x + m.d * y + m.f);
        }

        // "Same content" for text: collapse runs of whitespace, NBSP and ideographic space to a
        // single space and trim leading/trailing whitespace.
        private static string NormalizeTextSig(string s)
        {
            // Null and empty input both give "", so they compare equal to each other.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            bool ws = false;
            foreach (char c in s)
            {
                // Only these six characters count as whitespace here; other Unicode spaces are
                // kept as ordinary characters inside the text.
                if (c == '\r' || c == '\n' || c == '\t' || c == ' ' || c == '\u00A0' || c == '\u3000')
                {
                    ws = true; continue;
                }
                if (ws && sb.Length > 0) sb.Append(' ');
                ws = false;
                sb.Append(c);
            }
            // Trim still strips any other whitespace characters left at the ends, which the loop
            // copied as ordinary characters.
            return sb.ToString().Trim();
        }

        // Pair one page's objects, one pass per content kind. Objects are first paired by
        // identical signature; what is left is paired by geometry, and the rest is reported as
        // present on one side only.
        private static List<DiffItem> PairPage(int pi, List<PageItem> a, List<PageItem> b, double posTolPt)
        {
            // Null lists are treated as empty, so a page present on one side only still yields
            // one-sided entries.
            var diffs = new List<DiffItem>();
            var la = a ?? new List<PageItem>();
            var lb = b ?? new List<PageItem>();
            // Each kind is paired separately, so text can never pair with a path. Diffs come out
            // grouped as text, then images, then paths. Objects whose Content is none of these
            // three kinds are not looked at.
            foreach (var kind in new[] { ContentKind.Text, ContentKind.Image, ContentKind.Path })
            {
                // The filtered lists are fresh copies, so the pools built downstream never alter
                // the caller's lists.
                PairOneContent(pi,
                    la.Where(x => x.Content == kind).ToList(),
                    lb.Where(x => x.Content == kind).ToList(),
                    kind, posTolPt, diffs);
            }
            return diffs;
        }

        private static void PairOneContent(int pi,
                                           List<PageItem> la,
                                           List<PageItem> lb,
                                           ContentKind kind,
                                           double posTolPt,
                                           List<DiffItem> diffs)
        {
            // The pools collect everything not yet paired. GroupBySig fills them first with
            // objects that have no signature.
            var poolA = new List<PageItem>();
            var poolB = new List<PageItem>();
            var ga = GroupBySig(la, poolA);
            var gb = GroupBySig(lb, poolB);
            foreach (var kv in ga)
            {
                // A signature found only in A has no same-content partner, so its whole group
                // waits for the geometric pass.
                if (!gb.TryGetValue(kv.Key, out var gs) || gs.Count == 0)
                {
                    poolA.AddRange(kv.Value);
                    continue;
                }
                // Leftovers from a shared signature go back into both pools, where the geometric
                // pass may still match them.
                PairSameSigGroup(pi, kv.Value, gs, posTolPt, diffs, poolA, poolB);
            }
            // B groups whose key also exists in A were already handled by PairSameSigGroup, so
            // only B-only signatures are added here.
            foreach (var kv in gb)
            {
                if (!ga.ContainsKey(kv.Key)) poolB.AddRange(kv.Value);
            }
            // GeomPairPool removes whatever it pairs from both pools. What is still left
            // afterwards has no partner at all.
            GeomPairPool(pi, poolA, poolB, kind, posTolPt, diffs);
            // One-sided entries get an empty reason; the kind alone tells the story.
            foreach (var x in poolA) diffs.Add(Make(pi, DiffKind.OnlyInA, x, x.Box, ""));
            foreach (var y in poolB) diffs.Add(Make(pi, DiffKind.OnlyInB, y, y.Box, ""));
        }

        /// <summary>
        /// Pair same-Sig candidates greedily one-to-one by nearest box centre within the gate.
        /// Whatever is still unpaired on both sides is then paired in order; the remainder goes
        /// back into the pools.
        /// </summary>
        private static void PairSameSigGroup(int pi,
                                              List<PageItem> ga,
                                              List<PageItem> gb,
                                              double posTolPt,
                                              List<DiffItem> diffs,
                                              List<PageItem> restA,
                                              List<PageItem> restB)
        {
            // These flags mark items already consumed, so each item takes part in at most one
            // pair.
            var usedA = new bool[ga.Count];
            var usedB = new bool[gb.Count];
            // The gate is never below 1pt, so a zero tolerance still lets centres drift by up to
            // 1pt.
            double gateDist = Math.Max(1.0, posTolPt);
            // The B items are bucketed by the grid cell of their box centre, so each A item scans
            // only nearby cells instead of all of B.
            var buckets = new Dictionary<long, List<int>>();
            for (int j = 0; j < gb.Count; j++) BucketAdd(buckets, gb[j].Box, j);

            // Each unmatched ga takes its nearest unmatched peer by centre distance.
            int paired = 0;
            for (int i = 0; i < ga.Count; i++)
            {
                int best = -1;
                double bestD = double.MaxValue;
                // The cell radius covers the gate plus one cell, clamped to 1..8. A gate of 2.5
                // cells gives ceil(2.5)+1 = 4, which is a 9×9 block of cells.
                int radius = Math.Max(1, Math.Min(8,
                    (int)Math.Ceiling(gateDist / CompareGridCellPt) + 1));
                foreach (var key in NearKeys(ga[i].Box, radius))
                {
                    if (!buckets.TryGetValue(key, out var idxs)) continue;
                    foreach (int j in idxs)
                    {
                        if (usedB[j]) continue;
                        double dist = CentreDelta(ga[i].Box, gb[j].Box);
                        if (dist < bestD) { bestD = dist; best = j; }
                    }
                }
                // Nearest candidate beyond the gate, or no candidate at all: this A item stays
                // free for the fallback below.
                if (best < 0 || bestD > gateDist) continue;
                // Pairing is greedy in the reading order of ga. An earlier item can take a peer
                // that lies nearer to a later item.
                usedA[i] = usedB[best] = true;
                paired++;
                EmitPair(pi, ga[i], gb[best], posTolPt, contentChanged: false, diffs);
            }

            // The fallback runs only when the smaller side still has unpaired items. It pairs the
            // leftovers in reading order regardless of distance, because equal signatures mean
            // equal content and EmitPair will report the move.
            if (paired < Math.Min(ga.Count, gb.Count))
            {
                var leftA = new List<int>();
                var leftB = new List<int>();
                for (int i = 0; i < ga.Count; i++) if (!usedA[i]) leftA.Add(i);
                for (int j = 0; j < gb.Count; j++) if (!usedB[j]) leftB.Add(j);
                int n = Math.Min(leftA.Count, leftB.Count);
                for (int k = 0; k < n; k++)
                {
                    usedA[leftA[k]] = usedB[leftB[k]] = true;
                    EmitPair(pi, ga[leftA[k]], gb[leftB[k]], posTolPt, contentChanged: false, diffs);
                }
            }
            // After the fallback, only the larger group can have leftovers; they go back to the
            // pools.
            for (int i = 0; i < ga.Count; i++) if (!usedA[i]) restA.Add(ga[i]);
            for (int j = 0; j < gb.Count; j++) if (!usedB[j]) restB.Add(gb[j]);
        }

        private static Dictionary<string, List<PageItem>> GroupBySig(List<PageItem> src, List<PageItem> pool)
        {
            // Group in reading order (rounded top, then left); objects without a Sig go to the pool.
            var g = new Dictionary<string, List<PageItem>>(StringComparer.Ordinal);
            // Rounding to whole points puts tops of 9.6 and 10.4 on the same row, so order within
            // a row follows left. Midpoints round away from zero, so 10.5 becomes 11.
            foreach (var x in src.OrderBy(c => ReadKey(c.Box.Top)).ThenBy(c => ReadKey(c.Box.Left)))
            {
                // An object without a signature can only be paired by geometry.
                if (string.IsNullOrEmpty(x.Sig)) { pool.Add(x); continue; }
                if (!g.TryGetValue(x.Sig, out var ls)) { ls = new List<PageItem>(); g[x.Sig] = ls; }
                ls.Add(x);
            }
            return g;
        }

        private static double ReadKey(double v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);

        private static void GeomPairPool(int pi, List<PageItem> poolA, List<PageItem> poolB,
                                          ContentKind kind, double posTolPt, List<DiffItem> diffs)
        {
            // If either pool is empty nothing can pair; the caller reports every item that is left
            // as one-sided.
            if (poolA.Count == 0 || poolB.Count == 0) return;

            var cellsB = new Dictionary<long, List<int>>();
            for (int j = 0; j < poolB.Count; j++) BucketAdd(cellsB, poolB[j].Box, j);

            var usedB = new bool[poolB.Count];
            foreach (int i in Enumerable.Range(0, poolA.Count)
                                          .OrderBy(k => ReadKey(poolA[k].Box.Top))
                                          .ThenBy(k => ReadKey(poolA[k].Box.Left)))
            {
                var x = poolA[i];
                int best = -1; double bestD = double.MaxValue;
                // Larger boxes search more cells, because a partner's centre may sit several cells
                // away.
                int searchRadius = SearchRadius(x.Box, poolB.Count);
                foreach (var key in NearKeys(x.Box, searchRadius))
                {
                    if (!cellsB.TryGetValue(key, out var idxs)) continue;
                    foreach (int j in idxs)
                    {
                        if (usedB[j]) continue;
                        var y = poolB[j];
                        // Kind-specific size checks and the proximity/overlap test must pass
                        // before distance is even considered.
                        if (!Pairable(x.Box, y.Box, kind)) continue;
                        double d = CentreDelta(x.Box, y.Box);
                        if (d < bestD) { bestD = d; best = j; }
                    }
                }
                if (best < 0) continue;
                usedB[best] = true;
                // A geometric pair starts out as changed. Only paths and text can be cleared by
                // the tolerance checks below, so image pairs found here are always reported as
                // changed.
                bool changed = true;
                if (kind == ContentKind.Path && SamePathWithinTol(x, poolB[best], ComparePathTolPt))
                    changed = false;
                else if (kind == ContentKind.Path && SameDxfGeomWithinTol(x, poolB[best], ComparePathTolPt))
                    changed = false;
                else if (kind == ContentKind.Text && SameDxfTextWithinTol(x, poolB[best]))
                    changed = false;
                EmitPair(pi, x, poolB[best], posTolPt, changed, diffs);
                // Nulling instead of removing keeps every index into poolA and cellsB valid while
                // the loop runs. The pools are compacted afterwards.
                poolA[i] = null; poolB[best] = null;
            }
            poolA.RemoveAll(p => p == null);
            poolB.RemoveAll(p => p == null);
        }

        /// <summary>
        /// Only the centre cell holds an item, which is why searches cover a block of cells around
        /// the query centre.
        /// </summary>
        private static void BucketAdd(Dictionary<long, List<int>> cells, WpfRect b, int idx)
        {
            long k = CellKey(b);
            if (!cells.TryGetValue(k, out var ls)) { ls = new List<int>(); cells[k] = ls; }
            ls.Add(idx);
        }

        /// <summary>
        /// Above 4000 candidates the search stays at the 3×3 block to bound the cost. Otherwise the
        /// radius is half the larger side measured in cells, clamped to 1..3; half a side of 2.5
        /// cells gives 3.
        /// </summary>
        private static int SearchRadius(WpfRect b, int poolCount)
        {
            if (poolCount > 4000) return 1;
            double big = Math.Max(b.Width, b.Height) * 0.5;
            if (big <= CompareGridCellPt) return 1;
            return Math.Min(3, Math.Max(1, (int)Math.Ceiling(big / CompareGridCellPt)));
        }

        // Images must be of close size and paths within a size ratio of 3; then a pair is
        // accepted when the centres are near or the boxes overlap enough.
        private static bool Pairable(WpfRect p, WpfRect q, ContentKind kind)
        {
            // Checks are ordered from cheap rejection to acceptance. Two 100×100 boxes offset 30pt
            // in x fail the 24pt centre test, but their IoU is 7000/13000 ≈ 0.54, so they pair.
            if (kind == ContentKind.Image && !SizeClose(p, q)) return false;
            if (kind == ContentKind.Path && !SizeRatioClose(p, q, 3.0)) return false;
            if (CentreDelta(p, q) <= 24) return true;
            return IntersectionOverUnion(p, q) >= 0.5;
        }

        /// <summary>
        /// Width and height each within <paramref name="factor"/> of the other box's.
        /// </summary>
        private static bool SizeRatioClose(WpfRect p, WpfRect q, double factor)
        {
            // Empty or negative sizes never pass, so degenerate boxes cannot pair as paths.
            if (p.Width <= 0 || p.Height <= 0 || q.Width <= 0 || q.Height <= 0) return false;
            double maxW = Math.Max(p.Width, q.Width), minW = Math.Min(p.Width, q.Width);
            double maxH = Math.Max(p.Height, q.Height), minH = Math.Min(p.Height, q.Height);
            // With factor 3, widths 10 and 30 pass (30 ≤ 30), but 10 and 31 do not.
            bool wOk = maxW <= minW * factor;
            bool hOk = maxH <= minH * factor;
            return wOk && hOk;
        }

        private static double IntersectionOverUnion(WpfRect p, WpfRect q)
        {
            // A box with zero area gives 0, so it cannot pass any overlap threshold.
            double pa = p.Width * p.Height, qa = q.Width * q.Height;
            if (pa <= 0 || qa <= 0) return 0;
            // Negative overlaps are clamped to 0, so disjoint boxes return 0 at the next check.
            double iw = Math.Max(0, Math.Min(p.Right, q.Right) - Math.Max(p.Left, q.Left));
            double ih = Math.Max(0, Math.Min(p.Bottom, q.Bottom) - Math.Max(p.Top, q.Top));
            double inter = iw * ih;
            if (inter <= 0) return 0;
            return inter / (pa + qa - inter);
        }

        private static long CellKey(WpfRect b)
        {
            // Flooring, rather than truncating, keeps centres at -0.5 and 0.5 cells in different
            // cells.
            long cx = (long)Math.Floor((b.Left + b.Right) * 0.5 / CompareGridCellPt);
            long cy = (long)Math.Floor((b.Top + b.Bottom) * 0.5 / CompareGridCellPt);
            // Combine the two cell indices into one key: x in the high half, y in the low half.
            return (cx << 32) ^ (cy & 0xFFFFFFFFL);
        }

        // The 3×3 cell block around b.
        private static IEnumerable<long> NearKeys(WpfRect b) => NearKeys(b, 1);

        /// <summary>
        /// This must compute keys exactly as CellKey does, or bucket lookups miss. Masking cy stops
        /// a negative y from spilling into the x half.
        /// </summary>
        private static IEnumerable<long> NearKeys(WpfRect b, int radius)
        {
            long cx = (long)Math.Floor((b.Left + b.Right) * 0.5 / CompareGridCellPt);
            long cy = (long)Math.Floor((b.Top + b.Bottom) * 0.5 / CompareGridCellPt);
            // The radius is clamped to 1..8 whatever the caller passes. It yields (2r+1)² keys
            // lazily, so r = 3 gives 49.
            radius = Math.Max(1, Math.Min(8, radius));
            for (long dx = -radius; dx <= radius; dx++)
                for (long dy = -radius; dy <= radius; dy++)
                    yield return ((cx + dx) << 32) ^ ((cy + dy) & 0xFFFFFFFFL);
        }

        /// <summary>
        /// Same style, same path-type sequence, and every vertex within <paramref name="tol"/>
        /// relative to each path's first vertex.
        /// </summary>
        private static bool SamePathWithinTol(PageItem x, PageItem y, double tol)
        {
            // Missing style, types or coordinates mean no match, so the pair stays marked as
            // changed.
            if (x == null || y == null) return false;
            if (!string.Equals(x.Style ?? "", y.Style ?? "", StringComparison.Ordinal)) return false;
            if (x.PathTypes == null || y.PathTypes == null) return false;
            if (!string.Equals(x.PathTypes, y.PathTypes, StringComparison.Ordinal)) return false;
            if (x.PtsX == null || y.PtsX == null || x.PtsY == null || y.PtsY == null) return false;
            int n = x.PtsX.Length;
            // The vertex count comes from x; a count that differs in y's X array rejects the
            // match.
            if (n == 0 || y.PtsX.Length != n) return false;
            // Compared relative to the first vertex, so a path moved as a whole still matches.
            double baseX = x.PtsX[0], baseY = x.PtsY[0];
            double otherX = y.PtsX[0], otherY = y.PtsY[0];
            for (int k = 0; k < n; k++)
            {
                // Example with tol 0.2: x = (0,0),(10,0) and y = (5,5),(15.1,5) give offsets 10
                // and 10.1, which match. The move itself is still reported through the box check
                // in EmitPair.
                if (Math.Abs(x.PtsX[k] - baseX - (y.PtsX[k] - otherX)) > tol) return false;
                if (Math.Abs(x.PtsY[k] - baseY - (y.PtsY[k] - otherY)) > tol) return false;
            }
            return true;
        }

        // Emit one pair: identical iff same content, same style AND same box on both sides.
        private static void EmitPair(int pi, PageItem x, PageItem y, double posTolPt,
                                     bool contentChanged, List<DiffItem> diffs)
        {
            // Text only: same glyph bytes in a different paint state — font size or colour.
            string therm = "";
            // Style-only changes are looked for only when the content itself is unchanged.
            bool styleOnly = !contentChanged && TextStyleChanged(x, y, out therm);
            // Identical needs unchanged content, an unchanged paint state and a box within
            // tolerance. Failing any one of these gives a Differ entry.
            if (!contentChanged && !styleOnly && BoxSame(x.Box, y.Box, posTolPt))
            {
                diffs.Add(new DiffItem { Page = pi, Kind = DiffKind.Identical, Content = x.Content,
                                     BoxA = x.Box, BoxB = y.Box, BoxBRaw = y.RawBox,
                                     Label = x.Label, PathA = x.Path, PathB = y.Path,
                                     Reason = Localizer.T("两份一致"),
                                     DxfA = x.Dxf, DxfAFromB = x.FromB,
                                     DxfB = y.Dxf, DxfBFromB = y.FromB,
                                     TextA = x.TextFull, TextB = y.TextFull });
                return;
            }

            string reason;
            // A changed pair in which either side has no signature was matched purely by geometry,
            // so the reason says so instead of describing a difference.
            if (contentChanged && (string.IsNullOrEmpty(x.Sig) || string.IsNullOrEmpty(y.Sig)))
                reason = Localizer.T("这一处内容读不出来，只能按位置对上");
            else if (styleOnly)
                reason = therm + (BoxSame(x.Box, y.Box, posTolPt)
                    ? "" : Localizer.Semi + ReasonPlaced(x.Box, y.Box, posTolPt));
            else if (contentChanged)
                reason = ReasonContent(x.Box, y.Box, posTolPt);
            else
                reason = ReasonPlaced(x.Box, y.Box, posTolPt);
            // Both boxes are kept, plus B's raw box, so a viewer can mark each side separately.
            diffs.Add(new DiffItem { Page = pi, Kind = DiffKind.Differ, Content = x.Content, BoxA = x.Box, BoxB = y.Box, BoxBRaw = y.RawBox, Label = x.Label,
                                 PathA = x.Path, PathB = y.Path,
                                 DxfA = x.Dxf, DxfAFromB = x.FromB, DxfB = y.Dxf, DxfBFromB = y.FromB,
                                 Reason = reason, TextA = x.TextFull, TextB = y.TextFull });
        }

        /// <summary>
        /// Text paired by identical glyph content in a different paint state: font size or
        /// colour. Only text reports this.
        /// </summary>
        private static bool TextStyleChanged(PageItem x, PageItem y, out string why)
        {
            // why is always set, so callers can read it even when the result is false.
            why = "";
            if (x == null || y == null) return false;
            if (x.Content != ContentKind.Text) return false;
            if (string.IsNullOrEmpty(x.Style) || string.IsNullOrEmpty(y.Style)) return false;
            // Equal style strings mean no style change at all.
            if (string.Equals(x.Style, y.Style, StringComparison.Ordinal)) return false;
            var parts = new List<string>();
            // Size differences of 0.25pt or less are ignored: 10 against 10.2 adds nothing.
            if (Math.Abs(x.FontSize - y.FontSize) > 0.25)
                parts.Add(Localizer.Tf("字号 {0}→{1}pt", FmtPt(x.FontSize), FmtPt(y.FontSize)));
            // Colours are shown as six hex digits.
            if (x.TextColor != y.TextColor)
                parts.Add(Localizer.Tf("颜色 #{0}→#{1}", x.TextColor.ToString("X6"), y.TextColor.ToString("X6")));
            // Styles that differ in neither size nor colour count as unchanged, so the pair can
            // still be identical.
            if (parts.Count == 0) return false;
            why = Localizer.Tf("文字相同、样式不同：{0}", string.Join(Localizer.Semi, parts));
            return true;
        }

        /// <summary>
        /// Prints at most two decimals: 12.5 stays "12.5", 12.0 becomes "12".
        /// </summary>
        private static string FmtPt(double v) => v.ToString("0.##");

        /// <summary>
        /// A one-sided entry uses the same box for A and B. Its text goes only to the side that
        /// holds the object.
        /// </summary>
        private static DiffItem Make(int pi, DiffKind kind, PageItem it, WpfRect box, string reason)
        {
            return new DiffItem { Page = pi, Kind = kind, Content = it.Content, BoxA = box, BoxB = box, BoxBRaw = it.RawBox,
                                  Label = it.Label, Reason = reason, PathA = it.Path,
                                  DxfA = it.Dxf, DxfAFromB = it.FromB,
                                  TextA = kind == DiffKind.OnlyInA ? it.TextFull : "",
                                  TextB = kind == DiffKind.OnlyInB ? it.TextFull : "" };
        }

        /// <summary>
        /// dx &gt; 0 means B lies right of A, and dy &gt; 0 means B lies lower, since Top grows
        /// downward.
        /// </summary>
        private static string ReasonPlaced(WpfRect p, WpfRect q, double tol)
        {
            double dx = (q.Left + q.Right) * 0.5 - (p.Left + p.Right) * 0.5;
            double dy = (q.Top + q.Bottom) * 0.5 - (p.Top + p.Bottom) * 0.5;
            bool samePos = Math.Sqrt(dx * dx + dy * dy) <= tol;
            bool sameSize = SizeNear(p, q, tol);
            var parts = new List<string>();
            if (!samePos) parts.Add(MoveText(dx, dy));
            if (!sameSize)
                parts.Add(Localizer.Tf("尺寸 {0}×{1}→{2}×{3}pt", FmtPt(p.Width), FmtPt(p.Height), FmtPt(q.Width), FmtPt(q.Height)));
            // The heading names what differs: size only, position only, or both.
            string head = Localizer.T(samePos ? "内容相同、尺寸不同" : sameSize ? "内容相同、位置不同" : "内容相同、位置与尺寸都不同");
            if (parts.Count != 0) return head + Localizer.T("：") + string.Join(Localizer.Semi, parts);
            return head;
        }

        /// <summary>
        /// Components under 0.05pt are left out. If both are left out, a fixed message stands in
        /// for the move; that can happen only when the tolerance is below 0.05pt.
        /// </summary>
        private static string MoveText(double dx, double dy)
        {
            var parts = new List<string>();
            if (Math.Abs(dx) >= 0.05)
                parts.Add(Localizer.Tf(dx > 0 ? "右移 {0}pt" : "左移 {0}pt", FmtPt(Math.Abs(dx))));
            if (Math.Abs(dy) >= 0.05)
                parts.Add(Localizer.Tf(dy > 0 ? "下移 {0}pt" : "上移 {0}pt", FmtPt(Math.Abs(dy))));
            if (parts.Count != 0) return Localizer.Tf("B 相对 A {0}", string.Join(Localizer.Comma, parts));
            return Localizer.T("位移不足 0.1pt");
        }

        /// <summary>
        /// The heading says "same place" only when both centre and size are within tolerance. The
        /// size change is appended whenever the sizes differ.
        /// </summary>
        private static string ReasonContent(WpfRect p, WpfRect q, double tol)
        {
            string head = Localizer.T(CentreDelta(p, q) <= tol && SizeNear(p, q, tol) ? "位置相同、内容不同" : "位置与内容都不同");
            if (!SizeNear(p, q, tol))
                return head + Localizer.T("：") + Localizer.Tf("尺寸 {0}×{1}→{2}×{3}pt", FmtPt(p.Width), FmtPt(p.Height), FmtPt(q.Width), FmtPt(q.Height));
            return head;
        }

        private static bool BoxSame(WpfRect p, WpfRect q, double tol)
        {
            return CentreDelta(p, q) <= tol && SizeNear(p, q, tol);
        }

        /// <summary>
        /// The size limit is never below 1pt, so with tol 0.5 a 1pt size change still counts as the
        /// same size.
        /// </summary>
        private static bool SizeNear(WpfRect p, WpfRect q, double tol)
        {
            double lim = Math.Max(1.0, tol);
            return Math.Abs(p.Width - q.Width) <= lim && Math.Abs(p.Height - q.Height) <= lim;
        }

        /// <summary>
        /// Euclidean distance between box centres, in points.
        /// </summary>
        private static double CentreDelta(WpfRect p, WpfRect q)
        {
            double dx = (p.Left + p.Right) * 0.5 - (q.Left + q.Right) * 0.5;
            double dy = (p.Top + p.Bottom) * 0.5 - (q.Top + q.Bottom) * 0.5;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Each dimension is compared relative to the larger one: widths 100 and 95 give 0.05.
        /// </summary>
        private static bool SizeClose(WpfRect p, WpfRect q)
        {
            if (p.Width <= 0 || p.Height <= 0 || q.Width <= 0 || q.Height <= 0) return false;
            double rw = Math.Abs(p.Width - q.Width) / Math.Max(p.Width, q.Width);
            double rh = Math.Abs(p.Height - q.Height) / Math.Max(p.Height, q.Height);
            return rw <= CompareImageSizeTol && rh <= CompareImageSizeTol;
        }

        // Replaces paired image entries by their pixel-level differences, up to
        // ComparePixelPairsPerPage pairs per page. When each side has a single image that was
        // reported once as only-in-A and once as only-in-B, those two are compared as a pair too.
        private static List<DiffItem> ApplyImagePixelDiffs(List<DiffItem> found, IntPtr docA, IntPtr pageA, int rotA,
                                                           IntPtr docB, IntPtr pageB, int rotB, double posTolPt,
                                                           int imgCountA, int imgCountB,
                                                           double pageWA, double pageHA, double pageWB, double pageHB,
                                                           out bool truncated, out int pixSkipped)
        {
            // Adds a note only to Differ entries that already have a reason, and only once per
            // entry.
            void MarkPixUnlocated(DiffItem it, string why)
            {
                if (it.Kind == DiffKind.Differ && !string.IsNullOrEmpty(it.Reason) && !it.PixUnlocated)
                {
                    it.Reason = it.Reason + Localizer.Semi + Localizer.T(why);
                    it.PixUnlocated = true;
                }
            }

            truncated = false;
            pixSkipped = 0;
            var result = new List<DiffItem>(found == null ? 0 : found.Count);
            // Null or empty input gives an empty list, never null.
            if (found == null || found.Count == 0) return result;

            int pairsLeft = ComparePixelPairsPerPage;
            DiffItem loneA = null, loneB = null;
            // A lone pair is tried only when each page has exactly one image. If several one-sided
            // image entries exist, the last of each kind wins.
            if (imgCountA == 1 && imgCountB == 1)
            {
                foreach (var it in found)
                {
                    if (it.Content != ContentKind.Image) continue;
                    if (it.Kind == DiffKind.OnlyInA) loneA = it;
                    else if (it.Kind == DiffKind.OnlyInB) loneB = it;
                }
            }

            List<DiffItem> lonePixels = null;
            // Lone images match more loosely than Pairable: IoU ≥ 0.3 or centres within 24pt. BoxA
            // is used for loneB because Make stores the same box in BoxA and BoxB.
            if (loneA != null && loneB != null
                && (IntersectionOverUnion(loneA.BoxA, loneB.BoxA) >= 0.3 || CentreDelta(loneA.BoxA, loneB.BoxA) <= 24)
                && pairsLeft > 0)
            {
                pairsLeft--;
                // Whole-page handling applies only when both images cover at least half of their
                // page.
                bool wholePage = CoversPage(loneA.BoxA, pageWA, pageHA) && CoversPage(loneB.BoxA, pageWB, pageHB);
                lonePixels = PixelDiffImagePair(loneA.Page, loneA.PathA, loneB.PathA, loneA.BoxA, loneB.BoxA, loneA.Label,
                                                docA, pageA, rotA, docB, pageB, rotB, wholePage, posTolPt,
                                                CompareMaxItems, out bool loneCut);
                // Any truncated pixel result sets the out flag, so the caller can tell that the
                // list was capped.
                if (loneCut) truncated = true;
                if (lonePixels == null)
                {
                    pairsLeft++;
                    pixSkipped++;
                }
            }

            // Each pixel result replaces one entry with many. The budget shrinks by the extra
            // entries only.
            int budget = CompareMaxItems;
            foreach (var it in found)
            {
                if (it.Content != ContentKind.Image) { result.Add(it); continue; }
                // When the lone pair produced pixels, its B entry is dropped, since the A entry's
                // slot carries the combined result.
                if (lonePixels != null && ReferenceEquals(it, loneB)) continue;
                if (lonePixels != null && ReferenceEquals(it, loneA))
                {
                    result.AddRange(lonePixels);
                    budget -= Math.Max(0, lonePixels.Count - 1);
                    continue;
                }
                // Only paired images (Identical or Differ) go through pixel comparison; one-sided
                // entries pass through unchanged.
                if (it.Kind != DiffKind.Identical && it.Kind != DiffKind.Differ) { result.Add(it); continue; }
                // Beyond the per-page pair limit, the entry is kept as it is, noted and counted as
                // skipped.
                if (pairsLeft <= 0)
                {
                    pixSkipped++;
                    MarkPixUnlocated(it, "像素未比（本页图片超出对数上限）");
                    result.Add(it);
                    continue;
                }

                pairsLeft--;
                // Whole-page mode needs a single image on each side, with both images covering
                // their pages.
                bool whole = imgCountA == 1 && imgCountB == 1
                             && CoversPage(it.BoxA, pageWA, pageHA) && CoversPage(it.BoxB, pageWB, pageHB);
                var pixels = PixelDiffImagePair(it.Page, it.PathA, it.PathB, it.BoxA, it.BoxB, it.Label,
                                                docA, pageA, rotA, docB, pageB, rotB, whole, posTolPt,
                                                Math.Max(0, budget), out bool cut);
                if (cut) truncated = true;
                // When pixels cannot be located, the original pair entry is kept with a note
                // instead of being lost.
                if (pixels == null)
                {
                    MarkPixUnlocated(it, "像素未能定位");
                    result.Add(it);
                }
                else
                {
                    result.AddRange(pixels);
                    budget -= Math.Max(0, pixels.Count - 1);
                }
            }
            return result;
        }

        /// <summary>
        /// Half the page area is the threshold: on a 600×800 page the box needs at least 240000
        /// pt².
        /// </summary>
        private static bool CoversPage(WpfRect box, double pageW, double pageH)
        {
            if (box.Width <= 0 || box.Height <= 0 || pageW <= 0 || pageH <= 0) return false;
            return box.Width * box.Height >= pageW * pageH * 0.5;
        }
    }
}
