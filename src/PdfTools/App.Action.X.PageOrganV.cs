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
    /// <summary>
    /// Text prompt for split ranges. InputText is set only when OK is clicked and stays null on
    /// cancel.
    /// </summary>
    internal sealed class RangeInputDialog : Window
    {
        private readonly TextBox _box;

        public string InputText { get; private set; }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // Trimmed so surrounding whitespace never reaches the caller.
            InputText = _box.Text.Trim();
            base.DialogResult = true;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _box.Focus();
        }
    }
}
