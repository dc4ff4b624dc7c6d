/*
 * A modal dialog for page setup. ShowPageSetup builds the dialog, shows it, and returns the edited
 * setup only if OK passed validation; otherwise it returns null. The constructor copies the given
 * setup through Clone and fills the controls from that copy. The size list shows the presets in
 * PageSizes.Options order, followed by a custom entry, and selections are read back against that
 * same array and PageSizes.CustomIndex. OnOk validates the custom width and height before touching
 * the result. It then writes the size and both band editors into the result, normalizes it, and
 * closes the dialog. BandEditor builds one group of controls for a header or footer and writes
 * them back in Apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelraNia;
using TelraNia.Widgets;

namespace PdfTools
{
    /// <summary>
    /// Markdown 分页的页面设置：纸张规格（预设或自定义毫米）与页眉、页脚（文本及其位置、页码样式及其位置、分割线）。
    /// 字号、颜色、线型等其余项沿用传入的设置。返回新的 PageSetup；取消返回 null。
    /// </summary>
    internal sealed class PageSetupDialog : Window
    {
        /// <summary>
        /// Copy that OnOk edits in place. It is handed out only when _accepted is set.
        /// </summary>
        private readonly PageSetup _result;
        private readonly ComboBox _size;
        private readonly TextBox _w, _h;
        private readonly StackPanel _customRow;
        private readonly BandEditor _header, _footer;
        private readonly TextBlock _error;
        /// <summary>
        /// Set only at the end of a successful OnOk. Cancel, the close button, or a failed
        /// validation leave it false, so the caller gets null.
        /// </summary>
        private bool _accepted;

        public static PageSetup ShowPageSetup(Window owner, PageSetup current, bool hasMarkup)
        {
            // A null current falls back to PageSetup.Default.
            var dlg = new PageSetupDialog(owner, current ?? PageSetup.Default, hasMarkup);
            dlg.ShowDialog();
            return dlg._accepted ? dlg._result : null;
        }

        private PageSetupDialog(Window owner, PageSetup current, bool hasMarkup)
        {
            _result = current.Clone();
            // Normalized before the controls are filled, so they show normalized values.
            _result.Normalize();
            DialogFactory.SetUpDialog(this, "页面设置", 520);
            // WPF refuses an Owner that has not been shown. A hidden owner therefore leaves the
            // dialog unowned.
            if (owner != null && owner.IsVisible) Owner = owner;

            var root = new StackPanel { Margin = new Thickness(16, 14, 16, 12) };
            _size = new ComboBox { Width = 200, Height = 26 };
            foreach (PageSizeOption o in PageSizes.Options)
                _size.Items.Add(string.Format(CultureInfo.InvariantCulture, "{0}（{1:0.#} × {2:0.#} mm）", o.Label, o.WidthMm, o.HeightMm));
            _size.Items.Add(Localizer.T("自定义"));
            // A custom size id selects the last entry. Otherwise the preset's position in Options
            // is used, and if the option is not in that array IndexOf gives −1, so nothing is
            // selected.
            _size.SelectedIndex = PageSizes.IsCustomId(_result.SizeId) ? PageSizes.CustomIndex : Array.IndexOf(PageSizes.Options, PageSizes.FindOption(_result.SizeId));
            root.Children.Add(Row(Label("纸张："), _size));
            // Formatted with invariant culture and "0.#", so 297 shows as "297" and 215.9 as
            // "215.9", with a point as the decimal mark.
            _w = new TextBox { Width = 70, Height = 24, Text = _result.CustomWmm.ToString("0.#", CultureInfo.InvariantCulture) };
            _h = new TextBox { Width = 70, Height = 24, Text = _result.CustomHmm.ToString("0.#", CultureInfo.InvariantCulture) };
            _customRow = Row(Label("宽："), _w, Label(" mm　高："), _h, Label(" mm"));
            root.Children.Add(_customRow);
            _size.SelectionChanged += (s, e) => UpdateCustomRow();
            // The event only fires on later changes, so the initial visibility is set once here.
            UpdateCustomRow();

            _header = new BandEditor(Localizer.T("页眉"), _result.Header);
            _footer = new BandEditor(Localizer.T("页脚"), _result.Footer);
            root.Children.Add(_header.Root);
            root.Children.Add(_footer.Root);

            // The warning appears only when the caller says the document has markup.
            if (hasMarkup)
                root.Children.Add(new TextBlock
                {
                    Text = Localizer.T("当前文档已有批注或图形：换纸张后会重新分页，它们的位置可能对不上。"),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = ThemeBrushes.BrushAmber,
                    Margin = new Thickness(0, 8, 0, 0)
                });
            // Stays empty until an OK attempt fails validation.
            _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.BrushAmber, Margin = new Thickness(0, 6, 0, 0) };
            root.Children.Add(_error);

            root.Children.Add(DialogFactory.CreateOkCancelBar(out Button ok, out Button cancel));
            ok.Click += OnOk;
            cancel.Click += (s, e) => Close();
            Content = root;
            TelraNia.Ui.UiDialogChrome.Attach(this, null);
        }

        private void UpdateCustomRow()
        {
            _customRow.Visibility = _size.SelectedIndex == PageSizes.CustomIndex ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            if (_size.SelectedIndex == PageSizes.CustomIndex)
            {
                double w, h;
                string err;
                // Both values parse with invariant culture, so a comma decimal mark fails. The
                // height is not parsed when the width already failed.
                if (!double.TryParse(_w.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                    || !double.TryParse(_h.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out h)
                    || !PageSizes.ValidateCustomSize(w, h, out err))
                {
                    _error.Text = Localizer.T("请输入有效的宽高数值（毫米）。") + " " + Localizer.Tf("宽高须在 {0}–{1} 毫米之间。", PageSizes.MinCustomMm, PageSizes.MaxCustomMm);
                    // Returning here keeps the dialog open and leaves _result untouched.
                    return;
                }
                _result.SizeId = PageSizes.CustomId;
                _result.CustomWmm = w;
                _result.CustomHmm = h;
            }
            else if (_size.SelectedIndex >= 0)
            {
                _result.SizeId = PageSizes.Options[_size.SelectedIndex].Id;
            }
            _header.Apply(_result.Header);
            _footer.Apply(_result.Footer);
            // Normalized again, because user input may have left values that normalization
            // adjusts.
            _result.Normalize();
            _accepted = true;
            // Setting DialogResult closes the modal window and lets ShowDialog return.
            DialogResult = true;
        }

        private static TextBlock Label(string zh)
        {
            return new TextBlock { Text = Localizer.T(zh), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        }

        private static StackPanel Row(params UIElement[] items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            foreach (UIElement e in items) row.Children.Add(e);
            return row;
        }

        // 页眉或页脚一行的编辑区。
        private sealed class BandEditor
        {
            public readonly GroupBox Root;
            private readonly TextBox _text;
            private readonly ComboBox _textAlign, _numberStyle, _numberAlign;
            private readonly CheckBox _rule;
            /// <summary>
            /// Index-aligned with AlignNames: position 0 means left, 1 centre and 2 right. Combo
            /// indices are mapped back through this array in Apply.
            /// </summary>
            private static readonly string[] Aligns = { PageBand.AlignLeft, PageBand.AlignCenter, PageBand.AlignRight };
            private static readonly string[] AlignNames = { "左", "中", "右" };

            public BandEditor(string title, PageBand band)
            {
                _text = new TextBox { Width = 260, Height = 24, Text = band.Text ?? "" };
                // An unknown alignment gives −1 from IndexOf, which Math.Max turns into 0, so left
                // is selected.
                _textAlign = Combo(AlignNames, Math.Max(0, Array.IndexOf(Aligns, band.TextAlign)));
                var styles = new List<string>();
                foreach (string id in PageSetup.NumberStyleIds) styles.Add(PageSetup.FormatPreview(id));
                _numberStyle = new ComboBox { Width = 160, Height = 24 };
                foreach (string s in styles) _numberStyle.Items.Add(s);
                // The stored style is normalized before the lookup. A style not in NumberStyleIds
                // selects the first entry.
                _numberStyle.SelectedIndex = Math.Max(0, Array.IndexOf(PageSetup.NumberStyleIds, PageBand.NormalizeNumberStyle(band.NumberStyle)));
                _numberAlign = Combo(AlignNames, Math.Max(0, Array.IndexOf(Aligns, band.NumberAlign)));
                _rule = new CheckBox { Content = Localizer.T("分割线"), IsChecked = band.RuleEnabled, VerticalAlignment = VerticalAlignment.Center };

                var panel = new StackPanel { Margin = new Thickness(8, 6, 8, 4) };
                panel.Children.Add(Row(Label("文本："), _text, _textAlign));
                panel.Children.Add(Row(Label("页码："), _numberStyle, _numberAlign, _rule));
                Root = new GroupBox { Header = title, Content = panel, Margin = new Thickness(0, 4, 0, 4) };
            }

            private static ComboBox Combo(string[] zhNames, int selected)
            {
                var c = new ComboBox { Width = 56, Height = 24, Margin = new Thickness(6, 0, 6, 0) };
                foreach (string n in zhNames) c.Items.Add(Localizer.T(n));
                c.SelectedIndex = selected;
                return c;
            }

            public void Apply(PageBand band)
            {
                // The text box contents are stored as they are, with no trimming.
                band.Text = _text.Text ?? "";
                // Math.Max guards against a −1 selection, which would otherwise index outside the
                // arrays.
                band.TextAlign = Aligns[Math.Max(0, _textAlign.SelectedIndex)];
                band.NumberStyle = PageSetup.NumberStyleIds[Math.Max(0, _numberStyle.SelectedIndex)];
                band.NumberAlign = Aligns[Math.Max(0, _numberAlign.SelectedIndex)];
                band.RuleEnabled = _rule.IsChecked == true;
            }
        }
    }
}
