/*
 * Renders pdfium pages, page regions and single page objects into frozen WPF bitmaps, and applies
 * the display settings held in the static fields. Every page render passes through RenderCore or
 * RenderPageViewportIntoBitmap into DrawInto. DrawInto fills the paper colour, chooses the
 * annotation flag and, for display renders, wraps the pdfium draw call in BeginThinLineRender.
 * That scope changes stroke widths and alphas on the live page objects and undoes them on Dispose.
 * Two thread-static counters, raised by RenderWithAnnotations and StableRenderScope, override the
 * global switches on the calling thread only, while ThinDecisions is shared across threads and
 * guarded by ThinLock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelraNia
{
    // 页面与对象渲染成 WPF 位图，以及渲染时的显示设置（纸色、外部批注、细线）。
    public static partial class PdfNativeApi
    {
        /// <summary>
        /// Resolution stamped on every BitmapSource produced here, so one pixel maps to one WPF
        /// device-independent unit.
        /// </summary>
        private const double BitmapDpi = 96d;

        /// <summary>渲染时的纸色（ARGB）；0xFFFFFFFF 为白。</summary>
        public static uint PageFill = 0xFFFFFFFFu;

        /// <summary>外部批注是否画进显示用的页面（全局开关）。</summary>
        public static bool ViewAnnotations = true;

        /// <summary>细线显示：描边画成的设备像素宽度；0 = 关。</summary>
        public static float ThinLineWidth;
        /// <summary>细线显示：所有被改细的描边的不透明度系数（宽度不足 1 像素时用它表现）。</summary>
        public static float ThinLineUniversalAlpha = 1f;
        /// <summary>细线显示：斜线（既不水平也不竖直）的不透明度系数。</summary>
        public static float ThinLineDiagonalOpacity = 1f;

        /// <summary>
        /// Nesting counter that RenderWithAnnotations raises around its delegate; any value above
        /// zero makes AnnotationsShown true, and being thread-static it leaves renders on other
        /// threads untouched.
        /// </summary>
        [ThreadStatic] private static int _forceAnnotations;
        /// <summary>
        /// Nesting counter for StableRenderScope; while it is above zero on this thread, the fill
        /// is white, thinning is skipped and annotations follow the caller's argument.
        /// </summary>
        [ThreadStatic] private static int _stableDepth;

        private static bool Stable => _stableDepth > 0;
        /// <summary>
        /// Only consulted for display renders (see DrawInto); stable mode yields true here so that
        /// the annots argument alone decides.
        /// </summary>
        private static bool AnnotationsShown => ViewAnnotations || _forceAnnotations > 0 || Stable;
        private static uint EffectivePageFill => Stable ? 0xFFFFFFFFu : PageFill;

        /// <summary>
        /// Disposable holding an end action; clearing _end before invoking it makes a second
        /// Dispose a no-op, and a null action gives an empty scope.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            private Action _end;
            public Scope(Action end) { _end = end; }
            public void Dispose() { var e = _end; _end = null; e?.Invoke(); }
        }

        /// <summary>在 render 期间外部批注一律画出（导出、打印），不看 ViewAnnotations。</summary>
        public static T RenderWithAnnotations<T>(Func<T> render)
        {
            // A null delegate returns default without touching the counter.
            if (render == null) return default;
            _forceAnnotations++;
            // The finally restores the counter even when render throws, so nesting stays balanced.
            try { return render(); }
            finally { _forceAnnotations--; }
        }

        /// <summary>比对用的稳定渲染：范围内不用细线、纸色取白、批注按调用参数画，不受显示开关影响。</summary>
        public static IDisposable StableRenderScope()
        {
            // Counter rises at once, and the returned scope lowers it exactly once; the field is
            // thread-static, so the scope must be disposed on the same thread.
            _stableDepth++;
            return new Scope(() => _stableDepth--);
        }

        // ---- 细线 ----

        private static readonly object ThinLock = new object();
        // 每页（文档 + 页序）“有没有描边路径”的判断，连同判断时的对象数；页面内容改过后由 InvalidateThinLineDecisions 清掉。
        private static readonly Dictionary<(IntPtr, int), (int count, bool any)> ThinDecisions = new Dictionary<(IntPtr, int), (int, bool)>();

        /// <summary>页面对象改过之后调用：丢掉各页的细线判断。</summary>
        public static void InvalidateThinLineDecisions()
        {
            lock (ThinLock) ThinDecisions.Clear();
        }

        /// <summary>
        /// Original width and RGBA of one modified path, enough for the restore action to undo both
        /// width and alpha changes.
        /// </summary>
        private struct StrokeBackup
        {
            public IntPtr Obj;
            public float Width;
            public uint R, G, B, A;
        }

        /// <summary>按当前细线设置把页面上的描边临时改细（页面画成 width×height 像素时），Dispose 时还原。
        /// 细线关闭或稳定渲染时什么也不做。</summary>
        public static IDisposable BeginThinLineRender(IntPtr page, int width, int height, IntPtr document = default, int pageIndex = -1)
        {
            float target = ThinLineWidth;
            // Every early exit returns an empty scope rather than null, so callers can always
            // dispose the result.
            if (Stable || target <= 0f || page == IntPtr.Zero || width <= 0 || height <= 0) return new Scope(null);
            var key = (document, pageIndex);
            // Caching needs both a document and an index; a render from a bare page handle is
            // never cached.
            bool keyed = document != IntPtr.Zero && pageIndex >= 0;
            // The object count is stored with each decision and must match on lookup, so a page
            // whose object count changed is walked again.
            int n = FPDFPage_CountObjects(page);
            if (keyed)
            {
                // Skip only when the page was seen before with no stroked paths and the same
                // object count; a page known to have strokes is walked on every render.
                lock (ThinLock)
                    if (ThinDecisions.TryGetValue(key, out var known) && known.count == n && !known.any) return new Scope(null);
            }
            double pw = FPDF_GetPageWidth(page), ph = FPDF_GetPageHeight(page);
            if (pw <= 0 || ph <= 0) return new Scope(null);
            // Average of horizontal and vertical pixels per point. Example: a 612×792 pt page
            // drawn at 1224×1584 px gives (2 + 2) / 2 = 2.
            double pxPerPt = (width / pw + height / ph) / 2.0;
            // Both opacity factors are clamped to 0..1, where 1 means no alpha change.
            float alphaK = Math.Clamp(ThinLineUniversalAlpha, 0f, 1f);
            float diagK = Math.Clamp(ThinLineDiagonalOpacity, 0f, 1f);
            var changed = new List<StrokeBackup>();
            // Identity transform (a = d = 1, all else 0) as the parent matrix for top-level
            // objects.
            var ident = new PdfMatrix { a = 1, d = 1 };
            bool anyStroke = false;
            // Form objects recurse inside ThinObject, and each path it changes is appended to
            // changed together with its original values.
            for (int i = 0; i < n; i++)
                ThinObject(FPDFPage_GetObject(page, i), ident, pxPerPt, target, alphaK, diagK, changed, 0, ref anyStroke);
            // The decision is stored even when nothing changed, so a stroke-free page skips the
            // walk next time.
            if (keyed) lock (ThinLock) ThinDecisions[key] = (n, anyStroke);
            if (changed.Count == 0) return new Scope(null);
            // Restore writes back the saved width and colour; objects stay modified until this
            // scope is disposed, so the page must be drawn inside it.
            return new Scope(() =>
            {
                foreach (var c in changed)
                {
                    FPDFPageObj_SetStrokeWidth(c.Obj, c.Width);
                    FPDFPageObj_SetStrokeColor(c.Obj, c.R, c.G, c.B, c.A);
                }
            });
        }

        /// <summary>
        /// Example: m = scale 2 (a = d = 2) and p = translate (e = 10) give a = d = 2, e = 0·1 +
        /// 0·0 + 10 = 10.
        /// </summary>
        private static PdfMatrix Multiply(PdfMatrix m, PdfMatrix p)
        {
            // m 先作用，再 p（行向量约定）
            return new PdfMatrix
            {
                a = m.a * p.a + m.b * p.c,
                b = m.a * p.b + m.b * p.d,
                c = m.c * p.a + m.d * p.c,
                d = m.c * p.b + m.d * p.d,
                e = m.e * p.a + m.f * p.c + p.e,
                f = m.e * p.b + m.f * p.d + p.f,
            };
        }

        /// <summary>
        /// Adjusts one object, recursing into forms with their matrices composed onto outer, and
        /// records each changed path so the caller can undo it.
        /// </summary>
        private static void ThinObject(IntPtr obj, PdfMatrix outer, double pxPerPt, float target, float alphaK, float diagK, List<StrokeBackup> changed, int depth, ref bool anyStroke)
        {
            if (obj == IntPtr.Zero) return;
            int type = FPDFPageObj_GetType(obj);
            if (type == FPDF_PAGEOBJ_FORM)
            {
                // Forms nested eight deep are not entered, which bounds the recursion depth.
                if (depth >= 8) return;
                // The form's own matrix applies before the parent's; if it can't be read, the
                // parent's matrix is used unchanged.
                var fm = FPDFPageObj_GetMatrix(obj, out PdfMatrix own) ? Multiply(own, outer) : outer;
                int cn = FPDFFormObj_CountObjects(obj);
                for (int j = 0; j < cn; j++) ThinObject(FPDFFormObj_GetObject(obj, j), fm, pxPerPt, target, alphaK, diagK, changed, depth + 1, ref anyStroke);
                return;
            }
            if (type != FPDF_PAGEOBJ_PATH) return;
            // Paths that are not stroked, or whose draw mode can't be read, are left alone.
            if (!FPDFPath_GetDrawMode(obj, out _, out int stroke) || stroke == 0) return;
            // The flag is set before the width and colour reads, so a stroked path counts for the
            // cache even if those reads fail.
            anyStroke = true;
            if (!FPDFPageObj_GetStrokeWidth(obj, out float w)) return;
            if (!FPDFPageObj_GetStrokeColor(obj, out uint r, out uint g, out uint b, out uint a)) return;
            var m = FPDFPageObj_GetMatrix(obj, out PdfMatrix pm) ? Multiply(pm, outer) : outer;
            // Square root of the absolute determinant gives one average scale for the combined
            // transform. Example: a = 2, d = 3, b = c = 0 gives √6 ≈ 2.45.
            double scale = Math.Sqrt(Math.Abs(m.a * m.d - m.b * m.c));
            // Zero-area transforms are skipped, which also keeps the division below away from
            // zero.
            if (scale <= 1e-9) return;
            // Current stroke width in device pixels; negative widths count as zero.
            double devicePx = Math.Max(w, 0f) * scale * pxPerPt;
            // User-space width that comes out at target pixels. With pxPerPt 2, scale 1 and target
            // 1, newW = 0.5, so a 2 pt stroke (4 px) is set to 0.5.
            float newW = (float)(target / (scale * pxPerPt));
            // The width is rewritten when the stroke is zero-width or wider than target on screen;
            // strokes already narrower keep their width.
            bool widen = w <= 0f || devicePx > target;
            // Diagonal-only paths multiply both factors, e.g. 0.8 × 0.5 = 0.4.
            float k = alphaK * (IsDiagonalOnly(obj) ? diagK : 1f);
            // Nothing to record when the width stays and the alpha is unscaled.
            if (!widen && k >= 1f) return;
            changed.Add(new StrokeBackup { Obj = obj, Width = w, R = r, G = g, B = b, A = a });
            if (widen) FPDFPageObj_SetStrokeWidth(obj, newW);
            // Alpha is scaled and rounded, e.g. 255 × 0.5 = 127.5 rounds to 128.
            if (k < 1f) FPDFPageObj_SetStrokeColor(obj, r, g, b, (uint)Math.Round(a * k));
        }

        /// <summary>
        /// True only for paths with two or more segments and at least one line, where every line
        /// has both dx and dy of at least 0.001; any curve, axis-aligned line or unreadable segment
        /// gives false.
        /// </summary>
        private static bool IsDiagonalOnly(IntPtr path)
        {
            int n = FPDFPath_CountSegments(path);
            if (n < 2) return false;
            // The previous point starts at the origin, and every segment's point, move-tos
            // included, becomes the start for the next comparison.
            float px = 0, py = 0;
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                IntPtr s = FPDFPath_GetPathSegment(path, i);
                if (s == IntPtr.Zero || !FPDFPathSegment_GetPoint(s, out float x, out float y)) return false;
                int t = FPDFPathSegment_GetType(s);
                if (t == FPDF_SEGMENT_LINETO)
                {
                    double dx = Math.Abs(x - px), dy = Math.Abs(y - py);
                    if (dx < 1e-3 || dy < 1e-3) return false;
                    any = true;
                }
                else if (t == FPDF_SEGMENT_BEZIERTO) return false;
                px = x; py = y;
            }
            return any;
        }

        // ---- 整页与视口渲染 ----

        private static int PxOf(double pt, float dpi) => (int)Math.Max(1, Math.Round(pt * dpi / 72.0));

        /// <summary>
        /// Wraps a pdfium bitmap's buffer as a WPF bitmap, with alpha choosing Bgra32 over Bgr32;
        /// returns null when the buffer or stride can't be read. Freezing lets the result be used
        /// from other threads.
        /// </summary>
        private static BitmapSource ToBitmapSource(IntPtr bmp, int width, int height, bool alpha)
        {
            IntPtr buf = FPDFBitmap_GetBuffer(bmp);
            int stride = FPDFBitmap_GetStride(bmp);
            if (buf == IntPtr.Zero || stride <= 0) return null;
            var bs = BitmapSource.Create(width, height, BitmapDpi, BitmapDpi,
                alpha ? PixelFormats.Bgra32 : PixelFormats.Bgr32, null, buf, stride * height, stride);
            bs.Freeze();
            return bs;
        }

        /// <summary>把页面（或其中 region 一块）画进一张 pdfium 位图并转成 WPF 位图。
        /// display = 显示用（纸色、外部批注开关、细线），否则白底、annots 决定批注。</summary>
        private static BitmapSource RenderCore(IntPtr document, int pageIndex, IntPtr pageHandle, int fullW, int fullH, Int32Rect region, bool annots, bool display)
        {
            // Region is given in the coordinates of the full fullW×fullH layout.
            if (fullW < 1 || fullH < 1 || region.Width < 1 || region.Height < 1) return null;
            // own marks a page that this method opened, so only that page is closed in finally; a
            // caller's handle stays open.
            bool own = false;
            IntPtr page = pageHandle;
            if (page == IntPtr.Zero)
            {
                if (document == IntPtr.Zero || pageIndex < 0) return null;
                page = FPDF_LoadPage(document, pageIndex);
                if (page == IntPtr.Zero) return null;
                own = true;
            }
            IntPtr bmp = IntPtr.Zero;
            try
            {
                // Bitmap is sized to the region only and created without alpha, matching the Bgr32
                // conversion below.
                bmp = FPDFBitmap_Create(region.Width, region.Height, 0);
                if (bmp == IntPtr.Zero) return null;
                DrawInto(bmp, page, document, pageIndex, fullW, fullH, region, annots, display);
                return ToBitmapSource(bmp, region.Width, region.Height, false);
            }
            finally
            {
                // The bitmap is destroyed before the page is closed, on every exit path.
                if (bmp != IntPtr.Zero) FPDFBitmap_Destroy(bmp);
                if (own) FPDF_ClosePage(page);
            }
        }

        private static void DrawInto(IntPtr bmp, IntPtr page, IntPtr document, int pageIndex, int fullW, int fullH, Int32Rect region, bool annots, bool display)
        {
            // Display renders take the effective paper colour; all others start from opaque white.
            FPDFBitmap_FillRect(bmp, 0, 0, region.Width, region.Height, display ? EffectivePageFill : 0xFFFFFFFFu);
            // Annotations are drawn when requested and, for display renders, only when
            // AnnotationsShown also allows; non-display renders ignore the switches.
            int flags = annots && (!display || AnnotationsShown) ? FPDF_ANNOT : 0;
            // Thinning applies only to display renders, and using accepts the null. Thinning scale
            // uses the full layout size. Negative offsets put the region's top-left at pixel (0,
            // 0): region (500, 300, 400, 200) draws the page from (-500, -300) into 400×200.
            using (display ? BeginThinLineRender(page, fullW, fullH, document, pageIndex) : null)
                FPDF_RenderPageBitmap(bmp, page, -region.X, -region.Y, fullW, fullH, 0, flags);
        }

        /// <summary>
        /// Page size in points, read from the given handle or by opening and closing the page
        /// temporarily; false when the page can't be loaded or either side is not positive.
        /// </summary>
        private static bool PageSize(IntPtr document, int pageIndex, IntPtr pageHandle, out double w, out double h)
        {
            w = h = 0;
            if (pageHandle != IntPtr.Zero)
            {
                w = FPDF_GetPageWidth(pageHandle); h = FPDF_GetPageHeight(pageHandle);
            }
            else
            {
                if (document == IntPtr.Zero || pageIndex < 0) return false;
                IntPtr p = FPDF_LoadPage(document, pageIndex);
                if (p == IntPtr.Zero) return false;
                try { w = FPDF_GetPageWidth(p); h = FPDF_GetPageHeight(p); }
                finally { FPDF_ClosePage(p); }
            }
            return w > 0 && h > 0;
        }

        /// <summary>整页渲染（显示设置生效）；emAnnots = 画外部批注（仍受 ViewAnnotations 开关）。
        /// pageHandle 为 0 时按 pageIndex 临时打开页面。</summary>
        public static BitmapSource RenderPageToBitmap(IntPtr document, int pageIndex, float dpi, bool emAnnots = true, IntPtr pageHandle = default)
        {
            if (dpi <= 0 || !PageSize(document, pageIndex, pageHandle, out double w, out double h)) return null;
            // Points to pixels at dpi / 72, rounded and at least 1. Example: 612 pt at 150 dpi
            // gives 1275 px.
            int pw = PxOf(w, dpi), ph = PxOf(h, dpi);
            // The region covers the whole layout, so the full page is drawn with display settings.
            return RenderCore(document, pageIndex, pageHandle, pw, ph, new Int32Rect(0, 0, pw, ph), emAnnots, true);
        }

        /// <summary>整页渲染，不画批注、白底、不用细线（OCR 等用）。</summary>
        public static BitmapSource RenderPageToBitmapNoAnnotations(IntPtr document, int pageIndex, float dpi, bool emAnnots = false, IntPtr pageHandle = default)
        {
            if (dpi <= 0 || !PageSize(document, pageIndex, pageHandle, out double w, out double h)) return null;
            int pw = PxOf(w, dpi), ph = PxOf(h, dpi);
            // Always a non-display, annotation-free render: white fill and no thinning.
            return RenderCore(document, pageIndex, pageHandle, pw, ph, new Int32Rect(0, 0, pw, ph), false, false);
        }

        /// <summary>用已打开的页面句柄整页渲染。</summary>
        public static BitmapSource RenderPageToBitmapWithHandle(IntPtr pageHandle, float dpi, bool emAnnots = true)
        {
            if (pageHandle == IntPtr.Zero) return null;
            // Passes no document and index -1, so only the handle is used and the thin-line
            // decision for this page is not cached.
            return RenderPageToBitmap(IntPtr.Zero, -1, dpi, emAnnots, pageHandle);
        }

        /// <summary>页面按 fullW×fullH 像素排版，只渲染 region 这一块。normalized = 显示用（纸色、批注开关、细线），
        /// 否则白底、画批注。</summary>
        public static BitmapSource RenderPageViewportToBitmap(IntPtr document, int pageIndex, int fullW, int fullH, Int32Rect region, bool normalized = true, IntPtr pageHandle = default)
            => RenderCore(document, pageIndex, pageHandle, fullW, fullH, region, true, normalized);

        /// <summary>同 RenderPageViewportToBitmap，但不画批注、白底、不用细线。</summary>
        public static BitmapSource RenderPageViewportToBitmapNoAnnotations(IntPtr document, int pageIndex, int fullW, int fullH, Int32Rect region, bool normalized = false, IntPtr pageHandle = default)
            => RenderCore(document, pageIndex, pageHandle, fullW, fullH, region, false, false);

        /// <summary>把视口一块直接画进一张同尺寸的 Bgr32/Bgra32 WriteableBitmap；尺寸不符或失败回 false。</summary>
        public static bool RenderPageViewportIntoBitmap(WriteableBitmap target, IntPtr document, int pageIndex, int fullW, int fullH, Int32Rect region, bool normalized = true, IntPtr pageHandle = default)
        {
            // The target must be writable, exactly region-sized and a 32-bit BGR layout, because
            // pdfium writes straight into its back buffer.
            if (target == null || target.IsFrozen || fullW < 1 || fullH < 1) return false;
            if (target.PixelWidth != region.Width || target.PixelHeight != region.Height) return false;
            if (target.Format != PixelFormats.Bgr32 && target.Format != PixelFormats.Bgra32 && target.Format != PixelFormats.Pbgra32) return false;
            bool own = false;
            IntPtr page = pageHandle;
            if (page == IntPtr.Zero)
            {
                if (document == IntPtr.Zero || pageIndex < 0) return false;
                page = FPDF_LoadPage(document, pageIndex);
                if (page == IntPtr.Zero) return false;
                own = true;
            }
            // The back buffer is locked before pdfium writes into it; finally unlocks it only
            // after the wrapping pdfium bitmap is destroyed.
            target.Lock();
            IntPtr bmp = IntPtr.Zero;
            try
            {
                // The pdfium bitmap wraps the WPF back buffer and its stride, so pixels land
                // directly in target.
                bmp = FPDFBitmap_CreateEx(region.Width, region.Height, FPDFBitmap_BGRx, target.BackBuffer, target.BackBufferStride);
                if (bmp == IntPtr.Zero) return false;
                DrawInto(bmp, page, document, pageIndex, fullW, fullH, region, true, normalized);
                // Marks the whole bitmap as changed so WPF redraws it after Unlock.
                target.AddDirtyRect(new Int32Rect(0, 0, region.Width, region.Height));
                return true;
            }
            finally
            {
                if (bmp != IntPtr.Zero) FPDFBitmap_Destroy(bmp);
                target.Unlock();
                if (own) FPDF_ClosePage(page);
            }
        }

        // ---- 单个对象 ----

        /// <summary>单个文本对象按 scale 渲染成透明底 BGRA 位图（范围 = 对象外框）。</summary>
        public static BitmapSource RenderTextObjectToBitmapSource(IntPtr document, IntPtr page, IntPtr textObject, float scale)
        {
            // page may be zero; it is passed through unchecked.
            if (document == IntPtr.Zero || textObject == IntPtr.Zero || scale <= 0) return null;
            // The returned pdfium bitmap is owned here and destroyed in finally, even when copying
            // fails.
            IntPtr bmp = FPDFTextObj_GetRenderedBitmap(document, page, textObject, scale);
            if (bmp == IntPtr.Zero) return null;
            try
            {
                if (!CopyBitmap(bmp, out int w, out int h, out int fmt, out byte[] px)) return null;
                return FromPixels(ToBgra(px, w, h, fmt), w, h);
            }
            finally { FPDFBitmap_Destroy(bmp); }
        }

        /// <summary>图像对象解码出的像素（原始分辨率，不乘矩阵、不含蒙版）。</summary>
        public static BitmapSource ExtractImageObjectBitmap(IntPtr imageObject)
        {
            // If the pixels can't be read, the result is null.
            if (!TryGetImagePixels(imageObject, out int w, out int h, out int fmt, out byte[] px)) return null;
            return FromPixels(ToBgra(px, w, h, fmt), w, h);
        }

        private static BitmapSource FromPixels(byte[] bgra, int w, int h)
        {
            if (bgra == null || w <= 0 || h <= 0) return null;
            // Stride is four bytes per pixel with no row padding.
            var bs = BitmapSource.Create(w, h, BitmapDpi, BitmapDpi, PixelFormats.Bgra32, null, bgra, w * 4);
            bs.Freeze();
            return bs;
        }
    }
}
