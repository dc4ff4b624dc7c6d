using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TelraNia;

namespace PdfTools
{
    /// <summary>
    /// State for click-selection, drag, resize, and hover.
    /// Operates on PdfElementVisual items.
    /// </summary>
    internal sealed class SelectionController
    {
        private readonly Func<DrawingCanvas> _canvas;
        private PdfElementVisual? _hoverVisual;

        public SelectionController(Func<DrawingCanvas> canvas)
        {
            _canvas = canvas;
        }

        // ── Hover ────────────────────────────────────────────────────────────

        public PdfElementVisual? Hovered { get; private set; }

        /// <summary>Attach the hover visual to the canvas if needed and clear its content.</summary>
        public void RefreshHoverVisual()
        {
            var store = _canvas();
            // With no canvas available, no hover visual is created.
            if (store == null) return;

            // A hover visual whose parent is null is no longer in the canvas tree, so a new one is
            // created and added in its place.
            if (_hoverVisual == null || VisualTreeHelper.GetParent(_hoverVisual) == null)
            {
                _hoverVisual = new PdfElementVisual(-999, IntPtr.Zero, PdfElemType.Path);
                store.AddVisual(_hoverVisual);
            }
            // Opening and disposing the drawing context without drawing anything leaves the hover
            // visual empty.
            using var dc = _hoverVisual.RenderOpen();
        }

        /// <summary>
        /// Hit test from the topmost item down: handle hits win first.
        /// When several items are selected, a selected item's bbox (slightly inflated) counts as a "body" hit.
        /// A body hit on the only selected item is deferred so that other items under the pointer win.
        /// </summary>
        public static (PdfElementVisual? item, string? handle) HitTestElements(
            IList<PdfElementVisual> items, Point p2)
        {
            int selectedCount = 0;
            for (int i = 0; i < items.Count; i++)
                if (items[i].IsSelected) selectedCount++;
            bool multiSelected = selectedCount > 1;

            PdfElementVisual? firstSelectedOutside = null;
            string? firstHandle = null;

            // Walks from the end of the list, so later items count as on top and win over earlier
            // ones.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var v = items[i];
                var h = v.HitTestHandle(p2);

                if (h == null && v.IsSelected && multiSelected)
                {
                    var bb = v.GetBounds();
                    if (!bb.IsEmpty)
                    {
                        // Grows the box by 4 on each side: a 10×10 box at (0,0) becomes 18×18 at
                        // (-4,-4).
                        bb.Inflate(4, 4);                    // small jitter tolerance
                        if (bb.Contains(p2)) h = "body";
                    }
                }

                if (h == null) continue;

                // Any value other than "body" or "outer" is a resize handle.
                if (h != "body" && h != "outer")
                    return (v, h);                           // handle hit — highest priority

                if (!v.IsSelected || multiSelected)
                    return (v, h);                           // body hit on unselected, or with several selected

                // Only the topmost such hit is kept. It is returned only if nothing else under the
                // pointer matched.
                firstSelectedOutside ??= v;                  // body hit on the only selected item → try next
                firstHandle ??= h;
            }

            return firstSelectedOutside != null
                ? (firstSelectedOutside, firstHandle)
                : (null, null);
        }

        /// <summary>
        /// Same priority logic, but when exactly one unlocked item is selected and the pointer hits it,
        /// that item wins; on a body/outer hit the originally found item is returned as the container visual.
        /// </summary>
        public static (PdfElementVisual? item, string? handle, PdfElementVisual? containerVisual)
            HitTestWithSelection(IList<PdfElementVisual> items, Point p2)
        {
            var (item, handle) = HitTestElements(items, p2);
            if (item != null && !item.IsSelected)
            {
                PdfElementVisual? selected = null;
                int selectedCount = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    if (!items[i].IsSelected) continue;
                    selected = items[i];
                    // Counting stops at two, since only "exactly one selected" matters below.
                    if (++selectedCount > 1) break;
                }

                var h = selected?.HitTestHandle(p2);
                // A locked selection never takes priority over the item found under the pointer.
                if (selectedCount == 1 && selected != null && !selected.IsLocked && h != null)
                    return (selected, h, h == "body" || h == "outer" ? item : null);
            }
            return (item, handle, null);
        }

        public (PdfElementVisual? item, string? handle) UpdateHover(IList<PdfElementVisual> items, Point p2)
        {
            var (item, handle, container) = HitTestWithSelection(items, p2);
            // The hover visual is cleared only when the hovered item changes, not on every move
            // over the same item.
            if (!ReferenceEquals(item, Hovered))
            {
                Hovered = item;
                if (_hoverVisual != null)
                    using (_hoverVisual.RenderOpen()) { }
            }
            return (item, handle);
        }

        public void ClearHover()
        {
            Hovered = null;
            if (_hoverVisual != null)
                using (_hoverVisual.RenderOpen()) { }
        }

        // ── Reset ────────────────────────────────────────────────────────────

        public void Reset()
        {
            Hovered = null;
            _hoverVisual = null;
            _dragDelta = new Vector(0, 0);
            // Also drops any pending resize snapshot.
            EndResize();
        }

        // ── Cursor helpers ───────────────────────────────────────────────────

        public static Cursor CursorForHandle(string h) => h switch
        {
            "TL" or "BR" => Cursors.SizeNWSE,
            "BL" or "TR" => Cursors.SizeNESW,
            "MT" or "MB" => Cursors.SizeNS,
            "ML" or "MR" => Cursors.SizeWE,
            _            => Cursors.SizeAll
        };

        // ── Drag state ───────────────────────────────────────────────────────

        private Vector _dragDelta = new Vector(0, 0);
        public Vector DragDelta => _dragDelta;

        /// <summary>
        /// Offsets add up across moves: (3,0) then (2,-1) gives (5,-1) until reset.
        /// </summary>
        public void AddDragDelta(Vector delta) => _dragDelta += delta;
        public void ResetDragDelta()          => _dragDelta = new Vector(0, 0);

        // ── Resize state ─────────────────────────────────────────────────────

        public List<Rect>? ResizeBefore { get; private set; }
        public List<PdfElementVisual>? ResizeItems { get; private set; }

        public void BeginResize(List<PdfElementVisual> items)
        {
            // Keeps the caller's list itself, not a copy.
            ResizeItems = items;
            // Rect is a value type, so these bounds stay as they were when the resize began.
            ResizeBefore = items.Select(v => v.BoundsRect).ToList();
        }

        public void EndResize()
        {
            ResizeBefore = null;
            ResizeItems = null;
        }
    }
}
