/*
 * Manages the editable PDF elements of the open document. This covers reloading the document from
 * a byte snapshot, showing and hiding element visuals as they are selected, editing element text
 * and colors, and writing pending edits back into PDF bytes. The methods share several pieces of
 * state: `_openedPdfBytes` holds the last bytes that loaded or saved successfully, `_pdfElems`
 * holds the current page's element visuals, `_pdfOnCanvas` records which of them are attached to
 * `MainCanvas`, and `_selection` holds the selection. A selected element is attached to the canvas
 * and a deselected one is detached. Whenever the document is reloaded, every element visual is
 * dropped and the current page is loaded again. Saving goes through `ApplyPdfEditsOrRollback`,
 * which advances `_openedPdfBytes` only on success and otherwise reloads from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;

using Microsoft.Win32;

using Editing;
using Rendering;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Loads `bytes` into `_pdfManager`. If that fails it falls back to the previous bytes, and
        /// if those fail too it clears leftover elements and returns. After a load it drops all
        /// element visuals, and only when `page` is the current page does it redraw the background
        /// and reload that page's elements. Any exception is shown in a message box and not
        /// rethrown.
        /// </summary>
        private void ReinitFromBytes(byte[] bytes, int page, bool markDirty = true)
        {
            // Kept so that a failed load can restore both the field and the loaded document.
            var prevBytes = _openedPdfBytes;
            try
            {
                _openedPdfBytes = bytes;
                if (!_pdfManager.Load(bytes, NormalizePdfPassword(_pdfPassword)))
                {
                    // Load 失败时 pdfium 可能已提前释放了旧文档。
                    if (!_pdfManager.IsLoaded) DiscardDanglingPdfElements();
                    // Restored so the field matches the document that is about to be reloaded.
                    _openedPdfBytes = prevBytes;
                    if (_pdfManager.Load(prevBytes, NormalizePdfPassword(_pdfPassword)))
                    {
                        UpdateButtonStates();
                        UiMessageBox.Show(this, "恢复 PDF 状态时出错：目标状态无法加载，已退回到改动前的文档。", "撤销失败",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        bytes = prevBytes;
                    }
                    else
                    {
                        // The previous bytes could not be loaded either, so no usable document may
                        // remain and leftover visuals are discarded again.
                        if (!_pdfManager.IsLoaded) DiscardDanglingPdfElements();
                        _openedPdfBytes = prevBytes;
                        UpdateButtonStates();
                        UiMessageBox.Show(this, "恢复 PDF 状态时出错：文档数据无法重新加载。", "撤销失败",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }

                _pdfManager.InvalidateVisualGeneration();
                _clip.ClearPdfElementClips();

                // Every element is deselected, and it is removed from `MainCanvas` only when
                // `_pdfOnCanvas` lists it, so a visual that was never attached is not removed.
                foreach (var comp in _pdfElems.ToList()) { comp.IsSelected = false; if (_pdfOnCanvas.Contains(comp)) { MainCanvas.RemoveVisual(comp); _pdfOnCanvas.Remove(comp); } }
                _pdfElems.Clear();
                _selection.RemoveAll(v => v is PdfElementVisual);

                // The background is redrawn only for the current page and only when `CanvasBorder`
                // has a finite, positive size; otherwise the cached width is just zeroed further
                // down.
                if (page == _currentPage && _pdfManager.IsLoaded && CanvasBorder.Width > 0 && CanvasBorder.Height > 0
                    && !double.IsNaN(CanvasBorder.Width) && !double.IsNaN(CanvasBorder.Height))
                {
                    // The width stays zero unless a new full-page bitmap is installed below.
                    _bgRender.PixelWidth = 0;
                    var ptSz = _pdfManager.GetPageSizePt(page);
                    double ptW = ptSz.w;
                    double zoom = CanvasScale != null ? CanvasScale.ScaleX : 1.0;
                    double dpiScale = 1.0;
                    // The larger of the two DPI scales is used, clamped to at least 1; if `GetDpi`
                    // throws, 1 is used.
                    try { var dpi = VisualTreeHelper.GetDpi(this); dpiScale = Math.Max(dpi.DpiScaleX, dpi.DpiScaleY); if (dpiScale < 1.0) dpiScale = 1.0; }
                    catch { }
                    // Pixel size is canvas size × zoom × DPI scale, with a minimum of 1. For
                    // example, width 800, zoom 1.5 and scale 1.25 give 1500.
                    int pxCachedW = Math.Max(1, (int)Math.Round(CanvasBorder.Width * zoom * dpiScale));
                    int pxCachedH = Math.Max(1, (int)Math.Round(CanvasBorder.Height * zoom * dpiScale));

                    // The budget check uses the uncapped size, and a viewport render is attempted
                    // only when the page is over budget.
                    bool overBudget = _bgRender.ExceedsFullPageBudget(pxCachedW, pxCachedH);
                    bool viewportOk = overBudget && _bgRender.RenderViewport(page, pxCachedW, pxCachedH, true, true);

                    // The longer side is capped at 12000 while keeping the aspect ratio. For
                    // example, 24000×6000 gives a scale of 0.5, producing 12000×3000.
                    if (pxCachedW > 12000 || pxCachedH > 12000)
                    {
                        double scale = Math.Min(12000.0 / pxCachedW, 12000.0 / pxCachedH);
                        pxCachedW = Math.Max(1, (int)(pxCachedW * scale));
                        pxCachedH = Math.Max(1, (int)(pxCachedH * scale));
                    }
                    // The render DPI is derived from the capped pixel width and the page width in
                    // points.
                    float renderDpi = (float)DpiCalculator.ComputeEdgeDpi(pxCachedW, ptW);
                    // A full-page bitmap is skipped only when the page is over budget and the
                    // viewport render succeeded.
                    var newBmp = (overBudget && viewportOk)
                        ? null
                        : PdfNativeApi.RenderPageToBitmap(_pdfManager.DocHandle, page, renderDpi, true, 0);
                    // Jumps to the catch block; by then the visuals are already cleared and the
                    // page elements are not reloaded.
                    if (newBmp == null && !(overBudget && viewportOk))
                        throw new InvalidOperationException($"第 {page + 1} 页背景渲染失败，画布背景可能仍是旧文档内容。");

                    if (newBmp != null)
                    {
                        // The old image is released only after the new one has been installed.
                        var oldSrc = BgImage.Source;
                        BgImage.Source = null;
                        BgImage.Source = newBmp;
                        // Records the DPI, pixel width and canvas size the new bitmap was made
                        // for, and resets the viewport state.
                        _bgRender.Dpi = (int)Math.Round((double)renderDpi);
                        _bgRender.PixelWidth = pxCachedW;
                        _bgRender.ResetViewport();
                        _bgRender.LastCanvasW = CanvasBorder.Width;
                        _bgRender.LastCanvasH = CanvasBorder.Height;
                        PageRenderer.ReleaseImage(ref oldSrc);
                    }
                }
                else if (page == _currentPage)
                {
                    _bgRender.PixelWidth = 0;
                }

                if (page == _currentPage) LoadPdfElementsForCurrentPage();
                if (markDirty) MarkDirty();
                UpdateButtonStates();
                UpdatePdfElemPanel(null);
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, "恢复 PDF 状态时出错：" + ex.Message, "撤销失败",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Clears the pending cycle, then deselects, re-renders and detaches each selected element
        /// visual, and finally removes all of them from `_selection`. Panels are not updated here;
        /// `RefreshUiAfterDeselect` does that.
        /// </summary>
        private void ClearPdfElemSelection()
        {
            _pdfPendingCycle = null;
            // A copy is taken because `_selection` is changed after the loop.
            var selected = _selection.OfType<PdfElementVisual>().ToList();
            foreach (var c in selected)
            {
                c.IsSelected = false;
                c.Render(); MainCanvas.RemoveVisual(c); _pdfOnCanvas.Remove(c);
            }
            _selection.RemoveAll(v => v is PdfElementVisual);
        }

        private void RefreshUiAfterDeselect()
        {
            UpdatePdfElemPanel(null);
            UpdateSelectionStatus();
            UpdateDeleteSelBtnVisibility();
            UpdateLockSectionVisibility();
            if (TxtDimInfo != null) TxtDimInfo.Text = "—";
        }

        /// <summary>
        /// Acts only when the selection state actually changes. Selecting attaches the visual to
        /// the canvas and adds it to `_selection`, while deselecting re-renders it and then
        /// detaches and unlists it. Passing the current state only reassigns `IsSelected`.
        /// </summary>
        private void SetPdfElemSelected(PdfElementVisual v, bool sel)
        {
            bool was = v.IsSelected;
            v.IsSelected = sel;
            if (sel && !was)
            {
                // The check prevents the same visual from being added to the canvas twice.
                if (!_pdfOnCanvas.Contains(v)) { MainCanvas.AddVisual(v); _pdfOnCanvas.Add(v); }
                v.Render();
                if (!_selection.Contains(v)) _selection.Add(v);
            }
            else if (!sel && was)
            {
                v.Render();
                MainCanvas.RemoveVisual(v); _pdfOnCanvas.Remove(v);
                _selection.Remove(v);
            }
        }

        private void TogglePdfElemSelect(PdfElementVisual v)
        {
            if (v.IsSelected) SetPdfElemSelected(v, false); else SetPdfElemSelected(v, true);
        }

        /// <summary>
        /// Hides the info panel when edit mode is off or there are neither page elements nor
        /// converted annotations. Only Path, Text and Image elements count toward the total. For
        /// example, 3 paths, 2 images and 1 converted object produce a total of 5 with the paths
        /// and images listed, followed by the converted count.
        /// </summary>
        private void UpdatePdfStatusLabel()
        {
            var pnl = FindName("PanelPdfElemInfo") as UIElement;
            var lbl = FindName("LblPdfElemCount") as TextBlock;
            int convCount = CountConvertedOnCanvas();
            if (!_pdfEditModeActive || (_pdfElems.Count == 0 && convCount == 0))
            {
                if (pnl != null) pnl.Visibility = Visibility.Collapsed;
                return;
            }
            int pathCount = _pdfElems.Count(e => e.ElemType == PdfElemType.Path);
            int textCount = _pdfElems.Count(e => e.ElemType == PdfElemType.Text);
            int imgCount = _pdfElems.Count(e => e.ElemType == PdfElemType.Image);
            int total = pathCount + textCount + imgCount;
            if (lbl != null)
            {
                if (total > 0)
                {
                    var parts = new List<string>();
                    if (pathCount > 0) parts.Add(Localizer.Tf("路径 {0} 个", pathCount));
                    if (textCount > 0) parts.Add(Localizer.Tf("文本 {0} 个", textCount));
                    if (imgCount > 0) parts.Add(Localizer.Tf("图像 {0} 个", imgCount));
                    lbl.Text = Localizer.Tf("当前页共有 PDF 元素 {0} 个，包括", total) + string.Join(Localizer.T("、"), parts) +
                        (convCount > 0 ? Localizer.Tf("；另有外部批注转成的对象 {0} 个", convCount) : "");
                }
                else
                {
                    lbl.Text = convCount > 0 ? Localizer.Tf("当前页没有 PDF 原生元素，有外部批注转成的对象 {0} 个", convCount) : Localizer.T("当前页没有可见的 PDF 元素");
                }
            }
            if (pnl != null) pnl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Counts canvas visuals for which `IsConvertedAnnot` holds; returns 0 when `MainCanvas` is
        /// null.
        /// </summary>
        private int CountConvertedOnCanvas()
        {
            return MainCanvas == null ? 0 : MainCanvas.AllVisuals.OfType<BaseVisual>().Count(IsConvertedAnnot);
        }

        /// <summary>
        /// Null or locked annotations are skipped, and a null dialog result means the edit was
        /// cancelled. Only a change in text or markdown flag is applied. The pending property undo
        /// is committed both before and after, so this change becomes its own undo step.
        /// </summary>
        private void EditSmartTextAnnotation(SmartAnnotationVisual sav)
        {
            if (sav == null || sav.IsLocked) return;
            var sdlg = CompactInputDialog.ShowEx(this, "修改文本", "", sav.TextContent, true, true, sav.TextMarkdown);
            if (sdlg == null) return;
            if (sdlg.Result != sav.TextContent || sdlg.MarkdownOn != sav.TextMarkdown)
            {
                CommitPendingPropUndo();
                RegisterPropBefore(sav);
                sav.TextContent = sdlg.Result;
                sav.TextMarkdown = sdlg.MarkdownOn;
                sav.Render(); MarkDirty();
                sav.RenderDescendants();
                CommitPendingPropUndo();
                NoteMathIssues(sav);
            }
        }

        /// <summary>
        /// Reports only for markdown annotations. Parse failures take precedence over style drops:
        /// with 1 failed and 2 degraded formulas, the parse-failure message with 1 is shown.
        /// </summary>
        private void NoteMathIssues(SmartAnnotationVisual v)
        {
            if (v == null || !v.TextMarkdown || LblStatusSel == null) return;
            var doc = v.GetMarkdownLayout();
            if (doc == null || doc.MathIssues.Count == 0) return;
            int parseFail = 0, styleDrop = 0;
            foreach (var issue in doc.MathIssues)
            {
                if (issue.Degraded) styleDrop++; else parseFail++;
            }
            LblStatusSel.Text = parseFail > 0
                ? Localizer.Tf("有 {0} 条公式未能解析，已按原文 $...$ 显示（检查命令拼写与支持范围）", parseFail)
                : Localizer.Tf("有 {0} 条公式含不支持的样式命令（如 \\mathbf 的字重），已按普通样式排版", styleDrop);
        }

        /// <summary>
        /// Applies the new text once without forcing. On `MissingGlyphSupport` it asks the user and
        /// retries with forcing. Any result other than `Ok` aborts without recording undo.
        /// </summary>
        private void EditPdfTextElement(PdfElementVisual hitPdf)
        {
            if (hitPdf == null || hitPdf.IsLocked) return;
            string oldText = hitPdf.TextStr ?? "";
            string newText = CompactInputDialog.Show(this, "修改文本", "", oldText, false);
            // A null result means the dialog was cancelled, and identical text is a no-op.
            if (newText == null || newText == oldText) return;

            PdfTextEditResult r = _pdfManager.SetTextContent(hitPdf, newText, _currentPage, false);
            bool forcedApply = false;
            if (r == PdfTextEditResult.NewlineNotSupported)
            {
                UiMessageBox.Show(this,
                    "PDF 文本对象不支持换行（一个文本对象就是一行），本次修改未生效，内容保持不变。\n\n" +
                    "如果需要多行内容，请分成多个文本对象，或改用“标注/文本”工具新建文本。",
                    "不支持换行", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (r == PdfTextEditResult.MissingGlyphSupport)
            {
                var mr = UiMessageBox.Show(this,
                    "新增的字符可能不在该文本对象所用的内嵌字体里，替换后这些字符可能显示为空白或方框。\n\n" +
                    "点击“是”仍然替换（若显示异常可按 Ctrl+Z 撤销）；\n" +
                    "点击“否”放弃本次修改，内容保持不变（建议改用“标注/文本”工具新建文本对象）。",
                    "可能缺少字符", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (mr != MessageBoxResult.Yes) return;
                forcedApply = true;
                r = _pdfManager.SetTextContent(hitPdf, newText, _currentPage, true);
            }
            // Checked after the possible forced retry, so a retry result is validated as well.
            if (r == PdfTextEditResult.EmptyTextNotSupported)
            {
                UiMessageBox.Show(this, "文字内容不能清空为空串，本次修改未生效，内容保持不变。\n\n如果想去掉这段文字，请直接删除该文本对象。",
                    "不支持空文本", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (r != PdfTextEditResult.Ok)
            {
                UiMessageBox.Show(this, "当前 pdfium 版本不支持修改文本内容。", "不支持",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Captured locals let undo and redo reapply on the page, manager and force flag in
            // effect at the time of this edit, even if `_currentPage` or `_pdfManager` change
            // later.
            var capturedVis = hitPdf; var capturedPage = _currentPage; var capturedMgr = _pdfManager; var capturedForced = forcedApply;
            PdfRecord(new PdfTouchedActionCommand(capturedPage,
                () => { capturedMgr.SetTextContent(capturedVis, oldText, capturedPage, capturedForced); },
                () => { capturedMgr.SetTextContent(capturedVis, newText, capturedPage, capturedForced); },
                new List<PdfElementVisual> { capturedVis }));

            // The background is refreshed because the text change alters the rendered page
            // content.
            MarkDirty(); RefreshPdfBackground(); UpdatePdfElemPanel(hitPdf); UpdateSelectionStatus();
        }

        /// <summary>
        /// With null it shows the no-selection panel and switches `PropStack` to index 5 in edit
        /// mode or index 0 in Select mode. Otherwise it fills the properties panel while
        /// `_supPdfProp` is set, so change handlers such as `PdfColor_Changed` ignore these
        /// programmatic updates.
        /// </summary>
        private void UpdatePdfElemPanel(PdfElementVisual vis)
        {
            var noSel = FindName("PdfElemNoSelPanel") as Border;
            var prop = FindName("PdfElemPropPanel") as StackPanel;
            var lwPanel = FindName("PdfPathLineWPanel") as StackPanel;
            if (prop == null) return;
            // 面板即将隐藏或被替换，防抖期间的旧值不能再写回。
            _pdfLineWTimer?.Stop();
            _pdfLineWPendingSel = null;

            if (vis == null)
            {
                if (noSel != null) noSel.Visibility = Visibility.Visible;
                prop.Visibility = Visibility.Collapsed;
                if (lwPanel != null) lwPanel.Visibility = Visibility.Collapsed;
                if (_pdfEditModeActive) PropStack.SelectedIndex = 5;
                else if (_mode == "Select") PropStack.SelectedIndex = 0;
                UpdateAnnotToolButtons();
                return;
            }

            if (PropStack != null) PropStack.SelectedIndex = 5;
            if (noSel != null) noSel.Visibility = Visibility.Collapsed;
            prop.Visibility = Visibility.Visible;
            bool isImage = (vis.ElemType == PdfElemType.Image);
            SyncPdfLockButton(vis.IsLocked);

            // The previous suppression value is restored in `finally`, so an outer suppression
            // stays in effect.
            bool suppOld = _supPdfProp; _supPdfProp = true;
            try
            {
                var rotateBox = FindName("NumPdfRotate") as TextBox; if (rotateBox != null) rotateBox.Text = "0";
                var applyRotateBtn = FindName("BtnPdfApplyRotateBtn") as Button; if (applyRotateBtn != null) applyRotateBtn.IsEnabled = false;
            }
            finally { _supPdfProp = suppOld; }

            if (lwPanel != null)
            {
                bool isPathOrText = (vis.ElemType == PdfElemType.Path || vis.ElemType == PdfElemType.Text);
                lwPanel.Visibility = isPathOrText ? Visibility.Visible : Visibility.Collapsed;
                if (isPathOrText)
                {
                    var lwBox = FindName("NumPdfLineW") as TextBox;
                    if (lwBox != null && vis.PdfHandle != IntPtr.Zero)
                    {
                        // The shown width is the effective stroke width × `displayUserPt` /
                        // `canvasPt`, which equals the width × page scale. For example, 2 pt at
                        // scale 1.5 shows 3. When `displayUserPt` is not positive the raw width is
                        // shown, and the result is rounded to an integer.
                        double canvasPt = _pdfManager != null ? _pdfManager.GetPageSizePt(_currentPage).w : 72.0;
                        double pageScale = _pdfManager != null ? _pdfManager.GetPageScale(_currentPage).Item1 : 1.0;
                        double displayUserPt = canvasPt * pageScale;
                        bool supOld = _supPdfProp;
                        _supPdfProp = true;
                        try
                        {
                            float canvasW = vis.GetEffectiveStrokeWidthPt();
                            double userW = displayUserPt > 0 ? canvasW * displayUserPt / canvasPt : canvasW;
                            lwBox.Text = ((int)Math.Round(userW)).ToString();
                        }
                        finally { _supPdfProp = supOld; }
                    }
                }
            }

            {
                bool supOld = _supPdfProp; _supPdfProp = true;
                try
                {
                    ColorAlphaRow carStroke = FindName("CarPdfStroke") as ColorAlphaRow;
                    ColorAlphaRow carFill = FindName("CarPdfFill") as ColorAlphaRow;
                    TextBlock lblColor = FindName("PdfColorSectionHeader") as TextBlock;
                    Border colorCard = FindName("PdfColorCard") as Border;
                    if (isImage)
                    {
                        if (lblColor != null) lblColor.Visibility = Visibility.Collapsed;
                        if (carStroke != null) carStroke.Visibility = Visibility.Collapsed;
                        if (carFill != null) carFill.Visibility = Visibility.Collapsed;
                        if (colorCard != null) colorCard.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        if (lblColor != null) lblColor.Visibility = Visibility.Visible;
                        if (colorCard != null) colorCard.Visibility = Visibility.Visible;
                        if (carStroke != null)
                        {
                            // The edited colors are shown only after a color change; otherwise the
                            // element's original colors are shown.
                            var col = vis.ColorChanged ? vis.NewStrokeColor : vis.OrigStrokeColor;
                            carStroke.SetColor(col);
                            // The stroke row is always shown for text, but for paths only when
                            // they have a stroke.
                            bool showStroke = vis.ElemType == PdfElemType.Text || vis.HasStroke;
                            carStroke.Visibility = showStroke ? Visibility.Visible : Visibility.Collapsed;
                        }
                        if (carFill != null)
                        {
                            var col2 = vis.ColorChanged ? vis.NewFillColor : vis.OrigFillColor;
                            // Without a fill, the fill color is shown with alpha 0 but keeps its
                            // RGB values.
                            if (!vis.HasFill) col2 = Color.FromArgb(0, col2.R, col2.G, col2.B);
                            carFill.SetColor(col2);
                            // The fill row appears only for fillable paths.
                            bool showFill = vis.ElemType == PdfElemType.Path && vis.IsFillable;
                            carFill.Visibility = showFill ? Visibility.Visible : Visibility.Collapsed;
                        }
                    }
                }
                finally { _supPdfProp = supOld; }
            }
        }

        /// <summary>
        /// Returns "" for null or empty input, otherwise the first `max` characters plus an
        /// ellipsis. For example, "abcdef" with 3 gives "abc…".
        /// </summary>
        private static string TruncStr(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        /// <summary>
        /// Ignored while `_supPdfProp` is set. It applies the colors of the visible rows to every
        /// editable selected element. The "before" snapshots are taken once per burst of changes,
        /// and that undo entry is committed only when the 180 ms debounce fires.
        /// </summary>
        private void PdfColor_Changed(object sender, RoutedEventArgs e)
        {
            if (_supPdfProp) return;
            var selected = EditablePdfSelection;
            if (selected.Count == 0) return;
            var carStroke = FindName("CarPdfStroke") as ColorAlphaRow;
            var carFill = FindName("CarPdfFill") as ColorAlphaRow;
            if (carStroke == null || carFill == null) return;

            // A hidden row yields transparent, but its color is never applied because the matching
            // flag is false.
            bool strokeActive = carStroke.Visibility == Visibility.Visible;
            Color newStroke = strokeActive ? carStroke.GetColor() : Colors.Transparent;
            bool fillActive = carFill.Visibility == Visibility.Visible;
            Color newFill = fillActive ? carFill.GetColor() : Colors.Transparent;

            if (!_pdfColorUndoPending)
            {
                _pdfColorBeforeSnapshots = selected.Select(v => v.GetSnapshot()).ToList();
                // The generation and page are stored with the snapshots so the later commit can
                // tell which document state they belong to.
                _pdfColorCaptureGeneration = _pdfManager?.Generation ?? 0;
                _pdfColorCapturePage = _currentPage;
                _pdfColorUndoPending = true;
            }

            foreach (var v in selected)
            {
                v.ColorChanged = true;
                if (strokeActive) { v.NewStrokeColor = newStroke; v.HasStroke = newStroke.A > 0; }
                // Fill is applied only to paths, and alpha 0 turns the fill off; the same rule
                // applies to the stroke above.
                if (fillActive && v.ElemType == PdfElemType.Path) { v.NewFillColor = newFill; v.HasFill = newFill.A > 0; }
                v.Render();
            }
            _pdfManager?.MarkPageDirty(_currentPage);
            MarkDirty();

            // The timer is created once. `Stop` followed by `Start` restarts the 180 ms window, so
            // continuous color dragging results in one commit and one background refresh.
            if (_pdfColorDebounceTimer == null)
            {
                _pdfColorDebounceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
                _pdfColorDebounceTimer.Tick += (s2, ev2) => { _pdfColorDebounceTimer.Stop(); CommitPendingPdfColorUndo(true); RefreshPdfBackground(); };
            }
            _pdfColorDebounceTimer.Stop();
            _pdfColorDebounceTimer.Start();
        }

        /// <summary>后续操作失败（撤销重载等）时，把画布上残留的旧文档句柄对象清掉，避免再次访问崩溃。</summary>
        private void DiscardDanglingPdfElements()
        {
            _clip.ClearPdfElementClips(); _pdfInteract.Reset();
            foreach (var comp in _pdfElems.ToList())
            {
                comp.IsSelected = false;
                if (_pdfOnCanvas.Contains(comp)) { MainCanvas.RemoveVisual(comp); _pdfOnCanvas.Remove(comp); }
            }
            _pdfElems.Clear();
            _selection.RemoveAll(v => v is PdfElementVisual);
            _pdfManager?.InvalidateVisualGeneration();
            // Panels are refreshed so that none of them still points at a removed visual.
            UpdatePdfElemPanel(null); UpdateSelectionStatus(); UpdateButtonStates();
        }

        /// <summary>保存过程中的异常回退：把 PDF 重置到最近一次成功保存的版本，
        /// 这样丢失的编辑有明确边界（<see cref="_openedPdfBytes"/> 在每次无故障保存后推进），
        /// 而不是停留在残留半状态。</summary>
        private void RollbackPdfToLastSaved()
        {
            try
            {
                // With a manager and saved bytes, those bytes are reloaded on the current page and
                // the document is marked dirty; otherwise the manager is initialised again.
                // Exceptions are swallowed.
                if (_pdfManager != null && _openedPdfBytes != null)
                    ReinitFromBytes(_openedPdfBytes, _currentPage, markDirty: true);
                else
                    InitPdfElementManager(true, null);
            }
            catch { }
        }

        /// <summary>
        /// 把 <see cref="PdfElementManager.ApplyEditsAndSave"/> 包成"成功才前进 _openedPdfBytes"
        /// 或"失败就回退到上次已保存版本"的事务。返回 null 表示本次未写入。
        /// 异常会被吞掉（既有调用点不假设会抛出），仅以 null 区分成功/失败。
        /// </summary>
        private byte[] ApplyPdfEditsOrRollback(bool warnOnRollback)
        {
            byte[] afterEdits = null;
            // An exception is treated the same as a null result: both lead to rollback.
            try { afterEdits = _pdfManager.ApplyEditsAndSave(); }
            catch { }
            if (afterEdits == null)
            {
                RollbackPdfToLastSaved();
                if (warnOnRollback)
                    UiMessageBox.Show(this,
                        "应用 PDF 元素编辑时保存失败，已回滚到上次保存的版本。\n" +
                        "尚未写入文件的移动/改色/删除等编辑已被放弃，请重试或先用\"备份导出\"另存一份。" +
                        (TelraNia.PdfNativeApi.LastSaveError != null ? "\n\n原因：" + TelraNia.PdfNativeApi.LastSaveError : ""),
                        "保存失败", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            // Advanced only after a successful save, so later rollbacks return to these bytes.
            _openedPdfBytes = afterEdits;
            // Hidden objects that could not be removed are reported, but the save still counts as
            // successful.
            int hiddenFail = _pdfManager.LastHiddenRemoveFailures;
            if (hiddenFail > 0)
                UiMessageBox.Show(this, Localizer.Tf("有 {0} 个隐藏对象无法从文件中移除，已把它们移出页面（内容仍留在文件里）。", hiddenFail), Localizer.T("隐藏对象未能删除"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            return afterEdits;
        }

        // ═══════════════ PDF 元素编辑 - 应用到 PDF ═══════════════

        private byte[] GetPdfBaseBytes()
        {
            // A failed annotation flush is only explained to the user and does not stop the save.
            // The method returns null when there is nothing pending or when the reload fails, and
            // throws when applying the edits fails.
            if (!FlushAnnotationSuppressionIntoBaseBytes()) ExplainAnnotFlushFailOnce();
            if (_pdfManager == null || !_pdfManager.HasPendingEdits) return null;

            byte[] afterEdits = ApplyPdfEditsOrRollback(warnOnRollback: false);
            if (afterEdits == null)
                throw new InvalidOperationException("PDF 元素编辑应用失败，已回滚到上次保存的版本，本次操作已取消。");

            try
            {
                // Pages still marked dirty after the save are the ones that were skipped.
                var dirty = _pdfManager.GetDirtyPageIndices();
                if (dirty.Count > 0)
                {
                    // Indices are shown 1-based; for example, 0 and 2 become "1、3".
                    string dirtyNums = string.Join("、", dirty.Select(i => (i + 1).ToString()));
                    UiMessageBox.Show(this,
                        "第 " + dirtyNums + " 页的编辑在本次保存中未能写入文件（页面状态异常被跳过），这些修改已丢失。\n\n" +
                        "建议重新打开文件检查内容。", "部分页面保存失败", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // `_openedPdfBytes` now holds `afterEdits`, so the document is reloaded from the
                // saved result.
                if (!_pdfManager.Load(_openedPdfBytes, NormalizePdfPassword(_pdfPassword)))
                {
                    DiscardDanglingPdfElements();
                    UiMessageBox.Show(this,
                        "应用 PDF 元素编辑后重新加载文档失败，本次改动可能未能正确写入。\n\n" +
                        "当前会话内的保存与备份导出都无法进行，请立即重新打开文件。",
                        "重新加载失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
                _clip.ClearPdfElementClips();
                int pageCnt = _pdfManager.GetPageCount();
                // Every page is invalidated because the whole document was replaced.
                for (int i = 0; i < pageCnt; i++) _pdfManager.InvalidatePage(i);
                foreach (var comp in _pdfElems.ToList()) { comp.IsSelected = false; if (_pdfOnCanvas.Contains(comp)) { MainCanvas.RemoveVisual(comp); _pdfOnCanvas.Remove(comp); } }
                _pdfElems.Clear();
                _selection.RemoveAll(v => v is PdfElementVisual);
                _pdfManager.InvalidateVisualGeneration();
                UpdateButtonStates(); UpdatePdfElemPanel(null);
                if (_pdfEditModeActive)
                {
                    // Loading is deferred to Background priority so it runs after the current
                    // dispatcher work.
                    Dispatcher.BeginInvoke(new Action(() => LoadPdfElementsForCurrentPage()), System.Windows.Threading.DispatcherPriority.Background);
                }
                return afterEdits;
            }
            catch (Exception ex)
            {
                // Visuals are dropped and the document is rolled back to `_openedPdfBytes`, which
                // by this point already holds `afterEdits`; the exception is then rethrown to the
                // caller.
                DiscardDanglingPdfElements();
                RollbackPdfToLastSaved();
                UiMessageBox.Show(this, "应用 PDF 元素修改时出错：" + ex.Message, "保存警告",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                throw;
            }
        }
    }
}
