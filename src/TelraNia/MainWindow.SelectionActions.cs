/*
 * Handles the main window's selection-driven actions. These are a custom text-editing context menu
 * for input boxes, commands run on right-clicked objects (delete, bring to front, select same
 * kind), select-all, a batch property panel for multi-selection, and saving a marquee region of
 * the current page as a new single-page PDF. The context commands share `_selection` and
 * `_ctxTargets`, and each method that changes the selection ends by refreshing the property panel,
 * lock section, delete button and status bar. `FillMultiCommon` loads the batch controls under the
 * `_multiFilling` guard, and `MultiProp_Changed` writes user edits back to the objects. Cropping
 * depends on `NoteBandRect` having stored a band, which `CropRegionUser` converts to PDF user
 * space before `CropRegionToNewPage` builds the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        // ═══════ 键盘快捷键 ═══════

        // 弹出“文本编辑三件套”快捷菜单（无选区时为 全选 / 粘贴，有选区时为 复制 / 剪切 / 粘贴），
        // 菜单项上写明快捷键 Ctrl+C / Ctrl+X / Ctrl+V。
        private void ShowTextEditContextMenu(System.Windows.Controls.Primitives.TextBoxBase tb)
        {
            // Any `TextBoxBase` can arrive here, but only a plain `TextBox` exposes
            // `SelectionLength`; a `RichTextBox` therefore always gets the select-all variant.
            if (tb == null) return;
            ContextMenu cm = NewMenu();
            // 只有是 TextBox 且已选中文字时，才提供「复制」「剪切」
            var tb2 = tb as System.Windows.Controls.TextBox;
            // Copy and cut need selected text; with no selection the menu offers select-all
            // instead, so the first item always matches what the shortcut would do.
            if (tb2 != null && tb2.SelectionLength > 0)
            {
                cm.Items.Add(Item(Localizer.T("复制"), () => Clipboard.SetText(tb2.SelectedText), "Ctrl+C"));
                // The text goes to the clipboard before the box is changed; assigning an empty
                // string to `SelectedText` replaces the selection, removing the cut text from the
                // box.
                cm.Items.Add(Item(Localizer.T("剪切"), () => { Clipboard.SetText(tb2.SelectedText); tb2.SelectedText = ""; }, "Ctrl+X"));
            }
            else
            {
                cm.Items.Add(Item(Localizer.T("全选"), () => tb.SelectAll(), "Ctrl+A"));
            }
            cm.Items.Add(new Separator());
            // The clipboard is checked once, while the menu is built, so text copied while the
            // menu is open does not change the paste item.
            cm.Items.Add(Item(Localizer.T("粘贴"), () => tb.Paste(), "Ctrl+V", ClipboardContainsTextSafe()));
            cm.IsOpen = true;
            // Remembers the open menu in `_menuOpenedByClick` so other code in the window can find
            // it.
            _menuOpenedByClick = cm;
        }

        internal static bool ClipboardContainsTextSafe()
        {
            // WPF clipboard calls can throw when another process holds the clipboard; any failure
            // is reported as "no text" rather than breaking menu construction.
            try { return Clipboard.ContainsText(); } catch { return false; }
        }
        private void Window_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
                // 输入框里弹右键菜单时，改用自建的文本编辑菜单，并把快捷键明确写出来。
                var srcTb = (e.OriginalSource as System.Windows.Controls.Primitives.TextBoxBase);
                // `OriginalSource` is the innermost element under the pointer, so a right-click
                // inside any input box is caught here; other sources fall through with the event
                // unhandled and get their normal menus.
                if (srcTb != null)
                {
                    // Marking the event handled stops the built-in text box menu from also
                    // opening.
                    e.Handled = true;
                    ShowTextEditContextMenu(srcTb);
                    return;
                }
        }

        private void DeleteContextTargets()
        {
            // 选区为空时，先把右击时那一批对象放进选区（BtnDeleteSelectedObjs_Click 删的是选区）
            if (_selection.Count == 0 && _ctxTargets.Count > 0)
            {
                // When the selection already has objects, `_ctxTargets` is ignored and the
                // existing selection is what gets deleted; the `Contains` check keeps duplicates
                // out.
                foreach (var v in _ctxTargets) if (!_selection.Contains(v)) _selection.Add(v);
            }
            // 复用工具栏的“删除”逻辑
            BtnDeleteSelectedObjs_Click(null, null);
        }

        private void BringContextTargetsToFront()
        {
            // PDF content elements are left out, and sorting by `ZOrder` keeps the moved objects'
            // relative stacking: visuals at Z 3 and 7 are re-added in that order, so the former 7
            // still ends above the former 3.
            var list = _ctxTargets.Where(v => !(v is PdfElementVisual)).OrderBy(v => v.ZOrder).ToList();
            if (list.Count == 0) return;
            // Captured before removal, because `RemoveVisual` and `AddVisual` renumber the Z
            // orders.
            var before = list.Select(v => v.ZOrder).ToList();
            foreach (var v in list) MainCanvas.RemoveVisual(v);
            foreach (var v in list) MainCanvas.AddVisual(v);   // AddVisual 会把它们排到现存所有对象之上
            // Read after re-adding, so these are the new top-of-stack positions that redo must
            // restore.
            var after = list.Select(v => v.ZOrder).ToList();
            // before, after and list are index-aligned. Undo puts each visual back at the ZOrder
            // it had before the move, lowest first (the ones still on top then do not shift it),
            // and redo at the one AddVisual gave it, highest first.
            Action undo = () => { for (int i = 0; i < list.Count; i++) MainCanvas.RestoreVisualZOrder(list[i], before[i]); };
            // The move has already been done, so the recorded command only carries the undo and
            // redo closures; restoring runs highest first so later restores do not push earlier
            // ones down.
            Action redo = () => { for (int i = list.Count - 1; i >= 0; i--) MainCanvas.RestoreVisualZOrder(list[i], after[i]); };
            Record(new global::Editing.AnnotationActionCommand(undo, redo));
            MarkDirty();
            UpdateSelectionStatus();
        }

        private void SelectSameKindAsTarget()
        {
            // Only the first right-clicked target sets the kind; any other targets do not affect
            // the result.
            var t = _ctxTargets.FirstOrDefault();
            if (t == null) return;
            string key = SameKindKey(t);
            // Unlike `SelectAllOnPage`, this filter does not call `CanSelectVisual`, so every
            // same-kind object on the page qualifies except PDF elements and paste previews.
            var same = MainCanvas.AllVisuals.OfType<BaseVisual>().Where(v => !(v is PdfElementVisual) && !_pasteVisuals.Contains(v) && SameKindKey(v) == key).ToList();
            if (same.Count == 0) return;
            ClearSel(true);
            foreach (var v in same) if (!_selection.Contains(v)) { _selection.Add(v); v.IsSelected = true; v.Render(); }
            // The panel is filled from the last matched object, the same convention
            // `SelectAllOnPage` and `MultiChip_Click` use.
            FillPanel(same[same.Count - 1]);
            UpdateLockSectionVisibility(); UpdateDeleteSelBtnVisibility(); UpdateSelectionStatus();
        }

        // 「同类」的判定：智能标注按 AnnTypeGroup 分组，其他对象按具体类型。
        private static string SameKindKey(BaseVisual v)
        {
            // The prefixes keep group names and class names apart, so a group can never equal a
            // class key. Two smart annotations of different shape types match when `AnnTypeGroup`
            // maps them to the same group, while other visuals match only on their exact runtime
            // class.
            if (v is SmartAnnotationVisual sa) return "ann:" + AnnTypeGroup(sa.ShapeType);
            return "cls:" + v.GetType().Name;
        }

        private void OpenTemplateLibraryFromMenu()
        {
            // Opens the library only when `FeatureGate.B(8)` returns true; otherwise nothing
            // happens and no message is shown.
            if (!global::Licensing.FeatureGate.B(8)) return;
            new global::App.Redaction.LibraryWindow(this).ShowDialog();
        }

        // ═══════ 「编辑 → 全选」：选中当前页所有可编辑的对象 ═══════
        private void SelectAllOnPage()
        {
            if (MainCanvas == null) return;
            var list = MainCanvas.AllVisuals.OfType<BaseVisual>()
                .Where(v => !(v is PdfElementVisual) && !_pasteVisuals.Contains(v) && CanSelectVisual(v)).ToList();
            if (list.Count == 0) return;
            ClearSel(true);
            foreach (var v in list) { _selection.Add(v); v.IsSelected = true; v.Render(); }
            FillPanel(list[list.Count - 1]);
            UpdateLockSectionVisibility(); UpdateDeleteSelBtnVisibility(); UpdateSelectionStatus();
        }
        private bool HasSelectableObjectOnPage() =>
            MainCanvas != null && MainCanvas.AllVisuals.OfType<BaseVisual>()
                .Any(v => !(v is PdfElementVisual) && !_pasteVisuals.Contains(v) && CanSelectVisual(v));

        // 选中当前页的全部文字 —— 就是把选区锚在开头、焦点放在末尾。
        private bool SelectAllPageText()
        {
            var model = GetCurrentTextModel();
            if (model == null || model.Count == 0) return false;
            // Anchor 0 and focus `Count` span every character index of the page's text model.
            _txtSelAnchor = 0; _txtSelFocus = model.Count;
            UpdateCharSelectionVisual();
            // Still returns true even when no character selection results, because the select-all
            // was attempted on a non-empty model.
            if (HasCharSelection) UpdateStatusTextForSelection();
            return true;
        }

        // 「编辑 → 全选」的总入口：焦点在输入框里时返回 false，交回输入框自己处理；
        // 阅读模式下全选当前页文字，否则全选当前页的可编辑对象。
        private bool TryHandleSelectAll()
        {
            // Checked first so Ctrl+A inside any input box keeps its native behaviour before read
            // or edit mode is looked at.
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) return false;   // 让输入框自己处理 Ctrl+A
            if (_editGroup == "Read")
            {
                // In read mode only text is selected; there is no fallback to selecting objects.
                if (SelectAllPageText()) return true;
                return false;
            }
            if (MainCanvas == null) return false;
            // Returning false tells the caller nothing was selected, instead of clearing the
            // current selection for an empty result.
            if (!HasSelectableObjectOnPage()) return false;
            SelectAllOnPage();
            return true;
        }

        // ═══════ 右侧属性面板：多选批量编辑 ═══════

        private void UpdateMultiSelectionPanel()
        {
            if (PanelMultiSel == null) return;
            if (_selection.Count < 2)
            {
                PanelMultiSel.Visibility = Visibility.Collapsed;
                if (PropStack != null) PropStack.Visibility = Visibility.Visible;
                // Clearing the signature forces the chips to be rebuilt the next time two or more
                // objects are selected.
                _multiSig = "";
                return;
            }
            PanelMultiSel.Visibility = Visibility.Visible;
            if (LblMultiSelCount != null) LblMultiSelCount.Text = Localizer.Tf("已选中 {0} 个对象", _selection.Count);
            // Largest group first, then ordinal name order, for a stable chip order: 3 rectangles
            // and 2 arrows list the rectangles first.
            var groups = _selection.GroupBy(MultiTypeLabel).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToList();
            bool mixed = groups.Count > 1;
            // A single-type selection keeps the normal property stack; a mixed one hides it and
            // shows only the shared-property panel.
            if (PropStack != null) PropStack.Visibility = mixed ? Visibility.Collapsed : Visibility.Visible;
            if (PanelMultiCommon != null) PanelMultiCommon.Visibility = mixed ? Visibility.Visible : Visibility.Collapsed;
            // The signature is the count plus the ordered group labels, for example "5|A;B"; chips
            // are rebuilt only when it changes, not on every selection refresh.
            string sig = _selection.Count + "|" + string.Join(";", groups.Select(g => g.Key));
            if (sig != _multiSig) { _multiSig = sig; BuildMultiTypeChips(groups); }
            if (mixed) FillMultiCommon();
        }

        private static string MultiTypeLabel(BaseVisual v)
        {
            // Groups by the first item of `DescribeCardObject`, the label shown to the user, so
            // objects with the same display label are treated as one type.
            return v == null ? "" : DescribeCardObject(v).Item1;
        }

        private void BuildMultiTypeChips(List<IGrouping<string, BaseVisual>> groups)
        {
            if (PanelMultiSelTypes == null) return;
            PanelMultiSelTypes.Children.Clear();
            // The "all" chip gets an empty key, which `MultiChip_Click` treats as a no-op, so
            // clicking it leaves the selection unchanged.
            PanelMultiSelTypes.Children.Add(MakeChip(Localizer.Tf("全部 ({0})", _selection.Count), "", true));
            foreach (var g in groups) PanelMultiSelTypes.Children.Add(MakeChip(Localizer.Tf("{0} ({1})", g.Key, g.Count()), g.Key, false));
        }

        private Button MakeChip(string text, string key, bool primary)
        {
            // Only the primary "all" chip uses the accent background; type chips are white.
            var b = new Button { Content = text, Tag = key, FontSize = 10.5, Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 4, 4), Cursor = Cursors.Hand, BorderThickness = new Thickness(1),
                BorderBrush = Widgets.ThemeBrushes.BrushBorderStrong, Background = primary ? Widgets.ThemeBrushes.BrushAccentSoft : Brushes.White };
            b.Click += MultiChip_Click;
            return b;
        }

        private void MultiChip_Click(object sender, RoutedEventArgs e)
        {
            var key = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(key) || _selection.Count < 2) return;
            var keep = _selection.Where(v => MultiTypeLabel(v) == key).ToList();
            // Nothing changes if no object has the label or if every object already has it.
            if (keep.Count == 0 || keep.Count == _selection.Count) return;
            // Dropped objects are deselected and redrawn before the list is replaced, so no stale
            // highlight remains.
            foreach (var v in _selection) if (!keep.Contains(v)) { v.IsSelected = false; v.Render(); }
            _selection.Clear();
            _selection.AddRange(keep);
            FillPanel(keep[keep.Count - 1]);
            UpdateLockSectionVisibility(); UpdateDeleteSelBtnVisibility(); UpdateSelectionStatus();
        }

        private void FillMultiCommon()
        {
            if (_selection.Count == 0) return;
            // The previous flag value is saved and restored in `finally`, so a nested call cannot
            // clear the guard early and an exception cannot leave it set.
            bool was = _multiFilling;
            _multiFilling = true;
            try
            {
                // Only objects whose compatibility is not `None` feed the controls; if none
                // qualify, all selected objects are used so the controls still show something.
                var shown = _selection.Where(v => CompatOf(v) != ObjectCompat.None).ToList();
                if (shown.Count == 0) shown = _selection.ToList();
                bool mixed = false;
                // Red, red and blue give two distinct colours, so the first shown object's colour
                // is displayed and the set is flagged as mixed.
                var strokes = shown.Select(v => v.MainColor).Distinct().ToList();
                if (strokes.Count == 1) CarMultiStroke?.SetColor(strokes[0]);
                else { CarMultiStroke?.SetColor(shown[0].MainColor); mixed = true; }
                var fills = shown.Select(v => v.FillColor).Distinct().ToList();
                if (fills.Count == 1) CarMultiFill?.SetColor(fills[0]);
                else { CarMultiFill?.SetColor(shown[0].FillColor); mixed = true; }
                var widths = shown.Select(v => v.LineWidth).Distinct().ToList();
                // Uses invariant "0.##" formatting: 1.5 shows as "1.5", 2.0 as "2", 0.333 as
                // "0.33".
                if (widths.Count == 1) { if (NumMultiLineW != null) NumMultiLineW.Text = global::Licensing.NumberText.FormatInvariant(widths[0], "0.##"); }
                else { if (NumMultiLineW != null) NumMultiLineW.Text = ""; mixed = true; }
                var kinds = shown.Select(v => v.StrokeKind).Distinct().ToList();
                if (CmbMultiStroke != null)
                {
                    if (kinds.Count == 1)
                    {
                        // The combo item is matched by ordinal string equality on its content; if
                        // no item matches, the previous selection stays.
                        foreach (ComboBoxItem it in CmbMultiStroke.Items) if (string.Equals(it.Content as string, kinds[0], StringComparison.Ordinal)) { CmbMultiStroke.SelectedItem = it; break; }
                    }
                    else { CmbMultiStroke.SelectedIndex = -1; mixed = true; }
                }
                // The mixed label appears if any one of the four properties differs across the
                // shown objects.
                if (LblMultiMixed != null) LblMultiMixed.Visibility = mixed ? Visibility.Visible : Visibility.Collapsed;
            }
            finally { _multiFilling = was; }
        }

        private void MultiProp_Changed(object sender, RoutedEventArgs e)
        {
            // `_multiFilling` blocks the change events that `FillMultiCommon` raises while setting
            // controls programmatically, so loading the panel never edits objects.
            if (_supProp || _multiFilling || !IsLoaded) return;
            if (_selection.Count < 2) return;
            var shown = _selection.Where(v => CompatOf(v) != ObjectCompat.None).ToList();
            if (shown.Count == 0) return;
            double w = 0;
            // The width must parse as a finite number above zero; input such as "0" or "abc"
            // returns before any undo state is registered.
            if (sender == NumMultiLineW) { if (!global::Licensing.NumberText.TryParseFinite(NumMultiLineW.Text, out w) || w <= 0) return; }
            else if (sender == CmbMultiStroke)
            {
                // After `FillMultiCommon` sets index -1 for mixed stroke kinds the combo has no
                // item, and this event is ignored.
                if (!(CmbMultiStroke.SelectedItem is ComboBoxItem)) return;
            }
            // Before-state is registered for every affected object ahead of any change, so one
            // edit can be undone for the whole group.
            foreach (var v in shown) RegisterPropBefore(v);
            if (sender == CarMultiStroke)
            {
                var col = CarMultiStroke.GetColor();
                foreach (var v in shown) { v.MainColor = col; v.Render(); }
            }
            else if (sender == CarMultiFill)
            {
                var col = CarMultiFill.GetColor();
                foreach (var v in shown) { v.FillColor = col; v.Render(); }
            }
            else if (sender == NumMultiLineW)
            {
                foreach (var v in shown) { v.LineWidth = w; v.Render(); }
            }
            else if (sender == CmbMultiStroke)
            {
                var kind = (CmbMultiStroke.SelectedItem as ComboBoxItem).Content as string;
                if (string.IsNullOrEmpty(kind)) return;
                foreach (var v in shown) { v.StrokeKind = kind; v.Render(); }
            }
            else return;
            // After a batch write all shown objects share the edited value, so the mixed hint is
            // hidden.
            if (LblMultiMixed != null) LblMultiMixed.Visibility = Visibility.Collapsed;
            MarkDirty();
            UpdateSelectionStatus();
        }

        private void BtnMultiTemplate_Click(object sender, RoutedEventArgs e) => OpenTemplateLibraryFromMenu();

        private void BtnMultiDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            BtnDeleteSelectedObjs_Click(sender, e);
        }


        // ═══════ 「裁剪并另存为新单页」 ═══════

        // 框选结束时调用，记下这次框的矩形（画布坐标）；太小的框视为没有
        internal void NoteBandRect(System.Windows.Rect band)
            => _lastBandCanvas = !band.IsEmpty && band.Width >= 6 && band.Height >= 6 ? band : System.Windows.Rect.Empty;

        // 右键落点是否在最近一次框选矩形内（含一点边缘余量）
        internal bool CropRegionHits(System.Windows.Point canvasPt)
        {
            if (_lastBandCanvas.IsEmpty) return false;
            // Inflating by 4 on each side grows a band at (10,10) sized 100×50 to (6,6) sized
            // 108×58, so a right-click just outside the edge still counts.
            var r = _lastBandCanvas; r.Inflate(4, 4);
            return r.Contains(canvasPt);
        }

        // 菜单项是否可用：得有一份 PDF 文档在手，且上一次有框选矩形
        internal bool CanCropRegion => HasPdfDocument && !_lastBandCanvas.IsEmpty && _pdfManager != null && _pdfManager.IsLoaded;

        // 把框选的画布矩形换算成「当前页」PDF 的用户空间（左下原点）矩形；换算后太小则返回空
        private Rect CropRegionUser(int page)
        {
            if (_lastBandCanvas.IsEmpty) return Rect.Empty;
            // A page without a positive size cannot be mapped, so the crop is treated as empty.
            var (pdfW, pdfH) = _pdfManager.GetPageSizePt(page);
            if (pdfW <= 0 || pdfH <= 0) return Rect.Empty;
            int rot = _pdfManager.GetPageRotation(page);
            double upp = OcrUnitsPerPoint(page);
            // The negated test also rejects NaN, which `upp <= 0` would let through.
            if (!(upp > 0)) return Rect.Empty;
            ReadVisibleBoxOrigin(page, out double offX, out double offY);
            var user = MapBandToUserRect(rot, _lastBandCanvas, upp, pdfW, pdfH, offX, offY);
            // Regions under 2 pt in either dimension after conversion are rejected, on top of the
            // 6-unit canvas minimum in `NoteBandRect`.
            if (user.Width < 2 || user.Height < 2) return Rect.Empty;
            return user;
        }

        // 纯换算：把画布坐标系（左上原点）里的一个矩形，按页面旋转角 rot 换回 PDF 用户空间（左下原点）矩形。
        // 换算结果以可见框左下角为 0,0，再加回可见框左下角偏移 ox,oy 得到 PDF 用户空间坐标。
        internal static System.Windows.Rect MapBandToUserRect(int rot, System.Windows.Rect band, double upp, double pdfW, double pdfH, double ox, double oy)
        {
            // Both corners are mapped separately because rotation can swap which canvas corner
            // becomes the lower user-space one. Corners mapped to (100,700) and (300,500) give the
            // rectangle (100+ox, 500+oy, 200, 200) via `Min` and `Abs`.
            PdfElementManager.MapCanvasPointToPdfPoint(rot, band.Left, band.Top, pdfW, pdfH, upp, upp, out double ux1, out double uy1);
            PdfElementManager.MapCanvasPointToPdfPoint(rot, band.Right, band.Bottom, pdfW, pdfH, upp, upp, out double ux2, out double uy2);
            return new System.Windows.Rect(Math.Min(ux1, ux2) + ox, Math.Min(uy1, uy2) + oy, Math.Abs(ux2 - ux1), Math.Abs(uy2 - uy1));
        }

        // 读出指定页可见框的左下角；读不到时为 (0,0)
        private void ReadVisibleBoxOrigin(int page, out double ox, out double oy)
        {
            // (0,0) is the result when there are no bytes, the page index is out of range, or
            // opening the document throws.
            ox = 0; oy = 0;
            if (_openedPdfBytes == null) return;
            try
            {
                using (var doc = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Import))
                {
                    if (page < 0 || page >= doc.PageCount) return;
                    PdfRectangle box = VisibleBoxOf(doc.Pages[page]);
                    ox = box.X1;
                    oy = box.Y1;
                }
            }
            catch { ox = 0; oy = 0; }
        }

        // 页面的可见框：有效的 CropBox 与 MediaBox 的交集，否则就是 MediaBox
        private static PdfRectangle VisibleBoxOf(PdfPage page)
        {
            // Box corners are normalised with `Min`/`Max` because a PDF box may list its corners
            // in either order.
            PdfRectangle media = page.MediaBox;
            double mx1 = Math.Min(media.X1, media.X2);
            double mx2 = Math.Max(media.X1, media.X2);
            double my1 = Math.Min(media.Y1, media.Y2);
            double my2 = Math.Max(media.Y1, media.Y2);
            if (page.HasCropBox)
            {
                PdfRectangle crop = page.CropBox;
                if (crop != null && crop.Width > 0 && crop.Height > 0)
                {
                    // Intersects the crop with the media box: media 0..612 and crop 50..700 on x
                    // give 50..612.
                    double x1 = Math.Max(mx1, Math.Min(crop.X1, crop.X2));
                    double x2 = Math.Min(mx2, Math.Max(crop.X1, crop.X2));
                    double y1 = Math.Max(my1, Math.Min(crop.Y1, crop.Y2));
                    double y2 = Math.Min(my2, Math.Max(crop.Y1, crop.Y2));
                    // An intersection under 1 pt wide or high is treated as an invalid crop box,
                    // and the media box is used instead.
                    if (x2 - x1 >= 1 && y2 - y1 >= 1)
                        return new PdfRectangle(new XPoint(x1, y1), new XPoint(x2, y2));
                }
            }
            return media;
        }

        // 把指定页的标注矢量层画到 dstPage 上。
        internal void DrawAnnotationLayerOnto(PdfDocument dstDoc, PdfPage dstPage, int pageIndex, List<IDisposable> pendingStreams)
        {
            List<BaseVisual> vs = _pages.TryGetValue(pageIndex, out var v0) ? v0 : new List<BaseVisual>();
            // A page with no stored visuals leaves the destination page untouched.
            if (vs.Count == 0) return;
            global::Licensing.PdfPageGeometry.GetRotatedSize(dstPage, out double pdfWPt, out double pdfHPt);
            int displayW = GetDisplaySize(pdfWPt, pdfHPt, PdfDisplayDpi).Item1;
            // Converts display pixels to points: a 612 pt wide page shown 816 wide gives 0.75, so
            // visuals drawn in display coordinates land at the right PDF positions.
            double printUnitsPerPt = pdfWPt / displayW;
            XMatrix printMatrix = global::Licensing.PdfPageGeometry.BuildPageMatrix(dstPage, printUnitsPerPt);
            IsolatePageGraphicsStateForAnnotations(dstDoc, dstPage);
            using (XGraphics dstGfx = XGraphics.FromPdfPage(dstPage))
            {
                // The transform is applied between `Save` and `Restore`, so it only affects the
                // annotation drawing.
                XGraphicsState st = dstGfx.Save();
                dstGfx.MultiplyTransform(printMatrix);
                // Scale factors are 1 because the matrix already carries all scaling;
                // `pendingStreams` collects objects that must outlive drawing until the document
                // is saved.
                DrawAnnotationsVector(dstGfx, 1, 1, vs, pendingStreams);
                dstGfx.Restore(st);
            }
        }

        private void CropRegionToNewPage()
        {
            if (!CanCropRegion) return;
            int page = _currentPage;
            Rect crop = CropRegionUser(page);
            // An empty result means the region is too small or could not be mapped, and the user
            // is told to draw a larger box.
            if (crop.IsEmpty) { UiMessageBox.Show(this, Localizer.T("这块区域太小了，先框大一点再试。") , Localizer.T("裁剪并另存为新单页"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
            string defaultName = string.IsNullOrEmpty(_openedFilePath) ? Localizer.T("未命名") : System.IO.Path.GetFileNameWithoutExtension(_openedFilePath);
            SaveFileDialog sfd = new SaveFileDialog
            {
                Filter = LocFilter("PDF 文档|*.pdf"),
                FileName = defaultName + Localizer.T("_框选") + ".pdf",
                InitialDirectory = string.IsNullOrEmpty(_openedFilePath) ? null : System.IO.Path.GetDirectoryName(_openedFilePath),
                AddExtension = true, DefaultExt = "pdf",
                OverwritePrompt = true,
                Title = Localizer.T("裁剪并另存为新单页")
            };
            if (!sfd.ShowDialog().GetValueOrDefault()) return;
            string dst = sfd.FileName;
            // Appends the extension if the dialog returned a name without it.
            if (!dst.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) dst += ".pdf";
            // Page state is flushed and the base bytes are refreshed before `_openedPdfBytes` is
            // checked and read.
            SavePageData();
            GetPdfBaseBytes();
            if (_openedPdfBytes == null) return;
            // Returns without writing if the protection choice is cancelled or fails.
            if (!ResolveDerivedProtection(Localizer.T("裁剪并另存为新单页"), out var preserveMd, out bool useProtMd, out string metaSummaryMd)) return;
            try
            {
                using (var origDoc = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Import))
                {
                    using (var dstDoc = new PdfDocument())
                    {
                        // `AddPage` with a page from another document imports a copy into
                        // `dstDoc`.
                        PdfPage newPage = dstDoc.AddPage(origDoc.Pages[page]);
                        var pending = new List<IDisposable>();
                        try
                        {
                            // Annotations are drawn before the page boxes are changed, because the
                            // drawing matrix is built from the page's current geometry.
                            DrawAnnotationLayerOnto(dstDoc, newPage, page, pending);
                            var newBox = new PdfRectangle(new XPoint(crop.Left, crop.Bottom), new XPoint(crop.Right, crop.Top));
                            // All five boxes are set to the region so viewers show only that area;
                            // page content outside it stays in the content stream.
                            newPage.MediaBox = newBox; newPage.CropBox = newBox; newPage.TrimBox = newBox; newPage.BleedBox = newBox; newPage.ArtBox = newBox;
                            // Either applies only the encryption kept in `_pdfSecurity`, or
                            // applies the security settings chosen in `ResolveDerivedProtection`.
                            if (useProtMd) PdfSecurity.ApplyEncryptionOnly(dstDoc, _pdfSecurity);
                            else global::PdfTools.PdfSecurityReader.ApplySecuritySettings(dstDoc, preserveMd);
                            // The document is saved through a temporary file and then moved into
                            // place, so a failed save does not leave a half-written target.
                            global::Rendering.AtomicFile.WriteAtomic(dst, tmp => dstDoc.Save(tmp));
                        }
                        finally { foreach (var d in pending) { try { d.Dispose(); } catch { } } }
                    }
                }
                // Reports the region size in points, the saved path, and any metadata summary from
                // the protection step.
                UiMessageBox.Show(this, Localizer.Tf("已把框选的区域（{0} × {1} pt）存成一页新的 PDF：", crop.Width, crop.Height) + Environment.NewLine + dst + (string.IsNullOrEmpty(metaSummaryMd) ? "" : ("\n\n" + metaSummaryMd)), Localizer.T("裁剪并另存为新单页"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { UiMessageBox.Show(this, Localizer.T("另存失败：") + ex.Message, Localizer.T("裁剪并另存为新单页"), MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
