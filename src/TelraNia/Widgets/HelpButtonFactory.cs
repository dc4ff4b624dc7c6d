/*
 * Creates a small lightbulb icon button that, when clicked, passes the owner window, title and
 * body it was built with to HelpPane.Show.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelraNia.Widgets
{
    internal static class HelpButtonFactory
    {
        /// <summary>
        /// Freezing makes the brush read-only, so the one static instance can be shared by every
        /// button created.
        /// </summary>
        private static Brush Make(Color c)
        {
            var w = new SolidColorBrush(c);
            w.Freeze();
            return w;
        }
        private static readonly Brush Slate = Make(Color.FromRgb(0xEE, 0xF2, 0xF7));

        public static Button CreateHelpButton(Window owner, string title, string body)
        {
            // The local MinWidth of 0 and zero padding override any style values, so the fixed
            // 26x20 size holds.
            var btn = new Button
            {
                Content = new TelraNia.Ui.SymbolIcon
                {
                    Symbol = "Lightbulb24",
                    FontSize = 13,
                    Width = 15,
                    Height = 15,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                Width = 26,
                Height = 20,
                MinWidth = 0,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                Background = Slate,
                BorderBrush = ThemeBrushes.BrushBorderStrong,
                BorderThickness = new Thickness(1),
                Foreground = ThemeBrushes.BrushTextMid,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Localizer.T("查看操作提示"),
                Tag = body,
            };

            // The lambda captures owner, title and body at creation, so changing Tag later does
            // not change what the pane shows.
            btn.Click += (_, __) => HelpPane.Show(owner, title, body);
            return btn;
        }
    }
}
