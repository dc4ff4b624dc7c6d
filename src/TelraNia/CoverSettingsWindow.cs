/*
 * Builds an edit dialog in code from the report settings it is given, with one text field per
 * cover item plus a read-only logo path. That path is set only through the file picker or cleared
 * by a button. OK copies the trimmed fields back into the settings object and persists them
 * through AppSettings.Mutate. The dialog closes with a true result only if saving succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelraNia.Widgets;

namespace TelraNia
{
    /// <summary>
    /// 对比报告封面设置（Pro 128）：工程名、参建单位、审核签章人、LOGO。确定后写回设置的 rpt_* 键。
    /// </summary>
    internal sealed class CoverSettingsWindow : Window
    {
        private readonly ReportSettings _settings;
        private readonly TextBox _project = new TextBox();
        private readonly TextBox _parties = new TextBox();
        private readonly TextBox _reviewer = new TextBox();
        private readonly TextBox _logo = new TextBox();

        public CoverSettingsWindow(Window owner, ReportSettings settings)
        {
            // A null settings object is replaced by a fresh one, so the dialog still works and OK
            // edits that new instance.
            _settings = settings ?? new ReportSettings();
            Owner = owner;
            DialogFactory.SetUpDialog(this, "报告封面设置", 520);

            var root = new StackPanel { Margin = new Thickness(16, 14, 16, 12) };
            AddField(root, Localizer.T("工程名称"), _project, _settings.Project);
            _parties.AcceptsReturn = true;
            _parties.TextWrapping = TextWrapping.Wrap;
            _parties.MinHeight = 64;
            _parties.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            AddField(root, Localizer.T("参建单位（一行一家）"), _parties, _settings.Parties);
            AddField(root, Localizer.T("审核签章人（留空则不出签章框）"), _reviewer, _settings.Reviewer);

            root.Children.Add(new TextBlock { Text = Localizer.T("LOGO（封面右上角）"), Margin = new Thickness(0, 0, 0, 4) });
            var logoRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var clear = ButtonFactory.CreateInlineButton(Localizer.T("清除"));
            clear.Margin = new Thickness(6, 0, 0, 0);
            clear.Click += (s, e) => _logo.Text = "";
            // The docked buttons are added before the text box, which, as the last child, fills
            // the space to their left.
            DockPanel.SetDock(clear, Dock.Right);
            var browse = ButtonFactory.CreateInlineButton(Localizer.T("选择…"));
            browse.Margin = new Thickness(6, 0, 0, 0);
            browse.Click += (s, e) => PickLogo();
            DockPanel.SetDock(browse, Dock.Right);
            logoRow.Children.Add(clear);
            logoRow.Children.Add(browse);
            _logo.IsReadOnly = true;
            _logo.Text = _settings.LogoPath ?? "";
            logoRow.Children.Add(_logo);
            root.Children.Add(logoRow);

            root.Children.Add(DialogFactory.CreateOkCancelBar(out Button ok, out _));
            ok.Click += (s, e) => OnOk();
            Content = root;
        }

        private static void AddField(StackPanel root, string label, TextBox box, string value)
        {
            root.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) });
            // A null stored value shows as an empty box.
            box.Text = value ?? "";
            box.Margin = new Thickness(0, 0, 0, 10);
            root.Children.Add(box);
        }

        private void PickLogo()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Localizer.T("图片") + " (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|" + Localizer.T("所有文件") + "|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog(this) != true) return;
            // 选的时候就试读一次，读不出的不收。
            if (ReportSettings.LoadLogo(dlg.FileName, out _, out _, out string detail) == null)
            {
                UiMessageBox.Show(this, detail, Localizer.T("报告封面设置"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _logo.Text = dlg.FileName;
        }

        private void OnOk()
        {
            // Values are written into the shared settings object before saving, so if saving fails
            // the object still holds the edited values while the dialog stays open.
            _settings.Project = (_project.Text ?? "").Trim();
            _settings.Parties = (_parties.Text ?? "").Trim();
            _settings.Reviewer = (_reviewer.Text ?? "").Trim();
            _settings.LogoPath = (_logo.Text ?? "").Trim();
            // WriteTo is handed to Mutate, which reports failure through its return value and the
            // error text.
            if (!AppSettings.Mutate(_settings.WriteTo, out string err))
            {
                UiMessageBox.Show(this, Localizer.Tf("封面设置没有保存：{0}", err), Localizer.T("报告封面设置"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            DialogResult = true;
        }
    }
}
