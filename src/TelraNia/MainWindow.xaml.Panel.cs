/*
 * Turns edits from the object property panels into changes on PDF page objects and canvas visuals,
 * and records an undo/redo command for each edit. Rotation, line width and image scaling map
 * canvas coordinates into PDF page space, apply an affine matrix through the native PDF API, mark
 * the object and page dirty, and then refresh the page background. The lock buttons switch the
 * lock state of one group of selected visuals at a time, and their captions are kept in step with
 * that state. Keyboard and text-input handlers filter the numeric boxes, debounce line-width
 * typing, and let Enter act as the matching Apply button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Editing;
using History;
using Licensing;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// PDF 对象绕各自包围盒中心旋转，写入页面对象矩阵。
        /// </summary>
        private void ApplyPdfRotationCore(
            List<PdfElementVisual> items, double angleDeg, int page)
        {
            // Nothing is done with an empty list or no loaded manager, so a later undo or redo of
            // this call is a no-op in those cases.
            if (items.Count == 0 || _pdfManager == null) return;

            // The angle arrives in degrees. One cos/sin pair is shared by every item, so all items
            // turn by the same amount, each about its own centre.
            double rad = angleDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);

            // Page size, scale, rotation and visible-box origin are read once per call. Every item
            // in the list is assumed to be on this one page.
            var (pw, ph) = _pdfManager.GetPageSizePt(page);
            var (scaleX, scaleY) = _pdfManager.GetPageScale(page);
            int rot = _pdfManager.GetPageRotation(page);
            _pdfManager.GetVisibleBoxOrigin(page, out double bxO, out double byO);

            foreach (var v in items)
            {
                // Visuals whose native handle is gone are skipped, and the other items are still
                // rotated.
                if (v.PdfHandle == IntPtr.Zero) continue;

                // 画布当前包围盒（视觉坐标）→ 绕中心转
                Rect bb = v.BoundsRect;
                // The centre comes from the canvas BoundsRect as it is now. The rotation pivot
                // therefore depends on the bounds at the moment of each apply, undo or redo.
                double cx, cy;
                PdfElementManager.MapCanvasPointToPdfPoint(rot,
                    bb.X + bb.Width / 2.0, bb.Y + bb.Height / 2.0,
                    pw, ph, scaleX, scaleY, bxO, byO, out cx, out cy);

                // q' = q − q·R + t·R
                double te = cx * (1 - cos) + cy * sin;
                double tf = -cx * sin + cy * (1 - cos);
                // The PDF matrix [a b c d e f] maps x' = a·x + c·y + e and y' = b·x + d·y + f, and
                // te/tf keep the centre fixed. For example, 90° about (100,200) gives te = 100+200
                // = 300 and tf = −100+200 = 100, and then (100,200) maps to (−200+300, 100+100) =
                // (100,200).
                PdfNativeApi.FPDFPageObj_Transform(v.PdfHandle, cos, sin, -sin, cos, te, tf);
                PdfNativeApi.FPDFPageObj_MarkDirty(v.PdfHandle);
                // The page is marked dirty inside the loop, once for each rotated item.
                _pdfManager?.MarkPageDirty(page);
            }
        }

        /// <summary>
        /// This is the undoable entry point. It applies the rotation at once, records the inverse,
        /// and then flags the document and redraws the page.
        /// </summary>
        private void ApplyPdfRotation(List<PdfElementVisual> selected, double angleDeg)
        {
            if (selected.Count == 0 || _pdfManager == null) return;

            // The item list, page and angle are copied into locals so the undo/redo closures still
            // target the same objects and page after the selection or the current page changes.
            var rotItems = new List<PdfElementVisual>(selected);
            int rotPage = _currentPage;
            double rotDeg = angleDeg;
            void rotApply() { ApplyPdfRotationCore(rotItems, rotDeg, rotPage); }

            rotApply();

            // Undo rotates by −angle about each item's centre as it stands at undo time. Redo
            // calls the same local function that was used for the first apply.
            PdfRecord(new PdfTouchedActionCommand(rotPage,
                () => ApplyPdfRotationCore(rotItems, -rotDeg, rotPage),
                rotApply,
                rotItems));
            MarkDirty();
            RefreshPdfBackground();
        }

        /// <summary>将文字对象的描边色设为其填充色。</summary>
        private static void SyncTextStrokeColorToFill(IntPtr textObj)
        {
            if (textObj == IntPtr.Zero) return;
            // The stroke colour is changed only when reading the fill colour succeeds. Otherwise
            // the existing stroke colour is left as it is.
            if (PdfNativeApi.FPDFPageObj_GetFillColor(textObj, out uint fr, out uint fg, out uint fb, out uint fa))
                PdfNativeApi.FPDFPageObj_SetStrokeColor(textObj, fr, fg, fb, fa);
        }

        /// <summary>
        /// Reads the integer width from NumPdfLineW, converts it to PDF points, and applies it to
        /// every non-image item. Text objects are also switched between fill-only and
        /// fill-plus-stroke rendering, and the change is recorded as an undoable command.
        /// </summary>
        private void ApplyPdfLineWidth(IEnumerable<PdfElementVisual> source)
        {
            var items = source.Where(v => v.ElemType != PdfElemType.Image).ToList();
            if (items.Count == 0) return;

            // A missing box, a non-integer or a negative value aborts silently. Zero is allowed
            // and means no stroke.
            if (!int.TryParse((FindName("NumPdfLineW") as TextBox)?.Text, out int lw) || lw < 0) return;
            float newLw = lw;

            // 显示像素 → PDF 点
            var (pagePtW, _) = _pdfManager.GetPageSizePt(_currentPage);
            var (sxTmp, _) = _pdfManager.GetPageScale(_currentPage);
            double dispPx = pagePtW * sxTmp;
            // The division cancels the page width, so pdfLw = newLw / scaleX. At a scale of 2, a
            // width of 3 px becomes 1.5 pt. A non-positive display width falls back to the raw
            // value.
            float pdfLw = dispPx > 0 ? newLw * (float)(pagePtW / dispPx) : newLw;

            // An early exit happens only when every item already has the target width, so no undo
            // entry is recorded for a no-op.
            if (items.All(v => Math.Abs(v.StrokeWidth - pdfLw) < 1e-6f)) return; // 全部没变

            var lwItems = new List<PdfElementVisual>(items);
            var oldWidths = items.Select(v => v.StrokeWidth).ToList();
            // 撤销环用的字段：应用前先快照，闭包只读这份快照
            var newStored = items.Select(v => v.ElemType == PdfElemType.Text
                ? (newLw > 0f ? 1f : pdfLw) : pdfLw).ToList();
            // Plain locals are captured instead of fields, so the closures are not affected by
            // later changes to _currentPage or _pdfManager.
            float newLwV = pdfLw;
            int lwPage = _currentPage;
            PdfElementManager lwMgr = _pdfManager;
            // Render modes and stroke colours are captured before the loop below changes them.
            // Undo depends on these pre-change values.
            var oldModes = items.Select(v => v.TextRenderMode).ToList();
            var oldStrokes = items.Select(v => (v.StrokeR, v.StrokeG, v.StrokeB, v.StrokeA)).ToList();

            for (int i = 0; i < items.Count; i++)
            {
                var v = items[i];
                if (v.PdfHandle == IntPtr.Zero) continue;
                // For text, newStored holds 1 whenever the entered width is positive, and the
                // requested thickness only decides the render mode. For other items it holds the
                // converted width.
                PdfNativeApi.FPDFPageObj_SetStrokeWidth(v.PdfHandle, newStored[i]);
                if (v.ElemType == PdfElemType.Text)
                {
                    // 从 0 转粗时描边色取当前填充色
                    if (pdfLw > 0f && oldModes[i] == 0)
                        SyncTextStrokeColorToFill(v.PdfHandle);
                    // PDF text render mode 2 is fill then stroke, and 0 is fill only. A positive
                    // width always turns stroke rendering on for text.
                    PdfNativeApi.FPDFTextObj_SetTextRenderMode(v.PdfHandle, pdfLw > 0f ? 2 : 0);
                }
                PdfNativeApi.FPDFPageObj_MarkDirty(v.PdfHandle);
                _pdfManager?.MarkPageDirty(_currentPage);
            }

            // 撤销：线宽 + 文字渲染模式 + 描边色
            PdfRecord(new PdfTouchedActionCommand(
                lwPage,
                () =>
                {
                    // Undo walks the same snapshot lists by index. lwItems, oldWidths, oldModes
                    // and oldStrokes were all built from items in the same order, so index i
                    // refers to the same object in each.
                    for (int i = 0; i < lwItems.Count; i++)
                    {
                        var v = lwItems[i];
                        if (v.PdfHandle == IntPtr.Zero) continue;
                        // For text, a recorded old width of 0 is not written back as 0 when the
                        // new width was positive. It becomes 1 instead, and the restored render
                        // mode decides whether the stroke shows.
                        PdfNativeApi.FPDFPageObj_SetStrokeWidth(v.PdfHandle,
                            v.ElemType == PdfElemType.Text
                                ? (oldWidths[i] == 0f ? (newLwV > 0f ? 1f : 0f) : oldWidths[i])
                                : oldWidths[i]);
                        if (v.ElemType == PdfElemType.Text)
                        {
                            PdfNativeApi.FPDFTextObj_SetTextRenderMode(v.PdfHandle, oldModes[i]);
                            // The old stroke colour is restored through the manager from the 0–255
                            // snapshot, scaled to 0–1. The old alpha is captured but not passed
                            // on.
                            lwMgr?.SetElementStrokeColor(v,
                                (float)oldStrokes[i].Item1 / 255f,
                                (float)oldStrokes[i].Item2 / 255f,
                                (float)oldStrokes[i].Item3 / 255f);
                        }
                        PdfNativeApi.FPDFPageObj_MarkDirty(v.PdfHandle);
                        lwMgr?.MarkPageDirty(lwPage);
                    }
                },
                () =>
                {
                    // Redo repeats the original apply steps and then refreshes the manager's
                    // colour data for text from the native handle.
                    for (int i = 0; i < lwItems.Count; i++)
                    {
                        var v = lwItems[i];
                        if (v.PdfHandle == IntPtr.Zero) continue;
                        PdfNativeApi.FPDFPageObj_SetStrokeWidth(v.PdfHandle, newStored[i]);
                        if (v.ElemType == PdfElemType.Text)
                        {
                            if (pdfLw > 0f && oldModes[i] == 0)
                                SyncTextStrokeColorToFill(v.PdfHandle);
                            PdfNativeApi.FPDFTextObj_SetTextRenderMode(v.PdfHandle, pdfLw > 0f ? 2 : 0);
                            lwMgr?.SyncTextObjColorsFromHandle(v.PdfHandle);
                        }
                        PdfNativeApi.FPDFPageObj_MarkDirty(v.PdfHandle);
                        lwMgr?.MarkPageDirty(lwPage);
                    }
                },
                lwItems));

            MarkDirty();
            RefreshPdfBackground();
        }

        private void PdfElemDeleteBtn_Click(object sender, RoutedEventArgs e) => DeleteSelectedPdfElems();

        /// <summary>
        /// Lock toggling for selected PDF elements. If every selected element is already locked,
        /// all of them are unlocked. Otherwise all of them are locked.
        /// </summary>
        private void BtnLockPdfElem_Click(object sender, RoutedEventArgs e)
        {
            var sel = _selection.OfType<PdfElementVisual>().ToList();
            if (sel.Count == 0) return;
            var beforeStates = sel.Select(v => v.IsLocked).ToList();
            // A mixed selection counts as not all locked, so clicking locks everything.
            bool allLocked = beforeStates.All(b => b);
            bool newState = !allLocked;
            foreach (var v in sel) { v.IsLocked = newState; v.Render(); }
            SyncPdfLockButton(newState);
            var snap = new List<PdfElementVisual>(sel);
            // Undo restores each element's own earlier state. The caption then shows "locked" if
            // any of those elements was locked before.
            Record(new AnnotationActionCommand(
                () => { for (int i = 0; i < snap.Count; i++) { snap[i].IsLocked = beforeStates[i]; snap[i].Render(); } SyncPdfLockButton(beforeStates.Any(b => b)); },
                () => { foreach (var v in snap) { v.IsLocked = newState; v.Render(); } SyncPdfLockButton(newState); }));
        }

        private void BtnLockImg_Click(object sender, RoutedEventArgs e)
        {
            // Where is used instead of OfType, so the list stays typed as BaseVisual and only
            // pasted images are included.
            var sel = _selection.Where(v => v is PastedImageVisual).ToList();
            if (sel.Count == 0) return;
            var beforeStates = sel.Select(v => v.IsLocked).ToList();
            bool allLocked = beforeStates.All(b => b);
            bool newState = !allLocked;
            foreach (var v in sel) { v.IsLocked = newState; v.Render(); }
            SyncImgLockButton(newState);
            var snap = new List<BaseVisual>(sel);
            Record(new AnnotationActionCommand(
                () => { for (int i = 0; i < snap.Count; i++) { snap[i].IsLocked = beforeStates[i]; snap[i].Render(); } SyncImgLockButton(beforeStates.Any(b => b)); },
                () => { foreach (var v in snap) { v.IsLocked = newState; v.Render(); } SyncImgLockButton(newState); }));
        }

        // ── 通用批量锁定 Handler ──────────────────────────────────
        private void BtnLockAnnotation_Click(object sender, RoutedEventArgs e)
        {
            // Covers every other selected annotation type, so the three lock handlers each act on
            // a separate part of the selection.
            var sel = _selection.Where(v => v is not PdfElementVisual && v is not PastedImageVisual).ToList();
            if (sel.Count == 0) return;
            var beforeStates = sel.Select(v => v.IsLocked).ToList();
            bool allLocked = beforeStates.All(b => b);
            bool newState = !allLocked;
            foreach (var v in sel) { v.IsLocked = newState; v.Render(); }
            SyncAnnotationLockButtons(newState);
            var snap = new List<BaseVisual>(sel);
            Record(new AnnotationActionCommand(
                () => { for (int i = 0; i < snap.Count; i++) { snap[i].IsLocked = beforeStates[i]; snap[i].Render(); } SyncAnnotationLockButtons(beforeStates.Any(b => b)); },
                () => { foreach (var v in snap) { v.IsLocked = newState; v.Render(); } SyncAnnotationLockButtons(newState); }));
        }

        /// <summary>同步所有注释锁定按钮文字。</summary>
        private void SyncAnnotationLockButtons(bool locked)
        {
            // One caption is shared by all six annotation lock buttons, so whichever panel is
            // showing reflects the same state.
            string label = locked ? "解锁对象" : "锁定对象";
            foreach (var name in new[] { "BtnLockAnn1", "BtnLockLine", "BtnLockShape", "BtnLockFreehand", "BtnLockPolygon", "BtnLockPolyline" })
            {
                if (FindName(name) is Button b)
                {
                    // Localizer.Bind is called on the Content property before the Chinese caption
                    // is assigned. Every caption sync in this class uses this order.
                    Localizer.Bind(b, ContentProperty);
                    b.Content = label;
                }
            }
            UpdatePanelLockState();
        }

        /// <summary>
        /// Builds the caption as a lock or unlock verb followed by the given noun. A button that
        /// cannot be found is ignored.
        /// </summary>
        private void SyncLockButtonText(string buttonName, bool locked, string noun)
        {
            if (FindName(buttonName) is not Button b) return;
            Localizer.Bind(b, ContentProperty);
            b.Content = locked ? "解锁" + noun : "锁定" + noun;
        }

        /// <summary>
        /// Like the image variant below, it updates the caption and then recomputes the panel's
        /// lock-dependent state.
        /// </summary>
        private void SyncPdfLockButton(bool locked)
        {
            SyncLockButtonText("BtnLockPdfElem", locked, "对象");
            UpdatePanelLockState();
        }

        private void SyncImgLockButton(bool locked)
        {
            SyncLockButtonText("BtnLockImg", locked, "图像");
            UpdatePanelLockState();
        }

        /// <summary>
        /// Debounces typing in the line-width box. Each change restarts a 250 ms timer and stores a
        /// fresh copy of the editable selection, so only the last value typed within the window is
        /// applied.
        /// </summary>
        private void NumPdfLineW_TextChanged(object sender, TextChangedEventArgs e)
        {
            // While _supPdfProp is set, programmatic writes to the box do not schedule an apply.
            if (_supPdfProp) return;
            if (_pdfLineWTimer == null)
            {
                _pdfLineWTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _pdfLineWTimer.Tick += (_, _) =>
                {
                    _pdfLineWTimer.Stop();
                    var sel = _pdfLineWPendingSel; _pdfLineWPendingSel = null;
                    if (_pdfManager == null || !_pdfManager.IsLoaded || sel == null || sel.Count == 0) return;
                    // Between the keystroke and the tick the document may have been reloaded.
                    // Items with a cleared handle or an epoch from an earlier document are dropped
                    // before applying.
                    sel.RemoveAll(v => v.PdfHandle == IntPtr.Zero || v.BoundEpoch != _pdfManager.DocumentEpoch);
                    if (sel.Count == 0) return;
                    ApplyPdfLineWidth(sel);
                };
            }
            _pdfLineWTimer.Stop();
            _pdfLineWTimer.Start();
            // The selection is captured at typing time, so a change of selection during the delay
            // does not redirect the edit.
            _pdfLineWPendingSel = EditablePdfSelection.ToList();
        }

        private void NumPdfLineW_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The line-width box accepts digits only, which rules out minus signs and decimal
            // points.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        // 数值框字符过滤：按插入后的完整文本校验
        private void NumBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A sender that is not a TextBox blocks all input.
            if (sender is not TextBox tb) { e.Handled = true; return; }
            var ch = e.Text;
            var oldText = tb.Text;
            var oldCaret = tb.CaretIndex;
            string s;
            // The candidate text is the text as it would be after this input, with a selection
            // replaced rather than added to. For example, "12" with "2" selected and "5" typed
            // gives "15".
            if (tb.SelectionLength > 0)
                s = oldText.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, ch);
            else
                s = oldText.Insert(oldCaret, ch);
            // Only rotation boxes may hold a negative value. All other boxes are validated with
            // negatives disallowed.
            bool isRotate = IsRotateBox(tb);
            e.Handled = !IsValidNumericString(s, isRotate);
        }

        /// <summary>
        /// A box counts as a rotation box if its name contains "Rotate" in any case, if it is named
        /// NumTextAngle, or if its Tag is "rotate". An unnamed box is never a rotation box,
        /// whatever its Tag.
        /// </summary>
        private static bool IsRotateBox(TextBox tb) =>
            tb?.Name != null && (tb.Name.IndexOf("Rotate", StringComparison.OrdinalIgnoreCase) >= 0
                || tb.Name == "NumTextAngle"
                || string.Equals(tb.Tag as string, "rotate", StringComparison.OrdinalIgnoreCase));

        private void BtnRotateText90_Click(object sender, RoutedEventArgs e)
        {
            if (NumTextAngle == null) return;
            // Text that is not a finite number counts as 0, so the first click gives 90.
            double curV = (NumberText.TryParseFinite(NumTextAngle.Text, out double parsed) ? parsed : 0.0) + 90.0;
            // The result is wrapped once. For example, 300 gives 390, which wraps to 30. The lower
            // branch applies only when the parsed value was below −450.
            if (curV >= 360.0) curV -= 360.0;
            else if (curV < -360.0) curV += 360.0;
            NumTextAngle.Text = NumberText.FormatInvariant(curV, "G6");
        }

        private void NumAngle_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox tb) { e.Handled = true; return; }
            string in_ = e.Text;
            // A minus is accepted only at the very start of the text and only if the text has no
            // minus yet.
            if (in_ == "-") { e.Handled = !(tb.CaretIndex == 0 && !tb.Text.Contains("-")); return; }
            // Digits and dots are accepted. This handler does not limit the number of dots.
            e.Handled = !in_.All(c => char.IsDigit(c) || c == '.');
        }

        private void NumBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 拦截空格
            if (e.Key == Key.Space) { e.Handled = true; return; }
            // 非旋转框不允许输入负号
            if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
            {
                // The minus key is blocked at key level for boxes that are not rotation boxes.
                if (!IsRotateBox(sender as TextBox)) { e.Handled = true; return; }
            }
            // Ctrl+V 粘贴：按粘贴后的完整文本校验
            if (e.Key == Key.V && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                // Only Ctrl+V is checked here. Other keys fall through unhandled.
                if (sender is not TextBox tb) return;
                string clip = "";
                // Failure to read the clipboard is ignored and treated as an empty paste, which
                // leaves the text valid.
                try { if (Clipboard.ContainsText()) clip = Clipboard.GetText(); } catch { }
                string s;
                if (tb.SelectionLength > 0)
                    s = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, clip);
                else
                    s = tb.Text.Insert(tb.CaretIndex, clip);
                bool isRotate = IsRotateBox(tb);
                if (!IsValidNumericString(s, isRotate)) { e.Handled = true; return; }
                // A paste into the line-width box is also refused if it contains a dot, which
                // matches the digit-only typing filter.
                if (tb.Name == "NumPdfLineW" && s.IndexOf('.') >= 0) { e.Handled = true; return; }
            }
        }

        // 数值串合法性：可选负号、数字、至多一个小数点
        private static bool IsValidNumericString(string s, bool allowNeg = true)
        {
            // Empty text counts as valid so the user can clear the box.
            if (string.IsNullOrEmpty(s)) return true;
            int start = 0;
            if (s[0] == '-')
            {
                if (!allowNeg) return false;
                // A lone minus is allowed as an intermediate state while a negative number is
                // being typed, when negatives are allowed.
                if (s.Length == 1) return true; // 单一负号允许输入
                start = 1;
            }
            int dots = 0;
            for (int i = start; i < s.Length; i++)
            {
                char c = s[i];
                // Examples: "12.5" and "." pass, "1.2.3" fails on the second dot, and "-3" fails
                // when allowNeg is false.
                if (c == '.') { dots++; if (dots > 1) return false; }
                else if (c < '0' || c > '9') return false;
            }
            return true;
        }

        // 旋转值为 0 或 360 的整数倍时视为无旋转
        private static bool IsEffectiveRotation(string text)
        {
            double v;
            // Text that does not parse, such as "" or "-", counts as no rotation, so the Apply
            // button stays disabled.
            if (!NumberText.TryParseFinite(text, out v)) return false;
            double a = Math.Abs(v);
            if (a < 1e-9) return false;
            // Whole turns are treated as no rotation. 720 and −360 give false, while 450 gives
            // true.
            if (Math.Abs(a % 360.0) < 1e-9) return false;
            return true;
        }

        private void NumPdfRotate_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_supPdfProp) return;
            var num = sender as TextBox;
            // The Apply button is enabled only when the entered angle would actually rotate
            // something.
            if (FindName("BtnPdfApplyRotateBtn") is Button btn) btn.IsEnabled = IsEffectiveRotation(num?.Text);
        }

        private void NumImgRotate_TextChanged(object sender, TextChangedEventArgs e)
        {
            var num = sender as TextBox;
            // This variant has no suppression check and runs on programmatic writes too. A write
            // of "0" still leaves the button disabled.
            if (FindName("BtnImgApplyRotateBtn") is Button btn) btn.IsEnabled = IsEffectiveRotation(num?.Text);
        }

        // Enter = 应用变换
        private void NumPdfScale_KeyDown(object sender, KeyEventArgs e)
        {
            // The click handler is invoked with null sender and args, so it must not read them.
            // Marking the key handled stops Enter from being processed further.
            if (e.Key == Key.Enter) { BtnPdfApplyScale_Click(null, null); e.Handled = true; }
        }
        private void NumPdfRotate_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { BtnPdfApplyRotate_Click(null, null); e.Handled = true; }
        }
        private void NumImgScale_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { BtnImgApplyScale_Click(null, null); e.Handled = true; }
        }
        private void NumImgRotate_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { BtnImgApplyRotate_Click(null, null); e.Handled = true; }
        }

        private void UpdateImagePanel(BaseVisual v)
        {
            // 同步锁定+变换面板到选中图像的当前状态
            SyncImgLockButton(v.IsLocked);
            {
                // The previous suppression flag is saved and restored in finally, so a caller that
                // had already set it keeps it set.
                bool old = _supProp; _supProp = true;
                try
                {
                    var sx = FindName("NumImgScaleX") as TextBox;
                    var sy = FindName("NumImgScaleY") as TextBox;
                    var ar = FindName("NumImgRotate") as TextBox;
                    // The fields are reset to identity values (100 %, 100 %, 0°) instead of
                    // showing the image's current transform, so values entered later are relative
                    // to its current state.
                    if (sx != null) sx.Text = "100";
                    if (sy != null) sy.Text = "100";
                    if (ar != null) ar.Text = "0";
                    if (FindName("BtnImgApplyScaleBtn") is Button bs) bs.IsEnabled = false;
                    if (FindName("BtnImgApplyRotateBtn") is Button br) br.IsEnabled = false;
                }
                finally { _supProp = old; }
            }
        }

        private void BtnImgApplyScale_Click(object sender, RoutedEventArgs e)
        {
            // Locked items are left out of scaling. Pasted images and PDF image elements are
            // gathered separately.
            var selImgs = _selection.OfType<PastedImageVisual>().Where(v => !v.IsLocked).ToList();
            var selPdfs = _selection.OfType<PdfElementVisual>().Where(v => v.ElemType == PdfElemType.Image && !v.IsLocked).ToList();
            if (selImgs.Count == 0 && selPdfs.Count == 0) return;
            var sxT = FindName("NumImgScaleX") as TextBox;
            var syT = FindName("NumImgScaleY") as TextBox;
            double scaleX, scaleY;
            // Each factor must parse as finite and be greater than 0 percent. Anything else aborts
            // without changes.
            if (!NumberText.TryParseFinite(sxT?.Text, out scaleX) || scaleX <= 0) return;
            if (!NumberText.TryParseFinite(syT?.Text, out scaleY) || scaleY <= 0) return;
            // 100 % on both axes would change nothing, so no undo entry is created.
            if (scaleX == 100 && scaleY == 100) return;
            double fx = scaleX / 100.0, fy = scaleY / 100.0;

            // When any pasted images are selected, only they are scaled in this call, and PDF
            // image elements in the same selection are left unchanged.
            if (selImgs.Count > 0)
            {
                // Undo/Redo
                var befores = selImgs.Select(v => MakePositionSnapshot(v)).ToList();
                // The group pivot is the mean of the image centres, so a multi-image selection
                // scales as one group.
                double cx = selImgs.Average(v => (v.P1.X + v.P2.X) / 2);
                double cy = selImgs.Average(v => (v.P1.Y + v.P2.Y) / 2);
                foreach (var v in selImgs)
                {
                    double ccx = (v.P1.X + v.P2.X) / 2, ccy = (v.P1.Y + v.P2.Y) / 2;
                    // Each centre moves away from the pivot by the factor. With pivot (100,100),
                    // an image centred at (150,100) that is 40×20, and fx = fy = 2, the new centre
                    // is (200,100), the half-sizes become 40 and 20, and P1 and P2 become (160,80)
                    // and (240,120).
                    double nx = cx + (ccx - cx) * fx, ny = cy + (ccy - cy) * fy;
                    double hx = Math.Abs(v.P2.X - v.P1.X) / 2 * fx, hy = Math.Abs(v.P2.Y - v.P1.Y) / 2 * fy;
                    // P1 and P2 are rebuilt from the centre and the positive half-sizes, so
                    // afterwards P1 is always the top-left corner.
                    v.P1 = new Point(nx - hx, ny - hy);
                    v.P2 = new Point(nx + hx, ny + hy);
                    v.Render();
                }
                var afters = selImgs.Select(v => MakePositionSnapshot(v)).ToList();
                // Undo and redo replay the position snapshots taken before and after, then
                // re-render each image.
                Record(new AnnotationActionCommand(
                    () => { for (int i = 0; i < selImgs.Count; i++) { befores[i](); selImgs[i].Render(); } },
                    () => { for (int i = 0; i < selImgs.Count; i++) { afters[i](); selImgs[i].Render(); } }));
            }
            else
            {
                // PDF 元素原地缩放
                // 撤销快照：取当前包围盒
                var pdfBoundsBefore = selPdfs.Select(v => v.BoundsRect).ToList();

                var (pdfPageW, pdfPageH) = _pdfManager.GetPageSizePt(_currentPage);

                // 当前画布显示尺寸
                double vdx = CanvasBorder.Width;
                // The display size is taken from CanvasBorder. If that is unset or non-positive,
                // the page size times the page scale is used instead.
                double vdy = CanvasBorder.Height;
                // 未设置尺寸时按页面尺寸 × 缩放计算
                if (double.IsNaN(vdx) || double.IsNaN(vdy) || vdx <= 0 || vdy <= 0)
                {
                    var (pw, ph) = _pdfManager.GetPageSizePt(_currentPage);
                    var (pageScaleX, pageScaleY) = _pdfManager.GetPageScale(_currentPage);
                    vdx = pw * pageScaleX;
                    vdy = ph * pageScaleY;
                }

                int rot = _pdfManager.GetPageRotation(_currentPage);
                // Display pixels per PDF point on each axis. These are used with the visible-box
                // origin to map between canvas and PDF space.
                double ncx = vdx / pdfPageW, ncy = vdy / pdfPageH;
                _pdfManager.GetVisibleBoxOrigin(_currentPage, out double bxO, out double byO);

                // 计算缩放基准点（选中元素包围盒中心的平均值）
                bool oddRot = (rot % 2 == 1);
                // For an odd rot value, the horizontal and vertical factors are swapped before
                // being applied in PDF space, because the canvas axes then run along the other
                // page axes.
                double scaleXv = oddRot ? fy : fx;
                double scaleYv = oddRot ? fx : fy;
                double baseCx = 0, baseCy = 0;
                foreach (var v in selPdfs)
                {
                    var vb = v.BoundsRect;
                    PdfElementManager.MapCanvasPointToPdfPoint(rot,
                        vb.X + vb.Width / 2, vb.Y + vb.Height / 2,
                        pdfPageW, pdfPageH, ncx, ncy, bxO, byO, out double pcx, out double pcy);
                    baseCx += pcx; baseCy += pcy;
                }
                // The pivot is the mean of the mapped centres of all selected items. Handles are
                // not checked here, so items without a handle still count towards the pivot.
                baseCx /= selPdfs.Count; baseCy /= selPdfs.Count;

                // 应用缩放
                foreach (var v in selPdfs)
                {
                    if (v.PdfHandle == IntPtr.Zero) continue;

                    // PDF 对象矩阵：(X - Cx)·scale + Cx = X·scale + Cx·(1-scale)
                    double te = baseCx * (1.0 - scaleXv);
                    // Translating by pivot·(1−scale) keeps the pivot fixed. With pivot (300,400)
                    // and scale 0.5, te = 150 and tf = 200, and (300,400) maps back to (150+150,
                    // 200+200).
                    double tf = baseCy * (1.0 - scaleYv);

                    PdfNativeApi.FPDFPageObj_Transform(v.PdfHandle,
                        scaleXv, 0, 0, scaleYv, te, tf);

                    PdfNativeApi.FPDFPageObj_MarkDirty(v.PdfHandle);

                    // 按新边界更新画布包围盒
                    if (PdfNativeApi.FPDFPageObj_GetBounds(v.PdfHandle,
                            out float vav, out float vbv, out float vrv, out float vtv))
                    {
                        var canvasRect = PdfElementManager.MapBoundsUserToCanvas(
                            rot, vav, vbv, vrv, vtv, pdfPageW, pdfPageH, ncx, ncy, bxO, byO);
                        // The canvas bounds are rebuilt from the object's new PDF bounds, with at
                        // least 1 px on each axis. If reading the bounds fails, the old rectangle
                        // and rendering are kept.
                        v.BoundsRect = new Rect(canvasRect.X, canvasRect.Y,
                            Math.Max(canvasRect.Width, 1), Math.Max(canvasRect.Height, 1));
                        v.Render();
                    }
                }

                // 创建完整 Undo/Redo 快照
                var (pgX, pgY) = _pdfManager.GetPageScale(_currentPage);
                // Undo is recorded as a bounds change. It takes the bounds captured before scaling
                // together with the page scale, display height, page and box origin.
                PdfRecord(new BoundsChangeAction(
                    selPdfs, pdfBoundsBefore, pgX, pgY, vdy,
                    _pdfManager, _currentPage, bxO, byO));

                _pdfManager?.MarkPageDirty(_currentPage);
                RefreshPdfBackground();
            }
            // 重置面板
            {
                // The scale fields are reset to 100 with suppression on, so change handlers do not
                // react to the reset, and Apply is disabled again.
                bool old = _supProp; _supProp = true;
                try
                {
                    if (sxT != null) sxT.Text = "100";
                    if (syT != null) syT.Text = "100";
                    if (FindName("BtnImgApplyScaleBtn") is Button b) b.IsEnabled = false;
                }
                finally { _supProp = old; }
            }
            // With exactly one selected item, the panel is refreshed from it. This also resets the
            // rotation field and the image lock caption.
            if (_selection.Count == 1) UpdateImagePanel(_selection[0]);
            UpdateSelectionStatus();
            MarkDirty();
        }
    }
}
