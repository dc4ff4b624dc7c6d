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

        private void FillPanelFromDefs(string type)
        {
            string key = DefKey(type);
            // When the key has no saved entry, the panel keeps whatever it already shows. The
            // built-in values passed to ReadDefault only fill gaps inside an entry that exists.
            if (!_defs.ContainsKey(key)) return;
            // The flag stays raised for the whole fill and goes back to its earlier value, not to
            // false, even if a setter throws. A caller that had already raised it keeps it raised.
            bool prev = _supProp; _supProp = true;
            try
            {
                switch (key)
                {
                    case "线型组":
                    {
                        Set(NumBW, ReadDefault("LineWidth", 2.0)); Set(NumTW, ReadDefault("TailWidth", 2.0));
                        Set(NumTL, ReadDefault("TailLen", 110.0)); Set(NumFS, ReadDefault("FontSize", 20.0));
                        SelectCombo(CmbAnnFont, ReadDefault("Font", DefFontOf("def_font_ann", DefFontName)));
                        if (BtnAnnBold != null) BtnAnnBold.IsChecked = ReadDefault("Bold", false);
                        SelectCombo(CmbAnnEnd, ReadDefault("EndStyle", "实心圆点")); Set(NumES, ReadDefault("EndSize", 10.0));
                        Set(NumArrSize, ReadDefault("ArrSize", 10.0)); Set(NumAR, ReadDefault("ArrRatio", 4.0));
                        CarText.SetColor(ReadDefault("TextColor", Colors.Red)); CarTextBg.SetColor(ReadDefault("TextBg", Colors.Transparent));
                        CarTextBdr.SetColor(ReadDefault("TextBdr", Colors.Red)); CarTail.SetColor(ReadDefault("TailClr", Colors.Red));
                        // The visibility and label refreshes run after the end-style combo is set,
                        // so they see the new style.
                        UpdateAnnEndVisibility(); UpdateLineAnnColorLabels();
                    }
                    break;
                    // This uses the same controls as 线型组, but the border carrier takes HLineClr
                    // and TextBg is never read, so the background carrier keeps its current
                    // colour.
                    case "横线文本":
                    {
                        Set(NumBW, ReadDefault("LineWidth", 2.0)); Set(NumTW, ReadDefault("TailWidth", 2.0));
                        Set(NumTL, ReadDefault("TailLen", 110.0)); Set(NumFS, ReadDefault("FontSize", 20.0));
                        SelectCombo(CmbAnnFont, ReadDefault("Font", DefFontOf("def_font_ann", DefFontName)));
                        if (BtnAnnBold != null) BtnAnnBold.IsChecked = ReadDefault("Bold", false);
                        SelectCombo(CmbAnnEnd, ReadDefault("EndStyle", "实心圆点")); Set(NumES, ReadDefault("EndSize", 10.0));
                        Set(NumArrSize, ReadDefault("ArrSize", 10.0)); Set(NumAR, ReadDefault("ArrRatio", 4.0));
                        CarText.SetColor(ReadDefault("TextColor", Colors.Red)); CarTextBdr.SetColor(ReadDefault("HLineClr", Colors.Red)); CarTail.SetColor(ReadDefault("TailClr", Colors.Red));
                        UpdateAnnEndVisibility(); UpdateLineAnnColorLabels();
                    }
                    break;
                    case "水滴组":
                    {
                        Set(NumWBW, ReadDefault("LineWidth", 2.0)); Set(NumWTL, ReadDefault("TailLen", 50.0)); Set(NumWFS, ReadDefault("FontSize", 20.0));
                        SelectCombo(CmbAnnFontWater, ReadDefault("Font", DefFontOf("def_font_ann_water", DefFontName)));
                        if (BtnAnnBoldWater != null) BtnAnnBoldWater.IsChecked = ReadDefault("Bold", false);
                        CarWText.SetColor(ReadDefault("TextColor", Colors.Red)); CarWTextBg.SetColor(ReadDefault("TextBg", Colors.Transparent));
                        CarWTextBdr.SetColor(ReadDefault("TextBdr", Colors.Red)); CarWFill.SetColor(ReadDefault("Fill", Colors.Red));
                    }
                    break;
                    // The three dimension kinds share one panel and one set of saved defaults.
                    case "线性标注": case "角度标注": case "面积标注":
                    {
                        Set(NumDimLW, ReadDefault("LineWidth", 2.0)); Set(NumDimELW, ReadDefault("TailWidth", 2.0));
                        Set(NumDimAS, ReadDefault("ArrSize", 10.0)); Set(NumDimAR, ReadDefault("ArrRatio", 4.0));
                        SelectCombo(CmbDimStart, ReadDefault("StartStyle", "实心箭头")); SelectCombo(CmbDimEnd, ReadDefault("EndStyle", "实心箭头"));
                        // This runs right after both cap combos are set, so it reflects the new
                        // start and end styles.
                        UpdateDimCapVisibility();
                        Set(NumDimTBW, ReadDefault("TBWidth", 0.0)); Set(NumDimTD, ReadDefault("TextDist", 5.0)); Set(NumDimFS, ReadDefault("FontSize", 20.0));
                        SelectCombo(CmbDimFont, ReadDefault("Font", DefFontOf("def_font_dim", DefFontName)));
                        if (BtnDimBold != null) BtnDimBold.IsChecked = ReadDefault("Bold", false);
                        CarDimText.SetColor(ReadDefault("TextColor", Colors.Red)); CarDimBg.SetColor(ReadDefault("TextBg", Colors.Transparent));
                        CarDimBorder.SetColor(ReadDefault("TextBdr", Color.FromArgb(255, 255, 0, 0)));
                        CarDimLine.SetColor(ReadDefault("LineClr", Colors.Red)); CarDimExt.SetColor(ReadDefault("ExtClr", Colors.Red));
                        // Scale, prefix and unit come from the window-wide fields, not from the
                        // per-type defaults, so every dimension kind shows the same values.
                        if (NumDimScale != null) NumDimScale.Text = FormatScale(_dimScaleFactor);
                        if (TxtDimPrefix != null) TxtDimPrefix.Text = _dimPrefix;
                        if (TxtDimUnit != null) TxtDimUnit.Text = _dimUnit;
                        // With nothing selected, the info text is cleared, the auto switch is
                        // disabled and the inputs are refreshed for no selection.
                        if (TxtDimInfo != null) TxtDimInfo.Text = "—";
                        if (BtnSwitchAuto != null) BtnSwitchAuto.IsEnabled = false;
                        UpdateDimInputsState(null);
                    }
                    break;
                    case "折线测量":
                    {
                        Set(NumPlmLW, ReadDefault("LineWidth", 2.0)); Set(NumPlmFS, ReadDefault("FontSize", 20.0));
                        // The font fallback shares the def_font_dim entry with the dimension
                        // panel.
                        SelectCombo(CmbPlmFont, ReadDefault("Font", DefFontOf("def_font_dim", DefFontName)));
                        if (BtnPlmBold != null) BtnPlmBold.IsChecked = ReadDefault("Bold", false);
                        CarPlmLine.SetColor(ReadDefault("LineClr", Colors.Red)); CarPlmText.SetColor(ReadDefault("TextColor", Colors.Red));
                        CarPlmBg.SetColor(ReadDefault("TextBg", Colors.Transparent)); CarPlmBorder.SetColor(ReadDefault("TextBdr", Colors.Transparent));
                        if (TxtPlmInfo != null) TxtPlmInfo.Text = "—";
                    }
                    break;
                    case "图章":
                    {
                        Set(NumStampLW, ReadDefault("LineWidth", 2.0)); Set(NumStampFS, ReadDefault("FontSize", 40.0));
                        Set(NumStampW, ReadDefault("StampW", 220.0)); Set(NumStampAngle, ReadDefault("Angle", 45.0));
                        // Stamps and tallies fall back to the heavy font and default to bold,
                        // unlike the other kinds.
                        SelectCombo(CmbStampFont, ReadDefault("Font", DefFontOf("def_font_stamp", DefFontHeavy)));
                        if (BtnStampBold != null) BtnStampBold.IsChecked = ReadDefault("Bold", true);
                        CarStampInk.SetColor(ReadDefault("InkClr", StampVisual.RedInk));
                        // When no back colour is saved, it is derived from the red ink rather than
                        // from any saved InkClr.
                        CarStampBack.SetColor(ReadDefault("BackClr", StampVisual.BackOf(StampVisual.RedInk)));
                    }
                    break;
                    case "符号":
                    {
                        SelectSymbolGlyph(ReadDefault("SymbolKey", "对勾")); Set(NumSymSize, ReadDefault("SymSize", 100.0)); CarSymClr.SetColor(ReadDefault("SymClr", StampVisual.GreenInk));
                    }
                    break;
                    case "点数标记":
                    {
                        Set(NumTallyLW, ReadDefault("LineWidth", 2.0)); Set(NumTallyFS, ReadDefault("FontSize", 20.0));
                        if (ChkTallyFlip != null) ChkTallyFlip.IsChecked = ReadDefault("Flip", false);
                        SelectCombo(CmbTallyFont, ReadDefault("Font", DefFontOf("def_font_tally", DefFontHeavy)));
                        if (BtnTallyBold != null) BtnTallyBold.IsChecked = ReadDefault("Bold", true);
                        CarTallyInk.SetColor(ReadDefault("InkClr", TallyVisual.DefaultInk));  CarTallyFill.SetColor(ReadDefault("FillClr", TallyVisual.DefaultFill));
                        // The tally group combo is rebuilt with no group passed in.
                        RefreshTallyGroupCombo(null);
                    }
                    break;
                    // An alpha of 128 out of 255 gives a yellow fill at about 50% opacity.
                    case "高亮文本":
                        CarHlFill.SetColor(ReadDefault("Fill", Color.FromArgb(128, 255, 255, 0)));
                        break;
                    case "文本":
                    {
                        Set(NumTextFS, ReadDefault("FontSize", 20.0)); Set(NumTextBW, ReadDefault("BorderWidth", 0.0)); Set(NumTextAngle, ReadDefault("TextAngle", 0.0));
                        // CalloutBoxRect is both the fallback shape here and a case label below,
                        // so the same constant names a combo item and a defaults key.
                        SelectCombo(CmbTextShape, ReadDefault("TextShape", CalloutBoxRect)); SelectCombo(CmbTextFont, ReadDefault("Font", DefFontOf("def_font_text", DefFontName)));
                        if (BtnTextBold != null) BtnTextBold.IsChecked = ReadDefault("Bold", false);
                        CarTxtClr.SetColor(ReadDefault("TextColor", Colors.Red)); CarTxtBg.SetColor(ReadDefault("Bg", Colors.Transparent)); CarTxtBdr.SetColor(ReadDefault("BdrColor", Colors.Red));
                    }
                    break;
                    case "线段":
                    {
                        Set(NumLW, ReadDefault("LineWidth", 2.0)); Set(NumLineES, ReadDefault("ArrSize", 10.0)); Set(NumLineAR, ReadDefault("ArrRatio", 4.0));
                        SelectCombo(CmbLineStart, ReadDefault("StartStyle", "无")); SelectCombo(CmbLineEnd, ReadDefault("EndStyle", "实心箭头"));
                        CarLine.SetColor(ReadDefault("LineClr", Colors.Red));
                        UpdateLineEndVisibility();
                        // CmbShStroke is shared by the line and shape kinds. Each kind reads
                        // StrokeKind from its own entry, so switching kinds replaces the
                        // selection.
                        SelectCombo(CmbShStroke, ReadDefault("StrokeKind", "实线"));
                        UpdateLineCapAvailability();
                    }
                    break;
                    case "线条":
                    {
                        Set(NumFreehandDrawLW, ReadDefault("FreehandLW", 2.0)); CarFreehandDraw.SetColor(ReadDefault("FreehandClr", Colors.Red));
                        if (ChkFreehandSmooth != null) ChkFreehandSmooth.IsChecked = ReadDefault("FreehandSmooth", true);
                        SelectCombo(CmbShStroke, ReadDefault("StrokeKind", "实线"));
                        // Only the fourth flag is set for this kind. The polyline and polygon
                        // cases set the seventh and fifth flags.
                        ShowLineTabPanel(false, false, false, true, false, false, false);
                    }
                    break;
                    case "折线":
                    {
                        Set(NumPolylineDrawLW, ReadDefault("PolylineLW", 2.0)); CarPolylineDraw.SetColor(ReadDefault("PolylineClr", Colors.Red));
                        SelectCombo(CmbShStroke, ReadDefault("StrokeKind", "实线"));
                        ShowLineTabPanel(false, false, false, false, false, false, true);
                    }
                    break;
                    case "多边形":
                    {
                        // The side count is stored and read as a double, like the other numeric
                        // defaults.
                        Set(NumPolyDrawLW, ReadDefault("PolyLW", 2.0)); Set(NumPolyDrawSides, ReadDefault("PolySides", 6.0)); Set(NumPolyDrawRotation, ReadDefault("PolyRot", 0.0));
                        CarPolyDrawLine.SetColor(ReadDefault("PolyLineClr", Colors.Red)); CarPolyDrawFill.SetColor(ReadDefault("PolyFillClr", Colors.Transparent));
                        SelectCombo(CmbShStroke, ReadDefault("StrokeKind", "实线"));
                        ShowLineTabPanel(false, false, false, false, true, false, false);
                    }
                    break;
                    case CalloutBoxRect: case CalloutBoxCircle: case "椭圆":
                    {
                        Set(NumShDrawW, ReadDefault("LineWidth", 2.0)); CarShDrawLine.SetColor(ReadDefault("LineClr", Colors.Red)); CarShDrawFill.SetColor(ReadDefault("Fill", Colors.Transparent));
                        SelectCombo(CmbShStroke, ReadDefault("StrokeKind", "实线"));
                    }
                    break;
                }
            }
            finally { _supProp = prev; }
        }

        #endregion
    }
}
