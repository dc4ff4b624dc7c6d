using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using TelraNia;

namespace PdfTools
{
    /// <summary>
    /// Per-page glyph index built from PDFium's text page. Each character becomes a highlightable item with a
    /// stable identity (page, epoch, index). Canvas rectangles are reconstructed from raw PDF char boxes plus the
    /// current fit mapping; characters are grouped into visual lines in PDFium's char order and sorted along each
    /// line's baseline.
    /// </summary>
    internal sealed class PdfTextPage
    {
        private readonly float[] _dirX;
        private readonly float[] _dirY;

        /// <summary>
        /// Process-wide switch read by both the forward and inverse mappings; it must not change
        /// between building a page and hit-testing it, or boxes and points end up in different
        /// spaces.
        /// </summary>
        public static bool TextPageIsDisplaySpace = false;
        public int PageIndex { get; }

        public int Epoch { get; }

        public int Rot { get; }

        public double PdfW { get; }

        public double PdfH { get; }

        public double ScaleX { get; }

        public double ScaleY { get; }

        public char[] Text { get; }

        public Rect[] Loose { get; }

        public Rect[] Tight { get; }

        public int Count { get; }

        public double OriginX { get; }

        public double OriginY { get; }

        private PdfTextPage(int pageIndex, int epoch, int rot, double pdfW, double pdfH, double sx, double sy,
            char[] text, Rect[] loose, Rect[] tight)
            : this(pageIndex, epoch, rot, pdfW, pdfH, sx, sy, text, loose, tight, null, null, 0, 0)
        {
        }

        private PdfTextPage(int pageIndex, int epoch, int rot, double pdfW, double pdfH, double sx, double sy,
            char[] text, Rect[] loose, Rect[] tight, float[]? dirX, float[]? dirY, double ox, double oy)
        {
            PageIndex = pageIndex; Epoch = epoch; Rot = rot; PdfW = pdfW; PdfH = pdfH; ScaleX = sx; ScaleY = sy; OriginX = ox; OriginY = oy;
            Text = text; Loose = loose; Tight = tight; Count = text.Length;
            // Direction arrays are accepted only when both match the text length; otherwise every
            // glyph defaults to (1, 0).
            if (dirX != null && dirY != null && dirX.Length == text.Length && dirY.Length == text.Length)
            {
                _dirX = dirX;
                _dirY = dirY;
            }
            else
            {
                _dirX = new float[text.Length];
                _dirY = new float[text.Length];
                for (int i = 0; i < _dirX.Length; i++) _dirX[i] = 1f;
            }
        }

        /// <summary>
        /// Indexes out of range read as the (1, 0) default direction.
        /// </summary>
        private double DirX(int index) => _dirX != null && (uint)index < (uint)_dirX.Length ? _dirX[index] : 1.0;
        private double DirY(int index) => _dirY != null && (uint)index < (uint)_dirY.Length ? _dirY[index] : 0.0;

        internal static void ComputeGlyphDirection(int rot, float angle, double w, double h,
            out float dirX, out float dirY)
        {
            dirX = 1f;
            dirY = 0f;
            // PDFium reports a negative angle on failure; a bad or negative angle keeps the
            // default (1, 0) direction.
            if (float.IsNaN(angle) || float.IsInfinity(angle) || angle < 0.0f)
                return;

            double norm = angle;
            double c = Math.Cos(norm);
            // Sine is negated because canvas y grows downward while PDF y grows upward.
            double s = -Math.Sin(norm);
            double rotDx, rotDy;
            // Normalises negative rotations too; rot -1 is handled as 3.
            switch ((rot % 4 + 4) % 4)
            {
                case 1:
                    rotDx = s * w;
                    rotDy = c * h;
                    break;
                case 2:
                    rotDx = -c * w;
                    rotDy = s * h;
                    break;
                case 3:
                    rotDx = -s * w;
                    rotDy = -c * h;
                    break;
                default:
                    rotDx = c * w;
                    rotDy = -s * h;
                    break;
            }

            // The direction is scaled by w and h before normalising, so unequal scales tilt it.
            // Example: rot 0 and angle 0 give (1, 0).
            double len = Math.Sqrt(rotDx * rotDx + rotDy * rotDy);
            if (len < 1e-9)
                return;
            dirX = (float)(rotDx / len);
            dirY = (float)(rotDy / len);
        }

        /// <summary>PDF char box mapped into current canvas space.</summary>
        private static Rect MapBoxToCanvasFast(int rot, double pdfW, double pdfH, double sx, double sy, double ox, double oy, double left,
            double right, double top, double bottom)
        {
            if (TextPageIsDisplaySpace)
            {
                double x1 = left * sx;
                double x2 = right * sx;
                double y1 = top * sy;
                double y2 = bottom * sy;
                return new Rect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
            }

            return PdfElementManager.MapBoundsUserToCanvas(
                rot, (float)left, (float)bottom, (float)right, (float)top, pdfW, pdfH, sx, sy, ox, oy);
        }

        /// <summary>
        /// Maps a canvas point back into PDF user space through the current inverse fit mapping.
        /// Native hit/index calls require live PDF coordinates, never page-local display coordinates.
        /// </summary>
        private void CanvasToPdfPoint(double canvasX, double canvasY,
            out double pdfX, out double pdfY)
        {
            if (TextPageIsDisplaySpace)
            {
                // The 1e-9 floor keeps a zero scale from dividing by zero.
                pdfX = canvasX / Math.Max(1e-9, ScaleX);
                pdfY = canvasY / Math.Max(1e-9, ScaleY);
                return;
            }

            PdfElementManager.MapCanvasPointToPdfPoint(Rot, canvasX, canvasY, PdfW, PdfH, ScaleX, ScaleY, OriginX, OriginY,
                out pdfX, out pdfY);
        }

        internal void PointToPdfPoint(Point canvasPoint, out double pdfX, out double pdfY) =>
            CanvasToPdfPoint(canvasPoint.X, canvasPoint.Y, out pdfX, out pdfY);

        /// <summary>Builds the index on demand: one copy of the glyph chars (+ loose/tight boxes mapped into the current canvas space).</summary>
        public static PdfTextPage? FromNativePage(IntPtr textPage, int pageIndex, int epoch, int rot, double pdfW, double pdfH,
            double sx, double sy, double ox, double oy)
        {
            if (textPage == IntPtr.Zero) return null;
            int n;
            try { n = PdfNativeApi.FPDFText_CountChars(textPage); }
            catch { return null; }
            // Zero, a negative count or more than 2,000,000 chars leaves the page without an index
            // and caps the allocations.
            if (n <= 0 || n > 2000000) return null;
            char[]? chars = ReadChars(textPage, n);
            if (chars == null) return null;
            try
            {
                Rect[] loose = new Rect[n], tight = new Rect[n];
                float[] dirX = new float[n], dirY = new float[n];
                for (int i = 0; i < n; i++)
                {
                    bool hasLoose = PdfNativeApi.FPDFText_GetLooseCharBox(textPage, (uint)i, out var rl);
                    bool hasTight = PdfNativeApi.FPDFText_GetCharBox(textPage, (uint)i,
                        out double tl, out double tr, out double tb, out double ttop);
                    Rect l = hasLoose ? MapBoxToCanvasFast(rot, pdfW, pdfH, sx, sy, ox, oy, rl.Left, rl.Right, rl.Top, rl.Bottom) : Rect.Empty;
                    Rect t = hasTight ? MapBoxToCanvasFast(rot, pdfW, pdfH, sx, sy, ox, oy, tl, tr, ttop, tb) : Rect.Empty;
                    // A loose box thinner than 0.5 in either direction is replaced by the tight
                    // box, which may itself be empty.
                    if (l.Width < 0.5 || l.Height < 0.5) l = t;
                    loose[i] = l; tight[i] = t;

                    float angle = PdfNativeApi.FPDFText_GetCharAngle(textPage, i);
                    // sx and sy are passed as the w and h scales, so directions are in canvas
                    // space.
                    ComputeGlyphDirection(rot, angle, sx, sy, out dirX[i], out dirY[i]);
                }
                PdfTextPage index = new PdfTextPage(pageIndex, epoch, rot, pdfW, pdfH, sx, sy, chars, loose, tight, dirX, dirY, ox, oy);
                // Lines must be built before the index is returned; hit tests, text and selection
                // rects all read them.
                index.BuildLines();
                return index;
            }
            catch { return null; }
        }

        // ---- line grouping (reading order + visual bands) ----
        private int[] _lineOf = null!;
        private List<int>[] _lineChars = null!;          // chars of each visual line in reading order
        private double[] _lineTop = null!, _lineBot = null!;      // the line's vertical band (canvas space, union of its char loose boxes)
        private double[] _lineDx = null!, _lineDy = null!;        // per-line unit baseline direction
        private double _avgChar;

        private void BuildLines()
        {
            _lineOf = new int[Count];
            // Group by text order, starting a new visual line when the baseline direction turns or the
            // perpendicular offset jumps — one single linear pass.
            var lineChars = new List<List<int>>();
            var lineInfo = new List<(double dx, double dy)>();
            double groupRef = 0.0, groupSpan = 0.0;
            double groupDx = 1.0, groupDy = 0.0;
            for (int i = 0; i < Count; i++)
            {
                Rect r = GetCharBounds(i);
                // Glyphs with no box belong to no line, so reading-order enumeration, GetText and
                // the selection rects never include them.
                if (r.IsEmpty) { _lineOf[i] = -1; continue; }
                double ix = DirX(i), iy = DirY(i);
                double span = Math.Abs(iy) * r.Width + Math.Abs(ix) * r.Height;
                double cx = r.X + r.Width / 2.0, cy = r.Y + r.Height / 2.0;
                double refIP = cx * -iy + cy * ix;
                // Same line only when the baseline turns by less than about 25.8 degrees (cosine
                // above 0.90) and the centre's perpendicular offset is under half the larger of
                // the group and glyph spans, at least 0.5. Example: 10-high glyphs give a 5
                // tolerance, so a glyph whose centre sits 6 lower starts a new line.
                bool sameLine = lineChars.Count > 0
                    && ix * groupDx + iy * groupDy > 0.90
                    && Math.Abs(refIP - groupRef) < Math.Max(1.0, Math.Max(groupSpan, span)) * 0.5;
                // Lines only grow from consecutive glyphs in PDFium order; text that returns to an
                // earlier row after another row starts a new line.
                if (!sameLine)
                {
                    lineChars.Add(new List<int>());
                    lineInfo.Add((ix, iy));
                    // The offset is measured against the first glyph of the line, not a running
                    // centre, so gradual drift along a long line can still split it.
                    groupRef = refIP;
                    groupSpan = span;
                    groupDx = ix;
                    groupDy = iy;
                }
                else
                    groupSpan = Math.Max(groupSpan, span);
                lineChars[lineChars.Count - 1].Add(i);
                _lineOf[i] = lineChars.Count - 1;
            }
            // Per-line reading order: sort along the line's baseline orientation.
            _lineChars = new List<int>[lineChars.Count];
            _lineTop = new double[lineChars.Count]; _lineBot = new double[lineChars.Count];
            _lineDx = new double[lineChars.Count]; _lineDy = new double[lineChars.Count];
            for (int li = 0; li < lineChars.Count; li++)
            {
                var group = lineChars[li];
                double dx = lineInfo[li].dx, dy = lineInfo[li].dy;
                _lineDx[li] = dx; _lineDy[li] = dy;
                // List.Sort is not stable, so glyphs whose centres project to the same baseline
                // position may come out in either order.
                group.Sort((a, b) =>
                {
                    Rect ra = GetCharBounds(a), rb = GetCharBounds(b);
                    double pa = (ra.X + ra.Width / 2) * dx + (ra.Y + ra.Height / 2) * dy;
                    double pb = (rb.X + rb.Width / 2) * dx + (rb.Y + rb.Height / 2) * dy;
                    return pa.CompareTo(pb);
                });
                _lineChars[li] = group;
                double top = double.MaxValue, bot = double.MinValue;
                foreach (int ci in group)
                {
                    Rect r = GetCharBounds(ci);
                    if (r.IsEmpty) continue;
                    if (r.Top < top) top = r.Top;
                    if (r.Bottom > bot) bot = r.Bottom;
                }
                // NaN marks a line with no boxed glyph, and the hit test skips such lines.
                _lineTop[li] = top == double.MaxValue ? double.NaN : top;
                _lineBot[li] = bot == double.MinValue ? double.NaN : bot;
            }
        }

        /// <summary>Canvas-space glyph box (loose preferred; tight when empty).</summary>
        public Rect GetCharBounds(int index)
        {
            if ((uint)index >= (uint)Count) return Rect.Empty;
            Rect l = Loose[index];
            // A loose box under 0.5 wide falls back to the tight box, which may be empty.
            return (!l.IsEmpty && l.Width >= 0.5) ? l : Tight[index];
        }

        /// <summary>
        /// Hit-tests a canvas point to a character index: PDFium's native hit test first, the linear scan as fallback.
        /// </summary>
        public int HitTestChar(Point pLayout, nint textPage)
        {
            if (Count == 0) return -1;
            double avgChar = GetAverageCharSpan();

            // Native hit with a tolerance of 0.4 average character spans; the linear scan takes over when
            // PDFium has no answer.
            int hit = -1;
            if (textPage != IntPtr.Zero)
            {
                double pdfX, pdfY;
                CanvasToPdfPoint(pLayout.X, pLayout.Y, out pdfX, out pdfY);
                // The native tolerance is in PDF units, so it uses the unscaled average span; an
                // index outside 0..Count-1 is treated as no hit.
                try { hit = PdfNativeApi.FPDFText_GetCharIndexAtPos(textPage, pdfX, pdfY, avgChar * 0.4, avgChar * 0.4); }
                catch { hit = -1; }

                if (hit >= 0 && hit < Count) return hit;
            }
            // The fallback works in canvas points, so the average span is scaled back up by
            // ScaleX.
            return HitTestByDistance(pLayout, avgChar * Math.Max(1e-9, ScaleX));
        }

        /// <summary>Linear fallback hit-test in canvas screen points (exact containment, else nearest character within distance).</summary>
        public int HitTestByDistance(Point canvasP, double threshold)
        {
            int best = -1;
            double bestD = double.MaxValue;
            // The box is widened by t on each axis, so the search area is a square neighbourhood,
            // not a circle; nothing inside it means -1.
            double t = Math.Max(1.0, threshold);
            for (int li = 0; li < _lineChars.Length; li++)
            {
                var group = _lineChars[li];
                if (group.Count == 0) continue;
                double top = _lineTop[li], bot = _lineBot[li];
                // Lines whose vertical band is more than t away are skipped before their glyphs
                // are scanned.
                if (double.IsNaN(top) || canvasP.Y < top - t || canvasP.Y > bot + t) continue;
                foreach (int ci in group)
                {
                    Rect r = GetCharBounds(ci);
                    if (canvasP.X < r.Left - t || canvasP.X > r.Right + t) continue;
                    double dx = canvasP.X < r.Left ? r.Left - canvasP.X : (canvasP.X > r.Right ? canvasP.X - r.Right : 0.0);
                    double dy = canvasP.Y < r.Top ? r.Top - canvasP.Y : (canvasP.Y > r.Bottom ? canvasP.Y - r.Bottom : 0.0);
                    double d = dx * dx + dy * dy;
                    // A point inside a box has distance 0; on ties the first glyph visited wins.
                    if (d < bestD) { bestD = d; best = ci; }
                }
            }
            return best;
        }

        private double GetAverageCharSpan()
        {
            if (_avgChar > 0.0) return _avgChar;
            double sum = 0;
            int cnt = 0;
            // Samples at most 64 glyphs at an even stride. Example: 640 chars give a stride of 10.
            for (int i = 0; i < Count && cnt < 64; i += Math.Max(1, Count / 64))
            {
                Rect r = GetCharBounds(i);
                if (!r.IsEmpty) { sum += r.Width; cnt++; }
            }
            // Stored in PDF units; 4.0 is used when no sampled glyph has a box. A zero result is
            // not cached and is recomputed on each call.
            _avgChar = cnt > 0 ? (sum / cnt) / Math.Max(1e-4, ScaleX) : 4.0;
            return _avgChar;
        }

        /// <summary>Clamps the endpoints to 0..Count and orders them.</summary>
        public void NormalizeRange(int caretIndex, int anchorIndex, out int start, out int end)
        {
            int a = ClampIndex(Math.Min(caretIndex, anchorIndex));
            // Count is a valid boundary, the position after the last glyph.
            int b = ClampIndex(Math.Max(caretIndex, anchorIndex));
            start = a;
            end = b;
        }

        public int ClampIndex(int n)
        {
            if (n < 0) return 0;
            if (n > Count) return Count;
            return n;
        }

        /// <summary>
        /// Uses the nearest exact insertion boundary. If the pointer lands on a glyph, that glyph's midpoint
        /// decides whether the nearest insertion is before or after it.
        /// </summary>
        public int GetInsertionIndex(Point p, nint textPage)
        {
            int ci = HitTestChar(p, textPage);
            if (ci < 0) return -1;
            Rect r = GetCharBounds(ci);
            if (r.IsEmpty) return ClampIndex(ci);
            double cx = r.X + r.Width / 2.0, cy = r.Y + r.Height / 2.0;
            // Projects the click onto the glyph's baseline direction. Example: a glyph spanning x
            // 100..110 with direction (1, 0) and a click at x 107 gives t = 2, so the caret goes
            // after it; exactly on the midpoint goes before.
            double t = (p.X - cx) * DirX(ci) + (p.Y - cy) * DirY(ci);
            return ClampIndex(t > 1e-6 ? ci + 1 : ci);
        }

        /// <summary>
        /// Anchor of the caret drawn at boundary <paramref name="index"/>: a 1.5pt insertion bar on that side of the
        /// glyph — the start edge of glyph <c>index</c> preferred (the previous glyph's end edge when the next glyph
        /// is missing or on another line). The line's baseline direction decides which axis is "horizontal" and which
        /// edge is the side: dominant-vertical baselines cut a horizontal bar top/bottom; dominant-horizontal
        /// baselines keep a vertical bar left/right.
        /// </summary>
        public Rect? GetCaretRect(int index)
        {
            if (Count == 0) return null;
            index = ClampIndex(index);
            Rect next = index < Count ? GetCharBounds(index) : Rect.Empty;
            Rect prevR = index > 0 ? GetCharBounds(index - 1) : Rect.Empty;
            if (next.IsEmpty && prevR.IsEmpty) return null;
            // li is a char index used to pick a baseline direction, not a line index.
            int li = !next.IsEmpty ? index : (index - 1);
            double dx = DirX(li), dy = DirY(li);
            bool horizontalBar = Math.Abs(dy) > Math.Abs(dx);
            double px = -dy, py = dx;   // unit perpendicular to baseline direction u
            bool sameLineAndDirK = !next.IsEmpty;
            if (sameLineAndDirK && !prevR.IsEmpty)
            {
                double pn = (next.X + next.Width / 2) * px + (next.Y + next.Height / 2) * py;
                double pp = (prevR.X + prevR.Width / 2) * px + (prevR.Y + prevR.Height / 2) * py;
                double tol = Math.Max(2.0, Math.Max(Span(next, dx, dy), Span(prevR, dx, dy)) * 0.5);
                // The caret stays on the next glyph's start edge only when both glyphs share a row
                // (perpendicular gap within half the larger span, at least 2) and their directions
                // agree within the same 0.90 limit as line grouping.
                sameLineAndDirK = Math.Abs(pn - pp) <= tol && (DirX(index - 1) * dx + DirY(index - 1) * dy) > 0.90;
            }
            Rect refR;
            double onSide;
            if (sameLineAndDirK)
            {
                refR = next; onSide = Side(next, dx, dy);
            }
            else if (!prevR.IsEmpty)
            {
                refR = prevR; onSide = SideEnd(prevR, dx, dy);
            }
            else
                return null;    // defensive: both null/empty, already excluded above
            if (horizontalBar)
            {
                double left = refR.Left, right = refR.Right;
                // Bars shorter than 8 are widened to 8 around their centre so narrow glyphs still
                // show a visible caret.
                if (right - left < 8)
                {
                    double mid = (left + right) / 2;
                    left = mid - 4; right = mid + 4;
                }
                // The 1.5-thick bar is centred on the edge, hence the 0.75 offset.
                return new Rect(left, onSide - 0.75, Math.Max(1.0, right - left), 1.5);
            }
            double top = refR.Top, bottom = refR.Bottom;
            // A zero or inverted height becomes 10 tall around its centre before the 8-minimum
            // check.
            if (bottom <= top)
            {
                double mid = (top + bottom) / 2;
                top = mid - 5; bottom = mid + 5;
            }
            if (bottom - top < 8)
            {
                double mid = (top + bottom) / 2;
                top = mid - 4; bottom = mid + 4;
            }
            return new Rect(onSide - 0.75, top, 1.5, Math.Max(1.0, bottom - top));
        }

        /// <summary>Extent of rect <paramref name="r"/> across the inline axis: height for horizontal baselines (dy≈0), width for vertical-advance baselines (dx≈0).</summary>
        private static double Span(Rect r, double dx, double dy) =>
            Math.Abs(dy) * r.Width + Math.Abs(dx) * r.Height;

        /// <summary>The glyph's rect edge along the inline direction that faces the previous text on the baseline (reading-order start side).</summary>
        private static double Side(Rect r, double dx, double dy)
        {
            if (Math.Abs(dx) >= Math.Abs(dy)) return dx >= 0 ? r.Left : r.Right;     // horizontal advance: left / right
            return dy >= 0 ? r.Top : r.Bottom;                                       // vertical advance (page-down text): top / bottom in canvas space
        }

        /// <summary>The opposite inline edge — where the caret sits when this glyph sits before a boundary.</summary>
        private static double SideEnd(Rect r, double dx, double dy)
        {
            if (Math.Abs(dx) >= Math.Abs(dy)) return dx >= 0 ? r.Right : r.Left;
            return dy >= 0 ? r.Bottom : r.Top;
        }

        /// <summary>
        /// Concatenates the glyph chars of [startIndex, endIndex) in reading order, inserting '\n' where the visual
        /// line changes. Control characters such as CR/LF are dropped.
        /// </summary>
        public string GetText(int startIndex, int endIndex)
        {
            if (startIndex < 0) startIndex = 0;
            if (endIndex > Count) endIndex = Count;
            if (endIndex <= startIndex) return "";
            // Reconstruct reading order while inserting newlines whenever the visual row changes.
            var sb = new StringBuilder(endIndex - startIndex + 8);
            int prevLine = -1;
            var lineBuf = new List<char>();
            // Output follows line order, which is the PDFium order of each line's first glyph, not
            // ascending char index.
            foreach (int ci in EnumerateReadingOrder(startIndex, endIndex))
            {
                int li = _lineOf[ci];
                // A newline is written only between non-empty rows, never before the first one.
                if (prevLine >= 0 && li != prevLine && lineBuf.Count > 0)
                {
                    AppendCopyableChars(sb, lineBuf);
                    sb.Append('\n');
                    lineBuf.Clear();
                }
                prevLine = li;
                lineBuf.Add(Text[ci]);
            }
            if (lineBuf.Count > 0) AppendCopyableChars(sb, lineBuf);
            return sb.ToString();
        }

        private static void AppendCopyableChars(StringBuilder sb, List<char> chars)
        {
            foreach (char ch in chars)
                if (ch >= '\x20' || ch == '\t')   // skip control chars such as CR/LF/NUL
                    sb.Append(ch);
        }

        private IEnumerable<int> EnumerateReadingOrder(int lo, int hi)
        {
            for (int li = 0; li < _lineChars.Length; li++)
            {
                List<int> group = _lineChars[li];
                foreach (int ci in group)
                {
                    if (ci >= lo && ci < hi)
                        yield return ci;
                }
            }
        }

        /// <summary>
        /// Canvas rects for highlighting glyphs [startIndex, endIndex): one rect per visual line, covering only the
        /// selected glyphs of that line.
        /// </summary>
        public List<Rect> GetCharRects(int startIndex, int endIndex)
        {
            var result = new List<Rect>();
            foreach (var (_, r) in GetSelectionRectsWithLine(startIndex, endIndex))
                result.Add(r);
            return result;
        }

        private List<(int lineIndex, Rect line)> GetSelectionRectsWithLine(int startIndex, int endIndex)
        {
            var result = new List<(int, Rect)>();
            if (startIndex < 0) startIndex = 0;
            if (endIndex > Count) endIndex = Count;
            if (endIndex <= startIndex) return result;
            for (int li = 0; li < _lineChars.Length; li++)
            {
                var group = _lineChars[li];
                double minX0 = double.MaxValue, maxX1 = double.MinValue, minY0 = double.MaxValue, maxY1 = double.MinValue;
                bool any = false;
                for (int k = 0; k < group.Count; k++)
                {
                    int ci = group[k];
                    if (ci < startIndex || ci >= endIndex) continue;
                    Rect r = GetCharBounds(ci);
                    if (r.IsEmpty) continue;
                    any = true;
                    if (r.Left < minX0) minX0 = r.Left;
                    if (r.Right > maxX1) maxX1 = r.Right;
                    if (r.Top < minY0) minY0 = r.Top;
                    if (r.Bottom > maxY1) maxY1 = r.Bottom;
                }
                // Each line rect is at least 1 by 1, even for zero-width glyphs.
                if (any) result.Add((li, new Rect(minX0, minY0, Math.Max(1, maxX1 - minX0), Math.Max(1, maxY1 - minY0))));
            }
            return result;
        }

        /// <summary>
        /// Canvas rects for highlighting glyphs [startIndex, endIndex): one rect per visual line. Lines with a
        /// vertical advance are widened by <paramref name="pad"/> on both sides; other lines are padded vertically.
        /// </summary>
        public List<Rect> GetHighlightRects(int startIndex, int endIndex, double pad)
        {
            List<(int lineIndex, Rect line)> lines = GetSelectionRectsWithLine(startIndex, endIndex);
            var result = new List<Rect>();
            foreach (var (li, r) in lines)
            {
                // Lines with a vertical advance are padded across their width; other lines get
                // vertical padding through ExpandVertically.
                bool vertAdvance = _lineDx != null && _lineDx.Length > li && Math.Abs(_lineDy[li]) > Math.Abs(_lineDx[li]);
                if (vertAdvance)
                    result.Add(new Rect(r.Left - pad, r.Top, Math.Max(1.0, r.Width + pad * 2), Math.Max(2.0, r.Height)));
                else
                    result.AddRange(ExpandVertically(new List<Rect> { r }, pad));
            }
            return result;
        }

        /// <summary>
        /// Linear-scan search in the page's text: every occurrence (case-insensitive, '\r'/'\n'/NUL skipped) as
        /// [char index, count) pairs, in page order, at most 2000.
        /// </summary>
        public static List<(int start, int count)> FindMatches(char[]? chars, string needle)
        {
            var result = new List<(int start, int count)>();
            if (string.IsNullOrEmpty(needle) || chars == null || chars.Length == 0) return result;
            var sb = new StringBuilder(chars.Length);
            var map = new int[chars.Length];
            int n = 0;
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (c == '\r' || c == '\n' || c == '\0') continue;
                // map takes each haystack position back to its char index so that hits can be
                // reported in page indices.
                map[n++] = i;
                // Upper-casing one char at a time keeps the haystack the same length as map.
                sb.Append(char.ToUpperInvariant(c));
            }
            if (n == 0) return result;
            string hay = sb.ToString(0, n);
            var needleChars = new char[needle.Length];
            for (int i = 0; i < needle.Length; i++) needleChars[i] = char.ToUpperInvariant(needle[i]);
            string needleUpper = new string(needleChars);
            int nl = needleUpper.Length;
            if (nl == 0 || nl > n) return result;   // a needle longer than the page can never match
            int from = 0;
            const int maxHits = 2000;
            while (true)
            {
                int found = hay.IndexOf(needleUpper, from, StringComparison.Ordinal);
                if (found < 0 || found + nl > n) break;
                int start = map[found];
                int end = map[found + nl - 1];
                // The count spans the skipped chars inside a match. Example: "ab\r\ncd" searched
                // for "bc" gives haystack "ABCD", a hit at 1, and the result (1, 4).
                result.Add((start, end - start + 1));
                // Continuing after the whole match makes hits non-overlapping; "aa" in "aaaa"
                // gives two.
                from = found + Math.Max(1, nl);
                if (result.Count >= maxHits) break;
            }
            return result;
        }

        /// <summary>
        /// UTF-16 extraction of exactly <paramref name="n"/> code units. The bulk comes from PDFium's GetText;
        /// entries it did not fill are completed one by one through GetUnicode.
        /// </summary>
        public static char[]? ReadChars(IntPtr textPage, int n)
        {
            if (textPage == IntPtr.Zero || n <= 0) return null;
            char[] chars = new char[n];
            try
            {
                // GetText writes a terminating NUL after the requested units, so asking for n-1
                // keeps that terminator inside the n-unit buffer instead of past its end.
                int wantCopy = n - 1; // never ask PdfiumGetText to write the final UTF-16 unit
                int produced = 0;
                if (wantCopy > 0)
                {
                    GCHandle pin = GCHandle.Alloc(chars, GCHandleType.Pinned);
                    try { produced = (int)PdfNativeApi.FPDFText_GetText(textPage, 0, (uint)wantCopy, pin.AddrOfPinnedObject()); }
                    finally { pin.Free(); }
                    // The returned count includes the terminator; clamping to n-1 lets the loop
                    // below overwrite the NUL slot with the real last char through GetUnicode.
                    if (produced > wantCopy) produced = wantCopy;
                }
                if (produced <= 0)
                {
                    for (int i = 0; i < n; i++)
                        chars[i] = (char)PdfNativeApi.FPDFText_GetUnicode(textPage, (uint)i);
                }
                else
                {
                    for (int i = produced; i < n; i++)
                        chars[i] = (char)PdfNativeApi.FPDFText_GetUnicode(textPage, (uint)i);
                }
                return chars;
            }
            catch { return null; }
        }

        /// <summary>Total glyph box of [startIndex, endIndex) as one Rect.</summary>
        public Rect GetRangeBounds(int startIndex, int endIndex)
        {
            double minX0 = double.MaxValue, maxX1 = double.MinValue, minY0 = double.MaxValue, maxY1 = double.MinValue;
            bool any = false;
            // Runs in char index order, not reading order, and ignores a negative start only
            // through the empty-box check.
            for (int i = startIndex; i < endIndex && i < Count; i++)
            {
                Rect r = GetCharBounds(i);
                if (r.IsEmpty) continue;
                any = true;
                if (r.Left < minX0) minX0 = r.Left;
                if (r.Right > maxX1) maxX1 = r.Right;
                if (r.Top < minY0) minY0 = r.Top;
                if (r.Bottom > maxY1) maxY1 = r.Bottom;
            }
            return any ? new Rect(minX0, minY0, Math.Max(1, maxX1 - minX0), Math.Max(1, maxY1 - minY0)) : Rect.Empty;
        }

        /// <summary>
        /// Per visual line, the bounds of the glyphs that intersect the rectangle (a rubber band must hit visible
        /// text rather than nearby whitespace).
        /// </summary>
        public List<Rect> GetLineBoundsIn(Rect selectionRect)
        {
            var lines = new List<Rect>();
            if (selectionRect.IsEmpty || selectionRect.Width <= 0 || selectionRect.Height <= 0) return lines;
            for (int li = 0; li < _lineChars.Length; li++)
            {
                double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
                foreach (int ci in _lineChars[li])
                {
                    Rect r = GetCharBounds(ci);
                    // WPF IntersectsWith also counts rectangles that only touch at an edge.
                    if (r.IsEmpty || !r.IntersectsWith(selectionRect)) continue;
                    if (r.Left < minX) minX = r.Left;
                    if (r.Right > maxX) maxX = r.Right;
                    if (r.Top < minY) minY = r.Top;
                    if (r.Bottom > maxY) maxY = r.Bottom;
                }
                // Lines where no glyph intersects leave min above max and are skipped.
                if (minX > maxX || minY > maxY) continue;
                lines.Add(new Rect(minX, minY, maxX - minX, maxY - minY));
            }
            return lines;
        }

        public bool FindFirstOverlap(IList<Rect>? selectionRects, out int startIndex, out int endIndex)
        {
            startIndex = -1;
            endIndex = -1;
            if (selectionRects == null || selectionRects.Count == 0 || Count == 0) return false;
            // Scanning in char index order makes startIndex the lowest overlapping index; the
            // range also covers the non-overlapping glyphs between.
            for (int i = 0; i < Count; i++)
            {
                Rect r = GetCharBounds(i);
                if (r.IsEmpty || r.Width <= 0 || r.Height <= 0) continue;
                foreach (Rect sel in selectionRects)
                {
                    if (sel.IsEmpty || sel.Width <= 0 || sel.Height <= 0) continue;
                    double ox = Math.Max(r.Left, sel.Left), ox1 = Math.Min(r.Right, sel.Right);
                    double oy = Math.Max(r.Top, sel.Top), oy1 = Math.Min(r.Bottom, sel.Bottom);
                    // Requires overlap with positive area, so rectangles that only touch at an
                    // edge do not count.
                    if (!(ox < ox1 - 1e-6 && oy < oy1 - 1e-6)) continue;
                    if (startIndex < 0 || i < startIndex) startIndex = i;
                    if (i <= endIndex) break;
                    endIndex = i;
                    break;
                }
            }
            if (startIndex < 0) return false;
            // endIndex becomes exclusive, one past the last overlapping glyph.
            endIndex = endIndex + 1;
            return true;
        }

        /// <summary>Vertically pads each non-empty row rect by <paramref name="pad"/> (at least 1 wide and 2 high).</summary>
        public static List<Rect> ExpandVertically(List<Rect>? lines, double pad)
        {
            var result = new List<Rect>();
            if (lines == null) return result;
            foreach (Rect raw in lines)
            {
                if (raw.IsEmpty || raw.Width <= 0 || raw.Height <= 0) continue;
                double top = raw.Top - pad, bot = raw.Bottom + pad;
                // Rows come out at least 1 wide and 2 high; empty or zero-size rows are dropped.
                result.Add(new Rect(raw.Left, top, Math.Max(1, raw.Width), Math.Max(2, bot - top)));
            }
            return result;
        }
    }
}
