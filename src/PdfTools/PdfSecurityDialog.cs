// ---------------------------------------------------------------------------
// 文件：App/PdfSecurityDialog.cs
// 职责：PDF 安全与数字签名设置对话框。
//       用户勾选「密码加密」（用户/所有者密码 + 打印/修改/复制/批注/填表/组装）
//       与「数字签名」（证书 .pfx/.p12 + 原因/地点/联系方式 + 是否显示可见签名块），
//       点「确定」返回 PdfSecurityOptions。
// 线程：WPF UI 线程。
// 特别说明：
//   1. 证书文件本身可能带密码，读取时通过 PasswordInputDialog 向用户索取。
//   2. 视觉沿用项目现有窗口的浅色卡片样式（白底 + 细灰边框 + 8px 圆角）。
// ---------------------------------------------------------------------------

using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelraNia;
using TelraNia.Ui;
using TelraNia.Widgets;
using Licensing;
using Brush = System.Windows.Media.Brush;
using ListBox = System.Windows.Controls.ListBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace PdfTools
{
    /// <summary>PDF 安全与签名对话框：复用主窗口右键菜单、计数器编辑等已有样式。</summary>
    internal sealed class PdfSecurityDialog : Window
    {
        // ---------- 配色（与 MainWindow 一致）----------
        private static readonly Brush Ink       = ThemeBrushes.BrushText;
        private static readonly Brush Muted     = ThemeBrushes.BrushTextSub;
        private static readonly Brush Hint      = ThemeBrushes.BrushTextMid;
        private static readonly Brush Amber     = ThemeBrushes.BrushAmber;
        private static readonly Brush CardBorder= ThemeBrushes.BrushBorder;
        private static readonly Brush PageBack  = ThemeBrushes.BrushSurfaceAlt;

        // ---------- 传入/起始值 ----------
        private readonly PdfSecurityOptions _initial;
        private readonly Action<PdfSecurityOptions> _setResult;

        // ---------- UI 控件 ----------
        private readonly CheckBox _cbEncrypt;
        private readonly RevealablePasswordBox _userReveal, _ownerReveal;
        private readonly PasswordBox _pbUser, _pbOwner;
        private readonly StackPanel _pwdPanel, _permPanel;
        private readonly TextBlock _encWarn;
        private readonly CheckBox _cbPrint, _cbHiPrint, _cbModify, _cbExtract,
                                  _cbAnnot, _cbForms, _cbAssemble;

        private readonly CheckBox _cbSign;
        private readonly StackPanel _signPanel;
        private readonly TextBlock _txtCertStatus;
        private readonly Button _btnClearCert;
        private readonly TextBox _tbReason, _tbLocation, _tbContact;
        private readonly CheckBox _cbVisible;

        private readonly Button _btnOk, _btnCancel;

        // 标签列宽（参数标签 / 密码标签）：按当前语言现场测量。
        private readonly double _labelW;

        // ---------- 证书 ----------
        // 弹窗内一律不再用 using 即时释放证书：那会让「已读取私钥的 X509Certificate2」
        // 在读取后立刻被处置，主窗口随后拿到的已是过期句柄、无法用于签名。
        private X509Certificate2 _cert;
        private X509Certificate2 _ownedCert;   // 本弹窗自行读取并持有、须随弹窗释放的证书。
        private string _certPath;
        private string _certSubject;

        internal PdfSecurityDialog(PdfSecurityOptions initial,
                                   Action<PdfSecurityOptions> setResult)
        {
            _initial = initial;
            _setResult = setResult;
            // The certificate state starts from the caller's options. When a certificate is passed
            // without a stored subject, the display name is read from the certificate itself, so
            // the status line never shows an empty name for a certificate that exists.
            _cert = initial?.Certificate;
            _certPath = initial?.CertificatePath ?? "";
            _certSubject = initial?.CertificateSubject ?? "";
            if (_cert != null && string.IsNullOrEmpty(_certSubject))
                _certSubject = CertName(_cert);

            Title = "PDF 安全与签名";
            Background = PageBack;
            WindowStyler.Apply(this);
            // The font settings must be in place before MeasureLabel runs below, because the label
            // widths are measured with this window's FontFamily, FontSize, FontWeight and
            // FontStyle.
            FontSize = 13;
            Width = 600; MinWidth = 600; MaxWidth = 600;
            SizeToContent = SizeToContent.Height;
            MinHeight = 320;
            // SizeToContent lets the height follow the content, and MaxDialogH caps it. Past that
            // cap the ScrollViewer below takes over and scrolls the two cards.
            MaxHeight = MaxDialogH();
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // This has to be computed before any FormRow or the certificate grid is built, because
            // both read _labelW for their first column. The labels passed here match the ones
            // those rows use, so every label column gets the same width.
            _labelW = MeasureLabel("打开密码", "所有者密码", "数字签名证书",
                                   "签名原因", "签名地点", "联系方式");

            var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(16, 14, 16, 12) };

            var hint = new TextBlock
            {
                Text = "以下设置会在保存或导出 PDF 时写入输出文件。密码与证书私钥只保留在本次运行中，不会写入设置文件。",
                TextWrapping = TextWrapping.Wrap, Foreground = Hint,
                FontSize = 12, Margin = new Thickness(0, 0, 0, 10)
            };
            DockPanel.SetDock(hint, Dock.Top);
            panel.Children.Add(hint);

            // Both buttons come back through out parameters, which is how the readonly fields
            // _btnOk and _btnCancel get assigned inside the constructor.
            var bottom = DialogFactory.CreateOkCancelBar(out _btnOk, out _btnCancel);
            DockPanel.SetDock(bottom, Dock.Bottom);
            panel.Children.Add(bottom);

            // ==================================================================
            // 滚动区
            // ==================================================================
            var scroll = new StackPanel();

            // ---- 密码加密 ----
            var lst1 = new StackPanel();
            // IsChecked is set in the initializer, before the Checked and Unchecked handlers are
            // attached further down, so no handler fires during construction. The initial enabled
            // state is applied explicitly after the handlers are wired.
            _cbEncrypt = new CheckBox
            {
                Content = "启用密码加密",
                FontWeight = FontWeights.SemiBold,
                IsChecked = initial?.EncryptEnabled == true,
                Margin = new Thickness(0, 0, 0, 2)
            };
            lst1.Children.Add(_cbEncrypt);

            _pwdPanel = new StackPanel { Margin = new Thickness(16, 2, 0, 0) };
            _userReveal  = new RevealablePasswordBox(initial?.UserPassword ?? "", 26, 13);
            _ownerReveal = new RevealablePasswordBox(initial?.OwnerPassword ?? "", 26, 13);
            _pbUser  = _userReveal.PasswordBox;
            _pbOwner = _ownerReveal.PasswordBox;
            _pwdPanel.Children.Add(FormRow("打开密码", _userReveal.Root));
            _pwdPanel.Children.Add(FormRow("所有者密码", _ownerReveal.Root));
            _pwdPanel.Children.Add(new TextBlock
            {
                Text = "留空表示打开时不需要密码；所有者密码留空时与打开密码相同。",
                FontSize = 11, Foreground = Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
            });
            lst1.Children.Add(_pwdPanel);

            _permPanel = new StackPanel { Margin = new Thickness(16, 8, 0, 0) };
            _permPanel.Children.Add(new TextBlock
            {
                Text = "权限", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ink,
                Margin = new Thickness(0, 0, 0, 2)
            });
            // With two columns and seven check boxes, the grid lays out four rows, and the last
            // row has only the assemble-pages box.
            var permGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            // When initial is null the defaults are: print, high-quality print and annotations
            // allowed; modify, extract, form fill and assemble denied.
            _cbPrint      = Check("允许打印",           initial?.PermitPrint ?? true);
            _cbHiPrint    = Check("允许高质量打印",     initial?.PermitFullQualityPrint ?? true);
            _cbModify     = Check("允许修改文档",       initial?.PermitModifyDocument ?? false);
            _cbExtract    = Check("允许复制或提取内容", initial?.PermitExtractContent ?? false);
            _cbAnnot      = Check("允许添加批注",       initial?.PermitAnnotations ?? true);
            _cbForms      = Check("允许填写表单域",     initial?.PermitFormsFill ?? false);
            _cbAssemble   = Check("允许组装页面",       initial?.PermitAssembleDocument ?? false);
            permGrid.Children.Add(_cbPrint);
            permGrid.Children.Add(_cbHiPrint);
            permGrid.Children.Add(_cbModify);
            permGrid.Children.Add(_cbExtract);
            permGrid.Children.Add(_cbAnnot);
            permGrid.Children.Add(_cbForms);
            permGrid.Children.Add(_cbAssemble);
            _permPanel.Children.Add(permGrid);
            lst1.Children.Add(_permPanel);

            _encWarn = new TextBlock
            {
                Text = "请妥善保管密码：文件加密后，忘记密码将无法打开。",
                FontSize = 11, Foreground = Amber,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 6, 0, 0)
            };
            lst1.Children.Add(_encWarn);

            scroll.Children.Add(Card("密码加密", lst1));

            // ---- 数字签名 ----
            var lst2 = new StackPanel();
            _cbSign = new CheckBox
            {
                Content = "添加数字签名",
                FontWeight = FontWeights.SemiBold,
                IsChecked = initial?.SignEnabled == true,
                Margin = new Thickness(0, 0, 0, 2)
            };
            lst2.Children.Add(_cbSign);

            _signPanel = new StackPanel { Margin = new Thickness(16, 2, 0, 0) };

            // 证书选择行
            var certGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            // The grid has three columns: the measured label width, the status text taking all
            // remaining space so it can wrap, and the buttons at their natural width.
            certGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_labelW) });
            certGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            certGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var certLabel = Label("数字签名证书");
            Grid.SetColumn(certLabel, 0); certGrid.Children.Add(certLabel);
            _txtCertStatus = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11, Foreground = Muted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(_txtCertStatus, 1); certGrid.Children.Add(_txtCertStatus);
            var certBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var btnPick = new Button { Content = "选择证书…", Height = 24, Padding = new Thickness(10, 0, 10, 0) };
            btnPick.Click += BtnPick_Click;
            _btnClearCert = new Button { Content = "清除", Height = 24, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(6, 0, 0, 0) };
            _btnClearCert.Click += BtnClearCert_Click;
            certBtns.Children.Add(btnPick);
            certBtns.Children.Add(_btnClearCert);
            Grid.SetColumn(certBtns, 2); certGrid.Children.Add(certBtns);
            _signPanel.Children.Add(certGrid);

            // 签名元数据行
            string reasonInit = initial?.SignReason;
            // An empty reason, or one equal to the untranslated default text, is replaced by the
            // translated default. Any other reason the caller stored is kept exactly as it was.
            if (string.IsNullOrEmpty(reasonInit) || reasonInit == "文档确认")
                reasonInit = Localizer.T(("文档确认"));
            _tbReason   = MakeInput(reasonInit);
            _tbLocation = MakeInput(initial?.SignLocation ?? "");
            _tbContact  = MakeInput(initial?.SignContact ?? "");
            _signPanel.Children.Add(FormRow("签名原因",   _tbReason));
            _signPanel.Children.Add(FormRow("签名地点",   _tbLocation));
            _signPanel.Children.Add(FormRow("联系方式",   _tbContact));

            // VisibleSignature != false makes the box checked both when initial is null and when
            // the flag is true; only an explicit false leaves it unchecked.
            _cbVisible = new CheckBox
            {
                Content = "在最后一页右下角显示签名外观",
                IsChecked = initial?.VisibleSignature != false,
                Margin = new Thickness(0, 8, 0, 0)
            };
            _signPanel.Children.Add(_cbVisible);
            _signPanel.Children.Add(new TextBlock
            {
                Text = "取消勾选后只写入不可见签名，不占用页面显示区域。",
                FontSize = 11, Foreground = Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
            });
            lst2.Children.Add(_signPanel);
            scroll.Children.Add(Card("数字签名", lst2));

            var sv = new ScrollViewer
            {
                Content = scroll,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                Margin = new Thickness(0, 0, -4, 0)
            };
            // The ScrollViewer is added last, so with LastChildFill it takes whatever height
            // remains between the docked hint and the docked button bar.
            panel.Children.Add(sv);

            Content = panel;

            // ---- 事件 ----
            _cbEncrypt.Checked += (s, ev) => { ApplyEncEnabled(); RefreshOk(); };
            _cbEncrypt.Unchecked += (s, ev) => { ApplyEncEnabled(); RefreshOk(); };
            _cbSign.Checked += (s, ev) => { ApplySignEnabled(); RefreshOk(); };
            _cbSign.Unchecked += (s, ev) => { ApplySignEnabled(); RefreshOk(); };
            // Password edits revalidate on every change, because encryption with both passwords
            // empty must keep OK disabled.
            _pbUser.PasswordChanged += (s, ev) => RefreshOk();
            _pbOwner.PasswordChanged += (s, ev) => RefreshOk();

            // These calls bring the controls in line with the initial options, since the Checked
            // handlers did not run for the initial values. RefreshOk comes last so the OK button
            // reflects the final state.
            ApplyEncEnabled();
            ApplySignEnabled();
            UpdateCertView();
            RefreshOk();

            _btnOk.Click += BtnOk_Click;
            // Setting DialogResult to false closes the window. The disposal in OnClosing then
            // finds _ownedCert already null and does nothing.
            _btnCancel.Click += (s, ev) => { DisposeOwnedCert(); DialogResult = false; };
            Closing += OnClosing;
            Closed += OnClosed;
            UiDialogChrome.Attach(this);
        }

        /// <summary>若用户没有点「确定」，就把弹窗自行读取、本应保存却未被接受的证书释放掉。</summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // DialogResult is true only after BtnOk_Click has handed the certificate over and
            // cleared _ownedCert. Closing through the title bar leaves DialogResult null, so a
            // certificate picked in this dialog is disposed.
            if (DialogResult != true)
                DisposeOwnedCert();
        }

        // ======================================================================
        // 对外：静态辅助
        // ======================================================================
        /// <summary>打开对话框，返回用户 OK 时的选项，否则返回 null。</summary>
        public static PdfSecurityOptions Show(Window owner, PdfSecurityOptions initial)
        {
            PdfSecurityOptions result = null;
            // The callback only stores the options into the local variable. They are returned only
            // if ShowDialog reports true, so a cancelled dialog yields null even if the callback
            // had somehow run.
            var dlg = new PdfSecurityDialog(initial, o => result = o)
            {
                Owner = owner
            };
            Localizer.Attach(dlg);
            bool? r = dlg.ShowDialog();
            return r == true ? result : null;
        }

        // ======================================================================
        // 构造：UI 辅助
        // ======================================================================
        /// <summary>只构造对话框而不显示；确定按钮把选项交给 <paramref name="setResult"/>。</summary>
        internal static Window Create(PdfSecurityOptions initial,
                                      Action<PdfSecurityOptions> setResult)
            => new PdfSecurityDialog(initial, setResult);

        /// <summary>
        /// 对话框的最大高度：按桌面工作区高度留出余量，并限制在固定上下限之间。
        /// </summary>
        private static double MaxDialogH()
        {
            // Example: a work area of 1040 gives 1040 − 48 = 992, which the upper limit caps to
            // 820. A work area of 400 gives 352, which the lower limit raises to 420. Any height
            // of 200 or less falls back to 760.
            double work = SystemParameters.WorkArea.Height;
            if (work <= 200) return 760;                            // 工作区探测失败时的保底固定值
            return Math.Min(820, Math.Max(420, work - 48));
        }

        private static TextBox MakeInput(string t)
        {
            // A null text becomes an empty string, so the metadata boxes never start out with null
            // Text.
            var tb = new TextBox
            {
                Text = t ?? "",
                Height = 26,
                Padding = new Thickness(6, 2, 6, 2),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            return tb;
        }

        private static CheckBox Check(string content, bool isChecked)
            => new CheckBox { Content = content, IsChecked = isChecked, Margin = new Thickness(0, 3, 10, 3) };

        /// <summary>统一的「标签 + 输入框」横向一行（输入框自适应宽度）。</summary>
        private Grid FormRow(string label, FrameworkElement input)
        {
            // The first column uses the shared _labelW, so the labels in every form row and in the
            // certificate row line up on the same edge.
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_labelW) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var lbl = Label(label);
            Grid.SetColumn(lbl, 0); grid.Children.Add(lbl);
            Grid.SetColumn(input, 1); grid.Children.Add(input);
            return grid;
        }

        /// <summary>
        /// 标签列宽：按给定标签（经 Localizer.T 翻译后）取当前窗口字体下的最大显示宽度，
        /// 使列宽随界面语言自适应。
        /// </summary>
        private double MeasureLabel(params string[] labels)
        {
            // The width starts at a floor of 100. Each label contributes its measured width
            // rounded up plus 2, and the result gets another 10 added. Example: if the widest
            // label measures 83.4, that gives 86, the floor of 100 stays, and the result is 110.
            // If it measures 120.3, that gives 123, and the result is 133.
            double max = 100;
            foreach (var name in labels)
            {
                var tb = new TextBlock
                {
                    Text = Localizer.T((name)),
                    FontFamily   = FontFamily,
                    FontSize     = FontSize,
                    FontWeight   = FontWeight,
                    FontStyle    = FontStyle,
                };
                // The text formatting mode is copied from the window so the measured width matches
                // how the labels will actually be rendered.
                TextOptions.SetTextFormattingMode(tb, TextOptions.GetTextFormattingMode(this));
                // Measuring with unlimited space returns the single-line natural width, because
                // the TextBlock has no wrapping set.
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                max = Math.Max(max, Math.Ceiling(tb.DesiredSize.Width) + 2);
            }
            return max + 10;
        }

        private static TextBlock Label(string text) => new TextBlock
        {
            Text = text, Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };

        /// <summary>白底卡片 + 细灰边框 + 8px 圆角。</summary>
        private static Border Card(string title, UIElement content)
        {
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Ink, Margin = new Thickness(0, 0, 0, 3)
            });
            inner.Children.Add(content);
            // Every section is wrapped in the same white bordered block with 10 units of space
            // below it, which separates the encryption card from the signing card.
            return new Border
            {
                Background = Brushes.White,
                BorderBrush = CardBorder, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 10),
                Child = inner
            };
        }

        // ======================================================================
        // 交互
        // ======================================================================
        private void ApplyEncEnabled()
        {
            bool on = _cbEncrypt.IsChecked == true;
            // Disabling the panels keeps the values the user typed. BuildOptions still copies
            // those passwords and permissions into the result even when encryption is off.
            _pwdPanel.IsEnabled = on;
            _permPanel.IsEnabled = on;
            _encWarn.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ApplySignEnabled()
        {
            bool on = _cbSign.IsChecked == true;
            _signPanel.IsEnabled = on;
        }

        private static string CertName(X509Certificate2 c)
        {
            if (c == null) return "";
            // GetNameInfo with SimpleName normally returns the common name. If it throws or
            // returns an empty string, the full Subject string is used instead, and a null Subject
            // becomes an empty string.
            try { string n = c.GetNameInfo(X509NameType.SimpleName, false); if (!string.IsNullOrEmpty(n)) return n; }
            catch { /* 证书名提取失败则回退主题全名 */ }
            return c.Subject ?? "";
        }

        private void UpdateCertView()
        {
            // This returns without doing anything if the status text block has not been created
            // yet.
            if (_txtCertStatus == null) return;
            if (_cert == null)
            {
                // With no certificate, the status turns amber and the Clear button is disabled,
                // since there is nothing to clear.
                _txtCertStatus.Text = Localizer.T(("尚未选择证书。"));
                _txtCertStatus.Foreground = Amber;
                _btnClearCert.IsEnabled = false;
                RefreshOk();
                return;
            }
            _btnClearCert.IsEnabled = true;
            // The subject stored at pick time or passed in from the caller takes precedence. The
            // certificate name is read only when that subject is empty.
            string name = string.IsNullOrEmpty(_certSubject) ? CertName(_cert) : _certSubject;
            // NotAfter is converted to local time and compared with the local now. A certificate
            // that has already expired still shows its date, with the expired suffix added, and
            // its text turns amber.
            DateTime expires = _cert.NotAfter.ToLocalTime();
            bool expired = expires < DateTime.Now;
            _txtCertStatus.Text = Localizer.T("当前证书：") + name + "\n" +
                                  Localizer.Tf("有效期至 {0}", expires.ToString("yyyy-MM-dd")) + (expired ? Localizer.T("（已过期）") : "");
            _txtCertStatus.Foreground = expired ? Amber : Muted;
            RefreshOk();
        }

        private string GetValidationError()
        {
            // The checks run in a fixed order and the first failure wins. Example: with encryption
            // on, both passwords empty, and signing on without a certificate, only the password
            // message is returned.
            bool encrypt = _cbEncrypt.IsChecked == true;
            bool sign = _cbSign.IsChecked == true;
            string user = _pbUser.Password ?? "", owner = _pbOwner.Password ?? "";
            if (encrypt && user.Length == 0 && owner.Length == 0)
                return Localizer.T(("启用密码加密时，打开密码和所有者密码至少填写一项。"));

            if (sign)
            {
                // A certificate without a private key counts the same as no certificate. This also
                // covers an initial certificate passed in by the caller, which never went through
                // the pick-time checks.
                if (_cert == null || !_cert.HasPrivateKey)
                    return Localizer.T(("数字签名已启用，但尚未选择有效的签名证书。"));
                var now = DateTime.Now;
                if (_cert.NotAfter.ToLocalTime() < now)
                    return Localizer.Tf("所选证书已过期（有效期至 {0}），无法用于数字签名。", _cert.NotAfter.ToLocalTime().ToString("yyyy-MM-dd"));
                // A certificate whose validity has not started yet is rejected the same way as an
                // expired one, using NotBefore in local time.
                if (_cert.NotBefore.ToLocalTime() > now)
                    return Localizer.Tf("所选证书尚未生效（生效时间 {0}），无法用于数字签名。", _cert.NotBefore.ToLocalTime().ToString("yyyy-MM-dd"));
            }
            return null;
        }

        private void RefreshOk()
        {
            if (_btnOk == null) return;
            string err = GetValidationError();
            // A null error means the dialog is valid. The tooltip is set to null at the same time,
            // so no stale explanation remains on an enabled button.
            _btnOk.IsEnabled = err == null;
            _btnOk.ToolTip = err;   // 提示说明 OK 按钮为何灰显。
            // A disabled control does not show its tooltip by default. This turns tooltip display
            // on only while there is an error to explain.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(_btnOk,
                err != null);
        }

        private void BtnPick_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Localizer.T(("选择数字签名证书")),
                Filter = MainWindow.LocFilter(("数字签名证书 (*.pfx;*.p12)|*.pfx;*.p12|所有文件 (*.*)|*.*")),
                CheckFileExists = true, Multiselect = false
            };
            try
            {
                // The dialog opens in the folder of the previously chosen certificate when that
                // folder still exists. A malformed path throws from GetDirectoryName and is
                // caught, so the default folder is used instead.
                string dir = string.IsNullOrEmpty(_certPath) ? null : Path.GetDirectoryName(_certPath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) dlg.InitialDirectory = dir;
            }
            catch { /* 初始目录无效则回退默认 */ }
            if (dlg.ShowDialog(this) != true) return;

            // A null result means the user cancelled the password prompt. An empty string means
            // the file has no password and is passed through as is.
            string certPassword = PasswordInputDialog.Show(this,
                Localizer.T(("请输入证书 (.pfx / .p12) 的密码；没有密码请直接点「确定」。")),
                Localizer.T(("证书密码")));
            if (certPassword == null) return;   // 用户取消
            X509Certificate2 loaded = null;
            try
            {
                // EphemeralKeySet keeps the private key in memory instead of adding it to a
                // persisted key store. That is why the loaded object must stay undisposed for as
                // long as signing needs it.
                loaded = new X509Certificate2(dlg.FileName, certPassword,
                                              X509KeyStorageFlags.EphemeralKeySet);
                // Each rejection below disposes the loaded certificate before showing its message
                // and returns early. The current certificate and its state stay exactly as they
                // were.
                if (!loaded.HasPrivateKey)
                {
                    loaded.Dispose();
                    UiMessageBox.Show(this, Localizer.T(("所选证书不包含私钥，无法用于数字签名。请选择带有私钥的 .pfx / .p12 文件。")), Localizer.T(("提示")),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var now = DateTime.Now;
                if (loaded.NotAfter.ToLocalTime() < now)
                {
                    var exDate = loaded.NotAfter.ToLocalTime().ToString("yyyy-MM-dd");
                    loaded.Dispose();
                    UiMessageBox.Show(this, Localizer.Tf("所选证书已过期（有效期至 {0}），无法用于数字签名。", exDate),
                        Localizer.T(("提示")), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (loaded.NotBefore.ToLocalTime() > now)
                {
                    var nbDate = loaded.NotBefore.ToLocalTime().ToString("yyyy-MM-dd");
                    loaded.Dispose();
                    UiMessageBox.Show(this, Localizer.Tf("所选证书尚未生效（生效时间 {0}），无法用于数字签名。", nbDate),
                        Localizer.T(("提示")), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure can happen after the object was created, for example while reading its
                // dates, so a partly checked certificate is disposed here. Any error from
                // disposing is ignored so the error message still appears.
                if (loaded != null) { try { loaded.Dispose(); } catch { } }
                UiMessageBox.Show(this, Localizer.Tf("读取证书失败：{0}", ex.Message), Localizer.T(("提示")),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // 替换证书前，先把上一个仍挂着的自有证书释放掉，否则每点一次「选择证书」都会遗留一个证书句柄，直到窗口关闭。
            DisposeOwnedCert();
            // The new certificate becomes both the displayed certificate and the one this dialog
            // owns, so it is disposed if the dialog is cancelled or another file is picked.
            _ownedCert = loaded;
            _cert = loaded;
            _certPath = dlg.FileName;
            _certSubject = CertName(loaded);
            // Setting IsChecked fires the Checked handler, which enables the signing panel and
            // revalidates using the certificate assigned just above.
            _cbSign.IsChecked = true;   // 选中证书等同于启用签名，便于用户后续确认「确定」。
            UpdateCertView();
        }

        private void BtnClearCert_Click(object sender, RoutedEventArgs e)
        {
            // Only a certificate this dialog loaded is disposed. A certificate that came in
            // through the initial options is just dropped from the view.
            DisposeOwnedCert();
            _cert = null; _certPath = ""; _certSubject = "";
            // Unchecking fires the Unchecked handler, so the signing panel is disabled and OK is
            // revalidated without a certificate.
            if (_cbSign != null) _cbSign.IsChecked = false;
            UpdateCertView();
        }

        /// <summary>释放本弹窗自行读取、但未交给调用方的证书（含对「弹窗打开前即持有的初始证书」的防误杀判断）。</summary>
        private void DisposeOwnedCert()
        {
            X509Certificate2 c = _ownedCert;
            // The field is cleared before disposing, so a second call, such as from OnClosing
            // after Cancel, finds null and returns.
            _ownedCert = null;
            if (c == null) return;
            if (ReferenceEquals(c, _initial?.Certificate)) return;   // 打开对话框时持有的句柄属于调用方，绝不能释放
            try { c.Dispose(); } catch { }
        }

        /// <summary>按当前界面状态生成选项；校验不通过时返回 null 并给出错误说明。</summary>
        internal PdfSecurityOptions BuildOptions(out string errMessage)
        {
            errMessage = "";
            bool enc = _cbEncrypt.IsChecked == true;
            bool sig = _cbSign.IsChecked == true;
            // A null password is read as an empty string, which the checks below treat the same as
            // an empty field.
            string user = _pbUser.Password ?? "", owner = _pbOwner.Password ?? "";

            if (enc && user.Length == 0 && owner.Length == 0)
            {
                // Encryption is the first rule in GetValidationError, so this returns its message
                // about entering at least one password. Focus then moves to the user password box.
                errMessage = GetValidationError() ?? "";
                _pbUser.Focus();
                return null;
            }
            if (sig)
            {
                // For signing, the full validation runs again. It re-reads the certificate's key
                // and dates at the moment OK is clicked.
                errMessage = GetValidationError() ?? "";
                if (errMessage.Length > 0)
                    return null;
            }

            // All fields are filled regardless of which features are on, so disabled sections
            // still carry the user's input. ExplicitlySet is always true for options produced
            // here.
            return new PdfSecurityOptions
            {
                EncryptEnabled = enc,
                ExplicitlySet = true,
                UserPassword = user,
                OwnerPassword = owner,
                PermitPrint           = _cbPrint.IsChecked == true,
                PermitFullQualityPrint= _cbHiPrint.IsChecked == true,
                PermitModifyDocument  = _cbModify.IsChecked == true,
                PermitExtractContent  = _cbExtract.IsChecked == true,
                PermitAnnotations     = _cbAnnot.IsChecked == true,
                PermitFormsFill       = _cbForms.IsChecked == true,
                PermitAssembleDocument= _cbAssemble.IsChecked == true,
                SignEnabled = sig,
                Certificate = _cert,
                CertificatePath = _certPath ?? "",
                CertificateSubject = _certSubject ?? "",
                SignReason   = (_tbReason.Text ?? "").Trim(),
                SignLocation = (_tbLocation.Text ?? "").Trim(),
                SignContact  = (_tbContact.Text ?? "").Trim(),
                VisibleSignature = _cbVisible.IsChecked == true
            };
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            string err;
            PdfSecurityOptions o = BuildOptions(out err);
            if (o == null)
            {
                // BuildOptions returns null only together with a message. The dialog stays open so
                // the user can correct the input.
                UiMessageBox.Show(this, err, "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _ownedCert = null;   // 证书所有权已移交给调用方，关闭弹窗时不得再被本对话框处置。
            // The callback receives the options before DialogResult is set. Setting DialogResult
            // closes the window, and OnClosing then skips disposal because the result is true.
            if (_setResult != null) _setResult(o);
            DialogResult = true;
        }

        /// <summary>关闭时清理两个密码输入框。</summary>
        private void OnClosed(object sender, EventArgs e)
        {
            // Both password boxes are cleared only after closing, which comes after BtnOk_Click
            // has already read the passwords into the options handed to the callback.
            _userReveal.Clear();
            _ownerReveal.Clear();
        }
    }
}
