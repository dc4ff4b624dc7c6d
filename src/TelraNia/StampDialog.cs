using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PdfTools;
using TelraNia.Ui;
using TelraNia.Widgets;

namespace TelraNia
{
    /// <summary>
    /// 新建或修改图章：文字（预设或自定义）、形态、日期、签名（文字或签名图）、印记图、骑缝章，
    /// 新建时还可选盖到哪些页。Ask 在确定后返回对话框（读其属性），取消返回 null。
    /// </summary>
    public sealed class StampDialog : Window
    {
        private static readonly (string key, string label)[] Forms =
        {
            (StampVisual.FormTextSignDate, "文字 + 签名 + 日期"),
            (StampVisual.FormTextOnly, "仅文字"),
            (StampVisual.FormTextDate, "文字 + 日期"),
            (StampVisual.FormTextSign, "文字 + 签名"),
            (StampVisual.FormSignOnly, "仅签名 + 日期"),
        };

        private readonly int _totalPages, _currentPage1;
        private readonly bool _allowPageCopies;
        private readonly ComboBox _preset = new ComboBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly TextBox _text = new TextBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly ComboBox _form = new ComboBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly TextBox _date = new TextBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly TextBox _sign = new TextBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly ComboBox _placement = new ComboBox { Margin = new Thickness(0, 2, 0, 6) };
        private readonly CheckBox _useSignImage = new CheckBox { Margin = new Thickness(0, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _signImageName = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        private readonly CheckBox _useStampImage = new CheckBox { Margin = new Thickness(0, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _stampImageName = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        private readonly CheckBox _seam = new CheckBox { Margin = new Thickness(0, 6, 0, 2) };
        private readonly TextBox _seamEnd = new TextBox { Width = 60, Margin = new Thickness(8, 0, 0, 0) };
        private readonly RadioButton _pagesThis = new RadioButton { IsChecked = true, Margin = new Thickness(0, 2, 12, 2) };
        private readonly RadioButton _pagesAll = new RadioButton { Margin = new Thickness(0, 2, 12, 2) };
        private readonly RadioButton _pagesSome = new RadioButton { Margin = new Thickness(0, 2, 8, 2) };
        private readonly TextBox _pageSpec = new TextBox { Width = 120 };
        private readonly TextBlock _hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.BrushAmber, Margin = new Thickness(0, 4, 0, 4) };
        private bool _presetTouched;
        private List<int> _targetPages;

        public string TextContent { get; private set; } = "";
        public string StampForm { get; private set; } = StampVisual.FormTextSignDate;
        public string DateText { get; private set; } = "";
        public string SignText { get; private set; } = "";
        public bool ShowDate { get; private set; }
        public bool ShowSign { get; private set; }
        public string DatePlacement { get; private set; } = StampVisual.DateAfterSign;
        public bool UseImageSign { get; private set; }
        public BitmapSource SignImage { get; private set; }
        public string SignImagePath { get; private set; } = "";
        public bool UseImageStamp { get; private set; }
        public BitmapSource StampImage { get; private set; }
        public string StampImagePath { get; private set; } = "";
        public bool SeamEnabled { get; private set; }
        /// <summary>骑缝章盖到的最后一页（1 起）；0 表示到最后一页。</summary>
        public int SeamEndPage { get; private set; }
        /// <summary>在本对话框里选中的预设（如「审核通过」）；没动过预设时为 null。</summary>
        public string PresetSource { get; private set; }

        private StampDialog(string text, string date, string sign, string title,
            bool useImageSign, BitmapSource signImage, string signImagePath,
            bool useImageStamp, BitmapSource stampImage, string stampImagePath,
            bool seamEnabled, int seamEndPage, int totalPages, int currentPage1,
            bool allowPageCopies, bool offerSeam, bool showDate, bool showSign, string datePlacement, string stampForm)
        {
            _totalPages = Math.Max(1, totalPages);
            _currentPage1 = currentPage1;
            _allowPageCopies = allowPageCopies && _totalPages > 1;
            SignImage = signImage; SignImagePath = signImagePath ?? "";
            StampImage = stampImage; StampImagePath = stampImagePath ?? "";

            Title = Localizer.T(string.IsNullOrEmpty(title) ? "图章" : title);
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = ThemeBrushes.BrushSurfaceAlt;
            FontSize = 13;

            var root = new StackPanel { Margin = new Thickness(16, 14, 16, 12) };

            foreach (var p in StampVisual.PresetTexts) _preset.Items.Add(new ComboBoxItem { Content = Localizer.T(p), Tag = p });
            _preset.Items.Add(new ComboBoxItem { Content = Localizer.T(StampVisual.CustomKey), Tag = StampVisual.CustomKey });
            string style = StampVisual.StyleOf(text);
            _preset.SelectedItem = _preset.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == style);
            _preset.SelectionChanged += (s, e) => OnPresetChanged();
            _text.Text = text ?? "";
            AddRow(root, "印章文字", _preset);
            root.Children.Add(_text);

            foreach (var f in Forms) _form.Items.Add(new ComboBoxItem { Content = Localizer.T(f.label), Tag = f.key });
            string form = string.IsNullOrEmpty(stampForm) ? FormOf(showDate, showSign) : stampForm;
            _form.SelectedItem = _form.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == form) ?? _form.Items[0];
            AddRow(root, "形态", _form);

            _date.Text = date ?? "";
            AddRow(root, "日期（留空为今天）", _date);
            _sign.Text = sign ?? "";
            AddRow(root, "签名", _sign);

            _placement.Items.Add(new ComboBoxItem { Content = Localizer.T("日期在签名右侧"), Tag = StampVisual.DateAfterSign });
            _placement.Items.Add(new ComboBoxItem { Content = Localizer.T("日期在签名下方"), Tag = StampVisual.DateBelowSign });
            _placement.SelectedIndex = datePlacement == StampVisual.DateBelowSign ? 1 : 0;
            AddRow(root, "日期位置", _placement);

            _useSignImage.Content = Localizer.T("使用签名图");
            _useSignImage.IsChecked = useImageSign;
            root.Children.Add(ImageRow(_useSignImage, _signImageName, true));
            _useStampImage.Content = Localizer.T("使用印记图");
            _useStampImage.IsChecked = useImageStamp;
            root.Children.Add(ImageRow(_useStampImage, _stampImageName, false));
            ShowImageNames();

            if (offerSeam || seamEnabled)
            {
                _seam.Content = Localizer.T("骑缝章（分摊到后续页面）");
                _seam.IsChecked = seamEnabled;
                _seamEnd.Text = seamEndPage > 0 ? seamEndPage.ToString(CultureInfo.InvariantCulture) : "";
                var seamRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 0, 0, 6) };
                seamRow.Children.Add(new TextBlock { Text = Localizer.T("到第几页（留空到最后一页）"), VerticalAlignment = VerticalAlignment.Center });
                seamRow.Children.Add(_seamEnd);
                root.Children.Add(_seam);
                root.Children.Add(seamRow);
            }

            if (_allowPageCopies)
            {
                _pagesThis.Content = Localizer.T("仅本页");
                _pagesAll.Content = Localizer.Tf("全部 {0} 页", _totalPages);
                _pagesSome.Content = Localizer.T("指定页");
                _pageSpec.Text = currentPage1.ToString(CultureInfo.InvariantCulture);
                var pagesRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 4) };
                pagesRow.Children.Add(_pagesThis);
                pagesRow.Children.Add(_pagesAll);
                pagesRow.Children.Add(_pagesSome);
                pagesRow.Children.Add(_pageSpec);
                root.Children.Add(new TextBlock { Text = Localizer.T("盖到"), Margin = new Thickness(0, 6, 0, 0) });
                root.Children.Add(pagesRow);
            }

            root.Children.Add(_hint);
            root.Children.Add(DialogFactory.CreateOkCancelBar(out Button ok, out _));
            ok.Click += (s, e) => Confirm();
            Content = root;
            Localizer.SetNoTranslate(_text, true);
            Localizer.SetNoTranslate(_sign, true);
            Localizer.Attach(this);
            UiDialogChrome.Attach(this, null);
        }

        /// <summary>打开图章对话框；取消时返回 null。</summary>
        public static StampDialog Ask(Window owner, string text, string date, string sign, string title,
            bool useImageSign, BitmapSource signImage, string signImagePath,
            bool useImageStamp, BitmapSource stampImage, string stampImagePath,
            bool seamEnabled, int seamEndPage, int totalPages, int currentPage1,
            bool allowPageCopies, bool offerSeam, bool showDate, bool showSign, string datePlacement, string stampForm)
        {
            var dlg = new StampDialog(text, date, sign, title, useImageSign, signImage, signImagePath,
                useImageStamp, stampImage, stampImagePath, seamEnabled, seamEndPage, totalPages, currentPage1,
                allowPageCopies, offerSeam, showDate, showSign, datePlacement, stampForm);
            if (owner != null && owner.IsVisible) dlg.Owner = owner;
            return dlg.ShowDialog() == true ? dlg : null;
        }

        /// <summary>新建图章要盖的页（0 起）；只盖本页时为 null。</summary>
        public List<int> ResolveTargetPages() => _targetPages;

        private static void AddRow(Panel root, string label, UIElement control)
        {
            root.Children.Add(new TextBlock { Text = Localizer.T(label) });
            root.Children.Add(control);
        }

        private static string FormOf(bool showDate, bool showSign)
            => !showSign ? (showDate ? StampVisual.FormTextDate : StampVisual.FormTextOnly)
                         : (showDate ? StampVisual.FormTextSignDate : StampVisual.FormTextSign);

        private void OnPresetChanged()
        {
            if (!(_preset.SelectedItem is ComboBoxItem it)) return;
            _presetTouched = true;
            string key = (string)it.Tag;
            if (key != StampVisual.CustomKey) _text.Text = Localizer.T(key);
            else if (StampVisual.IsPresetText(_text.Text)) _text.Text = "";
        }

        private UIElement ImageRow(CheckBox use, TextBlock name, bool sign)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var pick = new Button { Content = Localizer.T("选择图片…"), MinWidth = 80, Height = 26 };
            pick.Click += (s, e) => PickImage(sign);
            row.Children.Add(use);
            row.Children.Add(pick);
            row.Children.Add(name);
            return row;
        }

        private void PickImage(bool sign)
        {
            var ofd = new OpenFileDialog
            {
                Title = Localizer.T(sign ? "选择签名图" : "选择印记图"),
                Filter = Localizer.T("图片") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.svg;*.svgz",
                InitialDirectory = sign ? SignatureImages.DirPath() : StampImages.DirPath(),
            };
            if (ofd.ShowDialog(this) != true) return;
            if (!StampImages.TryLoad(ofd.FileName, out var img, out var err))
            {
                _hint.Text = Localizer.Tf("图片读不出来：{0}", err);
                return;
            }
            if (sign) { SignImage = img; SignImagePath = ofd.FileName; _useSignImage.IsChecked = true; }
            else { StampImage = img; StampImagePath = ofd.FileName; _useStampImage.IsChecked = true; }
            _hint.Text = "";
            ShowImageNames();
        }

        private void ShowImageNames()
        {
            _signImageName.Text = NameOf(SignImagePath, SignImage);
            _stampImageName.Text = NameOf(StampImagePath, StampImage);
        }

        private static string NameOf(string path, BitmapSource img)
            => !string.IsNullOrEmpty(path) ? System.IO.Path.GetFileName(path) : img != null ? Localizer.T("（已有图片）") : Localizer.T("（未选）");

        private void Confirm()
        {
            int seamEnd = 0;
            string endText = (_seamEnd.Text ?? "").Trim();
            if (_seam.IsChecked == true && endText.Length > 0
                && (!int.TryParse(endText, NumberStyles.Integer, CultureInfo.InvariantCulture, out seamEnd)
                    || seamEnd <= _currentPage1 || seamEnd > _totalPages))
            {
                _hint.Text = Localizer.Tf("骑缝章的结束页要在第 {0} 到第 {1} 页之间。", _currentPage1 + 1, _totalPages);
                return;
            }
            _targetPages = null;
            if (_allowPageCopies && _pagesAll.IsChecked == true)
                _targetPages = Enumerable.Range(0, _totalPages).ToList();
            else if (_allowPageCopies && _pagesSome.IsChecked == true)
            {
                _targetPages = PageRanges.GetPages(_pageSpec.Text, _totalPages);
                if (_targetPages == null || _targetPages.Count == 0)
                {
                    _hint.Text = Localizer.T("页码范围写得不对，例如：1-3, 5");
                    return;
                }
            }

            TextContent = (_text.Text ?? "").Trim();
            StampForm = (string)((ComboBoxItem)_form.SelectedItem).Tag;
            ShowDate = StampForm != StampVisual.FormTextOnly && StampForm != StampVisual.FormTextSign;
            ShowSign = StampForm != StampVisual.FormTextOnly && StampForm != StampVisual.FormTextDate;
            DateText = (_date.Text ?? "").Trim();
            SignText = (_sign.Text ?? "").Trim();
            DatePlacement = (string)((ComboBoxItem)_placement.SelectedItem).Tag;
            UseImageSign = _useSignImage.IsChecked == true;
            UseImageStamp = _useStampImage.IsChecked == true;
            SeamEnabled = _seam.IsChecked == true;
            SeamEndPage = SeamEnabled ? seamEnd : 0;
            PresetSource = _presetTouched ? (string)((ComboBoxItem)_preset.SelectedItem).Tag : null;
            DialogResult = true;
        }
    }
}
