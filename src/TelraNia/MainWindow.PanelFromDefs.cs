/*
 * Loads the saved defaults for one annotation type into the property panel's controls.
 * FillPanelFromDefs maps the type to a definition key with DefKey and leaves the panel untouched
 * when _defs has no entry for that key. Otherwise it reads each setting through ReadDefault,
 * giving a fallback value for each one, and writes the result into numeric boxes, combo boxes,
 * toggles and colour pickers. The _supProp flag is held true for the whole fill and put back
 * afterwards, so any handler that checks it during these writes sees it set. Several types share
 * one group of controls, so whichever key is loaded last decides what those shared controls show.
 */
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        #region 模板 / 类型配置

        /// <summary>
        /// Any type string may be passed in. Only the key that DefKey returns matters for the
        /// lookup and the switch. A key that is present in _defs but matches no case still sets and
        /// restores _supProp, but it changes no control.
        /// </summary>
        private void FillPanelFromDefs(string type)
        {
            // The context keeps the original type, while the lookup and the switch use the mapped
            // key. The same context is passed by reference to every ReadDefault call below, so a
            // change made by one call is visible to the calls after it.
            string key = DefKey(type);
            var context = new ItemContext { type = type };
            // This return comes before _supProp is touched, so an unknown key leaves both the flag
            // and the panel exactly as they were.
            if (!_defs.ContainsKey(key)) return;
            bool prev = _supProp; _supProp = true;
            // The finally block restores the saved value even if a setter throws. Restoring prev
            // instead of false keeps an enclosing caller's true in place.
            try
            {
                switch (key)
                {
                    // UpdateAnnEndVisibility and UpdateLineAnnColorLabels run only after CmbAnnEnd
                    // and the colours are set, so they work from the newly loaded values.
                    case "线型组":
                    {
                        Set(NumBW, ReadDefault("LineWidth", 2.0, ref context)); Set(NumTW, ReadDefault("TailWidth", 2.0, ref context));
                        Set(NumTL, ReadDefault("TailLen", 110.0, ref context)); Set(NumFS, ReadDefault("FontSize", 20.0, ref context));
                        SelectCombo(CmbAnnFont, ReadDefault("Font", DefFontOf("def_font_ann", DefFontName), ref context));
                        if (BtnAnnBold != null) BtnAnnBold.IsChecked = ReadDefault("Bold", false, ref context);
                        SelectCombo(CmbAnnEnd, ReadDefault("EndStyle", "实心圆点", ref context)); Set(NumES, ReadDefault("EndSize", 10.0, ref context));
                        Set(NumArrSize, ReadDefault("ArrSize", 10.0, ref context)); Set(NumAR, ReadDefault("ArrRatio", 4.0, ref context));
                        CarText.SetColor(ReadDefault("TextColor", Colors.Red, ref context)); CarTextBg.SetColor(ReadDefault("TextBg", Colors.Transparent, ref context));
                        CarTextBdr.SetColor(ReadDefault("TextBdr", Colors.Red, ref context)); CarTail.SetColor(ReadDefault("TailClr", Colors.Red, ref context));
                        UpdateAnnEndVisibility(); UpdateLineAnnColorLabels();
                    }
                    break;
                    // This case uses the same controls as 线型组 with the same fallbacks, with two
                    // differences. HLineClr goes into CarTextBdr, and CarTextBg is never written,
                    // so it keeps whatever colour the previous fill left in it.
                    case "横线文本":
                    {
                        Set(NumBW, ReadDefault("LineWidth", 2.0, ref context)); Set(NumTW, ReadDefault("TailWidth", 2.0, ref context));
                        Set(NumTL, ReadDefault("TailLen", 110.0, ref context)); Set(NumFS, ReadDefault("FontSize", 20.0, ref context));
                        SelectCombo(CmbAnnFont, ReadDefault("Font", DefFontOf("def_font_ann", DefFontName), ref context));
                        if (BtnAnnBold != null) BtnAnnBold.IsChecked = ReadDefault("Bold", false, ref context);
                        SelectCombo(CmbAnnEnd, ReadDefault("EndStyle", "实心圆点", ref context)); Set(NumES, ReadDefault("EndSize", 10.0, ref context));
                        Set(NumArrSize, ReadDefault("ArrSize", 10.0, ref context)); Set(NumAR, ReadDefault("ArrRatio", 4.0, ref context));
                        CarText.SetColor(ReadDefault("TextColor", Colors.Red, ref context)); CarTextBdr.SetColor(ReadDefault("HLineClr", Colors.Red, ref context)); CarTail.SetColor(ReadDefault("TailClr", Colors.Red, ref context));
                        UpdateAnnEndVisibility(); UpdateLineAnnColorLabels();
                    }
                    break;
                    // 水滴组 has its own set of W-prefixed controls and its own font key,
                    // def_font_ann_water, so loading it does not disturb the 线型组 controls.
                    case "水滴组":
                    {
                        Set(NumWBW, ReadDefault("LineWidth", 2.0, ref context)); Set(NumWTL, ReadDefault("TailLen", 50.0, ref context)); Set(NumWFS, ReadDefault("FontSize", 20.0, ref context));
                        SelectCombo(CmbAnnFontWater, ReadDefault("Font", DefFontOf("def_font_ann_water", DefFontName), ref context));
                        if (BtnAnnBoldWater != null) BtnAnnBoldWater.IsChecked = ReadDefault("Bold", false, ref context);
                        CarWText.SetColor(ReadDefault("TextColor", Colors.Red, ref context)); CarWTextBg.SetColor(ReadDefault("TextBg", Colors.Transparent, ref context));
                        CarWTextBdr.SetColor(ReadDefault("TextBdr", Colors.Red, ref context)); CarWFill.SetColor(ReadDefault("Fill", Colors.Red, ref context));
                    }
                    break;
                    // All three dimension keys run this one block with identical fallbacks.
                    // UpdateDimCapVisibility is called right after both cap combos are selected,
                    // so it sees the loaded cap styles.
                    case "线性标注": case "角度标注": case "面积标注":
                    {
                        Set(NumDimLW, ReadDefault("LineWidth", 2.0, ref context)); Set(NumDimELW, ReadDefault("TailWidth", 2.0, ref context));
                        Set(NumDimAS, ReadDefault("ArrSize", 10.0, ref context)); Set(NumDimAR, ReadDefault("ArrRatio", 4.0, ref context));
                        SelectCombo(CmbDimStart, ReadDefault("StartStyle", "实心箭头", ref context)); SelectCombo(CmbDimEnd, ReadDefault("EndStyle", "实心箭头", ref context));
                        UpdateDimCapVisibility();
                        // The TBWidth fallback is 0.0, unlike the 2.0 used for the other widths.
                        Set(NumDimTBW, ReadDefault("TBWidth", 0.0, ref context)); Set(NumDimTD, ReadDefault("TextDist", 5.0, ref context)); Set(NumDimFS, ReadDefault("FontSize", 20.0, ref context));
                        SelectCombo(CmbDimFont, ReadDefault("Font", DefFontOf("def_font_dim", DefFontName), ref context));
                        if (BtnDimBold != null) BtnDimBold.IsChecked = ReadDefault("Bold", false, ref context);
                        CarDimText.SetColor(ReadDefault("TextColor", Colors.Red, ref context)); CarDimBg.SetColor(ReadDefault("TextBg", Colors.Transparent, ref context));
                        // ARGB (255, 255, 0, 0) is fully opaque red, the same channels as
                        // Colors.Red used on the lines around it.
                        CarDimBorder.SetColor(ReadDefault("TextBdr", Color.FromArgb(255, 255, 0, 0), ref context));
                        CarDimLine.SetColor(ReadDefault("LineClr", Colors.Red, ref context)); CarDimExt.SetColor(ReadDefault("ExtClr", Colors.Red, ref context));
                        // Scale, prefix and unit come from window fields, not from _defs. They
                        // therefore show the current values, whichever of the three dimension keys
                        // is being loaded.
                        if (NumDimScale != null) NumDimScale.Text = FormatScale(_dimScaleFactor);
                        if (TxtDimPrefix != null) TxtDimPrefix.Text = _dimPrefix;
                        if (TxtDimUnit != null) TxtDimUnit.Text = _dimUnit;
                        // The info text is reset to a dash and the auto-switch button is disabled.
                        // UpdateDimInputsState is then called with null rather than with an item.
                        if (TxtDimInfo != null) TxtDimInfo.Text = "—";
                        if (BtnSwitchAuto != null) BtnSwitchAuto.IsEnabled = false;
                        UpdateDimInputsState(null);
                    }
                    break;
                    // This case reads its font through the def_font_dim key, the same one the
                    // dimension block uses. Its TextBdr fallback is Transparent, whereas the
                    // dimension block falls back to red.
                    case "折线测量":
                    {
                        Set(NumPlmLW, ReadDefault("LineWidth", 2.0, ref context)); Set(NumPlmFS, ReadDefault("FontSize", 20.0, ref context));
                        SelectCombo(CmbPlmFont, ReadDefault("Font", DefFontOf("def_font_dim", DefFontName), ref context));
                        if (BtnPlmBold != null) BtnPlmBold.IsChecked = ReadDefault("Bold", false, ref context);
                        CarPlmLine.SetColor(ReadDefault("LineClr", Colors.Red, ref context)); CarPlmText.SetColor(ReadDefault("TextColor", Colors.Red, ref context));
                        CarPlmBg.SetColor(ReadDefault("TextBg", Colors.Transparent, ref context)); CarPlmBorder.SetColor(ReadDefault("TextBdr", Colors.Transparent, ref context));
                        if (TxtPlmInfo != null) TxtPlmInfo.Text = "—";
                    }
                    break;
                    // The stamp's fallbacks are larger and bolder than the other types': font size
                    // 40, width 220, angle 45, bold on, and the heavy font.
                    case "图章":
                    {
                        Set(NumStampLW, ReadDefault("LineWidth", 2.0, ref context)); Set(NumStampFS, ReadDefault("FontSize", 40.0, ref context));
                        Set(NumStampW, ReadDefault("StampW", 220.0, ref context)); Set(NumStampAngle, ReadDefault("Angle", 45.0, ref context));
                        SelectCombo(CmbStampFont, ReadDefault("Font", DefFontOf("def_font_stamp", DefFontHeavy), ref context));
                        if (BtnStampBold != null) BtnStampBold.IsChecked = ReadDefault("Bold", true, ref context);
                        CarStampInk.SetColor(ReadDefault("InkClr", StampVisual.RedInk, ref context));
                        // The fallback back colour is worked out from the constant RedInk, not
                        // from the ink colour actually read on the line above. A saved non-red ink
                        // with no saved BackClr still gets the red-derived back colour.
                        CarStampBack.SetColor(ReadDefault("BackClr", StampVisual.BackOf(StampVisual.RedInk), ref context));
                    }
                    break;
                    case "符号":
                    {
                        // The symbol is chosen with SelectSymbolGlyph instead of SelectCombo. Its
                        // fallback key is 对勾, and its default colour is StampVisual.GreenInk.
                        SelectSymbolGlyph(ReadDefault("SymbolKey", "对勾", ref context)); Set(NumSymSize, ReadDefault("SymSize", 100.0, ref context)); CarSymClr.SetColor(ReadDefault("SymClr", StampVisual.GreenInk, ref context));
                    }
                    break;
                    case "点数标记":
                    {
                        // Unlike most types, the tally marker defaults to bold and the heavy font.
                        // Once the controls are filled, RefreshTallyGroupCombo is called with
                        // null.
                        Set(NumTallyLW, ReadDefault("LineWidth", 2.0, ref context)); Set(NumTallyFS, ReadDefault("FontSize", 20.0, ref context));
                        if (ChkTallyFlip != null) ChkTallyFlip.IsChecked = ReadDefault("Flip", false, ref context);
                        SelectCombo(CmbTallyFont, ReadDefault("Font", DefFontOf("def_font_tally", DefFontHeavy), ref context));
                        if (BtnTallyBold != null) BtnTallyBold.IsChecked = ReadDefault("Bold", true, ref context);
                        CarTallyInk.SetColor(ReadDefault("InkClr", TallyVisual.DefaultInk, ref context));  CarTallyFill.SetColor(ReadDefault("FillClr", TallyVisual.DefaultFill, ref context));
                        RefreshTallyGroupCombo(null);
                    }
                    break;
                    // This is the only case that sets a single picker. Its fallback has alpha 128
                    // out of 255, so the yellow fill is roughly half transparent.
                    case "高亮文本":
                        CarHlFill.SetColor(ReadDefault("Fill", Color.FromArgb(128, 255, 255, 0), ref context));
                        break;
                    case "文本":
                    {
                        // The TextShape fallback is CalloutBoxRect, the same constant that serves
                        // as a case key for the shape block further down.
                        Set(NumTextFS, ReadDefault("FontSize", 20.0, ref context)); Set(NumTextBW, ReadDefault("BorderWidth", 0.0, ref context)); Set(NumTextAngle, ReadDefault("TextAngle", 0.0, ref context));
                        SelectCombo(CmbTextShape, ReadDefault("TextShape", CalloutBoxRect, ref context)); SelectCombo(CmbTextFont, ReadDefault("Font", DefFontOf("def_font_text", DefFontName), ref context));
                        if (BtnTextBold != null) BtnTextBold.IsChecked = ReadDefault("Bold", false, ref context);
                        CarTxtClr.SetColor(ReadDefault("TextColor", Colors.Red, ref context)); CarTxtBg.SetColor(ReadDefault("Bg", Colors.Transparent, ref context)); CarTxtBdr.SetColor(ReadDefault("BdrColor", Colors.Red, ref context));
                    }
                    break;
                    // UpdateLineEndVisibility follows the start and end combos, and
                    // UpdateLineCapAvailability follows CmbShStroke. Each update therefore reads
                    // the value just selected. The start cap falls back to 无 while the end cap
                    // falls back to a solid arrow.
                    case "线段":
                    {
                        Set(NumLW, ReadDefault("LineWidth", 2.0, ref context)); Set(NumLineES, ReadDefault("ArrSize", 10.0, ref context)); Set(NumLineAR, ReadDefault("ArrRatio", 4.0, ref context));
                        SelectCombo(CmbLineStart, ReadDefault("StartStyle", "无", ref context)); SelectCombo(CmbLineEnd, ReadDefault("EndStyle", "实心箭头", ref context));
                        CarLine.SetColor(ReadDefault("LineClr", Colors.Red, ref context));
                        UpdateLineEndVisibility();
                        SelectCombo(CmbShStroke, ReadDefault("StrokeKind", "实线", ref context));
                        UpdateLineCapAvailability();
                    }
                    break;
                    // CmbShStroke is shared by this case, 线段, 折线, 多边形 and the shapes, so it ends
                    // up showing the stroke kind of whichever type was loaded last. Of the seven
                    // ShowLineTabPanel flags, only the fourth is true here.
                    case "线条":
                    {
                        Set(NumFreehandDrawLW, ReadDefault("FreehandLW", 2.0, ref context)); CarFreehandDraw.SetColor(ReadDefault("FreehandClr", Colors.Red, ref context));
                        if (ChkFreehandSmooth != null) ChkFreehandSmooth.IsChecked = ReadDefault("FreehandSmooth", true, ref context);
                        SelectCombo(CmbShStroke, ReadDefault("StrokeKind", "实线", ref context));
                        ShowLineTabPanel(false, false, false, true, false, false, false);
                    }
                    break;
                    // Only the seventh ShowLineTabPanel flag is true for 折线.
                    case "折线":
                    {
                        Set(NumPolylineDrawLW, ReadDefault("PolylineLW", 2.0, ref context)); CarPolylineDraw.SetColor(ReadDefault("PolylineClr", Colors.Red, ref context));
                        SelectCombo(CmbShStroke, ReadDefault("StrokeKind", "实线", ref context));
                        ShowLineTabPanel(false, false, false, false, false, false, true);
                    }
                    break;
                    // The side count fallback is passed as 6.0 through the same Set used for the
                    // other numeric boxes. Only the fifth ShowLineTabPanel flag is true here.
                    case "多边形":
                    {
                        Set(NumPolyDrawLW, ReadDefault("PolyLW", 2.0, ref context)); Set(NumPolyDrawSides, ReadDefault("PolySides", 6.0, ref context)); Set(NumPolyDrawRotation, ReadDefault("PolyRot", 0.0, ref context));
                        CarPolyDrawLine.SetColor(ReadDefault("PolyLineClr", Colors.Red, ref context)); CarPolyDrawFill.SetColor(ReadDefault("PolyFillClr", Colors.Transparent, ref context));
                        SelectCombo(CmbShStroke, ReadDefault("StrokeKind", "实线", ref context));
                        ShowLineTabPanel(false, false, false, false, true, false, false);
                    }
                    break;
                    // The rectangle, circle and ellipse keys share one block. It does not call
                    // ShowLineTabPanel, so the panel left visible by the previous load stays as it
                    // was.
                    case CalloutBoxRect: case CalloutBoxCircle: case "椭圆":
                    {
                        Set(NumShDrawW, ReadDefault("LineWidth", 2.0, ref context)); CarShDrawLine.SetColor(ReadDefault("LineClr", Colors.Red, ref context)); CarShDrawFill.SetColor(ReadDefault("Fill", Colors.Transparent, ref context));
                        SelectCombo(CmbShStroke, ReadDefault("StrokeKind", "实线", ref context));
                    }
                    // The switch has no default branch, so a key that reaches it without a
                    // matching case changes no control.
                    break;
                }
            }
            finally { _supProp = prev; }
        }

        #endregion
    }
}
