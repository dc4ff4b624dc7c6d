using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelraNia.Ui;
using TelraNia.Widgets;

namespace TelraNia
{
    /// <summary>
    /// Small text prompt: one line (Enter confirms) or several (Ctrl+Enter confirms), optionally
    /// with a "Markdown" switch for annotation text.
    /// </summary>
    public sealed class CompactInputDialog
    {
        /// <summary>The text as confirmed.</summary>
        public string Result { get; private set; }

        /// <summary>State of the Markdown switch when confirmed (false when it was not shown).</summary>
        public bool MarkdownOn { get; private set; }

        private CompactInputDialog() { }

        /// <summary>One-line prompt. Returns the text, or null on cancel. Without allowEmpty an empty or blank text cannot be confirmed.</summary>
        public static string Show(Window owner, string title, string prompt, string defaultText, bool allowEmpty = false)
        {
            var d = Run(owner, title, prompt, defaultText, allowEmpty, false, false, false);
            return d == null ? null : d.Result;
        }

        /// <summary>
        /// Prompt for annotation text: several lines when <paramref name="multiline"/>, with the
        /// Markdown switch when <paramref name="markdown"/> (starting at <paramref name="markdownOn"/>).
        /// Returns null on cancel.
        /// </summary>
        public static CompactInputDialog ShowEx(Window owner, string title, string prompt, string text,
                                                bool multiline, bool markdown, bool markdownOn = false)
        {
            return Run(owner, title, prompt, text, true, multiline, markdown, markdownOn);
        }

        private static CompactInputDialog Run(Window owner, string title, string prompt, string text,
                                              bool allowEmpty, bool multiline, bool markdown, bool markdownOn)
        {
            Window win = DialogFactory.CreateDialogWindow(owner, title, multiline ? 460 : 360);
            var panel = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
            DialogFactory.AddPrompt(panel, prompt);

            var box = new TextBox
            {
                Text = text ?? "",
                Padding = new Thickness(6, 4, 6, 4),
                VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
            };
            if (multiline)
            {
                box.AcceptsReturn = true;
                box.AcceptsTab = false;
                box.TextWrapping = TextWrapping.Wrap;
                box.Height = 132;
                box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            else
            {
                box.Height = 28;
            }
            panel.Children.Add(box);

            CheckBox md = null;
            if (markdown)
            {
                md = new CheckBox
                {
                    Content = Localizer.T("按 Markdown 排版（标题、列表、加粗、公式）"),
                    IsChecked = markdownOn,
                    Margin = new Thickness(0, 8, 0, 0),
                    Foreground = ThemeBrushes.BrushTextMid,
                };
                panel.Children.Add(md);
            }
            if (multiline)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = Localizer.T("Ctrl+Enter 确定"),
                    FontSize = 11,
                    Foreground = ThemeBrushes.BrushTextFaint,
                    Margin = new Thickness(0, 6, 0, 0),
                });
            }

            Button ok, cancel;
            panel.Children.Add(DialogFactory.CreateOkCancelBar(out ok, out cancel));
            win.Content = panel;

            void Refresh() { ok.IsEnabled = allowEmpty || !string.IsNullOrWhiteSpace(box.Text); }
            box.TextChanged += (_, __) => Refresh();
            Refresh();

            var result = new CompactInputDialog();
            ok.Click += (_, __) =>
            {
                if (!ok.IsEnabled) return;
                result.Result = box.Text ?? "";
                result.MarkdownOn = md != null && md.IsChecked == true;
                win.DialogResult = true;
            };
            // In a multi-line box Enter starts a new line, so Ctrl+Enter confirms.
            box.PreviewKeyDown += (_, e) =>
            {
                if (multiline && e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    e.Handled = true;
                    ok.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
            };
            win.Loaded += (_, __) =>
            {
                box.Focus();
                if (multiline) box.CaretIndex = box.Text.Length;
                else box.SelectAll();
            };
            UiDialogChrome.Attach(win);
            Localizer.Attach(win);
            return win.ShowDialog() == true ? result : null;
        }
    }
}
