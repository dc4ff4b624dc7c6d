/*
 * Implements the erase tool and a few panel handlers on the main window. ApplyErase first sorts
 * the program's own visuals into cut, deleted-whole, kept and replaced erase marks, then removes
 * PDF content or rewrites background-image pixels. It then swaps the visuals on the canvas, adds
 * one EraseVisual carrying the outcome counts, records a single undo entry and writes a status
 * line. The panel handlers keep the _erase* fields, the controls, the selected EraseVisuals and
 * the saved defaults in step, with _supProp set while controls are filled from code so their
 * change handlers return early. The dimension-scale handlers apply a factor to the single selected
 * dimension or to the tool defaults, or to every page at once under one undo record.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Rendering;
using Editing;
using Licensing;
using History;
using IOPath = System.IO.Path;


namespace TelraNia
{
    public partial class MainWindow : Window
    {
        // 拭除：删除或切开区域内的 PDF 内容与本程序对象，图像文档改写底图像素；整刀一条撤销记录。
        void ApplyErase(EraseRegion region)
        {
            // The context is created before the guards; its lists and bitmaps are later shared by
            // the undo and redo callbacks that are registered on it.
            var ctx = new EraseContext();
            ctx.Owner = this;
            if (!HasOpenDocument) return;
            if (region == null || !region.IsValid) return;

            int page = _currentPage;
            // PDF mode needs a loaded manager and the opened byte buffer; if either is missing,
            // the document is handled as an image or DXF document instead.
            bool pdfMode = _pdfManager != null && _pdfManager.IsLoaded && _openedPdfBytes != null;
            bool pdfChanged = false;
            bool isDxf = IsDxfDocument;
            ctx.victims = new List<BaseVisual>();
            ctx.replaced = new List<EraseVisual>();
            ctx.cutSources = new List<BaseVisual>();
            ctx.cutPieces = new List<BaseVisual>();
            // Records the canvas order of all visuals before anything is removed or replaced.
            ctx.orderBefore = new List<Visual>();
            foreach (Visual v in MainCanvas.AllVisuals)
                ctx.orderBefore.Add(v);
            ctx.cutGroups = new List<KeyValuePair<BaseVisual, List<BaseVisual>>>();

            int cutOwn = 0, wholeOwn = 0, keptOwn = 0, cutImages = 0;
            // 自有对象：能切开的按区域切开，切不开但整只落在区域内的整只删除，其余保留。
            foreach (BaseVisual v in MainCanvas.AllVisuals.OfType<BaseVisual>().ToList())
            {
                // PDF elements are left to the PDF manager below; paste-in-progress, hidden and
                // locked visuals are never touched.
                if (v is PdfElementVisual || _pasteVisuals.Contains(v) || v.IsHidden || v.IsLocked) continue;
                Rect bounds = v.GetBounds();
                if (bounds.IsEmpty || !region.IntersectsRect(bounds)) continue;
                // An older erase mark that touches the region is not cut; it is queued for
                // removal, and the new mark takes its place.
                if (v is EraseVisual oldErase)
                {
                    ctx.replaced.Add(oldErase);
                    continue;
                }
                // Ok means the geometry could be cut. Changed means the pieces differ from the
                // source; if Ok holds but Changed does not, the visual is neither touched nor
                // counted.
                EraseCutter.EraseResult cut = EraseCutter.Erase(v, region);
                if (cut.Ok)
                {
                    if (cut.Changed)
                    {
                        ctx.cutSources.Add(v);
                        ctx.cutPieces.AddRange(cut.Pieces);
                        ctx.cutGroups.Add(new KeyValuePair<BaseVisual, List<BaseVisual>>(v, cut.Pieces));
                        cutOwn++;
                        // An image cut counts once per source, whether the source itself or any of
                        // its pieces is a pasted image.
                        if (v is PastedImageVisual || cut.Pieces.OfType<PastedImageVisual>().Any())
                            cutImages++;
                    }
                }
                else if (region.ContainsRectFully(bounds))
                {
                    wholeOwn++;
                    ctx.victims.Add(v);
                }
                else
                {
                    keptOwn++;
                }
            }

            byte[] preBytes = null;
            EraseRegion userRegion = null;
            if (pdfMode)
            {
                // Up to this point the canvas has only been inspected, so returning on a refresh
                // failure leaves both the document and the annotations unchanged.
                RefreshResult refresh = RefreshPdfBackground();
                if (refresh == RefreshResult.FailedAfterSwap || refresh == RefreshResult.FailedBeforeSwap) return;
                if (!TryCanvasRegionToUserRegion(page, region, out userRegion))
                {
                    EraseAbortNotice("页面尺寸或画布尺寸还没就绪，无法把拭除区域换算成 PDF 坐标。\n\n这一刀已取消，文档与标注都没有改动。请等待页面渲染完成后重试。");
                    return;
                }
                // The byte snapshot is used both to restore the document when native erasing fails
                // and as the undo state of a composite record.
                preBytes = (byte[])_openedPdfBytes.Clone();
            }

            var result = new PdfElementManager.EraseRegionResult();
            if (pdfMode)
            {
                // If no pattern can be built, the erase still runs with a null pattern.
                if (!TryBuildErasePattern(page, region, _eraseStyle, _eraseCover, _eraseBlock, out ErasePattern pattern))
                    pattern = null;
                result = _pdfManager.EraseContent(page, userRegion, pattern);
                if (result.Error != null)
                {
                    EraseAbortNotice("删除 PDF 内容失败：" + result.Error + "\n\n这一刀已取消，文档已恢复到进刀之前的状态。");
                    ReinitFromBytes(preBytes, page, true);
                    return;
                }
                // When the PDF did not change, the cut is cancelled only if no own objects are
                // affected either; otherwise it continues with pdfChanged false and gets an
                // annotation-only undo record.
                if (!result.Changed || result.Bytes == null)
                {
                    if (ctx.victims.Count == 0 && ctx.replaced.Count == 0 && ctx.cutSources.Count == 0)
                    {
                        string message = "这块区域里没有可删除的内容，这一刀已取消（文档与标注都未改动）。\n\n· 拭除区域要真正盖住想删的那块；\n· 与边界部分相交的大图（例如整页扫描底图）不整张删除，只改写边界内的像素。";
                        int skippedOthers = result.SkippedForms + result.SkippedOthers;
                        if (result.SkippedImages > 0 || skippedOthers > 0)
                        {
                            var reasons = result.Notes.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
                            var parts = new List<string>();
                            if (result.SkippedImages > 0)
                                parts.Add(result.SkippedImages + " 张图没能改写像素");
                            if (skippedOthers > 0)
                                parts.Add(skippedOthers + " 个图块/阴影类对象切不开");
                            // For example, SkippedImages 2 and SkippedForms plus SkippedOthers 1
                            // add the two phrases joined by "、", followed by the native reasons or
                            // a note that none were given.
                            message += "\n\n· 这一刀碰上 " + string.Join("、", parts) + "，界内内容只被覆盖版式遮住"
                                + (reasons.Count > 0 ? "，原生层给的原因是：\n  · " + string.Join("\n  · ", reasons) : "（原生层没给出具体原因）。");
                        }
                        EraseAbortNotice(message);
                        return;
                    }
                }
                else
                {
                    ReinitFromBytes(result.Bytes, page, true);
                    pdfChanged = true;
                }
            }

            // Pixel rewriting is only for image documents: never in PDF mode and never for DXF.
            bool imageDoc = !pdfMode && !isDxf && HasImageDocument;
            bool hasBitmap = imageDoc && BgImage.Source is BitmapSource;
            ctx.imageBefore = null;
            ctx.imageAfter = null;
            bool imageOk = false;
            string imageError = null;
            if (hasBitmap)
            {
                // The original bitmap is kept in the context so that undo can restore it.
                ctx.imageBefore = (BitmapSource)BgImage.Source;
                if (!TryBuildCanvasErasePattern(region, _eraseStyle, _eraseCover, _eraseBlock, out ErasePattern mask))
                {
                    imageError = "拭除样式没能铺出像素掩膜";
                }
                else
                {
                    long pixelLimit = PdfElementManager.ImagePixelLimit(FeatureGate.FeatureBits);
                    imageOk = ImageErasePixels.TryRewrite(ctx.imageBefore, region, mask, pixelLimit, out ctx.imageAfter, out int _, out imageError);
                    // On success the new bitmap replaces both the displayed background and the OCR
                    // reference. A success with no output bitmap counts as no change and clears
                    // the error, so it is reported neither as rewritten nor as covered-only.
                    if (imageOk && ctx.imageAfter != null)
                    {
                        BgImage.Source = ctx.imageAfter;
                        _ocrDocRef = ctx.imageAfter;
                    }
                    else if (imageOk)
                    {
                        imageError = null;
                    }
                }
            }
            // The rewritten background is added to RewrittenImages, so the mark and the status
            // line count it together with PDF images.
            ctx.imageRewritten = imageOk && ctx.imageAfter != null;
            if (ctx.imageRewritten)
                result.RewrittenImages++;

            Rect area = region.Bounds;
            var erase = new EraseVisual
            {
                StartPoint = area.TopLeft,
                EndPoint = new Point(area.Right, area.Bottom),
                Shape = region.Kind
            };
            // The polygon points are copied only for polygon regions; other shapes leave Poly null
            // and rely on the start and end points.
            erase.Poly = region.Kind == EraseShapeKind.Polygon && region.Poly != null ? new List<Point>(region.Poly) : null;
            erase.EraseStyle = _eraseStyle;
            erase.CoverColor = _eraseCover;
            erase.CoverOpacity = EraseVisual.ClampOpacity(_eraseOpacity);
            erase.Block = EraseVisual.ClampBlock(_eraseBlock);
            erase.RemovedPdfObjects = result.Removed;
            // Whole deletions plus cut sources are counted here; replaced older erase marks are
            // not.
            erase.RemovedOwnObjects = ctx.victims.Count + ctx.cutSources.Count;
            erase.CutPdfObjects = result.CutPaths + result.CutTexts;
            erase.DegradedPdfObjects = result.Degraded;
            // Covered-only images are the PDF images that were not rewritten, plus one when a
            // background bitmap existed but its rewrite failed.
            erase.CoveredOnlyImage = result.SkippedImages + (hasBitmap && !imageOk ? 1 : 0);
            erase.SkippedPdfObjects = result.SkippedForms + result.SkippedOthers;
            erase.RewrittenImage = result.RewrittenImages;
            ctx.EraseVisual = erase;

            // Smart annotations that are deleted or cut, and each of their child nodes, are
            // detached while keeping their positions before they leave the canvas.
            foreach (var ann in ctx.victims.Concat(ctx.cutSources).OfType<SmartAnnotationVisual>())
            {
                ann.DetachFromParentKeepPos();
                foreach (var child in ann.ChildrenNodes.Values.ToList())
                    child?.DetachFromParentKeepPos();
            }
            foreach (var v in ctx.victims)
            {
                v.IsSelected = false;
                MainCanvas.RemoveVisual(v);
            }
            foreach (var v in ctx.replaced)
            {
                v.IsSelected = false;
                MainCanvas.RemoveVisual(v);
            }
            // Each cut source is replaced by its pieces; the pieces are rendered only after every
            // replacement is done.
            foreach (var group in ctx.cutGroups)
            {
                group.Key.IsSelected = false;
                MainCanvas.ReplaceVisual(group.Key, group.Value);
            }
            foreach (var piece in ctx.cutPieces)
                piece.Render();
            MainCanvas.AddVisual(erase);
            erase.Render();
            // Removes from the selection every visual that the context reports as affected.
            _selection.RemoveAll(ctx.IsAffected);

            ctx.annUndo = ctx.UndoErase;
            ctx.annRedo = ctx.RedoErase;
            // When the PDF bytes changed, one composite command undoes and redoes both the file
            // bytes and the annotation changes. The post snapshot is cloned after ReinitFromBytes,
            // so it holds the erased document.
            if (pdfChanged)
            {
                var composite = new CompositeUndo();
                composite.EraseUndo = ctx;
                composite.snapPage = page;
                composite.getPre = MakeSnapshotGetter(preBytes);
                composite.getPost = MakeSnapshotGetter((byte[])_openedPdfBytes.Clone());
                composite.pdfUndo = composite.UndoFileBytes;
                composite.pdfRedo = composite.RedoFileBytes;
                PdfRecord(new PdfActionCommand(composite.snapPage, composite.UndoCompositeAll, composite.RedoCompositeAll));
            }
            else
            {
                // Without a PDF change, the cut is a plain annotation command over the same
                // context callbacks.
                Record((AnnotationUndoCommand)new AnnotationActionCommand(ctx.annUndo, ctx.annRedo));
            }
            MarkDirty();
            UpdateButtonStates();

            // Each count is added only when it is above zero, except the total of the program's
            // own objects, which is always shown; the PDF-removed part is the only one without a "
            // · " separator.
            var status = new StringBuilder();
            status.Append(Localizer.T("已拭除")).Append("·").Append(Localizer.T(erase.ShapeName())).Append(Localizer.T("："));
            if (result.Removed > 0)
                status.Append(Localizer.Key("PDF 删 " + result.Removed + " 个"));
            if (erase.CutPdfObjects > 0)
                status.Append(" · ").Append(Localizer.Key("切开 " + erase.CutPdfObjects + " 个"));
            if (erase.DegradedPdfObjects > 0)
                status.Append(" · ").Append(Localizer.Key("切不拢整只删 " + erase.DegradedPdfObjects + " 个"));
            if (cutOwn > 0)
                status.Append(" · ").Append(Localizer.Key("切开自有 " + cutOwn + " 个"));
            if (cutImages > 0)
                status.Append(" · ").Append(Localizer.Key("其中图像 " + cutImages + " 张"));
            if (wholeOwn > 0)
                status.Append(" · ").Append(Localizer.Key("自有切不拢整只删 " + wholeOwn + " 个"));
            if (keptOwn > 0)
                status.Append(" · ").Append(Localizer.Key("自有对象无法提取几何已保留 " + keptOwn + " 个（覆盖段由版式盖住）"));
            status.Append(" · ").Append(Localizer.Key("本程序对象 " + (ctx.victims.Count + ctx.cutSources.Count) + " 个"));
            if (erase.RewrittenImage > 0)
                status.Append(" · ").Append(Localizer.Key("改写 " + erase.RewrittenImage + " 张图像像素"));
            if (erase.CoveredOnlyImage > 0)
                status.Append(" · ").Append(Localizer.Key("仅盖住未删 " + erase.CoveredOnlyImage + " 张图"));
            if (erase.SkippedPdfObjects > 0)
                status.Append(" · ").Append(Localizer.Key("切不开仅覆盖 " + erase.SkippedPdfObjects + " 个对象"));
            if (result.OversizeImages > 0)
                status.Append(" · ").Append(Localizer.Key("其中 " + result.OversizeImages + " 张超过像素上限"));
            // The suffix shows whether one Ctrl+Z undoes the whole cut, or that the background
            // pixels were only covered; nothing is added for a non-PDF, non-image document.
            if (imageDoc)
            {
                if (ctx.imageRewritten)
                    status.Append(Localizer.Key("（底图像素已改写，按一次 Ctrl+Z 整刀回退）"));
                else if (!imageOk)
                    status.Append(Localizer.Key("（图像文档：底图像素没能改写，只被版式盖住）"));
            }
            else if (pdfChanged)
            {
                status.Append(Localizer.Key("（按一次 Ctrl+Z 整刀回退）"));
            }
            LblStatusSel.Text = status.ToString();
        }

        /// <summary>
        /// Fills the erase controls under _supProp so their change handlers return early, and
        /// restores the previous flag in finally so an outer suppression survives. Each control is
        /// null-checked.
        /// </summary>
        void PaveEraseControls(string style, EraseShapeKind shape, Color cover, double opacity, double block)
        {
            bool wasSuppressed = _supProp;
            _supProp = true;
            try
            {
                bool mosaic = EraseVisual.IsMosaic(style);
                if (RbEraseMosaic != null) RbEraseMosaic.IsChecked = mosaic;
                if (RbEraseBlank != null) RbEraseBlank.IsChecked = !mosaic;
                if (RbEraseRect != null) RbEraseRect.IsChecked = shape == EraseShapeKind.Rect;
                if (RbEraseCircle != null) RbEraseCircle.IsChecked = shape == EraseShapeKind.Circle;
                if (RbEraseEllipse != null) RbEraseEllipse.IsChecked = shape == EraseShapeKind.Ellipse;
                if (RbErasePolygon != null) RbErasePolygon.IsChecked = shape == EraseShapeKind.Polygon;
                double clamped = EraseVisual.ClampOpacity(opacity);
                // Opacity goes into the colour's alpha; for example, a clamped 0.5 gives
                // Math.Round(127.5) = 128.
                if (CarEraseCover != null)
                    CarEraseCover.SetColor(Color.FromArgb((byte)Math.Round(clamped * 255d), cover.R, cover.G, cover.B));
                Set(NumEraseBlock, EraseVisual.ClampBlock(block));
            }
            finally
            {
                _supProp = wasSuppressed;
            }
        }

        /// <summary>
        /// The image warning panel is looked up by name, does nothing if it is not found, and is
        /// shown only for image documents.
        /// </summary>
        void UpdateErasePanel(string style, EraseShapeKind shape, Color cover, double opacity, double block)
        {
            PaveEraseControls(style, shape, cover, opacity, block);
            if (FindName("PanelEraseImgWarn") is UIElement warn)
                warn.Visibility = HasImageDocument ? Visibility.Visible : Visibility.Collapsed;
        }

        void UpdateErasePanel()
        {
            // The saved defaults are loaded into the fields first, so the panel shows them and not
            // stale values.
            ApplyEraseDefaultsFromDefs();
            UpdateErasePanel(_eraseStyle, _eraseShape, _eraseCover, _eraseOpacity, _eraseBlock);
        }

        /// <summary>
        /// Reads the defaults stored under "拭除". A missing or empty entry leaves every field
        /// unchanged, and each value is used only when it has the expected type.
        /// </summary>
        void ApplyEraseDefaultsFromDefs()
        {
            if (!_defs.TryGetValue("拭除", out var defs) || defs.Count == 0) return;
            object value;
            if (defs.TryGetValue("EraseStyle", out value) && value is string style)
            {
                // Only the two known style names are accepted; any other string keeps the current
                // style.
                if (style == "马赛克" || style == "留白")
                    _eraseStyle = style;
            }
            if (defs.TryGetValue("EraseShape", out value) && value is string shape)
                _eraseShape = EraseShapes.Of(shape);
            if (defs.TryGetValue("EraseCover", out value) && value is Color cover)
                _eraseCover = Color.FromRgb(cover.R, cover.G, cover.B);
            if (defs.TryGetValue("EraseOpacity", out value) && value is double opacity)
                _eraseOpacity = EraseVisual.ClampOpacity(opacity);
            if (defs.TryGetValue("EraseBlock", out value) && value is double block)
                _eraseBlock = EraseVisual.ClampBlock(block);
        }

        /// <summary>
        /// Only erase marks that pass the IsEraseUnlocked predicate are changed. RegisterPropBefore
        /// runs for each of them before it is mutated and re-rendered.
        /// </summary>
        void ApplyErasePropToSelection(Action<EraseVisual> mutate)
        {
            var targets = _selection.OfType<EraseVisual>().Where(DelegateCache.Instance.IsEraseUnlocked).ToList();
            if (targets.Count == 0) return;
            foreach (var v in targets)
            {
                RegisterPropBefore(v);
                mutate(v);
                v.Render();
            }
            MarkDirty();
            UpdateSelectionStatus();
            // The panel is refilled from the target only when exactly one is affected; with
            // several targets the panel keeps the values the user set.
            if (targets.Count == 1)
                UpdateErasePanel(targets[0].EraseStyle, targets[0].Shape, targets[0].CoverColor, targets[0].CoverOpacity, targets[0].Block);
        }

        void EraseStyle_Changed(object s, RoutedEventArgs e)
        {
            var setter = new EraseStyleSetter();
            if (_supProp || !IsLoaded) return;
            // The new style comes from the radio button's Tag; an empty or missing tag changes
            // nothing.
            setter.style = (s as RadioButton)?.Tag as string;
            if (string.IsNullOrEmpty(setter.style)) return;
            string oldStyle = _eraseStyle;
            _eraseStyle = setter.style;
            SaveDefsFromPanel("拭除");
            // This is checked before the style is applied. If unlocked erase marks are selected,
            // the default cover colour is not switched.
            bool selectionHasErase = _selection.OfType<EraseVisual>().Any(DelegateCache.Instance.IsEraseUnlockedB);
            ApplyErasePropToSelection(setter.ApplyEraseStyle);
            if (selectionHasErase) return;
            // 底色仍是旧样式的默认色时，跟着换成新样式的默认色
            if (!SameRgb(_eraseCover, EraseVisual.DefaultCoverOf(oldStyle))) return;
            _eraseCover = EraseVisual.DefaultCoverOf(setter.style);
            if (CarEraseCover == null)
            {
                SaveDefsFromPanel("拭除");
                return;
            }
            // The new cover is pushed into the colour control under suppression, so that
            // EraseCover_Changed does not run for it; the defaults are saved again afterwards.
            bool wasSuppressed = _supProp;
            _supProp = true;
            try
            {
                byte alpha = (byte)Math.Round(EraseVisual.ClampOpacity(_eraseOpacity) * 255d);
                CarEraseCover.SetColor(Color.FromArgb(alpha, _eraseCover.R, _eraseCover.G, _eraseCover.B));
            }
            finally
            {
                _supProp = wasSuppressed;
            }
            SaveDefsFromPanel("拭除");
        }

        /// <summary>
        /// Compares only the red, green and blue channels; alpha is ignored.
        /// </summary>
        internal static bool SameRgb(Color a, Color b)
        {
            return a.R == b.R && a.G == b.G && a.B == b.B;
        }

        void EraseShape_Changed(object s, RoutedEventArgs e)
        {
            var setter = new EraseShapeSetter();
            if (_supProp || !IsLoaded) return;
            var radio = s as RadioButton;
            setter.shape = EraseShapes.Of(radio?.Tag as string);
            // An event from a radio button that is not checked is ignored, so only the button
            // being turned on changes the shape.
            if (radio != null && !radio.IsChecked.GetValueOrDefault()) return;
            // An erase band or polygon still being drawn is aborted before the shape changes.
            if (_isEraseBand || _isErasePoly)
                AbortEraseBand();
            _eraseShape = setter.shape;
            ApplyErasePropToSelection(setter.ApplyEraseShape);
            SaveDefsFromPanel("拭除");
        }

        /// <summary>
        /// The alpha of the picked colour becomes the clamped opacity, and the RGB becomes the
        /// cover. If clamping changed the alpha, the corrected colour is written back to the
        /// control.
        /// </summary>
        void EraseCover_Changed(object s, RoutedEventArgs e)
        {
            var change = new CoverChangeContext();
            if (_supProp || !IsLoaded) return;
            Color picked = CarEraseCover != null ? CarEraseCover.GetColor() : EraseVisual.DefaultCoverOf(_eraseStyle);
            change.CoverOpacity = EraseVisual.ClampOpacity(picked.A / 255d);
            _eraseCover = Color.FromRgb(picked.R, picked.G, picked.B);
            _eraseOpacity = change.CoverOpacity;
            byte alpha = (byte)Math.Round(change.CoverOpacity * 255d);
            if (CarEraseCover != null && picked.A != alpha)
                CarEraseCover.SetColor(Color.FromArgb(alpha, picked.R, picked.G, picked.B));
            change.rgb = Color.FromRgb(picked.R, picked.G, picked.B);
            ApplyErasePropToSelection(change.ApplyEraseCover);
            SaveDefsFromPanel("拭除");
        }

        void EraseBlock_Changed(object s, TextChangedEventArgs e)
        {
            if (_supProp || !IsLoaded) return;
            // Text that cannot be read as a finite number falls back to 10 before clamping.
            double block = ReadNumberOrDefault(NumEraseBlock, 10d);
            _eraseBlock = EraseVisual.ClampBlock(block);
            ApplyErasePropToSelection(v => v.Block = _eraseBlock);
            SaveDefsFromPanel("拭除");
        }

        /// <summary>
        /// An empty or single selection counts as the same type. Otherwise every item must share
        /// the first item's runtime type, and smart annotations must also share its AnnTypeGroup.
        /// </summary>
        bool AreAllSameType(List<BaseVisual> sel)
        {
            if (sel.Count <= 1) return true;
            BaseVisual first = sel[0];
            foreach (var v in sel)
            {
                if (v.GetType() != first.GetType()) return false;
                if (v is SmartAnnotationVisual ann && first is SmartAnnotationVisual firstAnn
                    && AnnTypeGroup(ann.ShapeType) != AnnTypeGroup(firstAnn.ShapeType))
                    return false;
            }
            return true;
        }

        double ReadNumberOrDefault(TextBox tb, double def)
        {
            // Returns the parsed value only when it is finite; any other text gives the default.
            return NumberText.TryParseFinite(tb?.Text, out double value) ? value : def;
        }

        /// <summary>
        /// Writes the value with four significant digits in invariant format; for example, 123456
        /// becomes "1.235E+05". A null text box is skipped.
        /// </summary>
        void Set(TextBox tb, double v)
        {
            if (tb != null)
                tb.Text = NumberText.FormatInvariant(v, "G4");
        }

        void DimScale_Changed(object s, TextChangedEventArgs e)
        {
            // The apply-all button is refreshed even while suppressed. Only a positive finite
            // factor is applied, after which the button is refreshed again because the mismatch
            // may have changed.
            UpdateDimScaleApplyAllButton();
            if (_supProp) return;
            var tb = s as TextBox;
            if (tb == null) return;
            if (!NumberText.TryParseFinite(tb.Text, out double factor) || factor <= 0d) return;
            SetScaleField(ScaleField.Factor, factor);
            UpdateDimScaleApplyAllButton();
        }

        /// <summary>
        /// Changes the single selected dimension, or area dimension, or otherwise the tool
        /// defaults. The value must be a double for Factor and a string for the other fields, or
        /// the cast throws.
        /// </summary>
        void SetScaleField(ScaleField field, object value)
        {
            if (Single is DimensionVisual dim)
            {
                // A locked dimension stays as it is. For an unlocked one the property is always
                // set, but it is re-rendered and marked dirty only when its text is automatic.
                if (dim.IsLocked) return;
                RegisterPropBefore(dim);
                switch (field)
                {
                    case ScaleField.Factor: dim.ScaleFactor = (double)value; break;
                    case ScaleField.Prefix: dim.ScalePrefix = (string)value; break;
                    default: dim.ScaleUnit = (string)value; break;
                }
                if (dim.IsAutoText)
                {
                    dim.Render();
                    MarkDirty();
                }
                UpdateDimInfoFromDv(dim);
                return;
            }
            if (Single is AreaDimensionVisual area)
            {
                if (area.IsLocked) return;
                RegisterPropBefore(area);
                switch (field)
                {
                    case ScaleField.Factor: area.ScaleFactor = (double)value; break;
                    case ScaleField.Prefix: area.ScalePrefix = (string)value; break;
                    default: area.ScaleUnit = (string)value; break;
                }
                if (area.IsAutoText)
                {
                    area.Render();
                    MarkDirty();
                }
                UpdateAreaInfoFromAv(area);
                return;
            }
            switch (field)
            {
                case ScaleField.Factor: _dimScaleFactor = (double)value; return;
                case ScaleField.Prefix: _dimPrefix = (string)value; return;
                default: _dimUnit = (string)value; return;
            }
        }

        /// <summary>
        /// When the box loses focus with an invalid or non-positive entry, the current factor is
        /// written back under suppression so DimScale_Changed does not act on it; a valid entry is
        /// left as typed.
        /// </summary>
        void NumDimScale_LostFocus(object s, RoutedEventArgs e)
        {
            var tb = s as TextBox;
            if (tb == null) return;
            double current = Single is DimensionVisual dim ? dim.ScaleFactor
                : Single is AreaDimensionVisual area ? area.ScaleFactor
                : _dimScaleFactor;
            if (!NumberText.TryParseFinite(tb.Text, out double entered) || entered <= 0d)
            {
                bool wasSuppressed = _supProp;
                _supProp = true;
                try
                {
                    tb.Text = FormatScale(current);
                }
                finally
                {
                    _supProp = wasSuppressed;
                }
            }
        }

        void UpdateDimScaleApplyAllButton()
        {
            var ctx = new DimScaleContext();
            if (BtnDimScaleApplyAll == null || MainCanvas == null) return;
            bool enable = false;
            // The button is enabled only for a positive finite scale that at least one annotation
            // in the document does not match.
            if (NumberText.TryParseFinite(NumDimScale?.Text, out ctx.Scale) && ctx.Scale > 0d)
                enable = EnumAllDocAnnots().Any(ctx.IsScaleMismatch);
            BtnDimScaleApplyAll.IsEnabled = enable;
        }

        void BtnDimScaleApplyAll_Click(object s, RoutedEventArgs e)
        {
            var ctx = new ApplyScaleContext();
            ctx.Owner = this;
            if (!NumberText.TryParseFinite(NumDimScale?.Text, out ctx.Scale) || ctx.Scale <= 0d) return;
            // SavePageData runs first, so the current page's visuals are included when every page
            // is scanned.
            SavePageData();
            var changes = new List<(BaseVisual, double)>();
            foreach (var list in _pages.Values)
            {
                foreach (var v in list)
                {
                    if (v.IsLocked) continue;
                    double? factor = ScaleFactorOf(v);
                    // Each change keeps the visual together with its old factor; locked visuals
                    // and factors that already display the same are skipped.
                    if (factor.HasValue && !ScaleDisplaySame(factor.Value, ctx.Scale))
                        changes.Add((v, factor.Value));
                }
            }
            if (changes.Count == 0)
            {
                UpdateDimScaleApplyAllButton();
                return;
            }
            var answer = UiMessageBox.ShowSuppressible(this,
                string.Format("将把 {0} 个尺寸标注的比例尺统一改为 {1}，是否继续？", changes.Count, NumDimScale.Text.Trim()),
                "应用到全部尺寸", "dim_scale_apply_all", MessageBoxButton.YesNo, (MessageBoxImage)MbiOffState, MessageBoxResult.Yes, "不再提醒");
            if (answer != MessageBoxResult.Yes)
            {
                UpdateDimScaleApplyAllButton();
                return;
            }
            // The pending property undo is committed first. The new scale is then applied, and the
            // undo and redo lists are built from the same changes, so one whole-document record
            // reverts the bulk edit.
            CommitPendingPropUndo();
            ApplyScaleBulk(changes.Select(ctx.WithUndoScale));
            ctx.undoItems = changes.Select(DelegateCache.Instance.CopyPdfElementStyle).ToList();
            ctx.redoItems = changes.Select(ctx.WithRedoScale).ToList();
            RecordWholeDocument(new AnnotationActionCommand(ctx.UndoScaleBulk, ctx.RedoScaleBulk));
            MarkDirty();
            UpdateDimScaleApplyAllButton();
        }
    }
}
