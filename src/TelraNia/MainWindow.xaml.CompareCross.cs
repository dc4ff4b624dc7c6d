/*
 * Crops a page to a selected region with undo, and renders the two sides of a comparison (A, the
 * open document, and B, the loaded comparison source) into white-backed bitmaps, either as whole
 * pages or as one selected region. CropPageToRegion reads the page's visible box, intersects it
 * with the region and hands the result to ApplyPageCrop. ApplyPageCrop rewrites the CropBox inside
 * _openedPdfBytes, moves the page's canvas visuals to follow and reloads the page. On the
 * comparison side, TryLoadVectorSideB turns a DXF, PLT/HPGL or SVG file into visuals plus a canvas
 * size. RenderCrossA/RenderCrossB and RenderCropA/RenderCropB then produce bitmaps framed by the A
 * page size from TryGetComparePageSize; B's placement depends on _cmpCross and on the anchor and
 * offsets in the compare options.
 */
using App.Redaction;
using Editing;
using Licensing;
using Markdig;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Rendering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// 「按所选边框裁剪」：把当前页的 CropBox 换成所选区域与可见框的交集，可撤销。
        /// </summary>
        private void CropPageToRegion()
        {
            // Returns early when cropping is unavailable, and also when the selected region comes
            // back empty.
            if (!CanCropRegion) return;
            int page = _currentPage;
            Rect region = CropRegionUser(page);
            if (region.IsEmpty) return;
            Rect before;
            try
            {
                // This pass only reads the page's current visible box, which becomes the undo
                // target. Nothing opened here is saved, so _openedPdfBytes stays unchanged.
                using (PdfDocument doc = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Modify))
                {
                    PdfRectangle box = VisibleBoxOf(doc.Pages[page]);
                    before = new Rect(box.X1, box.Y1, box.Width, box.Height);
                }
            }
            catch (Exception ex)
            {
                // If the document cannot be opened or the page cannot be read, the user gets the
                // exception message and nothing changes.
                UiMessageBox.Show(this, Localizer.T("裁剪失败：") + ex.Message, Localizer.T("按所选边框裁剪"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The crop never grows past what is already visible. For example, a visible box of
            // 0,0,595,842 and a region of 500,800,200,100 intersect to 500,800,95,42.
            Rect target = Rect.Intersect(before, region);
            // Anything thinner than 2 units on either side counts as outside the sheet, so
            // near-degenerate crops are rejected before any bytes are rewritten.
            if (target.IsEmpty || target.Width < 2 || target.Height < 2)
            {
                UiMessageBox.Show(this, Localizer.T("这块区域不在这张纸里面，没有可裁的地方。"), Localizer.T("按所选边框裁剪"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!ApplyPageCrop(page, target))
            {
                UiMessageBox.Show(this, Localizer.T("裁剪失败：页面写不进去。"), Localizer.T("按所选边框裁剪"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The command is recorded only after the crop has succeeded. Undo reapplies the old
            // visible box and redo reapplies the target, and both go through ApplyPageCrop, so the
            // visuals shift back and forth with the page.
            Record(new AnnotationActionCommand(() => ApplyPageCrop(page, before), () => ApplyPageCrop(page, target)));
            MarkDirty();
            UpdateButtonStates();
        }

        /// <summary>
        /// Returns false when no PDF bytes are open or writing fails. A request that matches the
        /// current visible box returns true without saving. Any other request replaces the bytes,
        /// moves the visuals and reloads the page.
        /// </summary>
        private bool ApplyPageCrop(int page, Rect box)
        {
            if (_openedPdfBytes == null) return false;
            // A pending paste, the selection and the current page data are all dealt with before
            // the page is rebuilt from new bytes further down.
            if (_pasteMode) CancelPaste();
            ClearSel(false);
            SavePageData();
            double oldX, oldY, oldW, oldH, newW, newH;
            try
            {
                using (PdfDocument doc = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Modify))
                {
                    PdfPage pdfPage = doc.Pages[page];
                    PdfRectangle visible = VisibleBoxOf(pdfPage);
                    oldX = visible.X1; oldY = visible.Y1;
                    oldW = visible.Width; oldH = visible.Height;
                    // The new size is clamped to at least 1 unit so a zero-sized rectangle can
                    // never be written as the crop box.
                    newW = Math.Max(1.0, box.Width);
                    newH = Math.Max(1.0, box.Height);
                    // When the visible box already matches within 0.01 on every compared value,
                    // nothing is saved and nothing is moved.
                    if (Math.Abs(oldW - newW) < 0.01 && Math.Abs(oldH - newH) < 0.01 && Math.Abs(oldX - box.Left) < 0.01 && Math.Abs(oldY - box.Bottom) < 0.01)
                        return true;
                    // The crop box is written from the rectangle's corner points.
                    pdfPage.CropBox = new PdfRectangle(new XPoint(box.Left, box.Bottom), new XPoint(box.Right, box.Top));
                    using (var ms = new MemoryStream())
                    {
                        // _openedPdfBytes is assigned only after Save returns. A failure during
                        // the edit or the save therefore leaves the previous bytes in place.
                        doc.Save(ms, false);
                        _openedPdfBytes = ms.ToArray();
                    }
                }
            }
            catch
            {
                return false;
            }
            int rotation = _pdfManager != null ? _pdfManager.GetPageRotation(page) : 0;
            double unitsPerPoint = OcrUnitsPerPoint(page);
            // Falls back to a scale of 1 when the units-per-point value is zero, negative or NaN,
            // because the negated comparison also catches NaN.
            if (!(unitsPerPoint > 0)) unitsPerPoint = 1.0;
            // Mapping a zero-offset box gives the canvas origin for the old page size under the
            // current rotation and scale. Subtracting it from the mapped offset box below leaves
            // only the translation the visuals need.
            Point origin = PdfElementManager.MapBoundsUserToCanvas(rotation, 0f, 0f, 0f, 0f, oldW, oldH, unitsPerPoint, unitsPerPoint).TopLeft;
            Vector shift = PdfElementManager.MapBoundsUserToCanvas(rotation, (float)(oldX - box.Left), (float)(oldY - box.Bottom), (float)(oldX - box.Left), (float)(oldY - box.Bottom), newW, newH, unitsPerPoint, unitsPerPoint).TopLeft - origin;
            List<BaseVisual> visuals;
            if (_pages.TryGetValue(page, out visuals) && visuals != null)
            {
                // Visuals are moved and re-rendered only when the shift exceeds 0.01 canvas units
                // on some axis.
                if (Math.Abs(shift.X) > 0.01 || Math.Abs(shift.Y) > 0.01)
                {
                    foreach (var v in visuals)
                    {
                        if (v == null) continue;
                        v.Move(shift, null);
                        v.Render();
                    }
                }
            }
            // Rebuilding the element manager and reloading the page must come after the byte
            // replacement so that they read the new crop box.
            InitPdfElementManager(true, null);
            ReloadPagePreservingCanvas(page);
            _undoCoord.PurgeHandleDependent();
            return true;
        }

        private void AppendCropMenuItems(ContextMenu menu, Point canvasPt)
        {
            if (menu == null) return;
            // The two crop entries, preceded by a separator, appear only when cropping is possible
            // and the clicked canvas point hits the crop region.
            if (!CanCropRegion || !CropRegionHits(canvasPt)) return;
            menu.Items.Add(new Separator());
            menu.Items.Add(Item(Localizer.T("裁剪并另存为新单页…"), CropRegionToNewPage, null, true, null));
            menu.Items.Add(Item(Localizer.T("按所选边框裁剪"), CropPageToRegion, null, true, null));
        }

        /// <summary>
        /// Dispatches on the lowercased file extension; for example, "Plan.SVG" becomes ".svg". On
        /// failure it returns false with a message in error. On success it returns the visuals and
        /// a canvas size in wPt/hPt. A path without an extension yields an empty extension and the
        /// unsupported-format message.
        /// </summary>
        private static bool TryLoadVectorSideB(string path, out List<BaseVisual> visuals, out double wPt, out double hPt, out string error)
        {
            visuals = new List<BaseVisual>();
            wPt = hPt = 0;
            error = null;
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            try
            {
                if (ext == ".dxf")
                {
                    var d = DxfParser.Parse(ReadDxfText(path));
                    // A parse result that is null or has no entities is rejected before any
                    // conversion is attempted.
                    if (d == null || d.Entities.Count == 0) { error = "这份 DXF 里没有读到可用的实体，无法对比。"; return false; }
                    var o = DxfConverter.FitViewport(d, 0.0);
                    visuals = DxfConverter.ConvertEntities(d, o).Visuals;
                    wPt = o.CanvasW; hPt = o.CanvasH;
                }
                else if (ext == ".plt" || ext == ".hpgl")
                {
                    var p = PltParser.Parse(ReadDxfText(path));
                    if (p == null || p.IsEmpty) { error = "这份 PLT 里没有读到可用的刀路，无法对比。"; return false; }
                    var o = PltImporter.CreateTransform(p, 0.0);
                    visuals = PltImporter.BuildVisuals(p, o);
                    wPt = o.CanvasW; hPt = o.CanvasH;
                }
                else if (ext == ".svg")
                {
                    var doc = SvgConverter.LoadFile(path);
                    if (doc == null || doc.IsEmpty) { error = "这份 SVG 里没有读到可用的矢量对象，无法对比。"; return false; }
                    visuals = VisualImporter.ToVisuals(doc);
                    wPt = doc.WidthPt; hPt = doc.HeightPt;
                }
                else { error = "不支持的对比格式：" + ext; return false; }
                // These two checks apply to all three formats: a load must produce at least one
                // visual and a positive width and height. The negated comparisons also reject NaN
                // sizes.
                if (visuals == null || visuals.Count == 0) { error = "这份图纸里的几何都没能落成对象，无法对比。"; return false; }
                if (!(wPt > 0) || !(hPt > 0)) { error = "这份图纸没有可用的画布尺寸，无法对比。"; return false; }
                return true;
            }
            catch (Exception ex) { error = "读取第 2 份图纸失败：" + ex.Message; return false; }
        }

        /// <summary>
        /// Fits the canvas into the pixel size with one uniform scale and centres it. For example,
        /// a 200×100 canvas into 400×400 gives sf = min(2, 4) = 2, ox = 0 and oy = (400 − 200) / 2
        /// = 100.
        /// </summary>
        private static BitmapSource RenderVectorToBitmap(IEnumerable<BaseVisual> visuals, double canvasW, double canvasH, int pxW, int pxH)
        {
            pxW = Math.Max(1, pxW); pxH = Math.Max(1, pxH);
            // Canvas sizes below 1 are treated as 1 so the division can never produce infinity.
            double sf = Math.Min(pxW / Math.Max(1, canvasW), pxH / Math.Max(1, canvasH));
            double ox = (pxW - canvasW * sf) * 0.5, oy = (pxH - canvasH * sf) * 0.5;
            var rbmp = new RenderTargetBitmap(pxW, pxH, MonitorDpi, MonitorDpi, PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (var c = dv.RenderOpen())
            {
                c.DrawRectangle(Brushes.White, null, new Rect(0, 0, pxW, pxH));
                // The translate is pushed before the scale, so the visuals are scaled first and
                // then moved by the offset, which is in pixels.
                c.PushTransform(new TranslateTransform(ox, oy));
                c.PushTransform(new ScaleTransform(sf, sf));
                foreach (var v in visuals)
                {
                    if (v == null || v.IsHidden) continue;
                    // A visual whose rendering throws is skipped, and the rest are still drawn.
                    try { v.Render(); var g = v.Drawing; if (g != null) c.DrawDrawing(g); }
                    catch (Exception) { }
                }
                // Both pushed transforms are popped before the drawing context closes.
                c.Pop(); c.Pop();
            }
            rbmp.Render(dv);
            return rbmp;
        }

        /// <summary>
        /// Bgra32 and Pbgra32 sources are read as they are, so premultiplied bytes pass through
        /// unchanged. Any other format is converted to Bgra32 first. The buffer is rows of w × 4
        /// bytes with no padding.
        /// </summary>
        private static bool TryGetBgra(BitmapSource src, out int w, out int h, out byte[] buf)
        {
            w = h = 0; buf = null;
            if (src == null) return false;
            BitmapSource s = src;
            if (src.Format != PixelFormats.Bgra32 && src.Format != PixelFormats.Pbgra32)
                s = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            w = s.PixelWidth; h = s.PixelHeight;
            if (w <= 0 || h <= 0) return false;
            int stride = w * 4;
            // The buffer size is computed in long, so stride × h cannot overflow int before the
            // allocation.
            buf = new byte[(long)stride * h];
            s.CopyPixels(buf, stride, 0);
            return true;
        }

        /// <summary>
        /// Picks the A page frame in a fixed order: the PDF page size in points, then the canvas
        /// border size for a DXF document, then the canvas border size for an image document.
        /// Returns false when none of them gives a positive width and height.
        /// </summary>
        private bool TryGetComparePageSize(int page, out double w, out double h)
        {
            w = h = 0;
            if (_openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded && page >= 0)
            {
                var z = _pdfManager.GetPageSizePt(page);
                double pw = z.w, ph = z.h;
                if (pw > 0 && ph > 0) { w = pw; h = ph; return true; }
            }
            if (IsDxfDocument && CanvasBorder != null)
            {
                w = CanvasBorder.Width; h = CanvasBorder.Height;
                if (w > 0 && h > 0) return true;
            }
            if (HasImageDocument && CanvasBorder != null)
            {
                w = CanvasBorder.Width; h = CanvasBorder.Height;
                if (w > 0 && h > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Passing NaN offsets makes the full overload use the offsets from the compare options.
        /// </summary>
        private BitmapSource RenderCrossB(int pi, int pxW, int pxH) => RenderCrossB(pi, pxW, pxH, double.NaN, double.NaN);

        /// <summary>
        /// 渲染 B 版在指定页下的画面，叠到 pxW×pxH 的白底上。
        ///   「同位」模式（_cmpCross=true）：把 B 完整一张页用同一比例装进画布。
        ///   非「同位」模式：按「页宽占 pxW」的分辨率渲染 B 页，并按锚点在 A 页里摆位。
        ///   offXPt/offYPt 为 NaN 时使用对比选项里的偏移。
        /// </summary>
        private BitmapSource RenderCrossB(int pi, int pxW, int pxH, double offXPt, double offYPt)
        {
            double sizeW, sizeH;
            if (!TryGetComparePageSize(pi, out sizeW, out sizeH))
                return null;
            if (!(sizeW > 0) || !(sizeH > 0)) return null;
            pxW = Math.Max(1, pxW); pxH = Math.Max(1, pxH);
            // Pixels per point of the A page width. For example, a 595 pt page at pxW 1190 gives a
            // ratio of 2. Offsets in points are multiplied by this value.
            double ratio = pxW / sizeW;
            try
            {
                BitmapSource raw;
                double fitW = 0, fitH = 0;
                if (_cmpKindB == "pdf")
                {
                    if (_cmpDocB == null || !_cmpDocB.IsLoaded || _cmpCountB <= 0) return null;
                    int bp = MapB(pi);
                    if (bp < 0 || bp >= _cmpCountB) return null;
                    var aSz = _cmpDocB.GetPageSizePt(bp);
                    double aw = aSz.w, ah = aSz.h;
                    if (aw <= 0 || ah <= 0) return null;
                    if (_cmpCross)
                    {
                        // 「位置」开（同位）：把 B 整张装满 pxW×pxH 画布
                        double bsf = Math.Min(pxW / aw, pxH / ah);
                        // Example: a 612×792 pt B page into 1190×1684 px gives bsf = min(1.944,
                        // 2.126) = 1.944, which renders at about 140 dpi. Resolution never drops
                        // below 12 dpi.
                        float dpiB = (float)Math.Max(12.0, 72.0 * bsf);
                        raw = PdfNativeApi.RenderPageToBitmap(_cmpDocB.DocHandle, bp, dpiB);
                        if (raw == null) return null;
                    }
                    else
                    {
                        // 非同位：分辨率按 A 页宽占 pxW 换算，B 页再按锚点摆位
                        float dpiB = (float)Math.Max(12.0, 72.0 * ratio);
                        raw = PdfNativeApi.RenderPageToBitmap(_cmpDocB.DocHandle, bp, dpiB);
                        if (raw == null) return null;
                        // Only this path sets fitW/fitH. It is therefore the only case placed by
                        // anchor at an explicit size; every other case is fitted and centred by
                        // ComposeOnWhite.
                        fitW = aw; fitH = ah;
                    }
                }
                else if (_cmpKindB == "image")
                {
                    raw = _cmpImgB;
                    if (raw == null) return null;
                }
                else if (_cmpIsDxf)
                {
                    if (_cmpDxfVisualsB == null || _cmpDxfVisualsB.Count == 0) return null;
                    // DXF B is drawn into the A page frame (sizeW × sizeH), not into a frame of
                    // its own size.
                    raw = RenderVectorToBitmap(_cmpDxfVisualsB, sizeW, sizeH, pxW, pxH);
                    if (raw == null) return null;
                }
                else
                {
                    if (_cmpVecB == null || _cmpVecB.Count == 0) return null;
                    // Other vector B is rendered at its own aspect ratio, scaled to fit pxW×pxH,
                    // and is then fitted and centred again by ComposeOnWhite.
                    double vsf = Math.Min(pxW / Math.Max(1, _cmpVecBW), pxH / Math.Max(1, _cmpVecBH));
                    raw = RenderVectorToBitmap(_cmpVecB, _cmpVecBW, _cmpVecBH,
                        Math.Max(1, (int)Math.Round(_cmpVecBW * vsf)),
                        Math.Max(1, (int)Math.Round(_cmpVecBH * vsf)));
                    if (raw == null) return null;
                }
                var opt = _cmpOpt ?? CompareOptions.Default;
                double ofsx = double.IsNaN(offXPt) ? opt.OffsetX * ratio : offXPt * ratio;
                double ofsy = double.IsNaN(offYPt) ? opt.OffsetY * ratio : offYPt * ratio;
                if (fitW > 0 && fitH > 0)
                {
                    double dw, dh; AnchorOffset(opt.Anchor, sizeW, sizeH, fitW, fitH, out dw, out dh);
                    // AnchorOffset works in points. Its result and the B page size are converted
                    // to pixels with the same ratio as the offsets.
                    return ComposeOnWhiteAt(raw, pxW, pxH, dw * ratio + ofsx, dh * ratio + ofsy, fitW * ratio, fitH * ratio);
                }
                return ComposeOnWhite(raw, pxW, pxH, ofsx, ofsy);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Draws raw stretched into the given rectangle, regardless of raw's own pixel size. The
        /// width and height are clamped to at least 1.
        /// </summary>
        private static BitmapSource ComposeOnWhiteAt(BitmapSource raw, int pxW, int pxH, double dx, double dy, double w, double h)
        {
            var dv = new DrawingVisual();
            using (var c = dv.RenderOpen())
            {
                c.DrawRectangle(Brushes.White, null, new Rect(0, 0, pxW, pxH));
                c.DrawImage(raw, new Rect(dx, dy, Math.Max(1, w), Math.Max(1, h)));
            }
            var rbmp = new RenderTargetBitmap(pxW, pxH, MonitorDpi, MonitorDpi, PixelFormats.Pbgra32);
            rbmp.Render(dv); return rbmp;
        }

        /// <summary>
        /// Fits raw's pixel size into the canvas with one scale, centres it, then adds dx/dy. For
        /// example, a 1000×500 image into 800×800 gives sc = 0.8, a drawn size of 800×400 and a top
        /// edge at 200.
        /// </summary>
        private static BitmapSource ComposeOnWhite(BitmapSource raw, int pxW, int pxH, double dx, double dy)
        {
            var dv = new DrawingVisual();
            using (var c = dv.RenderOpen())
            {
                c.DrawRectangle(Brushes.White, null, new Rect(0, 0, pxW, pxH));
                double sc = Math.Min((double)pxW / raw.PixelWidth, (double)pxH / raw.PixelHeight);
                double w = raw.PixelWidth * sc, h = raw.PixelHeight * sc;
                c.DrawImage(raw, new Rect((pxW - w) * 0.5 + dx, (pxH - h) * 0.5 + dy, w, h));
            }
            var rbmp = new RenderTargetBitmap(pxW, pxH, MonitorDpi, MonitorDpi, PixelFormats.Pbgra32);
            rbmp.Render(dv); return rbmp;
        }

        /// <summary>
        /// 渲染 A 的整页画面（只读）：PDF 按页宽占 pxW 的分辨率直接渲染；图像与 DXF 铺到 pxW×pxH 的白底上。
        /// </summary>
        private BitmapSource RenderCrossA(int pi, int pxW, int pxH)
        {
            try
            {
                // The PDF path is used only while the page index is below _cmpCountA. Past that,
                // the image and DXF branches are tried instead.
                if (_openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded && pi < _cmpCountA)
                {
                    var aSz = _pdfManager.GetPageSizePt(pi);
                    double bw = aSz.w, bh = aSz.h;
                    if (bw <= 0 || bh <= 0) return null;
                    // The dpi is chosen so the page width fills pxW. The height follows the page's
                    // aspect ratio, so the result is not forced to pxH.
                    float dpiA = (float)Math.Max(12.0, 72.0 * pxW / bw);
                    return PdfNativeApi.RenderPageToBitmap(_pdfManager.DocHandle, pi, dpiA);
                }
                if (HasImageDocument)
                {
                    var raw = BgImage?.Source as BitmapSource;
                    if (raw == null) return null;
                    return ComposeOnWhite(raw, pxW, pxH, 0, 0);
                }
                if (IsDxfDocument && CanvasBorder != null)
                    return RenderVectorToBitmap(MainCanvas.AllVisuals.OfType<BaseVisual>().Where(v => !v.IsHidden).ToList(),
                        Math.Max(1, CanvasBorder.Width), Math.Max(1, CanvasBorder.Height), pxW, pxH);
                return null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 渲染 A 的「选区裁剪」版（只读）：只渲出选区那一块，输出 cropPt.Width*sc × cropPt.Height*sc 像素，叠到白底。
        /// cropPt 是页面空间里的区域；sc 是本次渲染的倍率。
        /// </summary>
        private BitmapSource RenderCropA(int pi, Rect cropPt, double sc)
            => RenderCropA(pi, cropPt, sc, IntPtr.Zero);

        /// <summary>
        /// The output size is the crop size in points times sc; for example, a 100×50 crop at sc 2
        /// gives 200×100 px. The pageHandle is passed to the native renderer, and the shorter
        /// overload passes IntPtr.Zero.
        /// </summary>
        private BitmapSource RenderCropA(int pi, Rect cropPt, double sc, IntPtr pageHandle)
        {
            int pxW = Math.Max(1, (int)Math.Round(cropPt.Width * sc));
            int pxH = Math.Max(1, (int)Math.Round(cropPt.Height * sc));
            try
            {
                if (_openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded && pi < _cmpCountA)
                {
                    var aSz = _pdfManager.GetPageSizePt(pi);
                    double w = aSz.w, h = aSz.h;
                    if (w <= 0 || h <= 0) return null;
                    // The whole page is laid out at w·sc × h·sc pixels, and only the window
                    // starting at the crop origin times sc is rendered.
                    return PdfNativeApi.RenderPageViewportToBitmap(_pdfManager.DocHandle, pi,
                        Math.Max(1, (int)Math.Round(w * sc)), Math.Max(1, (int)Math.Round(h * sc)),
                        new System.Windows.Int32Rect((int)Math.Round(cropPt.X * sc), (int)Math.Round(cropPt.Y * sc), pxW, pxH),
                        normalized: false, pageHandle: pageHandle);
                }
                if (HasImageDocument)
                {
                    // 图像底图：按整张底图铺到页面，再取选区那一块。
                    var src = BgImage?.Source as BitmapSource;
                    if (src == null) return null;
                    double aW, aH;
                    if (!TryGetComparePageSize(pi, out aW, out aH) || aW <= 0 || aH <= 0) return null;
                    double s = Math.Min(aW / src.PixelWidth, aH / src.PixelHeight);
                    if (!(s > 0)) return null;
                    // Places the background image with the same fit-and-centre rule, in page
                    // points. The drawing is then shifted by the crop origin so only the selected
                    // part lands inside the clipped output.
                    double ox = (aW - src.PixelWidth * s) / 2, oy = (aH - src.PixelHeight * s) / 2;
                    return DrawIntoCrop(pxW, pxH, dc => dc.DrawImage(src, new Rect(ox * sc - cropPt.X * sc, oy * sc - cropPt.Y * sc, src.PixelWidth * s * sc, src.PixelHeight * s * sc)));
                }
                if (IsDxfDocument && CanvasBorder != null)
                {
                    var aVisuals = MainCanvas.AllVisuals.OfType<BaseVisual>().Where(v => !v.IsHidden).ToList();
                    return DrawIntoCrop(pxW, pxH, dc =>
                    {
                        // The translate is pushed first, so visuals are scaled to output pixels
                        // and then moved so the crop origin lands at 0,0.
                        dc.PushTransform(new TranslateTransform(-cropPt.X * sc, -cropPt.Y * sc));
                        dc.PushTransform(new ScaleTransform(sc, sc));
                        DrawVisualsInto(dc, aVisuals);
                        dc.Pop(); dc.Pop();
                    });
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        private BitmapSource RenderCropB(int pi, Rect cropPt, double sc)
            => RenderCropB(pi, cropPt, sc, IntPtr.Zero);

        private BitmapSource RenderCropB(int pi, Rect cropPt, double sc, IntPtr pageHandle)
        {
            // The B page comes from MapB. When the caller already knows the B page,
            // RenderCropBOfPage bypasses that mapping.
            return RenderCropBCore(pi, MapB(pi), cropPt, sc, pageHandle);
        }

        /// <summary>
        /// 渲染 B 的「选区裁剪」版（只读），B 的页码由调用方直接给（顺序映射遇到 B 去掉尾页会越界，所以不走 MapB）。
        /// 这一页是否参与、落在哪张 B 页都由调用方决定。
        /// </summary>
        private BitmapSource RenderCropBOfPage(int pi, int bp, Rect cropPt, double sc, IntPtr pageHandle)
        {
            // A negative B page means this A page has no counterpart, so it yields null.
            if (bp < 0) return null;
            return RenderCropBCore(pi, bp, cropPt, sc, pageHandle);
        }

        /// <summary>
        /// Every B kind is placed inside the A page frame in points, and then the same crop window
        /// used for A is cut out. As a result, A and B crops of one region have the same pixel size
        /// and line up.
        /// </summary>
        private BitmapSource RenderCropBCore(int pi, int bp, Rect cropPt, double sc, IntPtr pageHandle)
        {
            double aW, aH;
            if (!TryGetComparePageSize(pi, out aW, out aH)) return null;
            if (!(aW > 0) || !(aH > 0)) return null;
            int pxW = Math.Max(1, (int)Math.Round(cropPt.Width * sc));
            int pxH = Math.Max(1, (int)Math.Round(cropPt.Height * sc));
            var opt = _cmpOpt ?? CompareOptions.Default;
            try
            {
                if (_cmpKindB == "pdf")
                {
                    if (_cmpDocB == null || !_cmpDocB.IsLoaded || _cmpCountB <= 0) return null;
                    if (bp < 0 || bp >= _cmpCountB) return null;
                    var bSz = _cmpDocB.GetPageSizePt(bp);
                    double bw = bSz.w, bh = bSz.h;  // 必须按 B 这页自己的尺寸算缩放 ratio，不能拿 A 那页的
                    if (bw <= 0 || bh <= 0) return null;
                    double ratio, ox, oy;
                    if (_cmpCross)
                    {
                        // Same-position mode fits the whole B page into A and centres it. For
                        // example, A 595×842 with B 842×595 gives ratio ≈ 0.7067, so B is drawn as
                        // 595×420.5 with oy ≈ 210.7 before offsets are added.
                        ratio = Math.Min(aW / bw, aH / bh);
                        ox = (aW - bw * ratio) / 2 + opt.OffsetX;
                        oy = (aH - bh * ratio) / 2 + opt.OffsetY;
                    }
                    else
                    {
                        // Otherwise B keeps its own size, and the anchor decides where it sits in
                        // A.
                        ratio = 1.0;
                        AnchorOffset(opt.Anchor, aW, aH, bw, bh, out double fox, out double foy);
                        ox = fox + opt.OffsetX;
                        oy = foy + opt.OffsetY;
                    }
                    // B is laid out at its placed size in pixels. The viewport is the crop origin
                    // relative to B's placed origin, so a crop left of or above B produces a
                    // negative window origin.
                    return PdfNativeApi.RenderPageViewportToBitmap(_cmpDocB.DocHandle, bp,
                        Math.Max(1, (int)Math.Round(bw * sc * ratio)), Math.Max(1, (int)Math.Round(bh * sc * ratio)),
                        new System.Windows.Int32Rect((int)Math.Round((cropPt.X - ox) * sc), (int)Math.Round((cropPt.Y - oy) * sc), pxW, pxH),
                        normalized: false, pageHandle: pageHandle);
                }
                if (_cmpKindB == "image")
                {
                    var src = _cmpImgB;
                    if (src == null) return null;
                    // Image B uses the same fit-and-centre rule inside the A frame, plus the
                    // option offsets, before the crop origin is subtracted.
                    var sB = Math.Min(aW / src.PixelWidth, aH / src.PixelHeight);
                    double ox = (aW - src.PixelWidth * sB) / 2 + opt.OffsetX;
                    double oy = (aH - src.PixelHeight * sB) / 2 + opt.OffsetY;
                    return DrawIntoCrop(pxW, pxH, dc =>
                        dc.DrawImage(src, new Rect(ox * sc - cropPt.X * sc, oy * sc - cropPt.Y * sc,
                            src.PixelWidth * sB * sc, src.PixelHeight * sB * sc)));
                }
                if (_cmpIsDxf)
                {
                    if (_cmpDxfVisualsB == null || _cmpDxfVisualsB.Count == 0) return null;
                    // DXF B drawing is handed to a CropBitmapRequest carrying the crop rectangle,
                    // the scale and the options.
                    return DrawIntoCrop(pxW, pxH, new CropBitmapRequest { cropPt = cropPt, Scale = sc, opt = opt, Owner = this }.DrawDxfOverlay);
                }
                if (_cmpVecB == null || _cmpVecB.Count == 0) return null;
                // Other vector B is fitted and centred inside the A frame. Its scale s and the
                // crop scale sc are combined into one zoom for the drawer.
                var s = Math.Min(aW / Math.Max(1, _cmpVecBW), aH / Math.Max(1, _cmpVecBH));
                double vox = (aW - _cmpVecBW * s) / 2 + opt.OffsetX;
                double voy = (aH - _cmpVecBH * s) / 2 + opt.OffsetY;
                double zoom = s * sc;
                return DrawIntoCrop(pxW, pxH, new TransformedVisualsDrawer { Scale = zoom, OriginX = vox, OriginY = voy, View = new CropBitmapRequest { cropPt = cropPt, Scale = sc, opt = opt, Owner = this } }.Draw);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 在「pxW×pxH」的白底画布上画一层内容，画布之外的部分裁掉。
        /// 调用方负责把坐标换算到 draw 回调里的输出坐标系。
        /// </summary>
        private static BitmapSource DrawIntoCrop(int pxW, int pxH, Action<DrawingContext> draw)
        {
            var dv = new DrawingVisual();
            using (var c = dv.RenderOpen())
            {
                c.DrawRectangle(Brushes.White, null, new Rect(0, 0, pxW, pxH));
                c.PushClip(new RectangleGeometry(new Rect(0, 0, pxW, pxH)));
                draw(c);
                c.Pop();
            }
            var bmp = new RenderTargetBitmap(pxW, pxH, MonitorDpi, MonitorDpi, PixelFormats.Pbgra32);
            bmp.Render(dv);
            return bmp;
        }

        /// <summary>
        /// Hidden and null visuals are skipped, and a visual that throws while rendering is
        /// ignored, so one bad visual cannot abort the whole layer.
        /// </summary>
        private static void DrawVisualsInto(DrawingContext dc, IEnumerable<BaseVisual> visuals)
        {
            foreach (var v in visuals)
            {
                if (v == null || v.IsHidden) continue;
                try
                {
                    v.Render();
                    var g = v.Drawing;
                    if (g != null) dc.DrawDrawing(g);
                }
                catch (Exception) { }
            }
        }

        private void CompareScanCrossPage(int pi)
        {
            // The core scan runs inside the render scope, and the using block disposes that scope
            // even if the scan throws.
            using (PdfNativeApi.StableRenderScope())
                CompareScanCrossPageCore(pi);
        }
    }
}
