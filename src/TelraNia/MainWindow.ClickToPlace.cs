/*
 * Turns mouse presses on the canvas into selections, drags, rubber-band boxes and placed
 * annotations and stamps, and keeps cross-page stamp copies in the per-page lists. HandleSelect,
 * HandleSmartClick, HandleStampClick and HandleMarkClick are the entry points, chosen by the
 * current mode. They share drag state: _drawStep, _dragStart or _dragHandle, and the
 * _dragSnapshots/_dragBoundsBefore undo snapshots, which must be filled before the drag step is
 * set. Stamp copies live in _pages, not on MainCanvas, so adding, deleting and undoing a stamp
 * must also update those lists by StampId or SeamId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Editing;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Order of checks: handles of the current selection first (only without Ctrl), then a hit
        /// on any annotation, then empty space starts a rubber band. Each press clears the
        /// bend-click arming, so only an outer or body press below can set it again.
        /// </summary>
        private void HandleSelect(Point pt, bool ctrl)
        {
            // In the "Read" edit group presses do nothing, not even a selection change.
            if (_editGroup == "Read") { return; }
            _bendClickArmed = false;
            _bendClickVisual = null;
            // 先检查是否点中句柄
            if (_selection.Count > 0 && !ctrl)
            {
                foreach (var sv in _selection)
                {
                    // The first selected visual whose handle is under the point wins, and its
                    // branch always ends the method.
                    string handle = sv.HitTestHandle(pt);
                    if (handle != null)
                    {
                        // A locked visual still swallows the press, so nothing behind it gets
                        // selected.
                        if (sv.IsLocked) { return; }
                        // Snapshots and bounds are taken only for non-PDF visuals, and only when
                        // the grabbed visual is not a PdfElementVisual. They are the before-state
                        // that the undo step compares against after the drag.
                        if (!(sv is PdfElementVisual))
                        {
                            // 记录所有选中形状的位置快照（用于撤销）
                            var annoSel = _selection.Where(v => !(v is PdfElementVisual)).ToList();
                            _dragSnapshots = annoSel.Select(MakePositionSnapshot).ToList();
                            _dragBoundsBefore = annoSel.Select(v => v.GetBounds()).ToList();
                        }
                        // 高亮的外层句柄 = 重新圈选
                        if ((handle == "TL" || handle == "BR") && sv is HighlightVisual hvRs)
                        {
                            // If the reselect cannot begin, the press ends without starting any
                            // drag.
                            if (!BeginHighlightReselect(hvRs, handle)) { return; }
                            // Step 99 goes with a named handle in _dragHandle, and step 98 with a
                            // move from _dragStart. Later mouse handling reads these pairs.
                            _drawStep = 99;
                            _dragHandle = handle;
                            return;
                        }
                        if (handle == "outer")
                        {
                            _drawStep = 98;
                            _dragStart = pt;
                            // An outer press on a callout whose leader can bend also arms a bend
                            // click at this point. The release handler can then treat a press
                            // without real movement as a bend instead of a move.
                            if (sv is SmartAnnotationVisual smP && smP.CanBendLeader)
                            {
                                _bendClickArmed = true;
                                _bendClickStart = pt;
                                _bendClickVisual = smP;
                            }
                        }
                        else if (handle == "body")
                        {
                            if (sv is SmartAnnotationVisual smB)
                            {
                                // _smartBodyArm is set only when the annotation has a parent node
                                // or snap host.
                                if (smB.ParentNode != null || smB.SnapHost != null) { _smartBodyArm = smB; }
                                // The offset is Center minus pointer. Adding it to a later pointer
                                // position gives a center that keeps the same grab point, e.g.
                                // center (100,50) grabbed at (90,40) stores (10,10).
                                _smartBodyGrabOffset = smB.Center - pt;
                                _drawStep = 99;
                                _dragHandle = "body";
                            }
                            else
                            {
                                // Other shapes move as a whole by body, and a line body press also
                                // arms a bend click.
                                _drawStep = 98;
                                _dragStart = pt;
                                if (sv is LineVisual lnB)
                                {
                                    _bendClickArmed = true;
                                    _bendClickStart = pt;
                                    _bendClickVisual = lnB;
                                }
                            }
                        }
                        else
                        {
                            // Every other handle name is passed through as a resize or reshape
                            // handle.
                            _drawStep = 99;
                            _dragHandle = handle;
                        }
                        return;
                    }
                }
            }
            // 命中检测标注形状
            var found = HitTestAnnotation(pt);
            if (found != null)
            {
                // Select may add to or replace the selection, depending on Ctrl. A locked hit is
                // still selected but never dragged.
                Select(found, ctrl);
                if (found.IsLocked) { return; }
                // 记录快照并开始拖拽
                var movable = _selection.Where(v => !v.IsLocked && !(v is PdfElementVisual)).ToList();
                // Only unlocked non-PDF visuals of the new selection are snapshotted and moved
                // together.
                _dragBoundsBefore = movable.Select(v => v.GetBounds()).ToList();
                // When the point is inside the shape but on no handle (h is null), nothing more
                // happens: the press only selects.
                string h = found.HitTestHandle(pt);
                if (h == "outer")
                {
                    _dragSnapshots = movable.Select(MakePositionSnapshot).ToList();
                    _drawStep = 98;
                    _dragStart = pt;
                }
                else if (h == "body")
                {
                    if (found is SmartAnnotationVisual smF)
                    {
                        // Same body-drag setup as the handle path above, but snapshots are taken
                        // here because this path did not take them earlier.
                        if (smF.ParentNode != null || smF.SnapHost != null) { _smartBodyArm = smF; }
                        _smartBodyGrabOffset = smF.Center - pt;
                        _dragSnapshots = movable.Select(MakePositionSnapshot).ToList();
                        _drawStep = 99;
                        _dragHandle = "body";
                    }
                    else { _dragSnapshots = movable.Select(MakePositionSnapshot).ToList(); _drawStep = 98; _dragStart = pt; }
                }
                else if ((h == "TL" || h == "BR") && found is HighlightVisual hvS)
                {
                    _dragSnapshots = movable.Select(MakePositionSnapshot).ToList();
                    // Snapshots are already recorded when a failed reselect returns, but no drag
                    // step is set.
                    if (!BeginHighlightReselect(hvS, h)) { return; }
                    _drawStep = 99;
                    _dragHandle = h;
                }
                else if (h != null)
                {
                    _dragSnapshots = movable.Select(MakePositionSnapshot).ToList();
                    _drawStep = 99;
                    _dragHandle = h;
                }
            }
            else
            {
                // With Ctrl held the box adds to the current selection. Without Ctrl, a press on
                // empty space first drops it.
                if (!ctrl) ClearSel(false);
                // 空白处开始圈选矩形
                _isRubberBanding = true;
                _rubberBandStart = pt;
                if (_rubberBandRect != null)
                {
                    // The band rectangle starts at the press point with zero size, and mouse move
                    // grows it from _rubberBandStart.
                    Canvas.SetLeft(_rubberBandRect, pt.X); Canvas.SetTop(_rubberBandRect, pt.Y);
                    _rubberBandRect.Width = 0; _rubberBandRect.Height = 0;
                    _rubberBandRect.Visibility = Visibility.Visible;
                }
                // Capturing the mouse on ViewportBorder keeps move and release events coming when
                // the pointer leaves the viewport during the box drag.
                ViewportBorder.CaptureMouse();
            }
        }

        /// <summary>
        /// Returns the annotation under the point, or null. The filter skips a BaseVisual's
        /// children, so a hit inside one reports the BaseVisual itself.
        /// </summary>
        private BaseVisual HitTestAnnotation(Point pt)
        {
            BaseVisual found = null;
            // The result callback always stops at the first (topmost) hit. If that hit is not a
            // BaseVisual, found stays null and the fallback below decides.
            VisualTreeHelper.HitTest(MainCanvas, elem =>
                elem is BaseVisual ? HitTestFilterBehavior.ContinueSkipChildren : HitTestFilterBehavior.Continue,
                result => { if (result.VisualHit is BaseVisual bv) found = bv; return HitTestResultBehavior.Stop; },
                new PointHitTestParameters(pt));
            // 未直接命中 → 取该点最上层、且允许选中的形状
            if (found == null)
            {
                // PickTopmost covers points that WPF geometry misses. Its pick is used only if
                // CanSelectVisual allows it.
                var pk = MainCanvas.PickTopmost(pt);
                if (pk != null && CanSelectVisual(pk)) { found = pk; }
            }
            return found;
        }

        /// <summary>
        /// In Smart mode with a line-group shape, placement takes two clicks: the first sets the
        /// leader tip, the second sets the label. Every other case places on a single click.
        /// </summary>
        private void HandleSmartClick(Point pt)
        {
            if (_mode == "Smart" && IsLineGroup(AnnShape))
            {
                if (_drawStep == CalloutDrawStep) { FinishCalloutPlacement(pt); }
                else { BeginCalloutPlacement(pt); }
                return;
            }
            PlaceSmartAnnotation(pt, null);
        }

        // 线 + 标签气泡：第一次点击确定引线端点并显示预览，第二次点击落地。
        private void BeginCalloutPlacement(Point pt)
        {
            // The tip snaps to shapes within 8 units.
            _calloutTip = SnapToShapeGroup(pt, null, 8);
            double r = ReadNum(NumTL, 110);
            // With the default length 110 the offset is about (-77.8, 77.8). Subtracting it puts
            // the preview label up and to the right of the tip, since screen Y grows downward.
            double ang = 3 * Math.PI / 4; // 默认：右上方
            var off = new Point(r * Math.Cos(ang), r * Math.Sin(ang));
            var prev = MakeSmartVisual(new Point(_calloutTip.X - off.X, _calloutTip.Y - off.Y), _calloutTip,
                CalloutNumberMode ? NextCalloutNumber().ToString() : "T", false);
            prev.TextColor = Faded(prev.TextColor);
            prev.Center = ClampSmartCenter(prev, prev.Center); // 贴着菜单栏也能摆正
            prev.Render();
            _previewVisual = prev;
            MainCanvas.AddVisual(prev);
            // Setting the callout step makes the next click go to FinishCalloutPlacement.
            _drawStep = CalloutDrawStep;
        }

        private void FinishCalloutPlacement(Point pt)
        {
            // The tip is read before the preview and step are reset. The second click point
            // becomes the label center.
            var tip = _calloutTip;
            HideSnapIndicator();
            if (_previewVisual != null) { MainCanvas.RemoveVisual(_previewVisual); _previewVisual = null; }
            _drawStep = 0;
            PlaceSmartAnnotation(pt, tip);
        }

        /// <summary>
        /// Keeps the color but sets alpha to 96 of 255, so previews look faded.
        /// </summary>
        private static Color Faded(Color c) => Color.FromArgb(96, c.R, c.G, c.B);

        /// <summary>
        /// Text comes from one of three sources: a dialog in Text mode, a dialog for a callout with
        /// a chosen tip when not in number mode, or the next callout number otherwise. A cancelled
        /// dialog returns before anything is added or recorded.
        /// </summary>
        private void PlaceSmartAnnotation(Point centerPt, Point? tipAbs)
        {
            string txt;
            bool txtMd = false;
            if (_mode == "Text")
            {
                var prev = MakeSmartVisual(centerPt, tipAbs, Localizer.T("文本"), false);
                prev.TextColor = Faded(prev.TextColor);
                prev.Center = ClampSmartCenter(prev, prev.Center); // 贴着菜单栏也能摆正
                prev.PendingOutline = true;
                prev.Render();
                MainCanvas.AddVisual(prev);
                CompactInputDialog dlg;
                // The finally removes the faded preview even if the dialog throws. A null result
                // means the dialog was cancelled.
                try { dlg = CompactInputDialog.ShowEx(this, "新建文本", "输入文本内容:", Localizer.T("文本"), multiline: true, markdown: true); }
                finally { MainCanvas.RemoveVisual(prev); }
                if (dlg == null) { return; }
                txt = dlg.Result;
                txtMd = dlg.MarkdownOn;
            }
            else if (tipAbs.HasValue && !CalloutNumberMode)
            {
                // 线 + 标签气泡：先显示预览，再输入内容
                var prev = MakeSmartVisual(centerPt, tipAbs, "T", false);
                prev.TextColor = Faded(prev.TextColor);
                prev.Center = ClampSmartCenter(prev, prev.Center); // 贴着菜单栏也能摆正
                prev.PendingOutline = true;
                prev.Render();
                MainCanvas.AddVisual(prev);
                CompactInputDialog dlg;
                try { dlg = CompactInputDialog.ShowEx(this, CalloutTileTag, "", "", multiline: true, markdown: true); }
                finally { MainCanvas.RemoveVisual(prev); }
                if (dlg == null) { return; }
                txt = dlg.Result;
                // Unlike Text mode, a callout with blank or whitespace-only text is dropped.
                if (string.IsNullOrWhiteSpace(txt)) { return; }
                txtMd = dlg.MarkdownOn;
            }
            else
            {
                txt = NextCalloutNumber().ToString();
            }

            // The final visual is built again from the same inputs, so the preview and the real
            // annotation line up.
            var sv = MakeSmartVisual(centerPt, tipAbs, txt, txtMd);
            sv.Center = ClampSmartCenter(sv, sv.Center);
            sv.Render();
            MainCanvas.AddVisual(sv);
            // The add is recorded before the leader snaps. PerformSnap changes the visual after
            // that undo entry is made.
            Record("add", sv);
            MarkDirty();
            // Text annotations skip snapping, whether chosen by mode or by a shape type starting
            // with "文本".
            if (_mode != "Text" && !sv.ShapeType.StartsWith("文本"))
            {
                var existing = MainCanvas.AllVisuals.OfType<BaseVisual>().ToList();
                sv.PerformSnap(existing); // 引线端点按设置吸附
            }
            // NoteMathIssues runs on the finished visual, after snapping.
            NoteMathIssues(sv);
        }

        /// <summary>
        /// Builds an annotation from the panel settings without adding it to the canvas. The branch
        /// taken depends on Text mode, on a shape name containing "水滴", and on shape "横线文本".
        /// </summary>
        private SmartAnnotationVisual MakeSmartVisual(Point centerPt, Point? tipAbs, string txt, bool txtMd)
        {
            bool water = AnnShape.Contains("水滴"); // 分组水滴
            // Text mode has no leader: length 0, zero offset and line width 0.
            double tl0 = _mode == "Text" ? 0 : ReadNum(water ? NumWTL : NumTL, 110);
            double ang0 = 3 * Math.PI / 4; // 默认：右上方
            // 显式 tipAbs = 用户选定的引线端点
            var off = _mode == "Text" ? new Point(0, 0) : new Point(tl0 * Math.Cos(ang0), tl0 * Math.Sin(ang0));
            // The center snaps to shapes within 8 units. An explicit tip is then stored relative
            // to that snapped center, e.g. tip (200,300) and center (260,240) give offset
            // (-60,60).
            var snCtr = SnapToShapeGroup(centerPt, null, 8);
            if (tipAbs.HasValue) off = new Point(tipAbs.Value.X - snCtr.X, tipAbs.Value.Y - snCtr.Y);
            var sv = new SmartAnnotationVisual
            {
                Center = snCtr,
                TipOffset = off,
                TextContent = txt,
                TextMarkdown = txtMd,
                FontSize = ReadNum(_mode == "Text" ? NumTextFS : (water ? NumWFS : NumFS), 20),
                FontFamily = _mode == "Text" ? TextFont : (water ? AnnFontWater : AnnFont),
                FontBold = _mode == "Text" ? TextBold : (water ? AnnBoldWater : AnnBold),
                LineWidth = _mode == "Text" ? 0 : ReadNum(water ? NumWBW : NumBW, 2),
                TailWidth = ReadNum(NumTW, 2),
                ArrowRatio = ReadNum(NumAR, 4),
                ShapeType = _mode == "Text" ? "文本(" + (((CmbTextShape?.SelectedItem) is ComboBoxItem txi) ? Localizer.Zh(((ContentControl)txi).Content.ToString()) : CalloutBoxRect) + ")" : AnnShape,
            };
            // End style is set only for non-text, non-"水滴" shapes. The size comes from NumES for
            // "实心圆点" and from NumArrSize for any other style.
            if (_mode != "Text" && !water) { var es0 = AnnEndStyle; sv.EndStyle = es0; sv.EndSize = es0 == "实心圆点" ? ReadNum(NumES, 15) : ReadNum(NumArrSize, 15); }
            // Each branch picks its own color pickers. The "横线文本" branch sets no text background,
            // and Text mode sets the main color to the text color.
            if (_mode == "Text") { sv.MainColor = sv.TextColor = CarTxtClr.GetColor(); sv.TextBgColor = CarTxtBg.GetColor(); sv.TextBorderColor = CarTxtBdr.GetColor(); sv.TextBorderWidth = ReadNum(NumTextBW, 0); sv.TextDirection = ReadNum(NumTextAngle, 0); }
            else if (water) { sv.TextColor = CarWText.GetColor(); sv.TextBgColor = CarWTextBg.GetColor(); sv.TextBorderColor = CarWTextBdr.GetColor(); sv.MainColor = CarWTextBdr.GetColor(); sv.FillColor = CarWFill.GetColor(); }
            else if (AnnShape == "横线文本") { sv.TextColor = CarText.GetColor(); sv.MainColor = CarTextBdr.GetColor(); sv.FillColor = CarTail.GetColor(); }
            else { sv.TextColor = CarText.GetColor(); sv.TextBgColor = CarTextBg.GetColor(); sv.MainColor = CarTextBdr.GetColor(); sv.FillColor = CarTail.GetColor(); }
            return sv;
        }

        // 印章点击：先看已选中印章的句柄，否则命中检测印章并开始拖拽。
        // 返回 false 表示点在空白处，交给框选。
        private bool HandleStampClick(Point pt, bool ctrl)
        {
            // Without Ctrl, a press on a handle of an already selected stamp starts dragging it.
            // Seam copies and hidden stamps are skipped.
            if (!ctrl)
            {
                foreach (BaseVisual bv in _selection)
                {
                    if (bv is StampVisual svS && !svS.SeamCopy && !svS.IsHidden && bv.HitTestHandle(pt) != null)
                    {
                        // 拖拽已选中的印章
                        FillPanel(svS);
                        BeginStampDrag(svS, pt);
                        return true;
                    }
                }
            }
            // The stamp hit test does not use the PickTopmost fallback that HitTestAnnotation has.
            var found = HitTestStamp(pt);
            if (found == null)
            {
                // The method returns false so the caller can start a rubber band.
                if (_selection.Count > 0) ClearSel(false);
                // 空白画布：交给框选
                return false;
            }
            Select(found, ctrl);
            BeginStampDrag(found, pt);
            return true;
        }

        private StampVisual HitTestStamp(Point pt)
        {
            StampVisual found = null;
            // Unlike HitTestAnnotation, this keeps walking past non-stamp hits until it finds a
            // StampVisual, so a stamp under another annotation can still be picked.
            VisualTreeHelper.HitTest(MainCanvas, elem =>
                elem is BaseVisual ? HitTestFilterBehavior.ContinueSkipChildren : HitTestFilterBehavior.Continue,
                result => { if (result.VisualHit is StampVisual sv) { found = sv; return HitTestResultBehavior.Stop; } return HitTestResultBehavior.Continue; },
                new PointHitTestParameters(pt));
            return found;
        }

        private void BeginStampDrag(StampVisual sv, Point pt)
        {
            // A locked stamp is left selected but not dragged, and no snapshots are taken.
            if (sv.IsLocked) return;
            var sel = _selection.Where(v => !v.IsLocked && !(v is PdfElementVisual)).ToList();
            _dragSnapshots = sel.Select(MakePositionSnapshot).ToList();
            _dragBoundsBefore = sel.Select(v => v.GetBounds()).ToList();
            string h = sv.HitTestHandle(pt);
            // A press on "body" moves the selection from _dragStart (step 98); another handle goes
            // to step 99. With no handle, snapshots are taken but no drag starts.
            if (h == "body") { _drawStep = 98; _dragStart = pt; }
            else if (h != null) { _drawStep = 99; _dragHandle = h; }
        }

        private void HandleMarkClick(Point pt)
        {
            if (_mode == "Stamp")
            {
                var sv = MakeStampFromDialog(pt);
                // A null result means the stamp dialog was cancelled, so nothing is placed.
                if (sv != null) PlaceMark(sv, pt);
            }
            else if (_mode == "Tally") { PlaceTally(pt); }
            else PlaceMark(MakeSymbolFromPanel(), pt);
        }

        // 印章一键上页：页范围非空时复制一枚挂到目标页 visuals（共享 StampId）
        private void PlaceMark(MarkVisualBase mv, Point pt)
        {
            // The mark's center is set first, then it is rendered and added to the canvas.
            mv.Center = ClampMarkCenter(mv, pt);
            mv.Render();
            MainCanvas.AddVisual(mv);
            if (mv is StampVisual svm)
            {
                // The target page list is used once: it is read and cleared here, so later stamps
                // do not reuse it.
                var pgs = _stampTargetPages; _stampTargetPages = null;
                // Copies are made only for more than one page. A single-page list means only the
                // current page.
                if (pgs != null && pgs.Count > 1) AddStampCopies(svm, pgs);
                // 跨页接缝开启时立即生成副本
                if (svm.SeamEnabled) RebuildSeamCopies(svm);
                // With copies or seam slices, a combined undo step is recorded so they go away
                // together with the source. Otherwise a plain add is recorded.
                if ((pgs != null && pgs.Count > 1) || svm.SeamEnabled) RecordStampAdd(svm, pgs); else Record("add", mv);
            }
            else Record("add", mv);
            MarkDirty();
        }

        private void AddStampCopies(StampVisual sv, List<int> pages)
        {
            if (sv == null || pages == null) return;
            // total stays 0 when no PDF is loaded. Then only the page-size check below limits
            // which pages get copies.
            int total = _pdfManager != null && _pdfManager.IsLoaded ? _pdfManager.GetPageCount() : 0;
            foreach (int pg in pages)
            {
                // The current page already holds the source stamp. Negative and out-of-range pages
                // are skipped.
                if (pg == _currentPage || pg < 0) continue;
                if (total > 0 && pg >= total) continue;
                var (pw, ph) = PageDisplaySize(pg);
                if (pw <= 0 || ph <= 0) continue;
                var c = CloneVisual(sv) as StampVisual;
                if (c == null) continue;
                // The copy shares the source StampId so the removal and collection code can find
                // it. Its seam fields are cleared, so copies never build seams of their own.
                c.StampId = sv.StampId;
                c.PageCopy = true;
                c.SeamCopy = false;
                c.SeamEnabled = false;
                c.SeamId = Guid.Empty;
                c.Center = CopyCenterOnPage(c, sv.Center, pw, ph);
                // The clip covers the whole target page.
                c.SeamClip = new Rect(0, 0, pw, ph);
                c.Render();
                AddVisualToPage(pg, c);
            }
        }

        // 副本沿用源印章的中心；在目标页上可见部分太小时夹回页内
        private static Point CopyCenterOnPage(StampVisual copy, Point srcCenter, double pw, double ph)
        {
            // Sets the copy's center to the source center so its bounds can be measured on the
            // target page.
            copy.Center = srcCenter;
            Rect b = copy.GetBounds();
            // Visible extent is the overlap of the bounds with the page. For example, a 100-wide
            // stamp with Left 590 on a 600-wide page gives vw = 10, below the threshold min(12,
            // 30) = 12, so it is clamped back in.
            double vw = Math.Min(b.Right, pw) - Math.Max(b.Left, 0);
            double vh = Math.Min(b.Bottom, ph) - Math.Max(b.Top, 0);
            if (vw >= Math.Min(12, b.Width * 0.3) && vh >= Math.Min(12, b.Height * 0.3))
                return srcCenter;
            return ClampMarkCenterOnPage(copy, srcCenter, pw, ph);
        }

        // 新增印章连同其跨页副本、接缝副本记为一步撤销
        private void RecordStampAdd(StampVisual sv, List<int> pages)
        {
            // The page list is copied, so later changes to the caller's list do not affect redo.
            var pageList = pages == null ? new List<int>() : new List<int>(pages);
            Record(new AnnotationActionCommand(() =>
            {
                // The first action (undo) removes the source from the canvas and its page copies
                // and seam copies from the page lists. The second action (redo) rebuilds them.
                MainCanvas.RemoveVisual(sv);
                RemoveStampCopies(sv.StampId);
                RemoveSeamCopies(sv.SeamId);
            }, () =>
            {
                MainCanvas.AddVisual(sv);
                AddStampCopies(sv, pageList);
                if (sv.SeamEnabled) RebuildSeamCopies(sv);
            }));
        }

        // 页面在画布上的显示尺寸；未加载或页码越界时为 (0, 0)
        private (double, double) PageDisplaySize(int pageIndex)
        {
            // Returns (0,0) when no PDF is loaded or the index is out of range. Callers treat a
            // zero size as a page to skip.
            if (_pdfManager == null || !_pdfManager.IsLoaded) return (0, 0);
            int count = _pdfManager.GetPageCount();
            if (pageIndex < 0 || pageIndex >= count) return (0, 0);
            var (wPt, hPt) = _pdfManager.GetPageSizePt(pageIndex);
            // Page size in points is converted to canvas units at PdfDisplayDpi.
            var size = GetDisplaySize(wPt, hPt, PdfDisplayDpi);
            return (size.Item1, size.Item2);
        }

        // 把形状加入指定页的缓存列表
        private void AddVisualToPage(int page, BaseVisual v)
        {
            if (v == null || page < 0) return;
            // A missing or null page entry gets a new list, so later page loads find the visual
            // there.
            if (!_pages.TryGetValue(page, out var list) || list == null) { list = new List<BaseVisual>(); _pages[page] = list; }
            list.Add(v);
        }

        // 从各页缓存中移除某接缝的全部副本
        private void RemoveSeamCopies(Guid seamId, StampVisual keep = null)
        {
            // An empty SeamId means no seam copies exist, so there is nothing to search.
            if (seamId == Guid.Empty) return;
            foreach (var list in _pages.Values)
            {
                // The keep argument lets a caller remove every copy of a seam except one.
                list.RemoveAll(bv => bv != keep && (bv is StampVisual dv) && dv.SeamCopy && dv.SeamId == seamId);
            }
        }

        // 直接从缓存页列表移除（RemoveVisual 只清画布子项，缓存页里的副本必须自己摘）。
        private void RemoveStampCopies(Guid stampId)
        {
            if (stampId == Guid.Empty) return;
            foreach (var list in _pages.Values)
            {
                list.RemoveAll(bv => (bv is StampVisual dv) && dv.PageCopy && dv.StampId == stampId);
            }
        }

        /// <summary>
        /// Removes this exact instance from every cached page list. It does not touch the canvas.
        /// </summary>
        private void RemoveVisualFromPages(BaseVisual v)
        {
            if (v == null) return;
            foreach (var list in _pages.Values) list.Remove(v);
        }

        // 收集所选源印章在各页缓存中的副本（跨页副本与接缝副本）
        private List<(int pg, StampVisual sv)> CollectStampCopies(IEnumerable<BaseVisual> items)
        {
            // Only source stamps add ids. Selected copies are ignored, so deleting a copy alone
            // collects nothing.
            var res = new List<(int, StampVisual)>();
            var stampIds = new HashSet<Guid>();
            var seamIds = new HashSet<Guid>();
            foreach (var sv in items.OfType<StampVisual>())
            {
                if (sv.SeamCopy || sv.PageCopy) continue;
                if (sv.StampId != Guid.Empty) stampIds.Add(sv.StampId);
                if (sv.SeamId != Guid.Empty) seamIds.Add(sv.SeamId);
            }
            if (stampIds.Count == 0 && seamIds.Count == 0) return res;
            foreach (var kv in _pages)
            {
                if (kv.Value == null) continue;
                foreach (var copy in kv.Value.OfType<StampVisual>())
                {
                    if (!copy.SeamCopy && !copy.PageCopy) continue;
                    // A copy with a SeamId is matched by seam, and one without is matched by its
                    // shared StampId.
                    bool hit = copy.SeamId != Guid.Empty ? seamIds.Contains(copy.SeamId) : stampIds.Contains(copy.StampId);
                    if (hit) res.Add((kv.Key, copy));
                }
            }
            return res;
        }

        private void RecordDeleteWithCopies(List<BaseVisual> items, TallyDeletePlan tally = null)
        {
            // 印章副本与计数编号调整并入同一步撤销
            var copies = CollectStampCopies(items);
            // A tally plan with no changes is treated as no plan.
            var plan = tally != null && tally.HasChanges ? tally : null;
            // With no copies and no tally changes, a plain delete is recorded.
            if (copies.Count == 0 && plan == null) { Record("del", items); return; }
            var sources = new List<BaseVisual>(items);
            // The first action (undo) puts the sources back on the canvas, restores the copies to
            // their pages and applies the plan. The second action (redo) reverses all three.
            Record(new AnnotationActionCommand(() =>
            {
                foreach (var item in sources) MainCanvas.AddVisual(item);
                foreach (var c in copies) AddVisualToPage(c.pg, c.sv);
                plan?.Apply();
            }, () =>
            {
                foreach (var item in sources) MainCanvas.RemoveVisual(item);
                foreach (var c in copies) RemoveVisualFromPages(c.sv);
                plan?.Revert();
            }));
            // The copies and tally renumbering are applied now, at recording time. The sources
            // themselves are not removed here.
            foreach (var c in copies) RemoveVisualFromPages(c.sv);
            plan?.Revert();
        }

        // 按印章越出当前页的边，在后续各页生成接缝切片副本。
        private void RebuildSeamCopies(StampVisual sv)
        {
            // Only source stamps build seams. A SeamId is assigned first so the old slices can be
            // found and removed.
            if (sv == null || sv.SeamCopy) return;
            if (sv.SeamId == Guid.Empty) sv.SeamId = Guid.NewGuid();
            RemoveSeamCopies(sv.SeamId);
            // Old slices are removed before the SeamEnabled check, so disabling the seam clears
            // them.
            if (!sv.SeamEnabled) return;
            int total = _pdfManager != null && _pdfManager.IsLoaded ? _pdfManager.GetPageCount() : 0;
            // 末尾没有下一页 → 不生成副本；最后一页之后不再衍生
            if (total <= 1 || _currentPage < 0 || _currentPage >= total - 1) return;
            // Example: current page 2, 10 pages, SeamEndPage 5 gives last = 5, so slices go on
            // pages 3 and 4. A SeamEndPage of 3 or less uses all 10 pages.
            int last = sv.SeamEndPage > _currentPage + 1 ? Math.Min(total, sv.SeamEndPage) : total; // 上限页
            int extraPages = last - (_currentPage + 1);
            if (extraPages <= 0) return;
            var (pw, ph) = PageDisplaySize(_currentPage);
            if (pw <= 0 || ph <= 0) return;
            var r = sv.GetBounds();
            // If the stamp crosses no page edge, no slices are made.
            var edges = SeamCrossEdges(r, pw, ph);
            if (edges.Count == 0) return;

            // With several crossed edges, the edge with the largest overflow is chosen separately
            // among edges 0–1 and among the rest. Each slice then uses both overflows.
            if (edges.Count >= 2)
            {
                int corner = -1, side = -1;
                foreach (var e in edges)
                    if (e <= 1) { if (corner < 0 || SeamEdgeOverflow(r, e, pw, ph) > SeamEdgeOverflow(r, corner, pw, ph)) corner = e; }
                    else { if (side < 0 || SeamEdgeOverflow(r, e, pw, ph) > SeamEdgeOverflow(r, side, pw, ph)) side = e; }
                double stickH = corner < 0 ? 0d : SeamEdgeOverflow(r, corner, pw, ph);
                double stickV = side < 0 ? 0d : SeamEdgeOverflow(r, side, pw, ph);
                for (int n = 0; n < extraPages; n++)
                {
                    int page = _currentPage + 1 + n;
                    if (page >= total) break;
                    var (ew, eh) = PageDisplaySize(page);
                    if (ew <= 0 || eh <= 0) continue;
                    foreach (var e in edges)
                    {
                        Point at; Rect clip;
                        if (e <= 1 ? SeamCornerSliceV(sv, r, pw, ph, ew, eh, e == 0, side == 3, SeamEdgeOverflow(r, e, pw, ph), stickV, n, extraPages, out at, out clip)
                                   : SeamCornerSliceH(sv, r, pw, ph, ew, eh, corner == 0, e == 3, stickH, SeamEdgeOverflow(r, e, pw, ph), n, extraPages, out at, out clip))
                            AddSeamSlice(sv, page, at, clip);
                    }
                }
                UpdateSeamOverhangExtent(); // 副本伸出纸外 → 更新画布留白
                ScrollSeamSourceIntoView(sv); // 接缝拉长把源章推出可视区 → 滚动画布跟上
                return;
            }

            int edge = edges[0];
            // Edges 0 and 1 grow the seam vertically, and edges 0 and 2 use centered horizontal
            // placement.
            bool vGrow = edge == 0 || edge == 1;
            bool horizCenter = edge == 0 || edge == 2;
            double ov = SeamEdgeOverflow(r, edge, pw, ph);
            // 先把印章在静态轴方向上移回页内
            var fitShift = SeamStaticAxisFit(r, pw, ph, vGrow);
            // Shifts under 0.01 are ignored. After a real shift the bounds are read again so the
            // slices use the moved position.
            if (Math.Abs(fitShift.X) > 0.01 || Math.Abs(fitShift.Y) > 0.01)
            {
                sv.Move(fitShift);
                r = sv.GetBounds();
            }
            for (int n = 0; n < extraPages; n++)
            {
                int page = _currentPage + 1 + n;
                if (page >= total) break;
                var (ew, eh) = PageDisplaySize(page);
                if (ew <= 0 || eh <= 0) continue;
                // A page gets a slice only when SeamSliceOnPage reports one. Pages with zero size
                // are skipped, and the loop stops at the last page.
                if (SeamSliceOnPage(sv, r, pw, ph, ew, eh, vGrow, horizCenter, ov, n, extraPages, out var at, out var clip))
                    AddSeamSlice(sv, page, at, clip);
            }
            UpdateSeamOverhangExtent(); // 副本伸出纸外 → 更新画布留白
            ScrollSeamSourceIntoView(sv); // 接缝拉长把源章推出可视区 → 滚动画布跟上
        }
    }
}
