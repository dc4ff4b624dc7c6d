using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Redaction;

namespace TelraNia
{
    /// <summary>
    /// OCR core: renders a page (or a region of it) to a bitmap and hands the bitmap to <see cref="OcrHost"/>.
    /// </summary>
    public static class OcrPageRunner
    {
        /// <summary>OCR render resolution for whole pages.</summary>
        public const float DefaultDpi = 220f;

        /// <summary>
        /// High-detail render resolution for the user's region selection.
        /// </summary>
        public const float SnipDpi = 320f;

        /// <summary>Render a page and OCR it. Returns false (with <paramref name="error"/>) on any failure.</summary>
        public static bool TryPage(IntPtr doc, int pi, float dpi, out OcrPageShot shot, out string error)
        {
            bool _;
            return TryPageWithStatus(doc, pi, dpi, out shot, out error, out _);
        }

        /// <summary>TryPage + a status flag. <paramref name="ranFine"/> reports what the OCR engine
        /// reported about itself; it is false when the render itself failed, so callers can tell a
        /// render failure apart from a pass that ran and found nothing.</summary>
        public static bool TryPageWithStatus(IntPtr doc, int pi, float dpi, out OcrPageShot shot, out string error, out bool ranFine)
        {
            shot = null;
            OcrPageRender r;
            if (!TryPageRender(doc, pi, dpi, out r, out error))
            {
                ranFine = false;
                return false;
            }
            return TryRecognizeRenderWithStatus(r, out shot, out error, out ranFine);
        }

        /// <summary>
        /// Phase 1: rasterise a page WITHOUT OCR. Also returns the page's logical size in PDF
        /// points and the canvas-points-per-OCR-pixel factor. Split out from <see cref="TryPage"/> so
        /// rendering and recognition can be run separately.
        /// </summary>
        public static bool TryPageRender(IntPtr doc, int pi, float dpi, out OcrPageRender r, out string error)
        {
            r = null;
            error = null;
            if (doc == IntPtr.Zero) { error = Localizer.T("没有打开文档"); return false; }
            if (dpi <= 0) dpi = DefaultDpi;
            BitmapSource bmp = null;
            double wPt = 0, hPt = 0;
            try
            {
                // Logical size comes from the page itself rather than from the bitmap's pixel size.
                IntPtr page = PdfNativeApi.FPDF_LoadPage(doc, pi);
                if (page == IntPtr.Zero) { error = Localizer.T("这一页打不开"); return false; }
                try
                {
                    wPt = PdfNativeApi.FPDF_GetPageWidth(page);
                    hPt = PdfNativeApi.FPDF_GetPageHeight(page);
                }
                finally { PdfNativeApi.FPDF_ClosePage(page); }
                bmp = PdfNativeApi.RenderPageToBitmapNoAnnotations(doc, pi, dpi, false, 0);
            }
            catch (Exception e) { error = e.Message; return false; }
            if (bmp == null) { error = Localizer.T("这一页渲染不出来"); return false; }
            // Written as !(x > 0) so NaN also takes the fallback.
            if (!(wPt > 0) || !(hPt > 0))
            {
                // Page size unavailable — fall back to the nominal size of the render.
                wPt = bmp.PixelWidth * 72.0 / dpi;
                hPt = bmp.PixelHeight * 72.0 / dpi;
            }
            r = new OcrPageRender
            {
                Bitmap = bmp, WidthPt = wPt, HeightPt = hPt,
                PtsPerPx = bmp.PixelWidth > 0 ? wPt / bmp.PixelWidth : 72.0 / dpi, Page = pi
            };
            return true;
        }

        /// <summary>Phase 2: run the recogniser on an already-rasterised page.</summary>
        public static bool TryRecognizeRender(OcrPageRender r, out OcrPageShot shot, out string error)
        {
            bool _;
            return TryRecognizeRenderWithStatus(r, out shot, out error, out _);
        }

        /// <summary>
        /// Phase 2 with status: returns false with ranFine false only when there is no bitmap or
        /// the engine reports it did not run.
        /// </summary>
        public static bool TryRecognizeRenderWithStatus(OcrPageRender r, out OcrPageShot shot, out string error, out bool ranFine)
        {
            shot = null;
            error = null;
            if (r == null || r.Bitmap == null) { error = Localizer.T("这一页渲染不出来"); ranFine = false; return false; }
            OcrPageText text;
            string recogErr;
            bool engineOk;
            // On failure ranFine carries the engine's own status, so callers can tell an engine
            // that ran and found nothing from one that did not run.
            if (!OcrHost.TryRecognizeWithStatus(r.Bitmap, out text, out recogErr, out engineOk) || text == null)
            { error = recogErr; ranFine = engineOk; return false; }
            ranFine = true;   // the recogniser actually ran on this bitmap (its text may be empty)
            shot = new OcrPageShot { Text = text, PtsPerPx = r.PtsPerPx, CanvasW = r.WidthPt, CanvasH = r.HeightPt, Page = r.Page };
            return true;
        }

        /// <summary>Like <see cref="TryPage"/> but reports WHY a page has no text, so the UI can say
        /// "this page is blank" instead of the ambiguous "no text recognised".
        /// Uses an ink probe on the rendered bitmap to tell the two apart.</summary>
        public static OcrPageStatus TryPageDetailed(IntPtr doc, int pi, float dpi, out OcrPageShot shot, out string error)
        {
            shot = null;
            error = null;
            OcrPageRender r;
            if (!TryPageRender(doc, pi, dpi, out r, out error)) return OcrPageStatus.Failed;
            return RecognizeRenderPage(r, out shot, out error);
        }

        /// <summary>OCR a rendered page (bitmap already rasterised) and classify the result as
        /// recognised, no text, blank or failed.</summary>
        public static OcrPageStatus RecognizeRenderPage(OcrPageRender r, out OcrPageShot shot, out string error)
        {
            shot = null;
            error = null;
            if (r == null || r.Bitmap == null) { error = Localizer.T("这一页渲染不出来"); return OcrPageStatus.Failed; }
            // Ink probe first: a page without ink is reported blank without running the engine.
            if (!OcrHost.HasInk(r.Bitmap)) { error = Localizer.T("这一页是空白页（整页没有墨迹）"); return OcrPageStatus.Blank; }
            OcrPageText text;
            string recogErr;
            bool engineOk;
            bool ok;
            try { ok = OcrHost.TryRecognizeWithStatus(r.Bitmap, out text, out recogErr, out engineOk); }
            catch (Exception e) { ok = false; text = null; recogErr = e.Message; engineOk = false; }
            if (!ok || text == null)
            {
                if (!engineOk) { error = recogErr; return OcrPageStatus.Failed; }
                return OcrNoTextDetail(r.Bitmap, ref error);
            }
            // Whitespace-only text counts as no text and goes through the same ink classification
            // as an empty result.
            if (string.IsNullOrWhiteSpace(text.Text)) return OcrNoTextDetail(r.Bitmap, ref error);
            shot = new OcrPageShot { Text = text, PtsPerPx = r.PtsPerPx, CanvasW = r.WidthPt, CanvasH = r.HeightPt, Page = r.Page };
            return OcrPageStatus.Recognized;
        }

        /// <summary>
        /// Cancellable whole-page two-phase OCR. On engine failure or empty text the page is not
        /// probed for ink; <paramref name="cancelled"/> reports an abandoned run.
        /// </summary>
        public static bool TryPageCancellable(IntPtr doc, int pi, float dpi, System.Threading.CancellationToken ct,
            out OcrPageShot shot, out string error, out bool cancelled)
        {
            shot = null;
            error = null;
            cancelled = false;
            OcrPageRender pr;
            if (!TryPageRender(doc, pi, dpi, out pr, out error)) return false;
            return TryRecognizeRenderCancellable(pr, ct, out shot, out error, out cancelled);
        }

        /// <summary>
        /// Phase 2 of the cancellable whole-page OCR (<see cref="TryPageCancellable"/>), callable
        /// separately so rendering and the engine wait can run on different threads.
        /// </summary>
        public static bool TryRecognizeRenderCancellable(OcrPageRender r, System.Threading.CancellationToken ct,
            out OcrPageShot shot, out string error, out bool cancelled)
        {
            shot = null;
            error = null;
            cancelled = false;
            if (r == null || r.Bitmap == null) { error = Localizer.T("这一页渲染不出来"); return false; }
            OcrPageText text;
            bool engineOk;
            bool ok = OcrHost.TryRecognizeWithStatusCancel(r.Bitmap, ct, out text, out error, out engineOk, out cancelled);
            // Cancellation is checked before the result, so an abandoned run is never reported as
            // an ordinary failure.
            if (cancelled) return false;
            // Empty text returns false with no shot; unlike RecognizeRenderPage there is no Blank
            // or NoText distinction here.
            if (!ok || text == null || string.IsNullOrWhiteSpace(text.Text)) return false;
            shot = new OcrPageShot { Text = text, PtsPerPx = r.PtsPerPx, CanvasW = r.WidthPt, CanvasH = r.HeightPt, Page = r.Page };
            return true;
        }

        /// <summary>
        /// Called only after the engine ran and returned no usable text; the status and the message
        /// both follow from the ink probe alone, so this never returns Failed or Recognized.
        /// </summary>
        private static OcrPageStatus OcrNoTextDetail(BitmapSource bmp, ref string error)
        {
            if (OcrHost.HasInk(bmp))
            {
                error = Localizer.T("这一页有内容，但 OCR 没有认出文字（可能是系统识别语言与文档语言不匹配；可在离线扩展包的 tessdata 目录里放入 chi_sim.traineddata 后重试）");
                return OcrPageStatus.NoText;
            }
            error = Localizer.T("这一页是空白页（整页没有墨迹）");
            return OcrPageStatus.Blank;
        }

        /// <summary>
        /// Failed is the first member, so default(OcrPageStatus) is Failed.
        /// </summary>
        public enum OcrPageStatus
        {
            Failed,    // could not render / OCR engine did not run
            Recognized, // got a shot with text
            NoText,    // page has ink and the OCR engine ran, but no words were found
            Blank,     // page really has no ink
        }

        /// <summary>
        /// OCR only a canvas-points rectangle of a page: the user drags a box and gets the text under it,
        /// without paying for the whole page. Only the requested area is rasterised; the crop's long side
        /// is capped to bound memory. Returns false with a reason.
        /// </summary>
        public static bool TryRegion(IntPtr doc, int pi, Rect canvas, float dpi, out OcrPageShot shot, out string error)
        {
            shot = null;
            OcrPageRender r;
            if (!TryRegionRender(doc, pi, canvas, dpi, out r, out error)) return false;
            return TryRecognizeRender(r, out shot, out error);
        }

        /// <summary>Phase 1 of the region OCR: crop and rasterise the canvas rectangle to a bitmap, no OCR,
        /// without annotations.</summary>
        public static bool TryRegionRender(IntPtr doc, int pi, Rect canvas, float dpi, out OcrPageRender r, out string error)
        {
            r = null;
            error = null;
            if (doc == IntPtr.Zero) { error = Localizer.T("没有打开文档"); return false; }
            if (dpi <= 0) dpi = SnipDpi;
            const int maxSide = 12000;
            double wPt = 0, hPt = 0;
            try
            {
                IntPtr page = PdfNativeApi.FPDF_LoadPage(doc, pi);
                if (page == IntPtr.Zero) { error = Localizer.T("这一页打不开"); return false; }
                try { wPt = PdfNativeApi.FPDF_GetPageWidth(page); hPt = PdfNativeApi.FPDF_GetPageHeight(page); }
                finally { PdfNativeApi.FPDF_ClosePage(page); }
            }
            catch (Exception e) { error = e.Message; return false; }
            if (!(wPt > 0) || !(hPt > 0)) { error = Localizer.T("这一页尺寸取不到"); return false; }
            // Page → render pixels; the canvas rect is page-local with a top-left origin.
            double scale = dpi / 72.0;   // rendered pixels per canvas point
            int pageW = Math.Max(1, (int)Math.Round(wPt * scale));
            int pageH = Math.Max(1, (int)Math.Round(hPt * scale));
            // Floor on the near edge and Ceiling on the far edge, so the pixel crop always covers
            // the whole selection, e.g. X = 100.2 pt at 320 dpi gives pixel 445.
            int x = (int)Math.Floor(canvas.X * scale), y = (int)Math.Floor(canvas.Y * scale);
            int x2 = (int)Math.Ceiling(canvas.Right * scale), y2 = (int)Math.Ceiling(canvas.Bottom * scale);
            // Clamp to the page so a selection running off the page only crops what exists.
            x = Math.Max(0, Math.Min(pageW, x)); x2 = Math.Max(0, Math.Min(pageW, x2));
            y = Math.Max(0, Math.Min(pageH, y)); y2 = Math.Max(0, Math.Min(pageH, y2));
            // A degenerate region has nothing to OCR.
            if (x2 - x < 4 || y2 - y < 4) { error = Localizer.T("框选的区域太小，没有可识别的文字"); return false; }
            // Cap the crop's long side so memory stays bounded; scale the resolution down to fit.
            int longSide = Math.Max(x2 - x, y2 - y);
            if (longSide > maxSide)
            {
                // Shrinks the scale so the long side lands on maxSide, e.g. a 16000 px crop gives
                // a factor of 0.75; every pixel coordinate is then recomputed from the canvas
                // rect.
                scale *= maxSide / (double)longSide;
                pageW = Math.Max(1, (int)Math.Round(wPt * scale));
                pageH = Math.Max(1, (int)Math.Round(hPt * scale));
                x = (int)Math.Floor(canvas.X * scale); y = (int)Math.Floor(canvas.Y * scale);
                x2 = (int)Math.Ceiling(canvas.Right * scale); y2 = (int)Math.Ceiling(canvas.Bottom * scale);
                x = Math.Max(0, Math.Min(pageW, x)); x2 = Math.Max(0, Math.Min(pageW, x2));
                y = Math.Max(0, Math.Min(pageH, y)); y2 = Math.Max(0, Math.Min(pageH, y2));
                // Floor and Ceiling rounding can still leave a side one pixel over maxSide; these
                // lines trim it.
                if (x2 - x > maxSide) x2 = x + maxSide;
                if (y2 - y > maxSide) y2 = y + maxSide;
            }
            BitmapSource bmp;
            try { bmp = PdfNativeApi.RenderPageViewportToBitmapNoAnnotations(doc, pi, pageW, pageH, new Int32Rect(x, y, x2 - x, y2 - y), false, 0); }
            catch (Exception e) { error = e.Message; return false; }
            if (bmp == null) { error = Localizer.T("这块区域渲染不出来"); return false; }
            // The crop is rendered at a uniform scale, so one pixel is 1/scale points, e.g. 72/320
            // = 0.225 pt at the default snip resolution.
            r = new OcrPageRender { Bitmap = bmp, WidthPt = wPt, HeightPt = hPt, PtsPerPx = 1.0 / scale, Page = pi };
            return true;
        }

        /// <summary>Pixel rect (of the OCR bitmap) → canvas-point rect.</summary>
        public static Rect PxToCanvas(Rect px, double ptsPerPx)
        {
            return new Rect(px.X * ptsPerPx, px.Y * ptsPerPx, px.Width * ptsPerPx, px.Height * ptsPerPx);
        }

        /// <summary>Append glyph boxes for every OCR word: each word rect is split into
        /// TextElement-sized pieces across its width, in proportion to each glyph's measured width.
        /// Returns the number of boxes created.</summary>
        internal static int AppendGlyphBoxes(OcrPageShot shot, List<TextExporter.Glyph> runs)
        {
            if (shot == null || shot.Text == null || runs == null) return 0;
            int created = 0;
            List<OcrWord> words = shot.Text.Words;
            for (int wi = 0; wi < words.Count; wi++)
            {
                OcrWord ow = words[wi];
                if (ow == null || string.IsNullOrEmpty(ow.Text)) continue;
                Rect cr = PxToCanvas(ow.Box, shot.PtsPerPx);
                // Word boxes of 0.01 pt or less in either dimension produce no glyphs.
                if (cr.Width <= 0.01 || cr.Height <= 0.01) continue;
                // One UTF-16 unit per glyph, low half of a surrogate pair kept beside its high half
                // so no glyph is ever split between runs.
                List<string> glyph = new List<string>();
                for (int i = 0; i < ow.Text.Length; i++)
                {
                    char c = ow.Text[i];
                    // Line breaks inside a word get no glyph and no share of the word's width.
                    if (c == '\r' || c == '\n') continue;
                    // A lone surrogate without its partner becomes its own one-character glyph.
                    if (char.IsHighSurrogate(c) && i + 1 < ow.Text.Length && char.IsLowSurrogate(ow.Text[i + 1]))
                    { glyph.Add(ow.Text.Substring(i, 2)); i++; }
                    else
                        glyph.Add(ow.Text.Substring(i, 1));
                }
                if (glyph.Count == 0) continue;
                // Glyph widths come from the glyph itself, not from an even word/n split — punctuation
                // is narrower than CJK and 'm' wider than 'i'. Shares are scaled to the word's own
                // width so the pieces span what OCR measured.
                double[] shares = new double[glyph.Count];
                double totalShare = 0;
                for (int i = 0; i < glyph.Count; i++)
                {
                    double g = GlyphWidth(glyph[i]);
                    // A failed measure yields 0, which would give the glyph no width; forcing 1
                    // keeps every share positive and the total above zero.
                    if (g <= 0) g = 1;
                    shares[i] = g;
                    totalShare += g;
                }
                if (totalShare <= 0) { for (int i = 0; i < shares.Length; i++) shares[i] = 1; totalShare = shares.Length; }
                double fx = cr.X;
                for (int i = 0; i < glyph.Count; i++)
                {
                    // Only the ratio of shares matters, so the 64-unit measuring size cancels out;
                    // e.g. shares 30 and 10 on a 40 pt word give pieces of 30 pt and 10 pt.
                    double pw = cr.Width * (shares[i] / totalShare);
                    string piece = glyph[i];
                    if (piece.Length == 2)
                    {
                        runs.Add(new TextExporter.Glyph(piece[0], fx, fx + pw, cr.Top, cr.Bottom));
                        // The low surrogate gets a zero-width box at the right edge of its pair,
                        // so both halves stay adjacent in the run list and the count rises by two.
                        runs.Add(new TextExporter.Glyph(piece[1], fx + pw, fx + pw, cr.Top, cr.Bottom));
                        created += 2;
                    }
                    else { runs.Add(new TextExporter.Glyph(piece[0], fx, fx + pw, cr.Top, cr.Bottom)); created++; }
                    fx += pw;
                }
            }
            return created;
        }

        /// <summary>Measured advance width of one TextElement-sized glyph, cached per distinct string so
        /// a page of repeated glyphs pays the measure once. Returns 0 when measuring fails.</summary>
        private static readonly Dictionary<string, double> _glyphWidthCache = new Dictionary<string, double>();
        private static readonly object _glyphWidthLock = new object();

        /// <summary>
        /// The lock is released while measuring, so two threads may measure the same glyph at once;
        /// both store the same width. A failed measure returns 0 and is not cached, so it is
        /// retried on the next call.
        /// </summary>
        private static double GlyphWidth(string glyph)
        {
            double w;
            lock (_glyphWidthLock)
            {
                if (_glyphWidthCache.TryGetValue(glyph, out w)) return w;
            }
            w = 0;
            try
            {
                w = new FormattedText(glyph, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), 64,
                    System.Windows.Media.Brushes.Black, 1.0).WidthIncludingTrailingWhitespace;
            }
            catch { w = 0; }
            lock (_glyphWidthLock)
            {
                if (w > 0) _glyphWidthCache[glyph] = w;
            }
            return w;
        }

        /// <summary>All canvas-space rects in an OCR shot whose visible glyphs spell
        /// <paramref name="needle"/> — the overlay geometry for a search hit. Matching ignores
        /// whitespace on both sides, so a phrase the engine split across words still matches, and is
        /// case-insensitive. A match whose words lie on different visual lines yields no rect.</summary>
        public static List<Rect> FindBoxes(OcrPageShot shot, string needle)
        {
            List<Rect> rects = new List<Rect>();
            if (shot == null || shot.Text == null || string.IsNullOrEmpty(needle)) return rects;
            string skip = StripWhitespace(needle);
            if (skip.Length == 0) return rects;
            StringBuilder sb = new StringBuilder();
            List<int[]> segs = new List<int[]>();   // [startInFlat, lenInFlat, wordIndex]
            List<OcrWord> words = shot.Text.Words;
            for (int w = 0; w < words.Count; w++)
            {
                OcrWord word = words[w];
                if (word == null || string.IsNullOrEmpty(word.Text)) continue;
                string t = StripWhitespace(word.Text);
                if (t.Length == 0) continue;
                // Records where this word's stripped text starts in the flat string, so a hit
                // position can be traced back to its word boxes.
                segs.Add(new int[] { sb.Length, t.Length, w });
                sb.Append(t);
            }
            if (sb.Length == 0) return rects;
            string flat = sb.ToString();
            int i = 0;
            while (i <= flat.Length - skip.Length)
            {
                // OrdinalIgnoreCase compares character by character, so a hit always spans exactly
                // skip.Length characters of flat, which the end index relies on.
                int h = flat.IndexOf(skip, i, StringComparison.OrdinalIgnoreCase);
                if (h < 0) break;
                int e = h + skip.Length;   // exclusive
                Rect map = Rect.Empty;
                double cy = 0, mh = 0;
                bool scattered = false;
                foreach (int[] sg in segs)
                {
                    int s = sg[0];
                    // Keeps only segments overlapping the half-open match range [h, e); a word
                    // touched by even one matched character joins the box.
                    if (sg[0] + sg[1] <= h || s >= e) continue;
                    Rect wr = PxToCanvas(words[sg[2]].Box, shot.PtsPerPx);
                    if (map.IsEmpty)
                    {
                        map = wr;
                        // Vertical centre and height of the FIRST word are the reference line.
                        cy = wr.Top + wr.Height * 0.5;
                        mh = wr.Height;
                    }
                    else if (Math.Abs(wr.Top + wr.Height * 0.5 - cy) > Math.Max(mh, wr.Height) * 0.5)
                    {
                        // A word on a different visual line: the match is not outlined.
                        scattered = true;
                        break;
                    }
                    else
                        map = Rect.Union(map, wr);
                }
                if (scattered)
                {
                    i = h + Math.Max(1, skip.Length);
                    continue;
                }
                if (!map.IsEmpty) rects.Add(map);
                // Searching resumes after the whole hit, so hits never overlap: "aa" is found once
                // in "aaa".
                i = h + Math.Max(1, skip.Length);   // step past this occurrence
            }
            return rects;
        }

        /// <summary>Helper for FindBoxes: drop spaces, tabs, line breaks and full-width spaces.</summary>
        internal static string StripWhitespace(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Only these five characters are dropped, the last being the ideographic space
                // U+3000; other Unicode whitespace stays and must match literally.
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '　') continue;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
