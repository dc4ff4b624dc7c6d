/*
 * Drives the flowing (unpaginated) Markdown reader and the exchange-file helpers of the main
 * window. Mouse handlers on MdFlowScroll/MdFlowHost choose between opening a link, selecting text
 * and drag-panning. Shared fields carry a gesture from MouseDown through MouseMove to MouseUp: the
 * selection anchor, the drag flags and the start offsets. The reader's desk and paper presets are
 * read from settings once and written back after each change, and paginated .md pages can be
 * zoomed to fit the viewport width. The exchange part reads UTF-8 text under size limits, writes
 * files atomically, measures each page in points and canvas units, and keeps owned visuals either
 * on MainCanvas (current page) or in _pages (other pages).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Rendering;
using TelraNia.Ui;
using Licensing;

namespace TelraNia
{
    public partial class MainWindow
    {
    #region 阅读区流式Markdown
        // 流式下的 Ctrl+C：若有文本选区则复制，否则不拦截（让聚焦控件自己处理）。
        bool CopyMdFlowSelection()
        {
            var h = MdFlowHost;
            // Returning false when there is no selection or the selected text is empty tells the
            // caller the key was not consumed.
            if (!_mdFlowActive || h == null || !h.HasSelection) return false;
            string txt = h.GetSelectedText();
            if (string.IsNullOrEmpty(txt)) return false;
            // A clipboard failure still returns true: a non-empty selection existed, so the
            // keystroke counts as handled and only a hint is shown.
            try { Clipboard.SetText(txt); }
            catch (Exception) { MdFlowHint("剪贴板被其它程序占用，复制失败。"); return true; }
            // The count is txt.Length, which is UTF-16 code units, so a character outside the BMP
            // adds 2.
            var st = LblStatusSel; if (st != null) st.Text = Localizer.Tf("已复制 {0} 个字符（可直接 Ctrl+V 粘贴为文本标注）", txt.Length);
            return true;
        }

        // ---------------- 阅读区底色与纸色 ----------------
        // 底色决定 ViewportBorder 的背景，纸色决定文档纸张那一块的填充：打开 .md 时写给 PdfNativeApi.PageFill，
        // 流式 Markdown 则直接交给 MdFlowHost 改纸色。两者独立。

        void HideMdCodeCopyButton()
        {
            // Clearing the text and band rect forgets the code block the button belonged to.
            // Resetting Tag and IsHitTestVisible undoes the "copied" state that
            // BtnMdCodeCopy_Click sets.
            _mdCodeCopyText = null;
            _mdCodeCopyBandRect = Rect.Empty;
            StopMdCodeCopyCopiedTimer();
            if (BtnMdCodeCopy != null) { BtnMdCodeCopy.Visibility = Visibility.Collapsed; BtnMdCodeCopy.IsHitTestVisible = true; BtnMdCodeCopy.Tag = null; }
        }
        void StopMdCodeCopyCopiedTimer() { if (_mdCodeCopyCopiedTimer != null) _mdCodeCopyCopiedTimer.Stop(); }
        void BtnMdCodeCopy_Click(object s, RoutedEventArgs e)
        {
            string t = _mdCodeCopyText;
            // With no text to copy, the click only hides the button.
            if (string.IsNullOrEmpty(t)) { HideMdCodeCopyButton(); return; }
            Exception fail = null;
            // The clipboard is tried up to three times, with a 50 ms sleep after each failure.
            // That sleep runs on the UI thread, so the worst case blocks for about 150 ms. fail is
            // cleared on success so that only the last attempt decides the outcome.
            for (int attempt = 0; attempt < 3; attempt++)
            { try { Clipboard.SetText(t); fail = null; } catch (Exception ex) { fail = ex; Thread.Sleep(50); continue; } break; }
            if (fail == null) { if (LblStatusSel != null) LblStatusSel.Text = Localizer.T("已复制"); }
            else { if (LblStatusSel != null) LblStatusSel.Text = Localizer.T("剪贴板被其它程序占用，复制失败。") + " " + fail.Message; HideMdCodeCopyButton(); return; }
            // While marked "copied", the button stops taking hits, so it cannot be clicked again
            // until the timer hides it.
            if (BtnMdCodeCopy != null) { BtnMdCodeCopy.Tag = "copied"; BtnMdCodeCopy.IsHitTestVisible = false; }
            // The timer and its Tick handler are created only once. Later clicks reuse them, so
            // the handler is never attached twice.
            if (_mdCodeCopyCopiedTimer == null)
            {
                _mdCodeCopyCopiedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                _mdCodeCopyCopiedTimer.Tick += (o, args) => { StopMdCodeCopyCopiedTimer(); HideMdCodeCopyButton(); };
            }
            // Stop then Start restarts the full 1500 ms countdown when the button is clicked again
            // within the window.
            _mdCodeCopyCopiedTimer.Stop(); _mdCodeCopyCopiedTimer.Start();
        }

        /// 若当前是流式阅读，则切回分页视图（写回切换按钮时用 _mdFlowSup 屏蔽切换回调）；reason 非空时写到状态栏。
        internal void EnsureMarkdownPaginated(string reason)
        {
            if (!_mdFlowActive) return;
            // _mdFlowSup is raised only while IsChecked is written back, and the finally clears it
            // even if the setter throws. ApplyMdView(false) then switches the view explicitly.
            _mdFlowSup = true;
            try { if (TglMdPaged != null) TglMdPaged.IsChecked = true; }
            finally { _mdFlowSup = false; }
            ApplyMdView(false);
            if (!string.IsNullOrEmpty(reason) && LblStatusSel != null) LblStatusSel.Text = Localizer.T(reason);
        }
        void MdFlowHint(string reason)
        {
            // 流式阅读下统一的状态栏提示：告诉用户为啥当前不能下一步操作。
            if (LblStatusSel == null || !_mdFlowActive) return;
            LblStatusSel.Text = Localizer.T(reason);
        }
        // 流式阅读：点中文档里的超链接时先弹确认框，再交给系统默认程序打开。没点中链接时返回 false，由调用处走原来的平移拖动。
        bool TryOpenMarkdownFlowLink(Point flowPt)
        {
            var h = MdFlowHost; string url;
            // A declined confirmation still returns true, so the click that hit a link never falls
            // through to selection or panning.
            if (!_mdFlowActive || h == null || !h.HitTestLink(flowPt, out url)) return false;
            if (UiMessageBox.Show(this, Localizer.Tf("将在系统默认程序里打开这个链接：\n{0}\n\n确定继续吗？", url), Localizer.T("打开链接"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return true;
            // UseShellExecute hands the URL to the system's registered handler instead of starting
            // it as an executable path.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { UiMessageBox.Show(this, Localizer.Tf("无法打开链接：{0}", ex.Message), Localizer.T("打开链接"), MessageBoxButton.OK, MessageBoxImage.Warning); }
            return true;
        }
        void MdFlow_MouseDown(object s, MouseButtonEventArgs e)
        {
            if (!_mdFlowActive || MdFlowScroll == null || MdFlowHost == null) return;
            // Scroll bar clicks are left alone so the ScrollBar can handle its own thumb and
            // arrows.
            if (MdFlowSourceIsScrollBar(e.OriginalSource as DependencyObject)) return;
            Point inHost = e.GetPosition(MdFlowHost);
            if (TryOpenMarkdownFlowLink(inHost)) { e.Handled = true; return; }
            MdFlowView.TextPosition hit;
            // A press on text starts a selection. A press elsewhere falls through to drag-panning
            // at the end of the method.
            if (MdFlowHost.TryHitTest(inHost, out hit))
            {
                MdFlowView.TextPosition selStart, selEnd;
                // On a double-click over a word, the word is selected at once and no selection
                // drag begins (_mdSelDragging stays false).
                if (e.ClickCount >= 2 && MdFlowHost.GetWordRange(inHost, out selStart, out selEnd))
                {
                    MdFlowHost.SetSelection(selStart, selEnd);
                    _mdSelAnchor = selStart; _mdSelDragging = false; base.Cursor = Cursors.IBeam;
                    MdFlowSetCursor(Cursors.IBeam);
                    e.Handled = true; return;
                }
                _mdSelAnchor = hit; _mdSelDragging = true;
                MdFlowHost.SetSelection(hit, hit);
                // Capturing on MdFlowScroll keeps MouseMove events coming while the pointer leaves
                // the text, so the selection can follow it and autoscroll.
                MdFlowScroll.CaptureMouse();
                base.Cursor = Cursors.IBeam; MdFlowSetCursor(Cursors.IBeam); e.Handled = true; return;
            }
            _mdSelDragging = false;
            MdFlowHost.ClearSelection(); base.Cursor = Cursors.Arrow; MdFlowSetCursor(Cursors.Arrow);
            // _mdFlowDragging stays false until MouseMove sees the pointer pass the 4 px
            // threshold. Start position and offsets are recorded in scroll-viewer coordinates for
            // the pan.
            _mdFlowDragging = false;
            _mdFlowDragStart = e.GetPosition(MdFlowScroll);
            _mdFlowStartH = MdFlowScroll.HorizontalOffset; _mdFlowStartV = MdFlowScroll.VerticalOffset;
            MdFlowScroll.CaptureMouse();
        }

        // 点在滚动条上（含其子元素）时不当作文本选择/拖动处理。
        static bool MdFlowSourceIsScrollBar(DependencyObject src)
        {
            // The walk stops once a node is not a Visual, e.g. a Run inside text. Such a source
            // yields false even if a ScrollBar sits higher up.
            for (var v = src as Visual; v != null; v = VisualTreeHelper.GetParent(v) as Visual)
                if (v is ScrollBar) return true;
            return false;
        }

        void MdFlow_MouseMove(object s, MouseEventArgs e)
        {
            if (!_mdFlowActive || MdFlowScroll == null || MdFlowHost == null) return;
            // With no button held, only the hover cursor is set (Hand over links, IBeam over text,
            // Arrow elsewhere) and the code copy button is updated.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                Point inHost = e.GetPosition(MdFlowHost);
                string url;
                if (MdFlowHost.HitTestLink(inHost, out url)) MdFlowSetCursor(Cursors.Hand);
                else {
                    MdFlowView.TextPosition pos;
                    if (MdFlowHost.TryHitTest(inHost, out pos)) MdFlowSetCursor(Cursors.IBeam);
                    else MdFlowSetCursor(Cursors.Arrow);
                }
                UpdateMdCodeCopyButton(e);
                return;
            }
            // Requiring capture means the drag must have begun in MdFlow_MouseDown. A press that
            // started outside does nothing.
            if (!MdFlowScroll.IsMouseCaptured) return;
            if (_mdSelDragging)
            {
                Point inHost = e.GetPosition(MdFlowHost);
                // HitTest (not TryHitTest) always yields a position, so the selection end follows
                // the pointer even between lines.
                MdFlowHost.SetSelection(_mdSelAnchor, MdFlowHost.HitTest(inHost));
                MdFlowAutoScrollForSelection(e);
                e.Handled = true;
                return;
            }
            var p = e.GetPosition(MdFlowScroll);
            double dx = p.X - _mdFlowDragStart.X, dy = p.Y - _mdFlowDragStart.Y;
            if (!_mdFlowDragging)
            {
                // Pointer motion under 4 px on both axes is ignored, e.g. dx=3, dy=-2 does not
                // start panning.
                if (Math.Abs(dx) < 4 && Math.Abs(dy) < 4) return;
                // SizeAll is shown only when horizontal scrolling is possible (ScrollableWidth
                // above 0.5). Otherwise SizeNS is shown.
                _mdFlowDragging = true; MdFlowScroll.Cursor = MdFlowScroll.ScrollableWidth > 0.5 ? Cursors.SizeAll : Cursors.SizeNS;
            }
            // Offsets move opposite to the pointer so the content follows it. Dragging down 30 px
            // sets the vertical offset to the start offset minus 30.
            MdFlowScroll.ScrollToVerticalOffset(_mdFlowStartV - dy);
            MdFlowScroll.ScrollToHorizontalOffset(_mdFlowStartH - dx);
            e.Handled = true;
        }
        void MdFlowAutoScrollForSelection(MouseEventArgs e)
        {
            if (MdFlowScroll == null) return;
            Point p = e.GetPosition(MdFlowScroll);
            // Within 24 px of the top or bottom edge, each mouse move scrolls 48 px, clamped to
            // 0..ScrollableHeight. With a 600 px viewport, p.Y=590 exceeds 576 and scrolls down.
            if (p.Y < 24) MdFlowScroll.ScrollToVerticalOffset(Math.Max(0, MdFlowScroll.VerticalOffset - 48));
            else if (p.Y > MdFlowScroll.ViewportHeight - 24) MdFlowScroll.ScrollToVerticalOffset(Math.Min(MdFlowScroll.ScrollableHeight, MdFlowScroll.VerticalOffset + 48));
        }
        void MdFlow_MouseUp(object s, MouseButtonEventArgs e)
        {
            // Unlike the other handlers, this one does not check _mdFlowActive, so capture and
            // both drag flags are reset even after the view has switched.
            if (MdFlowScroll == null) return;
            if (MdFlowScroll.IsMouseCaptured) MdFlowScroll.ReleaseMouseCapture();
            _mdFlowDragging = false; _mdSelDragging = false; MdFlowSetCursor(Cursors.Arrow);
        }
        void MdFlowSetCursor(Cursor c)
        {
            if (MdFlowScroll != null) MdFlowScroll.Cursor = c;
            if (MdFlowHost != null) MdFlowHost.Cursor = c;
        }

        /// 应用「阅读区底色/纸色」：底色 = ViewportBorder 的背景色；纸色 = 打开 .md 时的 PdfNativeApi.PageFill。
        /// 首次调用时从设置里读出底色、纸色与流式阅读字号。
        void ApplyReaderAppearance()
        {
            // The settings are read only once. _readerAppearanceLoaded is set even when loading
            // throws, so a failed read is not retried and the current fields remain.
            if (!_readerAppearanceLoaded)
            {
                try
                {
                    var kv = AppSettings.Load();
                    _readerDeskId  = PagePresets.FindDeskPreset(AppSettings.Get(kv, "reader_bg", "default"));
                    _readerPaperId = PagePresets.FindPaperPreset(AppSettings.Get(kv, "reader_paper", "white"));
                    double fl;
                    // Invariant culture means "14.5" parses the same on any locale. A missing or
                    // unparsable value leaves _mdFlowFontPx unchanged.
                    if (double.TryParse(AppSettings.Get(kv, "reader_flow_font_px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out fl)) _mdFlowFontPx = NormalizeMdFlowFontPx(fl);
                }
                catch { }
                _readerAppearanceLoaded = true;
            }
            ApplyReaderDeskBrush();
            UpdateMarkdownPaperFill();
        }
        void ApplyReaderDeskBrush()
        {
            if (ViewportBorder == null) return;
            var b = new SolidColorBrush(PagePresets.GetDeskColor(_readerDeskId));
            b.Freeze();
            ViewportBorder.Background = b;
        }
        void UpdateMarkdownPaperFill()
        {
            // With no Markdown source, -1 is written, which the unchecked cast turns into
            // 0xFFFFFFFF. Otherwise the preset's ARGB is written.
            PdfNativeApi.PageFill = unchecked((uint)(string.IsNullOrEmpty(_mdSourcePath) ? -1 : (int)PagePresets.GetPaperArgb(_readerPaperId)));
        }

        bool IsMarkdownDocumentOpen()
        {
            // All four conditions must hold: a Markdown source path, an open document, and a
            // loaded PDF manager.
            return !string.IsNullOrEmpty(_mdSourcePath) && HasOpenDocument && _pdfManager != null && _pdfManager.IsLoaded;
        }

        // 分页显示的 .md 按视口宽度自动适配缩放；流式阅读或视图转了 90/270 度时不适配。
        bool TryApplyMarkdownFitWidth(double pw, double ph, double vw, double vh)
        {
            // Each early exit clears _mdFitWidthActive, so TryRefitMarkdownOnResize stops
            // refitting until a fit succeeds again.
            if (string.IsNullOrEmpty(_mdSourcePath) || !HasOpenDocument || CanvasScale == null) { _mdFitWidthActive = false; return false; }
            if (_mdFlowActive) { _mdFitWidthActive = false; return false; }
            // The angle is normalised into 0..359 before the check, e.g. -90 gives (-90 % 360 +
            // 360) % 360 = 270, which is rejected.
            int rot = ((int)Math.Round(ViewRotateTransform?.Angle ?? 0) % 360 + 360) % 360;
            if (rot == 90 || rot == 270) { _mdFitWidthActive = false; return false; }
            double scale = PagePresets.ComputeScale(pw, PagePresets.ContentWidthRatio, vw, 16, 880);
            double zoomBase = ZoomBase;
            // !(x > 0) also rejects NaN. This exit leaves _mdFitWidthActive as it was.
            if (!(scale > 0) || !(zoomBase > 0)) return false;
            _mdFitWidthApplying = true;
            _mdFitWidthActive = true;
            // ApplyZoom gets a factor relative to ZoomBase: scale 1.5 with ZoomBase 1.25 gives
            // 1.2. _mdFitWidthApplying marks the zoom as coming from the fit and is cleared by the
            // finally.
            try { ApplyZoom(scale / zoomBase); }
            finally { _mdFitWidthApplying = false; }
            return true;
        }

        bool TryRefitMarkdownOnResize()
        {
            // Refitting happens only while the last fit succeeded, and uses the current canvas
            // size and the viewport's actual size.
            if (!_mdFitWidthActive) return false;
            if (CanvasBorder == null || ViewportBorder == null) return false;
            return TryApplyMarkdownFitWidth(CanvasBorder.Width, CanvasBorder.Height, ViewportBorder.ActualWidth, ViewportBorder.ActualHeight);
        }

        // 阅读区外观按钮菜单：底色、纸色两组预设，各带分组标题；后面是"页面设置…"与"恢复默认"。
        void BtnReaderAppearance_Click(object s, RoutedEventArgs e)
        {
            // A new menu is built on each click, so the check marks and the enabled state of page
            // setup reflect the current fields.
            var cm = new ContextMenu();
            cm.PlacementTarget = BtnReaderAppearance;
            cm.Placement = PlacementMode.Bottom;

            cm.Items.Add(GroupHeader("阅读区底色"));
            foreach (var p in PagePresets.DeskPresets)
                cm.Items.Add(PresetItem(p.Label, p.Id, "ReaderDesk_" + p.Id, p.Id == _readerDeskId, SetReaderDeskPreset));
            cm.Items.Add(new Separator());
            cm.Items.Add(GroupHeader("纸色"));
            foreach (var p in PagePresets.PaperPresets)
                cm.Items.Add(PresetItem(p.Label, p.Id, "ReaderPaper_" + p.Id, p.Id == _readerPaperId, SetReaderPaperPreset));

            // "页面设置…"也收进这个菜单。
            cm.Items.Add(new Separator());
            var pageSetup = new MenuItem { Header = Localizer.T("页面设置…") };
            AutomationProperties.SetAutomationId(pageSetup, "ReaderPageSetup_Open");
            // 流式阅读下不按页排版，页面设置不生效：整行禁用，并用禁用态也显示的提示说明原因。
            if (_mdFlowActive) { pageSetup.IsEnabled = false; ToolTipService.SetShowOnDisabled(pageSetup, true); pageSetup.ToolTip = Localizer.T("页面设置（流式阅读下不可用，切到分页视图后可调）"); }
            pageSetup.Click += (o, args) => OpenPageSetup();
            cm.Items.Add(pageSetup);

            cm.Items.Add(new Separator());
            var reset = new MenuItem { Header = Localizer.T("恢复默认") };
            AutomationProperties.SetAutomationId(reset, "ReaderAppearance_Reset");
            reset.Click += (o, args) => ResetReaderAppearance();
            cm.Items.Add(reset);

            cm.IsOpen = true;
            // The open menu is kept in _menuOpenedByClick for use elsewhere in the window.
            _menuOpenedByClick = cm;
        }

        /// 阅读外观按钮：只在打开了 .md 文档时显示；仅在阅读模式下可用，其它模式下禁用并在提示里说明。
        void UpdateReaderAppearanceButton()
        {
            // The button is looked up by name and the method does nothing if it is absent. It is
            // visible with an open .md and enabled only in the "Read" edit group.
            var btn = FindName("BtnReaderAppearance") as Control;
            if (btn == null) return;
            bool inFile = !string.IsNullOrEmpty(_mdSourcePath) && HasOpenDocument;
            btn.Visibility = inFile ? Visibility.Visible : Visibility.Collapsed;
            bool en    = inFile && _editGroup == "Read";
            btn.IsEnabled = en;
            btn.ToolTip = Localizer.T(en ? "阅读外观" : "阅读外观（仅阅读模式下可用，切到阅读档后可调）");
        }

        MenuItem GroupHeader(string text)
        {
            var tb = new TextBlock { Text = Localizer.T(text), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("UiTextSub"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 2) };
            // The header item is disabled so it cannot be clicked. Opacity 1 keeps it from looking
            // greyed out, and the automation name is set because the header is a TextBlock.
            var mi = new MenuItem { Header = tb, IsEnabled = false, Opacity = 1, Padding = new Thickness(0, 2, 0, 2) };
            AutomationProperties.SetName(mi, Localizer.T(text));
            return mi;
        }

        MenuItem PresetItem(string label, string id, string automationId, bool isChecked, Action<string> onClick)
        { var mi = new MenuItem { Header = Localizer.T(label), IsCheckable = true, IsChecked = isChecked, Icon = isChecked ? "✓" : null }; AutomationProperties.SetAutomationId(mi, automationId); mi.Click += (o, args) => onClick(id); return mi; }

        /// <summary>
        /// The id goes through FindDeskPreset before use. Unlike the paper setter, choosing the
        /// same desk again still repaints and persists.
        /// </summary>
        void SetReaderDeskPreset(string id) { _readerDeskId = PagePresets.FindDeskPreset(id); ApplyReaderDeskBrush(); PersistReaderAppearance("reader_bg", _readerDeskId); }

        void SetReaderPaperPreset(string id)
        {
            string pid = PagePresets.FindPaperPreset(id);
            // Choosing the current paper again returns early and skips the repaint, the reload and
            // the settings write.
            if (pid == _readerPaperId) return;
            _readerPaperId = pid;
            UpdateMarkdownPaperFill();
            // 流式 Markdown 直接给 MdFlowHost 换纸色。
            if (_mdFlowActive && MdFlowHost != null) MdFlowHost.SetPaper(PagePresets.GetPaperColor(_readerPaperId));
            // 分页显示的 .md 重新载入当前页，让新纸色立刻可见。
            else if (IsMarkdownDocumentOpen()) LoadPage(_currentPage, true);
            PersistReaderAppearance("reader_paper", _readerPaperId);
        }

        void ResetReaderAppearance()
        {
            // Unlike SetReaderPaperPreset, the flow repaint and the page reload are independent
            // ifs, so both can run.
            _readerDeskId = "default"; _readerPaperId = "white";
            ApplyReaderDeskBrush();
            UpdateMarkdownPaperFill();
            if (_mdFlowActive && MdFlowHost != null) MdFlowHost.SetPaper(PagePresets.GetPaperColor(_readerPaperId));
            if (IsMarkdownDocumentOpen()) LoadPage(_currentPage, true);
            PersistReaderAppearance("reader_bg", _readerDeskId);
            PersistReaderAppearance("reader_paper", _readerPaperId);
        }

        void PersistReaderAppearance(string key, string value)
        {
            // Persisting is best effort: the err result and any exception are discarded, and the
            // preset already applied in memory stays.
            try { string err; AppSettings.Mutate(kv => { kv[key] = value; }, out err); }
            catch { }
        }
    #endregion

        // ---------------- 交换文件读写 ----------------
        /// 读一个交换文件（UTF-8）。超过硬上限直接拒绝；超过默认上限先问用户是否继续。
        bool TryReadExchangeText(string path, out string text, out string err)
        {
            // The hard limit is 256 MiB. A 300 MB file is refused outright, with its size
            // formatted as "0.#" megabytes.
            const long hardLimit = 256L * 1024 * 1024;
            text = null;
            err = null;
            try
            {
                var fi = new FileInfo(path);
                // If the file does not exist, both size checks are skipped and ReadAllText throws.
                // The catch turns that into err.
                if (fi.Exists && fi.Length > hardLimit)
                {
                    err = Localizer.Tf("这个文件有 {0} MB，超过本软件读交换文件的上限 {1} MB。正常导出的对象包/模板带全部内嵌图章也不会这么大，多半是损坏或伪造的文件，没有读它。", (fi.Length / 1048576.0).ToString("0.#"), (hardLimit / (1024 * 1024)).ToString("0"));
                    return false;
                }
                if (fi.Exists && fi.Length > ExchangeMaxReadBytes)
                {
                    // A declined prompt returns false with err left null, so callers can tell
                    // cancellation from an error.
                    if (UiMessageBox.Show(this, Localizer.Tf("这个文件有 {0} MB，超过默认允许的 {1} MB。", (fi.Length / 1048576.0).ToString("0.#"), (ExchangeMaxReadBytes / (1024 * 1024)).ToString("0")) + "\n\n" + Localizer.T("太大的交换文件多半是别人的机器上攒出来的整本图章册，也可能只是损坏或伪造的文件。确定要读吗？"), Localizer.T("文件偏大"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return false;
                }
                text = File.ReadAllText(path, ExchangeUtf8);
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        static void WriteExchangeText(string path, string body)
        {
            // The callback writes the body with ExchangeUtf8 to the temporary path that AtomicFile
            // supplies.
            AtomicFile.WriteAtomic(path, tmp => File.WriteAllText(tmp, body, ExchangeUtf8));
        }

        internal static void WriteAllBytesAtomic(string path, byte[] body)
        {
            AtomicFile.WriteAtomic(path, tmp => File.WriteAllBytes(tmp, body));
        }

        static string ObjectPackFilter { get { return LocFilter("TelraNia 对象包|*.annox"); } }

        string ExchangeDocType
        {
            get
            {
                // A PDF takes precedence. Anything else is DXF when IsDxfDocument holds, and Image
                // otherwise.
                if (HasPdfDocument) return "PDF";
                return IsDxfDocument ? "DXF" : "Image";
            }
        }

        string DocTypeLabel
        {
            get { return Localizer.T(ExchangeDocType == "PDF" ? "PDF 文档" : ExchangeDocType == "DXF" ? "DXF 图纸" : "图像文档"); }
        }

        string ExchangeFileNameBase
        {
            get
            {
                // Uses the opened file's name without its extension, falling back to a localized
                // default when no path is set.
                string name = string.IsNullOrEmpty(_openedFilePath) ? null : Path.GetFileNameWithoutExtension(_openedFilePath);
                if (!string.IsNullOrEmpty(name)) return name;
                return Localizer.T("对象");
            }
        }

        int ExchangePageCount()
        {
            // Non-PDF documents and an unloaded manager count as one page, and a loaded PDF also
            // reports at least 1.
            if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded) return 1;
            return Math.Max(1, _pdfManager.GetPageCount());
        }

        // 每页的 PDF 尺寸与画布尺寸：PDF 按点，图像按像素折算成点。
        Dictionary<int, DocumentPackage.PageInfo> BuildPageFrames(int pageCount)
        {
            // Frames are keyed by zero-based page index.
            var frames = new Dictionary<int, DocumentPackage.PageInfo>();
            bool isPdf = HasPdfDocument;
            for (int i = 0; i < pageCount; i++)
            {
                var f = new DocumentPackage.PageInfo { Page = i };
                if (isPdf)
                {
                    var (pw, ph) = _pdfManager.GetPageSizePt(i);
                    f.Unit = "pt";
                    f.PdfW = pw;
                    f.PdfH = ph;
                    // For PDF pages, only the current page uses the laid-out canvas size. Other
                    // pages are computed at PdfDisplayDpi.
                    if (i == _currentPage && CanvasBorder.Width > 0 && CanvasBorder.Height > 0)
                    {
                        f.CanvasW = CanvasBorder.Width;
                        f.CanvasH = CanvasBorder.Height;
                    }
                    else
                    {
                        var (dw, dh) = GetDisplaySize(pw, ph, PdfDisplayDpi);
                        f.CanvasW = dw;
                        f.CanvasH = dh;
                    }
                }
                else
                {
                    // ppi is clamped to at least 1 to avoid division by zero. For images, a 1440
                    // px wide canvas at 144 ppi gives PdfW = 1440 * 72 / 144 = 720 pt.
                    double ppi = Math.Max(1, GetPrintPixelsPerInch(PdfDisplayDpi));
                    var bmp = BgImage.Source as BitmapSource;
                    // The canvas size comes from CanvasBorder when it is laid out, otherwise from
                    // the bitmap's pixels, and otherwise is 0.
                    double cw = CanvasBorder.Width > 0 ? CanvasBorder.Width : bmp != null ? bmp.PixelWidth : 0;
                    double ch = CanvasBorder.Height > 0 ? CanvasBorder.Height : bmp != null ? bmp.PixelHeight : 0;
                    f.Unit = "img";
                    f.CanvasW = cw;
                    f.CanvasH = ch;
                    f.PdfW = cw * 72 / ppi;
                    f.PdfH = ch * 72 / ppi;
                }
                frames[i] = f;
            }
            return frames;
        }

        // 按页序列出所有自有对象（不含 PDF 原生元素）。
        List<KeyValuePair<int, BaseVisual>> ExchangeObjectsOnPages()
        {
            var list = new List<KeyValuePair<int, BaseVisual>>();
            // Pages are visited in ascending key order. Negative keys and null lists are skipped,
            // and PdfElementVisual items are left out.
            foreach (var kv in _pages.OrderBy(p => p.Key))
            {
                if (kv.Key < 0 || kv.Value == null) continue;
                foreach (var v in kv.Value)
                    if (v != null && !(v is PdfElementVisual)) list.Add(new KeyValuePair<int, BaseVisual>(kv.Key, v));
            }
            return list;
        }

        void AddOwnedToPage(int page, BaseVisual v)
        {
            // A visual for the current page is rendered and put on MainCanvas, not in _pages. A
            // visual for another page is appended to that page's list, which is created on first
            // use.
            if (page == _currentPage)
            {
                v.Render();
                MainCanvas.AddVisual(v);
                return;
            }
            List<BaseVisual> list;
            if (!_pages.TryGetValue(page, out list) || list == null)
            {
                list = new List<BaseVisual>();
                _pages[page] = list;
            }
            list.Add(v);
        }

        void RemoveOwnedFromPage(int page, BaseVisual v)
        {
            // For the current page the visual is taken off MainCanvas. It is also removed from any
            // _pages list for that page, whether or not that page is current.
            if (page == _currentPage) MainCanvas.RemoveVisual(v);
            List<BaseVisual> list;
            if (_pages.TryGetValue(page, out list) && list != null) list.Remove(v);
        }
    }
}
