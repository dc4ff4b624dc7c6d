/*
 * Finishes mouse gestures in the canvas viewport, and runs view zoom, fit, rotation and selection
 * copy. Viewport_MouseUp checks the active gesture flags in a fixed priority order; the first
 * match cleans up its own state and returns. For moves and handle drags (_drawStep 98 and 99) it
 * commits the result and records an undo entry only when something actually changed. FitOnLoad,
 * FitToWindow and ApplyZoom all write one absolute scale into CanvasScale and schedule a
 * background rerender. TryComputeFitScale is the shared fit calculation used for the lowest zoom
 * step and for enabling the buttons. CopySelection tries a text copy first, then PDF object clips,
 * then image copy, then annotation clones.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Media;
using WinForms = System.Windows.Forms;
using System.Windows.Interop;
using Markdig;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Extensions.Yaml;
using PdfSharp.Drawing;
using IoPath = System.IO.Path;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfToolTip = System.Windows.Controls.ToolTip;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WindowsApplication = System.Windows.Application;
using TelraNia.Ui;
using Windows.Media.Ocr;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.Storage;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Effects;
using PdfTools;
using Editing;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each block below tests one gesture flag and returns once it has cleaned up. Order
        /// matters: a split drag ends before any panning, selection or drawing state is looked at,
        /// and only one gesture is finished per release.
        /// </summary>
        private void Viewport_MouseUp(object s, MouseButtonEventArgs e)
        {
            // Runs on every mouse-up, whichever gesture (if any) is ending.
            _bgRender.RefreshAfterLayout();

            if (ViewSplitDragging && e.LeftButton == MouseButtonState.Released)
            {
                EndViewSplitDrag();
                return;
            }

            // Left-button panning of the view. The middle-button pan below uses the separate
            // _isPanning flag but is cleaned up the same way.
            if (_isPanningView && e.LeftButton == MouseButtonState.Released)
            {
                _isPanningView = false;
                Cursor = WpfCursors.Arrow;
                ViewportBorder.ReleaseMouseCapture();
                return;
            }

            if (e.MiddleButton == MouseButtonState.Released && _isPanning)
            {
                _isPanning = false;
                Cursor = WpfCursors.Arrow;
                ViewportBorder.ReleaseMouseCapture();
                return;
            }

            if (_isSelectingText && e.LeftButton == MouseButtonState.Released)
            {
                EndCharSelection();
                ViewportBorder.ReleaseMouseCapture();
                return;
            }

            // The band outline is collapsed and capture released before FinishEraseBand gets the
            // release point in MainCanvas coordinates.
            if (_isEraseBand && e.LeftButton == MouseButtonState.Released)
            {
                _isEraseBand = false;
                if (_eraseBandPath != null) _eraseBandPath.Visibility = Visibility.Collapsed;
                ViewportBorder.ReleaseMouseCapture();
                FinishEraseBand(e.GetPosition(MainCanvas));
                return;
            }

            if (_ocrSnipBand && e.LeftButton == MouseButtonState.Released)
            {
                // Only the release point, in canvas coordinates, is passed on here. Flag reset and
                // capture are not touched in this branch.
                FinishOcrSnipBand(e.GetPosition(MainCanvas));
                return;
            }

            if (_isRubberBanding && e.LeftButton == MouseButtonState.Released)
            {
                // Same pattern as the erase band: clear the flag, hide the rectangle, release
                // capture, then finish with the release point.
                _isRubberBanding = false;
                if (_rubberBandRect != null) _rubberBandRect.Visibility = Visibility.Collapsed;
                ViewportBorder.ReleaseMouseCapture();
                FinishRubberBand(e.GetPosition(MainCanvas));
                return;
            }

            // 自由手绘结束：末点吸附后落笔，少于两点则丢弃
            if (_drawStep == 1 && _previewVisual is FreehandVisual freehand)
            {
                // Capture and the snap indicator are cleared whether or not the stroke is kept.
                ViewportBorder.ReleaseMouseCapture();
                HideSnapIndicator();
                if (freehand.Points.Count >= 2)
                {
                    Point endPoint = SnapToShapeGroup(e.GetPosition(MainCanvas), freehand, 8, null);
                    // The last recorded point is overwritten with the snapped end, not appended,
                    // so the point count does not change.
                    freehand.Points[freehand.Points.Count - 1] = endPoint;
                    freehand.FinishSmoothing();
                    freehand.Render();
                    // Only kept strokes get an undo entry and mark the document dirty. A discarded
                    // one-point stroke is just removed from the canvas.
                    Record("add", freehand);
                    MarkDirty();
                }
                else
                {
                    MainCanvas.RemoveVisual(freehand);
                }
                // Both fields are reset so the next release is not treated as the end of this
                // stroke.
                _drawStep = 0;
                _previewVisual = null;
                return;
            }

            // Each of X, Y, Width and Height gets a 0.01 tolerance. An X shift of 0.005 is not a
            // change, but 0.02 is, so a click with no real motion records no undo.
            bool BoundsChanged(Rect a, Rect b) =>
                Math.Abs(a.X - b.X) > 0.01 || Math.Abs(a.Y - b.Y) > 0.01
                || Math.Abs(a.Width - b.Width) > 0.01 || Math.Abs(a.Height - b.Height) > 0.01;

            // 98 = 移动，99 = 拖拽手柄
            if (_drawStep == 98 || _drawStep == 99)
            {
                // Computed before EndHighlightReselect runs. It later seeds the changed flag, so a
                // highlight edit with no bounds change still gets an undo entry.
                bool highlightChanged = _hlReselect != null
                    && HighlightBandsDiffer(_hlReselect.GetBands(), _hlReselectBandsBefore);
                if (_hlReselect != null) EndHighlightReselect();

                // 原地单击线条/引线：插入折点
                if (_drawStep == 98 && _bendClickArmed && e.LeftButton == MouseButtonState.Released)
                {
                    // The target is read and the arm cleared first, so the armed state never
                    // survives this release, even when no bend is inserted.
                    BaseVisual bendTarget = _bendClickVisual;
                    _bendClickArmed = false;
                    _bendClickVisual = null;
                    Point clickPos = e.GetPosition(MainCanvas);
                    // The click counts only if it moved at most 4 units from the press. Start
                    // (100,100) to (102,103) is about 3.6 and qualifies; (104,104) is about 5.66
                    // and does not.
                    if (bendTarget != null && !bendTarget.IsLocked && (clickPos - _bendClickStart).Length <= 4)
                    {
                        // Position snapshots taken before and after insertion become the undo and
                        // redo closures of one AnnotationActionCommand.
                        Action beforeBend = MakePositionSnapshot(bendTarget);
                        bool inserted;
                        if (bendTarget is LineVisual bendLine)
                            inserted = bendLine.TryInsertBend(clickPos);
                        else if (bendTarget is SmartAnnotationVisual bendSmart)
                            inserted = bendSmart.TryInsertLeaderBend(clickPos);
                        else
                            inserted = false;

                        if (inserted)
                        {
                            Action afterBend = MakePositionSnapshot(bendTarget);
                            Record(new AnnotationActionCommand(() => beforeBend(), () => afterBend()));
                            MarkDirty();
                            // A successful bend resets the drag state itself and returns, skipping
                            // move completion. A failed insert falls through to the normal end of
                            // a move.
                            _drawStep = 0;
                            _dragSnapshots = null;
                            _dragBoundsBefore = null;
                            _smartBodyGrabOffset = new Vector(0, 0);
                            return;
                        }
                    }
                }

                _smartBodyArm = null;
                // The pending snap offset is copied to a local before HideSnapIndicator runs. It
                // is applied to the selection further down.
                Vector? pendingSnap = _pendingBodySnapDelta;
                HideSnapIndicator();

                // When PDF elements are selectable and any is selected, the whole completion takes
                // this branch and returns. Annotations mixed into the selection are not handled by
                // the code after it.
                if (PdfElemSelectable && _selection.OfType<PdfElementVisual>().Any())
                {
                    // PDF 对象缩放结束
                    if (_drawStep == 99 && _dragHandle != null && _dragHandle != "body")
                    {
                        // A handle other than "body" means a resize, so every selected PDF element
                        // ends its resize preview here.
                        foreach (PdfElementVisual pe in _selection.OfType<PdfElementVisual>())
                        {
                            pe.RestoreStrokeWidth();
                            pe.EndResizeDrag();
                            pe.ClearDragPreviewCarriers();
                        }

                        // Before and after bounds are compared pairwise by index, stopping at the
                        // shorter list; one item past the 0.01 tolerance is enough. The page is
                        // marked dirty and the background refreshed even when no undo entry is
                        // recorded.
                        if (_pdfInteract.ResizeBefore != null && _pdfInteract.ResizeItems != null
                            && _pdfInteract.ResizeBefore.Count > 0 && _pdfManager != null)
                        {
                            bool resized = false;
                            for (int i = 0; i < _pdfInteract.ResizeItems.Count && i < _pdfInteract.ResizeBefore.Count; i++)
                            {
                                if (BoundsChanged(_pdfInteract.ResizeBefore[i], _pdfInteract.ResizeItems[i].BoundsRect))
                                {
                                    resized = true;
                                    break;
                                }
                            }
                            if (resized)
                            {
                                // The page scale, the valid canvas height and the visible box
                                // origin are read at this moment and stored in the action with the
                                // before bounds.
                                var (scaleX, scaleY) = _pdfManager.GetPageScale(_currentPage);
                                TryGetValidCanvasSize(out _, out double canvasH);
                                _pdfManager.GetVisibleBoxOrigin(_currentPage, out double originX, out double originY);
                                PdfRecord(new BoundsChangeAction(_pdfInteract.ResizeItems, _pdfInteract.ResizeBefore,
                                    scaleX, scaleY, canvasH, _pdfManager, _currentPage, originX, originY));
                            }
                        }

                        _pdfInteract.EndResize();
                        _pdfManager?.MarkPageDirty(_currentPage);
                        _drawStep = 0;
                        ViewportBorder.ReleaseMouseCapture();
                        RefreshPdfBackground();
                        return;
                    }

                    // 未移动的单击：在重叠对象间轮换选中
                    if (_pdfPendingCycle != null && _pdfInteract.DragDelta.LengthSquared <= 0.01)
                    {
                        PdfElementVisual cycleTarget = _pdfPendingCycle;
                        _pdfPendingCycle = null;
                        foreach (PdfElementVisual pe in _selection.OfType<PdfElementVisual>().ToList())
                            pe.ClearDragPreviewCarriers();
                        ClearPdfElemSelection();
                        SetPdfElemSelected(cycleTarget, true);
                        UpdatePdfElemPanel(cycleTarget);
                        UpdateDeleteSelBtnVisibility();
                    }

                    // PDF 对象移动结束：写回 PDF 并记录撤销
                    if (_pdfInteract.DragDelta.LengthSquared > 0.01)
                    {
                        List<PdfElementVisual> moved = _selection.OfType<PdfElementVisual>().Where(p => !p.IsLocked).ToList();
                        ClampPdfElementsToPage(moved);
                        if (moved.Count > 0 && _pdfManager != null)
                        {
                            var (scaleX, scaleY) = _pdfManager.GetPageScale(_currentPage);
                            // Every moved element is written using the same scale and page
                            // rotation. One PdfMoveCommand holding the total drag delta covers all
                            // of them.
                            int rotation = _pdfManager.GetPageRotation(_currentPage);
                            foreach (PdfElementVisual pe in moved)
                                pe.ApplyMoveToPdf(scaleX, scaleY, rotation);
                            PdfRecord(new PdfMoveCommand(moved, _pdfInteract.DragDelta, scaleX, scaleY, _pdfManager, _currentPage));
                            _pdfManager.MarkPageDirty(_currentPage);
                        }
                    }

                    // Every selected PDF element, moved or not, drops its preview carriers and
                    // rerenders. The drag delta is reset so the next drag starts from zero.
                    foreach (PdfElementVisual pe in _selection.OfType<PdfElementVisual>())
                    {
                        pe.ClearDragPreviewCarriers();
                        pe.Render();
                    }
                    _pdfInteract.ResetDragDelta();
                    _drawStep = 0;
                    ViewportBorder.ReleaseMouseCapture();
                    RefreshPdfBackground();
                    return;
                }

                // A list of the canvas visuals taken here, before the selection is moved, is
                // passed to the smart annotations as snap candidates.
                List<BaseVisual> allVisuals = MainCanvas.AllVisuals.OfType<BaseVisual>().ToList();

                // The deferred snap is applied only if its length exceeds 0.01 (squared 0.0001).
                // It goes to unlocked items only, with one shared set passed to every Move call.
                if (pendingSnap.HasValue && pendingSnap.Value.LengthSquared > 0.0001)
                {
                    var movedSet = new HashSet<BaseVisual>();
                    foreach (BaseVisual item in _selection)
                    {
                        if (!item.IsLocked) item.Move(pendingSnap.Value, movedSet);
                    }
                }

                // 智能标识落位吸附；被隐藏的尾巴恢复默认方向
                var selectedSet = new HashSet<BaseVisual>(_selection);
                foreach (BaseVisual item in _selection)
                {
                    if (!(item is SmartAnnotationVisual smart)) continue;
                    // A smart annotation whose parent node is also selected is skipped, so only
                    // the top selected node runs its own snap.
                    if (smart.ParentNode != null && selectedSet.Contains(smart.ParentNode)) continue;

                    smart.PerformSnap(allVisuals);
                    if (smart.HideTail)
                    {
                        smart.HideTail = false;
                        if (smart.ParentNode == null && smart.SnapHost == null)
                        {
                            // The tail length comes from GetDef for the shape type, defaulting to
                            // 50 for the droplet shape and 110 otherwise.
                            double tailLen = this.GetDef<double>(smart.ShapeType, "TailLen", smart.ShapeType == "圆形(水滴)" ? 50 : 110);
                            double angle = 2.356194490192345; // 135°
                            // At 135° with length 110 the offset is about (-77.8, 77.8). With
                            // WPF's downward y axis that puts the tip down and to the left.
                            smart.TipOffset = new Point(tailLen * Math.Cos(angle), tailLen * Math.Sin(angle));
                        }
                        smart.Render();
                    }
                }

                // Clamping, stamp edge handling and seam copy rebuilds all run before the after
                // snapshots below, so redo restores these final positions.
                ClampSelectionToPage();
                HandleStampDraggedOverEdge();
                foreach (StampVisual stamp in _selection.OfType<StampVisual>().Where(st => st.IsSeamOriginal).ToList())
                    RebuildSeamCopies(stamp);

                if (_dragSnapshots != null && _dragSnapshots.Count > 0)
                {
                    List<Action> befores = _dragSnapshots;
                    // PDF elements are excluded, and dragged is paired by index with
                    // _dragBoundsBefore. With no before bounds, the drag always counts as a
                    // change.
                    List<BaseVisual> dragged = _selection.Where(x => !(x is PdfElementVisual)).ToList();
                    List<Action> afters = dragged.Select(x => MakePositionSnapshot(x)).ToList();

                    bool changed = highlightChanged;
                    if (_dragBoundsBefore != null)
                    {
                        for (int i = 0; i < dragged.Count && i < _dragBoundsBefore.Count; i++)
                        {
                            if (BoundsChanged(_dragBoundsBefore[i], dragged[i].GetBounds()))
                            {
                                changed = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        changed = true;
                    }

                    if (changed)
                    {
                        // Seam copies are rebuilt after the positions are restored, in both the
                        // undo and redo closures.
                        List<StampVisual> seamStamps = dragged.OfType<StampVisual>().Where(st => st.IsSeamOriginal).ToList();
                        Record(new AnnotationActionCommand(
                            () =>
                            {
                                foreach (Action restore in befores) restore();
                                foreach (StampVisual st in seamStamps) RebuildSeamCopies(st);
                            },
                            () =>
                            {
                                foreach (Action restore in afters) restore();
                                foreach (StampVisual st in seamStamps) RebuildSeamCopies(st);
                            }));
                    }
                    // Cleared whether or not an entry was recorded, so the next drag captures
                    // fresh snapshots.
                    _dragSnapshots = null;
                    _dragBoundsBefore = null;
                }

                // One selected item fills the panel with itself. Several items of the same type
                // fill it with the last one. A mixed selection leaves the panel alone.
                if (_selection.Count == 1)
                    FillPanel(_selection[0]);
                else if (_selection.Count > 1 && AreAllSameType(_selection))
                    FillPanel(_selection.Last());
            }

            // A second check for paths that reach here with the step still at 98 or 99, chiefly
            // the annotation path. Any PDF elements in the selection also end their resize preview
            // and rerender.
            if (_drawStep == 98 || _drawStep == 99)
            {
                _drawStep = 0;
                _smartBodyGrabOffset = new Vector(0, 0);
                foreach (PdfElementVisual pe in _selection.OfType<PdfElementVisual>())
                {
                    pe.EndResizeDrag();
                    pe.ClearDragPreviewCarriers();
                    pe.Render();
                }
            }
        }

        /// <summary>
        /// Leaving the viewport cancels pans and rubber-band selection without finishing them. The
        /// rubber band is dropped without FinishRubberBand, and the erase band is aborted. Text
        /// selection and freehand drawing are not touched.
        /// </summary>
        private void Viewport_MouseLeave(object s, MouseEventArgs e)
        {
            HideMdCodeCopyButton();
            if (_isPanningView)
            {
                _isPanningView = false;
                Cursor = WpfCursors.Arrow;
                ViewportBorder.ReleaseMouseCapture();
            }
            if (_isPanning)
            {
                _isPanning = false;
                Cursor = WpfCursors.Arrow;
                ViewportBorder.ReleaseMouseCapture();
            }
            if (_isRubberBanding)
            {
                _isRubberBanding = false;
                if (_rubberBandRect != null) _rubberBandRect.Visibility = Visibility.Collapsed;
                ViewportBorder.ReleaseMouseCapture();
            }
            if (_isEraseBand)
            {
                AbortEraseBand();
            }
        }

        /// <summary>打开文档时：基础缩放能整页放下就用基础缩放，否则适应窗口。</summary>
        private void FitOnLoad()
        {
            double cw = CanvasBorder.Width;
            double ch = CanvasBorder.Height;
            double vw = ViewportBorder.ActualWidth;
            double vh = ViewportBorder.ActualHeight;
            // Any unmeasured size (zero or negative) goes straight to FitToWindow, which has its
            // own validity checks.
            if (cw <= 0 || ch <= 0 || vw <= 0 || vh <= 0)
            {
                FitToWindow();
                return;
            }

            // Markdown fit-width takes priority over both base zoom and fitting.
            if (TryApplyMarkdownFitWidth(cw, ch, vw, vh)) return;

            double scaleW = cw, scaleH = ch;
            // The angle is rounded and brought into 0..359: -90 becomes (-90 % 360 + 360) % 360 =
            // 270. A quarter turn swaps the page's width and height.
            int a90 = ((int)Math.Round(ViewRotateTransform?.Angle ?? 0) % 360 + 360) % 360;
            if (a90 == 90 || a90 == 270) { scaleW = ch; scaleH = cw; }

            double baseZ = ZoomBase;
            // A 16-unit margin is kept on each axis. A 600x800 page at base 1 in an 800x900
            // viewport fits (600 ≤ 784, 800 ≤ 884), so base zoom is used. In an 800x700 viewport
            // 800 > 684, so the page is fitted instead.
            if (baseZ > 0 && scaleW * baseZ <= vw - 16 && scaleH * baseZ <= vh - 16)
            {
                CanvasScale.ScaleX = baseZ;
                CanvasScale.ScaleY = baseZ;
                UpdateZoomLabel();
                _bgRender.ScheduleBgRerender();
                return;
            }
            FitToWindow();
        }

        private void FitToWindow()
        {
            // The markdown fit-width flag is cleared even if no fit scale can be computed. In that
            // case the current scale is kept.
            _mdFitWidthActive = false;
            if (!TryComputeFitScale(out double absScale, out double _)) return;
            CanvasScale.ScaleX = absScale;
            CanvasScale.ScaleY = absScale;
            UpdateZoomLabel();
            _bgRender.ScheduleBgRerender();
        }

        private void BtnResetView_Click(object s, RoutedEventArgs e)
        {
            // In flow reading mode the rotation and fit are refused with a hint.
            if (_mdFlowActive)
            {
                MdFlowHint("流式阅读不支持视图旋转，请切到分页视图。");
                return;
            }
            if (ViewRotateTransform != null) ViewRotateTransform.Angle = 0;
            FitToWindow();
        }

        /// <summary>
        /// A null transform ends the call before the flow mode check. Each call adds ±90 and wraps
        /// into 0..359: 0 counter-clockwise gives -90, stored as 270. The page is then refitted to
        /// the new orientation.
        /// </summary>
        private void RotateView(bool clockwise)
        {
            if (ViewRotateTransform == null) return;
            if (_mdFlowActive)
            {
                MdFlowHint("流式阅读不支持视图旋转，请切到分页视图。");
                return;
            }
            double angle = ViewRotateTransform.Angle + (clockwise ? 90 : -90);
            angle = (angle % 360 + 360) % 360;
            ViewRotateTransform.Angle = angle;
            FitToWindow();
        }

        private void BtnViewRotateCW_Click(object sender, RoutedEventArgs e)
        {
            RotateView(true);
        }

        private void BtnViewRotateCCW_Click(object sender, RoutedEventArgs e)
        {
            RotateView(false);
        }

        /// <summary>
        /// Buttons step through the same zoom steps as the mouse wheel.
        /// </summary>
        private void StepZoom(int direction)
        {
            StepZoomByWheel(direction);
        }

        private void BtnZoomIn_Click(object s, RoutedEventArgs e)
        {
            StepZoom(1);
        }

        private void BtnZoomOut_Click(object s, RoutedEventArgs e)
        {
            StepZoom(-1);
        }

        /// <summary>
        /// The relative zoom is multiplied by ZoomBase and the absolute result clamped to 0.02..50.
        /// Relative 2 at base 1.5 gives 3; relative 100 at base 1 gives 50. Fit-width stays active
        /// only while fit-width itself is applying the zoom.
        /// </summary>
        private void ApplyZoom(double relative)
        {
            if (!_mdFitWidthApplying) _mdFitWidthActive = false;
            double absScale = Math.Max(0.02, Math.Min(50, relative * ZoomBase));
            CanvasScale.ScaleX = absScale;
            CanvasScale.ScaleY = absScale;
            _bgRender.ScheduleBgRerender();
            UpdateZoomLabel();
        }

        /// <summary>
        /// 按当前视图旋转角度计算让整页装进视口的缩放（绝对值及相对 ZoomBase 的值）。
        /// </summary>
        private bool TryComputeFitScale(out double absScale, out double relScale)
        {
            // Both outputs are zeroed first, so every false return leaves them at 0. The object
            // casts compare references only.
            absScale = relScale = 0;
            if (!HasOpenDocument || (object)CanvasScale == null || (object)ViewportBorder == null || (object)CanvasBorder == null)
            {
                return false;
            }

            double cw = CanvasBorder.Width;
            double ch = CanvasBorder.Height;
            if (cw <= 0 || ch <= 0) return false;

            double vw = ViewportBorder.ActualWidth;
            double vh = ViewportBorder.ActualHeight;
            if (vw <= 0 || vh <= 0) return false;

            double scaleW = cw, scaleH = ch;
            int a90 = ((int)Math.Round(ViewRotateTransform?.Angle ?? 0) % 360 + 360) % 360;
            if (a90 == 90 || a90 == 270) { scaleW = ch; scaleH = cw; }

            // The fit is the smaller ratio after a 16-unit margin. Example: a 600x800 page rotated
            // 90° gives 800x600; in a 1016x616 viewport min(1000/800, 600/600) = 1. With ZoomBase
            // 2 the relative value is 0.5.
            double maxScale = Math.Min((vw - 16) / scaleW, (vh - 16) / scaleH);
            if (maxScale <= 0 || double.IsNaN(maxScale) || double.IsInfinity(maxScale)) return false;

            double baseZ = ZoomBase;
            // The negated comparison also rejects a NaN base.
            if (!(baseZ > 0)) return false;

            absScale = maxScale;
            relScale = maxScale / baseZ;
            return true;
        }

        /// <summary>向下缩放的最小档：Fit 比配置里最小一档更小时取 Fit。</summary>
        private double ZoomFloorRelative()
        {
            // The first configured step is the starting floor. A fit value above 0.01 but below it
            // replaces it: with a first step of 0.25 and a fit of 0.18, the floor is 0.18.
            double floor = ZoomSteps[0];
            if (TryComputeFitScale(out double _, out double fitRel) && fitRel > 0.01 && fitRel < floor)
                floor = fitRel;
            return floor;
        }

        /// <summary>
        /// The floor is prepended only if it is more than 1e-6 below the first step, and steps
        /// below the floor are dropped. Steps {0.25, 0.5, 1} with floor 0.18 give {0.18, 0.25, 0.5,
        /// 1}; with floor 0.25 they stay unchanged.
        /// </summary>
        private double[] EffectiveZoomSteps()
        {
            double floor = ZoomFloorRelative();
            var list = new List<double>(ZoomSteps.Length + 1);
            if (floor < ZoomSteps[0] - 1e-6) list.Add(floor);
            foreach (var z in ZoomSteps)
                if (z >= floor - 1e-6) list.Add(z);
            return list.ToArray();
        }

        private bool AtFitZoom()
        {
            if (!TryComputeFitScale(out double absFit, out double _)) return false;
            double cur = CanvasScale.ScaleX;
            // The tolerance is 0.5% of the fit scale. With a fit of 1.0, a current scale of 1.004
            // still counts as fitted.
            return Math.Abs(cur - absFit) <= Math.Max(absFit, 1e-6) * 0.005;
        }

        private void UpdateZoomButtons()
        {
            if (BtnZoomIn == null || BtnZoomOut == null || BtnResetView == null) return;
            if (!HasOpenDocument || (object)CanvasScale == null)
            {
                BtnZoomIn.IsEnabled = BtnZoomOut.IsEnabled = BtnResetView.IsEnabled = false;
                return;
            }

            // Flow mode compares its own zoom value with the flow steps and always disables reset.
            // Paged mode compares the relative zoom with the effective steps, with a 0.001
            // tolerance.
            if (MdFlowActive)
            {
                double flowCur = _mdFlowZoom;
                BtnZoomIn.IsEnabled = MdFlowZoomSteps.Any(z => z > flowCur + 0.001);
                BtnZoomOut.IsEnabled = MdFlowZoomSteps.Any(z => z < flowCur - 0.001);
                BtnResetView.IsEnabled = false;
                return;
            }

            double cur = CanvasScale.ScaleX / ZoomBase;
            var steps = EffectiveZoomSteps();
            BtnZoomIn.IsEnabled = steps.Any(z => z > cur + 0.001);
            BtnZoomOut.IsEnabled = steps.Any(z => z < cur - 0.001);
            // Reset is offered only when the view is not already at fit zoom, or when the fit
            // cannot be computed.
            BtnResetView.IsEnabled = !AtFitZoom();
        }

        private void BtnCopyObjs_Click(object sender, RoutedEventArgs e)
        {
            // An active character selection takes precedence; only without it are the selected
            // objects copied.
            if (CopyCharSelectionToClipboard()) return;
            CopySelection();
        }

        private void BtnPasteObjs_Click(object sender, RoutedEventArgs e)
        {
            ExecutePaste();
        }

        /// <summary>
        /// 复制当前选中对象到剪贴板
        /// </summary>
        private void CopySelection()
        {
            // Each path below returns once it has copied something, so at most one kind of content
            // reaches the clipboard per call.
            if (_selection.Count == 0) return;

            // 按对象类型分类
            var pdfElems = _selection.OfType<PdfElementVisual>().Where(p => !p.IsHidden).ToList();
            var annotations = _selection.Where(b => !(b is PdfElementVisual)).ToList();
            // Hidden elements are excluded; text elements also need a non-zero native handle.
            var textElems = pdfElems.Where(p => p.ElemType == PdfElemType.Text && p.PdfHandle != IntPtr.Zero).ToList();

            // 选中的全是 PDF 文字对象：优先按文本复制
            if (textElems.Count > 0 && textElems.Count == _selection.Count
                && _pdfManager != null && _pdfManager.DocHandle != IntPtr.Zero && _currentPage >= 0)
            {
                IntPtr pPage = _pdfManager.GetPageHandle(_currentPage);
                if (pPage == IntPtr.Zero)
                {
                    UiMessageBox.Show(this, "无法读取页面文本信息，复制失败。", "提示",
                        WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                    return;
                }
                // 与画布共用懒加载页：先 Pin 住再使用 handle，结束后 Unpin
                int pinnedPageCopy = _currentPage;
                _pdfManager.PinPage(pinnedPageCopy);
                IntPtr pTextPage = IntPtr.Zero;
                try
                {
                    // The text page is loaded only after pinning. The finally block closes it and
                    // unpins even on the early returns inside the switch.
                    pTextPage = PdfNativeApi.FPDFText_LoadPage(pPage);
                    if (pTextPage == IntPtr.Zero)
                    {
                        UiMessageBox.Show(this, "无法读取页面文本信息，复制失败。", "提示",
                            WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                        return;
                    }

                    switch (PdfTextClipboard.CopyElements(textElems, pTextPage))
                    {
                        case PdfTextClipboard.CopyResult.Copied:
                            // 文本已写入剪贴板
                            _clip.InvalidateTextCheck();
                            UpdateButtonStates();
                            if (LblStatusSel != null)
                                LblStatusSel.Text = Localizer.Tf("已复制 {0} 个文本对象（可粘贴到记事本/Word，或在画布 Ctrl+V 粘贴为文本标注）", textElems.Count);
                            return;
                        case PdfTextClipboard.CopyResult.GarbledFallback:
                            // 字体没有 Unicode 映射：提示后改为图片复制
                            UiMessageBox.Show(this,
                                "该 PDF 的字体未提供 Unicode 映射，无法复制为文本，已改为复制为图片。", "提示",
                                WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
                            if (CopyPdfElemsAsImages(textElems))
                            {
                                UpdateButtonStates();
                                return;
                            }
                            UiMessageBox.Show(this, "无法将选中的 PDF 对象转成图片复制。", "提示",
                                WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                            return;
                        case PdfTextClipboard.CopyResult.ClipboardFailed:
                            UiMessageBox.Show(this, "剪贴板被其它程序占用，复制失败。", "提示",
                                WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                            return;
                        // Any other result leaves the switch. After cleanup, control continues to
                        // the object copy below.
                        default:
                            break;
                    }
                }
                finally
                {
                    if (pTextPage != IntPtr.Zero) PdfNativeApi.FPDFText_ClosePage(pTextPage);
                    _pdfManager.UnpinPage(pinnedPageCopy);
                }
                // 其它结果：继续按下面的 PDF 对象方式复制
            }

            // PDF 对象：非图片对象进内部剪贴板，纯图片对象按图片复制
            if (pdfElems.Count > 0)
            {
                // Non-image elements take priority: if any exist, only they go to the internal
                // clipboard. Images are copied only when every visible PDF element is an image.
                // Because both branches return, annotations are copied only when no visible PDF
                // element is selected.
                var imageElems = pdfElems.Where(p => p.ElemType == PdfElemType.Image).ToList();
                var otherElems = pdfElems.Where(p => p.ElemType != PdfElemType.Image).ToList();

                if (otherElems.Count > 0)
                {
                    _clip.SetAnnotationClips(otherElems, _currentPage);
                    UpdateButtonStates();
                    return;
                }

                if (imageElems.Count > 0)
                {
                    if (CopyPdfElemsAsImages(imageElems))
                    {
                        UpdateButtonStates();
                        return;
                    }
                    UiMessageBox.Show(this, "无法将选中的 PDF 对象转成图片复制。", "提示",
                        WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                    return;
                }
            }

            // 普通批注：克隆后放进内部剪贴板
            if (annotations.Count > 0)
            {
                // Each annotation is cloned, and null clones are dropped before the list is stored
                // with the current page.
                _clip.SetAnnotationClips(
                    annotations.Select(b => CloneVisual(b)).Where(b => b != null).ToList(), _currentPage);
                UpdateButtonStates();
            }
        }
    }
}
