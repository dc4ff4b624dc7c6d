/*
 * Opens one PDF in native memory and exposes its page objects as canvas visuals that can be moved,
 * recolored, retyped, cloned, hidden or erased. Per-page caches (page and text-page handles,
 * scales, rotations, visible-box origins, visual lists) are filled on demand and dropped together
 * by InvalidatePageCoreInternal or ReleaseAll. LoadPageElementsFast maps object bounds into canvas
 * space through MapBoundsUserToCanvas. Edits mark pages dirty until ApplyEditsAndSave regenerates
 * their content and serializes the document. EraseContent cuts, removes or repaints objects under
 * erase regions. Dirty, element-cached, text-loaded and pinned pages stay resident; other pages
 * can be closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using PdfTools;
using Licensing;
namespace TelraNia
{
    public sealed class PdfElementManager : IDisposable
    {
        /// <summary>
        /// Starts at whatever the shared counter holds when the instance is created.
        /// InvalidateVisualGeneration advances the shared counter with Interlocked.Increment and
        /// adopts the result, so each bump yields a value that no earlier bump in the process
        /// returned, across all instances.
        /// </summary>
        public int Generation { get; private set; } = _globalGeneration;
        private static int _globalGeneration = 1;
        /// <summary>
        /// Goes up by one on each successful load. It is copied into a visual's BoundEpoch whenever
        /// that visual is bound to a native object, so a visual bound before the latest load
        /// carries a smaller epoch.
        /// </summary>
        public int DocumentEpoch { get; private set; } = 1;
        private IntPtr _doc = IntPtr.Zero;
        /// <summary>
        /// The native document is opened over the address of the pinned byte array, so the array
        /// stays pinned while the document is open. FreeDocPin frees the pin and clears this
        /// address.
        /// </summary>
        private IntPtr _docBuffer = IntPtr.Zero;
        private GCHandle _docPin;
        private bool _disposed;
        /// <summary>
        /// Cached visuals per page index. A page with an entry here is skipped by both
        /// PersistResidencyIfNeeded and ReleaseCleanPageCaches.
        /// </summary>
        private readonly Dictionary<int, List<PdfElementVisual>> _elements = new Dictionary<int, List<PdfElementVisual>>();
        /// <summary>
        /// Remembers, per page, whether a scan found any visible object that is not tiny, so
        /// PageHasEditableObjects does not have to load the page again.
        /// </summary>
        private readonly Dictionary<int, bool> _nativeProbe = new Dictionary<int, bool>();
        private readonly Dictionary<int, IntPtr> _pageHandles = new Dictionary<int, IntPtr>();
        private readonly Dictionary<int, IntPtr> _textPageHandles = new Dictionary<int, IntPtr>();
        /// <summary>
        /// Canvas-per-point scale (sx, sy) recorded when a page's visuals were last built or
        /// rebound. AppendInsertedPathObjects reuses it directly, and ApplyEditsAndSave reuses it
        /// through GetPageScale.
        /// </summary>
        private readonly Dictionary<int, (double, double)> _scales = new Dictionary<int, (double, double)>();
        private readonly Dictionary<int, int> _rotations = new Dictionary<int, int>();
        private readonly Dictionary<int, (double, double)> _visibleOrigins = new Dictionary<int, (double, double)>();
        /// <summary>
        /// Pages carrying native edits that have not yet been regenerated and saved.
        /// ApplyEditsAndSave removes only the pages it actually processed.
        /// </summary>
        private readonly HashSet<int> _dirtyPages = new HashSet<int>();
        /// <summary>
        /// Pin counts per page. PinPage adds one; UnpinPage removes one and drops the entry when
        /// the count reaches zero. Both eviction paths skip any pinned page.
        /// </summary>
        private readonly Dictionary<int, int> _pinnedPages = new Dictionary<int, int>();
        /// <summary>
        /// Environment.TickCount of the last GetPageHandle access. Only pages with a stamp here are
        /// candidates for PersistResidencyIfNeeded, so handles opened by other methods are not
        /// evicted by it.
        /// </summary>
        private readonly Dictionary<int, int> _pageHandleTouch = new Dictionary<int, int>();
        /// <summary>
        /// Ink limits: a path with more than 4096 segments gets no hit data. More than 512 subpath
        /// bands, or more than 16384 flattened points, makes the hit rects or the geometry null.
        /// Each Bezier curve is flattened into 8 line steps.
        /// </summary>
        const int InkHitMaxSegments = 4096, InkHitMaxBands = 512;
        /// <summary>
        /// If any normalized band covers at least 0.45 of the element's unit box, BuildInkHitRects
        /// returns null for the whole path.
        /// </summary>
        const double InkHitSparseRatio = 0.45;
        const int InkGeomMaxPoints = 16384, InkGeomBezierSteps = 8;
        /// <summary>
        /// PersistResidencyIfNeeded closes least recently used handles until at most 6 remain, as
        /// far as eligible pages allow.
        /// </summary>
        public const int ResidentPageHandleCap = 6;
        /// <summary>
        /// Padding in user-space points added on every side of object, character and annotation
        /// boxes before they are tested against an erase region. A box within half a point of the
        /// region therefore counts as intersecting.
        /// </summary>
        public const double EraseEps = 0.5;
        /// <summary>
        /// Upper bound on the objects read from one page or form in ScanObjects and
        /// ScanFormXObject. Larger reported counts are cut to this value.
        /// </summary>
        private const int MaxScanObjectCount = 100000;
        /// <summary>
        /// Running state for BuildInkGeometry, passed by ref so the helpers can update it. It holds
        /// the mapping parameters, the element's canvas bounds, the open subpath in normalized
        /// coordinates with its min/max box, the finished subpaths and the overflow flag.
        /// </summary>
        private struct InkGeometryState
        {
            public int rot;
            public double pdfW, pdfH, ScaleX, ScaleY, OriginX, OriginY;
            public System.Windows.Rect bounds;
            public List<System.Windows.Point> cur;
            public double minX, maxX, minY, maxY;
            public int flatCount;
            public bool overflow;
            public List<PdfElementVisual.InkSubpath> subs;
            public bool curClosed;
        }
        /// <summary>
        /// Maps one user-space point to the canvas by passing it as a zero-size rectangle to
        /// MapBoundsUserToCanvas. The origin subtraction, rotation and scaling then apply to the
        /// point, and the rectangle's top-left is the mapped point.
        /// </summary>
        static System.Windows.Point UserToCanvas(double ux, double uy, ref InkGeometryState g)
        {
            var p = MapBoundsUserToCanvas(g.rot, (float)ux, (float)uy, (float)ux, (float)uy, g.pdfW, g.pdfH, g.ScaleX, g.ScaleY, g.OriginX, g.OriginY);
            return new System.Windows.Point(p.X, p.Y);
        }
        /// <summary>
        /// Expresses a canvas point relative to the element's canvas bounds. With bounds at
        /// (100,50) sized 200×100, canvas point (150,100) becomes (0.25,0.5). BuildInkGeometry
        /// returns early unless the bounds have positive size, so the divisions are defined.
        /// </summary>
        static System.Windows.Point UserToNormalized(double ux, double uy, ref InkGeometryState g)
        {
            var c = UserToCanvas(ux, uy, ref g);
            return new System.Windows.Point((c.X - g.bounds.X) / g.bounds.Width, (c.Y - g.bounds.Y) / g.bounds.Height);
        }
        static void AppendPoint(System.Windows.Point c, ref InkGeometryState g)
        {
            // The first point of a subpath seeds the min/max box and later points widen it.
            // FlushSubpath stores the finished box as the subpath's NormBox.
            if (g.cur == null || g.cur.Count == 0) { g.minX = g.maxX = c.X; g.minY = g.maxY = c.Y; }
            else
            {
                if (c.X < g.minX) g.minX = c.X;
                if (c.X > g.maxX) g.maxX = c.X;
                if (c.Y < g.minY) g.minY = c.Y;
                if (c.Y > g.maxY) g.maxY = c.Y;
            }
            g.cur.Add(c);
            // Counts points across all subpaths. Going past 16384 sets overflow, which stops the
            // segment loop in BuildInkGeometry and makes it return null.
            if (++g.flatCount > InkGeomMaxPoints) g.overflow = true;
        }
        static void FlushSubpath(ref InkGeometryState g)
        {
            // A subpath with fewer than two points is dropped. Either way the open list is
            // cleared, so the next moveto or lineto starts a new one.
            if (g.cur != null && g.cur.Count >= 2)
            {
                // At 512 finished subpaths, overflow is set instead of adding another one, so the
                // whole geometry is discarded rather than truncated.
                if (g.subs.Count >= InkHitMaxBands) g.overflow = true;
                else g.subs.Add(new PdfElementVisual.InkSubpath { Pts = g.cur.ToArray(), Closed = g.curClosed, NormBox = new System.Windows.Rect(g.minX, g.minY, g.maxX - g.minX, g.maxY - g.minY) });
            }
            g.cur = null; g.curClosed = false;
        }
        /// <summary>
        /// Returns the cached rotation when there is one. Otherwise it opens a temporary page to
        /// read the rotation, caches it and closes the page. With no document, or a page that fails
        /// to open, it returns 0 without caching. The value becomes the rot argument of the mapping
        /// methods, which treat 1, 2 and 3 as quarter turns.
        /// </summary>
        public int GetPageRotation(int pageIndex)
        {
            if (_rotations.TryGetValue(pageIndex, out int rot)) return rot;
            if (_doc == IntPtr.Zero) return 0;
            IntPtr hp = PdfNativeApi.FPDF_LoadPage(_doc, pageIndex);
            if (hp == IntPtr.Zero) return 0;
            int r = PdfNativeApi.FPDFPage_GetRotation(hp);
            _rotations[pageIndex] = r;
            PdfNativeApi.FPDF_ClosePage(hp);
            return r;
        }
        /// <summary>
        /// The result is cached per page after the first computation. The method borrows the
        /// resident handle if there is one, otherwise it opens and closes a temporary page. With no
        /// document, or a page that fails to open, it returns (0,0) without caching, so a later
        /// call tries again.
        /// </summary>
        public void GetVisibleBoxOrigin(int pageIndex, out double ox, out double oy)
        {
            if (_visibleOrigins.TryGetValue(pageIndex, out var cached))
            {
                ox = cached.Item1;
                oy = cached.Item2;
                return;
            }
            ox = oy = 0;
            if (_doc == IntPtr.Zero) return;
            bool own = !_pageHandles.TryGetValue(pageIndex, out var hp) || hp == IntPtr.Zero;
            IntPtr p = own ? PdfNativeApi.FPDF_LoadPage(_doc, pageIndex) : hp;
            if (p == IntPtr.Zero) return;
            try
            {
                ComputeVisibleBoxOrigin(p, out ox, out oy);
                _visibleOrigins[pageIndex] = (ox, oy);
            }
            finally
            {
                if (own) PdfNativeApi.FPDF_ClosePage(p);
            }
        }
        /// <summary>
        /// Finds the user-space origin of the visible area. It is the MediaBox's lower-left corner,
        /// replaced by the CropBox's lower-left when the CropBox, clipped to the MediaBox, is at
        /// least one point wide and high. Example: MediaBox 0,0–612,792 with CropBox 20,30–600,780
        /// gives (20,30). A CropBox lying outside the MediaBox clips to under one point and leaves
        /// (0,0).
        /// </summary>
        internal static void ComputeVisibleBoxOrigin(IntPtr page, out double ox, out double oy)
        {
            ox = oy = 0;
            if (!PdfNativeApi.FPDFPage_GetMediaBox(page, out var mL, out var mB, out var mR, out var mT)) return;
            // Min and Max normalize boxes whose corners are stored in reverse order.
            double mx0 = Math.Min(mL, mR), mx1 = Math.Max(mL, mR), my0 = Math.Min(mB, mT), my1 = Math.Max(mB, mT);
            ox = mx0; oy = my0;
            if (!PdfNativeApi.FPDFPage_GetCropBox(page, out var cL, out var cB, out var cR, out var cT)) return;
            double cx0 = Math.Max(mx0, Math.Min(cL, cR)), cx1 = Math.Min(mx1, Math.Max(cL, cR));
            double cy0 = Math.Max(my0, Math.Min(cB, cT)), cy1 = Math.Min(my1, Math.Max(cB, cT));
            if (cx1 - cx0 >= 1.0 && cy1 - cy0 >= 1.0)
            {
                ox = cx0; oy = cy0;
            }
        }
        public bool IsLoaded => _doc != IntPtr.Zero;
        public bool HasPendingEdits => _dirtyPages.Count > 0;
        public IntPtr DocHandle => _doc;
        public void InvalidateVisualGeneration()
        {
            Generation = Interlocked.Increment(ref _globalGeneration);
        }
        /// <summary>
        /// Load runs the bytes through PdfProcessor.CompactPdf before opening them; LoadPrepared
        /// skips that step.
        /// </summary>
        public bool Load(byte[] pdfBytes, string password = null)
        {
            return LoadFromBytes(pdfBytes, password, prepared: false);
        }
        public bool LoadPrepared(byte[] pdfBytes, string password)
        {
            return LoadFromBytes(pdfBytes, password, prepared: true);
        }
        /// <summary>
        /// The previous document and all page caches are released before the new bytes are opened,
        /// so a failed load leaves the manager empty rather than still holding the old document. If
        /// CompactPdf returns null or an empty array, the original bytes are used.
        /// </summary>
        private bool LoadFromBytes(byte[] pdfBytes, string password, bool prepared)
        {
            if (pdfBytes == null || pdfBytes.Length == 0) return false;
            if (!prepared)
            {
                var prepared2 = PdfProcessor.CompactPdf(pdfBytes, password);
                if (prepared2 != null && prepared2.Length > 0) pdfBytes = prepared2;
            }
            ReleaseAll();
            try
            {
                // The array stays pinned for as long as the document is open, because the native
                // document was opened over its address.
                _docPin = GCHandle.Alloc(pdfBytes, GCHandleType.Pinned);
                _docBuffer = _docPin.AddrOfPinnedObject();
                _doc = PdfNativeApi.FPDF_LoadMemDocument_Ptr(_docBuffer, pdfBytes.Length, password);
                if (_doc == IntPtr.Zero)
                {
                    // On failure the pin is freed at once and the native error code is translated
                    // into LastLoadError. NeedsPassword becomes true when that maps to
                    // PdfLoadError.Password.
                    FreeDocPin();
                    LastLoadError = MapLoadError(PdfNativeApi.FPDF_GetLastError());
                    return false;
                }
                DocumentEpoch++;
                LastLoadError = PdfLoadError.None;
                return true;
            }
            catch (Exception)
            {
                FreeDocPin();
                _doc = IntPtr.Zero;
                LastLoadError = PdfLoadError.Unknown;
                return false;
            }
        }
        public PdfLoadError LastLoadError { get; private set; }
        public bool NeedsPassword => LastLoadError == PdfLoadError.Password;
        private static PdfLoadError MapLoadError(uint code)
        {
            switch (code)
            {
                case PdfNativeApi.FPDF_ERR_FILE: return PdfLoadError.File;
                case PdfNativeApi.FPDF_ERR_FORMAT: return PdfLoadError.Format;
                case PdfNativeApi.FPDF_ERR_PASSWORD: return PdfLoadError.Password;
                case PdfNativeApi.FPDF_ERR_SECURITY: return PdfLoadError.Security;
                case PdfNativeApi.FPDF_ERR_SUCCESS: return PdfLoadError.Unknown;
                default: return PdfLoadError.Unknown;
            }
        }
        public int GetPageCount()
        {
            if (_doc == IntPtr.Zero) return 0;
            return PdfNativeApi.FPDF_GetPageCount(_doc);
        }
        /// <summary>
        /// Uses the resident handle when there is one, otherwise a temporary page. With no
        /// document, or a page that cannot be opened, it returns a fixed default of 595×842 instead
        /// of failing.
        /// </summary>
        public (double w, double h) GetPageSizePt(int pageIndex)
        {
            if (_pageHandles.TryGetValue(pageIndex, out var hp) && hp != IntPtr.Zero)
            {
                return (PdfNativeApi.FPDF_GetPageWidth(hp), PdfNativeApi.FPDF_GetPageHeight(hp));
            }
            if (_doc == IntPtr.Zero) return (595, 842);
            IntPtr tmp = PdfNativeApi.FPDF_LoadPage(_doc, pageIndex);
            if (tmp == IntPtr.Zero) return (595, 842);
            double w = PdfNativeApi.FPDF_GetPageWidth(tmp);
            double h = PdfNativeApi.FPDF_GetPageHeight(tmp);
            PdfNativeApi.FPDF_ClosePage(tmp);
            return (w, h);
        }
        /// <summary>
        /// Maps a user-space rectangle to a canvas rectangle. Rotation codes 1, 2 and 3 are quarter
        /// turns and any other value is unrotated; for odd codes the page's width and height swap
        /// roles. Unrotated example on a 600×800 page at scale 1: l=100, b=700, r=200, t=750 gives
        /// top 800−750=50 and the rect (100,50) sized 100×50. With rot 1, the same box gives
        /// (700,100) sized 50×100.
        /// </summary>
        public static Rect MapBoundsUserToCanvas(int rot, float l, float b, float r, float t, double pdfW, double pdfH, double sx, double sy)
        {
            double outW = rot % 2 == 0 ? pdfW : pdfH;
            double outH = rot % 2 == 0 ? pdfH : pdfW;
            double cl, cr, ct, cb;
            switch (rot)
            {
                case 1:
                    cl = b * sx; cr = t * sx;
                    ct = l * sy; cb = r * sy;
                    break;
                case 2:
                    cl = (outW - r) * sx; cr = (outW - l) * sx;
                    ct = b * sy; cb = t * sy;
                    break;
                case 3:
                    cl = (outH - t) * sx; cr = (outH - b) * sx;
                    ct = (outW - r) * sy; cb = (outW - l) * sy;
                    break;
                default:
                    cl = l * sx; cr = r * sx;
                    ct = (outH - t) * sy; cb = (outH - b) * sy;
                    break;
            }
            // Min and Abs keep the result well formed even if the mapped edges come out swapped.
            return new Rect(Math.Min(cl, cr), Math.Min(ct, cb), Math.Abs(cr - cl), Math.Abs(cb - ct));
        }
        /// <summary>
        /// Applies the same mapping after subtracting the visible-box origin, so an object at the
        /// CropBox's lower-left maps as user point (0,0) would. The subtraction is done in double
        /// and then narrowed back to float.
        /// </summary>
        public static Rect MapBoundsUserToCanvas(int rot, float l, float b, float r, float t, double pdfW, double pdfH, double sx, double sy, double ox, double oy)
        {
            return MapBoundsUserToCanvas(rot, (float)(l - ox), (float)(b - oy), (float)(r - ox), (float)(t - oy), pdfW, pdfH, sx, sy);
        }
        /// <summary>
        /// Builds coarse hit bands for a path: one axis-aligned user-space box per subpath, mapped
        /// to the canvas, expressed as fractions of the element's canvas bounds and clipped to 0–1.
        /// Returns null when the path is empty, over the segment limit, or has more than 512 bands.
        /// It also returns null when any band is too large (see InkHitSparseRatio).
        /// </summary>
        public static Rect[] BuildInkHitRects(IntPtr obj, Rect bounds, int rot, double pdfW, double pdfH, double sx, double sy, double ox, double oy)
        {
            if (obj == IntPtr.Zero || bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return null;
            int n = PdfNativeApi.FPDFPath_CountSegments(obj);
            if (n <= 0 || n > InkHitMaxSegments) return null;
            // A missing or all-zero linear part in the object matrix is replaced by identity, so
            // the segment points stay usable.
            if (!PdfNativeApi.FPDFPageObj_GetMatrix(obj, out PdfNativeApi.PdfMatrix m) || (m.a == 0f && m.b == 0f && m.c == 0f && m.d == 0f))
                m = new PdfNativeApi.PdfMatrix { a = 1f, b = 0f, c = 0f, d = 1f, e = 0f, f = 0f };
            var runs = new List<Rect>();
            bool open = false;
            float sxm = 0, sym = 0, fxm = 0, fym = 0;
            for (int i = 0; i < n; i++)
            {
                IntPtr seg = PdfNativeApi.FPDFPath_GetPathSegment(obj, i);
                if (seg == IntPtr.Zero) continue;
                // A moveto while a band is open closes that band. The moveto's own point then
                // starts the next band below.
                if (PdfNativeApi.FPDFPathSegment_GetType(seg) == PdfNativeApi.FPDF_SEGMENT_MOVETO && open)
                {
                    runs.Add(new Rect(sxm, sym, fxm - sxm, fym - sym));
                    open = false;
                    if (runs.Count > InkHitMaxBands) return null;
                }
                if (!PdfNativeApi.FPDFPathSegment_GetPoint(seg, out float x, out float y)) continue;
                // Segment points are in object space. The object matrix (a b c d e f) takes them
                // to user space as x' = a·x + c·y + e and y' = b·x + d·y + f.
                double ux = m.a * x + m.c * y + m.e, uy = m.b * x + m.d * y + m.f;
                if (!open) { sxm = fxm = (float)ux; sym = fym = (float)uy; open = true; }
                else
                {
                    if (ux < sxm) sxm = (float)ux;
                    if (ux > fxm) fxm = (float)ux;
                    if (uy < sym) sym = (float)uy;
                    if (uy > fym) fym = (float)uy;
                }
                // A close flag ends the band at this point, so the next segment starts a new band.
                if (PdfNativeApi.FPDFPathSegment_GetClose(seg) && open)
                {
                    runs.Add(new Rect(sxm, sym, fxm - sxm, fym - sym));
                    open = false;
                    if (runs.Count > InkHitMaxBands) return null;
                }
            }
            if (open) runs.Add(new Rect(sxm, sym, fxm - sxm, fym - sym));
            if (runs.Count == 0 || runs.Count > InkHitMaxBands) return null;
            var outList = new List<Rect>(runs.Count);
            double maxNorm = 0;
            foreach (var u in runs)
            {
                var s = MapBoundsUserToCanvas(rot, (float)u.Left, (float)u.Bottom, (float)u.Right, (float)u.Top, pdfW, pdfH, sx, sy, ox, oy);
                // Normalization example: element bounds at (100,100) sized 200×100 and a band
                // mapped to (150,110) sized 20×30 give (0.25,0.1) sized 0.1×0.3.
                double x0 = (s.X - bounds.X) / bounds.Width, y0 = (s.Y - bounds.Y) / bounds.Height;
                double w = s.Width / bounds.Width, h = s.Height / bounds.Height;
                double nx = Math.Max(0.0, Math.Min(1.0, x0));
                double ny = Math.Max(0.0, Math.Min(1.0, y0));
                double nx2 = Math.Max(0.0, Math.Min(1.0, x0 + w));
                double ny2 = Math.Max(0.0, Math.Min(1.0, y0 + h));
                // A band is dropped only when clipping collapses it in both directions. A band
                // with zero width but some height, such as a vertical stroke, is kept.
                if (nx2 <= nx && ny2 <= ny) continue;
                outList.Add(new Rect(nx, ny, Math.Max(nx2 - nx, 0), Math.Max(ny2 - ny, 0)));
                maxNorm = Math.Max(maxNorm, (nx2 - nx) * (ny2 - ny));
            }
            // The example band covers 0.1×0.3=0.03, far below 0.45. A band of 0.6×0.8=0.48 would
            // make the whole result null.
            if (outList.Count == 0 || maxNorm >= InkHitSparseRatio) return null;
            return outList.ToArray();
        }
        /// <summary>
        /// Flattens a path into subpaths of points normalized to the element's canvas bounds.
        /// Movetos and lines add their endpoint, a run of three Bezier segments is sampled into 8
        /// points, and close flags finish a subpath as closed. Returns null on empty input, more
        /// than 4096 segments, too many points or subpaths, or when no subpath has two points.
        /// </summary>
        public static PdfElementVisual.InkSubpath[] BuildInkGeometry(IntPtr obj, Rect bounds, int rot, double pdfW, double pdfH, double sx, double sy, double ox, double oy)
        {
            var g = new InkGeometryState { rot = rot, pdfW = pdfW, pdfH = pdfH, ScaleX = sx, ScaleY = sy, OriginX = ox, OriginY = oy, bounds = bounds };
            if (obj == IntPtr.Zero || g.bounds.IsEmpty || g.bounds.Width <= 0 || g.bounds.Height <= 0) return null;
            int n = PdfNativeApi.FPDFPath_CountSegments(obj);
            if (n <= 0 || n > InkHitMaxSegments) return null;
            if (!PdfNativeApi.FPDFPageObj_GetMatrix(obj, out PdfNativeApi.PdfMatrix m) || (m.a == 0f && m.b == 0f && m.c == 0f && m.d == 0f))
                m = new PdfNativeApi.PdfMatrix { a = 1f, b = 0f, c = 0f, d = 1f, e = 0f, f = 0f };
            g.subs = new List<PdfElementVisual.InkSubpath>(); g.cur = null; g.curClosed = false;
            g.overflow = false; g.flatCount = 0; g.minX = g.minY = g.maxX = g.maxY = 0;
            for (int i = 0; i < n && !g.overflow; i++)
            {
                IntPtr seg = PdfNativeApi.FPDFPath_GetPathSegment(obj, i);
                if (seg == IntPtr.Zero) continue;
                int type = PdfNativeApi.FPDFPathSegment_GetType(seg);
                bool gotPt = PdfNativeApi.FPDFPathSegment_GetPoint(seg, out float segX, out float segY);
                double segUx = 0, segUy = 0;
                if (gotPt) { segUx = m.a * segX + m.c * segY + m.e; segUy = m.b * segX + m.d * segY + m.f; }
                if (type == PdfNativeApi.FPDF_SEGMENT_MOVETO)
                {
                    FlushSubpath(ref g);
                    g.cur = new List<System.Windows.Point>();
                    if (gotPt) AppendPoint(UserToNormalized(segUx, segUy, ref g), ref g);
                }
                else if (type == PdfNativeApi.FPDF_SEGMENT_LINETO)
                {
                    if (g.cur == null) g.cur = new List<System.Windows.Point>();
                    if (gotPt) AppendPoint(UserToNormalized(segUx, segUy, ref g), ref g);
                }
                else if (type == PdfNativeApi.FPDF_SEGMENT_BEZIERTO)
                {
                    // A cubic is stored as three consecutive BEZIERTO segments: two control
                    // points, then the end point. The next two segments are peeked so the whole
                    // curve can be sampled at once.
                    IntPtr s2 = i + 1 < n ? PdfNativeApi.FPDFPath_GetPathSegment(obj, i + 1) : IntPtr.Zero;
                    IntPtr s3 = i + 2 < n ? PdfNativeApi.FPDFPath_GetPathSegment(obj, i + 2) : IntPtr.Zero;
                    int t2 = s2 != IntPtr.Zero ? PdfNativeApi.FPDFPathSegment_GetType(s2) : -1;
                    int t3 = s3 != IntPtr.Zero ? PdfNativeApi.FPDFPathSegment_GetType(s3) : -1;
                    // Sampling needs a start point, so it requires an open subpath with at least
                    // one point. Otherwise the segment falls through and only its own point is
                    // added.
                    if (gotPt && t2 == PdfNativeApi.FPDF_SEGMENT_BEZIERTO && t3 == PdfNativeApi.FPDF_SEGMENT_BEZIERTO
                        && g.cur != null && g.cur.Count > 0
                        && PdfNativeApi.FPDFPathSegment_GetPoint(s2, out float m1x, out float m1y)
                        && PdfNativeApi.FPDFPathSegment_GetPoint(s3, out float end3x, out float end3y))
                    {
                        // P0 and P1 are the two control points and P2 is the end point, all mapped
                        // to the canvas. The start is recovered from the last normalized point by
                        // undoing the normalization.
                        var P0 = UserToCanvas(m.a * segX + m.c * segY + m.e, m.b * segX + m.d * segY + m.f, ref g);
                        var P1 = UserToCanvas(m.a * m1x + m.c * m1y + m.e, m.b * m1x + m.d * m1y + m.f, ref g);
                        var P2 = UserToCanvas(m.a * end3x + m.c * end3y + m.e, m.b * end3x + m.d * end3y + m.f, ref g);
                        double bx0 = g.bounds.X + g.cur[g.cur.Count - 1].X * g.bounds.Width;
                        double by0 = g.bounds.Y + g.cur[g.cur.Count - 1].Y * g.bounds.Height;
                        for (int k = 1; k <= InkGeomBezierSteps; k++)
                        {
                            // Cubic Bezier weights: at k=4, t=0.5 the four points weigh 1/8, 3/8,
                            // 3/8 and 1/8. At k=8 the sample lands exactly on the end point.
                            double t = k / (double)InkGeomBezierSteps, u = 1.0 - t;
                            double px = u * u * u * bx0 + 3 * u * u * t * P0.X + 3 * u * t * t * P1.X + t * t * t * P2.X;
                            double py = u * u * u * by0 + 3 * u * u * t * P0.Y + 3 * u * t * t * P1.Y + t * t * t * P2.Y;
                            AppendPoint(new System.Windows.Point((px - g.bounds.X) / g.bounds.Width, (py - g.bounds.Y) / g.bounds.Height), ref g);
                        }
                        // The two peeked segments are consumed here. The close flag that counts is
                        // the one on the last of them.
                        i += 2;
                        if (PdfNativeApi.FPDFPathSegment_GetClose(s3) && g.cur != null) { g.curClosed = true; FlushSubpath(ref g); }
                        continue;
                    }
                    if (g.cur == null) g.cur = new List<System.Windows.Point>();
                    if (gotPt) AppendPoint(UserToNormalized(segUx, segUy, ref g), ref g);
                }
                // A close flag on any plain segment marks the subpath closed and flushes it, so a
                // following lineto opens a new list.
                if (g.cur != null && PdfNativeApi.FPDFPathSegment_GetClose(seg)) { g.curClosed = true; FlushSubpath(ref g); }
            }
            FlushSubpath(ref g);
            // Overflow discards everything collected so far rather than returning a partial shape.
            if (g.overflow || g.subs.Count == 0) return null;
            return g.subs.ToArray();
        }
        /// <summary>
        /// Rebuilds the flattened geometry and decides how it is hit. It is filled unless the
        /// path's fill mode reads as 2, and the tolerance grows to half the stroke width in canvas
        /// units. Example: stroke width 4 at sx=sy=1.5 gives 4·1.5·0.5=3, which is used if it
        /// exceeds PdfElementVisual.InkHitTolerance.
        /// </summary>
        static void RefreshInkGeometry(PdfElementVisual vis, IntPtr obj, int rot, double pdfW, double pdfH, double sx, double sy, double ox, double oy)
        {
            var geom = BuildInkGeometry(obj, vis.BoundsRect, rot, pdfW, pdfH, sx, sy, ox, oy);
            bool filled = true;
            double tolerance = PdfElementVisual.InkHitTolerance;
            if (obj != IntPtr.Zero)
            {
                if (PdfNativeApi.FPDFPath_GetDrawMode(obj, out int fm, out _))
                    filled = fm != 2;
                if (PdfNativeApi.FPDFPageObj_GetStrokeWidth(obj, out float w) && w > 0f)
                {
                    double worst = w * Math.Max(0, (sx + sy) * 0.5) * 0.5;
                    if (worst > tolerance) tolerance = worst;
                }
            }
            vis.SetInkGeometry(geom, filled, tolerance);
        }
        /// <summary>
        /// Attaches both hit bands and flattened geometry to a plain path visual. For any other
        /// element type, a form object or a null handle, both are cleared and the default tolerance
        /// is restored.
        /// </summary>
        public static void AttachInkHitRects(PdfElementVisual vis, IntPtr obj, int rot, double pdfW, double pdfH, double sx, double sy, double ox, double oy)
        {
            if (vis == null) return;
            if (vis.ElemType != PdfElemType.Path || vis.IsFormXObject || obj == IntPtr.Zero)
            {
                vis.SetInkHitRects(null);
                vis.SetInkGeometry(null, true, PdfElementVisual.InkHitTolerance);
                return;
            }
            vis.SetInkHitRects(BuildInkHitRects(obj, vis.BoundsRect, rot, pdfW, pdfH, sx, sy, ox, oy));
            RefreshInkGeometry(vis, obj, rot, pdfW, pdfH, sx, sy, ox, oy);
        }
        /// <summary>
        /// Recomputes hit data for every visual from its current handle. RebindHandles calls it
        /// after handles have been reassigned.
        /// </summary>
        static void ApplyInkHitToVisuals(IList<PdfElementVisual> vis, int rot, double pdfW, double pdfH, double sx, double sy, double ox, double oy)
        {
            if (vis == null) return;
            for (int i = 0; i < vis.Count; i++)
            {
                var v = vis[i];
                AttachInkHitRects(v, v.PdfHandle, rot, pdfW, pdfH, sx, sy, ox, oy);
            }
        }
        /// <summary>
        /// Converts a canvas drag into a user-space translation for the given rotation code. A zero
        /// or negative scale leaves the value unscaled instead of dividing by it. Unrotated
        /// example: sx=sy=2 and a drag of (10,6) give (5,−3). The sign flips because canvas y grows
        /// downward while user y grows upward.
        /// </summary>
        public static void MapCanvasDeltaToPdfDelta(int rot, double ddx, double ddy, double sx, double sy,
                                                                                                     out double dx, out double dy)
        {
            double ox = sx > 0 ? ddx / sx : ddx;
            double oy = sy > 0 ? ddy / sy : ddy;
            switch (rot)
            {
                case 1: dx = oy; dy = ox; break;
                case 2: dx = -ox; dy = oy; break;
                case 3: dx = -oy; dy = -ox; break;
                default: dx = ox; dy = -oy; break;
            }
        }
        /// <summary>
        /// Inverse of MapBoundsUserToCanvas for a single point. Unrotated example on a 600×800 page
        /// at scale 1: canvas (100,50) becomes user (100,750), matching the forward example.
        /// Callers must pass non-zero scales.
        /// </summary>
        public static void MapCanvasPointToPdfPoint(int rot, double X, double Y, double pdfW, double pdfH,
                                                              double sx, double sy, out double px, out double py)
        {
            double outW = rot % 2 == 0 ? pdfW : pdfH;
            double outH = rot % 2 == 0 ? pdfH : pdfW;
            switch (rot)
            {
                case 1: px = Y / sy; py = X / sx; break;
                case 2: px = outW - X / sx; py = Y / sy; break;
                case 3: px = outW - Y / sy; py = outH - X / sx; break;
                default: px = X / sx; py = outH - Y / sy; break;
            }
        }
        /// <summary>
        /// Adds the visible-box origin back after the inverse mapping, undoing the subtraction made
        /// by the origin-aware MapBoundsUserToCanvas overload.
        /// </summary>
        public static void MapCanvasPointToPdfPoint(int rot, double X, double Y,double pdfW, double pdfH,
            double sx, double sy,double ox, double oy,out double px, out double py)
        {
            MapCanvasPointToPdfPoint(rot, X, Y, pdfW, pdfH, sx, sy, out px, out py);
            px += ox;
            py += oy;
        }
        public void InvalidatePage(int pageIndex) { InvalidatePageCoreInternal(pageIndex); }
        /// <summary>
        /// Answers only for a resident page handle and returns 0 rather than loading the page.
        /// </summary>
        public double GetPageHeight(int pageIndex)
        {
            if (!_pageHandles.TryGetValue(pageIndex, out var hp) || hp == IntPtr.Zero) return 0;
            return PdfNativeApi.FPDF_GetPageHeight(hp);
        }
        public bool PageHasVectorOrText(int pageIndex) => PageHasKind(pageIndex, PageContentFilter.VectorOrText);
        public bool PageHasText(int pageIndex) => PageHasKind(pageIndex, PageContentFilter.TextOnly);
        /// <summary>
        /// Counts annotations on a page, borrowing the resident handle or opening a temporary one.
        /// Returns null when nothing is loaded, the page cannot be opened, the call throws, or
        /// PdfNativeApi reports the count API as unavailable. That flag is read after the call, and
        /// a negative count becomes 0.
        /// </summary>
        public int? TryGetAnnotCountBorrowed(int pageIndex)
        {
            if (_doc == IntPtr.Zero) return null;
            bool own = false;
            if (!_pageHandles.TryGetValue(pageIndex, out var hp) || hp == IntPtr.Zero)
            {
                hp = PdfNativeApi.FPDF_LoadPage(_doc, pageIndex);
                if (hp == IntPtr.Zero) return null;
                own = true;
            }
            try
            {
                int n = PdfNativeApi.TryGetAnnotCount(hp);
                if (!PdfNativeApi.AnnotCountApiAvailable) return null;
                return n < 0 ? 0 : n;
            }
            catch { return null; }
            finally
            {
                if (own) PdfNativeApi.FPDF_ClosePage(hp);
            }
        }
        /// <summary>
        /// Reports whether a page holds text, or text or paths, depending on mode. It uses a
        /// temporary page when none is resident, and a failing native call is answered as false.
        /// </summary>
        private bool PageHasKind(int pageIndex, PageContentFilter mode)
        {
            if (_doc == IntPtr.Zero) return false;
            bool own = false;
            if (!_pageHandles.TryGetValue(pageIndex, out var hp) || hp == IntPtr.Zero)
            {
                hp = PdfNativeApi.FPDF_LoadPage(_doc, pageIndex);
                if (hp == IntPtr.Zero) return false;
                own = true;
            }
            try { return ScanObjects(hp, 0, mode); }
            catch { return false; }
            finally
            {
                if (own) PdfNativeApi.FPDF_ClosePage(hp);
            }
        }
        /// <summary>
        /// Text always matches; paths match only in VectorOrText mode.
        /// </summary>
        private static bool IsObjectTypeMatch(int typ, PageContentFilter mode)
        {
            return typ == PdfNativeApi.FPDF_PAGEOBJ_TEXT
                || (mode == PageContentFilter.VectorOrText && typ == PdfNativeApi.FPDF_PAGEOBJ_PATH);
        }
        /// <summary>
        /// Walks page objects and returns at the first match. It descends into form objects,
        /// walking the first form level inline and deeper ones through ScanFormXObject with an
        /// increasing depth, capped by MaxFormDepth.
        /// </summary>
        private static bool ScanObjects(IntPtr page, int depth, PageContentFilter mode)
        {
            // Negative counts become 0 and counts over MaxScanObjectCount are cut, which bounds
            // the work per container.
            int n = Math.Min(Math.Max(PdfNativeApi.FPDFPage_CountObjects(page), 0), MaxScanObjectCount);
            for (int i = 0; i < n; i++)
            {
                IntPtr obj = PdfNativeApi.FPDFPage_GetObject(page, i);
                int typ = PdfNativeApi.FPDFPageObj_GetType(obj);
                if (IsObjectTypeMatch(typ, mode)) return true;
                if (typ == PdfNativeApi.FPDF_PAGEOBJ_FORM && depth < MaxFormDepth)
                {
                    int fn = Math.Min(Math.Max(PdfNativeApi.FPDFFormObj_CountObjects(obj), 0), MaxScanObjectCount);
                    for (int j = 0; j < fn; j++)
                    {
                        IntPtr child = PdfNativeApi.FPDFFormObj_GetObject(obj, j);
                        int ct = PdfNativeApi.FPDFPageObj_GetType(child);
                        if (IsObjectTypeMatch(ct, mode)) return true;
                        if (ct == PdfNativeApi.FPDF_PAGEOBJ_FORM && depth + 1 < MaxFormDepth
                            && ScanFormXObject(child, depth + 1, mode))
                            return true;
                    }
                }
            }
            return false;
        }
        private static bool ScanFormXObject(IntPtr form, int depth, PageContentFilter mode)
        {
            int n = Math.Min(Math.Max(PdfNativeApi.FPDFFormObj_CountObjects(form), 0), MaxScanObjectCount);
            for (int i = 0; i < n; i++)
            {
                IntPtr child = PdfNativeApi.FPDFFormObj_GetObject(form, i);
                int ct = PdfNativeApi.FPDFPageObj_GetType(child);
                if (IsObjectTypeMatch(ct, mode)) return true;
                if (ct == PdfNativeApi.FPDF_PAGEOBJ_FORM && depth < MaxFormDepth && ScanFormXObject(child, depth + 1, mode)) return true;
            }
            return false;
        }
        /// <summary>
        /// Recomputes the canvas bounds of already built visuals for a new canvas size without
        /// reloading the page, so their native objects stay as they are. Each box is at least 1×1,
        /// and the new scale replaces the cached one. Visuals whose bounds cannot be read keep
        /// their old box.
        /// </summary>
        private void RebindPageVisualsCore(int pageIndex, IntPtr hp, List<PdfElementVisual> visuals, double canvasW, double canvasH)
        {
            int rot = _rotations.TryGetValue(pageIndex, out int knownRot) ? knownRot : PdfNativeApi.FPDFPage_GetRotation(hp);
            double pdfW = PdfNativeApi.FPDF_GetPageWidth(hp);
            double pdfH = PdfNativeApi.FPDF_GetPageHeight(hp);
            double sx = canvasW / pdfW;
            double sy = canvasH / pdfH;
            GetVisibleBoxOrigin(pageIndex, out double ox, out double oy);
            foreach (var vis in visuals)
            {
                if (vis == null || vis.PdfHandle == IntPtr.Zero) continue;
                if (!PdfNativeApi.FPDFPageObj_GetBounds(vis.PdfHandle, out float l, out float b, out float r, out float t)) continue;
                Rect c = MapBoundsUserToCanvas(rot, l, b, r, t, pdfW, pdfH, sx, sy, ox, oy);
                vis.BoundsRect = new Rect(c.X, c.Y, Math.Max(c.Width, 1), Math.Max(c.Height, 1));
            }
            _scales[pageIndex] = (sx, sy);
        }
        /// <summary>
        /// Returns visuals for every visible object on a page, sized for the given canvas. A cached
        /// list is reused when the scale is within 1% of the cached scale. On a page with pending
        /// edits the cached list is rebound to the new size. Otherwise the page's caches are
        /// dropped and rebuilt from a fresh handle. The caller always receives a copy of the list.
        /// </summary>
        public List<PdfElementVisual> LoadPageElementsFast(int pageIndex, double canvasW, double canvasH)
        {
            if (_doc == IntPtr.Zero) return new List<PdfElementVisual>();
            if (_elements.TryGetValue(pageIndex, out var cached))
            {
                if (_scales.TryGetValue(pageIndex, out var s) && _pageHandles.TryGetValue(pageIndex, out var hpOld) && hpOld != IntPtr.Zero)
                {
                    double pdfW = PdfNativeApi.FPDF_GetPageWidth(hpOld);
                    double pdfH = PdfNativeApi.FPDF_GetPageHeight(hpOld);
                    // Example of the 1% tolerance: a cached sx of 1.5 and a new canvasW/pdfW of
                    // 1.51 differ by 0.01, which is under 0.015, so the cached list is returned.
                    if (Math.Abs(canvasW / pdfW - s.Item1) < s.Item1 * 0.01 && Math.Abs(canvasH / pdfH - s.Item2) < s.Item2 * 0.01)
                        return new List<PdfElementVisual>(cached);
                    // Dirty pages are rebound rather than rebuilt, because rebuilding starts by
                    // closing the page handle whose objects carry the unapplied edits.
                    if (_dirtyPages.Contains(pageIndex))
                    {
                        RebindPageVisualsCore(pageIndex, hpOld, cached, canvasW, canvasH);
                        return new List<PdfElementVisual>(cached);
                    }
                }
            }
            // Clears any stale handle, text page, element list, probe result and origin for the
            // page before loading it again.
            InvalidatePageCoreInternal(pageIndex);
            IntPtr hp = PdfNativeApi.FPDF_LoadPage(_doc, pageIndex);
            if (hp == IntPtr.Zero) return new List<PdfElementVisual>();
            _pageHandles[pageIndex] = hp;
            _rotations[pageIndex] = PdfNativeApi.FPDFPage_GetRotation(hp);
            double pageWidth = PdfNativeApi.FPDF_GetPageWidth(hp);
            double pageHeight = PdfNativeApi.FPDF_GetPageHeight(hp);
            double sx = canvasW / pageWidth;
            double sy = canvasH / pageHeight;
            _scales[pageIndex] = (sx, sy);
            int rot = _rotations[pageIndex];
            GetVisibleBoxOrigin(pageIndex, out double ox, out double oy);
            // The text page stays open in _textPageHandles, which also keeps the page from being
            // evicted until it is invalidated.
            IntPtr tp = PdfNativeApi.FPDFText_LoadPage(hp);
            _textPageHandles[pageIndex] = tp;
            int count = PdfNativeApi.FPDFPage_CountObjects(hp);
            var result = new List<PdfElementVisual>();
            for (int i = 0; i < count; i++)
            {
                IntPtr obj = PdfNativeApi.FPDFPage_GetObject(hp, i);
                if (obj == IntPtr.Zero) continue;
                int typ = PdfNativeApi.FPDFPageObj_GetType(obj);
                // Invisible text and paths with neither fill nor stroke are skipped, and so are
                // objects whose bounds cannot be read.
                if (!IsObjectVisible(obj, typ)) continue;
                if (!PdfNativeApi.FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t)) continue;
                // Objects under half a point in both width and height are skipped. A thin line
                // that is long in one direction is still kept.
                if (r - l < 0.5f && t - b < 0.5f) continue;

                Rect cb = MapBoundsUserToCanvas(rot, l, b, r, t, pageWidth, pageHeight, sx, sy, ox, oy);
                // Canvas boxes are widened to at least 1×1, so a hairline still gets a non-zero
                // box.
                double cw = Math.Max(cb.Width, 1);
                double ch = Math.Max(cb.Height, 1);
                cb = new Rect(cb.X, cb.Y, cw, ch);
                PdfElementVisual pv = null;
                if (typ == PdfNativeApi.FPDF_PAGEOBJ_PATH)
                {
                    pv = BuildPathElement(obj, i, cb);
                }
                else if (typ == PdfNativeApi.FPDF_PAGEOBJ_TEXT)
                {
                    string content = PdfNativeApi.GetTextObjContent(obj, tp);
                    Color tc = Colors.Black;
                    // Text color comes from the text object and falls back to its fill color.
                    // All-zero components are treated as unknown and shown as black, and a zero
                    // alpha with some color is shown as opaque.
                    if (!PdfNativeApi.FPDFTextObj_GetColor(obj, out uint cr, out uint cg, out uint cb2, out uint ca))
                        PdfNativeApi.FPDFPageObj_GetFillColor(obj, out cr, out cg, out cb2, out ca);
                    if (ca > 0 || cr > 0 || cg > 0 || cb2 > 0)
                        tc = Color.FromArgb((byte)(ca > 0 ? ca : 255), (byte)cr, (byte)cg, (byte)cb2);
                    // The font size in canvas units uses the vertical scale and is floored at 1.
                    double tsz = Math.Max(1, PdfNativeApi.FPDFTextObj_GetFontSize(obj) * sy);
                    pv = new PdfElementVisual(i, obj, PdfElemType.Text)
                    {
                        TextStr = content,
                        CanvasFontSz = tsz,
                        BoundsRect = cb,
                        OrigStrokeColor = tc,
                        NewStrokeColor = tc,
                        HasStroke = true
                    };
                }
                else if (typ == PdfNativeApi.FPDF_PAGEOBJ_IMAGE)
                {
                    // Images get fixed overlay colors, a translucent blue fill and a cornflower
                    // outline, rather than colors read from the object.
                    pv = new PdfElementVisual(i, obj, PdfElemType.Image)
                    {
                        BoundsRect = cb,
                        HasFill = true,
                        OrigFillColor = Color.FromArgb(20, 0, 100, 200),
                        NewFillColor = Color.FromArgb(20, 0, 100, 200),
                        OrigStrokeColor = Colors.CornflowerBlue,
                        NewStrokeColor = Colors.CornflowerBlue,
                        HasStroke = true
                    };
                }
                else if (typ == PdfNativeApi.FPDF_PAGEOBJ_FORM)
                {
                    // Form objects appear as gray outline paths flagged IsFormXObject, which keeps
                    // them out of ink hit data.
                    pv = new PdfElementVisual(i, obj, PdfElemType.Path)
                    {
                        BoundsRect = cb,
                        HasFill = false,
                        HasStroke = true,
                        OrigStrokeColor = Colors.DimGray,
                        NewStrokeColor = Colors.DimGray,
                        OrigFillColor = Colors.Transparent,
                        NewFillColor = Colors.Transparent,
                        IsFormXObject = true,
                    };
                }
                if (pv != null)
                {
                    pv.BoundEpoch = DocumentEpoch;
                    // Only plain paths get ink hit data. Forms were typed as Path above and are
                    // excluded here by their flag.
                    if (pv.ElemType == PdfElemType.Path && !pv.IsFormXObject)
                        AttachInkHitRects(pv, obj, rot, pageWidth, pageHeight, sx, sy, ox, oy);
                    pv.Render();
                    result.Add(pv);
                }
            }
            // The cache keeps its own copy, so callers can change the returned list without
            // touching the cache.
            _elements[pageIndex] = new List<PdfElementVisual>(result);
            _nativeProbe[pageIndex] = result.Count > 0;
            return result;
        }
        /// <summary>
        /// Text render modes 3 and 7 draw nothing visible (invisible text and clip-only text). A
        /// path whose fill mode and stroke flag are both 0 also draws nothing. Objects whose mode
        /// cannot be read count as visible.
        /// </summary>
        private static bool IsObjectVisible(IntPtr obj, int typ)
        {
            if (typ == PdfNativeApi.FPDF_PAGEOBJ_TEXT)
            {
                int renderMode = PdfNativeApi.FPDFTextObj_GetTextRenderMode(obj);
                return renderMode != 3 && renderMode != 7;
            }
            if (typ == PdfNativeApi.FPDF_PAGEOBJ_PATH && PdfNativeApi.FPDFPath_GetDrawMode(obj, out int fillMode, out int strokeMode)
                && fillMode == 0 && strokeMode == 0)
                return false;
            return true;
        }
        /// <summary>
        /// Reads the draw mode and colors of a path into a visual. If the draw mode cannot be read,
        /// the path is treated as stroke-only. A drawn fill or stroke whose alpha reads 0 is made
        /// opaque. A path is marked fillable when it is filled or has more than two segments.
        /// </summary>
        private static PdfElementVisual BuildPathElement(IntPtr obj, int objIndex, Rect bounds)
        {
            if (!PdfNativeApi.FPDFPath_GetDrawMode(obj, out int fillMode, out int strokeMode))
            {
                fillMode = 0;
                strokeMode = 1;
            }
            bool hasFill = fillMode != 0;
            bool hasStroke = strokeMode != 0;
            Color fill = Colors.Transparent;
            Color stroke = Colors.Black;
            PdfNativeApi.FPDFPageObj_GetFillColor(obj, out uint fr, out uint fg, out uint fb, out uint fa);
            if (hasFill && fa == 0) fa = 255;
            fill = Color.FromArgb((byte)fa, (byte)fr, (byte)fg, (byte)fb);
            PdfNativeApi.FPDFPageObj_GetStrokeColor(obj, out uint sr, out uint sg, out uint sb, out uint sa);
            if (hasStroke && sa == 0) sa = 255;
            stroke = Color.FromArgb((byte)sa, (byte)sr, (byte)sg, (byte)sb);
            int segCount = PdfNativeApi.FPDFPath_CountSegments(obj);
            bool isFillable = hasFill || segCount > 2;
            return new PdfElementVisual(objIndex, obj, PdfElemType.Path)
            {
                BoundsRect = bounds,
                OrigFillColor = fill,
                NewFillColor = fill,
                OrigStrokeColor = stroke,
                NewStrokeColor = stroke,
                HasFill = hasFill,
                HasStroke = hasStroke,
                OrigLineWidth = 1.0,
                IsFillable = isFillable
            };
        }
        /// <summary>
        /// Builds visuals for path objects at or after fromIndex on an already loaded page, appends
        /// them to the cached list and returns only the new ones. It needs a resident handle, a
        /// cached list and a cached scale, otherwise it returns an empty list. Adding anything
        /// marks the page dirty and sets its probe to true.
        /// </summary>
        public List<PdfElementVisual> AppendInsertedPathObjects(int pageIndex, int fromIndex)
        {
            var added = new List<PdfElementVisual>();
            if (_doc == IntPtr.Zero) return added;
            if (!_elements.TryGetValue(pageIndex, out var list) || list == null) return added;
            if (!_pageHandles.TryGetValue(pageIndex, out var hp) || hp == IntPtr.Zero) return added;
            if (!_scales.TryGetValue(pageIndex, out var scale)) return added;
            double pageWidth = PdfNativeApi.FPDF_GetPageWidth(hp);
            double pageHeight = PdfNativeApi.FPDF_GetPageHeight(hp);
            if (pageWidth <= 0 || pageHeight <= 0) return added;
            int rot = _rotations.TryGetValue(pageIndex, out int r) ? r : 0;
            GetVisibleBoxOrigin(pageIndex, out double ox, out double oy);
            int objCount = PdfNativeApi.FPDFPage_CountObjects(hp);
            // A negative fromIndex is treated as 0, so the scan starts at the first object.
            int start = Math.Max(0, fromIndex);
            for (int i = start; i < objCount; i++)
            {
                IntPtr obj = PdfNativeApi.FPDFPage_GetObject(hp, i);
                if (obj == IntPtr.Zero) continue;
                if (PdfNativeApi.FPDFPageObj_GetType(obj) != PdfNativeApi.FPDF_PAGEOBJ_PATH) continue;
                if (!PdfNativeApi.FPDFPageObj_GetBounds(obj, out float l, out float b, out float r2, out float t)) continue;
                if (r2 - l < 0.5f && t - b < 0.5f) continue;
                Rect cb = MapBoundsUserToCanvas(rot, l, b, r2, t, pageWidth, pageHeight, scale.Item1, scale.Item2, ox, oy);
                double cw = Math.Max(cb.Width, 1), ch = Math.Max(cb.Height, 1);
                cb = new Rect(cb.X, cb.Y, cw, ch);
                var vis = BuildPathElement(obj, i, cb);
                vis.BoundEpoch = DocumentEpoch;
                AttachInkHitRects(vis, obj, rot, pageWidth, pageHeight, scale.Item1, scale.Item2, ox, oy);
                vis.Render();
                list.Add(vis);
                added.Add(vis);
            }
            if (added.Count > 0)
            {
                _nativeProbe[pageIndex] = true;
                _dirtyPages.Add(pageIndex);
                PdfNativeApi.InvalidateThinLineDecisions();
            }
            return added;
        }
        /// <summary>
        /// Reads each path's stroke width and writes the same value back. Both ApplyEditsAndSave
        /// and the erase code call this just before content regeneration.
        /// </summary>
        private static void ClampStrokeWidthsAfterReinserted(IntPtr hp)
        {
            int n = PdfNativeApi.FPDFPage_CountObjects(hp);
            for (int i = 0; i < n; i++)
            {
                IntPtr obj = PdfNativeApi.FPDFPage_GetObject(hp, i);
                if (obj == IntPtr.Zero) continue;
                if (PdfNativeApi.FPDFPageObj_GetType(obj) != PdfNativeApi.FPDF_PAGEOBJ_PATH) continue;
                if (!PdfNativeApi.FPDFPageObj_GetStrokeWidth(obj, out float w)) continue;
                PdfNativeApi.FPDFPageObj_SetStrokeWidth(obj, w);
            }
        }
        /// <summary>
        /// Decides whether a native object type can back a visual of the given kind. Path visuals
        /// accept both path and form objects, since forms are shown as paths, and unknown kinds
        /// accept any type.
        /// </summary>
        private static bool IsProxyElementForType(int typ, PdfElemType et)
        {
            switch (et)
            {
                case PdfElemType.Text: return typ == PdfNativeApi.FPDF_PAGEOBJ_TEXT;
                case PdfElemType.Image: return typ == PdfNativeApi.FPDF_PAGEOBJ_IMAGE;
                case PdfElemType.Path: return typ == PdfNativeApi.FPDF_PAGEOBJ_PATH || typ == PdfNativeApi.FPDF_PAGEOBJ_FORM;
            }
            return true;
        }
        private static bool IsObjTypeMatch(IntPtr obj, PdfElemType et)
        {
            return IsProxyElementForType(PdfNativeApi.FPDFPageObj_GetType(obj), et);
        }
        public void ResetObjIndex() { }
        /// <summary>
        /// Copies a non-text visual's native object with ClonePathObject, moves the copy by the
        /// canvas offset converted to user space, appends it to the page, and returns a visual
        /// carrying the source's colors and flags. Returns null if the document, handle, page size,
        /// clone, transform, bounds or insert fails. A page that was not resident is loaded and
        /// kept.
        /// </summary>
        public PdfElementVisual InsertClonedElement(PdfElementVisual src, int pageIndex, System.Windows.Vector canvasOffset, double canvasW, double canvasH)
        {
            if (_doc == IntPtr.Zero || src.PdfHandle == IntPtr.Zero) return null;
            if (src.ElemType == PdfElemType.Text) return null;
            if (!_pageHandles.TryGetValue(pageIndex, out IntPtr hp) || hp == IntPtr.Zero)
            {
                hp = PdfNativeApi.FPDF_LoadPage(_doc, pageIndex);
                if (hp == IntPtr.Zero) return null;
                _pageHandles[pageIndex] = hp;
                _rotations[pageIndex] = PdfNativeApi.FPDFPage_GetRotation(hp);
            }
            int rot = GetPageRotation(pageIndex);
            GetVisibleBoxOrigin(pageIndex, out double ox, out double oy);
            double pageWidth = PdfNativeApi.FPDF_GetPageWidth(hp);
            double pageHeight = PdfNativeApi.FPDF_GetPageHeight(hp);
            if (pageWidth <= 0 || pageHeight <= 0) return null;
            double sx = canvasW / pageWidth;
            double sy = canvasH / pageHeight;
            IntPtr clone = PdfNativeApi.ClonePathObject(src.PdfHandle);
            if (clone == IntPtr.Zero) return null;
            // The offset is converted with the current rotation and canvas scale. On an unrotated
            // page at scale 2, a drag of (10,6) canvas units moves the copy by (5,−3) points.
            MapCanvasDeltaToPdfDelta(rot, canvasOffset.X, canvasOffset.Y, sx, sy, out double dx, out double dy);
            if (!PdfNativeApi.FPDFPageObj_Transform(clone, 1, 0, 0, 1, dx, dy))
            {
                PdfNativeApi.FPDFPageObj_Destroy(clone);
                return null;
            }
            if (!PdfNativeApi.FPDFPageObj_GetBounds(clone, out float l, out float b, out float r, out float t))
            {
                PdfNativeApi.FPDFPageObj_Destroy(clone);
                return null;
            }
            if (!PdfNativeApi.FPDFPage_InsertObject(hp, clone)) return null;
            _dirtyPages.Add(pageIndex);
            PdfNativeApi.InvalidateThinLineDecisions();
            // FPDFPage_InsertObject appends, so the copy is taken to be the last object on the
            // page.
            int newObjIndex = PdfNativeApi.FPDFPage_CountObjects(hp) - 1;
            Rect cb = MapBoundsUserToCanvas(rot, l, b, r, t, pageWidth, pageHeight, sx, sy, ox, oy);
            cb = new Rect(cb.X, cb.Y, Math.Max(cb.Width, 1), Math.Max(cb.Height, 1));
            var insertedV = new PdfElementVisual(newObjIndex, clone, src.ElemType)
            {
                BoundsRect = cb,
                OrigFillColor = src.OrigFillColor,
                NewFillColor = src.NewFillColor,
                OrigStrokeColor = src.OrigStrokeColor,
                NewStrokeColor = src.NewStrokeColor,
                HasFill = src.HasFill,
                HasStroke = src.HasStroke,
                IsFillable = src.IsFillable,
                ColorChanged = src.ColorChanged,
                ElemOpacity = src.ElemOpacity,
                OrigLineWidth = src.OrigLineWidth,
                IsFormXObject = src.IsFormXObject,
                BoundEpoch = DocumentEpoch
            };
            AttachInkHitRects(insertedV, clone, rot, pageWidth, pageHeight, sx, sy, ox, oy);
            if (_elements.TryGetValue(pageIndex, out var list))
            {
                list.Add(insertedV);
            }
            // The scale for this canvas size replaces the cached one, even when the page has no
            // cached element list.
            _scales[pageIndex] = (sx, sy);
            return insertedV;
        }
        /// <summary>
        /// Marks a page as carrying edits that ApplyEditsAndSave must regenerate, and resets
        /// PdfNativeApi's thin-line decisions.
        /// </summary>
        public void MarkPageDirty(int pageIndex)
        {
            _dirtyPages.Add(pageIndex);
            PdfNativeApi.InvalidateThinLineDecisions();
        }
        /// <summary>描边色写回对象（分量 0–1）；透明度不传，保持对象现有的描边透明度。</summary>
        public void SetElementStrokeColor(PdfElementVisual vis, float r, float g, float b)
        {
            if (vis == null || vis.PdfHandle == IntPtr.Zero) return;
            if (!PdfNativeApi.FPDFPageObj_GetStrokeColor(vis.PdfHandle, out _, out _, out _, out uint a)) a = 255;
            // Example: r=0.5 gives 127.5, which Math.Round turns into 128. If the stroke alpha
            // cannot be read, it becomes 255.
            PdfNativeApi.FPDFPageObj_SetStrokeColor(vis.PdfHandle, (uint)Math.Round(r * 255f), (uint)Math.Round(g * 255f), (uint)Math.Round(b * 255f), a);
        }
        /// <summary>按句柄找到文字对象的图元，像载入时一样从句柄重读文字颜色（未写入的改色保留）。</summary>
        public void SyncTextObjColorsFromHandle(IntPtr textObj)
        {
            if (textObj == IntPtr.Zero) return;
            // Refreshes every cached Text visual that shares the handle, across all pages. Visuals
            // whose ColorChanged is set keep their pending color but receive the new original
            // color.
            foreach (var vis in _elements.Values.SelectMany(l => l).Where(v => v.PdfHandle == textObj && v.ElemType == PdfElemType.Text))
            {
                if (!PdfNativeApi.FPDFTextObj_GetColor(textObj, out uint cr, out uint cg, out uint cb, out uint ca))
                    PdfNativeApi.FPDFPageObj_GetFillColor(textObj, out cr, out cg, out cb, out ca);
                Color tc = ca > 0 || cr > 0 || cg > 0 || cb > 0 ? Color.FromArgb((byte)(ca > 0 ? ca : 255), (byte)cr, (byte)cg, (byte)cb) : Colors.Black;
                vis.OrigStrokeColor = tc;
                if (!vis.ColorChanged) vis.NewStrokeColor = tc;
                vis.Render();
            }
        }
        /// <summary>
        /// Returns the live cached list, not a copy, or null when the page has no cached visuals.
        /// </summary>
        public List<PdfElementVisual> GetPageElements(int pageIndex)
        {
            if (!_elements.TryGetValue(pageIndex, out var list)) return null;
            return list;
        }
        /// <summary>
        /// Answers from the cached visuals or from an earlier probe when either exists. Otherwise
        /// it scans the page for any visible path, text, image or form object at least half a point
        /// in width or height, and remembers the answer.
        /// </summary>
        public bool PageHasEditableObjects(int pageIndex)
        {
            if (_doc == IntPtr.Zero) return false;
            if (_elements.TryGetValue(pageIndex, out var list)) return list != null && list.Count > 0;
            if (_nativeProbe.TryGetValue(pageIndex, out var probed)) return probed;
            bool found = false;
            bool own = !_pageHandles.TryGetValue(pageIndex, out var hp0) || hp0 == IntPtr.Zero;
            IntPtr hp = own ? PdfNativeApi.FPDF_LoadPage(_doc, pageIndex) : hp0;
            if (hp != IntPtr.Zero)
            {
                int count = PdfNativeApi.FPDFPage_CountObjects(hp);
                for (int i = 0; i < count && !found; i++)
                {
                    IntPtr obj = PdfNativeApi.FPDFPage_GetObject(hp, i);
                    if (obj == IntPtr.Zero) continue;
                    int typ = PdfNativeApi.FPDFPageObj_GetType(obj);
                    if (typ != PdfNativeApi.FPDF_PAGEOBJ_PATH && typ != PdfNativeApi.FPDF_PAGEOBJ_TEXT
                        && typ != PdfNativeApi.FPDF_PAGEOBJ_IMAGE && typ != PdfNativeApi.FPDF_PAGEOBJ_FORM) continue;
                    if (!IsObjectVisible(obj, typ)) continue;
                    if (!PdfNativeApi.FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t)) continue;
                    if (r - l < 0.5f && t - b < 0.5f) continue;
                    found = true;
                }
                if (own) PdfNativeApi.FPDF_ClosePage(hp);
            }
            _nativeProbe[pageIndex] = found;
            return found;
        }
        /// <summary>
        /// Replaces a text object's string after checking that its font can probably draw the new
        /// text. Empty strings and line breaks are refused. Unless force is set, each new character
        /// must already appear in the edited object, in cached text sharing its font, or in the old
        /// text. When that set contains any non-ASCII character, printable ASCII seen anywhere on
        /// this page is accepted too.
        /// </summary>
        public PdfTextEditResult SetTextContent(PdfElementVisual vis, string newText, int pageIndex, bool force = false)
        {
            if (vis == null || vis.PdfHandle == IntPtr.Zero || vis.ElemType != PdfElemType.Text) return PdfTextEditResult.Failed;
            newText = newText ?? "";
            if (newText.Length == 0) return PdfTextEditResult.EmptyTextNotSupported;
            if (newText.IndexOf('\n') >= 0 || newText.IndexOf('\r') >= 0) return PdfTextEditResult.NewlineNotSupported;
            string oldText = vis.TextStr ?? "";
            if (!force)
            {
                var docSuppCodes = new HashSet<char>();
                var pageSuppCodes = new HashSet<char>();
                IntPtr editedFont = PdfNativeApi.FPDFTextObj_GetFont(vis.PdfHandle);
                foreach (var kv in _elements)
                {
                    foreach (var other in kv.Value)
                    {
                        if (other.ElemType != PdfElemType.Text || string.IsNullOrEmpty(other.TextStr)) continue;
                        bool match = other.PdfHandle == vis.PdfHandle;
                        if (!match && editedFont != IntPtr.Zero)
                        {
                            IntPtr f = PdfNativeApi.FPDFTextObj_GetFont(other.PdfHandle);
                            match = f != IntPtr.Zero && f == editedFont;
                        }
                        if (match) foreach (char c in other.TextStr) docSuppCodes.Add(c);
                        if (kv.Key == pageIndex) foreach (char c in other.TextStr) pageSuppCodes.Add(c);
                    }
                }
                foreach (char c in oldText) { docSuppCodes.Add(c); pageSuppCodes.Add(c); }
                bool hasNeedAfterStrip = false;
                bool latin1FallbackOk = false;
                // Example: if the font's text so far is "Hello" and the new text is "Help", 'p' is
                // missing and MissingGlyphSupport is returned. Had the font's text held 'é' and
                // this page shown a 'p' anywhere, "Help" would pass.
                foreach (char c in docSuppCodes) if ((int)c > 0x7E) { latin1FallbackOk = true; break; }
                foreach (char c in newText)
                {
                    if (docSuppCodes.Contains(c)) continue;
                    if (latin1FallbackOk && c >= 0x20 && c <= 0x7E && pageSuppCodes.Contains(c)) continue;
                    hasNeedAfterStrip = true; break;
                }
                if (hasNeedAfterStrip)
                    return PdfTextEditResult.MissingGlyphSupport;
            }
            if (!PdfNativeApi.FPDFText_SetText(vis.PdfHandle, newText))
                return PdfTextEditResult.Failed;
            // After a successful change the page is marked dirty, and the visual's canvas box is
            // recomputed from the object's new bounds. This uses the cached scale, or (1,1) when
            // none is cached.
            PdfNativeApi.FPDFPageObj_MarkDirty(vis.PdfHandle);
            MarkPageDirty(pageIndex);
            var (sx, sy) = GetPageScale(pageIndex);
            var (pdfW, pdfH) = GetPageSizePt(pageIndex);
            int rot = GetPageRotation(pageIndex);
            GetVisibleBoxOrigin(pageIndex, out double ox, out double oy);
            if (PdfNativeApi.FPDFPageObj_GetBounds(vis.PdfHandle, out float l, out float b, out float r, out float t))
            {
                Rect cb = MapBoundsUserToCanvas(rot, l, b, r, t, pdfW, pdfH, sx, sy, ox, oy);
                vis.BoundsRect = new Rect(cb.X, cb.Y, Math.Max(cb.Width, 1), Math.Max(cb.Height, 1));
            }
            vis.TextStr = newText;
            vis.Render();
            return PdfTextEditResult.Success;
        }
        /// <summary>
        /// Returns the resident handle for a page, loading and caching it on first use. Each access
        /// refreshes the page's TickCount stamp. A fresh load may evict least recently used clean
        /// handles to respect ResidentPageHandleCap.
        /// </summary>
        public IntPtr GetPageHandle(int pageIndex)
        {
            if (_pageHandles.TryGetValue(pageIndex, out IntPtr hp) && hp != IntPtr.Zero)
            {
                _pageHandleTouch[pageIndex] = Environment.TickCount;
                return hp;
            }
            if (_doc == IntPtr.Zero) return IntPtr.Zero;
            hp = PdfNativeApi.FPDF_LoadPage(_doc, pageIndex);
            if (hp != IntPtr.Zero)
            {
                _pageHandles[pageIndex] = hp;
                _pageHandleTouch[pageIndex] = Environment.TickCount;
                PersistResidencyIfNeeded();
                _rotations[pageIndex] = PdfNativeApi.FPDFPage_GetRotation(hp);
            }
            return hp;
        }
        public (double sx, double sy) GetPageScale(int pageIndex)
        {
            if (_scales.TryGetValue(pageIndex, out var s)) return s;
            return (1.0, 1.0);
        }
        public int ResidentPageHandleCount => _pageHandles.Count;
        /// <summary>
        /// Evicts in rounds. Each round closes the eligible page with the oldest stamp; a page is
        /// eligible when it is resident, clean, has no cached visuals or text page, and is not
        /// pinned. It stops once the cap is met or nothing is eligible, so the count can stay above
        /// 6 when every open page is protected.
        /// </summary>
        private void PersistResidencyIfNeeded()
        {
            while (_pageHandles.Count > ResidentPageHandleCap)
            {
                int evict = -1;
                int oldest = int.MaxValue;
                foreach (var kv in _pageHandleTouch)
                {
                    if (kv.Value < oldest && _pageHandles.ContainsKey(kv.Key) && !_dirtyPages.Contains(kv.Key)
                        && !_elements.ContainsKey(kv.Key) && !_textPageHandles.ContainsKey(kv.Key) && !_pinnedPages.ContainsKey(kv.Key))
                    {
                        oldest = kv.Value;
                        evict = kv.Key;
                    }
                }
                if (evict < 0) break;
                var hp = _pageHandles[evict];
                if (hp != IntPtr.Zero) PdfNativeApi.FPDF_ClosePage(hp);
                _pageHandles.Remove(evict);
                _pageHandleTouch.Remove(evict);
            }
        }
        public bool IsPageDirty(int pageIndex) => _dirtyPages.Contains(pageIndex);
        /// <summary>
        /// Returns IntPtr.Zero for a dirty page, so callers only get handles whose objects carry no
        /// pending edits.
        /// </summary>
        public IntPtr GetCleanPageHandle(int pageIndex)
        {
            if (!_dirtyPages.Contains(pageIndex))
                return GetPageHandle(pageIndex);
            return IntPtr.Zero;
        }
        public void PinPage(int pageIndex)
        {
            if (pageIndex < 0) return;
            _pinnedPages.TryGetValue(pageIndex, out int count);
            _pinnedPages[pageIndex] = count + 1;
        }
        public void UnpinPage(int pageIndex)
        {
            if (!_pinnedPages.TryGetValue(pageIndex, out int count)) return;
            if (count <= 1) _pinnedPages.Remove(pageIndex);
            else _pinnedPages[pageIndex] = count - 1;
        }
        public int PinnedPageCount => _pinnedPages.Count;
        /// <summary>
        /// Closes every open page handle except keepPage that is clean, has no cached visuals or
        /// text page, and is not pinned, regardless of stamps. Returns how many handles were
        /// closed.
        /// </summary>
        public int ReleaseCleanPageCaches(int keepPage = -1)
        {
            if (_doc == IntPtr.Zero || _pageHandles.Count == 0) return 0;
            var pages = new List<int>(_pageHandles.Keys);
            int released = 0;
            foreach (int idx in pages)
            {
                if (idx == keepPage) continue;
                if (_dirtyPages.Contains(idx)) continue;
                if (_elements.ContainsKey(idx)) continue;
                if (_textPageHandles.ContainsKey(idx)) continue;
                if (_pinnedPages.ContainsKey(idx)) continue;
                if (!_pageHandles.TryGetValue(idx, out IntPtr hp) || hp == IntPtr.Zero) continue;
                PdfNativeApi.FPDF_ClosePage(hp);
                _pageHandles.Remove(idx);
                _pageHandleTouch.Remove(idx);
                released++;
            }
            return released;
        }
        /// <summary>
        /// Largest canvas distance between centers at which a native object still counts as a
        /// visual's object. A 30×10 visual allows 2·30+20 = 80 units.
        /// </summary>
        private static double RebindMaxDistance(PdfElementVisual vis)
        {
            return 2.0 * Math.Max(vis.BoundsRect.Width, vis.BoundsRect.Height) + 20.0;
        }
        private const int MaxFormDepth = 4;
        private const int FidelitySamplesPerAxis = 12;
        private const int AlphaMinForFidelity = 250;
        private const double FidelityMaxMeanDelta = 12.0;
        const long FreeImagePixels = 12000000, ProImagePixels = 40000000;
        /// <summary>
        /// Center-distance check used by RebindHandles. An object whose bounds cannot be read is
        /// accepted as near.
        /// </summary>
        bool ObjBoundsNearVisual(IntPtr o, PdfElementVisual vis, int rot, double pdfW, double pdfH, double sx, double sy, double ox, double oy)
        {
            if (!PdfNativeApi.FPDFPageObj_GetBounds(o, out float l, out float b, out float r, out float t)) return true;
            Rect c = MapBoundsUserToCanvas(rot, l, b, r, t, pdfW, pdfH, sx, sy, ox, oy);
            double cx = c.X + c.Width * 0.5, cy = c.Y + c.Height * 0.5;
            double vx = vis.BoundsRect.X + vis.BoundsRect.Width * 0.5, vy = vis.BoundsRect.Y + vis.BoundsRect.Height * 0.5;
            double dx = cx - vx, dy = cy - vy;
            double tol = RebindMaxDistance(vis);
            return dx * dx + dy * dy <= tol * tol;
        }
        /// <summary>
        /// Reconnects existing visuals to the objects of a freshly opened page handle. A visual
        /// keeps its index when the object there has a compatible type, lies within
        /// RebindMaxDistance and has not been claimed. The others take the nearest unclaimed
        /// compatible object within the same distance, or are detached with handle zero and index
        /// −1. Hit data and the cached list are refreshed at the end.
        /// </summary>
        public void RebindHandles(int pageIndex, List<PdfElementVisual> visuals, double canvasW, double canvasH)
        {
            if (_doc == IntPtr.Zero || visuals.Count == 0)
            {
                // With no document, every visual is detached. An empty visual list with a loaded
                // document is left as it is.
                if (_doc == IntPtr.Zero) foreach (var v in visuals) v.PdfHandle = IntPtr.Zero;
                return;
            }
            // The old text page is closed before the old page handle, and both are dropped so the
            // reload below starts clean.
            if (_textPageHandles.TryGetValue(pageIndex, out IntPtr oldTp) && oldTp != IntPtr.Zero)
            {
                PdfNativeApi.FPDFText_ClosePage(oldTp);
                _textPageHandles.Remove(pageIndex);
            }
            if (_pageHandles.TryGetValue(pageIndex, out IntPtr oldHp) && oldHp != IntPtr.Zero)
            {
                PdfNativeApi.FPDF_ClosePage(oldHp);
                _pageHandles.Remove(pageIndex);
                _pageHandleTouch.Remove(pageIndex);
            }
            IntPtr hp = PdfNativeApi.FPDF_LoadPage(_doc, pageIndex);
            if (hp == IntPtr.Zero)
            {
                foreach (var v in visuals) v.PdfHandle = IntPtr.Zero;
                return;
            }
            _pageHandles[pageIndex] = hp;
            _rotations[pageIndex] = PdfNativeApi.FPDFPage_GetRotation(hp);
            double pdfW = PdfNativeApi.FPDF_GetPageWidth(hp);
            double pdfH = PdfNativeApi.FPDF_GetPageHeight(hp);
            if (pdfW <= 0 || pdfH <= 0)
            {
                foreach (var v in visuals) v.PdfHandle = IntPtr.Zero;
                return;
            }
            double sx = canvasW / pdfW;
            double sy = canvasH / pdfH;
            _scales[pageIndex] = (sx, sy);
            int rot = _rotations[pageIndex];
            GetVisibleBoxOrigin(pageIndex, out double ox, out double oy);
            int objCount = PdfNativeApi.FPDFPage_CountObjects(hp);
            var preserved = new Dictionary<PdfElementVisual, IntPtr>();
            var pendingVis = new List<PdfElementVisual>();
            var claimedIdx = new HashSet<int>();
            foreach (var vis in visuals)
            {
                IntPtr o = vis.ObjIndex >= 0 && vis.ObjIndex < objCount
                        ? PdfNativeApi.FPDFPage_GetObject(hp, vis.ObjIndex) : IntPtr.Zero;
                // claimedIdx.Add runs last, so an index is claimed only when every other test
                // passed. A second visual with the same index falls through to the nearest-match
                // search.
                if (o != IntPtr.Zero && IsObjTypeMatch(o, vis.ElemType) && ObjBoundsNearVisual(o, vis, rot, pdfW, pdfH, sx, sy, ox, oy)
                    && claimedIdx.Add(vis.ObjIndex))
                    preserved[vis] = o;
                else pendingVis.Add(vis);
            }
            if (pendingVis.Count == 0)
            {
                foreach (var kv in preserved)
                {
                    kv.Key.PdfHandle = kv.Value;
                    kv.Key.BoundEpoch = DocumentEpoch;
                }
                ApplyInkHitToVisuals(visuals, rot, pdfW, pdfH, sx, sy, ox, oy);
                _elements[pageIndex] = new List<PdfElementVisual>(visuals);
                return;
            }
            foreach (var kv in preserved)
            {
                kv.Key.PdfHandle = kv.Value;
                kv.Key.BoundEpoch = DocumentEpoch;
            }
            // Candidates are the objects not kept by index, with their canvas centers computed
            // once. Matching is greedy in visual order, so an earlier visual can take an object
            // that a later one was nearer to.
            var candidates = new List<(IntPtr obj, double cx, double cy, int idx, int typ)>(objCount);
            for (int i = 0; i < objCount; i++)
            {
                if (claimedIdx.Contains(i)) continue;
                IntPtr o = PdfNativeApi.FPDFPage_GetObject(hp, i);
                if (o == IntPtr.Zero || !PdfNativeApi.FPDFPageObj_GetBounds(o, out float l, out float b, out float r, out float t)) continue;
                Rect c = MapBoundsUserToCanvas(rot, l, b, r, t, pdfW, pdfH, sx, sy, ox, oy);
                candidates.Add((o, c.X + c.Width / 2, c.Y + c.Height / 2, i, PdfNativeApi.FPDFPageObj_GetType(o)));
            }
            var claimed = new HashSet<int>();
            foreach (var vis in pendingVis)
            {
                double cx = vis.BoundsRect.X + vis.BoundsRect.Width / 2;
                double cy = vis.BoundsRect.Y + vis.BoundsRect.Height / 2;
                double best = double.MaxValue; int bi = -1;
                for (int k = 0; k < candidates.Count; k++)
                {
                    if (claimed.Contains(k)) continue;
                    if (!IsProxyElementForType(candidates[k].typ, vis.ElemType)) continue;
                    double ddx = cx - candidates[k].cx, ddy = cy - candidates[k].cy;
                    double d = ddx * ddx + ddy * ddy;
                    if (d < best) { best = d; bi = k; }
                }
                double bound = RebindMaxDistance(vis);
                // Squared distances are compared: a visual that allows 80 units accepts a best
                // squared distance of up to 6400.
                if (bi >= 0 && best <= bound * bound)
                {
                    claimed.Add(bi); vis.PdfHandle = candidates[bi].obj; vis.BoundEpoch = DocumentEpoch; vis.ObjIndex = candidates[bi].idx;
                }
                else { vis.PdfHandle = IntPtr.Zero; vis.ObjIndex = -1; }
            }
            ApplyInkHitToVisuals(visuals, rot, pdfW, pdfH, sx, sy, ox, oy);
            _elements[pageIndex] = new List<PdfElementVisual>(visuals);
        }
        public int LastHiddenRemoveFailures => _hiddenRemoveFails;
        int _hiddenRemoveFails;
        /// <summary>
        /// Writes the pending edits of dirty pages into the document and returns the serialized
        /// bytes, or null. For each dirty page with a resident handle and cached visuals, it
        /// applies moves and colors, removes hidden objects, detaches their visuals and regenerates
        /// content. Bytes are produced only if every regeneration succeeded. The processed pages
        /// then lose their handles, text pages and visuals and leave the dirty set; dirty pages
        /// without a handle or visuals stay dirty.
        /// </summary>
        public byte[] ApplyEditsAndSave()
        {
            if (_doc == IntPtr.Zero) return null;
            _hiddenRemoveFails = 0;
            var processed = new List<(int pageIndex, IntPtr hp)>();
            bool anyClosed = true;
            var closedPages = new HashSet<int>();
            foreach (int pageIndex in _dirtyPages)
            {
                if (!_pageHandles.TryGetValue(pageIndex, out IntPtr hp) || hp == IntPtr.Zero) continue;
                if (!_elements.TryGetValue(pageIndex, out var elms)) continue;
                var (sx, sy) = GetPageScale(pageIndex);
                var hiddenIndices = new List<(IntPtr obj, int objIndex)>();
                foreach (var elem in elms)
                {
                    // Moves and colors are applied together: both ApplyMoveToPdf and
                    // ApplyColorToPdf run when either one changed.
                    bool moved = elem.DragOffset != new System.Windows.Vector(0, 0);
                    bool colored = elem.ColorChanged;
                    if (elem.IsHidden)
                    {
                        if (elem.PdfHandle != IntPtr.Zero) hiddenIndices.Add((elem.PdfHandle, elem.ObjIndex));
                        continue;
                    }
                    if (moved || colored)
                    {
                        elem.ApplyMoveToPdf(sx, sy, GetPageRotation(pageIndex));
                        elem.ApplyColorToPdf();
                    }
                }
                // The text page is closed before any hidden text object is removed.
                if (hiddenIndices.Any(h => PdfNativeApi.FPDFPageObj_GetType(h.obj) == PdfNativeApi.FPDF_PAGEOBJ_TEXT))
                    InvalidateTextPageBeforeObjectRemoval(pageIndex);
                foreach (var (obj, _) in hiddenIndices)
                {
                    if (PdfNativeApi.FPDFPage_RemoveObject(hp, obj))
                        PdfNativeApi.FPDFPageObj_Destroy(obj);
                    else
                    {
                        // An object that cannot be removed is shifted by −99999 points on both
                        // axes and counted in LastHiddenRemoveFailures. It stays in the file.
                        PdfNativeApi.FPDFPageObj_Transform(obj, 1, 0, 0, 1, -99999, -99999);
                        _hiddenRemoveFails++;
                    }
                }
                // Hidden visuals are detached even when their removal failed, so they no longer
                // point at the shifted object.
                foreach (var elem in elms.Where(v => v.IsHidden))
                {
                    elem.PdfHandle = IntPtr.Zero;
                    elem.ObjIndex = -1;
                }
                ClampStrokeWidthsAfterReinserted(hp);
                if (!PdfNativeApi.FPDFPage_GenerateContent(hp))
                    anyClosed = false;
                closedPages.Add(pageIndex);
                processed.Add((pageIndex, hp));
            }
            // One failed GenerateContent makes the method return null, and the dirty set and page
            // caches are left unchanged.
            byte[] result = anyClosed ? PdfNativeApi.SaveToBytes(_doc) : null;
            if (result == null)
                return null;
            // After a successful save the processed pages are closed and their caches dropped, so
            // the next LoadPageElementsFast rebuilds them from the document.
            foreach (var (pageIndex, hp) in processed)
            {
                if (_textPageHandles.TryGetValue(pageIndex, out IntPtr tp) && tp != IntPtr.Zero)
                {
                    PdfNativeApi.FPDFText_ClosePage(tp);
                    _textPageHandles.Remove(pageIndex);
                }
                PdfNativeApi.FPDF_ClosePage(hp);
                _pageHandles.Remove(pageIndex);
                _pageHandleTouch.Remove(pageIndex);
                _elements.Remove(pageIndex);
            }
            if (result != null)
            {
                foreach (int idx in closedPages)
                {
                    _dirtyPages.Remove(idx);
                    _pageHandleTouch.Remove(idx);
                }
                PdfNativeApi.InvalidateThinLineDecisions();
            }
            return result;
        }
        public List<int> GetDirtyPageIndices()
        {
            return _dirtyPages.OrderBy(x => x).ToList();
        }
        /// <summary>
        /// Erases a user-space rectangle given by any two opposite corners. The corners are
        /// normalized first, so (200,300,100,100) and (100,100,200,300) give the same box.
        /// </summary>
        public EraseRegionResult EraseRegion(int pageIndex, double ul, double ub, double ur, double ut)
        {
            var rect = new Rect(Math.Min(ul, ur), Math.Min(ub, ut), Math.Abs(ur - ul), Math.Abs(ut - ub));
            return EraseContent(pageIndex, new EraseRegion { Kind = EraseShapeKind.Rect, Box = rect }, null);
        }
        /// <summary>
        /// Scale for a given canvas size, computed from the page size. Canvases or pages smaller
        /// than one unit fall back to the cached scale, or (1,1).
        /// </summary>
        public (double sx, double sy) GetPageScaleFor(int pageIndex, double canvasW, double canvasH)
        {
            if (canvasW < 1 || canvasH < 1) return GetPageScale(pageIndex);
            var (pdfW, pdfH) = GetPageSizePt(pageIndex);
            if (pdfW < 1 || pdfH < 1) return GetPageScale(pageIndex);
            return (canvasW / pdfW, canvasH / pdfH);
        }
        /// <summary>
        /// Closes and forgets the page's text page, if there is one. Later text extraction must
        /// load it again.
        /// </summary>
        public void InvalidateTextPageBeforeObjectRemoval(int pageIndex)
        {
            if (_textPageHandles.TryGetValue(pageIndex, out IntPtr tp))
            {
                if (tp != IntPtr.Zero) PdfNativeApi.FPDFText_ClosePage(tp);
                _textPageHandles.Remove(pageIndex);
            }
        }
        /// <summary>
        /// Drops the page's handle, text page, visuals, probe result and origin. Its scale,
        /// rotation, dirty flag and pin count remain.
        /// </summary>
        private void InvalidatePageCoreInternal(int pageIndex)
        {
            if (_textPageHandles.TryGetValue(pageIndex, out IntPtr tp) && tp != IntPtr.Zero)
            {
                PdfNativeApi.FPDFText_ClosePage(tp);
                _textPageHandles.Remove(pageIndex);
            }
            if (_pageHandles.TryGetValue(pageIndex, out IntPtr hp) && hp != IntPtr.Zero)
            {
                PdfNativeApi.FPDF_ClosePage(hp);
                _pageHandles.Remove(pageIndex);
                _pageHandleTouch.Remove(pageIndex);
            }
            _elements.Remove(pageIndex);
            _nativeProbe.Remove(pageIndex);
            _visibleOrigins.Remove(pageIndex);
        }
        private void FreeDocPin()
        {
            if (_docPin.IsAllocated) { _docPin.Free(); _docPin = default; }
            _docBuffer = IntPtr.Zero;
        }
        /// <summary>
        /// Closes all page caches, then the document, then frees the pinned buffer. Pages are
        /// opened from the document and the document reads from the buffer. The remaining per-page
        /// tables are then cleared.
        /// </summary>
        private void ReleaseAll()
        {
            foreach (int pageIndex in new List<int>(_pageHandles.Keys))
            {
                InvalidatePageCoreInternal(pageIndex);
            }
            if (_doc != IntPtr.Zero) { PdfNativeApi.FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
            FreeDocPin();
            _dirtyPages.Clear();
            _scales.Clear();
            _rotations.Clear();
            _visibleOrigins.Clear();
            _elements.Clear();
            _nativeProbe.Clear();
            _pinnedPages.Clear();
            _pageHandleTouch.Clear();
            PdfNativeApi.InvalidateThinLineDecisions();
        }
        /// <summary>
        /// A second call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            ReleaseAll();
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The finalizer only frees the pin and leaves native handles alone.
        /// </summary>
        ~PdfElementManager() { FreeDocPin(); }
        /// <summary>
        /// Counters and messages from an erase. When filled through Note and Method, Notes holds at
        /// most 6 distinct messages and Methods at most 4. A non-null Error means the operation
        /// stopped.
        /// </summary>
        public sealed class EraseRegionResult
        {
            public byte[] Bytes; public bool Changed;
            public string Error;
            public int Removed;
            public int RemovedText, RemovedPath, RemovedImage, RemovedForm, RemovedOther;
            public int SkippedImages, SkippedForms, SkippedOthers;
            public int FlattenedAnnotations;
            public int RewrittenImages; public long RewrittenPixels;
            public int CutPaths, CutTexts, CloneTexts; public int Degraded, DegradedPaths, DegradedTexts;
            public int CurvesFlattened;
            public int OversizeImages;
            public readonly List<string> Notes = new List<string>();
            public readonly List<string> Methods = new List<string>();
        }
        public PdfElementManager.EraseRegionResult EraseContent(int pageIndex, EraseRegion region, ErasePattern pattern = null)
        {
            return EraseContentMany(pageIndex, region != null ? new List<EraseRegion> { region } : null, pattern);
        }
        public PdfElementManager.EraseRegionResult EraseContentMany(int pageIndex, IList<EraseRegion> regions, ErasePattern pattern = null)
        {
            return EraseContentCore(pageIndex, regions, pattern, writeBytes: true);
        }
        public PdfElementManager.EraseRegionResult EraseContentManyHoldBytes(int pageIndex, IList<EraseRegion> regions, ErasePattern pattern = null)
        {
            return EraseContentCore(pageIndex, regions, pattern, writeBytes: false);
        }
        /// <summary>
        /// Erases each region in turn on one page handle and merges the results. Any invalid region
        /// or region error stops the whole call with Error set, without regenerating content. If
        /// nothing changed, the result has no error and Changed is false. Otherwise content is
        /// regenerated. With writeBytes true the document is serialized and the page's caches are
        /// dropped; with false, Bytes stays null and SaveEditedBytes must be called later.
        /// </summary>
        private PdfElementManager.EraseRegionResult EraseContentCore(int pageIndex, IList<EraseRegion> regions, ErasePattern pattern, bool writeBytes)
        {
            var result = new PdfElementManager.EraseRegionResult();
            if (_disposed) { result.Error = "元素管理器已释放"; return result; }
            if (_doc == IntPtr.Zero) { result.Error = "文档未加载"; return result; }
            if (pageIndex < 0 || pageIndex >= GetPageCount()) { result.Error = "页码越界"; return result; }
            if (regions == null || regions.Count == 0) { result.Error = "拭除区域不成立"; return result; }
            var hp = GetPageHandle(pageIndex);
            if (hp == IntPtr.Zero) { result.Error = "这一页打不开"; return result; }
            bool changed = false;
            foreach (var region in regions)
            {
                if (region == null || !region.IsValid) { result.Error = "拭除区域不成立"; return result; }
                // An outline needs at least three points to enclose an area.
                if (region.Outline().Count < 3) { result.Error = "拭除区域边界点太少"; return result; }
                var sub = new PdfElementManager.EraseRegionResult();
                if (!EraseRegionInto(hp, pageIndex, region, pattern, sub))
                {
                    // A region that changed nothing and reported no error still has its counters
                    // and notes merged.
                    if (sub.Error != null) { result.Error = sub.Error; return result; }
                    MergeEraseRegionResult(result, sub);
                    continue;
                }
                MergeEraseRegionResult(result, sub);
                changed = true;
            }
            if (!changed) return result;
            ClampStrokeWidthsAfterReinserted(hp);
            if (!PdfNativeApi.FPDFPage_GenerateContent(hp))
            {
                result.Error = "页面内容流重写失败（GenerateContent）";
                return result;
            }
            byte[] bytes = null;
            if (writeBytes)
            {
                bytes = SaveEditedBytes();
                if (bytes == null)
                {
                    result.Error = "文档序列化失败（SaveToBytes）" + (PdfNativeApi.LastSaveError != null ? "：" + PdfNativeApi.LastSaveError : "");
                    return result;
                }
                // Caches are dropped only after the bytes were written, so a failed save keeps the
                // page's handle and visuals.
                InvalidatePageCoreInternal(pageIndex);
            }
            result.Bytes = bytes;
            result.Changed = true;
            return result;
        }
        public byte[] SaveEditedBytes()
        {
            if (_disposed) return null;
            if (_doc == IntPtr.Zero) return null;
            return SerializeDoc();
        }
        private byte[] SerializeDoc()
        {
            return PdfNativeApi.SaveToBytes(_doc);
        }
        /// <summary>
        /// Adds every counter from s into r and merges notes and methods without duplicates. Unlike
        /// Note and Method it does not enforce their caps, and Error is not copied.
        /// </summary>
        private static void MergeEraseRegionResult(PdfElementManager.EraseRegionResult r, PdfElementManager.EraseRegionResult s)
        {
            r.Removed += s.Removed;
            r.RemovedText += s.RemovedText;
            r.RemovedPath += s.RemovedPath;
            r.RemovedImage += s.RemovedImage;
            r.RemovedForm += s.RemovedForm;
            r.RemovedOther += s.RemovedOther;
            r.SkippedImages += s.SkippedImages;
            r.SkippedForms += s.SkippedForms;
            r.SkippedOthers += s.SkippedOthers;
            r.OversizeImages += s.OversizeImages;
            r.RewrittenImages += s.RewrittenImages;
            r.RewrittenPixels += s.RewrittenPixels;
            r.FlattenedAnnotations += s.FlattenedAnnotations;
            r.CutPaths += s.CutPaths;
            r.CutTexts += s.CutTexts;
            r.CloneTexts += s.CloneTexts;
            r.Degraded += s.Degraded;
            r.DegradedPaths += s.DegradedPaths;
            r.DegradedTexts += s.DegradedTexts;
            r.CurvesFlattened += s.CurvesFlattened;
            foreach (var n in s.Notes) if (!string.IsNullOrWhiteSpace(n) && !r.Notes.Contains(n)) r.Notes.Add(n);
            foreach (var m in s.Methods) if (!string.IsNullOrWhiteSpace(m) && !r.Methods.Contains(m)) r.Methods.Add(m);
        }
        /// <summary>
        /// Applies one region to one page. It flattens annotations that overlap the region, then
        /// sorts intersecting objects into whole removals, text cuts, path cuts and image rewrites.
        /// Cuts are performed in original object order, and the collected objects are removed at
        /// the end. Returns false when nothing changed, or when a native call threw, in which case
        /// result.Error is set.
        /// </summary>
        private bool EraseRegionInto(IntPtr hp, int pageIndex, EraseRegion g, ErasePattern pattern, PdfElementManager.EraseRegionResult result)
        {
            var outline = g.Outline();
            int liveAnnots = PdfNativeApi.TryGetAnnotCount(hp);
            bool mayHaveAnnots = false;
            // A negative annotation count makes this loop run zero times.
            for (int ai = 0; ai < liveAnnots; ai++)
            {
                if (!PdfNativeApi.TryGetAnnotRect(hp, ai, out float la, out float lb, out float ra, out float rb))
                    continue;
                var ar = new Rect(la, lb, ra - la, rb - lb);
                if (g.IntersectsRect(NormalizeRect(ar, EraseEps))) { mayHaveAnnots = true; break; }
            }
            if (mayHaveAnnots)
            {
                // Flattening is attempted only when an annotation box touches the padded region.
                // It counts as one flattened page when the call returns 1.
                result.FlattenedAnnotations = PdfNativeApi.TryFlattenPage(hp, 2) == 1 ? 1 : 0;
            }
            int count = PdfNativeApi.FPDFPage_CountObjects(hp);
            var remove = new List<IntPtr>();
            var paths = new List<PathEdit>();
            var cuts = new List<TextEdit>();
            var images = new List<IntPtr>();
            for (int i = 0; i < count; i++)
            {
                IntPtr obj = PdfNativeApi.FPDFPage_GetObject(hp, i);
                if (obj == IntPtr.Zero) continue;
                if (!PdfNativeApi.FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t)) continue;
                var objBounds = NormalizeRect(new Rect(l, b, r - l, t - b), EraseEps);
                if (!g.IntersectsRect(objBounds)) continue;
                int typ = PdfNativeApi.FPDFPageObj_GetType(obj);
                // Objects fully inside the padded region are removed whole. Only objects that
                // cross the boundary are cut or rewritten.
                bool inside = g.ContainsRectFully(objBounds);
                if (typ == PdfNativeApi.FPDF_PAGEOBJ_IMAGE)
                {
                    // A crossing image is repainted only when a pattern is given; without one it
                    // is counted as skipped.
                    if (inside) { remove.Add(obj); result.RemovedImage++; }
                    else if (pattern == null) { result.SkippedImages++; Note(result, ""); }
                    else images.Add(obj);
                }
                else if (typ == PdfNativeApi.FPDF_PAGEOBJ_TEXT)
                {
                    if (inside) { remove.Add(obj); result.RemovedText++; }
                    else
                    {
                        var tx = new TextEdit { Obj = obj, SrcIndex = i };
                        // The text matrix is saved so later trials can restore it. Identity is
                        // used when it cannot be read.
                        tx.MatrixOk = PdfNativeApi.FPDFPageObj_GetMatrix(obj, out tx.Matrix);
                        if (!tx.MatrixOk) tx.Matrix = Identity();
                        cuts.Add(tx);
                    }
                }
                else if (typ == PdfNativeApi.FPDF_PAGEOBJ_PATH)
                {
                    if (inside) { remove.Add(obj); result.RemovedPath++; }
                    else paths.Add(new PathEdit { Obj = obj, SrcIndex = i });
                }
                else if (typ == PdfNativeApi.FPDF_PAGEOBJ_FORM)
                {
                    // Crossing forms and other object types are left in place and only counted as
                    // skipped.
                    if (inside) { remove.Add(obj); result.RemovedForm++; }
                    else { result.SkippedForms++; Note(result, ""); }
                }
                else
                {
                    if (inside) { remove.Add(obj); result.RemovedOther++; }
                    else { result.SkippedOthers++; Note(result, ""); }
                }
            }
            if (cuts.Count > 0)
            {
                // Maps each text object to its TextEdit, so characters from the page's text layer
                // can be attached by object handle.
                var byObj = new Dictionary<IntPtr, TextEdit>();
                foreach (var tx in cuts) if (!byObj.ContainsKey(tx.Obj)) byObj[tx.Obj] = tx;
                IntPtr tp = PdfNativeApi.FPDFText_LoadPage(hp);
                // Without a text page every cut is blocked, and each crossing text object later
                // degrades to whole removal.
                if (tp == IntPtr.Zero) { foreach (var tx in cuts) { tx.Blocked = true; tx.Reason = "文本页句柄打不开"; } }
                else
                {
                    int chars = PdfNativeApi.FPDFText_CountChars(tp);
                    // Walks every character on the page and keeps those whose owning text object
                    // is being cut, with the character's Unicode value, box and origin.
                    for (int ci = 0; ci < chars; ci++)
                    {
                        IntPtr to = PdfNativeApi.FPDFText_GetTextObject(tp, ci);
                        if (to == IntPtr.Zero || !byObj.TryGetValue(to, out TextEdit tx)) continue;
                        var ch = new CharRecord { Index = ci, Character = (char)PdfNativeApi.FPDFText_GetUnicode(tp, (uint)ci) };
                        // A code point above 65535 cannot fit in one char, so it is flagged and
                        // ClassifyChars blocks the object.
                        ch.Supplementary = PdfNativeApi.FPDFText_GetUnicode(tp, (uint)ci) > 65535u;
                        ch.HasBox = PdfNativeApi.FPDFText_GetCharBox(tp, (uint)ci, out double bl, out double br, out double bb, out double bt);
                        if (ch.HasBox) ch.Box = new Rect(bl, bb, br - bl, bt - bb);
                        ch.HasOrigin = PdfNativeApi.FPDFText_GetCharOrigin(tp, ci, out ch.OriginX, out ch.OriginY);
                        tx.Chars.Add(ch);
                    }
                    PdfNativeApi.FPDFText_ClosePage(tp);
                    foreach (var tx in cuts) ClassifyChars(tx, g);
                }
            }
            // The cached text page is closed before any text object is changed or removed.
            if (cuts.Any(c => !c.NoOp) || remove.Any(o => PdfNativeApi.FPDFPageObj_GetType(o) == PdfNativeApi.FPDF_PAGEOBJ_TEXT))
                InvalidateTextPageBeforeObjectRemoval(pageIndex);
            try
            {
                foreach (var img in images)
                    if (!RewriteImageInside(hp, img, g, pattern, result)) result.SkippedImages++;
                var edits = new List<PendingEdit>(cuts.Count + paths.Count);
                foreach (var tx in cuts) edits.Add(new PendingEdit { SrcIndex = tx.SrcIndex, Text = tx });
                foreach (var pw in paths) edits.Add(new PendingEdit { SrcIndex = pw.SrcIndex, Path = pw.Obj });
                // Edits run in original object order, and shift counts the objects inserted so
                // far, because each insert lands before its original and pushes later indices up.
                // Example: a path at index 3 cut into two objects inserted at 3 and 4 makes shift
                // 2, so an edit for index 7 inserts at 9. Originals are removed only after the
                // loop, so they still hold their slots here.
                edits.Sort((x, y) => x.SrcIndex.CompareTo(y.SrcIndex));
                int shift = 0;
                foreach (var edit in edits)
                {
                    int insertAt = edit.SrcIndex + shift;
                    if (edit.Text != null)
                    {
                        var tx = edit.Text;
                        if (tx.NoOp) continue;
                        // When every character falls in the region, the object is removed whole
                        // and counted as a plain removal.
                        if (tx.AllInside) { remove.Add(tx.Obj); result.RemovedText++; continue; }
                        if (!tx.Blocked && tx.Runs.Count > 0 && TryCloneCut(hp, tx, result, insertAt, out int addedTexts))
                        {
                            shift += addedTexts;
                            result.CutTexts++;
                        }
                        else
                        {
                            // A failed cut degrades to removing the whole object, and the note
                            // records why using the block reason or the trial log.
                            remove.Add(tx.Obj);
                            result.RemovedText++;
                            result.Degraded++;
                            result.DegradedTexts++;
                            Note(result, "文本切开没做成（" + (tx.Reason ?? tx.TrialLog ?? "实测位置对不上") + "）：整只删除");
                        }
                    }
                    else
                    {
                        bool cut = TryCutPath(hp, edit.Path, g, outline, result, insertAt, out int addedPaths, out bool emptied);
                        if (cut) shift += addedPaths;
                        // The original path is always removed. When cutting succeeded its kept
                        // parts were inserted as new objects; when it failed, the path disappears
                        // whole.
                        remove.Add(edit.Path);
                        result.RemovedPath++;
                        // A failed cut counts as degraded. A successful cut with emptied set left
                        // nothing of the path, so it counts as a removal rather than a cut.
                        if (!cut) { result.Degraded++; result.DegradedPaths++; }
                        else if (!emptied) result.CutPaths++;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Error = "切开过程中原生调用失败：" + ex.Message;
                return false;
            }
            result.Removed = remove.Count;
            // Nothing removed, cut, rewritten or flattened means the page was not touched, and
            // false is returned.
            if (remove.Count == 0 && result.CutTexts == 0 && result.CutPaths == 0 && result.RewrittenImages == 0 && result.FlattenedAnnotations <= 0) return false;
            // Objects that cannot be taken off the page are shifted by −99999 points on both axes
            // and noted, because they remain in the file.
            foreach (var r in remove)
                if (PdfNativeApi.FPDFPage_RemoveObject(hp, r))
                {
                    PdfNativeApi.FPDFPageObj_Destroy(r);
                }
                else
                {
                    bool moved = PdfNativeApi.FPDFPageObj_Transform(r, 1, 0, 0, 1, -99999, -99999);
                    Note(result, moved ? "有对象拔不动，只把它移出页面：文件里仍有残留" : "有对象既拔不掉也移不动：文件里原样保留，画面上可能仍可见");
                }
            return true;
        }

        /// <summary>
        /// Per-object state for one erase. It holds the object's matrix, its characters from the
        /// text layer, the classification outcome (Blocked, AllInside, NoOp, Runs of kept
        /// characters and their union KeptBox), and a log of cutting trials.
        /// </summary>
        private sealed class TextEdit
        {
            public IntPtr Obj; public int SrcIndex;
            public PdfNativeApi.PdfMatrix Matrix; public bool MatrixOk;
            public readonly List<CharRecord> Chars = new List<CharRecord>();
            public bool Blocked; public bool AllInside;
            public readonly List<List<CharRecord>> Runs = new List<List<CharRecord>>();
            public Rect KeptBox; public bool NoOp;
            public string Reason; public int RemovedChars;
            public string TrialLog;
        }
        private sealed class CharRecord
        {
            public int Index; public char Character; public bool Supplementary;
            public bool HasBox; public Rect Box;
            public bool HasOrigin; public double OriginX; public double OriginY;
            public bool Kept;
        }
        private sealed class PathEdit { public IntPtr Obj; public int SrcIndex; }
        private sealed class PendingEdit
        {
            public int SrcIndex;
            public TextEdit Text;
            public IntPtr Path;
        }
        /// <summary>
        /// Reads FeatureGate.FeatureBits on each use, so the limit follows the current feature
        /// bits.
        /// </summary>
        private static long MaxImagePixels => ImagePixelLimit(FeatureGate.FeatureBits);
        /// <summary>
        /// The pixel ceiling for image repainting is 40 million when the feature bit with value 2
        /// is set and 12 million otherwise.
        /// </summary>
        public static long ImagePixelLimit(int features) => (features & 2) == 2
            ? ProImagePixels
            : FreeImagePixels;
        /// <summary>
        /// Repaints the part of an image inside the region with the pattern's colors, directly in
        /// its decoded pixels. It refuses, returning false, when the matrix, size, pixels or
        /// rendering cannot be read, when the image exceeds the pixel limit, when its rendering has
        /// transparency, or when decoded and rendered colors disagree. Returns true without changes
        /// when the region misses the image's pixel grid.
        /// </summary>
        private bool RewriteImageInside(IntPtr hp, IntPtr obj, EraseRegion region, ErasePattern pattern, PdfElementManager.EraseRegionResult result)
        {
            if (!PdfNativeApi.FPDFPageObj_GetMatrix(obj, out PdfNativeApi.PdfMatrix mb)) { Note(result, ""); return false; }
            var mat = ImgMatrix.Of(mb.a, mb.b, mb.c, mb.d, mb.e, mb.f);
            if (!PdfNativeApi.TryGetImagePixelSize(obj, out int W, out int H) || W <= 0 || H <= 0) { Note(result, ""); return false; }
            long maxPx = MaxImagePixels;
            // Example: a 5000×3000 image has 15 million pixels, over the 12 million limit, so it
            // is counted as oversize and left unchanged.
            if ((long)W * H > maxPx)
            {
                Note(result, "图像 " + W + "×" + H + " 超过像素上限：" + (maxPx / 1000000L) + "M，没改像素，只由覆盖版式遮住" + (maxPx < ProImagePixels ? "（Pro 可放宽到 40M）" : ""));
                result.OversizeImages++;
                return false;
            }
            // EraseRaster maps the region into the image's pixel grid through the image matrix.
            // IsEmptyBox means no pixel is covered.
            if (!EraseRaster.TryBuild(region, mat, W, H, out EraseRaster ra)) { Note(result, ""); return false; }
            if (ra.IsEmptyBox) return true;
            if (!PdfNativeApi.TryGetImagePixels(obj, out int bw, out int bh, out int bpp, out byte[] px) || px == null || bw != W || bh != H)
            { Note(result, ""); return false; }
            int bpp2 = ErasePixelTools.BytesPerPixel(bpp);
            int stride = ErasePixelTools.StrideOf(bw, bpp);
            // The decoded buffer must hold a full stride for every row before any pixel is
            // written.
            if (bpp2 == 0 || stride == 0 || px.Length < (long)stride * bh) { Note(result, ""); px = null; return false; }
            if (!PdfNativeApi.TryGetRenderedPixels(_doc, hp, obj, out int rw, out int rh, out byte[] rgba, out int rbpp))
            { Note(result, ""); px = null; return false; }
            // Transparency is sampled with a step of one sixteenth of the shorter rendered side,
            // at least 1. A 320×200 rendering is sampled every 12 pixels.
            int sample = Math.Max(1, Math.Min(rw, rh) / 16);
            if (rbpp == 4 && ErasePixelTools.HasTransparency(rgba, rw, rh, 4, sample, out int _, out int _))
            { Note(result, ""); px = null; rgba = null; return false; }
            // Decoded pixels are compared with the rendered result on a 12×12 grid, using only
            // samples with alpha of at least 250. The check fails when too few samples are
            // comparable. A mean color difference above 12 also refuses, because the raw values
            // then do not match what is rendered.
            if (!ErasePixelTools.RoundTripFidelity(px, bw, bh, bpp, rgba, rw, rh,
                FidelitySamplesPerAxis, AlphaMinForFidelity, out double meanDelta, out int comparable))
            { Note(result, "图像的色彩往返确认不了（可比采样点 " + comparable + " 个）：没改像素"); px = null; rgba = null; return false; }
            rgba = null;
            if (meanDelta > FidelityMaxMeanDelta) { Note(result, "图像解码色与出图色平均差 " + meanDelta.ToString("F1") + "（CMYK/索引色/ICC 一类）：没改像素"); px = null; return false; }
            byte[] mask = ra.BuildMask(pattern);
            if (mask == null) { Note(result, ""); px = null; return false; }
            int mw = ra.MaskWidth;
            byte crB = pattern.Cover.R, crG = pattern.Cover.G, crBv = pattern.Cover.B;
            byte gpB = pattern.Gap.R, gpG = pattern.Gap.G, gpBv = pattern.Gap.B;
            int wrote = 0;
            for (int py = ra.MinY; py <= ra.MaxY; py++)
            {
                int mrow = (py - ra.MinY) * mw;
                for (int pex = ra.MinX; pex <= ra.MaxX; pex++)
                {
                    // Mask value 0 leaves a pixel alone, 1 paints the cover color, and anything
                    // else paints the gap color. Mask rows start at MinY and mask columns at MinX.
                    byte mk = mask[mrow + (pex - ra.MinX)];
                    if (mk == 0) continue;
                    if (mk == 1) ErasePixelTools.PutPixel(px, stride, bpp2, pex, py, crB, crG, crBv);
                    else ErasePixelTools.PutPixel(px, stride, bpp2, pex, py, gpB, gpG, gpBv);
                    wrote++;
                }
            }
            mask = null;
            // An all-zero mask counts as success without touching the image.
            if (wrote == 0) { px = null; return true; }
            bool rawBefore = PdfNativeApi.TryGetImageRawFingerprint(obj, out string rawFpBefore);
            // An image whose bpp reads 4 is written back with bpp 3.
            int outBpp = bpp == 4 ? 3 : bpp;
            PdfNativeApi.SetImageObjectBitmap(new[] { hp }, obj, bw, bh, px, outBpp);
            px = null;
            bool rawAfter = PdfNativeApi.TryGetImageRawFingerprint(obj, out string rawFpAfter);
            // An unchanged raw fingerprint after the write-back means the new bitmap did not take,
            // so the image is reported as not rewritten.
            if (rawBefore && rawAfter && string.Equals(rawFpBefore, rawFpAfter, StringComparison.Ordinal))
            {
                Note(result, "");
                return false;
            }
            if (!rawAfter)
            {
                Note(result, "");
            }
            result.RewrittenImages++; result.RewrittenPixels += wrote;
            Method(result, "图像界内像素改写：解码 " + bw + "×" + bh + " → 涂 " + wrote + " 像素 → FPDFImageObj_SetBitmap 写回");
            return true;
        }
        /// <summary>
        /// Replaces a crossing path with its parts outside the region, inserted at insertAt ahead
        /// of the original, which the caller removes. A path that is both filled and stroked is cut
        /// twice, as an area and as a line, and becomes a fill-only object and a stroke-only
        /// object. Otherwise one object keeping the original draw mode is inserted. Returns false
        /// when reading, cutting, the vertex check, creation or insertion fails; emptied reports
        /// that nothing remained.
        /// </summary>
        private bool TryCutPath(IntPtr hp, IntPtr obj, EraseRegion g, List<Point> outline, PdfElementManager.EraseRegionResult result, int insertAt, out int inserted, out bool emptied)
        {
            emptied = false;
            inserted = 0;
            if (!PdfNativeApi.FPDFPageObj_GetMatrix(obj, out PdfNativeApi.PdfMatrix m)) m = Identity();
            var subs = ReadPath(obj, m);
            if (subs.Count == 0) { Note(result, ""); return false; }
            bool di = PdfNativeApi.FPDFPath_GetDrawMode(obj, out int fm, out int sm);
            bool fill = di && fm != 0;
            bool stroke = di && sm != 0;
            if (fill && stroke)
            {
                var fr = EraseCut.CutPath(subs, g);
                var sr = EraseCut.CutPathCore(subs, g, true);
                result.CurvesFlattened += fr.CurvesFlattened + sr.CurvesFlattened;
                if (fr.Kept == null || sr.Kept == null) { Note(result, "路径切开未通过自检（" + (fr.Fail ?? sr.Fail ?? "未知") + "）：整只删除"); return false; }
                // When both cuts are empty, nothing is inserted and the caller only removes the
                // original.
                if (fr.Kept.Count == 0 && sr.Kept.Count == 0) { emptied = true; return true; }
                if (!OkNoInteriorVertexInsideErase(fr.Kept, outline, result)) return false;
                if (!OkNoInteriorVertexInsideErase(sr.Kept, outline, result)) return false;
                var fo = PathFromSubPaths(fr.Kept, obj, fm, 0);
                var so = PathFromSubPaths(sr.Kept, obj, 0, 1);
                if (fo == IntPtr.Zero || so == IntPtr.Zero) { if (fo != IntPtr.Zero) PdfNativeApi.FPDFPageObj_Destroy(fo); if (so != IntPtr.Zero) PdfNativeApi.FPDFPageObj_Destroy(so); Note(result, ""); return false; }
                // If the second insert fails, the fill part inserted first is taken out again.
                if (!PdfNativeApi.FPDFPage_InsertObjectAt(hp, fo, insertAt)) { PdfNativeApi.FPDFPageObj_Destroy(so); Note(result, ""); return false; }
                if (!PdfNativeApi.FPDFPage_InsertObjectAt(hp, so, insertAt + 1))
                {
                    PdfNativeApi.FPDFPage_RemoveObject(hp, fo);
                    PdfNativeApi.FPDFPageObj_Destroy(fo);
                    Note(result, ""); return false;
                }
                inserted = 2;
                PdfNativeApi.FPDFPageObj_MarkDirty(fo); PdfNativeApi.FPDFPageObj_MarkDirty(so);
                return true;
            }
            PathCutResult pr = EraseCut.CutPathCore(subs, g, stroke);
            result.CurvesFlattened += pr.CurvesFlattened;
            if (pr.Kept == null) { Note(result, "路径切开未通过自检（" + (pr.Fail ?? "未知") + "）：整只删除"); return false; }
            if (pr.Kept.Count == 0) { emptied = true; return true; }
            if (!OkNoInteriorVertexInsideErase(pr.Kept, outline, result)) return false;
            var keepObj = PathFromSubPaths(pr.Kept, obj);
            if (keepObj == IntPtr.Zero) { Note(result, ""); return false; }
            if (!PdfNativeApi.FPDFPage_InsertObjectAt(hp, keepObj, insertAt)) { Note(result, ""); return false; }
            inserted = 1;
            PdfNativeApi.FPDFPageObj_MarkDirty(keepObj);
            return true;
        }
        /// <summary>
        /// Rejects a cut whose kept move or line vertices lie more than 0.6 points inside the erase
        /// outline. Bezier control points are not checked.
        /// </summary>
        private bool OkNoInteriorVertexInsideErase(List<SubPath> paths, List<Point> outline, PdfElementManager.EraseRegionResult result)
        {
            var verts = new List<Point>();
            foreach (var sp in paths) foreach (var pr in sp.Prims)
                    if (pr.Kind == PathPrimKind.Move || pr.Kind == PathPrimKind.Line) verts.Add(pr.FirstPoint);
            if (EraseCut.AnyDeepInside(verts, outline, CutDeepMargin)) { Note(result, ""); return false; }
            return true;
        }
        private const double CutDeepMargin = 0.6;
        private const double CutTolMin = 0.6;
        private const double CutTolRatio = 0.12;
        /// <summary>
        /// Reads a path's segments into user-space subpaths of Move, Line and Bezier primitives,
        /// applying the object matrix to every point. A lineto or a lone curve point with no open
        /// subpath starts a new one. A close flag marks the subpath closed only when it has at
        /// least three primitives.
        /// </summary>
        private static List<SubPath> ReadPath(IntPtr obj, PdfNativeApi.PdfMatrix m)
        {
            var subs = new List<SubPath>();
            int n = PdfNativeApi.FPDFPath_CountSegments(obj);
            SubPath cur = null; Point subStart = default, last = default;
            for (int i = 0; i < n; i++)
            {
                IntPtr seg = PdfNativeApi.FPDFPath_GetPathSegment(obj, i);
                if (seg == IntPtr.Zero) continue;
                int t = PdfNativeApi.FPDFPathSegment_GetType(seg);
                bool close = PdfNativeApi.FPDFPathSegment_GetClose(seg);
                PdfNativeApi.FPDFPathSegment_GetPoint(seg, out float px, out float py);
                var p = UserPoint(m, px, py);
                if (t == PdfNativeApi.FPDF_SEGMENT_MOVETO) { cur = new SubPath(); subs.Add(cur); cur.Prims.Add(new PathPrim(PathPrimKind.Move, p)); subStart = p; last = p; }
                else if (t == PdfNativeApi.FPDF_SEGMENT_LINETO)
                {
                    if (cur == null) { cur = new SubPath(); subs.Add(cur); cur.Prims.Add(new PathPrim(PathPrimKind.Move, p)); subStart = p; }
                    else cur.Prims.Add(new PathPrim(PathPrimKind.Line, p));
                    last = p;
                    if (close && cur.Prims.Count >= 3) { cur.Closed = true; last = subStart; }
                }
                else if (t == PdfNativeApi.FPDF_SEGMENT_BEZIERTO)
                {
                    // Three consecutive BEZIERTO segments form one cubic, stored as end point,
                    // first control and second control. An incomplete run is read as straight
                    // lines.
                    if (i + 2 < n)
                    {
                        IntPtr s2 = PdfNativeApi.FPDFPath_GetPathSegment(obj, i + 1);
                        IntPtr s3 = PdfNativeApi.FPDFPath_GetPathSegment(obj, i + 2);
                        if (s2 != IntPtr.Zero && s3 != IntPtr.Zero
                         && PdfNativeApi.FPDFPathSegment_GetType(s2) == PdfNativeApi.FPDF_SEGMENT_BEZIERTO
                         && PdfNativeApi.FPDFPathSegment_GetType(s3) == PdfNativeApi.FPDF_SEGMENT_BEZIERTO)
                        {
                            PdfNativeApi.FPDFPathSegment_GetPoint(s2, out float m1x, out float m1y);
                            PdfNativeApi.FPDFPathSegment_GetPoint(s3, out float end3x, out float end3y);
                            bool close3 = PdfNativeApi.FPDFPathSegment_GetClose(s3);
                            // A curve with no open subpath starts from the last point reached.
                            if (cur == null) { cur = new SubPath(); subs.Add(cur); cur.Prims.Add(new PathPrim(PathPrimKind.Move, last)); subStart = last; }
                            cur.Prims.Add(new PathPrim(PathPrimKind.Bezier, UserPoint(m, end3x, end3y), UserPoint(m, px, py), UserPoint(m, m1x, m1y)));
                            last = UserPoint(m, end3x, end3y);
                            if (close3)
                            {
                                cur.Closed = true;
                                last = subStart;
                            }
                            i += 2;
                            continue;
                        }
                    }
                    if (cur == null) { cur = new SubPath(); subs.Add(cur); cur.Prims.Add(new PathPrim(PathPrimKind.Move, p)); subStart = p; }
                    else cur.Prims.Add(new PathPrim(PathPrimKind.Line, p));
                    last = p;
                    if (close && cur.Prims.Count >= 3) { cur.Closed = true; last = subStart; }
                }
            }
            return subs;
        }
        /// <summary>
        /// Builds a new native path from subpaths already in user space. It copies fill and stroke
        /// color, width, style and draw mode from orig, with optional overrides for the fill mode
        /// and the stroke flag. The matrix is set to identity so the points are not transformed
        /// twice. Returns IntPtr.Zero when there is no start point, the original's draw mode cannot
        /// be read, or a call throws.
        /// </summary>
        private static IntPtr PathFromSubPaths(List<SubPath> subs, IntPtr orig, int? fillMode = null, int? drawMode = null)
        {
            Point s = default; bool hasStart = false;
            // The first non-close primitive supplies the start point that
            // FPDFPageObj_CreateNewPath needs.
            foreach (var sp in subs) { foreach (var pr in sp.Prims) { if (pr.Kind == PathPrimKind.Close) continue; s = pr.FirstPoint; hasStart = true; break; } if (hasStart) break; }
            if (!hasStart) return IntPtr.Zero;
            if (!PdfNativeApi.FPDFPath_GetDrawMode(orig, out int fillM, out int drawM)) return IntPtr.Zero;
            IntPtr np = PdfNativeApi.FPDFPageObj_CreateNewPath((float)s.X, (float)s.Y);
            if (np == IntPtr.Zero) return IntPtr.Zero;
            bool first = false;
            try
            {
                foreach (var sp in subs)
                {
                    bool wrote = false;
                    foreach (var pr in sp.Prims)
                    {
                        switch (pr.Kind)
                        {
                            case PathPrimKind.Move:
                                // The first Move is skipped because the path was created at that
                                // point. Every later Move starts a new subpath.
                                if (!first) { first = true; continue; }
                                PdfNativeApi.FPDFPath_MoveTo(np, (float)pr.FirstPoint.X, (float)pr.FirstPoint.Y); break;
                            case PathPrimKind.Line: PdfNativeApi.FPDFPath_LineTo(np, (float)pr.FirstPoint.X, (float)pr.FirstPoint.Y); break;
                            case PathPrimKind.Bezier: PdfNativeApi.FPDFPath_BezierTo(np, (float)pr.SecondPoint.X, (float)pr.SecondPoint.Y, (float)pr.ThirdPoint.X, (float)pr.ThirdPoint.Y, (float)pr.FirstPoint.X, (float)pr.FirstPoint.Y); break;
                            case PathPrimKind.Close: PdfNativeApi.FPDFPath_Close(np); wrote = true; break;
                        }
                    }
                    // A closed subpath without an explicit Close primitive still gets one close.
                    if (sp.Closed && !wrote) PdfNativeApi.FPDFPath_Close(np);
                }
                if (PdfNativeApi.FPDFPageObj_GetFillColor(orig, out uint fr, out uint fg, out uint fb, out uint fa))
                    PdfNativeApi.FPDFPageObj_SetFillColor(np, fr, fg, fb, fa);
                if (PdfNativeApi.FPDFPageObj_GetStrokeColor(orig, out uint sr, out uint sg, out uint sb, out uint sa))
                    PdfNativeApi.FPDFPageObj_SetStrokeColor(np, sr, sg, sb, sa);
                if (PdfNativeApi.FPDFPageObj_GetStrokeWidth(orig, out float sw))
                    PdfNativeApi.FPDFPageObj_SetStrokeWidth(np, sw);
                PdfNativeApi.FPDFPath_SetDrawMode(np, fillMode ?? fillM, drawMode ?? drawM);
                PdfNativeApi.CopyStrokeStyle(orig, np);
                var identity = Identity();
                PdfNativeApi.FPDFPageObj_SetMatrix(np, ref identity);
                return np;
            }
            catch
            {
                PdfNativeApi.FPDFPageObj_Destroy(np);
                return IntPtr.Zero;
            }
        }
        /// <summary>
        /// Decides which characters of a crossing text object survive: those that have a box which,
        /// padded by 0.5, misses the region. Objects without characters, or with line breaks or
        /// surrogates, are blocked. If every character is removed, AllInside is set; if none is,
        /// NoOp is set. Otherwise the kept characters are grouped into runs of consecutive
        /// text-page indices.
        /// </summary>
        private void ClassifyChars(TextEdit tx, EraseRegion g)
        {
            if (tx.Chars.Count == 0) { tx.Blocked = true; tx.Reason = "这一页的文本页里没有这个对象的字符"; return; }
            foreach (var info in tx.Chars)
            {
                if (info.Character == '\r' || info.Character == '\n') { tx.Blocked = true; tx.Reason = "原文对象含换行占位字符"; return; }
                if (info.Character >= 0xD800 && info.Character <= 0xDFFF || info.Supplementary) { tx.Blocked = true; tx.Reason = "原文对象含代理对（增补平面字符），不能拆"; return; }
                info.Kept = info.HasBox && !g.IntersectsRect(NormalizeRect(info.Box, EraseEps));
            }
            var kept = new List<CharRecord>(tx.Chars.Where(c => c.Kept));
            tx.RemovedChars = tx.Chars.Count - kept.Count;
            if (kept.Count == 0) { tx.AllInside = true; return; }
            if (tx.RemovedChars == 0) { tx.NoOp = true; return; }
            // Example: kept indices 10, 11, 14 and 15 (with 12 and 13 erased) give the runs
            // [10,11] and [14,15].
            var run = new List<CharRecord> { kept[0] };
            for (int i = 1; i < kept.Count; i++)
            {
                if (kept[i].Index == kept[i - 1].Index + 1) run.Add(kept[i]);
                else { tx.Runs.Add(run); run = new List<CharRecord> { kept[i] }; }
            }
            tx.Runs.Add(run);
            tx.KeptBox = UnionErase(kept.Where(c => c.HasBox).Select(c => c.Box));
            // If no kept character has a box, the union is empty and the cut is blocked.
            if (tx.KeptBox.IsEmpty) { tx.Runs.Clear(); tx.Blocked = true; tx.Reason = "留下的字量不到墨迹盒"; }
        }
        /// <summary>
        /// Tries to shrink a text object to its kept characters, cheapest strategy first. ① With a
        /// single run, set the text and move it onto the kept box. ② Give every kept character its
        /// recorded origin. ③ Use the same origins taken into object space through the inverse
        /// matrix. ④ With several runs, split into the original plus new text objects. Each trial
        /// is checked against the expected box, and inserted counts the objects put on the page.
        /// </summary>
        private bool TryCloneCut(IntPtr hp, TextEdit tx, PdfElementManager.EraseRegionResult result, int insertAt, out int inserted)
        {
            inserted = 0;
            var keptChars = new List<CharRecord>(tx.Runs.SelectMany(x => x));
            var kt = new string(keptChars.Select(c => c.Character).ToArray());
            if (kt.Length == 0) return false;
            if (tx.Runs.Count == 1
                && TryMutateKeptInPlace(tx, "①重排+平移", kt, null, tx.KeptBox))
            { Method(result, ""); return true; }
            if (keptChars.Count > 1)
            {
                if (keptChars.All(c => c.HasOrigin))
                {
                    var positions = keptChars.Select(c => new PdfNativeApi.PdfPoint { X = (float)c.OriginX, Y = (float)c.OriginY }).ToArray();
                    if (TryMutateKeptInPlace(tx, "②逐字符位置·页面空间", kt, positions, tx.KeptBox))
                    { Method(result, ""); return true; }
                    if (tx.MatrixOk && Inverse(tx.Matrix, out var inv))
                    {
                        var objSpace = positions.Select(pt => { var q = UserPoint(inv, pt.X, pt.Y); return new PdfNativeApi.PdfPoint { X = (float)q.X, Y = (float)q.Y }; }).ToArray();
                        if (TryMutateKeptInPlace(tx, "③逐字符位置·对象空间", kt, objSpace, tx.KeptBox))
                        { Method(result, ""); return true; }
                    }
                }
            }
            if (tx.Runs.Count > 1 && TryRebuildCutText(hp, tx, result, insertAt, out inserted))
            { Method(result, ""); return true; }
            return false;
        }
        private bool TryMutateKeptInPlace(TextEdit tx, string label, string keptText, PdfNativeApi.PdfPoint[] positions, Rect kb)
        {
            return TryMutateKeptInPlace(tx, tx.Obj, label, keptText, positions, kb);
        }
        private bool TryMutateKeptInPlace(TextEdit tx, IntPtr target, string label, string keptText, PdfNativeApi.PdfPoint[] positions, Rect kb)
        {
            // Restores the saved matrix first, so every trial starts from the object's original
            // placement and not from a shift left by an earlier trial.
            if (tx.MatrixOk) PdfNativeApi.FPDFPageObj_SetMatrix(target, ref tx.Matrix);
            if (!PdfNativeApi.FPDFText_SetText(target, keptText)) { Trial(tx, label, "SetText 就失败"); return false; }
            // Per-character positions are set only for two or more characters; a single character
            // is placed by the box check alone.
            if (positions != null && positions.Length > 1 && !PdfNativeApi.FPDFText_SetPositions(target, positions)) { Trial(tx, label, "SetPositions 失败"); return false; }
            PdfNativeApi.FPDFPageObj_MarkDirty(target);
            bool ok = KeptBoxAgainst(target, kb, out string detail);
            Trial(tx, label, detail);
            return ok;
        }
        /// <summary>
        /// Appends "label：detail" to the object's trial log, joined by "；"; the log is used in the
        /// failure note.
        /// </summary>
        private static void Trial(TextEdit tx, string label, string detail)
        {
            tx.TrialLog = (tx.TrialLog == null ? "" : tx.TrialLog + "；") + label + "：" + detail;
        }
        private static string FormatNumber(double v) => v.ToString("0.###");
        /// <summary>
        /// Splits a cut with several runs. Each run after the first goes into a new text object
        /// with the original's font, size, matrix and fill color, tried first with per-character
        /// origins and then without. The first run is then written into the original object. Any
        /// failure removes the new objects again. inserted reports only the objects this method
        /// inserted itself.
        /// </summary>
        private bool TryRebuildCutText(IntPtr hp, TextEdit tx, PdfElementManager.EraseRegionResult result, int insertAt, out int inserted)
        {
            inserted = 0;
            var created = new List<IntPtr>();
            IntPtr font = PdfNativeApi.FPDFTextObj_GetFont(tx.Obj);
            float fs = PdfNativeApi.FPDFTextObj_GetFontSize(tx.Obj);
            int cloneIns = 0;
            for (int s = 1; s < tx.Runs.Count; s++)
            {
                var run = tx.Runs[s];
                string rt = new string(run.Select(c => c.Character).ToArray());
                Rect rb = UnionErase(run.Where(c => c.HasBox).Select(c => c.Box));
                if (rt.Length == 0 || rb.IsEmpty) { DestroyTextClones(hp, created, result); return false; }
                int before = PdfNativeApi.FPDFPage_CountObjects(hp);
                IntPtr n = PdfNativeApi.FPDFPageObj_CreateTextObj(_doc, font, hp);
                if (n == IntPtr.Zero) { DestroyTextClones(hp, created, result); return false; }
                // If creating the text object did not add it to the page, it is inserted at
                // insertAt plus the clones inserted so far, which keeps the pieces in run order
                // ahead of the original.
                if (PdfNativeApi.FPDFPage_CountObjects(hp) == before)
                {
                    if (!PdfNativeApi.FPDFPage_InsertObjectAt(hp, n, insertAt + cloneIns))
                    {
                        DestroyTextClones(hp, created, result);
                        Note(result, "");
                        return false;
                    }
                    cloneIns++;
                }
                created.Add(n);
                if (tx.MatrixOk) PdfNativeApi.FPDFPageObj_SetMatrix(n, ref tx.Matrix);
                // Font sizes of 0.01 or less are not copied.
                if (fs > 0.01f) PdfNativeApi.FPDFTextObj_SetFontSize(n, fs);
                if (PdfNativeApi.FPDFPageObj_GetFillColor(tx.Obj, out uint cr, out uint cg, out uint cb, out uint ca))
                    PdfNativeApi.FPDFPageObj_SetFillColor(n, cr, cg, cb, ca);
                PdfNativeApi.PdfPoint[] runPositions = null;
                if (run.Count > 1 && run.All(c => c.HasOrigin))
                    runPositions = run.Select(c => new PdfNativeApi.PdfPoint { X = (float)c.OriginX, Y = (float)c.OriginY }).ToArray();
                if (!TryMutateKeptInPlace(tx, n, "④截" + s + "·逐字符位置", rt, runPositions, rb)
                 && !TryMutateKeptInPlace(tx, n, "④截" + s + "·重排+平移", rt, null, rb))
                {
                    DestroyTextClones(hp, created, result);
                    Note(result, "");
                    return false;
                }
            }
            var run0 = tx.Runs[0];
            string t0 = new string(run0.Select(c => c.Character).ToArray());
            Rect b0 = UnionErase(run0.Where(c => c.HasBox).Select(c => c.Box));
            PdfNativeApi.PdfPoint[] poss = null;
            if (run0.Count > 1 && run0.All(c => c.HasOrigin))
                poss = run0.Select(c => new PdfNativeApi.PdfPoint { X = (float)c.OriginX, Y = (float)c.OriginY }).ToArray();
            // The first run needs a non-empty text and box. If either is missing, or both trials
            // fail, all clones are removed and the cut fails.
            if (t0.Length == 0 || b0.IsEmpty
                || !TryMutateKeptInPlace(tx, tx.Obj, "④首截·逐字符位置", t0, poss, b0)
                && !TryMutateKeptInPlace(tx, tx.Obj, "④首截·重排+平移", t0, null, b0))
            {
                DestroyTextClones(hp, created, result);
                return false;
            }
            result.CloneTexts += created.Count;
            inserted = cloneIns;
            return true;
        }
        /// <summary>
        /// Undoes TryRebuildCutText's new objects. Each one is first shifted off by −99999 points,
        /// then removed and destroyed. Objects that cannot be removed stay shifted and are noted,
        /// and those that could be neither removed nor shifted are noted separately.
        /// </summary>
        private static void DestroyTextClones(IntPtr hp, List<IntPtr> created, PdfElementManager.EraseRegionResult result)
        {
            int moveFail = 0, remFail = 0;
            foreach (var n in created)
            {
                if (hp == IntPtr.Zero) { moveFail++; continue; }
                bool moved = PdfNativeApi.FPDFPageObj_Transform(n, 1, 0, 0, 1, -99999, -99999);
                if (!PdfNativeApi.FPDFPage_RemoveObject(hp, n)) { moveFail++; if (!moved) remFail++; }
                else PdfNativeApi.FPDFPageObj_Destroy(n);
            }
            created.Clear();
            if (moveFail > 0) Note(result, moveFail + " 只新建的文本对象拔不动，已挪出页面：文件里可能有残留");
            if (remFail > 0) Note(result, remFail + " 只新建的文本对象连挪出页面都没成：画面上可能仍有残迹");
        }
        /// <summary>
        /// Checks a changed text object's bounds against the expected box and shifts the object
        /// into place. The size tolerance is the larger of 0.6 points and 12% of the larger of the
        /// two sizes: expected width 50 and actual width 53 give max(0.6, 6.36) = 6.36, so the
        /// width passes. After shifting so the left and lower edges match, bounds are read again.
        /// The left, lower and upper edges must then lie within tolerance, or the shift is undone.
        /// </summary>
        private static bool KeptBoxAgainst(IntPtr obj, Rect expected, out string note)
        {
            note = "量不到包围盒"; if (!PdfNativeApi.FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t)) return false;
            var actual = new Rect(l, b, r - l, t - b);
            double tx = Math.Max(CutTolMin, CutTolRatio * Math.Max(expected.Width, actual.Width));
            double ty = Math.Max(CutTolMin, CutTolRatio * Math.Max(expected.Height, actual.Height));
            if (Math.Abs(actual.Width - expected.Width) > tx) { note = "宽" + FormatNumber(actual.Width) + "/期望" + FormatNumber(expected.Width) + " 形状不合"; return false; }
            if (Math.Abs(actual.Height - expected.Height) > ty) { note = "高" + FormatNumber(actual.Height) + "/期望" + FormatNumber(expected.Height) + " 形状不合"; return false; }
            // These rectangles are built from PDF bounds with Y as the lower edge, so Rect.Y is
            // the bottom in user space and Rect.Bottom is the top.
            double dx = expected.Left - actual.Left, dy = expected.Y - actual.Y;
            bool moved = Math.Abs(dx) > 0.0001 || Math.Abs(dy) > 0.0001;
            if (moved)
            {
                PdfNativeApi.FPDFPageObj_Transform(obj, 1, 0, 0, 1, dx, dy);
                PdfNativeApi.FPDFPageObj_MarkDirty(obj);
            }
            if (!PdfNativeApi.FPDFPageObj_GetBounds(obj, out l, out b, out r, out t))
            {
                if (moved)
                {
                    PdfNativeApi.FPDFPageObj_Transform(obj, 1, 0, 0, 1, -dx, -dy);
                    PdfNativeApi.FPDFPageObj_MarkDirty(obj);
                }
                note = "平移后量不到包围盒";
                return false;
            }
            actual = new Rect(l, b, r - l, t - b);
            note = "x" + FormatNumber(actual.Left) + "~" + FormatNumber(actual.Right) + " y" + FormatNumber(actual.Y) + "~" + FormatNumber(actual.Bottom) + " 期望 x" + FormatNumber(expected.Left) + "~" + FormatNumber(expected.Right) + " y" + FormatNumber(expected.Y) + "~" + FormatNumber(expected.Bottom);
            bool ok = Math.Abs(actual.Left - expected.Left) <= tx && Math.Abs(actual.Y - expected.Y) <= ty && Math.Abs(actual.Bottom - expected.Bottom) <= ty;
            if (!ok && moved)
            {
                PdfNativeApi.FPDFPageObj_Transform(obj, 1, 0, 0, 1, -dx, -dy);
                PdfNativeApi.FPDFPageObj_MarkDirty(obj);
            }
            return ok;
        }
        /// <summary>
        /// Grows a rectangle by pad on every side and returns an empty rectangle unchanged.
        /// Example: (10,20) sized 5×5 with pad 0.5 becomes (9.5,19.5) sized 6×6.
        /// </summary>
        private static Rect NormalizeRect(Rect r, double pad) => r.IsEmpty ? r : new Rect(r.X - pad, r.Y - pad, r.Width + 2 * pad, r.Height + 2 * pad);
        private static PdfNativeApi.PdfMatrix Identity() => new PdfNativeApi.PdfMatrix { a = 1f, b = 0f, c = 0f, d = 1f, e = 0f, f = 0f };
        private static Point UserPoint(PdfNativeApi.PdfMatrix m, double ux, double uy) => new Point(m.a * ux + m.c * uy + m.e, m.b * ux + m.d * uy + m.f);
        /// <summary>
        /// Inverts an affine PDF matrix. A determinant below 1e-9 in magnitude, or NaN, returns
        /// false with identity in inv. Example: (2,0,0,2,10,0), a scale of 2 with translation
        /// (10,0), inverts to (0.5,0,0,0.5,−5,0).
        /// </summary>
        private static bool Inverse(PdfNativeApi.PdfMatrix m, out PdfNativeApi.PdfMatrix inv)
        {
            inv = Identity();
            double det = (double)m.a * m.d - (double)m.b * m.c;
            if (Math.Abs(det) < 1e-9 || double.IsNaN(det)) return false;
            inv.a = (float)(m.d / det); inv.b = (float)(-m.b / det);
            inv.c = (float)(-m.c / det); inv.d = (float)(m.a / det);
            inv.e = (float)(-m.e * inv.a - m.f * inv.c); inv.f = (float)(-m.e * inv.b - m.f * inv.d);
            return true;
        }
        /// <summary>
        /// Returns the union of the non-empty rectangles, or Rect.Empty when there are none;
        /// callers treat an empty union as missing boxes.
        /// </summary>
        private static Rect UnionErase(IEnumerable<Rect> rects)
        {
            double l = double.MaxValue, t = double.MaxValue, r = double.MinValue, b = double.MinValue; bool any = false;
            foreach (var x in rects) { if (x.IsEmpty) continue; any = true;
                if (x.Left < l) l = x.Left; if (x.Top < t) t = x.Top; if (x.Right > r) r = x.Right; if (x.Bottom > b) b = x.Bottom; }
            return any ? new Rect(l, t, r - l, b - t) : Rect.Empty;
        }
        /// <summary>
        /// Records a note only if it is non-empty, not already present, and fewer than 6 notes
        /// exist, so calls with an empty string record nothing.
        /// </summary>
        private static void Note(PdfElementManager.EraseRegionResult r, string s)
        {
            if (string.IsNullOrEmpty(s) || r.Notes.Count >= 6) return;
            if (!r.Notes.Contains(s)) r.Notes.Add(s);
        }
        /// <summary>
        /// Follows the same rule as Note, with a cap of 4 methods.
        /// </summary>
        private static void Method(PdfElementManager.EraseRegionResult r, string s)
        {
            if (string.IsNullOrEmpty(s) || r.Methods.Count >= 4) return;
            if (!r.Methods.Contains(s)) r.Methods.Add(s);
        }
        private enum PageContentFilter
        {
            VectorOrText,
            TextOnly
        }
    }
}
