/*
 * Draws comparison overlays for one page. MaskedFace tints a bitmap's shape with the side colour
 * on the canvas. ResolvePageObj walks an index path through nested PDFium form objects and returns
 * the target object together with its accumulated transform. GeometryBody uses that object and
 * transform to build, or fetch from a per-item, per-side cache, a WPF geometry via PathBodyOf. It
 * also copies the fill and stroke flags onto the CompareFace. PathBodyOf converts PDFium path
 * segments into figures, mapping each point from user space to rotated display space through
 * MapPointUserToDisplay.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Brushes = System.Windows.Media.Brushes;

namespace TelraNia
{
    public partial class MainWindow
    {
        private UIElement MaskedFace(CompareFace f, BitmapSource bmp)
        {
            // Without a scale the face cannot be placed, and callers receive null.
            if (!TryGetCompareScale(out double sx, out double sy)) return null;

            // The bitmap is used only as an opacity mask. Its alpha cuts the side-coloured fill
            // into the bitmap's shape, stretched over the whole box.
            var brush = new ImageBrush(bmp) { Stretch = Stretch.Fill };
            brush.Freeze();
            // Size is clamped to at least 1 unit, so a zero-width or zero-height box still yields
            // a visible element. Hit testing is off so the overlay never captures mouse input.
            var rect = new Rectangle()
            {
                Width = Math.Max(1, f.Box.Width * sx),
                Height = Math.Max(1, f.Box.Height * sy),
                Fill = BodyBrush(f.SideA),
                OpacityMask = brush,
                IsHitTestVisible = false
            };
            // Canvas coordinates are the page box scaled by the same sx/sy used for the size.
            System.Windows.Controls.Canvas.SetLeft(rect, f.Box.X * sx);
            System.Windows.Controls.Canvas.SetTop(rect, f.Box.Y * sy);
            return rect;
        }

        private static System.IntPtr ResolvePageObj(System.IntPtr page, int[] path,
                                                     out PdfNativeApi.PdfMatrix accMat)
        {
            // The transform starts as identity, so every early-exit path still hands back a valid
            // matrix.
            accMat = new PdfNativeApi.PdfMatrix { a = 1, b = 0, c = 0, d = 1, e = 0, f = 0 };
            if (page == IntPtr.Zero || path == null || path.Length == 0) return IntPtr.Zero;
            IntPtr obj = IntPtr.Zero;
            // path[0] indexes the page's objects, and each later entry indexes the children of the
            // form object found at the previous step.
            for (int k = 0; k < path.Length; k++)
            {
                obj = (k == 0)
                    ? PdfNativeApi.FPDFPage_GetObject(page, path[0])
                    : PdfNativeApi.FPDFFormObj_GetObject(obj, path[k]);
                // A missing child at any depth abandons the whole lookup.
                if (obj == IntPtr.Zero) return IntPtr.Zero;
                if (k < path.Length - 1)
                {
                    var ot = PdfNativeApi.FPDFPageObj_GetType(obj);
                    // Type 5 is a form object in PDFium; only forms have children to descend into.
                    if (ot != 5) return IntPtr.Zero;  // 路径中间节点不是 Form → 视为找不到
                    PdfNativeApi.PdfMatrix mm;
                    PdfNativeApi.FPDFPageObj_GetMatrix(obj, out mm);
                    accMat = MulMat(accMat, mm);
                }   // 只给中间节点(Form XObject)累加外层矩阵; 最末节点再乘自身矩阵
            }
            // The target object's own matrix is applied last, so the result maps its coordinates
            // through every enclosing form onto the page.
            PdfNativeApi.FPDFPageObj_GetMatrix(obj, out var own);
            accMat = MulMat(accMat, own);
            return obj;
        }

        /// <summary>把页面**用户空间**点转到显示空间；允许调用方
        /// 先加裁剪框偏移。</summary>
        private static System.Windows.Point MapPointUserToDisplay(
            int rot, double ux, double uy, double pdfW, double pdfH)
        {
            // Odd rotations (90° and 270°) swap the display width and height.
            double dispW = rot % 2 == 0 ? pdfW : pdfH;
            double dispH = rot % 2 == 0 ? pdfH : pdfW;
            switch (rot)
            {
                case 1:  return new System.Windows.Point(uy, ux);
                case 2:  return new System.Windows.Point(dispW - ux, uy);
                case 3:  return new System.Windows.Point(dispH - uy, dispW - ux);
                // Rotation 0 only flips Y, because PDF user space grows upward. With pdfH=792, the
                // point (100,50) maps to (100,742).
                default: return new System.Windows.Point(ux, dispH - uy);   // 0
            }
        }

        /// <summary>取 PDFium 路径对象在显示空间里的几何（按条目与 A/B 侧缓存），
        /// 并把填充/描边标志写回差异条目；抓不到路径时返回 null。</summary>
        private System.Windows.Media.Geometry GeometryBody(CompareFace f, System.IntPtr obj,
                                                            PdfNativeApi.PdfMatrix m, int rot,
                                                            double pw, double ph, double ox, double oy)
        {
            // Each item has two cache slots, one per side. For example, item 7 on side B uses key
            // 15.
            int key = f.ItemIdx * 2 + (f.SideA ? 0 : 1);
            if (_cmpGeomCache.TryGetValue(key, out var hit))
            {
                // A cache hit still writes the flags back, because the CompareFace passed in may
                // be a new instance.
                ApplyGeomBody(hit, f);
                return hit.Geo;        // 命中缓存，不再重抓 Path
            }
            var geom = PathBodyOf(obj, m, rot, pw, ph, ox, oy);
            // Paths that cannot be converted are not cached, so they are retried on the next call.
            if (geom == null) return null;
            // The geometry is frozen before caching so it can be shared by several overlays.
            geom.Freeze();
            var info = new CompareGeometryEntry { Geo = geom };
            PdfNativeApi.FPDFPath_GetDrawMode(obj, out int fillMode, out int doStroke);
            info.Fill = fillMode != 0; info.Stroke = doStroke != 0;
            // The stroke width falls back to 1 when PDFium cannot supply one, and is floored at
            // 0.1 so it never vanishes.
            info.StrokeW = PdfNativeApi.FPDFPageObj_GetStrokeWidth(obj, out float sw)
                ? Math.Max(0.1f, sw) : 1f;
            // A path that neither fills nor strokes is given a stroke, so its mask still shows
            // something.
            if (!FaceHasInk(info.Fill, info.Stroke)) info.Stroke = true;   // 画不出墨水时仍让蒙版有笔划
            _cmpGeomCache[key] = info;
            ApplyGeomBody(info, f);
            return geom;
        }

        /// <summary>把缓存里的填充/描边标志写回差异条目。</summary>
        private static void ApplyGeomBody(CompareGeometryEntry b, CompareFace f)
        {
            f.DoFill = b.Fill;
            f.DoStroke = b.Stroke;
            f.StrokeW = b.StrokeW;
        }

        /// <summary>有填充或描边墨水。</summary>
        private static bool FaceHasInk(bool doFill, bool doStroke) => doFill || doStroke;

        /// <summary>从 PDFium path 对象抓**线段+贝塞尔**画 Geometry（rot=0..3；Y 同时翻
        /// 转；无 PDFium 原生 BeginFigure/LineTo 等价 API → 走段迭代）。</summary>
        private static System.Windows.Media.Geometry PathBodyOf(System.IntPtr obj,
                                                                 PdfNativeApi.PdfMatrix m, int rot,
                                                                 double pw, double ph,
                                                                 double ox, double oy)
        {
            int segs = PdfNativeApi.FPDFPath_CountSegments(obj);
            if (segs <= 0) return null;
            // Segment reading is capped at 4096; longer paths are drawn only up to that count.
            const int segGuard = 4096;   // 畸形文件防呆
            if (segs > segGuard) segs = segGuard;

            // 控制点（带 Bezier）要展成 PathGeometry 的 BezierSegment。
            var fig = new System.Windows.Media.PathFigure { IsFilled = true, IsClosed = false };
            var pg = new System.Windows.Media.PathGeometry();
            pg.Figures.Add(fig);
            // Tracks whether the current figure has a start point yet. A leading segment that is
            // not MOVETO takes its start from the current point or from itself.
            bool started = false;
            // 子路径闭合标志规则同 FPDF_PATH_SEGMENT 文档
            bool anyLineIn = false;
            // The current point starts at the origin and is used as the start if a curve begins
            // the path.
            System.Windows.Point cur = new System.Windows.Point();

            // The local T function applies the object's affine matrix, adds the caller's offset,
            // and then maps the point to display space.
            System.Windows.Point T(double ux, double uy) =>
                MapPointUserToDisplay(rot,
                                      m.a * ux + m.c * uy + m.e + ox,
                                      m.b * ux + m.d * uy + m.f + oy,
                                      pw, ph);

            for (int i = 0; i < segs; i++)
            {
                System.IntPtr sg = PdfNativeApi.FPDFPath_GetPathSegment(obj, i);
                // Any segment that cannot be fetched or read discards the whole geometry rather
                // than returning a partial shape.
                if (sg == IntPtr.Zero) return null;
                int st = PdfNativeApi.FPDFPathSegment_GetType(sg);
                bool close = PdfNativeApi.FPDFPathSegment_GetClose(sg);
                if (!PdfNativeApi.FPDFPathSegment_GetPoint(sg, out float sx0, out float sy0)) return null;
                System.Windows.Point sp = T(sx0, sy0);

                if (st == 2)                      // FPDF_SEGMENT_MOVETO
                {
                    if (!started) { fig.StartPoint = sp; started = true; }
                    else
                    {
                        // A MOVETO after drawing starts a new figure. If it carries the close
                        // flag, the figure being left is closed first.
                        if (close) fig.IsClosed = true;
                        var ch = new System.Windows.Media.PathFigure { StartPoint = sp, IsFilled = true, IsClosed = false };
                        pg.Figures.Add(ch);
                        fig = ch;
                    }
                    cur = sp;
                    if (close) fig.IsClosed = true;
                }
                else if (st == 0)                 // FPDF_SEGMENT_LINETO
                {
                    if (!started) { fig.StartPoint = sp; started = true; }
                    fig.Segments.Add(new System.Windows.Media.LineSegment(sp, true));
                    cur = sp; anyLineIn = true;
                    if (close) fig.IsClosed = true;
                }
                else if (st == 1)                 // FPDF_SEGMENT_BEZIERTO (+2 控制点)
                {
                    // PDFium stores a cubic curve as three consecutive BEZIERTO segments: two
                    // control points and then the end point. The code looks ahead for the other
                    // two.
                    if (i + 2 < segs)
                    {
                        var s1 = PdfNativeApi.FPDFPath_GetPathSegment(obj, i + 1);
                        var s2 = PdfNativeApi.FPDFPath_GetPathSegment(obj, i + 2);
                        if (s1 != IntPtr.Zero && s2 != IntPtr.Zero
                            && PdfNativeApi.FPDFPathSegment_GetType(s1) == 1
                            && PdfNativeApi.FPDFPathSegment_GetType(s2) == 1
                            && PdfNativeApi.FPDFPathSegment_GetPoint(s1, out float p1x, out float p1y)
                            && PdfNativeApi.FPDFPathSegment_GetPoint(s2, out float p2x, out float p2y))
                        {
                            if (!started) { fig.StartPoint = cur; started = true; }
                            System.Windows.Point ep = T(p2x, p2y);
                            System.Windows.Point c1 = T(p1x, p1y);
                            System.Windows.Point c2 = sp;
                            // The first control point is this segment's point, the second is the
                            // next segment's, and the end point is the third's. The loop then
                            // skips the two consumed segments.
                            fig.Segments.Add(new System.Windows.Media.BezierSegment(c2, c1, ep, true));
                            cur = ep; anyLineIn = true;
                            // Closure is read from the final segment of the triple, the one that
                            // ends the curve.
                            if (PdfNativeApi.FPDFPathSegment_GetClose(s2)) fig.IsClosed = true;
                            i += 2;
                            continue;
                        }
                    }
                    // If the triple is incomplete or unreadable, the segment is drawn as a
                    // straight line to its own point, so the path still continues.
                    if (!started) { fig.StartPoint = cur; started = true; }
                    fig.Segments.Add(new System.Windows.Media.LineSegment(sp, true));
                    cur = sp; anyLineIn = true;
                    if (close) fig.IsClosed = true;
                }
            }
            // Null is returned when nothing started, or when no line or curve was added and there
            // is at most one figure. A path of only move-to points has no visible shape.
            if (!started || (!anyLineIn && pg.Figures.Count <= 1)) return null;
            return pg;
        }
    }
}
