/*
 * Exports the first page of the current document to a PDF. The page holds the background bitmap,
 * or a white page for a DXF canvas, with every visible annotation redrawn on top as PDF vector
 * calls instead of a rasterized overlay. SaveAsPdfFromImage sizes the page and computes the sx/sy
 * source-to-page ratios. DrawAnnotationsVector then sends each visual to a per-type drawer, and
 * the drawers share the arrow, cap, box and erase-clip helpers below. Images and streams made
 * while drawing go into a shared list that is disposed only after the document is saved and
 * disposed. Stamps, watermarks and pasted images that cannot be drawn are counted in fields that
 * the save reports on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace TelraNia;

public partial class MainWindow
{
    /// <summary>
    /// Saves a single-page PDF through a temporary file, then shows a confirmation whose wording
    /// depends on isSaveAs, the encryption description and the watermark note.
    /// </summary>
    private void SaveAsPdfFromImage(string path, double imageScale, bool isSaveAs = false,
        PdfSecurityOptions? pdfSecurity = null)
    {
        // Clamps the export scale to [0.01, 1.0]: 0 becomes 0.01 and 2 becomes 1.0, so the page
        // never collapses to zero size or grows past full size.
        double scale = Math.Max(0.01, Math.Min(1.0, imageScale));
        // Zeroes the failure counters that the draw pass increments, so the report after saving
        // covers only this export.
        _wmVecMissedPages = 0;
        _imgVecMissed = 0;
        // 背景图与矢量叠加中创建的图像/流登记在此，保存完成后统一释放。
        var pendingStreams = new List<IDisposable>();
        // The outer try/finally disposes pendingStreams only after the inner finally has disposed
        // the document, so every image and stream stays alive through doc.Save.
        try
        {
        PdfDocument? doc = null;
        string savePath;
        try
        {
            doc = new();
            var bgSource = BgImage.Source as BitmapSource;
            // A loaded bitmap always wins; the DXF path is taken only when no bitmap exists, the
            // document is DXF and the canvas border has a positive width and height.
            bool dxfCanvas = bgSource == null && IsDxfDocument && CanvasBorder.Width > 0 && CanvasBorder.Height > 0;
            if (bgSource == null && !dxfCanvas)
                throw new InvalidOperationException("当前没有可用的图像内容（背景图未加载），无法保存为 PDF。");
            double w, h, srcW, srcH;
            if (dxfCanvas)
            {
                // For a DXF canvas the border size is used directly as page points, so sx and sy
                // end up equal to the clamped scale.
                srcW = CanvasBorder.Width;
                srcH = CanvasBorder.Height;
                w = srcW * scale;
                h = srcH * scale;
            }
            else
            {
                // Converts pixels to points through the monitor DPI. For example, at 96 DPI a
                // 1920-pixel-wide image at scale 1 gives 1920 × 72 / 96 = 1440 pt, and sx = 1440 /
                // 1920 = 0.75.
                w = bgSource!.PixelWidth * 72.0 / MonitorDpi * scale;
                h = bgSource.PixelHeight * 72.0 / MonitorDpi * scale;
                srcW = bgSource.PixelWidth;
                srcH = bgSource.PixelHeight;
            }

            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(w);
            page.Height = XUnit.FromPoint(h);
            // 标注坐标按页面点数与源尺寸的比例映射到 PDF 页面上。
            double sx = page.Width.Point / srcW;
            double sy = page.Height.Point / srcH;
            using (var gfx = XGraphics.FromPdfPage(page))
            {
                // DXF 画布用白色底；位图文档用原背景图。
                if (dxfCanvas)
                {
                    gfx.DrawRectangle(XBrushes.White, 0, 0, page.Width.Point, page.Height.Point);
                }
                else
                {
                    // The bitmap is re-encoded as PNG into memory for XImage. Both the stream and
                    // the image are registered for disposal after the save, not here.
                    var imgStream = new MemoryStream();
                    pendingStreams.Add(imgStream);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bgSource!));
                    encoder.Save(imgStream);
                    imgStream.Position = 0;
                    var xImage = XImage.FromStream(imgStream);
                    pendingStreams.Add(xImage);
                    // 图片占满页面。
                    gfx.DrawImage(xImage, 0, 0, page.Width.Point, page.Height.Point);
                }

                // 矢量标注叠加：取第 0 页的标注列表（没有则为空）。
                var annVisuals = _pages.TryGetValue(0, out var localList) ? localList : new List<BaseVisual>();
                // An explicit list is passed, so only page 0's annotations are drawn and
                // DrawAnnotationsVector never falls back to the live canvas.
                DrawAnnotationsVector(gfx, sx, sy, annVisuals, pendingStreams);
            } // using 关闭：XGraphics 必须先于 doc.Save 释放

            // 先应用加密（Save 前必须完成），再经由临时文件原子保存。
            PdfSecurity.Apply(doc, pdfSecurity, 0);
            // The temporary path is recorded in _pendingTmpFile before writing, so if WriteAtomic
            // throws, the field still names that file.
            savePath = Rendering.AtomicFile.TempPathFor(path);
            _pendingTmpFile = savePath;
            Rendering.AtomicFile.WriteAtomic(path, target => doc.Save(target));
            // 只有保存成功才清；失败则保留临时文件路径。
            _pendingTmpFile = null;
        }
        finally
        {
            // Runs whether or not saving succeeded. Any exception still propagates, so no success
            // message is shown after a failure.
            doc?.Dispose();
        }
        }
        finally
        {
            foreach (var d in pendingStreams)
                d.Dispose();
        }

        // 加密设置要让用户感知。
        string encDesc = PdfSecurity.Describe(pdfSecurity);
        string saveMsg = (isSaveAs ? "PDF 保存成功！（备份导出，当前编辑仍指向原文件）" : "PDF 保存成功！");
        string missedNote = WatermarkVecMissedNote();
        if (missedNote.Length > 0)
            saveMsg += "\n\n" + missedNote;
        // Any extra note (encryption or missed watermarks) forces a normal message box and an
        // early return, so that information cannot be hidden by the suppressible prompt below.
        if (encDesc.Length > 0 || missedNote.Length > 0)
        {
            UiMessageBox.Show(this, saveMsg + (encDesc.Length > 0 ? "\n\n" + encDesc : ""), "保存",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // 无附加说明时使用可屏蔽的提示。
        UiMessageBox.ShowSuppressible(this, saveMsg, "保存", "save_pdf_image_done",
                                      MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, null);
    }

    /// <summary>把画布当前标注画成 PDF 原始矢量。逐个可见 BaseVisual 按类型转成 XGraphics 调用，
    /// <paramref name="sx"/>/<paramref name="sy"/> 是页面点数与源尺寸的比例。
    /// 盖章、水印、贴图画不出来时分别计数。</summary>
    private void DrawAnnotationsVector(XGraphics gfx, double sx, double sy,
        IEnumerable<BaseVisual>? visuals = null,
        List<System.IDisposable>? pendingStreams = null)
    {
        // With no list given, it draws every BaseVisual on the canvas except those in
        // _pasteVisuals. With a list, the list is used as is, without that filter.
        foreach (var v in visuals ?? MainCanvas.AllVisuals.OfType<BaseVisual>()
                     .Where(pv => !_pasteVisuals.Contains(pv)))
        {
            // Hidden visuals are skipped entirely, so they never reach a drawer or the failure
            // counters.
            if (v.IsHidden) continue;
            switch (v)
            {
                case SmartAnnotationVisual sa:
                    DrawSmartVec(gfx, sa, sx, sy); break;
                case DimensionVisual d:
                    DrawDimVec(gfx, d, sx, sy); break;
                case AngleDimensionVisual ad:
                    DrawAngleDimVec(gfx, ad, sx, sy); break;
                case AreaDimensionVisual ard:
                    DrawAreaDimVec(gfx, ard, sx, sy); break;
                case PolylineMeasureVisual pmv:
                    DrawPolyMeasureVec(gfx, pmv, sx, sy); break;
                case StampVisual sv:
                    // Stamp and watermark drawers report success as a bool; a false result
                    // increments the matching counter instead of stopping the export.
                    if (!DrawStampVec(gfx, sv, sx, sy, pendingStreams)) _imgVecMissed++; break;
                case SymbolVisual sym:
                    DrawSymbolVec(gfx, sym, sx, sy); break;
                case TallyVisual tv:
                    DrawTallyVec(gfx, tv, sx, sy); break;
                case WatermarkVisual wvv:
                    if (!DrawWatermarkVec(gfx, wvv, sx, sy, pendingStreams)) _wmVecMissedPages++; break;
                case LineVisual lv:
                    DrawLineVec(gfx, lv, sx, sy); break;
                case ShapeVisual shv:
                    DrawShapeVec(gfx, shv, sx, sy); break;
                case HighlightVisual hv:   // 荧光笔。
                    DrawHighlightVec(gfx, hv, sx, sy); break;
                case EraseVisual ev:
                    DrawEraseVec(gfx, ev, sx, sy, pendingStreams); break;
                case FreehandVisual fh:
                    DrawFreehandVec(gfx, fh, sx, sy); break;
                case PolylineVisual pv:
                    DrawPolylineVec(gfx, pv, sx, sy); break;
                case RegularPolygonVisual rp:
                    DrawRegularPolygonVec(gfx, rp, sx, sy); break;
                // Only pasted images with a non-null Image are handled here. The image is placed
                // in the normalized rectangle spanned by P1 and P2, so dragging in any direction
                // gives a positive width and height.
                case PastedImageVisual pi when pi.Image != null:
                    // 贴图按外接矩形画，失败只跳过单个、不影响其余。
                    try
                    {
                        var ms = new MemoryStream();
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(pi.Image));
                        enc.Save(ms);
                        ms.Position = 0;
                        var xi = XImage.FromStream(ms);
                        double ix = Math.Min(pi.P1.X, pi.P2.X), iy = Math.Min(pi.P1.Y, pi.P2.Y);
                        double iw = Math.Abs(pi.P2.X - pi.P1.X), ih = Math.Abs(pi.P2.Y - pi.P1.Y);
                        gfx.DrawImage(xi, ix * sx, iy * sy, iw * sx, ih * sy);
                        // With a list, disposal is left to the caller, which disposes the list
                        // only after saving. Without one, the image and stream are disposed right
                        // after drawing.
                        if (pendingStreams != null) { pendingStreams.Add(xi); pendingStreams.Add(ms); }
                        else { xi.Dispose(); ms.Dispose(); }
                    }
                    catch (Exception) { _imgVecMissed++; }
                    break;
            }
        }
    }

    /// <summary>橡皮矢量：按橡皮形状裁剪后用有效颜色填充（马赛克样式逐格填充）。</summary>
    private static void DrawEraseVec(
        XGraphics gfx, EraseVisual ez, double sx, double sy,
        List<System.IDisposable>? pendingStreams)
    {
        var r = ez.BoxRect();
        // Boxes narrower or shorter than half a source unit draw nothing.
        if (r.Width < 0.5 || r.Height < 0.5) return;
        var rc = new XRect(r.Left * sx, r.Top * sy, r.Width * sx, r.Height * sy);
        var erasure = ez.EffectiveColor();
        var brush = new XSolidBrush(XColor.FromArgb(erasure.A, erasure.R, erasure.G, erasure.B));
        // The saved graphics state is restored in finally, so the IntersectClip below never limits
        // annotations drawn later.
        var state = gfx.Save();
        try
        {
            // 用 IntersectClip 把绘制区域锁在橡皮形状内，不影响外侧背景。
            // polygon 路径使用 Alternate 填充模式。
            var clipPath = BuildEraseClipPath(ez, sx, sy);
            if (clipPath != null)
            {
                // A polygon clip uses the alternate (even-odd) rule, so overlapping parts of a
                // self-crossing outline are excluded from the clip.
                if (ez.Shape == EraseShapeKind.Polygon)
                    clipPath.FillMode = XFillMode.Alternate;
                gfx.IntersectClip(clipPath);

                // 马赛克按格逐个填充。
                if (EraseVisual.IsMosaic(ez.EraseStyle))
                {
                    // The mosaic cells are planned in source units from the box and block size,
                    // then each cell rectangle is scaled into page points. Everything is drawn in
                    // the one effective colour and cut by the shape clip.
                    EraseVisual.CellPlan(r, ez.Block, out double cellW, out double cellH, out int cols, out int rows);
                    for (int row = 0; row < rows; row++)
                        for (int col = 0; col < cols; col++)
                        {
                            var cell = EraseVisual.CellRect(r, cellW, cellH, col, row);
                            gfx.DrawRectangle(brush, new XRect(
                                cell.Left * sx, cell.Top * sy, cell.Width * sx, cell.Height * sy));
                        }
                    return;
                }

                gfx.DrawRectangle(brush, rc);
                return;
            }

            // 退化形状：回退成矩形。
            gfx.DrawRectangle(brush, rc);
        }
        finally
        {
            gfx.Restore(state);
        }
    }

    /// <summary>为当前橡皮形状构建裁剪路径。</summary>
    private static PdfSharp.Drawing.XGraphicsPath? BuildEraseClipPath(EraseVisual ez, double sx, double sy)
    {
        // Builds the path in page points by multiplying source coordinates by sx and sy. It
        // returns null for shapes too degenerate to clip with.
        var r = ez.BoxRect();
        var path = new PdfSharp.Drawing.XGraphicsPath();
        switch (ez.Shape)
        {
            case EraseShapeKind.Circle:
            {
                double diameter = Math.Min(r.Width, r.Height) / 2;   // 半径 = 短边的一半。
                if (diameter <= 0) return null;
                // The circle is centred in the box, with the half-short-side value as its radius
                // on each axis. For example, a 40×20 box gives radius 10 centred at (20, 10) from
                // its corner. When sx differs from sy, the result is an ellipse on the page.
                double ccx = (r.Left + r.Width / 2) * sx, ccy = (r.Top + r.Height / 2) * sy;
                path.AddEllipse(ccx - diameter * sx, ccy - diameter * sy, diameter * 2 * sx, diameter * 2 * sy);
                return path;
            }
            case EraseShapeKind.Ellipse:
                path.AddEllipse(r.Left * sx, r.Top * sy, r.Width * sx, r.Height * sy);
                return path;
            case EraseShapeKind.Polygon:
            {
                var pts = ez.Poly;
                if (pts == null || pts.Count < 3) return null;
                var arr = new XPoint[pts.Count];
                // The polygon points are scaled one by one and the figure is closed, so the last
                // point joins back to the first.
                for (int i = 0; i < pts.Count; i++) arr[i] = ToXPoint(pts[i], sx, sy);
                path.AddPolygon(arr);
                path.CloseFigure();
                return path;
            }
            default:
                // Rectangle and any other shape value clip to the whole box.
                path.AddRectangle(new XRect(r.Left * sx, r.Top * sy, r.Width * sx, r.Height * sy));
                return path;
        }
    }

    private static XColor ToXColor(System.Windows.Media.Color c) => XColor.FromArgb(c.A, c.R, c.G, c.B);
    /// <summary>
    /// Maps a source-space point into PDF page points with the same per-axis ratios used for the
    /// page size.
    /// </summary>
    private static XPoint ToXPoint(System.Windows.Point p, double sx, double sy) => new XPoint(p.X * sx, p.Y * sy);

    /// <summary>实心箭头（在 PDF 空间）。</summary>
    private static void DrawVecArrow(
        XGraphics gfx, XBrush br, System.Windows.Point from, System.Windows.Point to,
        double size, double ratio, double sx, double sy)
    {
        var dir = to - from;
        // Arrows are skipped when from and to are less than one source unit apart, which also
        // avoids normalizing a zero vector.
        if (dir.Length < 1) return;
        dir.Normalize();
        var perp = new System.Windows.Vector(-dir.Y, dir.X);
        double len = size * ratio, half = size;
        var b1 = new System.Windows.Point(to.X - dir.X * len, to.Y - dir.Y * len);
        var tip = to;
        // The base sits size × ratio behind the tip, and each corner is size / 2 to the side. For
        // example, size 10 and ratio 1.5 give a base 15 back from the tip and a total width of 10.
        var c1 = new System.Windows.Point(b1.X + perp.X * half / 2, b1.Y + perp.Y * half / 2);
        var c2 = new System.Windows.Point(b1.X - perp.X * half / 2, b1.Y - perp.Y * half / 2);
        gfx.DrawPolygon(br, new[] { ToXPoint(tip, sx, sy), ToXPoint(c1, sx, sy), ToXPoint(c2, sx, sy) }, XFillMode.Winding);
    }

    /// <summary>空心箭头（只描边的三角形）。</summary>
    private static void DrawVecArrowHollow(
        XGraphics gfx, XPen pen, System.Windows.Point from, System.Windows.Point to,
        double size, double ratio, double sx, double sy)
    {
        var dir = to - from;
        if (dir.Length < 1) return;
        dir.Normalize();
        var perp = new System.Windows.Vector(-dir.Y, dir.X);
        double len = size * ratio;
        double half = size;
        var b1 = new System.Windows.Point(to.X - dir.X * len, to.Y - dir.Y * len);
        var tip = to;
        var c1 = new System.Windows.Point(b1.X + perp.X * half / 2, b1.Y + perp.Y * half / 2);
        var c2 = new System.Windows.Point(b1.X - perp.X * half / 2, b1.Y - perp.Y * half / 2);
        gfx.DrawPolygon(pen, null, new[] { ToXPoint(tip, sx, sy), ToXPoint(c1, sx, sy), ToXPoint(c2, sx, sy) },
            XFillMode.Winding);
    }

    /// <summary>开式箭头（只有两条外侧线段）。</summary>
    private static void DrawVecArrowOpen(
        XGraphics gfx, XPen pen, System.Windows.Point from, System.Windows.Point to,
        double size, double ratio, double sx, double sy)
    {
        var dir = to - from;
        if (dir.Length < 1) return;
        dir.Normalize();
        var perp = new System.Windows.Vector(-dir.Y, dir.X);
        // Uses the same size × ratio depth and size / 2 side offset as the filled and hollow
        // arrows, but draws only the two sides meeting at the tip.
        double half = size / 2;
        double len = size * ratio;
        var b1 = new System.Windows.Point(to.X - dir.X * len, to.Y - dir.Y * len);
        var tip = to;
        var pi1 = new System.Windows.Point(b1.X + perp.X * half, b1.Y + perp.Y * half);
        var pi2 = new System.Windows.Point(b1.X - perp.X * half, b1.Y - perp.Y * half);
        gfx.DrawLines(pen, new[] { ToXPoint(pi1, sx, sy), ToXPoint(tip, sx, sy), ToXPoint(pi2, sx, sy) });
    }

    /// <summary>
    /// 线条终点 cap（实心圆点/斜线/开式箭头/空心箭头/实心箭头）的 PDF 绘制。
    /// </summary>
    private static void DrawCapVec(
        XGraphics gfx, XPen pen, XBrush br,
        System.Windows.Point tip, System.Windows.Point b1, System.Windows.Point b2,
        double aw, string style, double sx, double sy)
    {
        // The dot has diameter aw and is centred on the tip, scaled separately on each axis.
        if (style == "实心圆点")
        {
            gfx.DrawEllipse(br, new XRect(tip.X * sx - aw / 2 * sx, tip.Y * sy - aw / 2 * sy, aw * sx, aw * sy));
            return;
        }

        if (BaseVisual.IsObliqueCap(style))
        {
            var mid = new System.Windows.Point((b1.X + b2.X) / 2, (b1.Y + b2.Y) / 2);
            // Outward points from the midpoint of b1 and b2 toward the tip. If the two coincide,
            // it falls back to (1, 0) so Normalize has a non-zero vector.
            var outward = tip - mid;
            if (outward.Length < 1e-9) outward = new System.Windows.Vector(1, 0);
            outward.Normalize();
            double SQ = Math.Sqrt(0.5);
            // 斜线方向为外延方向旋转 45°，半宽取线宽的一半（至少 0.5）。
            var v = new System.Windows.Vector((outward.X + outward.Y) * SQ, (outward.Y - outward.X) * SQ);
            // The tick is 2 × hw long and centred on the tip. For example, with outward (1, 0) and
            // aw 4, v is (0.707, −0.707) and hw is 2, so the ends lie 2 units either way along v.
            double hw = Math.Max(0.5, aw / 2);
            var pA = new System.Windows.Point(tip.X - v.X * hw, tip.Y - v.Y * hw);
            var pB = new System.Windows.Point(tip.X + v.X * hw, tip.Y + v.Y * hw);
            gfx.DrawLine(pen, ToXPoint(pA, sx, sy), ToXPoint(pB, sx, sy));
            return;
        }

        // Styles that are neither a dot, an oblique tick nor an arrow draw nothing. An arrow style
        // other than open or hollow is drawn as a filled triangle.
        if (!BaseVisual.IsArrowCap(style)) return;

        if (style == "开式箭头")
            gfx.DrawLines(pen, new[] { ToXPoint(b1, sx, sy), ToXPoint(tip, sx, sy), ToXPoint(b2, sx, sy) });
        else if (style == "空心箭头")
            gfx.DrawPolygon(pen, null, new[] { ToXPoint(tip, sx, sy), ToXPoint(b1, sx, sy), ToXPoint(b2, sx, sy) }, XFillMode.Winding);
        else
            gfx.DrawPolygon(br, new[] { ToXPoint(tip, sx, sy), ToXPoint(b1, sx, sy), ToXPoint(b2, sx, sy) }, XFillMode.Winding);
    }

    /// <summary>画框形状（三角/圆/跑道/矩形）；br 非空时同时填充。</summary>
    private static void DrawPlainBox(
        XGraphics gfx, XPen? pen, XBrush? br, XRect r, bool circle, bool stadium, bool triangle)
    {
        // With neither a pen nor a brush there is nothing to draw. The checks below go triangle,
        // then circle, then stadium, so the first true flag wins.
        if (pen == null && br == null) return;
        if (triangle)
        {
            var p = new XGraphicsPath();
            // The triangle has its apex at the top centre and its base along the bottom edge.
            // CloseFigure adds the left side.
            p.AddLine(new XPoint(r.X + r.Width / 2, r.Y), new XPoint(r.Right, r.Bottom));
            p.AddLine(new XPoint(r.Right, r.Bottom), new XPoint(r.X, r.Bottom));
            p.CloseFigure();
            if (br != null) gfx.DrawPath(pen!, br, p);
            else gfx.DrawPath(pen!, p);
        }
        else if (circle)
        {
            if (br != null) gfx.DrawEllipse(pen!, br, r);
            else gfx.DrawEllipse(pen!, r);
        }
        else if (stadium)
        {
            // The end caps are half-circles whose diameter is the shorter side. For example, a
            // 100×40 box uses 40-wide circles at each end, joined by straight edges.
            double diameter = Math.Min(r.Width, r.Height);
            if (diameter <= 0)
            {
                if (br != null) gfx.DrawRectangle(pen!, br, r);
                else gfx.DrawRectangle(pen!, r);
                return;
            }
            bool horizontal = r.Width >= r.Height;
            var p = new XGraphicsPath();
            if (horizontal)
            {
                // For a horizontal box, the left arc starts at 90° and sweeps 180° around the left
                // end, and the right arc starts at −90° around the right end. CloseFigure then
                // joins them into one outline.
                p.AddArc(new XRect(r.X, r.Y, diameter, diameter), 90, 180);
                p.AddArc(new XRect(r.Right - diameter, r.Y, diameter, diameter), -90, 180);
            }
            else
            {
                // For a vertical box, the top arc starts at 180° and the bottom arc at 0°, each
                // sweeping 180° to form the rounded top and bottom ends.
                p.AddArc(new XRect(r.X, r.Y, diameter, diameter), 180, 180);
                p.AddArc(new XRect(r.X, r.Bottom - diameter, diameter, diameter), 0, 180);
            }
            p.CloseFigure();
            if (br != null) gfx.DrawPath(pen!, br, p);
            else gfx.DrawPath(pen!, p);
        }
        else
        {
            if (br != null) gfx.DrawRectangle(pen!, br, r);
            else gfx.DrawRectangle(pen!, r);
        }
    }
}
