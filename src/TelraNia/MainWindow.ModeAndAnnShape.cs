/*
 * Draws annotation shapes as vectors onto a PdfSharp XGraphics and manages saving, window closing,
 * edit-mode switching and the annotation-type controls of the main window. Freehand, polyline and
 * regular-polygon visuals are scaled point by point through ToXPoint with sx/sy, and the "云线"
 * stroke style becomes a list of short arc polylines from BaseVisual.CloudArcs. _editGroup,
 * IsSelectionOn and _selection decide _mode and the PropStack page, and UpdateModeAndPanel then
 * refreshes the other panels. The _supProp flag is set around programmatic control changes so the
 * handlers here return early instead of reacting to their own updates. Annotation types fall into
 * a line group and a water-drop group, and only types in the same group can be converted into each
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.TextFormatting;
using Task = System.Threading.Tasks.Task;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Drawing;

namespace TelraNia
{
    public partial class MainWindow : Window
    {

        // 将批注矢量绘制到 PDF 的 XGraphics 上（坐标按 sx/sy 缩放）
        private static void DrawFreehandVec(XGraphics gfx, FreehandVisual fv, double sx, double sy)
        {
            // Fewer than two points cannot form a segment, so nothing is drawn. The pen width is
            // scaled by sx only, so under unequal scaling the width follows the horizontal factor.
            if (fv.Points == null || fv.Points.Count < 2) return;
            var pen = new PdfSharp.Drawing.XPen(ToXColor(fv.MainColor), fv.LineWidth * sx) { LineJoin = PdfSharp.Drawing.XLineJoin.Round, LineCap = PdfSharp.Drawing.XLineCap.Round };
            // A cloud stroke is drawn as open arcs (closed = false), so the last point is not
            // joined back to the first. The return skips the plain polyline below.
            if (fv.StrokeKind == "云线")
            {
                // 各凸起弧直接画（不闭合）
                DrawCloudArcs(gfx, pen, CloudXArcs(fv.Points, false, BaseVisual.CloudBump(fv.LineWidth), sx, sy));
                return;
            }
            // A plain stroke is one open polyline through every scaled point.
            gfx.DrawLines(pen, fv.Points.Select(pt => ToXPoint(pt, sx, sy)).ToArray());
        }

        private static void DrawPolylineVec(XGraphics gfx, PolylineVisual plv, double sx, double sy)
        {
            // GetPathLoops yields one point list per loop. With no loops there is nothing to fill
            // or stroke.
            var loops = plv.GetPathLoops();
            if (loops.Count == 0) return;
            // The cloud style is only used when there is no PathData. It follows plv.Points rather
            // than the loops.
            if (plv.StrokeKind == "云线" && string.IsNullOrEmpty(plv.PathData))
            {
                var pen = new PdfSharp.Drawing.XPen(ToXColor(plv.MainColor), plv.LineWidth * sx) { LineJoin = PdfSharp.Drawing.XLineJoin.Round, LineCap = PdfSharp.Drawing.XLineCap.Round };
                DrawCloudArcs(gfx, pen, CloudXArcs(plv.Points, false, BaseVisual.CloudBump(plv.LineWidth), sx, sy));
                return;
            }
            // A shape that has PathData counts as closed whatever IsClosed says.
            bool closed = plv.IsClosed || !string.IsNullOrEmpty(plv.PathData);
            bool filled = plv.FillColor.A > 0;
            // Zero alpha means invisible. A stroke needs both a visible colour and a positive
            // width.
            bool stroked = plv.MainColor.A > 0 && plv.LineWidth > 0;
            // pen2 stays null when there is no stroke, and the filled branch passes it as it is.
            PdfSharp.Drawing.XPen pen2 = stroked ? new PdfSharp.Drawing.XPen(ToXColor(plv.MainColor), plv.LineWidth * sx) { LineJoin = PdfSharp.Drawing.XLineJoin.Round } : null;
            if (filled)
            {
                // All loops with at least two points go into one path, so the fill mode can decide
                // whether inner loops become holes.
                var path = new PdfSharp.Drawing.XGraphicsPath();
                foreach (var loop in loops)
                    if (loop.Count >= 2)
                        path.AddPolygon(loop.Select(pt => ToXPoint(pt, sx, sy)).ToArray());
                // With PathEvenOdd, Alternate (even-odd) turns nested loops into holes. With
                // Winding, nested loops that run the same direction stay filled.
                path.FillMode = plv.PathEvenOdd ? PdfSharp.Drawing.XFillMode.Alternate : PdfSharp.Drawing.XFillMode.Winding;
                gfx.DrawPath(pen2, new PdfSharp.Drawing.XSolidBrush(ToXColor(plv.FillColor)), path);
            }
            else if (stroked)
            {
                // Without a fill, each loop is stroked on its own: closed shapes as polygons that
                // return to the start, others as open lines. If the shape is neither filled nor
                // stroked, nothing is drawn.
                foreach (var loop in loops)
                {
                    if (loop.Count < 2) continue;
                    var pts = loop.Select(pt => ToXPoint(pt, sx, sy)).ToArray();
                    if (closed) gfx.DrawPolygon(pen2, pts); else gfx.DrawLines(pen2, pts);
                }
            }
        }

        private static void DrawRegularPolygonVec(XGraphics gfx, RegularPolygonVisual rpv, double sx, double sy)
        {
            // A radius under 1 or fewer than 3 sides gives a degenerate polygon, so it is skipped.
            if (rpv.Radius < 1 || rpv.Sides < 3) return;
            // A miter join keeps the polygon corners sharp. The cloud branch switches it to round.
            var pen = new PdfSharp.Drawing.XPen(ToXColor(rpv.MainColor), rpv.LineWidth * sx) { LineJoin = PdfSharp.Drawing.XLineJoin.Miter };
            bool canFill = rpv.FillColor.A > 0;
            var brush = canFill ? new PdfSharp.Drawing.XSolidBrush(ToXColor(rpv.FillColor)) : null;
            if (rpv.StrokeKind == "云线")
            {
                pen.LineJoin = PdfSharp.Drawing.XLineJoin.Round;
                pen.LineCap = PdfSharp.Drawing.XLineCap.Round;
                // Bubbles are computed once in unscaled coordinates, with closed = true so the
                // ring wraps all the way round. The same bubbles feed both the fill outline and
                // the stroked arcs.
                var bubbles = BaseVisual.CloudArcs(rpv.ComputeVertices(), true, BaseVisual.CloudBump(rpv.LineWidth));
                // The fill is drawn before the arcs so it cannot cover the scalloped outline.
                if (canFill) gfx.DrawPolygon(brush, CloudXChain(bubbles, sx, sy), PdfSharp.Drawing.XFillMode.Winding);
                DrawCloudArcs(gfx, pen, ToXArcs(bubbles, sx, sy));
                return;
            }
            // Vertices come from ComputeVertices in source units and are then scaled one by one.
            var verts = rpv.ComputeVertices().Select(pt => ToXPoint(pt, sx, sy)).ToArray();
            if (canFill) gfx.DrawPolygon(pen, brush, verts, PdfSharp.Drawing.XFillMode.Winding);
            else gfx.DrawPolygon(pen, verts);
        }

        /// <summary>
        /// The points are copied into a List because CloudArcs takes one. Arcs are computed before
        /// scaling, so the bump size stays in source units.
        /// </summary>
        private static List<PdfSharp.Drawing.XPoint[]> CloudXArcs(IEnumerable<System.Windows.Point> src, bool closed, double bump, double sx, double sy)
            => ToXArcs(BaseVisual.CloudArcs(new List<System.Windows.Point>(src), closed, bump), sx, sy);

        private static List<PdfSharp.Drawing.XPoint[]> ToXArcs(List<BaseVisual.CloudBubble> bubbles, double sx, double sy)
        {
            // Yields one XPoint array per bubble, in bubble order. Each array holds that bubble's
            // arc points mapped through sx/sy.
            var arcs = new List<PdfSharp.Drawing.XPoint[]>(bubbles.Count);
            foreach (var b in bubbles)
            {
                var pl = b.Arc;
                var ps = new PdfSharp.Drawing.XPoint[pl.Count];
                for (int i = 0; i < pl.Count; i++) ps[i] = ToXPoint(pl[i], sx, sy);
                arcs.Add(ps);
            }
            return arcs;
        }

        private static PdfSharp.Drawing.XPoint[] CloudXChain(List<BaseVisual.CloudBubble> bubbles, double sx, double sy)
        {
            // CloudChain joins the bubble arcs into one point list. It serves as the polygon
            // outline for filling a cloud shape.
            var cv = BaseVisual.CloudChain(bubbles);
            var ps = new PdfSharp.Drawing.XPoint[cv.Count];
            for (int i = 0; i < cv.Count; i++) ps[i] = ToXPoint(cv[i], sx, sy);
            return ps;
        }

        private static void DrawCloudArcs(XGraphics gfx, PdfSharp.Drawing.XPen pen, List<PdfSharp.Drawing.XPoint[]> arcs)
        {
            // Arcs with fewer than two points are skipped, because DrawLines needs at least two.
            foreach (var ps in arcs)
                if (ps.Length > 1) gfx.DrawLines(pen, ps);
        }


        // ════════ 保存 ════════

        private bool TrySave()
        {
            // A Markdown source takes priority. Its save call returns nothing, so success is read
            // back from Dirty being cleared.
            if (!string.IsNullOrEmpty(_mdSourcePath))
            {
                // Markdown：把渲染内容(+批注)存为 PDF
                SaveMarkdownAsPdf();
                return !Dirty;
            }
            // Save As is used when there is no file path, when the image has more than one frame,
            // when annotations require save-as, or for DXF. In all other cases the file is saved
            // in place.
            if (string.IsNullOrEmpty(_openedFilePath) || _imgFrameCount > 1 || NeedsAnnotSaveAs || IsDxfDocument)
            {
                if (NeedsAnnotSaveAs) ExplainAnnotSaveAsOnce();   // 附带一次易懂说明后另存
                return SaveAsCore(false);
            }
            // Saves in place to the opened path at PdfDisplayDpi and scale 1.0.
            return DoSave(_openedFilePath, false, PdfDisplayDpi, 1.0, null, null);
        }

        // 关闭程序触发的保存提示（真正的「文件已修改」弹框，三选一 Yes/No/Cancel）。
        private bool PromptSave()
        {
            // A clean document needs no prompt, so closing may go on.
            if (!Dirty) return true;
            var r = UiMessageBox.Show(this, "文件已修改，是否保存？", "保存提示",
                MessageBoxButton.YesNoCancel, (MessageBoxImage)MbiOffState);
            // Yes returns the save result, so a cancelled Save As keeps the window open. No
            // discards the changes. Cancel or closing the box returns false.
            if (r == MessageBoxResult.Yes) return TrySave();
            if (r == MessageBoxResult.No) return true;
            return false;
        }

        // ════════ 窗口关闭 ════════

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When the save prompt does not allow closing, the close is cancelled and no cleanup
            // runs. Everything below only runs once closing is confirmed.
            if (!PromptSave()) { e.Cancel = true; return; }
            // Background work is asked to stop first, before the state it may use is saved or
            // disposed.
            if (_rrRunning) _rbCancel = true;       // 请求后台重排线程尽快退出
            _bgRender.ShutDownRendering();  // 请求渲染线程退出
            _pdfColorDebounceTimer?.Stop();
            _pdfLineWTimer?.Stop();
            _activeStylesTimer?.Stop();
            SaveActiveStyles();
            SaveWindowGeometry();
            // Unsubscribing from the static LanguageChanged event stops it from holding a
            // reference to this window.
            Localizer.LanguageChanged -= ApplyLanguage;
            CleanupTmpFile();
            CleanupPdfSnapshotTmpFiles();
            DisposePdfElementManager();
            _pdfSecurity?.Dispose();
            // After disposal, _pdfSecurity is replaced with fresh options rather than left
            // pointing at the disposed object.
            _pdfSecurity = new PdfSecurityOptions();
        }

        // ESC：若处于「分组内的选择模式」（编辑或分组切换带来的）且开着，先退出选择模式（保留批注）。
        private bool TryCancelSelectMode()
        {
            // Returns false when ESC does not apply here, so the caller can handle the key another
            // way.
            if (RbSelect == null || !IsSelectionOn) return false;
            if (_editGroup != "Anno" && _editGroup != "Shape") return false;   // 只在批注/绘图编辑中生效
            // _supProp is raised while unchecking so the mode handlers ignore this programmatic
            // change. The finally restores the previous value, so nested suppression survives.
            bool sp = _supProp; _supProp = true;
            try { RbSelect.IsChecked = false; } finally { _supProp = sp; }
            ClearSel(false); ClearTextSelection();
            // IsSelectionOn is now off, so UpdateModeAndPanel puts the group back into its drawing
            // mode and panel.
            UpdateModeAndPanel();
            return true;
        }

        // 取消进入「编辑」模式：回到「阅读」。
        private void CancelToRead()
        {
            // Does nothing when the read toggle is missing or disabled, or when already in read
            // mode.
            if (TglRead == null || !TglRead.IsEnabled) return;
            if (_readMode) return;
            SetEditGroup("Read", true);
        }

        // ════════ 模式 / 面板 ════════

        private void Mode_Changed(object s, RoutedEventArgs e)
        {
            // Ignored while suppressed, before the property panel exists, or with no document
            // open. A null group means the sender maps to no edit group.
            if (_supProp || PropStack == null || !HasOpenDocument) return;
            var g = GroupOfSender(s);
            if (g != null) SetEditGroup(g, false);
        }

        /// <summary>
        /// Central refresh that sets _mode and the PropStack page from _editGroup and the selection
        /// state. Example: with "Anno", selection off and AnnShape "角度标注", _mode becomes "AngleDim"
        /// and page 1 is shown. PdfEdit, DxfEdit and ImageEdit without a selection leave the
        /// current page unchanged.
        /// </summary>
        private void UpdateModeAndPanel()
        {
            if (PropStack == null) return;
            UpdateAnnotToolButtons();
            UpdateReaderAppearanceButton();
            UpdateMdFontSizeButtons();
            UpdateMdView();
            bool sel = IsSelectionOn;
            switch (_editGroup)
            {
                case "Anno":
                    if (sel) { _mode = "Select"; PropStack.SelectedIndex = 0; }
                    else { _mode = AnnModeForShape(AnnShape); PropStack.SelectedIndex = 1; UpdateAnnSubPanel(); FillPanelFromDefs(AnnShape); }
                    break;
                case "Shape":
                    {
                        if (FindName("PanelShapeSubSelector") is UIElement ssel) ssel.Visibility = Visibility.Visible;
                        // The shape sub-mode is read before the mode changes, so leaving selection
                        // returns to the same sub-group.
                        string st = GetActiveShapeSubMode();  // 保留子分组，只切主编辑类型
                        if (sel) { _mode = "Select"; PropStack.SelectedIndex = 0; }
                        else { SetShapeSubMode(st); }
                    }
                    break;
                case "Erase": _mode = "Erase"; PropStack.SelectedIndex = 7; UpdateErasePanel(); break;
                case "PdfEdit": _mode = sel ? "Select" : "Read"; if (sel) PropStack.SelectedIndex = 5; break;
                case "DxfEdit":
                    _mode = sel ? "Select" : "Read";
                    if (sel) PropStack.SelectedIndex = 0;
                    break;
                case "ImageEdit": _mode = sel ? "Select" : "Read"; if (sel) PropStack.SelectedIndex = 0; break;
                default: _mode = "Read"; PropStack.SelectedIndex = 0; break;
            }
            // Entering and leaving PDF edit only runs when pdfSel differs from _pdfEditApplied.
            // Repeated refreshes therefore do not reload elements or exit again.
            bool pdfSel = _pdfEditModeActive && _pdfManager != null && _pdfManager.IsLoaded;
            if (pdfSel != _pdfEditApplied)
            {
                _pdfEditApplied = pdfSel;
                if (pdfSel)
                {
                    // 进入 PDF 编辑：先挂接当前页面的可编辑元素，再做背景/图层判定。
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() =>
                    {
                        // The callback runs later at Loaded priority, so PDF edit mode may have
                        // been turned off in between. It is checked again here.
                        if (!_pdfEditModeActive) return;
                        LoadPdfElementsForCurrentPage();
                        RejudgePdfEditContent();
                    }));
                }
                else
                {
                    // 退出：把可编辑区恢复成「只读图层」显示
                    ExitPdfEditMode();
                    { var __el = FindName("PanelPdfElemInfo") as UIElement; if (__el != null) __el.Visibility = Visibility.Collapsed; }
                }
            }
            ApplyPdfEditGroupAvailability();
            Cursor = Cursors.Arrow;   // 画布光标恒为箭头
            UpdateLockSectionVisibility();
            UpdateTextTabHint();
            UpdateSelectButtonState();
            UpdateReadChrome();
            // 左侧面板栏：DXF 图层联动。进入图层页时把 PropStack 切到该页（PanelDxfLayers=8）。
            if (_dxfLayersOpen && IsDxfDocument && _selection.Count == 0 && PropStack != null)
                PropStack.SelectedIndex = 8;   // PanelDxfLayers（左侧面板栏）
            // 左侧面板栏：PDF 目录联动，进入目录页时把 PropStack 切到该页（PanelPdfOutline=9）
            if (_outlineOpen && HasPdfDocument && _selection.Count == 0 && PropStack != null)
            {
                PropStack.SelectedIndex = 9;  // PanelPdfOutline（左侧面板栏）
                EnsureOutlineTreeBuilt();
            }
            // 主工具区二次同步
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() => UpdateAnnotToolButtons()));
        }

        // 左侧面板栏：有文档且非阅读模式（或开着图层/目录/比较）时显示。
        private void ApplyLeftPanelForMode()
        {
            if (PanelLeftRoot == null) return;
            bool dxfPanel = _dxfLayersOpen && IsDxfDocument;
            bool outlinePanel = _outlineOpen && HasPdfDocument;
            bool compPanel = _compareMode;
            // The left panel needs an open document. In read mode it shows only for an open layer,
            // outline or compare panel.
            bool vis = HasOpenDocument && (!_readMode || dxfPanel || outlinePanel || compPanel);
            PanelLeftRoot.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            if (ColLeft != null)
            {
                double w = vis ? _leftPanelW : 0;   // 无文件时左列收起
                var gl = new GridLength(w);
                // The width and minimum are only assigned when they change, so no extra layout
                // pass is triggered.
                if (ColLeft.Width.Value != gl.Value) ColLeft.Width = gl;
                double minW = vis ? 240 : 0;        // 与占位区 MinWidth 一致：展开满宽后须放开限制，否则会被挤回 240
                if (ColLeft.MinWidth != minW) ColLeft.MinWidth = minW;
            }
            if (SplitLeft != null) SplitLeft.Visibility = vis ? Visibility.Visible : Visibility.Collapsed;
            // The pure compare layout applies only in compare mode while reading, and only when
            // neither the layer panel nor the outline panel has taken the sidebar.
            ApplyCompareDockChrome(_compareMode && _readMode && !dxfPanel && !outlinePanel);
        }

        // 比较模式 + 阅读：隐藏编辑类属性/分组上方 chrome，比较面板吃满侧栏（与单文件 Read 的 UpdateReadChrome 同构）
        private void ApplyCompareDockChrome(bool pureReadCompare)
        {
            // Each property is only written when it differs from its current value.
            if (PanelCompareDock == null || ScvCompareDockBody == null) return;
            if (BtnCompareDockToggle != null)
                BtnCompareDockToggle.Visibility = pureReadCompare ? Visibility.Collapsed : Visibility.Visible;
            if (pureReadCompare)
            {
                if (ScvPropsPages != null && ScvPropsPages.Visibility != Visibility.Collapsed)
                    ScvPropsPages.Visibility = Visibility.Collapsed;
                // 纯比较阅读：去掉 330 收起高度，使内容区纵向可滚、面板吃满至侧栏底部
                if (!double.IsPositiveInfinity(ScvCompareDockBody.MaxHeight))
                    ScvCompareDockBody.MaxHeight = double.PositiveInfinity;
                if (ScvCompareDockBody.Visibility != Visibility.Visible)
                    ScvCompareDockBody.Visibility = Visibility.Visible;
                // In pure compare reading the toggle is hidden and shows the expanded "▾" glyph,
                // matching the body that is forced visible.
                if (BtnCompareDockToggle != null && !string.Equals(BtnCompareDockToggle.Content as string, "▾"))
                    BtnCompareDockToggle.Content = "▾";
                return;
            }
            // Outside pure compare reading, the property pages return and the dock body is capped
            // at 330 again. Its visibility and toggle glyph are left as the user set them.
            if (ScvPropsPages != null && ScvPropsPages.Visibility != Visibility.Visible)
                ScvPropsPages.Visibility = Visibility.Visible;
            if (ScvCompareDockBody.MaxHeight != 330)
                ScvCompareDockBody.MaxHeight = 330;
        }

        // ════════ 标注图形属性面板联动 ════════

        // 标注形状 → 批注模式
        private static string AnnModeForShape(string shape) =>
            shape switch
            {
                "线性标注" => "Dimension",
                "角度标注" => "AngleDim",
                "面积标注" => "AreaDim",
                "折线测量" => "PolyMeasure",
                "图章" => "Stamp",
                "符号" => "Symbol",
                "点数标记" => "Tally",
                "文本" => "Text",
                "高亮文本" => "Highlight",
                _ => "Smart",       // 智能批注
            };

        // 标注形状切换（标注组[智能批注] 与 标注设置组[线性/角度/面积/折线测量] 的 RadioButton.Click 共用）。
        private void AnnShape_Changed(object s, RoutedEventArgs e)
        {
            // Ignored while suppressed or before the window has loaded.
            if (_supProp || !IsLoaded) return;
            var rb = s as RadioButton;
            EnforceAnnShapeExclusive(rb);
            string tag = rb?.Tag as string;
            // The callout tile resolves to the concrete shape picked by the leader and box combos.
            // An empty tag falls back to AnnShape.
            string shape = tag == CalloutTileTag ? CalloutConcreteShape()   // 标注块=后台具体类型
                         : !string.IsNullOrEmpty(tag) ? tag : AnnShape;   // 否则沿用最近一次智能批注子类型
            ApplyAnnShape(shape);
        }

        // 选定（或标注块的后台）批注类型后的统一落地（由各 RadioButton.Click 与标注块复杂度切换调用）
        private void ApplyAnnShape(string newShape)
        {
            // The pending draw is cancelled first, so a half-drawn annotation is not finished with
            // the new type.
            CancelPendingDraw();
            // 仅在「批注工具」模式下切换预览分类；从「选择工具」模式只改形状，不强行退出选择模式。
            if (_mode != "Select") _mode = AnnModeForShape(newShape);
            UpdateAnnSubPanel();
            // Each selected smart annotation is converted in place only when it is unlocked and
            // its old and new types are in the same group. Example: "圆形(线)" to "横线文本" converts,
            // but "圆形(线)" to "圆形(水滴)" does not, and the radio is reset to that object's own type.
            // Other visual kinds in the selection are left untouched.
            if (_selection.Count > 0)
            {
                bool changed = false;
                foreach (var sv in _selection)
                    if (sv is SmartAnnotationVisual sa)
                    {
                        bool oldLine = IsLineGroup(sa.ShapeType), oldWater = IsWaterGroup(sa.ShapeType);
                        bool newLine = IsLineGroup(newShape), newWater = IsWaterGroup(newShape);
                        if (!sa.IsLocked && ((oldLine && newLine) || (oldWater && newWater)))
                        { sa.ShapeType = newShape; sa.Render(); changed = true; }
                        else
                        {
                            bool sp = _supProp; _supProp = true;
                            // When several objects cannot convert, each resets the radios in turn,
                            // so the last one's type stays shown.
                            try { SelectAnnShape(sa.ShapeType); } finally { _supProp = sp; }
                        }
                    }
                // MarkDirty runs once, and only if at least one object changed.
                if (changed) MarkDirty();
            }
            else FillPanelFromDefs(newShape);
            // 新建批注：类型变化亦使不适用项变灰、适用项变亮
            UpdateAnnShapeAvailability();
        }

        // ── 标注块（Callout）接口/框线 选择 ──
        private void CmbCalloutLeader_Changed(object s, SelectionChangedEventArgs e)
        {
            if (_supProp || !IsLoaded) return;
            // 水滴接口无横线框：仅改接口时不被底部残留「横线」框接管，回落默认「圆形」
            if (CalloutLeader == CalloutLeaderWater && CalloutBox == CalloutBoxHLine)
            { bool sp = _supProp; _supProp = true; try { SelectCombo(CmbCalloutBox, CalloutBoxCircle); } finally { _supProp = sp; } }
            // The choice is remembered before the combined leader-and-box shape is applied.
            SaveCalloutMemory(); ApplyAnnShape(CalloutConcreteShape());
        }
        private void CmbCalloutBox_Changed(object s, SelectionChangedEventArgs e)
        {
            if (_supProp || !IsLoaded) return;
            SaveCalloutMemory(); ApplyAnnShape(CalloutConcreteShape());
        }

        // 块属性「内容」变化：记住当前设置
        private void CalloutContent_Changed(object s, RoutedEventArgs e)
        {
            if (_supProp || !IsLoaded) return;
            SaveCalloutMemory();
        }

        // ── 批注类型归档（双向）：线形组 {圆形(线)/矩形(线)/横线文本} 与 水滴组 {圆形(水滴)/矩形(水滴)} ──
        private static bool IsLineGroup(string t) => t == "圆形(线)" || t == "矩形(线)" || t == "横线文本";
        private static bool IsWaterGroup(string t) => t == "圆形(水滴)" || t == "矩形(水滴)";

        // 选区内可折算为「当前批注类型」的对象类型（含常规标注：线性/角度/面积）
        private static string AnnSelectionType(BaseVisual v)
        {
            // Returns null for visuals that have no annotation type. Those are dropped when
            // computing availability.
            if (v is SmartAnnotationVisual sa) return sa.ShapeType;
            if (v is StampVisual) return "图章"; if (v is SymbolVisual) return "符号";
            if (v is TallyVisual) return "点数标记"; if (v is DimensionVisual) return "线性标注";
            if (v is AngleDimensionVisual) return "角度标注";
            if (v is AreaDimensionVisual) return "面积标注";
            return null;
        }
        // 归档：同类别内可互折
        private static System.Collections.Generic.HashSet<string> AnnConvertible(string shape)
        {
            // Returns a new set on each call, because the caller changes it with IntersectWith. A
            // null shape gives a set holding only "".
            if (IsLineGroup(shape)) return new System.Collections.Generic.HashSet<string>(){ "圆形(线)", "矩形(线)", "横线文本" };
            if (IsWaterGroup(shape)) return new System.Collections.Generic.HashSet<string>(){ "圆形(水滴)", "矩形(水滴)" };
            return new System.Collections.Generic.HashSet<string>(){ shape ?? "" };
        }
        // 选区内对象可折算的类型 = 各不同类型归档的【交集】，另加最近一次类型；不适用项灰显。
        private void UpdateAnnShapeAvailability()
        {
            var rbs = AnnShapeRadios;
            if (rbs == null) return;
            // Example: a selection of "圆形(线)" and "矩形(水滴)" intersects to an empty set, then
            // AnnShape is added, so only that radio stays enabled. With no typed selection,
            // allowed stays null and every radio is enabled.
            var tys = _selection.Select(AnnSelectionType).Where(t => t != null).Distinct().ToList();
            System.Collections.Generic.HashSet<string> allowed = null;
            if (tys.Count > 0)
            {
                allowed = AnnConvertible(tys[0]);
                foreach (var t in tys.Skip(1)) allowed.IntersectWith(AnnConvertible(t));
                allowed.Add(AnnShape);   // 最近一次类型亦可作归档参考
            }
            foreach (var rb in rbs)
                if (rb != null)
                    rb.IsEnabled = allowed == null || (((string)rb.Tag) == CalloutTileTag
                        ? CalloutShapes.Any(allowed.Contains) : allowed.Contains((string)rb.Tag));
            UpdateCalloutChoiceAvailability(allowed);
        }
        // 标注块接口/框线：按归档交集收窄可选项
        private void UpdateCalloutChoiceAvailability(System.Collections.Generic.HashSet<string> allowed)
        {
            if (CmbCalloutLeader == null || CmbCalloutBox == null) return;
            // A null allowed set permits every option. The horizontal-line box also needs a leader
            // that is not the water drop.
            bool AllowsAnyShape(params string[] shapes) => allowed == null || shapes.Any(allowed.Contains);
            SetCalloutItem(CmbCalloutLeader, CalloutLeaderLine, AllowsAnyShape("圆形(线)", "矩形(线)", "横线文本"));
            SetCalloutItem(CmbCalloutLeader, CalloutLeaderWater, AllowsAnyShape("圆形(水滴)", "矩形(水滴)"));
            SetCalloutItem(CmbCalloutBox, CalloutBoxCircle, AllowsAnyShape("圆形(线)", "圆形(水滴)"));
            SetCalloutItem(CmbCalloutBox, CalloutBoxRect, AllowsAnyShape("矩形(线)", "矩形(水滴)"));
            SetCalloutItem(CmbCalloutBox, CalloutBoxHLine, CalloutLeader != CalloutLeaderWater && AllowsAnyShape("横线文本"));
        }
        private static void SetCalloutItem(ComboBox cmb, string option, bool enabled)
        {
            foreach (var o in cmb.Items)
                if (o is ComboBoxItem it && Localizer.Zh(it.Content?.ToString()) == option) { it.IsEnabled = enabled; break; }
        }

        // 线性标注类接口组合框：箭头/连续箭头旁出现「箭头长度/箭头宽度」调栏；
        private void CmbAnnEnd_Changed(object s, SelectionChangedEventArgs e)
        {
            UpdateAnnEndVisibility();
            Prop_Changed(s, e);
        }
        private void UpdateAnnEndVisibility()
        {
            // Only PanelEndDot is null-checked. The dot panel shows for "实心圆点", the arrow panel
            // for any arrow cap.
            if (PanelEndDot == null) return;
            string t = AnnEndStyle;
            PanelEndDot.Visibility = t == "实心圆点" ? Visibility.Visible : Visibility.Collapsed;
            PanelEndArrow.Visibility = BaseVisual.IsArrowCap(t) ? Visibility.Visible : Visibility.Collapsed;
            SetArrowRatioEnabled(PanelEndArrow, BaseVisual.IsArrowCap(t), LblArrRatio, NumAR);
        }

        // 箭头/连续箭头旁长宽比：仅当前连线使用箭头时可调（面板显示且接口为箭头时生效，否则只读灰显）
        static void SetArrowRatioEnabled(UIElement panel, bool on, UIElement lbl, TextBox box)
        {
            if (box == null) return;                       // 面板控件尚未构建
            // A hidden panel is left as it is. Its controls are updated when it is shown and this
            // runs again.
            if (panel != null && panel.Visibility != Visibility.Visible) return;
            if (lbl != null) lbl.IsEnabled = on;           // 生效时显示黑色（不受全局禁用置灰影响）
            // The box is both disabled and made read-only. Opacity 0.45 dims it visibly apart from
            // any global disabled styling.
            box.IsEnabled = on; box.IsReadOnly = !on;
            double op = on ? 1.0 : 0.45;
            if (lbl != null) lbl.Opacity = op;
            box.Opacity = op;
        }

        // 横线文本切换时刷新颜色标签。
        private void UpdateLineAnnColorLabels()
        {
            if (CarTextBg == null) return;
            bool isLine = AnnShape == "横线文本";
            // The horizontal-line type has no text frame, so the background picker hides and the
            // border picker is relabelled "横线".
            CarTextBg.Visibility = isLine ? Visibility.Collapsed : Visibility.Visible;   // 横线不用文本框体/填充
            CarTextBdr.Label = isLine ? "横线" : "文本边框";
        }

        // 线性标注类起止组合框：箭头/连续箭头旁出现箭头长宽比
        private void CmbLineEnd_Changed(object s, SelectionChangedEventArgs e)
        {
            UpdateLineEndVisibility();
            Prop_Changed(s, e);
        }
        private void UpdateLineEndVisibility()
        {
            if (PanelLineES == null) return;
            string st = LineStartStyle, en = LineEndStyle;
            // When both ends are "无", the whole end-style panel is hidden. The ratio panel only
            // appears when at least one end is an arrow.
            bool none = st == "无" && en == "无";
            PanelLineES.Visibility = none ? Visibility.Collapsed : Visibility.Visible;
            bool any = BaseVisual.IsArrowCap(st) || BaseVisual.IsArrowCap(en);   // 斜线无端点长宽比
            PanelLineAR.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            SetArrowRatioEnabled(PanelLineAR, any, LblLineAR, NumLineAR);
        }

        // 角度/面积标注：端点含箭头、圆点或斜线时可调「箭头长」，仅箭头时可调长宽比。
        private void UpdateDimCapVisibility()
        {
            if (PanelDimArrowBlock == null || CmbDimStart == null || CmbDimEnd == null) return;
            string st = DimStartStyle, en = DimEndStyle;
            bool show = BaseVisual.IsArrowCap(st) || BaseVisual.IsArrowCap(en);
            // 箭头长：端点为圆点/斜线时也需设置；箭头长宽比：仅箭头时才生效
            bool anyCap = show || st == "实心圆点" || en == "实心圆点" || BaseVisual.IsObliqueCap(st) || BaseVisual.IsObliqueCap(en);
            SetArrowRatioEnabled(PanelDimArrowBlock, anyCap, LblDimAS, NumDimAS);
            SetArrowRatioEnabled(PanelDimArrowBlock, show, LblDimAR, NumDimAR);
        }
    }
}
