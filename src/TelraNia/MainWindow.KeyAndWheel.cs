/*
 * Handles keyboard and mouse-wheel input for the main window: deleting and multi-selecting
 * visuals, Ctrl shortcuts, layered Escape cancelling, Enter to finish multi-click drawings,
 * arrow-key nudging, and wheel zoom or page turning. Most paths work from the shared _selection
 * list, which Select keeps limited to compatible visuals. The delete and nudge paths split that
 * list into PDF elements and annotation visuals, because each group has its own removal, clamping
 * and undo route. Pending colour and property undo entries are committed before a delete so they
 * sit in history ahead of it.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelraNia.Ui;
using Editing;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using Windows.Globalization;
using Pdf = PdfSharp.Pdf;
namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works only in Select mode. PDF elements and annotations go down separate paths. If the
        /// tally confirmation for the annotations is declined, the method returns before any PDF
        /// element is removed.
        /// </summary>
        private void BtnDeleteSelectedObjs_Click(object sender, RoutedEventArgs e)
        {
            if (_selection.Count == 0 || _mode != "Select") return;
            // Flushes edits still in progress into the undo history first, so the delete record
            // comes after them.
            CommitPendingPdfColorUndo(false);
            CommitPendingPropUndo();
            var annItems = _selection.Where(v => !(v is PdfElementVisual)).ToList();
            if (!TryConfirmTallyDelete(annItems, out var annTally)) return;
            if (_selection.OfType<PdfElementVisual>().Any()) DeleteSelectedPdfElems();
            if (annItems.Count > 0)
            {
                foreach (var v in annItems)
                    if (v is SmartAnnotationVisual sA)
                    {
                        // A deleted smart annotation is unlinked from its parent, and its children
                        // are unlinked from it, with positions kept. The children are walked over
                        // a ToList snapshot rather than the live dictionary.
                        sA.DetachFromParentKeepPos();
                        foreach (var ch in sA.ChildrenNodes.Values.ToList()) ch?.DetachFromParentKeepPos();
                    }
                // The undo record is built while the visuals are still on the canvas and in the
                // page lists; removal happens only afterwards.
                RecordDeleteWithCopies(annItems, annTally);
                foreach (var v in annItems) MainCanvas.RemoveVisual(v);
                foreach (var v in annItems) RemoveVisualFromPages(v);
                // Only the annotation items are taken out here; the PDF elements were handled by
                // DeleteSelectedPdfElems.
                _selection.RemoveAll(annItems.Contains);
            }
            RefreshDxfLayerListIfOpen();
            ClearSel(false);
            MarkDirty();
        }

        /// <summary>
        /// A non-additive click clears the selection first. An additive click that mixes PDF
        /// elements with other visuals is ignored. Among annotations, the visuals must have the
        /// same runtime type and the same AnnTypeGroup. This check is skipped when either visual is
        /// a pasted image, or when both are anno-group visuals in the Anno edit group.
        /// </summary>
        private void Select(BaseVisual v, bool additive)
        {
            if (!additive) ClearSel(true);
            if (additive && _selection.Count > 0)
            {
                bool cur = v is PdfElementVisual, first = _selection[0] is PdfElementVisual;
                if (cur != first) return;
                if (!cur && !first
                    && !(_editGroup == "Anno" && IsAnnoGroup(v) && IsAnnoGroup(_selection[0]))
                    && !(v is PastedImageVisual) && !(_selection[0] is PastedImageVisual))
                {
                    if (_selection[0].GetType() != v.GetType()) return;
                    if (v is SmartAnnotationVisual sA2 && _selection[0] is SmartAnnotationVisual sB
                        && AnnTypeGroup(sA2.ShapeType) != AnnTypeGroup(sB.ShapeType)) return;
                }
            }
            // Re-selecting a visual that is already selected does not add it twice, but the panel
            // and status still refresh to show it.
            if (!_selection.Contains(v))
            {
                _selection.Add(v);
                v.IsSelected = true;
                v.Render();
            }
            FillPanel(v);
            UpdateLockSectionVisibility();
            UpdateDeleteSelBtnVisibility();
            UpdateSelectionStatus();
        }

        /// <summary>标注类别（用于多选前置条件）</summary>
        private static string AnnTypeGroup(string? shapeType)
        {
            // Null maps to the empty string. Every shape type starting with "文本" shares one group,
            // so "文本A" and "文本B" can be multi-selected together, and every type containing "水滴"
            // shares another. Any other name is its own group.
            if (shapeType == null) return "";
            if (shapeType.StartsWith("文本")) return "文本";
            if (shapeType.Contains("水滴")) return "水滴";
            if (shapeType == "圆形(线)") return "圆形(线)";
            if (shapeType == "矩形(线)") return "矩形(线)";
            if (shapeType == "横线文本") return "横线文本";
            return shapeType;
        }

        /// <summary>
        /// Branches are checked in order and the first one that handles the key returns. Shortcut
        /// priority therefore follows the order of the code.
        /// </summary>
        private void Window_KeyDown(object s, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (TryHandleViewShortcuts(e.Key)) { e.Handled = true; return; }
                if (e.Key == Key.A && TryHandleSelectAll()) { e.Handled = true; return; }
                // Ctrl+V pastes onto the canvas unless a text box has focus. Even then, an image
                // on the clipboard still goes to the canvas paste.
                bool textFocused = Keyboard.FocusedElement is TextBoxBase;
                if (e.Key == Key.V)
                {
                    if (!textFocused || ClipboardContainsImageSafe())
                    { ExecutePaste(); e.Handled = true; return; }
                }
                // 以下快捷键在编辑框焦点下交给 TextBox 原生处理
                if (!textFocused)
                {
                    // Ctrl+S is marked handled even when saving is disabled, so the key goes no
                    // further.
                    if (e.Key == Key.S) { if (BtnSave.IsEnabled) BtnSave_Click(null, null); e.Handled = true; return; }
                    if (e.Key == Key.O)
                    { BtnOpen_Click(null, null); e.Handled = true; return; }
                    if (e.Key == Key.F && BtnSearchText != null
                        && BtnSearchText.IsEnabled)
                    { EnterSearchMode(); e.Handled = true; return; } // Ctrl+F → 搜索文字
                    if (e.Key == Key.C)
                    {
                        // Copy tries the markdown flow selection, then the character selection,
                        // then the selected visuals. If none applies, the key falls through to the
                        // checks below.
                        if (CopyMdFlowSelection()) { e.Handled = true; return; }
                        if (CopyCharSelectionToClipboard()) { e.Handled = true; return; }
                        if (_selection.Count > 0) { CopySelection(); e.Handled = true; return; }
                    }
                }
            }
            // 翻页键：PageUp=上一页 / PageDown=下一页
            if (e.Key == Key.PageUp || e.Key == Key.PageDown)
            { HandlePageFlipKey(e.Key); e.Handled = true; return; }
            // Esc — 取消当前正在进行的所有绘图操作，无中间状态
            if (e.Key == Key.Escape)
            {
                // Each Escape press cancels only the first active operation in this list, so
                // repeated presses peel off one layer at a time. CancelToRead runs only when
                // nothing else is active, and that path leaves the event unhandled.
                if (_ocrSnipArmed || _ocrSnipBand)
                {
                    AbortOcrSnipBand();
                    e.Handled = true;
                    return;
                }
                if (_ocrBusy) { CancelOcrWork(); e.Handled = true; return; }
                if (_mdBuildCancel != null)
                {
                    CancelMarkdownBuild();
                    e.Handled = true;
                    return;
                }
                if (_vectorParseCancel != null)
                {
                    CancelVectorParse();
                    e.Handled = true;
                    return;
                }
                if (_txtExportRunning) { CancelTextExport(); e.Handled = true; return; }
                if (_autoOutlineRunning) { CancelAutoOutline(); e.Handled = true; return; }
                if (_isEraseBand || _isErasePoly)
                {
                    AbortEraseBand(); e.Handled = true; return;
                }
                if (_pasteMode)
                {
                    CancelPaste(); e.Handled = true; return;
                }
                // A drawing counts as pending when it is past step 0 with a preview visual, or
                // when a hole target is set.
                if ((_drawStep > 0 && _previewVisual != null)
                    || _holeTarget != null) { CancelPendingDraw(); e.Handled = true; return; }
                if (_compareMode) { ExitCompareMode(); e.Handled = true; return; }
                if (_searchMode) { ExitSearchMode(); e.Handled = true; return; }
                if (_txtSelAnchor >= 0)
                {
                    ClearTextSelection();
                    e.Handled = true; return;
                }
                if (_selection.Count > 0) { ClearSel(false); e.Handled = true; return; }
                if (TryCancelSelectMode()) { e.Handled = true; return; }
                CancelToRead(); return;
            }
            // Enter finishes a multi-click drawing only when the mode, the _drawStep value
            // compared on that line and the preview visual's type all match.
            if (e.Key == Key.Enter && _mode == "Erase" && _isErasePoly) { FinishErasePoly(); e.Handled = true; return; }
            // Enter 结束正在绘制的多段线 / 填充面积标注
            if (e.Key == Key.Enter && _mode == "Polyline" && _drawStep == 60 && _previewVisual is PolylineVisual) { FinishPolyline(); e.Handled = true; return; }
            if (e.Key == Key.Enter && _mode == "AreaDim" && _drawStep == 70 && _previewVisual is AreaDimensionVisual) { FinishAreaDim(); e.Handled = true; return; }
            if (e.Key == Key.Enter && _mode == "PolyMeasure" && _drawStep == PolyMeasureDrawStep && _previewVisual is PolylineMeasureVisual) { FinishPolyMeasure(); e.Handled = true; return; }
            // Enter 编辑PDF文字对象 / 编辑智能标记文字
            if (e.Key == Key.Enter && _drawStep == 0 && !(Keyboard.FocusedElement is TextBox) && _selection.Count == 1)
            {
                // Enter opens text editing only for a single selection, with no TextBox focused
                // and no drawing in progress. Locked smart annotations are skipped.
                if (_selection[0] is PdfElementVisual pev && pev.ElemType == PdfElemType.Text)
                { EditPdfTextElement(pev); e.Handled = true; return; }
                if (_selection[0] is SmartAnnotationVisual smd && IsPureTextAnnotation(smd) && !smd.IsLocked)
                { EditSmartTextAnnotation(smd); e.Handled = true; return; }
            }
            // Unlike the delete button, this path is not limited to Select mode. It is skipped
            // while a text box has focus, so Delete still edits text there.
            if (e.Key == Key.Delete && _selection.Count > 0 && !(Keyboard.FocusedElement is TextBoxBase))
            {
                CommitPendingPdfColorUndo(false);
                CommitPendingPropUndo();
                if (_selection.OfType<PdfElementVisual>().Any())
                {
                    var anSel = _selection.Where(v => !(v is PdfElementVisual)).ToList();
                    // Declining the confirmation consumes the key and deletes nothing, PDF
                    // elements included.
                    if (!TryConfirmTallyDelete(anSel, out var annTally)) { e.Handled = true; return; }
                    DeleteSelectedPdfElems();
                    if (anSel.Count > 0)
                    {
                        foreach (var v in anSel)
                            if (v is SmartAnnotationVisual sA)
                            {
                                sA.DetachFromParentKeepPos();
                                foreach (var ch in sA.ChildrenNodes.Values.ToList()) ch?.DetachFromParentKeepPos();
                            }
                        RecordDeleteWithCopies(anSel, annTally);
                        foreach (var v in anSel) MainCanvas.RemoveVisual(v);
                        foreach (var v in anSel) RemoveVisualFromPages(v);
                    }
                    RefreshDxfLayerListIfOpen();
                    ClearSel(false);
                    MarkDirty();
                    e.Handled = true;
                    return;
                }
                var anList = _selection.Where(v => !(v is PdfElementVisual)).ToList();
                // A selection with no annotations at this point has nothing to delete, but the key
                // is still consumed.
                if (anList.Count == 0) { e.Handled = true; return; }
                if (!TryConfirmTallyDelete(anList, out var annTally2)) { e.Handled = true; return; }
                foreach (var v in anList)
                    if (v is SmartAnnotationVisual sA)
                    {
                        sA.DetachFromParentKeepPos();
                        foreach (var ch in sA.ChildrenNodes.Values.ToList()) ch?.DetachFromParentKeepPos();
                    }
                RecordDeleteWithCopies(anList, annTally2);
                foreach (var v in anList) MainCanvas.RemoveVisual(v);
                foreach (var v in anList) RemoveVisualFromPages(v);
                RefreshDxfLayerListIfOpen();
                ClearSel(false);
                MarkDirty();
                e.Handled = true; return;
            }
            // 方向键微调选中对象：1 像素（Shift 10 像素），视口坐标系下
            if (_selection.Count > 0 && !(Keyboard.FocusedElement is TextBoxBase))
            {
                if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right)
                {
                    // Shift gives a 10-pixel step, otherwise 1. For example, Shift+Left gives the
                    // vector (-10, 0).
                    double step = (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) ? 10 : 1;
                    var d = e.Key == Key.Up ? new Vector(0, -step)
                          : e.Key == Key.Down ? new Vector(0, step)
                          : e.Key == Key.Left ? new Vector(-step, 0) : new Vector(step, 0);
                    var pdfSel = _selection.OfType<PdfElementVisual>().Where(p => p.Parent != null).ToList();
                    var annSel = _selection.Where(v => !(v is PdfElementVisual)).ToList();
                    // The delta is clamped for the PDF elements and then again for the
                    // annotations. The single delta applied to both groups therefore stays within
                    // both limits.
                    if (pdfSel.Count > 0 && _pdfManager != null)
                        d = ClampPdfDragDelta(d, pdfSel);
                    if (annSel.Count > 0)
                        d = ClampDelta(d);
                    if (pdfSel.Count > 0 && _pdfManager != null)
                    {
                        var (sx, sy) = _pdfManager.GetPageScale(_currentPage);
                        int rot = _pdfManager.GetPageRotation(_currentPage);
                        // The move command is recorded before the visuals are moved and written
                        // back. The page scale and rotation are read first so the PDF write-back
                        // uses page coordinates.
                        PdfRecord(new PdfMoveCommand(pdfSel, d, sx, sy, _pdfManager, _currentPage));
                        foreach (var p in pdfSel) { p.Move(d, null); _pdfManager.MarkPageDirty(_currentPage); }
                        foreach (var p in pdfSel) p.ApplyMoveToPdf(sx, sy, rot);
                        _pdfManager.MarkPageDirty(_currentPage);
                        // The background re-render is queued at Background priority, so it runs
                        // after the current input is processed rather than inside the key handler.
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => RefreshPdfBackground()));
                    }
                    if (annSel.Count > 0)
                    {
                        // Snapped smart annotations are detached first, so they move freely
                        // instead of following their snap host.
                        foreach (var v in annSel.OfType<SmartAnnotationVisual>().ToList())
                            if (v.SnapHost != null) v.DetachFromParentKeepPos();
                        // Position snapshots are restore actions taken before and after the move.
                        // Undo and redo each remove the seam copies and the visuals, apply one
                        // snapshot set, then re-add the visuals and rebuild the seam copies.
                        var befores = annSel.Select(MakePositionSnapshot).ToList();
                        foreach (var v in annSel) v.Move(d, null);
                        var afters = annSel.Select(MakePositionSnapshot).ToList();
                        foreach (var sv in annSel.OfType<StampVisual>().Where(s => s.IsSeamOriginal))
                            RebuildSeamCopies(sv);
                        var seamUndo = annSel.OfType<StampVisual>().Where(s => s.IsSeamOriginal).ToList();
                        Record(new AnnotationActionCommand(() =>
                        {
                            foreach (var sv in seamUndo) RemoveSeamCopies(sv.SeamId);
                            foreach (var v in annSel) MainCanvas.RemoveVisual(v);
                            foreach (var act in befores) act();
                            foreach (var v in annSel) MainCanvas.AddVisual(v);
                            foreach (var sv in seamUndo) RebuildSeamCopies(sv);
                        },
                        () =>
                        {
                            foreach (var sv in seamUndo) RemoveSeamCopies(sv.SeamId);
                            foreach (var v in annSel) MainCanvas.RemoveVisual(v);
                            foreach (var act in afters) act();
                            foreach (var v in annSel) MainCanvas.AddVisual(v);
                            foreach (var sv in seamUndo) RebuildSeamCopies(sv);
                        }));
                    }
                    MarkDirty();
                    e.Handled = true;
                }
            }
        }

        private void Window_KeyUp(object s, KeyEventArgs e)
        {
            // When Alt is released during the first step of a line draw, P2 is reset from the
            // current mouse position and the preview is redrawn without waiting for a mouse move.
            // WPF reports Alt as Key.System, which is why that key is also tested.
            if (e.Key == Key.LeftAlt || e.Key == Key.RightAlt || e.Key == Key.System)
            {
                if (_drawStep == 1 && _previewVisual is LineVisual lv)
                { var p = Mouse.GetPosition(MainCanvas); lv.P2 = Clamp(p); lv.Render(); }
            }
        }

        private void Viewport_MouseWheel(object s, MouseWheelEventArgs e)
        {
            // With Ctrl held, each wheel event moves exactly one zoom step, whatever the size of
            // its delta.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                e.Handled = true;
                StepZoomByWheel(e.Delta > 0 ? 1 : -1);
                return;
            }
            // 连续翻页：未加载文档、页数不足或正在绘制/粘贴时忽略
            int pageCount = _pdfManager != null && _pdfManager.IsLoaded ? _pdfManager.GetPageCount() : 0;
            // Wheel page turning applies only in read mode or the listed edit groups, with more
            // than one page and no drawing or paste in progress.
            if ((_readMode || _editGroup == "Anno" || _editGroup == "Shape"
                    || _editGroup == "PdfEdit" || _editGroup == "DxfEdit" || _editGroup == "ImageEdit")
                && pageCount > 1 && _drawStep == 0 && !_pasteMode)
            {
                double maxOffset = ViewportScroll.ScrollableHeight;
                double off = ViewportScroll.VerticalOffset;
                // A 0.5 tolerance absorbs fractional offsets. A page that cannot scroll counts as
                // being at the bottom.
                bool atBottom = maxOffset <= 0.5 || off >= maxOffset - 0.5;
                bool atTop = off <= 0.5;
                bool nextReq = e.Delta < 0 && atBottom && _currentPage < pageCount - 1;
                bool prevReq = e.Delta > 0 && atTop && _currentPage > 0;

                if (nextReq || prevReq)
                {
                    // 与当前方向相同−累加
                    // 已在相反方向请求（先下后上或先上后下）−重置
                    if (_wheelPageAcc != 0 && Math.Sign(_wheelPageAcc) != Math.Sign(e.Delta))
                        _wheelPageAcc = 0;
                    // The accumulator resets when the wheel direction reverses and is clamped to
                    // ±2×CmpReportCropH. The page flips once its magnitude reaches CmpReportCropH.
                    // With the usual 120 per notch, that takes ceil(CmpReportCropH / 120) notches
                    // pressed against the edge.
                    _wheelPageAcc = Math.Max(-CmpReportCropH * 2, Math.Min(CmpReportCropH * 2, _wheelPageAcc + e.Delta));

                    if (Math.Abs(_wheelPageAcc) >= CmpReportCropH)
                    {
                        _wheelPageAcc = 0;
                        int target = e.Delta < 0 ? _currentPage + 1 : _currentPage - 1;
                        // After the new page loads, the view scrolls to its top-left corner, so
                        // the next flip needs a fresh run of wheel notches.
                        LoadPage(target, true);
                        ViewportScroll.ScrollToVerticalOffset(0);
                        ViewportScroll.ScrollToHorizontalOffset(0);
                    }
                    e.Handled = true;
                }
                else _wheelPageAcc = 0; // 未触及边界,清零
            }
        }

        private void StepZoomByWheel(int direction)
        {
            // Markdown flow view has its own zoom steps. Otherwise the current factor is ScaleX /
            // ZoomBase, and the next factor is the first step above it or the last step below it,
            // allowing 0.0001 for rounding. With steps 0.5, 1 and 2 and a current factor of 1, the
            // result is 2 going up and 0.5 going down. Past either end the search gives 0, and the
            // zoom is left unchanged.
            if (!HasOpenDocument || CanvasScale == null) return;
            if (_mdFlowActive) { StepMdFlowZoom(direction); return; }
            var steps = EffectiveZoomSteps();
            double cur = CanvasScale.ScaleX / ZoomBase;
            double next = direction > 0
                ? steps.FirstOrDefault(zoom => zoom > cur + 0.0001)
                : steps.LastOrDefault(zoom => zoom < cur - 0.0001);
            if (next == 0) return;
            ApplyZoom(next);
        }
    }
}
