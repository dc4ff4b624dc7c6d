/*
 * Shows a review window for redaction hits, with a checkable list on the left, a page preview with
 * hit rectangles on the right, and export options and buttons below. Each row wraps one of the
 * caller's MatchResult objects. A checkbox change flows through HitRow.PropertyChanged into
 * UpdateSummary, and a selection change redraws the preview from a capped page cache. Execute
 * copies checked hits and checkbox states into the public members and closes with DialogResult
 * true; the batch-only skip button also closes with true but sets SkipFile and leaves Approved
 * empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TelraNia;
using TelraNia.Ui;
using TelraNia.Widgets;

namespace App.Redaction {
    /// <summary>逐条复核脱敏命中：用户在清单里勾中的命中才会被执行（真改/真删）。</summary>
    internal sealed class RedactionReviewDialog : Window {
        /// <summary>
        /// List row bound by the GridView columns. IsChecked is the only property that raises
        /// change notices; the text properties are computed from Hit on every read.
        /// </summary>
        private sealed class HitRow : INotifyPropertyChanged {
            public MatchResult Hit; public int RowNumber; private bool _isChecked;
            /// <summary>
            /// Raises the notice only on a real change, so setting the same value leaves the
            /// summary untouched.
            /// </summary>
            public bool IsChecked { get { return _isChecked; } set { if (_isChecked == value) return; _isChecked = value; RaisePropertyChanged("IsChecked"); } }
            /// <summary>
            /// Hit.Page counts from zero, so page 0 shows as "1".
            /// </summary>
            public string PageText { get { return (Hit.Page + 1).ToString(); } }
            public string RuleText { get { return Localizer.T(Hit.RuleName); } }
            public string MaskText { get { return Hit.Masked; } }
            public string WhereText { get { return Hit.FormatPosition(); } }
            public string SourceText { get { return Hit.FromOcr ? Localizer.T("OCR（低置信度）") : Localizer.T("文字层"); } }
            public event PropertyChangedEventHandler PropertyChanged;
            public void RaisePropertyChanged(string propertyName) { var handler = PropertyChanged; if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName)); }
        }
        private readonly System.Func<int, PageImage> _previewSource; // 第 N 页（从 0 起）的预览；可为 null
        private readonly List<HitRow> _rows = new List<HitRow>();
        private readonly ListView _list = new ListView();
        private readonly TextBlock _summary = new TextBlock();
        private readonly TextBlock _pageLabel = new TextBlock();
        private readonly Image _image = new Image();
        private readonly Canvas _overlay = new Canvas();
        private readonly ScrollViewer _scroll = new ScrollViewer();
        private readonly CheckBox _backup = new CheckBox();
        private readonly CheckBox _hidePaths = new CheckBox();
        private readonly CheckBox _noSidecar = new CheckBox();
        private readonly CheckBox _stripMetadata = new CheckBox();
        private readonly CheckBox _dropAttachments = new CheckBox();
        private readonly CheckBox _clearOutline = new CheckBox();
        /// <summary>
        /// Caches preview results by page index, including null results for pages that failed to
        /// render, so a broken page is not re-rendered on every click.
        /// </summary>
        private readonly Dictionary<int, PageImage> _cache = new Dictionary<int, PageImage>();
        /// <summary>
        /// Pages in the order they entered _cache; GetPreview evicts from its front once the cap is
        /// reached.
        /// </summary>
        private readonly Queue<int> _cacheOrder = new Queue<int>();
        private const int PreviewCacheCap = 64;

        /// <summary>
        /// Set only by the skip button. It also closes the window with DialogResult true, so
        /// callers must check this before reading Approved.
        /// </summary>
        public bool SkipFile { get; private set; }
        public bool Backup { get; private set; }
        public bool HidePaths { get; private set; }
        public bool NoSidecar { get; private set; }
        public bool StripMetadata { get; private set; }
        public bool DropAttachments { get; private set; }
        public bool ClearOutline { get; private set; }
        /// <summary>用户勾选的命中（仍是调用方的同一批引用，因此调用方能接到 Rects 的变化）。</summary>
        public readonly List<MatchResult> Approved = new List<MatchResult>();

        /// <summary>
        /// Outside batch mode NoSidecar starts false whatever is passed. The sidecar checkbox is
        /// then never shown or set, so it stays unchecked and Execute also yields false. The same
        /// holds for Backup when allowBackup is false.
        /// </summary>
        public RedactionReviewDialog(string fileName, List<MatchResult> hits, System.Func<int, PageImage> previewSource, int pageCount, bool batch, bool allowBackup, bool backup, bool hidePaths, bool noSidecar, bool stripMetadata, bool dropAttachments, bool clearOutline) {
            _previewSource = previewSource;
            Backup = backup; HidePaths = hidePaths; NoSidecar = batch && noSidecar;
            Title = Localizer.T("复核脱敏命中");
            Background = new SolidColorBrush(ThemeBrushes.SurfaceAlt);
            WindowStyler.Apply(this);
            Width = 1180; Height = 720; MinWidth = 900; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            // DockPanel lays out children in the order added, so header and footer are docked
            // before the list and the preview panel. The preview panel is added last, so it fills
            // whatever space is left.
            var root = new DockPanel { Margin = new Thickness(12, 10, 12, 8) };
            var header = new TextBlock {
                Text = Localizer.Tf("{0}：共 {1} 页，扫出 {2} 处命中。请逐条确认——勾中的才会真删像素。", string.IsNullOrEmpty(fileName) ? Localizer.T("当前文档") : fileName, pageCount, hits == null ? 0 : hits.Count),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            };
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

            var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            if (allowBackup) { _backup.Content = Localizer.T("执行前备份（保留最近 1 份）"); _backup.IsChecked = backup; _backup.Margin = new Thickness(0, 0, 0, 8); footer.Children.Add(_backup); }
            _hidePaths.Content = Localizer.T("审计报告隐去路径（只留文件名与末级目录）");
            _hidePaths.IsChecked = hidePaths; _hidePaths.Margin = new Thickness(0, 0, 0, 8); footer.Children.Add(_hidePaths);
            if (batch) { _noSidecar.Content = Localizer.T("批量只出 PDF / CSV，不散落 *.redact.json"); _noSidecar.IsChecked = noSidecar; _noSidecar.Margin = new Thickness(0, 0, 0, 8); footer.Children.Add(_noSidecar); }
            _stripMetadata.Content = Localizer.T("同时清除文档元数据（标题/作者/主题/关键词/XMP）");
            _stripMetadata.IsChecked = stripMetadata; _stripMetadata.Margin = new Thickness(0, 0, 0, 8); footer.Children.Add(_stripMetadata);
            _dropAttachments.Content = Localizer.T("同时删除全部附件（内容逐个扫描并计入审计）");
            _dropAttachments.IsChecked = dropAttachments; _dropAttachments.Margin = new Thickness(0, 0, 0, 8); footer.Children.Add(_dropAttachments);
            _clearOutline.Content = Localizer.T("同时清空书签（书签导航会一并丢失）");
            _clearOutline.IsChecked = clearOutline; _clearOutline.Margin = new Thickness(0, 0, 0, 8); footer.Children.Add(_clearOutline);
            var buttons = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var selectAll = ButtonFactory.CreateButton(Localizer.T("全选"), false, false); selectAll.Margin = new Thickness(0, 0, 6, 6); selectAll.Click += OnSelectAll; buttons.Children.Add(selectAll);
            var selectPage = ButtonFactory.CreateButton(Localizer.T("本页全选"), false, false); selectPage.Margin = new Thickness(0, 0, 6, 6); selectPage.Click += OnSelectPage; buttons.Children.Add(selectPage);
            var selectNone = ButtonFactory.CreateButton(Localizer.T("全不选"), false, false); selectNone.Margin = new Thickness(0, 0, 14, 6); selectNone.Click += OnSelectNone; buttons.Children.Add(selectNone);
            // The skip button exists only in batch mode, so SkipFile can only become true there.
            if (batch) { var skip = ButtonFactory.CreateButton(Localizer.T("跳过这份文件"), false, false); skip.Margin = new Thickness(0, 0, 8, 6); skip.Click += OnSkip; buttons.Children.Add(skip); }
            var execute = ButtonFactory.CreateButton(Localizer.T("执行脱敏"), true, false); execute.Margin = new Thickness(0, 0, 8, 6); execute.Click += OnExecute; buttons.Children.Add(execute);
            var cancel = ButtonFactory.CreateButton(Localizer.T("取消"), false, true); cancel.Margin = new Thickness(0, 0, 0, 6); buttons.Children.Add(cancel);
            footer.Children.Add(buttons);
            DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);

            var gridView = new GridView();
            var checkTemplate = new DataTemplate();
            var checkFactory = new System.Windows.FrameworkElementFactory(typeof(CheckBox));
            // The two-way binding writes checkbox clicks back into HitRow.IsChecked, which raises
            // PropertyChanged and so refreshes the summary through OnRowChanged.
            checkFactory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsChecked") { Mode = System.Windows.Data.BindingMode.TwoWay });
            checkFactory.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            checkTemplate.VisualTree = checkFactory;
            gridView.Columns.Add(new GridViewColumn { Header = Localizer.T("选中"), Width = 60, CellTemplate = checkTemplate });
            gridView.Columns.Add(new GridViewColumn { Header = Localizer.T("页"), Width = 48, DisplayMemberBinding = new System.Windows.Data.Binding("PageText") });
            gridView.Columns.Add(new GridViewColumn { Header = Localizer.T("规则"), Width = 96, DisplayMemberBinding = new System.Windows.Data.Binding("RuleText") });
            gridView.Columns.Add(new GridViewColumn { Header = Localizer.T("命中内容（掩码）"), Width = 210, DisplayMemberBinding = new System.Windows.Data.Binding("MaskText") });
            gridView.Columns.Add(new GridViewColumn { Header = Localizer.T("位置"), Width = 96, DisplayMemberBinding = new System.Windows.Data.Binding("WhereText") });
            gridView.Columns.Add(new GridViewColumn { Header = Localizer.T("来源"), Width = 64, DisplayMemberBinding = new System.Windows.Data.Binding("SourceText") });
            _list.View = gridView; _list.SelectionMode = SelectionMode.Single;
            _list.SelectionChanged += OnSelectionChanged; _list.Margin = new Thickness(0, 0, 8, 0);
            var listPanel = new DockPanel();
            var listTitle = new TextBlock { Text = Localizer.T("命中清单（勾中才执行）"), Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(listTitle, Dock.Top); listPanel.Children.Add(listTitle);
            _summary.Margin = new Thickness(0, 6, 0, 0); _summary.TextWrapping = TextWrapping.Wrap;
            DockPanel.SetDock(_summary, Dock.Bottom); listPanel.Children.Add(_summary);
            // Added after the title and summary so the list fills the space between them.
            listPanel.Children.Add(_list);
            listPanel.Width = 600; DockPanel.SetDock(listPanel, Dock.Left); root.Children.Add(listPanel);

            var previewPanel = new DockPanel { Margin = new Thickness(8, 0, 0, 0) };
            _pageLabel.Text = Localizer.T("选中一行看该页预览"); _pageLabel.Margin = new Thickness(0, 0, 0, 6);
            DockPanel.SetDock(_pageLabel, Dock.Top); previewPanel.Children.Add(_pageLabel);
            _image.Stretch = System.Windows.Media.Stretch.Uniform;
            var imageHost = new Grid(); imageHost.Children.Add(_image);
            // The overlay sits in the same Grid cell as the image. It ignores hit tests so mouse
            // input reaches the scroll viewer, not the markers.
            _overlay.IsHitTestVisible = false; imageHost.Children.Add(_overlay);
            _scroll.Content = imageHost; _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto; _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            previewPanel.Children.Add(_scroll);
            root.Children.Add(previewPanel);

            Content = root;
            UiDialogChrome.Attach(this, null);
            // The rows must exist before SelectedIndex is set. Selecting row 0 fires
            // SelectionChanged, which draws the first preview.
            _list.ItemsSource = BuildRows(hits);
            if (_rows.Count > 0) _list.SelectedIndex = 0;
            UpdateSummary();
        }

        /// <summary>
        /// Fills _rows and returns that same list as the ItemsSource. A null hits list gives an
        /// empty list. Hits from OCR start unchecked and text-layer hits start checked, so
        /// low-confidence matches need an explicit opt-in.
        /// </summary>
        private IEnumerable<HitRow> BuildRows(List<MatchResult> hits) {
            if (hits != null) foreach (var hit in hits) {
                var row = new HitRow { Hit = hit, RowNumber = _rows.Count + 1, IsChecked = !hit.FromOcr };
                row.PropertyChanged += OnRowChanged; _rows.Add(row);
            }
            return _rows;
        }
        /// <summary>
        /// The row's setter announces a change, and it is also announced here by hand. That
        /// announcement is also what refreshes the summary through OnRowChanged.
        /// </summary>
        private void SetAllChecked(System.Func<HitRow, bool> predicate) { foreach (var row in _rows) { row.IsChecked = predicate(row); row.RaisePropertyChanged("IsChecked"); } }
        /// <summary>
        /// Checks every hit on the selected row's page and leaves other pages as they are; it never
        /// unchecks anything. With no row selected it does nothing.
        /// </summary>
        private void CheckCurrentPage() {
            var selected = _list.SelectedItem as HitRow; if (selected == null) return;
            foreach (var row in _rows) if (row.Hit.Page == selected.Hit.Page) { row.IsChecked = true; row.RaisePropertyChanged("IsChecked"); }
        }
        /// <summary>
        /// Pages are counted once each. For example, checked hits on pages 0, 0 and 2 out of 5 rows
        /// give "3 / 5" and 2 pages.
        /// </summary>
        private void UpdateSummary() {
            int checkedCount = _rows.Count(r => r.IsChecked);
            int pageCount = _rows.Where(r => r.IsChecked).Select(r => r.Hit.Page).Distinct().Count();
            _summary.Text = Localizer.Tf("已勾选 {0} / {1} 处，涉及 {2} 页。勾中的文字对象会从 PDF 里真删除，底图界内像素会按覆盖色真改写（不可逆，可用一次撤销整批回退）。", checkedCount, _rows.Count, pageCount);
        }
        /// <summary>
        /// Approved is cleared first, so pressing Execute again after the empty-selection message
        /// starts from scratch. Checked hits with no rectangles are left out, and if only those are
        /// checked it counts as nothing selected.
        /// </summary>
        private void Execute() {
            Approved.Clear();
            foreach (var row in _rows) if (row.IsChecked && row.Hit.Rects.Count > 0) Approved.Add(row.Hit);
            if (Approved.Count == 0) {
                UiMessageBox.Show(this, Localizer.T("一处都没勾选。要么勾中要执行的命中，要么点「取消」离开。"),
                    Localizer.T("复核脱敏命中"), MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // Options are copied only once there is something to execute. A dismissed message box
            // therefore leaves the earlier property values in place.
            Backup = _backup.IsChecked == true; HidePaths = _hidePaths.IsChecked == true;
            NoSidecar = _noSidecar.IsChecked == true;
            StripMetadata = _stripMetadata.IsChecked == true;
            DropAttachments = _dropAttachments.IsChecked == true;
            ClearOutline = _clearOutline.IsChecked == true;
            // Setting DialogResult closes the window.
            DialogResult = true;
        }
        /// <summary>
        /// Redraws every hit on the selected row's page, not just the selected one. The selected
        /// hit is red and thicker, and the view scrolls to it. Without a preview source the pane
        /// keeps its placeholder text.
        /// </summary>
        private void ShowPreview() {
            var selected = _list.SelectedItem as HitRow;
            if (selected == null || _previewSource == null) return;
            var page = GetPreview(selected.Hit.Page);
            if (page == null || page.Bitmap == null) {
                _pageLabel.Text = Localizer.Tf("第 {0} 页没有可用的预览（这一页渲染失败）；清单仍可勾选。", selected.Hit.Page + 1);
                _image.Source = null; _overlay.Children.Clear(); return;
            }
            _pageLabel.Text = Localizer.Tf("第 {0} 页 · 预览", selected.Hit.Page + 1);
            // Switching rows on the same page returns the same cached bitmap, so the image source
            // is not reassigned.
            if (!ReferenceEquals(_image.Source, page.Bitmap)) _image.Source = page.Bitmap;
            double pixelWidth = page.Bitmap.PixelWidth, pixelHeight = page.Bitmap.PixelHeight;
            // Image and overlay are sized to the bitmap's pixel dimensions, so marker coordinates
            // in bitmap pixels line up with the image.
            _image.Width = pixelWidth; _image.Height = pixelHeight; _overlay.Width = pixelWidth; _overlay.Height = pixelHeight;
            _overlay.Children.Clear();
            // Scale converts PDF units to bitmap pixels; for example, a 612-unit-wide page
            // rendered at 1224 pixels gives scaleX 2. A page size of zero or below falls back to 1
            // so the division never runs.
            double scaleX = page.PdfW > 0 ? pixelWidth / page.PdfW : 1, scaleY = page.PdfH > 0 ? pixelHeight / page.PdfH : 1;
            var focus = System.Windows.Rect.Empty;
            foreach (var row in _rows) if (row.Hit.Page == selected.Hit.Page) {
                bool isSelected = ReferenceEquals(row, selected);
                foreach (var rect in row.Hit.Rects) {
                    // Page rotation, page size and both scales go to MapBoundsUserToCanvas, and
                    // its result is used directly as overlay pixel bounds.
                    var bounds = PdfElementManager.MapBoundsUserToCanvas(page.Rotation,
                        (float)rect.Left, (float)rect.Top, (float)rect.Right, (float)rect.Bottom, page.PdfW, page.PdfH, scaleX, scaleY);
                    var marker = new Rectangle {
                        Width = Math.Max(2, bounds.Width), Height = Math.Max(2, bounds.Height),
                        Stroke = new SolidColorBrush(isSelected ? System.Windows.Media.Colors.Red : System.Windows.Media.Colors.Orange),
                        StrokeThickness = isSelected ? 2 : 1,
                        Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(isSelected ? (byte)48 : (byte)20, 255, 0, 0))
                    };
                    Canvas.SetLeft(marker, bounds.X); Canvas.SetTop(marker, bounds.Y);
                    _overlay.Children.Add(marker);
                    // Rect.Empty united with the first bounds gives those bounds, so focus ends as
                    // the box around all rectangles of the selected hit.
                    if (isSelected) focus = System.Windows.Rect.Union(focus, bounds);
                }
            }
            if (!focus.IsEmpty) ScrollIntoView(focus);
        }
        /// <summary>
        /// Runs at Loaded priority so layout for the new image size has finished and the viewport
        /// sizes are valid. If the viewport still measures zero it skips scrolling. Any exception
        /// is swallowed.
        /// </summary>
        private void ScrollIntoView(System.Windows.Rect bounds) {
            Dispatcher.BeginInvoke(new System.Action(() => {
                try {
                    double viewportWidth = _scroll.ViewportWidth, viewportHeight = _scroll.ViewportHeight;
                    if (viewportWidth <= 0 || viewportHeight <= 0) return;
                    // Centers the box in the viewport, clamped at zero. For example, X 800, width
                    // 100 and viewport width 400 give offset 650.
                    _scroll.ScrollToHorizontalOffset(Math.Max(0, bounds.X - viewportWidth / 2 + bounds.Width / 2));
                    _scroll.ScrollToVerticalOffset(Math.Max(0, bounds.Y - viewportHeight / 2 + bounds.Height / 2));
                } catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        /// <summary>
        /// Loads the page through _previewSource, turning a thrown exception into null, and caches
        /// it. When 64 pages are cached, one entry is removed from the front of _cacheOrder first,
        /// so the cache holds at most 64 pages.
        /// </summary>
        private PageImage GetPreview(int pageIndex) {
            PageImage page;
            if (_cache.TryGetValue(pageIndex, out page)) return page;
            try { page = _previewSource(pageIndex); } catch { page = null; }
            while (_cache.Count >= PreviewCacheCap && _cacheOrder.Count > 0) {
                int oldest = _cacheOrder.Dequeue();
                if (_cache.ContainsKey(oldest)) { _cache.Remove(oldest); break; }
            }
            _cache[pageIndex] = page; _cacheOrder.Enqueue(pageIndex);
            return page;
        }
        private void OnSelectAll(object sender, RoutedEventArgs e) { SetAllChecked(r => true); }
        private void OnSelectPage(object sender, RoutedEventArgs e) { CheckCurrentPage(); }
        private void OnSelectNone(object sender, RoutedEventArgs e) { SetAllChecked(r => false); }
        private void OnSkip(object sender, RoutedEventArgs e) { SkipFile = true; DialogResult = true; }
        private void OnExecute(object sender, RoutedEventArgs e) { Execute(); }
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) { ShowPreview(); }
        /// <summary>
        /// Fires for each IsChecked notice. SetAllChecked and CheckCurrentPage can raise it twice
        /// per row, and the summary is rebuilt each time.
        /// </summary>
        private void OnRowChanged(object sender, PropertyChangedEventArgs e) { UpdateSummary(); }
    }
}
