/*
 * A modal WPF dialog that edits a watermark specification. It builds its whole layout in code and
 * seeds every field from the passed-in spec, or from a default one. On apply it parses, clamps and
 * validates the fields into a new WatermarkSpec exposed through Result. RefreshEnabled keeps the
 * text/image mode, the range box and the status line in step; it runs once at the end of
 * construction and again after every image, colour or scope change. Two paths set DialogResult to
 * true: a validated Result, or RemoveRequested with Result still null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelraNia;
using TelraNia.Ui;
using TelraNia.Widgets;
using PdfTools;

namespace App.Redaction
{
    /// <summary>
    /// 水印 —— 半透明规格输出。
    /// 内容来自你自己的文字或图片；层级二选。
    /// </summary>
    internal sealed class WatermarkDialogWindow : Window
    {
        private readonly TextBox _text;
        private readonly TextBox _imagePath;
        private readonly Button _pickImage;
        private readonly Button _clearImage;
        private readonly ColorAlphaRow _color;
        private readonly TextBox _fontPt;
        private readonly TextBox _imgWPt;
        /// <summary>
        /// Clamped starting sizes. TryAccept falls back to them for whichever size box the current
        /// mode does not use, so an unparsable inactive box keeps the value that was already in
        /// effect.
        /// </summary>
        private readonly double _initFontPt;
        private readonly double _initImgW;
        private readonly TextBox _angle;
        private readonly TextBox _spacing;
        private readonly TextBox _offX;
        private readonly TextBox _offY;
        private readonly ComboBox _scope;
        private readonly TextBox _range;
        private readonly CheckBox _above;
        private readonly TextBlock _status;
        /// <summary>
        /// Never below 1. It is passed to PageRanges and shown in the range tooltip and the status
        /// line.
        /// </summary>
        private readonly int _pageCount;

        /// <summary>
        /// Stays null until TryAccept succeeds, and stays null when the dialog closes through the
        /// remove button.
        /// </summary>
        public WatermarkSpec Result { get; private set; }
        public bool RemoveRequested { get; private set; }

        public WatermarkDialogWindow(Window owner, WatermarkSpec current, int pageCount)
        {
            // A null spec is replaced by a default one, so every initializer below can read from
            // it without null checks.
            var initial = current ?? new WatermarkSpec();
            // A page count of 0 or less becomes 1, for example 0 → 1.
            _pageCount = Math.Max(1, pageCount);
            Title = "水印 / 半透明规格输出";
            Width = 600;
            // 纵向自适应到内容；宽度保持现有 600 作 MinWidth/MaxWidth 兜底。
            SizeToContent = SizeToContent.Height;
            MaxHeight = 640;
            MinWidth = 560;
            MaxWidth = 600;
            ResizeMode = ResizeMode.NoResize;
            Background = ThemeBrushes.BrushSurfaceAlt;
            WindowStyler.Apply(this);
            FontSize = 13;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // WPF rejects an owner window that has not been shown yet, so the owner is only
            // attached when it is visible.
            if (owner != null && owner.IsVisible)
                Owner = owner;

            var grid = new Grid { Margin = new Thickness(16, 14, 16, 12) };
            // Eleven auto-height rows. Indices 0–10 hold, in order: intro, text, image, colour,
            // size pair, angle/spacing pair, offset pair, scope, layer checkbox, status and
            // buttons.
            for (int i = 0; i < 11; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var intro = new TextBlock
            {
                Text = "水印内容是您自己的文字或图片，软件不附加任何标记。" +
                          "长度单位是 pt（1pt = 1/72 英寸），换算到每种页面的显示尺寸由软件自己算。",
                Foreground = ThemeBrushes.BrushTextMid, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(intro, 0);
            grid.Children.Add(intro);

            _text = new TextBox { Text = initial.Text ?? "", Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            AddRow(grid, 1, "文字：", _text, "整页重复的水印文字；会按字号与间距铺成格点。");

            // 图片：选择 / 清除。只记路径。两框共存时图片优先。
            var imgRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            imgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            imgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            imgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            imgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var imgLabel = new TextBlock
            {
                Text = "图片：", VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(imgLabel, 0);
            imgRow.Children.Add(imgLabel);
            _imagePath = new TextBox
            {
                Text = initial.ImagePath ?? "", IsReadOnly = true, Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0), ToolTip = "只记路径；图片选了就用图片，清掉就回到文字。"
            };
            Grid.SetColumn(_imagePath, 1);
            imgRow.Children.Add(_imagePath);
            _pickImage = ButtonFactory.CreateInlineButton("选择…");
            _pickImage.Margin = new Thickness(0, 0, 6, 0);
            _pickImage.Click += delegate { PickImageFile(); };
            Grid.SetColumn(_pickImage, 2);
            imgRow.Children.Add(_pickImage);
            _clearImage = ButtonFactory.CreateInlineButton("清除");
            _clearImage.Click += delegate { _imagePath.Text = ""; RefreshEnabled(); };
            Grid.SetColumn(_clearImage, 3);
            imgRow.Children.Add(_clearImage);
            Grid.SetRow(imgRow, 2);
            grid.Children.Add(imgRow);

            // The colour is passed as an RGB hex string, and opacity travels separately as alpha.
            // For example, an opacity of 0.5 gives 127.5, which Math.Round's default to-even rule
            // turns into 128.
            _color = new ColorAlphaRow
            {
                Label = "颜色 / 不透明度",
                MinAlpha = 5,
                InitColor = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}",
                    initial.Color.R, initial.Color.G, initial.Color.B),
                InitAlpha = (int)Math.Round(WatermarkSpec.ClampOpacity(initial.Opacity) * 255.0),
                Margin = new Thickness(96, 0, 0, 8)
            };
            // The status line shows the opacity percentage, so a colour change has to refresh it.
            _color.ColorChanged += delegate { RefreshEnabled(); };
            Grid.SetRow(_color, 3);
            grid.Children.Add(_color);

            // Values are clamped before they are displayed, so the boxes and the fallback fields
            // start out identical.
            _initFontPt = WatermarkSpec.ClampFontPt(initial.FontPt);
            _initImgW = WatermarkSpec.ClampImageWidthPt(initial.ImageWidthPt);
            _fontPt = Num(_initFontPt);
            _imgWPt = Num(_initImgW);
            AddRow(grid, 4, "字号 (pt)：", _fontPt, "图片宽度 (pt)：", _imgWPt,
                "文字字号 / 图片印出来的宽度（高度按原图比例）。");
            _angle = Num(WatermarkSpec.NormalizeAngle(initial.AngleDeg));
            _spacing = Num(WatermarkSpec.ClampSpacingPt(initial.SpacingPt));
            AddRow(grid, 5, "角度 (°)：", _angle, "间距 (pt)：", _spacing,
                "正值逆时针；间距是相邻两枚的中心距（两个方向同值）。");
            // Offsets are shown exactly as stored; no clamp is applied to them.
            _offX = Num(initial.OffsetXPt);
            _offY = Num(initial.OffsetYPt);
            AddRow(grid, 6, "起始偏移 X (pt)：", _offX, "起始偏移 Y (pt)：", _offY,
                "整张格点的相位；用来把压在字上的格子挪开。");

            // 范围
            var scopeRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            scopeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            scopeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            scopeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var scopeLabel = new TextBlock
            {
                Text = "页码规则：", VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(scopeLabel, 0);
            scopeRow.Children.Add(scopeLabel);
            _scope = new ComboBox { Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            _scope.Items.Add(Localizer.T("全部页"));
            _scope.Items.Add(Localizer.T("奇数页"));
            _scope.Items.Add(Localizer.T("指定范围"));
            // This relies on the item order matching the enum values: TryAccept casts the index
            // back to WatermarkPageScope, and both RefreshEnabled and TryAccept treat index 2 as
            // the range case.
            _scope.SelectedIndex = (int)initial.Scope;
            Grid.SetColumn(_scope, 1);
            scopeRow.Children.Add(_scope);
            _range = new TextBox
            {
                Text = initial.RangeText ?? "",
                Height = 28, VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = Localizer.Tf("例如 1-3,5（与导出选页同一套写法；共 {0} 页）", _pageCount)
            };
            Grid.SetColumn(_range, 2);
            scopeRow.Children.Add(_range);
            // The handler is attached only after SelectedIndex is set and _range exists. If it
            // fired earlier, RefreshEnabled would run before _status is assigned and throw.
            _scope.SelectionChanged += delegate { RefreshEnabled(); };
            Grid.SetRow(scopeRow, 7);
            grid.Children.Add(scopeRow);

            _above = new CheckBox
            {
                Content = new TextBlock { Text = "压在标注之上（不勾 = 垫在标注之下；页面本体永远在水印下面）",
                                          TextWrapping = TextWrapping.Wrap },
                IsChecked = initial.AboveContent,
                Margin = new Thickness(96, 0, 0, 8),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(_above, 8);
            grid.Children.Add(_above);

            _status = new TextBlock
            {
                Foreground = ThemeBrushes.BrushTextMid, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(_status, 9);
            grid.Children.Add(_status);

            var btnRow = new Grid();
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Skips all validation. The caller sees RemoveRequested with a null Result.
            var remove = new Button { Content = "移除已应用的水印", Height = 32,
                                      HorizontalAlignment = HorizontalAlignment.Left };
            remove.Click += delegate
            {
                RemoveRequested = true;
                // Setting DialogResult closes a dialog that was opened with ShowDialog.
                DialogResult = true;
            };
            Grid.SetColumn(remove, 0);
            btnRow.Children.Add(remove);
            // IsDefault lets Enter trigger apply. The cancel button's IsCancel makes Esc close
            // with DialogResult false, leaving Result and RemoveRequested untouched.
            var ok = new Button { Content = "应用", MinWidth = 64, Height = 32, IsDefault = true,
                                  Margin = new Thickness(0, 0, 8, 0) };
            ok.Click += delegate { TryAccept(); };
            Grid.SetColumn(ok, 2);
            btnRow.Children.Add(ok);
            var cancel = new Button { Content = "取消", MinWidth = 64, Height = 32, IsCancel = true };
            Grid.SetColumn(cancel, 3);
            btnRow.Children.Add(cancel);
            Grid.SetRow(btnRow, 10);
            grid.Children.Add(btnRow);

            Content = grid;
            Localizer.Attach(this);
            // This runs after every control exists, because the status text reads the image box,
            // the scope, the colour and the page count.
            RefreshEnabled();
            UiDialogChrome.Attach(this, null);
        }

        /// <summary>
        /// The "0.##" invariant format writes a dot decimal with at most two places, for example
        /// 12.345 → "12.35" and 36 → "36". This matches the invariant parsing used by TryAccept.
        /// </summary>
        private static TextBox Num(double v)
        {
            return new TextBox
            {
                Text = v.ToString("0.##", CultureInfo.InvariantCulture), Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The fixed 96-unit label column is shared by every row, and by the left margin of the
        /// colour row and the checkbox, so all labels line up.
        /// </summary>
        private static void AddRow(Grid g, int row, string label, FrameworkElement field, string tip)
        {
            var r = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var l = new TextBlock
            {
                Text = label, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(l, 0);
            r.Children.Add(l);
            field.ToolTip = tip;
            Grid.SetColumn(field, 1);
            r.Children.Add(field);
            Grid.SetRow(r, row);
            g.Children.Add(r);
        }

        /// <summary>
        /// The same tooltip goes on both fields. f1's margin is overwritten to leave a gap before
        /// the second label.
        /// </summary>
        private static void AddRow(Grid g, int row,
            string l1, FrameworkElement f1, string l2, FrameworkElement f2, string tip)
        {
            var r = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var a = new TextBlock
            {
                Text = l1, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(a, 0);
            r.Children.Add(a);
            f1.ToolTip = tip;
            f1.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(f1, 1);
            r.Children.Add(f1);
            var b = new TextBlock
            {
                Text = l2, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(b, 2);
            r.Children.Add(b);
            f2.ToolTip = tip;
            Grid.SetColumn(f2, 3);
            r.Children.Add(f2);
            Grid.SetRow(r, row);
            g.Children.Add(r);
        }

        /// <summary>
        /// The file is test-loaded with the current opacity. If loading fails, the stored path and
        /// the mode stay as they were.
        /// </summary>
        private void PickImageFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Localizer.T("图片") + " (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|" + Localizer.T("所有文件") + "|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog(this) != true) return;
            // 选的时候就验：读不出 = 不接受，免得确认时才报错。
            if (BitmapLoader.LoadCached(dlg.FileName, GetOpacity()) == null)
            {
                UiMessageBox.Show(this, Localizer.T("这张图读不出来（格式不支持或文件已损坏）。"),
                                Localizer.T("水印"), MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }
            _imagePath.Text = dlg.FileName;
            RefreshEnabled();
        }

        /// <summary>不透明度（0..1），取自颜色行的 alpha。</summary>
        private double GetOpacity()
        {
            // Alpha 0–255 is mapped to 0..1 and clamped; for example, A = 128 gives about 0.502
            // before the clamp.
            var c = _color.GetColor();
            return WatermarkSpec.ClampOpacity(c.A / 255.0);
        }

        /// <summary>
        /// A non-blank image path switches the dialog to image mode: only the width box is editable
        /// and the font box is locked. The range box is enabled only for scope index 2.
        /// </summary>
        private void RefreshEnabled()
        {
            bool hasImage = !string.IsNullOrWhiteSpace(_imagePath.Text);
            bool anysel = _scope.SelectedIndex == 2;
            _range.IsEnabled = anysel;
            _fontPt.IsEnabled = !hasImage;
            _imgWPt.IsEnabled = hasImage;
            string what = hasImage ? Localizer.T("图片") : Localizer.T("文字");
            // Any index other than 0 or 1, including -1, is described as the range case.
            string when = _scope.SelectedIndex == 0 ? Localizer.T("全部页") :
                              _scope.SelectedIndex == 1 ? Localizer.T("奇数页") : Localizer.T("指定范围");
            _status.Text = Localizer.Tf("当前：{0}水印，{1}，不透明度约 {2:0}% ；共 {3} 页。",
                                 what, when, GetOpacity() * 100.0, _pageCount);
            // The foreground is reset on every refresh, so the status line always goes back to the
            // neutral colour.
            _status.Foreground = ThemeBrushes.BrushTextMid;
        }

        /// <summary>
        /// 把文本框解析成有限实数；空白/非数/NaN/∞ 都算无效，并记入问题列表。
        /// </summary>
        private static bool TryParseField(TextBox tb, string what, List<string> problems, out double v)
        {
            v = 0.0;
            // NumberStyles.Float has no thousands separator and the culture is invariant, so "1,5"
            // is rejected while "1.5" and "1e2" are accepted. The message quotes the raw,
            // untrimmed text.
            if (double.TryParse((tb.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    && !double.IsNaN(v) && !double.IsInfinity(v))
                return true;
            problems.Add(Localizer.Tf("「{0}」不是一个数：{1}", Localizer.T(what), tb.Text ?? ""));
            return false;
        }

        /// <summary>
        /// 解析当前模式下用不到的数字格：读不出（含 NaN/∞）就由调用方保留初值，不报错。
        /// </summary>
        private static bool TryParseOptional(TextBox tb, out double v)
        {
            // Failure adds no problem entry; the caller keeps its fallback value instead.
            return double.TryParse((tb.Text ?? "").Trim(), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>
        /// Validation runs in stages: all numeric fields are parsed first and their problems are
        /// shown together; then text/image presence is checked, then the image is reloaded, then
        /// the page rule is checked. Only after all stages pass are the values clamped into Result
        /// and the dialog closed.
        /// </summary>
        private void TryAccept()
        {
            // A whitespace-only path counts as no image, the same test RefreshEnabled uses.
            bool hasImage = !string.IsNullOrWhiteSpace((_imagePath.Text ?? "").Trim());
            var problems = new List<string>();
            Control firstBad = null;
            // These defaults are only kept for the size box that the current mode treats as
            // optional.
            double fontPt = _initFontPt, imgWPt = _initImgW;
            double angle, sp2, offX, offY;
            if (hasImage)
            {
                // 两框共存且图片优先 —— 用不到的文字框的字号坏了不该拦图片水印。
                if (TryParseOptional(_fontPt, out double f)) fontPt = f;            // 没写/写错 → 保留已生效值
                if (!TryParseField(_imgWPt, "图片宽度 (pt)：", problems, out imgWPt)) firstBad = firstBad ?? _imgWPt;
            }
            else
            {
                // In text mode the font size is required, while the width box only overwrites its
                // fallback when it parses.
                if (!TryParseField(_fontPt, "字号 (pt)：", problems, out fontPt)) firstBad = firstBad ?? _fontPt;
                if (TryParseOptional(_imgWPt, out double w)) imgWPt = w;
            }
            // Each failure records only the first bad control in field order, so focus lands on
            // the earliest broken box.
            if (!TryParseField(_angle, "角度 (°)：", problems, out angle)) firstBad = firstBad ?? _angle;
            if (!TryParseField(_spacing, "间距 (pt)：", problems, out sp2)) firstBad = firstBad ?? _spacing;
            if (!TryParseField(_offX, "起始偏移 X (pt)：", problems, out offX)) firstBad = firstBad ?? _offX;
            if (!TryParseField(_offY, "起始偏移 Y (pt)：", problems, out offY)) firstBad = firstBad ?? _offY;
            // 坏数字一律拦住。
            if (problems.Count > 0)
            {
                UiMessageBox.Show(this, string.Join("\n", problems), Localizer.T("水印"),
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                firstBad?.Focus();
                (firstBad as TextBox)?.SelectAll();
                return;
            }
            string imagePath = (_imagePath.Text ?? "").Trim();
            string textRaw = (_text.Text ?? "").Trim();
            // This check runs after the numeric checks, so a dialog with both bad numbers and
            // empty content reports the numbers first.
            if (imagePath.Length == 0 && textRaw.Length == 0)
            {
                UiMessageBox.Show(this, Localizer.T("文字与图片至少要填一样。"),
                                Localizer.T("水印"), MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                _text.Focus();
                return;
            }
            // The image is loaded again here because a path coming from the initial spec never
            // went through PickImageFile, and the file may have changed since it was picked.
            if (imagePath.Length > 0 && BitmapLoader.LoadCached(imagePath, GetOpacity()) == null)
            {
                UiMessageBox.Show(this,
                    Localizer.T("这张图读不出来（格式不支持或文件已损坏）。请重新选择或清除。"),
                    Localizer.T("水印"), MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            // A SelectedIndex of -1 is raised to 0 before the cast, so no selection becomes enum
            // value 0.
            var scope = (WatermarkPageScope)Math.Max(0, _scope.SelectedIndex);
            // The rule is saved in every scope, but it is only parsed when the scope is Range.
            string rule = (_range.Text ?? "").Trim();
            if (scope == WatermarkPageScope.Range)
            {
                var pages = PageRanges.GetPages(rule, _pageCount);
                // A null or empty page list is treated as an invalid rule, and focus moves to the
                // range box.
                if (pages == null || pages.Count == 0)
                {
                    UiMessageBox.Show(this, Localizer.Tf("页码范围写得不对：「{0}」。写法例如 1-3,5（共 {1} 页）。",
                                         rule, _pageCount),
                                    Localizer.T("水印"), MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                    _range.Focus();
                    return;
                }
            }
            var col = _color.GetColor();
            // Every numeric field is clamped or normalized again here, so typed values outside the
            // allowed ranges are brought into range rather than rejected.
            Result = new WatermarkSpec
            {
                Text = textRaw,
                ImagePath = imagePath,
                FontPt = WatermarkSpec.ClampFontPt(fontPt),
                ImageWidthPt = WatermarkSpec.ClampImageWidthPt(imgWPt),
                Color = Color.FromRgb(col.R, col.G, col.B),
                Opacity = GetOpacity(),
                AngleDeg = WatermarkSpec.NormalizeAngle(angle),
                SpacingPt = WatermarkSpec.ClampSpacingPt(sp2),
                OffsetXPt = offX,
                OffsetYPt = offY,
                Scope = scope,
                RangeText = rule,
                AboveContent = _above.IsChecked == true
            };
            // This is reached only after every check has passed, so a non-null Result always comes
            // with DialogResult true.
            DialogResult = true;
        }
    }
}
