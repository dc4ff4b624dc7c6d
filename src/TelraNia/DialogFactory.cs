using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelraNia.Widgets;

namespace TelraNia
{
    /// <summary>Pieces shared by the dialogs built in code: option cards and the OK / Cancel bar.</summary>
    public static class DialogFactory
    {
        /// <summary>
        /// A card holding one radio option of <paramref name="group"/>: the title, an optional
        /// description under it and an optional element (such as a text box) right of the title.
        /// A click anywhere on the card picks the option; the picked card gets the accent frame.
        /// </summary>
        public static Border CreateRangeOption(string title, string desc, string group, out RadioButton radio, UIElement extra)
        {
            var rb = new RadioButton
            {
                Content = title ?? "",
                GroupName = group,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = ThemeBrushes.BrushText,
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(rb);
            if (extra != null)
            {
                var fe = extra as FrameworkElement;
                if (fe != null)
                {
                    fe.Margin = new Thickness(8, 0, 0, 0);
                    fe.VerticalAlignment = VerticalAlignment.Center;
                    fe.HorizontalAlignment = HorizontalAlignment.Left;
                }
                Grid.SetColumn(extra, 1);
                grid.Children.Add(extra);
            }
            if (!string.IsNullOrEmpty(desc))
            {
                var d = new TextBlock
                {
                    Text = desc,
                    FontSize = 11.5,
                    Foreground = ThemeBrushes.BrushTextSub,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(20, 2, 0, 0),
                };
                Grid.SetRow(d, 1);
                Grid.SetColumnSpan(d, 2);
                grid.Children.Add(d);
            }
            var card = new Border
            {
                Child = grid,
                Background = ThemeBrushes.BrushSurface,
                BorderBrush = ThemeBrushes.BrushBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand,
            };
            rb.Checked += (_, __) => { card.BorderBrush = ThemeBrushes.BrushAccent; card.Background = ThemeBrushes.BrushAccentSoft; };
            rb.Unchecked += (_, __) => { card.BorderBrush = ThemeBrushes.BrushBorder; card.Background = ThemeBrushes.BrushSurface; };
            // A click on the card outside the radio or the extra element picks the option.
            card.MouseLeftButtonUp += (_, e) =>
            {
                if (e.OriginalSource == card || e.OriginalSource == grid || e.OriginalSource is TextBlock) rb.IsChecked = true;
            };
            radio = rb;
            return card;
        }

        /// <summary>Right-aligned 确定 (default button) and 取消 (cancel button).</summary>
        public static UIElement CreateOkCancelBar(out Button ok, out Button cancel)
        {
            ok = new Button
            {
                Content = Localizer.T("确定"),
                IsDefault = true,
                MinWidth = 76,
                Height = 30,
                Padding = new Thickness(14, 0, 14, 0),
                Background = ThemeBrushes.BrushAccent,
                BorderBrush = ThemeBrushes.BrushAccentHover,
                Foreground = Brushes.White,
            };
            cancel = new Button
            {
                Content = Localizer.T("取消"),
                IsCancel = true,
                MinWidth = 76,
                Height = 30,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(8, 0, 0, 0),
            };
            var bar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0),
            };
            bar.Children.Add(ok);
            bar.Children.Add(cancel);
            return bar;
        }

        /// <summary>
        /// A small modal window in the app palette for the input dialogs: sized to its content,
        /// centred on the owner when the owner is shown (WPF refuses an owner never shown).
        /// </summary>
        internal static Window CreateDialogWindow(Window owner, string title, double width)
        {
            var win = new Window { FontSize = 13 };
            SetUpDialog(win, title, width);
            if (owner != null && owner.IsVisible) win.Owner = owner;
            else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return win;
        }

        /// <summary>
        /// The dialog look on a window: app palette, fixed width, height from the content, no resize,
        /// not in the taskbar, centred on the owner.
        /// </summary>
        internal static void SetUpDialog(Window win, string title, double width)
        {
            win.Title = Localizer.T(title ?? "");
            win.Width = width;
            win.SizeToContent = SizeToContent.Height;
            win.ResizeMode = ResizeMode.NoResize;
            win.ShowInTaskbar = false;
            win.Background = ThemeBrushes.BrushSurfaceAlt;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyler.Apply(win);
        }

        /// <summary>Fills an input dialog: the prompt, the box and the OK / Cancel bar. Returns the OK button.</summary>
        internal static Button AddInputContent(Window win, string prompt, UIElement box)
        {
            var panel = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
            AddPrompt(panel, prompt);
            panel.Children.Add(box);
            panel.Children.Add(CreateOkCancelBar(out Button ok, out _));
            win.Content = panel;
            return ok;
        }

        /// <summary>The prompt line above an input box; nothing when the prompt is empty.</summary>
        internal static void AddPrompt(Panel panel, string prompt)
        {
            if (string.IsNullOrEmpty(prompt)) return;
            panel.Children.Add(new TextBlock
            {
                Text = Localizer.T(prompt),
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrushes.BrushText,
                Margin = new Thickness(0, 0, 0, 6),
            });
        }
    }
}
