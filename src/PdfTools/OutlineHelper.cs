/*
 * Moves a PDF bookmark tree between PDFsharp and a list of OutlineNode values. Reading walks
 * doc.Outlines recursively and turns each entry into a node with a page index, an external URI, or
 * neither. RemapPageIndices and PruneUnmappedOutlines then rewrite those indices after pages are
 * reordered or subset. WriteOutlines rebuilds the tree in a target document, and CopyPageMode
 * carries the open mode over. Reading and writing share a depth limit and a total-node budget. The
 * budget is held in a one-element array so every recursion level draws from one count. Reading
 * also keeps an identity set that stops cycles. Counters go to an optional ImportReport.
 */
using System;
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace PdfTools
{
    // 书签目标：None = 纯容器（没有跳转），Page = 本文件的页，External = 外链 URI。
    internal enum OutlineTarget
    {
        None = 0,
        Page,
        External,
    }

    // 书签树的读出、改页号、裁剪与写回（PDFsharp）。层级与总数守护同 PdfSplitter。
    internal static class OutlineHelper
    {
        /// <summary>
        /// Roots are depth 0, so a node at depth 16 or deeper is dropped and at most 16 levels
        /// survive.
        /// </summary>
        public const int MaxDepth = 16;
        /// <summary>
        /// Cap on the whole tree, not on each level. It is enforced through the shared budget
        /// array.
        /// </summary>
        public const int MaxNodes = 5000;

        public static List<OutlineNode> ExtractOutlines(PdfDocument doc)
        {
            return ExtractOutlines(doc, null);
        }

        public static List<OutlineNode> ExtractOutlines(PdfDocument doc, ImportReport report)
        {
            List<OutlineNode> result = new List<OutlineNode>();
            if (doc == null) return result;
            PdfOutlineCollection roots;
            // Failing to read doc.Outlines yields an empty list instead of an exception.
            try { roots = doc.Outlines; } catch { return result; }
            if (roots == null || roots.Count == 0) return result;
            // Maps page object numbers to page indices. It is built once here and handed to
            // PdfSplitter.SourcePageIndexOfOutline for every bookmark, so targets are resolved
            // without a search per node. Pages without a reference are left out.
            Dictionary<int, int> refToPage = new Dictionary<int, int>();
            for (int i = 0; i < doc.PageCount; i++)
            {
                PdfReference r = doc.Pages[i].Reference;
                if (r != null) refToPage[r.ObjectNumber] = i;
            }
            // Uses identity rather than value equality. An outline dictionary reached a second
            // time through a loop or shared link is dropped, so reading never recurses forever.
            HashSet<PdfDictionary> seen = new HashSet<PdfDictionary>(ReferenceComparer.Instance);
            // A single-element array, so decrements made deep in the recursion are seen by all
            // callers. A plain int parameter would give each call its own copy.
            int[] budget = { MaxNodes };
            ReadLevel(roots, result, 0, doc, refToPage, seen, budget, report);
            return result;
        }

        static void ReadLevel(PdfOutlineCollection level, List<OutlineNode> into, int depth, PdfDocument doc,
            Dictionary<int, int> refToPage, HashSet<PdfDictionary> seen, int[] budget, ImportReport report)
        {
            int n;
            // An unreadable count abandons only this level; siblings already read and other levels
            // stay.
            try { n = level.Count; } catch { return; }
            for (int i = 0; i < n; i++)
            {
                PdfOutline src;
                // An entry that throws ends this level's loop, while a null entry is simply
                // skipped.
                try { src = level[i]; } catch { break; }
                if (src == null) continue;
                // A dropped entry adds 1 to DroppedByGuard. Its children are never visited, so
                // unlike WriteLevel the branch below it is not counted.
                if (depth >= MaxDepth || budget[0] <= 0 || !seen.Add(src))
                {
                    if (report != null) report.DroppedByGuard++;
                    continue;
                }
                // The budget is spent only after every guard has passed, so dropped entries do not
                // use it up.
                budget[0]--;
                OutlineNode node = new OutlineNode(src.Title, OutlineNode.NoPage);
                try { node.Opened = src.Opened; } catch { }
                try
                {
                    node.Style = src.Style;
                    node.HasStyle = src.Style != PdfOutlineStyle.Regular;
                    XColor c = src.TextColor;
                    // An empty colour or pure black (0,0,0) counts as no colour. WriteLevel writes
                    // black for such nodes anyway, so nothing visible changes.
                    node.HasColor = !c.IsEmpty && (c.R != 0 || c.G != 0 || c.B != 0);
                    if (node.HasColor) node.TextColor = c;
                }
                catch { }
                string uri = ExternalUriOf(src);
                // A resolved page wins over a link. The /URI action is used only when no page
                // resolves; with neither, the node keeps NoPage and acts as a container.
                int page = PdfSplitter.SourcePageIndexOfOutline(src, doc, refToPage);
                if (page >= 0)
                {
                    node.PageIndex = page;
                    node.Target = OutlineTarget.Page;
                    try
                    {
                        node.DestType = src.PageDestinationType;
                        node.Left = src.Left;
                        node.Top = src.Top;
                        node.Zoom = src.Zoom;
                        // Right and Bottom stay unset when PDFsharp reports NaN, so WriteLevel
                        // copies them only when a real value was read.
                        if (!double.IsNaN(src.Right)) node.Right = src.Right;
                        if (!double.IsNaN(src.Bottom)) node.Bottom = src.Bottom;
                    }
                    catch { }
                }
                else if (uri != null)
                {
                    node.ExternalUri = uri;
                    node.Target = OutlineTarget.External;
                    if (report != null) report.ExternalKept++;
                }
                // Every node read is counted, including containers and external links.
                if (report != null) report.Kept++;
                into.Add(node);
                PdfOutlineCollection kids = null;
                // Children are read only when HasChildren is true. An error leaves the node as a
                // leaf, but the node itself is kept.
                try { if (src.HasChildren) kids = src.Outlines; } catch { }
                if (kids != null) ReadLevel(kids, node.Children, depth + 1, doc, refToPage, seen, budget, report);
            }
        }

        static string ExternalUriOf(PdfOutline src)
        {
            try
            {
                // The action may sit behind an indirect reference, hence Deref.
                PdfDictionary action = Deref(src.Elements["/A"]) as PdfDictionary;
                if (action == null) return null;
                PdfName s = Deref(action.Elements["/S"]) as PdfName;
                // The action type is accepted with or without its leading slash. Any other action
                // type means no external target.
                if (s == null || (s.Value != "/URI" && s.Value != "URI")) return null;
                PdfString u = Deref(action.Elements["/URI"]) as PdfString;
                // An empty URI is treated as no link. Any exception in the lookup also gives null.
                return u == null || string.IsNullOrEmpty(u.Value) ? null : u.Value;
            }
            catch { return null; }
        }

        /// <summary>
        /// Follows one level of indirection. Direct items, including null, are returned unchanged.
        /// </summary>
        static PdfItem Deref(PdfItem item)
        {
            PdfReference r = item as PdfReference;
            return r == null ? item : r.Value;
        }

        /// <summary>
        /// Recursive count that skips null entries. For example, two roots with one child each give
        /// 4.
        /// </summary>
        public static int CountOutlines(List<OutlineNode> nodes)
        {
            if (nodes == null) return 0;
            int count = 0;
            foreach (OutlineNode n in nodes)
                if (n != null) count += 1 + CountOutlines(n.Children);
            return count;
        }

        /// <summary>
        /// A null list gives an empty list, never null, and null entries are left out of the copy.
        /// </summary>
        public static List<OutlineNode> CloneOutlines(List<OutlineNode> nodes)
        {
            List<OutlineNode> copy = new List<OutlineNode>();
            if (nodes == null) return copy;
            foreach (OutlineNode n in nodes)
                if (n != null) copy.Add(n.Clone());
            return copy;
        }

        // After pages moved: every page target goes through remap; a page that no longer exists
        // leaves the bookmark as a container (its children stay).
        public static void RemapPageIndices(List<OutlineNode> nodes, Func<int, int?> remap, int newPageCount)
        {
            if (nodes == null || remap == null) return;
            foreach (OutlineNode n in nodes)
            {
                if (n == null) continue;
                if (n.PageIndex != OutlineNode.NoPage)
                {
                    int? to = remap(n.PageIndex);
                    // Example with newPageCount 10: remap returning 3 moves the bookmark to 3,
                    // while 12 or null clears its page. Children are remapped either way.
                    if (to.HasValue && to.Value >= 0 && to.Value < newPageCount) n.PageIndex = to.Value;
                    else
                    {
                        n.PageIndex = OutlineNode.NoPage;
                        // Only page targets become containers; an External target is left as it
                        // is.
                        if (n.Target == OutlineTarget.Page) n.Target = OutlineTarget.None;
                    }
                }
                RemapPageIndices(n.Children, remap, newPageCount);
            }
        }

        // For a subset of pages: bookmarks whose page is not kept are removed (their kept children
        // move up into their place), the others get the new page number. Containers left without
        // children are removed too.
        public static void PruneUnmappedOutlines(List<OutlineNode> nodes, Func<int, int?> map)
        {
            if (nodes == null || map == null) return;
            // Children are pruned first, so any children promoted below have already been
            // remapped. That is why the index skips past them afterwards.
            for (int i = 0; i < nodes.Count; i++)
            {
                OutlineNode n = nodes[i];
                // Decrementing i before removal makes the next element, which shifts into slot i,
                // get checked.
                if (n == null) { nodes.RemoveAt(i--); continue; }
                bool hadChildren = n.Children.Count > 0;
                PruneUnmappedOutlines(n.Children, map);
                if (n.PageIndex != OutlineNode.NoPage)
                {
                    int? to = map(n.PageIndex);
                    // Only a missing or negative result removes the bookmark; no upper bound is
                    // checked here.
                    if (to.HasValue && to.Value >= 0) { n.PageIndex = to.Value; continue; }
                    nodes.RemoveAt(i);
                    nodes.InsertRange(i, n.Children);
                    // Trace: A at index 0 with kept children B and C is replaced by B and C, i
                    // becomes 0 + 2 − 1 = 1, and the loop's i++ moves on to 2, past both. With no
                    // children, i drops by one so the shifted element is examined.
                    i += n.Children.Count - 1;
                    continue;
                }
                // A container is removed only if pruning emptied it. One that started without
                // children stays, and an external link always stays.
                if (hadChildren && n.Children.Count == 0 && n.Target != OutlineTarget.External) nodes.RemoveAt(i--);
            }
        }

        public static int WriteOutlines(PdfDocument doc, List<OutlineNode> nodes, int pageCount)
        {
            return WriteOutlines(doc, nodes, pageCount, null);
        }

        // Writes the tree into doc.Outlines; returns how many bookmarks were written. A page target
        // outside the document drops the bookmark with its branch (DroppedBadTarget); depth and
        // total caps drop the rest (DroppedByGuard).
        public static int WriteOutlines(PdfDocument doc, List<OutlineNode> nodes, int pageCount, ImportReport report)
        {
            // Null or empty input writes nothing. Bookmarks are appended to whatever doc.Outlines
            // already holds; nothing is cleared first.
            if (doc == null || nodes == null || nodes.Count == 0) return 0;
            // Clamped to the real page count, so the doc.Pages index below is always in range.
            pageCount = Math.Min(pageCount, doc.PageCount);
            int[] budget = { MaxNodes };
            int written = WriteLevel(doc, doc.Outlines, nodes, pageCount, 0, budget, report);
            // Only bookmarks actually written are added to Kept.
            if (report != null) report.Kept += written;
            return written;
        }

        static int WriteLevel(PdfDocument doc, PdfOutlineCollection into, List<OutlineNode> nodes, int pageCount,
            int depth, int[] budget, ImportReport report)
        {
            int written = 0;
            foreach (OutlineNode n in nodes)
            {
                if (n == null) continue;
                if (depth >= MaxDepth || budget[0] <= 0)
                {
                    // The whole branch is counted because its children are skipped along with the
                    // node.
                    if (report != null) report.DroppedByGuard += 1 + CountOutlines(n.Children);
                    continue;
                }
                bool toPage = n.PageIndex != OutlineNode.NoPage;
                // A bad page index drops the node together with its subtree, even if its children
                // point at valid pages.
                if (toPage && (n.PageIndex < 0 || n.PageIndex >= pageCount))
                {
                    if (report != null) report.DroppedBadTarget += 1 + CountOutlines(n.Children);
                    continue;
                }
                budget[0]--;
                XColor color = n.HasColor ? n.TextColor : XColors.Black;
                PdfOutlineStyle style = n.HasStyle ? n.Style : PdfOutlineStyle.Regular;
                PdfOutline o;
                if (toPage)
                {
                    o = into.Add(n.Title ?? "", doc.Pages[n.PageIndex], n.Opened, style, color);
                    // Destination details are copied inside a try. A failure keeps the bookmark
                    // with its default view instead of losing it.
                    try
                    {
                        o.PageDestinationType = n.DestType;
                        if (n.Left.HasValue) o.Left = n.Left;
                        if (n.Top.HasValue) o.Top = n.Top;
                        if (n.Right.HasValue) o.Right = n.Right.Value;
                        if (n.Bottom.HasValue) o.Bottom = n.Bottom.Value;
                        if (n.Zoom.HasValue) o.Zoom = n.Zoom;
                    }
                    catch { }
                }
                else
                {
                    // Containers and links are created without a page, then added to the parent
                    // collection.
                    o = new PdfOutline(n.Title ?? "", null, n.Opened, style, color);
                    into.Add(o);
                    if (n.Target == OutlineTarget.External && !string.IsNullOrEmpty(n.ExternalUri))
                    {
                        // The /URI action is built by hand as a dictionary and set as the
                        // bookmark's /A entry.
                        PdfDictionary action = new PdfDictionary(doc);
                        action.Elements.SetName("/S", "/URI");
                        action.Elements.SetString("/URI", n.ExternalUri);
                        o.Elements.SetValue("/A", action);
                    }
                }
                written++;
                if (n.Children.Count > 0)
                    written += WriteLevel(doc, o.Outlines, n.Children, pageCount, depth + 1, budget, report);
            }
            return written;
        }

        // /PageMode: the source's mode is kept, but "open with the outline panel" only when the
        // saved file has an outline; a user-built outline on a file without a mode shows the panel.
        public static void CopyPageMode(PdfDocument dst, PdfDocument src, bool hasOutline, bool editedByUser)
        {
            if (dst == null) return;
            PdfCatalog dcat = dst.Internals.Catalog;
            PdfName mode = null;
            // A null src or any read failure leaves mode null.
            try { mode = src == null ? null : Deref(src.Internals.Catalog.Elements["/PageMode"]) as PdfName; } catch { }
            string value = mode == null ? null : mode.Value;
            // Example: a source set to /UseOutlines that is saved without an outline loses the
            // mode. A source with /UseThumbs keeps it. A source with no mode gets /UseOutlines
            // only if the user edited an outline that exists.
            if (value == "/UseOutlines" && !hasOutline) value = null;
            if (value == null && hasOutline && editedByUser) value = "/UseOutlines";
            if (value == null) dcat.Elements.Remove("/PageMode");
            else dcat.Elements.SetName("/PageMode", value);
        }

        sealed class ReferenceComparer : IEqualityComparer<PdfDictionary>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(PdfDictionary a, PdfDictionary b) { return ReferenceEquals(a, b); }
            /// <summary>
            /// RuntimeHelpers.GetHashCode bypasses any Equals or GetHashCode override, so two
            /// distinct dictionaries never collide as "the same" node.
            /// </summary>
            public int GetHashCode(PdfDictionary o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }
}
