/*
 * Routes each mouse move over the viewport to whichever interaction is active, checked in a fixed
 * priority order where the first matching state handles the move and returns. Exclusive modes come
 * first: splitter drag, view panning, text selection, highlight reselection, panning, erase and
 * OCR bands, and rubber banding. Then, if the canvas is visible and nothing is being dragged, the
 * cursor shape and snap indicator are updated for hover. After that come handle dragging of one
 * visual or PDF element, moving the whole selection, and live previews for multi-click drawing
 * tools. The choice depends on fields such as _drawStep, _mode, _selection, _dragHandle and
 * _dragStart, which these branches read and advance on each move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PdfTools;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        // -------------------------------------------------------------
        // 视口鼠标移动：平移、逐字选择、绘制预览、拖动与缩放
        // -------------------------------------------------------------
        private void Viewport_MouseMove(object s, MouseEventArgs e)
        {
            // Splitter dragging outranks every other state, so no tool or hover logic sees this
            // move.
            if (ViewSplitDragging)
            {
                DragViewSplit(e.GetPosition(MainCanvas));
                e.Handled = true;
                return;
            }

            if (_isPanningView)
            {
                // Measured against ViewportBorder, not the canvas, because scrolling moves the
                // canvas and a canvas-relative point would shift under the cursor. Moving the
                // mouse 10 units right lowers the horizontal offset by 10, so the content follows
                // the hand.
                Point viewPos = e.GetPosition(ViewportBorder);
                ViewportScroll.ScrollToHorizontalOffset(ViewportScroll.HorizontalOffset - (viewPos.X - _lastPanView.X));
                ViewportScroll.ScrollToVerticalOffset(ViewportScroll.VerticalOffset - (viewPos.Y - _lastPanView.Y));
                // Storing the new point makes each move's delta incremental rather than relative
                // to where the pan began.
                _lastPanView = viewPos;
                e.Handled = true;
                return;
            }

            if (_isSelectingText)
            {
                UpdateCharSelection(e.GetPosition(MainCanvas));
                e.Handled = true;
                return;
            }

            if (_hlReselect != null)
            {
                UpdateHighlightReselect(e.GetPosition(MainCanvas));
                e.Handled = true;
                return;
            }

            // Same drag-to-scroll as above, but with its own _lastPan anchor and without marking
            // the event handled.
            if (_isPanning)
            {
                Point panPos = e.GetPosition(ViewportBorder);
                ViewportScroll.ScrollToHorizontalOffset(ViewportScroll.HorizontalOffset - (panPos.X - _lastPan.X));
                ViewportScroll.ScrollToVerticalOffset(ViewportScroll.VerticalOffset - (panPos.Y - _lastPan.Y));
                _lastPan = panPos;
                return;
            }

            // Each band or polygon mode gets the canvas point and returns, so cursor, snapping and
            // drag logic below do not run during it.
            if (_isEraseBand)
            {
                UpdateEraseBand(e.GetPosition(MainCanvas));
                return;
            }

            if (_isErasePoly)
            {
                UpdateErasePolyPreview(e.GetPosition(MainCanvas));
                return;
            }

            if (_ocrSnipBand)
            {
                UpdateOcrSnipBand(e.GetPosition(MainCanvas));
                return;
            }

            if (_isRubberBanding)
            {
                UpdateRubberBand(e.GetPosition(MainCanvas));
                return;
            }

            // Everything after this works on canvas content, so nothing is done while the canvas
            // border is hidden.
            if (CanvasBorder.Visibility != Visibility.Visible)
                return;

            // cx is the canvas-space point used by all later branches; clamping and snapping may
            // overwrite it before it is applied.
            Point cx = e.GetPosition(MainCanvas);

            // 拖动 PDF 元素或粘贴时允许移出画布范围
            bool pdfDragging = (_drawStep == 98 || _drawStep == 99) && PdfElemSelectable && HasPdfSelection();
            if (!pdfDragging && !_pasteMode)
            {
                // Outside an 80-unit margin around the canvas, moves are ignored unless a PDF
                // element is being dragged or a paste is in progress. On an 800-wide canvas, X =
                // 870 is processed and X = 881 is dropped.
                if (cx.X < -80d || cx.Y < -80d || cx.X > MainCanvas.ActualWidth + 80d || cx.Y > MainCanvas.ActualHeight + 80d)
                    return;
            }

            // Pasted visuals follow the cursor by the delta since the last move; _pasteCursorPos
            // holds that last point. With nothing to paste, control falls through to the normal
            // handling.
            if (_pasteMode && _pasteVisuals.Count > 0)
            {
                Vector pasteDelta = cx - _pasteCursorPos;
                _pasteCursorPos = cx;
                foreach (BaseVisual pasted in _pasteVisuals)
                    pasted.Move(pasteDelta, null);
                return;
            }

            // 光标形状
            if (_mode == "Select" && _drawStep == 0)
            {
                // WPF hit testing may return a child visual that is not a BaseVisual, or nothing
                // at all; in both cases PickTopmost is asked instead.
                BaseVisual hit = VisualTreeHelper.HitTest(MainCanvas, cx)?.VisualHit as BaseVisual;
                if (hit == null)
                    hit = MainCanvas.PickTopmost(cx);

                if (hit != null && CanSelectVisual(hit))
                {
                    // Handle names map to cursors: body and outer move, TL/BR and TR/BL diagonal
                    // resize, MT/MB vertical, ML/MR horizontal, any other named handle a
                    // crosshair, and no handle the arrow.
                    string selectHandle = hit.HitTestHandle(cx);
                    if (selectHandle == "body" || selectHandle == "outer")
                        Cursor = Cursors.SizeAll;
                    else if (selectHandle == "TL" || selectHandle == "BR")
                        Cursor = Cursors.SizeNWSE;
                    else if (selectHandle == "TR" || selectHandle == "BL")
                        Cursor = Cursors.SizeNESW;
                    else if (selectHandle == "MT" || selectHandle == "MB")
                        Cursor = Cursors.SizeNS;
                    else if (selectHandle == "ML" || selectHandle == "MR")
                        Cursor = Cursors.SizeWE;
                    else if (selectHandle != null)
                        Cursor = Cursors.Cross;
                    else
                        Cursor = Cursors.Arrow;
                }
                else
                {
                    Cursor = Cursors.Arrow;
                }
            }
            else if (!_isPanningView && !_isPanning)
            {
                // Arrow is the default here; it becomes an I-beam only when idle, text hover mode
                // is on and selectable text lies under the point.
                Cursor = Cursors.Arrow;
                if (_drawStep == 0 && TextHoverModeActive() && PointHasSelectableText(cx))
                    Cursor = Cursors.IBeam;

                if (_drawStep == 0)
                {
                    // For drawing tools the snap call is made only for its effect on the snap
                    // indicator, and its returned point is discarded; other modes hide the
                    // indicator.
                    if (_mode == "Line" || _mode == "Rect" || _mode == "Circle" || _mode == "Ellipse" || _mode == "Freehand"
                        || _mode == "Polygon" || _mode == "Polyline" || _mode == "Smart" || _mode == "Text"
                        || _mode == "Dimension" || _mode == "AngleDim" || _mode == "AreaDim")
                        SnapToShapeGroup(cx, null, 8d, null);
                    else
                        HideSnapIndicator();
                }

                if (_drawStep == 0 && _mode == "Stamp")
                {
                    // Stamps have only body and corner handles; when the point is on no handle,
                    // the arrow set above stays.
                    StampVisual hoverStamp = HitTestStamp(cx);
                    if (hoverStamp != null)
                    {
                        string stampHandle = hoverStamp.HitTestHandle(cx);
                        if (stampHandle == "body")
                            Cursor = Cursors.SizeAll;
                        else if (stampHandle == "TL" || stampHandle == "BR")
                            Cursor = Cursors.SizeNWSE;
                        else if (stampHandle == "TR" || stampHandle == "BL")
                            Cursor = Cursors.SizeNESW;
                        else if (stampHandle != null)
                            Cursor = Cursors.Cross;
                    }
                }
            }

            // PDF 元素悬停
            if (PdfElemSelectable && RbSelect != null && RbSelect.IsChecked == true
                && _pickRow == null && _drawStep == 0 && _pdfElems.Count > 0)
            {
                // UpdateHover returns the element and handle under the point, and the cursor is
                // chosen from that handle. When the hover conditions no longer hold, any remaining
                // hover is cleared.
                var (hoveredElem, hoverHandle) = _pdfInteract.UpdateHover(_pdfElems, cx);
                if (hoveredElem != null)
                    Cursor = SelectionController.CursorForHandle(hoverHandle);
            }
            else if (_pdfInteract.Hovered != null)
            {
                _pdfInteract.ClearHover();
            }

            // 拖动手柄
            if (_drawStep == 99)
            {
                // Points are kept on the canvas except while dragging a PDF selection, which may
                // go past the edge.
                if (!HasPdfSelection() || !PdfElemSelectable)
                    cx = Clamp(cx);

                if (PdfElemSelectable && HasPdfSelection())
                {
                    // A non-body handle on a PDF selection resizes only the first PdfElementVisual
                    // in the selection, then returns without reaching the shared status update at
                    // the end of this branch.
                    if (_dragHandle != null && _dragHandle != "body")
                    {
                        PdfElementVisual pv = _selection.OfType<PdfElementVisual>().FirstOrDefault();
                        if (pv != null && _pdfManager != null)
                        {
                            // Page size, canvas size, page rotation and visible box origin let
                            // ComputeResizeTransform map the canvas target into page space. A null
                            // result or a zero handle leaves the element unchanged.
                            var (pageW, pageH) = _pdfManager.GetPageSizePt(_currentPage);
                            Point target = cx;
                            if (ShiftDown())
                                target = KeepAspect(pv.BoundsRect, _dragHandle, cx);

                            TryGetValidCanvasSize(out double canvasW, out double canvasH);
                            int rotation = _pdfManager.GetPageRotation(_currentPage);
                            _pdfManager.GetVisibleBoxOrigin(_currentPage, out double originX, out double originY);

                            var resize = pv.ComputeResizeTransform(_dragHandle, target, pageW, pageH, canvasW, canvasH, rotation, originX, originY);
                            if (resize.HasValue && pv.PdfHandle != IntPtr.Zero)
                            {
                                var (scaleX, scaleY, offsetX, offsetY) = resize.Value;
                                // The transform is applied as a scale-and-offset matrix with zero
                                // shear terms. The object and its page are then marked dirty and
                                // the element re-rendered.
                                PdfNativeApi.FPDFPageObj_Transform(pv.PdfHandle, scaleX, 0d, 0d, scaleY, offsetX, offsetY);
                                pv.RestoreStrokeWidth();
                                PdfNativeApi.FPDFPageObj_MarkDirty(pv.PdfHandle);
                                _pdfManager.MarkPageDirty(_currentPage);
                                pv.Render();
                                MarkDirty();
                                UpdateSelectionStatus();
                            }
                        }
                        return;
                    }

                    // Moving a PDF selection: the raw delta is clamped across all selected PDF
                    // elements and added to the running total in _pdfInteract. _dragStart advances
                    // so the next move is incremental.
                    Vector elemDelta = ClampPdfDragDelta(cx - _dragStart, _selection.OfType<PdfElementVisual>().ToList());
                    _dragStart = cx;
                    _pdfInteract.AddDragDelta(elemDelta);
                    foreach (PdfElementVisual elem in _selection.OfType<PdfElementVisual>())
                    {
                        elem.Move(new Vector(elemDelta.X, elemDelta.Y), null);
                        _pdfManager?.MarkPageDirty(_currentPage);
                    }
                    MarkDirty();
                    UpdateSelectionStatus();
                    return;
                }

                if (Single != null)
                {
                    // Circle radius drag keeps the whole circle inside the canvas, moving the
                    // centre if needed. On a 100×100 canvas with centre (10,50) and cursor
                    // (40,50), radius 30 pushes the centre to (30,50). The cap min(30,70,50,50) =
                    // 30 keeps the radius, and cx becomes (60,50).
                    if (_dragHandle == "radius" && Single is ShapeVisual circle && circle.ShapeType == "Circle")
                    {
                        // 圆半径拖动：圆心与半径都限制在画布内
                        double cw = MainCanvas.ActualWidth;
                        double ch = MainCanvas.ActualHeight;
                        double radius = (cx - circle.P1).Length;
                        if (radius < 1d)
                            radius = 1d;
                        double centerX = circle.P1.X;
                        double centerY = circle.P1.Y;
                        if (centerX - radius < 0d) centerX = radius;
                        if (centerX + radius > cw) centerX = cw - radius;
                        if (centerY - radius < 0d) centerY = radius;
                        if (centerY + radius > ch) centerY = ch - radius;
                        double maxRadius = Math.Min(Math.Min(centerX, cw - centerX), Math.Min(centerY, ch - centerY));
                        if (radius > maxRadius)
                            radius = Math.Max(1d, maxRadius);
                        circle.P1 = new Point(centerX, centerY);
                        Vector dir = cx - new Point(centerX, centerY);
                        // A cursor on the centre gives a zero vector that cannot be normalized, so
                        // a rightward direction is used instead.
                        if (dir.Length < 0.001)
                            dir = new Vector(1d, 0d);
                        else
                            dir.Normalize();
                        cx = new Point(centerX + dir.X * radius, centerY + dir.Y * radius);
                    }
                    else if (!(Single is DimensionVisual && (_dragHandle == "p1" || _dragHandle == "p2"
                        || _dragHandle == "hpt1" || _dragHandle == "hpt2" || _dragHandle == "hpt")))
                    {
                        // Adding the grab offset keeps the annotation from jumping so that its
                        // centre lands on the cursor; the result is then clamped.
                        if (_dragHandle == "body" && Single is SmartAnnotationVisual bodySmart)
                            cx = ClampSmartCenter(bodySmart, cx + _smartBodyGrabOffset);
                        else if (Single is PastedImageVisual img && ShiftDown())
                            cx = KeepAspect(img.GetBounds(), _dragHandle, cx);
                    }

                    bool orthoSnapped = false;
                    // Alt on a line endpoint snaps it orthogonally relative to the other endpoint.
                    // The flag then stops the shape snapping below from overriding that result.
                    if (Single is LineVisual line && (_dragHandle == "p1" || _dragHandle == "p2") && AltDown())
                    {
                        cx = SnapOrtho(_dragHandle == "p1" ? line.P2 : line.P1, cx);
                        orthoSnapped = true;
                    }

                    // Handle snapping applies only to the handles listed per type; body and outer
                    // drags of plain shapes are snapped later as a whole translation instead.
                    if (!orthoSnapped && _dragHandle != "outer" && _dragHandle != "body"
                        && (Single is LineVisual || Single is ShapeVisual || Single is FreehandVisual
                            || Single is RegularPolygonVisual || Single is PolylineVisual))
                    {
                        cx = SnapToShapeGroup(cx, Single, 8d, null);
                    }
                    else if (Single is SmartAnnotationVisual && _dragHandle == "tip")
                    {
                        cx = SnapToShapeGroup(cx, Single, 8d, null);
                    }
                    else if (Single is DimensionVisual && (_dragHandle == "p1" || _dragHandle == "p2"))
                    {
                        cx = SnapToShapeGroup(cx, Single, 8d, null);
                    }
                    else if (Single is AngleDimensionVisual
                        && (_dragHandle == "p1" || _dragHandle == "vtx" || _dragHandle == "p2" || _dragHandle == "arc"))
                    {
                        cx = SnapToShapeGroup(cx, Single, 8d, null);
                    }
                    else if (Single is AreaDimensionVisual
                        && (_dragHandle == "txt" || _dragHandle == "perim"
                            || (_dragHandle != null && _dragHandle.Length > 1 && _dragHandle[0] == 'v'
                                && int.TryParse(_dragHandle.Substring(1), out _))))
                    {
                        cx = SnapToShapeGroup(cx, Single, 8d, null);
                    }

                    if (_dragHandle == "body" && Single is SmartAnnotationVisual dragged)
                    {
                        // 拖动主体时脱离父节点，保留当前位置
                        if (_smartBodyArm == dragged && (dragged.ParentNode != null || dragged.SnapHost != null))
                        {
                            _smartBodyArm.DetachFromParentKeepPos();
                            _smartBodyArm.HideTail = true;
                            _smartBodyArm.Render();
                        }
                        dragged.MoveHandle("body", cx);
                        // After the body moves, translation snapping is checked for just this
                        // annotation.
                        UpdateBodyTranslateSnap(new BaseVisual[] { dragged }, 8d);
                    }
                    else
                    {
                        Single.MoveHandle(_dragHandle, cx);
                    }

                    // Dimension types refresh their info panel from the visual's new geometry.
                    if (Single is DimensionVisual dimVisual)
                        UpdateDimInfoFromDv(dimVisual);
                    else if (Single is AngleDimensionVisual angVisual)
                        UpdateAngInfoFromAv(angVisual);
                    else if (Single is AreaDimensionVisual areaVisual)
                        UpdateAreaInfoFromAv(areaVisual);

                    // Line endpoints are clamped to the canvas after any handle move, one
                    // coordinate at a time. On a 100×100 canvas, P2 at (-5,120) becomes (0,100).
                    if (Single is LineVisual clampedLine)
                    {
                        double lineMaxX = MainCanvas.ActualWidth;
                        double lineMaxY = MainCanvas.ActualHeight;
                        clampedLine.P1 = new Point(Math.Max(0d, Math.Min(lineMaxX, clampedLine.P1.X)), Math.Max(0d, Math.Min(lineMaxY, clampedLine.P1.Y)));
                        clampedLine.P2 = new Point(Math.Max(0d, Math.Min(lineMaxX, clampedLine.P2.X)), Math.Max(0d, Math.Min(lineMaxY, clampedLine.P2.Y)));
                        clampedLine.Render();
                    }

                    // Tail length is the Euclidean length of TipOffset, so an offset of (3,4)
                    // gives 5. Drop shapes, detected by the substring in ShapeType, write it to
                    // NumWTL and the others to NumTL.
                    if (Single is SmartAnnotationVisual tailed && (_dragHandle == "tip" || (_dragHandle == "body" && !tailed.HideTail)))
                    {
                        double tailLength = Math.Sqrt(tailed.TipOffset.X * tailed.TipOffset.X + tailed.TipOffset.Y * tailed.TipOffset.Y);
                        bool isDrop = tailed.ShapeType.Contains("水滴");
                        bool prevSupTail = _supProp;
                        // _supProp is held true while the control is set and restored in finally,
                        // so the previous value comes back even if Set throws.
                        _supProp = true;
                        try
                        {
                            Set(isDrop ? NumWTL : NumTL, tailLength);
                        }
                        finally
                        {
                            _supProp = prevSupTail;
                        }
                    }

                    // For stamps, the rot handle updates the angle field and any other handle
                    // updates the width; symbols report their size.
                    if (Single is MarkVisualBase mark)
                    {
                        bool prevSupMark = _supProp;
                        _supProp = true;
                        try
                        {
                            if (mark is StampVisual stamp)
                            {
                                if (_dragHandle == "rot")
                                    Set(NumStampAngle, stamp.RotationDeg);
                                else
                                    Set(NumStampW, stamp.StampWidth);
                            }
                            else if (mark is SymbolVisual symbol)
                            {
                                Set(NumSymSize, symbol.Size);
                            }
                        }
                        finally
                        {
                            _supProp = prevSupMark;
                        }
                    }
                }

                // All non-PDF handle drags end here with one status update and dirty mark.
                UpdateSelectionStatus();
                MarkDirty();
                return;
            }

            // 整体移动选中项
            if (_drawStep == 98 && _selection.Count > 0)
            {
                // A bend click stays armed until the cursor moves more than 4 units from where it
                // started. At 3 units nothing happens; at 5 the arm is cleared and the move
                // proceeds.
                if (_bendClickArmed)
                {
                    if ((cx - _bendClickStart).Length <= 4d)
                        return;
                    _bendClickArmed = false;
                    _bendClickVisual = null;
                }

                if (PdfElemSelectable && HasPdfSelection())
                {
                    // A pending cycle click is dropped once the drag passes 4 units.
                    if (_pdfPendingCycle != null && (cx - _pdfPendingCycleStart).Length > 4d)
                        _pdfPendingCycle = null;

                    // Locked PDF elements are left out, and the delta is clamped against the
                    // movable ones only.
                    List<PdfElementVisual> movable = _selection.OfType<PdfElementVisual>().Where(p => !p.IsLocked).ToList();
                    Vector pdfDelta = ClampPdfDragDelta(cx - _dragStart, movable);
                    _pdfInteract.AddDragDelta(pdfDelta);
                    foreach (PdfElementVisual movedElem in movable)
                    {
                        movedElem.Move(pdfDelta, null);
                        _pdfManager?.MarkPageDirty(_currentPage);
                    }
                    _dragStart = cx;
                    UpdateSelectionStatus();
                    MarkDirty();
                    return;
                }

                // One HashSet is shared by every Move call in this pass and made fresh for each
                // mouse move. Locked visuals are skipped.
                Vector moveDelta = ClampDelta(cx - _dragStart);
                var movedSet = new HashSet<BaseVisual>();
                foreach (BaseVisual selected in _selection)
                {
                    if (!selected.IsLocked)
                        selected.Move(moveDelta, movedSet);
                }
                // The start point advances before snapping so the next delta is measured from this
                // cursor position.
                _dragStart = cx;
                UpdateBodyTranslateSnap(_selection, 8d);
                UpdateSelectionStatus();
                MarkDirty();
                return;
            }

            // 折线预览
            if (_drawStep == 60 && _previewVisual is PolylineVisual polyPreview)
            {
                // The last point is the floating one that follows the cursor, and earlier points
                // are fixed. Alt needs at least one fixed point to snap orthogonally from;
                // otherwise snapping gets all points except the floating one.
                Point polyPt = Clamp(cx);
                if (polyPreview.Points.Count > 0)
                {
                    int last = polyPreview.Points.Count - 1;
                    Point next = AltDown() && last >= 1
                        ? SnapOrtho(polyPreview.Points[last - 1], polyPt)
                        : SnapToShapeGroup(polyPt, polyPreview, 8d, polyPreview.Points.Take(last));
                    polyPreview.Points[last] = next;
                    polyPreview.Render();
                }
                return;
            }

            // 面积标注预览
            if (_drawStep == 70 && _previewVisual is AreaDimensionVisual areaPreview)
            {
                // Same floating-last-point rule as the polyline preview, plus a refresh of the
                // area readout.
                Point areaPt = Clamp(cx);
                if (areaPreview.Pts.Count > 0)
                {
                    int last = areaPreview.Pts.Count - 1;
                    Point next = AltDown() && last >= 1
                        ? SnapOrtho(areaPreview.Pts[last - 1], areaPt)
                        : SnapToShapeGroup(areaPt, areaPreview, 8d, areaPreview.Pts.Take(last));
                    areaPreview.Pts[last] = next;
                    areaPreview.Render();
                    UpdateAreaInfoFromAv(areaPreview);
                }
                return;
            }

            // 折线测量预览
            if (_drawStep == PolyMeasureDrawStep && _previewVisual is PolylineMeasureVisual measurePreview)
            {
                // Same floating-last-point rule again, refreshing the measurement readout.
                Point measurePt = Clamp(cx);
                if (measurePreview.Pts.Count > 0)
                {
                    int last = measurePreview.Pts.Count - 1;
                    Point next = AltDown() && last >= 1
                        ? SnapOrtho(measurePreview.Pts[last - 1], measurePt)
                        : SnapToShapeGroup(measurePt, measurePreview, 8d, measurePreview.Pts.Take(last));
                    measurePreview.Pts[last] = next;
                    measurePreview.Render();
                    UpdatePolyMeasureInfo(measurePreview);
                }
                return;
            }

            // 引线标注预览
            if (_drawStep == CalloutDrawStep && _previewVisual is SmartAnnotationVisual calloutPreview)
            {
                // The centre is set before TipOffset is computed so the tip lands on _calloutTip.
                // The centre is then clamped, but the offset is not recomputed, so any clamp shift
                // also moves the tip.
                Point center = SnapToShapeGroup(Clamp(cx), calloutPreview, 8d, null);
                calloutPreview.Center = center;
                calloutPreview.TipOffset = new Point(_calloutTip.X - center.X, _calloutTip.Y - center.Y);
                calloutPreview.Center = ClampSmartCenter(calloutPreview, center);
                calloutPreview.Render();
                return;
            }

            // 第一步：终点预览
            if (_drawStep == 1 && _previewVisual != null)
            {
                // Second point of two-click tools. For lines, Alt snaps orthogonally from
                // firstPoint instead of snapping to shapes.
                Point pt = Clamp(cx);
                if (_previewVisual is LineVisual linePreview)
                {
                    linePreview.P2 = AltDown() ? SnapOrtho(firstPoint, pt) : SnapToShapeGroup(pt, linePreview, 8d, null);
                }
                else if (_previewVisual is ShapeVisual shapePreview)
                {
                    Point snapped = SnapToShapeGroup(pt, shapePreview, 8d, null);
                    // Circles have their snapped point passed through ClampCircleRadius with the
                    // fixed first point.
                    shapePreview.P2 = shapePreview.ShapeType == "Circle" ? ClampCircleRadius(shapePreview.P1, snapped) : snapped;
                }
                else if (_previewVisual is DimensionVisual dimPreview)
                {
                    dimPreview.P2 = SnapToShapeGroup(pt, dimPreview, 8d, null);
                    double rawLength = (dimPreview.P2 - dimPreview.P1).Length;
                    // The length readout uses the unscaled distance, with the dimension's scale
                    // settings passed along.
                    UpdateDimInfoFromRaw(rawLength, dimPreview.ScaleFactor, dimPreview.ScaleUnit, dimPreview.ScalePrefix);
                }
                else if (_previewVisual is AngleDimensionVisual angPreview)
                {
                    Point vertex = SnapToShapeGroup(pt, angPreview, 8d, null);
                    // At this step vertex, ray end and arc point all sit at one point; later steps
                    // pull the ray and arc away.
                    angPreview.Vertex = vertex;
                    angPreview.RayEnd = vertex;
                    angPreview.ArcPoint = vertex;
                }
                else if (_previewVisual is FreehandVisual freehandPreview)
                {
                    // The snap result is discarded, and the raw point is offered with the event
                    // timestamp; the stroke redraws only if the point is accepted.
                    SnapToShapeGroup(pt, freehandPreview, 8d, null);
                    if (freehandPreview.TryAddPoint(pt, e.Timestamp))
                        freehandPreview.Render();
                    return;
                }
                else if (_previewVisual is RegularPolygonVisual polygonPreview)
                {
                    // Radius is the distance from the centre to the cursor, never less than 4.
                    polygonPreview.Radius = Math.Max(4d, (polygonPreview.Center - pt).Length);
                    polygonPreview.Render();
                    return;
                }
                // Line, shape, dimension and angle previews share this single render.
                _previewVisual.Render();
                return;
            }

            // 第二步：尺寸高度 / 角度第二条边
            if (_drawStep == 2 && _previewVisual is DimensionVisual heightPreview)
            {
                // Dimension height is only clamped, not snapped.
                heightPreview.HeightPt = Clamp(cx);
                heightPreview.Render();
                UpdateDimInfoFromRaw(heightPreview.GetRawLength(), heightPreview.ScaleFactor, heightPreview.ScaleUnit, heightPreview.ScalePrefix);
                return;
            }

            if (_drawStep == 2 && _previewVisual is AngleDimensionVisual rayPreview)
            {
                rayPreview.RayEnd = SnapToShapeGroup(Clamp(cx), rayPreview, 8d, null);
                rayPreview.Render();
                UpdateAngInfoFromAv(rayPreview);
                return;
            }

            // 第三步：角度弧位置
            if (_drawStep == 3 && _previewVisual is AngleDimensionVisual arcPreview)
            {
                // The arc position is the last preview step, so no return is needed.
                arcPreview.ArcPoint = SnapToShapeGroup(Clamp(cx), arcPreview, 8d, null);
                arcPreview.Render();
                UpdateAngInfoFromAv(arcPreview);
            }

            // Local helpers used only by this handler.
            bool HasPdfSelection() => _selection.OfType<PdfElementVisual>().Any();

            // Modifier keys are read live from the keyboard state, not from the event.
            bool ShiftDown() => Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            bool AltDown() => Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

            // 按住 Shift 拖动角点时保持宽高比
            Point KeepAspect(Rect bounds, string handle, Point p)
            {
                // Degenerate bounds have no usable ratio, so the point is returned unchanged.
                if (!(bounds.Width > 0.001 && bounds.Height > 0.001))
                    return p;

                // The larger of the width implied by X and by Y wins, so the box grows to reach
                // the cursor along its dominant axis. For bounds (0,0,200,100), ratio 2, dragging
                // BR to (150,90) gives width max(150,180) = 180 and the point (180,90).
                double ratio = bounds.Width / bounds.Height;
                double width;
                switch (handle)
                {
                    case "TL":
                        width = Math.Max(bounds.Right - p.X, (bounds.Bottom - p.Y) * ratio);
                        return new Point(bounds.Right - width, bounds.Bottom - width / ratio);
                    case "TR":
                        width = Math.Max(p.X - bounds.Left, (bounds.Bottom - p.Y) * ratio);
                        return new Point(bounds.Left + width, bounds.Bottom - width / ratio);
                    case "BL":
                        width = Math.Max(bounds.Right - p.X, (p.Y - bounds.Top) * ratio);
                        return new Point(bounds.Right - width, bounds.Top + width / ratio);
                    case "BR":
                        width = Math.Max(p.X - bounds.Left, (p.Y - bounds.Top) * ratio);
                        return new Point(bounds.Left + width, bounds.Top + width / ratio);
                    // Edge and other non-corner handles are returned unchanged.
                    default:
                        return p;
                }
            }
        }
    }
}
