using System.Windows;
using System.Windows.Controls;
using TelraNia.Ui;
using TelraNia.Widgets;

namespace TelraNia
{
    /// <summary>
    /// Confirms the export of standard PDF annotations: how many go out, how many are simplified or
    /// left out, and whether the private keys ride along (a Pro feature; off without it).
    /// </summary>
    public sealed class StdAnnotExportDialog : Window
    {
        private readonly CheckBox _private;

        /// <summary>True when the user pressed OK.</summary>
        public bool Confirmed { get; private set; }

        /// <summary>Include the private keys that let the annotations be read back losslessly.</summary>
        public bool IncludePrivate => _private.IsChecked == true;

        public StdAnnotExportDialog(int total, int degraded, int skipped, bool privateKeysUnlocked)
        {
            DialogFactory.SetUpDialog(this, "导出标准批注", 420);
            FontSize = 13;

            var panel = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
            string summary = Localizer.Tf("将导出 {0} 条标准批注。", total);
            if (degraded > 0) summary += "\n" + Localizer.Tf("其中 {0} 条在其它阅读器里只能按近似样式显示。", degraded);
            if (skipped > 0) summary += "\n" + Localizer.Tf("另有 {0} 个对象没有对应的标准批注，不导出。", skipped);
            DialogFactory.AddPrompt(panel, summary);
            _private = new CheckBox
            {
                Content = Localizer.T("附带私有键（本软件回读时可无损还原）"),
                IsEnabled = privateKeysUnlocked,
                IsChecked = privateKeysUnlocked,
                Margin = new Thickness(0, 4, 0, 0),
                ToolTip = privateKeysUnlocked ? null : Localizer.T("附带私有键是 Pro 功能（需要含该功能的激活码）"),
            };
            ToolTipService.SetShowOnDisabled(_private, true);
            panel.Children.Add(_private);
            Button ok, cancel;
            panel.Children.Add(DialogFactory.CreateOkCancelBar(out ok, out cancel));
            ok.Click += (_, __) => { Confirmed = true; DialogResult = true; };
            Content = panel;
            UiDialogChrome.Attach(this);
        }
    }
}
