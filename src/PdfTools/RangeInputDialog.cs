/*
 * Asks for page ranges in a small modal dialog with a text box and OK and Cancel buttons. OK
 * stores the trimmed text in InputText and closes with a true result. The text is not parsed or
 * checked here.
 */
using TelraNia.Ui;
using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TelraNia;
using System.IO.Compression;
namespace PdfTools
{
    internal sealed class RangeInputDialog : Window
    {
        private readonly TextBox _box;

        /// <summary>
        /// Stays null unless OK is clicked.
        /// </summary>
        public string InputText { get; private set; }

        public RangeInputDialog()
        {
            Title = Localizer.T("按范围拆分");
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = TelraNia.Widgets.ThemeBrushes.BrushSurfaceAlt;
            FontSize = 13;
            TelraNia.Widgets.WindowStyler.Apply(this);

            var panel = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
            panel.Children.Add(new TextBlock
            {
                Text = Localizer.T("每一段拆成一份文件，段与段用逗号隔开，如 1-3,4-6,7"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
            });
            _box = new TextBox { Height = 28, Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center };
            panel.Children.Add(_box);
            panel.Children.Add(DialogFactory.CreateOkCancelBar(out Button ok, out Button cancel));
            Content = panel;

            ok.Click += OnOkClick;
            // Focus moves to the box once the window is loaded, so typing can start immediately.
            Loaded += OnLoaded;
            UiDialogChrome.Attach(this);
            Localizer.Attach(this);
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            InputText = _box.Text.Trim();
            base.DialogResult = true;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _box.Focus();
        }
    }
}
