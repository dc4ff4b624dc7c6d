/*
 * Builds the content of the compare dialog as WPF elements and returns its input controls through
 * a CompareDialogUi object, so the caller can read the user's choices after the dialog closes.
 * BuildCompareDialogUi decides which sections to include from the dxf and cross flags and the two
 * page counts. Controls for sections that are left out are stored as null. Initial values come
 * from the preset CompareOptions when one is given, and from fixed defaults otherwise. The static
 * helpers below make section labels, a nine-dot anchor picker with a template built in code, and
 * numeric input rows; the finished layout is a two-row grid whose bottom row holds OK and Cancel
 * outside the scrolling area.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Licensing;
using PdfTools;

namespace TelraNia {
    public partial class MainWindow : Window {
        /// <summary>
        /// currentPage is treated as zero-based, because the scope label shows currentPage + 1.
        /// When cross and dxf are both true, cross wins in the header text and in every branch that
        /// tests cross first.
        /// </summary>
        private static CompareDialogUi BuildCompareDialogUi(string fileB, int pagesA, int pagesB, int currentPage, CompareOptions preset, bool dxf, bool cross) {
            CompareDialogUi ui = new CompareDialogUi();

            StackPanel body = new StackPanel { Margin = new Thickness(12, 8, 12, 6) };
            ui.Body = body;

            // The header has three forms. Cross mode names B and says comparison is by rendered
            // pixels. DXF mode names only the two drawings. The default form also states page
            // counts and uses a singular wording when a document has exactly 1 page.
            body.Children.Add(new TextBlock {
                Text = cross ? "当前文档（A）  ↔  " + System.IO.Path.GetFileName(fileB) + "（B）\u3000按渲染像素比较"
                       : dxf ? "当前图纸（A）  ↔  " + System.IO.Path.GetFileName(fileB) + "（B）"
                       : (pagesA == 1 ? Localizer.T("当前文档（A，1 页）") : Localizer.Tf("当前文档（A，{0} 页）", pagesA)) + "  ↔  "
                         + (pagesB == 1 ? Localizer.Tf("{0}（B，1 页）", System.IO.Path.GetFileName(fileB)) : Localizer.Tf("{0}（B，{1} 页）", System.IO.Path.GetFileName(fileB), pagesB)),
                FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55)),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
            });

            // ---- B 相对 A 的对齐
            StackPanel pgroup = new StackPanel();
            RadioButton[] anchors = null;
            AnchorPosition[] akinds = null;
            // The anchor picker exists only in the plain mode. In dxf or cross mode, ui.anchors
            // and ui.anchorKinds stay null, so code reading them must check for null.
            if (!dxf && !cross) {
                pgroup.Children.Add(SectionLabel("对齐位置（B 贴到 A 的哪一处）"));
                AnchorPosition sel = preset != null ? preset.Anchor : AnchorPosition.TopLeft;
                pgroup.Children.Add(MakeAnchorGrid(sel, out anchors, out akinds));
            }
            ui.anchors = anchors; ui.anchorKinds = akinds;

            TextBox offXD, offYD;
            // Both branches build the same row and differ only in the title, which names the unit.
            // A missing preset gives offsets of 0 and 0.
            if (dxf) {
                pgroup.Children.Add(MakeTwoNumRow("B 相对 A 的位移（图纸单位 pt）", preset?.OffsetX ?? 0, preset?.OffsetY ?? 0, "水平（向右为正）", "垂直（向下为正）", out offXD, out offYD));
            } else {
                pgroup.Children.Add(MakeTwoNumRow("B 相对 A 的位移（pt）", preset?.OffsetX ?? 0, preset?.OffsetY ?? 0, "水平（向右为正）", "垂直（向下为正）", out offXD, out offYD));
            }
            ui.tbOffX = offXD;
            ui.tbOffY = offYD;

            body.Children.Add(GroupCard(pgroup));

            // ---- 页面对齐（B 的页号怎么定）─ 仅多页图形对比显示
            RadioButton mapSame = null, mapOff = null, mapAuto = null;
            TextBox tbMapOff = null;
            // Page mapping appears only in plain mode when at least one side has several pages.
            // For example, A with 1 page and B with 3 pages shows it, while 1 and 1 leaves all
            // four fields null.
            if (!dxf && !cross && (pagesA > 1 || pagesB > 1)) {
                StackPanel pmap = new StackPanel();
                pmap.Children.Add(SectionLabel("页面对齐（B 的页号怎么定）"));
                {
                    // Without a preset the mode is SameIndex. Each radio below is checked only
                    // when it equals this one value.
                    PageMapMode i = preset?.PageMap ?? PageMapMode.SameIndex;
                    tbMapOff = new TextBox { Width = 48, Height = 24, FontSize = 12,
                        Text = (preset?.PageOffset ?? 0).ToString(),
                        VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(6, 0, 0, 0) };
                    HookSignedNum(tbMapOff);
                    // The shared group name makes the three options mutually exclusive. The offset
                    // option carries tbMapOff as its inline input, so the number sits beside its
                    // label.
                    Border bSame = DialogFactory.CreateRangeOption("同序号（现状）", null, "CmpPageMapGroup", out mapSame, null);
                    Border bOff = DialogFactory.CreateRangeOption("页偏移：B 页 = A 页 +", null, "CmpPageMapGroup", out mapOff, tbMapOff);
                    Border bAuto = DialogFactory.CreateRangeOption("按内容自动对齐", "页序不一致（插页/抽页/调序）时选这个", "CmpPageMapGroup", out mapAuto, null);
                    mapSame.IsChecked = i == PageMapMode.SameIndex;
                    mapOff.IsChecked = i == PageMapMode.Offset;
                    mapAuto.IsChecked = i == PageMapMode.AutoContent;
                    bSame.Margin = bOff.Margin = bAuto.Margin = new Thickness(0, 0, 0, 4);
                    pmap.Children.Add(bSame); pmap.Children.Add(bOff); pmap.Children.Add(bAuto);
                }
                body.Children.Add(GroupCard(pmap));
            }
            ui.rbMapSame = mapSame; ui.rbMapOff = mapOff; ui.rbMapAuto = mapAuto; ui.tbMapOff = tbMapOff;

            // ---- 判据
            StackPanel crit = new StackPanel();
            crit.Children.Add(SectionLabel("判据"));
            // The tolerance row and tbTol are created in every mode, so ui.tbTol is never null.
            // The row is added to the panel only outside cross mode, and the default tolerance is
            // 6 pt.
            UIElement posRow = MakeNumRow("位置容差（pt）", "中心距与框宽高差都不超过此值才算相同", preset?.PosTolPt ?? 6, out TextBox tbTol);
            CheckBox chkAuto, chkBw;
            // Cross mode replaces the position tolerance with a note on pixel comparison and two
            // check boxes. Outside cross mode, ui.chkAuto and ui.chkBw are not assigned here.
            if (cross) {
                crit.Children.Add(new TextBlock { Text = "两侧各渲染成白底图像后逐块比对，成片的颜色差才算一处差异。",
                    FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
                    TextWrapping = TextWrapping.Wrap, LineHeight = 17 });
                CheckBox c1 = new CheckBox { VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0), MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), IsChecked = preset?.AutoAlign ?? false };
                chkAuto = c1;
                crit.Children.Add(MakeCheckCard(chkAuto, "自动对齐（估计 B 相对 A 的位移）", "两份扫描整体错开几个点时先自动配准再比"));
                ui.chkAuto = chkAuto;

                CheckBox c2 = new CheckBox { VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0), MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), IsChecked = preset?.ScanBw ?? false };
                chkBw = c2;
                crit.Children.Add(MakeCheckCard(chkBw, "黑白扫描件（先二值化再比）", "抗 JPEG 重压与纸面噪点；彩色图纸勿勾"));
                ui.chkBw = chkBw;
            } else {
                crit.Children.Add(posRow);
            }
            ui.tbTol = tbTol;

            CheckBox chkPix = null;
            // The image-pixel option is left out in dxf mode, which leaves ui.chkPix null. Without
            // a preset it starts checked; otherwise it follows preset.CompareImagePixels.
            if (!dxf) {
                CheckBox c3 = new CheckBox { VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0), MinWidth = 0, MinHeight = 0, Padding = new Thickness(0),
                    IsChecked = preset == null || preset.CompareImagePixels };
                chkPix = c3;
                crit.Children.Add(MakeCheckCard(chkPix, "逐张图片解码比内容", "能看出同尺寸但换了内容的图；扫描页多时更慢"));
            }
            ui.chkPix = chkPix;
            body.Children.Add(GroupCard(crit));

            // ---- 比较范围
            StackPanel scope = new StackPanel();
            // In cross mode only A's page count matters. For example, A with 1 page and B with 5
            // pages gives true in cross mode, which hides the scope, but false otherwise, which
            // shows it.
            bool bothSinglePage = pagesA <= 1 && !(pagesB > 1);
            if (cross) bothSinglePage = pagesA <= 1;
            // A preset scope wins. Otherwise, cross mode with a multi-page A and a single-page B
            // defaults to the current page; for example, A with 10 pages and B with 1 page gives
            // CurrentPage. Every other case gives AllPages.
            PageScope scopeDefault = preset?.Scope ?? ((cross && pagesA > 1) && pagesB <= 1 ? PageScope.CurrentPage : PageScope.AllPages);
            TextBox specBoxLocal = new TextBox { Width = 96, Height = 24, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center,
                Text = preset?.PageSpec ?? "", Tag = "例：1-3,7", Margin = new Thickness(6, 0, 0, 0) };
            RadioButton rAll, rCur;
            RadioButton rbCus;
            if (!bothSinglePage) {
                scope.Children.Add(SectionLabel("比较范围"));
                Border rowAll = DialogFactory.CreateRangeOption("全部页面", null, "CmpScopeGroup", out rAll, null);
                // The page number is clamped to the range 1 to pagesA. For example, currentPage 4
                // with pagesA 3 shows 3, and currentPage -1 shows 1.
                Border rowCur = DialogFactory.CreateRangeOption(string.Format("只比当前第 {0} 页", Math.Min(pagesA, Math.Max(currentPage + 1, 1))), null, "CmpScopeGroup", out rCur, null);
                Border rowCus = DialogFactory.CreateRangeOption("只比指定页面", "写法如 1-3,7", "CmpScopeGroup", out rbCus, specBoxLocal);
                rAll.IsChecked = scopeDefault == PageScope.AllPages;
                rCur.IsChecked = scopeDefault == PageScope.CurrentPage;
                rbCus.IsChecked = scopeDefault == PageScope.CustomPages;
                // Clicking into the page-spec box selects the custom option, so typed pages are
                // not ignored by a different selected radio.
                specBoxLocal.GotFocus += (_, _) => rbCus.IsChecked = true;
                rowAll.Margin = rowCur.Margin = rowCus.Margin = new Thickness(0, 0, 0, 4);
                scope.Children.Add(rowAll); scope.Children.Add(rowCur); scope.Children.Add(rowCus);
            } else {
                // With both sides single-page, the scope radios are null and the panel is
                // collapsed. The caller can tell this case from ui.bothSinglePage.
                rAll = null;
                rCur = null;
                rbCus = null;
                scope.Visibility = Visibility.Collapsed;
            }

            UIElement scopeHost = GroupCard(scope);
            // The wrapping card is collapsed as well as the inner panel, so no empty card is
            // shown.
            scopeHost.Visibility = bothSinglePage ? Visibility.Collapsed : Visibility.Visible;
            body.Children.Add(scopeHost);
            // specBox is stored even when the scope section is hidden, so it is never null, unlike
            // the three radios.
            ui.specBox = specBoxLocal;
            ui.rbAll = rAll;
            ui.rbCur = rCur;
            ui.rbCus = rbCus;
            ui.bothSinglePage = bothSinglePage;

            // ---- 两档「独有」的颜色
            StackPanel colorsBox = new StackPanel();
            colorsBox.Children.Add(SectionLabel("两档「独有」各用什么颜色"));
            // The colours start from the preset or from CompareOptions.Default. Each MakeColorRow
            // gets a getter and a setter that read and write ui.cA and ui.cB, so a colour the user
            // picks is stored directly on the returned object.
            ui.cA = preset?.ColorOnlyInA ?? CompareOptions.Default.ColorOnlyInA;
            ui.cB = preset?.ColorOnlyInB ?? CompareOptions.Default.ColorOnlyInB;
            colorsBox.Children.Add(MakeColorRow("A 独有（当前文档）", null, () => ui.cA, c => ui.cA = c));
            colorsBox.Children.Add(MakeColorRow("B 独有（第 2 个文档）", null, () => ui.cB, c => ui.cB = c));
            body.Children.Add(GroupCard(colorsBox));

            // ---- 确定 / 取消（固定在底部，不随内容滚走）
            UIElement actions = DialogFactory.CreateOkCancelBar(out Button ok, out Button cancel);
            ui.Ok = ok;

            // 底栏与滚动区平底色，并用顶线分隔。
            Border footer = new Border {
                Child = actions,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 0, 12, 6),
            };
            ui.Footer = footer;

            // 滚动仅对容器——Footer 是独立的固定行。
            ScrollViewer sv = new ScrollViewer {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
            };

            // Row 0 is star-sized and takes the remaining height for the scroller. Row 1 is
            // auto-sized to the footer, so OK and Cancel stay visible however long the body gets.
            Grid paneGrid = new Grid();
            paneGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            paneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(sv, 0);
            Grid.SetRow(ui.Footer, 1);
            paneGrid.Children.Add(sv);
            paneGrid.Children.Add(ui.Footer);
            ui.scroller = sv;
            ui.Root = paneGrid;

            return ui;
        }

        // ========== UI 构件 ==========
        private static TextBlock SectionLabel(string text) => new TextBlock {
            Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
            Margin = new Thickness(2, 6, 0, 2)
        };

        private static UIElement MakeAnchorGrid(AnchorPosition sel, out RadioButton[] anchors, out AnchorPosition[] kinds) {
            // kinds and anchors are parallel arrays. Index i pairs kinds[i] with anchors[i] and
            // places the button at row i / 3, column i % 3; for example, index 5 (MiddleRight)
            // goes to row 1, column 2.
            kinds = new AnchorPosition[] { AnchorPosition.TopLeft, AnchorPosition.TopCenter, AnchorPosition.TopRight, AnchorPosition.MiddleLeft, AnchorPosition.Center, AnchorPosition.MiddleRight, AnchorPosition.BottomLeft, AnchorPosition.BottomCenter, AnchorPosition.BottomRight };
            anchors = new RadioButton[] { NewAnchor("左上", sel == kinds[0]), NewAnchor("中上", sel == kinds[1]), NewAnchor("右上", sel == kinds[2]), NewAnchor("左中", sel == kinds[3]), NewAnchor("正中", sel == kinds[4]), NewAnchor("右中", sel == kinds[5]), NewAnchor("左下", sel == kinds[6]), NewAnchor("中下", sel == kinds[7]), NewAnchor("右下", sel == kinds[8]) };
            // The grid is three cells of 40 each way. Its outer size comes from CmpReportCropH
            // rather than from the cells.
            Grid grid = new Grid { Width = CmpReportCropH, Height = CmpReportCropH, Background = Brushes.White };
            for (int r = 0; r < 3; r++) { grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) }); }
            for (int i = 0; i < anchors.Length; i++) { Grid.SetRow(anchors[i], i / 3); Grid.SetColumn(anchors[i], i % 3); grid.Children.Add(anchors[i]); }
            // If sel matches none of the nine positions, TopLeft is checked, so exactly one anchor
            // always starts selected.
            if (anchors.All(rb => rb.IsChecked != true)) {
                anchors[0].IsChecked = true;
            }
            return new Border { Child = grid, Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD2, 0xDF)), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(2, 0, 0, 2) };
        }

        /// <summary>
        /// The shared group name makes the nine dots one exclusive choice. The visible label is
        /// only the tooltip, because the template draws no text.
        /// </summary>
        private static RadioButton NewAnchor(string name, bool on) {
            RadioButton rb = new RadioButton {
                GroupName = "CmpAnchorGroup",
                IsChecked = on,
                Width = 40, Height = 40, MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(0), Margin = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Focusable = true, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = name,
                Template = AnchorDotTemplate(),
            };
            return rb;
        }

        /// <summary>
        /// Each call builds a new template: a Border named Bd wrapping a 7×7 Ellipse named Dot. The
        /// trigger setters target these names, so renaming a part without updating its setters
        /// would break the styling.
        /// </summary>
        private static ControlTemplate AnchorDotTemplate() {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "Bd";
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));

            FrameworkElementFactory dot = new FrameworkElementFactory(typeof(Ellipse));
            dot.Name = "Dot";
            dot.SetValue(FrameworkElement.WidthProperty, 7.0);
            dot.SetValue(FrameworkElement.HeightProperty, 7.0);
            dot.SetValue(Shape.FillProperty, new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)));
            dot.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            dot.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(dot);

            ControlTemplate t = new ControlTemplate(typeof(RadioButton));
            t.VisualTree = border;

            // When checked, the cell gets a pale blue background and the dot turns solid blue.
            Trigger checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xE8, 0xF1, 0xFF)), "Bd"));
            checkedTrigger.Setters.Add(new Setter(Shape.FillProperty, new SolidColorBrush(Color.FromRgb(0x00, 0x66, 0xFF)), "Dot"));
            t.Triggers.Add(checkedTrigger);

            // The hover tint applies only while unchecked, so hovering never hides the checked
            // highlight.
            MultiTrigger hoverTrigger = new MultiTrigger();
            hoverTrigger.Conditions.Add(new Condition { Property = UIElement.IsMouseOverProperty, Value = true });
            hoverTrigger.Conditions.Add(new Condition { Property = ToggleButton.IsCheckedProperty, Value = false });
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)), "Bd"));
            t.Triggers.Add(hoverTrigger);

            // A disabled anchor is drawn at 45% opacity, but it keeps its checked look.
            Trigger dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            t.Triggers.Add(dis);
            return t;
        }

        /// <summary>
        /// The text box is right-aligned and starts with value formatted by Num. HookSignedNum is
        /// attached before the row is wrapped by MakeRowBox.
        /// </summary>
        private static UIElement MakeNumRow(string title, string subtitle, double value, out TextBox box) {
            box = new TextBox { Width = 64, Height = 24, FontSize = 12, Text = Num(value),
                VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Right };
            HookSignedNum(box);
            return MakeRowBox(title, subtitle, box);
        }

        /// <summary>两个数值框为一行：左 带标签的 X，右 带标签的 Y，换行在 Wrap 内处理。</summary>
        private static UIElement MakeTwoNumRow(string title, double x, double y, string labelX, string labelY, out TextBox boxX, out TextBox boxY) {
            StackPanel colL = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            colL.Children.Add(new TextBlock {
                Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37)),
                TextWrapping = TextWrapping.Wrap,
            });
            // Each box is built by NumBox from the same label text that LabeledBox shows next to
            // it.
            WrapPanel line = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            boxX = NumBox(labelX, x);
            boxY = NumBox(labelY, y);
            line.Children.Add(LabeledBox(boxX, labelX));
            line.Children.Add(LabeledBox(boxY, labelY));
            colL.Children.Add(line);

            // A single star column lets the title and the wrap line take the full row width, and
            // the margins match the other rows.
            Grid rowG = new Grid { Margin = new Thickness(10, 4, 10, 4) };
            rowG.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(colL, 0);
            rowG.Children.Add(colL);
            return rowG;
        }
    }
}
