/*
 * Turns an ordinary window into a borderless one with a custom caption. Attach installs a
 * WindowChrome, builds a TitleBar bound to the window's Title, moves the existing content into a
 * two-row grid below the bar, asks for rounded corners and later fills accessible names. The
 * HideMaximize attached property, set directly or implied by a non-maximizable ResizeMode,
 * collapses the bar's maximize button and clears the native maximize style bit once a handle
 * exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Shell;

namespace TelraNia.Ui
{
    /// <summary>
    /// 一键把一个窗口换成 FluentWindow 式外观：根节点换成自绘标题栏 + WindowChrome 无边框窗口。
    /// 用法：在窗口 Loaded 里调用 UiDialogChrome.Attach(this, trailingContent: 右侧任意可交互控件)。
    /// 不改任何业务逻辑；右侧控件保留名字/事件/绑定，搬进标题栏后点击仍有效。
    /// </summary>
    public static class UiDialogChrome
    {
        /// <summary>
        /// Shared by the chrome's CaptionHeight, the bar's Height and the grid's first row, so the
        /// draggable strip lines up exactly with the drawn bar.
        /// </summary>
        private const double BarHeight = 36;

        [DllImport("user32.dll", SetLastError = true)] private static extern int GetWindowLongW(IntPtr h, int i);
        [DllImport("user32.dll", SetLastError = true)] private static extern int SetWindowLongW(IntPtr h, int i, int v);
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x10000;

        public static readonly DependencyProperty HideMaximizeProperty =
            DependencyProperty.RegisterAttached("HideMaximize", typeof(bool), typeof(UiDialogChrome),
                new FrameworkPropertyMetadata(false, OnHideMaximizeChanged));

        private static void OnHideMaximizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Window w && (bool)e.NewValue)
                OnHideMaximizeWindow(w);
        }

        public static void SetHideMaximize(DependencyObject element, bool value)
        {
            if (element != null)
                element.SetValue(HideMaximizeProperty, value);
        }

        public static bool GetHideMaximize(DependencyObject element) =>
            element != null && (bool)element.GetValue(HideMaximizeProperty);

        /// <summary>
        /// Clears WS_MAXIMIZEBOX in the window's Win32 style and writes only when the bit is set.
        /// Without a handle it returns, and any interop exception is swallowed.
        /// </summary>
        private static void ApplyWin32HideMaximize(Window w)
        {
            try
            {
                var hwnd = new WindowInteropHelper(w).Handle;
                if (hwnd == IntPtr.Zero) return;
                int style = GetWindowLongW(hwnd, GWL_STYLE);
                if ((style & WS_MAXIMIZEBOX) != 0)
                    SetWindowLongW(hwnd, GWL_STYLE, style & ~WS_MAXIMIZEBOX);
            }
            catch { }
        }

        /// <summary>
        /// Re-checks the flag, then applies the style change now if the window is loaded. Otherwise
        /// it waits for Loaded, when the handle exists.
        /// </summary>
        private static void OnHideMaximizeWindow(Window w)
        {
            if (!GetHideMaximize(w))
                return;
            if (w.IsLoaded)
                ApplyWin32HideMaximize(w);
            else
                w.Loaded += (_, __) => ApplyWin32HideMaximize(w);
        }

        public static void Attach(Window w, object trailingContent = null)
        {
            if (w == null) return;
            // A window that already has a WindowChrome is left as it is, so a second Attach does
            // not nest another bar and grid.
            if (WindowChrome.GetWindowChrome(w) != null) return;

            w.WindowStyle = System.Windows.WindowStyle.None;
            // A GlassFrameThickness of 0 and no Aero caption buttons leave all caption drawing to
            // the TitleBar. The 6px resize border keeps the edges draggable.
            WindowChrome.SetWindowChrome(w, new WindowChrome
            {
                CaptionHeight = BarHeight,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(14),
                UseAeroCaptionButtons = false,
            });

            var bar = new TitleBar
            {
                Height = BarHeight,
                FontSize = 13,
                Padding = new Thickness(12, 0, 0, 0),
                TrailingContent = trailingContent,
            };
            // The binding keeps the bar's text current when the window title changes later.
            bar.SetBinding(TitleBar.TitleProperty, new System.Windows.Data.Binding("Title") { Source = w });
            try { bar.Icon = BuildTitleIcon(); } catch { }

            bar.Loaded += (_, __) =>
            {
                // Runs on the bar's Loaded, when its template is applied and PART_Maximize can be
                // found by name.
                if (w.ResizeMode == ResizeMode.NoResize || w.ResizeMode == ResizeMode.CanMinimize || GetHideMaximize(w))
                {
                    var maximize = bar.Template?.FindName("PART_Maximize", bar) as FrameworkElement;
                    if (maximize != null) maximize.Visibility = Visibility.Collapsed;
                }
            };

            var existingContent = w.Content as UIElement;
            // The content is detached from the window first, because an element can have only one
            // logical parent and would fail to join the grid otherwise.
            w.Content = null;

            var frame = new Grid();
            frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(BarHeight) });
            frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid.SetRow(bar, 0);
            frame.Children.Add(bar);
            if (existingContent != null)
            {
                Grid.SetRow(existingContent, 1);
                frame.Children.Add(existingContent);
            }

            w.Content = frame;

            // If the native source already exists, the corners are rounded now. Otherwise this
            // waits for SourceInitialized, the first point at which the handle exists.
            if (PresentationSource.FromVisual(w) is System.Windows.Interop.HwndSource)
            {
                try { DwmCorner.Round(w); } catch { }
            }
            else
            {
                w.SourceInitialized += (_, __) => { try { DwmCorner.Round(w); } catch { } };
            }

            // Setting the flag runs OnHideMaximizeChanged, which applies the native style change.
            if (w.ResizeMode == ResizeMode.NoResize || w.ResizeMode == ResizeMode.CanMinimize)
                SetHideMaximize(w, true);

            // Deferred to Loaded (or to Loaded priority if the window is already loaded) so
            // templated buttons and their tooltips are in the visual tree when names are filled.
            Action fillNames = () =>
            {
                try { TelraNia.Widgets.AccessibleNameFiller.FillAccessibleNames(w); } catch { }
            };
            if (w.IsLoaded)
                w.Dispatcher.BeginInvoke(fillNames, System.Windows.Threading.DispatcherPriority.Loaded);
            else
                w.Loaded += (_, __) => fillNames();
        }

        private static FrameworkElement BuildTitleIcon()
        {
            return new System.Windows.Controls.Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/TelraNia.ico", UriKind.Absolute)),
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 6.5, 0),
            };
        }
    }
}
