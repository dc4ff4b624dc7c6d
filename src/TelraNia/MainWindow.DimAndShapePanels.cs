/*
 * Keeps the dimension and shape property panels of the main window in step with the current
 * selection and drawing mode. Scale edits go through ApplyScaleBulk and the text-changed handlers
 * into the visuals. The info readout (TxtDimInfo), the auto-text button and the scale inputs are
 * then refreshed from the single selected visual. Shape sub-mode radio buttons drive
 * SetShapeSubMode, which sets _mode, opens property page 3 and switches the line-tab panels.
 * Methods that change combo selections in code raise the shared _supProp flag so the Changed
 * handlers ignore those changes, and restore its earlier value in finally. The clamp helpers keep
 * points and smart annotations inside the canvas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

using Licensing;
using Rendering;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Applies each visual's scale factor. A line or area dimension is re-rendered only when
        /// its text is automatic, so manual text stays untouched. Every visual is added to
        /// refreshed, whatever its type. The side panel is refreshed only if the single selected
        /// visual was among them. The apply-all button is updated in every case.
        /// </summary>
        private void ApplyScaleBulk(IEnumerable<(BaseVisual V, double S)> items)
        {
            var refreshed = new HashSet<BaseVisual>();
            foreach (var (v, s) in items)
            {
                if (v is DimensionVisual dv)
                {
                    dv.ScaleFactor = s;
                    if (dv.IsAutoText) dv.Render();
                }
                else if (v is AreaDimensionVisual av)
                {
                    av.ScaleFactor = s;
                    if (av.IsAutoText) av.Render();
                }
                refreshed.Add(v);
            }
            // Single is read once into a local so the checks below all work on the same visual.
            var single = Single;
            if (single != null && refreshed.Contains(single))
            {
                double? cur = ScaleFactorOf(single);
                // When ScaleFactorOf yields null, the scale box keeps its current text.
                if (cur != null) SetDimScaleBoxText(cur.Value);
                if (single is DimensionVisual dv) UpdateDimInfoFromDv(dv);
                else if (single is AreaDimensionVisual av) UpdateAreaInfoFromAv(av);
            }
            UpdateDimScaleApplyAllButton();
        }
        private void DimUnit_Changed(object s, TextChangedEventArgs e)
        {
            // While panels are filled by code, _supProp is set, and returning here keeps those
            // programmatic text changes from being written back as edits.
            if (_supProp) return;
            // A sender that is not a TextBox, or a null text, is passed on as an empty string.
            SetScaleField(ScaleField.Unit, (s as TextBox)?.Text ?? "");
        }

        private void DimPrefix_Changed(object s, TextChangedEventArgs e)
        {
            if (_supProp) return;
            // Same guard and fallback as DimUnit_Changed, applied to the prefix field.
            SetScaleField(ScaleField.Prefix, (s as TextBox)?.Text ?? "");
        }

        /// <summary>
        /// Lengths below 0.5 px count as empty and show a dash. When scale is within 1e-9 of 1,
        /// only the pixel length is shown. Otherwise canvas pixels and the scaled value appear on
        /// two lines; for example, rawPx 200 with scale 0.5 shows "画布：200.0 px" and an actual value
        /// formatted from 100.
        /// </summary>
        private void UpdateDimInfoFromRaw(double rawPx, double scale = 1, string unit = "", string prefix = "")
        {
            if (TxtDimInfo == null) return;
            if (rawPx < 0.5) { TxtDimInfo.Text = "—"; return; }
            string actual = DimensionVisual.FormatDimValue(rawPx * scale);
            bool uniform = Math.Abs(scale - 1) < 1e-9;
            TxtDimInfo.Text = uniform
                ? $"尺寸：{rawPx.ToString("F1", CultureInfo.InvariantCulture)} px"
                : $"画布：{rawPx.ToString("F1", CultureInfo.InvariantCulture)} px\n实际：{actual}";
        }

        private void UpdateDimInfoFromDv(DimensionVisual dv)
        {
            // A null visual clears the readout to a dash, after checking that the box itself
            // exists.
            if (dv == null) { if (TxtDimInfo != null) TxtDimInfo.Text = "—"; return; }
            UpdateDimInfoFromRaw(dv.GetRawLength(), dv.ScaleFactor, dv.ScaleUnit, dv.ScalePrefix);
        }

        /// <summary>
        /// A null visual or an angle of zero or less shows a dash. Otherwise the readout shows the
        /// angle and each ray's length from the vertex in pixels; for example, vertex (0,0) and ray
        /// start (30,40) give l1 = 50.0.
        /// </summary>
        private void UpdateAngInfoFromAv(AngleDimensionVisual av)
        {
            if (TxtDimInfo == null) return;
            if (av == null) { TxtDimInfo.Text = "—"; return; }
            double deg = av.AngleDeg;
            if (deg <= 0) { TxtDimInfo.Text = "—"; return; }
            double l1 = (av.RayStart - av.Vertex).Length;
            double l2 = (av.RayEnd - av.Vertex).Length;
            TxtDimInfo.Text = AngInfoText(deg, l1, l2);
        }
        /// <summary>
        /// Labels go through Localizer.Tf so they can be translated, while the lengths are
        /// formatted in invariant culture with one decimal.
        /// </summary>
        private static string AngInfoText(double deg, double l1, double l2)
        {
            var ci = CultureInfo.InvariantCulture;
            return Localizer.Tf("角度：{0}°", AngleDimensionVisual.FormatAngleValue(deg)) + "\n"
                 + Localizer.Tf("尺寸界线1：{0} px", l1.ToString("F1", ci)) + "\n"
                 + Localizer.Tf("尺寸界线2：{0} px", l2.ToString("F1", ci));
        }

        /// <summary>
        /// Gives the same output as UpdateAngInfoFromAv, but from raw values for callers that hold
        /// no visual.
        /// </summary>
        private void UpdateAngInfoFromRaw(double deg, double l1, double l2)
        {
            if (TxtDimInfo == null) return;
            if (deg <= 0) { TxtDimInfo.Text = "—"; return; }
            TxtDimInfo.Text = AngInfoText(deg, l1, l2);
        }

        /// <summary>
        /// The area readout needs at least three points; fewer points, a null point list or a null
        /// visual shows a dash. Unit suffixes are added only when ScaleUnit is non-empty: the
        /// perimeter gets ScaleUnit and the area gets AreaUnitText. The last line gives the raw
        /// canvas area as whole px² and the perimeter with one decimal.
        /// </summary>
        private void UpdateAreaInfoFromAv(AreaDimensionVisual zv)
        {
            if (TxtDimInfo == null) return;
            if (zv == null || zv.Pts == null || zv.Pts.Count < 3)
            {
                TxtDimInfo.Text = "—"; return;
            }
            var ci = CultureInfo.InvariantCulture;
            string uLen = string.IsNullOrEmpty(zv.ScaleUnit) ? "" : " " + zv.ScaleUnit;
            string uArea = string.IsNullOrEmpty(zv.ScaleUnit) ? "" : " " + zv.AreaUnitText;
            TxtDimInfo.Text = $"面积：{DimensionVisual.FormatDimValue(zv.AreaValue)}{uArea}\n"
                            + $"周长：{DimensionVisual.FormatDimValue(zv.PerimValue)}{uLen}\n"
                            + $"图上：{zv.RawAreaPx2.ToString("F0", ci)} px²　{zv.RawPerimPx.ToString("F1", ci)} px";
        }

        /// <summary>
        /// Enabled only for a line or area dimension whose text is manual; any other visual, or
        /// null, disables the button.
        /// </summary>
        private void UpdateDimAutoButton(BaseVisual dv)
        {
            if (BtnSwitchAuto == null) return;
            BtnSwitchAuto.IsEnabled = (dv is DimensionVisual d && !d.IsAutoText)
                                   || (dv is AreaDimensionVisual a && !a.IsAutoText);
        }

        /// <summary>
        /// Succeeds only for non-blank text that parses as a float in invariant culture. Null
        /// counts as empty and surrounding spaces are trimmed. "1.5" passes, but "1,5" fails
        /// because thousands separators are not allowed, and value is then 0.
        /// </summary>
        private static bool IsPureNumber(string s, out double value)
        {
            value = 0;
            s = s?.Trim() ?? "";
            return !string.IsNullOrEmpty(s)
                && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Non-positive scales display as "1.0000" so the box never shows a zero or negative
        /// factor. Others get four decimals, e.g. 0.25 becomes "0.2500".
        /// </summary>
        private static string FormatScale(double scale)
        {
            if (scale <= 0) return "1.0000";
            return NumberText.FormatInvariant(scale, "F4");
        }

        /// <summary>
        /// A manual-text dimension disables the scale, prefix and unit inputs, matching
        /// ApplyScaleBulk, which re-renders only auto-text visuals. Any other selection, including
        /// null, enables them.
        /// </summary>
        private void UpdateDimInputsState(BaseVisual dv)
        {
            bool manual = (dv is DimensionVisual d && !d.IsAutoText)
                       || (dv is AreaDimensionVisual a && !a.IsAutoText);
            if (NumDimScale  != null) NumDimScale.IsEnabled  = !manual;
            if (TxtDimPrefix != null) TxtDimPrefix.IsEnabled = !manual;
            if (TxtDimUnit   != null) TxtDimUnit.IsEnabled   = !manual;
        }

        /// <summary>
        /// Returns the single selected dimension to automatic text. Each branch skips locked
        /// visuals and calls RegisterPropBefore before changing anything. It then renders,
        /// refreshes the readout and marks the document dirty. The angle branch disables the button
        /// directly, while the other two recompute the button and input states. Angle and area are
        /// tested first, so a match there never reaches the line-dimension branch.
        /// </summary>
        private void BtnSwitchAuto_Click(object s, RoutedEventArgs e)
        {
            if (Single is AngleDimensionVisual av)
            {
                if (av.IsLocked) return;
                RegisterPropBefore(av);
                av.IsAutoText = true;
                av.Render();
                UpdateAngInfoFromAv(av);
                if (BtnSwitchAuto != null) BtnSwitchAuto.IsEnabled = false;
                MarkDirty();
                return;
            }
            if (Single is AreaDimensionVisual zv)
            {
                if (zv.IsLocked) return;
                RegisterPropBefore(zv);
                zv.IsAutoText = true;
                zv.Render();
                UpdateAreaInfoFromAv(zv);
                UpdateDimAutoButton(zv);
                UpdateDimInputsState(zv);
                MarkDirty();
                return;
            }
            // Does nothing when no line dimension is singly selected, or when it is locked.
            if (!(Single is DimensionVisual dv) || dv.IsLocked) return;
            RegisterPropBefore(dv);
            dv.IsAutoText = true;
            dv.Render();
            UpdateDimInfoFromDv(dv);
            UpdateDimAutoButton(dv);
            UpdateDimInputsState(dv);
            MarkDirty();
        }

        private void HideShapeSubSelector()
        {
            // The sub-selector panel is looked up by name and may be absent; the two hint panels
            // are hidden as well.
            FrameworkElement panel = FindName("PanelShapeSubSelector") as FrameworkElement;
            if (panel != null) panel.Visibility = Visibility.Collapsed;
            if (PanelAltHintLine     != null) PanelAltHintLine.Visibility     = Visibility.Collapsed;
            if (PanelAltHintPolyline != null) PanelAltHintPolyline.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The plain line-mode panel is visible only when every flag is false, and each other panel
        /// follows its own flag, so several can show at once. Panels are found by name and missing
        /// ones are skipped. The stroke-kind cards are refreshed afterwards.
        /// </summary>
        private void ShowLineTabPanel(bool freehand=false, bool polygon=false, bool shapeProps=false,
                                      bool freehandDraw=false, bool polygonDraw=false, bool polyline=false,
                                      bool polylineDraw=false)
        {
            bool any = freehand || polygon || shapeProps || freehandDraw || polygonDraw || polyline || polylineDraw;
            FrameworkElement lin = FindName("PanelLineMode")     as FrameworkElement;
            FrameworkElement fh  = FindName("PanelFreehand")     as FrameworkElement;
            FrameworkElement pg  = FindName("PanelPolygon")      as FrameworkElement;
            FrameworkElement sh  = FindName("PanelShapeDrawProps") as FrameworkElement;
            FrameworkElement fhd = FindName("PanelFreehandDraw") as FrameworkElement;
            FrameworkElement pgd = FindName("PanelPolygonDraw")  as FrameworkElement;
            FrameworkElement pl  = FindName("PanelPolyline")     as FrameworkElement;
            FrameworkElement pld = FindName("PanelPolylineDraw") as FrameworkElement;
            if (lin != null) lin.Visibility = any       ? Visibility.Collapsed : Visibility.Visible;
            if (fh  != null) fh.Visibility  = freehand  ? Visibility.Visible   : Visibility.Collapsed;
            if (pg  != null) pg.Visibility  = polygon   ? Visibility.Visible   : Visibility.Collapsed;
            if (sh  != null) sh.Visibility  = shapeProps ? Visibility.Visible  : Visibility.Collapsed;
            if (fhd != null) fhd.Visibility = freehandDraw  ? Visibility.Visible : Visibility.Collapsed;
            if (pgd != null) pgd.Visibility = polygonDraw   ? Visibility.Visible : Visibility.Collapsed;
            if (pl  != null) pl.Visibility  = polyline      ? Visibility.Visible : Visibility.Collapsed;
            if (pld != null) pld.Visibility = polylineDraw  ? Visibility.Visible : Visibility.Collapsed;
            UpdateStrokeKindCards();
        }

        /// <summary>
        /// Radio buttons are tested in a fixed order and the first checked one wins. With none
        /// checked or none created yet, "Line" is returned.
        /// </summary>
        private string GetActiveShapeSubMode()
        {
            if (RbSubRect     != null && RbSubRect.IsChecked     == true) return "Rect";
            if (RbSubCircle   != null && RbSubCircle.IsChecked   == true) return "Circle";
            if (RbSubEllipse  != null && RbSubEllipse.IsChecked  == true) return "Ellipse";
            if (RbSubFreehand != null && RbSubFreehand.IsChecked == true) return "Freehand";
            if (RbSubPolygon  != null && RbSubPolygon.IsChecked  == true) return "Polygon";
            if (RbSubPolyline != null && RbSubPolyline.IsChecked == true) return "Polyline";
            return "Line";
        }

        private static bool IsShapeSubMode(string mode)
        {
            // Only the seven shape sub-modes count; other modes such as "Select" return false.
            return mode=="Line"||mode=="Rect"||mode=="Circle"||mode=="Ellipse"||mode=="Freehand"||mode=="Polygon"||mode=="Polyline";
        }

        /// <summary>
        /// Maps a sub-mode to the defaults group passed to FillPanelFromDefs. Unknown names fall
        /// back to the line group, and Rect and Circle use the shared callout-box constants.
        /// </summary>
        internal static string ShapeSubToDefGroup(string sub)
        {
            return sub switch
            {
                "Line"     => "线段",
                "Rect"     => CalloutBoxRect,
                "Circle"   => CalloutBoxCircle,
                "Ellipse"  => "椭圆",
                "Freehand" => "线条",
                "Polygon"  => "多边形",
                "Polyline" => "折线",
                _          => "线段",
            };
        }

        /// <summary>
        /// Sets _mode, opens property page 3, shows the panel for the sub-mode and loads its
        /// defaults. The polyline panel flag is passed as false here, so only the polyline draw
        /// panel appears.
        /// </summary>
        private void SetShapeSubMode(string sub)
        {
            _mode = sub;
            PropStack.SelectedIndex = 3;
            bool isShapeProps = sub == "Rect" || sub == "Circle" || sub == "Ellipse";
            ShowLineTabPanel(false, false, isShapeProps,
                             sub == "Freehand", sub == "Polygon", false, sub == "Polyline");
            if (IsShapeSubMode(sub))
                FillPanelFromDefs(ShapeSubToDefGroup(sub));
            if (PanelAltHintLine     != null) PanelAltHintLine.Visibility     = sub == "Line"     ? Visibility.Visible : Visibility.Collapsed;
            if (PanelAltHintPolyline != null) PanelAltHintPolyline.Visibility = sub == "Polyline" ? Visibility.Visible : Visibility.Collapsed;
            // Leaving Polyline while a polyline preview sits at draw step 60 discards that
            // preview. The snap indicator is hidden, mouse capture is released, the preview is
            // removed from the canvas and the step is reset to 0, so no half-drawn polyline is
            // left behind.
            if (sub != "Polyline" && _previewVisual is PolylineVisual && _drawStep == 60)
            {
                HideSnapIndicator();
                ViewportBorder.ReleaseMouseCapture();
                MainCanvas.RemoveVisual(_previewVisual);
                _previewVisual = null;
                _drawStep = 0;
            }
        }

        private void ShapeSubMode_Changed(object s, RoutedEventArgs e)
        {
            // Ignored while panels are filled by code and before the window has loaded. In Select
            // mode the radio change is not applied.
            if (_supProp || !IsLoaded) return;
            if (_mode == "Select") return;
            string sub = GetActiveShapeSubMode();
            SetShapeSubMode(sub);
        }

        /// <summary>
        /// Reads the draw-time stroke combo through Localizer.Zh so it compares against Chinese
        /// names in any UI language. It falls back to "实线" when nothing is selected or the mapping
        /// yields null; ShapeStrokeKindSel does the same for the selection combo.
        /// </summary>
        private string ShapeStrokeKind =>
            Localizer.Zh((CmbShStroke?.SelectedItem as ComboBoxItem)?.Content?.ToString()) ?? "实线";
        private string ShapeStrokeKindSel =>
            Localizer.Zh((CmbShStrokeSel?.SelectedItem as ComboBoxItem)?.Content?.ToString()) ?? "实线";

        /// <summary>
        /// The stroke-kind card is visible only on property page 3, in a shape sub-mode or with a
        /// single shape-group visual selected. Combos are set under _supProp so their Changed
        /// handlers ignore it. The draw combo shows the selected shape's stroke kind when there is
        /// one, and otherwise re-selects the current draw setting.
        /// </summary>
        private void UpdateStrokeKindCards()
        {
            FrameworkElement sel = FindName("PanelStrokeKindSel") as FrameworkElement;
            BaseVisual single = Single;
            bool isShape = IsShapeGroup(single);
            bool showSh = PropStack != null && PropStack.SelectedIndex == 3 && (IsShapeSubMode(_mode) || isShape);
            if (sel != null) sel.Visibility = showSh ? Visibility.Visible : Visibility.Collapsed;

            bool was = _supProp;
            _supProp = true;
            try
            {
                if (single is ShapeVisual singleSh)
                    SelectCombo(CmbShStrokeSel, singleSh.StrokeKind);
                if (showSh)
                    SelectCombo(CmbShStroke, isShape ? single.StrokeKind : ShapeStrokeKind);
            }
            finally
            {
                _supProp = was;
            }
        }

        /// <summary>
        /// Order: cap combos are adjusted first, then the property change is applied, then the
        /// cards are resynced.
        /// </summary>
        private void CmbShStroke_Changed(object s, SelectionChangedEventArgs e)
        {
            if (_supProp || !IsLoaded) return;
            UpdateLineCapAvailability();
            Prop_Changed(s, e);
            UpdateStrokeKindCards();
        }

        /// <summary>
        /// True only when page 3 is open and the plain line-mode panel is visible, which
        /// ShowLineTabPanel allows only when no other line-tab panel is requested.
        /// </summary>
        private bool LineCapPanelInPlay
        {
            get
            {
                if (PropStack == null || PropStack.SelectedIndex != 3) return false;
                FrameworkElement pl = FindName("PanelLineMode") as FrameworkElement;
                return pl != null && pl.Visibility == Visibility.Visible;
            }
        }

        /// <summary>
        /// With the "云线" stroke kind in line mode, new lines take their caps from the line defaults
        /// group, because the cap combos are forced to "无" and disabled while that kind is active.
        /// </summary>
        private bool LineCapForcedNone => LineCapPanelInPlay && ShapeStrokeKind == "云线";

        private string LineStartStyleForCreate =>
            LineCapForcedNone ? GetDef("线段", "StartStyle", "无") : LineStartStyle;
        private string LineEndStyleForCreate =>
            LineCapForcedNone ? GetDef("线段", "EndStyle", "实心箭头") : LineEndStyle;

        /// <summary>
        /// Acts only when both cap combos exist and line mode is in play. For "云线" both caps are
        /// set to "无"; otherwise they take the single selected line's caps or the line defaults.
        /// Selection happens under _supProp. With "云线" the combos are disabled and given a tooltip
        /// that still shows while disabled; otherwise they are enabled and their tooltips cleared.
        /// </summary>
        private void UpdateLineCapAvailability()
        {
            if (CmbLineStart == null || CmbLineEnd == null) return;
            if (!LineCapPanelInPlay) return;
            bool cloud = ShapeStrokeKind == "云线";

            bool was=_supProp;
            _supProp = true;
            try
            {
                if (cloud)
                {
                    SelectCombo(CmbLineStart, "无");
                    SelectCombo(CmbLineEnd, "无");
                }
                else if (Single is LineVisual lv)
                {
                    SelectCombo(CmbLineStart, lv.StartStyle);
                    SelectCombo(CmbLineEnd, lv.EndStyle);
                }
                else
                {
                    SelectCombo(CmbLineStart, GetDef("线段", "StartStyle", "无"));
                    SelectCombo(CmbLineEnd, GetDef("线段", "EndStyle", "实心箭头"));
                }
            }
            finally
            {
                _supProp = was;
            }

            CmbLineStart.IsEnabled = !cloud;
            CmbLineEnd.IsEnabled = !cloud;
            if (cloud)
            {
                CmbLineStart.ToolTip = Localizer.T("云线的两端由泡泡弧收尾，起点/终点形状固定为\"无\"");
                CmbLineEnd.ToolTip = CmbLineStart.ToolTip;
                ToolTipService.SetShowOnDisabled(CmbLineStart, true);
                ToolTipService.SetShowOnDisabled(CmbLineEnd, true);
            }
            else
            {
                CmbLineStart.ToolTip = null;
                CmbLineEnd.ToolTip = null;
            }
            // Line-end visibility is refreshed last, once the caps and their enabled state are
            // settled.
            UpdateLineEndVisibility();
        }

        private void UpdateLockSectionVisibility()
        {
            // Lock sections show only in Select mode when at least one selected visual is locked;
            // null entries count as unlocked.
            bool any = _mode == "Select" && _selection.Count > 0 && _selection.Any(v => v?.IsLocked == true);
            foreach (string nm in new[] { "PanelLockSecAnn","PanelLockSecLine","PanelLockSecShape","PanelLockSecFreehand","PanelLockSecPolygon","PanelLockSecPolyline" })
            {
                FrameworkElement f = FindName(nm) as FrameworkElement;
                if (f != null) f.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            }
            // Lock state, the align section and the stroke cards depend on the same selection, so
            // they are refreshed after the sections.
            UpdatePanelLockState();
            UpdateAlignSectionVisibility();
            UpdateStrokeKindCards();
        }

        private void UpdateTextTabHint()
        {
            if (PanelTextHint == null) return;
            // The text hint follows PanelTextAnn's visibility; a missing PanelTextAnn hides it.
            PanelTextHint.Visibility = (PanelTextAnn != null
                && PanelTextAnn.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
        }

        private ComboBox[] FontCombos() =>
            new[] { CmbAnnFont, CmbAnnFontWater, CmbDimFont, CmbTextFont, CmbStampFont, CmbTallyFont, CmbPlmFont };

        /// <summary>
        /// Refills every font combo from FontCatalog under _supProp, keeping each combo's current
        /// family selected. Header entries are added disabled and unfocusable so they cannot be
        /// picked. _fontCombosEnglish records which language the lists were built in.
        /// </summary>
        private void InitFontCombos()
        {
            ComboBox[] combos = FontCombos();
            bool was = _supProp;
            _supProp = true;
            try
            {
                IReadOnlyList<FontChoice> fonts = FontCatalog.GetItems();
                foreach (ComboBox cmb in combos)
                {
                    if (cmb == null) continue;
                    // The family is read before Clear, because clearing the items drops the
                    // selection.
                    string keep = FamilyOfCombo(cmb);
                    cmb.Items.Clear();
                    foreach (FontChoice fc in fonts)
                    {
                        cmb.Items.Add(new ComboBoxItem
                        {
                            Content = fc,
                            Tag = fc.Family,
                            IsEnabled = !fc.IsHeader,
                            Focusable = !fc.IsHeader,
                        });
                    }
                    SelectCombo(cmb, keep);
                }
            }
            finally
            {
                _supProp = was;
            }
            _fontCombosEnglish = Localizer.IsEnglish;
        }

        /// <summary>
        /// Returns the selected item's family, either from a FontChoice or, for a plain item, its
        /// content mapped through Localizer.Zh. Returns null when there is no selection.
        /// </summary>
        private static string FamilyOfCombo(ComboBox cmb)
        {
            ComboBoxItem sel = cmb?.SelectedItem as ComboBoxItem;
            if (sel == null) return null;
            if (sel.Content is FontChoice fc) return fc.Family;
            return Localizer.Zh(sel.Content?.ToString());
        }

        /// <summary>
        /// Applies only to combos using FontChoiceTemplate, which is looked up once and cached. The
        /// tooltip shows WarnText when the selected font has Warn set, and is cleared otherwise.
        /// </summary>
        private void RefreshFontWarnTip(object sender)
        {
            ComboBox cmb = sender as ComboBox;
            if (cmb == null) return;
            if (_fontChoiceTemplate == null)
                _fontChoiceTemplate = TryFindResource("FontChoiceTemplate") as DataTemplate;
            if (_fontChoiceTemplate == null || cmb.ItemTemplate != _fontChoiceTemplate) return;
            FontChoice fc = (cmb.SelectedItem as ComboBoxItem)?.Content as FontChoice;
            cmb.ToolTip = fc != null && fc.Warn ? fc.WarnText : null;
        }

        /// <summary>
        /// Selects the first enabled item whose content, mapped through Localizer.Zh, equals
        /// content; headers and other disabled items are skipped. For a font combo with no match, a
        /// FontChoice for that family is inserted at index 0 and selected, so a font missing from
        /// the catalog can still be shown. Other combos keep their selection, and null or empty
        /// content does nothing.
        /// </summary>
        private void SelectCombo(ComboBox cmb, string content)
        {
            if (cmb == null || string.IsNullOrEmpty(content)) return;
            foreach (ComboBoxItem ci in cmb.Items)
            {
                if (!ci.IsEnabled) continue;
                if (Localizer.Zh(ci.Content.ToString()) == content) { cmb.SelectedItem = ci; RefreshFontWarnTip(cmb); return; }
            }
            if (!IsFontCombo(cmb)) return;
            FontChoice fc = new FontChoice { Family = content, Label = content };
            cmb.Items.Insert(0, new ComboBoxItem { Content = fc, Tag = fc.Family });
            cmb.SelectedIndex = 0;
            RefreshFontWarnTip(cmb);
        }

        /// <summary>
        /// A combo counts as a font combo when its ItemTemplate is the cached FontChoiceTemplate
        /// resource; the lookup is shared with RefreshFontWarnTip.
        /// </summary>
        private bool IsFontCombo(ComboBox cmb)
        {
            if (cmb == null) return false;
            if (_fontChoiceTemplate == null)
                _fontChoiceTemplate = TryFindResource("FontChoiceTemplate") as DataTemplate;
            return _fontChoiceTemplate != null && cmb.ItemTemplate == _fontChoiceTemplate;
        }

        /// <summary>
        /// Limits each coordinate to the canvas, e.g. (-5, 900) on an 800×600 canvas becomes (0,
        /// 600).
        /// </summary>
        private Point Clamp(Point pt)
        {
            return new Point(Math.Max(0, Math.Min(MainCanvas.ActualWidth, pt.X)),
                             Math.Max(0, Math.Min(MainCanvas.ActualHeight, pt.Y)));
        }

        /// <summary>
        /// Picks a centre that keeps the annotation, its tip and its chained child boxes on the
        /// canvas. First the half extent must fit: width 800 with half width 50 keeps X within
        /// 50..750.
        /// </summary>
        private Point ClampSmartCenter(SmartAnnotationVisual sav, Point newCenter)
        {
            double cw = MainCanvas.ActualWidth, ch = MainCanvas.ActualHeight;
            Size ext = sav.GetCanvasHalfExtent();
            double cx = Math.Max(ext.Width,  Math.Min(cw - ext.Width,  newCenter.X));
            double cy = Math.Max(ext.Height, Math.Min(ch - ext.Height, newCenter.Y));

            // A nonzero tip offset that falls outside is pulled back in, then the box is clamped
            // again; if both cannot fit, the box clamp wins.
            if (sav.TipOffset.X != 0 || sav.TipOffset.Y != 0)
            {
                double tipAbsX = cx + sav.TipOffset.X;
                double tipAbsY = cy + sav.TipOffset.Y;
                if (tipAbsX < 0)   cx -= tipAbsX;
                if (tipAbsY < 0)   cy -= tipAbsY;
                if (tipAbsX > cw)  cx -= (tipAbsX - cw);
                if (tipAbsY > ch)  cy -= (tipAbsY - ch);
                cx = Math.Max(ext.Width,  Math.Min(cw - ext.Width,  cx));
                cy = Math.Max(ext.Height, Math.Min(ch - ext.Height, cy));
            }

            // dc is the move from the current centre, and child boxes are shifted by the same
            // amount.
            Vector dc = new Vector(cx - sav.Center.X, cy - sav.Center.Y);

            var boxRects = new List<Rect>();
            // seen starts with sav itself and is passed to CollectChainBounds for every child.
            var seen = new HashSet<BaseVisual> { sav };
            foreach (SmartAnnotationVisual sub in sav.ChildrenNodes.Values)
                CollectChainBounds(sub, boxRects, seen);
            // Corrections accumulate over the boxes in the order collected. For example, a box
            // whose moved right edge lands at 820 on an 800-wide canvas shifts dc.X and cx left by
            // 20.
            foreach (Rect rc in boxRects)
            {
                Rect moved = new Rect(rc.X + dc.X, rc.Y + dc.Y, rc.Width, rc.Height);
                if (moved.Left   < 0)  { dc.X -= moved.Left;            cx -= moved.Left; }
                if (moved.Top    < 0)  { dc.Y -= moved.Top;             cy -= moved.Top;  }
                if (moved.Right  > cw) { double o = moved.Right  - cw; dc.X -= o; cx -= o; }
                if (moved.Bottom > ch) { double o = moved.Bottom - ch; dc.Y -= o; cy -= o; }
            }

            return new Point(cx, cy);
        }
    }
}
