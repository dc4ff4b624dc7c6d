/*
 * Static helpers build the rows and cards of a settings panel in code. MakeRowBox, MakeCheckCard
 * and MakeColorRow place a title and an optional subtitle beside a control on a two- or
 * three-column Grid. GroupCard wraps that content in a rounded, bordered box. NumBox creates
 * numeric boxes, fills them through Num and attaches the HookSignedNum input filter, and ReadNum
 * later turns their text back into a double. Num, IsSignedNumeric and ReadNum all use the
 * invariant-culture dot as the decimal separator, so a value written by Num passes the filter and
 * parses back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelraNia
{
    public partial class MainWindow
    {
        // ---------- 控件构造小工具 ----------

        // 带标签说明的数字框（数字框右侧一段说明）
        private static UIElement LabeledBox(TextBox tb, string label)
        {
            // Returns a horizontal panel holding the given box followed by a grey caption. The box
            // becomes a child here, so it must not already have a parent.
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 6, 0) };
            sp.Children.Add(tb);
            sp.Children.Add(new TextBlock
            {
                Text = label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128))
            });
            return sp;
        }

        // 48×24 的数字输入框
        private static TextBox NumBox(string label, double value)
        {
            // The label only becomes the tooltip and is not shown anywhere else. Right-aligned
            // text keeps digits lined up across boxes.
            var tb = new TextBox
            {
                Width = 48, Height = 24, FontSize = 12,
                Text = Num(value),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = label
            };
            // The filter is attached before the box is returned, so every box from NumBox rejects
            // non-numeric typing. The initial Text set above is not checked, because the filter
            // only reacts to keyboard input.
            HookSignedNum(tb);
            return tb;
        }

        // 左文本 + 右输入框的分组行
        private static UIElement MakeRowBox(string title, string subtitle, UIElement box)
        {
            // Title and optional subtitle stack in the left column. A null or empty subtitle adds
            // no second TextBlock, so the row is one line shorter.
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)) });
            if (!string.IsNullOrEmpty(subtitle))
            {
                text.Children.Add(new TextBlock
                {
                    Text = subtitle, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0)
                });
            }
            // Column 0 takes the remaining width and column 1 sizes to the box, which pushes the
            // input to the right edge of the card.
            var g = new Grid { Margin = new Thickness(10, 4, 10, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(text, 0); Grid.SetColumn(box, 1);
            g.Children.Add(text); g.Children.Add(box);
            return g;
        }

        // 把分组项包成一张卡片（描边 + 圆角）
        private static Border GroupCard(UIElement child)
        {
            // Produces a white rounded box with a 1-pixel grey border. The 6-pixel bottom margin
            // spaces cards that are stacked in one panel.
            return new Border
            {
                Child = child, CornerRadius = new CornerRadius(8),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 210, 223)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0, 2, 0, 2),
                Margin = new Thickness(0, 0, 0, 6)
            };
        }

        // 数字框只允许数字、负号和小数点，杜绝误输字母或乱符号
        private static void HookSignedNum(TextBox tb)
        {
            // Typed text is judged by the string the box would hold afterwards: the current
            // selection is removed and the input is inserted at the caret. Example: with Text "12"
            // fully selected, typing "a" gives "a", which fails IsSignedNumeric, so Handled=true
            // drops the keystroke.
            tb.PreviewTextInput += (s, e) =>
            {
                if (!(s is TextBox box))
                    return;

                var next = box.Text.Remove(box.SelectionStart, box.SelectionLength)
                              .Insert(box.SelectionStart, e.Text);
                e.Handled = !IsSignedNumeric(next);
            };
            // Space and the OemMinus key are also checked at key-down. Any candidate containing a
            // space fails IsSignedNumeric, so Space is always suppressed. Minus gets through only
            // when the resulting text trims to exactly "-". An empty box plus minus gives "-" and
            // passes. "5" with the caret at the start gives "-5", so the key is swallowed here.
            tb.PreviewKeyDown += (s, e) =>
            {
                if (!(s is TextBox box) || (e.Key != Key.Space && e.Key != Key.OemMinus))
                    return;

                var next = box.Text.Remove(box.SelectionStart, box.SelectionLength)
                              .Insert(box.SelectionStart, e.Key == Key.Space ? " " : "-");
                e.Handled = next.Trim() != "-" || !IsSignedNumeric(next);
            };
        }

        /// <summary>
        /// Accepts partial input as well as complete numbers, so empty text and a lone "-" are
        /// allowed while the user clears the box or starts a negative value. Beyond that it allows
        /// at most one '.', a '-' only at index 0, and digits everywhere else. "-1.5" and "." pass;
        /// "1-2" and "1.2.3" fail.
        /// </summary>
        private static bool IsSignedNumeric(string s)
        {
            if (string.IsNullOrEmpty(s) || s == "-")
                return true;

            var seenDot = 0;
            for (var i = 0; i < s.Length; i++)
            {
                var ch = s[i];
                if (ch == '.')
                {
                    seenDot++;
                    if (seenDot > 1)
                        return false;
                }
                else if (ch == '-')
                {
                    if (i != 0)
                        return false;
                }
                else if (!char.IsDigit(ch))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Formats with at most three decimals and no trailing zeros in the invariant culture: 2.5
        /// gives "2.5", 3.0 gives "3", and 1.23456 gives "1.235".
        /// </summary>
        private static string Num(double v)
        {
            return v.ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns fallback when the box is null or its text does not parse. Intermediate inputs
        /// that the filter allows, such as "", "-" or ".", therefore read as fallback.
        /// NumberStyles.Float also accepts surrounding whitespace and exponent forms like "1e3".
        /// </summary>
        private static double ReadNum(TextBox tb, double fallback)
        {
            return tb != null && double.TryParse(
                tb.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var v)
                ? v
                : fallback;
        }

        // 整行可点的勾选卡片行
        private static UIElement MakeCheckCard(CheckBox chk, string title, string subtitle)
        {
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)), TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(subtitle))
            {
                text.Children.Add(new TextBlock
                {
                    Text = subtitle, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0)
                });
            }
            // The checkbox sits in an auto-width left column and the text fills the rest, so long
            // titles wrap instead of pushing the box.
            var g = new Grid { Margin = new Thickness(10, 4, 10, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(chk, 0); Grid.SetColumn(text, 1);
            g.Children.Add(chk); g.Children.Add(text);
            g.Cursor = Cursors.Hand;
            // A left click anywhere on the row flips the box. An indeterminate (null) state counts
            // as unchecked and so becomes checked.
            g.MouseLeftButtonDown += (s, _) => { chk.IsChecked = !(chk.IsChecked == true); };
            return g;
        }

        /// <summary>
        /// get is called once to paint the initial swatch and again on each click to seed the
        /// picker, so it should return the current value. set runs only after a colour is picked.
        /// </summary>
        private static UIElement MakeColorRow(string title, string subtitle, Func<Color> get, Action<Color> set)
        {
            var swatch = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(get()),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 210, 223)),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)) });
            if (!string.IsNullOrEmpty(subtitle))
            {
                text.Children.Add(new TextBlock
                {
                    Text = subtitle, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0)
                });
            }
            var btn = new Button { Content = "改色…", MinWidth = 60, Height = 26, VerticalAlignment = VerticalAlignment.Center };
            btn.Click += (s, _) =>
            {
                // A null result from PickColor leaves both the stored colour and the swatch
                // unchanged. Otherwise the swatch gets a fresh brush showing the value just passed
                // to set.
                var picked = PickColor(get());
                if (picked.HasValue)
                {
                    set(picked.Value);
                    swatch.Background = new SolidColorBrush(picked.Value);
                }
            };
            // The grid has three columns: swatch (auto), text (star) and button (auto), so the
            // button stays at the right edge.
            var g = new Grid { Margin = new Thickness(10, 4, 10, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(swatch, 0);
            Grid.SetColumn(text, 1);
            Grid.SetColumn(btn, 2);
            g.Children.Add(swatch); g.Children.Add(text); g.Children.Add(btn);
            return g;
        }
    }
}
