/*
 * Drives the main window's markdown reading surfaces and a few related helpers. An open markdown
 * document is shown either on a flow surface, laid out by MarkdownRenderer into a single column,
 * or in paged mode. UpdateMdView picks the surface and ApplyMdView switches visibility and toolbar
 * state. While a document opens, an on-top preview layer can show a partial layout that keeps
 * growing in the background as the user scrolls near its end. On hiding, the preview hands its
 * scroll offset to the flow view through _mdFlowPreviewShown and _mdFlowPreviewOffsetToRestore.
 * Font steps and resizes share one debounced refit timer that rebuilds the layout and restores
 * position as a fraction of content height, while zoom is a scale transform over the unscaled
 * layout.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelraNia;

public partial class MainWindow
{
    // ---------------- keyword highlight: finish ---------------------------

    private void EndKeywordHighlight(int gen, string message)
    {
        // Only the current generation may reset the shared cursor override, running flag, results
        // and status text; a stale run leaves all of them to the newer run.
        if (gen != _kwhlGen) return;          // a newer run superseded this one
        Mouse.OverrideCursor = null;
        _kwhlRunning = false;
        _kwhlResults = null;
        LblStatusSel.Text = message;
    }

    /// <summary>A keyword search result's user-space rect → an on-screen canvas
    /// rectangle (same mapping as the annotation import).</summary>
    private Rect KeywordHighlightToCanvas(int page, Rect user)
    {
        var size = _pdfManager.GetPageSizePt(page);
        double pageW = size.w, pageH = size.h;
        // A non-positive page size yields Rect.Empty rather than dividing by zero below.
        if (pageW <= 0 || pageH <= 0) return Rect.Empty;

        var (cw, ch) = GetDisplaySize(pageW, pageH, PdfDisplayDpi);
        // Scale is display pixels per point on each axis; for example a 612 pt wide page shown
        // 1224 px wide gives scaleX 2.
        double scaleX = (double)cw / pageW;
        double scaleY = (double)ch / pageH;
        int rotation = _pdfManager.GetPageRotation(page);
        // The search rect is in user space, so the visible box origin is subtracted first to make
        // coordinates relative to the visible page before rotation and scaling.
        _pdfManager.GetVisibleBoxOrigin(page, out double oX, out double oY);
        // Opposite corners (left-bottom and right-top) are mapped separately; new Rect(p1, p2)
        // then normalizes the corner order, which a rotation may swap.
        var p1 = PdfAnnotationImport.MapPdfPointToCanvas(rotation, user.Left - oX, user.Bottom - oY, pageW, pageH, scaleX, scaleY);
        var p2 = PdfAnnotationImport.MapPdfPointToCanvas(rotation, user.Right - oX, user.Top - oY, pageW, pageH, scaleX, scaleY);
        return new Rect(p1, p2);
    }

    // ==================================================================
    // markdown batch: Pro tool (sole entry point)
    // ==================================================================

    private void BtnMarkdownBatch_Click(object sender, RoutedEventArgs e)
    {
        // The gate result decides whether the batch dialog opens; when it is false only an
        // information box is shown and nothing else runs.
        if (!global::Licensing.FeatureGate.B(1))
        {
            UiMessageBox.Show(this,
                Localizer.T("批量转 Markdown 是 Pro 功能。请在本软件的「关于 / 激活」里输入含该功能的激活码后再试。"),
                Localizer.T("批量转 Markdown"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Opened modally, so this handler returns only after the dialog closes.
        new MarkdownBatchDialog(this).ShowDialog();
    }

    /// <summary>Stop a build in flight (Esc, or the dialog closing).</summary>
    internal void CancelMarkdownBuild()
    {
        // The null-conditional skips the call when no build is in flight; ObjectDisposedException
        // is swallowed so cancelling after the token source was disposed does nothing.
        try { _mdBuildCancel?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>If the click landed on a link of the open built file, confirm and
    /// open it in the default browser. Returns true when a link was hit.</summary>
    private bool TryOpenMarkdownLink(Point canvasPt)
    {
        // Link hits apply only while a built markdown source is open and has recorded links; in
        // every other state the method returns false so the click is handled normally.
        if (string.IsNullOrEmpty(_mdSourcePath) || _mdLinks == null || _mdLinks.Count == 0)
            return false;
        if (!HasOpenDocument || _pdfManager == null || !_pdfManager.IsLoaded) return false;
        if (CanvasBorder == null || CanvasBorder.Visibility != Visibility.Visible) return false;

        double cw = CanvasBorder.Width, ch = CanvasBorder.Height;
        // The canvas size must be a usable positive number because it is the divisor of the point
        // mapping below.
        if (cw <= 0 || ch <= 0 || double.IsNaN(cw) || double.IsNaN(ch)) return false;

        var size = _pdfManager.GetPageSizePt(_currentPage);
        double pageW = size.w, pageH = size.h;
        // Written as !(x > 0) so that NaN page sizes are rejected as well.
        if (!(pageW > 0) || !(pageH > 0)) return false;

        // The mapping is purely proportional, with no rotation or box origin: a click at (300,
        // 400) on a 1224 x 1584 canvas of a 612 x 792 pt page gives (150, 200).
        double pdfX = canvasPt.X * pageW / cw;
        double pdfY = canvasPt.Y * pageH / ch;
        for (int i = 0; i < _mdLinks.Count; i++)
        {
            var L = _mdLinks[i];
            if (L.Page != _currentPage) continue;
            // Each link rect is widened by 1 unit on every side to make small targets easier to
            // hit; links on other pages were already skipped.
            if (pdfX < L.X - 1 || pdfX > L.X + L.W + 1) continue;
            if (pdfY < L.Y - 1 || pdfY > L.Y + L.H + 1) continue;
            // A link that fails IsAllowedLink is treated as a miss and the loop keeps looking, so
            // an overlapping allowed link can still be hit.
            if (!global::Licensing.MarkdownRenderer.IsAllowedLink(L.Url)) continue;

            if (UiMessageBox.Show(this,
                    Localizer.Tf("将在系统默认程序里打开这个链接：\n{0}\n\n确定继续吗？", L.Url),
                    Localizer.T("打开链接"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return true;  // swallowed, no text-selection drag

            try
            {
                // UseShellExecute hands the URL to the shell, which opens it with the registered
                // default program.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(L.Url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Launch failures are reported to the user, not rethrown; the click still counts
                // as handled.
                UiMessageBox.Show(this, Localizer.Tf("无法打开链接：{0}", ex.Message), Localizer.T("打开链接"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return true;
        }
        return false;
    }

    // ==================================================================
    // markdown flow view: lightweight reading surface for .md / .markdown
    // ==================================================================

    /// <summary>True while the flow surface is the reading surface.</summary>
    internal bool MdFlowActive => _mdFlowActive;

    /// <summary>Show an open markdown document on the flow reading surface.</summary>
    private void TryEnterMarkdownFlow(string mdText, string? filePath)
    {
        // Empty text or no open markdown document falls back to paged view without touching the
        // stored flow state.
        if (string.IsNullOrEmpty(mdText) || !IsMarkdownDocumentOpen())
        {
            ApplyMdView(false);
            return;
        }
        _mdFlowText = mdText;
        // The directory is later passed to the layout as its base directory; a null path leaves it
        // null.
        _mdFlowBaseDir = filePath == null ? null : Path.GetDirectoryName(filePath);
        // Flow mode renders a proportional font; text that needs CJK glyphs
        // gets a CJK-capable family instead.
        _mdFlowFamily = global::TelraNia.Widgets.SystemFontResolver.ChooseCjkFamily("Arial",
            global::Licensing.MarkdownRenderer.NeedsCjkFont(mdText));
        // The keep-paged request is one-shot: it matches only the same path, ignoring case, and is
        // cleared right away, so any other open unchecks the paged toggle.
        bool keepPaged = _mdKeepPagedForPath != null &&
            string.Equals(_mdKeepPagedForPath, filePath, StringComparison.OrdinalIgnoreCase);
        _mdKeepPagedForPath = null;
        // A newly entered document always starts at 100% zoom.
        ResetMdFlowZoomTransform();

        // _mdFlowSup stops the Checked/Unchecked handlers from running UpdateMdView while the
        // toggle is set in code; the finally block clears it even if the setter throws.
        _mdFlowSup = true;
        try { if (TglMdPaged != null) TglMdPaged.IsChecked = keepPaged; }
        finally { _mdFlowSup = false; }

        // A layout failure clears the flow text, so UpdateMdView will not try to rebuild it, and
        // shows the document paged instead.
        try { RebuildMarkdownFlow(); }
        catch
        {
            _mdFlowText = null;
            ApplyMdView(false);
            return;
        }
        UpdateMdView();

        // A preview may have been on screen during the switch; hand off to the
        // settled view at the recorded offset and retire the preview layer.
        double restore = _mdFlowPreviewOffsetToRestore;
        bool hadPreview = _mdFlowPreviewShown;
        _mdFlowPreviewShown = false;
        _mdFlowPreviewOffsetToRestore = 0;
        // Offsets of half a pixel or less count as the top, so nothing is restored for them.
        if (hadPreview && restore > 0.5 && _mdFlowActive &&
            MdFlowScroll != null && MdFlowHost != null)
        {
            // Deferred to Render priority so the fresh layout's height and scroll extent exist
            // first; the offset is clamped to ScrollableHeight, so a restore of 5000 with 4200
            // scrollable lands at 4200.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_mdFlowActive || MdFlowHost.ContentHeight <= 0) return;
                MdFlowScroll.ScrollToVerticalOffset(
                    Math.Min(restore, Math.Max(0, MdFlowScroll.ScrollableHeight)));
            }), System.Windows.Threading.DispatcherPriority.Render);
        }
    }

    // ==================================================================
    // markdown open / zoom-in preview: progressive layout, same surface
    // ==================================================================

    /// <summary>Show a first-paragraphs layout as an on-top, lazily extended
    /// preview - the open feels instant while the full flow keeps building
    /// behind it. With <paramref name="final"/> the layout already holds the
    /// whole document: no extension.</summary>
    private void ShowMarkdownOpenPreview(global::Licensing.PageLayout layout, string family, double viewportHeight,
        double columnWidth, string sourceText, string? imageBaseDir,
        double extendTarget, bool final)
    {
        // Nothing is shown when the window is not loaded, a preview part is missing, or the layout
        // has no lines, strokes or bands.
        if (!IsLoaded || layout == null) return;
        if (MdPreviewLayer == null || MdPreviewScroll == null || MdPreviewHost == null) return;
        if (layout.Lines.Count == 0 && layout.Strokes.Count == 0 && layout.Bands.Count == 0) return;

        // A positive column width overrides the layout's own width.
        if (columnWidth > 0) layout.Width = columnWidth;
        layout.DecorRight = columnWidth; // ruled lines to the column edge

        // carry the scroll position of a preview already on screen
        double keepTop = _mdPreviewActive && MdPreviewScroll != null ? MdPreviewScroll.VerticalOffset : 0;

        // Bumping the generation invalidates an extension still running for an earlier preview,
        // and clearing the busy flag lets scrolling start a new one.
        _mdPreviewGen++;
        _mdPreviewExtendBusy = false;
        _mdPreviewText = sourceText;
        _mdPreviewFamily = family;
        _mdPreviewImageDir = imageBaseDir;
        _mdPreviewColW = columnWidth;
        // 900 is the fallback viewport height when none is known.
        _mdPreviewViewH = viewportHeight > 0 ? viewportHeight : 900;
        // The extension target never drops below what the layout already covers: target 3000 with
        // a 4200 tall layout gives 4200, and no target gives the layout height.
        _mdPreviewTarget = extendTarget > 0 ? Math.Max(extendTarget, layout.Height) : layout.Height;
        _mdPreviewFinal = final;
        _mdPreviewActive = true;

        // cover the whole page area (gray off-document margin too), so nothing
        // of the flow underneath shows while switching
        MdPreviewLayer.Background = ViewportBorder != null && ViewportBorder.Background != null
            ? ViewportBorder.Background
            : new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xD5, 0xDA, 0xE3));

        // Paper color follows the reader paper setting, the same as the flow view it covers.
        MdPreviewHost.SetLayout(layout, family, System.Windows.Media.Colors.Black,
            global::Licensing.PagePresets.GetPaperColor(_readerPaperId));
        MdPreviewLayer.Visibility = Visibility.Visible;

        // restore the previous offset (the ScrollViewer clamps), else start at the top
        if (keepTop > 0.5)
            MdPreviewScroll.ScrollToVerticalOffset(keepTop); // clamps in ScrollViewer
        else
            MdPreviewScroll.ScrollToVerticalOffset(0);

        // The viewport is taken from the offset after scrolling, so the host draws the band that
        // is actually visible.
        MdPreviewHost.SetViewport(MdPreviewScroll.VerticalOffset, _mdPreviewViewH);
    }

    private void MdPreviewScroll_ScrollChanged(object s, ScrollChangedEventArgs e)
    {
        // At most one extension runs at a time, none runs for a final whole-document preview, and
        // scroll noise under half a pixel is ignored.
        if (!_mdPreviewActive || _mdPreviewFinal || _mdPreviewExtendBusy) return;
        if (Math.Abs(e.VerticalChange) < 0.5) return;
        if (MdPreviewScroll == null || MdPreviewHost == null) return;
        if (string.IsNullOrEmpty(_mdPreviewText)) return;
        // Extends only when the offset is within 240 px of the bottom of the scrollable range.
        if (MdPreviewScroll.ScrollableHeight - MdPreviewScroll.VerticalOffset > 240) return;

        StartPreviewExtension();
    }

    private void StartPreviewExtension()
    {
        _mdPreviewExtendBusy = true;
        // Pre-incrementing marks this extension as the current generation; the value travels with
        // the result to FinishPreviewExtension, and a later preview or HideMarkdownOpenPreview
        // bumps the counter again.
        int gen = ++_mdPreviewGen;
        // Settings are copied into locals so the worker keeps this snapshot even if
        // HideMarkdownOpenPreview nulls the fields meanwhile.
        string text = _mdPreviewText!;
        string family = _mdPreviewFamily!;
        string? imageDir = _mdPreviewImageDir;
        double colW = _mdPreviewColW;
        double viewH = _mdPreviewViewH;
        // Grows 3000 px past the larger of the stored target and the current content: target 5000
        // with current 4200 gives 8000.
        double target = Math.Max(_mdPreviewTarget, MdPreviewCurrentHeight()) + 3000;

        // Layout runs on the thread pool with a stop height, and the result returns to the UI
        // thread through the dispatcher.
        Task.Run(() =>
        {
            var layout = global::Licensing.MarkdownRenderer.LayoutMarkdownWithStopHeight(text,
                global::Licensing.PagePresets.PreviewExtendPx, family, false, colW, imageDir, target);
            layout.DecorRight = colW;
            Dispatcher.BeginInvoke(new Action(() =>
                FinishPreviewExtension(gen, layout, target)));
        });
    }

    /// <summary>
    /// Content height minus the fixed 24 and 28, never negative; 0 when the host is missing.
    /// </summary>
    private double MdPreviewCurrentHeight() =>
        MdPreviewHost != null ? Math.Max(0, MdPreviewHost.ContentHeight - 24 - 28) : 0;

    private void HideMarkdownOpenPreview()
    {
        // A second call while already hidden changes nothing, including the offset handed over.
        if (!_mdPreviewActive) return;
        _mdPreviewActive = false;
        _mdPreviewGen++;  // cancel an in-flight worker phase / extension: stale calls bail
        _mdPreviewExtendBusy = false;
        _mdPreviewFinal = false;
        _mdPreviewText = null;
        _mdPreviewFamily = null;
        _mdPreviewImageDir = null;
        // Hand the preview's reading position to the flow view, which restores it on entry.
        _mdFlowPreviewShown = true;
        _mdFlowPreviewOffsetToRestore = MdPreviewScroll != null ? MdPreviewScroll.VerticalOffset : 0;
        if (MdPreviewLayer != null) MdPreviewLayer.Visibility = Visibility.Collapsed;
        // Setting a null layout with default font and colors drops the preview content from the
        // host while it is collapsed.
        if (MdPreviewHost != null) MdPreviewHost.SetLayout(null, "Segoe UI",
            System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White);
    }

    private void RebuildMarkdownFlow()
    {
        // Without text or a host, the current layout is kept unchanged.
        if (string.IsNullOrEmpty(_mdFlowText) || MdFlowHost == null) return;
        double viewW = ViewportBorder != null ? ViewportBorder.ActualWidth : 0;
        double pageColW;
        // The page column is the page width less 108 pt, scaled by RedactUnitsPerPoint and floored
        // at 320; if reading the page setup throws, 880 is used. A 612 pt page gives 504 pt before
        // scaling.
        try { pageColW = (CurrentPageSetup().WidthPt - 108) * RedactUnitsPerPoint; if (pageColW < 320) pageColW = 320; }
        catch { pageColW = 880; }
        // A non-positive or NaN column from ColumnWidthFor falls back to the page column.
        double colW = MdFlowView.ColumnWidthFor(viewW, pageColW);
        if (!(colW > 0)) colW = pageColW;

        // reuse a full layout handed over by the open instead of laying out
        // the document a second time
        global::Licensing.PageLayout? layout = null;
        // The seed is reused only at the base font size, within 0.5 of the column width, and with
        // the same family ignoring case.
        if (_mdFlowSeedLayout != null && Math.Abs(_mdFlowFontPx - MdFlowBasePx) <= 0.01 &&
            Math.Abs(colW - _mdFlowSeedWidth) <= 0.5 &&
            string.Equals(_mdFlowFamily, _mdFlowSeedFamily, StringComparison.OrdinalIgnoreCase))
        {
            layout = _mdFlowSeedLayout;
        }
        // The seed is single-use: it is cleared whether or not it was reused, so any later rebuild
        // lays the text out afresh.
        _mdFlowSeedLayout = null;
        _mdFlowSeedWidth = 0;
        _mdFlowSeedFamily = null;

        if (layout == null)
            layout = global::Licensing.MarkdownRenderer.LayoutMarkdownWithBaseDir(_mdFlowText, _mdFlowFontPx, _mdFlowFamily, false, colW, _mdFlowBaseDir);

        // ruled lines extend to the column edge - not just the text length
        layout.DecorRight = colW;

        MdFlowHost.SetLayout(layout, _mdFlowFamily, System.Windows.Media.Colors.Black,
            global::Licensing.PagePresets.GetPaperColor(_readerPaperId));
        // The zoom box width depends on the new content width, and the copy button is hidden
        // because its band position is now stale.
        UpdateMdFlowZoomLayout();
        MdFlowSetViewport();
        HideMdCodeCopyButton();
    }

    /// <summary>The viewport width changed: refit the open markdown flow to the
    /// new text column when it differs noticeably (flow mode only).</summary>
    private void TryRefitMarkdownFlowOnResize()
    {
        // Refit applies only to an active flow view that has text, and never while the preview
        // covers it.
        if (!_mdFlowActive || string.IsNullOrEmpty(_mdFlowText)) return;
        if (_mdPreviewActive) return;
        if (MdFlowHost == null || ViewportBorder == null) return;
        double pageColW;
        try { pageColW = (CurrentPageSetup().WidthPt - 108) * RedactUnitsPerPoint; if (pageColW < 320) pageColW = 320; }
        catch { pageColW = 880; }
        double newColW = MdFlowView.ColumnWidthFor(ViewportBorder.ActualWidth, pageColW);
        if (!(newColW > 0)) return;
        double curColW = MdFlowHost.ContentWidth;
        // Differences of 8 units or less are ignored, so small resizes keep the current wrap.
        if (Math.Abs(newColW - curColW) <= 8) return;
        ScheduleMdFlowRefit();
    }

    /// <summary>
    /// Debounces rebuilds: every call restarts one shared 300 ms timer, so a burst of resizes or
    /// font steps ends in a single rebuild after the last call.
    /// </summary>
    private void ScheduleMdFlowRefit()
    {
        if (_mdFlowRefitTimer == null)
        {
            _mdFlowRefitTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300),
            };
            _mdFlowRefitTimer.Tick += (_, _) =>
            {
                _mdFlowRefitTimer.Stop();
                // State can change during the wait; a preview on top or a left flow view cancels
                // the rebuild and keeps the anchor consumed.
                if (!_mdFlowActive || _mdPreviewActive) return;
                double frac = _mdFlowRefitAnchorFrac;
                _mdFlowRefitAnchorFrac = double.NaN; // consumed by this rebuild
                try
                {
                    RebuildMarkdownFlow();
                    // restore the reading position by document fraction
                    if (!double.IsNaN(frac) && MdFlowScroll != null && MdFlowHost != null &&
                        MdFlowHost.ContentHeight > 0)
                    {
                        // The offset is fraction times new content height times zoom: fraction
                        // 0.2, new height 12000 and zoom 1.5 give 3600; a negative fraction is
                        // clamped to 0.
                        MdFlowScroll.ScrollToVerticalOffset(Math.Max(0, frac) * MdFlowHost.ContentHeight * (_mdFlowZoom > 0 ? _mdFlowZoom : 1.0));
                        MdFlowSetViewport();
                        // ScrollToVerticalOffset clamps against the scroll viewer
                        // extent, which the host's fresh layout may not be in yet.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (!_mdFlowActive) return;
                            MdFlowScroll.ScrollToVerticalOffset(frac * MdFlowHost.ContentHeight * (_mdFlowZoom > 0 ? _mdFlowZoom : 1.0));
                            MdFlowSetViewport();
                        }), System.Windows.Threading.DispatcherPriority.Render);
                    }
                }
                catch { /* keep the current layout */ }
            };
        }
        _mdFlowRefitTimer.Stop();
        _mdFlowRefitTimer.Start();
    }

    private void ApplyMdView(bool flow)
    {
        // Flow shows only when requested, a markdown document is open and the edit group is
        // "Read"; otherwise the page viewport is used.
        bool flowOn = flow && IsMarkdownDocumentOpen() && _editGroup == "Read";
        _mdFlowActive = flowOn;
        // Rotation buttons are enabled only for a paged document, never in flow mode or with
        // nothing open.
        bool pageNavOn = HasOpenDocument && !flowOn;
        if (BtnViewRotateCW != null) BtnViewRotateCW.IsEnabled = pageNavOn;
        if (BtnViewRotateCCW != null) BtnViewRotateCCW.IsEnabled = pageNavOn;
        UpdateHideObjsButton();
        UpdateClearAllObjsButton();
        UpdateThinLinesButton();
        UpdatePasteButtonState();

        // Exactly one of the two scroll viewers is visible at a time.
        if (ViewportScroll != null)
            ViewportScroll.Visibility = flowOn ? Visibility.Collapsed : Visibility.Visible;
        if (MdFlowScroll != null)
            MdFlowScroll.Visibility = flowOn ? Visibility.Visible : Visibility.Collapsed;
        UpdateMdFlowToggleVisibility();
        UpdateMdFontSizeButtons();
        if (!flowOn) HideMdCodeCopyButton(); // must not linger after switching back to page mode
        ApplyPageNavSlot();
        UpdateZoomLabel();

        if (flowOn)
        {
            _mdFitWidthActive = false; // flow mode scales by text size, not fit width
            Cursor = Cursors.Arrow;
            MdFlowSetCursor(Cursors.Arrow);
        }
        else
        {
            // Leaving flow clears any selection and ends a selection drag so neither carries over.
            MdFlowHost?.ClearSelection();
            _mdSelDragging = false;
        }
        UpdateMdFlowTopButton();
    }

    private void MdFlowScroll_ScrollChanged(object s, ScrollChangedEventArgs e)
    {
        if (MdFlowHost == null) return;
        // Size changes are detected separately because they also need the zoom box width
        // recomputed.
        bool sizeChanged = Math.Abs(e.ViewportWidthChange) >= 0.5 ||
            Math.Abs(e.ViewportHeightChange) >= 0.5;
        // Changes under half a pixel in size, offset and extent are all ignored.
        if (!sizeChanged && Math.Abs(e.VerticalChange) < 0.5 &&
            Math.Abs(e.ExtentHeightChange) < 0.5) return;
        // The copy button was placed for the old scroll position, so any real change hides it.
        HideMdCodeCopyButton();
        if (sizeChanged) UpdateMdFlowZoomLayout();
        MdFlowSetViewport();
        UpdateMdFlowTopButton();
    }

    private void BtnMdFlowTop_Click(object s, RoutedEventArgs e)
    {
        if (MdFlowScroll == null) return;
        MdFlowScroll.ScrollToTop();
        UpdateMdFlowTopButton();
    }

    private void UpdateMdFlowTopButton()
    {
        if (BtnMdFlowTop == null) return;
        // The back-to-top button appears only in flow mode after scrolling more than 240 px.
        bool show = _mdFlowActive && MdFlowScroll != null && MdFlowScroll.VerticalOffset > 240;
        BtnMdFlowTop.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Decide which surface shows the open markdown document: flow by default, optional paged mode.</summary>
    private void UpdateMdView()
    {
        // With no markdown document open, flow text and seed are dropped so a later open cannot
        // reuse them.
        if (!IsMarkdownDocumentOpen())
        {
            _mdFlowText = null;
            _mdFlowSeedLayout = null;
            _mdFlowSeedWidth = 0;
            _mdFlowSeedFamily = null;
        }
        bool paged = TglMdPaged != null && TglMdPaged.IsChecked == true;
        bool flow = IsMarkdownDocumentOpen() && _editGroup == "Read" && !paged;
        if (flow && !paged)
        {
            // Flow is wanted but the host is empty: one rebuild is tried, and its errors are left
            // to the checks below.
            if (_mdFlowText != null && MdFlowHost != null && MdFlowHost.ContentHeight <= 0)
            {
                try { RebuildMarkdownFlow(); }
                catch { }
            }
            // No flow text means flow cannot be shown, so the toggle is switched to paged under
            // _mdFlowSup and the paged view applied.
            if (_mdFlowText == null && IsMarkdownDocumentOpen())
            {
                _mdFlowSup = true;
                try
                {
                    if (TglMdPaged != null) TglMdPaged.IsChecked = true;
                }
                finally
                {
                    _mdFlowSup = false;
                }
                ApplyMdView(false);
                return;
            }
            // A host that still has no content falls back to the paged view without changing the
            // toggle.
            if (MdFlowHost == null || MdFlowHost.ContentHeight <= 0)
                flow = false;
        }
        ApplyMdView(flow);
    }

    private void UpdateMdFlowToggleVisibility()
    {
        if (TglMdPaged == null) return;
        // The paged toggle is shown and enabled only for an open markdown document in the "Read"
        // group.
        bool show = IsMarkdownDocumentOpen() && _editGroup == "Read";
        TglMdPaged.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        TglMdPaged.IsEnabled = show;
    }

    private void TglMdPaged_Checked(object s, RoutedEventArgs e)
    {
        // Ignored while code sets the toggle; a user change re-evaluates the view.
        if (_mdFlowSup) return;
        UpdateMdView();
    }

    private void TglMdPaged_Unchecked(object s, RoutedEventArgs e)
    {
        if (_mdFlowSup) return;
        UpdateMdView();
    }

    /// <summary>Clamp flow text size to 12 px .. <see cref="MdFlowFontMaxPx"/> (invalid / non-positive →
    /// <see cref="MdFlowBasePx"/> (default)). Testable: no WPF.</summary>
    internal static double NormalizeMdFlowFontPx(double px)
    {
        // NaN fails px > 0 and positive infinity is caught explicitly, both giving MdFlowBasePx;
        // for example 11.5 gives 12 and 0 gives the base size.
        if (!(px > 0) || double.IsNaN(px) || double.IsInfinity(px))
            return MdFlowBasePx;
        if (px < 12) return 12;
        if (px > MdFlowFontMaxPx) return MdFlowFontMaxPx;
        return px;
    }

    private void BtnMdFontUp_Click(object s, RoutedEventArgs e) => StepMdFlowFont(+1);
    private void BtnMdFontDown_Click(object s, RoutedEventArgs e) => StepMdFlowFont(-1);

    private void StepMdFlowFont(int direction)
    {
        if (!_mdFlowActive || string.IsNullOrEmpty(_mdFlowText)) return;
        // Steps 1 px per click; when clamping leaves the size unchanged, nothing is persisted or
        // rebuilt.
        double newPx = NormalizeMdFlowFontPx(_mdFlowFontPx + direction * 1.0);
        if (Math.Abs(newPx - _mdFlowFontPx) < 0.01) return;
        // anchor by document fraction across the re-layout (wrap offset changes)
        if (MdFlowScroll != null && MdFlowHost != null && MdFlowHost.ContentHeight > 0)
            _mdFlowRefitAnchorFrac = Math.Max(0, MdFlowScroll.VerticalOffset / _mdFlowZoom) / MdFlowHost.ContentHeight;
        _mdFlowFontPx = newPx;
        // Stored with the invariant culture and "0.#", so 15 is written "15" and 14.5 "14.5" in
        // any locale.
        PersistReaderAppearance("reader_flow_font_px",
            newPx.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        UpdateMdFontSizeButtons();
        ScheduleMdFlowRefit();
    }

    private void UpdateMdFontSizeButtons()
    {
        if (BtnMdFontUp == null || BtnMdFontDown == null) return;
        // The flow-size control group belongs to currently open .md / .markdown sources only.
        bool mdReadSource = !string.IsNullOrEmpty(_mdSourcePath) &&
            HasOpenDocument && _editGroup == "Read";
        // Buttons are visible for a markdown source in the "Read" group even in paged mode, but
        // enabled only while flow is active.
        Visibility vis = mdReadSource ? Visibility.Visible : Visibility.Collapsed;
        BtnMdFontUp.Visibility = vis;
        BtnMdFontDown.Visibility = vis;
        bool canOperate = mdReadSource && _mdFlowActive;
        // The limits are compared with a 0.01 tolerance.
        bool atMax = _mdFlowFontPx >= 21.99;
        bool atMin = _mdFlowFontPx <= 12.01;
        BtnMdFontUp.IsEnabled = canOperate && !atMax;
        BtnMdFontDown.IsEnabled = canOperate && !atMin;
        BtnMdFontUp.ToolTip = !mdReadSource ? null
            : !canOperate ? Localizer.T("字号（仅流式阅读下可调）")
            : atMax ? Localizer.T("已是最大字号") : Localizer.T("增大字号");
        BtnMdFontDown.ToolTip = !mdReadSource ? null
            : !canOperate ? Localizer.T("字号（仅流式阅读下可调）")
            : atMin ? Localizer.T("已是最小字号") : Localizer.T("减小字号");
    }

    private void MdFlowSetViewport()
    {
        if (MdFlowHost == null || MdFlowScroll == null) return;
        double zoom = _mdFlowZoom > 0 ? _mdFlowZoom : 1.0;
        // The host works in unscaled units, so scroll offset and height are divided by zoom:
        // offset 900 at zoom 1.5 gives 600.
        MdFlowHost.SetViewport(MdFlowScroll.VerticalOffset / zoom, MdFlowScroll.ViewportHeight / zoom);
    }

    private void UpdateMdFlowZoomLayout()
    {
        if (MdFlowHost == null || MdFlowZoomHost == null) return;
        double contentW = MdFlowHost.ContentWidth;
        if (!(contentW > 0)) return;

        // The needed unscaled width is the content width plus a fixed 56.
        double neededUnscaledW = contentW + 56.0;
        double viewportW = MdFlowScroll != null ? MdFlowScroll.ViewportWidth : 0;
        // Falls back to the border width when the scroll viewer has not been measured yet.
        if (!(viewportW > 0) && ViewportBorder != null) viewportW = ViewportBorder.ActualWidth;

        // At the fitted zoom, the unscaled layout box should exactly fill the
        // viewport; no extra horizontal range remains.
        MdFlowZoomHost.Width = viewportW > 0
            ? Math.Max(neededUnscaledW, viewportW / (_mdFlowZoom > 0 ? _mdFlowZoom : 1.0))
            : neededUnscaledW;

        double availableW = ViewportBorder != null && ViewportBorder.ActualWidth > 0 ?
            ViewportBorder.ActualWidth : viewportW;
        // Horizontal scrolling is turned on only when the scaled width exceeds the available width
        // by more than 8: content 800 needs 856, at zoom 1.25 that is 1070, above 1000 + 8, so the
        // bar becomes Auto.
        bool overflow = availableW > 0 && neededUnscaledW * _mdFlowZoom > availableW + 8.0;
        if (MdFlowScroll != null)
        {
            MdFlowScroll.HorizontalScrollBarVisibility = overflow
                ? ScrollBarVisibility.Auto
                : ScrollBarVisibility.Disabled;
        }
    }

    private void StepMdFlowZoom(int direction)
    {
        double cur = _mdFlowZoom;
        // Picks the next step above or below the current zoom with 1e-9 tolerance;
        // FirstOrDefault/LastOrDefault return 0 when no step is left, which ends the step here.
        double target = direction > 0
            ? MdFlowZoomSteps.FirstOrDefault(v => v > cur + 1e-9)
            : MdFlowZoomSteps.LastOrDefault(v => v < cur - 1e-9);
        if (target == 0) return;
        ApplyMdFlowZoom(target);
    }

    private void ResetMdFlowZoom()
    {
        // Already at 100% means there is nothing to reset.
        if (Math.Abs(_mdFlowZoom - 1.0) < 1e-9) return;
        ApplyMdFlowZoom(1.0);
    }

    private void ResetMdFlowZoomTransform()
    {
        // Sets the scale directly, without keeping the scroll position or updating the zoom label,
        // as TryEnterMarkdownFlow needs before a new layout.
        _mdFlowZoom = 1.0;
        if (MdFlowZoomXf != null) { MdFlowZoomXf.ScaleX = 1.0; MdFlowZoomXf.ScaleY = 1.0; }
    }

    private void ApplyMdFlowZoom(double zoom)
    {
        if (MdFlowZoomXf == null || !(zoom > 0)) return;
        if (Math.Abs(zoom - _mdFlowZoom) < 1e-9) return;
        double oldZoom = _mdFlowZoom;
        double topElem = 0, leftElem = 0;
        if (MdFlowScroll != null)
        {
            // The top-left point is kept in unscaled content units, so the same content stays at
            // the corner: offset 600 at zoom 1.0 becomes 900 at zoom 1.5.
            topElem = MdFlowScroll.VerticalOffset / oldZoom;
            leftElem = MdFlowScroll.HorizontalOffset / oldZoom;
        }

        _mdFlowZoom = zoom;
        MdFlowZoomXf.ScaleX = zoom;
        MdFlowZoomXf.ScaleY = zoom;
        HideMdCodeCopyButton();
        // The zoom box width is updated before scrolling so the new scroll range exists.
        UpdateMdFlowZoomLayout();
        if (MdFlowScroll != null)
        {
            MdFlowScroll.ScrollToVerticalOffset(topElem * zoom);
            MdFlowScroll.ScrollToHorizontalOffset(leftElem * zoom);
            // Repeated at Render priority because the viewer may clamp the first call against its
            // old extent.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_mdFlowActive) return;
                MdFlowScroll.ScrollToVerticalOffset(topElem * zoom);
                MdFlowScroll.ScrollToHorizontalOffset(leftElem * zoom);
            }), System.Windows.Threading.DispatcherPriority.Render);
        }
        UpdateZoomLabel();
    }

    private void MdFlowScroll_PreviewMouseWheel(object s, MouseWheelEventArgs e)
    {
        if (!_mdFlowActive) return;
        // Only Ctrl+wheel zooms; a plain wheel is left to the scroll viewer.
        if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl)) return;
        e.Handled = true;
        // Marked handled so the viewer does not also scroll; a positive delta steps up, anything
        // else steps down.
        StepZoomByWheel(e.Delta > 0 ? 1 : -1);
    }

    private void UpdateMdCodeCopyButton(MouseEventArgs e)
    {
        if (!_mdFlowActive || MdFlowHost == null || MdFlowScroll == null ||
            BtnMdCodeCopy == null) return;
        // A pointer on a scroll bar hides the button.
        if (MdFlowSourceIsScrollBar(e.OriginalSource as DependencyObject))
        {
            HideMdCodeCopyButton();
            return;
        }
        var position = e.GetPosition(MdFlowHost);
        // HitTestBand reports the code band under the pointer in host coordinates, together with
        // its text.
        if (!MdFlowHost.HitTestBand(position, out Rect bandRect, out string codeText))
        {
            // Moving off the band onto the visible button, including its 8 px slack, keeps it
            // shown so the pointer can reach it.
            if (BtnMdCodeCopy.Visibility == Visibility.Visible &&
                IsCursorWithinMdCodeCopyButton(e))
                return;
            HideMdCodeCopyButton();
            return;
        }

        // Same band: only the text is refreshed, leaving the position and any copied state alone.
        if (BtnMdCodeCopy.Visibility == Visibility.Visible && bandRect == _mdCodeCopyBandRect)
        {
            _mdCodeCopyText = codeText;
            return;
        }

        // A new band resets the copied feedback: the timer is stopped, Tag cleared and clicks
        // enabled again.
        StopMdCodeCopyCopiedTimer();
        BtnMdCodeCopy.Tag = null;
        BtnMdCodeCopy.IsHitTestVisible = true;
        _mdCodeCopyBandRect = bandRect;
        _mdCodeCopyText = codeText;
        double zoom = _mdFlowZoom > 0 ? _mdFlowZoom : 1.0;
        // Button size scales with zoom but never drops below 16: zoom 1.5 gives 36 and zoom 0.5
        // gives 16.
        double target = Math.Max(16.0, 24.0 * zoom);
        BtnMdCodeCopy.Width = target;
        BtnMdCodeCopy.Height = target;
        double buttonW = target, buttonH = target;
        double viewportW = MdFlowScroll.ViewportWidth;
        double viewportH = MdFlowScroll.ViewportHeight;
        if (viewportW <= 0) viewportW = MdFlowScroll.ActualWidth;
        if (viewportH <= 0) viewportH = MdFlowScroll.ActualHeight;

        // The band's top-right corner is converted from host to scroll viewer coordinates,
        // applying whatever transforms lie between them.
        var topRight = ((System.Windows.Media.Visual)MdFlowHost)
            .TransformToVisual(MdFlowScroll).Transform(new Point(_mdCodeCopyBandRect.Right, _mdCodeCopyBandRect.Top));

        // Just right of the code band's top-right corner, else inside the
        // viewport's right edge.
        double left = topRight.X + 2.0;
        // A button that would start inside the 4 px left margin or pass the right margin is pinned
        // to the right edge, and to 4 if the viewport is too narrow.
        if (left < 4.0 || left + buttonW > viewportW - 4.0)
            left = viewportW - buttonW - 4.0;
        if (left < 4.0) left = 4.0;

        // Vertically it sits 4 below the band top, clamped to stay 4 inside the viewport.
        double top = topRight.Y + 4.0;
        if (top < 4.0) top = 4.0;
        if (top + buttonH > viewportH - 4.0)
            top = Math.Max(4.0, viewportH - buttonH - 4.0);

        BtnMdCodeCopy.Margin = new Thickness(left, top, 0, 0);
        BtnMdCodeCopy.Visibility = Visibility.Visible;
    }

    private bool IsCursorWithinMdCodeCopyButton(MouseEventArgs e)
    {
        if (BtnMdCodeCopy == null || MdFlowScroll == null) return false;
        var margin = BtnMdCodeCopy.Margin;
        // Before layout ActualWidth is 0, so the assigned Width is used instead.
        double width = BtnMdCodeCopy.ActualWidth > 0 ? BtnMdCodeCopy.ActualWidth : BtnMdCodeCopy.Width;
        double height = BtnMdCodeCopy.ActualHeight > 0 ? BtnMdCodeCopy.ActualHeight : BtnMdCodeCopy.Height;
        // The rect grows by 8 on each side so small pointer overshoots still count as inside.
        var buttonRect = new Rect(margin.Left - 8.0, margin.Top - 8.0,
            width + 16.0, height + 16.0);
        var position = e.GetPosition(MdFlowScroll);
        return buttonRect.Contains(position);
    }
}
