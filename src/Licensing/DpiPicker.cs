/*
 * Builds and shows modal WPF dialogs for batch image export settings: one picks an output DPI
 * under a ceiling derived from the selected page sizes, the other picks a size scale with an
 * optional security checkbox for PDF output. Two small types then hold per-file conversion
 * outcomes. In each dialog, preset radio buttons share a group with a custom text-box option, and
 * a local Update function re-validates on every edit and enables or disables OK. The OK handler
 * validates again before writing a result. The DPI dialog passes its value out through a callback,
 * while the scale dialog fills a ScaleResult that is returned only when the dialog closes with
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelraNia;
using TelraNia.Widgets;
using Rendering;

// 批量图片导出 UI。消息框走 UiMessageBox。
namespace Licensing
{
    /// <summary>
    /// BuildDpiDialog is internal and returns the window without showing it, so the window can be
    /// built apart from ShowDialog.
    /// </summary>
    static class DpiPicker
    {
        // 选择输出分辨率。pageSizesPt = 所选文件各自尺寸（pt）；多个文件时逐页各自封顶，不按最大尺寸一刀切。
        // 返回 DPI 数值，取消返回 0。
        public static int ShowDpiDialog(Window owner, IList<(double w, double h)> pageSizesPt)
        {
            int picked = 0;
            Window win = BuildDpiDialog(owner, pageSizesPt, dpi => picked = dpi);
            Localizer.Attach(win);
            // picked stays 0 unless the OK handler invokes the callback, and the ternary also
            // yields 0 whenever ShowDialog returns false or null, as on Cancel or closing the
            // window.
            return win.ShowDialog() != true ? 0 : picked;
        }

        internal static Window BuildDpiDialog(Window owner, IList<(double w, double h)> pageSizesPt, Action<int> setResult)
        {
            // maxSafe, from DpiCalculator.MinimumDpi, is the ceiling used for preset filtering,
            // the custom range and both validations. maxDpi, from MaximumDpi, only appears in the
            // multi-page hint text.
            int maxSafe = DpiCalculator.MinimumDpi(pageSizesPt);
            int maxDpi = DpiCalculator.MaximumDpi(pageSizesPt);
            // multi is false for a null list or a single page and only selects which hint text is
            // shown.
            bool multi = pageSizesPt != null && pageSizesPt.Count > 1;

            var presets = new[] { ("屏幕预览 (96 dpi)", 96), ("标准清晰 (150 dpi)", 150), ("高清打印 (300 dpi)", 300), ("超高清 (600 dpi)", 600) };
            // Presets above the ceiling are dropped; for example, with maxSafe 250 only the 96 and
            // 150 entries remain.
            var validPresets = presets.Where(p => p.Item2 <= maxSafe).ToArray();
            // 防御性兜底：即便所有预设都被裁掉，也强制提供一个最大可用档位防用户“无法选择”
            if (validPresets.Length == 0)
            {
                // This runs only when even 96 exceeds the ceiling. For example, with maxSafe 80
                // the sole option is labelled with 80 dpi, and because it has no description-table
                // entry it gets the fallback description.
                validPresets = new[] { ($"最大可用 ({maxSafe} dpi)", maxSafe) };
            }

            // Presets are in ascending order, so this ends on the highest one not above 150. That
            // is 150 when maxSafe is at least 150, otherwise 96 or the single fallback entry.
            int defaultIdx = 0;
            for (int i = 0; i < validPresets.Length; i++)
                if (validPresets[i].Item2 <= 150) defaultIdx = i;

            var win = new Window { Title = "选择输出分辨率", Width = 340, MinWidth = 340,
                MaxWidth = 340, SizeToContent = SizeToContent.Height, MinHeight = 150,
                MaxHeight = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner, ResizeMode = ResizeMode.NoResize, FontSize = 13 };
            WindowStyler.Apply(win);
            var panel = new StackPanel { Margin = new Thickness(12, 10, 12, 8) };

            panel.Children.Add(new TextBlock { Text = "请选择输出图片分辨率：", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });

            var descDict = new System.Collections.Generic.Dictionary<int, string>
            {
                { 96, "适合屏幕查阅与快速预览" },
                { 150, "推荐：日常查阅与工程归档" },
                { 300, "适用于图纸大幅面打印出图" },
                { 600, "印刷级精细输出，文件体积较大" }
            };

            var radios = new RadioButton[validPresets.Length];
            for (int i = 0; i < validPresets.Length; i++)
            {
                int dpi = validPresets[i].Item2;
                // Only the fallback entry from the empty-preset case misses this table.
                string desc = descDict.TryGetValue(dpi, out var d) ? d : "按所选页面各自尺寸算出，再高会被降采样";

                var card = DialogFactory.CreateRangeOption(validPresets[i].Item1, desc, "DpiGroup", out RadioButton rb, null);
                // Tag carries the dpi so the OK handler can read it back from whichever radio is
                // checked.
                rb.Tag = dpi;
                rb.IsChecked = i == defaultIdx;
                radios[i] = rb;
                panel.Children.Add(card);
            }

            string customDesc = $"输入 72 到 {maxSafe} 之间的整数";
            // The custom box starts at the smaller of 150 and maxSafe.
            var tbCustom = new TextBox { Text = Math.Min(150, maxSafe).ToString(), Width = 52, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            tbCustom.PreviewTextInput += (s, ev) =>
            {
                // Typed text is rejected if any character is not an ASCII digit, so signs, spaces
                // and separators cannot be typed in.
                foreach (char ch in ev.Text) { if (ch < '0' || ch > '9') { ev.Handled = true; return; } }
            };
            // Pastes are cancelled unless the clipboard holds non-empty text made only of ASCII
            // digits; non-text pastes are cancelled as well.
            DataObject.AddPastingHandler(tbCustom, (s, ev) =>
            {
                if (ev.DataObject.GetDataPresent(DataFormats.Text))
                {
                    string t = ev.DataObject.GetData(DataFormats.Text) as string;
                    if (!string.IsNullOrEmpty(t) && t.All(ch => ch >= '0' && ch <= '9')) return;
                }
                ev.CancelCommand();
            });

            var customPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            customPanel.Children.Add(tbCustom);
            customPanel.Children.Add(new TextBlock { Text = "dpi", VerticalAlignment = VerticalAlignment.Center });

            // The custom card uses the same DpiGroup as the presets, so checking it unchecks them.
            Border customCard = DialogFactory.CreateRangeOption("自定义", customDesc, "DpiGroup", out RadioButton rbCustom, customPanel);
            panel.Children.Add(customCard);
            // Focusing the box checks the custom option, which fires Checked and reruns
            // validation.
            tbCustom.GotFocus += (s, e) => rbCustom.IsChecked = true;

            // isLimited is true when the ceiling is below the largest preset, 600. It switches the
            // hint wording and colours the hint amber.
            bool isLimited = maxSafe < 600;
            string szHint = multi
                    ? $"所选页面最高可用 {maxSafe} ~ {maxDpi} dpi\n（按各页尺寸分别计算，每页各自封顶）"
                    : $"所选页面最高可用 {maxSafe} dpi";

            if (isLimited)
            {
                szHint += "\n💡 为保障图像无损渲染与系统稳定性，已自动启用保护算法计算可设置的最高分辨率。";
            }
            else
            {
                szHint += "\n分辨率越高，图片越清晰，文件越大。";
            }

            panel.Children.Add(new TextBlock { Text = szHint, FontSize = 11, Foreground = isLimited ? ThemeBrushes.BrushAmber : ThemeBrushes.BrushTextSub, Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap });

            panel.Children.Add(DialogFactory.CreateOkCancelBar(out Button btnOk, out var btnCa));

            win.Content = panel;

            // Only the custom option can fail here; a checked preset always leaves msg null. While
            // invalid, OK is disabled, carries the message as its tooltip, and that tooltip may
            // show on the disabled button.
            void Update()
            {
                string msg = null;
                if (rbCustom.IsChecked == true)
                {
                    if (!int.TryParse(tbCustom.Text.Trim(), out int v) || v < 72 || v > maxSafe)
                        msg = $"请输入 72～{maxSafe} 之间的整数 DPI。";
                }
                btnOk.IsEnabled = msg == null;
                btnOk.ToolTip = msg;
                ToolTipService.SetShowOnDisabled(btnOk, msg != null);
            }

            // Validation reruns on text edits and whenever the custom option is checked or
            // unchecked, so switching back to a preset re-enables OK.
            tbCustom.TextChanged += (s, e) => Update(); rbCustom.Checked += (s, e) => Update(); rbCustom.Unchecked += (s, e) => Update();
            // The initial run sets the OK state for the starting selection.
            Update();

            int picked = 0;
            // The range check is repeated here. On failure it shows an error box, focuses and
            // selects the box text, and returns with the dialog still open.
            btnOk.Click += (s, e) => { if (rbCustom.IsChecked == true)
                {
                    if (!int.TryParse(tbCustom.Text.Trim(), out int v) || v < 72 || v > maxSafe)
                    {
                        UiMessageBox.Show(owner, $"请输入 72～{maxSafe} 之间的整数 DPI。", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error); tbCustom.Focus(); tbCustom.SelectAll(); return;
                    }
                    picked = v;
                }
                else { var r = radios.FirstOrDefault(x => x.IsChecked == true); picked = r != null ? (int)r.Tag : validPresets[defaultIdx].Item2; }
                // setResult runs before DialogResult is set, because assigning DialogResult closes
                // the modal window and ShowDialog then returns true.
                setResult(picked); 
                win.DialogResult = true; 
            };
            btnCa.Click += (s, e) => win.DialogResult = false;
            return win;
        }
    }

    // 选择输出尺寸比例（图片导出 / 图片转 PDF）。返回选择的缩放比例（0~1），取消返回 0。
    internal sealed class ScaleResult { public double Scale { get; set; } public bool SecurityRequested { get; set; } }

    internal static class ScalePicker
    {
        /// <summary>
        /// withSecurity false drops the checkbox and uses the image heading. The start scale is
        /// 1.0, and the null returned on cancel becomes 0 via ?? .
        /// </summary>
        public static double PickScale(Window owner, int srcW, int srcH) => ShowScaleDialogCore(owner, srcW, srcH, 1.0, withSecurity: false)?.Scale ?? 0;

        // 新接口：返回 "预设+自定义"+可选复选框 的完整结果。currentScale 为当前图片分的缩放比例（0~1），用于判断是否命中按钮或作为自定义输入的回显。
        public static ScaleResult ShowScaleDialog(Window owner, int srcW, int srcH, double currentScale = 1)
            => ShowScaleDialogCore(owner, srcW, srcH, currentScale, withSecurity: true);

        private static ScaleResult ShowScaleDialogCore(Window owner, int srcW, int srcH, double currentScale, bool withSecurity)
        {
            var presets = new[] { ("100%（原始尺寸）", 1.0), ("50%", 0.5), ("30%", 0.3) };
            // currentScale is clamped to 0.01..1 before matching and echoing. For example, 1.7
            // becomes 1.0 and 0 becomes 0.01.
            currentScale = Math.Max(0.01, Math.Min(1.0, currentScale));
            int defaultIdx = 0; bool anyMatch = true;

            for (int i = 0; i < presets.Length; i++)
            {
                // A preset counts as a match within 0.0005. anyMatch stays true only when no
                // preset matches, and then the custom option is checked later. For example, 0.75
                // selects custom with 75 in the box.
                if (Math.Abs(presets[i].Item2 - currentScale) < 0.0005)
                {
                    defaultIdx = i; anyMatch = false; break;
                }
            }

            var win = new Window { Title = "选择输出尺寸比例", Width = 340, MinWidth = 340,
                MaxWidth = 340, SizeToContent = SizeToContent.Height, MinHeight = 150,
                MaxHeight = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner, ResizeMode = ResizeMode.NoResize, FontSize = 13 };
            WindowStyler.Apply(win);
            var panel = new StackPanel { Margin = new Thickness(12, 10, 12, 8) };

            panel.Children.Add(new TextBlock { Text = withSecurity ? "请选择输出 PDF 的尺寸缩放比例：" : "请选择输出图片的尺寸缩放比例：", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            // The source-size line appears only when both dimensions are positive.
            if (srcW > 0 && srcH > 0) panel.Children.Add(new TextBlock { Text = $"原图尺寸：{srcW} × {srcH} 像素", FontSize = 11, Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 0, 0, 8) });
            var radios = new RadioButton[presets.Length]; var lbls = new TextBlock[presets.Length];

            for (int i = 0; i < presets.Length; i++)
            {
                // Target size is rounded per axis; for example, 2000 × 1500 at 0.3 shows 600 ×
                // 450. Only srcW is tested before showing it.
                double scale = presets[i].Item2; string dim = srcW > 0 ? $"  →  {(int)Math.Round(srcW * scale)} × {(int)Math.Round(srcH * scale)} px" : "";

                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
                var rb = new RadioButton { Content = presets[i].Item1, Tag = scale, IsChecked = i == defaultIdx, VerticalAlignment = VerticalAlignment.Center, MinWidth = 140, GroupName = "ScaleGroup" };
                var lbl = new TextBlock { Text = dim, FontSize = 11, Foreground = ThemeBrushes.BrushTextSub, VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(rb); row.Children.Add(lbl);
                radios[i] = rb; lbls[i] = lbl; panel.Children.Add(row);
            }

            var customRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            var rbCustom = new RadioButton { Content = "自定义：", VerticalAlignment = VerticalAlignment.Center, MinWidth = 72, GroupName = "ScaleGroup" };
            // The box echoes currentScale as a percentage, for example 0.5 as 50.
            var tbCustom = new TextBox { Text = NumberText.FormatInvariant(currentScale * 100, "0.##"), Width = 50, Margin = new Thickness(6, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            var pctLabel = new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var lblCustomSize = new TextBlock { FontSize = 11, Foreground = ThemeBrushes.BrushTextSub, VerticalAlignment = VerticalAlignment.Center };

            tbCustom.TextChanged += (_, _) =>
            {
                // The live preview needs a finite positive percentage and a positive width, and
                // otherwise is blanked. It does not apply the 100 upper bound that Update
                // enforces.
                if (NumberText.TryParseFinite(tbCustom.Text.Trim(), out double cp) && cp > 0 && srcW > 0)
                {
                    double cs = cp / 100.0;
                    lblCustomSize.Text = $"→  {(int)Math.Round(srcW * cs)} × {(int)Math.Round(srcH * cs)} px";
                }
                else lblCustomSize.Text = "";
            };
            customRow.Children.Add(rbCustom); customRow.Children.Add(tbCustom); customRow.Children.Add(pctLabel); customRow.Children.Add(lblCustomSize);
            panel.Children.Add(customRow);
            // Checking custom here unchecks preset 0, which was preselected with defaultIdx 0,
            // through the shared group.
            if (anyMatch) rbCustom.IsChecked = true;
            tbCustom.GotFocus += (_, _) => rbCustom.IsChecked = true;

            // 设密与签名复选框（仅 PDF 模式提供，图片提取不变）
            CheckBox chkSecurity = null;
            // chkSecurity stays null without withSecurity, so SecurityRequested reads false.
            if (withSecurity)
            {
                chkSecurity = new CheckBox { Content = "同时设置 PDF 密码加密或数字签名…", Margin = new Thickness(0, 10, 0, 0), IsChecked = false };
                panel.Children.Add(chkSecurity);
            }

            panel.Children.Add(new TextBlock { Text = "比例越小，文件越小；100% 保持原始像素数不变。", FontSize = 11, Foreground = ThemeBrushes.BrushTextSub, Margin = new Thickness(0, 8, 0, 10), TextWrapping = TextWrapping.Wrap });

            panel.Children.Add(DialogFactory.CreateOkCancelBar(out Button btnOk, out var btnCa));
            win.Content = panel;

            void Update()
            {
                string msg = null;
                if (rbCustom.IsChecked == true)
                {
                    // The accepted range is any finite value above 0 and at most 100, for example
                    // 0.5 or 100.
                    if (!NumberText.TryParseFinite(tbCustom.Text.Trim(), out double v) || v <= 0 || v > 100)
                        msg = "请输入 1～100 之间的百分比数值。";
                }
                btnOk.IsEnabled = msg == null;
                btnOk.ToolTip = msg;
                ToolTipService.SetShowOnDisabled(btnOk, msg != null);
            }

            tbCustom.TextChanged += (_, _) => Update(); rbCustom.Checked += (_, _) => Update(); rbCustom.Unchecked += (_, _) => Update();
            Update();

            // result starts at the clamped currentScale and is returned only when DialogResult is
            // true; otherwise the method returns null.
            var result = new ScaleResult { Scale = currentScale };
            btnOk.Click += (s, e) =>
            {
                if (rbCustom.IsChecked == true)
                {
                    if (!NumberText.TryParseFinite(tbCustom.Text.Trim(), out double v) || v <= 0 || v > 100)
                    {
                        UiMessageBox.Show(owner, "请输入 1～100 之间的百分比数值。", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error); tbCustom.Focus(); tbCustom.SelectAll(); return;
                    }
                    // The percentage becomes a fraction, for example 25 becomes 0.25.
                    result.Scale = v / 100.0;
                }
                else
                {
                    var r = radios.FirstOrDefault(x => x.IsChecked == true);
                    result.Scale = r != null ? (double)r.Tag : presets[defaultIdx].Item2;
                }

                result.SecurityRequested = chkSecurity?.IsChecked == true;
                win.DialogResult = true;
            };
            btnCa.Click += (s, e) => win.DialogResult = false;

            Localizer.Attach(win);
            return win.ShowDialog() == true ? result : null;
        }
    }

    // 转换结果（只反映导出成功/失败）。
    internal sealed class ConversionRow
    {
        /// <summary>
        /// The string fields start empty rather than null.
        /// </summary>
        public bool Ok; public bool Canceled; public string Input = "";
        public string Output = ""; public string Message = "";
    }

    internal sealed class BatchResult
    {
        /// <summary>
        /// Rows is readonly only as a reference; the list itself can still be added to.
        /// </summary>
        public readonly System.Collections.Generic.List<ConversionRow> Rows = new();
        public bool Canceled;

        /// <summary>
        /// OkCount is recounted on each read. FailCount is every row without Ok, so canceled rows
        /// count as failures unless Ok is also set.
        /// </summary>
        public int OkCount {
            get
            {
                int n = 0;
                foreach (var r in Rows) if (r.Ok) n++;
                return n;
            }
        }

        public int FailCount => Rows.Count - OkCount;
    }
}
