/*
 * Runs text recognition on the current page or on a region of it. Rendering happens on the UI
 * thread, recognition runs on a background task, and the result is posted back through the
 * Dispatcher. The counter _ocrGen, together with the PDF manager's DocumentEpoch or a captured
 * document reference for non-PDF sources, decides whether a reply still applies. Cancel and reset
 * both increment the counter, so late replies do nothing. Whole-page results are cached per page
 * and epoch and reused without recognizing again. _ocrBusy allows only one recognition at a time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// The generation must match. With a captured manager, the live manager must be that same
        /// instance with the same epoch. Without one, the document reference captured when
        /// recognition started must still equal the current _ocrDocRef.
        /// </summary>
        internal bool OcrReplyStillCurrent(int gen, PdfElementManager mgr, int ep)
        {
            if (gen != _ocrGen) return false;
            if (mgr != null)
                return ReferenceEquals(mgr, _pdfManager) && _pdfManager != null && _pdfManager.DocumentEpoch == ep;
            object docRef = _ocrDocRef;
            return docRef != null && _ocrReplyDocRef == docRef;
        }

        /// <summary>
        /// The cached shot counts only for the same page and the current document epoch.
        /// </summary>
        private bool OcrShotReady(int pi)
        {
            return _ocrShot != null && _ocrShotPage == pi && _pdfManager != null && _ocrShotEpoch == _pdfManager.DocumentEpoch;
        }

        /// <summary>
        /// Cancels work, disarms snipping, clears the cache with -1 markers and increments the
        /// generation so that no older reply can apply.
        /// </summary>
        internal void ResetOcrDocumentState()
        {
            CancelOcrWork();
            DisarmOcrSnip();
            _ocrShot = null;
            _ocrShotPage = -1;
            _ocrShotEpoch = -1;
            _ocrGen++;
            ResetOcrSearchState();
        }

        /// <summary>
        /// The token source is removed from the field before it is cancelled, so a repeated call
        /// does nothing to it. Exceptions from Cancel are ignored. Incrementing the generation
        /// makes a reply from the cancelled task be ignored even if it still finishes.
        /// </summary>
        internal void CancelOcrWork()
        {
            var cts = _ocrCts;
            _ocrCts = null;
            if (cts != null)
            {
                try { cts.Cancel(); }
                catch { }
            }
            _ocrGen++;
            _ocrBusy = false;
            Mouse.OverrideCursor = null;
        }

        internal bool IsOcrSourceDocument
        {
            get { return HasPdfDocument || IsDxfDocument || HasImageDocument; }
        }

        internal double OcrUnitsPerPoint(int page)
        {
            // The value from the watermark page geometry is used only when it is positive.
            // Otherwise RedactUnitsPerPoint is returned.
            if (WatermarkPageGeometry(page, out double width, out double height, out double unitsPerPoint) && unitsPerPoint > 0)
                return unitsPerPoint;
            return RedactUnitsPerPoint;
        }

        private void BtnOcrPage_Click(object sender, RoutedEventArgs e)
        {
            EnsureMarkdownPaginated("已切回分页视图：识别在当前页上进行。");
            if (!EnsureOcrReady() || _ocrBusy) return;
            RunOcrWholePage(false);
        }

        internal bool TryOcrSnip(bool allowArm = false)
        {
            if (!EnsureOcrReady()) return false;
            // While busy, the method returns true (treated as handled) after showing a status
            // message, rather than false.
            if (_ocrBusy)
            {
                SetOcrStatusText(Localizer.T("正在识别上一笔，请等它完成后再框选"), false);
                return true;
            }
            // A region that covers the whole canvas either arms snip mode (when allowArm is set)
            // or runs whole-page recognition.
            Rect region = OcrSnipRegion(out bool canvasWholePage);
            if (canvasWholePage)
            {
                if (allowArm)
                {
                    ArmOcrSnip();
                    return true;
                }
                return RunOcrWholePage(false);
            }
            return TryOcrRegion(region);
        }

        internal bool TryOcrRegion(Rect regionPt)
        {
            if (!EnsureOcrReady()) return false;
            if (_ocrBusy)
            {
                SetOcrStatusText(Localizer.T("正在识别上一笔，请等它完成后再框选"), false);
                return true;
            }
            // An empty or zero-size region returns false without rendering.
            if (regionPt.IsEmpty || regionPt.Width <= 0 || regionPt.Height <= 0) return false;
            // Page, file and text-model presence are captured now, so the report describes the
            // state at request time even if the user moves on during recognition.
            int ocrPage = _currentPage;
            string ocrFile = _openedFilePath;
            bool ocrHadTextModel = GetCurrentTextModel() != null;
            NoteOcrFormatCaveats();
            if (IsDxfDocument)
            {
                // For DXF, an exact vector shot is reported at once with 0 ms, which skips
                // rendering and recognition.
                OcrPageShot exact = TryVectorExactShot(regionPt, false);
                if (exact != null)
                {
                    ReportOcr(exact, true, 0L, ocrPage, ocrFile, ocrHadTextModel);
                    return true;
                }
            }
            Mouse.OverrideCursor = Cursors.Wait;
            OcrPageRender render;
            string error;
            bool ok;
            // PDF regions are rendered by OcrPageRunner at 320. Other sources use the non-PDF
            // renderer.
            if (HasPdfDocument && _pdfManager != null)
                ok = OcrPageRunner.TryRegionRender(_pdfManager.DocHandle, _currentPage, regionPt, 320f, out render, out error);
            else
                ok = TryRenderOcrRegionNonPdf(regionPt, out render, out error);
            if (!ok || render == null)
            {
                Mouse.OverrideCursor = null;
                ShowOcrRegionNotice(error);
                return false;
            }
            RecognizeOcr(render, false,
                (shot, ms) => ReportOcr(shot, true, ms, ocrPage, ocrFile, ocrHadTextModel),
                ShowOcrRegionNotice);
            return true;
        }

        private bool RunOcrWholePage(bool fromRegion)
        {
            int ocrPage = _currentPage;
            string ocrFile = _openedFilePath;
            bool ocrHadTextModel = GetCurrentTextModel() != null;
            // A valid cached shot is reported with 0 ms and no new recognition.
            if (OcrShotReady(_currentPage))
            {
                ReportOcr(_ocrShot, fromRegion, 0L, ocrPage, ocrFile, ocrHadTextModel);
                return true;
            }
            NoteOcrFormatCaveats();
            bool vector = IsDxfDocument;
            // For DXF, a vector shot of the whole canvas (at least 1 by 1) is prepared as the
            // fallback when rendering or recognition fails.
            OcrPageShot exact = vector
                ? TryVectorExactShot(new Rect(0, 0, Math.Max(1, CanvasBorder.Width), Math.Max(1, CanvasBorder.Height)), true)
                : null;
            Mouse.OverrideCursor = Cursors.Wait;
            OcrPageRender render;
            string error;
            bool ok;
            if (HasPdfDocument && _pdfManager != null)
                ok = OcrPageRunner.TryPageRender(_pdfManager.DocHandle, _currentPage, OcrRenderDpi, out render, out error);
            else
                ok = TryRenderOcrWholePageNonPdf(out render, out error);
            if (!ok || render == null)
            {
                Mouse.OverrideCursor = null;
                if (exact != null)
                {
                    ReportOcr(exact, fromRegion, 0L, ocrPage, ocrFile, ocrHadTextModel);
                    return true;
                }
                ShowOcrError(error);
                return false;
            }
            // Only whole-page results are put in the page cache. Region results are not cached.
            RecognizeOcr(render, true,
                (shot, ms) => ReportOcr(shot, fromRegion, ms, ocrPage, ocrFile, ocrHadTextModel),
                fail =>
                {
                    if (exact != null) ReportOcr(exact, fromRegion, 0L, ocrPage, ocrFile, ocrHadTextModel);
                    else ShowOcrError(fail);
                });
            return true;
        }

        private void RecognizeOcr(OcrPageRender r, bool keepInPageCache, Action<OcrPageShot, long> onDone, Action<string> onFail)
        {
            // A call made while busy returns without calling onDone or onFail.
            if (_ocrBusy) return;
            _ocrBusy = true;
            // The generation, manager and epoch are captured here and checked against the live
            // values when the reply arrives.
            int gen = ++_ocrGen;
            var mgr = _pdfManager; int ep = mgr != null ? mgr.DocumentEpoch : -1;
            _ocrReplyDocRef = _ocrDocRef;
            var cts = new CancellationTokenSource();
            _ocrCts = cts;
            Task.Run(() =>
            {
                // Elapsed milliseconds are measured from UTC ticks. An exception from recognition
                // becomes the failure message.
                OcrPageShot shot = null; string fail = null; long ms = 0;
                try
                {
                    long now = DateTime.UtcNow.Ticks;
                    OcrPageRunner.TryRecognizeRenderCancellable(r, cts.Token, out shot, out fail, out _);
                    ms = (DateTime.UtcNow.Ticks - now) / TimeSpan.TicksPerMillisecond;
                }
                catch (Exception ex) { fail = ex.Message; }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A stale reply returns without touching _ocrBusy, the cursor or the cache.
                    if (gen != _ocrGen) return;                      // 已被更新的一次操作取代
                    if (!OcrReplyStillCurrent(gen, mgr, ep)) return;
                    _ocrBusy = false;
                    // _ocrCts is cleared only if it still holds this run's token source.
                    if (ReferenceEquals(_ocrCts, cts)) _ocrCts = null;
                    if (shot != null)
                    {
                        shot.OriginalObjectPixelWidth = r.OriginalObjectPixelWidth;
                        shot.OriginalObjectPixelHeight = r.OriginalObjectPixelHeight;
                        // The cache records the page shown when the reply arrives and the epoch
                        // captured when recognition started.
                        if (keepInPageCache) { _ocrShot = shot; _ocrShotPage = _currentPage; _ocrShotEpoch = ep; }
                        Mouse.OverrideCursor = null; onDone(shot, ms);
                    }
                    else
                    {
                        Mouse.OverrideCursor = null;
                        onFail(fail);
                    }
                }));
            });
        }
    }
}
