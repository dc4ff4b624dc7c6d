using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PdfTools;
using TelraNia.Ui;
using TelraNia.Widgets;

namespace TelraNia
{
    /// <summary>Asks which pages of a multi-page document to export.</summary>
    public static class PageRangeDialog
    {
        /// <summary>
        /// All pages, the current one, or a range typed as "1-3,7". Returns the chosen pages
        /// (0-based, ascending), or null on cancel.
        /// </summary>
        public static List<int> ShowRangePicker(Window owner, int pageCount, int currentPage)
        {
            int cur = Math.Min(Math.Max(currentPage, 1), Math.Max(pageCount, 1));
            Window win = DialogFactory.CreateDialogWindow(owner, "选择页面范围", 380);
            var panel = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
            DialogFactory.AddPrompt(panel, Localizer.Tf("这份文档共 {0} 页，要导出哪些页？", pageCount));

            RadioButton rbAll, rbCur, rbCustom;
            var spec = new TextBox { Width = 120, Height = 24, VerticalContentAlignment = VerticalAlignment.Center, Text = cur.ToString() };
            panel.Children.Add(DialogFactory.CreateRangeOption(Localizer.T("全部页面"), null, "PageRangePick", out rbAll, null));
            panel.Children.Add(DialogFactory.CreateRangeOption(Localizer.Tf("当前页（第 {0} 页）", cur), null, "PageRangePick", out rbCur, null));
            panel.Children.Add(DialogFactory.CreateRangeOption(Localizer.T("指定页面"), Localizer.T("写法如 1-3,7"), "PageRangePick", out rbCustom, spec));
            rbAll.IsChecked = true;
            spec.GotFocus += (_, __) => rbCustom.IsChecked = true;

            var hint = new TextBlock { Foreground = ThemeBrushes.BrushDanger, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            panel.Children.Add(hint);
            Button ok, cancel;
            panel.Children.Add(DialogFactory.CreateOkCancelBar(out ok, out cancel));
            win.Content = panel;

            List<int> Chosen()
            {
                if (rbAll.IsChecked == true) return Enumerable.Range(0, Math.Max(pageCount, 0)).ToList();
                if (rbCur.IsChecked == true) return new List<int> { cur - 1 };
                var pages = PageRanges.GetPages(spec.Text ?? "", pageCount);
                return pages != null && pages.Count > 0 ? pages : null;
            }
            void Refresh()
            {
                bool bad = rbCustom.IsChecked == true && Chosen() == null;
                hint.Text = bad ? Localizer.Tf("页码写法不对，或超出了 1–{0}。", pageCount) : "";
                hint.Visibility = bad ? Visibility.Visible : Visibility.Collapsed;
                ok.IsEnabled = !bad;
            }
            rbAll.Checked += (_, __) => Refresh();
            rbCur.Checked += (_, __) => Refresh();
            rbCustom.Checked += (_, __) => Refresh();
            spec.TextChanged += (_, __) => Refresh();
            Refresh();

            List<int> result = null;
            ok.Click += (_, __) =>
            {
                result = Chosen();
                if (result == null) return;
                win.DialogResult = true;
            };
            UiDialogChrome.Attach(win);
            Localizer.Attach(win);
            return win.ShowDialog() == true ? result : null;
        }
    }
}
