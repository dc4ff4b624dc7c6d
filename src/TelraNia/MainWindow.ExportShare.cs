/*
 * Draws annotation visuals into a PDF page with PdfSharp's XGraphics, one static method per visual
 * kind. Each method takes the visual plus scale factors sx and sy that turn the visual's
 * coordinates into PDF units, so positions, sizes, pen widths and font sizes are multiplied by
 * them before drawing. Rotated visuals (stamp, symbol, tally) wrap their drawing in Save,
 * translate to the centre, rotate by the negated angle, draw in local coordinates, then Restore.
 * For dimension labels, text is measured in PDF units, divided back by the scale for the visual's
 * own layout methods, and the resulting positions are scaled again for drawing. Stamp drawing
 * delegates bitmaps to DrawSignImageVec, which can hand the encoded image and its stream to a
 * caller-owned list instead of disposing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Ink;
using System.Xml.Linq;
using Markdig;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;
using WpfMath;
namespace TelraNia
{
    public partial class MainWindow : Window
    {
        #region
        // ------- PDF 绘制原语（镜像 WPF Translate→Rotate→Draw 几何流水线） -------

        private static void DrawAreaDimVec(XGraphics gfx, AreaDimensionVisual zv, double sx, double sy)
        {
            // The context is a value type assigned field by field; it is later passed by ref to
            // DrawTextLabel so the text brush set below is visible there.
            MainWindow.AreaDimensionDrawContext cx = default;
            cx.Visual = zv;
            cx.ScaleX = sx;
            cx.ScaleY = sy;
            cx.Graphics = gfx;
            // A region needs at least three vertices; fewer, or an enclosed area of 1e-6 or less,
            // draws nothing at all.
            int cnt = cx.Visual.Pts != null ? cx.Visual.Pts.Count : 0;
            if (cnt < 3)
                return;
            if (AreaDimensionVisual.RawArea(cx.Visual.Pts) <= 1e-6)
                return;
            Color mainColor = cx.Visual.MainColor;
            // An extension-line colour with zero alpha means "not set", so the tail falls back to
            // the main colour.
            Color extColor = cx.Visual.ExtLineColor.A == 0 ? mainColor : cx.Visual.ExtLineColor;
            // Pen widths are scaled by ScaleX only and floored at 0.1 so a tiny scale still
            // produces a visible stroke.
            XPen stroke = new XPen(ToXColor(mainColor), System.Math.Max(0.1, cx.Visual.LineWidth * cx.ScaleX));
            stroke.LineJoin = XLineJoin.Round;
            stroke.LineCap = XLineCap.Round;
            XPen tailPen = new XPen(ToXColor(extColor), System.Math.Max(0.1, cx.Visual.TailWidth * cx.ScaleX));
            cx.txtBr = new XSolidBrush(ToXColor(cx.Visual.TextColor));
            XPoint[] pts = new XPoint[cnt];
            for (int i = 0; i < cnt; i++)
                pts[i] = ToXPoint(cx.Visual.Pts[i], cx.ScaleX, cx.ScaleY);
            // Holes count only if at least one has three or more points; degenerate or null holes
            // are skipped here and in both loops below.
            bool hasHoles = false;
            if (cx.Visual.Holes != null)
            {
                foreach (List<Point> hole in cx.Visual.Holes)
                {
                    if (hole != null && hole.Count >= 3)
                    {
                        hasHoles = true;
                        break;
                    }
                }
            }
            if (hasHoles)
            {
                // Even-odd filling makes each hole polygon cancel the outer fill: a point inside
                // one hole crosses two boundaries and stays unfilled.
                XGraphicsPath fillPath = new XGraphicsPath();
                fillPath.FillMode = XFillMode.Alternate;
                fillPath.AddPolygon(pts);
                fillPath.CloseFigure();
                foreach (List<Point> hole in cx.Visual.Holes)
                {
                    if (hole != null && hole.Count >= 3)
                    {
                        XPoint[] holePts = new XPoint[hole.Count];
                        for (int i = 0; i < hole.Count; i++)
                            holePts[i] = ToXPoint(hole[i], cx.ScaleX, cx.ScaleY);
                        fillPath.AddPolygon(holePts);
                        fillPath.CloseFigure();
                    }
                }
                // The clip to the outer polygon matters because, under even-odd rules, any part of
                // a hole lying outside the outer boundary would be crossed once and painted.
                XGraphicsPath clipPath = new XGraphicsPath();
                clipPath.AddPolygon(pts);
                clipPath.CloseFigure();
                cx.Graphics.Save();
                cx.Graphics.IntersectClip(clipPath);
                cx.Graphics.DrawPath(
                    null,
                    new XSolidBrush(ToXColor(AreaDimensionVisual.FillOf(mainColor))),
                    fillPath);
                // Restoring here drops the clip so hole outlines and the outer outline below are
                // not cut off.
                cx.Graphics.Restore();
                foreach (List<Point> hole in cx.Visual.Holes)
                {
                    if (hole != null && hole.Count >= 3)
                    {
                        // DrawLines draws an open polyline, so the ring repeats its first point to
                        // close the hole outline.
                        XPoint[] ring = new XPoint[hole.Count + 1];
                        for (int i = 0; i < hole.Count; i++)
                            ring[i] = ToXPoint(hole[i], cx.ScaleX, cx.ScaleY);
                        ring[hole.Count] = ring[0];
                        cx.Graphics.DrawLines(stroke, ring);
                    }
                }
            }
            else
            {
                // Without holes a plain winding fill of the outer polygon is enough and no clip is
                // needed.
                cx.Graphics.DrawPolygon(
                    new XSolidBrush(ToXColor(AreaDimensionVisual.FillOf(mainColor))),
                    pts,
                    XFillMode.Winding);
            }
            // The outline is closed the same way and drawn after the fill so the stroke sits on
            // top of it.
            XPoint[] outline = new XPoint[cnt + 1];
            Array.Copy(pts, outline, cnt);
            outline[cnt] = outline[0];
            cx.Graphics.DrawLines(stroke, outline);
            string areaTxt = cx.Visual.IsAutoText
                ? cx.Visual.ComputeAutoText()
                : (cx.Visual.TextContent ?? "");
            string perimTxt = cx.Visual.ComputePerimText();
            // Font size is scaled by ScaleY, while pen widths above use ScaleX.
            double fs = System.Math.Max(0.1, cx.Visual.FontSize * cx.ScaleY);
            DimPdfText areaFont = BuildDimPdfText(cx.Graphics, areaTxt, fs, cx.Visual.FontBold, cx.Visual.FontFamily);
            DimPdfText perimFont = BuildDimPdfText(cx.Graphics, perimTxt, fs, cx.Visual.FontBold, cx.Visual.FontFamily);
            bool hasArea = areaFont.Runs.Count > 0;
            bool hasPerim = perimFont.Runs.Count > 0;
            XSize areaSize = new XSize(areaFont.Width, areaFont.Height);
            XSize perimSize = new XSize(perimFont.Width, perimFont.Height);
            // When both texts produce no runs, only the filled and outlined region is drawn.
            if (!hasArea && !hasPerim)
                return;
            Point areaCenter;
            Point perimCenter;
            Point perimAnchor;
            Rect areaBox;
            Rect perimBox;
            // Label sizes are converted back to visual units for the layout; if it fails, the
            // region stays drawn but no label, rule or tail appears.
            if (!cx.Visual.TryLayoutOut(
                areaSize.Width / cx.ScaleX,
                areaSize.Height / cx.ScaleY,
                perimSize.Width / cx.ScaleX,
                perimSize.Height / cx.ScaleY,
                out areaCenter,
                out perimCenter,
                out perimAnchor,
                out areaBox,
                out perimBox))
                return;
            if (hasPerim)
            {
                Point ruleStart;
                Point ruleEnd;
                Point tailEnd;
                Color ruleColor;
                double ruleWidth;
                // Rule geometry is computed in visual units from the unscaled font size, line
                // width and text border settings; its endpoints are scaled only when drawn.
                AreaDimensionVisual.PerimRule(
                    perimCenter,
                    perimSize.Width / cx.ScaleX,
                    perimSize.Height / cx.ScaleY,
                    perimAnchor,
                    cx.Visual.FontSize,
                    cx.Visual.LineWidth,
                    cx.Visual.TextBorderWidth,
                    cx.Visual.TextBorderColor,
                    mainColor,
                    out ruleStart,
                    out ruleEnd,
                    out tailEnd,
                    out ruleColor,
                    out ruleWidth);
                // The tail runs from the anchor to tailEnd with the extension pen, and the rule
                // gets its own pen from the returned colour and width.
                cx.Graphics.DrawLine(
                    tailPen,
                    ToXPoint(perimAnchor, cx.ScaleX, cx.ScaleY),
                    ToXPoint(tailEnd, cx.ScaleX, cx.ScaleY));
                cx.Graphics.DrawLine(
                    new XPen(ToXColor(ruleColor), System.Math.Max(0.1, ruleWidth * cx.ScaleX)),
                    ToXPoint(ruleStart, cx.ScaleX, cx.ScaleY),
                    ToXPoint(ruleEnd, cx.ScaleX, cx.ScaleY));
                // The perimeter label is drawn before the area label, so the area label paints
                // over it where they overlap.
                DrawTextLabel(perimFont, perimCenter, perimBox, ref cx);
            }
            if (hasArea)
                DrawTextLabel(areaFont, areaCenter, areaBox, ref cx);
        }

        /// <summary>
        /// Draws an open polyline with a dot at each vertex and a single optional label; two points
        /// and a non-zero length are required.
        /// </summary>
        private static void DrawPolyMeasureVec(XGraphics gfx, PolylineMeasureVisual plm, double sx, double sy)
        {
            int cnt = plm.Pts != null ? plm.Pts.Count : 0;
            if (cnt < 2)
                return;
            if (PolylineMeasureVisual.RawLength(plm.Pts) <= 1e-6)
                return;
            XPen stroke = new XPen(ToXColor(plm.MainColor), System.Math.Max(0.1, plm.LineWidth * sx));
            stroke.LineJoin = XLineJoin.Round;
            stroke.LineCap = XLineCap.Round;
            XPoint[] pts = new XPoint[cnt];
            for (int i = 0; i < cnt; i++)
                pts[i] = ToXPoint(plm.Pts[i], sx, sy);
            gfx.DrawLines(stroke, pts);
            // Dot radius is LineWidth × 0.9 clamped to [1.8, 3.2] before scaling: width 2 gives
            // 1.8, width 3 gives 2.7, width 5 gives 3.2.
            double dr = System.Math.Max(1.8, System.Math.Min(3.2, plm.LineWidth * 0.9)) * sx;
            XSolidBrush bd = new XSolidBrush(ToXColor(plm.MainColor));
            for (int i = 0; i < cnt; i++)
                gfx.DrawEllipse(bd, pts[i].X - dr, pts[i].Y - dr, dr * 2, dr * 2);
            string txt = plm.IsAutoText
                ? plm.ComputeAutoText()
                : (plm.TextContent ?? "");
            // Empty text stops after the line and dots, skipping font and layout work.
            if (string.IsNullOrEmpty(txt))
                return;
            double fs = System.Math.Max(0.1, plm.FontSize * sy);
            DimPdfText font = BuildDimPdfText(gfx, txt, fs, plm.FontBold, plm.FontFamily);
            if (font.Runs.Count == 0)
                return;
            XSize szd = new XSize(font.Width, font.Height);

            Point center;
            Rect boxVer;
            // Layout works in visual units, so the measured PDF size is divided back by sx and sy;
            // a failed layout leaves the line unlabelled.
            if (!plm.TryLayoutOut(
                szd.Width / sx,
                szd.Height / sy,
                out center,
                out boxVer))
                return;
            // The label box is drawn only when background or border has some alpha; a border also
            // needs a positive width, and its width is not floored.
            if (plm.TextBgColor.A > 0 || plm.TextBorderColor.A > 0)
            {
                XPen pen = plm.TextBorderColor.A > 0 && plm.TextBorderWidth > 0
                    ? new XPen(
                        ToXColor(plm.TextBorderColor),
                        plm.TextBorderWidth * sx)
                    : null;
                XBrush bg = plm.TextBgColor.A > 0
                    ? new XSolidBrush(ToXColor(plm.TextBgColor))
                    : null;
                XRect bound = new XRect(
                    boxVer.X * sx, boxVer.Y * sy,
                    boxVer.Width * sx, boxVer.Height * sy);
                // The overload is picked by which of pen and brush exist, so a box with only a
                // border gets no fill and vice versa.
                if (bg != null && pen != null)
                    gfx.DrawRectangle(pen, bg, bound);
                else if (bg != null)
                    gfx.DrawRectangle(null, bg, bound);
                else if (pen != null)
                    gfx.DrawRectangle(pen, bound);
            }
            // Text is positioned by its top-left corner, found by scaling the layout centre and
            // subtracting half the measured PDF size.
            DrawDimPdfText(
                gfx,
                font,
                new XSolidBrush(ToXColor(plm.TextColor)),
                (center.X) * sx - font.Width / 2,
                (center.Y) * sy - font.Height / 2,
                plm.FontBold,
                plm.FontFamily);
        }

        /// <summary>
        /// Returns false when any image in the stamp failed to draw; other elements are still drawn
        /// and the graphics state is restored on every return path.
        /// </summary>
        internal static bool DrawStampVec(XGraphics gfx, StampVisual sv, double sx, double sy, List<IDisposable> pendingStreams = null)
        {
            bool ocok = true;
            XPoint stro = ToXPoint(sv.Center, sx, sy);
            double halfW = sv.ScaledHalfW * sx;
            double halfH = sv.ScaledHalfH * sy;
            StampVisual.StampLayout lay = sv.CurrentLayout();
            XSolidBrush br = new XSolidBrush(ToXColor(sv.MainColor));
            // Band and divider pens are fixed fractions (0.34 and 0.24) of the scaled main line
            // width, with small floors.
            XPen penMain = new XPen(ToXColor(sv.MainColor), System.Math.Max(0.2, sv.ScaledLineWidth * sx));
            XPen penBand = new XPen(ToXColor(sv.MainColor), System.Math.Max(0.2, sv.ScaledLineWidth * 0.34 * sx));
            XPen penDiv = new XPen(ToXColor(sv.MainColor), System.Math.Max(0.15,
                sv.ScaledLineWidth * 0.24 * sx));
            string txt = sv.TextContent ?? "";
            string dat = sv.DateLine();
            string sgn = sv.SignLine();
            double fBot = System.Math.Max(0.1, lay.BottomFs * sy);
            double fMain = System.Math.Max(0.1, lay.MainFs * sy);
            // Fonts are created only for non-empty strings; a null font later means that text is
            // skipped.
            XFont fMainF = string.IsNullOrEmpty(txt) ? null : PickXFont(txt, fMain, sv.FontBold, sv.FontFamily);
            XFont fBotF = dat.Length > 0 ? PickXFont(dat, fBot, false, sv.FontFamily) : null;
            XFont fSgnF = sgn.Length > 0 ? PickXFont(sgn, fBot, false, sv.FontFamily) : null;
            gfx.Save();
            // The seam clip is applied before the translate and rotate, so it is an axis-aligned
            // rectangle in scaled page coordinates.
            if (!sv.SeamClip.IsEmpty)
                gfx.IntersectClip(new XRect(
                    sv.SeamClip.X * sx, sv.SeamClip.Y * sy,
                    System.Math.Max(0.1, sv.SeamClip.Width * sx),
                    System.Math.Max(0.1, sv.SeamClip.Height * sy)));
            // After these two transforms every coordinate is relative to the stamp centre in the
            // stamp's rotated frame.
            gfx.TranslateTransform(stro.X, stro.Y);
            gfx.RotateTransform(-sv.RotationDeg);
            XRect rectRect = new XRect(-halfW, -halfH, halfW * 2, halfH * 2);
            if (sv.UseImageStamp && sv.StampImage != null)
            {
                // The image is fitted inside the stamp box while keeping its aspect: a 100×40 box
                // with aspect 1.5 gives 60×40; a non-positive aspect draws nothing yet still
                // reports success.
                double ar = StampImages.Aspect(sv.StampImage);
                if (ar > 0)
                {
                    double w2 = halfW * 2;
                    double h2 = halfH * 2;
                    if (w2 / h2 > ar)
                        w2 = h2 * ar;
                    else
                        h2 = w2 / ar;
                    if (!DrawSignImageVec(gfx, sv.StampImage,
                        new XRect(-w2 / 2, -h2 / 2, w2, h2), pendingStreams)) ocok = false;
                }
                gfx.Restore();
                return ocok;
            }
            // Sign-only layout values are in unscaled stamp units, so each is multiplied by the
            // stamp Scale and then by sx or sy.
            if (sv.IsSignOnlyForm())
            {
                StampVisual.SignOnlyLayout lo = sv.ComputeSignOnlyLayout();
                double f = sv.Scale;
                if (lo.HasImage &&
                    !DrawSignImageVec(gfx, sv.SignImage,
                        new XRect(lo.ImgX * f * sx, lo.ImgY * f * sy,
                            lo.ImgW * f * sx, lo.ImgH * f * sy),
                        pendingStreams)) ocok = false;
                if (lo.HasDate)
                {
                    string ds = dat;
                    XFont dfo = PickXFont(ds,
                        System.Math.Max(0.1, lo.DateFs * f * sy),
                        false, sv.FontFamily);
                    gfx.DrawString(ds, dfo, br,
                        new XPoint(lo.DateX * f * sx,
                            lo.DateBaseline * f * sy),
                        XStringFormats.BaseLineLeft);
                }
                gfx.Restore();
                return ocok;
            }
            // Fill goes first so the outer border and inner band lie on top of it.
            if (sv.FillColor.A > 0)
                gfx.DrawRectangle(new XSolidBrush(ToXColor(sv.FillColor)), rectRect);
            gfx.DrawRectangle(penMain, rectRect);
            // The inner band is inset on all sides by lay.Inset and kept at least 1 unit wide and
            // high.
            gfx.DrawRectangle(
                penBand,
                new XRect(
                    -halfW + lay.Inset * sx,
                    -halfH + lay.Inset * sy,
                    System.Math.Max(1, halfW * 2 - 2 * lay.Inset * sx),
                    System.Math.Max(1, halfH * 2 - 2 * lay.Inset * sy)));
            if (fMainF != null)
            {
                gfx.DrawString(
                    txt,
                    fMainF,
                    br,
                    new XPoint(0, lay.MainBaseline * sy),
                    XStringFormats.BaseLineCenter);
            }
            // The bottom band is drawn only when its height is positive; signature text takes
            // priority over a signature image, which also needs a size above 0.5 in both
            // directions.
            if (lay.BandH > 0)
            {
                gfx.DrawLine(
                    penDiv,
                    new XPoint(lay.LeftX * sx, lay.DividerY * sy),
                    new XPoint(lay.RightX * sx, lay.DividerY * sy));
                if (fSgnF != null)
                {
                    gfx.DrawString(
                        sgn,
                        fSgnF,
                        br,
                        new XPoint(
                            lay.LeftX * sx,
                            lay.BottomBaseline * sy),
                        XStringFormats.BaseLineLeft);
                }
                else if (sv.UseImageSign && sv.SignImage != null
                         && lay.SignW > 0.5 && lay.SignH > 0.5
                         && !DrawSignImageVec(
                             gfx,
                             sv.SignImage,
                             new XRect(
                                 lay.SignX * sx,
                                 lay.SignY * sy,
                                 lay.SignW * sx,
                                 lay.SignH * sy),
                             pendingStreams))
                    ocok = false;
                // The date is right-aligned at RightX on the same baseline as the signature, which
                // is left-aligned at LeftX.
                if (fBotF != null)
                {
                    gfx.DrawString(
                        dat,
                        fBotF,
                        br,
                        new XPoint(
                            lay.RightX * sx,
                            lay.BottomBaseline * sy),
                        XStringFormats.BaseLineRight);
                }
            }
            gfx.Restore();
            return ocok;
        }

        /// <summary>
        /// Encodes the bitmap as PNG in memory and draws it into rect; any exception is swallowed
        /// and reported as false.
        /// </summary>
        internal static bool DrawSignImageVec(
            XGraphics gfx,
            BitmapSource img,
            XRect rect,
            List<IDisposable> pendingStreams)
        {
            MemoryStream ms = null;
            XImage xi = null;
            bool ok = false;
            try
            {
                // With a list supplied, the image and stream move into it and the locals are
                // nulled so finally does not dispose them; otherwise both are disposed right after
                // DrawImage.
                ms = new MemoryStream();
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(img));
                enc.Save(ms);
                ms.Position = 0;
                xi = XImage.FromStream(ms);
                gfx.DrawImage(xi, rect);
                if (pendingStreams != null)
                {
                    pendingStreams.Add(xi);
                    pendingStreams.Add(ms);
                    xi = null;
                    ms = null;
                }
                ok = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (xi != null) xi.Dispose();
                if (ms != null) ms.Dispose();
            }
            return ok;
        }

        private static void DrawSymbolVec(XGraphics gfx, SymbolVisual sm, double sx, double sy)
        {
            // Polygon points are shifted by the centre before scaling because the origin has been
            // moved to the scaled centre.
            Point center = sm.Center;
            XSolidBrush fill = new XSolidBrush(ToXColor(sm.MainColor));
            gfx.Save();
            gfx.TranslateTransform(center.X * sx, center.Y * sy);
            gfx.RotateTransform(-sm.RotationDeg);
            // Polygons with fewer than three points are skipped; each is filled with the main
            // colour and no outline.
            foreach (Point[] poly in sm.TaperedPolys())
            {
                if (poly != null && poly.Length >= 3)
                {
                    XPoint[] xpts = new XPoint[poly.Length];
                    for (int i = 0; i < poly.Length; i++)
                        xpts[i] = new XPoint(
                            (poly[i].X - center.X) * sx,
                            (poly[i].Y - center.Y) * sy);
                    gfx.DrawPolygon(fill, xpts, XFillMode.Winding);
                }
            }
            // An empty dot rectangle means the symbol has no dot.
            Rect dot = sm.DotRect();
            if (!dot.IsEmpty)
                gfx.DrawEllipse(
                    fill,
                    new XRect(
                        (dot.X - center.X) * sx,
                        (dot.Y - center.Y) * sy,
                        dot.Width * sx,
                        dot.Height * sy));
            gfx.Restore();
        }

        private static void DrawTallyVec(XGraphics gfx, TallyVisual tv, double sx, double sy)
        {
            // The tally is an ellipse split by a horizontal divider, with the number and code
            // centred on their own baselines in the rotated frame.
            XPoint center = ToXPoint(tv.Center, sx, sy);
            double halfW = tv.ScaledHalfW * sx;
            double halfH = tv.ScaledHalfH * sy;
            TallyVisual.TallyLayout lay = tv.CurrentLayout();
            XSolidBrush br = new XSolidBrush(ToXColor(tv.MainColor));
            XPen penMain = new XPen(ToXColor(tv.MainColor), System.Math.Max(0.2, tv.ScaledLineWidth * sx));
            XPen penDiv = new XPen(ToXColor(tv.MainColor), System.Math.Max(0.15, tv.ScaledLineWidth * 0.6 * sx));
            string num = tv.NumberText;
            string code = tv.CodeText;
            double fNum = System.Math.Max(0.1, lay.NumberFs * sy);
            double fCode = System.Math.Max(0.1, lay.CodeFs * sy);
            XFont fNumF = string.IsNullOrEmpty(num) ? null : PickXFont(num, fNum, tv.FontBold, tv.FontFamily);
            XFont fCodeF = string.IsNullOrEmpty(code) ? null : PickXFont(code, fCode, tv.FontBold, tv.FontFamily);
            gfx.Save();
            gfx.TranslateTransform(center.X, center.Y);
            gfx.RotateTransform(-tv.RotationDeg);
            // Fill is drawn before the outline, and only when the fill colour has some alpha.
            XRect ell = new XRect(-halfW, -halfH, halfW * 2, halfH * 2);
            if (tv.FillColor.A > 0)
                gfx.DrawEllipse(new XSolidBrush(ToXColor(tv.FillColor)), ell);
            gfx.DrawEllipse(penMain, ell);
            // The divider spans the full ellipse width at DividerY, so its ends extend to the
            // ellipse's bounding box.
            gfx.DrawLine(
                penDiv,
                new XPoint(-halfW, lay.DividerY * sy),
                new XPoint(halfW, lay.DividerY * sy));
            if (fNumF != null)
            {
                gfx.DrawString(
                    num,
                    fNumF,
                    br,
                    new XPoint(0, lay.NumberBaseline * sy),
                    XStringFormats.BaseLineCenter);
            }
            if (fCodeF != null)
            {
                gfx.DrawString(
                    code,
                    fCodeF,
                    br,
                    new XPoint(0, lay.CodeBaseline * sy),
                    XStringFormats.BaseLineCenter);
            }
            gfx.Restore();
        }

        private static void DrawLineVec(XGraphics gfx, LineVisual lv, double sx, double sy)
        {
            XSolidBrush xfill = new XSolidBrush(ToXColor(lv.MainColor));
            // The stroke width is scaled by sx with no floor, unlike the other visuals.
            XPen stroke = new XPen(ToXColor(lv.MainColor), lv.LineWidth * sx);
            System.Collections.Generic.List<Point> fullPts = lv.GetPathPoints();
            // The second-to-last path point gives the direction the end cap points in toward P2,
            // so the path needs at least two points.
            Point tip = fullPts[fullPts.Count - 2];
            System.Collections.Generic.List<Point> drawList = new System.Collections.Generic.List<Point>(fullPts);
            bool endArrow = BaseVisual.IsArrowCap(lv.EffectiveEndStyle);
            bool startArrow = BaseVisual.IsArrowCap(lv.EffectiveStartStyle);
            // Caps that truncate the shaft move the first or last drawn point back to the arrow
            // base, so the shaft does not poke through the head.
            if (BaseVisual.TruncatesShaft(lv.EffectiveEndStyle))
                drawList[drawList.Count - 1] = BaseVisual.ArrowBasePoint(tip, lv.P2, lv.ArrowSize, lv.ArrowRatio);
            if (BaseVisual.TruncatesShaft(lv.EffectiveStartStyle))
                drawList[0] = BaseVisual.ArrowBasePoint(fullPts[1], lv.P1, lv.ArrowSize, lv.ArrowRatio);
            // For the 云线 stroke kind the cloud arcs are built from the untruncated path, so
            // drawList and its shortened ends are not used.
            if (lv.StrokeKind == "云线")
            {
                stroke.LineJoin = XLineJoin.Round;
                stroke.LineCap = XLineCap.Round;
                DrawCloudArcs(
                    gfx,
                    stroke,
                    CloudXArcs(fullPts, false, BaseVisual.CloudBump(lv.LineWidth), sx, sy));
            }
            else 
            {
                for (int i = 1; i < drawList.Count; i++)
                    gfx.DrawLine(
                        stroke,
                        ToXPoint(drawList[i - 1], sx, sy),
                        ToXPoint(drawList[i], sx, sy));
            }
            // 开式箭头 is tested before the general arrow check, so it is drawn with the stroke pen
            // whatever IsArrowCap returns for it.
            if (lv.EffectiveEndStyle == "开式箭头")
                DrawVecArrowOpen(gfx, stroke, tip, lv.P2, lv.ArrowSize, lv.ArrowRatio, sx, sy);
            else if (endArrow)
            {
                if (lv.EffectiveEndStyle == "空心箭头")
                    DrawVecArrowHollow(gfx, stroke, tip, lv.P2, lv.ArrowSize, lv.ArrowRatio, sx, sy);
                else
                    DrawVecArrow(gfx, xfill, tip, lv.P2, lv.ArrowSize, lv.ArrowRatio, sx, sy);
            }
            else if (lv.EffectiveEndStyle == "实心圆点")
            {
                // The 实心圆点 cap is a filled circle of diameter ArrowSize centred on the endpoint
                // itself.
                double r = lv.ArrowSize / 2;
                gfx.DrawEllipse(
                    null,
                    xfill,
                    new XRect((lv.P2.X - r) * sx, (lv.P2.Y - r) * sy, r * 2 * sx, r * 2 * sy));
            }
            // The start cap mirrors the end cap, taking its direction from the second path point
            // toward P1.
            if (lv.EffectiveStartStyle == "开式箭头")
                DrawVecArrowOpen(gfx, stroke, fullPts[1], lv.P1, lv.ArrowSize, lv.ArrowRatio, sx, sy);
            else if (startArrow)
            {
                if (lv.EffectiveStartStyle == "空心箭头")
                    DrawVecArrowHollow(gfx, stroke, fullPts[1], lv.P1, lv.ArrowSize, lv.ArrowRatio, sx, sy);
                else
                    DrawVecArrow(gfx, xfill, fullPts[1], lv.P1, lv.ArrowSize, lv.ArrowRatio, sx, sy);
            }
            else if (lv.EffectiveStartStyle == "实心圆点")
            {
                double r = lv.ArrowSize / 2;
                gfx.DrawEllipse(
                    null,
                    xfill,
                    new XRect((lv.P1.X - r) * sx, (lv.P1.Y - r) * sy, r * 2 * sx, r * 2 * sy));
            }
        }

        private static void DrawShapeVec(XGraphics gfx, ShapeVisual sv, double sx, double sy)
        {
            // One pen outlines every shape kind; the fill brush exists only when the fill colour
            // has some alpha.
            XPen fillStroke = new XPen(ToXColor(sv.MainColor), sv.LineWidth * sx);
            bool hasFill;
            XBrush fill;
            System.Collections.Generic.List<Point> outline;
            Color km = sv.FillColor;
            hasFill = km.A > 0;
            fill = hasFill
                ? (XBrush)new XSolidBrush(ToXColor(sv.FillColor))
                : null;
            // Cloud outlines are first turned into points: Circle uses P1 as centre and |P2 − P1|
            // as radius, Ellipse uses the box from P1 and P2, and any other type is a rectangle.
            if (sv.StrokeKind == "云线")
            {
                System.Collections.Generic.List<BaseVisual.CloudBubble> louted;
                if (sv.ShapeType == "Circle")
                {
                    Vector r = sv.P2 - sv.P1;
                    double rad = r.Length;
                    outline = BaseVisual.EllipseOutlinePoints(sv.P1, rad, rad);
                }
                else if (sv.ShapeType == "Ellipse")
                {
                    Rect box = new Rect(sv.P1, sv.P2);
                    outline = BaseVisual.EllipseOutlinePoints(
                        new Point(box.X + box.Width / 2, box.Y + box.Height / 2),
                        box.Width / 2, box.Height / 2);
                }
                else
                {
                    outline = BaseVisual.RectOutlinePoints(new Rect(sv.P1, sv.P2));
                }
                fillStroke.LineJoin = XLineJoin.Round;
                fillStroke.LineCap = XLineCap.Round;
                // The outline is treated as closed; the fill polygon is chained from the same arcs
                // and drawn before them so the bumps stay on top.
                louted = BaseVisual.CloudArcs(outline, true, BaseVisual.CloudBump(sv.LineWidth));
                if (hasFill)
                    gfx.DrawPolygon(
                        fill,
                        CloudXChain(louted, sx, sy),
                        XFillMode.Winding);
                DrawCloudArcs(
                    gfx,
                    fillStroke,
                    ToXArcs(louted, sx, sy));
                return;
            }
            if (sv.ShapeType == "Circle")
            {
                // A circle centred on P1 passing through P2: P1 (10,10) and P2 (13,14) give radius
                // 5 and a 10×10 box at (5,5) before scaling.
                Vector r = sv.P2 - sv.P1;
                double cr = r.Length;
                XRect circ = new XRect(
                    (sv.P1.X - cr) * sx,
                    (sv.P1.Y - cr) * sy,
                    cr * 2d * sx,
                    cr * 2d * sy);
                if (hasFill)
                    gfx.DrawEllipse(fillStroke, fill, circ);
                else
                    gfx.DrawEllipse(fillStroke, circ);
                return;
            }
            if (sv.ShapeType == "Ellipse")
            {
                // Rect(P1, P2) normalises the corners, so the ellipse and rectangle work whichever
                // corner each point is.
                Rect box = new Rect(sv.P1, sv.P2);
                Point c = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
                XRect ell = new XRect(
                    (c.X - box.Width / 2) * sx,
                    (c.Y - box.Height / 2) * sy,
                    box.Width * sx,
                    box.Height * sy);
                if (hasFill)
                    gfx.DrawEllipse(fillStroke, fill, ell);
                else
                    gfx.DrawEllipse(fillStroke, ell);
                return;
            }
            Rect norm = new Rect(sv.P1, sv.P2);
            XRect rr = new XRect(norm.X * sx, norm.Y * sy, norm.Width * sx, norm.Height * sy);
            if (hasFill)
                gfx.DrawRectangle(fillStroke, fill, rr);
            else
                gfx.DrawRectangle(fillStroke, rr);
        }

        private static void DrawHighlightVec(
            XGraphics gfx, HighlightVisual hl, double sx, double sy)
        {
            // With no fill colour the bands use white at alpha 1 of 255, so they are still drawn
            // but almost invisible.
            XBrush fill = hl.FillColor.A > 0
                ? (XBrush)new XSolidBrush(ToXColor(hl.FillColor))
                : (XBrush)new XSolidBrush(XColor.FromArgb(1, 0xFF, 0xFF, 0xFF));
            // Each band is a separate unoutlined rectangle, scaled independently on each axis.
            foreach (Rect band in hl.GetBands())
            {
                XRect r = new XRect(
                    band.X * sx, band.Y * sy,
                    band.Width * sx, band.Height * sy);
                gfx.DrawRectangle(null, fill, r);
            }
        }

        #endregion
    }
}
