/*
 * Implements a self-drawn caption bar for borderless windows. Its template supplies the minimize,
 * maximize and close buttons and the max and restore glyphs; OnApplyTemplate finds them by name
 * and wires the buttons to one click handler. Once loaded, the bar finds its host window and
 * follows its StateChanged event. Each time the window maximizes or restores, the bar swaps which
 * glyph is visible and refreshes the tooltips. Every use of a template part checks it for null, so
 * a template that lacks a part simply loses that feature.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shell;

namespace TelraNia.Ui
{
    /// <summary>
    /// FluentWindow 式自绘标题栏（对照 WPF-UI），配合 WindowChrome(CaptionHeight) 使用：
    /// 标题栏上的控件需标记 WindowChrome.IsHitTestVisibleInChrome，否则会被当成"拖动标题栏"吃掉。
    /// 按钮命令靠模板里的 PART_Minimize/PART_Maximize/PART_Close（Click 事件）处理。
    /// </summary>
    [TemplatePart(Name = PartMinimize, Type = typeof(ButtonBase))]
    [TemplatePart(Name = PartMaximize, Type = typeof(ButtonBase))]
    [TemplatePart(Name = PartClose, Type = typeof(ButtonBase))]
    [TemplatePart(Name = PartMaxGlyph, Type = typeof(FrameworkElement))]
    [TemplatePart(Name = PartRestoreGlyph, Type = typeof(FrameworkElement))]
    public class TitleBar : Control
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(""));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(object), typeof(TitleBar), new PropertyMetadata(null));

        /// <summary>
        /// OnApplyTemplate marks a template element named TrailingHost as hit-testable inside the
        /// chrome, so controls placed here receive clicks.
        /// </summary>
        public static readonly DependencyProperty TrailingContentProperty =
            DependencyProperty.Register(nameof(TrailingContent), typeof(object), typeof(TitleBar), new PropertyMetadata(null));

        private const string PartMinimize = "PART_Minimize";
        private const string PartMaximize = "PART_Maximize";
        private const string PartClose = "PART_Close";
        private const string PartMaxGlyph = "PART_MaxGlyph";
        private const string PartRestoreGlyph = "PART_RestoreGlyph";

        private ButtonBase _minimize, _maximize, _close;
        private FrameworkElement _maxGlyph, _restoreGlyph;
        /// <summary>
        /// The window whose StateChanged this bar is subscribed to. It stays null until a Loaded
        /// event finds one.
        /// </summary>
        private Window _window;

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public object Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public object TrailingContent
        {
            get => GetValue(TrailingContentProperty);
            set => SetValue(TrailingContentProperty, value);
        }

        public TitleBar()
        {
            Focusable = false;
            // Loaded can fire more than once, for example when the bar leaves and re-enters the
            // tree, so TrackWindow must be safe to repeat.
            Loaded += (_, __) => TrackWindow();
        }

        private void TrackWindow()
        {
            var w = Window.GetWindow(this);
            // Returns when the bar is not yet in a window or the window has not changed, so
            // repeated Loaded events do not stack handlers.
            if (w == null || w == _window)
                return;

            // If the bar moved to another window, it detaches from the old one first, so that
            // window's state changes stop reaching this bar.
            if (_window != null)
                _window.StateChanged -= Window_StateChanged;

            _window = w;
            _window.StateChanged += Window_StateChanged;
            // Syncs the glyphs and tooltips with the new window's current state at once. The
            // handler ignores sender and args, so null is passed.
            Window_StateChanged(null, null);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _minimize = GetTemplateChild(PartMinimize) as ButtonBase;
            _maximize = GetTemplateChild(PartMaximize) as ButtonBase;
            _close = GetTemplateChild(PartClose) as ButtonBase;
            _maxGlyph = GetTemplateChild(PartMaxGlyph) as FrameworkElement;
            _restoreGlyph = GetTemplateChild(PartRestoreGlyph) as FrameworkElement;
            ApplyLanguage();

            foreach (var btn in new[] { _minimize, _maximize, _close })
            {
                if (btn != null)
                {
                    // 必须标记为 chrome 内点击，否则按钮点击会被 WindowChrome 当成"拖动标题栏"吃掉（按钮事件不触发）。
                    WindowChrome.SetIsHitTestVisibleInChrome(btn, true);
                    // Removing the handler before adding it keeps exactly one handler when
                    // OnApplyTemplate runs again with the same button instances.
                    btn.Click -= Button_Click;
                    btn.Click += Button_Click;
                }
            }

            // 右侧自定义控件（工具）同样要避免被 chrome 吃掉点击。
            if (GetTemplateChild("TrailingHost") is FrameworkElement host)
                WindowChrome.SetIsHitTestVisibleInChrome(host, true);

            // The template can be applied after Loaded has already tracked the window, so glyph
            // visibility is set here for the new parts.
            Window_StateChanged(null, null);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to a fresh lookup in case a click arrives before TrackWindow has set
            // _window.
            var w = _window ?? Window.GetWindow(this);
            if (w == null) return;

            // Buttons are matched by reference, and clicks from any other sender do nothing.
            // Maximize toggles, so clicking it while maximized restores the window to Normal.
            if (ReferenceEquals(sender, _minimize)) w.WindowState = WindowState.Minimized;
            else if (ReferenceEquals(sender, _maximize)) w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else if (ReferenceEquals(sender, _close)) w.Close();
        }

        /// <summary>
        /// Runs both as the event handler and directly with null arguments. Without a tracked
        /// window it treats the state as not maximized and shows the maximize glyph.
        /// </summary>
        private void Window_StateChanged(object sender, System.EventArgs e)
        {
            bool maximized = _window != null && _window.WindowState == WindowState.Maximized;
            if (_maxGlyph != null) _maxGlyph.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
            if (_restoreGlyph != null) _restoreGlyph.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
            ApplyLanguage();
        }

        /// <summary>
        /// Public, so outside code can refresh the tooltip texts. Any part the template lacks is
        /// skipped.
        /// </summary>
        public void ApplyLanguage()
        {
            if (_minimize != null)
                ToolTipService.SetToolTip(_minimize, Localizer.T("最小化"));
            // This tooltip depends on the window state, which is why Window_StateChanged calls
            // ApplyLanguage on every change.
            if (_maximize != null)
                ToolTipService.SetToolTip(_maximize, (_window != null && _window.WindowState == WindowState.Maximized) ? Localizer.T("还原") : Localizer.T("最大化"));
            if (_close != null)
                ToolTipService.SetToolTip(_close, Localizer.T("关闭"));
        }
    }
}
