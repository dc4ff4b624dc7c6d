/*
 * Builds a fixed-size modal window whose tabs cover update checking, offline activation, the terms
 * text, third-party licence notices and a read-only shortcut list. The constructor builds every
 * tab once, in order, and the tabs do not rebuild later. The activation tab keeps its controls in
 * fields, and `RefreshLicenseUi` redraws them from `FeatureGate.Current` after each activate or
 * clear. The notices tab reads embedded Markdown and plain-text resources and maps a Markdig
 * syntax tree onto WPF `TextBlock`, `Run` and `Grid` elements. Update settings are saved from
 * `UpdatePane` when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Extensions.Tables;
using TelraNia.Ui;
using TelraNia.Widgets;
using Licensing;
using Inline = System.Windows.Documents.Inline;
using Block = Markdig.Syntax.Block;
using TableCell = Markdig.Extensions.Tables.TableCell;

namespace TelraNia
{
    /// <summary>
    /// 版本更新、软件激活、服务条款与授权、第三方许可和快捷键合并在一个对话框的多个页签中。
    /// </summary>
    public class AboutDialog : Window
    {
        /// <summary>
        /// Kept as a field so the footer hint can follow `SelectedIndex`; index 0 must stay the
        /// update tab for that to hold.
        /// </summary>
        private readonly TabControl _tabs;
        /// <summary>
        /// The `Loaded` handler runs `CheckNow` on this pane and the `Closed` handler runs
        /// `SaveSettings` on it.
        /// </summary>
        private readonly UpdatePane _upd;

        // 激活状态与退款页（与网页版同源）
        private System.Windows.Controls.TextBox _licStatus;
        /// <summary>
        /// In normal editing this box holds the code the user types. While an activation is stored
        /// it is made read-only and shows the masked code, and `RefreshActivationButton` reads that
        /// read-only flag.
        /// </summary>
        private System.Windows.Controls.TextBox _licInput;
        /// <summary>
        /// Also used as the `NavigateUri` of the privacy hyperlink, whose visible text is this
        /// address with the scheme prefix removed.
        /// </summary>
        public const string PrivacyUrl = "https://telrania.example/privacy";
        public const string PricingUrl = "https://telrania.example/#pricing";
        /// <summary>
        /// All three buttons are built in `LicensePage`; the refresh methods null-check them
        /// because they can run before the page exists.
        /// </summary>
        private System.Windows.Controls.Button _licClearBtn, _licActBtn, _licRestoreBtn;
        /// <summary>
        /// Holds the paragraph that wraps the purchase link, so the whole line can be collapsed
        /// once a licence is present.
        /// </summary>
        private System.Windows.Controls.TextBlock _licBuyLink;
        // 激活码已生效但没能写盘时为 true：输入框保持可编辑，便于重新输入激活码
        private bool _licStoreFailed;

        // Pro 能力总数：用来算出本码未包含的项数
        private const int FeatureTotal = 11;

        // 第三方许可页的内嵌资源名
        private const string NoticesResourceZh = "THIRD-PARTY-NOTICES-zh.md";
        /// <summary>
        /// These resource names are passed straight to `GetManifestResourceStream`, so each must
        /// match the embedded manifest name exactly.
        /// </summary>
        private const string NoticesResourceEn = "THIRD-PARTY-NOTICES.en.md";
        /// <summary>
        /// Only resources whose names start with this prefix, compared ordinally, go into the full
        /// licence texts. The prefix is removed from the name before it is shown as a section
        /// heading.
        /// </summary>
        private const string LicensesResourcePrefix = "licenses/";

        /// <summary>
        /// Built once and shared. Pipe tables must be enabled, or the GFM tables in the notices
        /// would parse as plain paragraphs and `BuildTable` would never run.
        /// </summary>
        private static readonly MarkdownPipeline NoticesPipeline = new MarkdownPipelineBuilder().UsePipeTables().Build();

        /// <param name="runCheck">是否在打开时立即检查更新。</param>
        /// <param name="onInfo">检到新版时回调，供宿主在主菜单显示 NEW 提示。</param>
        public AboutDialog(bool runCheck, Action<UpdateInfo> onInfo)
        {
            // `Tf` formats a localized template, so the product name fills `{0}` in whichever
            // language is active.
            Title = Localizer.Tf("版本与版权信息 - {0}", "TelraNia");
            Background = ThemeBrushes.BrushSurfaceAlt;
            WindowStyler.Apply(this); // v6.52：title bar matches the app palette
            // The minimum sizes have no effect while `ResizeMode` is `NoResize`; the window opens
            // at 860×580.
            Width = 860; Height = 580; MinWidth = 520; MinHeight = 400;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            // Three rows: an auto-height header, a star row that gives the tab control all the
            // spare height, and an auto-height footer.
            var root = new Grid { Margin = new Thickness(16, 14, 16, 12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 头部
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 页签
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 底部关闭

            // —— 头部：产品名 + 版权 ——
            var head = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            head.Children.Add(new TextBlock
            {
                Text = "TelraNia", FontSize = 22, FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrushes.BrushText
            });
            // Chinese text uses two full-width spaces as the gap before the version and English
            // uses two ASCII spaces, so the gap keeps about the same width in each script.
            head.Children.Add(new TextBlock
            {
                Text = "© " + LegalNotices.Year + " TelraNia.example" + (Localizer.IsEnglish ? "  " : "　　") + Localizer.T("版本") + " " + CurrentVersion(),
                FontSize = 12, Margin = new Thickness(0, 2, 0, 0),
                Foreground = ThemeBrushes.BrushTextSub
            });
            Grid.SetRow(head, 0);
            root.Children.Add(head);

            // —— 页签 ——
            _tabs = new TabControl();
            // The callback is passed straight to the pane, so the pane alone decides when the host
            // hears about a newer version.
            _upd = new UpdatePane(onInfo);
            _tabs.Items.Add(new TabItem
            {
                Header = Localizer.T("版本更新"),
                Content = new ScrollViewer
                {
                    Content = _upd,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Background = Brushes.White,
                    Foreground = ThemeBrushes.BrushText,
                    FontWeight = FontWeights.Normal
                }
            });
            // `LicensePage` assigns the `_lic*` fields, so no refresh that touches them can take
            // effect before this call returns.
            _tabs.Items.Add(LicensePage()); // 激活页签（与网页版同源）
            _tabs.Items.Add(TermsPage());
            _tabs.Items.Add(BuildNoticesTab());
            _tabs.Items.Add(BuildShortcutsTab()); // 快捷键页（一处维护，其他界面只放指引）
            // Setting the index explicitly makes the footer hint's initial Visible state correct,
            // because `SelectionChanged` only fires on later switches.
            _tabs.SelectedIndex = 0;
            Grid.SetRow(_tabs, 1);
            root.Children.Add(_tabs);

            // —— 底部：「自动保存」说明 + 关闭 ——
            var foot = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var footHint = new TextBlock
            {
                Text = Localizer.T("更新设置随窗口关闭自动保存"),
                FontSize = 11, Foreground = ThemeBrushes.BrushTextSub,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Grid.SetColumn(footHint, 0);
            foot.Children.Add(footHint);
            // `IsCancel` lets Esc close the dialog, and `IsDefault` is off so Enter in the
            // activation box does not close the window.
            var btnClose = new Button
            {
                Content = Localizer.T("关闭"), Padding = new Thickness(16, 6, 16, 6), MinWidth = 64, MinHeight = 32,
                IsDefault = false, IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
            };
            btnClose.Click += (_, __) => Close();
            Grid.SetColumn(btnClose, 1);
            foot.Children.Add(btnClose);

            // 页签切换 → 「自动保存」说明仅在左首页（版本更新）显示：它只对更新设置成立。
            _tabs.SelectionChanged += (_, __) =>
                footHint.Visibility = _tabs.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;

            Grid.SetRow(foot, 2);
            root.Children.Add(foot);

            Content = root;
            // The check runs only after the window has loaded, so `UpdatePane` reports into a live
            // visual tree. When `runCheck` is false the user must start the check by hand.
            Loaded += (_, __) => { if (runCheck) _upd.CheckNow(); };
            // Settings are written on every close, including Esc and the title-bar button, which
            // is what the footer hint promises.
            Closed += (_, __) => _upd.SaveSettings(); // 关闭即持久化
            TelraNia.Ui.UiDialogChrome.Attach(this);
        }

        public static void ShowFor(Window owner, bool runCheck = false, Action<UpdateInfo> onInfo = null)
        {
            // `Owner` is set before `ShowDialog` so that `CenterOwner` has a window to centre on
            // and the dialog stays modal to it.
            var dlg = new AboutDialog(runCheck, onInfo) { Owner = owner };
            Localizer.Attach(dlg);
            dlg.ShowDialog();
        }

        // ============================================================
        // 快捷键页（只读列表；用文字描述，不伪装成可编辑的输入框）
        // ============================================================
        private static TabItem BuildShortcutsTab()
        {
            // Each entry is one row: the keys are drawn as separate key caps and the description
            // is a localization key. The first 13 entries, up to Esc, go in the left column and
            // the other 13 in the right, so adding an entry above the split moves the last left
            // entry into the right column.
            var sections = new[]
            {
                (new[] { "Ctrl+O" }, "打开文件"),
                (new[] { "Ctrl+S" }, "保存"),
                (new[] { "Ctrl+P" }, "打印"),
                (new[] { "Ctrl+Z" }, "撤销"),
                (new[] { "Ctrl+Y" }, "重做"),
                (new[] { "Ctrl+C" }, "复制对象 / 选区文本"),
                (new[] { "Ctrl+V" }, "粘贴（图片或对象）"),
                (new[] { "Ctrl+A" }, "全选：标注档选当前页全部对象 / 阅读档选文字层"),
                (new[] { "Del" }, "删除选中对象（锁定项自动跳过）"),
                (new[] { "Ctrl+F" }, "搜索"),
                (new[] { "Ctrl+Shift+C" }, "识别并复制文字（OCR 截屏）"),
                (new[] { "Enter" }, "结束绘制 / 原地改 PDF 文字"),
                (new[] { "Esc" }, "分层取消（绘制>选区>选中>阅读）"),
                (new[] { "Ctrl+0" }, "适合窗口（流式阅读态：回到 100%）"),
                (new[] { "Ctrl+1" }, "实际大小 100%（流式阅读态：回到 100%）"),
                (new[] { "Ctrl+5" }, "细线显示开关（1px 发丝线 + 像素吸附）"),
                (new[] { "Ctrl", "+" }, "放大"),
                (new[] { "Ctrl", "-" }, "缩小"),
                (new[] { "PageUp", "PageDown" }, "上一页 / 下一页"),
                (new[] { "↑", "↓", "←", "→" }, "对象微调 1px"),
                (new[] { "Shift", "↑", "↓", "←", "→" }, "对象粗调 10px"),
                (new[] { "Shift" }, "按住临时关闭磁性吸附"),
                (new[] { "Alt" }, "按住锁定线段方向"),
                (new[] { "Ctrl+Shift+M" }, "内存 / 渲染诊断浮层"),
                (new[] { "Ctrl+Shift+G" }, "压缩式大对象堆回收"),
                (new[] { "F2", "Insert", "Del" }, "大纲面板：重命名 / 新增子项 / 删除（面板局部键）"),
            };
            // 两栏布局：左「文件与编辑」前 13 项，右「视图与其他」其余各项，同屏可读。
            var split = new Grid { Margin = new Thickness(4, 2, 4, 2) };
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // `Take(13)`/`Skip(13)` split by position only, so the column titles stay correct only
            // while the array order keeps file and edit keys first.
            var leftGrid = BuildShortcutGrid(Localizer.T("文件与编辑"), sections.Take(13).ToArray());
            Grid.SetColumn(leftGrid, 0);
            split.Children.Add(leftGrid);
            var rightGrid = BuildShortcutGrid(Localizer.T("视图与其他"), sections.Skip(13).ToArray());
            rightGrid.Margin = new Thickness(28, 0, 0, 0);
            Grid.SetColumn(rightGrid, 1);
            split.Children.Add(rightGrid);

            var sv = new ScrollViewer
            {
                Content = split,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(12, 10, 8, 10)
            };
            var tab = new TabItem { Header = Localizer.T("快捷键"), Content = sv };
            return tab;
        }

        /// <summary>
        /// Builds a two-column grid: a 152-px key column and a star-width description column. Row 0
        /// is the section title spanning both columns, and each tuple adds an auto-height row
        /// starting at 1.
        /// </summary>
        private static Grid BuildShortcutGrid(string sectionTitle,
            (string[] Keys, string Desc)[] sections)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(152) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var hdr = new TextBlock
            {
                Text = sectionTitle, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrushes.BrushText, Margin = new Thickness(0, 0, 0, 4)
            };
            Grid.SetRow(hdr, 0); Grid.SetColumn(hdr, 0); Grid.SetColumnSpan(hdr, 2);
            grid.Children.Add(hdr);

            int row = 1;
            foreach (var (keys, desc) in sections)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var keyPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 3),
                    HorizontalAlignment = HorizontalAlignment.Left // 固定列宽内靠左对齐，不左右拉伸
                };
                foreach (var k in keys)
                {
                    // Each key string becomes its own bordered Consolas cap. For example,
                    // ("Shift", "↑", "↓", "←", "→") gives five caps side by side, each with a 4-px
                    // right margin.
                    keyPanel.Children.Add(new Border
                    {
                        Background = ThemeBrushes.BrushSurfaceAlt,
                        BorderBrush = ThemeBrushes.BrushBorderStrong,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(6, 2, 6, 2),
                        Margin = new Thickness(0, 0, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = k,
                            FontFamily = new FontFamily("Consolas"),
                            FontSize = 12,
                            Foreground = ThemeBrushes.BrushText
                        }
                    });
                }
                Grid.SetRow(keyPanel, row); Grid.SetColumn(keyPanel, 0);
                grid.Children.Add(keyPanel);

                // Descriptions pass through `Localizer.T` only at display time, so the array holds
                // the Chinese source keys.
                var desText = new TextBlock
                {
                    Text = Localizer.T(desc), FontSize = 12,
                    Foreground = ThemeBrushes.BrushTextMid,
                    Margin = new Thickness(0, 3, 0, 3),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(desText, row); Grid.SetColumn(desText, 1);
                grid.Children.Add(desText);
                row++;
            }
            return grid;
        }

        // ============================================================
        // 服务条款与授权页（EULA）—— 与网页版同源
        // ============================================================
        private TabItem TermsPage()
        {
            // The text is split so the font-report button can sit inside the font notice, just
            // before its item 5. The search for "\r\n5. " starts at the notice heading, so an
            // earlier "5." section in the terms is skipped.
            string all = TermsText();
            string head = Localizer.T("附：关于嵌入 Windows 自带字体及其他字体的特别声明（重要）");
            int headIdx = all.IndexOf(head, StringComparison.Ordinal);
            // If the heading is missing, `headIdx` is -1 and `tailStart` stays -1. `part1` is then
            // the whole text and `part2` is empty, so the button appears after all of it.
            int tailStart = headIdx < 0 ? -1 : all.IndexOf("\r\n5. ", headIdx, StringComparison.Ordinal);
            string part1 = tailStart > 0 ? all.Substring(0, tailStart) : all;
            string part2 = tailStart > 0 ? all.Substring(tailStart) : "";
            // Two separate read-only boxes with the button between them lets the text read as one
            // continuous page inside the single outer ScrollViewer.
            var tb1 = LegalTextBox(part1);
            var tb2 = LegalTextBox(part2);
            var btnOpen = new Button
            {
                Content = Localizer.T("打开本机字体检测报告"), Padding = new Thickness(16, 6, 16, 6), MinWidth = 64, MinHeight = 32,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(10, 8, 0, 8)
            };
            btnOpen.Click += (_, __) => OpenFontReport();
            var sp = new StackPanel();
            sp.Children.Add(tb1);
            sp.Children.Add(btnOpen);
            sp.Children.Add(tb2);
            return new TabItem
            {
                Header = Localizer.T("服务条款与授权"),
                Content = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = Brushes.White }
            };
        }
        /// <summary>
        /// Scrolling is disabled inside the box so it grows to its full text height and leaves
        /// scrolling to the enclosing ScrollViewer. Being a read-only TextBox rather than a
        /// TextBlock keeps the text selectable and copyable.
        /// </summary>
        private static System.Windows.Controls.TextBox LegalTextBox(string text)
        {
            return new System.Windows.Controls.TextBox
            {
                Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                FontSize = 13, Padding = new Thickness(10, 8, 10, 8), BorderThickness = new Thickness(0),
                Background = Brushes.White
            };
        }
        private void OpenFontReport()
        {
            var win = new Window
            {
                Title = Localizer.T("本机字体检测报告"), Width = 760, Height = 560,
                MinWidth = 520, MinHeight = 380, ResizeMode = ResizeMode.CanResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false, Background = ThemeBrushes.BrushSurfaceAlt, Owner = this
            };
            WindowStyler.Apply(win);
            // Only this box turns its own scroll bar back on, because here it sits in a
            // star-height grid row instead of a ScrollViewer.
            var tb = LegalTextBox(Localizer.T("正在检测…"));
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            var btn = new Button
            {
                Content = Localizer.T("关闭"), Padding = new Thickness(16, 6, 16, 6), MinWidth = 64, MinHeight = 32,
                IsDefault = false, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right
            };
            btn.Click += (_, __) => win.Close();

            var g = new Grid { Margin = new Thickness(16, 12, 16, 12) };
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(tb, 0); g.Children.Add(tb);
            Grid.SetRow(btn, 1); g.Children.Add(btn);
            win.Content = g;
            // The report is built on `Loaded`, on the UI thread, rather than in the constructor.
            // Any exception becomes the box text, so a failed check still leaves a window the user
            // can close.
            win.Loaded += (_, __) =>
            {
                try { tb.Text = SystemFontResolver.BuildEmbeddingReport(); }
                catch (Exception ex) { tb.Text = Localizer.Tf("字体检测失败：{0}", ex.Message); }
            };
            UiDialogChrome.Attach(win);
            win.ShowDialog();
        }

        private void OpenPrivacy()
        {
            try
            {
                // `UseShellExecute = true` is needed for a URL to open in the default browser.
                // Without it, `Process.Start` treats the string as an executable path.
                Process.Start(new ProcessStartInfo(PrivacyUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // On failure the user gets the error text and is told to copy the address by hand;
                // nothing is rethrown.
                UiMessageBox.Show(this,
                    Localizer.Tf("打不开那个网址：{0}", ex.Message) + "\n" + Localizer.T("可以把官网地址手动复制到浏览器里。"),
                    Localizer.T("隐私说明"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OpenPricing()
        {
            try
            {
                // Same shell-execute launch as `OpenPrivacy`; only the URL and the title of the
                // failure box differ.
                Process.Start(new ProcessStartInfo(PricingUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this,
                    Localizer.Tf("打不开那个网址：{0}", ex.Message) + "\n" + Localizer.T("可以把官网地址手动复制到浏览器里。"),
                    Localizer.T("专业版说明"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 「软件激活」页签：当前许可状态、激活码输入、清除、购买与隐私入口（与网页版同源）。
        /// </summary>
        private System.Windows.Controls.TabItem LicensePage()
        {
            // Everything here is built once; the status text, input lock, button states and
            // buy-link visibility are set afterwards by `RefreshLicenseUi`.
            var sp = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };

            // 标题行 = 「激活状态」+ 右侧常驻「操作提示」按钮
            var titleRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var statusHeading = new TextBlock
            {
                Text = Localizer.T("激活状态"), FontSize = 14, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Foreground = ThemeBrushes.BrushText
            };
            Grid.SetColumn(statusHeading, 0);
            titleRow.Children.Add(statusHeading);
            // The help popup text is the hint lines joined with "\n", one line per hint.
            var btnTips = HelpButtonFactory.CreateHelpButton(this, Localizer.T("操作提示"), string.Join("\n", LicenseHintsText()));
            btnTips.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(btnTips, 1);
            titleRow.Children.Add(btnTips);
            sp.Children.Add(titleRow);
            // Read-only but still a TextBox, so the licence holder's name and email can be
            // selected and copied.
            _licStatus = new System.Windows.Controls.TextBox
            {
                IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                BorderThickness = new Thickness(1), BorderBrush = ThemeBrushes.BrushBorder,
                FontSize = 13, Padding = new Thickness(10, 8, 10, 8), MinHeight = 92,
                Background = Brushes.White
            };
            sp.Children.Add(_licStatus);

            sp.Children.Add(new TextBlock
            {
                Text = Localizer.T("激活码"), FontSize = 13, Margin = new Thickness(0, 12, 0, 4),
                Foreground = ThemeBrushes.BrushText
            });
            _licInput = new System.Windows.Controls.TextBox
            {
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas, Courier New"), FontSize = 12,
                Padding = new Thickness(10, 8, 10, 8), MinHeight = 60,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderThickness = new Thickness(1), BorderBrush = ThemeBrushes.BrushBorderStrong
            };
            sp.Children.Add(_licInput);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            _licActBtn = new Button { Content = Localizer.T("激活"), Padding = new Thickness(16, 6, 16, 6), MinWidth = 64, Height = 32 };
            _licActBtn.Click += (_, __) => DoActivate();
            // The initial `IsEnabled` is overwritten by the `RefreshLicenseUi` call at the end of
            // this method, which applies the same `FeatureGate.Current != null` rule.
            _licClearBtn = new Button
            {
                Content = Localizer.T("清除激活"), MinWidth = 64, Height = 32,
                Margin = new Thickness(8, 0, 0, 0), IsEnabled = FeatureGate.Current != null
            };
            _licClearBtn.Click += (_, __) => ClearActivation();
            _licRestoreBtn = new Button
            {
                Content = Localizer.T("重置弹窗提示"), MinWidth = 64, Height = 32,
                Margin = new Thickness(8, 0, 0, 0), ToolTip = Localizer.T("把勾过「不再提示」的提示全部恢复")
            };
            _licRestoreBtn.Click += (_, __) => RestoreSuppressions();
            buttons.Children.Add(_licActBtn);
            buttons.Children.Add(_licClearBtn);
            buttons.Children.Add(_licRestoreBtn);
            sp.Children.Add(buttons);

            // This handler is attached only after `_licActBtn` exists. It also fires when
            // `RefreshLicenseUi` writes the masked code, which disables the button again.
            _licInput.TextChanged += (_, __) => RefreshActivationButton();

            // 购买入口 + 离线许可声明 + 隐私说明外链
            var buyLink = new TextBlock
            {
                Margin = new Thickness(0, 10, 0, 0), FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrushes.BrushTextSub
            };
            // `NavigateUri` has to be set for the Hyperlink to raise `RequestNavigate`; the
            // handler then opens the page itself through `OpenPricing`.
            var lnkBuy = new System.Windows.Documents.Hyperlink
            {
                NavigateUri = new Uri(PricingUrl)
            };
            lnkBuy.Inlines.Add(Localizer.T("还没有激活码？查看 Pro 与早鸟名单（telrania.com/#pricing）→"));
            lnkBuy.RequestNavigate += (_, __) => OpenPricing();
            buyLink.Inlines.Add(lnkBuy);
            sp.Children.Add(buyLink);
            _licBuyLink = buyLink;
            sp.Children.Add(new TextBlock
            {
                Text = Localizer.T("单份许可供个人在最多 3 台自用设备上使用；换机或重装系统后重新输入原激活码即可。"),
                TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 6, 0, 0),
                Foreground = ThemeBrushes.BrushTextSub
            });
            var privacyLink = new TextBlock
            {
                Margin = new Thickness(0, 4, 0, 0), FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrushes.BrushTextSub
            };
            var lnkPrivacy = new System.Windows.Documents.Hyperlink { NavigateUri = new Uri(PrivacyUrl) };
            lnkPrivacy.Inlines.Add(PrivacyUrl.Replace("https://", ""));
            lnkPrivacy.RequestNavigate += (_, __) => OpenPrivacy();
            privacyLink.Inlines.Add(lnkPrivacy);
            sp.Children.Add(new TextBlock
            {
                Text = Localizer.T("激活状态只保存在本机，本软件不会联网、不会上传任何激活信息。"),
                TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 6, 0, 0),
                Foreground = ThemeBrushes.BrushTextSub
            });
            sp.Children.Add(privacyLink);

            // This first refresh fills the status box and sets every button from the licence state
            // at the moment the dialog opens.
            RefreshLicenseUi();
            return new TabItem
            {
                Header = Localizer.T("软件激活"),
                Content = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = Brushes.White }
            };
        }

        /// <summary>
        /// The view is rebuilt only from `FeatureGate.Current`, `FeatureGate.FeatureBits` and
        /// `_licStoreFailed`, so it is always called after any of them changes.
        /// </summary>
        private void RefreshLicenseUi()
        {
            // Guards against calls made before `LicensePage` has created the status box.
            if (_licStatus == null) return;
            var lic = FeatureGate.Current;
            if (lic == null)
            {
                _licStatus.Text = Localizer.T("未激活");
            }
            else
            {
                // 有许可但没有任何功能位时，不声称「已激活」全部能力，而是明确告知功能未启用。
                bool unlocked = FeatureGate.FeatureBits != 0;
                _licStatus.Text = Localizer.T(unlocked ? "已激活" : "已激活（功能未启用）")
                    + "\r\n" + Localizer.Tf("姓名：{0}", lic.Name)
                    + "\r\n" + Localizer.Tf("邮箱：{0}", lic.Email)
                    + "\r\n" + Localizer.Tf("签发日期：{0}", lic.DateDisplay)
                    + "\r\n" + (unlocked
                        ? Localizer.Tf("包含功能：{0}", FeatureList(lic)) + ProSummaryLine(lic)
                        : Localizer.T("本机 Pro 功能当前未启用：请重启软件后再试；仍然如此请联系客服。"));
            }
            if (_licInput != null)
            {
                // True when a licence is loaded and was stored. The box is then locked and shows
                // only the masked code, so the real code never reappears in the UI. After a failed
                // store the box stays editable for re-entry.
                bool clearedNonEmpty = lic != null && !_licStoreFailed;
                // `IsReadOnly` is set before `Text` so the `TextChanged` handler already sees the
                // locked state and disables the activate button.
                _licInput.IsReadOnly = clearedNonEmpty;
                if (clearedNonEmpty) _licInput.Text = FeatureGate.MaskCode(lic.Code);
            }
            if (_licClearBtn != null) _licClearBtn.IsEnabled = lic != null;
            // v6.43：「还没有激活码？」购买入口只在未激活时提示（已激活就没必要再看到购买引导）
            if (_licBuyLink != null) _licBuyLink.Visibility = lic == null ? Visibility.Visible : Visibility.Collapsed;
            // Re-evaluated last because the lines above may have changed both the read-only flag
            // and the text.
            RefreshActivationButton();
        }

        /// <summary>「激活」按钮在输入框未被锁定显示掩码、且输入有内容时可点
        /// （防止用户把掩码误当作原码再次提交）。</summary>
        private void RefreshActivationButton()
        {
            if (_licActBtn == null) return;
            // A null input box counts as not masked, but `nonEmpty` is then false, so the button
            // stays disabled either way.
            bool notMasked = _licInput == null || !_licInput.IsReadOnly;
            // Emptiness is tested after `NormalizeCode`, so input that normalizes to nothing, such
            // as whitespace, keeps the button disabled.
            bool nonEmpty = _licInput != null && FeatureGate.NormalizeCode(_licInput.Text).Length > 0;
            _licActBtn.IsEnabled = notMasked && nonEmpty;
        }

        /// <summary>
        /// The Chinese list separator "、" is used unless the UI is English. With no granted
        /// features the text is the localized word for none.
        /// </summary>
        private static string FeatureList(FeatureGate.Entitlement lic)
        {
            var names = GrantedFeatureNames(lic);
            return names.Count == 0 ? Localizer.T("无") : string.Join(Localizer.IsEnglish ? ", " : "、", names);
        }

        /// <summary>「激活状态」里直接列出本码解锁了哪些 Pro 能力。</summary>
        private static System.Collections.Generic.List<string> GrantedFeatureNames(FeatureGate.Entitlement lic)
        {
            // Eleven bit tests, one per feature bit from 1 to 1024. Names are added in display
            // order, not bit order, and the count of this list is what `ProSummaryLine` subtracts
            // from `FeatureTotal`.
            var names = new System.Collections.Generic.List<string>();
            if (lic.Has(2)) names.Add(Localizer.T("大图拭除（像素上限 4000 万）"));
            if (lic.Has(8)) names.Add(Localizer.T("模板库"));
            if (lic.Has(16)) names.Add(Localizer.T("DXF 写回增强"));
            if (lic.Has(4)) names.Add(Localizer.T("批处理"));
            if (lic.Has(64)) names.Add(Localizer.T("工程量汇总"));
            if (lic.Has(128)) names.Add(Localizer.T("报告自定义"));
            if (lic.Has(32)) names.Add(Localizer.T("水印（半透明规格输出）"));
            if (lic.Has(512)) names.Add(Localizer.T("PDF 文本导出（TXT / Markdown）"));
            if (lic.Has(256)) names.Add(Localizer.T("批注烘焙（防篡改）"));
            if (lic.Has(1)) names.Add(Localizer.T("Markdown 批注版式 / 批量互转（含公式）"));
            if (lic.Has(1024)) names.Add(Localizer.T("分色叠图（对比看片第四档）"));
            return names;
        }

        /// <summary>本码未包含的 Pro 功能数的提示行；全部包含时为空。</summary>
        private static string ProSummaryLine(FeatureGate.Entitlement lic)
        {
            // For example, a code granting only bits 2 and 8 yields 2 names, so missing = 11 − 2 =
            // 9 and the line offers 9 more features. A full code yields 0 and an empty string.
            int missing = FeatureTotal - GrantedFeatureNames(lic).Count;
            if (missing <= 0) return "";
            return "\r\n" + Localizer.Tf("本版本另有 {0} 项 Pro 功能不在此码内，联系我们可免费换发包含该功能的新激活码", missing);
        }

        /// <summary>「操作提示」弹窗正文逐行。</summary>
        private static string[] LicenseHintsText()
            => new[]
            {
                Localizer.T("激活状态只保存在本机，本软件不会联网、不会上传任何激活信息。"),
                Localizer.T("换电脑或重装系统后需要重新输入激活码；之前买过的激活码仍旧可用。"),
                Localizer.T("激活码里的姓名会作为图章的默认署名。"),
                Localizer.T("免费档已包含比对、拭除、工程标注与导出；Pro 档放宽其中几项的规格并另加能力，具体解锁了哪几项以本机「激活状态」里的「包含功能」一行为准。"),
                Localizer.T("激活码在本机不以明码保存：已激活时输入栏只显示掩码（末 6 位供核对），要换码请先「清除激活」。"),
                Localizer.T("按《服务条款与授权》，单份 Pro 许可供个人在最多 3 台设备上使用；退款与满意度保障见 telrania.com/refund。"),
            };

        private void DoActivate()
        {
            string? reason;
            // `TryActivate` reports two things. A null licence means the code was rejected and
            // `reason` explains why. A non-null licence with a non-null `reason` means it took
            // effect in memory but could not be written to disk.
            var lic = FeatureGate.TryActivate(_licInput?.Text ?? "", out reason);
            if (lic == null)
            {
                // If `TryActivate` gives no reason, a generic invalid-code message is shown
                // instead.
                UiMessageBox.Show(this, Localizer.T(string.IsNullOrEmpty(reason) ? "这不是一个有效的激活码" : reason), Localizer.T("激活失败"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // This must be set before `RefreshLicenseUi`. Otherwise the refresh would lock the
            // input and show the mask, leaving the user no way to re-enter the code after fixing
            // the settings directory.
            _licStoreFailed = reason != null;
            // Clearing the box after a failed store means the refresh leaves it empty and
            // editable. The activate button then stays disabled until the code is typed again.
            if (_licInput != null && _licStoreFailed) { _licInput.Text = ""; _licInput.Focus(); }
            RefreshLicenseUi();
            if (reason != null)
            {
                UiMessageBox.Show(this,
                    Localizer.T("激活码本次已经生效，但没能写进本机的设置文件，重启后会回到未激活状态。") + "\n"
                    + Localizer.Tf("失败原因：{0}", DescribeStoreError("", reason)) + "\n"
                    + Localizer.T("确认设置文件所在目录可以写入之后，重新输入这一串激活码即可。") + "\n"
                    + Localizer.Tf("姓名：{0}", lic.Name) + "\n" + Localizer.Tf("邮箱：{0}", lic.Email),
                    Localizer.T("没能记住"), MessageBoxButton.OK, MessageBoxImage.Warning);
                // Focus is set again after the modal box closes so the user can paste the code
                // straight back in.
                if (_licInput != null) _licInput.Focus();
                return;
            }
            UiMessageBox.Show(this,
                Localizer.T("激活成功。") + "\n" + Localizer.Tf("姓名：{0}", lic.Name) + "\n" + Localizer.Tf("邮箱：{0}", lic.Email),
                Localizer.T("激活成功"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void RestoreSuppressions()
        {
            // Anything but Yes, including closing the prompt, returns before any suppression is
            // touched.
            if (UiMessageBox.Show(this, Localizer.T("要把所有勾过「不再提示」的提示恢复吗？以后这些提示会重新弹出。"),
                Localizer.T("重置弹窗提示"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The failure message says nothing was changed, and the count is only reported when
            // `failure` is null. Zero with no failure gets its own "nothing to restore" message.
            int n = UiMessageBox.ResetAllSuppressions(out string? failure);
            if (failure != null)
            {
                UiMessageBox.Show(this,
                    Localizer.T("提示没能恢复，什么也没有改。") + "\n" + Localizer.Tf("失败原因：{0}", DescribeStoreError("", failure)),
                    Localizer.T("重置弹窗提示"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            UiMessageBox.Show(this,
                n > 0 ? Localizer.Tf("已恢复 {0} 条提示。", n) : Localizer.T("没有被关掉的提示，什么也没改。"),
                Localizer.T("重置弹窗提示"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ClearActivation()
        {
            // Returns at once when no licence is loaded, so the confirmation prompt never appears
            // for an already-inactive state.
            if (FeatureGate.Current == null) return;
            if (UiMessageBox.Show(this, Localizer.T("确定清除本机的激活状态吗？重新输入同一串激活码即可恢复。"),
                Localizer.T("清除激活"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // v6.74：真的清掉了再清界面 —— 盘上没清掉、清的不是这一串码、或设置文件坏了，
            // 都不能让界面显示「未激活」。
            bool ok = FeatureGate.Clear(out string? failure);
            _licStoreFailed = false; // 清除后不应保持「本次未能保存」旧态
            // The input is emptied even when nothing was cleared. `RefreshLicenseUi` then puts the
            // masked current code back if a licence is still loaded.
            if (_licInput != null) _licInput.Text = "";
            RefreshLicenseUi();
            // This exact Chinese reason string is the signal that the stored activation now
            // belongs to a different code. It is told apart from write failures by ordinal string
            // equality, so the text must match `FeatureGate`'s wording character for character.
            if (!ok && failure == "盘上的激活已换成另一串激活码，本次没有清除")
            {
                UiMessageBox.Show(this,
                    Localizer.T("盘上的激活已经换成另一串码，本次没有清除。请核对当前显示的激活信息后，再点一次「清除激活」。"),
                    Localizer.T("激活状态已变化"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Any other reason is reported as cleared in this session but not written to disk.
            // When `failure` is null no message is shown.
            if (failure != null)
            {
                UiMessageBox.Show(this,
                    Localizer.T("本机的激活状态已经清除，但没能写进设置文件，重启后可能仍是激活状态。") + "\n"
                    + Localizer.Tf("失败原因：{0}", DescribeStoreError("", failure)),
                    Localizer.T("没能记住"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // 把写盘失败原因记到日志，并转成用户能看懂的说明
        private static string DescribeStoreError(string rawPath, string reason)
        {
            // An empty reason returns an empty string without writing a log line.
            if (string.IsNullOrEmpty(reason)) return "";
            // The raw reason is always logged, with `rawPath` as its prefix; every call here
            // passes an empty path.
            App.TryWriteLogLine(rawPath + reason);
            // Reasons that exist as localization keys are shown translated. Any other text, such
            // as a raw exception message, is replaced by a generic explanation that points to the
            // log.
            return Localizer.Has(reason) ? Localizer.T(reason)
                : Localizer.T("设置文件没能写入：目录可能不可写、磁盘已满或文件被其他程序占用；详细原因已记录到 error.log。");
        }

        /// <summary>当前版本显示；版本号为空时回退到程序集版本。</summary>
        private static string CurrentVersion()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace("1.0.4")) return AppVersion.Display;
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                // A version whose major and minor are 0 and whose build is 0 or undefined (-1)
                // counts as unset and falls through to the dash.
                if (v != null && !(v.Major == 0 && v.Minor == 0 && v.Build <= 0))
                    return "v" + v;
            }
            catch { /* 失败就用默认值 */ }
            return "—";
        }

        // ============================================================
        // 服务条款正文
        // ============================================================
        private static string TermsText()
        {
            // Chinese UI shows the stored terms text as it is. English assembles the same sections
            // from localized pieces, ending with the font notice that `TermsPage` splits on.
            if (!Localizer.IsEnglish) return LegalNotices.Terms;
            return Localizer.Tf("{0} © {1} {2}。保留所有权利。", "TelraNia", LegalNotices.Year, "TelraNia.example") + "\r\n\r\n"
                + Localizer.T("一、版权与授权") + "\r\n"
                + CopyrightSection()
                + Localizer.T("二、服务条款与授权（与网页版同源）") + "\r\n"
                + Localizer.T("本窗口文字摘自 telrania.com《服务条款与授权》（生效日期：2026-11-14）；如有出入，以网页版最新文本为准：https://telrania.com/terms") + "\r\n\r\n"
                + EulaSection()
                + Localizer.T("三、商标声明") + "\r\n"
                + Localizer.T("4. 商标：Windows、Segoe、Microsoft YaHei 等是 Microsoft Corporation 的商标或注册商标；PDF、Adobe 等是 Adobe Inc. 的商标或注册商标。本软件与上述公司没有关联，也未获得其认可或授权，文中提及仅为客观描述兼容性或所用技术。") + "\r\n"
                + FontEmbeddingNotice();
        }

        private static string CopyrightSection()
        {
            return Localizer.Tf("1. 本软件（含程序、界面设计、图标、文档及随附资料）受著作权法及相关国际条约保护，其著作权及其他知识产权归 {0} 所有，另有明确标注的第三方组件除外（见\"第三方许可\"页）。", "TelraNia.example") + "\r\n\r\n"
                + Localizer.T("2. 除适用法律明确允许或另有书面许可外，未经许可不得复制、出租、出借、转售、再分发本软件，不得修改、反向工程、反编译或反汇编本软件，不得移除或更改本软件中的版权标识。") + "\r\n\r\n"
                + Localizer.T("3. 您购买或获得的是本软件的使用许可，而不是本软件的所有权。具体授权范围、授权期限、使用设备数量等以网页版《服务条款与授权》（EULA，https://telrania.com/terms）为准；本页内容与网页版不一致时，以网页版为准。") + "\r\n\r\n"
                + Localizer.Tf("联系方式：{0}", "support@telrania.example") + "\r\n\r\n";
        }

        private static string EulaSection()
        {
            return Localizer.T("1. 接受条款") + "\r\n"
                + Localizer.T("下载、安装、使用 TelraNia 软件，或使用 telrania.com 网站，即表示你已阅读并同意本条款。若不同意，请不要使用。") + "\r\n\r\n"
                + Localizer.T("2. 免费版许可") + "\r\n"
                + Localizer.T("分层授权模型：官方功能矩阵（见官网「免费功能清单」）中标注为免费的能力——文档差异比对、矢量拭除（像素改写 ≤1200 万）、工程尺寸 / 角度 / 面积标注与折线测量、PDF 原生对象编辑、点数标记、单文件打印用裁剪、本机上一版快照对比（仅记录本软件内的保存）、对比后一键聚成修订云线与导出变更清单（复用对比引擎，不写回原件）等——按本条永久免费授权：个人使用与工作场景（包括在商业项目中正常使用本软件处理你的文件）均可。") + "\r\n"
                + Localizer.T("免费层无期限、无水印、无页数限制、无需注册、无使用次数计数。") + "\r\n"
                + Localizer.T("发布日承诺：发布日免费开放的功能与上限，之后只增不减，不收回另卖。这里的「发布日」指付费购买通道（checkout）首次开通之日。") + "\r\n\r\n"
                + Localizer.T("3. 专业版许可（功能已全量就绪；购买通道开启时以购买页为准）") + "\r\n"
                + Localizer.T("十一项进阶能力——批处理与 CLI（含批量打印用裁剪；单文件打印用裁剪免费）、大图拭除上限放宽（4000 万像素）、应用内模板库、DXF 写回增强、水印 / 半透明规格输出、工程量汇总（算量清单）、差异报告封面自定义、批注烘焙防篡改、PDF 文本导出、Markdown 批注版式与批量互转、分色叠图——需有效的离线激活码解锁；激活码按姓名 / 邮箱签发、本地验签、不联网。") + "\r\n"
                + Localizer.T("买断制、不订阅、许可无到期日。") + "\r\n"
                + Localizer.T("单份许可供个人在最多 3 台设备上使用。") + "\r\n"
                + Localizer.T("退款：自购买之日起 14 个自然日内，若软件未能在你的实际工作流或 CAD 环境中达到预期，可联系 billing@telrania.com 申请全额退款（详见 https://telrania.com/refund）；欧盟 / 英国等地区的法定撤回权优先适用。") + "\r\n"
                + Localizer.T("退款获准后，请自行停用并删除对应的激活码：激活码离线验签、无法远程吊销，退款后该码即不再代表有效许可，不得继续使用、分享或转售（签发账册中会把该码标记为已退款）。") + "\r\n"
                + Localizer.T("不得分享、转售、出租激活码或许可；团队或多设备并行使用请与我们联系商洽（support@telrania.com），席位档的开放时间以购买页为准。") + "\r\n\r\n"
                + Localizer.T("4. 使用限制") + "\r\n"
                + Localizer.T("禁止对软件进行逆向工程、反编译、破解，或绕过、干扰许可验证机制；禁止移除版权标识。") + "\r\n"
                + Localizer.T("禁止将软件用于任何违法用途。") + "\r\n"
                + Localizer.T("说明：出于安全检查目的对软件的外部行为（例如「是否联网」）进行独立验证，不在限制之列 —— 我们欢迎你验证「零联网」的承诺。") + "\r\n\r\n"
                + Localizer.T("5. 按「现状」提供（AS-IS）") + "\r\n"
                + Localizer.T("软件按「现状」与「现有」基础提供，不附任何明示或默示的担保，包括对适销性、特定用途适用性与不侵权的担保。我们不保证软件不中断、无错误，也不保证它适合你的每一项具体工作。") + "\r\n"
                + Localizer.T("工程终审责任声明：本软件仅作为辅助查看、比对与绘图工具。使用者（工程技术人员）须对经本软件处理后的所有工程数据、尺寸精度、比对差异及脱敏彻底性承担独立的专业复核与最终确认责任，因使用本软件导致的任何工程失误或施工返工，开发者不承担连带责任。") + "\r\n\r\n"
                + Localizer.T("6. 责任限制") + "\r\n"
                + Localizer.T("在法律允许的最大范围内，我们对间接损失、附带损失、数据或利润损失不承担责任；我们对你的累计责任以你过去 12 个月实际支付的金额为上限（免费使用时即为 0 元）。本条款不削减依法不可排除的消费者权利。") + "\r\n\r\n"
                + Localizer.T("7. 你的文件，你来备份") + "\r\n"
                + Localizer.T("软件提供撤销 / 重做，但任何编辑工具都可能出错。对重要文件保留原件、在副本上操作，既是工程惯例，也是你自己的责任。") + "\r\n\r\n"
                + Localizer.T("8. 更新与版本") + "\r\n"
                + Localizer.T("许可不设到期日。未来新版本何时发布、是否单独收费，我们会在发布前像今天一样写清楚 —— 不会悄悄改变已经给出的承诺。v1.x 的功能更新随安装包免费分发；若更大的版本跨越单独收费，同样会提前写清楚。") + "\r\n\r\n"
                + Localizer.T("9. 终止") + "\r\n"
                + Localizer.T("若你严重违反第 4 节（如破解、绕过许可验证），许可自动终止且不予退款。") + "\r\n\r\n"
                + Localizer.T("10. 法律适用与争议") + "\r\n"
                + Localizer.T("本条款的解释、效力及争议解决适用中华人民共和国法律（不含其冲突法规范）；与本软件相关的任何争议，提交软件发布者所在地有管辖权的人民法院裁决。") + "\r\n"
                + Localizer.T("你所在司法辖区的消费者强制保护规定（如欧盟 / 英国的法定撤回权）优先适用；争议先友好协商，再走法定途径。") + "\r\n\r\n"
                + Localizer.T("11. 变更与联系") + "\r\n"
                + Localizer.Tf("许可方身份与支付代收：TelraNia 由个人开发者（下称“发布者”）以个人身份提供，不设立公司实体。付费订单由我们在结账页面指定的授权记录商户（Merchant of Record，如 Paddle 等）或具备资质的第三方平台代收。现阶段发布者不签署企业采购合同或数据处理协议（DPA），亦不开具增值税发票，用户可在付款完成后获取代收平台提供的订单凭证。联系邮箱：{0}。", "support@telrania.example") + "\r\n"
                + Localizer.T("本页修改会标注生效日期。生效日期：2026-11-14。") + "\r\n\r\n"
                + Localizer.T("12. 数据安全与隐私承诺") + "\r\n"
                + Localizer.T("本软件为本地单文件程序，在你同意之前不发起任何网络连接：自动检测开关出厂为开，但第一次启动会先询问你是否允许，回答之前一次连接都不会发起，答「否」后不再主动联网，这项选择随时可在软件内更改；开启后唯一的联网点是读取一个静态版本清单（version.json），不上传任何文档内容。零遥测，不集成任何统计或广告 SDK；你打开的图纸与文档，读取与写入全程留在本机，不上传云端。完整隐私政策见 https://telrania.com/privacy。") + "\r\n\r\n";
        }

        private static string FontEmbeddingNotice()
        {
            // The heading text must stay identical to the string `TermsPage` searches for, and its
            // numbered items must start on a new line. Otherwise the font-report button falls back
            // to the end of the page.
            return "\r\n" + Localizer.T("附：关于嵌入 Windows 自带字体及其他字体的特别声明（重要）") + "\r\n"
                + Localizer.T("1. 本软件不包含、不分发任何字体文件。") + "\r\n"
                + Localizer.T("2. 保存或导出 PDF 时，为使文字在其他设备上显示一致，本软件可能把您本机已安装的字体——包括 Windows 系统自带字体，例如宋体、黑体、仿宋、楷体、微软雅黑、Arial、Times New Roman、Segoe UI 等——的子集嵌入生成的 PDF 文件。") + "\r\n"
                + Localizer.T("3. 这些字体的著作权、商标权及其他权利归其各自权利人（例如 Microsoft Corporation 及其字体授权方）所有。能否嵌入、嵌入后的 PDF 能否对外传播、出版或商用，取决于字体自身的许可条款以及您持有的 Windows 许可。本软件不会、也无法授予您任何字体的使用权。") + "\r\n"
                + Localizer.T("4. 本软件会读取字体文件内置的\"嵌入许可位\"，对标记为禁止嵌入的字体不予嵌入。这只是技术层面的辅助措施，不构成法律意见，也不保证您对被嵌入的字体拥有合法授权。") + "\r\n"
                + Localizer.T("5. 因嵌入、传播、出版或商用含有 Windows 自带字体或其他第三方字体的 PDF 而引起的任何侵权指控、索赔、赔偿、费用及损失，由使用者自行承担；在适用法律允许的范围内，开发者对此不承担责任。需要对外发布、出版或商用的文档，请您自行确认字体授权，或改用已取得商业授权的字体、许可证明确允许商用的开源字体。") + "\r\n";
        }

        // ============================================================
        // 第三方许可页
        // ============================================================

        /// <summary>许可总览正文：英文界面优先英文文件，缺失回退中文；都读不到时用内置简版。</summary>
        private static string NoticesPreamble
        {
            get
            {
                // English UI tries the English file, then the Chinese one. Chinese UI reads only
                // the Chinese file. If neither can be read, the built-in short list is used.
                string? md = Localizer.IsEnglish ? NoticesResourceText(NoticesResourceEn) ?? NoticesResourceText(NoticesResourceZh)
                                         : NoticesResourceText(NoticesResourceZh);
                return md ?? PreambleFallback();
            }
        }

        private static TabItem BuildNoticesTab()
        {
            // A white StackPanel inside one ScrollViewer, so the rendered overview and the raw
            // licence texts scroll as a single page.
            var tabBody = new StackPanel { Background = Brushes.White };

            // 1) 第三方许可总览（Markdown 渲染）
            tabBody.Children.Add(MarkdownPanel(NoticesPreamble));

            // 2) 各许可证完整全文（内嵌资源 licenses/*）
            string details = BuildEmbeddedDetails();
            // With no `licenses/` resources the string is empty, and the divider and text box are
            // both left out.
            if (details.Length > 0)
            {
                tabBody.Children.Add(new TextBlock
                {
                    Text = Localizer.T("──── 以下为各许可证完整全文（内嵌于本 exe，并随发行包 zip 附带）────"),
                    FontSize = 12, Foreground = ThemeBrushes.BrushTextFaint,
                    Margin = new Thickness(10, 12, 10, 4),
                    TextWrapping = TextWrapping.Wrap
                });
                // 全文本身已是带换行的纯文本 → 只读文本框
                tabBody.Children.Add(LegalTextBox(details));
            }

            var tabAttr = new TabItem
            {
                Header = Localizer.T("第三方许可"),
                Content = new ScrollViewer
                {
                    Content = tabBody,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Background = Brushes.White
                }
            };
            return tabAttr;
        }

        /// <summary>「第三方许可」页签正文面板：按 Markdown 结构铺 TextBlock（标题/列表/表格）</summary>
        private static StackPanel MarkdownPanel(string md)
        {
            var sp = new StackPanel { Margin = new Thickness(10, 8, 10, 10) };
            // Null or empty input returns an empty panel without calling the parser.
            if (string.IsNullOrEmpty(md)) return sp;
            MarkdownDocument doc;
            // If parsing throws, the whole source is shown as one plain paragraph. It is passed as
            // the `prefix` argument with a null container, so it becomes a single Run.
            try { doc = Markdown.Parse(md, NoticesPipeline); }
            catch
            {
                // 解析失败：作为纯文本显示（正文不丢）
                sp.Children.Add(InlineToTextBlock(null, md, 13, FontWeights.Normal, new Thickness(0, 0, 0, 8)));
                return sp;
            }
            // Only top-level blocks are walked here; `AddBlock` recurses into list items itself.
            foreach (var block in doc) AddBlock(sp, block);
            return sp;
        }

        private static void AddBlock(StackPanel host, Block block)
        {
            switch (block)
            {
                case Markdig.Syntax.HeadingBlock h:
                {
                    // Level-1 headings render at 18 pt with no top gap; deeper headings render at
                    // 14 pt with 16 px above, which separates sections.
                    bool top = h.Level <= 1;
                    host.Children.Add(InlineToTextBlock(h.Inline, null, top ? 18 : 14,
                        FontWeights.SemiBold, top ? new Thickness(0, 0, 0, 8) : new Thickness(0, 16, 0, 6)));
                    break;
                }
                case Markdig.Syntax.ParagraphBlock p:
                    host.Children.Add(InlineToTextBlock(p.Inline, null, 13, FontWeights.Normal, new Thickness(0, 0, 0, 8)));
                    break;
                case Markdig.Syntax.ListBlock lb:
                {
                    int n = 0;
                    foreach (var li in lb)
                    {
                        if (li is not Markdig.Syntax.ListItemBlock item) continue;
                        n++;
                        // Numbers come from a counter of the item blocks seen, so an ordered list
                        // always shows 1., 2., 3. … in document order.
                        string prefix = lb.IsOrdered ? (n.ToString() + ". ") : "• ";
                        // 项的第一段与项前缀同一行，其余子块照常铺开
                        bool firstLine = true;
                        foreach (var child in item)
                        {
                            // Only the first paragraph of an item shares the bullet line with a
                            // 16-px indent. Later paragraphs and nested lists go through
                            // `AddBlock` into the same flat panel with their own margins.
                            if (child is ParagraphBlock para && firstLine)
                            {
                                host.Children.Add(InlineToTextBlock(para.Inline, prefix, 13,
                                    FontWeights.Normal, new Thickness(16, 0, 0, 6)));
                                firstLine = false;
                            }
                            else AddBlock(host, child);
                        }
                    }
                    break;
                }
                // Tables must be matched before the general cases that follow, or they would never
                // reach `BuildTable`.
                case Markdig.Extensions.Tables.Table table:
                    host.Children.Add(BuildTable(table));
                    break;
                // Heading and paragraph blocks are also leaf blocks, so this case has to stay
                // after them. Leaf blocks without parsed inlines add nothing, and container blocks
                // other than lists and tables are not shown.
                case Markdig.Syntax.LeafBlock leaf:
                    // 其余带行内内容的叶子块按普通段落显示
                    if (leaf.Inline != null)
                        host.Children.Add(InlineToTextBlock(leaf.Inline, null, 13, FontWeights.Normal, new Thickness(0, 0, 0, 8)));
                    break;
            }
        }

        /// <summary>容器行内 → WPF TextBlock（保留粗斜体）</summary>
        private static TextBlock InlineToTextBlock(ContainerInline? container, string? prefix,
            double size, FontWeight weight, Thickness margin)
        {
            var tb = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontSize = size, FontWeight = weight,
                Foreground = ThemeBrushes.BrushText, Margin = margin
            };
            // The prefix becomes a plain Run ahead of the inline content. This carries list
            // bullets and numbers, and the raw text when parsing fails.
            if (!string.IsNullOrEmpty(prefix)) tb.Inlines.Add(new Run(prefix));
            foreach (var il in WalkInlines(container, false, false)) tb.Inlines.Add(il);
            return tb;
        }

        /// <summary>行内遍历（透传粗斜体状态）</summary>
        private static IEnumerable<Inline> WalkInlines(ContainerInline? container, bool bold, bool italic)
        {
            // The method is an iterator, so inlines are produced lazily while the caller adds
            // them. Bold and italic are passed down the recursion rather than stored.
            if (container == null) yield break;
            for (var il = container.FirstChild; il != null; il = il.NextSibling)
            {
                switch (il)
                {
                    case LiteralInline lit:
                        yield return M(lit.Content.ToString(), bold, italic);
                        break;
                    case CodeInline c:
                        // Inline code always uses Consolas at 12 pt and ignores the surrounding
                        // bold or italic state.
                        yield return new Run(c.Content) { FontFamily = new FontFamily("Consolas"), FontSize = 12 };
                        break;
                    case EmphasisInline emp: // **粗** / *斜* / ***粗斜***（分隔符 2 即粗）
                    {
                        // Two or more delimiters add bold and exactly one adds italic, OR-ed with
                        // the parent state. In `**a *b***`, "a" is bold, and "b" gets italic on
                        // top of the bold it inherits.
                        bool b = bold || emp.DelimiterCount >= 2;
                        bool i = italic || emp.DelimiterCount == 1;
                        foreach (var inl in WalkInlines(emp, b, i)) yield return inl;
                        break;
                    }
                    case LineBreakInline lb:
                        // A hard break becomes a real line break. A soft break (a plain newline in
                        // the source) becomes a space, so wrapped source lines flow as one
                        // paragraph.
                        yield return lb.IsHard ? (Inline)new LineBreak() : new Run(" ");
                        break;
                    case LinkInline link:
                        // Only the link text is emitted; the target URL is dropped and the text is
                        // not clickable.
                        foreach (var inl in WalkInlines(link, bold, italic)) yield return inl;
                        break;
                    // This case must come after emphasis and links, which are also container
                    // inlines. Leaf inlines that match no case, such as raw HTML, produce nothing.
                    case ContainerInline other:
                        foreach (var inl in WalkInlines(other, bold, italic)) yield return inl;
                        break;
                }
            }
        }

        /// <summary>
        /// Bold is applied as SemiBold to match the heading weight used elsewhere in the dialog.
        /// </summary>
        private static Run M(string text, bool bold, bool italic)
        {
            var run = new Run(text);
            if (bold) run.FontWeight = FontWeights.SemiBold;
            if (italic) run.FontStyle = FontStyles.Italic;
            return run;
        }

        /// <summary>GFM 表格 → Grid + Border（按单元格边框）</summary>
        private static FrameworkElement BuildTable(Markdig.Extensions.Tables.Table table)
        {
            var rows = new List<Markdig.Extensions.Tables.TableRow>();
            foreach (var el in table)
                if (el is Markdig.Extensions.Tables.TableRow tr) rows.Add(tr);
            var grid = new Grid();
            // A table with no rows returns an empty Border, and the Grid created above is simply
            // dropped.
            if (rows.Count == 0) return new Border();
            int cols = 0;
            // The column count is the widest row, so ragged rows leave their trailing grid cells
            // empty instead of failing.
            foreach (var r in rows) if (r.Count > cols) cols = r.Count;
            for (int x = 0; x < cols; x++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int rIdx = 0; rIdx < rows.Count; rIdx++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var cellsIn = new List<TableCell>();
                foreach (var el in rows[rIdx])
                    if (el is TableCell tc) cellsIn.Add(tc);
                // Cells are placed by position. Non-cell children are skipped before indexing, so
                // `cIdx` matches the visual column.
                for (int cIdx = 0; cIdx < cellsIn.Count && cIdx < cols; cIdx++)
                {
                    var cell = cellsIn[cIdx];
                    var tb = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap, FontSize = 12,
                        FontWeight = rows[rIdx].IsHeader ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = ThemeBrushes.BrushText,
                        Margin = new Thickness(6, 4, 6, 4)
                    };
                    bool firstInCell = true;
                    // Only paragraph blocks inside a cell are rendered, joined by line breaks.
                    foreach (var blk in cell)
                    {
                        if (blk is not ParagraphBlock pb) continue;
                        if (!firstInCell) tb.Inlines.Add(new LineBreak());
                        foreach (var il in WalkInlines(pb.Inline, false, false)) tb.Inlines.Add(il);
                        firstInCell = false;
                    }
                    var border = new Border
                    {
                        Child = tb,
                        Background = rows[rIdx].IsHeader ? ThemeBrushes.BrushSurfaceAlt : Brushes.White,
                        BorderBrush = ThemeBrushes.BrushBorder,
                        // 外边框统一由外层 Border（BorderThickness=1）提供，内格只画右侧 + 表头下侧，
                        // 避免边框被叠两遍成粗线。
                        BorderThickness = new Thickness(0, 0, cIdx < cols - 1 ? 1 : 0, rows[rIdx].IsHeader ? 1 : 0)
                    };
                    Grid.SetRow(border, rIdx);
                    Grid.SetColumn(border, cIdx);
                    grid.Children.Add(border);
                }
            }
            var outer = new Border
            {
                Child = grid, BorderBrush = ThemeBrushes.BrushBorder, BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 2, 0, 12)
            };
            return outer;
        }

        // ============================================================
        // 数据源（内嵌资源；缺失时回退内置简版）
        // ============================================================
        /// <summary>内嵌资源文本，归一化为 CRLF；读不到返回 null</summary>
        private static string? NoticesResourceText(string resource)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // A missing resource gives a null stream and a null result. Read errors are caught
                // below and also give null, so callers only need to check for null.
                using var s = asm.GetManifestResourceStream(resource);
                if (s == null) return null;
                using var r = new StreamReader(s, System.Text.Encoding.UTF8);
                var raw = r.ReadToEnd();
                // Line endings are first folded to LF and then expanded, so mixed input ends up as
                // uniform CRLF without doubling. For example, "a\r\nb\nc" becomes "a\nb\nc" and
                // then "a\r\nb\r\nc".
                return raw.Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
            catch { return null; }
        }

        /// <summary>各许可证完整全文：按资源名排序拼接 licenses/* 下的全部内嵌文件，每份前加文件名标题</summary>
        private static string BuildEmbeddedDetails()
        {
            try
            {
                string[] names = Assembly.GetExecutingAssembly().GetManifestResourceNames();
                // Sorting ordinally gives a stable order that does not depend on culture, whatever
                // order the manifest lists its resources in.
                Array.Sort(names, StringComparer.Ordinal);
                var sb = new StringBuilder();
                foreach (string name in names)
                {
                    if (!name.StartsWith(LicensesResourcePrefix, StringComparison.Ordinal)) continue;
                    string? text = NoticesResourceText(name);
                    // Empty or unreadable licence resources are skipped, so they add no heading.
                    if (string.IsNullOrEmpty(text)) continue;
                    // Each section gets a framed heading with the prefix removed from the name.
                    // Trailing newlines are trimmed so every file ends with the same single blank
                    // line, whatever its own ending.
                    sb.Append("════ ").Append(name.Substring(LicensesResourcePrefix.Length)).Append(" ════\r\n")
                      .Append(text!.TrimEnd('\r', '\n')).Append("\r\n\r\n");
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>内置许可声明文件读不到时的简版组件清单</summary>
        private static string PreambleFallback()
        {
            // The Chinese fallback is returned as literal text, while the English branch sends the
            // same strings through `Localizer.T` for translation.
            if (!Localizer.IsEnglish)
                return "第三方组件：PDFium（BSD 风格）、PDFsharp（MIT）、WpfMath 2.1.0 与 XamlMath.Shared 2.1.0（MIT）、Markdig 0.37.0（BSD-2-Clause）、System.Memory 4.5.5（MIT）、Fluent System Icons（MIT）、Fody / Costura.Fody（MIT）。\r\n" +
                    "（未能读取内置的许可声明文件，请参阅发行包中的 THIRD-PARTY-NOTICES-zh.md。）";
            return Localizer.T("第三方组件：PDFium（BSD 风格）、PDFsharp（MIT）、WpfMath 2.1.0 与 XamlMath.Shared 2.1.0（MIT）、Markdig 0.37.0（BSD-2-Clause）、System.Memory 4.5.5（MIT）、Fluent System Icons（MIT）、Fody / Costura.Fody（MIT）。") + "\r\n" +
                Localizer.T("（未能读取内置的许可声明文件，请参阅发行包中的 THIRD-PARTY-NOTICES-zh.md。）");
        }
    }
}
