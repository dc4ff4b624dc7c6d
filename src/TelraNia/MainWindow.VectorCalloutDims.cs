/*
 * Renders smart callouts, angle dimensions and linear dimensions as vector drawing on a PdfSharp
 * XGraphics, multiplying each visual's scene coordinates by the sx and sy factors. DrawSmartVec
 * picks a body shape from substrings of the shape type, draws any leader tail and end cap, then
 * draws the text either through a Markdown page layout or as one measured string. DrawAngleDimVec
 * and DrawDimVec each fill a per-call state struct and pass it by ref to shared helpers that map
 * points and draw end caps. They trim their arc or line so the caps sit on it. Linear dimension
 * text is built into runs by BuildDimPdfText and then drawn run by run by DrawDimPdfText.
 */
using Markdig;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        private static void DrawSmartVec(PdfSharp.Drawing.XGraphics gfx, SmartAnnotationVisual sav, double sx, double sy)
        {
            Color mainCol = sav.MainColor;
            Color fillCol = sav.FillColor;
            Color textCol = sav.TextColor;
            XPen pen = new XPen(ToXColor(mainCol), sav.LineWidth * sx);
            // When the fill colour is fully transparent, the tail falls back to the main colour so
            // it stays visible. Otherwise it takes the fill colour.
            XPen tailPen = fillCol.A == 0 ? new XPen(ToXColor(mainCol), sav.TailWidth * sx) : new XPen(ToXColor(fillCol), sav.TailWidth * sx);
            XSolidBrush brush = new XSolidBrush(ToXColor(mainCol));
            // fillBrush stays null for a transparent fill, so every use of it below is guarded by
            // a fillCol.A > 0 test.
            XBrush fillBrush = fillCol.A > 0 ? new XSolidBrush(ToXColor(fillCol)) : null;
            XSolidBrush textBrush = new XSolidBrush(ToXColor(textCol));

            Size sz = sav.GetGeomSize();
            // The geometry size is treated as half-extents: the rect built below spans 2*hw by
            // 2*hh around the centre.
            double hw = sz.Width * sx, hh = sz.Height * sy;
            XPoint c = ToXPoint(sav.Center, sx, sy);
            bool circle = sav.ShapeType.Contains(CalloutBoxCircle);
            bool water = sav.ShapeType.Contains("水滴");
            // 横线文本 also contains 线, so the 横线 exclusion keeps the horizontal-line shape out of the
            // plain line flag. It is caught only by hLine instead.
            bool line = sav.ShapeType.Contains("线") && !sav.ShapeType.Contains("横线");
            bool hLine = sav.ShapeType == "横线文本";
            bool txt = sav.ShapeType.StartsWith("文本");
            bool txtCapsule = txt && sav.ShapeType.Contains("长圆");
            bool txtHex = txt && sav.ShapeType.Contains("三角形");
            // A tip is drawn only for a non-zero offset on a free-standing (no ParentNode)
            // non-text shape. Text shapes never get a leader here.
            bool hasTip = (sav.TipOffset.X != 0 || sav.TipOffset.Y != 0) && sav.ParentNode == null && !txt;
            Point tipAbs = sav.GetAbsoluteTip();

            var rect = new XRect(c.X - hw, c.Y - hh, hw * 2, hh * 2);

            if (water)
            {
                // 水滴文本：填充 + 边框
                XBrush fbw = sav.TextBgColor.A > 0 ? new XSolidBrush(ToXColor(sav.TextBgColor)) : new XSolidBrush(XColor.FromArgb(1, XColors.White));
                if (hasTip)
                {
                    double tl = new Vector(sav.TipOffset.X, sav.TipOffset.Y).Length, cr = sz.Width;
                    // The wedge is skipped when the tip lies within sz.Width of the centre, since
                    // it would be hidden inside the body.
                    if (tl > cr)
                    {
                        double ta = Math.Atan2(sav.TipOffset.Y, sav.TipOffset.X);
                        // For a circle, acos(r/d) gives the tangent points from the tip. With
                        // radius 20 and tip distance 40, that is acos(0.5) = 60° on each side of
                        // the tip direction. Other shapes use a fixed 0.8 rad spread.
                        double tinv = circle ? Math.Acos(cr / tl) : 0.8;
                        double tbR = circle ? cr : Math.Min(sz.Width, sz.Height) * 0.8;
                        Point el = new Point(sav.Center.X + tbR * Math.Cos(ta + tinv), sav.Center.Y + tbR * Math.Sin(ta + tinv));
                        Point er = new Point(sav.Center.X + tbR * Math.Cos(ta - tinv), sav.Center.Y + tbR * Math.Sin(ta - tinv));
                        // The filled triangle and its two edges are drawn before the body. The
                        // ellipse or rectangle drawn next then covers the wedge's inner end.
                        if (fillCol.A > 0) gfx.DrawPolygon(fillBrush, new XPoint[] { ToXPoint(el, sx, sy), ToXPoint(tipAbs, sx, sy), ToXPoint(er, sx, sy) }, XFillMode.Winding);
                        gfx.DrawLine(pen, ToXPoint(el, sx, sy), ToXPoint(tipAbs, sx, sy));
                        gfx.DrawLine(pen, ToXPoint(er, sx, sy), ToXPoint(tipAbs, sx, sy));
                    }
                }
                if (circle) gfx.DrawEllipse(pen, fbw, rect);
                else gfx.DrawRectangle(pen, fbw, rect);
            }
            else if (line || hLine)
            {
                // The leader tail and its end cap are drawn only when there is a tip and the fill
                // colour is not transparent.
                if (hasTip && fillCol.A > 0)
                {
                    // 搭接尾注：截断型端头时线体止于箭头基点，其余端型画到尖端。
                    var trail = sav.GetLeaderPath();
                    // Reading the second-to-last point assumes the leader path has at least two
                    // points. That point is the direction reference for the arrow.
                    Point prev = trail[trail.Count - 2];
                    // For a shaft-truncating end style, the last segment stops at the arrow base,
                    // so the stroke does not poke through the arrow point. Other styles run to the
                    // tip itself.
                    Point trimTip = BaseVisual.TruncatesShaft(sav.EndStyle)
                        ? BaseVisual.ArrowBasePoint(prev, trail[trail.Count - 1], sav.EndSize, sav.ArrowRatio)
                        : trail[trail.Count - 1];
                    for (int a = 1; a < trail.Count; a++)
                        gfx.DrawLine(tailPen, ToXPoint(trail[a - 1], sx, sy), ToXPoint(a == trail.Count - 1 ? trimTip : trail[a], sx, sy));
                    Point arrTan = prev;
                    XBrush arrFill = fillCol.A > 0 ? fillBrush : brush;
                    if (sav.EndStyle == "实心圆点")
                    {
                        // The 实心圆点 cap is a filled circle of diameter EndSize centred on the tip.
                        // Its position and size are scaled separately by sx and sy.
                        double cr = sav.EndSize / 2;
                        var rr = new XRect((tipAbs.X - cr) * sx, (tipAbs.Y - cr) * sy, cr * 2 * sx, cr * 2 * sy);
                        gfx.DrawEllipse(null, arrFill, rr);
                    }
                    else if (sav.EndStyle == "实心箭头") DrawVecArrow(gfx, arrFill, arrTan, tipAbs, sav.EndSize, sav.ArrowRatio, sx, sy);
                    else if (sav.EndStyle == "空心箭头") DrawVecArrowHollow(gfx, tailPen, arrTan, tipAbs, sav.EndSize, sav.ArrowRatio, sx, sy);
                    else if (sav.EndStyle == "开式箭头") DrawVecArrowOpen(gfx, tailPen, arrTan, tipAbs, sav.EndSize, sav.ArrowRatio, sx, sy);
                }
                if (hLine)
                {
                    sav.GetHLineDrawEndpoints(out Point hA, out Point hB);
                    gfx.DrawLine(pen, ToXPoint(hA, sx, sy), ToXPoint(hB, sx, sy));
                    // 吸附线延长 / 双尾注搭接线
                    Point[] jt = sav.GetHLineSnapJoint();
                    // The snap joint is optional. When present, it is drawn as a polyline with the
                    // body pen.
                    if (jt != null) for (int a = 1; a < jt.Length; a++) gfx.DrawLine(pen, ToXPoint(jt[a - 1], sx, sy), ToXPoint(jt[a], sx, sy));
                }
                else
                {
                    // The body gets a background fill only when the text background colour has
                    // alpha. Otherwise only its outline is stroked.
                    XBrush tBrHv = sav.TextBgColor.A > 0 ? new XSolidBrush(ToXColor(sav.TextBgColor)) : null;
                    if (circle) { if (tBrHv != null) gfx.DrawEllipse(pen, tBrHv, rect); else gfx.DrawEllipse(pen, rect); }
                    else { if (tBrHv != null) gfx.DrawRectangle(pen, tBrHv, rect); else gfx.DrawRectangle(pen, rect); }
                }
            }
            else
            {
                // The border is drawn only when both the colour alpha and the width are positive.
                // The width is raised to at least 1 before scaling.
                XPen tp = (sav.TextBorderColor.A > 0 && sav.TextBorderWidth > 0) ? new XPen(ToXColor(sav.TextBorderColor), Math.Max(1, sav.TextBorderWidth) * sx) : null;
                XBrush bBr = sav.TextBgColor.A > 0 ? new XSolidBrush(ToXColor(sav.TextBgColor)) : null;
                // Only 文本 shapes rotate their box. Directions within 0.01 are treated as unrotated
                // to avoid a needless transform.
                if (txt && Math.Abs(sav.TextDirection) > 0.01)
                {
                    gfx.Save();
                    gfx.TranslateTransform(c.X, c.Y);
                    // The graphics origin is moved to the centre before rotating by the negated
                    // direction. The box is then drawn centred on the origin, and Restore undoes
                    // both transforms.
                    gfx.RotateTransform(-sav.TextDirection);
                    XRect rr = new XRect(-hw, -hh, hw * 2, hh * 2);
                    DrawPlainBox(gfx, tp, bBr, rr, circle, txtCapsule, txtHex);
                    gfx.Restore();
                }
                else
                {
                    DrawPlainBox(gfx, tp, bBr, rect, circle, txtCapsule, txtHex);
                }
            }

            if (!string.IsNullOrEmpty(sav.TextContent))
            {
                // 文本段落的文字按形状内缩偏移
                double tY = txt ? sav.GetTriangleInset(sz.Width, sz.Height) * sy : 0.0;
                // 带排版布局的批注：交由渲染器直接绘入 PDF（任意角度）
                Licensing.PageLayout texImg = sav.GetMarkdownLayout();
                // When a Markdown layout exists, it replaces the plain string entirely. The early
                // return skips the DrawString path below.
                if (texImg != null)
                {
                    // The layout is centred on the shape by offsetting half its scaled width and
                    // height, plus the text inset.
                    double imgDX = -texImg.Width * sx / 2, imgDY = tY - texImg.Height * sy / 2;
                    // Unlike the box, the layout rotates for any shape type whose TextDirection is
                    // non-zero.
                    if (Math.Abs(sav.TextDirection) > 0.01)
                    {
                        gfx.Save();
                        gfx.TranslateTransform(c.X, c.Y);
                        gfx.RotateTransform(-sav.TextDirection);
                        Licensing.MarkdownRenderer.RenderToPdf(gfx, texImg, imgDX, imgDY, sx, sy, ToXColor(textCol), sav.FontFamily, -1e9, 1e9);
                        gfx.Restore();
                    }
                    else Licensing.MarkdownRenderer.RenderToPdf(gfx, texImg, c.X + imgDX, c.Y + imgDY, sx, sy, ToXColor(textCol), sav.FontFamily, -1e9, 1e9);
                    return;
                }
                // The font size is floored at 0.1 so a zero or negative scaled size still yields a
                // usable font.
                double fs = Math.Max(0.1, sav.FontSize * sy);
                 var f = PickXFont(sav.TextContent, fs, sav.FontBold, sav.FontFamily);
                 XSize ts = gfx.MeasureString(sav.TextContent, f);
                 if (Math.Abs(sav.TextDirection) > 0.01)
                {
                    gfx.Save();
                    gfx.TranslateTransform(c.X, c.Y);
                    gfx.RotateTransform(-sav.TextDirection);
                    // Inside the rotated frame, the text rect is centred on the origin and moved
                    // down by the inset tY.
                    gfx.DrawString(sav.TextContent, f, textBrush, new XRect(-ts.Width / 2, -ts.Height / 2 + tY, ts.Width, ts.Height), XStringFormats.Center);
                    gfx.Restore();
                }
                else
                {
                    gfx.DrawString(sav.TextContent, f, textBrush, new XRect(c.X - ts.Width / 2, c.Y + tY - ts.Height / 2, ts.Width, ts.Height), XStringFormats.Center);
                }
            }
        }

        // 角度标注的 PDF 矢量绘制：同心圆弧 + 量长延伸线 + 端头 + 开口挖空 + 居中文字。
        // 箭头角度收紧弧段并把箭头盖压其上而非留缝
        private static void DrawAngleDimVec(PdfSharp.Drawing.XGraphics gfx, AngleDimensionVisual av, double sx, double sy)
        {
            // The state struct carries the visual, graphics, scales, radius, pens and arrow angle
            // to the helpers by ref. The scales must be set before AnglePointAt is called.
            AngleDimDrawState state = default;
            state.Visual = av;
            state.Graphics = gfx;
            state.ScaleX = sx;
            state.ScaleY = sy;
            // CalcArc yields the start angle, signed sweep and radius. When it fails, nothing at
            // all is drawn.
            if (!AngleDimensionVisual.CalcArc(av.RayStart, av.Vertex, av.RayEnd, av.ArcPoint, out double startDeg, out double sweep, out state.Radius))
                return;
            // A zero sweep also draws nothing, so the rest of the method can rely on a non-zero
            // sweep sign.
            if (Math.Abs(sweep) <= 1e-6) return;
            double len1 = (av.RayStart - av.Vertex).Length, len2 = (av.RayEnd - av.Vertex).Length;
            Color mainCol = av.MainColor;
            // An extension line colour with alpha 0 falls back to the main colour.
            Color extCol = av.ExtLineColor.A == 0 ? mainCol : av.ExtLineColor;
            state.DimensionPen = new XPen(ToXColor(mainCol), av.LineWidth * sx);
            var tailPen = new XPen(ToXColor(extCol), av.TailWidth * sx);
            state.DimensionBrush = new XSolidBrush(ToXColor(mainCol));
            var textBrush = new XSolidBrush(ToXColor(av.TextColor));
            // 量长延伸线
            gfx.DrawLine(tailPen, ToXPoint(av.Vertex, sx, sy), ToXPoint(AnglePointAt(startDeg, av.ExtLen(len1, state.Radius), ref state), sx, sy));
            // Each extension line starts at the vertex and runs along its ray, to a length that
            // ExtLen derives from that ray's length and the arc radius.
            gfx.DrawLine(tailPen, ToXPoint(av.Vertex, sx, sy), ToXPoint(AnglePointAt(startDeg + sweep, av.ExtLen(len2, state.Radius), ref state), sx, sy));
            // 文字（位于弧外，沿角平分线）
            double tcx = 0, tcy = 0;
            Rect textRect = Rect.Empty;
            XFont tfVec = null; XSize tsVec = default;
            if (!string.IsNullOrEmpty(av.TextContent))
            {
                double fsp = Math.Max(0.1, av.FontSize * sy);
                tfVec = PickXFont(av.TextContent, fsp, av.FontBold, av.FontFamily);
                tsVec = gfx.MeasureString(av.TextContent, tfVec);
                // The text size is converted back to scene units because textRect is in scene
                // coordinates, where ArcRuns can use it.
                double sceneW = tsVec.Width / sx, sceneH = tsVec.Height / sy;
                // The text centre sits on the bisector, half its height beyond radius +
                // TextDistance, so its near edge lies TextDistance outside the arc.
                Point tp = AnglePointAt(startDeg + sweep / 2, state.Radius + av.TextDistance + sceneH / 2, ref state);
                tcx = tp.X * sx; tcy = tp.Y * sy;
                // The scene text rect gets 2 units of padding on each side horizontally but none
                // vertically.
                textRect = new Rect(tp.X - sceneW / 2 - 2, tp.Y - sceneH / 2, sceneW + 4, sceneH);
            }
            // 闭合箭头：角度那一条按等角距扩宽 (arrowDeg) 收紧弧段并盖压其上
            double aLen = av.ArrowSize * av.ArrowRatio;
            // arrowDeg is stored in the state for the cap helpers. It also drives the arc trimming
            // below.
            state.arrowDeg = AngleDimensionVisual.ArrowAngularDeg(aLen, state.Radius, Math.Abs(sweep));
            // sgn turns the unsigned trims into offsets toward the arc interior. With a sweep of
            // -60°, the start trim moves to lower angles and the end trim to higher ones.
            double sgn = Math.Sign(sweep);
            string sStyle = av.StartStyle, eStyle = av.EndStyle;
            // 描边端型：弧段按端头尖点内缩量（换算为角度）相应收紧
            double arrLen = state.Radius * state.arrowDeg * Math.PI / 180, halfW = av.ArrowSize / 2;
            // The linear apex inset becomes degrees through inset / radius * 180/π. An inset of 2
            // at radius 100 gives about 1.146°. Radii of 0.25 or less skip it.
            double apexInsetAng = (BaseVisual.CapIsStroked(sStyle) || BaseVisual.CapIsStroked(eStyle))
                ? (state.Radius > 0.25 ? BaseVisual.CapApexInset(av.LineWidth, halfW, arrLen) / state.Radius * 180 / Math.PI : 0)
                : 0;
            // The stroked-cap trim is capped at 90% of the arrow's angular length, so it never
            // exceeds the cap itself.
            double st0 = BaseVisual.CapIsStroked(sStyle) ? Math.Min(apexInsetAng, state.arrowDeg * 0.9) : 0;   // 起点前向量（角度）
            double en0 = BaseVisual.CapIsStroked(eStyle) ? Math.Min(apexInsetAng, state.arrowDeg * 0.9) : 0;   // 终点前向回缩
            // A truncating cap trims the arc by the whole arrow angle. Other styles trim only by
            // the stroked inset, which is 0 for unstroked ends.
            double brstart = BaseVisual.TruncatesShaft(sStyle) ? state.arrowDeg : st0;   // 施头侧弧起切深
            double brend = BaseVisual.TruncatesShaft(eStyle) ? state.arrowDeg : en0;
            // ArcRuns receives the trims and the text rect and yields angle pairs. Each pair is
            // drawn as its own polyline.
            foreach (double[] run in AngleDimensionVisual.ArcRuns(av.Vertex, startDeg, sweep, state.Radius, brstart, brend, textRect, Math.Max(2, av.LineWidth)))
            {
                double a = run[0], b = run[1];
                if (Math.Abs(b - a) <= 1e-9) continue;
                // Each run is split into roughly one segment per 4°, with at least 2 segments. A
                // 90° run gives ceil(22.5) = 23 segments, and a 5° run gives 2.
                int segs = Math.Max(2, (int)Math.Ceiling(Math.Abs(b - a) / 4));
                var polyPt = new XPoint[segs + 1];
                for (int i = 0; i <= segs; i++)
                    polyPt[i] = ToXPoint(AnglePointAt(a + (b - a) * i / segs, state.Radius, ref state), sx, sy);
                gfx.DrawLines(state.DimensionPen, polyPt);
            }
            // 端头盖压在弧线上
            DrawAngleCap(sStyle, startDeg + sgn * st0, startDeg + sgn * state.arrowDeg, ref state);
            DrawAngleCap(eStyle, startDeg + sweep - sgn * en0, startDeg + sweep - sgn * state.arrowDeg, ref state);
            // 文字背景/边框 + 居中文字
            if (tfVec != null)
            {
                // A background or border box is drawn only if one of its colours has alpha. The
                // border also needs a positive width.
                if (av.TextBgColor.A > 0 || av.TextBorderColor.A > 0)
                {
                    var collVec = av.TextBorderColor.A > 0 && av.TextBorderWidth > 0 ? new XPen(ToXColor(av.TextBorderColor), av.TextBorderWidth * sx) : null;
                    var brVec = av.TextBgColor.A > 0 ? new XSolidBrush(ToXColor(av.TextBgColor)) : null;
                    var rr = new XRect(textRect.X * sx, textRect.Y * sy, textRect.Width * sx, textRect.Height * sy);
                    if (brVec != null) gfx.DrawRectangle(collVec, brVec, rr);
                    else if (collVec != null) gfx.DrawRectangle(collVec, rr);
                }
                // The string is centred on the page-space point found earlier on the bisector.
                gfx.DrawString(av.TextContent, tfVec, textBrush, new XRect(tcx - tsVec.Width / 2, tcy - tsVec.Height / 2, tsVec.Width, tsVec.Height), XStringFormats.Center);
            }
        }

        // 直线型尺寸标注的 PDF 矢量绘制
        private static void DrawDimVec(PdfSharp.Drawing.XGraphics gfx, DimensionVisual dv, double sx, double sy)
        {
            // The state carries the graphics, scales, local-to-scene matrix, dimension line Y and
            // arrow size to the shared helpers.
            DimDrawState state = default;
            state.Graphics = gfx;
            state.ScaleX = sx;
            state.ScaleY = sy;
            Vector dl = dv.P2 - dv.P1;
            // Points less than one scene unit apart produce no drawing.
            if (dl.Length < 1) return;
            Color mainCol = dv.MainColor;
            Color extCol = dv.ExtLineColor.A == 0 ? mainCol : dv.ExtLineColor;
            Color textCol = dv.TextColor;
            state.DimensionPen = new XPen(ToXColor(mainCol), dv.LineWidth * sx);
            var tailPen = new XPen(ToXColor(extCol), dv.TailWidth * sx);
            state.DimensionBrush = new XSolidBrush(ToXColor(mainCol));
            var textBrush = new XSolidBrush(ToXColor(textCol));

            // 标注方向（aligned / vert / horiz），与视图一致
            string dim;
            Rect segBb = new Rect(dv.P1, dv.P2); segBb.Union(dv.P1); segBb.Union(dv.P2);
            // A height point inside the P1–P2 bounding box gives an aligned dimension. Otherwise
            // the larger offset from the midpoint decides. For P1 (0,0), P2 (100,50) and HeightPt
            // (50,120), the midpoint is (50,25), the vertical offset 95 beats 0, and the result is
            // "horiz".
            if (segBb.Contains(dv.HeightPt)) dim = "aligned";
            else
            {
                double mx = (dv.P1.X + dv.P2.X) / 2, my = (dv.P1.Y + dv.P2.Y) / 2;
                dim = Math.Abs(dv.HeightPt.Y - my) > Math.Abs(dv.HeightPt.X - mx) ? "horiz" : "vert";
            }
            Point anchor, far; double rot;
            // Aligned and horizontal frames anchor at the left point. The vertical frame anchors
            // at the point with the larger Y and rotates -90°, so its local +X runs toward smaller
            // Y.
            if (dim == "aligned") { anchor = dv.P1.X <= dv.P2.X ? dv.P1 : dv.P2; far = dv.P1.X <= dv.P2.X ? dv.P2 : dv.P1; rot = Math.Atan2(far.Y - anchor.Y, far.X - anchor.X) * 180 / Math.PI; }
            else if (dim == "horiz") { anchor = dv.P1.X <= dv.P2.X ? dv.P1 : dv.P2; far = dv.P1.X <= dv.P2.X ? dv.P2 : dv.P1; rot = 0; }
            else { anchor = dv.P1.Y >= dv.P2.Y ? dv.P1 : dv.P2; far = dv.P1.Y >= dv.P2.Y ? dv.P2 : dv.P1; rot = -90; }

            // The matrix rotates and then translates, mapping local points into the scene. Its
            // inverse puts the anchor at the origin, with the measured direction along +X.
            state.toScene = Matrix.Identity; state.toScene.Rotate(rot); state.toScene.Translate(anchor.X, anchor.Y);
            Matrix inv = state.toScene; inv.Invert();
            Point lp1 = inv.Transform(dv.P1), lp2 = inv.Transform(dv.P2), lhh = inv.Transform(dv.HeightPt);
            // Because the anchor maps to local X 0, span is the far point's local X. DimensionY is
            // the height point's perpendicular offset.
            double span = Math.Max(lp1.X, lp2.X); state.DimensionY = lhh.Y;
            // The extension lines overshoot the dimension line by Overshoot, on the same side as
            // the height point.
            double extY = state.DimensionY + (state.DimensionY >= 0 ? 1 : -1) * dv.Overshoot;
            // Spans under 2.5 arrow lengths flip the caps outward. With ArrowSize 10 and
            // ArrowRatio 1, the threshold is 25, so a span of 20 flips.
            bool neg = span < 2.5 * dv.ArrowSize * dv.ArrowRatio;
            state.ArrowLength = dv.ArrowSize * dv.ArrowRatio; state.ArrowWidth = dv.ArrowSize;

            gfx.DrawLine(tailPen, ToXPoint(TransformScenePoint(lp1.X, lp1.Y, ref state), sx, sy), ToXPoint(TransformScenePoint(lp1.X, extY, ref state), sx, sy));
            gfx.DrawLine(tailPen, ToXPoint(TransformScenePoint(lp2.X, lp2.Y, ref state), sx, sy), ToXPoint(TransformScenePoint(lp2.X, extY, ref state), sx, sy));

            double mars = span / 2 + dv.TextShift;

            // 尺寸线与两端端头；跨度过短时端头翻到外侧
            bool p1Left = lp1.X <= lp2.X;
            // Start and end styles are swapped when P1 lies to the right of P2 in the local frame,
            // so each style stays with its own point.
            string leftStyle = p1Left ? dv.StartStyle : dv.EndStyle;
            string rightStyle = p1Left ? dv.EndStyle : dv.StartStyle;
            bool leftTrunc = BaseVisual.TruncatesShaft(leftStyle);
            bool rightTrunc = BaseVisual.TruncatesShaft(rightStyle);
            double leftInset = BaseVisual.CapIsStroked(leftStyle) ? BaseVisual.CapApexInset(dv.LineWidth, state.ArrowWidth / 2, state.ArrowLength) : 0;
            double rightInset = BaseVisual.CapIsStroked(rightStyle) ? BaseVisual.CapApexInset(dv.LineWidth, state.ArrowWidth / 2, state.ArrowLength) : 0;
            double leftDir = neg ? -1 : 1;
            double rightDir = neg ? 1 : -1;
            // When the caps point inward, the inner line is shortened by the arrow length
            // (truncating) or by the stroked inset. When they are flipped, the inner line keeps
            // its full length.
            double leftCut = leftTrunc ? state.ArrowLength : neg ? 0 : leftInset;
            double rightCut = rightTrunc ? state.ArrowLength : neg ? 0 : rightInset;
            // In the flipped case, the line extends outside both ends. A truncating cap adds two
            // arrow lengths, so with span 20 and arrow length 10 the outer pieces run from -20 to
            // -10 and from 30 to 40.
            double lineStart = neg ? (leftTrunc ? -2 * state.ArrowLength : -leftInset) : 0;
            double lineEnd = neg ? (rightTrunc ? span + 2 * state.ArrowLength : span + rightInset) : span;
            double gapStart = Math.Min(0, leftDir * leftCut);
            double innerStart = Math.Max(0, leftDir * leftCut);
            double innerEnd = Math.Min(span, span + rightDir * rightCut);
            double gapEnd = Math.Max(span, span + rightDir * rightCut);
            // The outer pieces are drawn only when the line reaches past the cap gap, which
            // happens in the flipped case.
            if (lineStart < gapStart)
                gfx.DrawLine(state.DimensionPen, ToXPoint(TransformScenePoint(lineStart, state.DimensionY, ref state), sx, sy), ToXPoint(TransformScenePoint(gapStart, state.DimensionY, ref state), sx, sy));
            gfx.DrawLine(state.DimensionPen, ToXPoint(TransformScenePoint(innerStart, state.DimensionY, ref state), sx, sy), ToXPoint(TransformScenePoint(innerEnd, state.DimensionY, ref state), sx, sy));
            if (lineEnd > gapEnd)
                gfx.DrawLine(state.DimensionPen, ToXPoint(TransformScenePoint(gapEnd, state.DimensionY, ref state), sx, sy), ToXPoint(TransformScenePoint(lineEnd, state.DimensionY, ref state), sx, sy));
            DrawDimensionCap(0, leftDir, leftStyle, leftInset, ref state);
            DrawDimensionCap(span, rightDir, rightStyle, rightInset, ref state);

            // 文字：位于尺寸线上方 TextDistance 处，随标注方向旋转
            if (!string.IsNullOrEmpty(dv.TextContent))
            {
                double dfs = Math.Max(0.1, dv.FontSize * sy);
                DimPdfText textL = BuildDimPdfText(gfx, dv.TextContent, dfs, dv.FontBold, dv.FontFamily);
                var ts1 = new XSize(textL.Width, textL.Height);
                // The text centre sits TextDistance plus half the text height on the negative
                // local Y side of the dimension line, offset along the line by TextShift from the
                // midpoint.
                double norm = state.DimensionY - dv.TextDistance - ts1.Height / 2;
                XPoint tpos = ToXPoint(TransformScenePoint(mars, norm, ref state), sx, sy);
                // The text rotates with the frame: -90° for vertical, the segment angle for
                // aligned, and no rotation for horizontal.
                double rotText = dim == "vert" ? -90
                    : dim == "aligned" ? Math.Atan2(far.Y - anchor.Y, far.X - anchor.X) * 180 / Math.PI : 0;
                if (Math.Abs(rotText) > 0.01)
                {
                    gfx.Save();
                    gfx.TranslateTransform(tpos.X, tpos.Y);
                    gfx.RotateTransform(rotText);
                    if (dv.TextBgColor.A > 0 || dv.TextBorderColor.A > 0)
                    {
                        var colls1 = dv.TextBorderColor.A > 0 && dv.TextBorderWidth > 0 ? new XPen(ToXColor(dv.TextBorderColor), dv.TextBorderWidth * sx) : null;
                        var brs1 = dv.TextBgColor.A > 0 ? new XSolidBrush(ToXColor(dv.TextBgColor)) : null;
                        // The background box is padded 2 units on each side horizontally around
                        // the text, which is centred on the moved origin.
                        if (brs1 != null) gfx.DrawRectangle(colls1, brs1, new XRect(-ts1.Width / 2 - 2, -ts1.Height / 2, ts1.Width + 4, ts1.Height));
                        else if (colls1 != null) gfx.DrawRectangle(colls1, new XRect(-ts1.Width / 2 - 2, -ts1.Height / 2, ts1.Width + 4, ts1.Height));
                    }
                    DrawDimPdfText(gfx, textL, textBrush, -ts1.Width / 2, -ts1.Height / 2, dv.FontBold, dv.FontFamily);
                    gfx.Restore();
                }
                else
                {
                    if (dv.TextBgColor.A > 0 || dv.TextBorderColor.A > 0)
                    {
                        var colls1 = dv.TextBorderColor.A > 0 && dv.TextBorderWidth > 0 ? new XPen(ToXColor(dv.TextBorderColor), dv.TextBorderWidth * sx) : null;
                        var brs1 = dv.TextBgColor.A > 0 ? new XSolidBrush(ToXColor(dv.TextBgColor)) : null;
                        if (brs1 != null) gfx.DrawRectangle(colls1, brs1, new XRect(tpos.X - ts1.Width / 2 - 2, tpos.Y - ts1.Height / 2, ts1.Width + 4, ts1.Height));
                        else if (colls1 != null) gfx.DrawRectangle(colls1, new XRect(tpos.X - ts1.Width / 2 - 2, tpos.Y - ts1.Height / 2, ts1.Width + 4, ts1.Height));
                    }
                    DrawDimPdfText(gfx, textL, (XBrush)textBrush, tpos.X - ts1.Width / 2, tpos.Y - ts1.Height / 2, dv.FontBold, dv.FontFamily);
                }
            }
        }

        // 多行 / 上下标文本（PDF）：构建可绘段列表与总尺寸（记录相对基线的 Y）。
        private static DimPdfText BuildDimPdfText(PdfSharp.Drawing.XGraphics gfx, string raw, double fs, bool bold, string family)
        {
            // The measurer holds the graphics, weight and family for the three measuring callbacks
            // Layout calls. Its size cache is created fresh on each call.
            var measurer = new DimTextMeasurer();
            measurer.gfx = gfx;
            measurer.bold = bold;
            measurer.family = family;
            var pt = new DimPdfText();
            // Empty input returns before layout, leaving the result's sizes at their defaults.
            if (string.IsNullOrEmpty(raw)) return pt;
            measurer.cache = new Dictionary<string, XSize>();
            double asc;
            foreach (var run in DimTextMarkup.Layout(DimTextMarkup.Parse(raw), fs,
                new Func<string, double, double>(measurer.MeasureTextWidth),
                new Func<string, double, double>(measurer.MeasureTextHeight),
                new Func<string, double, double>(measurer.MeasureTextAscent),
                out pt.Width, out pt.Height, out asc))
                pt.Runs.Add((run.Text, run.Size, run.X, run.Top + asc));
            return pt;
        }

        private static void DrawDimPdfText(PdfSharp.Drawing.XGraphics gfx, DimPdfText t, XBrush br, double left, double top, bool bold, string family)
        {
            // Each run gets its own font from its text and size, floored at 0.1. It is placed
            // top-left at its offset from the given corner.
            foreach (var run in t.Runs)
                gfx.DrawString(run.Item1, PickXFont(run.Item1, Math.Max(0.1, run.Item2), bold, family),
                    br, new XPoint(left + run.Item3, top + run.Item4), XStringFormats.TopLeft);
        }
    }
}
