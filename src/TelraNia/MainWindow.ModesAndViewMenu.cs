/*
 * Runs the main window's mutually exclusive edit-mode groups, its start-up wiring and the viewport
 * bar menu (hide objects, thin lines, clear all objects). SetEditGroup is the single entry for
 * mode changes: it checks availability, stores `_editGroup`, syncs the mode radios and tears down
 * transient interactions. While SyncModeRadios sets the radios, `_supProp` is raised so their
 * Changed handlers return early instead of re-entering. The hide and clear features share one
 * filter over MainCanvas and the `_pages` lists, which skips PDF elements, document content, the
 * preview and paste visuals. Clearing is recorded as one undoable whole-document command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelraNia.Ui;
using TelraNia.Widgets;
using Editing;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Cursors = System.Windows.Input.Cursors;
using DashStyle = System.Windows.Media.DashStyle;
using DashStyles = System.Windows.Media.DashStyles;
using FontFamily = System.Windows.Media.FontFamily;
using Matrix = System.Windows.Media.Matrix;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Pen = System.Windows.Media.Pen;
using PenLineCap = System.Windows.Media.PenLineCap;
using PenLineJoin = System.Windows.Media.PenLineJoin;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using TextOptions = System.Windows.Media.TextOptions;

namespace TelraNia {
    /// <summary>
    /// 主窗口：注释批注 + PDF 浏览/编辑 + DXF 编辑
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Selects the remembered default font for `key` in the combo, falling back to DefFontName;
        /// a null combo is ignored.
        /// </summary>
        private void SelectDefaultFont(ComboBox cmb, string key) {
            if (cmb == null) return;
            SelectCombo(cmb, DefFontOf(key, DefFontName));
        }

        /// <summary>
        /// Same as SelectDefaultFont, but the fallback is DefFontHeavy.
        /// </summary>
        private void SelectDefaultFontHeavy(ComboBox cmb, string key) {
            if (cmb == null) return;
            SelectCombo(cmb, DefFontOf(key, DefFontHeavy));
        }

        private void SetBootDefFont(bool on) {
            _bootDefFont = on;
        }

        /// <summary>
        /// Registers fixed controls with Localizer so their text or tooltip is re-translated on
        /// language change. Lock buttons and colour rows are looked up by name, and any name
        /// FindName does not resolve to the expected type is skipped.
        /// </summary>
        private void BindLanguageSlots() {
            // 固定 UI 文本随语言切换
            Localizer.Bind(LblStatusSel, TextBlock.TextProperty);
            Localizer.Bind(LblStatusPageNum, TextBlock.TextProperty);
            Localizer.Bind(LblZoom, TextBlock.TextProperty);
            Localizer.Bind(LblStatusVersion, TextBlock.TextProperty);
            Localizer.Bind(LblStatusVersion, FrameworkElement.ToolTipProperty);
            Localizer.Bind(BtnPdfSecurity, FrameworkElement.ToolTipProperty);
            Localizer.Bind(LblEmptyTitle, TextBlock.TextProperty);
            Localizer.Bind(LblDimInfoHeader, TextBlock.TextProperty);
            Localizer.Bind(TxtDimInfo, TextBlock.TextProperty);
            Localizer.Bind(BtnSwitchAuto, ContentControl.ContentProperty);
            Localizer.Bind(LblSearchHit, TextBlock.TextProperty);
            Localizer.Bind(TxtPlmInfo, TextBlock.TextProperty);
            // 编辑锁 Content
            string[] lockIds = { "BtnLockAnn1", "BtnLockLine", "BtnLockShape", "BtnLockFreehand",
                "BtnLockPolygon", "BtnLockPolyline", "BtnLockPdfElem", "BtnLockImg" };
            foreach (string id in lockIds) {
                Button b = FindName(id) as Button;
                if (b != null) Localizer.Bind(b, ContentControl.ContentProperty);
            }
            // The colour rows are bound on their LabelProperty rather than on text or content.
            ColorAlphaRow bx = FindName("CarDimBorder") as ColorAlphaRow;
            if (bx != null) Localizer.Bind(bx, ColorAlphaRow.LabelProperty);
            ColorAlphaRow lt = FindName("CarTextBdr") as ColorAlphaRow;
            if (lt != null) Localizer.Bind(lt, ColorAlphaRow.LabelProperty);
        }

        /// <summary>
        /// Exceptions from OcrHost are swallowed, so a failing extension query leaves the label's
        /// previous text in place.
        /// </summary>
        private void UpdateOcrPluginStatus() {
            if (LblStatusOcr == null) return;
            try { LblStatusOcr.Text = OcrHost.GetExtensionLabel(); } catch { }
        }

        /// <summary>
        /// Flips the language preference between "zh" and "en" based on the current state, then
        /// returns keyboard focus to the main surface.
        /// </summary>
        private void BtnLanguage_Click(object sender, RoutedEventArgs e) {
            Localizer.SetPreference(Localizer.IsEnglish ? "zh" : "en", true);
            ReclaimKeyboardFocus();
        }

        #region 初始化

        private void OnLoaded(object sender, RoutedEventArgs e) {
            ApplyLanguage();
            // The language is applied once now, then subscribed, so later changes rerun
            // ApplyLanguage.
            Localizer.LanguageChanged += ApplyLanguage;
            // On activation, a one-shot flag recreates the drawing canvas instead of only resizing
            // it. The flag is cleared first, so later activations just refresh sizes.
            Activated += delegate {
                if (_forceRecreateCanvasOnce) {
                    _forceRecreateCanvasOnce = false;
                    RecreateDrawingCanvasInOverlay();
                    return;
                }
                RefreshCanvasSizes();
            };
            if (LblStatusOcr != null) {
                // A single-space tooltip gives the label non-null tooltip content, so
                // ToolTipOpening fires and the OCR status is fetched lazily on each hover.
                LblStatusOcr.ToolTip = " ";
                LblStatusOcr.ToolTipOpening += delegate {
                    UpdateOcrPluginStatus();
                };
            }

            // 属性面板标签：首次显示时处理其内容
            object wired = this.FindName("PropStack");
            // If PropStack is not a TabControl, the lazy accessible-name pass below is skipped
            // entirely.
            TabControl propTabs = wired as TabControl;
            if (propTabs != null) {
                // `seenTabs` makes each tab's content get accessible names filled only once, on
                // its first selection. The direct call after subscribing covers the tab already
                // selected at load.
                HashSet<object> seenTabs = new HashSet<object>();
                Action refreshTab = delegate {
                    TabItem cur = propTabs.SelectedItem as TabItem;
                    if (cur == null || seenTabs.Contains(cur)) return;
                    seenTabs.Add(cur);
                    DependencyObject content = cur.Content as DependencyObject;
                    if (content != null) AccessibleNameFiller.FillAccessibleNames(content);
                };
                propTabs.SelectionChanged += delegate(object selSender, SelectionChangedEventArgs selEv) {
                    refreshTab();
                };
                refreshTab();
            }

            ApplyDefFontMemory();
            LoadCalloutMemory();

            // Passing true for handledEventsToo lets the viewport see wheel events even when a
            // child has already marked them handled.
            ViewportScroll.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(Viewport_MouseWheel), true);
            ViewportScroll.ScrollChanged += delegate(object sender2, ScrollChangedEventArgs e2) { Viewport_ScrollChanged(sender2, e2); };
            // 背景渲染器跟随滚动
            ViewportScroll.ScrollChanged += _bgRender.OnViewportScrolled;
            ViewportBorder.SizeChanged += delegate(object sender2, SizeChangedEventArgs e2) { ViewportBorder_SizeChanged(sender2, e2); };

            WireChromeNarrow();

            UpdateAnnSubPanel();
            UpdateAnnEndVisibility();
            UpdateLineEndVisibility();
            UpdateFileUI(false);
            ApplyLeftPanelForMode();
            // With no document open, Read mode is checked as the starting state.
            if (!HasOpenDocument && TglRead != null && !TglRead.IsChecked.GetValueOrDefault())
                TglRead.IsChecked = true;

            AccessibleNameFiller.FillAccessibleNames(this);
            // An overlay canvas hosts the rubber band and the erase band. A span of 99 rows and
            // columns covers the whole grid, and disabling hit testing lets mouse input pass
            // through to the page.
            if (PageGrid != null) {
                Canvas selCanvas = new Canvas();
                selCanvas.IsHitTestVisible = false;
                Grid.SetRowSpan(selCanvas, 99);
                Grid.SetColumnSpan(selCanvas, 99);
                PageGrid.Children.Add(selCanvas);
                this._rubberBandRect = new Rectangle {
                    Stroke = new SolidColorBrush(Color.FromRgb(0, 120, 215)),
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 2 },
                    Fill = new SolidColorBrush(Color.FromArgb(25, 0, 120, 215)),
                    Visibility = Visibility.Collapsed,
                    IsHitTestVisible = false
                };
                selCanvas.Children.Add(_rubberBandRect);
                // Replaces the initial blue look with the style for the current contain-only
                // setting.
                ApplyRubberBandStyle();
                // 擦除带：虚线轮廓
                this._eraseBandPath = new System.Windows.Shapes.Path {
                    Stroke = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                    StrokeThickness = FillRuleThickPt,
                    StrokeDashArray = new DoubleCollection { 5, 3 },
                    Fill = new SolidColorBrush(Color.FromArgb(40, 220, 38, 38)),
                    Visibility = Visibility.Collapsed,
                    IsHitTestVisible = false
                };
                selCanvas.Children.Add(_eraseBandPath);
            }
            // Reparenting, resizing and reseating run at ContextIdle, then once more from a nested
            // Loaded-priority post. The second pass sees any layout the first pass triggered.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(delegate {
                EnsureCanvasParentedToLayer(true);
                RefreshCanvasSizes();
                ReseatDrawingSurface();
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate {
                    EnsureCanvasParentedToLayer(true);
                    RefreshCanvasSizes();
                    ReseatDrawingSurface();
                }));
            }));
        }

        /// <summary>
        /// The Read toggle is usable only while a document is open.
        /// </summary>
        private void UpdateReadButtonState() {
            if (TglRead == null) return;
            TglRead.IsEnabled = HasOpenDocument;
        }

        #endregion

        #region 互斥模式

        // ---- 编辑模式（按工具组互斥）----
        // _editGroup 取 "Read" | "Anno" | "Shape" | "Erase" | "PdfEdit" | "ImageEdit" | "DxfEdit"。

        /// <summary>单一入口：切换模式组。切换模式组也退出文字编辑模式。</summary>
        private void SetEditGroup(string grp, bool force = false) {
            // 旧的 "Text" 组已并入 "Anno"。
            if (grp == "Text") grp = "Anno";
            // The guards run in order: structural groups need their feature available, then the
            // group's radio must be enabled. `force` bypasses all of these checks, and an unknown
            // group has no radio to check.
            RadioButton _target = RadioForGroup(grp);
            if (!force && grp == "PdfEdit" && !PdfEditGroupAvailable()) return;  // 未开原文编辑 → 不切组
            if (!force && grp == "DxfEdit" && !DxfEditGroupAvailable()) return;  // 未开 DXF 编辑 → 不切组
            if (!force && grp == "ImageEdit" && !ImageEditGroupAvailable()) return;  // 未开图片编辑 → 不切组
            if (!force && _target != null && !_target.IsEnabled) return;  // 对应按钮不可用时不切组
            // Re-selecting the current group only refreshes mode and panel; none of the teardown
            // below runs.
            if (grp == _editGroup) { UpdateModeAndPanel(); return; }
            // Leaving Read for any other group makes sure Markdown content is paginated first.
            if (grp != "Read") EnsureMarkdownPaginated(null);

            // After the group changes, every transient interaction is cancelled: text selection,
            // rubber band, OCR snip, erase band or polygon, pending draw and object selection.
            // This happens before the mode and panel are rebuilt.
            _editGroup = grp;
            UpdateStructuralEditButtons();
            _dxfLayersOpen = false;  // 切组时收起 DXF 图层列表
            SyncModeRadios();
            ClearTextSelection();
            if (_isRubberBanding) AbortRubberBand();
            DisarmOcrSnip();
            if (_isEraseBand || _isErasePoly) AbortEraseBand();
            CancelPendingDraw();
            ClearSel(false);
            UpdateModeAndPanel();

            // For structural groups, Select is switched on once the new layout has loaded. The
            // callback first checks `_editGroup` still equals `grp`, because the user may have
            // switched again before it runs.
            if (grp == "PdfEdit" || grp == "DxfEdit" || grp == "ImageEdit") {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate {
                    if (_editGroup != grp) return;
                    UpdateSelectButtonState();
                    if (RbSelect != null && RbSelect.IsEnabled && !RbSelect.IsChecked.GetValueOrDefault())
                        RbSelect.IsChecked = true;
                }));
            }
        }

        // 各模式组对应的单选按钮；未知组返回 null。
        private RadioButton RadioForGroup(string grp) {
            if (grp == "Read") return TglRead;
            if (grp == "Anno") return RbSmart;
            if (grp == "Shape") return RbShape;
            if (grp == "Erase") return RbErase;
            if (grp == "PdfEdit") return TglPdfEdit;
            if (grp == "ImageEdit") return TglImageEdit;
            if (grp == "DxfEdit") return TglDxfEdit;
            return null;
        }

        /// <summary>
        /// Inverse of RadioForGroup: maps a mode control back to its group name, or null for any
        /// other sender.
        /// </summary>
        private string GroupOfSender(object s) {
            if (s == TglRead) return "Read";
            if (s == RbSmart) return "Anno";
            if (s == RbShape) return "Shape";
            if (s == RbErase) return "Erase";
            if (s == TglPdfEdit) return "PdfEdit";
            if (s == TglImageEdit) return "ImageEdit";
            if (s == TglDxfEdit) return "DxfEdit";
            return null;
        }

        /// <summary>
        /// Raises `_supProp` while setting IsChecked so the radios' Changed handlers ignore these
        /// programmatic changes. The previous value is restored in finally, which keeps an outer
        /// suppression intact.
        /// </summary>
        private void SyncModeRadios() {
            bool prev = _supProp;
            _supProp = true;
            try {
                if (TglRead != null) TglRead.IsChecked = (_editGroup == "Read");
                if (RbSmart != null) RbSmart.IsChecked = (_editGroup == "Anno");
                if (RbShape != null) RbShape.IsChecked = (_editGroup == "Shape");
                if (RbErase != null) RbErase.IsChecked = (_editGroup == "Erase");
                if (TglPdfEdit != null) TglPdfEdit.IsChecked = (_editGroup == "PdfEdit");
                if (TglDxfEdit != null) TglDxfEdit.IsChecked = (_editGroup == "DxfEdit");
                if (TglImageEdit != null) TglImageEdit.IsChecked = (_editGroup == "ImageEdit");
            } finally {
                _supProp = prev;
            }
        }

        // 「选择」复选：控制当前模式是否允许框选/选中查看。
        private void Select_Changed(object s, RoutedEventArgs e) {
            // Ignores changes made programmatically under `_supProp`.
            if (_supProp) return;
            // 结构编辑（PDF/DXF/图片）下不允许取消「选择」：回弹到选中。
            if (!IsSelectionOn && (_editGroup == "PdfEdit" || _editGroup == "DxfEdit"
                || _editGroup == "ImageEdit")) {
                // Structural edit groups always keep Select on. Unchecking is reverted under
                // suppression, so this handler is not re-entered by the revert.
                if (RbSelect != null && RbSelect.IsEnabled) {
                    bool prev = _supProp; _supProp = true;
                    try { RbSelect.IsChecked = true; } finally { _supProp = prev; }
                }
                return;
            }
            // Turning Select off drops both the object selection and the text selection before the
            // panel updates.
            if (!IsSelectionOn) {
                ClearSel(false);
                ClearTextSelection();
            }
            UpdateModeAndPanel();
        }

        /// <summary>
        /// Stores the contain-only flag, restyles the rubber band, and persists the flag as "1" or
        /// "0" under "sel_contain_only".
        /// </summary>
        private void SelContainOnly_Changed(object s, RoutedEventArgs e) {
            if (_supProp) return;
            _selContainOnly = (BtnSelContainOnly != null && BtnSelContainOnly.IsChecked.GetValueOrDefault());
            ApplyRubberBandStyle();
            string err;
            AppSettings.Mutate(delegate(Dictionary<string, string> map) { map["sel_contain_only"] = _selContainOnly ? "1" : "0"; }, out err);
        }

        /// <summary>
        /// Reads the persisted flag, and any load failure yields false. The button is set under
        /// `_supProp` so SelContainOnly_Changed does not write the value straight back.
        /// </summary>
        private void RestoreSelectionMode() {
            bool v = false;
            try { v = AppSettings.GetBool(AppSettings.Load(), "sel_contain_only", false); } catch { v = false; }
            _selContainOnly = v;
            if (BtnSelContainOnly == null) return;
            bool prev = _supProp; _supProp = true;
            try { BtnSelContainOnly.IsChecked = v; } finally { _supProp = prev; }
        }

        /// <summary>
        /// Shown only with an open document in Anno, Shape or one of the three structural groups,
        /// so not in Read or Erase. It is enabled only while Select is both enabled and checked,
        /// and its separator follows its visibility.
        /// </summary>
        private void UpdateSelectionModeButton() {
            if (BtnSelContainOnly == null) return;
            bool show = HasOpenDocument && (_editGroup == "Anno" || _editGroup == "Shape"
                || _editGroup == "PdfEdit" || _editGroup == "DxfEdit"
                || _editGroup == "ImageEdit");
            BtnSelContainOnly.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            BtnSelContainOnly.IsEnabled = show && RbSelect != null && RbSelect.IsEnabled
                && RbSelect.IsChecked.GetValueOrDefault();
            if (SelModeSep != null) SelModeSep.Visibility = BtnSelContainOnly.Visibility;
        }

        /// <summary>
        /// Contain-only uses a solid blue outline; otherwise the outline is a dashed (4 on, 2 off)
        /// amber one. Both fills use alpha 25, and the brushes are frozen.
        /// </summary>
        private void ApplyRubberBandStyle() {
            if (_rubberBandRect == null) return;
            bool containOnly = _selContainOnly;
            SolidColorBrush stroke = new SolidColorBrush(containOnly
                ? Color.FromRgb(0, 120, 215)
                : Color.FromRgb(191, 122, 20));
            stroke.Freeze();
            SolidColorBrush fill = new SolidColorBrush(containOnly
                ? Color.FromArgb(25, 0, 120, 215)
                : Color.FromArgb(25, 191, 122, 20));
            fill.Freeze();
            _rubberBandRect.Stroke = stroke;
            _rubberBandRect.Fill = fill;
            _rubberBandRect.StrokeDashArray = containOnly ? null : new DoubleCollection { 4, 2 };
        }

        /// <summary>
        /// The cursor is reset unless a pan is in progress. Search mode is exited whenever the
        /// window is not in read mode.
        /// </summary>
        private void UpdateReadChrome() {
            if (!_isPanningView) this.Cursor = System.Windows.Input.Cursors.Arrow;
            ApplyLeftPanelForMode();
            ApplySearchButtonState();
            if (!_readMode && _searchMode) ExitSearchMode();
        }

        /// <summary>
        /// Panning is offered when content scrolls in either direction, or when either scrollbar is
        /// currently shown.
        /// </summary>
        private bool ViewportPanAvailable() {
            if (ViewportScroll == null) return false;
            if (ViewportScroll.ScrollableHeight > 0 || ViewportScroll.ScrollableWidth > 0) return true;
            return ViewportScroll.ComputedVerticalScrollBarVisibility == Visibility.Visible
                || ViewportScroll.ComputedHorizontalScrollBarVisibility == Visibility.Visible;
        }

        #endregion

        #region 视口条菜单：隐藏对象 / 线条变细 / 清除全部对象

        /// <summary>
        /// Hiding clears the selection first so no hidden object stays selected.
        /// </summary>
        private void BtnHideObjs_Click(object sender, RoutedEventArgs e) {
            _objsHidden = !_objsHidden;
            if (_objsHidden) ClearSel(false);
            ApplyHideAllObjects();
            ReclaimKeyboardFocus();
        }

        /// <summary>
        /// Gathers the current canvas visuals and every page list into a set, so an object present
        /// in both is handled once. PDF elements, document content, the preview and paste visuals
        /// are removed from the set. Only objects whose hidden state actually differs are updated
        /// and re-rendered.
        /// </summary>
        private void ApplyHideAllObjects() {
            HashSet<BaseVisual> all = new HashSet<BaseVisual>();
            foreach (BaseVisual v in MainCanvas.AllVisuals.OfType<BaseVisual>())
                all.Add(v);
            foreach (List<BaseVisual> page in _pages.Values) {
                foreach (BaseVisual v in page)
                    all.Add(v);
            }
            all.RemoveWhere(delegate(BaseVisual v) {
                return v is PdfElementVisual || v.IsDocumentContent || v == _previewVisual || _pasteVisuals.Contains(v);
            });
            foreach (BaseVisual v in all) {
                if (v.IsHidden != _objsHidden) {
                    v.IsHidden = _objsHidden;
                    v.Render();
                }
            }
            UpdateHideObjsButton();
        }

        // “可隐藏/可清除”的对象：用户添加的标注等；原文元素、文档内容与预览对象不是，
        // 不能被隐藏或批量删掉，故直接过滤掉。
        private bool HasHideableObjectOnCurrentPage() {
            // Checks only the current page's canvas with the same filter as the hide pass. The
            // preview is not excluded here.
            if (MainCanvas == null) return false;
            return MainCanvas.AllVisuals.OfType<BaseVisual>().Any(v =>
                !(v is PdfElementVisual) && !v.IsDocumentContent && !_pasteVisuals.Contains(v));
        }

        /// <summary>
        /// In flow reading the button is always disabled. Otherwise it stays enabled while objects
        /// are hidden, so they can be shown again even when the page has nothing hideable. Tooltip
        /// priority: show all, hide all, flow unavailable, nothing on this page.
        /// </summary>
        private void UpdateHideObjsButton() {
            if (BtnHideObjs == null) return;
            bool flow = MdFlowActive;
            bool hasHideable = HasOpenDocument && !flow && HasHideableObjectOnCurrentPage();
            BtnHideObjs.IsEnabled = !flow && (hasHideable || _objsHidden);
            BtnHideObjs.Appearance = _objsHidden
                ? UiButtonAppearance.Primary
                : UiButtonAppearance.Secondary;
            BtnHideObjs.ToolTip = _objsHidden ? Localizer.T("显示所有对象")
                : hasHideable ? Localizer.T("隐藏所有对象")
                : flow ? Localizer.T("流式阅读下不可用") : Localizer.T("本页没有可隐藏的对象");
        }

        /// <summary>
        /// Walks up from the event source. It uses the logical parent for content elements,
        /// FrameworkElement.Parent when set, otherwise the visual parent for Visual or Visual3D,
        /// and finally the logical parent. Matching the popup's Child catches sources inside the
        /// popup's separate visual tree.
        /// </summary>
        private bool IsThinLinePopupHit(DependencyObject src) {
            if (ThinLinePopup == null || src == null) return false;
            DependencyObject cur = src;
            while (cur != null) {
                if (cur == ThinLinePopup || cur == ThinLinePopup.Child) return true;
                FrameworkContentElement fce = cur as FrameworkContentElement;
                FrameworkElement fe = cur as FrameworkElement;
                if (fce != null) cur = fce.Parent;
                else if (fe != null && fe.Parent != null) cur = fe.Parent;
                else if (cur is Visual || cur is System.Windows.Media.Media3D.Visual3D) cur = VisualTreeHelper.GetParent(cur);
                else cur = LogicalTreeHelper.GetParent(cur);
            }
            return false;
        }

        /// <summary>
        /// With no thin-line content available, the button state is only refreshed. Otherwise the
        /// popup opens exactly while thin lines are on.
        /// </summary>
        private void BtnThinLines_Click(object sender, RoutedEventArgs e) {
            if (!ThinLineContentAvailable()) {
                UpdateThinLinesButton();
                return;
            }
            _thinLines = !_thinLines;
            ApplyThinLineSettings(true);
            if (ThinLinePopup != null) {
                UpdateThinLineWidthLabel();
                ThinLinePopup.IsOpen = _thinLines;
            }
            ReclaimKeyboardFocus();
        }

        private void UpdateThinLineWidthLabel() {
            if (TxtThinLineWidth == null) return;
            TxtThinLineWidth.Text = Localizer.Tf("线条宽度 {0}", _thinLineWidth.ToString("0.00"));
        }

        private void SldThinLineWidth_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // NaN and infinite slider values are ignored.
            if (e == null || double.IsNaN(e.NewValue) || double.IsInfinity(e.NewValue)) return;
            // Rounds to two decimals, then clamps to [0.1, 5]; for example, 1.236 becomes 1.24,
            // 7.2 becomes 5 and 0.03 becomes 0.1. The width is kept while thin lines are off, so
            // the next enable uses it.
            _thinLineWidth = Math.Max(0.1, Math.Min(5, Math.Round(e.NewValue, 2)));
            UpdateThinLineWidthLabel();
            if (!_thinLines) return;
            ApplyThinLineSettings(false);
            ScheduleThinLinePdfRerender();
        }

        // 拖动宽度滑块时延迟重绘 PDF 背景；窗口未激活时保留待办，激活后再补。
        private void ScheduleThinLinePdfRerender() {
            if (!HasPdfDocument || _bgRender == null) return;
            _thinLineRerenderPending = true;
            if (_thinLineRerenderTimer == null) {
                _thinLineRerenderTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(150), DispatcherPriority.Background,
                    delegate(object s, EventArgs args) {
                        _thinLineRerenderTimer.Stop();
                        // If thin lines were turned off or the PDF closed before the tick, the
                        // pending render is dropped.
                        if (!_thinLines || !HasPdfDocument || _bgRender == null) {
                            _thinLineRerenderPending = false;
                            return;
                        }
                        if (!IsActive) return;
                        _thinLineRerenderPending = false;
                        _bgRender.RenderBackground(true);
                    }, Dispatcher);
            }
            _thinLineRerenderTimer.Stop();
            _thinLineRerenderTimer.Start();
        }

        /// <summary>
        /// Clears the flag before rescheduling, and ScheduleThinLinePdfRerender sets it again.
        /// Nothing is scheduled if thin lines or the PDF renderer are gone.
        /// </summary>
        private void ResumeThinLinePdfRerenderIfPending() {
            if (!_thinLineRerenderPending) return;
            _thinLineRerenderPending = false;
            if (!_thinLines || !HasPdfDocument || _bgRender == null) return;
            ScheduleThinLinePdfRerender();
        }

        /// <summary>
        /// Cancels both a running debounce and a deferred render.
        /// </summary>
        private void StopThinLinePdfRerender() {
            if (_thinLineRerenderTimer != null) _thinLineRerenderTimer.Stop();
            _thinLineRerenderPending = false;
        }

        /// <summary>
        /// Pixels per unit is canvas scale times DPI scale, with the DPI scale kept at 0.1 or
        /// above; for example, zoom 1.5 at DPI scale 1.5 gives 2.25. A missing scale or an
        /// exception leaves 0.
        /// </summary>
        private void UpdateVectorRenderScale() {
            double pxPerUnit = 0;
            try {
                double dpiScale = Math.Max(0.1, VisualTreeHelper.GetDpi(this).DpiScaleX);
                if (CanvasScale != null && CanvasScale.ScaleX > 0)
                    pxPerUnit = CanvasScale.ScaleX * dpiScale;
            } catch { }
            BaseVisual.RenderPxPerUnit = pxPerUnit > 0 ? pxPerUnit : 0;
        }

        // ---- 清除全部对象 ----

        private bool IsClearableObject(BaseVisual v) {
            // Same exclusions as the hide pass, plus a null check.
            return v != null && !(v is PdfElementVisual) && !v.IsDocumentContent
                && v != _previewVisual && !_pasteVisuals.Contains(v);
        }

        /// <summary>
        /// Unions the current canvas with every page list whose key is non-negative; null lists are
        /// skipped.
        /// </summary>
        private HashSet<BaseVisual> CollectClearableObjects() {
            HashSet<BaseVisual> list = new HashSet<BaseVisual>();
            if (MainCanvas != null) {
                foreach (BaseVisual v in MainCanvas.AllVisuals.OfType<BaseVisual>())
                    if (IsClearableObject(v)) list.Add(v);
            }
            foreach (KeyValuePair<int, List<BaseVisual>> kv in _pages) {
                if (kv.Key < 0 || kv.Value == null) continue;
                foreach (BaseVisual v in kv.Value)
                    if (IsClearableObject(v)) list.Add(v);
            }
            return list;
        }

        /// <summary>当前文档是否至少有一个可清除的对象；控制“清除所有对象”的可用态。</summary>
        private bool HasClearableObjectInDocument() {
            // Same scan as CollectClearableObjects, but stops at the first match.
            if (MainCanvas != null) {
                foreach (BaseVisual v in MainCanvas.AllVisuals.OfType<BaseVisual>())
                    if (IsClearableObject(v)) return true;
            }
            foreach (KeyValuePair<int, List<BaseVisual>> kv in _pages) {
                if (kv.Key < 0 || kv.Value == null) continue;
                foreach (BaseVisual v in kv.Value)
                    if (IsClearableObject(v)) return true;
            }
            return false;
        }

        private void UpdateClearAllObjsButton() {
            if (BtnClearAllObjs == null) return;
            bool flow = MdFlowActive;
            // Enabled only with an open document outside flow reading that has at least one
            // clearable object; the tooltip explains which case applies.
            bool has = HasOpenDocument && !flow && HasClearableObjectInDocument();
            BtnClearAllObjs.IsEnabled = has;
            BtnClearAllObjs.ToolTip = flow ? Localizer.T("流式阅读下不可用")
                : has ? Localizer.T("清除全部对象")
                : Localizer.T("这份文档没有可清除的对象");
        }

        private void BtnClearAllObjs_Click(object sender, RoutedEventArgs e) {
            // Any pending draw is cancelled before collecting. An empty result only refreshes the
            // buttons, without a prompt, and the confirmation shows the count.
            CancelPendingDraw();
            HashSet<BaseVisual> targets = CollectClearableObjects();
            if (targets.Count == 0) {
                UpdateButtonStates();
                return;
            }
            MessageBoxResult confirm = UiMessageBox.Show(this,
                Localizer.Tf("确定要清除这份文档里全部 {0} 个由本软件添加的对象吗？（PDF 原稿不受影响，此操作可以撤销。）", targets.Count),
                Localizer.T("清除全部对象"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            ClearAllAddedObjects(targets);
        }

        /// <summary>删除给定的对象集合（“清除全部对象”确认后调用）；可整体撤销与重做。</summary>
        private void ClearAllAddedObjects(HashSet<BaseVisual> targets) {
            if (targets == null || targets.Count == 0) return;
            // Pending colour and property undo entries are committed first, so they sit before
            // this command in the history.
            CommitPendingPdfColorUndo(false);
            CommitPendingPropUndo();
            int pageAtClear = _currentPage;
            // Snapshots the canvas child order and a copy of each page list for the undo.
            List<Visual> canvasOrder = new List<Visual>();
            foreach (Visual childVisual in MainCanvas.Visuals) canvasOrder.Add(childVisual);
            Dictionary<int, List<BaseVisual>> pageOrders = new Dictionary<int, List<BaseVisual>>();
            foreach (KeyValuePair<int, List<BaseVisual>> pair in _pages) {
                pageOrders[pair.Key] = pair.Value == null ? null : new List<BaseVisual>(pair.Value);
            }
            bool hiddenBefore = _objsHidden;
            HashSet<BaseVisual> set = new HashSet<BaseVisual>(targets);
            // Redo removes the targets from the canvas and from every page list, then forces the
            // remaining objects visible.
            Action redo = new Action(delegate {
                foreach (BaseVisual v in set) MainCanvas.RemoveVisual(v);
                foreach (List<BaseVisual> pageList in _pages.Values)
                    if (pageList != null) pageList.RemoveAll(set.Contains);
                _objsHidden = false;
                ApplyHideAllObjects();
            });
            // Undo rebuilds the canvas from the snapshot order and restores fresh copies of the
            // page lists, so a later redo cannot alter the snapshot. It then restores the hidden
            // state and redisplays the current page and selection grips.
            Action undo = new Action(delegate {
                MainCanvas.Children.Clear();
                MainCanvas.AllVisuals.Clear();
                foreach (Visual childVisual in canvasOrder) MainCanvas.AddVisual(childVisual);
                _pages.Clear();
                foreach (KeyValuePair<int, List<BaseVisual>> pair in pageOrders)
                    _pages[pair.Key] = pair.Value == null ? null : new List<BaseVisual>(pair.Value);
                _objsHidden = hiddenBefore;
                ApplyHideAllObjects();
                ShowMainCanvasCurrentPage();
                ShowSelGripsForSelection();
            });
            var cmd = new AnnotationActionCommand(undo, redo);
            cmd.WholeDocument = true;
            // The command is recorded first, then redo performs the actual deletion; selection is
            // cleared and the document is marked dirty afterwards.
            Record(cmd);
            redo();
            ClearSel(false);
            MarkDirty();
            RefreshDxfLayerListIfOpen();
        }
        #endregion
    }
}
