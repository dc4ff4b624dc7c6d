/*
 * Fills the property panel from a selected visual and turns panel edits, alignment moves and
 * selection clearing into undo steps. FillPanel switches on the visual's runtime type, picks a
 * page of PropStack by index and writes the visual's values into that page's controls while
 * _supProp is held true. Edits are collected as they happen: RegisterPropBefore keeps one full
 * snapshot per visual and RegisterPropExtra adds undo/redo action pairs. CommitPendingPropUndo
 * merges all of them into one recorded command and then drops them. ClearSel and ApplyAlignment
 * call that commit first, so pending property edits land as their own step before the selection or
 * positions change.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using Editing;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Loads the panel for v. The early returns for PDF and pasted-image visuals still run the
        /// finally block, but they skip the lock sync, the shared refresh calls after the switch
        /// and UpdateAnnShapeAvailability at the end.
        /// </summary>
        private void FillPanel(BaseVisual v)
        {
            ApplyLeftPanelForMode();
            // Stops any running _pdfLineWTimer before the panel switches to another visual; the
            // null-conditional call covers a timer that was never created.
            _pdfLineWTimer?.Stop();
            // The previous _supProp value is saved and restored in finally rather than set back to
            // false, so a call made while the flag is already raised leaves it raised on return.
            bool old = _supProp; _supProp = true;
            try
            {
                switch (v)
                {
                    // PDF image elements use page 6, the same page as pasted images; every other
                    // PDF element uses page 5.
                    case PdfElementVisual da:
                        if (da.ElemType == PdfElemType.Image)
                        {
                            PropStack.SelectedIndex = 6; UpdateImagePanel(da);   // 图片（pdf 图片分支等价）
                        }
                        else
                        {
                            PropStack.SelectedIndex = 5; UpdatePdfElemPanel(da);
                        }
                        return;

                    case PastedImageVisual db:
                        PropStack.SelectedIndex = 6; UpdateImagePanel(db);       // 图片
                        return;

                    case FreehandVisual dg:
                        // Freehand, polyline and polygon strokes share page 3 and differ only in
                        // which line tab ShowLineTabPanel is asked for; UpdateDimInputsState gets
                        // null because no dimension is selected.
                        PropStack.SelectedIndex = 3;
                        ShowLineTabPanel(freehand: true);
                        HideShapeSubSelector();
                        Set(NumFreehandLW, dg.LineWidth);
                        CarFreehand.SetColor(dg.MainColor);
                        UpdateDimInputsState(null);
                        break;
                    case PolylineVisual dh:
                        PropStack.SelectedIndex = 3;
                        ShowLineTabPanel(polyline: true);
                        HideShapeSubSelector();
                        Set(NumPolylineLW, dh.LineWidth);
                        CarPolyline.SetColor(dh.MainColor);
                        UpdateDimInputsState(null);
                        break;
                    case RegularPolygonVisual dp:
                        PropStack.SelectedIndex = 3;
                        ShowLineTabPanel(polygon: true);
                        HideShapeSubSelector();
                        // A nested save and restore of _supProp around the polygon values; the
                        // outer block already holds it true, so the value stays the same
                        // throughout.
                        bool loPoly = _supProp; _supProp = true;
                        try
                        {
                            Set(NumPolyLW, dp.LineWidth);
                            Set(NumPolySides, dp.Sides);
                            Set(NumPolyRotation, dp.RotationDeg);
                            CarPolyLine.SetColor(dp.MainColor);
                            CarPolyFill.SetColor(dp.FillColor);
                        }
                        finally { _supProp = loPoly; }
                        break;
                    case DimensionVisual dv:
                        // Linear, angle and area dimensions share the dimension controls of
                        // annotation page 1; SelectAnnShape picks the sub-shape by name before
                        // UpdateAnnSubPanel runs.
                        PropStack.SelectedIndex = 1; SelectAnnShape("线性标注"); UpdateAnnSubPanel();
                        Set(NumDimLW, dv.LineWidth); Set(NumDimELW, dv.TailWidth);
                        Set(NumDimAS, dv.ArrowSize); Set(NumDimAR, dv.ArrowRatio);
                        SelectCombo(CmbDimStart, dv.StartStyle); SelectCombo(CmbDimEnd, dv.EndStyle);
                        UpdateDimCapVisibility();
                        Set(NumDimTBW, dv.TextBorderWidth); Set(NumDimTD, dv.TextDistance);
                        Set(NumDimFS, dv.FontSize);
                        SelectCombo(CmbDimFont, dv.FontFamily);
                        if (BtnDimBold != null) BtnDimBold.IsChecked = dv.FontBold;
                        CarDimLine.SetColor(dv.MainColor); CarDimExt.SetColor(dv.ExtLineColor);
                        CarDimText.SetColor(dv.TextColor); CarDimBg.SetColor(dv.TextBgColor); CarDimBorder.SetColor(dv.TextBorderColor);
                        // 比例 / 单位（用户真实值）
                        if (NumDimScale != null) NumDimScale.Text = FormatScale(dv.ScaleFactor);
                        // Prefix and unit are copied as stored, and each optional control is
                        // null-checked before it is written.
                        if (TxtDimPrefix != null) TxtDimPrefix.Text = dv.ScalePrefix;
                        if (TxtDimUnit != null) TxtDimUnit.Text = dv.ScaleUnit;
                        UpdateDimInfoFromDv(dv); UpdateDimAutoButton(dv);
                        UpdateDimInputsState(dv);
                        break;
                    case AngleDimensionVisual dw:
                        PropStack.SelectedIndex = 1; SelectAnnShape("角度标注"); UpdateAnnSubPanel();
                        Set(NumDimLW, dw.LineWidth); Set(NumDimELW, dw.TailWidth);
                        Set(NumDimAS, dw.ArrowSize); Set(NumDimAR, dw.ArrowRatio);
                        SelectCombo(CmbDimStart, dw.StartStyle); SelectCombo(CmbDimEnd, dw.EndStyle);
                        UpdateDimCapVisibility();
                        Set(NumDimTBW, dw.TextBorderWidth); Set(NumDimTD, dw.TextDistance);
                        Set(NumDimFS, dw.FontSize);
                        SelectCombo(CmbDimFont, dw.FontFamily);
                        if (BtnDimBold != null) BtnDimBold.IsChecked = dw.FontBold;
                        CarDimLine.SetColor(dw.MainColor); CarDimExt.SetColor(dw.ExtLineColor);
                        CarDimText.SetColor(dw.TextColor); CarDimBg.SetColor(dw.TextBgColor); CarDimBorder.SetColor(dw.TextBorderColor);
                        UpdateAngInfoFromAv(dw);
                        // The auto-text switch is enabled only when the angle's text is not
                        // automatic and the visual is unlocked.
                        if (BtnSwitchAuto != null) BtnSwitchAuto.IsEnabled = !dw.IsAutoText && !dw.IsLocked;
                        break;
                    case AreaDimensionVisual dx:
                        // Area dimensions set no start or end cap styles and no arrow size or
                        // ratio, unlike the two dimension cases above.
                        PropStack.SelectedIndex = 1; SelectAnnShape("面积标注"); UpdateAnnSubPanel();
                        Set(NumDimLW, dx.LineWidth); Set(NumDimELW, dx.TailWidth);
                        Set(NumDimTBW, dx.TextBorderWidth); Set(NumDimTD, dx.TextDistance);
                        Set(NumDimFS, dx.FontSize);
                        SelectCombo(CmbDimFont, dx.FontFamily);
                        if (BtnDimBold != null) BtnDimBold.IsChecked = dx.FontBold;
                        CarDimLine.SetColor(dx.MainColor); CarDimExt.SetColor(dx.ExtLineColor);
                        CarDimText.SetColor(dx.TextColor); CarDimBg.SetColor(dx.TextBgColor); CarDimBorder.SetColor(dx.TextBorderColor);
                        // 比例初值（新建时已带出）；锁定时禁用切换按钮
                        if (NumDimScale != null) NumDimScale.Text = FormatScale(dx.ScaleFactor);
                        if (TxtDimPrefix != null) TxtDimPrefix.Text = dx.ScalePrefix;
                        if (TxtDimUnit != null) TxtDimUnit.Text = dx.ScaleUnit;
                        UpdateAreaInfoFromAv(dx);
                        // A locked area dimension always disables the switch button; otherwise
                        // UpdateDimAutoButton sets it from the visual.
                        if (dx.IsLocked && BtnSwitchAuto != null) BtnSwitchAuto.IsEnabled = false;
                        else UpdateDimAutoButton(dx);
                        UpdateDimInputsState(dx);
                        break;
                    case PolylineMeasureVisual dy:
                        PropStack.SelectedIndex = 1; SelectAnnShape("折线测量"); UpdateAnnSubPanel();
                        Set(NumPlmLW, dy.LineWidth); Set(NumPlmFS, dy.FontSize);
                        SelectCombo(CmbPlmFont, dy.FontFamily);
                        if (BtnPlmBold != null) BtnPlmBold.IsChecked = dy.FontBold;
                        CarPlmLine.SetColor(dy.MainColor); CarPlmText.SetColor(dy.TextColor);
                        CarPlmBg.SetColor(dy.TextBgColor); CarPlmBorder.SetColor(dy.TextBorderColor);
                        UpdatePolyMeasureInfo(dy);
                        break;
                    case SmartAnnotationVisual el:
                        // Shapes whose ShapeType starts with "文本" use the text controls, shapes
                        // containing "水滴" use the droplet controls, and any other smart annotation
                        // falls to the line annotation controls.
                        if (el.ShapeType.StartsWith("文本"))
                        {
                            PropStack.SelectedIndex = 1; SelectAnnShape("文本"); UpdateAnnSubPanel();
                            Set(NumTextFS, el.FontSize);
                            Set(NumTextBW, el.TextBorderWidth);
                            Set(NumTextAngle, el.TextDirection);
                            // The box shape is matched by substring in a fixed order: "三角形", then
                            // CalloutBoxCircle, then "长圆", else CalloutBoxRect, so a ShapeType
                            // containing two of these picks the first one found.
                            SelectCombo(CmbTextShape, el.ShapeType.Contains("三角形") ? "三角形" : el.ShapeType.Contains(CalloutBoxCircle) ? CalloutBoxCircle : el.ShapeType.Contains("长圆") ? "长圆" : CalloutBoxRect);
                            SelectCombo(CmbTextFont, el.FontFamily);
                            if (BtnTextBold != null) BtnTextBold.IsChecked = el.FontBold;
                            CarTxtClr.SetColor(el.TextColor); CarTxtBg.SetColor(el.TextBgColor); CarTxtBdr.SetColor(el.TextBorderColor);
                        }
                        else if (el.ShapeType.Contains("水滴"))
                        {
                            PropStack.SelectedIndex = 1; SelectAnnShape(el.ShapeType); UpdateAnnSubPanel();
                            Set(NumWBW, el.LineWidth);
                            Set(NumWFS, el.FontSize);
                            SelectCombo(CmbAnnFontWater, el.FontFamily);
                            if (BtnAnnBoldWater != null) BtnAnnBoldWater.IsChecked = el.FontBold;
                            // Tip length is the Euclidean length of TipOffset; an offset of (66,
                            // 88) gives 110, and a zero offset also shows 110 instead of 0.
                            double _tl = System.Math.Sqrt(el.TipOffset.X * el.TipOffset.X + el.TipOffset.Y * el.TipOffset.Y);
                            Set(NumWTL, _tl > 0 ? _tl : 110);
                            CarWText.SetColor(el.TextColor); CarWTextBg.SetColor(el.TextBgColor);
                            CarWTextBdr.SetColor(el.TextBorderColor); CarWFill.SetColor(el.FillColor);
                        }
                        else
                        {
                            PropStack.SelectedIndex = 1; SelectAnnShape(el.ShapeType); UpdateAnnSubPanel();
                            SelectCombo(CmbAnnEnd, el.EndStyle);
                            UpdateAnnEndVisibility();
                            UpdateLineAnnColorLabels();
                            Set(NumBW, el.LineWidth);
                            Set(NumTW, el.TailWidth);
                            Set(NumES, el.EndSize);
                            // EndSize feeds both NumES and NumArrSize, so both size boxes show the
                            // same value.
                            Set(NumArrSize, el.EndSize);
                            Set(NumAR, el.ArrowRatio);
                            Set(NumFS, el.FontSize);
                            SelectCombo(CmbAnnFont, el.FontFamily);
                            if (BtnAnnBold != null) BtnAnnBold.IsChecked = el.FontBold;
                            double _tl = System.Math.Sqrt(el.TipOffset.X * el.TipOffset.X + el.TipOffset.Y * el.TipOffset.Y);
                            Set(NumTL, _tl > 0 ? _tl : 110);
                            CarText.SetColor(el.TextColor); CarTextBg.SetColor(el.TextBgColor);
                            // In this branch the border colour control shows MainColor and the
                            // tail control shows FillColor.
                            CarTextBdr.SetColor(el.MainColor); CarTail.SetColor(el.FillColor);
                        }
                        break;
                    case StampVisual ex:
                        PropStack.SelectedIndex = 1; SelectAnnShape("图章"); UpdateAnnSubPanel();
                        Set(NumStampLW, ex.LineWidth);
                        Set(NumStampFS, ex.FontSize);
                        Set(NumStampW, ex.StampWidth);
                        Set(NumStampAngle, ex.RotationDeg);
                        SelectCombo(CmbStampFont, ex.FontFamily);
                        if (BtnStampBold != null) BtnStampBold.IsChecked = ex.FontBold;
                        CarStampInk.SetColor(ex.MainColor); CarStampBack.SetColor(ex.FillColor);
                        break;

                    case SymbolVisual ez:
                        PropStack.SelectedIndex = 1; SelectAnnShape("符号"); UpdateAnnSubPanel();
                        SelectSymbolGlyph(ez.SymbolKind); Set(NumSymSize, ez.Size);
                        CarSymClr.SetColor(ez.MainColor);
                        break;

                    case TallyVisual fb:
                        PropStack.SelectedIndex = 1;
                        SelectAnnShape("点数标记");
                        UpdateAnnSubPanel();
                        Set(NumTallyLW, fb.LineWidth);
                        Set(NumTallyFS, fb.FontSize);
                        if (ChkTallyFlip != null) ChkTallyFlip.IsChecked = fb.FlipLayout;
                        SelectCombo(CmbTallyFont, fb.FontFamily);
                        if (BtnTallyBold != null) BtnTallyBold.IsChecked = fb.FontBold;
                        CarTallyInk.SetColor(fb.MainColor);
                        CarTallyFill.SetColor(fb.FillColor);
                        // EnsureTallyGroupForMark runs with the mark's group name and code before
                        // RefreshTallyGroupCombo is passed that same name.
                        EnsureTallyGroupForMark(fb.GroupName, fb.GroupCode);
                        RefreshTallyGroupCombo(fb.GroupName);
                        break;
                    case HighlightVisual fc:
                        SelectAnnShape("高亮文本"); UpdateAnnSubPanel();
                        PropStack.SelectedIndex = 1;
                        CarHlFill.SetColor(fc.FillColor);
                        break;
                    case ShapeVisual fe:
                        PropStack.SelectedIndex = 4;
                        Set(NumShW, fe.LineWidth);
                        CarShLine.SetColor(fe.MainColor); CarShFill.SetColor(fe.FillColor);
                        break;
                    case LineVisual ff:
                        PropStack.SelectedIndex = 3;
                        ShowLineTabPanel();
                        HideShapeSubSelector();
                        Set(NumLW, ff.LineWidth); Set(NumLineES, ff.ArrowSize); Set(NumLineAR, ff.ArrowRatio);
                        SelectCombo(CmbLineStart, ff.StartStyle);
                        SelectCombo(CmbLineEnd, ff.EndStyle);
                        UpdateLineEndVisibility();
                        CarLine.SetColor(ff.MainColor);
                        break;
                    case EraseVisual fs:
                        // Erase visuals pass their five erase settings straight to
                        // UpdateErasePanel on page 7.
                        PropStack.SelectedIndex = 7; UpdateErasePanel(fs.EraseStyle, fs.Shape, fs.CoverColor, fs.CoverOpacity, fs.Block);
                        break;
                }
                // The lock buttons follow v.IsLocked; then the stroke cards, line-cap availability
                // and text tab hint are refreshed for the page just shown.
                if (v is not PdfElementVisual && v is not PastedImageVisual)
                    SyncAnnotationLockButtons(v.IsLocked);
                UpdateStrokeKindCards();
                UpdateLineCapAvailability();
                UpdateTextTabHint();
            }
            finally { _supProp = old; }
            // Runs after _supProp has been restored, outside the try block.
            UpdateAnnShapeAvailability();
        }

        // ============================================================
        // 属性面板合并的 undo/redo。
        // 布局是面板合一：每个形状都有几十控件，但实时应用不写 Record，
        // 只在拖动结束 / 离开控件（CommitPendingPropUndo）或形状被替换（ClearSel）
        // 时写一条：拖拽前对象被深拷贝保存为 _propSnapshots，提交时与拖拽后对象
        // 自己的快照组合成一次 undo —— 撤销直接恢复旧对象。
        // ============================================================

        private void CommitPendingPropUndo()
        {
            // During undo or redo replay nothing is recorded and the pending snapshots are left
            // untouched.
            if (_inUndoRedo) return;
            bool hasSnapshots = _propSnapshots != null && _propSnapshots.Count > 0;
            bool hasExtra = _propExtraUndo != null && _propExtraUndo.Count > 0;
            if (hasSnapshots | hasExtra)
            {
                // For each snapshotted visual, befores gets the snapshot taken at its first edit
                // and afters a fresh MakeFullSnapshot of its current state, so undo and redo
                // restore full state rather than single properties.
                var befores = new List<Action>(hasSnapshots ? _propSnapshots.Count : 0);
                var afters = new List<Action>(hasSnapshots ? _propSnapshots.Count : 0);
                if (hasSnapshots)
                {
                    foreach (var kv in _propSnapshots)
                    {
                        befores.Add(kv.Value);
                        afters.Add(MakeFullSnapshot(kv.Key));
                    }
                }
                // Extra pairs follow the snapshots in both lists, in registration order; for
                // example, two snapshots and one extra pair give three actions each way.
                if (hasExtra) befores.AddRange(_propExtraUndo);
                if (_propExtraRedo != null) afters.AddRange(_propExtraRedo);
                Record(new AnnotationActionCommand(
                    () => { foreach (var b in befores) b(); },
                    () => { foreach (var a in afters) a(); }));
            }
            _propSnapshots = null; // 清空并释放内存，杜绝"隐式实时保存"
            // The extra lists are cleared whether or not a command was recorded.
            _propExtraUndo = _propExtraRedo = null;
        }
        /// <summary>
        /// Queues an undo/redo pair for the next commit. A pair with either side null is dropped
        /// whole, which keeps the two lists the same length.
        /// </summary>
        private void RegisterPropExtra(Action before, Action after)
        {
            if (before == null || after == null) return;
            if (_propExtraUndo == null) _propExtraUndo = new List<Action>();
            if (_propExtraRedo == null) _propExtraRedo = new List<Action>();
            _propExtraUndo.Add(before);
            _propExtraRedo.Add(after);
        }
        /// <summary>
        /// Relative tolerance: values match when they differ by at most 1e-9 of |b|, with a floor
        /// of 1e-12. For b = 100, a = 100.00000005 matches (difference 5e-8 is under 1e-7); for b =
        /// 0, only differences up to 1e-12 match.
        /// </summary>
        private static bool ScaleValueSame(double a, double b)
        {
            return Math.Abs(a - b) <= Math.Max(1e-12, Math.Abs(b) * 1e-9);
        }
        /// <summary>
        /// Compares what the scale box would show, so values that differ but format to the same
        /// text count as equal.
        /// </summary>
        private static bool ScaleDisplaySame(double a, double b)
        {
            return string.Equals(FormatScale(a), FormatScale(b), StringComparison.Ordinal);
        }
        /// <summary>
        /// Returns the scale factor for linear and area dimensions and null for every other visual
        /// type.
        /// </summary>
        private static double? ScaleFactorOf(BaseVisual v)
        {
            if (v is DimensionVisual dv) return dv.ScaleFactor;
            if (v is AreaDimensionVisual av) return av.ScaleFactor;
            return null;
        }
        /// <summary>
        /// Writes the formatted scale with _supProp raised, and does nothing when NumDimScale is
        /// absent.
        /// </summary>
        private void SetDimScaleBoxText(double scale)
        {
            if (NumDimScale == null) return;
            bool old = _supProp; _supProp = true;
            try
            {
                NumDimScale.Text = FormatScale(scale);
            }
            finally { _supProp = old; }
        }
        /// <summary>
        /// Only the first call per visual before a commit takes a snapshot, so repeated edits
        /// collapse into one undo step back to the state before the first edit; null and PDF
        /// elements are ignored.
        /// </summary>
        private void RegisterPropBefore(BaseVisual v)
        {
            if (v == null || v is PdfElementVisual) return;
            if (_propSnapshots == null) _propSnapshots = new Dictionary<BaseVisual, Action>();
            if (!_propSnapshots.ContainsKey(v)) _propSnapshots[v] = MakeFullSnapshot(v);
        }
        /// <summary>
        /// Deselects everything and resets the panel; keepPanel true leaves PropStack's page as it
        /// is.
        /// </summary>
        private void ClearSel(bool keepPanel = false)
        {
            // Pending interactions and undo entries are settled before the selection is cleared,
            // while the snapshotted visuals are still the edited ones.
            if (_hlReselect != null) EndHighlightReselect();
            EndScreenColorPick();
            CommitPendingPdfColorUndo(true);
            CommitPendingPropUndo(); // 替换选中前把待定属性改动落进撤销
            // Each visual is unselected and re-rendered before the list is emptied.
            foreach (var v in _selection) { v.IsSelected = false; v.Render(); }
            _selection.Clear();
            UpdateLockSectionVisibility();
            if (TxtDimInfo != null) TxtDimInfo.Text = "—";
            if (BtnSwitchAuto != null) BtnSwitchAuto.IsEnabled = false;
            UpdateDimInputsState(null);
            if (!IsShapeSubMode(_mode))
                HideShapeSubSelector(); // 切模式 / 取消选中时隐藏下拉
            // With keepPanel false, Select mode returns to page 0 and Stamp mode reloads the panel
            // from the "图章" defaults.
            if (!keepPanel && _mode == "Select" && PropStack != null) PropStack.SelectedIndex = 0;
            if (!keepPanel && _mode == "Stamp" && PropStack != null) FillPanelFromDefs("图章");
            UpdateTextTabHint();
            UpdateDeleteSelBtnVisibility();
            UpdateSelectionStatus();
            ApplyLeftPanelForMode();
        }

        /// <summary>
        /// Refreshes the lock state, button states, align section and tally group row for the
        /// current selection.
        /// </summary>
        private void UpdateDeleteSelBtnVisibility()
        {
            UpdatePanelLockState();
            UpdateButtonStates();
            UpdateAlignSectionVisibility();
            UpdateTallyGroupRowState();
        }
        // 选中对象全部锁定时整体禁用

        private void UpdatePanelLockState()
        {
            // Locked only when the selection is non-empty and every item is locked; an empty
            // selection leaves all controls enabled.
            bool locked = _selection.Count > 0 && _selection.All(v => v.IsLocked);
            // Controls are looked up by name with FindName; a name that finds nothing, or finds an
            // element of the wrong type, is skipped.
            foreach (var n in new[] { "PropGrpAnn", "PropGrpText", "PropGrpLine", "PropGrpFreehand", "PropGrpPolyline", "PropGrpPolygon", "PropGrpShape", "PropGrpPdf", "PropGrpImg" })
                if (FindName(n) is UIElement e) e.IsEnabled = !locked;
            foreach (var n in new[] { "BtnDelAnn", "BtnDelLine", "BtnDelFreehand", "BtnDelPolyline", "BtnDelPolygon", "BtnDelShape", "BtnDelPdfElem", "BtnDelImg" })
                if (FindName(n) is Button b) b.IsEnabled = !locked;
            foreach (var n in PanelAlignNames)
                if (FindName(n) is UIElement b) b.IsEnabled = !locked;
        }
        private void BtnAlign_Click(object sender, RoutedEventArgs e)
        { ApplyAlignment((sender as FrameworkElement)?.Tag as string); }
        private void ApplyAlignment(string mode)
        {
            // Works only in Select mode with at least two units.
            if (_mode != "Select") return;
            var units = AlignmentUnits(_selection);
            if (units.Count < 2) return;
            // Each unit is widened to its group's visuals, and its box is the union of their
            // bounds, so groups align by their overall extent.
            var ownerships = units.Select(DelegateCache.Instance.CollectGroupVisuals).ToList();
            var deltas = AlignmentDeltas(ownerships.Select(set => UnionOfBounds(set.Select(DelegateCache.Instance.GetVisualBounds))).ToList(), mode);
            // When no unit would move noticeably, only the status is refreshed and no undo step is
            // recorded.
            if (!deltas.Any(DelegateCache.Instance.HasSignificantOffset))
            {
                UpdateSelectionStatus();
                return;
            }
            // Pending property edits are committed first, so they form their own undo step before
            // the move.
            CommitPendingPropUndo();
            // The visuals of all groups are gathered without duplicates, so a visual shared by two
            // groups is snapshotted once.
            var all = new List<BaseVisual>();
            var seen = new HashSet<BaseVisual>();
            foreach (var own in ownerships)
                foreach (var v in own)
                    if (seen.Add(v)) all.Add(v);
            // Positions are captured before and after each unit moves by its delta, and the two
            // lists become one undo command.
            var befores = all.Select(MakePositionSnapshot).ToList();
            for (int i = 0; i < units.Count; i++) units[i].Move(deltas[i]);
            var afters = all.Select(MakePositionSnapshot).ToList();
            Record(new AnnotationActionCommand(() => { foreach (var b in befores) b(); }, () => { foreach (var a in afters) a(); }));
            UpdateSelectionStatus();
            MarkDirty();
        }
        /// <summary>
        /// Units are the selected visuals that are not followers of another selected one:
        /// descendants of selected smart annotations and snap followers are removed. Null input
        /// gives an empty list.
        /// </summary>
        internal static List<BaseVisual> AlignmentUnits(IEnumerable<BaseVisual> selected)
        {
            var list = (selected ?? Enumerable.Empty<BaseVisual>()).Where(v => v.IsSelected).ToList();
            var followers = new HashSet<BaseVisual>();
            foreach (var sa in list.OfType<SmartAnnotationVisual>()) CollectSmartDescendants(sa, followers);
            foreach (var v in list) CollectSnapFollowers(v, followers);
            return list.Where(v => !followers.Contains(v)).ToList();
        }
        /// <summary>
        /// Joins the boxes, skipping empty and non-finite ones; null input, or input where every
        /// box is skipped, returns Rect.Empty.
        /// </summary>
        internal static Rect UnionOfBounds(IEnumerable<Rect> boxes)
        {
            if (boxes == null) return Rect.Empty;
            var u = Rect.Empty;
            foreach (var r in boxes)
            {
                if (r.IsEmpty || !IsFiniteRect(r)) continue;
                u = u.IsEmpty ? r : Rect.Union(u, r);
            }
            return u;
        }
        private static bool IsFiniteRect(Rect r)
        {
            return !double.IsNaN(r.X) && !double.IsInfinity(r.X)
                && !double.IsNaN(r.Y) && !double.IsInfinity(r.Y)
                && !double.IsNaN(r.Width) && !double.IsInfinity(r.Width)
                && !double.IsNaN(r.Height) && !double.IsInfinity(r.Height);
        }
        /// <summary>
        /// Gives the offset that moves item onto the union's edge or centre for mode. For item (10,
        /// 20, 30×40) in union (0, 0, 100×100), "L" gives (-10, 0) and "C" gives (50−25, 50−40) =
        /// (25, 10). Unknown modes and empty or non-finite boxes give zero.
        /// </summary>
        internal static Vector AlignDelta(Rect item, Rect union, string mode)
        {
            if (item.IsEmpty || union.IsEmpty) return new Vector(0, 0);
            if (!IsFiniteRect(item) || !IsFiniteRect(union)) return new Vector(0, 0);
            switch (mode)
            {
                case "L": return new Vector(union.Left - item.Left, 0);
                case "R": return new Vector(union.Right - item.Right, 0);
                case "T": return new Vector(0, union.Top - item.Top);
                case "B": return new Vector(0, union.Bottom - item.Bottom);
                case AlignHCenter: return new Vector(union.X + union.Width / 2 - (item.X + item.Width / 2), 0);
                case AlignVCenter: return new Vector(0, union.Y + union.Height / 2 - (item.Y + item.Height / 2));
                case "C": return new Vector(union.X + union.Width / 2 - (item.X + item.Width / 2),
                                             union.Y + union.Height / 2 - (item.Y + item.Height / 2));
                default: return new Vector(0, 0);
            }
        }
        /// <summary>
        /// Null items give an empty array. The union spans every item, so for L, R, T or B the item
        /// already at that edge gets a zero delta.
        /// </summary>
        internal static Vector[] AlignmentDeltas(IList<Rect> items, string mode)
        {
            var safeItems = items == null ? new Rect[0] : items.ToArray();
            var result = new Vector[safeItems.Length];
            var union = UnionOfBounds(safeItems);
            for (int i = 0; i < safeItems.Length; i++) result[i] = AlignDelta(safeItems[i], union, mode);
            return result;
        }
        private void UpdateAlignSectionVisibility()
        {
            // The align controls show only in Select mode with two or more units, matching the
            // check in ApplyAlignment.
            var vis = _mode == "Select" && AlignmentUnits(_selection).Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var name in PanelAlignNames)
                if (FindName(name) is UIElement u)
                    u.Visibility = vis;
        }
    }
}
