/*
 * Keeps drawing visuals in its own VisualCollection and reports them to WPF before the panel's
 * normal children, so they render beneath those children. Objects wait in a pending queue while
 * merge mode and a bulk import are both on. Methods that need exact positions flush that queue
 * first. The remaining methods restore layer order, hit-test from the top layer down, and scroll
 * an enclosing ScrollViewer smoothly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelraNia
{
    /// <summary>
    /// 画布：承载 DrawingVisual（标注对象、PDF 对象、底图分块），数量大时比逐个 UIElement 轻。
    /// 子元素（Children）照常排版；DrawingVisual 画在它们之下，顺序即上下层次（后加的在上）。
    /// 合并模式下的批量导入先把对象排队，FlushMerged 一次挂上画布。
    /// </summary>
    public class DrawingCanvas : Canvas
    {
        private readonly VisualCollection _visuals;
        private readonly List<Visual> _pending = new List<Visual>();
        private bool _mergeMode;
        private bool _bulkImport;
        private DispatcherTimer _scrollTimer;

        public DrawingCanvas()
        {
            _visuals = new VisualCollection(this);
            AllVisuals = new VisualSet(this);
        }

        /// <summary>已挂在画布上的对象，自下而上。</summary>
        public IEnumerable<Visual> Visuals => _visuals.Cast<Visual>();

        /// <summary>画布持有的全部对象，含批量导入中尚未挂上的。</summary>
        public VisualSet AllVisuals { get; }

        public void AddVisual(Visual v)
        {
            if (v == null) return;
            // Objects are queued only when both flags are set; merge mode alone adds them straight
            // to the canvas.
            if (_mergeMode && _bulkImport) { _pending.Add(v); return; }
            _visuals.Add(v);
        }

        /// <summary>插到第 <paramref name="index"/> 层（越界时夹到最底或最顶）。</summary>
        public void InsertVisual(int index, Visual v)
        {
            if (v == null) return;
            // Flushing first makes the index refer to the full order, queued objects included.
            FlushMerged();
            // An index of -5 inserts at the bottom, and one past the count inserts at the top.
            _visuals.Insert(Math.Max(0, Math.Min(index, _visuals.Count)), v);
        }

        public void RemoveVisual(Visual v)
        {
            if (v == null) return;
            // A queued visual is only taken out of the queue; otherwise it is removed from the
            // attached visuals.
            if (_pending.Remove(v)) return;
            _visuals.Remove(v);
        }

        /// <summary>层次序号；不在画布上为 -1。</summary>
        public int IndexOf(Visual v)
        {
            if (v == null) return -1;
            int i = _visuals.IndexOf(v);
            if (i >= 0) return i;
            int p = _pending.IndexOf(v);
            // Queued visuals count after the attached ones: with 10 attached, the third queued one
            // is index 12.
            return p >= 0 ? _visuals.Count + p : -1;
        }

        /// <summary>用若干新对象顶替 <paramref name="old"/> 的位置（不在画布上时加在最上层）。</summary>
        public void ReplaceVisual(BaseVisual old, List<BaseVisual> replacements)
        {
            FlushMerged();
            // Replacements go where old was and keep their order; a null or absent old puts them
            // on top.
            int at = old != null ? _visuals.IndexOf(old) : -1;
            if (at >= 0) _visuals.RemoveAt(at);
            else at = _visuals.Count;
            if (replacements == null) return;
            foreach (var r in replacements)
            {
                // Null replacements and ones already on the canvas are skipped, and at advances
                // only for the ones inserted.
                if (r == null || _visuals.Contains(r)) continue;
                _visuals.Insert(at++, r);
            }
        }

        /// <summary>把对象放回第 <paramref name="index"/> 层。</summary>
        public void RestoreVisualZOrder(BaseVisual v, int index)
        {
            if (v == null) return;
            FlushMerged();
            _visuals.Remove(v);
            _visuals.Insert(Math.Max(0, Math.Min(index, _visuals.Count)), v);
        }

        /// <summary>
        /// 把 <paramref name="restored"/> 中不在画布上的对象放回去，层次按先前记下的完整次序 <paramref name="order"/>：
        /// 每个对象插在 order 里排在它后面、且此刻在画布上的第一个对象之下。
        /// </summary>
        public void RestoreVisuals(List<Visual> order, IEnumerable<Visual> restored)
        {
            if (restored == null) return;
            FlushMerged();
            var want = new HashSet<Visual>(restored.Where(v => v != null));
            var sequence = order ?? new List<Visual>();
            for (int i = 0; i < sequence.Count; i++)
            {
                var v = sequence[i];
                // Remove both checks membership and marks v as handled, so a visual listed twice
                // in order is placed once.
                if (!want.Remove(v) || _visuals.Contains(v)) continue;
                int at = _visuals.Count;
                for (int j = i + 1; j < sequence.Count; j++)
                {
                    int k = _visuals.IndexOf(sequence[j]);
                    // Example: with order A, B, C and only C on the canvas, restoring A puts it
                    // just below C; restoring B then finds C first and lands between A and C.
                    if (k >= 0) { at = k; break; }
                }
                _visuals.Insert(at, v);
            }
            // Visuals missing from the recorded order go on top.
            foreach (var v in want)
                if (!_visuals.Contains(v)) _visuals.Add(v);
        }

        public void Clear()
        {
            _pending.Clear();
            // The bulk flag is reset too, so objects added after Clear go straight onto the
            // canvas.
            _bulkImport = false;
            _visuals.Clear();
        }

        /// <summary>合并模式：开着时，BeginBulkImport 之后加的对象先排队，FlushMerged 一次挂上；关掉时先挂上排队的。</summary>
        public void SetMergeMode(bool on)
        {
            // Flushing on the way out means turning merge mode off never leaves objects queued.
            if (!on) FlushMerged();
            _mergeMode = on;
        }

        public void BeginBulkImport()
        {
            if (_mergeMode) _bulkImport = true;
        }

        /// <summary>把批量导入排队的对象按次序挂上画布，结束本批。每帧渲染前也会调用。</summary>
        public void FlushMerged()
        {
            _bulkImport = false;
            if (_pending.Count == 0) return;
            var batch = _pending.ToArray();
            _pending.Clear();
            foreach (var v in batch) _visuals.Add(v);
        }

        /// <summary>点 <paramref name="p"/>（画布坐标）处最上层的可见对象（按其包围盒，留 3 个单位余量）。</summary>
        public BaseVisual PickTopmost(Point p)
        {
            // Scans from the top layer down, skipping hidden objects and visuals that are not
            // BaseVisual, so the first box hit is the topmost one.
            for (int i = _visuals.Count - 1; i >= 0; i--)
            {
                if (!(_visuals[i] is BaseVisual bv) || bv.IsHidden) continue;
                Rect b = bv.GetBounds();
                if (b.IsEmpty) continue;
                // Inflating by 3 on each side widens, for example, the 10 by 0 box of a horizontal
                // line to 16 by 6, so it can still be hit.
                b.Inflate(3, 3);
                if (b.Contains(p)) return bv;
            }
            return null;
        }

        /// <summary>让外层滚动视图平滑滚动，使画布点 <paramref name="p"/> 居中。</summary>
        public void AnimateScrollToCanvasPoint(Point p)
        {
            ScrollViewer sv = FindScrollViewer();
            if (sv == null) return;
            Point inViewport;
            // TransformToVisual throws when the canvas and the viewer share no visual ancestor; in
            // that case the scroll is skipped.
            try { inViewport = TransformToVisual(sv).Transform(p); }
            catch (InvalidOperationException) { return; }
            double fromX = sv.HorizontalOffset, fromY = sv.VerticalOffset;
            // The target offset centres p in the viewport and is clamped to 0..ScrollableWidth,
            // and likewise for the vertical offset.
            double toX = Math.Max(0, Math.Min(sv.ScrollableWidth, fromX + inViewport.X - sv.ViewportWidth / 2));
            double toY = Math.Max(0, Math.Min(sv.ScrollableHeight, fromY + inViewport.Y - sv.ViewportHeight / 2));
            _scrollTimer?.Stop();
            const int steps = 12;
            int step = 0;
            _scrollTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            _scrollTimer.Tick += (s, e) =>
            {
                step++;
                double t = (double)step / steps;
                // Twelve ticks of about 16 ms give roughly a 0.2 s glide; at halfway (t = 0.5) the
                // offset has already covered 87.5% of the distance.
                double ease = 1 - (1 - t) * (1 - t) * (1 - t);   // ease-out cubic
                sv.ScrollToHorizontalOffset(fromX + (toX - fromX) * ease);
                sv.ScrollToVerticalOffset(fromY + (toY - fromY) * ease);
                if (step >= steps) ((DispatcherTimer)s).Stop();
            };
            _scrollTimer.Start();
        }

        private ScrollViewer FindScrollViewer()
        {
            DependencyObject d = this;
            while (d != null)
            {
                d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
                if (d is ScrollViewer sv) return sv;
            }
            return null;
        }

        // The drawing visuals come first, so the panel's child elements lie above them.
        protected override int VisualChildrenCount => _visuals.Count + base.VisualChildrenCount;

        protected override Visual GetVisualChild(int index)
        {
            // Indices below the drawing visuals' count address them; higher indices are shifted
            // down into the base panel's children.
            if (index < _visuals.Count) return _visuals[index];
            return base.GetVisualChild(index - _visuals.Count);
        }

        /// <summary>全部对象（已挂上与排队中），可清空。</summary>
        public sealed class VisualSet : IEnumerable<Visual>
        {
            private readonly DrawingCanvas _owner;
            internal VisualSet(DrawingCanvas owner) { _owner = owner; }

            public void Clear() => _owner.Clear();

            public IEnumerator<Visual> GetEnumerator()
            {
                // Attached visuals come first, then queued ones, matching the order IndexOf
                // reports.
                foreach (Visual v in _owner._visuals) yield return v;
                foreach (Visual v in _owner._pending) yield return v;
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
