/*
 * Builds the update-check pane in code and runs its checks. The top banner shows the local
 * version, a status line and the Check and Open buttons. Below it sit a collapsible release-notes
 * card with a download link, a SHA-256 row with a copy button, and an advanced section for the
 * version-file URL and the auto-check switch. The constructor reads the URL and the auto flag from
 * AppSettings once, and SaveSettings writes them back, so edits persist only when a caller invokes
 * it. CheckNow sets _busy and passes the URL to UpdateChecker.CheckAsync; ApplyResult clears
 * _busy, fills the banner, notes and hash, then forwards the info to the owner's delegate.
 * SilentStartupCheck makes the same request without a pane and calls back only when a newer
 * version is found.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TelraNia
{
    using C = TelraNia.Widgets.ThemeBrushes;

    // 「检查更新」面板：当前版本 ✕ 服务器上的版本 ✕ 有无可升级
    public class UpdatePane : StackPanel
    {
        /// <summary>
        /// Launched by OpenHomepage through shell execute; it is not taken from the version file.
        /// </summary>
        public const string HomepageUrl = "https://homepage.example";       // 「打开下载页」按钮打开的官网

        private readonly TextBox     _txtUrl;
        private readonly StackPanel  _advPanel;          // 版本服务器地址 + 说明
        private readonly TextBlock   _lblPlainHttp;      // 改地址那行下出现的 ⚠ 提示
        private readonly CheckBox    _chkAuto;
        private readonly Border      _resultBanner;      // 页头「检测结果」块，判定为有新版时高亮
        private readonly TextBlock   _txtResult;
        /// <summary>
        /// Last successful result, exposed through LastInfo. It is null before any check, after an
        /// attempt with an empty address, and after a failed check.
        /// </summary>
        private          UpdateInfo  _last;
        private readonly StackPanel  _notesPanel;        // 来自 version.json 的纯文本 + 下载地址（非 Markdown）
        private readonly TextBox     _txtNotes;
        private readonly StackPanel  _notesDownload;      // 链接 + http 警示
        private readonly Hyperlink   _notesLink;
        private readonly TextBlock   _notesHttp;
        /// <summary>
        /// OpenNotesDownload checks this value again with IsHttpUrl before launching it, so the
        /// link text alone never decides what gets opened.
        /// </summary>
        private          string      _notesUrl = "";   // 经 SanitizeLine 处理后的下载地址，空表示无
        private readonly Button      _btnCheck;
        private readonly Button      _btnOpen;
        private readonly Action<UpdateInfo> _onInfo;     // 每次拿到 info 后抛给主窗口
        private readonly StackPanel  _shaPanel;          // version.json 里的 64 位十六进制 SHA-256，带复制按钮
        private readonly TextBox     _txtSha;
        private readonly Button      _btnShaCopy;
        private readonly Path        _shaIcoCopy;
        private readonly Path        _shaIcoCheck;
        private readonly TextBlock   _shaCopyText;
        /// <summary>
        /// Created on the first copy and reused after that; the Unloaded handler stops it.
        /// </summary>
        private DispatcherTimer      _shaCopyTimer;
        /// <summary>
        /// True from the moment CheckNow starts a request until ApplyResult runs. It blocks
        /// re-entry and keeps the check button disabled in between.
        /// </summary>
        private bool                 _busy;

        public UpdateInfo LastInfo { get { return _last; } }

        // 只读暴露地址框
        public TextBox UrlBox { get { return _txtUrl; } }

        // 展开/收起版本服务器地址区
        public void SetAdvancedOpen(bool open)
        {
            // Guard for a call made before the constructor has assigned the panel.
            if (_advPanel == null) return;
            _advPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// onInfo may be null; ApplyResult tests it before calling.
        /// </summary>
        public UpdatePane(Action<UpdateInfo> onInfo)
        {
            _onInfo = onInfo;
            Margin = new Thickness(0);

            // Settings are read only here. A missing key falls back to DefaultUpdateUrl, or to
            // true for auto_check.
            var st = AppSettings.Load();
            string url  = AppSettings.Get(st, "update_url", AppSettings.DefaultUpdateUrl);
            bool auto   = AppSettings.GetBool(st, "auto_check", true);

            var col = new StackPanel();
            col.Margin = new Thickness(14, 12, 14, 10);

            // The status text sits in the star column of the banner grid, so it wraps while the
            // version label and the buttons keep their natural width.
            _txtResult = new TextBlock {
                Text            = Localizer.T("点「立即检测」连接服务器上的版本文件比一次。"),
                FontSize        = 11.5,
                TextWrapping    = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            _resultBanner = new Border
            {
                Background      = C.BrushSurfaceAlt,
                BorderBrush     = C.BrushBorder,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(10, 7, 10, 7),
                Margin          = new Thickness(0, 0, 0, 10)
            };
            var lblLocal = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            lblLocal.Children.Add(new TextBlock {
                Text = Localizer.T("本机版本"), FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            lblLocal.Children.Add(new Border
            {
                Background      = C.BrushAccentSoft,
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(7, 2, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock {
                    Text       = AppVersion.Display,
                    FontSize   = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = C.BrushAccentHover
                }
            });
            // Three columns: auto for the local version label, star for the status text, auto for
            // the button row.
            var bannerRow = new Grid();
            bannerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bannerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            bannerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(lblLocal, 0);
            bannerRow.Children.Add(lblLocal);
            Grid.SetColumn(_txtResult, 1);
            _txtResult.Margin = new Thickness(10, 0, 10, 0);
            bannerRow.Children.Add(_txtResult);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // IsDefault makes Enter activate this button whenever it is enabled.
            _btnCheck = new Button
            {
                Content       = Localizer.T("立即检测"),
                MinWidth      = 76,
                MinHeight     = 28,
                Padding       = new Thickness(16, 6, 16, 6),
                Margin        = new Thickness(0, 0, 6, 0),
                IsDefault     = true
            };
            // Clicks go through CheckNow, which checks _busy and the address again itself.
            _btnCheck.Click += (s, e) => CheckNow();
            _btnOpen = new Button
            {
                Content       = Localizer.T("打开下载页"),
                MinWidth      = 88,
                MinHeight     = 28,
                Padding       = new Thickness(16, 6, 16, 6)
            };
            _btnOpen.Click += (s, e) => OpenHomepage();
            btnRow.Children.Add(_btnCheck);
            btnRow.Children.Add(_btnOpen);

            // 按钮放在横幅右列
            Grid.SetColumn(btnRow, 2);
            bannerRow.Children.Add(btnRow);
            _resultBanner.Child = bannerRow;
            col.Children.Add(_resultBanner);
            // Stays collapsed until ApplyResult gets notes or a download URL.
            _notesPanel = new StackPanel();
            _notesPanel.Visibility  = Visibility.Collapsed;
            _notesPanel.Margin      = new Thickness(0, 0, 0, 12);
            _notesPanel.Children.Add(new TextBlock {
                Text       = Localizer.T("更新说明"),
                FontSize   = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = C.BrushText,
                Margin     = new Thickness(0, 0, 0, 4)
            });
            // A read-only TextBox lets the user select and copy the notes. Its own scrolling is
            // disabled, so only the outer ScrollViewer scrolls.
            _txtNotes = new TextBox
            {
                IsReadOnly                    = true,
                Background                  = Brushes.Transparent,
                BorderThickness             = new Thickness(0),
                TextWrapping                = TextWrapping.Wrap,
                AcceptsReturn               = true,
                FontSize                    = 11.5,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding                   = new Thickness(0)
            };
            // The link text is filled in by ApplyResult. Clicking goes to OpenNotesDownload rather
            // than to a NavigateUri.
            _notesLink = new Hyperlink { Foreground = C.BrushAccent, TextDecorations = null, Cursor = Cursors.Hand };
            _notesLink.Click += (s, e) => OpenNotesDownload();
            var notesDlLine = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize     = 11.5,
                Foreground   = C.BrushText
            };
            notesDlLine.Inlines.Add(new Run(Localizer.T("下载地址：")));
            notesDlLine.Inlines.Add(_notesLink);
            // Shown by ApplyResult only when the remote download URL uses plain http.
            _notesHttp = new TextBlock {
                Text          = Localizer.T("下载地址也是非加密连接（http），拿回来的文件本软件不校验其完整性。"),
                FontSize      = 10.5,
                Foreground    = C.BrushAmber,
                TextWrapping  = TextWrapping.Wrap,
                Margin        = new Thickness(0, 3, 0, 0),
                Visibility    = Visibility.Collapsed
            };
            _notesDownload = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Margin     = new Thickness(0, 6, 0, 0)
            };
            _notesDownload.Children.Add(notesDlLine);
            _notesDownload.Children.Add(_notesHttp);
            var notesBody = new StackPanel();
            notesBody.Children.Add(_txtNotes);
            notesBody.Children.Add(_notesDownload);
            // MaxHeight 135 caps the card; longer notes scroll vertically inside it, and
            // horizontal scrolling is off so the text wraps.
            _notesPanel.Children.Add(new Border
            {
                Background       = C.BrushSurfaceAlt,
                BorderBrush      = C.BrushBorder,
                BorderThickness  = new Thickness(1),
                CornerRadius     = new CornerRadius(6),
                Padding          = new Thickness(12, 10, 12, 10),
                MaxHeight        = 135,
                Child            = new ScrollViewer
                {
                    VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content                      = notesBody
                }
            });
            col.Children.Add(_notesPanel);

            // Hidden until ApplyShaHex receives a 64-character value.
            _shaPanel = new StackPanel { Visibility = Visibility.Collapsed };
            _shaPanel.Margin = new Thickness(0, 0, 0, 12);
            var shaTopLine = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            shaTopLine.Inlines.Add(new Run(Localizer.T("发布包 SHA-256")) { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = C.BrushText });
            shaTopLine.Inlines.Add(new Run(Localizer.T("（与官网或安装包内 README 中的值一致后再安装）")) { FontSize = 10.5, Foreground = C.BrushTextFaint });
            _shaPanel.Children.Add(shaTopLine);
            // NoWrap with a horizontal scrollbar keeps the hash on a single monospaced line
            // instead of breaking it.
            _txtSha = new TextBox
            {
                Text = "",
                IsReadOnly                    = true,
                FontFamily                    = new FontFamily("Consolas"),
                FontSize                      = 11.5,
                Foreground                    = C.BrushTextMid,
                Background                    = Brushes.Transparent,
                BorderThickness               = new Thickness(0),
                TextWrapping                  = TextWrapping.NoWrap,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalContentAlignment      = VerticalAlignment.Center,
                Padding                   = new Thickness(10, 6, 8, 6)
            };
            // 窄分割线切两栏
            var shaDivider = new Border
            {
                Width = 1,
                Background = C.BrushBorder,
                Margin = new Thickness(0, 6, 0, 6)
            };
            _shaCopyText = new TextBlock
            {
                Text = Localizer.T("复制"),
                FontSize = 11,
                Foreground = C.BrushTextMid,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0)
            };

            // 复制小图标画两份（一份复制的方框一份打勾的）靠 Visibility 切换
            var r = 14.0;
            // w is the stroke thickness of the copy icon. r, set just above, is the 14-unit
            // Viewbox side that scales the 24 by 24 icon host down.
            var w = 2.0;
            // 复制：里侧方框 + 外露一条顶边和一条左边示意（设计上两片叠加）
            _shaIcoCopy = new Path {
                Width  = 18, Height = 18, Stretch = Stretch.Uniform,
                Data            = Geometry.Parse("M 5,5 H 13 V 13 H 5 Z M 3,9 H 2 V 1 H 10 V 2"),
                Stroke          = C.BrushTextFaint,
                StrokeThickness = w,
                StrokeLineJoin  = PenLineJoin.Round
            };
            // 勾
            _shaIcoCheck = new Path {
                Width  = 18, Height = 18, Stretch = Stretch.Uniform,
                Data            = Geometry.Parse("M 2,7.5 L 5.5,11 L 12,3.5"),
                Stroke          = C.BrushSuccess,
                StrokeThickness = 2.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap   = PenLineCap.Round,
                StrokeLineJoin     = PenLineJoin.Round,
                Visibility = Visibility.Collapsed
            };
            // Both icons share one grid cell; SetShaCopyVisual keeps exactly one of them visible.
            var iconHost = new Grid {
                Width = 24, Height = 24
            };
            iconHost.Children.Add(_shaIcoCopy);
            iconHost.Children.Add(_shaIcoCheck);
            var rightCol = new StackPanel { Orientation = Orientation.Horizontal };
            rightCol.Children.Add(new Viewbox {
                Width = r, Height = r, Stretch = Stretch.Uniform,
                Child = iconHost
            });
            rightCol.Children.Add(_shaCopyText);

            // The content is the icon plus its label, and SetShaCopyVisual swaps both after a
            // copy.
            _btnShaCopy = new Button
            {
                Background      = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding         = new Thickness(10, 4, 10, 4),
                MinHeight       = 26,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor          = Cursors.Hand,
                Content         = rightCol
            };
            _btnShaCopy.Click += (s, e) => CopySha();

            // The star column gives the hash all spare width, while the divider and the copy
            // button size to their content.
            var shaRow = new Grid();
            shaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            shaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            shaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_txtSha, 0);
            Grid.SetColumn(shaDivider, 1);
            Grid.SetColumn(_btnShaCopy, 2);
            shaRow.Children.Add(_txtSha);
            shaRow.Children.Add(shaDivider);
            shaRow.Children.Add(_btnShaCopy);

            _shaPanel.Children.Add(new Border
            {
                Background       = C.BrushSurfaceAlt,
                BorderBrush      = C.BrushBorderStrong,
                BorderThickness  = new Thickness(1),
                CornerRadius     = new CornerRadius(6),
                Child            = shaRow
            });
            col.Children.Add(_shaPanel);

            // 分隔线，下面是高级选项
            col.Children.Add(new Border { Height = 1, Background = C.BrushBorder, Margin = new Thickness(0, 2, 0, 8) });

            // 「高级」按钮与开机自动检测开关同一行
            _chkAuto = new CheckBox
            {
                Content    = new TextBlock { Text = Localizer.T("软件启动时静默检测新版本（连不上就不出声）"), TextWrapping = TextWrapping.Wrap },
                FontSize   = 12,
                IsChecked  = auto,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Center
            };
            // Toggles _advPanel through SetAdvancedOpen; the click handler is attached further
            // down, once the panel exists.
            var advToggle = new Button
            {
                Content         = Localizer.T("高级：更新服务器地址"),
                FontSize        = 11.5,
                Padding         = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment   = VerticalAlignment.Center,
                Background      = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground      = C.BrushAccentHover,
                Cursor          = Cursors.Hand,
                ToolTip         = Localizer.T("自托管或内网部署时才需要改")
            };
            var advRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            advRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            advRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            Grid.SetColumn(advToggle, 0);
            Grid.SetColumn(_chkAuto, 1);
            advRow.Children.Add(advToggle);
            advRow.Children.Add(_chkAuto);
            col.Children.Add(advRow);

            // Collapsed by default. It opens through the toggle or through the public
            // SetAdvancedOpen.
            _advPanel = new StackPanel { Visibility = Visibility.Collapsed };
            col.Children.Add(_advPanel);

            // The ?? "" keeps Text non-null if settings return null for the URL.
            _txtUrl = new TextBox { Text = url ?? "", FontSize = 12, AcceptsReturn = false, TextWrapping = TextWrapping.Wrap };
            _txtUrl.Margin = new Thickness(0, 0, 0, 3);
            _advPanel.Children.Add(Line(Localizer.T("版本文件地址（服务器上的 version.json）")));
            _advPanel.Children.Add(_txtUrl);
            // The next state is taken from the current visibility, so each click flips it.
            advToggle.Click += (s, e) => { SetAdvancedOpen(_advPanel.Visibility != Visibility.Visible); };

            _lblPlainHttp = new TextBlock {
                Text       = Localizer.T("注意：非加密连接（http）。取回的版本号与下载地址在网络上任何人可改，本软件不校验其完整性，请只在自家内网这样用。"),
                FontSize   = 10,
                Foreground = C.BrushAmber,
                TextWrapping = TextWrapping.Wrap,
                Margin     = new Thickness(0, 0, 0, 3),
                Visibility = Visibility.Collapsed
            };
            _advPanel.Children.Add(_lblPlainHttp);

            // Both handlers run on every edit, so the http warning and the button state follow the
            // text as it is typed.
            _txtUrl.TextChanged += (s, e) => ReflowUrlWarning();
            _txtUrl.TextChanged += (s, e) => UpdateCheckButtonState();

            // These handlers were attached after Text was set, so the two calls below apply the
            // warning and button state for the address loaded from settings.
            Children.Add(col);
            ReflowUrlWarning();
            UpdateCheckButtonState();

            // Stops the copy timer so its Tick does not run after the pane leaves the visual tree.
            // The timer object itself is kept.
            Unloaded += (s, e) =>
            {
                if (_shaCopyTimer != null) _shaCopyTimer.Stop();
            };
        }

        // ---------- 检查逻辑 ----------

        void ReflowUrlWarning()
        {
            if (_lblPlainHttp == null || _txtUrl == null) return;
            // Tested on the raw, untrimmed text through UpdateChecker.IsPlainHttp.
            _lblPlainHttp.Visibility = UpdateChecker.IsPlainHttp(_txtUrl.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        // 地址为空或正在检测时禁用检测按钮；地址为空时在提示里说明原因
        void UpdateCheckButtonState()
        {
            if (_btnCheck == null) return;
            // Whitespace-only input counts as empty; for example "   " disables the button and
            // sets the explanatory tooltip.
            bool has = (_txtUrl.Text ?? "").Trim().Length > 0;
            string why = has ? null : Localizer.T("还没有填写服务器地址。");
            _btnCheck.IsEnabled = has && !_busy;
            _btnCheck.ToolTip = why;
            // The tooltip shows on the disabled button only when there is a reason. While busy
            // with a filled address, why is null and nothing is shown.
            ToolTipService.SetShowOnDisabled(_btnCheck, why != null);
        }

        public void CheckNow()
        {
            // CheckNow is public, so this guard stops a second request even when the caller
            // bypasses the disabled button.
            if (_busy) return;
            string url = (_txtUrl.Text ?? "").Trim();
            // 没填地址就不去连接，直接提示
            if (url.Length == 0)
            {
                _txtResult.Foreground = C.BrushText;
                _txtResult.FontWeight = FontWeights.Normal;
                _resultBanner.Background = C.BrushSurfaceAlt;
                _notesPanel.Visibility = Visibility.Collapsed;
                // Clearing _last keeps LastInfo from reporting a result for an address that is no
                // longer being checked.
                _last = null;
                _txtResult.Text = Localizer.T("还没有填写服务器地址。地址要指向一份静态 JSON（version.json）；服务器还没架起来之前这一格就是空的，先填好再点检测。");
                ApplyShaHex(null);
                return;
            }
            // _busy is set before the button refresh so the button goes disabled for the whole
            // request.
            _busy = true;
            UpdateCheckButtonState();
            _txtResult.Foreground = C.BrushText;
            _txtResult.FontWeight = FontWeights.Normal;
            _resultBanner.Background = C.BrushSurfaceAlt;
            // The message shows the normalized form of the address, while CheckAsync receives the
            // trimmed address as typed.
            _txtResult.Text = Localizer.Tf("正在连接 {0} …", UpdateChecker.NormalizeUrl(url));
            // ApplyResult is the only place that clears _busy, on both success and failure.
            UpdateChecker.CheckAsync(url, ApplyResult);
        }

        void OpenHomepage()
        {
            try
            {
                // UseShellExecute hands the URL to the system's default handler. Any exception is
                // reported in the banner instead of propagating.
                Process.Start(new ProcessStartInfo(HomepageUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _txtResult.FontWeight = FontWeights.Normal;
                _resultBanner.Background = C.BrushSurfaceAlt;
                _txtResult.Text = Localizer.Tf("打不开那个网址：{0}", ex.Message) + "\n" + Localizer.T("可以把官网地址手动复制到浏览器里。");
            }
        }

        void OpenNotesDownload()
        {
            string url = _notesUrl ?? "";
            // Only an address that IsHttpUrl accepts is launched; anything else leaves a message
            // in the banner and opens nothing.
            if (!UpdateChecker.IsHttpUrl(url))
            {
                _txtResult.FontWeight = FontWeights.Normal;
                _resultBanner.Background = C.BrushSurfaceAlt;
                _txtResult.Text = Localizer.T("这个下载地址不是有效的 http/https 链接，软件已拦下；可从说明卡手动复制地址到浏览器。");
                return;
            }
            try
            {
                // Same shell launch and error reporting as OpenHomepage, applied to the sanitized
                // download URL.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _txtResult.FontWeight = FontWeights.Normal;
                _resultBanner.Background = C.BrushSurfaceAlt;
                _txtResult.Text = Localizer.Tf("打不开那个网址：{0}", ex.Message) + "\n" + Localizer.T("可以把官网地址手动复制到浏览器里。");
            }
        }

        // 把更新地址和自动检测开关写回设置
        public void SaveSettings()
        {
            // The trimmed address is saved, and the check box is stored as the string "1" or "0".
            string url = (_txtUrl.Text ?? "").Trim();
            string auto = _chkAuto.IsChecked == true ? "1" : "0";
            string err;
            // Both keys are written in one Mutate call, and its error text goes to err.
            AppSettings.Mutate(d =>
            {
                d["update_url"] = url;
                d["auto_check"] = auto;
            }, out err);
        }

        // 小号说明文字
        static TextBlock Line(string t)
        {
            // Shared style for the small caption lines of the advanced section.
            return new TextBlock { Text = t, FontSize = 11.5, Margin = new Thickness(0, 0, 0, 3) };
        }

        void CopySha()
        {
            if (_txtSha == null || _btnShaCopy == null) return;
            // The text is trimmed, and an empty hash makes the click do nothing.
            string h = (_txtSha.Text ?? "").Trim();
            if (h.Length == 0) return;
            // If setting the clipboard throws, for example because another process holds it, the
            // method returns without showing the copied state.
            try { Clipboard.SetText(h); } catch { return; }
            SetShaCopyVisual(true);
            // The first copy creates the timer. Its Tick stops it and puts the button back to the
            // copy icon and label.
            if (_shaCopyTimer == null)
            {
                _shaCopyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                _shaCopyTimer.Tick += (s, ev) =>
                {
                    _shaCopyTimer.Stop();
                    SetShaCopyVisual(false);
                };
            }
            // Stop then Start restarts the 1.5 second countdown. A second copy within that time
            // keeps the copied state for 1.5 seconds after the last click.
            _shaCopyTimer.Stop();
            _shaCopyTimer.Start();
        }

        void SetShaCopyVisual(bool copied)
        {
            // Guard for a call made before the icons and label exist.
            if (_shaCopyText == null || _shaIcoCopy == null || _shaIcoCheck == null) return;
            _shaIcoCopy.Visibility = copied ? Visibility.Collapsed : Visibility.Visible;
            _shaIcoCheck.Visibility = copied ? Visibility.Visible : Visibility.Collapsed;
            _shaCopyText.Text = Localizer.T(copied ? "已复制" : "复制");
            _shaCopyText.Foreground = copied ? C.BrushSuccess : C.BrushTextMid;
        }

        // 只有 64 个字符的校验值才显示；没有 sha256 时隐藏整块
        void ApplyShaHex(string hex)
        {
            if (_shaPanel == null || _txtSha == null) return;
            // Only the trimmed length is tested, not the characters. A 64-character value is
            // shown, and a 63-character one hides the whole panel.
            string t = (hex ?? "").Trim();
            bool ok = t.Length == 64;
            // Clearing the text when hiding also makes CopySha do nothing while the panel is
            // hidden.
            _txtSha.Text = ok ? t : "";
            _shaPanel.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
            // 藏起来时把「已复制」切回图标
            if (!ok) SetShaCopyVisual(false);
        }

        /// <summary>
        /// CheckAsync callback. err is used only when info is null.
        /// </summary>
        void ApplyResult(UpdateInfo info, string err)
        {
            // _busy is cleared and the button refreshed before either branch, so a failure also
            // allows a new check.
            _busy = false;
            UpdateCheckButtonState();
            if (info == null)
            {
                // A failure resets the banner, notes and hash so nothing from an earlier success
                // remains on screen.
                _last = null;
                _txtResult.FontWeight = FontWeights.Normal;
                _resultBanner.Background = C.BrushSurfaceAlt;
                _notesPanel.Visibility = Visibility.Collapsed;
                _txtResult.Text = Localizer.Tf("检测失败：{0}", err);
                ApplyShaHex(null);
                return;
            }
            _last = info;
            // One comparison drives the text colour, the font weight and the banner background.
            bool newer = AppVersion.IsNewer(info.Version);
            _txtResult.Foreground = newer ? C.BrushAccentHover : C.BrushText;
            _txtResult.FontWeight = newer ? FontWeights.SemiBold : FontWeights.Normal;
            // 有新版时把横幅底色换成强调色；否则保持浅底
            _resultBanner.Background = newer ? C.BrushAccentSoft : C.BrushSurfaceAlt;
            // The status text comes from DescribeStatus, which is also told whether the version is
            // newer.
            _txtResult.Text = Localizer.Fit(UpdateChecker.DescribeStatus(info, newer));

            string notes = UpdateChecker.NotesForUi(info);
            // The decision to show the link uses the raw info.Url, but the link text and the
            // launched address use the sanitized value.
            bool urlShown = info.Url.Length > 0;
            _notesUrl = urlShown ? UpdateChecker.SanitizeLine(info.Url) : "";
            _txtNotes.Text = Localizer.Fit(notes);
            _txtNotes.Visibility = notes.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The old Run is removed first so the link does not build up text across repeated
            // checks.
            _notesLink.Inlines.Clear();
            _notesLink.Inlines.Add(new Run(_notesUrl));
            _notesDownload.Visibility = urlShown ? Visibility.Visible : Visibility.Collapsed;
            // The http warning is tested on the raw info.Url, not on the sanitized copy.
            _notesHttp.Visibility = (info.Url.Length > 0 && UpdateChecker.IsPlainHttp(info.Url)) ? Visibility.Visible : Visibility.Collapsed;
            // The card shows if either part exists. For example, with empty notes and a URL
            // present, only the download line is visible because _txtNotes is collapsed.
            _notesPanel.Visibility = (notes.Length > 0 || urlShown) ? Visibility.Visible : Visibility.Collapsed;
            // A missing or wrong-length sha256 hides the hash row and resets the copy button.
            ApplyShaHex(info.Sha256);

            // The owner is notified after every successful check, newer or not, unlike
            // SilentStartupCheck.
            Action<UpdateInfo> cb = _onInfo;
            if (cb != null) cb(info);
        }

        // 开机静默检测：有新版才回调 onNewer，失败不出声
        public static void SilentStartupCheck(string url, bool auto, Action<UpdateInfo> onNewer)
        {
            // With the auto-check switch off, nothing is requested.
            if (!auto) return;
            // An address that normalizes to empty is skipped without any network request.
            if (string.IsNullOrEmpty(UpdateChecker.NormalizeUrl(url))) return;
            // Failures and versions that are not newer are dropped without any message; onNewer
            // may be null.
            UpdateChecker.CheckAsync(url, (info, err) =>
            {
                if (info == null) return;
                if (!AppVersion.IsNewer(info.Version)) return;
                if (onNewer != null) onNewer(info);
            });
        }
    }
}
