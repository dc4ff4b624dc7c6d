/*
 * Handles pasting onto the main canvas: PDF page elements, bitmaps, and text that becomes an
 * annotation, plus helpers that build text preview bitmaps and downscaled drag regions. For PDF
 * elements, ExecutePdfElemPaste builds one preview visual per clipboard element, shifts the group
 * so its centre sits at the mouse, and stores the visuals in the window's shared paste fields. If
 * no preview can be built, it falls back to inserting clones straight into the page and records an
 * undo step from before and after document snapshots. Images go through BeginPasteFromImage into
 * BeginPasteMode. Text becomes a SmartAnnotationVisual that is added and selected at once.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Editing;
using PdfTools;

namespace TelraNia
{
    public partial class MainWindow : System.Windows.Window
    {
        // 统计文本的布局行数（末尾换行不计）
        private static int CountLayoutRows(string text)
        {
            // Null or empty text still counts as one row, so callers never see zero.
            if (string.IsNullOrEmpty(text)) return 1;

            // Trailing separators are dropped first, so "a\nb\n" gives 2 rows, not 3.
            string trimmed = text.TrimEnd('\n', '\v', '\f', '\u2028', '\u2029');
            int rows = 1;
            foreach (char c in trimmed)
            {
                // Each of these five separators starts a new row. A lone '\r' is not counted.
                if (c == '\n' || c == '\v' || c == '\f' || c == '\u2028' || c == '\u2029')
                    rows++;
            }
            return Math.Max(1, rows);
        }

        // 用文本对象自身的字体与颜色生成内容预览位图，并更新其拖动预览矩形
        private BitmapSource BuildTextContentPreview(PdfElementVisual v, double scale)
        {
            // All line endings become '\n' so FormattedText breaks lines the same way for every
            // source.
            string text = (v.TextStr ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            // A null return means no text preview, and the caller must find another preview
            // source.
            if (text.Trim().Length == 0) return null;
            if (PdfTextClipboard.IsGarbled(text)) return null;
            // The scale is rejected when it is below 0.5 or not finite. Later steps divide by it
            // and build bitmaps from it.
            if (scale < 0.5 || double.IsNaN(scale) || double.IsInfinity(scale)) return null;

            double fontSz = v.CanvasFontSz;
            // A stored size under 2 is replaced by the bounds height, floored at 6. A height of 14
            // gives 14, and a height of 3 gives 6.
            if (fontSz < 2) fontSz = Math.Max(6, v.BoundsRect.Height);
            if (double.IsNaN(fontSz) || double.IsInfinity(fontSz) || fontSz <= 0) return null;

            // This family and the plain style are used only when the text object has no font
            // handle. Otherwise ResolveFamily derives all three values from the base font name.
            string family = "宋体";
            bool bold = false, italic = false;
            IntPtr font = PdfNativeApi.FPDFTextObj_GetFont(v.PdfHandle);
            if (font != IntPtr.Zero)
                PdfTextClipboard.ResolveFamily(PdfNativeApi.FPDFFont_GetBaseFontName(font), out family, out bold, out italic);

            var typeface = new Typeface(new FontFamily(family),
                italic ? FontStyles.Italic : FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);

            Color color = v.OrigStrokeColor;
            // A fully transparent colour falls back to black so the preview stays visible.
            if (color.A == 0) color = Colors.Black;
            var brush = new SolidColorBrush(color);
            brush.Freeze();

            // Font size and pixels-per-dip are both multiplied by scale. The wrap width is the
            // bounds width times scale with 5% slack plus 2 px, so text that fit its PDF box does
            // not wrap early. A width of 100 at scale 2 gives 212.
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSz * scale, brush, scale)
            {
                MaxTextWidth = Math.Max(1, v.BoundsRect.Width * scale * 1.05 + 2)
            };
            double textW = ft.WidthIncludingTrailingWhitespace;
            double textH = ft.Height;
            // The negated tests also reject NaN sizes. Text wider or taller than 8000 gets no
            // preview.
            if (!(textW > 0) || !(textH > 0) || textW > 8000 || textH > 8000) return null;

            // Two extra pixels leave one pixel of margin on each side, matching the (1,1) draw
            // origin below.
            int pxW = (int)Math.Ceiling(textW) + 2;
            int pxH = (int)Math.Ceiling(textH) + 2;
            // If the larger edge exceeds 4096, everything is shrunk by 4096 divided by that edge.
            // A 5000 px edge gives a shrink of 0.8192.
            if (Math.Max(pxW, pxH) > 4096)
            {
                double shrink = 4096.0 / Math.Max(pxW, pxH);
                scale *= shrink;
                pxW = (int)Math.Ceiling(textW * shrink) + 2;
                pxH = (int)Math.Ceiling(textH * shrink) + 2;
                // The text is rebuilt at the reduced scale with a proportionally narrower wrap
                // width, so line breaks stay where they were. The pixel size comes from the old
                // measurement times the shrink factor.
                ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSz * scale, brush, scale)
                {
                    MaxTextWidth = Math.Max(1, ft.MaxTextWidth * shrink)
                };
            }
            if (pxW <= 0 || pxH <= 0) return null;

            var dv = new DrawingVisual();
            // Ideal formatting with grayscale antialiasing keeps glyph shapes independent of the
            // scale and avoids ClearType colour fringes in the bitmap.
            TextOptions.SetTextFormattingMode(dv, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(dv, TextRenderingMode.Grayscale);
            using (var dc = dv.RenderOpen())
            {
                dc.DrawText(ft, new Point(1, 1));
            }
            var rtb = new RenderTargetBitmap(pxW, pxH, MonitorDpi, MonitorDpi, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();

            // The pixel box is turned back into canvas units by dividing by the final scale.
            double boxW = pxW / scale;
            double boxH = pxH / scale;
            // The box, less its 2 px margin, is centred vertically on the bounds, then moved up by
            // the one-pixel margin. Top 100, height 20, scale 2 and pxH 44 give boxH 22 and top
            // 100 + (20 - 21) / 2 - 0.5 = 99.
            double top = v.BoundsRect.Top + (v.BoundsRect.Height - (boxH - 2 / scale)) / 2 - 1 / scale;
            v.DragPreviewRect = new Rect(v.BoundsRect.Left - 1 / scale, top, boxW, boxH);
            // This marks the preview as rendered text content rather than a sampled background.
            v.DragPreviewIsBgSample = false;
            return rtb;
        }

        // 画布矩形按比例映射到像素栅格（外扩 margin 并裁到栅格内）
        private static Int32Rect PixelRegionOf(Rect r, double kx, double ky, int fullW, int fullH, int margin)
        {
            // Floor and ceiling round outward so partly covered pixels are included, then the
            // margin is added. Left 10.4, kx 2 and margin 3 give floor(20.8) - 3 = 17, clamped at
            // 0.
            int left = Math.Max(0, (int)Math.Floor(r.Left * kx) - margin);
            int top = Math.Max(0, (int)Math.Floor(r.Top * ky) - margin);
            int right = Math.Min(fullW, (int)Math.Ceiling(r.Right * kx) + margin);
            int bottom = Math.Min(fullH, (int)Math.Ceiling(r.Bottom * ky) + margin);
            // An empty rect comes back when the clamped area has no width or height, for example
            // when the rect lies fully off the grid.
            if (right <= left || bottom <= top) return Int32Rect.Empty;
            return new Int32Rect(left, top, right - left, bottom - top);
        }

        // 拖动渲染区域：超出像素或边长上限时整体降采样
        private static DragRegion MakeDragRegion(Rect canvasRect, double baseKx, double baseKy, int baseW, int baseH, int margin)
        {
            // The first attempt maps at the base scale. OriginX and OriginY record the
            // canvas-to-pixel factors that were used.
            var region = new DragRegion
            {
                Region = PixelRegionOf(canvasRect, baseKx, baseKy, baseW, baseH, margin),
                OriginX = baseKx,
                OriginY = baseKy,
                GridW = baseW,
                GridH = baseH
            };
            // A long is used so large regions cannot overflow int when width and height are
            // multiplied.
            long pixels = (long)region.Region.Width * region.Region.Height;
            if (pixels <= MaxDragRegionPixels && region.Region.Width <= MaxDragRegionEdge && region.Region.Height <= MaxDragRegionEdge)
                return region;

            // A square-root ratio shrinks both axes equally so the area fits the pixel budget. A
            // region four times over budget gets 0.5. The edge limits can then lower it further.
            double shrink = Math.Sqrt(MaxDragRegionPixels / (double)Math.Max(1L, pixels));
            if (region.Region.Width > MaxDragRegionEdge)
                shrink = Math.Min(shrink, (double)MaxDragRegionEdge / region.Region.Width);
            if (region.Region.Height > MaxDragRegionEdge)
                shrink = Math.Min(shrink, (double)MaxDragRegionEdge / region.Region.Height);
            // Non-positive or non-finite results fall back to a tiny factor instead of failing.
            if (!(shrink > 0) || double.IsNaN(shrink) || double.IsInfinity(shrink))
                shrink = 0.001;

            // The factors and grid are shrunk together, and the region is remapped from the canvas
            // rect. Pixel coordinates therefore stay consistent with the reduced grid. The margin
            // is not scaled.
            region.OriginX = baseKx * shrink;
            region.OriginY = baseKy * shrink;
            region.GridW = Math.Max(1, (int)Math.Round(baseW * shrink));
            region.GridH = Math.Max(1, (int)Math.Round(baseH * shrink));
            region.Region = PixelRegionOf(canvasRect, region.OriginX, region.OriginY, region.GridW, region.GridH, margin);
            region.Reduced = true;
            return region;
        }

        /// <summary>
        /// Starts an interactive paste of copied PDF elements. Each element gets a preview visual,
        /// and the preview and source pairs are kept in _pdfElemPastePairs while paste mode is
        /// active.
        /// </summary>
        private void ExecutePdfElemPaste()
        {
            if (_clip.PdfElementClips.Count == 0 || _pdfManager == null) return;

            // 粘贴是编辑操作：若不在编辑模式则自动进入
            if (!_pdfEditModeActive && PdfEditGroupAvailable())
                ActivateGroupAndSelect("PdfEdit");

            // imgW and imgH give the page size in canvas units (points times page scale). They
            // convert canvas coordinates into pixels of the page bitmap.
            var (pageW, pageH) = _pdfManager.GetPageSizePt(_currentPage);
            var (js, ks) = _pdfManager.GetPageScale(_currentPage);
            double imgW = pageW * js;
            double imgH = pageH * ks;
            BitmapSource fullBmp = null;
            // The page bitmap is rendered lazily, at most once per call, and only when some
            // element has no preview of its own.
            double bmpPxPerPageXn = 1, bmpPxPerPageYn = 1;
            bool bmpFetched = false;

            var previewVisuals = new List<BaseVisual>();
            var previews = new List<(BaseVisual Vis, PdfElementVisual Elem)>();

            // The mean centre of all non-empty bounds is computed. Centres (100,50) and (200,150)
            // give (150,100). With the mouse at (400,300), every element is shifted by (250,200),
            // which keeps their relative layout.
            double avgCx = 0, avgCy = 0;
            int avgN = 0;
            foreach (var ie in _clip.PdfElementClips)
            {
                var br = ie.BoundsRect;
                if (!br.IsEmpty)
                {
                    avgCx += br.X + br.Width / 2.0;
                    avgCy += br.Y + br.Height / 2.0;
                    avgN++;
                }
            }
            if (avgN > 0)
            {
                avgCx /= avgN;
                avgCy /= avgN;
            }
            var mousePos = Mouse.GetPosition(MainCanvas);
            double offX = mousePos.X - avgCx;
            double offY = mousePos.Y - avgCy;

            foreach (var elem in _clip.PdfElementClips)
            {
                var brc = elem.BoundsRect;
                if (brc.IsEmpty) continue;

                var preview = RenderPdfElemToPreviewBitmap(elem, brc);
                var normalBounds = brc;

                // bmpFetched is set before rendering, so a failed render is not retried for later
                // elements. The swallowed exception leaves fullBmp null.
                if (preview == null && bmpFetched == false)
                {
                    bmpFetched = true;
                    try
                    {
                        fullBmp = PdfNativeApi.RenderPageToBitmap(_pdfManager.DocHandle, _currentPage, 96f, true, 0);
                        if (fullBmp != null)
                        {
                            // These are bitmap pixels per canvas unit on each axis.
                            bmpPxPerPageXn = fullBmp.PixelWidth / imgW;
                            bmpPxPerPageYn = fullBmp.PixelHeight / imgH;
                        }
                    }
                    catch { }
                }

                if (preview == null && fullBmp != null)
                {
                    // The crop starts at the rounded bounds origin with at least 1 px of size,
                    // then is clipped at the right and bottom edges. An origin past the edge
                    // leaves a non-positive size and no crop.
                    int cu1C = (int)Math.Max(0, Math.Round(normalBounds.Left * bmpPxPerPageXn));
                    int cv1C = (int)Math.Max(0, Math.Round(normalBounds.Top * bmpPxPerPageYn));
                    int cw1C = (int)Math.Max(1, Math.Round(normalBounds.Width * bmpPxPerPageXn));
                    int ch1C = (int)Math.Max(1, Math.Round(normalBounds.Height * bmpPxPerPageYn));
                    cw1C = Math.Min(cw1C, fullBmp.PixelWidth - cu1C);
                    ch1C = Math.Min(ch1C, fullBmp.PixelHeight - cv1C);
                    if (cw1C > 0 && ch1C > 0)
                    {
                        var cropped = new CroppedBitmap(fullBmp, new Int32Rect(cu1C, cv1C, cw1C, ch1C));
                        cropped.Freeze();
                        preview = cropped;
                    }
                }

                // 无预览的非文本元素改为克隆 PdfElementVisual；其余走 PastedImageVisual
                if (preview == null && elem.ElemType != PdfElemType.Text)
                {
                    // The clone keeps the object index and type but has no native handle. It is
                    // placed at the shifted bounds.
                    var cloned = new PdfElementVisual(elem.ObjIndex, IntPtr.Zero, elem.ElemType)
                    {
                        BoundsRect = new Rect(normalBounds.Left + offX, normalBounds.Top + offY,
                                              normalBounds.Width, normalBounds.Height)
                    };
                    cloned.Render();
                    previewVisuals.Add(cloned);
                    previews.Add((cloned, elem));
                }
                else
                {
                    // All other cases, including text with no preview, use an image visual
                    // spanning the shifted bounds. Here Image may be null.
                    PastedImageVisual vis = new PastedImageVisual()
                    {
                        Image = preview,
                        P1 = new Point(normalBounds.Left + offX, normalBounds.Top + offY),
                        P2 = new Point(normalBounds.Right + offX, normalBounds.Bottom + offY)
                    };
                    vis.Render();
                    previewVisuals.Add(vis);
                    previews.Add((vis, elem));
                }
            }

            // Nothing could be previewed, which happens when every clip has empty bounds. In that
            // case the elements are inserted directly.
            if (previewVisuals.Count == 0)
            {
                FallbackDirectPdfPaste();
                return;
            }

            // Any earlier paste session is cleared before the shared paste fields are taken over.
            CancelPaste();

            // 进入 PDF 编辑元素粘贴模式
            _pdfElemPasteMode = true;
            _pdfElemPastePairs = previews;

            _pasteMode = true;
            _pasteVisuals = previewVisuals;
            _pasteCursorPos = mousePos;

            // This repeats BeginPasteMode's setup inline. Calling BeginPasteMode would run
            // CancelPaste again after the PDF paste fields are set.
            foreach (var vis in _pasteVisuals)
            {
                vis.IsSelected = false;
                MainCanvas.AddVisual(vis);
                vis.Render();
            }
            this.Cursor = Cursors.SizeAll;
        }

        // 直写回退分支：确保 PdfEdit 组已就绪；组刚被激活时推迟到下一调度帧再插入并选定。
        private void FallbackDirectPdfPaste()
        {
            // SetEditGroup may switch the PdfEdit group on. When it does, the insertion is queued
            // at Loaded priority, and the queued action checks that the mode is still active
            // first. The return stops an immediate second insertion.
            if (!_pdfEditModeActive && PdfEditGroupAvailable())
            {
                SetEditGroup("PdfEdit", false);
                if (_pdfEditModeActive)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (System.Action)(() =>
                    {
                        if (!_pdfEditModeActive) return;
                        FallbackDirectPdfPasteCore();
                        EnsureSelectCheckedAfterPaste();
                    }));
                    return;
                }
            }

            // This runs when the group was already active or could not be activated.
            FallbackDirectPdfPasteCore();

            InsertThenReconcilePdfPasteGroup();
        }

        private void InsertThenReconcilePdfPasteGroup()
        {
            if (_pdfEditModeActive)
            {
                // 组已激活：直接统一选中
                EnsureSelectCheckedAfterPaste();
                return;
            }

            // The group is known to be inactive here, so the test below only asks whether
            // SetEditGroup turned it on.
            bool wasActive = _pdfEditModeActive;
            SetEditGroup("PdfEdit", false);

            // 组刚被激活：延迟到下一调度帧再选中全部 PDF 元素
            if (!wasActive && _pdfEditModeActive)
            {
                // The deferred action selects every PDF element on the page, iterating a copy of
                // _pdfElems, and fills the panel from the first one.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (System.Action)(() =>
                {
                    if (!_pdfEditModeActive) return;
                    ClearSel(true);
                    foreach (var v2 in _pdfElems.ToList()) SetPdfElemSelected(v2, true);
                    if (_pdfElems.Count > 0) FillPanel(_pdfElems[0]);
                    UpdateSelectionStatus();
                    UpdateDeleteSelBtnVisibility();
                }));
                return;
            }

            EnsureSelectCheckedAfterPaste();
        }

        private void FallbackDirectPdfPasteCore()
        {
            // Without document bytes there is nothing to snapshot for undo, so nothing is
            // inserted.
            if (_openedPdfBytes == null) return;

            var (pageW, pageH) = _pdfManager.GetPageSizePt(_currentPage);
            var (fs, gs) = _pdfManager.GetPageScale(_currentPage);
            double imgW = pageW * fs;
            double imgH = pageH * gs;

            // Every clone is passed the same fixed offset of (20, 20) from its source position.
            var offset = new Vector(20, 20);
            var importedVectors = new List<PdfElementVisual>();
            // The pre-insertion snapshot is cloned so it stays independent of whatever later
            // happens to _openedPdfBytes.
            var beforeBytes = (byte[])_openedPdfBytes.Clone();
            // The page index is captured so undo and redo target this page even if _currentPage
            // changes later.
            int fbPageIdx = _currentPage;

            // PDF elements are deselected through SetPdfElemSelected first, then every remaining
            // selected visual is cleared and re-rendered.
            foreach (var v in _selection.OfType<PdfElementVisual>().ToList())
                SetPdfElemSelected(v, false);
            foreach (var v in _selection) { v.IsSelected = false; v.Render(); }
            _selection.Clear();

            foreach (var elem in _clip.PdfElementClips)
            {
                // Clips without a native handle and text clips are skipped, so text is never
                // inserted on this path.
                if (elem.PdfHandle == IntPtr.Zero) continue;
                if (elem.ElemType == PdfElemType.Text) continue;

                // A null clone means the insert failed, and that element is skipped.
                var clonedObj = _pdfManager.InsertClonedElement(elem, _currentPage, offset, imgW, imgH);
                if (clonedObj == null) continue;

                clonedObj.IsSelected = true;
                _pdfElems.Add(clonedObj);
                importedVectors.Add(clonedObj);
                _selection.Add(clonedObj);
                // This check prevents adding the same visual to the canvas twice.
                if (!_pdfOnCanvas.Contains(clonedObj))
                {
                    _pdfOnCanvas.Add(clonedObj);
                    MainCanvas.AddVisual(clonedObj);
                }
                clonedObj.Render();
            }

            // When nothing was inserted, the page is not marked dirty and no undo step is
            // recorded.
            if (importedVectors.Count == 0) return;

            _pdfManager.MarkPageDirty(_currentPage);
            var refR = RefreshPdfBackground();
            // After FailedAfterSwap the method returns without updating the panel, selection
            // status or dirty flag.
            if (refR == RefreshResult.FailedAfterSwap) return;

            // For other non-success results the UI is updated and the document is marked dirty,
            // but no undo command is recorded.
            if (refR != RefreshResult.Success)
            {
                FillPanel(importedVectors[0]);
                UpdateSelectionStatus();
                UpdateDeleteSelBtnVisibility();
                MarkDirty();
                return;
            }

            // Undo and redo each reload the whole document from a byte snapshot for the captured
            // page.
            var afterBytes = (byte[])_openedPdfBytes.Clone();
            var beforeGetter = MakeSnapshotGetter(beforeBytes);
            var afterGetter = MakeSnapshotGetter(afterBytes);
            PdfRecord(new PdfActionCommand(fbPageIdx,
                () => ReinitFromBytes(beforeGetter(), fbPageIdx),
                () => ReinitFromBytes(afterGetter(), fbPageIdx)));

            FillPanel(importedVectors[0]);
            UpdateSelectionStatus();
            UpdateDeleteSelBtnVisibility();
            MarkDirty();
        }

        // ===== 粘贴模式工具方法 =====
        private void BeginPasteFromImage(BitmapSource img)
        {
            // The image is fitted into 70% of the canvas and never enlarged, because maxW and maxH
            // cannot exceed the pixel size. A 2000x1000 image on a 1000x800 canvas gets scale
            // 0.35, giving 700x350.
            double cw = MainCanvas.ActualWidth, ch = MainCanvas.ActualHeight;
            double pw = img.PixelWidth, ph = img.PixelHeight;
            double maxW = Math.Min(pw, cw * 0.7);
            double maxH = Math.Min(ph, ch * 0.7);
            double scale = Math.Min(maxW / pw, maxH / ph);
            // A zero-sized canvas produces scale 0, and the image is then placed at its pixel
            // size.
            if (scale <= 0 || double.IsNaN(scale)) scale = 1.0;
            double w = pw * scale, h = ph * scale;

            var cursor = Mouse.GetPosition(MainCanvas);
            // The centre follows the cursor but is clamped so the box stays inside the canvas on
            // both axes.
            double cx = Math.Max(w / 2.0, Math.Min(cw - w / 2.0, cursor.X));
            double cy = Math.Max(h / 2.0, Math.Min(ch - h / 2.0, cursor.Y));

            var psim = new PastedImageVisual();
            psim.Image = img;
            psim.P1 = new Point(cx - w / 2.0, cy - h / 2.0);
            psim.P2 = new Point(cx + w / 2.0, cy + h / 2.0);
            psim.Render();

            BeginPasteMode(new List<BaseVisual> { psim });
        }

        /// <summary>
        /// Creates a text annotation right away rather than entering paste mode. Fonts and colours
        /// come from PDF run data when the pasted text matches it.
        /// </summary>
        private void BeginPasteTextAsAnnotation(string text)
        {
            if (!HasOpenDocument) return;

            TextRunPayload firstRun = null;
            List<TextRunPayload> nearestRow = null;
            var internalRuns = PdfTextClipboard.LastCopiedRuns;
            // In-process runs are reused only when their joined text equals the pasted text with
            // all whitespace ignored.
            if (internalRuns != null && internalRuns.Count > 0)
            {
                string plainJoined = string.Concat(internalRuns.Select(r => r.Text ?? ""));
                if (NormForCompare(plainJoined) == NormForCompare(text))
                {
                    firstRun = internalRuns[0];
                    nearestRow = internalRuns;
                }
            }

            bool fromPdf = false;
            string family = null;
            bool bold = false;
            Color? color = null;
            double size = double.NaN;

            if (firstRun == null)
            {
                try
                {
                    // Otherwise the custom clipboard payload is tried, using the first run of its
                    // first row. Clipboard exceptions are ignored.
                    if (Clipboard.ContainsData("TelraNiaPdfTextPayload"))
                    {
                        var tp = Clipboard.GetData("TelraNiaPdfTextPayload") as PdfTextPayload;
                        if (tp != null && tp.Rows != null && tp.Rows.Count > 0 && tp.Rows[0].Count > 0)
                        {
                            firstRun = tp.Rows[0][0];
                            nearestRow = tp.Rows[0];
                        }
                    }
                }
                catch { }
            }

            if (firstRun != null)
            {
                fromPdf = true;
                family = firstRun.Family;
                bold = firstRun.Bold;
                color = firstRun.Color;
                double resolved = double.NaN;
                if (firstRun != null)
                {
                    var rowsForLh = new List<double>();
                    // For each run, a font size is computed that makes its text fill its bounds
                    // height.
                    var dataRuns = (nearestRow != null && nearestRow.Count > 0) ? (IEnumerable<TextRunPayload>)nearestRow : new[] { firstRun };
                    foreach (var r in dataRuns)
                    {
                        if (r == null || string.IsNullOrEmpty(r.Text)) continue;
                        double targetH = r.Bounds.Height;
                        double lh = PdfTextClipboard.ComputeScaleForHeight(r.Text, r.Family, r.Bold, r.Italic, targetH);
                        if (!double.IsNaN(lh)) rowsForLh.Add(lh);
                    }
                    if (rowsForLh.Count > 0)
                    {
                        // The median is taken, or the upper middle value for an even count: [10,
                        // 12, 30] gives 12, and [10, 12] gives 12.
                        rowsForLh.Sort();
                        resolved = rowsForLh[rowsForLh.Count / 2];
                    }
                    // If no run yields a size, the run's canvas font size is used when it is above
                    // 2. After that comes its point size times the page's vertical scale, or the
                    // raw point size if no PDF is loaded.
                    if (double.IsNaN(resolved) && firstRun.CanvasFontSz > 2 && !double.IsNaN(firstRun.CanvasFontSz)) resolved = firstRun.CanvasFontSz;
                    if (double.IsNaN(resolved) && firstRun.SizePt > 0)
                    {
                        double pdfScale = (_pdfManager != null && _pdfManager.IsLoaded) ? _pdfManager.GetPageScale(_currentPage).Item2 : 0;
                        resolved = pdfScale > 0 ? firstRun.SizePt * pdfScale : firstRun.SizePt;
                    }
                }
                // The last fallback is the font size box, with 20 as the default.
                if (double.IsNaN(resolved) || resolved <= 0) resolved = ReadNumberOrDefault(NumTextFS, 20);
                size = resolved;
                if (string.IsNullOrEmpty(family)) family = TextFont;
            }
            else
            {
                family = TextFont;
                size = ReadNumberOrDefault(NumTextFS, 20);
            }

            // The shape defaults to CalloutBoxRect. The selected combo item's text is mapped
            // through Localizer.Zh into the key used in ShapeType.
            string shapeKey = CalloutBoxRect;
            var shapeItem = CmbTextShape?.SelectedItem as ComboBoxItem;
            if (shapeItem != null)
                shapeKey = Localizer.Zh(shapeItem.Content?.ToString());

            var center = Mouse.GetPosition(MainCanvas);
            // If the mouse is outside the canvas, the annotation is centred in the visible area.
            if (center.X < 0 || center.Y < 0 || center.X > MainCanvas.ActualWidth || center.Y > MainCanvas.ActualHeight)
                center = GetVisibleCanvasCenter();

            var smartAnno = new SmartAnnotationVisual
            {
                Center = center,
                TipOffset = new Point(0, 0),
                TextContent = text,
                FontSize = size,
                FontFamily = family,
                FontBold = bold,
                LineWidth = 0,
                ShapeType = "文本("  + shapeKey  + ")",
                MainColor = color ?? CarTxtClr.GetColor(),
                TextColor = color ?? CarTxtClr.GetColor(),
                TextBgColor = fromPdf ? Colors.Transparent : CarTxtBg.GetColor(),
                TextBorderColor = fromPdf ? Colors.Transparent : CarTxtBdr.GetColor(),
                TextBorderWidth = fromPdf ? 0 : ReadNumberOrDefault(NumTextBW, 0),
                TextDirection = ReadNumberOrDefault(NumTextAngle, 0)
            };
            // The centre is clamped before the first render so the annotation is placed inside the
            // allowed area.
            smartAnno.Center = ClampSmartCenter(smartAnno, smartAnno.Center);
            smartAnno.Render();
            MainCanvas.AddVisual(smartAnno);
            // The view switches to the annotation group and the select tool so the new annotation
            // can be edited at once.
            SetEditGroup("Anno", true);
            if (RbSelect != null && RbSelect.IsChecked != true)
                RbSelect.IsChecked = true;

            // The annotation becomes the only selection and is recorded as an "add" for undo
            // before the panel is filled.
            ClearSel(true);
            smartAnno.IsSelected = true;
            smartAnno.Render();
            _selection.Add(smartAnno);
            Record("add", smartAnno);
            FillPanel(smartAnno);
            UpdateDeleteSelBtnVisibility();
            UpdateSelectionStatus();
            MarkDirty();
        }

        private static string NormForCompare(string s)
        {
            // All whitespace is removed, and null or empty text compares as "".
            return string.IsNullOrEmpty(s) ? "" : System.Text.RegularExpressions.Regex.Replace(s, @"\s+", "");
        }

        /// <summary>
        /// The given visuals enter paste mode unselected and are added to the canvas. They are
        /// tracked relative to the given start position, or to the current mouse position when none
        /// is given.
        /// </summary>
        private void BeginPasteMode(List<BaseVisual> visuals, Point? initialCursorPos = null)
        {
            CancelPaste();
            _pasteMode = true;
            _pasteVisuals = visuals;
            _pasteCursorPos = initialCursorPos ?? Mouse.GetPosition(MainCanvas);
            foreach (var v in _pasteVisuals)
            {
                v.IsSelected = false;
                MainCanvas.AddVisual(v);
                v.Render();
            }
            this.Cursor = Cursors.SizeAll;
        }
    }
}
