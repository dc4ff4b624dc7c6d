/*
 * Renders a laid-out Markdown page as one centred sheet of paper inside a scroll host, and maps
 * pointer points to text positions for links, colour bands, caret hits and selection. SetLayout
 * stores the page and marks it dirty; the next arrange runs BuildVisuals, which paints the paper,
 * records link boxes and builds only the chunks near the viewport. SetViewport then adds and drops
 * chunks as the host scrolls. Hit testing turns a y into a line by binary search and an x into an
 * offset through cached per-run character starts. The selection is one more visual, kept last in
 * the child list so it draws over the text.
 */
using System;
using System.Collections.Generic;
using Licensing;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    /// <summary>
    /// A page that flows as one continuous sheet, like a web page: step the wheel and the next
    /// line arrives. Everything comes from <see cref="MarkdownRenderer"/>.
    ///
    /// Long documents are drawn in 1500-device-unit chunks, each its own <see cref="DrawingVisual"/>,
    /// so scrolling redraws only what is near the viewport. Chunks that fall outside the band around
    /// the viewport are dropped and built again when they come back into view.
    ///
    /// Selection is anchored to (page line, character offset). Scrolling does not clear the
    /// selection; loading a new layout does.
    /// </summary>
    public sealed class MdFlowView : FrameworkElement
    {
        /// <summary>
        /// A single static brush serves every instance; freezing it lets it be shared and skips
        /// change tracking.
        /// </summary>
        static readonly Brush SelFill = Frozen(new SolidColorBrush(Color.FromArgb(90, 30, 120, 215)));
        static Brush Frozen(Brush b) { b.Freeze(); return b; }

        public const double ChunkHeight = 1500;   // device DIP per chunk
        public const double PadX = 28;
        public const double PadTop = 24, PadBottom = 28;
        public const double Gutter = 48;
        public const double MinColumn = 320, MaxColumn = 880;

        readonly VisualCollection _visuals;
        PageLayout _layout;
        string _family = "Segoe UI";
        Color _ink = Colors.Black, _paper = Colors.White;
        bool _dirty = true;
        /// <summary>
        /// A starting value of -1 never matches a real size, so the first arrange always builds.
        /// </summary>
        double _builtWidth = -1, _builtHeight = -1;
        const int DefaultChunkCount = 2;           // documents that don't report a viewport yet
        int _chunkCount;
        double _paperX, _paperW, _contentX;

        readonly Dictionary<int, DrawingVisual> _chunkVisuals = new Dictionary<int, DrawingVisual>();
        /// <summary>
        /// Keys to drop are gathered here first, because entries cannot be removed from
        /// _chunkVisuals while it is being enumerated.
        /// </summary>
        readonly List<int> _pruneKeys = new List<int>();
        readonly List<Rect> _linkRects = new List<Rect>();
        readonly List<string> _linkUrls = new List<string>();
        /// <summary>
        /// Holds character x-starts per run, scaled to the run's laid-out width; it is cleared
        /// whenever a new layout arrives.
        /// </summary>
        readonly Dictionary<TextRun, double[]> _prefixCache = new Dictionary<TextRun, double[]>();

        double _viewportTop, _viewportHeight;

        TextPosition? _selAnchor, _selCaret;
        DrawingVisual _selVisual;
        public MdFlowView()
        {
            _visuals = new VisualCollection(this);
            ClipToBounds = true;
        }

        /// <summary>
        /// Returns 0 for a missing or NaN width; otherwise the width less the gutter, capped by
        /// maxColumn (or MaxColumn when maxColumn is 0) and floored at MinColumn. For example, 1000
        /// gives min(880, 952) = 880, and 300 gives min(880, 252) = 252, which the floor raises to
        /// 320.
        /// </summary>
        public static double ColumnWidthFor(double viewportWidth, double maxColumn = 0)
        {
            if (!(viewportWidth > 0) || double.IsNaN(viewportWidth)) return 0;
            double c = maxColumn > 0 ? maxColumn : MaxColumn;
            return Math.Max(MinColumn, Math.Min(c, viewportWidth - Gutter));
        }

        /// <summary>
        /// A new layout drops the selection and the prefix cache, because line indices and run
        /// widths from the old page no longer apply. Measure is invalidated too, since
        /// ContentHeight changes.
        /// </summary>
        internal void SetLayout(PageLayout L, string family, Color ink, Color paper)
        {
            _layout = L;
            _family = string.IsNullOrEmpty(family) ? "Segoe UI" : family;
            _ink = ink;
            _paper = paper;
            _selAnchor = _selCaret = null;
            _prefixCache.Clear();
            _dirty = true;
            InvalidateMeasure();
            InvalidateArrange();
        }

        internal void SetPaper(Color c)
        {
            if (c == _paper) return;
            _paper = c;
            // The paper visual is repainted on next arrange.
            _dirty = true;
            InvalidateArrange();
        }

        internal void SetInk(Color c)
        {
            if (c == _ink) return;
            _ink = c;
            _dirty = true;
            InvalidateArrange();
        }

        internal double ContentHeight => _layout != null ? _layout.Height + PadTop + PadBottom : 0;
        internal double ContentWidth => _layout != null ? _layout.Width : 0;

        /// <summary>
        /// Calls with NaN or non-positive heights are ignored, a negative top is clamped to 0, and
        /// moves under half a unit are skipped. While the view is dirty, chunks are left to the
        /// pending rebuild.
        /// </summary>
        internal void SetViewport(double top, double height)
        {
            if (double.IsNaN(top) || double.IsNaN(height) || !(height > 0)) return;
            if (top < 0) top = 0;
            if (Math.Abs(top - _viewportTop) < 0.5 && Math.Abs(height - _viewportHeight) < 0.5) return;
            _viewportTop = top;
            _viewportHeight = height;
            if (!_dirty) UpdateChunksForViewport();
        }

        // ── links ───────────────────────────────────────────────────────────
        internal bool HitTestLink(Point p, out string url)
        {
            // Each box is widened by one unit on every side, and the first box containing the
            // point wins, so overlapping links resolve in layout order.
            for (int i = 0; i < _linkRects.Count; i++)
                if (p.X >= _linkRects[i].X - 1 && p.X <= _linkRects[i].Right + 1 &&
                    p.Y >= _linkRects[i].Y - 1 && p.Y <= _linkRects[i].Bottom + 1) { url = _linkUrls[i]; return true; }
            url = null;
            return false;
        }

        /// <summary>
        /// Only bands that carry text can be hit. Each band's right edge is first limited by
        /// ClampToDecor, and bands left with no width are skipped.
        /// </summary>
        internal bool HitTestBand(Point p, out Rect box, out string text)
        {
            box = Rect.Empty; text = null;
            if (_layout == null) return false;
            for (int i = 0; i < _layout.Bands.Count; i++)
            {
                ColorBlock seg = _layout.Bands[i];
                if (string.IsNullOrEmpty(seg.Text)) continue;
                double right = _layout.ClampToDecor(seg.Left + seg.Width);
                double w = right - seg.Left;
                if (w <= 0) continue;
                Rect r = new Rect(_contentX + seg.Left, PadTop + seg.Top, w, seg.Height);
                if (!(p.X >= r.X && p.X <= r.Right && p.Y >= r.Y && p.Y <= r.Bottom)) continue;
                box = r; text = seg.Text;
                return true;
            }
            return false;
        }

        // ── selection ───────────────────────────────────────────────────────
        internal bool HasSelection => _selAnchor.HasValue && _selCaret.HasValue && _selAnchor.Value != _selCaret.Value;

        /// <summary>
        /// An unset end is reported as (0,0), so callers should check HasSelection first.
        /// </summary>
        internal void GetSelection(out TextPosition a, out TextPosition b)
        {
            a = _selAnchor ?? new TextPosition(0, 0); b = _selCaret ?? new TextPosition(0, 0);
        }

        internal void SetSelection(TextPosition anchor, TextPosition caret)
        {
            _selAnchor = anchor; _selCaret = caret; DrawSelection();
        }

        internal void ClearSelection()
        {
            if (!_selAnchor.HasValue && !_selCaret.HasValue) return;
            _selAnchor = _selCaret = null; DrawSelection();
        }

        /// <summary>
        /// The two ends are put in order, the line range is clamped to the layout, and each offset
        /// is clamped to its line's length. Lines are joined with '\n'.
        /// </summary>
        internal string GetSelectedText()
        {
            if (_layout == null || !HasSelection) return "";
            var a = _selAnchor.Value; var b = _selCaret.Value;
            if (b < a) { var tmp = a; a = b; b = tmp; }
            var sb = new System.Text.StringBuilder();
            int l0 = Math.Min(b.Line, _layout.Lines.Count - 1), l1 = Math.Max(0, a.Line);
            for (int i = l1; i <= l0; i++)
            {
                string line = LineText(_layout.Lines[i]);
                int s = i == a.Line ? Math.Min(a.Offset, line.Length) : 0;
                int e = i == b.Line ? Math.Min(b.Offset, line.Length) : line.Length;
                if (e < s) e = s;
                if (i > a.Line) sb.Append('\n');
                sb.Append(line, s, e - s);
            }
            return sb.ToString();
        }

        internal bool TryHitTest(Point p, out TextPosition pos)
        {
            pos = new TextPosition(0, 0);
            if (_layout == null || _layout.Lines.Count == 0) return false;
            double cx = p.X - _contentX, cy = p.Y - PadTop;
            if (cx < -2 || cx > _layout.Width + 2) return false;
            if (cy < -2 || cy > _layout.Height + 2) return false;
            int li = LineIndexAt(cy);
            if (li < 0) li = 0; if (li > _layout.Lines.Count - 1) li = _layout.Lines.Count - 1;
            pos = new TextPosition(li, OffsetAtX(_layout.Lines[li], cx));
            return true;
        }

        /// <summary>
        /// Unlike TryHitTest this always returns a position, which suits drag-extending a selection
        /// past the page edges. A point above the first line maps to (0,0), and one below the last
        /// line maps to the last line.
        /// </summary>
        internal TextPosition HitTest(Point p)
        {
            if (_layout == null || _layout.Lines.Count == 0) return new TextPosition(0, 0);
            int li = LineIndexAt(p.Y - PadTop);
            if (li < 0) return new TextPosition(0, 0);
            if (li > _layout.Lines.Count - 1) li = _layout.Lines.Count - 1;
            return new TextPosition(li, OffsetAtX(_layout.Lines[li], p.X - _contentX));
        }

        /// <summary>
        /// The word is the longest stretch around the hit character whose characters share one
        /// class. For example, in "foo, bar" a hit at offset 1 spreads to offsets 0..3, giving
        /// "foo".
        /// </summary>
        internal bool GetWordRange(Point p, out TextPosition a, out TextPosition b)
        {
            a = b = new TextPosition(0, 0);
            TextPosition at;
            if (!TryHitTest(p, out at)) return false;
            string line = LineText(_layout.Lines[at.Line]);
            if (line.Length == 0) return false;
            int idx = Math.Min(Math.Max(0, at.Offset), line.Length - 1);
            if (idx >= line.Length) idx = line.Length - 1;
            int cl = CharClassFor(line[idx]);
            int s = idx, en = idx + 1;
            while (s > 0 && CharClassFor(line[s - 1]) == cl) s--;
            while (en < line.Length && CharClassFor(line[en]) == cl) en++;
            a = new TextPosition(at.Line, s);
            b = new TextPosition(at.Line, en);
            return true;
        }

        /// <summary>
        /// Classes: 0 whitespace, 3 punctuation or symbol, 1 code points below 0x2E80, and 2
        /// everything else. A change of class ends a word.
        /// </summary>
        static int CharClassFor(char c)
        {
            if (char.IsWhiteSpace(c)) return 0;
            if (char.IsPunctuation(c) || char.IsSymbol(c)) return 3;
            if (c < 0x2e80) return 1;
            return 2;
        }

        static string LineText(TextLine ln)
        {
            if (ln == null || ln.Runs.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < ln.Runs.Count; i++) sb.Append(ln.Runs[i].Text ?? "");
            return sb.ToString();
        }

        /// <summary>
        /// Counts the same characters that LineText joins, without building a string, so selection
        /// offsets agree between drawing and copying.
        /// </summary>
        static int LineLen(TextLine ln)
        {
            int n = 0;
            for (int i = 0; i < ln.Runs.Count; i++) { string t = ln.Runs[i].Text; if (t != null) n += t.Length; }
            return n;
        }

        /// <summary>
        /// Binary search for the last line whose Top is at or above y. It needs Lines sorted by Top
        /// and returns -1 when y lies above the first line.
        /// </summary>
        int LineIndexAt(double y)
        {
            var lines = _layout.Lines;
            int lo = 0, hi = lines.Count - 1, ans = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (lines[mid].Top <= y) { ans = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return ans;
        }

        /// <summary>
        /// Offset 0 maps to the line's leftmost run edge, and offsets past every run map to its
        /// rightmost edge. An offset exactly on a boundary between runs takes the end of the
        /// earlier run.
        /// </summary>
        double XOf(TextLine ln, int offset)
        {
            if (offset <= 0) return ln.Left + LeftOf(ln);
            int start = 0; double right = ln.Left + RightOf(ln);
            for (int r = 0; r < ln.Runs.Count; r++)
            {
                TextRun q = ln.Runs[r];
                string txt = q.Text ?? "";
                if (txt.Length == 0) continue;
                if (offset <= start + txt.Length)
                {
                    var cs = CharstartsFor(q);
                    return ln.Left + q.Left + cs[offset - start];
                }
                start += txt.Length;
            }
            return right;
        }

        /// <summary>
        /// A point left of a run gives that run's start offset. Inside a run, a binary search finds
        /// the last character start at or before the point, then rounds up when the point is past
        /// the middle of that character. With starts [0,12,26] and a local x of 20, the search
        /// finds 1, and because 20 &gt; (12+26)/2 = 19 the result is 2.
        /// </summary>
        int OffsetAtX(TextLine ln, double rx)
        {
            int start = 0;
            for (int r = 0; r < ln.Runs.Count; r++)
            {
                TextRun q = ln.Runs[r];
                string txt = q.Text ?? "";
                if (txt.Length == 0) continue;
            double abs = ln.Left + q.Left;
            if (rx < abs) return start;
            if (rx <= abs + q.Width)
                {
                    var cs = CharstartsFor(q);
                    int lo = 0, hi = txt.Length - 1, ans = 0;
                    while (lo <= hi)
                    {
                        int mid = (lo + hi) >> 1;
                        if (cs[mid] <= rx - abs) { ans = mid; lo = mid + 1; }
                        else hi = mid - 1;
                    }
                    if (ans < txt.Length && rx - abs > (cs[ans] + cs[ans + 1]) / 2) ans++;
                    return start + ans;
                }
                start += txt.Length;
            }
            return start;
        }

        /// <summary>
        /// Each character is measured alone and the sums are then scaled so the final entry equals
        /// the run's laid-out width. For example, widths 6 and 7 give [0,6,13]; with a run width of
        /// 26 the factor is 2, giving [0,12,26]. Kerning between characters is therefore spread
        /// evenly rather than measured.
        /// </summary>
        double[] CharstartsFor(TextRun q)
        {
            double[] arr;
            if (_prefixCache.TryGetValue(q, out arr)) return arr;
            string text = q.Text ?? "";
            arr = new double[text.Length + 1];
            if (text.Length == 0) { _prefixCache[q] = arr; return arr; }
            var face = new Typeface(new FontFamily(string.IsNullOrEmpty(q.Family) ? _family : q.Family),
                q.Italic ? FontStyles.Italic : FontStyles.Normal,
                q.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            // A PixelsPerDip that is not positive falls back to 1 so FormattedText still gets a
            // usable value.
            double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip; if (!(ppd > 0)) ppd = 1;
            double fs = Math.Max(1, q.Size);
            double acc = 0;
            for (int i = 0; i < text.Length; i++)
            {
                arr[i] = acc;
                var ft = new FormattedText(text.Substring(i, 1), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, fs, Brushes.Black, ppd);
                acc += ft.WidthIncludingTrailingWhitespace;
            }
            arr[text.Length] = acc;
            if (acc > 0 && q.Width > 0)
            {
                double k = q.Width / acc;
                for (int i = 0; i <= text.Length; i++) arr[i] *= k;
            }
            _prefixCache[q] = arr;
            return arr;
        }

        /// <summary>
        /// Runs with no width and no text are ignored; a line without other runs reports 0.
        /// </summary>
        static double LeftOf(TextLine ln)
        {
            double min = double.MaxValue;
            for (int i = 0; i < ln.Runs.Count; i++)
            {
                TextRun q = ln.Runs[i];
                if (q.Width <= 0 && string.IsNullOrEmpty(q.Text)) continue;
                if (q.Left < min) min = q.Left;
            }
            return min != double.MaxValue ? min : 0;
        }

        static double RightOf(TextLine ln)
        {
            double max = 0;
            for (int i = 0; i < ln.Runs.Count; i++)
            {
                TextRun q = ln.Runs[i];
                if (q.Width <= 0 && string.IsNullOrEmpty(q.Text)) continue;
                if (q.Left + q.Width > max) max = q.Left + q.Width;
            }
            return max;
        }

        /// <summary>
        /// The visual is removed and re-added so that it is always last in the child list and
        /// appears only once.
        /// </summary>
        void DrawSelection()
        {
            if (_selVisual == null) _selVisual = new DrawingVisual();
            else if (_visuals.Contains(_selVisual)) _visuals.Remove(_selVisual);
            using (DrawingContext ctx = _selVisual.RenderOpen())
            {
                if (_layout != null && _selAnchor.HasValue && _selCaret.HasValue)
                {
                    var a = _selAnchor.Value; var b = _selCaret.Value;
                    if (b < a) { var t = a; a = b; b = t; }
                    if (a != b)
                    {
                        int l0 = Math.Min(b.Line, _layout.Lines.Count - 1), l1 = Math.Max(0, a.Line);
                        for (int i = l1; i <= l0; i++)
                        {
                            TextLine ln = _layout.Lines[i];
                            int len = LineLen(ln);
                            if (len <= 0) continue;
                            int s = i == a.Line ? Math.Min(Math.Max(0, a.Offset), len) : 0;
                            int e = i == b.Line ? Math.Min(Math.Max(0, b.Offset), len) : len;
                            if (e <= s) continue;
                            double xs, xe;
                            // A whole-line selection uses the outer run edges directly, without
                            // measuring characters.
                            if (s == 0 && e >= len) { xs = ln.Left + LeftOf(ln); xe = ln.Left + RightOf(ln); }
                            else { xs = XOf(ln, s); xe = XOf(ln, e); }
                            if (xe <= xs) continue;
                            // The highlight covers the middle 80% of the line height, with the
                            // height floored at 2 units.
                            double y = Math.Max(2d, ln.Height);
                            ctx.DrawRectangle(SelFill, null, new Rect(_contentX + xs, PadTop + ln.Top + y * 0.1, xe - xs, y * 0.8));
                        }
                    }
                }
            }
            _visuals.Add(_selVisual);
        }

        /// <summary>
        /// Positions order by line first and then by offset, which lets selection code swap the
        /// ends into reading order.
        /// </summary>
        internal struct TextPosition : System.IEquatable<TextPosition>
        {
            public int Line, Offset;
            public TextPosition(int l, int o) { Line = l; Offset = o; }
            public bool Equals(TextPosition o) { return Line == o.Line && Offset == o.Offset; }
            public override bool Equals(object o) { return o is TextPosition && Equals((TextPosition)o); }
            public override int GetHashCode() { return Line * 397 ^ Offset; }
            public static bool operator ==(TextPosition x, TextPosition y) { return x.Equals(y); }
            public static bool operator !=(TextPosition x, TextPosition y) { return !x.Equals(y); }
            public static bool operator <(TextPosition x, TextPosition y) { return x.Line < y.Line || (x.Line == y.Line && x.Offset < y.Offset); }
            public static bool operator >(TextPosition x, TextPosition y) { return y < x; }
        }

        protected override int VisualChildrenCount => _visuals.Count;

        protected override Visual GetVisualChild(int index) => _visuals[index];

        /// <summary>
        /// An infinite width reports 0. Height is at least the content height and grows to fill a
        /// finite available height, so the paper can reach the host's bottom.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            double w = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
            double h = ContentHeight;
            if (!double.IsInfinity(availableSize.Height)) h = Math.Max(h, availableSize.Height);
            return new Size(w, h);
        }

        /// <summary>
        /// Rebuilds only when dirty or when the size has moved by more than half a unit, so
        /// repeated arranges at the same size cost nothing.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            bool sizeChanged = Math.Abs(finalSize.Width - _builtWidth) > 0.5 ||
                               Math.Abs(finalSize.Height - _builtHeight) > 0.5;
            if (_dirty || sizeChanged) BuildVisuals(finalSize.Width, finalSize.Height);
            return finalSize;
        }

        /// <summary>
        /// Clearing _visuals also detaches the selection visual. That is why DrawSelection runs
        /// again at the end when a selection exists.
        /// </summary>
        void BuildVisuals(double hostW, double hostH)
        {
            _visuals.Clear();
            _chunkVisuals.Clear();
            _linkRects.Clear();
            _linkUrls.Clear();
            _dirty = false;
            _builtWidth = hostW;
            _builtHeight = hostH;
            _chunkCount = 0;
            if (_layout == null) return;

            double cw = _layout.Width;
            if (!(cw > 0)) return;
            double pageW = cw + PadX * 2;
            // The paper is at least as tall as the host, so short documents still fill the view.
            double pageH = Math.Max(_layout.Height + PadTop + PadBottom, hostH);
            _paperW = pageW;
            _paperX = Math.Max(0, (hostW - pageW) / 2);
            _contentX = _paperX + PadX;
            // For example, a layout 3100 units tall gives ceil(3100/1500) = 3 chunks, while an
            // empty layout gives 0 and no chunks are built.
            _chunkCount = (int)Math.Ceiling(_layout.Height / ChunkHeight);

            var dv = new DrawingVisual();
            using (DrawingContext g = dv.RenderOpen())
            {
                var paperBrush = new SolidColorBrush(_paper);
                paperBrush.Freeze();
                g.DrawRectangle(paperBrush, null, new Rect(_paperX, 0, pageW, pageH));
            }
            _visuals.Add(dv);

            // Link boxes depend on _contentX, which only changes here, so they are recorded once
            // per build.
            AddLinkRects(_contentX);
            UpdateChunksForViewport();
            if (_selAnchor.HasValue) DrawSelection();
        }

        /// <summary>
        /// Keeps the chunks the viewport covers plus one on each side, clamped to the chunks that
        /// exist. For example, with top 4000, height 800 and 4 chunks, the band is 3976..4776, so
        /// first = 2-1 = 1 and last = 3+1 = 4, clamped to 3.
        /// </summary>
        void UpdateChunksForViewport()
        {
            if (_layout == null || _chunkCount <= 0) return;
            int first, last;
            if (_viewportHeight > 0)
            {
                double fullH = _layout.Height + PadTop + PadBottom;
                double maxScroll = Math.Max(0, fullH - _viewportHeight);
                // Limiting top to the largest scroll offset stops an overshooting host from
                // pushing the band past the end.
                double top = Math.Min(Math.Max(0, _viewportTop), maxScroll);
                // One chunk of slack each side keeps scroll steps cheap; don't build the rest.
                double lo = Math.Max(0, top - PadTop);
                double hi = Math.Max(0, top - PadTop + _viewportHeight);
                first = (int)Math.Floor(lo / ChunkHeight) - 1;
                last = (int)Math.Floor(hi / ChunkHeight) + 1;
            }
            else
            {
                // Before any viewport is known, the first DefaultChunkCount chunks are built.
                first = 0;
                last = DefaultChunkCount - 1;
            }
            if (first < 0) first = 0;
            if (last > _chunkCount - 1) last = _chunkCount - 1;
            if (last < first) return;

            _pruneKeys.Clear();
            foreach (var kv in _chunkVisuals)
                if (kv.Key < first || kv.Key > last) _pruneKeys.Add(kv.Key);
            for (int i = 0; i < _pruneKeys.Count; i++)
            {
                _visuals.Remove(_chunkVisuals[_pruneKeys[i]]);
                _chunkVisuals.Remove(_pruneKeys[i]);
            }

            for (int i = first; i <= last; i++) EnsureChunk(i);
            // Keep selection on top (it is the only other visual appended after the paper+chunks).
            if (_selVisual != null && _visuals.Contains(_selVisual))
            {
                _visuals.Remove(_selVisual);
                _visuals.Add(_selVisual);
            }
        }

        /// <summary>
        /// Existing chunks are kept as they are; only missing ones are drawn.
        /// </summary>
        void EnsureChunk(int i)
        {
            if (_chunkVisuals.ContainsKey(i)) return;
            double y0 = i * ChunkHeight;
            double y1 = Math.Min(_layout.Height, y0 + ChunkHeight);
            var dv = new DrawingVisual();
            using (DrawingContext g = dv.RenderOpen())
            {
                // The clip covers this chunk's vertical band, inset 2 units from each paper edge,
                // so text reaching past a chunk boundary is cut at the seam.
                g.PushClip(new RectangleGeometry(new Rect(_paperX + 2, PadTop + y0, Math.Max(0, _paperW - 4), y1 - y0)));
                MarkdownRenderer.DrawLayoutClipped(g, _layout, new Point(_contentX, PadTop), _ink, _family, 1, VisualTreeHelper.GetDpi(this).PixelsPerDip, y0, y1);
                g.Pop();
            }
            _chunkVisuals[i] = dv;
            _visuals.Add(dv);
        }

        void AddLinkRects(double cx)
        {
            foreach (TextLine ln in _layout.Lines)
                foreach (TextRun q in ln.Runs)
                    if (!string.IsNullOrEmpty(q.Link) && MarkdownRenderer.IsAllowedLink(q.Link))
                    {
                        // Each box spans the run's width and the full line height, with both
                        // floored at 1 unit so empty runs can still be hit.
                        _linkRects.Add(new Rect(cx + ln.Left + q.Left, PadTop + ln.Top, Math.Max(1, q.Width), Math.Max(1, ln.Height)));
                        _linkUrls.Add(q.Link);
                    }
        }
    }
}
