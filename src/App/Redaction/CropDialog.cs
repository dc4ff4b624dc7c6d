/*
 * Runs a modal WPF dialog where the user picks a left/right or top/bottom split, a cut position, a
 * page range and a preview page, and rebuilds a split plan from the PDF bytes whenever those
 * inputs change. Recalculate is the central path: it calls PdfSplitter.BuildSplitPlan, then
 * refills the page picker, the output list, the status line and the preview canvas. The slider,
 * the cut text box, dragging in the preview and typing a range all update `_ratio` or the range
 * text. They then either recalculate at once or restart one shared 300 ms DispatcherTimer, which
 * calls Recalculate when it fires. While code is writing to controls, `_syncing` is set, so their
 * change handlers return early instead of re-entering Recalculate. OK closes the dialog only when
 * the plan has no error, and the caller then reads that plan through Plan.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TelraNia;
using TelraNia.Widgets;
using PdfTools;

namespace App.Redaction
{
    /// <summary>「打印用裁剪」的向导窗口。</summary>
    internal sealed class CropDialog : Window
    {
        /// <summary>当前算出的裁剪计划，确认后由调用方拿走。</summary>
        public SplitResult? Plan { get { return _plan; } }

        /// <summary>整页缩略图缓存；null 值代表「渲染失败，别反复试」。</summary>
        private readonly Dictionary<int, ImageSource?> _thumbs = new Dictionary<int, ImageSource?>();
        /// <summary>
        /// Source PDF bytes, passed unchanged to every BuildSplitPlan call.
        /// </summary>
        private byte[] _bytes;
        private string? _password;
        /// <summary>
        /// Renders a thumbnail for a zero-based source page; when null, EnsureThumb does nothing
        /// and the preview gets no thumbnail.
        /// </summary>
        private Func<int, ImageSource?>? _render;

        /// <summary>
        /// 0 means a left/right split and 1 means top/bottom; the radio buttons set it, and the
        /// list labels and the preview both read it.
        /// </summary>
        private int _mode;
        /// <summary>
        /// Cut position as a fraction of the page; the slider and text box keep it within
        /// 0.02–0.98, while a ratio from the preview drag is stored as received.
        /// </summary>
        private double _ratio = 0.5;
        /// <summary>
        /// Zero-based source page shown in the preview; it is also the index selected in the page
        /// picker.
        /// </summary>
        private int _previewPage;
        private SplitResult? _plan;
        /// <summary>
        /// Re-entrancy guard: set while code changes controls, so SelectionChanged, ValueChanged
        /// and TextChanged handlers ignore those programmatic changes.
        /// </summary>
        private bool _syncing;
        private readonly List<int> _rowPage = new List<int>(); // 列表每行对应的源页（供「点哪行预览哪页」）

        // 控件
        private RadioButton _rbLeftRight = null!, _rbTopBottom = null!;
        private Slider _cut = null!;
        private TextBox _cutText = null!, _range = null!;
        private ComboBox _pagePick = null!;
        private ListBox _list = null!;
        private TextBlock _status = null!, _error = null!;
        private Button _ok = null!;
        private PageCutPreview? _preview;
        /// <summary>
        /// A single timer shared by range edits, slider moves and preview drags; each change
        /// restarts it, so Recalculate runs once, 300 ms after the last change.
        /// </summary>
        private DispatcherTimer? _rangeDebounce;
        /// <summary>
        /// Tells the next timer tick which keepPreview value to pass. Range edits set it to false
        /// and cut edits set it to true, and the last writer wins: a drag followed by range typing
        /// within 300 ms recalculates with false.
        /// </summary>
        private bool _debounceKeepPreview;

        /// <summary>
        /// Builds the whole layout in code and wires the handlers. Recalculate(false) runs last,
        /// because it touches `_list`, `_status`, `_ok` and `_preview`, which must already exist.
        /// </summary>
        public CropDialog(Window owner, byte[] bytes, string? password, int initialPage, Func<int, ImageSource?>? render)
        {
            _bytes = bytes;
            _password = password;
            _render = render;
            Title = "打印用裁剪";
            Width = 1000;
            MinWidth = 1000;
            MaxWidth = 1000; // 锁死宽度
            SizeToContent = SizeToContent.Height;
            MaxHeight = UiMessageBox.FrameCapHeight();
            ResizeMode = ResizeMode.NoResize;
            Background = ThemeBrushes.BrushSurfaceAlt;
            WindowStyler.Apply(this);
            FontSize = 13;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // WPF throws if Owner is set to a window that has never been shown, so a hidden owner
            // is skipped and the dialog opens without one.
            if (owner != null && owner.IsVisible) Owner = owner;

            var root = new Grid { Margin = new Thickness(16, 14, 16, 12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            Grid.SetRow(body, 0);
            root.Children.Add(body);

            var left = new Grid { Margin = new Thickness(0, 0, 14, 0) };
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(left, 0);
            body.Children.Add(left);

            _preview = new PageCutPreview { Height = 430, Margin = new Thickness(0, 0, 0, 10) };
            // The timer is created before any handler that restarts it can fire.
            _rangeDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _rangeDebounce.Tick += RangeDebounce_Tick;
            _preview.OnCut = Preview_Cut;
            Grid.SetRow(_preview, 0);
            left.Children.Add(_preview);

            var cutRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            cutRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cutRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cutRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cutRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(cutRow, 1);
            left.Children.Add(cutRow);
            var cutLbl = new TextBlock { Text = "切线位置：", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(cutLbl, 0);
            cutRow.Children.Add(cutLbl);
            // The 2–98 percent bounds keep both halves non-empty, and with snapping off the slider
            // accepts any fractional value.
            _cut = new Slider { Minimum = 2, Maximum = 98, Value = 50, TickFrequency = 0.5, IsSnapToTickEnabled = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            _cut.ValueChanged += Cut_ValueChanged;
            Grid.SetColumn(_cut, 1);
            cutRow.Children.Add(_cut);
            _cutText = new TextBox { Text = "50.0", Width = 64, Height = 26, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            _cutText.LostFocus += Cut_Commit;
            // Enter commits the same way losing focus does, and is marked handled so it goes no
            // further.
            _cutText.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.Key == Key.Enter) { Cut_Commit(s, new RoutedEventArgs()); e.Handled = true; }
            };
            Grid.SetColumn(_cutText, 2);
            cutRow.Children.Add(_cutText);
            var pct = new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            Grid.SetColumn(pct, 3);
            cutRow.Children.Add(pct);

            var right = new Grid();
            for (int i = 0; i < 7; i++) right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(right, 1);
            body.Children.Add(right);

            var modePanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            Grid.SetRow(modePanel, 0);
            right.Children.Add(modePanel);
            modePanel.Children.Add(new TextBlock { Text = "切法：", Margin = new Thickness(0, 0, 0, 4) });
            _rbLeftRight = new RadioButton { Content = "左右切（1×2，先左后右）", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _rbTopBottom = new RadioButton { Content = "上下切（2×1，先上后下）", Margin = new Thickness(0, 2, 0, 2) };
            // IsChecked is set in the initializer before these handlers are attached, so no
            // Recalculate runs before the rest of the controls exist; switching mode recalculates
            // at once and picks a new default preview page.
            _rbLeftRight.Checked += delegate (object s, RoutedEventArgs e) { _mode = 0; Recalculate(false); };
            _rbTopBottom.Checked += delegate (object s, RoutedEventArgs e) { _mode = 1; Recalculate(false); };
            modePanel.Children.Add(_rbLeftRight);
            modePanel.Children.Add(_rbTopBottom);

            var pagesPanel = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            pagesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            pagesPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(pagesPanel, 1);
            right.Children.Add(pagesPanel);
            pagesPanel.Children.Add(new TextBlock { Text = "页范围（留空 = 全部页；也可写 1-3,5）", Margin = new Thickness(0, 0, 0, 4) });
            _range = new TextBox { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
            _range.TextChanged += delegate (object s, TextChangedEventArgs e)
            {
                // Text set by code under `_syncing` does not schedule a recalculation.
                if (_syncing) return;
                _debounceKeepPreview = false;
                // Stop then Start restarts the 300 ms countdown, so the range is parsed only after
                // typing pauses.
                if (_rangeDebounce != null) { _rangeDebounce.Stop(); _rangeDebounce.Start(); }
            };
            Grid.SetRow(_range, 1);
            pagesPanel.Children.Add(_range);

            var prevRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            prevRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            prevRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(prevRow, 2);
            right.Children.Add(prevRow);
            var prevLbl = new TextBlock { Text = "预览页：", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(prevLbl, 0);
            prevRow.Children.Add(prevLbl);
            _pagePick = new ComboBox { Height = 26 };
            _pagePick.SelectionChanged += PagePick_SelectionChanged;
            Grid.SetColumn(_pagePick, 1);
            prevRow.Children.Add(_pagePick);

            var orderLbl = new TextBlock { Text = "输出顺序", Margin = new Thickness(0, 0, 0, 4) };
            Grid.SetRow(orderLbl, 3);
            right.Children.Add(orderLbl);
            var listBorder = new Border { Background = ThemeBrushes.BrushSurface, BorderBrush = ThemeBrushes.BrushBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(5, 4, 5, 4), Margin = new Thickness(0, 0, 0, 8) };
            _list = new ListBox { Height = 148 };
            // Recycling virtualization keeps a long output list cheap to rebuild, since
            // RebuildList clears and refills it on every recalculation.
            VirtualizingPanel.SetIsVirtualizing(_list, true);
            VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
            listBorder.Child = _list;
            _list.SelectionChanged += List_SelectionChanged;
            Grid.SetRow(listBorder, 4);
            right.Children.Add(listBorder);

            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.BrushTextMid, Margin = new Thickness(0, 0, 0, 2) };
            Grid.SetRow(_status, 5);
            right.Children.Add(_status);
            _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.BrushDanger, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 2, 0, 0) };
            Grid.SetRow(_error, 6);
            right.Children.Add(_error);

            var footer = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(footer, 1);
            root.Children.Add(footer);
            var actions = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            actions.Children.Add(new TextBlock { Text = "只改页框，被裁掉的内容仍留在文件里，可被恢复；要真删除请用脱敏功能。", TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.BrushTextMid });
            actions.Children.Add(new TextBlock { Text = "这不是内容级切割：页面内容流一个字节都没动，导出件不会被悄悄改写。", TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.BrushTextMid, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(actions, 0);
            footer.Children.Add(actions);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(buttons, 1);
            footer.Children.Add(buttons);
            _ok = ButtonFactory.CreateButton("", true, false);
            _ok.Margin = new Thickness(0, 0, 8, 0);
            _ok.Click += delegate (object s, RoutedEventArgs e)
            {
                // A change still waiting on the debounce is applied first, so OK takes what the controls show.
                if (_rangeDebounce != null && _rangeDebounce.IsEnabled) RangeDebounce_Tick(null, EventArgs.Empty);
                // OK leaves the dialog open and shows the error whenever there is no plan or the
                // plan carries an error code.
                if (_plan == null || _plan.Error != null) { ShowError(); return; }
                DialogResult = true;
            };
            buttons.Children.Add(_ok);
            var cancel = ButtonFactory.CreateButton("", false, true);
            cancel.Click += delegate (object s, RoutedEventArgs e) { DialogResult = false; };
            buttons.Children.Add(cancel);

            Content = root;
            Localizer.Attach(this);
            TelraNia.Ui.UiDialogChrome.Attach(this, null);
            Recalculate(false);
        }

        /// <summary>重算当前构造、页码范围、切法下的计划并刷新界面。</summary>
        /// <param name="keepPreview">true 表示切线改动时，预览页保持不变。</param>
        private void Recalculate(bool keepPreview)
        {
            // The guard also covers the SelectedIndex change inside RebuildPagePick, whose
            // SelectionChanged handler would otherwise call back in.
            if (_syncing) return;
            _syncing = true;
            try
            {
                // An empty range string asks for all pages, as the label above the box states.
                _plan = PdfSplitter.BuildSplitPlan(_bytes, _mode, _ratio, _range == null ? "" : _range.Text, _password);
                if (_plan.Error != null)
                {
                    // On error the list and status are cleared and OK is disabled. The error plan
                    // is still handed to the preview and the page picker, so they show whatever
                    // page count that plan reports.
                    ShowError();
                    _list.Items.Clear();
                    _status.Text = "";
                    _ok.IsEnabled = false;
                    _preview!.Plan = _plan;
                    _preview.CutRatio = _ratio;
                    _preview.InvalidateVisual();
                    RebuildPagePick();
                    return;
                }
                _error.Visibility = Visibility.Collapsed;
                _ok.IsEnabled = true;
                // 范围/切法变了之后，预览页必须落在新的採页里——否则预览的页会悄悄换成别的
                if (!keepPreview) _previewPage = DefaultPreviewPage();
                RebuildPagePick();
                RebuildList();
                // The third number is the pages kept whole, found by assuming each split page
                // yields two outputs: 14 output pages with 4 split leaves 14 − 8 = 6 unchanged.
                _status.Text = Localizer.Tf("将输出 {0} 页：{1} 页各切成 2 格，{2} 页原样保留。", new object[] { _plan.OutputPageCount, _plan.SplitPageCount, _plan.OutputPageCount - _plan.SplitPageCount * 2 });
                // The thumbnail is fetched before SyncPreview, so the preview receives it in the
                // same pass.
                EnsureThumb(_previewPage);
                SyncPreview();
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>把内部错误码译成一句人话放进错误区。</summary>
        private void ShowError()
        {
            string text = DescribeError(_plan == null ? null : _plan.Error);
            // Any error detail is appended after two spaces and looked up by key.
            if (!string.IsNullOrEmpty(_plan == null ? null : _plan.ErrorDetail)) text = text + "  " + Localizer.Key(_plan!.ErrorDetail!);
            _error.Text = text;
            _error.Visibility = Visibility.Visible;
        }

        /// <summary>内部错误码 → 用户文案。</summary>
        private static string DescribeError(string? code)
        {
            if (code == "AcroForm") return Localizer.T("这份 PDF 含表单字段（/AcroForm），无法安全按页框裁开。请先用别的工具处理表单后再裁剪。");
            if (code == "Encrypted") return Localizer.T("这份 PDF 是加密的，需要先输入打开口令才能裁剪。");
            if (code == "Range") return Localizer.T("页码范围写得不对（写法例如 1-3,5）。");
            if (code == "EmptyRange") return Localizer.T("这个范围里没有一页落在这份文件里。");
            if (code == "TooSmall") return Localizer.T("页面太小，无法按这个位置切开。");
            // Any unknown code, including null, falls through to the generic "cannot open or
            // damaged" message.
            return Localizer.T("这份 PDF 打不开或已损坏，没法裁剪。");
        }

        /// <summary>第一个选中页（没有就计划里的第一页）。</summary>
        private int DefaultPreviewPage()
        {
            // Returns page 0 when there is no plan or it lists no pages.
            if (_plan == null || _plan.Pages.Count == 0) return 0;
            foreach (SplitPage p in _plan.Pages)
            {
                if (p.Selected) return p.SourcePage;
            }
            return _plan.Pages[0].SourcePage;
        }

        /// <summary>刷新预览页下拉：只列当前文件的页码，直接点页号切换预览。</summary>
        private void RebuildPagePick()
        {
            // 先记住当前预览页，列表重建后若它还在（只是下拉项被 Clear/再 Add 了），就不再强行换。
            int previousPreview = _previewPage;
            // The picker lists every source page, not only the selected ones, so picker index
            // equals source page index.
            _pagePick.Items.Clear();
            int total = _plan == null ? 0 : _plan.SourcePageCount;
            for (int i = 0; i < total; i++)
            {
                _pagePick.Items.Add(new PageItem { Index = i });
            }
            if (total == 0) return;
            // Clamps the previous preview page into the new page count, e.g. page 7 with 5 pages
            // becomes 4.
            int preferred = Math.Max(0, Math.Min(total - 1, previousPreview));
            _pagePick.SelectedIndex = preferred;
            _previewPage = preferred;
        }

        /// <summary>重建切出的页列表（「哪一页被切成了哪一半」一眼能对上）。</summary>
        private void RebuildList()
        {
            // `_list` and `_rowPage` are rebuilt together, so row i of the list always maps to
            // `_rowPage[i]`.
            _list.Items.Clear();
            _rowPage.Clear();
            if (_plan == null) return;
            int outputIndex = 0;
            foreach (SplitPage page in _plan.Pages)
            {
                // An unselected page, or one with no cells, gives one unchanged output row
                // numbered from the running counter.
                if (!page.Selected || page.Cells.Count == 0)
                {
                    _list.Items.Add(Localizer.Tf("输出第 {0} 页 · 源第 {1} 页 · 原样（未选中）", new object[] { outputIndex + 1, page.SourcePage + 1 }));
                    _rowPage.Add(page.SourcePage);
                    outputIndex++;
                    continue;
                }
                // The cut label is formatted once, with invariant culture, and shared by every
                // split row.
                string cutText = Math.Round(_ratio * 100.0, 1).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                foreach (PageCell cell in page.Cells)
                {
                    // Cell 0 is the left half in mode 0 and the top half in mode 1.
                    string half = _mode == 0 ? (cell.IndexInPage == 0 ? "左半" : "右半") : (cell.IndexInPage == 0 ? "上半" : "下半");
                    _list.Items.Add(Localizer.Tf("输出第 {0} 页 · 源第 {1} 页 · {2}（切线 {3}%）", new object[] { cell.OutputIndex + 1, page.SourcePage + 1, Localizer.T(half), cutText }));
                    _rowPage.Add(page.SourcePage);
                    // The counter follows the cell's own output index, so a following unsplit page
                    // is numbered right after it: cells 0 and 1 make the next unsplit row "output
                    // 3".
                    outputIndex = cell.OutputIndex + 1;
                }
            }
        }

        /// <summary>把当前状态（页/切线/切法）同步进预览画布。</summary>
        private void SyncPreview()
        {
            _preview!.Plan = _plan;
            _preview.PageIndex = _previewPage;
            _preview.CutRatio = _ratio;
            _preview.Mode = _mode;
            // A missing or failed thumbnail is passed as null.
            _preview.Thumb = _thumbs.ContainsKey(_previewPage) ? _thumbs[_previewPage] : null;
            _preview.InvalidateVisual();
        }

        /// <summary>按需渲染并缓存整页缩略图。</summary>
        private void EnsureThumb(int pageIndex)
        {
            // A failed render is cached as null, so a page that fails is not rendered again.
            if (_thumbs.ContainsKey(pageIndex) || _render == null) return;
            try { _thumbs[pageIndex] = _render(pageIndex); }
            catch { _thumbs[pageIndex] = null; }
        }

        // ===== 切线的同步 =====

        /// <summary>把 _ratio 同步进滑块与数字框。</summary>
        private void SyncCutControls()
        {
            _syncing = true;
            try
            {
                // Only the slider value is clamped here, and `_ratio` is left as it is.
                double percent = Math.Max(_cut.Minimum, Math.Min(_cut.Maximum, _ratio * 100.0));
                _cut.Value = percent;
                ApplyCutPercent(percent);
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>滑块/外部这边改过 _ratio 后的收尾。</summary>
        private void RefreshCutText()
        {
            // Restores the text box from `_ratio`; this is how invalid input is undone.
            ApplyCutPercent(_ratio * 100.0);
        }

        /// <summary>切线改了之后刷新数字框与预览。</summary>
        private void ApplyCutPercent(double percent)
        {
            // "0.#" drops a trailing zero, so 50 shows as "50" and 33.333 as "33.3".
            double rounded = Math.Round(percent, 1);
            _cutText.Text = rounded.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            if (_preview != null)
            {
                // Redraws only the cut line; the plan is rebuilt later by the debounce or the
                // commit.
                _preview.CutRatio = _ratio;
                _preview.InvalidateVisual();
            }
        }

        /// <summary>切线数字框失焦/回车时校正非法输入。</summary>
        private void CommitCutText()
        {
            double percent;
            // Parsing uses invariant culture after stripping "%", so "37.5%" parses and "37,5"
            // fails, which restores the previous value.
            if (!double.TryParse(_cutText.Text.Replace("%", "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out percent))
            {
                RefreshCutText();
                return;
            }
            // Out-of-range input is clamped, not rejected: 120 becomes 98, giving a ratio of 0.98.
            percent = Math.Max(_cut.Minimum, Math.Min(_cut.Maximum, percent));
            _ratio = percent / 100.0;
            SyncCutControls();
            // A typed value recalculates at once instead of waiting for the debounce.
            Recalculate(true);
        }

        // ===== 预览 =====

        /// <summary>预览区拖切线时的回调；停下后经防抖再重算计划。</summary>
        /// <param name="ratio">0~1。</param>
        private void Preview_Cut(double ratio)
        {
            // Updates the slider and text box immediately, but delays the plan rebuild until
            // dragging pauses.
            _ratio = ratio;
            SyncCutControls();
            _debounceKeepPreview = true;
            if (_rangeDebounce != null)
            {
                _rangeDebounce.Stop();
                _rangeDebounce.Start();
            }
        }

        // ===== 右栏 =====

        private void PagePick_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing) return;
            // Only an actual PageItem counts; clearing the items sets SelectedItem to null, which
            // is ignored.
            if (_pagePick.SelectedItem is PageItem item)
            {
                _previewPage = item.Index;
                EnsureThumb(_previewPage);
                SyncPreview();
            }
        }

        /// <summary>点输出列表的一行就把预览切到那一页。</summary>
        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing) return;
            int row = _list.SelectedIndex;
            // SelectedIndex is -1 after the list is cleared, and such rows are ignored.
            if (row < 0 || row >= _rowPage.Count) return;
            int sourcePage = _rowPage[row];
            // Clicking another row of the page already shown does nothing.
            if (sourcePage == _previewPage) return;
            _previewPage = sourcePage;
            _syncing = true;
            try
            {
                // This works because the picker lists every source page in order; `_syncing` keeps
                // PagePick_SelectionChanged from repeating the thumbnail and preview work.
                _pagePick.SelectedIndex = sourcePage;
            }
            finally
            {
                _syncing = false;
            }
            EnsureThumb(sourcePage);
            SyncPreview();
        }

        private void Cut_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncing) return;
            // User moves reach here; moves made by code under `_syncing` return above.
            _ratio = _cut.Value / 100.0;
            RefreshCutText();
            _debounceKeepPreview = true;
            if (_rangeDebounce != null)
            {
                _rangeDebounce.Stop();
                _rangeDebounce.Start();
            }
        }

        private void Cut_Commit(object sender, RoutedEventArgs e)
        {
            CommitCutText();
        }

        private void RangeDebounce_Tick(object? sender, EventArgs e)
        {
            // Stopping first makes the timer one-shot; the OK button also calls this directly,
            // with a null sender, to apply a pending change.
            _rangeDebounce!.Stop();
            if (_syncing) return;
            Recalculate(_debounceKeepPreview);
        }

        /// <summary>
        /// The picker item keeps a zero-based index and displays it one-based through ToString.
        /// </summary>
        private sealed class PageItem
        {
            public int Index;
            public override string ToString()
            {
                return Localizer.Tf("第 {0} 页", new object[] { Index + 1 });
            }
        }
    }
}
