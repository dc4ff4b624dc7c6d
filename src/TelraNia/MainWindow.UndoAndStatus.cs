/*
 * Rotates the selected pasted images or PDF image objects and records the change as one undoable
 * step. Runs undo and redo after checking that the command's page and edit mode allow it. Switches
 * the toolbar's pill row between text, icon and two-row layouts as the toolbar width changes. Also
 * builds the window title and the status-bar text for the selection, and checks CJK text against
 * fonts. Shared state includes _selection, _undoCoord, the _inUndoRedo and _supProp guard flags,
 * and the remembered pill widths keyed by _pillSig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelraNia.Widgets;
using App.Redaction;
using Editing;
using History;
using Licensing;

namespace TelraNia {
    public partial class MainWindow : Window {
        /// <summary>
        /// Nothing happens unless the box holds a finite number that also counts as an effective
        /// rotation. The parsed angle, not a normalized one, is what gets passed on.
        /// </summary>
        private void BtnImgApplyRotate_Click(object sender, RoutedEventArgs e) {
            TextBox tb = FindName("NumImgRotate") as TextBox;
            double angle;
            if (!NumberText.TryParseFinite(tb?.Text, out angle)) return;
            if (!IsEffectiveRotation(tb?.Text)) return;          // 0°/360° 归一后为 0，不改图
            ApplyImageRotation(angle);
        }
        /// <summary>
        /// This handler skips the text box entirely, so it works even while the box shows 0.
        /// ApplyImageRotation still resets the box afterwards.
        /// </summary>
        private void BtnImgRotate90_Click(object sender, RoutedEventArgs e) {
            ApplyImageRotation(-90);                             // 逆时针 90°
        }

        /// <summary>真正执行旋转（抽出来，供「应用」按钮与 90° 按钮共用）。
        /// 只旋转已选中的插图/PDF 图像，保持框架中心不变、按所选角度实际改像素；
        /// 框架覆盖旋转后图片的外接框。</summary>
        private void ApplyImageRotation(double angleDeg) {
            // Only pasted images that have a bitmap, and only PDF image elements that have a live
            // native handle, take part in the rotation.
            var imgs = _selection.OfType<PastedImageVisual>().Where(im => im.Image != null).ToList();
            var ens = _selection.OfType<PdfElementVisual>().Where(ev => ev.ElemType == PdfElemType.Image && ev.PdfHandle != IntPtr.Zero).ToList();
            // This is computed before any work is done, so MarkDirty runs whenever an eligible
            // object was selected.
            bool changedAny = imgs.Count > 0 || ens.Count > 0;

            // When both kinds are selected, only the pasted images are rotated in this call; the
            // PDF branch runs only when no pasted image qualifies.
            if (imgs.Count > 0) {
                // The restore actions are captured before any image changes. The undo command
                // replays these, and redo replays the snapshots taken after the loop.
                var fullBefores = imgs.Select(MakeFullSnapshot).ToList();
                foreach (var im in imgs) {
                    if (im.Image == null) continue;
                    // 像素 ↔ 画布单位的换算
                    double pxToCanvas = Math.Abs(im.P2.X - im.P1.X) / im.Image.PixelWidth;
                    int rw, rh, minX, minY, cropW, cropH;
                    // The rotated bitmap replaces the old one. The out values give the size of the
                    // rotated canvas and the offset and size of the part that is kept.
                    im.Image = RotatePastedImageBitmap(im, angleDeg,
                        out rw, out rh, out minX, out minY, out cropW, out cropH);

                    double centerX = (im.P1.X + im.P2.X) / 2.0;
                    double centerY = (im.P1.Y + im.P2.Y) / 2.0;
                    // This is the distance from the rotated canvas centre to the kept region's
                    // top-left corner, in canvas units. For example, rw=rh=600, minX=minY=50 and a
                    // scale of 0.5 give (300−50)×0.5 = 125.
                    double moveLogX = (rw / 2.0 - minX) * pxToCanvas;
                    double moveLogY = (rh / 2.0 - minY) * pxToCanvas;

                    // This keeps the old frame centre as the rotated image's centre. Continuing
                    // the example, a centre of (100,100) with a 500-pixel crop gives P1 (−25,−25)
                    // and P2 (225,225).
                    im.P1 = new Point(centerX - moveLogX, centerY - moveLogY);
                    im.P2 = new Point(im.P1.X + cropW * pxToCanvas, im.P1.Y + cropH * pxToCanvas);
                    im.Render();
                }
                var fullAfters = imgs.Select(MakeFullSnapshot).ToList();
                // Record bumps _contentGen and hands the command to _undoCoord.TryExecute. The
                // state is already applied when this runs.
                Record(new AnnotationActionCommand(
                    () => { foreach (var restore in fullBefores) restore(); },
                    () => { foreach (var restore in fullAfters) restore(); }));
            }
            else if (ens.Count > 0) {
                ApplyPdfRotation(ens, angleDeg);
            }

            // 重置角度输入框与「应用」按钮（期间压住属性回调）
            TextBox tbTarget = FindName("NumImgRotate") as TextBox;
            Button btnTarget = FindName("BtnImgApplyRotateBtn") as Button;
            // The previous flag value is restored rather than cleared, so an outer suppression
            // stays in force. The finally block restores it even if a setter throws.
            bool wasP = _supProp;
            _supProp = true;
            try {
                if (tbTarget != null) tbTarget.Text = "0";
                // The button is disabled because the box now reads 0, which has nothing left to
                // apply.
                if (btnTarget != null) btnTarget.IsEnabled = false;
            } finally {
                _supProp = wasP;
            }

            // The status text is refreshed even when nothing was rotated. Only an actual change
            // marks the document dirty.
            UpdateSelectionStatus();
            if (changedAny) MarkDirty();
        }

        /// <summary>裁掉透明图的四周全透明留白（CroppedBitmap 是原图区域的子视图，不占新内存；
        /// 全空/整张都无残留时 cropped 置为 null 表示无需裁切）。</summary>
        private static void AutoCropTransparentBitmap(BitmapSource source,
            out CroppedBitmap cropped, out int minX, out int minY, out int cropW, out int cropH) {
            // Every output is reset first, so an early return leaves cropped null. A null source
            // returns with all outputs at 0.
            cropped = null; minX = 0; minY = 0; cropW = 0; cropH = 0;
            if (source == null) return;
            cropW = source.PixelWidth;
            cropH = source.PixelHeight;
            // A zero-sized bitmap returns with its own (zero) size in cropW and cropH.
            if (cropW == 0 || cropH == 0) return;

            // Converting to Bgra32 puts each pixel's alpha at byte offset 3 of a 4-byte group,
            // which the scan below relies on.
            var fb = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int stride = cropW * 4;
            int minXTmp = cropW, minYTmp = cropH, maxXTmp = 0, maxYTmp = 0;
            bool anyOpaque = false;
            // Pixels are copied one row at a time into a single reused buffer, rather than copying
            // the whole bitmap at once.
            byte[] row = new byte[stride];
            for (int y = 0; y < cropH; y++) {
                fb.CopyPixels(new Int32Rect(0, y, cropW, 1), row, stride, 0);
                for (int x = 0; x < cropW; x++) {
                    byte a = row[x * 4 + 3]; // Alpha
                    // Any alpha above 5 counts as content, so nearly invisible fringe pixels are
                    // trimmed along with fully clear ones.
                    if (a > 5) {
                        if (x < minXTmp) minXTmp = x;
                        if (x > maxXTmp) maxXTmp = x;
                        if (y < minYTmp) minYTmp = y;
                        if (y > maxYTmp) maxYTmp = y;
                        anyOpaque = true;
                    }
                }
            }
            // When no pixel counts as content, minX and minY stay 0 and the crop size stays the
            // full image size.
            if (!anyOpaque) return; // 全空透明图
            minX = minXTmp; minY = minYTmp;
            // Example: a 100×80 image with content in x 10–89 and y 5–74 gives minX=10, minY=5,
            // cropW=80, cropH=70.
            cropW = maxXTmp - minXTmp + 1;
            cropH = maxYTmp - minYTmp + 1;
            // Here the offsets and sizes are still reported (0, 0, full size) even though no
            // cropped bitmap is made.
            if (cropW == source.PixelWidth && cropH == source.PixelHeight) return; // 没透明可切
            cropped = new CroppedBitmap(source, new Int32Rect(minX, minY, cropW, cropH));
            // The cropped bitmap is frozen, which makes it read-only and usable from other
            // threads.
            cropped.Freeze();
        }

        /// <summary>撤销/重做一条命令前先确认它当前能执行。属于别的页面时提示并可跳转过去（本次不执行）；
        /// 改的是 PDF 自带对象而当前不在「内容编辑」档时，询问后自动切过去。返回 false 时本次不执行。</summary>
        private bool EnsurePdfCommandRunnable(UndoCommand cmd, bool undo) {
            string verb = undo ? "撤销" : "重做";
            string cap = undo ? "撤销受限" : "重做受限";
            // A negative Page means the command is not tied to a page. The page check runs first,
            // so any mode switch below happens on the right page.
            if (cmd.Page >= 0 && cmd.Page != _currentPage) {
                var r = UiMessageBox.Show(this,
                    $"该{verb}操作属于第 {cmd.Page + 1} 页，需要先切换到该页面才能执行。\n\n" +
                    $"是否立即跳转？跳转后请再按一次「{verb}」。", undo ? "跨页撤销" : "跨页重做",
                    MessageBoxButton.YesNo, default(MessageBoxImage));
                // Even when the user agrees to jump, this call returns false, so the command only
                // runs on the next press.
                if (r == MessageBoxResult.Yes) LoadPage(cmd.Page, false);
                return false;
            }
            if (cmd.IsHandleDependent && !PdfElemSelectable) {
                var r = UiMessageBox.Show(this,
                    $"该{verb}操作改的是 PDF 自带对象，要处于「内容编辑」档才能看到并操作它。\n\n" +
                    $"是否自动切换过去并{verb}？", cap,
                    MessageBoxButton.YesNo, default(MessageBoxImage));
                if (r != MessageBoxResult.Yes) return false;
                // Availability is recomputed before the mode is activated. PdfElemSelectable is
                // then checked again, because activation may not succeed.
                ApplyPdfEditGroupAvailability();
                if (PdfEditGroupAvailable()) ActivatePdfEditAndSelectMode(null);
                if (!PdfElemSelectable) {
                    UiMessageBox.Show(this,
                        "没能切到「内容编辑」档：这一页没有可编辑的 PDF 内容。\n\n" +
                        $"这次{verb}没有执行，文档与标注都没有改动。", cap,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
            }
            return true;
        }

        /// <summary>执行撤销/重做之后，选区里若有已脱离画布的对象，就清空选区（不记入撤销）。</summary>
        private void ClearSelIfDetached() {
            // A visual whose Parent is null is taken as removed from the canvas by the undo or
            // redo that just ran.
            if (_selection.Count == 0) return;
            if (!_selection.Any(v => v.Parent == null)) return;
            _inUndoRedo = true;
            // The guard flag is set around ClearSel and reset in finally, even if ClearSel throws.
            try { ClearSel(false); } finally { _inUndoRedo = false; }
        }

        private void BtnUndo_Click(object s, RoutedEventArgs e) {
            // 焦点在输入控件里时，优先把撤销交给该控件
            if (TryUndoFocusedEditor(redo: false)) return;
            // Pending colour and property edits are committed before Peek, so an edit in progress
            // becomes the command that gets undone.
            CommitPendingPdfColorUndo(false);
            CommitPendingPropUndo();                   // 先把进行中的属性编辑收成一条记录，再撤
            var cmd = _undoCoord.Peek();
            // With nothing to undo, the buttons are still refreshed so they show the empty
            // history.
            if (cmd == null) { UpdateButtonStates(); return; }
            // PDF-layer commands and annotation commands differ only in the final refresh. Both go
            // through the same page and mode check.
            if (cmd.Layer == EditLayer.Pdf) {
                if (!EnsurePdfCommandRunnable(cmd, undo: true)) { UpdateButtonStates(); return; }
                _inUndoRedo = true;
                // _inUndoRedo stays set only while UndoOne runs. The finally block clears it even
                // if the command throws.
                try { _undoCoord.UndoOne(cmd); } finally { _inUndoRedo = false; }
                MarkDirty();
                ClearSelIfDetached();
                UpdateButtonStates();
                // The PDF background is redrawn at Background priority, after the current
                // dispatcher work and pending layout are finished.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => RefreshPdfBackground()));
                return;
            }
            if (!EnsurePdfCommandRunnable(cmd, undo: true)) { UpdateButtonStates(); return; }
            _inUndoRedo = true;
            try { _undoCoord.UndoOne(cmd); } finally { _inUndoRedo = false; }
            MarkDirty();
            ClearSelIfDetached();
            UpdateButtonStates();
            // Annotation-layer undo refreshes the DXF layer list instead of redrawing the PDF
            // background.
            RefreshDxfLayerListIfOpen();
        }

        private void BtnRedo_Click(object s, RoutedEventArgs e) {
            // Mirrors BtnUndo_Click, using PeekRedo and RedoOne; each step and guard has the same
            // role.
            if (TryUndoFocusedEditor(redo: true)) return;
            CommitPendingPdfColorUndo(false);
            CommitPendingPropUndo();
            var cmd = _undoCoord.PeekRedo();
            if (cmd == null) { UpdateButtonStates(); return; }
            if (cmd.Layer == EditLayer.Pdf) {
                if (!EnsurePdfCommandRunnable(cmd, undo: false)) { UpdateButtonStates(); return; }
                _inUndoRedo = true;
                try { _undoCoord.RedoOne(cmd); } finally { _inUndoRedo = false; }
                MarkDirty();
                ClearSelIfDetached();
                UpdateButtonStates();
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => RefreshPdfBackground()));
                return;
            }
            if (!EnsurePdfCommandRunnable(cmd, undo: false)) { UpdateButtonStates(); return; }
            _inUndoRedo = true;
            try { _undoCoord.RedoOne(cmd); } finally { _inUndoRedo = false; }
            MarkDirty();
            ClearSelIfDetached();
            UpdateButtonStates();
            RefreshDxfLayerListIfOpen();
        }

        // ---------- 撤销/重做记录 ----------
        private void Record(AnnotationUndoCommand cmd) { _contentGen++; _undoCoord.TryExecute(cmd); UpdateButtonStates(); }
        private void Record(string t, BaseVisual item) => Record(t, new List<BaseVisual> { item });
        /// <summary>
        /// Only the exact string "add" builds an add command; any other text, including null,
        /// builds a removal.
        /// </summary>
        private void Record(string t, List<BaseVisual> items) { Record(new AddRemoveVisualsCommand(t == "add", items, this.MainCanvas)); }
        private void MarkDirty() => Dirty = true;

        /// <summary>
        /// Wrapper over a dependency property that UpdateChromeNarrow sets when the icon-only
        /// single-row layout is chosen.
        /// </summary>
        public bool ChromeNarrow {
            get => (bool)GetValue(ChromeNarrowProperty);
            set => SetValue(ChromeNarrowProperty, value);
        }
        /// <summary>
        /// Wrapper over a dependency property that is set when the pill row must wrap into two
        /// rows.
        /// </summary>
        public bool ChromeStacked {
            get => (bool)GetValue(ChromeStackedProperty);
            set => SetValue(ChromeStackedProperty, value);
        }

        private void WireChromeNarrow() {
            // If any of the four elements is missing, nothing is wired and the layout is never
            // adjusted.
            if (GridToolbar == null || PillRow == null || IslandLeft == null || IslandRight == null) return;
            // All four size-change sources go through one coalescing request, so a burst of
            // resizes triggers a single update.
            GridToolbar.SizeChanged += (_, __) => RequestChromeNarrow();
            IslandLeft.SizeChanged += (_, __) => RequestChromeNarrow();
            IslandRight.SizeChanged += (_, __) => RequestChromeNarrow();
            PillRow.SizeChanged += (_, __) => RequestChromeNarrow();
            RequestChromeNarrow();
        }
        private void RequestChromeNarrow() {
            // The flag allows at most one queued update at a time. It is cleared before
            // UpdateChromeNarrow runs, so a resize caused by the update can queue another.
            if (_chromeNarrowQueued) return;
            _chromeNarrowQueued = true;
            // Loaded priority runs the update after the current layout pass, when the ActualWidth
            // and DesiredSize values are current.
            Dispatcher.BeginInvoke(new Action(() => {
                _chromeNarrowQueued = false;
                UpdateChromeNarrow();
            }), DispatcherPriority.Loaded);
        }
        /// <summary>胶囊按钮签名：界面语言 + 可见 ToggleButton 的个数（两者变了，已记下的宽度作废）。</summary>
        private string ChromePillSignature() {
            int count = 0;
            // Counts visible toggle buttons directly inside the row's StackPanel and one level
            // down inside nested StackPanel groups, giving for example "zh7". Any other child
            // makes the count 0.
            if (PillRow?.Child is StackPanel sp) {
                foreach (var o in sp.Children) {
                    if (o is ToggleButton) { count += ((UIElement)o).Visibility == Visibility.Visible ? 1 : 0; continue; }
                    if (o is StackPanel grp)
                        foreach (var g in grp.Children)
                            if (g is ToggleButton) count += ((UIElement)g).Visibility == Visibility.Visible ? 1 : 0;
                }
            }
            return (Localizer.IsEnglish ? "en" : "zh") + count;
        }
        /// <summary>一个组件不受约束时的自然宽。</summary>
        private static double NaturalWidth(FrameworkElement fe) {
            if (fe == null) return 0;
            // Measuring with infinite space yields the unconstrained width. InvalidateMeasure then
            // makes the next layout pass measure again under the real constraints.
            fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = fe.DesiredSize.Width;
            fe.InvalidateMeasure();
            return w;
        }
        /// <summary>按工具栏剩余宽度，在「文字」「图标」「两行」三档之间切换胶囊按钮的排布。</summary>
        private void UpdateChromeNarrow() {
            if (GridToolbar == null || PillRow == null || IslandLeft == null || IslandRight == null) return;
            double gridW = GridToolbar.ActualWidth;
            // The pill row's desired width reflects whichever layout is currently applied, so each
            // measurement is stored under the current mode.
            double pillW = PillRow.DesiredSize.Width;
            double islandW = Math.Max(NaturalWidth(IslandLeft), NaturalWidth(IslandRight));
            // This returns quietly before the first layout, while any of the widths is still 0.
            if (gridW < 1 || pillW < 1 || islandW < 1) return;      // 还没拿到有效尺寸先不动
            string sig = ChromePillSignature();
            // A new language or a different number of visible buttons makes the stored widths
            // stale, so both are reset.
            if (sig != _pillSig) { _pillSig = sig; _pillWText = 0; _pillWIcon = 0; }
            // Only the largest width ever seen in each mode is kept, so the remembered widths
            // never shrink while the signature stays the same.
            if (!ChromeNarrow) _pillWText = Math.Max(_pillWText, pillW); else _pillWIcon = Math.Max(_pillWIcon, pillW);
            double pwText = _pillWText > 0 ? _pillWText : pillW;
            double pwIcon = _pillWIcon;
            // 两侧岛各按自然宽预留后剩下的宽度
            double island = gridW - 2 * islandW;
            // 回弹阈值多留一点余量，前进阈值不留，否则临界处会来回切。
            double needText = pwText + (ChromeNarrow || ChromeStacked ? 24 : 0);
            // Continuing the example with pwText 520 and pwIcon 380 in narrow mode: needText is
            // 544 and 500 falls short, but 500 ≥ 380, so the row stays narrow. It returns to text
            // only once 544 fits.
            double needIcon = pwIcon + (ChromeStacked ? 24 : 0);
            int desired;
            // Before the icon width has been measured, the two-row layout cannot be chosen.
            if (pwIcon < 1) desired = island >= needText ? 0 : 1;   // 图标档宽度还没量过，先看文字能不能放下
            else if (island >= needText) desired = 0;               // 文字档放得下就回到文字档
            else if (island >= needIcon) desired = 1;               // 压窄后能单行放下就停在单行
            else desired = 2;                                       // 图标都塞不下 → 竖排两行
            bool wantNarrow = desired == 1;
            bool wantStacked = desired == 2;
            // Each property is assigned only when its value changes.
            if (wantNarrow != ChromeNarrow) ChromeNarrow = wantNarrow;
            if (wantStacked != ChromeStacked) ChromeStacked = wantStacked;
        }
        private void UpdateWindowTitle() {
            string title;
            // Without an opened file the title is just AppName. Otherwise the file name is shown
            // with " *" while _dirty is set.
            if (string.IsNullOrEmpty(_openedFilePath)) title = AppName;
            else {
                string fileName = Path.GetFileName(_openedFilePath);
                title = _dirty ? $"{fileName} * - TelraNia" : $"{fileName} - TelraNia";
            }
            Title = title;
            // The custom title bar gets the same text as the window's own Title.
            if (TitleBarMain != null) TitleBarMain.Title = title;
            // 比对图例跟着标题一起刷新
            UpdateCompareLegend();
        }

        // ---------- 状态栏选中信息（仅文字，不影响任何标注交互） ----------
        /// <summary>刷新标题、多选面板与状态栏里的选中对象信息。</summary>
        private void UpdateSelectionStatus() {
            UpdateWindowTitle();
            UpdateMultiSelectionPanel();
            // Several selected objects clear the status text, and an empty selection shows the
            // ready text. Past these two returns exactly one object is selected.
            if (_selection.Count > 1) { if (LblStatusSel != null) LblStatusSel.Text = ""; return; }
            if (_selection.Count == 0) { if (LblStatusSel != null) LblStatusSel.Text = "就绪"; return; }
            Rect union = Rect.Empty;
            // The union of bounds skips empty bounds, so an object without bounds leaves union
            // empty and no coordinates are printed.
            foreach (var v in _selection) { var b = v.GetBounds(); if (!b.IsEmpty) union = union.IsEmpty ? b : Rect.Union(union, b); }
            string typeName = ""; int? ord = null; string extras = "";
            if (_selection.Count == 1) {
                var v = _selection[0];
                ElementKind kind;
                (typeName, kind) = DescribeCardObject(v);
                ord = CardOrdinal(v);
                extras = BuildTypeExtras(v, kind);
            }
            if (LblStatusSel != null) LblStatusSel.Text = BuildStatusLine(typeName, ord, union, extras);
        }

        /// <summary>
        /// Example: type "图像", ordinal 3, bounds (10.4, 20.6, 100, 50) and no extras give "图像｜#3｜X
        /// 10  Y 21  W 100  H 50". A null typeName falls back to "对象".
        /// </summary>
        internal static string BuildStatusLine(string typeName, int? ordinal, Rect union, string typeExtras) {
            var sb = new System.Text.StringBuilder(64);
            sb.Append(typeName ?? "对象");
            if (ordinal.HasValue) sb.Append("｜#").Append(ordinal.Value);
            if (!union.IsEmpty)
                sb.Append("｜X ").Append(FormatF0(union.Left))
                  .Append("  Y ").Append(FormatF0(union.Top))
                  .Append("  W ").Append(FormatF0(union.Width))
                  .Append("  H ").Append(FormatF0(union.Height));
            if (!string.IsNullOrEmpty(typeExtras)) sb.Append("｜").Append(typeExtras);
            return sb.ToString();
        }
        private static (string, ElementKind) DescribeCardObject(BaseVisual v) {
            // The first matching case wins, so a type that would match several patterns gets the
            // earliest label.
            switch (v) {
                case PdfElementVisual ev:
                    // A PDF element of any other type is labelled as a generic PDF object but is
                    // classed as a Path.
                    return (ev.ElemType == PdfElemType.Text ? "PDF 文本"
                        : ev.ElemType == PdfElemType.Image ? "PDF 图像"
                        : ev.ElemType == PdfElemType.Path ? "PDF 路径" : "PDF 对象",
                        ev.ElemType == PdfElemType.Text ? ElementKind.Text
                            : ev.ElemType == PdfElemType.Image ? ElementKind.Image : ElementKind.Path);
                case PastedImageVisual _: return ("图像", ElementKind.Image);
                case SmartAnnotationVisual sav: {
                    string t = sav.ShapeType ?? "";
                    // Text-only smart annotations are classed as Text. Other smart annotations
                    // show their ShapeType, or a generic label when it is empty.
                    if (IsPureTextAnnotation(sav)) return ("文本标注", ElementKind.Text);
                    return (t.Length > 0 ? t : "标注", ElementKind.Shape);
                }
                case DimensionVisual _:       return ("线性标注", ElementKind.Shape);
                case AngleDimensionVisual _:  return ("角度标注", ElementKind.Shape);
                case AreaDimensionVisual _:   return ("面积标注", ElementKind.Shape);
                case PolylineMeasureVisual _: return ("折线测量", ElementKind.Shape);
                case StampVisual _:           return ("图章", ElementKind.Shape);
                case SymbolVisual _:          return ("符号", ElementKind.Shape);
                case TallyVisual _:           return ("点数标记", ElementKind.Shape);
                // The erase label joins three localized parts with "·": the action, the shape name
                // and the style label.
                case EraseVisual er:          return (Localizer.T("拭除") + "·" + Localizer.T(er.ShapeName()) + "·" + Localizer.T(EraseVisual.StyleLabelOf(er.EraseStyle)), ElementKind.Shape);
                case RegularPolygonVisual _:  return ("正多边形", ElementKind.Shape);
                case PolylineVisual _:        return ("折线", ElementKind.Shape);
                case FreehandVisual _:        return ("线条", ElementKind.Shape);
                case LineVisual _:            return ("线段", ElementKind.Shape);
                case HighlightVisual _:       return ("高亮文本", ElementKind.Shape);
                // Only the exact strings "Circle" and "Ellipse" get their own labels; every other
                // ShapeType uses the rectangle label.
                case ShapeVisual sv:          return (sv.ShapeType == "Circle" ? CalloutBoxCircle : (sv.ShapeType == "Ellipse" ? "椭圆" : CalloutBoxRect), ElementKind.Shape);
                default:                      return ("对象", ElementKind.Shape);
            }
        }
        /// <summary>对象的编号：PDF 对象用它在 PDF 里的 obj 号；本程序对象用它在画布上本程序标注中的序号，
        /// 不在画布上时退回到它在当前页列表里的位置；都找不到时没有编号。</summary>
        private int? CardOrdinal(BaseVisual v)
        {
            // For PDF elements the object index is returned as is, without the canvas lookup.
            if (v is PdfElementVisual ev) return ev.ObjIndex;
            int live = LiveOrdinalOnCanvas(v);
            if (live > 0) return live;
            if (_pages.TryGetValue(_currentPage, out var cur) && cur != null) {
                // Fallback when the object is not on the canvas: its 1-based position in the
                // current page's list.
                int idx = cur.IndexOf(v); if (idx >= 0) return idx + 1;
            }
            return null;
        }

        /// <summary>对象在画布上本程序标注里的序号（从 1 起）：跳过 PDF 元素、粘贴预览和正在绘制的预览；
        /// 不在画布上时返回 0。</summary>
        private int LiveOrdinalOnCanvas(BaseVisual v)
        {
            if (MainCanvas == null || v == null) return 0;
            int i = 0;
            // Counting follows the order of AllVisuals and is 1-based. Example: [PDF element, note
            // A, paste preview, note B] gives note B the number 2.
            foreach (var w in MainCanvas.AllVisuals.OfType<BaseVisual>())
            { if (w is PdfElementVisual) continue;
              if (_pasteVisuals != null && _pasteVisuals.Contains(w)) continue;   // 粘贴预览
              if (w == _previewVisual) continue;                                  // 正在绘制的预览
              i++; if (w == v) return i; }
            return 0;
        }

        private string BuildTypeExtras(BaseVisual v, ElementKind kind) {
            var parts = new List<string>();
            // PDF 既有内容的出处
            if (_annotSrcByVisual != null && _annotSrcByVisual.TryGetValue(v, out var src) && src != null)
                parts.Add(src.Describe());
            // 图像类的原始像素尺寸与当前显示尺寸
            int pw = 0, ph = 0;
            // Pixel size is only read from the native handle when the element's BoundEpoch matches
            // the loaded document's epoch, so a handle from a replaced document is never queried.
            if (v is PdfElementVisual ev && ev.ElemType == PdfElemType.Image
                && ev.PdfHandle != IntPtr.Zero && _pdfManager != null && ev.BoundEpoch == _pdfManager.DocumentEpoch) {
                pw = PdfNativeApi.FPDFImageObj_GetImageDataDecoded_Width(ev.PdfHandle);
                ph = PdfNativeApi.FPDFImageObj_GetImageDataDecoded_Height(ev.PdfHandle);
            } else if (v is PastedImageVisual pasted && pasted.Image != null) {
                pw = pasted.Image.PixelWidth; ph = pasted.Image.PixelHeight;
            }
            if (pw > 0 && ph > 0) {
                Rect b = v.GetBounds();
                parts.Add($"原始 {pw} × {ph} px");
                if (b.IsEmpty || b.Width <= 0 || b.Height <= 0) parts.Add("显示 —");
                else {
                    // Example: a 400×200 px image shown at 200×100 gives 50% and 50%, labelled as
                    // proportional. Shown at 200×110 it gives "50%×55%", since the difference of 5
                    // exceeds the tolerance.
                    double sx = b.Width / pw * 100.0, sy = b.Height / ph * 100.0;
                    // The tolerance is one percentage point, or 1% of the smaller scale when that
                    // is larger.
                    bool uniform = Math.Abs(sx - sy) <= Math.Max(1.0, Math.Min(sx, sy) * 0.01);
                    parts.Add(uniform ? $"显示 {sx:F0}% (等比)" : $"显示 {sx:F0}%×{sy:F0}%");
                }
            }

            if (v is EraseVisual er) {
                var c = er.EffectiveColor();
                // Colour is shown as RGB hex without alpha, followed by the clamped cover opacity
                // as a whole percentage.
                parts.Add($"覆盖 #{c.R:X2}{c.G:X2}{c.B:X2} " + $"{EraseVisual.ClampOpacity(er.CoverOpacity) * 100.0:F0}%");
                if (EraseVisual.IsMosaic(er.EraseStyle)) parts.Add($"格 {er.Block:F0} DIP");
                parts.Add($"已删 PDF {er.RemovedPdfObjects} 个 · 切开 {er.CutPdfObjects} 个" + $" · 本程序 {er.RemovedOwnObjects} 个");
                // Each warning line below is added only when its counter is positive.
                if (er.DegradedPdfObjects > 0) parts.Add($"注意：{er.DegradedPdfObjects} 个沿边界切不拢，已整只删除（边界外那截也没了）");
                if (er.RewrittenImage > 0)        parts.Add($"已改写 {er.RewrittenImage} 张图像的边界内像素（界内原像素已不在文件里）");
                if (er.CoveredOnlyImage > 0)      parts.Add($"注意：{er.CoveredOnlyImage} 张图像只被盖住、没能真删，像素仍在文件里");
                if (er.SkippedPdfObjects > 0)     parts.Add($"注意：{er.SkippedPdfObjects} 个图块/阴影类对象切不开，只被盖住，内容仍在文件里");
            }
            // Parts are joined with the full-width bar. When nothing applies, the result is an
            // empty string, which BuildStatusLine omits.
            return string.Join("｜", parts);
        }
        private static bool IsPureTextAnnotation(SmartAnnotationVisual sav) =>
            sav != null && (sav.ShapeType ?? "").StartsWith("文本");
        /// <summary>
        /// "F0" rounds to a whole number and uses the current culture's formatting.
        /// </summary>
        private static string FormatF0(double d) => d.ToString("F0");

        // ---------- 中文字体一致性 ----------
        /// <summary>文本是否含 CJK 字符（含 CJK 标点与全角字符）。</summary>
        private static bool HasCjk(string text) {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char ch in text) {
                // These ranges are the CJK Unified Ideographs and Extension A, Compatibility
                // Ideographs, Radicals Supplement, CJK Symbols and Punctuation, and Halfwidth and
                // Fullwidth Forms. Each char is one UTF-16 unit, so ideographs outside the Basic
                // Multilingual Plane are not detected.
                if ((ch >= 0x4E00 && ch <= 0x9FFF) || (ch >= 0x3400 && ch <= 0x4DBF)
                    || (ch >= 0xF900 && ch <= 0xFAFF) || (ch >= 0x2E80 && ch <= 0x2EFF)
                    || (ch >= 0x3000 && ch <= 0x303F) || (ch >= 0xFF00 && ch <= 0xFFEF))
                    return true;
            }
            return false;
        }
        /// <summary>写入/导出 PDF 时 CJK 文本使用的字族（首次查询后缓存）。</summary>
        private static string PdfCjkFamily() {
            // The resolved family is cached in a static field. A null result is not cached, so the
            // resolver is asked again on the next call.
            if (_pdfCjkFamily != null) return _pdfCjkFamily;
            return _pdfCjkFamily = SystemFontResolver.GetCjkFallbackFamily();
        }
        /// <summary>字族能否显示这段文本的每个字符（跳过空白与代理项）。字族名对不上或缺字形时返回 false，
        /// 调用方换用别的字族，杜绝方框；查询出错时按能显示处理。</summary>
        private static bool FontCoversText(string familyName, string text) {
            // An empty family name or empty text counts as covered.
            if (string.IsNullOrEmpty(familyName) || string.IsNullOrEmpty(text)) return true;
            try {
                if (!_glyphTypefaceCache.TryGetValue(familyName, out var gt)) {
                    var ft = new Typeface(new FontFamily(familyName), FontStyles.Normal, FontWeights.Regular, FontStretches.Normal);
                    // A family that yields no glyph typeface returns false and is not cached, so
                    // it is tried again on the next call.
                    if (!ft.TryGetGlyphTypeface(out gt)) return false;
                    _glyphTypefaceCache[familyName] = gt;
                }
                // The resolved typeface must list the requested family name, compared
                // case-insensitively. Otherwise a different face returned in its place would pass
                // the glyph check.
                bool familyOk = false; foreach (var n in gt.FamilyNames.Values) if (string.Equals(n, familyName, StringComparison.OrdinalIgnoreCase)) { familyOk = true; break; }
                if (!familyOk) return false;
                foreach (char ch in text)
                {
                    if (char.IsWhiteSpace(ch) || char.IsSurrogate(ch)) continue;
                    ushort idx;
                    // Glyph index 0 is the font's missing-glyph glyph, so it counts as not
                    // covered.
                    if (!gt.CharacterToGlyphMap.TryGetValue(ch, out idx) || idx == 0) {
                        return false;
                    }
                }
                return true;
            } catch { return true; }
        }
    }
}
