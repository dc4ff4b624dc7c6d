/*
 * Reads and writes the annotation tool panel of the main window. It copies control values into
 * per-type default dictionaries, converts the callout leader and box combos to and from concrete
 * callout shape names, and keeps the annotation-shape and symbol radio buttons in step. Combo
 * captions pass through Localizer.Zh, so values are stored in their Chinese form whatever the
 * display language. Callout choices and default fonts are saved through AppSettings. Loading
 * raises _supProp or _bootDefFont around the programmatic selections and restores it in finally
 * blocks; _bootDefFont stops PersistDefFontChoice from writing back fonts that were just loaded.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Copies the current panel controls into the defaults dictionary that DefKey maps this
        /// type to; a type with no entry in _defs returns at once. Each case writes only the keys
        /// its tool uses. ReadNumberOrDefault gets its literal second argument as the fallback, so
        /// tail length falls back to 110 for the line group but 50 for the water group.
        /// </summary>
        private void SaveDefsFromPanel(string type) {
            var key = DefKey(type); Dictionary<string, object> d;
            if (!_defs.TryGetValue(key, out d)) return;
            switch (key) {
                case "线型组":
                    d["LineWidth"] = ReadNumberOrDefault(NumBW, 2); d["TailWidth"] = ReadNumberOrDefault(NumTW, 2); d["TailLen"] = ReadNumberOrDefault(NumTL, 110); d["FontSize"] = ReadNumberOrDefault(NumFS, 20);
                    StoreDefFont(d, AnnFont, "def_font_ann"); d["Bold"] = AnnBold; d["EndStyle"] = AnnEndStyle; d["EndSize"] = ReadNumberOrDefault(NumES, 15);
                    d["ArrSize"] = ReadNumberOrDefault(NumArrSize, 15); d["ArrRatio"] = ReadNumberOrDefault(NumAR, 4);
                    d["TextColor"] = CarText.GetColor(); d["TextBg"] = CarTextBg.GetColor(); d["TextBdr"] = CarTextBdr.GetColor(); d["TailClr"] = CarTail.GetColor(); break;
                // Uses the same numeric and font fields as the line group, but stores the border
                // color picker as HLineClr and writes no TextBg or TextBdr.
                case "横线文本":
                    d["LineWidth"] = ReadNumberOrDefault(NumBW, 2); d["TailWidth"] = ReadNumberOrDefault(NumTW, 2); d["TailLen"] = ReadNumberOrDefault(NumTL, 110); d["FontSize"] = ReadNumberOrDefault(NumFS, 20);
                    StoreDefFont(d, AnnFont, "def_font_ann"); d["Bold"] = AnnBold; d["EndStyle"] = AnnEndStyle; d["EndSize"] = ReadNumberOrDefault(NumES, 15);
                    d["ArrSize"] = ReadNumberOrDefault(NumArrSize, 15); d["ArrRatio"] = ReadNumberOrDefault(NumAR, 4);
                    d["TextColor"] = CarText.GetColor(); d["HLineClr"] = CarTextBdr.GetColor(); d["TailClr"] = CarTail.GetColor(); break;
                case "水滴组":
                    d["LineWidth"] = ReadNumberOrDefault(NumWBW, 2); d["TailLen"] = ReadNumberOrDefault(NumWTL, 50); d["FontSize"] = ReadNumberOrDefault(NumWFS, 20);
                    StoreDefFont(d, AnnFontWater, "def_font_ann_water"); d["Bold"] = AnnBoldWater;
                    d["TextColor"] = CarWText.GetColor(); d["TextBg"] = CarWTextBg.GetColor(); d["TextBdr"] = CarWTextBdr.GetColor(); d["Fill"] = CarWFill.GetColor(); break;
                // The three dimension types share one set of controls, so one save gives them all
                // the same values.
                case "线性标注": case "角度标注": case "面积标注":
                    d["LineWidth"] = ReadNumberOrDefault(NumDimLW, 2); d["TailWidth"] = ReadNumberOrDefault(NumDimELW, 2); d["ArrSize"] = ReadNumberOrDefault(NumDimAS, 10); d["ArrRatio"] = ReadNumberOrDefault(NumDimAR, 4);
                    d["StartStyle"] = DimStartStyle; d["EndStyle"] = DimEndStyle; d["TBWidth"] = ReadNumberOrDefault(NumDimTBW, 0); d["TextDist"] = ReadNumberOrDefault(NumDimTD, 5);
                    d["FontSize"] = ReadNumberOrDefault(NumDimFS, 20); StoreDefFont(d, DimFont, "def_font_dim"); d["Bold"] = DimBold;
                    d["TextColor"] = CarDimText.GetColor(); d["TextBg"] = CarDimBg.GetColor(); d["TextBdr"] = CarDimBorder.GetColor();
                    d["LineClr"] = CarDimLine.GetColor(); d["ExtClr"] = CarDimExt.GetColor(); break;
                // Stores its font under def_font_dim, the same memory key as dimensions, so the
                // two share a remembered default face.
                case "折线测量":
                    d["LineWidth"] = ReadNumberOrDefault(NumPlmLW, 2); d["FontSize"] = ReadNumberOrDefault(NumPlmFS, 20);
                    StoreDefFont(d, PlmFont, "def_font_dim"); d["Bold"] = PlmBold;
                    d["LineClr"] = CarPlmLine.GetColor();
                    d["TextColor"] = CarPlmText.GetColor(); d["TextBg"] = CarPlmBg.GetColor(); d["TextBdr"] = CarPlmBorder.GetColor(); break;
                // Sign, date visibility, form and date placement come from the StampXxxDefault
                // helpers; the font falls back to DefFontHeavy instead of DefFontName.
                case "图章":
                    d["Sign"] = StampSignDefault(); d["ShowDate"] = StampShowDateDefault(); d["ShowSign"] = StampShowSignDefault(); d["StampForm"] = StampFormDefault(); d["DatePlacement"] = StampDatePlacementDefault();
                    d["LineWidth"] = ReadNumberOrDefault(NumStampLW, 2); d["FontSize"] = ReadNumberOrDefault(NumStampFS, 40); d["StampW"] = ReadNumberOrDefault(NumStampW, 220); d["Angle"] = ReadNumberOrDefault(NumStampAngle, 45);
                    StoreDefFont(d, StampFont, "def_font_stamp", DefFontHeavy); d["Bold"] = StampBold;
                    d["InkClr"] = CarStampInk.GetColor(); d["BackClr"] = CarStampBack.GetColor(); break;
                case "符号":
                    d["SymbolKey"] = SymbolKeySel; d["SymSize"] = ReadNumberOrDefault(NumSymSize, 100); d["SymClr"] = CarSymClr.GetColor(); break;
                case "点数标记":
                    // Flip is false when ChkTallyFlip is null or unchecked.
                    d["LineWidth"] = ReadNumberOrDefault(NumTallyLW, 2); d["FontSize"] = ReadNumberOrDefault(NumTallyFS, 20); d["Flip"] = ChkTallyFlip?.IsChecked == true;
                    StoreDefFont(d, TallyFont, "def_font_tally", DefFontHeavy); d["Bold"] = TallyBold;
                    d["InkClr"] = CarTallyInk.GetColor(); d["FillClr"] = CarTallyFill.GetColor(); break;
                case "文本":
                    d["FontSize"] = ReadNumberOrDefault(NumTextFS, 20); StoreDefFont(d, TextFont, "def_font_text"); d["Bold"] = TextBold; d["BorderWidth"] = ReadNumberOrDefault(NumTextBW, 0);
                    d["TextAngle"] = ReadNumberOrDefault(NumTextAngle, 0); d["TextShape"] = TextShapeSel;
                    d["TextColor"] = CarTxtClr.GetColor(); d["Bg"] = CarTxtBg.GetColor(); d["BdrColor"] = CarTxtBdr.GetColor(); break;
                case "线段":
                    d["LineWidth"] = ReadNumberOrDefault(NumLW, 2); d["ArrSize"] = ReadNumberOrDefault(NumLineES, 15); d["ArrRatio"] = ReadNumberOrDefault(NumLineAR, 4);
                    // Start and end styles are left untouched for the "云线" stroke kind, so values
                    // saved under another stroke kind survive while "云线" is active.
                    if (ShapeStrokeKind != "云线") {
                        d["StartStyle"] = LineStartStyle;
                        d["EndStyle"] = LineEndStyle;
                    }
                    d["LineClr"] = CarLine.GetColor(); d["StrokeKind"] = ShapeStrokeKind; break;
                case "线条":
                    d["FreehandLW"] = ReadNumberOrDefault(NumFreehandDrawLW, 2); d["FreehandClr"] = CarFreehandDraw.GetColor();
                    // FreehandSmooth is written only when the checkbox exists; otherwise the value
                    // already stored stays.
                    if (ChkFreehandSmooth != null) d["FreehandSmooth"] = ChkFreehandSmooth.IsChecked == true;
                    d["StrokeKind"] = ShapeStrokeKind; break;
                case "折线":
                    d["PolylineLW"] = ReadNumberOrDefault(NumPolylineDrawLW, 2); d["PolylineClr"] = CarPolylineDraw.GetColor(); d["StrokeKind"] = ShapeStrokeKind; break;
                case "多边形":
                    // Width is clamped to at least 0.1. Sides are rounded, then clamped to at
                    // least 3, so an entry of 2.4 stores 3 and 7.6 stores 8; the count is stored
                    // as a double.
                    d["PolyLW"] = Math.Max(0.1, ReadNumberOrDefault(NumPolyDrawLW, 2)); d["PolySides"] = Math.Max(3, Math.Round(ReadNumberOrDefault(NumPolyDrawSides, 6))); d["PolyRot"] = ReadNumberOrDefault(NumPolyDrawRotation, 0);
                    d["PolyLineClr"] = CarPolyDrawLine.GetColor(); d["PolyFillClr"] = CarPolyDrawFill.GetColor(); d["StrokeKind"] = ShapeStrokeKind; break;
                // Rectangle and circle callout boxes and the ellipse share the generic shape
                // stroke and fill controls.
                case CalloutBoxRect: case CalloutBoxCircle: case "椭圆":
                    d["LineWidth"] = ReadNumberOrDefault(NumShDrawW, 2); d["LineClr"] = CarShDrawLine.GetColor(); d["Fill"] = CarShDrawFill.GetColor(); d["StrokeKind"] = ShapeStrokeKind; break;
                case "高亮文本":
                    d["Fill"] = CarHlFill.GetColor(); break;
                case "拭除":
                    // The erase shape is stored by name through EraseShapes.NameOf; the other
                    // erase settings come from fields, not from controls.
                    d["EraseStyle"] = _eraseStyle; d["EraseShape"] = EraseShapes.NameOf(_eraseShape);
                    d["EraseCover"] = _eraseCover; d["EraseOpacity"] = _eraseOpacity; d["EraseBlock"] = _eraseBlock; break;
            }
            // 出厂扫描只读初值，绝不把面板快照重写回记忆。
            if (!_collectingFactoryDefaults) ScheduleSaveActiveStyles();
        }

        /// <summary>
        /// Builds a fresh array on every call. Entries can be null when the controls do not exist
        /// yet, so every consumer skips null items. Order matters: AnnShape returns the first
        /// checked entry.
        /// </summary>
        private RadioButton[] AnnShapeRadios {
            get { return new[] { RbAnnCallout, RbAnnDim, RbAnnAngle, RbAnnArea, RbAnnPolyMeasure, RbAnnStamp, RbAnnSymbol, RbAnnText, RbAnnTally, RbAnnHighlight }; }
        }

        /// <summary>
        /// Line-group and water-group shapes are the callout variants, which SelectAnnShape routes
        /// to the callout tile and the leader and box combos.
        /// </summary>
        private static bool IsCalloutShape(string t) { return IsLineGroup(t) || IsWaterGroup(t); }

        /// <summary>
        /// Falls back to the line leader when the combo is absent or has no selected item.
        /// </summary>
        private string CalloutLeader {
            get {
                var item = CmbCalloutLeader?.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? CalloutLeaderLine;
            }
        }

        /// <summary>
        /// Falls back to the circle box when nothing usable is selected.
        /// </summary>
        private string CalloutBox {
            get {
                var item = CmbCalloutBox?.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? CalloutBoxCircle;
            }
        }

        /// <summary>
        /// Combines leader and box into a concrete shape name. Only the rectangle is tested on the
        /// water branch, so water with CalloutBoxHLine yields "圆形(水滴)", the same as water with a
        /// circle. A line leader with CalloutBoxHLine yields "横线文本".
        /// </summary>
        private string CalloutConcreteShape() {
            if (CalloutLeader == CalloutLeaderWater)
                return CalloutBox == CalloutBoxRect ? "矩形(水滴)" : "圆形(水滴)";
            if (CalloutBox == CalloutBoxRect) return "矩形(线)";
            if (CalloutBox == CalloutBoxHLine) return "横线文本";
            return "圆形(线)";
        }

        /// <summary>
        /// Number mode is the default: it is false only when RbCalloutText exists and is checked.
        /// </summary>
        private bool CalloutNumberMode {
            get { return RbCalloutText == null || RbCalloutText.IsChecked != true; }
        }

        /// <summary>
        /// Inverse of CalloutConcreteShape: splits a concrete shape into leader and box and selects
        /// both. Non-callout shapes, or a missing combo, leave the panel unchanged.
        /// </summary>
        private void SelectCalloutChoice(string concreteShape) {
            if (CmbCalloutLeader == null || CmbCalloutBox == null) return;
            if (!IsCalloutShape(concreteShape)) return;
            string leader = IsWaterGroup(concreteShape) ? CalloutLeaderWater : CalloutLeaderLine;
            // Any callout shape that is neither a rectangle nor "横线文本" maps to the circle box; for
            // example "圆形(水滴)" gives the water leader with the circle box.
            string box = concreteShape == "矩形(线)" || concreteShape == "矩形(水滴)" ? CalloutBoxRect
                : concreteShape == "横线文本" ? CalloutBoxHLine : CalloutBoxCircle;
            SetCalloutItem(CmbCalloutLeader, leader, true);
            SetCalloutItem(CmbCalloutBox, box, true);
            // Restores the previous flag value rather than false, so a caller that had already
            // raised _supProp keeps it raised after this returns.
            bool prev = _supProp;
            _supProp = true;
            try {
                SelectCombo(CmbCalloutLeader, leader);
                SelectCombo(CmbCalloutBox, box);
            } finally {
                _supProp = prev;
            }
        }

        /// <summary>
        /// Gives the code kept in settings, which LoadCalloutMemory reads back; any leader other
        /// than the water leader is stored as "line".
        /// </summary>
        private static string CalloutLeaderCodeOf(string leader) { return leader == CalloutLeaderWater ? "water" : "line"; }

        /// <summary>
        /// Unrecognised boxes are stored as "circle", which matches the circle fallback used on
        /// load.
        /// </summary>
        private static string CalloutBoxCodeOf(string box) {
            if (box == CalloutBoxRect) return "rect";
            if (box == CalloutBoxHLine) return "shelf";
            return "circle";
        }

        /// <summary>
        /// Writes the current leader, box and content mode to settings as codes, passing the
        /// writer's WriteCalloutEntries callback to AppSettings.Mutate.
        /// </summary>
        private void SaveCalloutMemory() {
            var writer = new CalloutDictWriter {
                leader = CalloutLeaderCodeOf(CalloutLeader),
                box = CalloutBoxCodeOf(CalloutBox),
                content = CalloutNumberMode ? "number" : "text"
            };
            string error;
            AppSettings.Mutate(writer.WriteCalloutEntries, out error);
        }

        /// <summary>
        /// Restores the saved callout choices while _supProp is raised. Missing or unknown values
        /// give the defaults: line leader, circle box and number content.
        /// </summary>
        private void LoadCalloutMemory() {
            var settings = AppSettings.Load();
            bool prev = _supProp;
            _supProp = true;
            try {
                bool water = AppSettings.Get(settings, "callout_leader", null) == "water";
                SelectCombo(CmbCalloutLeader, water ? CalloutLeaderWater : CalloutLeaderLine);
                string savedBox = AppSettings.Get(settings, "callout_box", null);
                string box = savedBox == "rect" ? CalloutBoxRect : savedBox == "shelf" ? CalloutBoxHLine : CalloutBoxCircle;
                // The water leader has no horizontal-line form, so a saved "shelf" box together
                // with "water" becomes the circle box, which is the shape CalloutConcreteShape
                // would produce anyway.
                if (water && box == CalloutBoxHLine) box = CalloutBoxCircle;
                SelectCombo(CmbCalloutBox, box);
                // Only the value "text" selects text mode; a missing value checks the number
                // radio.
                if (RbCalloutText != null && RbCalloutNumber != null)
                    (AppSettings.Get(settings, "callout_content", null) != "text" ? RbCalloutNumber : RbCalloutText).IsChecked = true;
            } finally {
                _supProp = prev;
            }
        }

        /// <summary>
        /// Number for the next callout: counts the non-text smart annotations on every other page
        /// in _pages, adds those on the live canvas, then adds one. The current page is counted
        /// from the canvas, not from _pages, and the preview visual is left out so an annotation in
        /// progress does not count itself. Example: 3 on other pages, plus 2 placed on the canvas
        /// and a preview, gives 6.
        /// </summary>
        private int NextCalloutNumber() {
            int onOtherPages = _pages.Where(kv => kv.Key != _currentPage)
                .SelectMany(DelegateCache.Instance.SelectSmartAnnotations)
                .Count(DelegateCache.Instance.IsNotTextShape);
            int onCanvas = MainCanvas.Visuals.OfType<SmartAnnotationVisual>()
                .Count(v => !v.ShapeType.StartsWith("文本") && !ReferenceEquals(v, _previewVisual));
            return onOtherPages + onCanvas + 1;
        }

        /// <summary>
        /// Takes the first checked radio in AnnShapeRadios order. A radio whose Tag is not a string
        /// counts as the callout tile, and the tile resolves to the concrete shape from the combos;
        /// with nothing checked the callout shape is returned too.
        /// </summary>
        private string AnnShape {
            get {
                var radios = AnnShapeRadios;
                if (radios != null) {
                    foreach (var rb in radios) {
                        if (rb == null || rb.IsChecked != true) continue;
                        string tag = rb.Tag as string ?? CalloutTileTag;
                        return tag == CalloutTileTag ? CalloutConcreteShape() : tag;
                    }
                }
                return CalloutConcreteShape();
            }
        }

        /// <summary>
        /// Checks the radio for a shape name. Callout shapes check the tile tagged CalloutTileTag
        /// and then set the leader and box combos; other names check the radio whose Tag equals the
        /// name. An unknown name changes nothing.
        /// </summary>
        private void SelectAnnShape(string shape) {
            if (string.IsNullOrEmpty(shape)) return;
            var radios = AnnShapeRadios;
            if (radios == null) return;
            if (IsCalloutShape(shape)) {
                foreach (var rb in radios) {
                    if (rb != null && rb.Tag as string == CalloutTileTag) {
                        // Clears the others first, since AnnShape would return an earlier radio if
                        // two were checked.
                        EnforceAnnShapeExclusive(rb);
                        rb.IsChecked = true;
                        break;
                    }
                }
                SelectCalloutChoice(shape);
                return;
            }
            foreach (var rb in radios) {
                if (rb != null && rb.Tag as string == shape) {
                    EnforceAnnShapeExclusive(rb);
                    rb.IsChecked = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Unchecks every radio in the set except the winner; the winner itself is not checked
        /// here.
        /// </summary>
        private void EnforceAnnShapeExclusive(RadioButton winner) {
            if (winner == null) return;
            var radios = AnnShapeRadios;
            if (radios == null) return;
            foreach (var rb in radios)
                if (rb != null && rb != winner) rb.IsChecked = false;
        }

        private RadioButton[] SymbolRadios {
            get { return new[] { RbSymCheck, RbSymCross, RbSymQuestion, RbSymExclaim }; }
        }

        /// <summary>
        /// Checks the symbol radio whose Tag equals glyph; a null, empty or unmatched glyph leaves
        /// the selection as it is. Unlike SelectAnnShape, this does not uncheck the other radios.
        /// </summary>
        private void SelectSymbolGlyph(string glyph) {
            if (string.IsNullOrEmpty(glyph)) return;
            var radios = SymbolRadios;
            if (radios == null) return;
            foreach (var rb in radios) {
                if (rb != null && rb.Tag as string == glyph) {
                    rb.IsChecked = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Falls back to "实心圆点" when no item is selected; the style getters below do the same with
        /// their own defaults.
        /// </summary>
        private string AnnEndStyle {
            get {
                var item = CmbAnnEnd.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? "实心圆点";
            }
        }

        /// <summary>
        /// Line start defaults to "无", while line end and both dimension ends default to "实心箭头".
        /// </summary>
        private string LineStartStyle {
            get {
                var item = CmbLineStart.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? "无";
            }
        }

        private string LineEndStyle {
            get {
                var item = CmbLineEnd.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? "实心箭头";
            }
        }

        private string DimStartStyle {
            get {
                var item = CmbDimStart.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? "实心箭头";
            }
        }

        private string DimEndStyle {
            get {
                var item = CmbDimEnd.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? "实心箭头";
            }
        }

        /// <summary>
        /// Profile default face: Segoe UI in English, "仿宋" otherwise. DefFontHeavy uses "黑体"
        /// instead and backs the stamp and tally fonts.
        /// </summary>
        private static string DefFontName { get { return Localizer.IsEnglish ? "Segoe UI" : "仿宋"; } }

        private static string DefFontHeavy { get { return Localizer.IsEnglish ? "Segoe UI" : "黑体"; } }

        /// <summary>
        /// Returns the remembered font for a memory key, or profileDefault when the key is absent
        /// or blank.
        /// </summary>
        private string DefFontOf(string key, string profileDefault) {
            string font;
            if (!_defFontMem.TryGetValue(key, out font) || string.IsNullOrWhiteSpace(font)) return profileDefault;
            return font;
        }

        /// <summary>
        /// Adds the six font keys from settings to _defFontMem, trimmed; blank or missing values
        /// are skipped and left to fall back. It does not clear the map, so ApplyDefFontMemory
        /// clears it first to drop a key that was removed from settings.
        /// </summary>
        private void LoadDefFontMemory() {
            var settings = AppSettings.Load();
            foreach (var key in new[] { "def_font_ann", "def_font_ann_water", "def_font_text", "def_font_dim", "def_font_stamp", "def_font_tally" }) {
                string font = AppSettings.Get(settings, key, null);
                if (!string.IsNullOrWhiteSpace(font)) _defFontMem[key] = font.Trim();
            }
        }

        /// <summary>
        /// Reloads the remembered fonts and selects them in each font combo. _bootDefFont stays
        /// raised during these selections, so PersistDefFontChoice returns without writing back the
        /// values just loaded. The polyline measurement combo reads the dimension key.
        /// </summary>
        private void ApplyDefFontMemory() {
            _defFontMem.Clear();
            LoadDefFontMemory();
            _bootDefFont = true;
            try {
                SelectCombo(CmbAnnFont, DefFontOf("def_font_ann", DefFontName));
                SelectCombo(CmbAnnFontWater, DefFontOf("def_font_ann_water", DefFontName));
                SelectCombo(CmbTextFont, DefFontOf("def_font_text", DefFontName));
                SelectCombo(CmbDimFont, DefFontOf("def_font_dim", DefFontName));
                SelectCombo(CmbPlmFont, DefFontOf("def_font_dim", DefFontName));
                SelectCombo(CmbStampFont, DefFontOf("def_font_stamp", DefFontHeavy));
                SelectCombo(CmbTallyFont, DefFontOf("def_font_tally", DefFontHeavy));
            } finally {
                _bootDefFont = false;
            }
        }

        /// <summary>
        /// Saves a font combo change as the remembered default for its memory key. It returns
        /// without saving for senders with no key, CmbPlmFont among them, and for changes made
        /// while _bootDefFont is raised.
        /// </summary>
        private void PersistDefFontChoice(object sender) {
            var choice = new DefFontChoice();
            choice.key = sender == CmbAnnFont ? "def_font_ann"
                : sender == CmbAnnFontWater ? "def_font_ann_water"
                : sender == CmbTextFont ? "def_font_text"
                : sender == CmbDimFont ? "def_font_dim"
                : sender == CmbStampFont ? "def_font_stamp"
                : sender == CmbTallyFont ? "def_font_tally"
                : null;
            if (choice.key == null || _bootDefFont) return;
            var item = (sender as ComboBox)?.SelectedItem as ComboBoxItem;
            choice.ChineseText = Localizer.Zh(item?.Content?.ToString());
            // Blank captions are not stored.
            if (string.IsNullOrWhiteSpace(choice.ChineseText)) return;
            string current;
            // An unchanged face, compared ordinally, skips the call to AppSettings.Mutate.
            if (_defFontMem.TryGetValue(choice.key, out current) && string.Equals(current, choice.ChineseText, StringComparison.Ordinal)) return;
            // Memory is updated before the settings write, so DefFontOf returns the new face
            // whatever error Mutate reports.
            _defFontMem[choice.key] = choice.ChineseText;
            string error;
            AppSettings.Mutate(choice.WriteEntry, out error);
        }

        /// <summary>
        /// Font getters try the combo selection first, then the remembered default, then the
        /// profile default.
        /// </summary>
        private string AnnFont {
            get {
                var item = CmbAnnFont?.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? DefFontOf("def_font_ann", DefFontName);
            }
        }

        private string AnnFontWater {
            get {
                var item = CmbAnnFontWater?.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? DefFontOf("def_font_ann_water", DefFontName);
            }
        }

        private string TextFont {
            get {
                var item = CmbTextFont?.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? DefFontOf("def_font_text", DefFontName);
            }
        }

        /// <summary>
        /// Uses IsNullOrEmpty rather than ??, so an empty caption also falls back to the rectangle
        /// shape.
        /// </summary>
        private string TextShapeSel {
            get {
                var item = CmbTextShape?.SelectedItem as ComboBoxItem;
                string shape = Localizer.Zh(item?.Content?.ToString());
                return string.IsNullOrEmpty(shape) ? CalloutBoxRect : shape;
            }
        }

        private string DimFont {
            get {
                var item = CmbDimFont?.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? DefFontOf("def_font_dim", DefFontName);
            }
        }

        /// <summary>
        /// Bold flags are false when the toggle button is absent.
        /// </summary>
        private bool AnnBold { get { return BtnAnnBold?.IsChecked == true; } }

        private bool AnnBoldWater { get { return BtnAnnBoldWater?.IsChecked == true; } }

        private bool TextBold { get { return BtnTextBold?.IsChecked == true; } }

        private bool DimBold { get { return BtnDimBold?.IsChecked == true; } }

        /// <summary>
        /// Falls back to the dimension memory key, as ApplyDefFontMemory does for this combo.
        /// </summary>
        private string PlmFont {
            get {
                var item = CmbPlmFont?.SelectedItem as ComboBoxItem;
                return Localizer.Zh(item?.Content.ToString()) ?? DefFontOf("def_font_dim", DefFontName);
            }
        }

        private bool PlmBold { get { return BtnPlmBold?.IsChecked == true; } }
    }
}
