/*
 * A modal window shown before the audit PDF and CSV are regenerated for a given number of records,
 * where the user chooses whether paths are hidden. The checkbox starts from the flag passed in.
 * HidePaths takes the checkbox value only when Generate is clicked, which also sets DialogResult
 * to true and closes the window. Cancel closes the window and leaves HidePaths unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelraNia.Widgets;

namespace App.Redaction
{
    internal sealed class RedactionReportDialog : Window
    {
        /// <summary>
        /// Starts as the constructor argument and changes only in OnGenerateClick, so its value
        /// reflects the user's choice only after a true dialog result.
        /// </summary>
        public bool HidePaths { get; private set; }
        private readonly CheckBox _hidePaths = new CheckBox();

        public RedactionReportDialog(bool hidePaths, int recordCount)
        {
            HidePaths = hidePaths;
            base.Title = TelraNia.Localizer.T("脱敏审计报告");
            base.Background = new SolidColorBrush(ThemeBrushes.SurfaceAlt);
            WindowStyler.Apply(this);
            base.Width = 520.0;
            // The width is fixed and the height follows the content; the window cannot be resized.
            base.SizeToContent = SizeToContent.Height;
            base.ResizeMode = ResizeMode.NoResize;
            base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            base.ShowInTaskbar = false;
            var root = new StackPanel
            {
                Margin = new Thickness(16.0, 14.0, 16.0, 12.0)
            };
            root.Children.Add(new global::System.Windows.Controls.TextBlock
            {
                Text = TelraNia.Localizer.Tf("将重新生成 {0} 份审计记录的 PDF / CSV。", recordCount),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
            });
            _hidePaths.Content = TelraNia.Localizer.T("审计报告隐去路径（只留文件名与末级目录）");
            _hidePaths.IsChecked = hidePaths;
            _hidePaths.Margin = new Thickness(0.0, 0.0, 0.0, 10.0);
            root.Children.Add(_hidePaths);
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var generateButton = ButtonFactory.CreateButton(TelraNia.Localizer.T("生成"), true, false);
            generateButton.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            generateButton.Click += OnGenerateClick;
            buttons.Children.Add(generateButton);
            var cancelButton = ButtonFactory.CreateButton(TelraNia.Localizer.T("取消"), false, true);
            cancelButton.Click += OnCancelClick;
            buttons.Children.Add(cancelButton);
            root.Children.Add(buttons);
            base.Content = root;
            TelraNia.Ui.UiDialogChrome.Attach(this, null);
        }

        private void OnGenerateClick(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, and an indeterminate state reads as false.
            HidePaths = _hidePaths.IsChecked.GetValueOrDefault();
            base.DialogResult = true;
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Leaves DialogResult unset, so ShowDialog returns false.
            Close();
        }
    }
}
