/*
 * A modal WPF dialog that lists export options as checkboxes under a prompt and reports which ones
 * the user kept. Ask builds the dialog, shows it over a visible owner, and returns the Checked
 * array on Export or null on cancel. Fixed options are shown ticked and locked with a note. A
 * warning appears in amber under its option.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelraNia.Widgets;
using TelraNia.Ui;

namespace TelraNia
{
    public sealed class ExportOptionsDialog : Window
    {
        public sealed class Option
        {
            /// <summary>
            /// Empty defaults let an option set up with only some fields render without null text.
            /// </summary>
            public string Label = "";
            public bool DefaultChecked;
            public bool Fixed;

            public string Warning = "";
        }
        /// <summary>
        /// Holds the checkboxes in option order, so index i here, in Checked and in the options
        /// list refers to the same option.
        /// </summary>
        private readonly List<CheckBox> _boxes;

        /// <summary>
        /// Sized to the option count in the constructor and all false until Export is clicked. Ask
        /// returns it only after Export.
        /// </summary>
        public bool[] Checked { get;  private set; }

        public ExportOptionsDialog(string title, string prompt, IList<Option> options)
        {
            _boxes = new List<CheckBox>();
            Title = string.IsNullOrEmpty(title) ? "导出选项" : title;
            Background = ThemeBrushes.BrushSurfaceAlt;
            WindowStyler.Apply(this);
            FontSize = 13;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            MinHeight = 150;
            MaxHeight = 480;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            StackPanel stackPanel = new StackPanel
            {
                Margin = new Thickness(16.0, 14.0, 16.0, 12.0)
            };
            StackPanel stackPanel2 = stackPanel;
            stackPanel2.Children.Add(new TextBlock
            {
                Text = prompt ?? "",
                FontSize = 13,
                Foreground = ThemeBrushes.BrushTextMid,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
            });
            if (options == null)
            {
                // A null list gives a dialog with no checkboxes and an empty Checked array. Null
                // entries become a blank, unchecked option.
                options = new List<Option>();
            }
            Checked = new bool[options.Count];
            for (int i = 0; i < options.Count; i++)
            {
                Option option = options[i] ?? new Option();
                CheckBox checkBox = new CheckBox
                {
                    Content = option.Label,
                    IsChecked = option.Fixed || option.DefaultChecked,
                    FontSize = 13,
                    Margin = new Thickness(0.0, 0.0, 0.0, (!string.IsNullOrEmpty(option.Warning)) ? 2 : 8),
                    Tag = i
                };
                if (option.Fixed)
                {
                    // These settings stop mouse and keyboard from toggling a fixed box, so it is
                    // reported as true on Export.
                    checkBox.IsHitTestVisible = false;
                    checkBox.Focusable = false;
                    checkBox.IsTabStop = false;
                }
                _boxes.Add(checkBox);
                stackPanel2.Children.Add(checkBox);
                if (option.Fixed)
                {
                    stackPanel2.Children.Add(new TextBlock
                    {
                        Text = Localizer.T("（固定项，不可取消）"),
                        FontSize = 11,
                        Foreground = ThemeBrushes.BrushTextMid,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(20.0, 0.0, 0.0, 8.0)
                    });
                }
                if (!string.IsNullOrEmpty(option.Warning))
                {
                    stackPanel2.Children.Add(new TextBlock
                    {
                        Text = option.Warning,
                        FontSize = 11,
                        Foreground = ThemeBrushes.BrushAmber,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(20.0, 0.0, 0.0, 10.0)
                    });
                }
            }
            StackPanel stackPanel3 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
            };
            Button button = new Button
            {
                Content = "导出",
                MinWidth = 64,
                Height = 32,
                IsDefault = true,
                Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
            };
            button.Click += OnExportClick;
            Button button2 = new Button
            {
                Content = "取消",
                MinWidth = 64,
                Height = 32,
                IsCancel = true
            };
            stackPanel3.Children.Add(button);
            stackPanel3.Children.Add(button2);
            stackPanel2.Children.Add(stackPanel3);
            Content = stackPanel2;
            Localizer.Attach(this);
            PreviewKeyDown += OnDialogKeyDown;
            UiDialogChrome.Attach(this, null);
        }

        public static bool[] Ask(Window owner, string title, string prompt, IList<Option> options)
        {
            ExportOptionsDialog dialog = new ExportOptionsDialog(title, prompt, options);
            // WPF refuses an Owner that has not been shown, so a hidden owner is skipped and the
            // dialog opens without one.
            if (owner != null && owner.IsVisible)
            {
                dialog.Owner = owner;
            }
            // ShowDialog returns null or false for Escape, Cancel or closing the window, and all
            // of these map to null.
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return null;
            }
            return dialog.Checked;
        }

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < _boxes.Count; i++)
            {
                // An indeterminate box (null) counts as unchecked.
                Checked[i] = _boxes[i].IsChecked == true;
            }
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void OnDialogKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown sees Escape before the focused control does. Marking it handled keeps
            // it from being processed again.
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        }
    }
}
