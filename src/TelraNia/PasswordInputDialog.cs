using System.Windows;
using System.Windows.Controls;
using TelraNia.Ui;

namespace TelraNia
{
    /// <summary>Prompt for a password (typed hidden).</summary>
    public static class PasswordInputDialog
    {
        /// <summary>Returns the password typed (empty is an answer), or null on cancel.</summary>
        public static string Show(Window owner, string prompt, string title, string defaultText = "")
        {
            Window win = DialogFactory.CreateDialogWindow(owner, title, 380);
            var box = new PasswordBox
            {
                Password = defaultText ?? "",
                Height = 28,
                Padding = new Thickness(6, 4, 6, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            Button ok = DialogFactory.AddInputContent(win, prompt, box);

            string result = null;
            ok.Click += (_, __) => { result = box.Password ?? ""; win.DialogResult = true; };
            // The password leaves the box once the window is gone, whatever closed it.
            win.Closed += (_, __) => box.Clear();
            win.Loaded += (_, __) => { box.Focus(); box.SelectAll(); };
            UiDialogChrome.Attach(win);
            Localizer.Attach(win);
            return win.ShowDialog() == true ? result : null;
        }
    }
}
