/*
 * Lets the user create and edit stamp annotations through a dialog, and pushes the property
 * panel's values onto annotations or into per-type defaults. MakeStampFromDialog shows a faded
 * preview while the dialog is open, then builds a new StampVisual. EditStampFromDialog writes the
 * dialog's answers back, records undo state and rebuilds or removes seam copies. Both use
 * PaveStampInkRows, which copies a newly picked preset's ink colours into the panel swatches while
 * _supProp is set, so Prop_Changed ignores those swatch updates. Prop_Changed either saves
 * defaults for CurrentDefType or applies ApplyPropsToVisual to each unlocked selected visual.
 * UpdateAnnSubPanel shows only the sub-panels that fit the current AnnShape.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace TelraNia
{
    public partial class MainWindow
    {
        private void CmbDimCap_Changed(object s, SelectionChangedEventArgs e)
        {
            // Visibility is refreshed before Prop_Changed, so the panel already matches the chosen
            // cap when values are saved or applied.
            UpdateDimCapVisibility();
            Prop_Changed(s, e);
        }

        private void SymGlyph_Changed(object s, RoutedEventArgs e)
        {
            // Returns while another update holds _supProp, or before the window is loaded, so
            // programmatic swatch changes do not loop back into this handler.
            if (_supProp || !IsLoaded) return;
            bool wasSup = _supProp;
            _supProp = true;
            // Sets the symbol colour swatch to the picked glyph's own ink while suppressed, so the
            // swatch change is not applied separately; the single Prop_Changed below then applies
            // glyph and colour together.
            try { CarSymClr.SetColor(SymbolVisual.SymbolInk(SymbolKeySel)); }
            finally { _supProp = wasSup; }
            Prop_Changed(s, null);
        }

        /// <summary>新建图章：弹出对话框输入，可先在画布上显示预览</summary>
        private StampVisual MakeStampFromDialog(Point? previewPt)
        {
            // A fixed style name that stands for "no preset before"; any preset picked in the
            // dialog that differs from it recolours the ink swatches.
            string beforeStyle = "自定义";
            // A loaded PDF that reports zero pages still counts as 1, so the seam checks below
            // treat it as single-page; with no PDF loaded the count is also 1.
            int totalPages = (_pdfManager != null && _pdfManager.IsLoaded) ? Math.Max(1, _pdfManager.GetPageCount()) : 1;

            StampVisual preview = null;
            if (previewPt != null)
            {
                // The preview takes the current panel values plus the stamp defaults, is drawn
                // with a faded main colour, and has its centre clamped from the click point so it
                // stays placeable.
                preview = new StampVisual();
                ApplyPropsToVisual(preview);
                preview.TextContent = Localizer.T("审核通过");
                preview.StampForm = StampFormDefault();
                preview.DateText = StampVisual.Today();
                preview.SignText = StampSignDefault();
                preview.ShowDate = StampShowDateDefault();
                preview.ShowSign = StampShowSignDefault();
                preview.DatePlacement = StampDatePlacementDefault();
                preview.MainColor = Faded(preview.MainColor);
                preview.Center = ClampMarkCenter(preview, previewPt.Value);
                preview.Render();
                MainCanvas.AddVisual(preview);
            }
            StampDialog dlg;
            try
            {
                // The dialog is modal; the preview stays on the canvas only for as long as the
                // dialog is open.
                dlg = StampDialog.Ask(this, "", StampVisual.Today(), StampSignDefault(), "新建图章",
                    false, null, "", false, null, "", false,
                    0, totalPages, _currentPage + 1, totalPages > 1, false, StampShowDateDefault(), StampShowSignDefault(), StampDatePlacementDefault(), StampFormDefault());
            }
            finally
            {
                // Removal sits in finally, so the preview leaves the canvas even if the dialog
                // throws.
                if (preview != null) MainCanvas.RemoveVisual(preview);
            }
            // A null dialog result means the user cancelled, and no stamp is made.
            if (dlg == null) return null;
            var sv = new StampVisual();
            // Runs before ApplyPropsToVisual, so a picked preset's ink and pad colours are already
            // in the swatches that ApplyPropsToVisual reads.
            PaveStampInkRows(beforeStyle, dlg.PresetSource);
            ApplyPropsToVisual(sv);
            sv.TextContent = dlg.TextContent;
            sv.StampForm = dlg.StampForm;
            // An empty or blank date from the dialog falls back to today's date.
            sv.DateText = string.IsNullOrWhiteSpace(dlg.DateText) ? StampVisual.Today() : dlg.DateText;
            sv.SignText = dlg.SignText;
            sv.ShowDate = dlg.ShowDate;
            sv.ShowSign = dlg.ShowSign;
            sv.DatePlacement = dlg.DatePlacement;
            // Image signature and image stamp are switched on only when the dialog also returned
            // an image, so a flag without a picture keeps text rendering.
            sv.UseImageSign = dlg.UseImageSign && dlg.SignImage != null;
            sv.SignImage = dlg.SignImage;
            sv.SignImagePath = dlg.SignImagePath ?? "";
            sv.UseImageStamp = dlg.UseImageStamp && dlg.StampImage != null;
            sv.StampImage = dlg.StampImage;
            sv.StampImagePath = dlg.StampImagePath ?? "";
            // Seam stamping is kept only for documents with more than one page.
            sv.SeamEnabled = dlg.SeamEnabled && totalPages > 1;
            sv.SeamEndPage = dlg.SeamEndPage;
            // Each new stamp gets fresh SeamId and StampId values, so its seam copies and identity
            // never collide with another stamp.
            sv.SeamId = Guid.NewGuid();
            sv.StampId = Guid.NewGuid();
            // Target pages are kept in a field, where other code can read them after the stamp is
            // returned.
            _stampTargetPages = dlg.ResolveTargetPages();

            // 更新图章默认属性
            if (_defs.TryGetValue(DefKey("图章"), out var d))
            {
                // Writes the dialog's sign text and layout choices into the stamp defaults entry
                // when one exists; with no entry nothing is stored.
                d["Sign"] = dlg.SignText;
                d["ShowDate"] = dlg.ShowDate;
                d["ShowSign"] = dlg.ShowSign;
                d["StampForm"] = dlg.StampForm;
                d["DatePlacement"] = dlg.DatePlacement;
            }
            return sv;
        }

        /// <summary>编辑已有图章</summary>
        private void EditStampFromDialog(StampVisual sv)
        {
            // The style derived from the current text is what a preset must differ from before
            // colours are replaced.
            string beforeStyle = StampVisual.StyleOf(sv.TextContent);
            // Same page count rule as for a new stamp: a missing PDF or zero pages counts as 1.
            int totalPages = (_pdfManager != null && _pdfManager.IsLoaded) ? Math.Max(1, _pdfManager.GetPageCount()) : 1;
            bool wasSeam = sv.SeamEnabled;
            // True only when there is a later page and the stamp crosses the canvas edge; for
            // example with 5 pages and _currentPage 4 (the last, zero-based) it is false.
            bool intersects = totalPages > 1 && _currentPage < totalPages - 1 && StampCrossesPageEdge(sv, MainCanvas.ActualWidth, MainCanvas.ActualHeight);
            var dlg = StampDialog.Ask(this,
                sv.TextContent,
                sv.DateText,
                sv.SignText,
                "修改图章",
                sv.UseImageSign,
                sv.SignImage,
                sv.SignImagePath,
                sv.UseImageStamp,
                sv.StampImage,
                sv.StampImagePath,
                sv.SeamEnabled,
                sv.SeamEndPage,
                totalPages,
                _currentPage + 1,
                false,
                intersects,
                sv.ShowDate,
                sv.ShowSign,
                sv.DatePlacement,
                sv.EffectiveForm());
            // Cancel leaves the stamp untouched.
            if (dlg == null) return;
            // PresetSource is null when no preset was picked.
            string presetPick = dlg.PresetSource;
            // When text, date, sign, form, show flags, images, seam settings and placement all
            // match and no different preset was chosen, the method returns before any undo entry
            // or dirty mark is made.
            if (dlg.TextContent == sv.TextContent && dlg.DateText == sv.DateText && dlg.SignText == sv.SignText
                && !StampSignChanged(sv, dlg) && dlg.StampForm == sv.EffectiveForm()
                && dlg.ShowDate == sv.ShowDate && dlg.ShowSign == sv.ShowSign
                && (presetPick == null || presetPick == beforeStyle)) return;

            // Closes any pending property edit first, so this dialog edit becomes its own undo
            // step.
            CommitPendingPropUndo();
            // Snapshots the stamp before any field is changed; the snapshot is what undo restores.
            RegisterPropBefore(sv);
            // Updates the panel swatches only; the stamp's own colours are set further down.
            PaveStampInkRows(beforeStyle, presetPick);
            sv.TextContent = dlg.TextContent;
            sv.StampForm = dlg.StampForm;
            sv.DateText = dlg.DateText;
            sv.SignText = dlg.SignText;
            sv.ShowDate = dlg.ShowDate;
            sv.ShowSign = dlg.ShowSign;
            sv.DatePlacement = dlg.DatePlacement;
            sv.UseImageSign = dlg.UseImageSign && dlg.SignImage != null;
            sv.SignImage = dlg.SignImage;
            sv.SignImagePath = dlg.SignImagePath ?? "";
            sv.UseImageStamp = dlg.UseImageStamp && dlg.StampImage != null;
            sv.StampImage = dlg.StampImage;
            sv.StampImagePath = dlg.StampImagePath ?? "";
            sv.SeamEnabled = dlg.SeamEnabled && totalPages > 1;
            sv.SeamEndPage = dlg.SeamEndPage;
            // A stamp that had no seam id gets one the first time seam stamping is turned on; an
            // existing id is kept so its copies stay linked.
            if (sv.SeamEnabled && sv.SeamId == Guid.Empty)
                sv.SeamId = Guid.NewGuid();
            if (sv.StampId == Guid.Empty)
                sv.StampId = Guid.NewGuid();

            // 选中新预设时，套用预设的墨色与印泥色
            if (presetPick != null && presetPick != beforeStyle)
            {
                // The colours go straight onto the stamp here because ApplyPropsToVisual is not
                // called on edit; the fill is derived from the ink through BackOf.
                var cc = StampVisual.PresetInk(presetPick);
                sv.MainColor = cc;
                sv.FillColor = StampVisual.BackOf(cc);
            }

            // The stamp is redrawn before seam copies are rebuilt, so the copies are made from the
            // new appearance.
            sv.Render();
            if (sv.SeamEnabled)
                RebuildSeamCopies(sv);
            else if (wasSeam)
                RemoveSeamCopies(sv.SeamId);
            MarkDirty();
            // The id is captured in a local, so both actions below use this edit's seam id even if
            // sv.SeamId changes later.
            Guid seamId = sv.SeamId;
            // Attaches two actions to the pending property entry: the first restores the captured
            // seam id and rebuilds the copies, or removes them while keeping sv itself; the second
            // rebuilds or removes the copies without that keep argument.
            RegisterPropExtra(
                () => {
                    sv.SeamId = seamId;
                    if (sv.SeamEnabled) RebuildSeamCopies(sv);
                    else RemoveSeamCopies(seamId, keep: sv);
                    MarkDirty();
                },
                () => {
                    if (sv.SeamEnabled) RebuildSeamCopies(sv);
                    else RemoveSeamCopies(seamId);
                    MarkDirty();
                });
            // Commits the entry so the before snapshot, the new values and the seam actions form
            // one undo step.
            CommitPendingPropUndo();

            // The panel is refilled only when the edited stamp is still selected, so it shows the
            // new values.
            if (_selection.Contains(sv)) FillPanel(sv);
        }

        /// <summary>
        /// Reports true when anything other than text, date, sign text, form and show flags
        /// differs: date placement, stamp image, seam state, seam end page, or image signature.
        /// </summary>
        private static bool StampSignChanged(StampVisual sv, StampDialog dlg)
        {
            // Null placements count as empty strings, so null and "" compare equal.
            if (!string.Equals(sv.DatePlacement ?? "", dlg.DatePlacement ?? "", StringComparison.Ordinal))
                return true;
            if (StampImageChanged(sv, dlg)) return true;
            if (sv.SeamEnabled != dlg.SeamEnabled) return true;
            // The end page counts only while seam stamping is on, so a changed end page on a stamp
            // without a seam is ignored.
            if (sv.SeamEnabled && sv.SeamEndPage != dlg.SeamEndPage) return true;
            if (sv.UseImageSign != dlg.UseImageSign) return true;
            // When neither side uses an image signature, the signature image itself does not
            // matter.
            if (!sv.UseImageSign) return false;
            string a = sv.SignImagePath ?? "";
            string b = dlg.SignImagePath ?? "";
            // Paths decide when either side has one; only when both are empty is the image object
            // compared by reference, so the same picture reloaded from no path counts as changed.
            if (a.Length > 0 || b.Length > 0) return a != b;
            return !ReferenceEquals(sv.SignImage, dlg.SignImage);
        }

        /// <summary>
        /// Same rule as for the signature image: the use flag first, then the path, and object
        /// identity only when both paths are empty.
        /// </summary>
        private static bool StampImageChanged(StampVisual sv, StampDialog dlg)
        {
            if (sv.UseImageStamp != dlg.UseImageStamp) return true;
            if (!sv.UseImageStamp) return false;
            string a = sv.StampImagePath ?? "";
            string b = dlg.StampImagePath ?? "";
            if (a.Length > 0 || b.Length > 0) return a != b;
            return !ReferenceEquals(sv.StampImage, dlg.StampImage);
        }

        /// <summary>选了新的预设时，把墨色 / 印泥色两个色块同步为该预设的颜色。
        /// 预设没变（没选到新预设）时不改色。</summary>
        private void PaveStampInkRows(string styleBefore, string preset)
        {
            // A null or empty preset means nothing was picked, and the swatches keep their
            // colours.
            if (string.IsNullOrEmpty(preset)) return;                                     // 没选到预设
            if (preset == styleBefore)
            {
                return;
            }
            // The swatches can be null before the window is built; then nothing is changed.
            if (CarStampInk == null || CarStampBack == null) return;

            var c = StampVisual.PresetInk(preset);
            // The previous flag value is restored in finally, so an outer suppression stays in
            // force and an exception cannot leave the flag set.
            bool wasSup = _supProp;
            _supProp = true;
            try { CarStampInk.SetColor(c); CarStampBack.SetColor(StampVisual.BackOf(c)); }
            finally { _supProp = wasSup; }
        }

        private void UpdateAnnSubPanel()
        {
            // Without the line panel the layout is not built yet, and nothing is toggled.
            if (PanelLineAnn == null) return;

            bool textVis = AnnShape == "文本";
            // Contains matches every shape name holding the water-drop word, so the circle and
            // rectangle variants both show the water panel.
            bool waterVis = AnnShape.Contains("水滴");
            bool isDim = AnnShape == "线性标注";
            bool isAng = AnnShape == "角度标注";
            bool isArea = AnnShape == "面积标注";
            bool isDimLike = isDim || isAng || isArea;
            bool stampVis = AnnShape == "图章";
            bool symbolVis = AnnShape == "符号";
            bool tallyVis = AnnShape == "点数标记";
            bool highlightVis = AnnShape == "高亮文本";
            bool polyMeasureVis = AnnShape == "折线测量";
            // Stamp, symbol and tally share one group that hides the line panel.
            bool iconDotsLikeVis = stampVis || symbolVis || tallyVis;

            // 线段面板 vs 水滴面板 vs 文本面板 vs 标注面板 vs 图章 vs 圆形点数面板
            PanelLineAnn.Visibility   = (!waterVis && !isDimLike && !iconDotsLikeVis && !textVis && !highlightVis && !polyMeasureVis) ? Visibility.Visible : Visibility.Collapsed;
            PanelWaterAnn.Visibility  = waterVis ? Visibility.Visible : Visibility.Collapsed;
            if (PanelCallout != null) PanelCallout.Visibility = IsCalloutShape(AnnShape) ? Visibility.Visible : Visibility.Collapsed;
            PanelDimAnn.Visibility    = isDimLike ? Visibility.Visible : Visibility.Collapsed;
            if (PanelTextAnn != null) PanelTextAnn.Visibility = textVis ? Visibility.Visible : Visibility.Collapsed;
            if (PanelTextHint != null) PanelTextHint.Visibility = textVis ? Visibility.Visible : Visibility.Collapsed;
            if (PanelStampAnn != null) PanelStampAnn.Visibility = stampVis ? Visibility.Visible : Visibility.Collapsed;
            if (PanelSymbolAnn != null) PanelSymbolAnn.Visibility = symbolVis ? Visibility.Visible : Visibility.Collapsed;
            if (PanelTallyAnn != null) PanelTallyAnn.Visibility = tallyVis ? Visibility.Visible : Visibility.Collapsed;
            if (PanelTallyHint != null) PanelTallyHint.Visibility = tallyVis ? Visibility.Visible : Visibility.Collapsed;
            if (PanelHighlightAnn != null) PanelHighlightAnn.Visibility = highlightVis ? Visibility.Visible : Visibility.Collapsed;
            if (PanelHighlightHint != null) PanelHighlightHint.Visibility = highlightVis ? Visibility.Visible : Visibility.Collapsed;
            if (PanelPolyMeasureAnn != null) PanelPolyMeasureAnn.Visibility = polyMeasureVis ? Visibility.Visible : Visibility.Collapsed;
            if (PanelPlmHint != null) PanelPlmHint.Visibility = polyMeasureVis ? Visibility.Visible : Visibility.Collapsed;
            // The scale and arrow blocks sit inside the shared dimension panel, so they are hidden
            // per kind rather than through a separate panel.
            if (PanelDimScaleBlock != null) PanelDimScaleBlock.Visibility = isAng ? Visibility.Collapsed : Visibility.Visible; // 角度标注不用比例
            if (PanelDimArrowBlock != null) PanelDimArrowBlock.Visibility = isArea ? Visibility.Collapsed : Visibility.Visible; // 面积标注无箭头
            if (PanelDimCapBlock != null) PanelDimCapBlock.Visibility = isArea ? Visibility.Collapsed : Visibility.Visible; // 面积标注无线帽
            // 文本边框、字体、各色依然保留在 PanelDimAnn 下面
            if (!isArea) UpdateDimCapVisibility();  // 非面积标注时按线帽选择刷新显示
            if (PanelDimScaleHint != null) PanelDimScaleHint.Visibility = isDim ? Visibility.Visible : Visibility.Collapsed;  // 线性标注特有：标出比例提示
            if (PanelAreaScaleHint != null) PanelAreaScaleHint.Visibility = isArea ? Visibility.Visible : Visibility.Collapsed;  // 面积标注特有：在同一面板上标出比例提示

            // 面积标注时，文本边框色块的标题改为"文本边框/周长横线"
            if (CarDimBorder != null) CarDimBorder.Label = Localizer.T(isArea ? "文本边框/周长横线" : "文本边框");
            // 标注测量值区块：角度标注显示角度，面积标注显示面积
            if (LblDimInfoHeader != null) LblDimInfoHeader.Text = Localizer.T(isAng ? "当前角度" : isArea ? "当前面积" : "当前尺寸");
            // 切换按钮的文字随标注类型变化
            if (BtnSwitchAuto != null) BtnSwitchAuto.Content = isAng ? "切换为角度显示" : isArea ? "切换为面积显示" : "切换为尺寸显示";

            // End-style visibility and colour labels are refreshed only for shapes outside the
            // water, dimension, stamp/symbol/tally, text and poly-measure groups, since those rows
            // live in the line panel.
            if (!waterVis && !isDimLike && !iconDotsLikeVis && !textVis && !polyMeasureVis)
            {
                UpdateAnnEndVisibility();
                UpdateLineAnnColorLabels();
            }

            // The snap hints are chosen by exact shape names, apart from the panel groups above.
            bool isCircle = AnnShape == "圆形(线)" || AnnShape == "矩形(线)";
            bool isWater = AnnShape == "圆形(水滴)" || AnnShape == "矩形(水滴)";
            bool isHLine = AnnShape == "横线文本";

            if (PanelSnapHintLine != null)
                PanelSnapHintLine.Visibility = isCircle ? Visibility.Visible : Visibility.Collapsed;
            if (PanelSnapHintWater != null)
                PanelSnapHintWater.Visibility = isWater ? Visibility.Visible : Visibility.Collapsed;
            if (PanelSnapHintHLine != null)
                PanelSnapHintHLine.Visibility = isHLine ? Visibility.Visible : Visibility.Collapsed;

            if (PanelStampHint != null)
                PanelStampHint.Visibility = stampVis ? Visibility.Visible : Visibility.Collapsed;
            if (PanelSymbolHint != null)
                PanelSymbolHint.Visibility = symbolVis ? Visibility.Visible : Visibility.Collapsed;

            // Runs on every call, whatever shape is active.
            UpdateTallyGroupRowState();
        }

        private void PropHint_Click(object sender, RoutedEventArgs e)
        {
            // The hint text comes from the button's Tag; a missing, non-string or blank tag shows
            // nothing.
            string t = (sender as Button)?.Tag as string;
            if (string.IsNullOrWhiteSpace(t)) return;
            HelpPane.Show(this, Localizer.T("操作提示"), t.Trim());
        }

        private void Prop_Changed(object s, RoutedEventArgs e)
        {
            // Runs before the guard, so the font warning is refreshed even while updates are
            // suppressed or before the window loads.
            RefreshFontWarnTip(s);
            if (_supProp || !IsLoaded) return;
            // With nothing selected, a panel change edits the defaults for the current tool
            // instead of any annotation.
            if (_selection.Count == 0)
            {
                // 无选中时保存为当前类型的默认属性
                string t = CurrentDefType();
                // A mode with no default type (CurrentDefType returns null) saves no panel
                // defaults, though the font choice below is still passed on.
                if (t != null) SaveDefsFromPanel(t);
                PersistDefFontChoice(s);
            }
            else
            {
                // Locked visuals are skipped; if every selected visual is locked, nothing is
                // applied or marked dirty.
                var sel = _selection.Where(v => !v.IsLocked).ToList();
                if (sel.Count == 0) return;
                // Before snapshots are taken for all visuals first, then values are applied, so
                // each snapshot holds the old state; PdfElementVisual items get no snapshot.
                foreach (var sv in sel)
                    if (!(sv is PdfElementVisual))
                        RegisterPropBefore(sv);
                foreach (var sv in sel) ApplyPropsToVisual(sv);
                MarkDirty();
            }
        }

        private string CurrentDefType()
        {
            // Maps the current tool mode to the key under which its panel defaults are stored; in
            // Smart mode the current AnnShape is itself the key.
            switch (_mode)
            {
                case "Smart": return AnnShape;                  // 直线/圆/矩形/文本/水滴/写字
                case "Dimension": return "线性标注";
                case "AngleDim": return "角度标注";
                case "AreaDim": return "面积标注";
                case "PolyMeasure": return "折线测量";
                case "Stamp": return "图章";
                case "Symbol": return "符号";
                case "Tally": return "点数标记";
                case "Highlight": return "高亮文本";
                case "Erase": return "拭除";
                case "Text": return "文本";
                case "Line": return "线段";
                case "Freehand": return "线条";
                case "Polygon": return "多边形";
                case "Polyline": return "折线";
                case "Rect": return CalloutBoxRect;     // 避免和智能注释里的同名图形混淆
                case "Circle": return CalloutBoxCircle;   // 避免和智能注释里的同名图形混淆
                case "Ellipse": return "椭圆";
                // Any other mode has no defaults of its own.
                default: return null;
            }
        }
        /// <summary>
        /// Copies the panel fields that fit the visual's type into it, each number read with
        /// ReadNumberOrDefault and the value given there as its fallback, then redraws it.
        /// </summary>
        private void ApplyPropsToVisual(BaseVisual v)
        {
            // Highlight is checked in its own if, ahead of the else-if chain below, so its fill is
            // set before the type chain runs.
            if (v is HighlightVisual hl)
            {
                hl.FillColor = CarHlFill.GetColor();
                hl.Render();
            }
            if (v is FreehandVisual fh)
            {
                fh.LineWidth = ReadNumberOrDefault(NumFreehandLW, 2.0);
                fh.MainColor = CarFreehand.GetColor();
                fh.StrokeKind = ShapeStrokeKind;
                fh.Render();
            }
            else if (v is PolylineVisual pl)
            {
                pl.LineWidth = ReadNumberOrDefault(NumPolylineLW, 2.0);
                pl.MainColor = CarPolyline.GetColor();
                pl.StrokeKind = ShapeStrokeKind;
                pl.Render();
            }
            else if (v is RegularPolygonVisual rp)
            {
                // Line width is held at 0.1 or above, and sides are rounded and held at 3 or
                // above; for example 2.4 rounds to 2 and becomes 3, while 7.6 becomes 8.
                rp.LineWidth = Math.Max(0.1, ReadNumberOrDefault(NumPolyLW, 2.0));
                rp.Sides = Math.Max(3, (int)Math.Round(ReadNumberOrDefault(NumPolySides, 6.0)));
                rp.RotationDeg = ReadNumberOrDefault(NumPolyRotation, 0.0);
                rp.MainColor = CarPolyLine.GetColor();
                rp.FillColor = CarPolyFill.GetColor();
                rp.StrokeKind = ShapeStrokeKind;
                rp.Render();
            }
            else if (v is DimensionVisual dv)
            {
                // Linear and angle dimensions take the same panel fields; neither branch redraws,
                // which is left to the Render call at the end.
                dv.LineWidth = ReadNumberOrDefault(NumDimLW, 2.0);
                dv.TailWidth = ReadNumberOrDefault(NumDimELW, 2.0);
                dv.ArrowSize = ReadNumberOrDefault(NumDimAS, 15.0);
                dv.ArrowRatio = ReadNumberOrDefault(NumDimAR, 4.0);
                dv.StartStyle = DimStartStyle;
                dv.EndStyle = DimEndStyle;
                dv.TextBorderWidth = ReadNumberOrDefault(NumDimTBW, 0.0);
                dv.TextDistance = ReadNumberOrDefault(NumDimTD, 5.0);
                dv.FontSize = ReadNumberOrDefault(NumDimFS, 20.0);
                dv.FontFamily = DimFont;
                dv.FontBold = DimBold;
                dv.MainColor = CarDimLine.GetColor();
                dv.ExtLineColor = CarDimExt.GetColor();
                dv.TextColor = CarDimText.GetColor();
                dv.TextBgColor = CarDimBg.GetColor();
                dv.TextBorderColor = CarDimBorder.GetColor();
            }
            else if (v is AngleDimensionVisual adv)
            {
                adv.LineWidth = ReadNumberOrDefault(NumDimLW, 2.0);
                adv.TailWidth = ReadNumberOrDefault(NumDimELW, 2.0);
                adv.ArrowSize = ReadNumberOrDefault(NumDimAS, 15.0);
                adv.ArrowRatio = ReadNumberOrDefault(NumDimAR, 4.0);
                adv.StartStyle = DimStartStyle;
                adv.EndStyle = DimEndStyle;
                adv.TextBorderWidth = ReadNumberOrDefault(NumDimTBW, 0.0);
                adv.TextDistance = ReadNumberOrDefault(NumDimTD, 5.0);
                adv.FontSize = ReadNumberOrDefault(NumDimFS, 20.0);
                adv.FontFamily = DimFont;
                adv.FontBold = DimBold;
                adv.MainColor = CarDimLine.GetColor();
                adv.ExtLineColor = CarDimExt.GetColor();
                adv.TextColor = CarDimText.GetColor();
                adv.TextBgColor = CarDimBg.GetColor();
                adv.TextBorderColor = CarDimBorder.GetColor();
            }
            else if (v is AreaDimensionVisual avv)
            {
                // 面积标注没有箭头和线帽，不设这两项
                avv.LineWidth = ReadNumberOrDefault(NumDimLW, 2.0);
                avv.TailWidth = ReadNumberOrDefault(NumDimELW, 2.0);
                avv.TextBorderWidth = ReadNumberOrDefault(NumDimTBW, 0.0);          // 和线性标注共用文本框边框
                avv.TextDistance = ReadNumberOrDefault(NumDimTD, 5.0);
                avv.FontSize = ReadNumberOrDefault(NumDimFS, 20.0);
                avv.FontFamily = DimFont;
                avv.FontBold = DimBold;
                avv.MainColor = CarDimLine.GetColor();
                avv.ExtLineColor = CarDimExt.GetColor();
                avv.TextColor = CarDimText.GetColor();
                avv.TextBgColor = CarDimBg.GetColor();
                avv.TextBorderColor = CarDimBorder.GetColor();
            }
            else if (v is PolylineMeasureVisual pmv)
            {
                pmv.LineWidth = ReadNumberOrDefault(NumPlmLW, 2.0);
                pmv.FontSize = ReadNumberOrDefault(NumPlmFS, 20.0);
                pmv.FontFamily = PlmFont;
                pmv.FontBold = PlmBold;
                pmv.MainColor = CarPlmLine.GetColor();
                pmv.TextColor = CarPlmText.GetColor();
                pmv.TextBgColor = CarPlmBg.GetColor();
                pmv.TextBorderColor = CarPlmBorder.GetColor();
                pmv.Render();
            }
            else if (v is StampVisual stv)
            {
                // A stamp takes line width, font size, width, angle, font and both ink swatches;
                // its text, date and sign come from the stamp dialog, not from here.
                stv.LineWidth   = ReadNumberOrDefault(NumStampLW, 2.0);
                stv.FontSize    = ReadNumberOrDefault(NumStampFS, 40.0);
                stv.StampWidth  = ReadNumberOrDefault(NumStampW,  220.0);
                stv.RotationDeg = ReadNumberOrDefault(NumStampAngle, 45.0);
                stv.FontFamily  = StampFont;
                stv.FontBold    = StampBold;
                stv.MainColor = CarStampInk.GetColor();
                stv.FillColor = CarStampBack.GetColor();
                stv.Render();
            }
            else if (v is SymbolVisual pv)
            {
                // The symbol kind comes from the selected glyph key, turned into the name the
                // visual stores.
                pv.SymbolKind = SymbolVisual.SymbolName(SymbolKeySel);
                pv.Size = ReadNumberOrDefault(NumSymSize, 100.0);
                pv.MainColor = CarSymClr.GetColor();
                pv.Render();
            }
            else if (v is TallyVisual tv)
            {
                tv.LineWidth   = ReadNumberOrDefault(NumTallyLW, 2.0);
                tv.FontSize    = ReadNumberOrDefault(NumTallyFS, 20.0);
                tv.FontFamily  = TallyFont;
                tv.FontBold    = TallyBold;
                // A null checkbox counts as not flipped.
                tv.FlipLayout  = ChkTallyFlip?.IsChecked == true;
                tv.MainColor = CarTallyInk.GetColor();
                tv.FillColor = CarTallyFill.GetColor();
                tv.Render();
            }
            else if (v is SmartAnnotationVisual sv)
            {
                // Text shapes are matched by prefix, so every text variant takes the text panel.
                if (sv.ShapeType.StartsWith("文本"))
                {
                    sv.FontSize = ReadNumberOrDefault(NumTextFS, 20.0);
                    sv.FontFamily = TextFont;
                    sv.FontBold = TextBold;
                    var tSel = CmbTextShape.SelectedItem as ComboBoxItem;
                    // The shape name is rebuilt from the selected combo item, mapped back to its
                    // Chinese key with Localizer.Zh before it is stored; with no selection the old
                    // shape name is kept.
                    if (tSel != null) sv.ShapeType = "文本(" + Localizer.Zh(tSel.Content?.ToString()) + ")";
                    // Text colour and main colour are set from the same swatch.
                    sv.MainColor = sv.TextColor = CarTxtClr.GetColor();
                    sv.TextBgColor = CarTxtBg.GetColor();
                    sv.TextBorderColor = CarTxtBdr.GetColor();
                    sv.TextBorderWidth = ReadNumberOrDefault(NumTextBW, 0.0);
                    sv.TextDirection = ReadNumberOrDefault(NumTextAngle, 0.0);
                }
                else if (sv.ShapeType.Contains("水滴"))
                {
                    sv.LineWidth = ReadNumberOrDefault(NumWBW, 2.0);
                    sv.FontSize = ReadNumberOrDefault(NumWFS, 20.0);
                    sv.FontFamily = AnnFontWater;
                    sv.FontBold = AnnBoldWater;
                    double tipLen = ReadNumberOrDefault(NumWTL, 110.0);
                    // A zero tip offset has no direction and is left as it is; any other offset
                    // keeps its angle and takes the new length. For example (30, 40) with length
                    // 110 becomes about (66, 88).
                    if (sv.TipOffset.X != 0 || sv.TipOffset.Y != 0)
                    {
                        double len = Math.Atan2(sv.TipOffset.Y, sv.TipOffset.X);
                        sv.TipOffset = new Point(tipLen * Math.Cos(len), tipLen * Math.Sin(len));
                    }
                    sv.TextColor = CarWText.GetColor();
                    sv.TextBgColor = CarWTextBg.GetColor();
                    sv.TextBorderColor = CarWTextBdr.GetColor();
                    // Both the border and the main colour come from the text-border swatch.
                    sv.MainColor = CarWTextBdr.GetColor();
                    sv.FillColor = CarWFill.GetColor();
                }
                else
                {
                    string eStyle = AnnEndStyle;
                    sv.EndStyle = eStyle;
                    // The end size is read from the dot-size field when the end style is "实心圆点"
                    // and from the arrow-size field for every other end style.
                    sv.EndSize = eStyle == "实心圆点" ? ReadNumberOrDefault(NumES, 15.0) : ReadNumberOrDefault(NumArrSize, 15.0);
                    sv.LineWidth = ReadNumberOrDefault(NumBW, 2.0);
                    sv.TailWidth = ReadNumberOrDefault(NumTW, 2.0);
                    sv.FontFamily = AnnFont;
                    sv.FontBold = AnnBold;
                    sv.ArrowRatio = ReadNumberOrDefault(NumAR, 4.0);
                    sv.FontSize = ReadNumberOrDefault(NumFS, 20.0);
                    double lineLen = ReadNumberOrDefault(NumTL, 110.0);
                    // Same rescaling as the water branch: the tip keeps its direction, and its
                    // length becomes the panel's line length.
                    if (sv.TipOffset.X != 0 || sv.TipOffset.Y != 0)
                    {
                        double len = Math.Atan2(sv.TipOffset.Y, sv.TipOffset.X);
                        sv.TipOffset = new Point(lineLen * Math.Cos(len), lineLen * Math.Sin(len));
                    }
                    // A "横线文本" shape gets no text background colour; other shapes in this branch
                    // do.
                    if (sv.ShapeType == "横线文本")
                    {
                        sv.TextColor = CarText.GetColor();
                        sv.MainColor = CarTextBdr.GetColor();
                        sv.FillColor = CarTail.GetColor();
                    }
                    else
                    {
                        sv.TextColor = CarText.GetColor();
                        sv.TextBgColor = CarTextBg.GetColor();
                        sv.MainColor = CarTextBdr.GetColor();
                        sv.FillColor = CarTail.GetColor();
                    }
                }
            }
            else if (v is ShapeVisual sv2)
            {
                sv2.LineWidth = ReadNumberOrDefault(NumShW, 2.0);
                sv2.MainColor = CarShLine.GetColor();
                sv2.FillColor = CarShFill.GetColor();
                sv2.StrokeKind = ShapeStrokeKindSel;
            }
            else if (v is LineVisual lv)
            {
                lv.LineWidth = ReadNumberOrDefault(NumLW, 2.0);
                lv.ArrowSize = ReadNumberOrDefault(NumLineES, 15.0);
                lv.ArrowRatio = ReadNumberOrDefault(NumLineAR, 4.0);
                lv.MainColor = CarLine.GetColor();
                lv.StrokeKind = ShapeStrokeKind;
                // Start and end styles are set only when the stroke kind is not "云线"; the stored
                // names are mapped back through Localizer.Zh.
                if (lv.StrokeKind != "云线")
                {
                    var sel1 = CmbLineStart.SelectedItem as ComboBoxItem;
                    if (sel1 != null) lv.StartStyle = Localizer.Zh(sel1.Content.ToString());
                    var sel2 = CmbLineEnd.SelectedItem as ComboBoxItem;
                    if (sel2 != null) lv.EndStyle = Localizer.Zh(sel2.Content.ToString());
                }
            }
            // Every visual is redrawn here, including those whose branch already drew it, so every
            // branch ends with a current drawing.
            v.Render();
            // "横线文本" annotations also redraw their descendant visuals, so those pick up the new
            // colours and sizes.
            if (v is SmartAnnotationVisual sav && sav.ShapeType == "横线文本")
                sav.RenderDescendants();
        }
    }
}
