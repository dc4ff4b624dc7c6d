/*
 * Implements OCR on the main window for the current document: whole-page and dragged-region
 * recognition, rendering of image and vector pages into bitmaps for the engine, reporting of
 * results, and red highlight boxes for OCR search hits on PDF pages. A region snip runs
 * ArmOcrSnip, then BeginOcrSnipBand, UpdateOcrSnipBand and FinishOcrSnipBand, which converts the
 * canvas rectangle to page points and hands it to TryOcrRegion. Non-PDF rendering goes through the
 * NonPdf dispatchers to TryRenderOcrVector or TryRenderOcrImage, and each fills an OcrPageRender
 * whose PtsPerPx maps output pixels back to points. The search highlights cache their boxes by
 * page, document epoch and needle in the _ocrSearch* fields. Region results are kept in the
 * _ocrRegion* fields so that a click on the status bar can reopen them.
 */
using Licensing;
using Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Turns the current text selection into a padded region in page points, or returns
        /// Rect.Empty with wholePage left true when there is no text model or the selection is
        /// missing or collapsed. Anchor and focus may come in either order, so NormalizeRange
        /// orders them first. The character boxes are unioned in canvas units, and the first box
        /// seeds the union.
        /// </summary>
        private Rect OcrSnipRegion(out bool wholePage)
        {
            wholePage = true;
            if (_txtModel == null || _txtSelAnchor < 0 || _txtSelFocus < 0 || _txtSelFocus == _txtSelAnchor)
                return Rect.Empty;
            _txtModel.NormalizeRange(_txtSelAnchor, _txtSelFocus, out var selStart, out var selEnd);
            if (selEnd <= selStart)
                return Rect.Empty;
            Rect union = Rect.Empty;
            foreach (Rect box in _txtModel.GetCharRects(selStart, selEnd))
                union = union.IsEmpty ? box : Rect.Union(union, box);
            if (union.IsEmpty)
                return Rect.Empty;
            wholePage = false;
            // Converts the selection's canvas bounds to points; OcrSnipCanvasRectToPt also adds a
            // 2-point margin on every side.
            return OcrSnipCanvasRectToPt(new Rect(union.X, union.Y, union.Width, union.Height));
        }

        /// <summary>
        /// Gate that runs before any recognition. It returns true only when the document type is
        /// one OCR can read and at least one engine is available; otherwise it shows a warning or
        /// opens the engine-pack dialog flagged as "unavailable".
        /// </summary>
        private bool EnsureOcrReady()
        {
            if (!IsOcrSourceDocument)
            {
                UiMessageBox.Show(this, Localizer.T("请先打开一份文档（PDF / 图片 / 图纸）。"), Localizer.T("识别文字 (OCR)"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (!OcrHost.AnyAvailable)
            {
                ShowOcrPackDialog(true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Refreshes the plugin status first so that the status bar reflects the engine state
        /// behind the failure; an empty error falls back to a generic "no text recognized" message.
        /// </summary>
        private void ShowOcrError(string err)
        {
            UpdateOcrPluginStatus();
            UiMessageBox.Show(this, string.IsNullOrEmpty(err) ? Localizer.T("没有识别到文字。") : err,
                Localizer.T("识别文字 (OCR)"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Cleans the recognized text and, when only noise remains, reports that through the status
        /// bar for a region or a message box for a whole page. Otherwise the text is copied to the
        /// clipboard. A region result is stored for a later status-bar click, while a whole-page
        /// result opens a modal preview dialog.
        /// </summary>
        private void ReportOcr(OcrPageShot shot, bool fromRegion, long elapsedMs, int ocrPage, string ocrFile, bool ocrHadTextModel)
        {
            string text = OcrTextCleaner.Clean(shot.Text.Text);
            if (OcrTextCleaner.IsNoiseOnly(text))
            {
                if (fromRegion)
                    ShowOcrRegionNotice(Localizer.T("未识别到有效文字。"));
                else
                    ShowOcrError(Localizer.T("未识别到有效文字。"));
                return;
            }
            bool copied = false;
            // Clipboard.SetText can throw when another process holds the clipboard; the failure
            // only leaves copied false, and the preview dialog is told so.
            try { Clipboard.SetText(text); copied = true; } catch { }
            if (fromRegion)
            {
                RememberOcrRegionResult(text, elapsedMs, copied, shot.Text != null ? shot.Text.Engine : null, ocrPage, ocrFile, ocrHadTextModel);
                // The format caveat is put before whatever the status label shows at that point,
                // separated by an ideographic space, and the label is made clickable.
                if (_ocrFormatNote != null && LblStatusSel != null)
                    SetOcrStatusText(_ocrFormatNote + "　" + LblStatusSel.Text, true);
                return;
            }
            if (_ocrFormatNote != null)
                SetOcrStatusText(_ocrFormatNote, false);
            // _currentPage is zero-based, while the dialog shows a one-based page number.
            int pageOneBased = _currentPage + 1;
            var dlg = new OcrPreviewDialog(text, elapsedMs, copied, GetCurrentTextModel() != null, pageOneBased,
                _openedFilePath, OcrSuggestedFileName(false), true, OcrDialogTitle(false),
                shot.Text != null ? shot.Text.Engine : null) { Owner = this };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Returns the open file's name without extension, for example "plan" for a path ending in
        /// "plan.dxf". It returns null when no file is open, when the name is empty, or when the
        /// path call throws.
        /// </summary>
        private string OcrDocNameNoExt()
        {
            try
            {
                if (string.IsNullOrEmpty(_openedFilePath)) return null;
                string n = System.IO.Path.GetFileNameWithoutExtension(_openedFilePath);
                return string.IsNullOrEmpty(n) ? null : n;
            }
            catch { return null; }
        }

        /// <summary>
        /// Suggests a save name for the OCR text. PDFs always carry the one-based page, so page
        /// index 2 gives "plan_OCR_p3.txt" for both a region and a whole page. DXF files
        /// distinguish "_region" from "_whole", and other types use "_region" or plain "_OCR". It
        /// returns null when there is no file name.
        /// </summary>
        private string OcrSuggestedFileName(bool region)
        {
            string stem = OcrDocNameNoExt();
            if (stem == null) return null;
            if (HasPdfDocument)
                return stem + "_OCR_p" + (_currentPage + 1) + ".txt";
            if (IsDxfDocument)
                return stem + (region ? "_OCR_region.txt" : "_OCR_whole.txt");
            return stem + (region ? "_OCR_region.txt" : "_OCR.txt");
        }

        /// <summary>
        /// Without a file name the title is the generic OCR caption; otherwise the file stem is
        /// added, with a marker for a region or, for DXF, the whole drawing.
        /// </summary>
        private string OcrDialogTitle(bool region)
        {
            string stem = OcrDocNameNoExt();
            if (stem == null) return Localizer.T("识别文字 (OCR)");
            string t = Localizer.Tf("OCR 结果 - {0}", stem);
            if (region)
                t += Localizer.T("（框选）");
            else if (IsDxfDocument)
                t += Localizer.T("（整张图纸）");
            return t;
        }

        private void BtnOcrPack_Click(object sender, RoutedEventArgs e) => ShowOcrPackDialog(false);

        /// <summary>
        /// Refreshes the plugin status after the modal dialog closes, so that the status bar
        /// matches whatever engine state the dialog leaves behind.
        /// </summary>
        private void ShowOcrPackDialog(bool becauseUnavailable)
        {
            var dlg = new OcrPackDialog(this, becauseUnavailable);
            dlg.ShowDialog();
            UpdateOcrPluginStatus();
        }

        /// <summary>
        /// Recomputes the one-line format caveat shown with results. A multi-frame image takes
        /// precedence, since only frame 1 is recognized; the next case is an SVG with embedded
        /// &lt;image&gt; bitmaps, which are neither drawn nor recognized. Any other document clears
        /// the note.
        /// </summary>
        private void NoteOcrFormatCaveats()
        {
            _ocrFormatNote = null;
            if (HasImageDocument && _imgFrameCount > 1)
            {
                _ocrFormatNote = Localizer.Tf("这个 TIFF 共 {0} 帧，只识别第 1 帧。", _imgFrameCount);
                return;
            }
            if (IsSvgDocument && _svgModel != null && _svgModel.Images.Count > 0)
                _ocrFormatNote = Localizer.T("SVG 内嵌位图（<image>）不绘制、也不参与识别。");
        }

        /// <summary>
        /// Whole-page rendering for DXF and image documents; Rect.Empty tells each renderer to use
        /// the full area. Other types fail with an "unsupported" message.
        /// </summary>
        private bool TryRenderOcrWholePageNonPdf(out OcrPageRender r, out string err)
        {
            r = null;
            err = null;
            if (IsDxfDocument)
                return TryRenderOcrVector(System.Windows.Rect.Empty, out r, out err);
            if (HasImageDocument)
                return TryRenderOcrImage(System.Windows.Rect.Empty, out r, out err);
            err = Localizer.T("当前文档暂不支持识别。");
            return false;
        }

        /// <summary>
        /// Same dispatch as the whole-page variant, but it passes the region in points through; an
        /// empty or non-positive region still renders the full area.
        /// </summary>
        private bool TryRenderOcrRegionNonPdf(Rect regionPt, out OcrPageRender r, out string err)
        {
            r = null;
            err = null;
            if (IsDxfDocument)
                return TryRenderOcrVector(regionPt, out r, out err);
            if (HasImageDocument)
                return TryRenderOcrImage(regionPt, out r, out err);
            err = Localizer.T("当前文档暂不支持识别。");
            return false;
        }

        /// <summary>
        /// Renders the displayed bitmap, or a crop of it, for OCR. worldPerDip is the number of
        /// points per source pixel, the inverse of OcrUnitsPerPoint clamped away from zero. For
        /// example, 2 units per point gives 0.5, so a 2000×1000 px image spans 1000×500 pt.
        /// </summary>
        private bool TryRenderOcrImage(Rect regionPt, out OcrPageRender r, out string err)
        {
            r = null;
            err = null;
            if (!(BgImage.Source is BitmapSource src) || src.PixelWidth < 1 || src.PixelHeight < 1)
            {
                err = Localizer.T("这一页渲染不出来");
                return false;
            }
            double ptsPerPx = Math.Max(1e-6, OcrUnitsPerPoint(_currentPage));
            double worldPerDip = 1.0 / ptsPerPx;
            double areaWPt = src.PixelWidth * worldPerDip;
            double areaHPt = src.PixelHeight * worldPerDip;

            Int32Rect crop;
            if (regionPt.IsEmpty || regionPt.Width <= 0 || regionPt.Height <= 0)
            {
                crop = new Int32Rect(0, 0, src.PixelWidth, src.PixelHeight);
            }
            else
            {
                // Converts the region from points to source pixels, using floor and ceiling so
                // that partly covered pixels are included. For example, X = 10.3 pt at 0.5 pt/px
                // gives x0 = 20. The result is clamped to the image, and a crop under 4 px on
                // either side is rejected.
                int x0 = (int)Math.Floor(regionPt.X / worldPerDip);
                int y0 = (int)Math.Floor(regionPt.Y / worldPerDip);
                int x1 = (int)Math.Ceiling(regionPt.Right / worldPerDip);
                int y1 = (int)Math.Ceiling(regionPt.Bottom / worldPerDip);
                x0 = Math.Max(0, Math.Min(src.PixelWidth, x0));
                x1 = Math.Max(0, Math.Min(src.PixelWidth, x1));
                y0 = Math.Max(0, Math.Min(src.PixelHeight, y0));
                y1 = Math.Max(0, Math.Min(src.PixelHeight, y1));
                if (x1 - x0 < 4 || y1 - y0 < 4)
                {
                    err = Localizer.T("框选的区域太小，没有可识别的文字");
                    return false;
                }
                crop = new Int32Rect(x0, y0, x1 - x0, y1 - y0);
            }

            // DpiForPage returns a dpi cap for the crop's size in points, and f scales the output
            // down by cap/MonitorDpi but never above 1, so a crop is never upscaled. A cap of half
            // MonitorDpi gives f = 0.5, which renders a 1000×800 crop at 500×400.
            int cap = DpiCalculator.DpiForPage(crop.Width * worldPerDip, crop.Height * worldPerDip);
            double f = Math.Min(1.0, cap / MonitorDpi);
            int outW = Math.Max(1, (int)Math.Round(crop.Width * f));
            int outH = Math.Max(1, (int)Math.Round(crop.Height * f));

            BitmapSource bmp;
            try { bmp = RenderBitmapSource(src, crop, outW, outH); }
            catch (Exception ex) { err = ex.Message; return false; }
            if (bmp == null)
            {
                err = Localizer.T("这块区域渲染不出来");
                return false;
            }
            // WidthPt and HeightPt describe the whole image rather than the crop, and PtsPerPx is
            // the number of points per output pixel after the downscale f.
            r = new OcrPageRender
            {
                Bitmap = bmp,
                WidthPt = areaWPt,
                HeightPt = areaHPt,
                PtsPerPx = f > 0 ? worldPerDip / f : worldPerDip,
                Page = _currentPage
            };
            return true;
        }

        /// <summary>
        /// Crops only when the rectangle differs from the full image, then draws onto a white
        /// background so that transparent pixels become white instead of the render target's
        /// transparent black. The image is stretched to outW×outH. The result is frozen, so it can
        /// be read from other threads.
        /// </summary>
        private static BitmapSource RenderBitmapSource(BitmapSource src, Int32Rect crop, int outW, int outH)
        {
            BitmapSource piece = src;
            if (crop.X != 0 || crop.Y != 0 || crop.Width != src.PixelWidth || crop.Height != src.PixelHeight)
                piece = new CroppedBitmap(src, crop);
            if (piece.CanFreeze) piece.Freeze();

            var rtb = new RenderTargetBitmap(outW, outH, MonitorDpi, MonitorDpi, PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (var ctx = dv.RenderOpen())
            {
                ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, outW, outH));
                ctx.DrawImage(piece, new Rect(0, 0, outW, outH));
            }
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Renders the DXF canvas content for OCR, treating canvas units as points. The !(x &gt; 1)
        /// tests also reject NaN, which is what an unset WPF Width holds.
        /// </summary>
        private bool TryRenderOcrVector(Rect regionPt, out OcrPageRender r, out string err)
        {
            r = null;
            err = null;
            double areaWPt = CanvasBorder.Width;
            double areaHPt = CanvasBorder.Height;
            if (!(areaWPt > 1.0) || !(areaHPt > 1.0))
            {
                err = Localizer.T("这一页尺寸取不到");
                return false;
            }
            bool whole = regionPt.IsEmpty || regionPt.Width <= 0 || regionPt.Height <= 0;
            // A region is clipped to the page; when there is no overlap, Intersect yields Empty,
            // which the next check rejects.
            Rect area = whole ? new Rect(0, 0, areaWPt, areaHPt) : Rect.Intersect(new Rect(0, 0, areaWPt, areaHPt), regionPt);
            if (area.IsEmpty || area.Width < 1 || area.Height < 1)
            {
                err = Localizer.T("框选的区域太小，没有可识别的文字");
                return false;
            }
            // A whole page uses OcrRenderDpi as its ceiling and a region uses 320 dpi; the smaller
            // of that and the size-based cap, with a floor of 1, is divided by 72 to get pixels
            // per point. For example, 320 dpi gives about 4.44 px/pt, so a 100×50 pt region
            // becomes 444×222 px.
            float fallback = whole ? OcrRenderDpi : 320f;
            int cap = DpiCalculator.DpiForPage(area.Width, area.Height);
            double pxPerUnit = Math.Max(1.0, Math.Min(fallback, cap)) / 72.0;
            int outW = Math.Max(1, (int)Math.Round(area.Width * pxPerUnit));
            int outH = Math.Max(1, (int)Math.Round(area.Height * pxPerUnit));
            BitmapSource bmp;
            try { bmp = RenderVectorDocContent(area, outW, outH, pxPerUnit); }
            catch (Exception ex) { err = ex.Message; return false; }
            if (bmp == null)
            {
                err = Localizer.T("这块区域渲染不出来");
                return false;
            }
            // PtsPerPx is 72 divided by the chosen dpi, while WidthPt and HeightPt remain the full
            // canvas size.
            r = new OcrPageRender { Bitmap = bmp, WidthPt = areaWPt, HeightPt = areaHPt, PtsPerPx = 1.0 / pxPerUnit, Page = _currentPage };
            return true;
        }

        /// <summary>
        /// Draws every visible content visual except pasted images into a bitmap of the given area.
        /// Selected visuals are deselected and re-rendered first so that selection styling stays
        /// out of the OCR image. The finally block reselects them even if drawing throws.
        /// </summary>
        private BitmapSource RenderVectorDocContent(Rect areaPt, int outW, int outH, double pxPerUnit)
        {
            var rtb = new RenderTargetBitmap(outW, outH, MonitorDpi, MonitorDpi, PixelFormats.Pbgra32);
            var content = MainCanvas.AllVisuals.OfType<BaseVisual>()
                .Where(DelegateCache.Instance.IsVisibleContent)
                .Where(DelegateCache.Instance.IsNotPastedImage)
                .ToList();
            var notPrinted = new List<BaseVisual>();
            try
            {
                foreach (var v in content)
                {
                    if (v.IsSelected) { v.IsSelected = false; v.Render(); notPrinted.Add(v); }
                }
                var dv = new DrawingVisual();
                using (var ctx = dv.RenderOpen())
                {
                    ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, outW, outH));
                    // Transforms pushed later apply to content first, so coordinates are shifted
                    // by the area origin and then scaled. For example, with X = 100 and 4 px/pt, x
                    // = 150 maps to 200 px.
                    ctx.PushTransform(new ScaleTransform(pxPerUnit, pxPerUnit));
                    ctx.PushTransform(new TranslateTransform(-areaPt.X, -areaPt.Y));
                    foreach (var v in content)
                    {
                        var dg = v.Drawing;
                        if (dg != null) ctx.DrawDrawing(dg);
                    }
                    // The two Pops undo the scale and the translate pushed above.
                    ctx.Pop();
                    ctx.Pop();
                }
                rtb.Render(dv);
            }
            finally
            {
                foreach (var v in notPrinted) { v.IsSelected = true; v.Render(); }
            }
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Always clears the old OCR boxes, and returns with none when there is no layer, the
        /// needle is empty, a text search is still running, no PDF is loaded, or no engine exists.
        /// The cache key is page, document epoch and needle compared ordinally, so a change in
        /// letter case also starts a new recognition. The cached boxes are drawn right away; they
        /// may be empty while a background job is pending.
        /// </summary>
        internal void ShowOcrSearchHighlightsOnCurrentPage()
        {
            ClearOcrSearchHighlights();
            if (TextHighlightLayer == null) return;
            if (_searchNeedle.Length == 0 || _searchRunning) return;
            if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded) return;
            if (!OcrHost.AnyAvailable) return;

            int epoch = _pdfManager.DocumentEpoch;
            if (_ocrSearchPage != _currentPage || _ocrSearchEpoch != epoch ||
                !string.Equals(_ocrSearchFor, _searchNeedle, StringComparison.Ordinal))
            {
                _ocrSearchPage = _currentPage;
                _ocrSearchEpoch = epoch;
                _ocrSearchFor = _searchNeedle;
                _ocrSearchBoxes.Clear();
                StartOcrSearchRecognize(epoch);
            }
            DrawOcrSearchBoxes();
        }

        /// <summary>
        /// Each call takes a new generation number and stores it in the job, then cancels any
        /// earlier job's token. When _ocrShot already covers this page, the boxes are filled
        /// synchronously. Otherwise the page is rendered on the UI thread under a wait cursor, and
        /// only the job's Run goes to the thread pool.
        /// </summary>
        private void StartOcrSearchRecognize(int epoch)
        {
            var job = new OcrSearchJob();
            job.Owner = this;
            job.Epoch = epoch;
            int gen = ++_ocrSearchGen;
            job.gen = gen;
            CancelOcrSearchWork();

            if (OcrShotReady(_currentPage))
            {
                FillOcrSearchBoxes(_ocrShot, _searchNeedle);
                return;
            }

            job.Manager = _pdfManager;
            job.PageIndex = _currentPage;
            job.needle = _searchNeedle;
            job.Cancellation = new CancellationTokenSource();
            _ocrSearchCts = job.Cancellation;
            bool ok;
            Mouse.OverrideCursor = Cursors.Wait;
            try { ok = OcrPageRunner.TryPageRender(job.Manager.DocHandle, job.PageIndex, OcrRenderDpi, out job.Render3, out _) && job.Render3 != null; }
            finally { Mouse.OverrideCursor = null; }
            // Setting the page to -1 stops the cache key from matching, so the next call retries
            // the render instead of keeping an empty result.
            if (!ok) { _ocrSearchPage = -1; return; }

            _ocrSearchPending = true;
            Task.Run(new Action(job.Run));
        }

        /// <summary>
        /// Collects the boxes, in page points, that FindBoxes reports for the needle and drops
        /// empty ones. The hit label shows the OCR count only when the text layer found nothing, so
        /// that a text-hit count is not overwritten.
        /// </summary>
        private void FillOcrSearchBoxes(OcrPageShot shot, string needle)
        {
            _ocrSearchBoxes.Clear();
            if (shot == null) return;
            foreach (Rect ptRect in OcrPageRunner.FindBoxes(shot, needle))
                if (!ptRect.IsEmpty) _ocrSearchBoxes.Add(ptRect);
            if (_ocrSearchBoxes.Count > 0 && _searchHits.Count == 0)
                SetSearchHitLabel(Localizer.Tf("图像文字命中 {0} 处", _ocrSearchBoxes.Count));
        }

        /// <summary>
        /// The deferred "no result" flag is cleared before the other checks, so the message appears
        /// at most once per deferral. It is shown only when search mode is still on, there are no
        /// text hits, and the needle is unchanged.
        /// </summary>
        private void ShowDeferredNoResultIfNeeded(string needle)
        {
            if (!_searchDeferredNoResult) return;
            _searchDeferredNoResult = false;
            if (!_searchMode || _searchHits.Count > 0) return;
            if (!string.Equals(needle, _searchNeedle, StringComparison.Ordinal)) return;
            UpdateSearchLabel();
            UiMessageBox.Show(this, "没有找到匹配的文本内容。", "搜索", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Converts each box from points to canvas units with OcrUnitsPerPoint, using 1 when that
        /// value is not positive or is NaN, and keeps at least 1 unit of size so that tiny hits
        /// stay visible. Each rectangle is recorded in _ocrSearchHi so that clearing removes only
        /// these.
        /// </summary>
        private void DrawOcrSearchBoxes()
        {
            if (_ocrSearchBoxes.Count == 0) return;
            double pu = OcrUnitsPerPoint(_currentPage);
            if (!(pu > 0)) pu = 1.0;
            foreach (Rect ptRect in _ocrSearchBoxes)
            {
                var rect = new Rectangle
                {
                    Width = Math.Max(1.0, ptRect.Width * pu),
                    Height = Math.Max(1.0, ptRect.Height * pu),
                    Stroke = new SolidColorBrush(Color.FromArgb(224, 217, 27, 27)),
                    StrokeThickness = FillRuleThickPt,
                    Fill = new SolidColorBrush(Color.FromArgb(51, 255, 59, 48)),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(rect, ptRect.X * pu);
                Canvas.SetTop(rect, ptRect.Y * pu);
                TextHighlightLayer.Children.Add(rect);
                _ocrSearchHi.Add(rect);
            }
        }

        /// <summary>
        /// Detaches the token source before cancelling it, so any later call sees no pending work.
        /// Cancel on a disposed source throws, and that exception is swallowed.
        /// </summary>
        private void CancelOcrSearchWork()
        {
            _ocrSearchPending = false;
            var cts = _ocrSearchCts;
            _ocrSearchCts = null;
            try { cts?.Cancel(); } catch { }
        }

        private void ClearOcrSearchHighlights()
        {
            if (TextHighlightLayer == null || _ocrSearchHi.Count == 0) return;
            foreach (Rectangle r in _ocrSearchHi)
                TextHighlightLayer.Children.Remove(r);
            _ocrSearchHi.Clear();
        }

        /// <summary>
        /// Invalidates all OCR search state. The bumped generation differs from the one stored in
        /// any running job, and a page of -1 never equals _currentPage, so the next highlight call
        /// starts fresh.
        /// </summary>
        private void ResetOcrSearchState()
        {
            _ocrSearchGen++;
            _searchDeferredNoResult = false;
            CancelOcrSearchWork();
            ClearOcrSearchHighlights();
            _ocrSearchBoxes.Clear();
            _ocrSearchPage = -1;
            _ocrSearchEpoch = -1;
            _ocrSearchFor = "";
        }

        /// <summary>
        /// The button toggles the snip mode: clicking while armed cancels it, and clicking
        /// otherwise arms it.
        /// </summary>
        private void BtnOcrSnip_Click(object sender, RoutedEventArgs e)
        {
            if (_ocrSnipArmed)
            {
                DisarmOcrSnip();
                SetOcrStatusText(Localizer.T("已取消框选。"), false);
                return;
            }
            ArmOcrSnip();
        }

        /// <summary>
        /// Switches back to the paginated view first, because the snip works on the page canvas,
        /// then checks that OCR is ready and not busy. The global hook is installed once, and the
        /// armed state waits for a mouse-down on the viewport.
        /// </summary>
        internal void ArmOcrSnip()
        {
            EnsureMarkdownPaginated("已切回分页视图：框选识别在分页画布上完成。");
            if (!EnsureOcrReady()) return;
            if (_ocrBusy) return;
            EnsureOcrSnipGlobalHook();
            _ocrSnipArmed = true;
            if (ViewportBorder != null)
                ViewportBorder.Cursor = Cursors.Cross;
            SetOcrStatusText(Localizer.T("拖框选择要识别的区域（Esc 取消）"), false);
        }

        /// <summary>
        /// Covers both the armed and the dragging states and releases the viewport's capture and
        /// cursor. The status link is made non-clickable only when a snip was actually active, so a
        /// call with nothing armed leaves a stored result clickable.
        /// </summary>
        internal void DisarmOcrSnip()
        {
            bool was = _ocrSnipArmed || _ocrSnipBand;
            _ocrSnipArmed = false;
            _ocrSnipBand = false;
            if (_ocrSnipRect != null) _ocrSnipRect.Visibility = Visibility.Collapsed;
            if (ViewportBorder != null)
            {
                ViewportBorder.ReleaseMouseCapture();
                ViewportBorder.Cursor = null;
            }
            if (was) _ocrStatusClickable = false;
        }

        internal void AbortOcrSnipBand()
        {
            DisarmOcrSnip();
            SetOcrStatusText(Localizer.T("已取消框选。"), false);
        }

        /// <summary>
        /// Moves from the armed state to the dragging state, starts a zero-size band at the press
        /// point, and captures the mouse so that moves and the release outside the viewport still
        /// arrive.
        /// </summary>
        private void BeginOcrSnipBand(Point pt)
        {
            EnsureOcrSnipLayer();
            _ocrSnipArmed = false;
            _ocrSnipBand = true;
            _ocrSnipStart = pt;
            if (_ocrSnipRect != null)
            {
                Canvas.SetLeft(_ocrSnipRect, pt.X);
                Canvas.SetTop(_ocrSnipRect, pt.Y);
                _ocrSnipRect.Width = 0;
                _ocrSnipRect.Height = 0;
                _ocrSnipRect.Visibility = Visibility.Visible;
            }
            if (ViewportBorder != null)
                ViewportBorder.CaptureMouse();
        }

        /// <summary>
        /// Normalizes the band against the start point so that a drag in any direction gives a
        /// positive width and height.
        /// </summary>
        private void UpdateOcrSnipBand(Point pt)
        {
            if (_ocrSnipRect == null) return;
            double x0 = Math.Min(_ocrSnipStart.X, pt.X), y0 = Math.Min(_ocrSnipStart.Y, pt.Y);
            double x1 = Math.Max(_ocrSnipStart.X, pt.X), y1 = Math.Max(_ocrSnipStart.Y, pt.Y);
            Canvas.SetLeft(_ocrSnipRect, x0);
            Canvas.SetTop(_ocrSnipRect, y0);
            _ocrSnipRect.Width = x1 - x0;
            _ocrSnipRect.Height = y1 - y0;
        }

        /// <summary>
        /// new Rect(Point, Point) orders the corners itself. A band under 8 canvas units on either
        /// side counts as an accidental click and is dropped with a notice.
        /// </summary>
        private void FinishOcrSnipBand(Point end)
        {
            _ocrSnipBand = false;
            if (_ocrSnipRect != null) _ocrSnipRect.Visibility = Visibility.Collapsed;
            if (ViewportBorder != null)
            {
                ViewportBorder.ReleaseMouseCapture();
                ViewportBorder.Cursor = null;
            }
            Rect canvasRect = new Rect(_ocrSnipStart, end);
            if (canvasRect.Width < 8 || canvasRect.Height < 8)
            {
                SetOcrStatusText(Localizer.T("选择区域太小，已取消。"), false);
                return;
            }
            Rect ptRect = OcrSnipCanvasRectToPt(canvasRect);
            TryOcrRegion(ptRect);
        }

        /// <summary>
        /// Divides by units per point and pads 2 pt on each side so that glyph edges at the border
        /// are kept. For example, with pu = 2, the canvas rect (100, 40, 60, 20) becomes (48, 18,
        /// 34, 14).
        /// </summary>
        internal Rect OcrSnipCanvasRectToPt(Rect canvasRect)
        {
            double pu = OcrUnitsPerPoint(_currentPage);
            if (!(pu > 0)) pu = 1.0;
            return new Rect(canvasRect.X / pu - 2, canvasRect.Y / pu - 2,
                canvasRect.Width / pu + 4, canvasRect.Height / pu + 4);
        }

        /// <summary>
        /// Rebuilds the overlay when it is missing or has been detached from the tree. A span of 99
        /// covers every row and column, because Grid clamps spans to its actual size. The overlay
        /// is not hit-testable, so the band never steals mouse input.
        /// </summary>
        private void EnsureOcrSnipLayer()
        {
            if (_ocrSnipLayer != null && _ocrSnipLayer.Parent != null && _ocrSnipRect != null) return;
            var grid = PageGrid;
            if (grid == null) return;
            _ocrSnipLayer = new Canvas { IsHitTestVisible = false };
            Grid.SetRowSpan(_ocrSnipLayer, 99);
            Grid.SetColumnSpan(_ocrSnipLayer, 99);
            grid.Children.Add(_ocrSnipLayer);
            _ocrSnipRect = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06)),
                StrokeThickness = 1.2,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                Fill = new SolidColorBrush(Color.FromArgb((byte)MbiOffRegionSize, 0xD9, 0x77, 0x06)),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            _ocrSnipLayer.Children.Add(_ocrSnipRect);
        }

        /// <summary>
        /// Registered once with handledEventsToo, so a press anywhere outside the viewport disarms
        /// the snip even when a control handles it. Presses on the snip button are excluded:
        /// PreviewMouseDown runs before Click, and disarming there would make the click handler arm
        /// the snip again.
        /// </summary>
        private void EnsureOcrSnipGlobalHook()
        {
            if (_ocrSnipGlobalWired) return;
            _ocrSnipGlobalWired = true;
            AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((s, e) =>
            {
                if (!_ocrSnipArmed) return;
                if (ViewportBorder != null && ViewportBorder.IsMouseOver) return;
                if (IsUnderButton(e.OriginalSource, BtnOcrSnip)) return;
                DisarmOcrSnip();
            }), true /* handledEventsToo */);
        }

        /// <summary>
        /// Walks up from the click source; Visual and Visual3D nodes use the visual parent, while
        /// content elements such as a Run, which have no visual parent, use the logical parent.
        /// </summary>
        private static bool IsUnderButton(object source, System.Windows.Controls.Button target)
        {
            if (target == null || !(source is DependencyObject d)) return false;
            while (d != null)
            {
                if (ReferenceEquals(d, target)) return true;
                d = (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : System.Windows.LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>
        /// Replaces the stored region result with the message, a zero time and a not-copied flag,
        /// so that clicking the status bar shows the message in the preview dialog.
        /// </summary>
        internal void ShowOcrRegionNotice(string err)
        {
            string text = string.IsNullOrEmpty(err) ? Localizer.T("未识别到有效文字。") : err;
            _ocrRegionText = text;
            _ocrRegionEngine = null;
            _ocrRegionMs = 0;
            _ocrRegionCopied = false;
            UpdateOcrPluginStatus();
            SetOcrStatusText(Localizer.Tf("识别失败：{0}", text), true);
        }

        /// <summary>
        /// _ocrStatusText keeps a snapshot of the label text so that the click handler can tell
        /// when other code has since overwritten the label.
        /// </summary>
        private void SetOcrStatusText(string text, bool clickable)
        {
            if (LblStatusSel == null) return;
            LblStatusSel.Text = text ?? "";
            _ocrStatusText = LblStatusSel.Text;
            _ocrStatusClickable = clickable;
            LblStatusSel.Cursor = clickable ? Cursors.Hand : null;
            if (clickable) EnsureOcrStatusHintWired();
        }

        /// <summary>
        /// Wired once. When the label has changed since the last OCR status, a click only turns off
        /// the clickable state. The suggested file name comes from the stored region file and page
        /// rather than the current view.
        /// </summary>
        private void EnsureOcrStatusHintWired()
        {
            if (_ocrStatusWired || LblStatusSel == null) return;
            _ocrStatusWired = true;
            LblStatusSel.MouseLeftButtonUp += (s, e) =>
            {
                if (!_ocrStatusClickable || _ocrRegionText == null) return;
                if (LblStatusSel.Text != _ocrStatusText) { _ocrStatusClickable = false; return; }
                string stem = _ocrRegionFile != null ? System.IO.Path.GetFileNameWithoutExtension(_ocrRegionFile) : null;
                string suggested = stem == null ? null :
                    (HasPdfDocument ? stem + "_OCR_p" + (_ocrRegionPage + 1) + ".txt" : stem + "_OCR_region.txt");
                var dlg = new OcrPreviewDialog(_ocrRegionText, _ocrRegionMs, _ocrRegionCopied,
                    _ocrRegionHadTextModel, _ocrRegionPage + 1, _ocrRegionFile, suggested, false,
                    OcrDialogTitle(true), _ocrRegionEngine) { Owner = this };
                dlg.ShowDialog();
            };
        }
    }
}
