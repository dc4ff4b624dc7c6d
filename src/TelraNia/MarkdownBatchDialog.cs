/*
 * A WPF window that queues PDF or Markdown files and converts them all in one chosen direction,
 * handing the work to DocumentConverter on a thread-pool task. The constructor builds the whole
 * layout in code and wires the events; _files holds the queued paths, and RefreshList rebuilds the
 * ListView rows from it and resyncs which buttons are enabled. RunBatch takes a process-wide batch
 * lease from PageRenderer, snapshots the list and options, locks the controls and converts off the
 * UI thread, with progress and log lines coming back through Dispatcher.BeginInvoke. Closing
 * during a run becomes a cancel request, and the task's finally block reopens the controls,
 * releases the lease and closes the window if that was asked for.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TelraNia.Ui;
using TelraNia.Widgets;
using Licensing;
using Rendering;

namespace TelraNia
{
    /// <summary>
    /// Standalone batch window for Markdown ⇄ PDF conversion. Default direction is PDF → Markdown.
    /// </summary>
    public sealed class MarkdownBatchDialog : Window
    {
        /// <summary>
        /// Only _toPdf is read by Mode, so the direction is Markdown to PDF exactly when _toPdf is
        /// checked and PDF to Markdown otherwise.
        /// </summary>
        private readonly RadioButton _toMd, _toPdf;
        private readonly ListView _list;
        private readonly TextBox _log;
        private readonly Border _logHost;
        private readonly StackPanel _emptyHint;
        private readonly TextBox _outBox;
        private readonly CheckBox _sameDir;
        private readonly Button _runBtn, _addBtn, _removeBtn, _clearBtn, _browseBtn, _closeBtn;
        private readonly CheckBox _overwrite;
        /// <summary>
        /// Taken from the owner when it is a MainWindow and null for any other owner; RunBatch
        /// pauses it before converting and resumes it when the run ends.
        /// </summary>
        private readonly PageRenderer _render;
        /// <summary>
        /// The queued input paths, kept unique ignoring case; the list rows are always rebuilt from
        /// this list rather than edited directly.
        /// </summary>
        private readonly List<string> _files = new List<string>();
        /// <summary>
        /// Set in RunBatch and cleared only by the UI-side reset posted from the task's finally
        /// block; add, remove, clear, drop and direction changes all check it.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Volatile because the worker reads it through the cancel callback while OnClosing writes
        /// it on the UI thread.
        /// </summary>
        private volatile bool _cancelRequested;
        /// <summary>
        /// Created fresh for each run, cancelled from OnClosing and disposed by the UI-side reset
        /// at the end of the run.
        /// </summary>
        private CancellationTokenSource _runCts;
        /// <summary>
        /// Records a close attempt made during a run so the end-of-run reset can close the window
        /// once the worker has stopped.
        /// </summary>
        private bool _closeAfterRun;

        public MarkdownBatchDialog(Window owner)
        {
            Title = Localizer.T("Markdown 和 PDF 互转");
            Width = 900; Height = 660; MinWidth = 680; MinHeight = 460;
            Background = ThemeBrushes.BrushSurfaceAlt; WindowStyler.Apply(this); FontSize = 13;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false; AllowDrop = true;
            // Owner is assigned only when the given window is non-null and already shown;
            // otherwise the dialog stays unowned.
            if (owner != null && owner.IsVisible) Owner = owner;
            // The as-cast yields null for any owner that is not a MainWindow, so the pause and
            // resume steps in RunBatch are skipped.
            _render = (owner as MainWindow)?.BgRender;

            var root = new Grid { Margin = new Thickness(16, 14, 16, 12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // notice
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // direction
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // list
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // toolbar
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // output
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // log+buttons (scrolls)

            // Notice.
            var notice = new Border
            {
                Background = ThemeBrushes.BrushAccentSoft, BorderBrush = ThemeBrushes.BrushAccentSoft2, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 7, 10, 8),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var ng = new Grid();
            ng.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ng.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ng.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var noticeIcon = new SymbolIcon { Symbol = "Info24", FontSize = 15, Foreground = ThemeBrushes.BrushAccent, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 8, 0) };
            Grid.SetColumn(noticeIcon, 0); ng.Children.Add(noticeIcon);
            var noticeText = new TextBlock { Text = Localizer.T("转换须知"), FontWeight = FontWeights.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = ThemeBrushes.BrushText };
            Grid.SetColumn(noticeText, 1); ng.Children.Add(noticeText);
            var detailsBtn = HelpButtonFactory.CreateHelpButton(this, Localizer.T("转换须知"),
                "选好文件后按「开始转换」。PDF 方向取的是自带文字层；扫描件在 Pro 版会按 OCR 识别（批处理位），认不出来才判失败、不写空文件。");
            detailsBtn.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(detailsBtn, 2); ng.Children.Add(detailsBtn);
            notice.Child = ng;
            Grid.SetRow(notice, 0); root.Children.Add(notice);

            // Direction — defaults to pdf → markdown.
            var dirRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), VerticalAlignment = VerticalAlignment.Center };
            dirRow.Children.Add(new TextBlock { Text = Localizer.T("转换方向："), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            _toMd = new RadioButton { Content = Localizer.T("PDF → Markdown（提取文字层）"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0), ToolTip = Localizer.T("取 PDF 自带的文字层；扫描件在 Pro 版会按 OCR 识别（批处理位），认不出来才判失败、不写空文件") };
            _toPdf = new RadioButton { Content = Localizer.T("Markdown → PDF（版式化成文档）"), VerticalAlignment = VerticalAlignment.Center, ToolTip = Localizer.T("按 A4 版式排出真 PDF，之后可以像普通 PDF 一样标注 / 审签 / 比对") };
            _toMd.Checked += (s, e) => OnDirectionChanged();
            _toPdf.Checked += (s, e) => OnDirectionChanged();
            dirRow.Children.Add(_toMd); dirRow.Children.Add(_toPdf);
            Grid.SetRow(dirRow, 1); root.Children.Add(dirRow);

            // File list + right-hand toolbar.
            var mainRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            mainRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var listHost = new Grid();
            _list = new ListView { FontSize = 13, SelectionMode = SelectionMode.Extended };
            var gv = new GridView();
            var colNo = new GridViewColumn { Header = "#", Width = 40, DisplayMemberBinding = new Binding("No") };
            var colFile = new GridViewColumn { Header = Localizer.T("文件"), Width = 520, DisplayMemberBinding = new Binding("File") };
            var colResult = new GridViewColumn { Header = Localizer.T("结果"), Width = 300, DisplayMemberBinding = new Binding("Result") };
            gv.Columns.Add(colNo); gv.Columns.Add(colFile); gv.Columns.Add(colResult);
            _list.View = gv;
            // Gives the file column whatever width the other two columns leave, but never less
            // than 200; at a list width of 900 the file column gets 900 − 40 − 300 − 20 = 540,
            // while at 400 it is clamped to 200.
            _list.SizeChanged += (s, e) => { var w = _list.ActualWidth; if (w <= 0) return; colFile.Width = Math.Max(200, w - colNo.Width - colResult.Width - 20); };
            listHost.Children.Add(_list);
            // Overlays the empty list in the same grid cell; IsHitTestVisible false lets clicks
            // pass through to the list beneath it.
            _emptyHint = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Visibility = Visibility.Visible };
            _emptyHint.Children.Add(new SymbolIcon { Symbol = "DocumentArrowDown24", FontSize = 44, Foreground = ThemeBrushes.BrushTextFaint, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) });
            _emptyHint.Children.Add(new TextBlock { Text = Localizer.T("把文件拖到这里，或点右侧「添加文件…」"), FontSize = 13, Foreground = ThemeBrushes.BrushTextFaint, HorizontalAlignment = HorizontalAlignment.Center });
            listHost.Children.Add(_emptyHint);
            Grid.SetColumn(listHost, 0); mainRow.Children.Add(listHost);

            var rightBar = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            _addBtn = new Button { Content = Localizer.T("添加文件…"), MinWidth = 96, Height = 28, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) };
            _addBtn.Click += (s, e) => AddFiles();
            _removeBtn = new Button { Content = Localizer.T("移除所选"), MinWidth = 108, Height = 28, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) };
            _removeBtn.Click += (s, e) => RemoveSelected();
            _clearBtn = new Button { Content = Localizer.T("清空"), MinWidth = 96, Height = 28, HorizontalAlignment = HorizontalAlignment.Left };
            // Ignored while a run is active, because the worker is reporting against the row list
            // built from the queue.
            _clearBtn.Click += (s, e) => { if (!_running) { _files.Clear(); RefreshList(); } };
            rightBar.Children.Add(_addBtn); rightBar.Children.Add(_removeBtn); rightBar.Children.Add(_clearBtn);
            // Read once per run and passed to the converter as its overwrite flag.
            _overwrite = new CheckBox { Content = Localizer.T("覆盖同名文件"), IsChecked = false, Margin = new Thickness(0, 12, 0, 0), ToolTip = Localizer.T("默认不覆盖：已有同名输出时自动加 (2)、(3)。勾选后才替换旧文件。") };
            rightBar.Children.Add(_overwrite);
            Grid.SetColumn(rightBar, 1); mainRow.Children.Add(rightBar);
            Grid.SetRow(mainRow, 2); root.Children.Add(mainRow);

            // Output destination: next to the input by default, a chosen folder otherwise.
            var outRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // When checked, RunBatch passes an empty output folder instead of the text box value;
            // the Checked and Unchecked handlers keep the folder controls in step.
            _sameDir = new CheckBox { Content = Localizer.T("输出到输入文件所在目录"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            _sameDir.Checked += (s, e) => OnOutOptionChanged();
            _sameDir.Unchecked += (s, e) => OnOutOptionChanged();
            Grid.SetColumn(_sameDir, 0); outRow.Children.Add(_sameDir);
            // Starts disabled to match the checked same-folder default; OnOutOptionChanged enables
            // it only for a custom folder while idle.
            _outBox = new TextBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(_outBox, 1); outRow.Children.Add(_outBox);
            _browseBtn = ButtonFactory.CreateInlineButton(Localizer.T("浏览…")); _browseBtn.IsEnabled = false;
            _browseBtn.Click += (s, e) => BrowseFolder();
            Grid.SetColumn(_browseBtn, 2); outRow.Children.Add(_browseBtn);
            Grid.SetRow(outRow, 3); root.Children.Add(outRow);

            // Log — a small scrollable strip capped in height so it never starves the
            // fixed-height buttons below it; it scrolls once its own cap is reached.
            var logWrap = new StackPanel();
            logWrap.Children.Add(new TextBlock { Text = Localizer.T("日志"), FontSize = 11, Foreground = ThemeBrushes.BrushTextSub, Margin = new Thickness(10, 5, 10, 0) });
            _log = new TextBox
            {
                IsReadOnly = true, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas, Microsoft YaHei UI"), FontSize = 12, TextWrapping = TextWrapping.NoWrap,
                MaxHeight = 104, MinHeight = 24, Margin = new Thickness(5, 2, 5, 5),
                Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0)
            };
            logWrap.Children.Add(_log);
            // Starts collapsed and is shown by the first AppendLog call, so the strip only takes
            // space once there is something to read.
            _logHost = new Border
            {
                Child = logWrap, Background = System.Windows.Media.Brushes.White,
                BorderBrush = ThemeBrushes.BrushBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed
            };
            Grid.SetRow(_logHost, 4); root.Children.Add(_logHost);

            // Buttons.
            var btnsRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            _runBtn = ButtonFactory.CreateButton(Localizer.T("开始转换"), true, false);
            _runBtn.Margin = new Thickness(0, 0, 8, 0);
            // Stays disabled until RefreshList sees at least one queued file.
            _runBtn.IsEnabled = false;
            _runBtn.Click += (s, e) => RunBatch();
            _closeBtn = ButtonFactory.CreateButton(Localizer.T("关闭"), false, true);
            // Closing during a run goes through OnClosing, which turns it into a cancel request
            // instead.
            _closeBtn.Click += (s, e) => Close();
            btnsRow.Children.Add(_runBtn); btnsRow.Children.Add(_closeBtn);
            Grid.SetRow(btnsRow, 5); root.Children.Add(btnsRow);

            Content = root;

            // Translate once the tree is fully built.
            Localizer.Attach(this);

            Closing += OnClosing;
            // Offers a copy only when idle and the data carries a file drop; otherwise the cursor
            // shows that dropping is refused.
            DragOver += (s, e) => { e.Effects = !_running && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
            Drop += (s, e) =>
            {
                if (_running) { e.Handled = true; return; }
                var paths = new List<string>();
                // Data that is not a string array leaves paths empty, so AddFilesCore returns 0
                // and the "nothing added" line is logged.
                if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] arr) paths.AddRange(arr);
                if (AddFilesCore(paths) > 0) RefreshList(); else AppendLog(Localizer.T("没有新加入的文件（格式不符、文件不存在，或已在列表里）。"));
                e.Handled = true;
            };
            // Sets the initial empty hint and run-button state before the window is shown.
            RefreshList();
            UiDialogChrome.Attach(this);
        }

        /// <summary>
        /// Falls back to PDF → Markdown whenever _toPdf is unassigned or not checked.
        /// </summary>
        private ConversionMode Mode => _toPdf != null && _toPdf.IsChecked == true ? ConversionMode.MarkdownToPdf : ConversionMode.PdfToMarkdown;

        /// <summary>
        /// Switching direction clears the file list — mixing PDFs with .md files under one direction was a silent
        /// filter that confused people. Skipped while a run is active (the list is locked then anyway).
        /// </summary>
        private void OnDirectionChanged()
        {
            if (_running) { RefreshList(); return; }
            if (_files.Count > 0) { _files.Clear(); AppendLog(Localizer.T("转换方向已切换，文件列表已清空。")); }
            RefreshList();
        }

        /// <summary>
        /// Called from RefreshList and from the end-of-run reset, so folder enablement follows both
        /// the checkbox and the running state.
        /// </summary>
        private void OnOutOptionChanged()
        {
            bool custom = _sameDir.IsChecked != true;
            if (_outBox != null) _outBox.IsEnabled = custom && !_running;
            if (_browseBtn != null) _browseBtn.IsEnabled = custom && !_running;
        }

        private void BrowseFolder()
        {
            // The text box changes only when the user confirms with OK; cancelling keeps the
            // previous path.
            var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = Localizer.T("选择输出文件夹"), ShowNewFolderButton = true };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) _outBox.Text = dlg.SelectedPath;
        }

        private void AddFiles()
        {
            // The dialog filter follows the current direction, and because "All files" is still
            // offered, AddFilesCore re-checks each extension.
            bool pdfMode = Mode == ConversionMode.PdfToMarkdown;
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = true,
                Filter = pdfMode
                    ? "PDF|*.pdf|" + Localizer.T("所有文件") + "|*.*"
                    : Localizer.T("Markdown") + "|*.md;*.markdown|" + Localizer.T("所有文件") + "|*.*",
                CheckFileExists = true
            };
            if (ofd.ShowDialog(this) != true) return;
            // The list is refreshed either way; the log line only explains why nothing new
            // appeared.
            if (AddFilesCore(ofd.FileNames) == 0) AppendLog(Localizer.T("没有新加入的文件（格式不符、文件不存在，或已在列表里）。"));
            RefreshList();
        }

        private bool AcceptsInput(string p)
        {
            // GetExtension returns an empty string for names without an extension, and lowering
            // the case lets "Notes.MARKDOWN" match ".markdown" in Markdown mode.
            string ext = (Path.GetExtension(p) ?? "").ToLowerInvariant();
            return Mode == ConversionMode.PdfToMarkdown ? ext == ".pdf" : (ext == ".md" || ext == ".markdown");
        }

        private int AddFilesCore(IEnumerable<string> paths)
        {
            int added = 0;
            if (paths == null) return 0;
            foreach (var p in paths)
            {
                // Skips blank entries, extensions that do not fit the current direction, and paths
                // that no longer exist on disk.
                if (string.IsNullOrWhiteSpace(p) || !AcceptsInput(p) || !File.Exists(p)) continue;
                // A linear case-insensitive scan, so "C:\a.pdf" and "c:\A.PDF" count as one file.
                if (_files.Exists(f => string.Equals(f, p, StringComparison.OrdinalIgnoreCase))) continue;
                _files.Add(p); added++;
            }
            return added;
        }

        private void RemoveSelected()
        {
            if (_running) return;
            var drop = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Selected items are the BatchRow objects bound by RefreshList; they are matched back
            // to _files by path, ignoring case.
            foreach (var sel in _list.SelectedItems) { if (sel is BatchRow row) drop.Add(row.File); }
            if (drop.Count == 0) return;
            _files.RemoveAll(f => drop.Contains(f));
            RefreshList();
        }

        private void RefreshList()
        {
            var rows = new List<BatchRow>();
            // Every refresh builds new rows with an empty Result, so results shown from an earlier
            // run disappear once the list is rebuilt.
            for (int i = 0; i < _files.Count; i++) rows.Add(new BatchRow { No = i + 1, File = _files[i], Result = "" });
            _list.ItemsSource = rows;
            _list.Items.Refresh();
            if (_runBtn != null) _runBtn.IsEnabled = !_running && _files.Count > 0;
            if (_emptyHint != null) _emptyHint.Visibility = _files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            OnOutOptionChanged();
        }

        private void AppendLog(string line)
        {
            if (_logHost != null) _logHost.Visibility = Visibility.Visible;
            // Scrolling to the end after each append keeps the newest line visible in the capped
            // strip.
            _log.AppendText(line + Environment.NewLine);
            _log.ScrollToEnd();
        }

        private void RunBatch()
        {
            if (_running || _files.Count == 0) return;
            // The lease is held through PageRenderer's static members, so a batch already running
            // elsewhere blocks this one before any state or controls change.
            if (!PageRenderer.TryAcquireBatch())
            {
                UiMessageBox.Show(this, Localizer.T("另一处批量正在运行。本次没有执行，等那边收工后再试。"), Localizer.T("Markdown 和 PDF 互转"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _running = true;
            _cancelRequested = false;
            _closeAfterRun = false;
            // Disposes any token source left from an earlier run before creating this run's
            // source.
            _runCts?.Dispose();
            _runCts = new CancellationTokenSource();
            _runBtn.IsEnabled = false; _addBtn.IsEnabled = false; _removeBtn.IsEnabled = false; _clearBtn.IsEnabled = false;
            _browseBtn.IsEnabled = false;
            _toMd.IsEnabled = false; _toPdf.IsEnabled = false; _sameDir.IsEnabled = false; _overwrite.IsEnabled = false;
            if (_closeBtn != null) _closeBtn.Content = Localizer.T("取消");
            _log.Clear();

            // A copy of the queue, taken together with the direction, folder and overwrite option,
            // because the task must not read _files or the controls after it starts.
            var files = new List<string>(_files);
            var mode = Mode;
            string outDir = _sameDir.IsChecked == true ? "" : ((_outBox.Text ?? "").Trim());
            bool overwrite = _overwrite.IsChecked == true;
            var rows = new List<BatchRow>();
            // These rows are built from the copied files list, so index i always matches files[i],
            // which the progress callback's index relies on.
            for (int i = 0; i < files.Count; i++) rows.Add(new BatchRow { No = i + 1, File = files[i], Result = Localizer.T("排队中…") });
            _list.ItemsSource = rows;
            AppendLog(DocumentConverter.ConversionTitle(mode) + "：" + Localizer.Tf("{0} 个文件", files.Count) + (overwrite ? Localizer.T("（覆盖同名文件）") : ""));

            Task.Run(() =>
            {
                try
                {
                    // Wait briefly for the foreground renderer to pause before converting.
                    if (_render != null && !_render.TryPauseOnUiThread(5000))
                    {
                        _ = Dispatcher.BeginInvoke(new Action(() =>
                        {
                            AppendLog(Localizer.T("界面忙碌，未能停稳后台渲染。本次没有执行，请稍后再试。"));
                            // Rows are still queued when their Result equals the localized queued
                            // text, and only those are marked unfinished.
                            for (int i = 0; i < rows.Count; i++) if (rows[i].Result == Localizer.T("排队中…")) rows[i].Result = Localizer.T("未完成");
                        }));
                        return;
                    }
                    // Cancellation reaches the converter two ways: a predicate that reads the
                    // volatile flag, and the run's token. Row progress and log lines are posted
                    // back to the UI thread.
                    var res = DocumentConverter.ConvertBatchWithOptions(files, outDir, mode, overwrite,
                        () => _cancelRequested,
                        (idx, rrow) => Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // The bounds check drops indices outside the rows built for this run;
                            // BatchRow raises PropertyChanged, so the Result cell updates without
                            // rebuilding the list.
                            if (idx >= 0 && idx < rows.Count) rows[idx].Result = (rrow.Ok ? "OK  " : "FAIL  ") + rrow.Message;
                        })),
                        line => Dispatcher.BeginInvoke(new Action(() => AppendLog(line))),
                        _runCts.Token);
                    // Posted at the same dispatcher priority as the progress callbacks, so it runs
                    // after the updates queued before it and its final results win.
                    _ = Dispatcher.BeginInvoke(new Action(() => OnBatchFinished(res, rows)));
                }
                catch (Exception ex)
                {
                    // Any exception from pausing or converting ends the run; its message is logged
                    // and rows still waiting are marked unfinished.
                    _ = Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AppendLog(Localizer.Tf("批处理中断：{0}", ex.Message));
                        for (int i = 0; i < rows.Count; i++) if (rows[i].Result == Localizer.T("排队中…")) rows[i].Result = Localizer.T("未完成");
                    }));
                }
                finally
                {
                    // The UI reset is posted rather than run here, because the controls belong to
                    // the UI thread.
                    _ = Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The token source is cleared here, so a later run starts from a null
                        // field.
                        if (_runCts != null) { _runCts.Dispose(); _runCts = null; }
                        // Resume the background renderer before finishing the UI; the window may close right after.
                        _render?.ResumePdfiumTimers();
                        _running = false;
                        _addBtn.IsEnabled = true; _removeBtn.IsEnabled = true; _clearBtn.IsEnabled = true;
                        _toMd.IsEnabled = true; _toPdf.IsEnabled = true; _sameDir.IsEnabled = true; _overwrite.IsEnabled = true;
                        _runBtn.IsEnabled = _files.Count > 0;
                        if (_closeBtn != null) _closeBtn.Content = Localizer.T("关闭");
                        OnOutOptionChanged();
                        // Close now passes through OnClosing with _running false, so the deferred
                        // close goes ahead.
                        if (_closeAfterRun) Close();
                    }));
                    // Released on the worker thread right away, so the lease is free before the
                    // posted UI reset has run.
                    PageRenderer.ReleaseBatchLease();
                }
            });
        }

        /// <summary>
        /// Copies final results onto the rows by index. Rows past the converter's result count are
        /// marked cancelled when the run was cancelled: with five files and two results, rows three
        /// to five show the cancelled text.
        /// </summary>
        private void OnBatchFinished(BatchResult res, List<BatchRow> rows)
        {
            // A null result leaves whatever the progress callbacks last wrote.
            if (res == null) return;
            for (int i = 0; i < rows.Count; i++)
            {
                if (i < res.Rows.Count) rows[i].Result = (res.Rows[i].Ok ? "OK  " : "FAIL  ") + res.Rows[i].Message;
                else if (res.Canceled) rows[i].Result = Localizer.T("已取消");
            }
        }

        /// <summary>
        /// During a run the close is refused and remembered. The first attempt sets the cancel
        /// flag, cancels the token and logs once; later attempts only keep the close pending.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (!_running) return;
            e.Cancel = true;
            _closeAfterRun = true;
            if (!_cancelRequested)
            {
                _cancelRequested = true;
                _runCts?.Cancel();
                AppendLog(Localizer.T("已请求取消：正在停止当前文件，已完成的文件保留，剩余文件不再处理。"));
            }
        }

        /// <summary>
        /// Row model for the ListView; the change notifications let the UI-thread callbacks update
        /// a single row's Result in place.
        /// </summary>
        private sealed class BatchRow : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            private int _no;
            public int No { get => _no; set { _no = value; Raise(nameof(No)); } }
            private string _file = "";
            public string File { get => _file; set { _file = value; Raise(nameof(File)); } }
            private string _result = "";
            public string Result { get => _result; set { _result = value; Raise(nameof(Result)); } }
            private void Raise(string name)
            {
                // Reads the handler into a local once, so it cannot become null between the check
                // and the call.
                var h = PropertyChanged;
                h?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
