/*
 * Handles the end of a paste gesture, visual cloning, and the scale and rotate controls for PDF
 * elements and pasted images in the main window. When a paste is committed, PDF page objects are
 * cloned into the current page through the PDF manager, text elements stay as canvas visuals, and
 * the result goes to the undo history as a before/after byte snapshot. When a paste is cancelled,
 * the floating ghost visuals are removed. CloneVisual copies canvas visuals type by type for
 * paste. The scale text boxes mirror each other through suppression flags when uniform scaling is
 * on. BtnPdfApplyScale_Click scales the selected PDF objects about their averaged center and
 * registers forward and inverse actions for undo.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelraNia
{
    public partial class MainWindow
    {
        // ----------------- Paste / cancel-paste -----------------
        private void CommitPaste()
        {
            // Only runs while a paste is pending and there is at least one ghost visual to place;
            // otherwise the call does nothing.
            if (!_pasteMode || _pasteVisuals.Count == 0) return;
            _pasteMode = false;
            Cursor = System.Windows.Input.Cursors.Arrow;

            // PDF 元素粘贴：克隆源页对象插入当前页，文本元素保留为注解
            if (_pdfElemPasteMode && _pdfElemPastePairs.Count > 0 && _pdfManager != null)
            {
                // The restore object holds the page index and the before/after PDF byte getters
                // that the undo command replays later.
                var restore = new PasteBytesRestore();
                restore.Owner = this;
                _pdfElemPasteMode = false;
                (double wPt, double hPt) = _pdfManager.GetPageSizePt(_currentPage);
                (double scaleX, double scaleY) = _pdfManager.GetPageScale(_currentPage);
                // Canvas size in pixels is page size in points times the page scale, for example
                // 600 pt at a scale of 1.5 gives 900 px. InsertClonedElement uses it to map
                // positions.
                double canvasW = wPt * scaleX, canvasH = hPt * scaleY;
                var insertedPdf = new List<PdfElementVisual>();
                var keptText = new List<BaseVisual>();
                // Snapshot of the document bytes taken before any object is inserted, so that undo
                // can restore the page as it was. If no bytes are open, no PDF undo step is
                // recorded later.
                byte[] preBytes = _openedPdfBytes != null ? (byte[])_openedPdfBytes.Clone() : null;
                restore.pastePageIdx = _currentPage;
                // Objects are looked up on the page they were copied from, which may differ from
                // the page being pasted onto. A negative source page means the current page is
                // used.
                int srcPage = _clip.PdfElementSourcePage >= 0 ? _clip.PdfElementSourcePage : _currentPage;
                IntPtr srcHandle = _pdfManager.GetPageHandle(srcPage);
                // The object count bounds ObjIndex before FPDFPage_GetObject is called. A missing
                // page handle gives a count of 0, so every non-text element is skipped.
                int objCount = srcHandle != IntPtr.Zero ? PdfNativeApi.FPDFPage_CountObjects(srcHandle) : 0;
                try
                {
                    foreach (var pair in _pdfElemPastePairs)
                    {
                        BaseVisual ghost = pair.Item1;
                        PdfElementVisual src = pair.Item2;
                        // Text elements are not cloned into the page content. The ghost visual
                        // itself is kept on the canvas as an annotation and selected.
                        if (src.ElemType == PdfElemType.Text)
                        {
                            ghost.IsSelected = true;
                            ghost.Render();
                            keptText.Add(ghost);
                            continue;
                        }
                        IntPtr obj = IntPtr.Zero;
                        // An index that is negative or past the end of the source page leaves obj
                        // at zero, and the element is skipped without an error.
                        if (srcHandle != IntPtr.Zero && src.ObjIndex >= 0 && src.ObjIndex < objCount)
                            obj = PdfNativeApi.FPDFPage_GetObject(srcHandle, src.ObjIndex);
                        if (obj != IntPtr.Zero)
                        {
                            // 对象类型须与源元素一致：图片 = 3，路径 = 2 / 表单 = 5
                            int objType = PdfNativeApi.FPDFPageObj_GetType(obj);
                            // The object at that index must still be of the kind the element was
                            // recorded as, so that a shifted index on the source page does not
                            // clone the wrong object.
                            bool matches = src.ElemType == PdfElemType.Image ? objType == 3 : objType == 2 || objType == 5;
                            if (!matches) obj = IntPtr.Zero;
                        }
                        if (obj == IntPtr.Zero) continue;

                        // Rebinds the source element to the handle just looked up, so the clone
                        // works from the live object on the source page.
                        src.PdfHandle = obj;
                        Rect srcBounds = src.BoundsRect;
                        Rect dstBounds = ghost.GetBounds();
                        // The offset moves the source center onto the ghost's center. For example,
                        // a source with X=10 and W=20 has its center at 20, and a ghost with X=100
                        // and W=20 has its center at 110, which gives an X offset of 90.
                        var offset = new Vector(
                            dstBounds.X + dstBounds.Width / 2.0 - (srcBounds.X + srcBounds.Width / 2.0),
                            dstBounds.Y + dstBounds.Height / 2.0 - (srcBounds.Y + srcBounds.Height / 2.0));
                        var inserted = _pdfManager.InsertClonedElement(src, _currentPage, offset, canvasW, canvasH);
                        if (inserted != null)
                        {
                            inserted.IsSelected = true;
                            _pdfElems.Add(inserted);
                            insertedPdf.Add(inserted);
                            // The Contains guard keeps the same visual from being added to the
                            // canvas twice.
                            if (!_pdfOnCanvas.Contains(inserted))
                            {
                                _pdfOnCanvas.Add(inserted);
                                MainCanvas.AddVisual(inserted);
                            }
                            inserted.Render();
                        }
                    }
                }
                catch
                {
                    // On any failure all ghosts are taken off the canvas and the pending lists are
                    // cleared before the exception is rethrown. Paste mode was already switched
                    // off above.
                    foreach (var p in _pasteVisuals) MainCanvas.RemoveVisual(p);
                    _pasteVisuals.Clear();
                    _pdfElemPastePairs.Clear();
                    Cursor = System.Windows.Input.Cursors.Arrow;
                    throw;
                }
                _pdfElemPastePairs.Clear();

                // Ghosts that became kept text annotations stay on the canvas. Every other ghost
                // is removed, because the inserted PDF element now draws the content.
                var keep = new HashSet<BaseVisual>(keptText);
                foreach (var p in _pasteVisuals)
                {
                    if (!keep.Contains(p)) MainCanvas.RemoveVisual(p);
                }
                _pasteVisuals.Clear();

                if (insertedPdf.Count > 0 || keptText.Count > 0)
                {
                    // The old PDF element selection and canvas selection are both cleared, so only
                    // the newly pasted items end up selected.
                    ClearPdfElemSelection();
                    foreach (var v in _selection)
                    {
                        v.IsSelected = false;
                        v.Render();
                    }
                    _selection.Clear();
                    foreach (var v in keptText)
                    {
                        v.IsSelected = true;
                        v.Render();
                        _selection.Add(v);
                    }
                    // Text annotations go to the ordinary "add" history. Cloned PDF objects are
                    // recorded separately, as a byte-level PDF action.
                    if (keptText.Count > 0) Record("add", keptText);

                    bool refreshed = true;
                    // The page is re-rendered only when PDF objects were inserted and a
                    // pre-snapshot exists. Without a snapshot this whole block is skipped and the
                    // inserted elements are not added to the selection.
                    if (insertedPdf.Count > 0 && preBytes != null)
                    {
                        _pdfManager.MarkPageDirty(_currentPage);
                        RefreshResult result = RefreshPdfBackground();
                        // FailedAfterSwap leaves the inserted elements out of the selection and
                        // out of the history, and later makes the properties panel fall back to a
                        // kept text item.
                        if (result == RefreshResult.FailedAfterSwap)
                        {
                            refreshed = false;
                        }
                        else if (result == RefreshResult.Success)
                        {
                            // The post snapshot is taken only after a successful refresh, so redo
                            // restores the bytes that contain the inserted objects.
                            byte[] postBytes = (byte[])_openedPdfBytes.Clone();
                            restore.pasteGetPre = MakeSnapshotGetter(preBytes);
                            restore.pasteGetPost = MakeSnapshotGetter(postBytes);
                            PdfRecord(new global::Editing.PdfActionCommand(restore.pastePageIdx, new Action(restore.RestorePastePreBytes), new Action(restore.RestorePastePostBytes)));
                            foreach (var pv in insertedPdf)
                            {
                                pv.IsSelected = true;
                                pv.Render();
                                _selection.Add(pv);
                            }
                        }
                        else
                        {
                            // Any other refresh result still selects the inserted elements, but no
                            // PDF undo step is registered for them.
                            foreach (var pv in insertedPdf)
                            {
                                pv.IsSelected = true;
                                pv.Render();
                                _selection.Add(pv);
                            }
                        }
                    }

                    // The properties panel prefers the first inserted PDF element. If there is
                    // none, or the refresh failed after the swap, it uses the first kept text
                    // annotation.
                    BaseVisual first = refreshed ? insertedPdf.FirstOrDefault() : null;
                    if (first == null) first = keptText.FirstOrDefault();
                    if (first != null) FillPanel(first);
                    UpdateSelectionStatus();
                    UpdateDeleteSelBtnVisibility();
                    MarkDirty();
                    InsertThenReconcilePdfPasteGroup();
                }
                return;
            }

            _pdfElemPasteMode = false;
            _pdfElemPastePairs.Clear();
            // On the ordinary path, the pasted group is clamped to the canvas's current rendered
            // size before it is committed.
            double cw = MainCanvas.ActualWidth, ch = MainCanvas.ActualHeight;
            ClampGroupToPage(_pasteVisuals, cw, ch);
            // The list is copied before _pasteVisuals is cleared, so the history entry and the
            // selection keep their references.
            var pasted = new List<BaseVisual>(_pasteVisuals);
            _pasteVisuals.Clear();
            ReconcileModeAfterPaste(pasted);
            foreach (var v in pasted)
            {
                v.IsSelected = true;
                v.Render();
            }
            // History is recorded before the selection is rebuilt. A fresh list is passed, so
            // later changes to pasted do not reach the record.
            Record("add", new List<BaseVisual>(pasted));
            ClearSel(true);
            foreach (var v in pasted) _selection.Add(v);
            // With a single item its properties are shown. With several items they are shown only
            // when all share one type, using the last one.
            if (_selection.Count == 1) FillPanel(_selection[0]);
            else if (_selection.Count > 1 && AreAllSameType(_selection)) FillPanel(_selection.Last());
            UpdateDeleteSelBtnVisibility();
            UpdateSelectionStatus();
            MarkDirty();

            // 布局完成后再同步一次属性面板与状态栏
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // The lambda reads _selection when it runs, so it reflects any selection changes
                // made between the commit and the Loaded pass.
                if (_selection.Count == 1) FillPanel(_selection[0]);
                else if (_selection.Count > 1 && AreAllSameType(_selection)) FillPanel(_selection.Last());
                UpdateDeleteSelBtnVisibility();
                UpdateSelectionStatus();
            }));
        }

        private void CancelPaste()
        {
            // Nothing happens unless a paste is pending, so calling this twice is harmless.
            if (!_pasteMode) return;
            _pasteMode = false;
            Cursor = System.Windows.Input.Cursors.Arrow;
            // Every ghost is removed, including text ghosts, because nothing has been committed
            // yet.
            foreach (var p in _pasteVisuals) MainCanvas.RemoveVisual(p);
            _pasteVisuals.Clear();

            // PDF 元素粘贴模式的额外清理
            _pdfElemPasteMode = false;
            _pdfElemPastePairs.Clear();

            // 恢复图片编辑组可用性
            ApplyImageEditGroupAvailability();
        }

        // 深拷贝：使副本与原件完全独立（修改副本不影响原件）。
        private static BaseVisual CloneVisual(BaseVisual src)
        {
            // Properties common to all visuals are copied after the type-specific copy. A null
            // result, from an unhandled type, is returned unchanged.
            var dst = CloneVisualCore(src);
            if (dst != null)
            {
                // Copying IsDocumentContent and LayerName keeps the clone on the same layer and
                // with the same document-content flag as the source.
                dst.IsDocumentContent = src.IsDocumentContent;
                dst.LayerName = src.LayerName;
            }
            return dst;
        }

        // 各控件各自的显式深拷贝（每条分支都新建对象，不共享可变状态）
        private static BaseVisual CloneVisualCore(BaseVisual src)
        {
            // The type checks run in order, and the first match decides which branch copies the
            // visual.
            if (src is PastedImageVisual pi)
                return new PastedImageVisual { Image = pi.Image, P1 = pi.P1, P2 = pi.P2, MainColor = pi.MainColor, OriginalImage = pi.OriginalImage, TotalRotationDeg = pi.TotalRotationDeg };
            if (src is ShapeVisual s)
                return new ShapeVisual { P1 = s.P1, P2 = s.P2, ShapeType = s.ShapeType, LineWidth = s.LineWidth, MainColor = s.MainColor, FillColor = s.FillColor, StrokeKind = s.StrokeKind };
            // Bands is copied into a new list, so moving the clone's bands does not move the
            // original's. A null list stays null.
            if (src is HighlightVisual h)
                return new HighlightVisual { P1 = h.P1, P2 = h.P2, Bands = h.Bands == null ? null : new System.Collections.Generic.List<System.Windows.Rect>(h.Bands), FillColor = h.FillColor };
            if (src is EraseVisual er)
                return er.CloneErase();
            // A null Bends list becomes an empty list in the clone, not null.
            if (src is LineVisual l)
                return new LineVisual { P1 = l.P1, P2 = l.P2, Bends = l.Bends == null ? new System.Collections.Generic.List<System.Windows.Point>() : new System.Collections.Generic.List<System.Windows.Point>(l.Bends), LineWidth = l.LineWidth, MainColor = l.MainColor, ArrowSize = l.ArrowSize, ArrowRatio = l.ArrowRatio, StartStyle = l.StartStyle, EndStyle = l.EndStyle, StrokeKind = l.StrokeKind };
            if (src is DimensionVisual d)
                return new DimensionVisual { P1 = d.P1, P2 = d.P2, HeightPt = d.HeightPt, TextContent = d.TextContent, FontSize = d.FontSize, FontFamily = d.FontFamily, FontBold = d.FontBold, LineWidth = d.LineWidth, TailWidth = d.TailWidth, ArrowSize = d.ArrowSize, ArrowRatio = d.ArrowRatio, MainColor = d.MainColor, ExtLineColor = d.ExtLineColor, TextColor = d.TextColor, TextBgColor = d.TextBgColor, TextBorderColor = d.TextBorderColor, TextBorderWidth = d.TextBorderWidth, TextDistance = d.TextDistance, Overshoot = d.Overshoot, TextShift = d.TextShift, ScaleFactor = d.ScaleFactor, ScalePrefix = d.ScalePrefix, ScaleUnit = d.ScaleUnit, IsAutoText = d.IsAutoText, StartStyle = d.StartStyle, EndStyle = d.EndStyle, Mode = d.Mode };
            if (src is AngleDimensionVisual ad)
                return new AngleDimensionVisual { RayStart = ad.RayStart, Vertex = ad.Vertex, RayEnd = ad.RayEnd, ArcPoint = ad.ArcPoint, TextContent = ad.TextContent, FontSize = ad.FontSize, FontFamily = ad.FontFamily, FontBold = ad.FontBold, LineWidth = ad.LineWidth, TailWidth = ad.TailWidth, ArrowSize = ad.ArrowSize, ArrowRatio = ad.ArrowRatio, MainColor = ad.MainColor, ExtLineColor = ad.ExtLineColor, TextColor = ad.TextColor, TextBgColor = ad.TextBgColor, TextBorderColor = ad.TextBorderColor, TextBorderWidth = ad.TextBorderWidth, TextDistance = ad.TextDistance, Overshoot = ad.Overshoot, IsAutoText = ad.IsAutoText, StartStyle = ad.StartStyle, EndStyle = ad.EndStyle };
            // The stamp gets a fresh StampId, so the copy is a distinct stamp and not a second
            // reference to the original's id.
            if (src is StampVisual st)
                return new StampVisual { Center = st.Center, Scale = st.Scale, RotationDeg = st.RotationDeg, MainColor = st.MainColor, FillColor = st.FillColor, LineWidth = st.LineWidth, FontSize = st.FontSize, TextContent = st.TextContent, DateText = st.DateText, SignText = st.SignText, ShowDate = st.ShowDate, ShowSign = st.ShowSign, StampForm = st.StampForm, DatePlacement = st.DatePlacement, UseImageSign = st.UseImageSign, SignImage = st.SignImage, SignImagePath = st.SignImagePath, UseImageStamp = st.UseImageStamp, StampImage = st.StampImage, StampImagePath = st.StampImagePath, SeamEnabled = st.SeamEnabled, SeamEndPage = st.SeamEndPage, SeamId = st.SeamId, SeamCopy = st.SeamCopy, SeamClip = st.SeamClip, PageCopy = st.PageCopy, StampId = System.Guid.NewGuid(), FontFamily = st.FontFamily, FontBold = st.FontBold };
            if (src is SymbolVisual sym)
                return new SymbolVisual { Center = sym.Center, Scale = sym.Scale, RotationDeg = sym.RotationDeg, MainColor = sym.MainColor, FillColor = sym.FillColor, LineWidth = sym.LineWidth, TextContent = sym.TextContent, SymbolKind = sym.SymbolKind };
            if (src is TallyVisual ty)
                return ty.CloneTally();
            if (src is AreaDimensionVisual ar)
            {
                var a = new AreaDimensionVisual { LineWidth = ar.LineWidth, TailWidth = ar.TailWidth, TextDistance = ar.TextDistance, MainColor = ar.MainColor, ExtLineColor = ar.ExtLineColor, TextColor = ar.TextColor, TextBgColor = ar.TextBgColor, TextBorderColor = ar.TextBorderColor, TextBorderWidth = ar.TextBorderWidth, FontSize = ar.FontSize, FontFamily = ar.FontFamily, FontBold = ar.FontBold, ScaleFactor = ar.ScaleFactor, ScalePrefix = ar.ScalePrefix, ScaleUnit = ar.ScaleUnit, IsAutoText = ar.IsAutoText, TextContent = ar.TextContent, PerimShift = ar.PerimShift, LabelPlaced = ar.LabelPlaced, LabelPos = ar.LabelPos };
                // The outline and each hole ring are copied into new lists. Null rings in Holes
                // are dropped from the copy.
                a.Pts = ar.Pts.ToList();
                foreach (var ring in ar.Holes) if (ring != null) a.Holes.Add(ring.ToList());
                return a;
            }
            if (src is PolylineMeasureVisual pm)
                return new PolylineMeasureVisual { LineWidth = pm.LineWidth, MainColor = pm.MainColor, TextColor = pm.TextColor, TextBgColor = pm.TextBgColor, TextBorderColor = pm.TextBorderColor, TextBorderWidth = pm.TextBorderWidth, FontSize = pm.FontSize, FontFamily = pm.FontFamily, FontBold = pm.FontBold, ScaleFactor = pm.ScaleFactor, ScalePrefix = pm.ScalePrefix, ScaleUnit = pm.ScaleUnit, IsAutoText = pm.IsAutoText, TextContent = pm.TextContent, LabelPlaced = pm.LabelPlaced, LabelPos = pm.LabelPos, Pts = pm.Pts.ToList() };
            if (src is SmartAnnotationVisual bl)
            {
                // 未被手动拖动过（TipOffset==(0,0)）且非文本型时，粘贴后尖端取默认 135° 方向并清空折点；
                // 已有自定义偏移则原样保留。
                bool blDefault = bl.TipOffset.X == 0 && bl.TipOffset.Y == 0 && !bl.ShapeType.StartsWith("文本");
                double blAngle = 3.0 * System.Math.PI / 4.0;
                double blLen = bl.ShapeType == "圆形(水滴)" ? 50.0 : 110.0;
                var blTip = blDefault ? new System.Windows.Point(blLen * System.Math.Cos(blAngle), blLen * System.Math.Sin(blAngle)) : bl.TipOffset;
                // The clone is detached from any parent node and its tail is shown. Leader bends
                // are emptied when the default tip is used.
                return new SmartAnnotationVisual { Center = bl.Center, TipOffset = blTip, ShapeType = bl.ShapeType, TextContent = bl.TextContent, FontSize = bl.FontSize, FontFamily = bl.FontFamily, FontBold = bl.FontBold, LineWidth = bl.LineWidth, TailWidth = bl.TailWidth, EndStyle = bl.EndStyle, EndSize = bl.EndSize, ArrowRatio = bl.ArrowRatio, MainColor = bl.MainColor, FillColor = bl.FillColor, TextColor = bl.TextColor, TextBgColor = bl.TextBgColor, TextBorderColor = bl.TextBorderColor, TextBorderWidth = bl.TextBorderWidth, TextMarkdown = bl.TextMarkdown, TextDirection = bl.TextDirection, LeaderBends = blDefault || bl.LeaderBends == null ? new System.Collections.Generic.List<System.Windows.Point>() : new System.Collections.Generic.List<System.Windows.Point>(bl.LeaderBends), ParentNode = null, ParentDir = null, HideTail = false };
            }
            if (src is FreehandVisual fh)
                return new FreehandVisual { Points = new System.Collections.Generic.List<System.Windows.Point>(fh.Points), LineWidth = fh.LineWidth, MainColor = fh.MainColor, StrokeKind = fh.StrokeKind };
            if (src is PolylineVisual pl)
                return new PolylineVisual { Points = new System.Collections.Generic.List<System.Windows.Point>(pl.Points), LineWidth = pl.LineWidth, MainColor = pl.MainColor, StrokeKind = pl.StrokeKind, FillColor = pl.FillColor, PathData = pl.PathData, PathEvenOdd = pl.PathEvenOdd, IsClosed = pl.IsClosed };
            if (src is RegularPolygonVisual rp)
                return new RegularPolygonVisual { Center = rp.Center, Radius = rp.Radius, Sides = rp.Sides, RotationDeg = rp.RotationDeg, LineWidth = rp.LineWidth, MainColor = rp.MainColor, FillColor = rp.FillColor, StrokeKind = rp.StrokeKind };
            // Types not listed above give null, and CloneVisual passes that null back to its
            // caller.
            return null;
        }

        /// <summary>
        /// A scale text counts as effective only if it parses to a finite number that is neither 0
        /// nor 100. Negative values pass here, and the apply handler rejects them on its own.
        /// </summary>
        private static bool IsEffectiveScale(string text)
        {
            if (!global::Licensing.NumberText.TryParseFinite(text, out double v)) return false;
            if (Math.Abs(v) < 1e-9) return false; // 0 无效
            if (Math.Abs(v - 100) < 1e-9) return false; // 100（100% ）视为无效
            return true;
        }

        /// <summary>
        /// Raises the suppression flag while writing the mirror box, so that box's TextChanged
        /// handler returns early instead of writing back. The earlier flag value is restored even
        /// if the assignment throws.
        /// </summary>
        private static void SyncScaleMirrorText(TextBox dst, string text, ref bool sup) { bool o = sup; sup = true; try { dst.Text = text; } finally { sup = o; } }

        // ---------------- PDF 元素 · 等比缩放同步 ----------------
        private bool PdfUniformScale => FindName("ChkPdfUniformScale") is CheckBox c && c.IsChecked == true;

        private void ChkPdfUniformScale_Changed(object sender, RoutedEventArgs e)
        {
            // Turning uniform scaling on copies X into Y at once. Turning it off leaves both
            // values as they are.
            if (PdfUniformScale && FindName("NumPdfScaleX") is TextBox sx && FindName("NumPdfScaleY") is TextBox sy) SyncScaleMirrorText(sy, sx.Text, ref _supPdfScaleSync);
        }

        private void NumPdfScaleX_TextChanged(object sender, TextChangedEventArgs e)
        {
            // _supPdfProp is set while the apply handler resets the fields to 100. This guard
            // keeps that reset from re-running the mirroring and the button update.
            if (_supPdfScaleSync || _supPdfProp) return;
            var sx = FindName("NumPdfScaleX") as TextBox; var sy = FindName("NumPdfScaleY") as TextBox;
            if (PdfUniformScale && sx != null && sy != null) SyncScaleMirrorText(sy, sx.Text, ref _supPdfScaleSync);
            // Both fields must be effective. With uniform scaling off, X=100 and Y=50 keeps the
            // button disabled, because 100 counts as no change.
            if (FindName("BtnPdfApplyScaleBtn") is Button bs) bs.IsEnabled = IsEffectiveScale(sx?.Text) && IsEffectiveScale(sy?.Text);
        }

        private void NumPdfScaleY_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_supPdfScaleSync || _supPdfProp) return;
            var sx = FindName("NumPdfScaleX") as TextBox; var sy = FindName("NumPdfScaleY") as TextBox;
            // Mirror of the X handler: with uniform scaling on, Y's text is copied into X.
            if (PdfUniformScale && sx != null && sy != null) SyncScaleMirrorText(sx, sy.Text, ref _supPdfScaleSync);
            if (FindName("BtnPdfApplyScaleBtn") is Button bs) bs.IsEnabled = IsEffectiveScale(sx?.Text) && IsEffectiveScale(sy?.Text);
        }

        // ---------------- 缩放图片串接镜像 ----------------
        private bool ImgUniformScale => FindName("ChkImgUniformScale") is CheckBox c && c.IsChecked == true;

        private void ChkImgUniformScale_Changed(object sender, RoutedEventArgs e)
        {
            // Same behaviour as the PDF checkbox, but for the image scale fields and their own
            // suppression flag.
            if (ImgUniformScale && FindName("NumImgScaleX") is TextBox sx && FindName("NumImgScaleY") is TextBox sy) { SyncScaleMirrorText(sy, sx.Text, ref _supImgScaleSync); }
        }
        private void NumImgScaleX_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The image fields are guarded by _supProp, where the PDF fields use _supPdfProp.
            if (_supImgScaleSync || _supProp) return;
            var sx = FindName("NumImgScaleX") as TextBox; var sy = FindName("NumImgScaleY") as TextBox;
            if (ImgUniformScale && sx != null && sy != null) SyncScaleMirrorText(sy, sx.Text, ref _supImgScaleSync);
            // The image apply button follows the same rule: both texts must be effective scales.
            if (FindName("BtnImgApplyScaleBtn") is Button bis) bis.IsEnabled = IsEffectiveScale(sx?.Text) && IsEffectiveScale(sy?.Text);
        }
        private void NumImgScaleY_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_supImgScaleSync || _supProp) return;
            var sx = FindName("NumImgScaleX") as TextBox; var sy = FindName("NumImgScaleY") as TextBox;
            if (ImgUniformScale && sx != null && sy != null) SyncScaleMirrorText(sx, sy.Text, ref _supImgScaleSync);
            if (FindName("BtnImgApplyScaleBtn") is Button bis) bis.IsEnabled = IsEffectiveScale(sx?.Text) && IsEffectiveScale(sy?.Text);
        }

        private void NumImgScale_TextChanged(object sender, TextChangedEventArgs e) { }

        // ---------------- PDF 元素 · 缩放 / 旋转 ----------------
        // 缩放以所选元素中心（PDF 坐标）的平均值为固定点；页面旋转为 90°/270° 时 X/Y 比例互换。

        private void BtnPdfApplyScale_Click(object sender, RoutedEventArgs e)
        {
            // The undo object holds the center, the factors, the items and the page, so both
            // directions of the scale can be replayed later.
            var undo = new ForwardScaleUndo();
            undo.Owner = this;
            var items = EditablePdfSelection;
            if (items.Count == 0) return;
            // Inputs are percentages. Values that are non-numeric, zero or negative cancel the
            // action without any change.
            if (!(FindName("NumPdfScaleX") is TextBox nx) || !global::Licensing.NumberText.TryParseFinite(nx.Text, out double sx) || sx <= 0) return;
            if (!(FindName("NumPdfScaleY") is TextBox ny) || !global::Licensing.NumberText.TryParseFinite(ny.Text, out double sy) || sy <= 0) return;
            // 150% becomes a factor of 1.5 below. An exact 100/100 pair returns here, so no empty
            // history step is registered.
            if (sx == 100 && sy == 100) return; // 无缩放，不登记历史记录
            double fsx = sx / 100.0, fsy = sy / 100.0;

            if (!TryGetValidCanvasSize(out double cw, out double ch)) return;
            (double wPt, double hPt) = _pdfManager.GetPageSizePt(_currentPage);
            if (wPt <= 0 || hPt <= 0) return;
            // Pixels per PDF point on each axis, used to map canvas centers into page coordinates.
            double unitX = cw / wPt, unitY = ch / hPt;
            int rotR = _pdfManager.GetPageRotation(_currentPage);
            // An odd rotation value from GetPageRotation swaps the factors, because canvas X then
            // runs along the page's Y axis.
            bool swap = rotR % 2 == 1;
            double effSx = swap ? fsy : fsx;
            double effSy = swap ? fsx : fsy;

            // 画布中心点经公共映射函数换算到 PDF 坐标后取平均
            _pdfManager.GetVisibleBoxOrigin(_currentPage, out double boxLeft, out double boxTop);
            double sumCx = 0, sumCy = 0;
            int cnt = 0;
            foreach (var pdfItem in items)
            {
                var b = pdfItem.BoundsRect;
                PdfElementManager.MapCanvasPointToPdfPoint(rotR, b.X + b.Width / 2.0, b.Y + b.Height / 2.0,
                    wPt, hPt, unitX, unitY, boxLeft, boxTop, out double ppx, out double ppy);
                sumCx += ppx; sumCy += ppy; cnt++;
            }
            // cnt equals items.Count, which is at least 1 by this point, so the average cannot
            // divide by zero.
            if (cnt == 0) return;
            double cx = sumCx / cnt, cy = sumCy / cnt;

            // 登记缩放参数与元素列表用于撤销/重做
            undo.ForwardCenterX = cx; undo.ForwardCenterY = cy; undo.ForwardScaleX = effSx; undo.ForwardScaleY = effSy;
            // The list is copied, so later changes to the selection do not change what undo and
            // redo touch.
            undo.fwdItems = new List<PdfElementVisual>(items);
            undo.ForwardManager = _pdfManager;
            undo.fwdPage = _currentPage;
            for (int i = 0; i < undo.fwdItems.Count; i++)
            {
                var pdfItem = undo.fwdItems[i];
                // Elements with no native handle are skipped, but they stay in fwdItems for the
                // recorded command.
                if (pdfItem.PdfHandle == System.IntPtr.Zero) continue;
                // Example: cx=200 and effSx=1.5 give fcx=-100, so under x·1.5 - 100 a point at 200
                // stays at 200 and the scale pivots on the averaged center.
                double fcx = cx * (1.0 - effSx); // 绕 (cx,cy) 缩放所需的平移
                double fcy = cy * (1.0 - effSy);
                PdfElementVisual.TransformPreservingStroke(pdfItem, effSx, effSy, fcx, fcy);
                // Both the object and the page are flagged dirty, so the page content is
                // regenerated before the background is re-rendered.
                PdfNativeApi.FPDFPageObj_MarkDirty(pdfItem.PdfHandle);
                _pdfManager?.MarkPageDirty(_currentPage);
            }
            // Undo applies the inverse forward scale and redo reapplies it. Both act on the same
            // items and page.
            PdfRecord(new global::Editing.PdfTouchedActionCommand(undo.fwdPage, new Action(undo.ApplyInverseForwardScale), new Action(undo.ApplyForwardScale), undo.fwdItems));

            // 应用后百分比归为 100（100% 视为无效），避免重复等乘
            bool cx2 = _supPdfProp; _supPdfProp = true;
            try
            {
                if (nx != null) nx.Text = "100";
                if (ny != null) ny.Text = "100";
            }
            finally { _supPdfProp = cx2; }

            // Disabled explicitly, because the suppressed handlers will not recompute it for the
            // 100/100 fields.
            if (FindName("BtnPdfApplyScaleBtn") is Button btn) btn.IsEnabled = false;
            MarkDirty();
            // The refresh result is not checked here, and the history entry was registered before
            // it.
            RefreshPdfBackground();
        }

        private void BtnPdfApplyRotate_Click(object sender, RoutedEventArgs e)
        {
            var items = EditablePdfSelection;
            if (items.Count == 0) return;

            // A text that does not parse as a finite number leaves the elements untouched.
            if (!(FindName("NumPdfRotate") is TextBox tb) || !global::Licensing.NumberText.TryParseFinite(tb.Text, out double deg)) return;
            if (!IsEffectiveRotation(tb.Text)) return; // 空/无效 => 不登记历史记录

            ApplyPdfRotation(items, deg);
        }

        private void BtnPdfRotate90_Click(object sender, RoutedEventArgs e)
        {
            var items = EditablePdfSelection;
            if (items.Count == 0) return;

            // The 90° button skips the text box and always rotates by a fixed 90 degrees through
            // the same ApplyPdfRotation path.
            ApplyPdfRotation(items, 90);
        }

    }
}
