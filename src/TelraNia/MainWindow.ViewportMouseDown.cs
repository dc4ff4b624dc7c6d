/*
 * Routes one mouse press on the viewport to a single action, testing cases in a fixed priority
 * order where nearly every branch returns once it takes the press. Panel clicks and several
 * read-mode gestures are handled first: middle-button pan, OCR snip, split drag, links, text
 * selection and view pan. Then come erase aborts and highlight handles, a canvas-bounds check, and
 * right-button menus or cancels. The rest is left-button work by _mode: paste commit, erasing,
 * double-click property dialogs, multi-click tools and selection, marks and generic drawing.
 * _drawStep and _previewVisual together hold an unfinished multi-click shape, and the three
 * armed-menu flags are set on right presses.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using WinForms = System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Because each branch returns after acting, moving a check earlier changes which gesture
        /// wins. Not every early return sets e.Handled; for example, arming the vertex menu on a
        /// right press leaves the event unhandled.
        /// </summary>
        void Viewport_MouseDown(object s, MouseButtonEventArgs e)
        {
            // 内层图标按钮抢走键盘焦点后先还给视图，保持快捷键及滚轮缩放对点击后的视图生效
            Keyboard.Focus(this);
            // 非右键按下时复位上次累积的右键菜单臂态
            if (e.RightButton != MouseButtonState.Pressed) _vertexMenuArmed = false;
            // A right press leaves all three flags untouched, so one armed below stays set until
            // the next press without the right button.
            if (e.RightButton != MouseButtonState.Pressed) _bendMenuArmed = false;
            if (e.RightButton != MouseButtonState.Pressed) _ctxArmed = false;

            // 搜索输入框单击：Handled 阻止后续文本区/OCR 逻辑
            if (IsEventInsideSearchBar(e.OriginalSource))
            {
                e.Handled = true; // TextBox 内部处理自己的光标键，仅阻止后续逻辑
                return;
            }

            // 对比栏点击拦截：避免文本区/擦除/放框等逻辑吃掉下边栏点击
            if (IsEventInsideCompareBar(e.OriginalSource)) { e.Handled = true; return; }

            // Middle-button panning works in every mode and comes before any tool logic. The start
            // point is taken relative to ViewportBorder rather than the canvas, and capturing the
            // mouse keeps move events coming when the pointer leaves the border. e.Handled is not
            // set here.
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                _isPanning = true;
                _lastPan = e.GetPosition(ViewportBorder);
                Cursor = Cursors.SizeAll;
                ViewportBorder.CaptureMouse();
                return;
            }

            // OCR 框选：按下起手
            if (_ocrSnipArmed && e.LeftButton == MouseButtonState.Pressed)
            {
                // The snip rectangle starts in MainCanvas coordinates, the same space used by most
                // branches below.
                BeginOcrSnipBand(e.GetPosition(MainCanvas));
                e.Handled = true;
                return;
            }

            // BeginViewSplitDrag runs only for a left press, because && short-circuits; a false
            // return means the press was not on a split and handling continues.
            if (e.LeftButton == MouseButtonState.Pressed && BeginViewSplitDrag(e.GetPosition(MainCanvas)))
            { e.Handled = true; return; }

            // 预览态左键：视图 PDF 内超链接 → 浏览器打开
            if (_readMode && !_pasteMode && !_pdfElemPasteMode && e.LeftButton == MouseButtonState.Pressed
                && TryOpenMarkdownLink(e.GetPosition(MainCanvas)))
            { e.Handled = true; return; }

            // 擦除绘制中右键：可弹顶点菜单时弹菜单，否则中止擦除
            if (e.RightButton == MouseButtonState.Pressed && (_isEraseBand || _isErasePoly)) {
                // While an erase band or polygon is being drawn, a right press either arms the
                // vertex menu and keeps the erase shape, or cancels the erase entirely.
                if (VertexMenuEligible()) { _vertexMenuArmed = true; e.Handled = true; return; }
                AbortEraseBand();
                e.Handled = true;
                return;
            }

            // Highlight 模式 + 已选中 + 命中高亮的控制点时：左键按下优先进行该 Highlight 的编辑
            if (_mode == "Highlight" && _selection.Count > 0 && !_pasteMode && !_pdfElemPasteMode && e.LeftButton == MouseButtonState.Pressed && CanvasBorder.Visibility == Visibility.Visible)
            {
                // This check runs before character selection so that a highlight handle lying over
                // PDF text is grabbed instead of starting a text selection.
                var phHl = e.GetPosition(MainCanvas);
                // Only unlocked HighlightVisual items in the current selection count, and
                // HandleSelect is called with Ctrl off, so this press always edits and never
                // extends the selection.
                foreach (var v in _selection) { if (v is HighlightVisual && !v.IsLocked && v.HitTestHandle(phHl) != null) { HandleSelect(phHl, false); e.Handled = true; return; } }
            }

            // 视图 PDF 左键字符选择：命中字符序列正文则起选
            if (TryBeginCharSelect(e)) { e.Handled = true; return; }

            // 视图态点空白左键 = 清除 PDF 文本选择
            if (_readMode && IsSelectionOn && _txtSelAnchor >= 0 && !_pasteMode && !_pdfElemPasteMode
                && e.LeftButton == MouseButtonState.Pressed)
                ClearTextSelection();

            // 视图态左键按下并拖动 = 平移视图（须视图可平移）
            if (_readMode
                && !_pasteMode && !_pdfElemPasteMode
                && e.LeftButton == MouseButtonState.Pressed
                && ViewportPanAvailable())
                { _isPanningView = true; _lastPanView = e.GetPosition(ViewportBorder); Cursor = Cursors.SizeAll; ViewportBorder.CaptureMouse(); e.Handled = true; return; }

            // Everything below needs the canvas. When the border is hidden, the press ends here
            // unhandled. The text-selection clear above does not return, so that press also
            // continues here.
            if (CanvasBorder.Visibility != Visibility.Visible) return;
            // p is in MainCanvas coordinates, and every branch from here on uses it.
            var p = e.GetPosition(MainCanvas);

            // 画布区域外的左/右键：右键依次处理顶点菜单/取消绘制/退出搜索/画布菜单；左键仅在可选中 PDF 元素时交给 PDF 元素选择
            if (!(p.X >= 0 && p.Y >= 0 && p.X <= MainCanvas.ActualWidth && p.Y <= MainCanvas.ActualHeight))
            {
                // The bounds test is inclusive, so a press exactly on the right or bottom edge
                // (p.X == ActualWidth) counts as inside the canvas.
                if (e.RightButton == MouseButtonState.Pressed)
                {
                    // Outside the canvas, the right-button chain is the same as inside it except
                    // that no bend-menu hit test is done.
                    if (VertexMenuEligible()) { _vertexMenuArmed = true; return; }
                    // A pending shape is cancelled only when a step is in progress and a preview
                    // visual exists; _drawStep alone is not enough.
                    if (_drawStep > 0 && _previewVisual != null) { CancelPendingDraw(); return; }
                    if (_searchMode) { ExitSearchMode(); return; }
                    ArmCanvasContextMenu(p);
                    return;
                }
                // A left press outside the canvas is offered to PDF element selection only when
                // the select tool is checked, elements exist and no paste is pending; every other
                // outside left press does nothing.
                if (e.LeftButton == MouseButtonState.Pressed && PdfElemSelectable && RbSelect != null
                    && RbSelect.IsChecked.GetValueOrDefault() && _pdfElems.Count > 0 && !_pasteMode)
                {
                    bool ctlOut = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                    // When HandlePdfElemMouseDown does not take the press and nothing remains
                    // selected, the UI is refreshed as after a deselect.
                    if (!HandlePdfElemMouseDown(p, ctlOut) && _selection.Count == 0) RefreshUiAfterDeselect();
                }
                return;
            }

            // 0) 右键：命中线段时优先弹线型折弯菜单；否则顶点菜单 / 取消绘制 / 退出搜索 / 画布菜单
            if (e.RightButton == MouseButtonState.Pressed)
            {
                // A line-segment hit for the bend menu beats all other right-button uses, and
                // unlike the vertex menu it marks the event handled.
                if (TryArmBendMenu(p)) { _bendMenuArmed = true; e.Handled = true; return; }
                if (VertexMenuEligible()) { _vertexMenuArmed = true; return; }
                if (_drawStep > 0 && _previewVisual != null) { CancelPendingDraw(); return; }
                if (_searchMode) { ExitSearchMode(); return; }
                ArmCanvasContextMenu(p);
                e.Handled = true;
                return;
            }

            // From here on only left presses are processed.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // A pending paste takes any left press inside the canvas, whatever the current tool.
            if (_pasteMode) { CommitPaste(); e.Handled = true; return; }
            if (_mode == "Erase")
            {
                // Polygon erasing passes ClickCount on, so ErasePolyClick can tell a double click
                // from a single one.
                if (_eraseShape == EraseShapeKind.Polygon) { ErasePolyClick(p, e.ClickCount); e.Handled = true; return; }
                // Starting a rectangle band also clears any polygon erase state, so only one erase
                // shape is ever active.
                _isEraseBand = true; _isErasePoly = false; _erasePolyPts.Clear(); _eraseBandStart = p;
                // The previous band outline is cleared and hidden so it does not flash before the
                // first move redraws it.
                if (_eraseBandPath != null) { _eraseBandPath.Data = null; _eraseBandPath.Visibility = Visibility.Collapsed; }
                ViewportBorder.CaptureMouse();
                e.Handled = true;
                return;
            }

            // 双击编辑标注/尺寸属性
            if (e.ClickCount == 2 && _mode == "Select" && RbSelect != null && RbSelect.IsChecked.GetValueOrDefault())
            {
                // Exactly one branch below runs, chosen by the type of the annotation hit. Locked
                // annotations are skipped.
                var dv = HitTestAnnotation(p);
                // 智能文本批注：双击弹编辑
                if (dv is SmartAnnotationVisual sav && !sav.IsLocked)
                {
                    // A null dialog result counts as cancel. The text is replaced only when the
                    // text or the Markdown flag actually changed.
                    var dlg = CompactInputDialog.ShowEx(this, "修改文本", "", sav.TextContent, true, true, sav.TextMarkdown);
                    if (dlg != null && (dlg.Result != sav.TextContent || dlg.MarkdownOn != sav.TextMarkdown))
                    {
                        // Each dialog edit below sits between two CommitPendingPropUndo calls,
                        // with RegisterPropBefore capturing the visual before any property is set,
                        // so the edit is recorded as one step of its own.
                        CommitPendingPropUndo();
                        RegisterPropBefore(sav);
                        sav.TextContent = dlg.Result;
                        sav.TextMarkdown = dlg.MarkdownOn;
                        sav.Render();
                        MarkDirty();
                        sav.RenderDescendants();
                        CommitPendingPropUndo();
                        NoteMathIssues(sav);
                    }
                }
                // 视图 PDF 文本元素：双击弹编辑
                else if (dv == null && _pdfEditModeActive)
                {
                    // PDF text elements are searched from last to first, and the first Text
                    // element whose handle test hits is edited. This runs only when no annotation
                    // was hit and PDF edit mode is on.
                    PdfElementVisual pev = null;
                    for (int i = _pdfElems.Count - 1; i >= 0; i--)
                    {
                        if (_pdfElems[i].ElemType != PdfElemType.Text) continue;
                        if (_pdfElems[i].HitTestHandle(p) != null) { pev = _pdfElems[i]; break; }
                    }
                    if (pev != null) EditPdfTextElement(pev);
                }
                // 印鉴：双击修改属性
                else if (dv is StampVisual sv && !sv.IsLocked)
                {
                    EditStampFromDialog(sv);
                }
                // 尺寸标注 → 弹窗修改数值：纯数字=按新数值换算系数并转自动；与自动文本一致=自动；否则为手动文本
                else if (dv is DimensionVisual dv2 && !dv2.IsLocked)
                {
                    // Input is read three ways. A positive number rescales: with a raw length of
                    // 200 and input 50, the factor becomes 50 / 200 = 0.25 and the label returns
                    // to auto text. Text equal to ComputeAutoText also means auto. Anything else,
                    // including an empty string, becomes manual text. The rawLen > 0.5 guard stops
                    // division by a near-zero length.
                    var r = CompactInputDialog.Show(this, "修改尺寸", "输入尺寸值:", dv2.TextContent, allowEmpty: true);
                    if (r != null)
                    {
                        double rawLen = dv2.GetRawLength();
                        bool pureNum4 = IsPureNumber(r, out double rawVal4) && rawVal4 > 0 && rawLen > 0.5;
                        double newScale4 = pureNum4 ? Math.Abs(rawVal4 / rawLen) : dv2.ScaleFactor;
                        string anymd4 = pureNum4 ? null : dv2.ComputeAutoText();
                        bool isAuto4 = pureNum4 || (!string.IsNullOrEmpty(anymd4) && r == anymd4);
                        string newText4 = pureNum4 ? dv2.TextContent : r;
                        // Nothing is recorded when no change would result. A numeric entry still
                        // counts as a change if the global factor differs from the new factor,
                        // even when the visual already has it, so the two get back in sync.
                        if (isAuto4 != dv2.IsAutoText || newText4 != dv2.TextContent
                            || (pureNum4 && !(ScaleValueSame(dv2.ScaleFactor, newScale4) && ScaleValueSame(_dimScaleFactor, newScale4))))
                        {
                            CommitPendingPropUndo();
                            RegisterPropBefore(dv2);
                            if (pureNum4)
                            {
                                double oldGlobal4 = _dimScaleFactor;
                                // _dimScaleFactor belongs to the window, not to dv2, so its old
                                // value and a redo action that also updates the scale box are
                                // registered separately with the undo step.
                                RegisterPropExtra(() => _dimScaleFactor = oldGlobal4, () => { _dimScaleFactor = newScale4; SetDimScaleBoxText(newScale4); });
                                // The new factor also becomes the global default, which later
                                // dimensions and measurements copy when they are created.
                                dv2.ScaleFactor = newScale4; _dimScaleFactor = newScale4; SetDimScaleBoxText(newScale4);
                                dv2.IsAutoText = true;
                            }
                            else { dv2.IsAutoText = isAuto4; dv2.TextContent = newText4; }
                            dv2.Render();
                            MarkDirty();
                            UpdateDimInfoFromDv(dv2); UpdateDimAutoButton(dv2); UpdateDimInputsState(dv2);
                            CommitPendingPropUndo();
                        }
                    }
                }
                // 角度标注 → 弹窗修改数值（与实测角度或自动文本一致=自动）
                else if (dv is AngleDimensionVisual av && !av.IsLocked)
                {
                    // Angles have no scale factor. A number counts as auto only if it equals the
                    // measured angle rounded to one decimal, away from zero: with AngleDeg 45.25,
                    // typing 45.3 goes back to auto text, while typing 45 becomes manual unless it
                    // matches ComputeAutoText. Auto mode stores the auto text itself.
                    var r = CompactInputDialog.Show(this, "修改角度", "输入角度值:", av.TextContent, allowEmpty: true);
                    if (r != null)
                    {
                        string anymd4 = av.ComputeAutoText();
                        double angValue4 = Math.Round(av.AngleDeg, 1, MidpointRounding.AwayFromZero);
                        bool isAuto4 = (IsPureNumber(r, out double val4) && Math.Abs(val4 - angValue4) < 1e-6) || (!string.IsNullOrEmpty(anymd4) && r == anymd4);
                        string newText4 = isAuto4 ? anymd4 : r;
                        if (isAuto4 != av.IsAutoText || newText4 != av.TextContent)
                        {
                            CommitPendingPropUndo();
                            RegisterPropBefore(av);
                            av.IsAutoText = isAuto4; av.TextContent = newText4;
                            av.Render();
                            MarkDirty();
                            UpdateAngInfoFromAv(av);
                            // The switch-to-auto button is enabled only while the angle shows
                            // manual text.
                            if (BtnSwitchAuto != null) BtnSwitchAuto.IsEnabled = !av.IsAutoText;
                            CommitPendingPropUndo();
                        }
                    }
                }
                // 折线测量 → 弹窗修改数值（纯数字=按新总长换算系数并转自动）
                else if (dv is PolylineMeasureVisual pm && !pm.IsLocked)
                {
                    // The dialog is seeded with CurrentText rather than TextContent. Rescaling
                    // divides the entered total by the raw length of all of pm.Pts, following the
                    // same rules as the linear dimension above.
                    string curExpr = pm.CurrentText();
                    var r = CompactInputDialog.Show(this, "修改长度", "输入总长度值:", curExpr, allowEmpty: true);
                    if (r != null)
                    {
                        double rawLen6 = PolylineMeasureVisual.RawLength(pm.Pts);
                        bool pureNum4 = IsPureNumber(r, out double rawVal4) && rawVal4 > 0 && rawLen6 > 0.5;
                        double newScale4 = pureNum4 ? Math.Abs(rawVal4 / rawLen6) : pm.ScaleFactor;
                        string anymd4 = pureNum4 ? null : pm.ComputeAutoText();
                        bool isAuto4 = pureNum4 || (!string.IsNullOrEmpty(anymd4) && r == anymd4);
                        string newText4 = pureNum4 ? pm.TextContent : r;
                        if (isAuto4 != pm.IsAutoText || newText4 != pm.TextContent
                            || (pureNum4 && !(ScaleValueSame(pm.ScaleFactor, newScale4) && ScaleValueSame(_dimScaleFactor, newScale4))))
                        {
                            CommitPendingPropUndo();
                            RegisterPropBefore(pm);
                            if (pureNum4)
                            {
                                // The global factor gets its own undo and redo entries here, as in
                                // the dimension branch.
                                double oldGlobal = _dimScaleFactor;
                                RegisterPropExtra(() => _dimScaleFactor = oldGlobal, () => { _dimScaleFactor = newScale4; SetDimScaleBoxText(newScale4); });
                                pm.ScaleFactor = newScale4; _dimScaleFactor = newScale4; SetDimScaleBoxText(newScale4);
                                pm.IsAutoText = true;
                            }
                            else { pm.IsAutoText = isAuto4; pm.TextContent = newText4; }
                            pm.Render();
                            MarkDirty();
                            UpdatePolyMeasureInfo(pm);
                            CommitPendingPropUndo();
                        }
                    }
                }
                // 面积标注 → 弹窗修改数值（纯数字=按新面积换算系数并转自动）
                else if (dv is AreaDimensionVisual ar && !ar.IsLocked)
                {
                    // Rescaling from an area value is left to TryRescaleFromAreaValue. If it
                    // fails, the number is treated as ordinary text.
                    var r = CompactInputDialog.Show(this, "修改面积", "输入面积数值:", ar.TextContent, allowEmpty: true);
                    if (r != null)
                    {
                        string anymd4 = ar.ComputeAutoText();
                        double newScale4 = ar.ScaleFactor;
                        bool pureNum4 = IsPureNumber(r, out double rawVal4) && rawVal4 > 0
                            && ar.TryRescaleFromAreaValue(rawVal4, out newScale4);
                        // A failed TryRescaleFromAreaValue has still assigned its out value, so
                        // the current factor is restored before the comparisons below.
                        if (!pureNum4) newScale4 = ar.ScaleFactor;
                        bool isAuto4 = pureNum4 || (!string.IsNullOrEmpty(anymd4) && r == anymd4);
                        string newText4 = pureNum4 ? ar.TextContent : r;
                        if (isAuto4 != ar.IsAutoText || newText4 != ar.TextContent
                            || (pureNum4 && !(ScaleValueSame(ar.ScaleFactor, newScale4) && ScaleValueSame(_dimScaleFactor, newScale4))))
                        {
                            CommitPendingPropUndo();
                            RegisterPropBefore(ar);
                            if (pureNum4)
                            {
                                double oldGlobal = _dimScaleFactor;
                                RegisterPropExtra(() => _dimScaleFactor = oldGlobal, () => { _dimScaleFactor = newScale4; SetDimScaleBoxText(newScale4); });
                                ar.ScaleFactor = newScale4; _dimScaleFactor = newScale4; SetDimScaleBoxText(newScale4);
                                ar.IsAutoText = true;
                            }
                            else { ar.IsAutoText = isAuto4; ar.TextContent = newText4; }
                            ar.Render();
                            MarkDirty();
                            UpdateAreaInfoFromAv(ar);
                            // After any change, the auto-switch button and the dimension inputs
                            // are brought in line with the area's auto or manual state.
                            if (BtnSwitchAuto != null) BtnSwitchAuto.IsEnabled = !ar.IsAutoText;
                            UpdateDimInputsState(ar);
                            CommitPendingPropUndo();
                        }
                    }
                }
                // A double click in Select mode always ends here, even with no hit, so it never
                // falls through to selecting or dragging.
                return;
            }

            // S 印
            if (e.ClickCount == 2 && _mode == "Stamp")
            {
                // A double click on an unlocked stamp opens its editor. Any other double click in
                // Stamp mode does nothing more.
                var sv = HitTestStamp(p);
                if (sv != null && !sv.IsLocked) EditStampFromDialog(sv);
                return;
            }

            // 3) 折线测量工具：按下放置起点，之后每次按下追加顶点；双击结束
            if (_mode == "PolyMeasure")
            {
                // PolyMeasureDrawStep marks an unfinished measurement. Any other nonzero step
                // skips this block and continues to the generic handlers below.
                if (_drawStep == 0 || _drawStep == PolyMeasureDrawStep)
                {
                    // The first press of a double click has already appended a vertex through the
                    // branch below, so finishing here closes the shape at that point.
                    if (_drawStep == PolyMeasureDrawStep && e.ClickCount == 2 && _previewVisual is PolylineMeasureVisual)
                    {
                        FinishPolyMeasure();
                        e.Handled = true;
                        return;
                    }
                    if (_drawStep == 0)
                    {
                        var pml = new PolylineMeasureVisual {
                            LineWidth = ReadNumberOrDefault(NumPlmLW, 2), FontSize = ReadNumberOrDefault(NumPlmFS, 20), FontFamily = PlmFont, FontBold = PlmBold,
                            MainColor = CarPlmLine.GetColor(), TextColor = CarPlmText.GetColor(), TextBgColor = CarPlmBg.GetColor(),
                            TextBorderColor = CarPlmBorder.GetColor(), ScaleFactor = _dimScaleFactor, ScalePrefix = _dimPrefix, ScaleUnit = _dimUnit, IsAutoText = true
                        };
                        // The start point is added twice. The last point is always the trailing
                        // point that follows the mouse: after this press Pts is [A, A], and a
                        // press at B fixes it and adds a new trailing copy, giving [A, B, B].
                        var pt0n = SnapToShapeGroup(p, null, 8.0);
                        pml.Pts.Add(pt0n);
                        pml.Pts.Add(pt0n);
                        _previewVisual = pml; MainCanvas.AddVisual(_previewVisual); _previewVisual.Render();
                        _drawStep = PolyMeasureDrawStep;
                        e.Handled = true;
                        return;
                    }
                    if (_previewVisual is PolylineMeasureVisual pm)
                    {
                        // With Alt held, the new vertex is snapped orthogonally to the last fixed
                        // vertex, Pts[Count - 2]. Otherwise it snaps to nearby shapes within 8 px,
                        // passing pm and its fixed vertices without the trailing point.
                        var ptn = (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) && pm.Pts.Count >= 2
                            ? SnapOrtho(pm.Pts[pm.Pts.Count - 2], p)
                            : SnapToShapeGroup(p, pm, 8.0, pm.Pts.Take(pm.Pts.Count - 1));
                        pm.Pts[pm.Pts.Count - 1] = ptn;
                        pm.Pts.Add(ptn);
                        pm.Render();
                        UpdatePolyMeasureInfo(pm);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // 4) 折线工具：按下放置起点，之后每次按下追加顶点；双击整条折线作为一个批注提交
            if (_mode == "Polyline")
            {
                // Step 60 marks an unfinished polyline and works like the measurement tool: a
                // doubled start point, a trailing mouse point, and a double click to finish.
                if (_drawStep == 0 || _drawStep == 60)
                {
                    if (_drawStep == 60 && e.ClickCount == 2 && _previewVisual is PolylineVisual)
                    {
                        FinishPolyline();
                        e.Handled = true;
                        return;
                    }
                    if (_drawStep == 0)
                    {
                        var pv = new PolylineVisual { LineWidth = ReadNumberOrDefault(NumPolylineDrawLW, 2), MainColor = CarPolylineDraw.GetColor(), StrokeKind = ShapeStrokeKind };
                        var pt0 = SnapToShapeGroup(p, null, 8.0);
                        pv.Points.Add(pt0);
                        pv.Points.Add(pt0);
                        _previewVisual = pv; MainCanvas.AddVisual(_previewVisual); _previewVisual.Render();
                        _drawStep = 60;
                        e.Handled = true;
                        return;
                    }
                    if (_previewVisual is PolylineVisual pvv)
                    {
                        // Alt gives an orthogonal snap from the last fixed point; otherwise the
                        // point snaps to nearby shapes within 8 px, excluding this polyline and
                        // its trailing point.
                        var pt = (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) && pvv.Points.Count >= 2
                            ? SnapOrtho(pvv.Points[pvv.Points.Count - 2], p)
                            : SnapToShapeGroup(p, pvv, 8.0, pvv.Points.Take(pvv.Points.Count - 1));
                        pvv.Points[pvv.Points.Count - 1] = pt;
                        pvv.Points.Add(pt);
                        pvv.Render();
                        e.Handled = true;
                        return;
                    }
                }
            }
            // 4.2) 面积标注：按下放置起点，之后每次按下追加顶点；双击或点回起点附近结束
            if (_mode == "AreaDim")
            {
                // Step 70 marks an unfinished area. It closes on a double click, or on a press
                // within MdFlowBasePx of the first vertex once Pts has at least three entries,
                // meaning two fixed vertices plus the trailing point, as in [A, B, trailing].
                if (_drawStep == 0 || _drawStep == 70)
                {
                    if (_drawStep == 70)
                    {
                        if (_previewVisual is AreaDimensionVisual padMid)
                            { if (e.ClickCount == 2 || ((padMid.Pts.Count >= 3) && ((p - padMid.Pts[0]).Length <= MdFlowBasePx))) { FinishAreaDim(); e.Handled = true; return; } }
                    }
                    if (_drawStep == 0)
                    {
                        var ptS = SnapToShapeGroup(p, null, 8.0);
                        var adv = new AreaDimensionVisual { LineWidth = ReadNumberOrDefault(NumDimLW, 2), TailWidth = ReadNumberOrDefault(NumDimELW, 2), FontSize = ReadNumberOrDefault(NumDimFS, 20), FontFamily = DimFont, FontBold = DimBold, MainColor = CarDimLine.GetColor(), ExtLineColor = CarDimExt.GetColor(), TextColor = CarDimText.GetColor(), TextBgColor = CarDimBg.GetColor(), TextBorderColor = CarDimBorder.GetColor(), TextBorderWidth = ReadNumberOrDefault(NumDimTBW, 0), TextDistance = ReadNumberOrDefault(NumDimTD, 5), ScaleFactor = _dimScaleFactor, ScalePrefix = _dimPrefix, ScaleUnit = _dimUnit, IsAutoText = true };
                        adv.Pts.Add(ptS);
                        adv.Pts.Add(ptS);
                        _previewVisual = adv;
                        MainCanvas.AddVisual(adv);
                        adv.Render();
                        _drawStep = 70;
                        // Until a second vertex exists there is no area to report, so the info box
                        // shows a dash.
                        if (TxtDimInfo != null) TxtDimInfo.Text = "—";
                        e.Handled = true;
                        return;
                    }
                    if (_previewVisual is AreaDimensionVisual adv2)
                    {
                        var pt = (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) && adv2.Pts.Count >= 2
                            ? SnapOrtho(adv2.Pts[adv2.Pts.Count - 2], p)
                            : SnapToShapeGroup(p, adv2, 8.0, adv2.Pts.Take(adv2.Pts.Count - 1));
                        adv2.Pts[adv2.Pts.Count - 1] = pt;
                        adv2.Pts.Add(pt);
                        adv2.Render();
                        // The area readout is refreshed after each added vertex, while the shape
                        // is still open.
                        UpdateAreaInfoFromAv(adv2);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // The Ctrl state is read once and shared by the Select, Stamp and fallback handlers
            // below.
            bool ctl45 = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

            // Select：命中已选批注控制点/批注则点选；否则交给 PDF 元素选择或框选
            if (_mode == "Select")
            {
                // Select mode does nothing unless the select tool's radio button is checked.
                if (RbSelect == null || !RbSelect.IsChecked.GetValueOrDefault()) return;
                // Without Ctrl, a handle of an already selected annotation wins over everything
                // else. PDF element visuals and visuals that cannot be selected are skipped here.
                if (!ctl45)
                {
                    // 先考虑已选中批注的控制点
                    foreach (var v in _selection)
                    {
                        if (v is PdfElementVisual) continue;
                        if (!CanSelectVisual(v)) continue;
                        if (v.HitTestHandle(p) != null) { HandleSelect(p, ctl45); return; }
                    }
                }
                // 命中批注：点选
                if (HitTestAnnotation(p) != null) { HandleSelect(p, ctl45); return; }

                // 空白（或带ctl）左键：有视图 PDF 元素时优先处理其命中
                if (_pdfElems.Count > 0 && HandlePdfElemMouseDown(p, ctl45)) return;
                // When neither an annotation nor a PDF element takes the press, HandleSelect
                // receives it, passing along the Ctrl state.
                HandleSelect(p, ctl45);
                return;
            }

            // Smart/Text：交给智能文本批注的点击处理
            if (_mode == "Smart" || _mode == "Text")
            {
                // Smart and Text modes share one click handler.
                HandleSmartClick(p);
                return;
            }
            // S 印
            if (_mode == "Stamp" && HandleStampClick(p, ctl45)) return;
            // 单击放置标记（印鉴/符号/计数）
            if (_mode == "Stamp" || _mode == "Symbol" || _mode == "Tally")
            { HandleMarkClick(p); return; }
            // 其余绘制工具
            HandleDraw(p);
        }

    }
}
