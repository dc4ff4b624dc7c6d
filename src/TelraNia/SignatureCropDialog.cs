/*
 * A modal WPF dialog that shows a bitmap fitted inside a 420×236 stage. On it the user can drag a
 * selection rectangle, optionally locked to a width:height ratio, and choose a background-removal
 * strength that fades light paper pixels toward transparent. The white frame, the image and a
 * transparent canvas all share one fitted size, so mouse positions on the canvas are the image's
 * display coordinates. A selection is divided by that size to get a 0..1 rectangle, which is then
 * mapped to source pixels. The strength is previewed on a downscaled copy after a short debounce,
 * while ResultImage crops and then removes background from the real source once the dialog has
 * closed with true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelraNia.Widgets;

namespace TelraNia
{
    public class SignatureCropDialog : Window
    {
        /// <summary>
        /// Size of the stage box in device-independent units; Fit scales the source uniformly so it
        /// fits inside it.
        /// </summary>
        public const double ViewW = 420, ViewH = 236;

        private readonly BitmapSource _src;
        private readonly Image _view;
        private readonly Border _frame;
        private readonly Canvas _overlay;
        private readonly Rectangle _sel;
        private readonly CheckBox _lockRatio;
        private readonly ComboBox _ratio;
        private readonly TextBlock _lblInfo;
        private readonly Button _btnCropOk;
        private readonly Slider _sldBg;
        private readonly TextBlock _lblBg;
        private readonly TextBox _txtName;
        private readonly BitmapSource _previewBase;   // 预览专用的小缩略图（去背景会逐点扫全图）
        private readonly DispatcherTimer _bgTimer;    // 拖滑块时不要每一档都重做去背景

        /// <summary>
        /// Fitted display size of the image; mouse coordinates are clamped to it and the selection
        /// is divided by it for normalization.
        /// </summary>
        private readonly double _dispW, _dispH;
        /// <summary>
        /// _dragging is true only between a left press and its release on the overlay; _anchor is
        /// the clamped press point, and _hasSel says whether a non-empty rectangle is shown.
        /// </summary>
        private bool _dragging;
        private Point _anchor;
        private bool _hasSel;

        // 结果：要不要裁剪，以及框选（归一化到 0..1）
        public bool UsedCrop { get; private set; }
        /// <summary>这张图在图章/签名库里登记的名字。没传 defaultName 时为空，就照用旧名。</summary>
        public string FileNameValue { get { return _txtName == null ? null : _txtName.Text; } }
        /// <summary>
        /// Slider value from 0 to 100; every caller in this class treats 0.01 or less as "no
        /// background removal".
        /// </summary>
        public double BackgroundRemoval { get { return _sldBg == null ? 0 : _sldBg.Value; } }

        public Rect SelectionNormalized
        {
            get
            {
                // An empty Rect means "no crop", and CropPixelRect and ResultImage fall back to
                // the whole image.
                if (!_hasSel || _sel.Width <= 0 || _sel.Height <= 0) return Rect.Empty;
                // Example: with a 420-wide display, a selection at left 105 and width 210 gives X
                // 0.25 and Width 0.5.
                return new Rect(Canvas.GetLeft(_sel) / _dispW, Canvas.GetTop(_sel) / _dispH,
                                _sel.Width / _dispW, _sel.Height / _dispH);
            }
        }

        public SignatureCropDialog(BitmapSource src, string title = "编辑签名图片", string defaultName = null)
        {
            _src = src;
            // The preview copy is scaled with the larger stage edge (420), so the per-pixel
            // removal during preview works on a small image rather than the full scan.
            _previewBase = src == null ? null : SignatureImages.ScaleToEdge(src, (int)Math.Max(ViewW, ViewH));
            _bgTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
            // The timer is one-shot: each tick stops it before redrawing, and OnBgChanged restarts
            // it on every change, so only a value left alone for 90 ms triggers a refresh.
            _bgTimer.Tick += delegate { _bgTimer.Stop(); RefreshPreview(); };
            Title = title;
            Background = ThemeBrushes.BrushSurfaceAlt;
            WindowStyler.Apply(this);
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            var root = new StackPanel { Margin = new Thickness(12, 10, 12, 8) };

            // 显示区域按比例缩放：等比放进 ViewW×ViewH 以内
            Fit(out double dw, out double dh);
            _dispW = dw; _dispH = dh;

            _view = new Image { Source = src, Width = dw, Height = dh, Stretch = Stretch.Uniform,
                                SnapsToDevicePixels = true };
            _sel = new Rectangle
            {
                Stroke = ThemeBrushes.BrushAccent, StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(ThemeBrushes.WithAlpha(0x33, ThemeBrushes.Accent)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(_sel, 0); Canvas.SetTop(_sel, 0);

            _overlay = new Canvas
            {
                Width = dw, Height = dh,
                Background = Brushes.Transparent,
                Cursor = Cursors.Cross
            };
            _overlay.Children.Add(_sel);
            _overlay.MouseLeftButtonDown += OnDown;
            _overlay.MouseMove += OnMove;
            _overlay.MouseLeftButtonUp += OnUp;

            // 直接往容器里加子元素（不要嵌套 Viewbox）：Uniform 显示只在 ≤420×236 范围内等比缩小，
            // 保证预览框、图片、透明蒙层三者尺寸严格一致，控件坐标就是图片坐标系。
            var stage = new Grid { Width = ViewW, Height = ViewH, HorizontalAlignment = HorizontalAlignment.Center };
            _frame = new Border
            {
                Width = dw, Height = dh,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = ThemeBrushes.BrushBorderStrong,
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Colors.White)
            };
            // The order of children sets the stacking order: the white frame at the back, the
            // image over it, and the selection canvas on top.
            stage.Children.Add(_frame);
            stage.Children.Add(_view);
            stage.Children.Add(_overlay);
            root.Children.Add(stage);

            _lblInfo = new TextBlock
            {
                FontSize = 11, Foreground = ThemeBrushes.BrushTextFaint,
                Margin = new Thickness(0, 6, 0, 4),
                Text = ""
            };
            root.Children.Add(_lblInfo);

            var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };

            _lockRatio = new CheckBox
            {
                Content = "锁定比例", VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12, ToolTip = "拖出来的框始终按所选比例"
            };
            _lockRatio.Checked += OnLockChecked;
            _lockRatio.Unchecked += OnLockUnchecked;
            tools.Children.Add(_lockRatio);

            _ratio = new ComboBox
            {
                Margin = new Thickness(8, 0, 0, 0), MinWidth = 78, FontSize = 12,
                IsEnabled = false, ToolTip = "选一个纵横比"
            };
            // Each item's Tag carries the ratio as width divided by height; 0 stands for free, and
            // RatioValue reads it back.
            foreach (var r in new[] { new { Label = "自由", V = 0.0 }, new { Label = "1:1", V = 1.0 },
                                      new { Label = "2:1", V = 2.0 }, new { Label = "3:1", V = 3.0 },
                                      new { Label = "4:1", V = 4.0 }, new { Label = "5:1", V = 5.0 } })
            {
                var item = new ComboBoxItem { Content = r.Label };
                item.Tag = r.V;
                _ratio.Items.Add(item);
            }
            // The default is chosen before SelectionChanged is subscribed, so OnRatioChanged does
            // not run during construction.
            _ratio.SelectedIndex = 0;
            _ratio.SelectionChanged += OnRatioChanged;
            tools.Children.Add(_ratio);

            var btnAll = new Button
            {
                Content = "全选整图", MinWidth = 56, FontSize = 11,
                Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(6, 2, 6, 2),
                ToolTip = "把选框铺满整张图"
            };
            btnAll.Click += OnSelectAll;
            tools.Children.Add(btnAll);

            var btnUndo = new Button
            {
                Content = "清除选框", MinWidth = 56, FontSize = 11,
                Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(6, 2, 6, 2),
                ToolTip = "不裁剪"
            };
            btnUndo.Click += OnClearSel;
            tools.Children.Add(btnUndo);

            root.Children.Add(tools);

            // 去背景
            // 签名纸常是黄/黑底的扫描件，把它当作干净的白底图章用会留一圈纸张色。
            // 先去背景，再落进 PDF / Word / 预览——三处天然共用。
            var bgRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            bgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var bgLbl = new TextBlock
            {
                Text = "去背景强度", FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(bgLbl, 0);
            bgRow.Children.Add(bgLbl);

            _sldBg = new Slider
            {
                Minimum = 0, Maximum = 100, Value = 0,
                SmallChange = 5, LargeChange = 20, TickFrequency = 10, IsSnapToTickEnabled = false,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "向右拖动可去掉扫描件的白色纸底；0 = 不去背景"
            };
            Grid.SetColumn(_sldBg, 1);
            bgRow.Children.Add(_sldBg);

            _lblBg = new TextBlock { Text = "0", FontSize = 12, MinWidth = 26, TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Foreground = ThemeBrushes.BrushTextFaint };
            Grid.SetColumn(_lblBg, 2);
            bgRow.Children.Add(_lblBg);

            // Subscribed only after _lblBg exists, because the handler writes to it.
            _sldBg.ValueChanged += OnBgChanged;
            root.Children.Add(bgRow);

            // 文件名：只有当这张图会登记进库（图章 / 签名）时才给出来
            if (defaultName != null)
            {
                var nameRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameLbl = new TextBlock
                {
                    Text = "文件名", FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(nameLbl, 0);
                nameRow.Children.Add(nameLbl);

                _txtName = new TextBox { Text = defaultName, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center,
                    ToolTip = "这张图在图章册/签名册里显示的名字；不用带 .png，重名会自动加序号" };
                Grid.SetColumn(_txtName, 1);
                nameRow.Children.Add(_txtName);

                var ext = new TextBlock
                {
                    Text = ".png", FontSize = 12, Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, Foreground = ThemeBrushes.BrushTextFaint
                };
                Grid.SetColumn(ext, 2);
                nameRow.Children.Add(ext);
                root.Children.Add(nameRow);
            }

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 0) };
            // The button starts disabled; UpdateOkState enables it once there is a selection of at
            // least 3×3 or the strength is above 0.01.
            _btnCropOk = new Button { Content = "确定", MinWidth = 64, Height = 24, FontSize = 12,
                IsDefault = true, Margin = new Thickness(0, 0, 6, 0),
                ToolTip = "按选框与去背景强度生成这张图片", IsEnabled = false };
            _btnCropOk.Click += delegate
            {
                // With UsedCrop true, ResultImage crops to the selection; if there is no selection
                // (OK enabled by the strength alone), CropPixelRect is empty and the whole image
                // is kept.
                UsedCrop = true;
                DialogResult = true;
            };
            var btnInsert = new Button { Content = "直接用整张", MinWidth = 64, Height = 24, FontSize = 12,
                Margin = new Thickness(0, 0, 6, 0), ToolTip = "不裁剪，整张图直接用" };
            btnInsert.Click += delegate
            {
                // Skips cropping only; ResultImage still applies the background-removal strength.
                UsedCrop = false;
                DialogResult = true;
            };
            // IsCancel closes the dialog with a false result, so Edit and EditNamed report
            // nothing.
            var btnCancel = new Button { Content = "取消", MinWidth = 64, Height = 24, FontSize = 12, IsCancel = true };
            btnRow.Children.Add(_btnCropOk);
            btnRow.Children.Add(btnInsert);
            btnRow.Children.Add(btnCancel);
            root.Children.Add(btnRow);

            Content = root;
            // Fills the info line before any selection exists, showing only the source size.
            UpdateInfo();

            Loaded += delegate { _overlay.Focus(); };
            // Stopping the timer keeps a pending tick from refreshing the preview after the window
            // has closed.
            Closed += delegate { _bgTimer.Stop(); };
            TelraNia.Ui.UiDialogChrome.Attach(this, null);
        }

        // 去背景滑块拖动时实时反映
        private void OnBgChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label shows the slider value rounded to an integer, while the double value
            // itself is used for the removal.
            _lblBg.Text = ((int)Math.Round(_sldBg.Value)).ToString();
            // The strength alone can enable OK, so its state is recomputed on every change.
            UpdateOkState();
            _bgTimer.Stop();
            _bgTimer.Start();
        }
        private void RefreshPreview()
        {
            if (_view == null || _src == null) return;
            double bg = BackgroundRemoval;
            // At 0.01 or less the original source is shown again; otherwise the removal runs on
            // the small preview copy, and Stretch.Uniform keeps it at the fitted display size.
            _view.Source = bg <= 0.01 ? _src : (ImageSource)RemoveBackground(_previewBase == null ? _src : _previewBase, bg);
        }

        // 按当前预览区域计算显示尺寸（等比）
        private void Fit(out double w, out double h)
        {
            // A missing or zero-sized source is treated as 1×1 so the scale factor stays finite.
            double sw = _src == null ? 1 : Math.Max(1, _src.PixelWidth);
            double sh = _src == null ? 1 : Math.Max(1, _src.PixelHeight);
            // Example: a 1000×300 source gives k = min(0.42, 0.787) = 0.42, so it is displayed at
            // 420×126.
            double k = Math.Min(ViewW / sw, ViewH / sh);
            // Guards against a zero or infinite factor so the display size is always a usable
            // number.
            if (k <= 0 || double.IsInfinity(k)) k = 1;
            w = Math.Max(1, Math.Round(sw * k)); h = Math.Max(1, Math.Round(sh * k));
        }

        // 当前比例数值（width/height）；0 = 自由。复用组合框里带 Tag 的小 item。
        private double RatioValue
        {
            get
            {
                var item = _ratio == null ? null : _ratio.SelectedItem as ComboBoxItem;
                object tag = item == null ? null : item.Tag;
                // Any tag that is not a double, or no selected item, falls back to 0 (free ratio).
                return tag is double ? (double)tag : 0;
            }
        }

        // ---- 鼠标框选 ----
        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            // The anchor is clamped to the image so a selection never starts outside it.
            _anchor = Clamp(e.GetPosition(_overlay));
            _dragging = true;
            _hasSel = true;
            // SetSelection resets _hasSel to false for this zero-size rectangle; the first move
            // with some extent sets it back.
            SetSelection(_anchor.X, _anchor.Y, 0, 0);
            // Capturing the mouse keeps moves and the release arriving after the pointer leaves
            // the canvas, so OnUp always ends the drag.
            _overlay.CaptureMouse();
            e.Handled = true;
        }
        private void OnMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            var p = Clamp(e.GetPosition(_overlay));
            // x and y take the smaller corner and w and h the absolute extent, so dragging in any
            // direction gives a positive rectangle.
            double x = Math.Min(_anchor.X, p.X), y = Math.Min(_anchor.Y, p.Y);
            double w = Math.Max(_anchor.X, p.X) - x, h = Math.Max(_anchor.Y, p.Y) - y;
            double r = _lockRatio.IsChecked == true ? RatioValue : 0;
            if (r > 0)
            {
                // 在拖出的范围内取符合比例的最大框；始终从起点往远处扩。
                double w2 = w;
                double h2 = w2 / r;
                if (h2 > h) { h2 = h; w2 = h2 * r; }
                // When dragging left or up, the box is placed so its far edge sits on the anchor,
                // keeping the anchor as one fixed corner.
                double x2 = p.X >= _anchor.X ? _anchor.X : _anchor.X - w2;
                double y2 = p.Y >= _anchor.Y ? _anchor.Y : _anchor.Y - h2;
                SetSelection(x2, y2, w2, h2);
            }
            else
            {
                SetSelection(x, y, w, h);
            }
        }
        private void OnUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            _overlay.ReleaseMouseCapture();
            // A release that leaves a box under 3 pixels on either side counts as a click and
            // clears the selection.
            if (_sel.Width < 3 || _sel.Height < 3) ClearSelection();
            else UpdateInfo();
        }

        // 勾选/取消“锁定比例”时同步比例框与选框
        private void OnLockChecked(object sender, RoutedEventArgs e) { _ratio.IsEnabled = true; ApplyRatio(); }
        private void OnLockUnchecked(object sender, RoutedEventArgs e) { _ratio.IsEnabled = false; UpdateInfo(); }

        // 换比例：仅在锁定比例时重新套用。
        private void OnRatioChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ratio changes while unlocked only update the combo box; the selection is left alone.
            if (_lockRatio.IsChecked != true) return;
            ApplyRatio();
        }
        // 全选整图
        private void OnSelectAll(object sender, RoutedEventArgs e)
        {
            // The full-image selection ignores any locked ratio.
            SetSelection(0, 0, _dispW, _dispH);
        }
        // 清除选框（不裁剪）
        private void OnClearSel(object sender, RoutedEventArgs e)
        {
            ClearSelection();
        }

        private Point Clamp(Point p)
        {
            // Limits a point to the displayed image, from 0 to _dispW and from 0 to _dispH.
            return new Point(Math.Min(Math.Max(p.X, 0), _dispW), Math.Min(Math.Max(p.Y, 0), _dispH));
        }
        private void SetSelection(double x, double y, double w, double h)
        {
            // Negative sizes are flipped into positive ones by moving the origin, and the box is
            // then trimmed to the image edges.
            if (w < 0) { x += w; w = -w; }
            if (h < 0) { y += h; h = -h; }
            if (x < 0) { w += x; x = 0; }
            if (y < 0) { h += y; y = 0; }
            // Example: x=400 and w=50 on a 420-wide display trims w to 20.
            if (x + w > _dispW) w = _dispW - x;
            if (y + h > _dispH) h = _dispH - y;
            if (w < 0) w = 0; if (h < 0) h = 0;
            // Only a box with positive width and height counts as a selection.
            _hasSel = (w > 0 && h > 0);
            ApplySel(x, y, w, h);
            UpdateInfo();
        }
        private void ApplySel(double x, double y, double w, double h)
        {
            Canvas.SetLeft(_sel, x);
            Canvas.SetTop(_sel, y);
            _sel.Width = Math.Max(0, w);
            _sel.Height = Math.Max(0, h);
            // A zero-size box is hidden instead of drawing a stray dashed outline.
            _sel.Visibility = (_hasSel && w > 0 && h > 0) ? Visibility.Visible : Visibility.Collapsed;
            UpdateOkState();
        }
        // 没画框时只允许：去背景（白底扫描件本身就要这么用）
        private void UpdateOkState()
        {
            if (_btnCropOk == null) return;
            // The 3-pixel minimum matches OnUp and UpdateInfo, so a box too small to keep never
            // enables OK.
            bool has = _hasSel && _sel.Width >= 3 && _sel.Height >= 3;
            _btnCropOk.IsEnabled = has || BackgroundRemoval > 0.01;
        }
        private void ClearSelection()
        {
            _hasSel = false;
            // Resets position and size to zero as well, so SelectionNormalized returns empty
            // afterwards.
            ApplySel(0, 0, 0, 0);
            UpdateInfo();
        }
        // 在“锁定比例”打开时，把已有选框修正为目标比例（以选框左上角为锚，向右下收尾）。
        private void ApplyRatio()
        {
            if (!_hasSel) { UpdateInfo(); return; }
            double r = RatioValue;
            if (r <= 0) { UpdateInfo(); return; }
            double w = _sel.Width;
            double h = w / r;
            double maxW = _dispW - Canvas.GetLeft(_sel);
            double maxH = _dispH - Canvas.GetTop(_sel);
            if (maxW <= 0 || maxH <= 0) { UpdateInfo(); return; }
            // Example: a 300-wide box at (0,0) with ratio 1 on a 420×126 display gives h=300; it
            // exceeds maxH, so h=126 and w=126.
            if (w > maxW) { w = maxW; h = w / r; }
            if (h > maxH) { h = maxH; w = h * r; }
            SetSelection(Canvas.GetLeft(_sel), Canvas.GetTop(_sel), w, h);
        }

        // 选中的原始像素矩形（整数，画布坐标 → 原图坐标）
        public Int32Rect CropPixelRect()
        {
            // Goes through the normalized rectangle so display coordinates are scaled to source
            // pixels by the source's own width and height.
            var r = SelectionNormalized;
            if (r.IsEmpty || _src == null) return Int32Rect.Empty;
            return SignatureImages.PixelRectFromNormalized(r.X, r.Y, r.Width, r.Height, _src.PixelWidth, _src.PixelHeight);
        }

        // 按对话框最终状态生成图片：裁剪（如启用）+ 去背景（如强度 > 0）。
        // 落盘/落进 PDF/落进 Word 都只调这一个，保证一致。
        public BitmapSource ResultImage()
        {
            if (_src == null) return null;
            // With nothing changed, the same source instance is returned.
            if (!UsedCrop && BackgroundRemoval <= 0.01) return _src;
            BitmapSource result = _src;
            if (UsedCrop)
            {
                var cr = CropPixelRect();
                // An empty crop rectangle keeps the whole source.
                result = cr.IsEmpty ? _src : SignatureImages.Crop(_src, cr);
            }
            if (BackgroundRemoval > 0.01)
            {
                // 去背景先缩一档再算：签名 PNG 很少大于 2K，但全图逐点算会卡住
                result = RemoveBackground(SignatureImages.ScaleToEdge(result, 2048), BackgroundRemoval);
            }
            return result;
        }

        /// <summary>
        /// 把扫描件的白/浅色纸底清掉，只留墨迹，写入 Alpha。
        /// 原理：亮度越高的点越可能是纸 → Alpha 被压低、墨迹保留；
        ///       强度拉到最大时白底在覆盖层上几乎全透明，
        ///       落进 PDF / PNG 里就能直接叠在原文档上而不挡住下面的字。
        /// strength：0 = 原样，100 = 浅灰都去掉。
        /// </summary>
        public static BitmapSource RemoveBackground(BitmapSource src, double strength)
        {
            // A null source, or a strength of 0.01 or less, returns the input unchanged.
            if (src == null || strength <= 0.01) return src;
            // The 0..100 strength becomes a factor from 0 to 1; values outside that range are
            // clamped.
            double s = Math.Max(0, Math.Min(1, strength / 100.0));

            // 用 Bgra32 像素数组处理——全程不走 WIC 颜色矩阵，避开
            // "Class does not support aggregation" 这类 COM 聚合问题。
            BitmapSource bgra = src;
            // Other formats are converted so every pixel is 4 bytes in B, G, R, A order for the
            // loop below.
            if (src.Format != PixelFormats.Bgra32 && src.Format != PixelFormats.Pbgra32)
                bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);

            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            if (w <= 0 || h <= 0) return src;
            // Rows are packed with no padding, so the buffer holds exactly width × height × 4
            // bytes.
            int stride = w * 4;
            var pix = new byte[stride * h];
            bgra.CopyPixels(pix, stride, 0);

            // 纸底衡量线：亮度高于它的点压低 Alpha；强度 0 → 0.95，强度 100 → 0.72。
            double cut = 0.72 + 0.23 * (1 - s);
            double exp = 1.0 + 3.0 * s;   // 指数随强度变大，纸色压得更干净

            for (int i = 0; i < pix.Length; i += 4)
            {
                byte a = pix[i + 3];
                // Fully transparent pixels are left alone.
                if (a == 0) continue;
                // Rec. 601 luma weights, with red at offset 2 and blue at offset 0 because of the
                // BGRA byte order.
                double lum = (0.299 * pix[i + 2] + 0.587 * pix[i + 1] + 0.114 * pix[i]) / 255.0;
                // Pixels at or below the cut count as ink and keep their alpha.
                if (lum <= cut) continue;
                // 亮度越靠近白色、Alpha 压得越狠；指数越大，边缘抗锯齿越干净。
                double keep = Math.Min(1.0, (lum - cut) / Math.Max(0.0001, 1.0 - cut));
                double newA = a * Math.Pow(Math.Max(0, 1.0 - keep), exp);
                pix[i + 3] = (byte)Math.Max(0, Math.Min(255, Math.Round(newA)));
            }

            // A missing DPI falls back to 96 so the new bitmap keeps a usable physical size.
            double dpiX = bgra.DpiX > 0 ? bgra.DpiX : 96;
            double dpiY = bgra.DpiY > 0 ? bgra.DpiY : 96;
            var wb = new WriteableBitmap(w, h, dpiX, dpiY, PixelFormats.Bgra32, null);
            wb.WritePixels(new Int32Rect(0, 0, w, h), pix, stride, 0);
            // Freezing makes the bitmap read-only, so it can be handed out as an ImageSource.
            wb.Freeze();
            return wb;
        }

        // 直接调用。
        // 返回“最终图像”：按框选 + 去背景强度生成；未改动时返回原图。
        public static BitmapSource Edit(Window owner, BitmapSource src, string title = "编辑签名图片")
        {
            // Returns null both when there is no source and when the user cancels, so callers keep
            // their current image in either case.
            if (src == null) return null;                         // 没有图可编辑
            var dlg = new SignatureCropDialog(src, title) { Owner = owner };
            Localizer.Attach(dlg);
            bool? ok = dlg.ShowDialog();
            if (ok != true) return null;                          // 取消 → 调用方不动原图
            // ResultImage reads the closed dialog's selection, strength and UsedCrop.
            return dlg.ResultImage();
        }

        // 连框选 + 文件名一起要（签名 / 图章册导入用）
        public static bool EditNamed(Window owner, BitmapSource src, string title, string defaultName,
                                     out SignatureCropDialog dlg)
        {
            // dlg is set only after a confirmed close, so on false the caller gets null and no
            // name or image.
            dlg = null;
            if (src == null) return false;
            var d = new SignatureCropDialog(src, title, defaultName) { Owner = owner };
            Localizer.Attach(d);
            // The caller then reads FileNameValue, ResultImage and the other results from the
            // returned dialog.
            if (d.ShowDialog() != true) return false;
            dlg = d;
            return true;
        }

        private void UpdateInfo()
        {
            if (_lblInfo == null || _src == null) return;
            // The info line always starts with the source's pixel size.
            string s = Localizer.T("原图") + " " + _src.PixelWidth + "×" + _src.PixelHeight;
            // Uses the same 3-pixel minimum as OK, and reports the selection in source pixels
            // through CropPixelRect.
            if (_hasSel && _sel.Width >= 3 && _sel.Height >= 3)
            {
                var r = CropPixelRect();
                // The separator is a plain space in English and an ideographic space (U+3000)
                // otherwise.
                s += (Localizer.IsEnglish ? " " : "\u3000") + Localizer.T("选区") + " " + r.Width + "×" + r.Height;
            }
            else s += (Localizer.IsEnglish ? " " : "\u3000") + Localizer.T("没有选框（不裁剪）");
            _lblInfo.Text = s;
        }
    }
}
