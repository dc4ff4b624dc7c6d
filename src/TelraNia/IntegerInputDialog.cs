using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TelraNia.Ui;
using TelraNia.Widgets;

namespace TelraNia
{
    /// <summary>Prompt for a whole number.</summary>
    public static class IntegerInputDialog
    {
        /// <summary>Returns the number typed, or null on cancel. OK stays off while the text is not a whole number.</summary>
        public static int? Show(Window owner, string title, string prompt, int defaultValue)
        {
            Window win = DialogFactory.CreateDialogWindow(owner, title, 360);
            var box = new TextBox
            {
                Text = defaultValue.ToString(CultureInfo.InvariantCulture),
                Height = 28,
                Padding = new Thickness(6, 4, 6, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            Button ok = DialogFactory.AddInputContent(win, prompt, box);

            int? value = null;
            bool TryRead(out int v)
            {
                return int.TryParse((box.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
            }
            box.TextChanged += (_, __) => { int v; ok.IsEnabled = TryRead(out v); };
            ok.Click += (_, __) =>
            {
                int v;
                if (!TryRead(out v)) return;
                value = v;
                win.DialogResult = true;
            };
            win.Loaded += (_, __) => { box.Focus(); box.SelectAll(); };
            UiDialogChrome.Attach(win);
            Localizer.Attach(win);
            return win.ShowDialog() == true ? value : null;
        }
    }
}
