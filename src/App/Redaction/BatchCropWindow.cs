/*
 * Collects a source directory, a split direction, a cut position as a percentage and an optional
 * page range, then runs PdfBatchTrimmer.RunBatch on a thread-pool task and lists each file's
 * outcome as it arrives. The settings are copied into locals on the UI thread before the task
 * starts, and the worker never touches controls itself. Each per-file row and the final summary
 * are marshalled back through Dispatcher.BeginInvoke. Cancellation is cooperative: a volatile flag
 * is handed to the trimmer as a callback. A close requested mid-run is deferred through
 * _closeAfterRun until the completion callback has restored the controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TelraNia;
using TelraNia.Ui;
using TelraNia.Widgets;

namespace App.Redaction
{
    /// <summary>
    /// 打印用批量裁剪对话框：选目录、切法、切线位置与页范围 → 后台逐份裁剪并逐条列出结果 → 结论。
    /// </summary>
    internal sealed class BatchCropWindow : Window
    {
        /// <summary>
        /// Used for Width, MinWidth and MaxWidth alike, so the width is fixed and only the height
        /// follows the content.
        /// </summary>
        internal const double WindowWidth = 800;

        private TextBox _dirText;
        private TextBox _cutText;
        private TextBox _range;
        private RadioButton _rbLeftRight;
        private RadioButton _rbTopBottom;
        private Slider _cut;
        private ListBox _list;
        private TextBlock _status;
        private TextBlock _summary;
        private ProgressBar _progress;
        private Button _browse;
        private Button _start;
        private Button _cancel;
        private Button _close;

        public BatchCropWindow(Window owner)
        {
            Title = Localizer.T("批量打印用裁剪"); Width = WindowWidth; MinWidth = WindowWidth; MaxWidth = WindowWidth;
            SizeToContent = SizeToContent.Height; MaxHeight = UiMessageBox.FrameCapHeight(); ResizeMode = ResizeMode.NoResize;
            Background = ThemeBrushes.BrushSurfaceAlt; WindowStyler.Apply(this); FontSize = 13; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            // WPF throws if Owner is set to a window that has never been shown, so the owner is
            // only attached when it is visible.
            if (owner != null && owner.IsVisible) Owner = owner;

            var root = new System.Windows.Controls.Grid { Margin = new Thickness(16, 14, 16, 12) };
            // Five rows: settings card, result header, result list, summary, footer.
            for (int i = 0; i < 5; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // ① 设置（一块卡）
            var input = new Border { Background = ThemeBrushes.BrushSurface, BorderBrush = ThemeBrushes.BrushBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 10) };
            var inputGrid = new System.Windows.Controls.Grid();
            // Four rows inside the card: directory, split mode, cut position, page range.
            for (int i = 0; i < 4; i++) inputGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // 行 0：目录
            var dirLine = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 8) };
            dirLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            dirLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dirLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var dirLabel = new TextBlock { Text = Localizer.T("输入目录："), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(dirLabel, 0); dirLine.Children.Add(dirLabel);
            // Read-only, so its text only ever comes from the folder dialog in OnBrowse; both
            // UpdateControls and OnStart read the directory from this box.
            _dirText = new TextBox { Height = 26, IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center };
            Grid.SetColumn(_dirText, 1); dirLine.Children.Add(_dirText);
            _browse = new Button { Content = Localizer.T("选择目录…"), Height = 26, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(8, 0, 0, 0) };
            _browse.Click += OnBrowse;
            Grid.SetColumn(_browse, 2); dirLine.Children.Add(_browse);
            Grid.SetRow(dirLine, 0); inputGrid.Children.Add(dirLine);

            // 行 1：切法
            var cutLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            cutLine.Children.Add(new TextBlock { Text = Localizer.T("切法："), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            _rbLeftRight = new RadioButton { Content = Localizer.T("左右切（1×2，先左后右）"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            _rbTopBottom = new RadioButton { Content = Localizer.T("上下切（2×1，先上后下）"), VerticalAlignment = VerticalAlignment.Center };
            // _mode is 0 for left/right and 1 for top/bottom and is passed to RunBatch as-is. Only
            // Checked is handled, which is enough because checking one button in the group
            // unchecks the other. The initial IsChecked=true fires before the handler is attached,
            // and _mode already defaults to 0.
            _rbLeftRight.Checked += (s, e) => _mode = 0;
            _rbTopBottom.Checked += (s, e) => _mode = 1;
            cutLine.Children.Add(_rbLeftRight); cutLine.Children.Add(_rbTopBottom);
            Grid.SetRow(cutLine, 1); inputGrid.Children.Add(cutLine);

            // 行 2：切线位置
            var cutLineRow = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 8) };
            cutLineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cutLineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cutLineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cutLineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var cutLabel = new TextBlock { Text = Localizer.T("切线位置："), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(cutLabel, 0); cutLineRow.Children.Add(cutLabel);
            // The value is a percentage, and its 2–98 range matches the clamp in TryApplyCutText.
            // _ratio holds the same position as a fraction.
            _cut = new Slider { Minimum = 2, Maximum = 98, Value = 50, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            // _syncing suppresses this handler while SyncCutText writes _cut.Value; otherwise it
            // would feed the value straight back in. Dragging to 33.37 gives _ratio 0.3337 and the
            // text "33.4".
            _cut.ValueChanged += (s, e) => { if (!_syncing) { _ratio = _cut.Value / 100; SyncCutText(); } };
            Grid.SetColumn(_cut, 1); cutLineRow.Children.Add(_cut);
            _cutText = new TextBox { Text = "50.0", Width = 64, Height = 26, HorizontalContentAlignment = HorizontalAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center };
            // Typed text is committed either on losing focus or on Enter; Enter is marked handled
            // so it goes no further.
            _cutText.LostFocus += (s, e) => TryApplyCutText();
            _cutText.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) { TryApplyCutText(); e.Handled = true; } };
            Grid.SetColumn(_cutText, 2); cutLineRow.Children.Add(_cutText);
            var pct = new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            Grid.SetColumn(pct, 3); cutLineRow.Children.Add(pct);
            Grid.SetRow(cutLineRow, 2); inputGrid.Children.Add(cutLineRow);

            // 行 3：页范围（留空 = 全部页）
            var rangeLine = new System.Windows.Controls.Grid();
            rangeLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rangeLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var rangeLabel = new TextBlock { Text = Localizer.T("页范围（留空 = 全部页；也可写 1-3,5）"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(rangeLabel, 0); rangeLine.Children.Add(rangeLabel);
            _range = new TextBox { Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
            Grid.SetColumn(_range, 1); rangeLine.Children.Add(_range);
            Grid.SetRow(rangeLine, 3); inputGrid.Children.Add(rangeLine);

            input.Child = inputGrid;
            Grid.SetRow(input, 0);
            root.Children.Add(input);

            // ② 逐份结果标题 + 列表
            var resultHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var resultTitle = new TextBlock { Text = Localizer.T("逐份结果"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(resultTitle, Dock.Left); resultHeader.Children.Add(resultTitle);
            resultHeader.Children.Add(new TextBlock { Text = Localizer.T("运行后在这里逐条列出。"), FontSize = 11, Foreground = ThemeBrushes.BrushTextSub, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            Grid.SetRow(resultHeader, 1);
            root.Children.Add(resultHeader);

            var resultBorder = new Border { Background = ThemeBrushes.BrushSurface, BorderBrush = ThemeBrushes.BrushBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(5, 4, 5, 4), Margin = new Thickness(0, 0, 0, 10) };
            // Fixed height with recycling virtualization, so a long batch does not build one
            // container per row.
            _list = new ListBox { Height = 164 };
            VirtualizingPanel.SetIsVirtualizing(_list, true);
            VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
            resultBorder.Child = _list;
            Grid.SetRow(resultBorder, 2);
            root.Children.Add(resultBorder);

            // ③ 总结 + 进度 + 状态 + 按钮
            _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(_summary, 3); root.Children.Add(_summary);

            var footer = new System.Windows.Controls.Grid();
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var statusPanel = new System.Windows.Controls.Grid();
            statusPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            statusPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Hidden while idle; OnStart sets Maximum to the file count and PostProgress adds 1
            // per row.
            _progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Value = 0, IsHitTestVisible = false, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 12, 6) };
            Grid.SetRow(_progress, 0); statusPanel.Children.Add(_progress);
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(_status, 1); statusPanel.Children.Add(_status);
            Grid.SetColumn(statusPanel, 0); footer.Children.Add(statusPanel);
            _start = new Button { Content = Localizer.T("开始执行"), Height = 32, MinWidth = 64, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 8, 0) };
            _start.Click += OnStart;
            Grid.SetColumn(_start, 1); footer.Children.Add(_start);
            // Enabled only while a run is active, via SetRunning.
            _cancel = new Button { Content = Localizer.T("取消"), Height = 32, MinWidth = 64, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 8, 0), IsEnabled = false };
            _cancel.Click += OnCancel;
            Grid.SetColumn(_cancel, 2); footer.Children.Add(_cancel);
            _close = new Button { Content = Localizer.T("关闭"), Height = 32, MinWidth = 64, Padding = new Thickness(12, 0, 12, 0) };
            _close.Click += OnClose;
            Grid.SetColumn(_close, 3); footer.Children.Add(_close);
            Grid.SetRow(footer, 4);
            root.Children.Add(footer);

            // Closes during a run are intercepted here and turned into a cancel plus a deferred
            // close.
            Closing += OnClosing;
            Content = root;
            UiDialogChrome.Attach(this, null);
            // Start stays disabled until a directory has been chosen.
            UpdateControls();
        }

        /// <summary>
        /// Mirrors the list entries in arrival order and is cleared at each start.
        /// </summary>
        private readonly List<string> _rows = new List<string>();
        private string _dir = "";
        private int _mode;
        /// <summary>
        /// The cut position as a fraction between 0.02 and 0.98, shared by the slider and the text
        /// box and copied into a local when a run starts.
        /// </summary>
        private double _ratio = 0.5;

        private void UpdateControls()
        {
            if (_start == null) return; // 构造期间别撞空控件
            // This only checks for non-empty text; whether the directory exists is checked again
            // in OnStart. Showing the tooltip on the disabled button tells the user why Start is
            // off.
            bool hasDir = _dirText.Text.Trim().Length > 0;
            string whyNot = hasDir ? null : Localizer.T("请先选择一个存在的目录。");
            _start.IsEnabled = hasDir;
            _start.ToolTip = whyNot;
            ToolTipService.SetShowOnDisabled(_start, whyNot != null);
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            // WinForms folder picker used from WPF; the using block disposes it.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = Localizer.T("选择要批量裁剪的目录");
                dlg.ShowNewFolderButton = false;
                // On cancel the previously chosen directory is kept.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _dir = dlg.SelectedPath;
                    _dirText.Text = _dir;
                    UpdateControls();
                }
            }
        }

        /// <summary>切线位置输入框——接受带 % 的数值；合法就夹到 2–98 并更新 <see cref="_ratio"/>，不合法回退显示原值。</summary>
        private void TryApplyCutText()
        {
            // Whitespace and one trailing % are stripped and the number is parsed in invariant
            // culture, so "33.5%" gives 33.5. Text such as "33,5" fails to parse, and the box then
            // reverts to the current value.
            if (!double.TryParse(_cutText.Text.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out double pct))
            {
                SyncCutText(); return;
            }
            // Out-of-range input is clamped rather than rejected: 150 becomes 98, so _ratio is
            // 0.98 and the text shows "98.0".
            pct = Math.Min(98, Math.Max(2, pct));
            _ratio = pct / 100;
            SyncCutText();
        }

        private void SyncCutText()
        {
            // Set before _cut.Value is written so the slider's ValueChanged handler skips its
            // work; finally clears it even if an assignment throws.
            _syncing = true;
            try
            {
                _cutText.Text = (_ratio * 100).ToString("0.0", CultureInfo.InvariantCulture);
                _cut.Value = _ratio * 100;
            }
            finally { _syncing = false; }
        }

        private bool _syncing;
        private bool _running;
        /// <summary>
        /// Volatile because it is written on the UI thread and read on the worker through the
        /// lambda given to RunBatch.
        /// </summary>
        private volatile bool _cancelRequested;
        /// <summary>
        /// Set by OnClosing and consumed by the completion callback, which closes the window once
        /// the run is over.
        /// </summary>
        private bool _closeAfterRun;

        // ---------- 运行 ----------
        private void OnStart(object sender, RoutedEventArgs e)
        {
            // Prevents a second batch from starting while one is still running.
            if (_running) return;
            string inputDir = _dirText.Text.Trim();
            if (inputDir.Length == 0 || !Directory.Exists(inputDir)) { _summary.Text = Localizer.T("请先选择一个存在的目录。"); return; }
            List<string> files = PdfBatchTrimmer.ListSourceFiles(inputDir);
            // An empty directory gets the summary of an empty report, and no run starts.
            if (files.Count == 0) { _summary.Text = PdfBatchTrimmer.BuildSummary(new BatchReport()); return; }

            // Flags are reset before any UI changes so nothing left over from the previous run
            // applies to this one.
            _running = true; _cancelRequested = false; _closeAfterRun = false;
            _rows.Clear(); _list.Items.Clear(); _summary.Text = ""; _status.Text = Localizer.T("处理中…");
            _progress.Maximum = Math.Max(1, files.Count); _progress.Value = 0; _progress.Visibility = Visibility.Visible;
            SetRunning(true);
            // Copies of the settings taken on the UI thread; the worker must not read controls,
            // and later edits are blocked by SetRunning anyway.
            int mode = _mode; double ratio = _ratio; string range = _range.Text.Trim();
            int total = files.Count;

            // 后台线程——别阻塞 UI。回调经 Dispatcher 送回 UI 线程。
            System.Threading.Tasks.Task.Run(() =>
            {
                BatchReport result;
                string failure = null;
                try
                {
                    // Each finished item is handed to PostProgress, which formats it and queues it
                    // onto the UI thread. The cancel lambda re-reads the volatile flag every time
                    // it is called.
                    result = PdfBatchTrimmer.RunBatch(inputDir, files, mode, ratio, range,
                        row => PostProgress(row), () => _cancelRequested);
                }
                catch (Exception ex)
                {
                    // An empty report keeps the completion path uniform: its zero rows feed the
                    // cancel line, and the exception message replaces the summary body.
                    result = new BatchReport(); // 至少让摘要说清楚失败原因
                    failure = ex.Message;
                }
                // Once dispatcher shutdown has started there is no UI left to update, so the
                // result is dropped.
                if (Dispatcher.HasShutdownStarted) return;
                try
                {
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (Dispatcher.HasShutdownStarted) return;
                        _status.Text = "";
                        // Completed is the report's row count and unprocessed is the rest of the
                        // file total. With 10 files and 4 rows this reads 4 done and 6 not
                        // processed; Math.Max keeps the second figure from going negative.
                        string canceledLine = _cancelRequested
                            ? Localizer.Tf("已取消，完成 {0} 件 / 未处理 {1} 件。", result.Rows.Count,
                            Math.Max(0, total - result.Rows.Count)) : "";
                        string body = failure == null ? PdfBatchTrimmer.BuildSummary(result)
                            : Localizer.T("批量处理中断：") + failure;
                        _summary.Text = canceledLine.Length == 0 ? body : canceledLine + "\n" + body;
                        // _running must be false before Close() runs below, or OnClosing would
                        // cancel that close again.
                        SetRunning(false); _running = false;
                        _progress.Value = 0; _progress.Visibility = Visibility.Collapsed;
                        // The flag is cleared before Close so the closing path starts clean.
                        if (_closeAfterRun) { _closeAfterRun = false; Close(); }
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // A repeat click, or a click outside a run, does nothing. The flag only takes effect
            // when the trimmer next calls the cancel callback.
            if (!_running || _cancelRequested) return;
            _cancelRequested = true;
            _cancel.IsEnabled = false;
            _status.Text = Localizer.T("正在停止：当前这一份做完后收工…");
        }

        private void PostProgress(BatchItem row)
        {
            // Formatting happens on the calling thread, so only the finished string crosses to the
            // UI thread.
            string line = FormatRow(row);
            if (Dispatcher.HasShutdownStarted) return;
            try
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    _rows.Add(line);
                    _list.Items.Add(line);
                    // The value is capped at Maximum in case more rows arrive than files were
                    // counted.
                    if (_progress.Value < _progress.Maximum) _progress.Value += 1;
                }));
            }
            catch (InvalidOperationException) { }
        }

        private static string FormatRow(BatchItem row)
        {
            // "ok" maps to success and "skip" to skipped; every other status, including null, is
            // shown as a failure. The message follows a dash only when it is non-null.
            string prefix = row.Status == "ok" ? Localizer.T("成功：") : row.Status == "skip" ? Localizer.T("跳过：") : Localizer.T("失败：");
            return prefix + Path.GetFileName(row.Path) + (row.Message == null ? "" : " —— " + row.Message);
        }

        // ---------- 收尾 ----------
        private void SetRunning(bool running)
        {
            _browse.IsEnabled = !running;
            // When a run ends, Start is re-enabled from the directory text via UpdateControls;
            // while running it is forced off.
            if (!running) UpdateControls(); else _start.IsEnabled = false; // 运行时别让开始按钮复活
            _cut.IsEnabled = !running; _cutText.IsEnabled = !running; _range.IsEnabled = !running;
            _rbLeftRight.IsEnabled = !running; _rbTopBottom.IsEnabled = !running;
            // Close stays enabled during a run because OnClosing turns a close into a cancel
            // request.
            _cancel.IsEnabled = running; _close.IsEnabled = true;
            Cursor = running ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow;
        }

        private void OnClose(object sender, RoutedEventArgs e) { Close(); }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When idle the close goes through normally; from here on every close during a run is
            // cancelled.
            if (!_running) return;
            e.Cancel = true;
            if (_closeAfterRun) return; // 已由确认/自动收尾排了关窗；别把进度文案或状态再碰一遍
            // If a stop is already under way, no prompt is needed; the completion callback closes
            // the window when the batch ends.
            if (_cancelRequested)
            {
                _closeAfterRun = true; // 停批已在路上，做完就自动关
                return;
            }
            if (UiMessageBox.Show(this, Localizer.T("批处理正在运行，要中断吗？") + "\n\n" + Localizer.T("当前这一份会做完再停，已完成的结果都保留。"),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Confirmed: the close is scheduled and the same stop path as the Cancel button is
            // taken.
            _closeAfterRun = true; // 让停批一路到底，做完再关窗
            OnCancel(this, new RoutedEventArgs());
        }
    }
}
