/*
 * Captures a handwritten signature drawn with the mouse on a fixed 420×160 canvas in a modal WPF
 * window, and exports it as a transparent bitmap cropped to the ink. Pressing the button starts a
 * stroke with a fresh One Euro filter. Each move adds a filtered point only if it lies at least
 * MinStepPx from the last kept point, then redraws the live polyline. Releasing the button or
 * leaving the canvas finishes the stroke, and strokes with fewer than two points are dropped.
 * Finished point lists in _strokes are the single source that Redraw, InkBounds and the OK button
 * state read, and every display goes through SmoothPolyline. Draw returns the cropped image, while
 * DrawNamed returns the dialog itself so the caller can also read the typed name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TelraNia.Ui;
using TelraNia.Widgets;
using App.Redaction;

namespace TelraNia
{
    public class SignatureDrawDialog : Window
    {
        /// <summary>
        /// Canvas size in device-independent pixels: Clamp keeps every point inside it, and
        /// CanvasW/CanvasH fall back to it before layout has run.
        /// </summary>
        public const double AreaW = 420, AreaH = 160;

        /// <summary>
        /// Minimum distance between kept points; callers compare squared distances against 1.6² =
        /// 2.56.
        /// </summary>
        public const double MinStepPx = 1.6;

        /// <summary>
        /// Passed, together with the next two constants, to the constructor of each stroke's
        /// OneEuroFilter.
        /// </summary>
        public const double SmoothMinCutoff = 1.0;

        public const double SmoothBeta = 0.02;
        public const double SmoothDCutoff = 1.0;

        public const double CurveStepPx = 1.2;

        /// <summary>
        /// Starting value for the pen size, the slider and the size label.
        /// </summary>
        public const double InkThickness = 3.0;

        public static readonly Color InkColor = Color.FromRgb(16, 16, 16);

        readonly Canvas _canvas;
        /// <summary>
        /// Finished strokes in canvas coordinates, holding the filtered but unsmoothed points;
        /// smoothing is applied only when polylines are built.
        /// </summary>
        readonly List<List<Point>> _strokes = new List<List<Point>>();
        /// <summary>
        /// Polylines for the finished strokes, rebuilt by Redraw alongside _strokes, so the InkSize
        /// setter can restyle them without a rebuild.
        /// </summary>
        readonly List<Polyline> _shapes = new List<Polyline>();
        readonly Button _btnOk;
        readonly Slider _sldInk;
        readonly TextBlock _lblInk;
        readonly TextBox _txtName;
        /// <summary>
        /// Points of the stroke being drawn; null whenever no stroke is in progress, which is how
        /// the mouse handlers tell whether drawing is active.
        /// </summary>
        List<Point> _cur;
        Polyline _curShape;
        double _inkSize = InkThickness;
        /// <summary>
        /// Created per stroke in Canvas_Down and set to null in FinishStroke, so smoothing state
        /// never carries over from one stroke to the next.
        /// </summary>
        CurveSmoother.OneEuroFilter _filter;
        /// <summary>
        /// Timestamp of the previous mouse event in milliseconds, used to work out the filter's
        /// time step.
        /// </summary>
        int _lastStamp;

        /// <summary>迭代 37：笔画画笔粗细（与实际落笔、快照渲染一致）。</summary>
        public double InkSize
        {
            get { return _inkSize; }
            set
            {
                // The setter clamps to 0.5–20, which is wider than the slider's 1–12, so a direct
                // caller can go past the slider (for example 25 becomes 20).
                _inkSize = Math.Max(0.5, Math.Min(20, value));
                if (_lblInk != null) _lblInk.Text = _inkSize.ToString("0.#");
                // 已完成笔画与当前笔画都按新粗细重绘，否则笔画已有的笔画停在旧粗细、只有新笔变粗，看起来像「没生效」。
                if (_curShape != null) _curShape.StrokeThickness = _inkSize;
                foreach (var pl in _shapes) pl.StrokeThickness = _inkSize;
            }
        }

        /// <summary>迭代 37：当前已写好的所有笔画；每条笔画就是一串线段点。</summary>
        public IReadOnlyList<List<Point>> Strokes { get { return _strokes; } }

        /// <summary>迭代 37：名称输入框里当前文字；没有输入框时为 null。</summary>
        public string FileNameValue { get { return _txtName == null ? null : _txtName.Text; } }

        /// <summary>
        /// A non-null defaultName adds the file-name row; with null there is no text box and
        /// FileNameValue returns null.
        /// </summary>
        public SignatureDrawDialog(string title = "手写签名", string defaultName = null)
        {
            Title = title;
            Background = ThemeBrushes.BrushSurfaceAlt;
            WindowStyler.Apply(this);
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            var sp = new StackPanel();
            sp.Margin = new Thickness(12, 10, 12, 8);

            sp.Children.Add(new TextBlock { Text = "按住鼠标左键签名", FontSize = 12, Foreground = ThemeBrushes.BrushTextFaint, Margin = new Thickness(0, 0, 0, 4) });

            var border = new Border
            {
                Width = AreaW,
                Height = AreaH,
                Background = Brushes.White,
                BorderBrush = ThemeBrushes.BrushBorderStrong,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3)
            };
            // A transparent (not null) background makes the whole canvas area hit-testable for
            // mouse events, while the white fill comes from the border drawn beneath it.
            _canvas = new Canvas
            {
                Width = AreaW,
                Height = AreaH,
                Background = Brushes.Transparent,
                Cursor = Cursors.Pen
            };
            _canvas.MouseLeftButtonDown += Canvas_Down;
            _canvas.MouseMove += Canvas_Move;
            _canvas.MouseLeftButtonUp += Canvas_Up;
            _canvas.MouseLeave += Canvas_Leave;

            // Both children share one grid cell, so the canvas lies exactly over the bordered
            // white area.
            var layered = new Grid { Width = AreaW, Height = AreaH, HorizontalAlignment = HorizontalAlignment.Center };
            layered.Children.Add(border);
            layered.Children.Add(_canvas);
            sp.Children.Add(layered);

            var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 8) };
            var bu = new Button { Content = "撤销一笔", MinWidth = 60, FontSize = 11, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 4, 0), ToolTip = "去掉最后写的那一笔" };
            bu.Click += Undo_Click;
            var bc = new Button { Content = "重写", MinWidth = 46, FontSize = 11, Padding = new Thickness(6, 2, 6, 2), ToolTip = "清空，重新签" };
            bc.Click += Clear_Click;
            bar.Children.Add(bu);
            bar.Children.Add(bc);
            sp.Children.Add(bar);

            var thick = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            thick.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            thick.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            thick.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var thLbl = new TextBlock { Text = "笔画粗细", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(thLbl, 0);
            thick.Children.Add(thLbl);
            // Snapping is off, so the slider can yield fractional sizes such as 2.5.
            _sldInk = new Slider { Minimum = 1, Maximum = 12, Value = InkThickness, SmallChange = 0.5, LargeChange = 2, TickFrequency = 1, IsSnapToTickEnabled = false, VerticalAlignment = VerticalAlignment.Center, ToolTip = "往右拖能把签名笔画写粗" };
            _sldInk.ValueChanged += Thickness_Changed;
            Grid.SetColumn(_sldInk, 1);
            thick.Children.Add(_sldInk);
            _lblInk = new TextBlock { Text = InkThickness.ToString("0.#"), FontSize = 12, MinWidth = 26, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Foreground = ThemeBrushes.BrushTextFaint };
            Grid.SetColumn(_lblInk, 2);
            thick.Children.Add(_lblInk);
            sp.Children.Add(thick);

            if (defaultName != null)
            {
                var nameRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var nLbl = new TextBlock { Text = "文件名", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                Grid.SetColumn(nLbl, 0);
                nameRow.Children.Add(nLbl);
                _txtName = new TextBox { Text = defaultName, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "这张图在签名册里显示的名字；不用带 .png，重名会自动加序号" };
                Grid.SetColumn(_txtName, 1);
                nameRow.Children.Add(_txtName);
                var nExt = new TextBlock { Text = ".png", FontSize = 12, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = ThemeBrushes.BrushTextFaint };
                Grid.SetColumn(nExt, 2);
                nameRow.Children.Add(nExt);
                sp.Children.Add(nameRow);
            }

            var ok = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // Starts disabled; UpdateButtons enables it once at least one stroke exists.
            _btnOk = new Button
            {
                Content = "确定",
                MinWidth = 64,
                Height = 24,
                IsDefault = true,
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = "用这一张签名",
                IsEnabled = false
            };
            _btnOk.Click += Ok_Click;
            var cancel = new Button { Content = "取消", MinWidth = 64, Height = 24, IsCancel = true };
            ok.Children.Add(_btnOk);
            ok.Children.Add(cancel);
            sp.Children.Add(ok);

            Content = sp;

            UiDialogChrome.Attach(this, null);
        }

        void Canvas_Down(object sender, MouseButtonEventArgs e)
        {
            var p = Clamp(e.GetPosition(_canvas));
            _cur = new List<Point> { p };
            // A new filter seeded with the press point, so the first filtered move starts from
            // where the pen went down.
            _filter = new CurveSmoother.OneEuroFilter(SmoothMinCutoff, SmoothBeta, SmoothDCutoff);
            _filter.Reset(p);
            _lastStamp = e.Timestamp;
            _curShape = new Polyline
            {
                Stroke = new SolidColorBrush(InkColor),
                StrokeThickness = _inkSize,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Points = new PointCollection { p }
            };
            _canvas.Children.Add(_curShape);
            // Capture keeps move and up events coming to the canvas while the button is held, and
            // Clamp pins positions outside it to the edge, e.g. (-5, 200) becomes (0, 160).
            _canvas.CaptureMouse();
            e.Handled = true;
        }

        void Canvas_Move(object sender, MouseEventArgs e)
        {
            if (_cur == null) return;
            var raw = Clamp(e.GetPosition(_canvas));
            // Timestamps are in milliseconds, so 1000 then 1016 gives dt = 0.016 s; a non-positive
            // gap or one over 0.25 s is replaced with 1/60 s so a pause does not feed the filter
            // an outsized step.
            double dt = (e.Timestamp - _lastStamp) / 1000.0;
            _lastStamp = e.Timestamp;
            if (dt <= 0 || dt > 0.25) dt = 1.0 / 60.0;
            var p = _filter == null ? raw : _filter.Filter(raw, dt);
            var last = _cur[_cur.Count - 1];
            double ddx = p.X - last.X, ddy = p.Y - last.Y;
            // The filter has already advanced even when the point is skipped; a filtered move of
            // (1, 1) gives 2 < 2.56 and adds nothing.
            if (ddx * ddx + ddy * ddy < MinStepPx * MinStepPx) return;
            _cur.Add(p);
            // Re-smooths the whole stroke on every kept point, so the live line looks the same as
            // it will after the stroke is finished.
            RefreshCurPreview();
        }

        void Canvas_Up(object sender, MouseButtonEventArgs e)
        {
            if (_cur == null) return;
            var raw = Clamp(e.GetPosition(_canvas));
            var last = raw;
            if (_filter != null)
            {
                // The release point is filtered twice with a 1/30 s step and only the second
                // result is kept, pulling the final point further toward where the button came up.
                _filter.Filter(raw, 1.0 / 30.0);
                last = _filter.Filter(raw, 1.0 / 30.0);
            }
            var tail = _cur[_cur.Count - 1];
            // The end point is appended only if it is at least 0.8 px (half of MinStepPx) from the
            // last kept point.
            if ((last - tail).Length >= MinStepPx / 2) _cur.Add(last);
            FinishStroke();
        }

        /// <summary>迭代 37：收尾当前这笔：短笔丢弃，有效则记入列表。</summary>
        void FinishStroke()
        {
            _canvas.ReleaseMouseCapture();
            // A click without enough movement leaves a single point, and that shape is removed
            // instead of being kept.
            if (_cur != null && _cur.Count >= 2)
                _strokes.Add(_cur);
            else if (_curShape != null)
                _canvas.Children.Remove(_curShape);
            _cur = null;
            _curShape = null;
            _filter = null;
            // Redraw clears the canvas and rebuilds it from _strokes, so the live shape is
            // replaced by a freshly smoothed polyline at the current thickness.
            Redraw();
            UpdateButtons();
        }

        /// <summary>实时笔形与已完成笔画走同一条平滑路径。</summary>
        void RefreshCurPreview()
        {
            if (_curShape == null || _cur == null || _cur.Count == 0) return;
            // Each call builds a new PointCollection from the smoothed points instead of appending
            // to the old one.
            _curShape.Points = new PointCollection(SmoothPolyline(_cur));
        }

        /// <summary>迭代 37：撤销，去掉最后写的那一笔。</summary>
        public void UndoStroke()
        {
            // If a stroke is in progress it is discarded first, and then the last finished stroke
            // is also removed below.
            if (_cur != null)
            {
                _canvas.Children.Remove(_curShape);
                _cur = null;
                _curShape = null;
            }
            // With no finished strokes this does nothing, and Redraw and UpdateButtons still run.
            if (_strokes.Count > 0) _strokes.RemoveAt(_strokes.Count - 1);
            Redraw();
            UpdateButtons();
        }

        /// <summary>迭代 37：清空全部笔画，重写。</summary>
        public void ClearStrokes()
        {
            // The live shape is not removed here by name; Redraw clears every canvas child.
            _strokes.Clear();
            _cur = null;
            _curShape = null;
            Redraw();
            UpdateButtons();
        }

        void Redraw()
        {
            // Clears all children, including any live stroke shape, and rebuilds one polyline per
            // finished stroke in order, keeping _shapes matched with _strokes.
            _canvas.Children.Clear();
            _shapes.Clear();
            foreach (var stroke in _strokes)
            {
                var pl = new Polyline
                {
                    Stroke = new SolidColorBrush(InkColor),
                    StrokeThickness = _inkSize,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Points = new PointCollection(SmoothPolyline(stroke))
                };
                _canvas.Children.Add(pl);
                _shapes.Add(pl);
            }
        }

        /// <summary>迭代 37：按画布坐标补一笔；空或退化则忽略。</summary>
        public void AddStroke(IEnumerable<Point> pts)
        {
            // Points are clamped and thinned with the same MinStepPx rule as live drawing but are
            // not filtered; for example (0,0), (1,1), (3,0) keeps (0,0) and (3,0). If fewer than
            // two points remain, the stroke is ignored.
            if (pts == null) return;
            var clean = new List<Point>();
            foreach (var rawP in pts)
            {
                var p = Clamp(rawP);
                if (clean.Count > 0)
                {
                    var tail = clean[clean.Count - 1];
                    double pdx = p.X - tail.X, pdy = p.Y - tail.Y;
                    if (pdx * pdx + pdy * pdy < MinStepPx * MinStepPx) continue;
                }
                clean.Add(p);
            }
            if (clean.Count < 2) return;
            _strokes.Add(clean);
            Redraw();
            UpdateButtons();
        }

        void UpdateButtons()
        {
            if (_btnOk != null) _btnOk.IsEnabled = _strokes.Count > 0;
        }

        /// <summary>实时笔画与已完成笔画共用的平滑函数。</summary>
        public static List<Point> SmoothPolyline(IReadOnlyList<Point> pts)
        {
            // Stored strokes keep their unsmoothed points; smoothing happens only here, when
            // polylines are built.
            return CurveSmoother.Smooth(pts);
        }

        static Point Clamp(Point p)
        {
            // Each coordinate is clamped separately, e.g. (450, -3) becomes (420, 0).
            return new Point(Math.Min(Math.Max(p.X, 0), AreaW), Math.Min(Math.Max(p.Y, 0), AreaH));
        }

        /// <summary>
        /// ActualWidth/ActualHeight are 0 before the first layout pass, so the fixed area size is
        /// used instead.
        /// </summary>
        double CanvasW { get { return _canvas == null || _canvas.ActualWidth <= 0 ? AreaW : _canvas.ActualWidth; } }
        double CanvasH { get { return _canvas == null || _canvas.ActualHeight <= 0 ? AreaH : _canvas.ActualHeight; } }

        /// <summary>迭代 37：渲染笔迹图，`scale`=2 时输出 `CanvasW`×2 × `CanvasH`×2 像素（与画布同比例、不拉伸）。带透明底。</summary>
        public System.Windows.Media.Imaging.BitmapSource RenderInk(double scale = 2.0)
        {
            // A zero, negative, NaN or infinite scale falls back to 1.
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) scale = 1;
            double cw = CanvasW, ch = CanvasH;
            // At scale 2 this gives 840×320 pixels at 192 DPI, so the bitmap keeps the canvas's
            // size in device-independent units.
            int w = Math.Max(1, (int)Math.Round(cw * scale));
            int h = Math.Max(1, (int)Math.Round(ch * scale));
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                w, h, 96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
            // Only the canvas is rendered, and its background is transparent, so the white border
            // behind it is left out and the image has a transparent ground.
            rtb.Render(_canvas);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>迭代 37：按墨水外接矩形（已含半个笔粗的边距）裁出的 `BitmapSource`；没有墨水时返回整张图。</summary>
        public System.Windows.Media.Imaging.BitmapSource TrimmedInk(double scale = 2.0)
        {
            var full = RenderInk(scale);
            if (full == null) return null;
            double cw = CanvasW, ch = CanvasH;
            var bb = InkBounds();
            // With no ink, or degenerate bounds, the whole rendered image is returned.
            if (bb.IsEmpty || bb.Width <= 0 || bb.Height <= 0 || cw <= 0 || ch <= 0) return full;
            // Bounds are normalised by the canvas size so the crop follows whatever scale the
            // bitmap was rendered at; bounds (10, 20, 100, 40) on 420×160 become about (0.024,
            // 0.125, 0.238, 0.25).
            var r = SignatureImages.PixelRectFromNormalized(
                bb.X / cw, bb.Y / ch, bb.Width / cw, bb.Height / ch,
                full.PixelWidth, full.PixelHeight);
            return SignatureImages.Crop(full, r);
        }

        /// <summary>迭代 37：笔画点集在画布坐标里的外接矩形，已 pad 半个笔粗，单位 px，空则 `Rect.Empty`。</summary>
        public Rect InkBounds()
        {
            // Uses the stored unsmoothed points, not the smoothed polylines, so the box is taken
            // from the kept points.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var stroke in _strokes)
            {
                foreach (var p in stroke)
                {
                    if (p.X < minX) minX = p.X;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.Y > maxY) maxY = p.Y;
                }
            }
            // Still at the starting extremes, which happens only when there is no point at all.
            if (minX > maxX || minY > maxY) return Rect.Empty;
            // Pads by half the pen size, e.g. 1.5 px at size 3, so the box can extend past the
            // canvas: a point at x = 0 gives minX = -1.5.
            double pad = _inkSize / 2.0;
            minX -= pad; minY -= pad; maxX += pad; maxY += pad;
            return new Rect(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY));
        }

        /// <summary>弹出签名对话框；确定且有笔画时返回裁好的笔迹图，否则返回 null。</summary>
        public static System.Windows.Media.Imaging.BitmapSource Draw(Window owner, string title = "手写签名")
        {
            // No defaultName is passed, so this dialog has no file-name row.
            var dlg = new SignatureDrawDialog(title) { Owner = owner };
            Localizer.Attach(dlg);
            // Only Ok_Click sets a true result; Cancel or closing the window yields false, and
            // this method returns null.
            if (dlg.ShowDialog() != true) return null;
            // Returns null if the dialog closed with OK but no strokes.
            if (dlg._strokes.Count == 0) return null;
            return dlg.TrimmedInk(2.0);
        }

        /// <summary>v5.0 签名图片管理：带可编辑文件名的手写签名对话框。
        /// 点击取消或无笔画时返回 false，否则经 dlg 返回对话框。</summary>
        public static bool DrawNamed(Window owner, string title, string defaultName, out SignatureDrawDialog dlg)
        {
            dlg = null;
            // Here defaultName decides whether a name box appears; null gives a dialog whose
            // FileNameValue is null.
            var d = new SignatureDrawDialog(title, defaultName) { Owner = owner };
            Localizer.Attach(d);
            if (d.ShowDialog() != true) return false;
            if (d._strokes.Count == 0) return false;
            dlg = d;  // 返回整个对话框，调用方同时读 TrimmedInk 和 FileNameValue
            return true;
        }

        void Canvas_Leave(object sender, MouseEventArgs e)
        {
            // Leaving the canvas during a stroke ends it just as releasing the button would, but
            // without adding a final end point.
            if (_cur != null) FinishStroke();
        }

        void Undo_Click(object sender, RoutedEventArgs e) { UndoStroke(); }
        void Clear_Click(object sender, RoutedEventArgs e) { ClearStrokes(); }
        /// <summary>
        /// Goes through the InkSize setter, which clamps the value, updates the label and restyles
        /// existing strokes.
        /// </summary>
        void Thickness_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { InkSize = _sldInk.Value; }
        /// <summary>
        /// Setting DialogResult on a modal window closes it, and ShowDialog then returns true.
        /// </summary>
        void Ok_Click(object sender, RoutedEventArgs e) { DialogResult = true; }

    }
}
