/*
 * Shows a body text as a bulleted list in a modal dialog. The text is split into lines, each
 * non-blank line becomes one row with an accent bullet, and a single close button sits below a
 * scroll area.
 */
using System.Windows;
using System.Windows.Controls;
using TelraNia.Ui;
using TelraNia.Widgets;

namespace TelraNia
{
    /// <summary>The "操作提示" window behind the lightbulb buttons: the tips one per line.</summary>
    public static class HelpPane
    {
        public static void Show(Window owner, string title, string body)
        {
            Window win = DialogFactory.CreateDialogWindow(owner, title, 460);
            // The height is capped, so a long list scrolls inside the ScrollViewer instead of
            // growing the window.
            win.MaxHeight = UiMessageBox.FrameCapHeight();

            var list = new StackPanel { Margin = new Thickness(16, 12, 16, 4) };
            // CRLF becomes LF before splitting, so Windows line ends leave no stray carriage
            // returns; a null body gives an empty list.
            foreach (string raw in (body ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                var dot = new TextBlock { Text = "•", Foreground = ThemeBrushes.BrushAccent, Margin = new Thickness(0, 0, 8, 0) };
                DockPanel.SetDock(dot, Dock.Left);
                row.Children.Add(dot);
                row.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.BrushText });
                list.Children.Add(row);
            }

            // IsDefault and IsCancel let both Enter and Escape close the window.
            var close = new Button
            {
                Content = Localizer.T("知道了"),
                IsDefault = true,
                IsCancel = true,
                MinWidth = 76,
                Height = 30,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(16, 4, 16, 14),
            };
            close.Click += (_, __) => win.Close();

            var root = new DockPanel();
            // The close button is docked to the bottom before the scroll viewer is added, so the
            // scroll viewer, as the last child, fills the remaining space.
            DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(close);
            root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            win.Content = root;
            UiDialogChrome.Attach(win);
            Localizer.Attach(win);
            win.ShowDialog();
        }
    }
}
