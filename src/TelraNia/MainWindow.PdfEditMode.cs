/*
 * Lets the main window edit the native objects of an opened PDF. It builds the PDF element manager
 * from the opened bytes, asking for a password when needed, and decides which edit groups
 * (PdfEdit, DxfEdit, ImageEdit, Erase) can be turned on for the current page. It also picks a
 * group after a paste or after annotations are converted, and handles clicking, rubber-band
 * selection and dragging of PDF elements. Deleting elements rewrites the document and records undo
 * as before/after byte copies. The methods share _pdfManager, _pdfElems, _pdfOnCanvas, _selection
 * and _openedPdfBytes. InitPdfElementManager must succeed before elements are loaded, and
 * HidePdfElements clears the old page's elements before a reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Removes one bend, by index, from a line or from the leader of a smart annotation. Undo
        /// is recorded only when a bend was really removed.
        /// </summary>
        private void DeleteBend(BaseVisual v, int idx)
        {
            var before = MakePositionSnapshot(v);
            // Any other visual type makes the && short-circuit to false, so deleted is false and
            // nothing is recorded.
            bool deleted = v is LineVisual line
                ? line.RemoveBendAt(idx)
                : v is SmartAnnotationVisual leader && leader.RemoveLeaderBendAt(idx);
            // If no bend was removed (bad index or unsupported visual), no undo entry and no dirty
            // mark are made.
            if (!deleted) return;
            var after = MakePositionSnapshot(v);
            // The command gets the position snapshots taken before and after the removal, so undo
            // and redo move between those two states.
            Record(new global::Editing.AnnotationActionCommand(() => before(), () => after()));
            MarkDirty();
        }

        // ════════════════════════════════════════════════════════════════
        // PDF 元素编辑
        // ════════════════════════════════════════════════════════════════

        private void Viewport_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // 折弯菜单：先于“画布右键菜单”判 —— 命中折弯点就只出折弯菜单。
            if (_bendMenuArmed)
            {
                // Each flag is cleared before its menu is tried, so an arming is used by one
                // release only. A release that misses a bend falls through to the vertex and
                // canvas checks.
                _bendMenuArmed = false;
                if (TryOpenBendMenu()) { e.Handled = true; return; }
            }
            // 节点右键菜单：先于“画布右键菜单”判 —— 命中节点就只出节点菜单。
            if (_vertexMenuArmed)
            {
                _vertexMenuArmed = false;
                if (TryOpenVertexMenu()) { e.Handled = true; return; }
            }
            // The canvas menu opens only when it was armed and neither the bend menu nor the
            // vertex menu took the event.
            if (!_ctxArmed) return;
            _ctxArmed = false;
            OpenCanvasContextMenu();
            e.Handled = true;
        }

        /// <summary>
        /// Keeps a circle inside the canvas by limiting its radius to the distance from the center
        /// to the nearest edge. Example: canvas 800×600 with center (100,300) gives distances 100,
        /// 700, 300 and 300, so maxR is 100. A point at (400,300) lies 300 away, so it is pulled
        /// along the same direction to (200,300).
        /// </summary>
        private Point ClampCircleRadius(Point center, Point pt)
        {
            double w = MainCanvas.ActualWidth, h = MainCanvas.ActualHeight;
            double maxR = Math.Min(Math.Min(center.X, w - center.X), Math.Min(center.Y, h - center.Y));
            // A center on or past an edge gives a zero or negative distance. The floor of 1 keeps
            // the radius positive in that case.
            maxR = Math.Max(1.0, maxR);
            Vector v = pt - center;
            if (v.Length > maxR) { v.Normalize(); pt = center + v * maxR; }
            return pt;
        }

        /// <summary>
        /// Rebuilds the PDF element manager from the opened bytes and returns whether a usable
        /// manager exists. Everything tied to the old manager is reset first (compare mode,
        /// dangling elements, OCR state, thin-line probe), then the old manager is disposed.
        /// Non-empty preNormalizedBytes take the LoadPrepared path instead of Load.
        /// </summary>
        private bool InitPdfElementManager(bool reportFailure = true, byte[] preNormalizedBytes = null)
        {
            ExitCompareMode();
            DiscardDanglingPdfElements();
            ResetOcrDocumentState();
            InvalidatePdfThinLineProbe();
            _pdfManager?.Dispose();
            _pdfManager = null;
            // With no opened bytes the method leaves _pdfManager null and reports failure without
            // any message.
            if (_openedPdfBytes == null || _openedPdfBytes.Length == 0)
                return false;
            _pdfManager = new PdfElementManager();
            bool prepared = preNormalizedBytes != null && preNormalizedBytes.Length > 0;
            byte[] managerBytes = prepared ? preNormalizedBytes : _openedPdfBytes;
            if (!(prepared
                ? _pdfManager.LoadPrepared(managerBytes, NormalizePdfPassword(_pdfPassword))
                : _pdfManager.Load(managerBytes, NormalizePdfPassword(_pdfPassword))))
            {
                _lastPdfLoadError = _pdfManager.LastLoadError;
                // A password-protected file counts as a success if the prompt loop later loads it;
                // the manager is then kept.
                if (_pdfManager.NeedsPassword && PromptForPdfPassword())
                    return true;
                _pdfManager.Dispose();
                _pdfManager = null;
                // With no manager, edit mode can't go on, so the window falls back to the Read
                // group.
                if (_pdfEditModeActive) SetEditGroup("Read", true);
                if (reportFailure)
                {
                    // The reason text ends in a comma so it joins the rest of the message into one
                    // sentence.
                    string reason = _pdfMgrLastFailureReason();
                    UiMessageBox.Show(this, reason + "PDF 页面将无法显示或编辑。\n\n" +
                                    "请用“关闭”结束当前文档，确认密码或文件可用后重新打开。",
                        "PDF 无法显示",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Null and empty both become null, so the manager sees the same thing for "no password"
        /// either way.
        /// </summary>
        private static string NormalizePdfPassword(string pwd)
        {
            return string.IsNullOrEmpty(pwd) ? null : pwd;
        }

        /// <summary>
        /// Maps the last load error to the opening phrase of the failure message. None and any
        /// value not listed fall to the generic text.
        /// </summary>
        private string _pdfMgrLastFailureReason()
        {
            switch (_lastPdfLoadError)
            {
                case PdfLoadError.Password: return "该 PDF 已加密，未获得正确的打开密码，";
                case PdfLoadError.Security: return "该 PDF 使用了本程序不受支持的安全方案，";
                case PdfLoadError.File: case PdfLoadError.Format: return "该 PDF 文件可能已损坏，";
                default: return "PDF 文档打开失败（文件可能已损坏或使用了不受支持的加密），";
            }
        }

        /// <summary>
        /// Asks for the password up to five times and reloads _openedPdfBytes with each try. Cancel
        /// (a null result) clears the stored password and stops. A failure that no longer needs a
        /// password also stops, since retyping can't help. Running out of tries sets the error to
        /// Password.
        /// </summary>
        private bool PromptForPdfPassword()
        {
            if (_pdfManager == null) return false;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // The count shown is the number of failed tries so far: the second prompt reads
                // "已尝试 1 次".
                string prompt = attempt == 0
                    ? "该 PDF 已加密，请输入打开密码："
                    : string.Format("密码不正确（已尝试 {0} 次），请重新输入：", attempt);
                string pwd = PasswordInputDialog.Show(this, prompt, "加密 PDF", "");
                if (pwd == null) { _pdfPassword = ""; return false; }
                _pdfPassword = pwd;
                _lastPdfLoadError = _pdfManager.LastLoadError;
                if (_pdfManager.Load(_openedPdfBytes, NormalizePdfPassword(pwd)))
                {
                    _lastPdfLoadError = PdfLoadError.None;
                    return true;
                }
                _lastPdfLoadError = _pdfManager.LastLoadError;
                if (!_pdfManager.NeedsPassword) { _pdfPassword = ""; return false; }
            }
            _lastPdfLoadError = PdfLoadError.Password;
            _pdfPassword = "";
            return false;
        }

        /// <summary>
        /// Hides the elements while the manager still exists, then resets OCR state and disposes
        /// the manager.
        /// </summary>
        private void DisposePdfElementManager()
        {
            HidePdfElements();
            ResetOcrDocumentState();
            _pdfManager?.Dispose();
            _pdfManager = null;
        }

        // ── PDF 元素编辑模式控制 ──

        private void EnterPdfEditMode()
        {
            // Does nothing until a manager has loaded. Loading the elements is queued at Loaded
            // priority, after the current work.
            if (_pdfManager == null || !_pdfManager.IsLoaded) return;
            FindName("PdfElemPropPanel");

            // 在 Dispatcher 上异步加载本页元素，让界面先渲染
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(LoadPdfElementsForCurrentPage));
        }

        private void ExitPdfEditMode()
        {
            // HidePdfElements only touches _pdfElems. Pasted images are therefore deselected here
            // one by one, working on a copied list because _selection changes inside the loop.
            _pdfInteract.ClearHover();
            HidePdfElements();
            ClearPdfElemSelection();
            // 粘贴的图片不参与编辑模式的显隐管理 —— 退出时单独取消选中
            foreach (var pv in _selection.OfType<PastedImageVisual>().ToList())
            {
                pv.IsSelected = false;
                pv.Render();
                _selection.Remove(pv);
            }
            UpdatePdfElemPanel(null);
            UpdateSelectionStatus();
            UpdateDeleteSelBtnVisibility();
            UpdateButtonStates();
        }

        /// <summary>
        /// Counts pasted images on the canvas, leaving out any visual held in _pasteVisuals.
        /// </summary>
        private bool CurrentPageHasPastedImage()
        {
            if (MainCanvas == null) return false;
            return MainCanvas.Visuals.OfType<PastedImageVisual>().Any(v => !_pasteVisuals.Contains(v));
        }

        /// <summary>
        /// Needs opened bytes and a loaded manager. After that, any one of these sources enables
        /// the group, checked from the cheapest to the most involved: pasted images, elements
        /// already loaded in edit mode, native editable objects, external annotations, or converted
        /// objects on the canvas.
        /// </summary>
        private bool PdfEditGroupAvailable()
        {
            if (_openedPdfBytes == null || _pdfManager == null || !_pdfManager.IsLoaded) return false;
            // 当前页粘贴进来的图片对象是可编辑的 —— 没有原生内容和批注也不该把这一档锁死
            if (CurrentPageHasPastedImage()) return true;
            if (_pdfEditModeActive && _pdfElems.Count > 0) return true;
            if (_pdfManager.PageHasEditableObjects(_currentPage)) return true;
            if (CountExternalAnnotations(_currentPage) > 0) return true;
            return CountConvertedOnCanvas() > 0;
        }

        private void ApplyPdfEditGroupAvailability()
        {
            if (TglPdfEdit == null) return;
            // The default tooltip is saved once, as its Chinese source, so it can be translated
            // again whenever the tip is reset.
            if (_pdfEditTipDefault == null) _pdfEditTipDefault = Localizer.Zh(TglPdfEdit.ToolTip as string);
            bool available = PdfEditGroupAvailable();
            TglPdfEdit.IsEnabled = available;
            // 没有可编辑对象就禁用这一档，并在提示里说明原因
            bool noEditable = !available && _openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded;
            TglPdfEdit.ToolTip = noEditable
                ? Localizer.T("当前页面没有可编辑的内容：既没有 PDF 原生元素，也没有粘贴进来的图像，也没有可转换的外部批注。")
                  + "\n" + Localizer.T("往这一页粘贴一张图像后，这一档会自动重新可用并切回来。")
                : Localizer.T(_pdfEditTipDefault);
        }

        private bool DxfEditGroupAvailable() => IsDxfDocument && HasDxfThinLineContent();

        /// <summary>
        /// Sets the enabled state and the tooltip of the DXF toggle. If the group is active and no
        /// longer available, the window drops back to Read.
        /// </summary>
        private void ApplyDxfEditGroupAvailability()
        {
            if (TglDxfEdit == null) return;
            bool available = DxfEditGroupAvailable();
            TglDxfEdit.IsEnabled = available;
            // Three tips: available, a DXF document with nothing editable, or not a DXF document
            // at all.
            TglDxfEdit.ToolTip = available
                ? Localizer.T("内容编辑模式")
                : (IsDxfDocument
                    ? Localizer.T("图纸里没有可编辑的线条或文本")
                    : Localizer.T("仅矢量图纸可用"));
            if (!available && _editGroup == "DxfEdit") SetEditGroup("Read", true);
        }

        private bool ImageEditGroupAvailable()
        {
            return HasImageDocument && MainCanvas != null
                                    && MainCanvas.AllVisuals.OfType<PastedImageVisual>().Any();
        }

        /// <summary>
        /// Same pattern for the image document: the group needs at least one pasted image among all
        /// canvas visuals.
        /// </summary>
        private void ApplyImageEditGroupAvailability()
        {
            if (TglImageEdit == null) return;
            bool available = ImageEditGroupAvailable();
            TglImageEdit.IsEnabled = available;
            TglImageEdit.ToolTip = available
                ? Localizer.T("内容编辑模式")
                : (HasImageDocument
                    ? Localizer.T("图像里还没有插入或粘贴的图片对象")
                    : Localizer.T("仅图像文档可用"));
            if (!available && _editGroup == "ImageEdit") SetEditGroup("Read", true);
        }

        // ── "整体拭除"按钮：按文档状态决定是否可用 ──
        private bool EraseGroupAvailable()
        {
            if (!HasOpenDocument || MainCanvas == null) return false;
            // One visual that is not a PDF element, not in _pasteVisuals, and neither hidden nor
            // locked is enough to make erasing available.
            foreach (BaseVisual v in MainCanvas.AllVisuals.OfType<BaseVisual>())
            {
                if (v is PdfElementVisual) continue;
                if (_pasteVisuals != null && _pasteVisuals.Contains(v)) continue;
                if (v.IsHidden || v.IsLocked) continue;
                return true;
            }
            // With no such visual, native objects on the PDF page or a bitmap background in an
            // image document still give something to erase.
            if (_openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded && _pdfManager.PageHasEditableObjects(_currentPage))
                return true;
            if (HasImageDocument && BgImage != null && BgImage.Source is BitmapSource)
                return true;
            return false;
        }

        private void ApplyEraseGroupAvailability()
        {
            if (RbErase == null) return;
            if (_eraseTipDefault == null) _eraseTipDefault = Localizer.Zh(RbErase.ToolTip as string);
            bool available = EraseGroupAvailable();
            RbErase.IsEnabled = available;
            // The "nothing to erase" text shows only when a document is open; without a document
            // the default tip is kept.
            RbErase.ToolTip = !available && HasOpenDocument
                ? Localizer.T("当前页面没有可拭除的对象：既没有可删除的本程序对象，PDF 这一页也没有可删除的原生内容。")
                  + "\n" + Localizer.T("往这一页添加对象后，这一档会自动重新可用。")
                : Localizer.T(_eraseTipDefault);
            if (!available && _editGroup == "Erase") SetEditGroup("Read", true);
        }

        // ── 重判 PDF 编辑模式下本页是否还有可编辑内容；全都没有了才退回阅读组 ──
        private void RejudgePdfEditContent()
        {
            // Only runs in PDF edit mode with a manager present.
            if (!_pdfEditModeActive) return;
            if (_pdfManager == null) return;
            List<PdfElementVisual> elems = _pdfManager.GetPageElements(_currentPage);
            // A null list means the page is not computed yet. The mode is kept rather than judged
            // on missing data.
            if (elems == null) return;           // 当前页元素还没算出来，等后续事件
            if (elems.Count > 0) return;         // 还有 PDF 原生内容可编辑
            if (CurrentPageHasPastedImage()) return;    // 还有粘贴进来的图片对象
            if (CountExternalAnnotations(_currentPage) > 0) return;   // 还有外部批注
            if (CountConvertedOnCanvas() > 0) return;                  // 还有转换出来的对象
            // Every source of editable content is empty, so the window returns to Read and the
            // toggle state is computed again.
            SetEditGroup("Read", true);
            ApplyPdfEditGroupAvailability();
        }

        // 切到 PDF 编辑组并选中选择工具，再 BeginInvoke(Loaded) 刷新选择状态与删除按钮可见性。
        private void ActivatePdfEditAndSelectMode(Cursor restoreCursor = null)
        {
            ActivateGroupAndSelect("PdfEdit", restoreCursor);
        }

        private void ActivateGroupAndSelect(string grp, Cursor restoreCursor = null)
        {
            // The group switch and the Select tool happen at once. The selection state and the
            // delete button are refreshed later, at Loaded priority.
            SetEditGroup(grp, false);
            EnsureSelectCheckedAfterPaste();
            if (restoreCursor != null) Cursor = restoreCursor;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                ApplySelectionStateForEditOrNarrow(this);
                UpdateDeleteSelBtnVisibility();
            }));
        }

        // 粘贴后确保选择工具处于选中状态
        private void EnsureSelectCheckedAfterPaste()
        {
            if (RbSelect == null) return;
            // The button is enabled before it is checked, because a disabled tool may not take the
            // checked state.
            if (!RbSelect.IsChecked.GetValueOrDefault())
            {
                RbSelect.IsEnabled = true;
                RbSelect.IsChecked = true;
            }
        }

        // 根据刚落地的这批对象决定进哪个编辑组 ── 图片可能排在后面，仅看末尾会误判。
        private void ReconcileModeAfterPaste(List<BaseVisual> committed)
        {
            // An image document with any pasted image in the batch goes straight to ImageEdit,
            // wherever that image sits in the list.
            if (committed == null || committed.Count == 0) return;
            if (HasImageDocument && committed.Any(v => v is PastedImageVisual))
            {
                ActivateGroupAndSelect("ImageEdit", null);
                return;
            }
            // If the current mode can already select every object, only the Select tool is made
            // sure of and the group stays.
            if (committed.All(CanSelectVisual))
            {
                EnsureSelectCheckedAfterPaste();
                return;
            }
            bool pdf = committed.All(IsPdfGroup);
            bool anno = committed.All(IsAnnoGroup);
            bool shape = committed.All(IsShapeGroup);
            bool dxf = IsDxfDocument && committed.All(v => v.IsDocumentContent);
            var preferred = new List<string>();
            // A batch where every object belongs to one group picks that group, tried in the order
            // PdfEdit, Anno, Shape, DxfEdit. A mixed batch lists every group that applies, in the
            // same order.
            if (pdf) preferred.Add("PdfEdit");
            else if (anno) preferred.Add("Anno");
            else if (shape) preferred.Add("Shape");
            else if (dxf) preferred.Add("DxfEdit");
            else
            {
                if (committed.Any(IsPdfGroup)) preferred.Add("PdfEdit");
                if (committed.Any(IsAnnoGroup)) preferred.Add("Anno");
                if (committed.Any(IsShapeGroup)) preferred.Add("Shape");
                if (IsDxfDocument && committed.Any(v => v.IsDocumentContent)) preferred.Add("DxfEdit");
            }
            // Groups that can't be turned on are skipped. Example: one PDF element plus one shape,
            // with PdfEdit unavailable, gives [PdfEdit, Shape], so Shape is chosen. If nothing
            // fits, Anno is used.
            foreach (string grp in preferred)
            {
                if (grp == "PdfEdit" && !PdfEditGroupAvailable()) continue;
                if (grp == "DxfEdit" && !DxfEditGroupAvailable()) continue;
                ActivateGroupAndSelect(grp, null);
                return;
            }
            ActivateGroupAndSelect("Anno", null);
        }

        private void ViewportBorder_SizeChanged(object s, SizeChangedEventArgs e)
        {
            // A viewport resize refits both markdown layouts and zoom, then schedules a background
            // re-render for the new size.
            TryRefitMarkdownOnResize();
            TryRefitMarkdownFlowOnResize();
            UpdateMdFlowZoomLayout();
            _bgRender.ScheduleBgRerender();
        }

        private void LoadPdfElementsForCurrentPage()
        {
            if (_pdfManager == null || !_pdfManager.IsLoaded) return;
            HidePdfElements();
            // The explicit size of CanvasBorder is used first. If it is not set, the size of
            // PageGrid is read after a forced layout. If that is still zero, only the buttons are
            // updated and no elements are loaded.
            double cw = CanvasBorder.Width, ch = CanvasBorder.Height;
            if (cw <= 0 || ch <= 0)
            {
                PageGrid.UpdateLayout();
                cw = PageGrid.ActualWidth; ch = PageGrid.ActualHeight;
                if (cw <= 0 || ch <= 0) { UpdateButtonStates(); return; }
            }
            // The object index is reset before the page is loaded, so ObjIndex values start again
            // for this page.
            _pdfManager.ResetObjIndex();
            _pdfElems = _pdfManager.LoadPageElementsFast(_currentPage, cw, ch);
            _pdfInteract.RefreshHoverVisual();

            // ── 把本页外部批注读成可编辑对象追加到画布。
            int importedAnnos = ImportAnnotationsForPage(_currentPage);
            // 本页没有原生可编辑元素，只有转换来的批注 —— 切去相应的编辑组。
            if (importedAnnos > 0 && _pdfElems.Count == 0 && _annotConvertApprovedPages.Contains(_currentPage))
                ScheduleConvertedSwitchOut();
            UpdatePdfStatusLabel();
            UpdatePdfElemPanel(null);    // 确保没有选中时面板收起
            UpdateButtonStates();
            // 告诉用户刚载入的批注已经转成可编辑对象
            if (importedAnnos > 0 && LblStatusSel != null)
            {
                int removed = _annotLastRemovedCount;
                // A removed count of zero means the original annotations are still in the
                // document, so the user is warned that the page will show everything twice.
                LblStatusSel.Text = removed > 0
                    ? string.Format("已把这一页的 {0} 个外部批注转成可编辑对象，文档里的原件已摘除 {1} 条", importedAnnos, removed)
                    : string.Format("已把这一页的 {0} 个外部批注转成可编辑对象；", importedAnnos)
                      + "注意：文档里的原件没能摘除，这一页会重影";
            }
        }

        // 批注转换后，按转换出的对象种类在下一帧切到对应的编辑组。
        private void ScheduleConvertedSwitchOut()
        {
            // Counts all converted visuals in MainCanvas.AllVisuals. Example: 3 shapes and 1
            // annotation choose Shape. None of either chooses nothing, and no switch is queued.
            List<BaseVisual> convertedNow = MainCanvas.AllVisuals.OfType<BaseVisual>()
                                                       .Where(IsConvertedAnnot).ToList();
            // A tie goes to the Anno group: with 2 shapes and 2 annotations, shape is not greater.
            int anno = convertedNow.Count(IsAnnoGroup);
            // 形体多于标注就进形体组；否则有标注就进标注组。
            string tgt = convertedNow.Count(IsShapeGroup) > anno ? "Shape"
                         : (anno > 0 ? "Anno" : null);
            if (tgt == null) return;
            // The switch is deferred to Loaded priority so it runs after the current load work
            // finishes.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                ActivateGroupAndSelect(tgt);
            }));
        }

        /// <summary>
        /// Removes from the canvas only the elements recorded in _pdfOnCanvas, clears the selected
        /// flag on every loaded element, then empties both lists.
        /// </summary>
        private void HidePdfElements()
        {
            _pdfInteract.ClearHover();
            foreach (var el in _pdfElems)
            {
                if (_pdfOnCanvas.Contains(el))
                    MainCanvas.RemoveVisual(el);
                el.IsSelected = false;
            }
            _pdfElems.Clear();
            _pdfOnCanvas.Clear();
        }

        // ── 元素鼠标交互 ──

        private bool HandlePdfElemMouseDown(Point canvasPoint, bool ctrl)
        {
            // Returns true when the press is used by PDF element handling. A pending click-through
            // left over from the last press is dropped first.
            _pdfPendingCycle = null;
            // 按住 Alt 时让出位置，不在这里处理 PDF 元素。
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                if (!ctrl) ClearPdfElemSelection();
                return false;
            }

            // The hit test gives the top element, the handle that was hit, and any element beneath
            // it that a click could reach instead.
            var hit = global::PdfTools.SelectionController.HitTestWithSelection(_pdfElems, canvasPoint);
            PdfElementVisual topEl = hit.Item1;
            string handle = hit.Item2;                        // 命中的控制点（"body" 为本体）
            PdfElementVisual beneath = hit.Item3;             // 被穿透的下层对象

            if (topEl == null)
            {
                if (!ctrl) ClearPdfElemSelection();
                return false;
            }

            if (!ctrl)
            {
                // 单击＝选中它：先取消非 PDF 元素的选中。
                foreach (var v in _selection.Where(v => !(v is PdfElementVisual)).ToList()) { v.IsSelected = false; v.Render(); }
                // A plain click leaves only PDF elements in the selection.
                _selection.RemoveAll(v => !(v is PdfElementVisual));
            }

            if (ctrl)
            {
                // ctrl+click 切换选中，先清掉非 PDF 元素的选中。
                var mix = _selection.Where(v => !(v is PdfElementVisual)).ToList();
                if (mix.Count > 0) { foreach (var v in mix) { v.IsSelected = false; v.Render(); } _selection.RemoveAll(v => !(v is PdfElementVisual)); }
                TogglePdfElemSelect(topEl);
            }
            else
            {
                if (beneath != null)
                {
                    // When something lies beneath, the selection is left as it is for now, and the
                    // lower object and the press point are kept for later.
                    _pdfPendingCycle = beneath;               // 记下下层对象与按下起点，留给后续处理
                    _pdfPendingCycleStart = canvasPoint;
                }
                else if (!topEl.IsSelected) { ClearPdfElemSelection(); SetPdfElemSelected(topEl, true); }

                // A locked element only updates the panel; no drag starts.
                if (topEl.IsLocked) { UpdatePdfElemPanel(topEl); UpdateDeleteSelBtnVisibility(); return true; }

                // 多选状态下按到控制点 ⇒ 收敛为只调这一个。
                bool resize = handle != null && handle != "body";
                // Grabbing a handle while several elements are selected narrows the selection to
                // this one, so only it is resized.
                if (resize && _selection.OfType<PdfElementVisual>().Count() > 1) { ClearPdfElemSelection(); SetPdfElemSelected(topEl, true); }

                // _drawStep is set to 99 for a handle hit and 98 for a body hit. _dragHandle keeps
                // which handle was hit.
                _drawStep = resize ? 99 : 98;
                _dragStart = canvasPoint;
                _dragHandle = handle;
                _pdfInteract.ResetDragDelta();
                if (resize) { topEl.BeginResizeDrag(); _pdfInteract.BeginResize(_selection.OfType<PdfElementVisual>().ToList()); }
                // 拿起前先备好拖动预览
                var dragViews = _selection.OfType<PdfElementVisual>().Where(e => !e.IsLocked).ToList();
                // The precise preview is asked for only when a single unlocked element is dragged.
                bool preciseDragPreview = dragViews.Count == 1;
                foreach (var dv in dragViews)
                    if (dv.DragPreviewImage == null)
                    {
                        try { dv.DragPreviewImage = GetPdfElemDragPreview(dv, preciseDragPreview); }
                        catch (InvalidOperationException)
                        {
                            // 取不到可用的拖动预览 ⇒ 宁可不动。
                            _drawStep = 0; _dragHandle = null; _pdfPendingCycle = null;
                            if (resize) topEl.EndResizeDrag();
                            return true;
                        }
                    }
                PdfElementVisual.NoteDragCarriersHeld(dragViews);
                // The mouse is captured only after every preview is ready, so moves outside the
                // viewport still reach the drag.
                ViewportBorder.CaptureMouse();
            }

            UpdatePdfElemPanel(topEl);
            UpdateDeleteSelBtnVisibility();
            return true;
        }

        private void HandlePdfElemRubberBandSelect(Rect rubberRect)
        {
            // Without Ctrl the box replaces the selection; with Ctrl it adds to it.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                ClearPdfElemSelection();
            foreach (PdfElementVisual el in _pdfElems)
            {
                // Hidden elements, and elements with a zero PdfHandle, can't be boxed.
                if (el.IsHidden || el.PdfHandle == IntPtr.Zero) continue;
                // 框选以实际字形墨迹为准。
                var bi = el.GetBounds();
                if (bi.IsEmpty || !el.IntersectsInk(rubberRect)) continue;
                // 只框住模式：墨迹须完全在框内。
                if (_selContainOnly && !el.ContainsInk(rubberRect)) continue;
                SetPdfElemSelected(el, true);
            }
            // The first selected PDF element stands for the whole selection in the properties
            // panel.
            PdfElementVisual rep = _selection.OfType<PdfElementVisual>().FirstOrDefault();
            UpdatePdfElemPanel(rep);
            UpdateDeleteSelBtnVisibility();
        }

        // ═══════════════ PDF 元素删除 ═══════════════
        private void DeleteSelectedPdfElems()
        {
            // Only selected elements that are not locked are deleted. With none, nothing happens.
            List<PdfElementVisual> list = _selection.OfType<PdfElementVisual>().Where(e => !e.IsLocked).ToList();
            if (list.Count == 0) return;

            // The document bytes are copied before the edit, for undo. delPage keeps the page in
            // case the user moves on. idxBefore keeps the old index of every loaded element for a
            // rollback.
            byte[] before = (byte[])_openedPdfBytes.Clone();
            int delPage = _currentPage;
            var idxBefore = _pdfElems.ToDictionary(e => e, e => e.ObjIndex);

            foreach (var e in list)
            {
                e.IsHidden = true; e.IsSelected = false;
                MainCanvas.RemoveVisual(e); _pdfOnCanvas.Remove(e);
            }
            _selection.RemoveAll(v => v is PdfElementVisual pv && pv.IsHidden);
            // 删后把剩余元素的顺序压实
            var asc = list.Where(e => !e.AboveContent).Select(e => e.ObjIndex).OrderBy(x => x).ToList();
            if (asc.Count > 0)
                foreach (PdfElementVisual sib in _pdfElems.Where(e => !e.AboveContent))
                {
                    int shift = 0;
                    foreach (int ri in asc) { if (ri >= sib.ObjIndex) break; shift++; }
                    sib.ObjIndex -= shift;
                }

            _pdfManager?.MarkPageDirty(_currentPage);
            MarkDirty();
            UpdatePdfElemPanel(null);
            var rr = RefreshPdfBackground();
            // With FailedAfterSwap the method returns with no rollback and no undo entry.
            if (rr == RefreshResult.FailedAfterSwap) return;
            if (rr != RefreshResult.Success)
            {
                // Any other failure puts back the indices, the visibility, the canvas membership
                // and the selection of the deleted elements.
                foreach (var kv in idxBefore) kv.Key.ObjIndex = kv.Value;
                foreach (var e in list)
                {
                    e.IsHidden = false; e.IsSelected = true;
                    if (!_pdfOnCanvas.Contains(e)) { _pdfOnCanvas.Add(e); MainCanvas.AddVisual(e); }
                    if (!_selection.Contains(e)) _selection.Add(e);
                    e.Render();
                }
                UpdatePdfElemPanel(list.FirstOrDefault()); UpdateSelectionStatus(); UpdateDeleteSelBtnVisibility();
                return;
            }

            // After a successful refresh the new bytes are copied. Undo and redo each load one of
            // the copies, rebuild the manager, and reload elements only if the deleted page is
            // still shown.
            byte[] after = (byte[])_openedPdfBytes.Clone();
            var getPre = MakeSnapshotGetter(before); var getPost = MakeSnapshotGetter(after);
            PdfRecord(new global::Editing.PdfActionCommand(delPage,
                () => { _openedPdfBytes = getPre(); InitPdfElementManager(); if (_currentPage == delPage) LoadPdfElementsForCurrentPage(); },
                () => { _openedPdfBytes = getPost(); InitPdfElementManager(); if (_currentPage == delPage) LoadPdfElementsForCurrentPage(); }));
        }
    }
}
