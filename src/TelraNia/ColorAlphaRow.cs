/*
 * A vertical panel that edits one color plus its opacity: a label, an eyedropper button, a swatch
 * button holding the RGB, and a 0–255 alpha slider with a percentage readout. The constructor
 * builds the whole UI once, and dependency-property callbacks then push changes into those
 * elements, checking each one for null first. The swatch background stores the RGB and the slider
 * stores the alpha, and GetColor recombines them into one Color. User edits (dragging the slider,
 * picking in the color dialog, or an eyedropper result returned by the main window through
 * ApplyPickedColor) raise the bubbling ColorChanged event. InitAlpha changes and SetColor set
 * _isInternalSetting so the slider handler stays silent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Interop;
using TelraNia.Widgets;
using WinForms = System.Windows.Forms;

namespace TelraNia;

// 颜色+不透明度行：标签 + 取色按钮 + 色板按钮，以及可拖动的不透明度滑块和滑块右端常驻显示的*当前*
// 不透明度百分比（列最小宽 68px 且 TextAlignment=Right，每次变化都在同一列内更新）。
public class ColorAlphaRow : StackPanel
{
    // 对外发布的事件：颜色或不透明度变化时触发。
    // 在滑块变化、对话框选色、屏幕取色后统一 RaiseEvent。
    public static readonly RoutedEvent ColorChangedEvent =
        EventManager.RegisterRoutedEvent("ColorChanged", RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(ColorAlphaRow));
    /// <summary>
    /// CLR wrapper so handlers can be attached with normal event syntax; it routes through the
    /// RoutedEvent system.
    /// </summary>
    public event RoutedEventHandler ColorChanged
    {
        add    => AddHandler(ColorChangedEvent, value);
        remove => RemoveHandler(ColorChangedEvent, value);
    }

    // 行首标签文字（依赖属性，改变时由 _OnLabelChanged 写入 _lbl）。
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(ColorAlphaRow),
            new PropertyMetadata("颜色", _OnLabelChanged));

    /// <summary>
    /// The null check covers the case where the callback runs before _build has created the text
    /// block.
    /// </summary>
    private static void _OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var row = (ColorAlphaRow)d;
        if (row._lbl != null)
            row._lbl.Text = e.NewValue as string;
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    // 初始颜色 hex 字符串（如 "#FF0000"），由 _build 解析后作色板初始背景色；
    // 之后修改由 _OnInitColorChanged 更新色板。
    public static readonly DependencyProperty InitColorProperty =
        DependencyProperty.Register(nameof(InitColor), typeof(string), typeof(ColorAlphaRow),
            new PropertyMetadata("Red", _OnInitColorChanged));

    /// <summary>
    /// An unparsable string is swallowed, so the swatch keeps its previous color. Only the RGB
    /// changes here; the slider's alpha is left alone.
    /// </summary>
    private static void _OnInitColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var row = (ColorAlphaRow)d;
        if (row._colorBtn != null)
            try { row._colorBtn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(e.NewValue.ToString())); }
            catch { }
    }

    public string InitColor
    {
        get => (string)GetValue(InitColorProperty);
        set => SetValue(InitColorProperty, value);
    }

    // 初始/已确认的不透明度（0-255，依赖属性）。默认 255 = 完全不透明。
    public static readonly DependencyProperty InitAlphaProperty =
        DependencyProperty.Register(nameof(InitAlpha), typeof(int), typeof(ColorAlphaRow),
            new PropertyMetadata(255, _OnInitAlphaChanged));

    // 同步刷新滑块和百分比标签；期间置 _isInternalSetting，让 _OnSliderChanged 不再回发事件。
    private static void _OnInitAlphaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var row = (ColorAlphaRow)d;
        if (row._alphaSlider != null)
        {
            row._isInternalSetting = true;
            try
            {
                // Setting Value fires ValueChanged, but the flag makes _OnSliderChanged return
                // early, so the label is refreshed here and no ColorChanged is raised.
                row._alphaSlider.Value = (int)e.NewValue;
                if (row._alphaLabel != null)
                    row._alphaLabel.Text = _AlphaPercentText((int)e.NewValue);
            }
            finally { row._isInternalSetting = false; }
        }
    }

    public int InitAlpha
    {
        get => (int)GetValue(InitAlphaProperty);
        set => SetValue(InitAlphaProperty, value);
    }

    // 滑块可选的最小不透明度（0-254），当前值低于它时会被钳位。
    public static readonly DependencyProperty MinAlphaProperty =
        DependencyProperty.Register(nameof(MinAlpha), typeof(int), typeof(ColorAlphaRow),
            new PropertyMetadata(0, _OnMinAlphaChanged));

    private static void _OnMinAlphaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var row = (ColorAlphaRow)d;
        if (row._alphaSlider == null) return;
        // 钳到 0-254，保证滑块仍有可拖动的范围
        int minA = Math.Max(0, Math.Min(254, (int)e.NewValue));
        row._alphaSlider.Minimum = minA;
        // This raise is not wrapped in _isInternalSetting, so it runs through _OnSliderChanged and
        // raises ColorChanged.
        if (row._alphaSlider.Value < minA) row._alphaSlider.Value = minA; // 钳位已有的低值
        if (row._alphaLabel != null)
            row._alphaLabel.Text = _AlphaPercentText((int)row._alphaSlider.Value);
    }

    public int MinAlpha
    {
        get => (int)GetValue(MinAlphaProperty);
        set => SetValue(MinAlphaProperty, value);
    }

    /// <summary>
    /// Registered with a default of true; the callback only toggles the visibility of the alpha
    /// row.
    /// </summary>
    public static readonly DependencyProperty ShowAlphaProperty =
        DependencyProperty.Register(nameof(ShowAlpha), typeof(bool), typeof(ColorAlphaRow),
            new PropertyMetadata(true, _OnShowAlphaChanged));

    private static void _OnShowAlphaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ColorAlphaRow)d)._ApplyAlphaVisibility((bool)e.NewValue);

    // true（默认）= 选色 + 不透明度两行；
    // false = 折叠不透明度行，只留颜色行。
    public bool ShowAlpha
    {
        get => (bool)GetValue(ShowAlphaProperty);
        set => SetValue(ShowAlphaProperty, value);
    }

    /// <summary>
    /// Registered with a default of true; the callback switches the outer Border between framed and
    /// transparent.
    /// </summary>
    public static readonly DependencyProperty BoxedProperty =
        DependencyProperty.Register(nameof(Boxed), typeof(bool), typeof(ColorAlphaRow),
            new PropertyMetadata(true, _OnBoxedChanged));

    private static void _OnBoxedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ColorAlphaRow)d)._ApplyBoxStyle((bool)e.NewValue);

    // true（默认）= 整行外包灰底圆角框；
    // false = 透明边距，融入周围面板背景。
    public bool Boxed
    {
        get => (bool)GetValue(BoxedProperty);
        set => SetValue(BoxedProperty, value);
    }

    /// <summary>
    /// Its SolidColorBrush background is the only place the current RGB is kept; GetColor and
    /// _OnPickColor read it back from there.
    /// </summary>
    private Button? _colorBtn;
    // 颜色行"屏幕取色"按钮，取色进行中由 SetDropHighlight 亮 Accent 底色表示「正在吸色」。
    private Button? _dropBtn;
    // 一次进程内记住上次的自定义颜色，下次打开对话框恢复
    static int[]? _sharedCustomColors = null;
    private Slider? _alphaSlider;
    private TextBlock? _alphaLabel;
    private TextBlock? _lbl;
    // 不透明度行，ShowAlpha=false 时由 _ApplyAlphaVisibility 折叠
    private Grid? _alphaRow;
    // 整行外框，Boxed=false 时由 _ApplyBoxStyle 改为无框
    private Border? _box;
    /// <summary>
    /// Guards _build so the visual tree is created only once.
    /// </summary>
    private bool _built = false;
    /// <summary>
    /// Set during programmatic slider updates so _OnSliderChanged neither rewrites the label nor
    /// raises ColorChanged.
    /// </summary>
    private bool _isInternalSetting = false;

    public ColorAlphaRow()
    {
        // Stacks the single framed Border vertically; the two inner rows live inside it.
        Orientation = Orientation.Vertical;
        _build();
    }


    private void _build()
    {
        if (_built) return;
        _built = true;

        // Starts with the same look that _ApplyBoxStyle(true) applies, and the call at the end of
        // _build then applies the real Boxed value.
        _box = new Border
        {
            BorderBrush = ThemeBrushes.BrushBorderStrong,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(5, 4, 5, 4),
            Background = ThemeBrushes.BrushSurfaceAlt
        };

        var inner = new StackPanel { Orientation = Orientation.Vertical };

        // 第一行：标签 + 取色 + 色板
        var row1 = new Grid();
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 标签
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });                   // 取色按钮
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });                   // 色板(缩小)

        _lbl = new TextBlock
        {
            Text = this.Label,
            FontSize = 11,
            Foreground = ThemeBrushes.BrushTextMid,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(_lbl, 0);

        // 初始颜色
        Color initColor = Colors.Red;
        // Accepts forms such as "#FF0000" or named colors; a parse failure leaves the swatch red.
        try { initColor = (Color)ColorConverter.ConvertFromString(InitColor); } catch { }

        // 取色按钮：点它让主窗口接管屏幕取色，再点目标颜色读色。
        _dropBtn = new Button
        {
            Width = 18,
            Height = 18,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = Cursors.Cross,
            ToolTip = "屏幕取色器：点一下，然后在画布（或屏幕任意位置）再点一下，吸取那一点的颜色",
            Content = _CreateEyedropperVisual()
        };
        _dropBtn.Click += _OnDropColor;
        Grid.SetColumn(_dropBtn, 1);

        // 色板按钮：当前颜色
        _colorBtn = new Button
        {
            Background = new SolidColorBrush(initColor),
            Width = 32,
            Height = 18,
            BorderThickness = new Thickness(1),
            BorderBrush = ThemeBrushes.BrushBorderStrong,
            Cursor = Cursors.Hand,
            ToolTip = "点击选择颜色（透明度为 0 时选色会自动恢复为 255，不透明）"
        };
        _colorBtn.Click += _OnPickColor;
        Grid.SetColumn(_colorBtn, 2);

        row1.Children.Add(_lbl);
        row1.Children.Add(_dropBtn);
        row1.Children.Add(_colorBtn);

        inner.Children.Add(row1);

        // 第二行：不透明度滑块
        var alphaRow = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        alphaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 滑块轨道
        // Auto 模式下，右侧的文字为：不透明度 xx%
        alphaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto), MinWidth = 68 });

        // 滑块
        _alphaSlider = new Slider
        {
            Minimum = Math.Max(0, Math.Min(254, MinAlpha)),
            Maximum = 255,
            Value = InitAlpha,
            TickFrequency = 1,
            IsSnapToTickEnabled = true
        };
        // Subscribed after Minimum, Maximum and Value are set in the initializer, so building the
        // control does not raise ColorChanged.
        _alphaSlider.ValueChanged += _OnSliderChanged;
        Grid.SetColumn(_alphaSlider, 0);

        // 透明度标签
        _alphaLabel = new TextBlock
        {
            Text = _AlphaPercentText(InitAlpha),
            FontSize = 10, // 透明度字体
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(2, 0, 0, 0)
        };
        Grid.SetColumn(_alphaLabel, 1);
        _alphaLabel.IsHitTestVisible = false; // 穿透，不影响点击

        alphaRow.Children.Add(_alphaSlider);
        alphaRow.Children.Add(_alphaLabel);
        inner.Children.Add(alphaRow);
        _alphaRow = alphaRow;

        _box.Child = inner;
        Children.Add(_box);

        // 把 _alphaLabel 的 Text 登记给 Localizer
        Localizer.Bind(_alphaLabel, TextBlock.TextProperty);

        // 按当前 ShowAlpha/Boxed 应用不透明度行可见性与外框样式。
        _ApplyAlphaVisibility(ShowAlpha);
        // Applied after construction because the Boxed and ShowAlpha callbacks return early while
        // _box and _alphaRow are still null.
        _ApplyBoxStyle(Boxed);
    }

    // ── 选色与不透明度交互 ──────────────────────────────────────────────────────

    /// <summary>
    /// 色板按钮的 Click 处理器。用 WinForms.ColorDialog 弹出系统颜色对话框，
    /// 先恢复上次的自定义颜色；透明度为 0 时自动恢复 255，防止选色后看不到。
    /// </summary>
    private void _OnPickColor(object sender, RoutedEventArgs e)
    {
        // The using declaration disposes the WinForms dialog when the handler returns.
        using var dlg = new WinForms.ColorDialog();
        if (_sharedCustomColors != null)
            dlg.CustomColors = _sharedCustomColors;
        if (_colorBtn?.Background is SolidColorBrush sb)
        {
            var c = sb.Color;
            // The dialog is seeded with the swatch's RGB only; alpha is not part of the dialog.
            dlg.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
        }

        // 以主窗口为所有者弹出模态颜色对话框
        var owner = System.Windows.Application.Current?.MainWindow;
        // Without a main window or a valid handle, ownerWin is null and the dialog opens with no
        // owner.
        var hwnd = owner != null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
        var ownerWin = hwnd != IntPtr.Zero ? new WindowHandleWrapper(hwnd) : null;

        if (dlg.ShowDialog(ownerWin) == WinForms.DialogResult.OK)
        {
            // Saves the custom colors so the next dialog in any row starts with them.
            try { _sharedCustomColors = dlg.CustomColors; } catch { }
            _colorBtn!.Background = new SolidColorBrush(Color.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B));
            // At alpha 0, setting 255 fires ValueChanged, and _OnSliderChanged raises
            // ColorChanged. The else branch raises it only when the slider does not move, so the
            // event fires exactly once either way.
            if (_alphaSlider != null && _alphaSlider.Value == 0)
            {
                _alphaSlider.Value = 255; // 透明度为 0 时选色自动恢复 255
            }
            else
            {
                // 额外派发事件让没绑到按钮上的地方也能监测到颜色/不透明度的变化
                RaiseEvent(new RoutedEventArgs(ColorChangedEvent, this));
            }
        }
    }


    /// <summary>
    /// Builds the eyedropper icon from three filled paths on a 13×13 canvas, all drawn with the
    /// mid-text theme brush.
    /// </summary>
    private static UIElement _CreateEyedropperVisual()
    {
        var brush = ThemeBrushes.BrushTextMid;
        brush.Freeze();
        var canvas = new Canvas { Width = 13, Height = 13 };
        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M8.6,2.4 L9.7,1.3 A1.7,1.7 0 0 1 12.1,3.7 L11.0,4.8 Z"),
            Fill = brush
        });
        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M2.6,10.4 L2.6,8.6 L10.0,1.2 L11.8,3.0 L4.4,10.4 Z"),
            Fill = brush
        });
        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M1.4,12.2 L4.0,10.0 L2.4,10.0 Z"),
            Fill = brush
        });
        return canvas;
    }

    // 取色按钮：交给主窗口开始屏幕取色，结果经 ApplyPickedColor 回填
    private void _OnDropColor(object sender, RoutedEventArgs e)
    {
        // If there is no main window or it is not a MainWindow, the click does nothing. Otherwise
        // the window later calls ApplyPickedColor and SetDropHighlight on this row.
        var win = System.Windows.Application.Current?.MainWindow as MainWindow;
        win?.BeginScreenColorPick(this);
    }

    // 替色
    public void ApplyPickedColor(Color rgb)
    {
        // 取色只替色不动透明度：若当前透明度为 0 恢复为 255
        // 逻辑与自定义颜色对话框一样
        if (_colorBtn != null)
            _colorBtn.Background = new SolidColorBrush(Color.FromRgb(rgb.R, rgb.G, rgb.B));
        // Same rule as the color dialog: going from alpha 0 to 255 triggers the event through the
        // slider handler, and otherwise it is raised here once.
        if (_alphaSlider != null && _alphaSlider.Value == 0)
        {
            _alphaSlider.Value = 255;
        }
        else
        {
            RaiseEvent(new RoutedEventArgs(ColorChangedEvent, this));
        }
    }

    /// <summary>
    /// 切换取色按钮的高亮背景（Accent 软色 / 透明）。
    /// </summary>
    internal void SetDropHighlight(bool active)
    {
        // Does nothing if the button has not been built yet.
        if (_dropBtn is null) return;
        _dropBtn.Background = active ? ThemeBrushes.BrushAccentSoft : Brushes.Transparent;
    }

    /// <summary>
    /// 滑块拖动时刷新右侧百分比文字并派发颜色变化事件
    /// </summary>
    private void _OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Set by SetColor and InitAlpha changes so they stay silent.
        if (_isInternalSetting) return;
        if (_alphaLabel != null)
            _alphaLabel.Text = _AlphaPercentText((int)_alphaSlider.Value);
        RaiseEvent(new RoutedEventArgs(ColorChangedEvent, this));
    }

    // 把 0-255 的不透明度换算成整数百分比，MidpointRounding.AwayFromZero 处理 .5 边界。
    private static string _AlphaPercentText(int alpha)
    {
        // Example: alpha 128 gives 128*100/255 = 50.2, shown as 50%; 255 gives 100%; out-of-range
        // values are clamped first, so 300 also gives 100%.
        int pct = (int)Math.Round(Math.Max(0, Math.Min(255, alpha)) * 100.0 / 255.0,
                                  MidpointRounding.AwayFromZero);
        return $"不透明度 {pct}%";
    }

    // ── 公共方法 ──────────────────────────────────────────────────────────────

    public Color GetColor()
    {
        // 控件未建好时按 InitColor/InitAlpha 返回，解析失败回退 Red。
        if (_colorBtn == null)
        {
            // Only reached if _build has not run. For example, InitColor "#00FF00" with InitAlpha
            // 300 yields alpha 255 and green.
            Color def = Colors.Red;
            try { def = (Color)ColorConverter.ConvertFromString(InitColor); } catch { }
            return Color.FromArgb((byte)Math.Max(0, Math.Min(255, InitAlpha)), def.R, def.G, def.B);
        }
        var brush = _colorBtn.Background as SolidColorBrush;
        Color c = brush?.Color ?? Colors.Red;
        // The slider snaps to whole ticks between its Minimum and 255, so the cast to byte fits.
        return Color.FromArgb(_alphaSlider != null ? (byte)(int)_alphaSlider.Value : (byte)255, c.R, c.G, c.B);
    }

    /// <summary>
    /// A programmatic update: sets the RGB and alpha without raising ColorChanged. An alpha below
    /// MinAlpha is raised to the slider's Minimum by the slider, while the label is still computed
    /// from c.A.
    /// </summary>
    public void SetColor(Color c)
    {
        _isInternalSetting = true;
        try
        {
            if (_colorBtn != null)
                _colorBtn.Background = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
            if (_alphaSlider != null)
                _alphaSlider.Value = c.A;
            if (_alphaLabel != null)
                _alphaLabel.Text = _AlphaPercentText(c.A);
        }
        finally
        {
            _isInternalSetting = false;
        }
    }

    // ── 私有方法 ──────────────────────────────────────────────────────

    private void _ApplyAlphaVisibility(bool visible)
    {
        if (_alphaRow != null)
            _alphaRow.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void _ApplyBoxStyle(bool boxed)
    {
        // Does nothing before _build has created the border.
        if (_box == null) return;
        if (boxed)
        {
            _box.Background      = ThemeBrushes.BrushSurfaceAlt;
            _box.BorderBrush     = ThemeBrushes.BrushBorderStrong;
            _box.BorderThickness = new Thickness(1);
            _box.Padding         = new Thickness(5, 4, 5, 4);
        }
        else
        {
            // 无框：透明背景、无边框、无内边距。
            _box.Background      = Brushes.Transparent;
            _box.BorderBrush     = Brushes.Transparent;
            _box.BorderThickness = new Thickness(0);
            _box.Padding         = new Thickness(0);
        }
    }

    // 把 WPF 窗口句柄包装成 WinForms 对话框可用的所有者
    internal sealed class WindowHandleWrapper : WinForms.IWin32Window
    {
        /// <summary>
        /// Only carries the HWND so the WPF main window can act as owner of the modal WinForms
        /// ColorDialog.
        /// </summary>
        public WindowHandleWrapper(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
