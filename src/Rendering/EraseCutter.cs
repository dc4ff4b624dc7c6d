/*
 * Splits one drawn object against an erase region and returns the parts left outside it as new,
 * unregistered objects. Erase checks the routes in a fixed order: full containment, pasted image,
 * vertex path, grouped render geometry, then an off-screen raster. It stops at the first route
 * that gives a result. Both render-based routes clear IsSelected, call Render, read Drawing, and
 * restore the flag and re-render in a finally block, so the object is left visually as it was.
 * Every route reports through the same EraseResult contract: Ok with no Pieces means the object
 * goes, Ok with Changed false means nothing happened, and Ok false means the caller falls back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelraNia;

namespace Rendering
{
    /// <summary>
    /// 局部切开引擎：把画在拭除区域外的部分保留成新对象。
    /// 路线按对象实际画法选：
    ///   1. 矢量几何对象（直线/折线/手绘线/规则多边形/描边矩形/描边圆/描边椭圆）：拍平成顶点折线，
    ///      用 <see cref="EraseCut.CutPath"/> 在几何层级裁剪
    ///   2. 位图（粘贴图片）：逐像素改写 Alpha，区域内透明，外部保留——新生成一张带 Alpha 的位图替换原对象
    ///   3. 其它对象：先取渲染几何按颜色分组扣掉区域，生成填充路径；渲染内容含位图或取不到几何时，
    ///      离屏渲染（2× 抗锯齿）后按区域裁掉，作为图片对象保留
    /// 任一档失败都回退到"整只删除"（返回 Fail）。
    /// </summary>
    internal static class EraseCutter
    {
        /// <summary>切开结果。Ok=false 时调用方按整只删除处理（并提示原因）。</summary>
        public sealed class EraseResult
        {
            /// <summary>切开引擎有没有产出有效结果（含"无变化"：区域没碰到对象本体）。</summary>
            public bool Ok;
            /// <summary>对象是否真的被改动了；false 时不写历史、不删对象。</summary>
            public bool Changed;
            /// <summary>失败原因（提示文字）。</summary>
            public string Fail;
            /// <summary>切去区域外的剩余几何，新对象已经按原对象属性建好，由调用方写历史/入图层。</summary>
            public readonly List<BaseVisual> Pieces = new List<BaseVisual>();
        }

        /// <summary>渲染几何按颜色归组的收集器。</summary>
        private sealed class ColorGeometryCollector
        {
            /// <summary>
            /// Set when the walk meets any drawing that is not a group, a geometry or a glyph run,
            /// such as an image. The vector route then gives up in favour of the raster route.
            /// </summary>
            public bool HasRaster;
            /// <summary>
            /// Filled outlines keyed by their exact colour after opacity scaling, so the same hue
            /// at two different alphas becomes two separate pieces.
            /// </summary>
            public readonly Dictionary<Color, GeometryGroup> ByColor = new Dictionary<Color, GeometryGroup>();
        }

        /// <summary>
        /// Entry point. A null or invalid input returns with Ok false. A region that fully covers
        /// the object's bounds returns Ok and Changed with an empty Pieces list, which removes the
        /// object whole without building any geometry.
        /// </summary>
        public static EraseResult Erase(BaseVisual visual, EraseRegion region)
        {
            EraseResult result = new EraseResult();
            if (visual == null || region == null || !region.IsValid)
            {
                result.Fail = "输入或区域不合法";
                return result;
            }

            Rect bounds = visual.GetBounds();
            if (!bounds.IsEmpty && region.ContainsRectFully(bounds))
            {
                result.Ok = true;
                result.Changed = true;
                return result;
            }

            // Pasted images are handled before the vertex test, so an image never reaches the
            // render-based routes.
            PastedImageVisual image = visual as PastedImageVisual;
            if (image != null)
            {
                return CutPastedImage(image, region);
            }

            List<Point> pts;
            bool isTwoPointLine;
            string pathFail;
            // pathFail is kept even when this test declines the object. It becomes the final
            // message only if neither render route leaves a reason of its own.
            if (TryGetVertexPath(visual, out pts, out isTwoPointLine, out pathFail))
            {
                // A path needs at least a start point and one more point to form the single
                // Move-then-Line sub-path that CutVertexPath builds.
                if (pts.Count < 2) { result.Fail = "几何点不足"; return result; }
                return CutVertexPath(visual, region, pts, isTwoPointLine);
            }

            // The geometry route fills in result directly. If it returns false, result still has
            // no pieces, so the raster route can reuse the same object.
            if (TryCutRenderedGeometry(visual, region, result)) { return result; }
            if (TryCutRenderedRaster(visual, region, result)) { return result; }

            // Message priority is the render routes' own reason first, then the vertex-test
            // reason, then a generic one. TryCutRenderedRaster returns false on several branches
            // without writing Fail, so the geometry route's reason usually survives.
            result.Fail = string.IsNullOrEmpty(result.Fail) ? (string.IsNullOrEmpty(pathFail) ? "该对象类型不支持局部切开，整只删除" : pathFail) : result.Fail;
            return result;
        }

        /// <summary>
        /// Turns the points into one open polyline sub-path and lets EraseCut.CutPath clip it. Each
        /// kept sub-path with two or more points becomes a new stroke piece. If everything is
        /// erased, Kept is empty, PathChanged reports a change, and the result is Ok and Changed
        /// with no pieces.
        /// </summary>
        private static EraseResult CutVertexPath(BaseVisual visual, EraseRegion region, List<Point> pts, bool isTwoPointLine)
        {
            EraseResult result = new EraseResult();
            // Always open. Closed outlines arrive with their first point repeated at the end, so
            // their last edge is still part of this path.
            SubPath path = new SubPath { Closed = false };
            path.Prims.Add(new PathPrim(PathPrimKind.Move, pts[0]));
            for (int i = 1; i < pts.Count; i++)
            {
                path.Prims.Add(new PathPrim(PathPrimKind.Line, pts[i]));
            }

            PathCutResult cut = EraseCut.CutPath(new List<SubPath> { path }, region);
            // A null Kept is how CutPath signals failure. An empty list is a valid result meaning
            // everything was removed.
            if (cut.Kept == null)
            {
                result.Fail = string.IsNullOrEmpty(cut.Fail) ? "切割失败" : cut.Fail;
                return result;
            }

            // One kept sub-path that matches the input point for point means the region missed the
            // stroke. Returning unchanged here avoids replacing the object with an identical copy.
            if (!PathChanged(cut.Kept, pts))
            {
                result.Ok = true;
                result.Changed = false;
                return result;
            }

            result.Ok = true;
            result.Changed = true;
            foreach (SubPath kept in cut.Kept)
            {
                List<Point> piecePoints = SubPathPoints(kept);
                // Kept fragments shorter than two points cannot be drawn as a line, so they are
                // dropped silently.
                if (piecePoints.Count >= 2)
                {
                    result.Pieces.Add(CreateStrokePiece(visual, piecePoints, isTwoPointLine));
                }
            }
            return result;
        }

        /// <summary>
        /// Decides whether an object can be cut as a plain stroke and, if so, returns its vertices.
        /// Any cloud stroke, fill, end style, path data or closed polyline sends the object to the
        /// render routes, and fail records why. Each closed outline gets its first point appended
        /// again.
        /// </summary>
        private static bool TryGetVertexPath(BaseVisual visual, out List<Point> pts, out bool isTwoPointLine, out string fail)
        {
            pts = null;
            isTwoPointLine = false;
            fail = null;

            LineVisual line = visual as LineVisual;
            if (line != null)
            {
                // Both end styles must be "无". An arrowhead or other end mark would not survive a
                // cut that only keeps the line's points.
                if (line.StrokeKind == "云线") { fail = "云线走渲染几何"; return false; }
                if (line.EffectiveStartStyle != "无" || line.EffectiveEndStyle != "无")
                {
                    fail = "带端点样式的线段走渲染几何";
                    return false;
                }
                List<Point> linePoints = line.GetPathPoints();
                // The line counts as zero length only when every consecutive pair is under 1e-9
                // apart. One real segment is enough to keep it. For example, (0,0),(0,0),(5,0)
                // passes because of its second segment.
                bool zeroLength = true;
                for (int i = 1; i < linePoints.Count; i++)
                {
                    if ((linePoints[i] - linePoints[i - 1]).Length >= 1e-9)
                    {
                        zeroLength = false;
                        break;
                    }
                }
                if (zeroLength) { fail = "线段长度为零"; return false; }
                pts = linePoints;
                // Only a two-point line can be rebuilt as a LineVisual later. Longer line paths
                // become polylines.
                isTwoPointLine = linePoints.Count == 2;
                return true;
            }

            PolylineVisual polyline = visual as PolylineVisual;
            if (polyline != null)
            {
                if (polyline.StrokeKind == "云线") { fail = "云线走渲染几何"; return false; }
                // PathData, a visible fill or IsClosed each mean the polyline is drawn as more
                // than its bare points, so its rendered geometry is used instead.
                if (!string.IsNullOrEmpty(polyline.PathData) || polyline.FillColor.A != 0 || polyline.IsClosed)
                {
                    fail = "复合路径走渲染几何";
                    return false;
                }
                if (polyline.Points == null || polyline.Points.Count < 2) { fail = "折线点不足"; return false; }
                pts = new List<Point>(polyline.Points);
                return true;
            }

            FreehandVisual freehand = visual as FreehandVisual;
            if (freehand != null)
            {
                if (freehand.StrokeKind == "云线") { fail = "云线走渲染几何"; return false; }
                if (freehand.Points == null || freehand.Points.Count < 2) { fail = "手绘线点不足"; return false; }
                pts = new List<Point>(freehand.Points);
                return true;
            }

            RegularPolygonVisual polygon = visual as RegularPolygonVisual;
            if (polygon != null)
            {
                // Only stroke-only polygons can be cut as a line. A filled one needs the area
                // result of the geometry route.
                if (polygon.StrokeKind == "云线" || polygon.FillColor.A != 0) { fail = "云线/填充图形走渲染几何"; return false; }
                if (polygon.Sides < 3 || polygon.Radius < 1e-9) { fail = "多边形顶点不足"; return false; }
                pts = new List<Point>(polygon.ComputeVertices());
                // Repeats the first vertex so the open path built later also walks the edge back
                // to the start.
                pts.Add(pts[0]);
                return true;
            }

            ShapeVisual shape = visual as ShapeVisual;
            if (shape != null)
            {
                if (shape.StrokeKind == "云线" || shape.FillColor.A != 0) { fail = "云线/填充图形走渲染几何"; return false; }
                if (shape.ShapeType == "Rect")
                {
                    Rect rect = new Rect(shape.P1, shape.P2);
                    if (rect.Width < 1e-9 || rect.Height < 1e-9) { fail = "矩形尺寸为零"; return false; }
                    pts = BaseVisual.RectOutlinePoints(rect);
                }
                else if (shape.ShapeType == "Circle")
                {
                    // For circles P1 is the centre and P2 is a point on the rim. For example,
                    // P1=(0,0) and P2=(3,4) give radius 5.
                    double radius = (shape.P2 - shape.P1).Length;
                    if (radius < 1e-9) { fail = "圆半径为零"; return false; }
                    pts = BaseVisual.EllipseOutlinePoints(shape.P1, radius, radius);
                }
                else if (shape.ShapeType == "Ellipse")
                {
                    Rect rect = new Rect(shape.P1, shape.P2);
                    if (rect.Width < 1e-9 || rect.Height < 1e-9) { fail = "椭圆尺寸为零"; return false; }
                    // For ellipses, P1 and P2 are opposite corners of the bounding box. The centre
                    // is the box midpoint and the radii are half the width and half the height.
                    pts = BaseVisual.EllipseOutlinePoints(new Point(rect.X + rect.Width / 2.0, rect.Y + rect.Height / 2.0), rect.Width / 2.0, rect.Height / 2.0);
                }
                else
                {
                    fail = "该图形类型走渲染几何";
                    return false;
                }
                // Closes the rectangle or ellipse outline in the same way as the polygon, before
                // the shared return.
                pts.Add(pts[0]);
                return true;
            }

            fail = "该对象类型走渲染几何";
            return false;
        }

        /// <summary>
        /// Renders the object, flattens its drawing tree into filled outlines grouped by colour,
        /// and subtracts the region from each group. Every surviving group becomes a filled
        /// polyline piece. If any group fails to clip or flatten, all pieces are discarded and the
        /// raster route is tried instead.
        /// </summary>
        private static bool TryCutRenderedGeometry(BaseVisual visual, EraseRegion region, EraseResult result)
        {
            Geometry eraseGeometry = RegionGeometry(region);
            if (eraseGeometry == null)
            {
                result.Fail = "拭除区域几何构造失败";
                return false;
            }

            ColorGeometryCollector collector = new ColorGeometryCollector();
            // The selection flag is saved before the try block so the finally block can restore it
            // even after an early return inside the try block.
            bool wasSelected = visual.IsSelected;
            try
            {
                visual.IsSelected = false;
                visual.Render();
                if (visual.Drawing == null)
                {
                    result.Fail = "对象没有可提取的渲染内容";
                    return false;
                }
                // The walk starts in the object's own coordinates, with no clip and full opacity.
                CollectDrawing(visual.Drawing, Matrix.Identity, null, 1.0, collector);
            }
            catch (Exception ex)
            {
                result.Fail = "读取渲染几何失败：" + ex.Message;
                return false;
            }
            finally
            {
                visual.IsSelected = wasSelected;
                visual.Render();
            }

            // Vector pieces alone would lose any image content, so the whole object is passed on
            // to be cut as a bitmap.
            if (collector.HasRaster)
            {
                result.Fail = "渲染内容里含位图，改走整只栅格裁剪";
                return false;
            }
            if (collector.ByColor.Count == 0)
            {
                result.Fail = "渲染内容里没有可提取的矢量几何";
                return false;
            }

            bool changed = false;
            bool produced = false;
            bool failed = false;
            // Each colour is clipped separately, so overlapping strokes of different colours keep
            // their own pieces and colours.
            foreach (KeyValuePair<Color, GeometryGroup> pair in collector.ByColor)
            {
                Geometry source = pair.Value;
                Geometry kept;
                try
                {
                    kept = Geometry.Combine(source, eraseGeometry, GeometryCombineMode.Exclude, null);
                }
                catch (Exception ex)
                {
                    result.Fail = "几何裁剪失败：" + ex.Message;
                    failed = true;
                    break;
                }
                // Combine returned nothing for this colour, so it adds no piece and does not count
                // toward produced.
                if (kept == null)
                {
                    continue;
                }

                produced = true;
                double before = SafeArea(source);
                double after = SafeArea(kept);
                // A loss of 0.0001 square units or less means the region missed this colour. Its
                // geometry is still kept as a piece, in case another colour changed.
                if (before - after > 0.0001)
                {
                    changed = true;
                }
                bool evenOdd;
                List<List<Point>> loops = FlattenToLoops(kept, out evenOdd);
                if (loops.Count == 0)
                {
                    // When flattening gives no loops and almost no area remains (0.001 or less, or
                    // NaN), the colour was erased completely and is skipped. When real area
                    // remains but no loops came out, the result is treated as a failure.
                    if (!(after > 0.001))
                    {
                        continue;
                    }
                    result.Fail = "几何展平失败";
                    failed = true;
                    break;
                }
                result.Pieces.Add(CreateFilledPiece(visual, loops, pair.Key, evenOdd));
            }

            // A failure part-way through would leave some colours missing, so pieces already built
            // are thrown away rather than returned as a partial result.
            if (failed)
            {
                result.Pieces.Clear();
                return false;
            }
            if (!produced)
            {
                result.Fail = string.IsNullOrEmpty(result.Fail) ? "几何裁剪没有产出" : result.Fail;
                return false;
            }

            result.Ok = true;
            result.Changed = changed;
            return true;
        }

        /// <summary>
        /// Walks a Drawing tree recursively and hands every visible fill, stroke and glyph run to
        /// AddGeometry. Each one is already mapped into the root coordinates and clipped by every
        /// enclosing group clip. Opacity multiplies down the tree, and branches at or below 0.004
        /// are skipped.
        /// </summary>
        private static void CollectDrawing(Drawing drawing, Matrix matrix, Geometry clip, double opacity, ColorGeometryCollector collector)
        {
            if (drawing == null || opacity <= 0.004)
            {
                return;
            }

            DrawingGroup group = drawing as DrawingGroup;
            if (group != null)
            {
                double groupOpacity = opacity * group.Opacity;
                if (groupOpacity <= 0.004)
                {
                    return;
                }
                // The group's own transform is applied first, then the parent's. For example, a
                // group scaled by 2 inside a parent shifted by (10,0) maps the point (1,1) to
                // (12,2).
                Matrix groupMatrix = group.Transform != null ? Matrix.Multiply(group.Transform.Value, matrix) : matrix;
                Geometry groupClip = clip;
                // Group clips are mapped with the same matrix as the children, so all clips stay
                // in root coordinates and can be intersected down the tree.
                if (group.ClipGeometry != null && !group.ClipGeometry.IsEmpty())
                {
                    Geometry ownClip = ApplyMatrix(group.ClipGeometry, groupMatrix);
                    groupClip = groupClip == null ? ownClip : SafeCombine(groupClip, ownClip, GeometryCombineMode.Intersect);
                }
                foreach (Drawing child in group.Children)
                {
                    CollectDrawing(child, groupMatrix, groupClip, groupOpacity, collector);
                }
                return;
            }

            GeometryDrawing geometryDrawing = drawing as GeometryDrawing;
            if (geometryDrawing != null)
            {
                if (geometryDrawing.Geometry == null)
                {
                    return;
                }
                if (geometryDrawing.Brush != null)
                {
                    Color fill = BrushColor(geometryDrawing.Brush);
                    // Colours with alpha 0 or 1 are treated as invisible and add nothing.
                    if (fill.A > 1)
                    {
                        AddGeometry(collector, ApplyMatrix(geometryDrawing.Geometry, matrix), ScaleAlpha(fill, opacity), clip);
                    }
                }
                if (geometryDrawing.Pen != null && geometryDrawing.Pen.Brush != null)
                {
                    Color stroke = BrushColor(geometryDrawing.Pen.Brush);
                    if (stroke.A > 1)
                    {
                        // The stroke is turned into a filled outline. Thickness is at least 0.75,
                        // so hairlines still leave some area. Joins and caps are copied from the
                        // original pen, but DashStyle is not, so the widened band is continuous.
                        double thickness = Math.Max(geometryDrawing.Pen.Thickness, 0.75);
                        Pen pen = new Pen(Brushes.Black, thickness)
                        {
                            LineJoin = geometryDrawing.Pen.LineJoin,
                            StartLineCap = geometryDrawing.Pen.StartLineCap,
                            EndLineCap = geometryDrawing.Pen.EndLineCap,
                            DashCap = geometryDrawing.Pen.DashCap
                        };
                        Geometry widened = null;
                        try
                        {
                            // The geometry is transformed before widening, so the pen width is in
                            // root units and not scaled by enclosing transforms. Widening errors
                            // are swallowed and that stroke is skipped.
                            widened = ApplyMatrix(geometryDrawing.Geometry, matrix).GetWidenedPathGeometry(pen);
                        }
                        catch
                        {
                        }
                        if (widened != null && !widened.IsEmpty())
                        {
                            AddGeometry(collector, widened, ScaleAlpha(stroke, opacity), clip);
                        }
                    }
                }
                return;
            }

            GlyphRunDrawing glyphDrawing = drawing as GlyphRunDrawing;
            if (glyphDrawing != null)
            {
                if (glyphDrawing.GlyphRun == null)
                {
                    return;
                }
                Geometry glyphs = null;
                try
                {
                    glyphs = glyphDrawing.GlyphRun.BuildGeometry();
                }
                catch
                {
                }
                if (glyphs != null && !glyphs.IsEmpty())
                {
                    // A glyph run with no foreground brush is taken as black.
                    Color foreground = glyphDrawing.ForegroundBrush != null ? BrushColor(glyphDrawing.ForegroundBrush) : Colors.Black;
                    if (foreground.A > 1)
                    {
                        AddGeometry(collector, ApplyMatrix(glyphs, matrix), ScaleAlpha(foreground, opacity), clip);
                    }
                }
                return;
            }

            // Any other drawing kind, such as an image or video, cannot be represented as coloured
            // geometry.
            collector.HasRaster = true;
        }

        /// <summary>
        /// Clips the geometry to the current group clip, then adds it to its colour bucket. Empty
        /// geometry, and geometry the clip removes completely, is dropped.
        /// </summary>
        private static void AddGeometry(ColorGeometryCollector collector, Geometry geometry, Color color, Geometry clip)
        {
            if (geometry == null || geometry.IsEmpty())
            {
                return;
            }
            if (clip != null)
            {
                geometry = SafeCombine(geometry, clip, GeometryCombineMode.Intersect);
                if (geometry == null || geometry.IsEmpty())
                {
                    return;
                }
            }

            GeometryGroup group;
            if (!collector.ByColor.TryGetValue(color, out group))
            {
                // Nonzero fill is used so overlapping parts of the same colour merge instead of
                // cancelling each other out.
                group = new GeometryGroup { FillRule = FillRule.Nonzero };
                collector.ByColor[color] = group;
            }
            group.Children.Add(geometry);
        }

        /// <summary>
        /// Returns a clone whose transform is the geometry's own transform followed by matrix, so
        /// the input geometry is not changed. An identity result is stored as no transform.
        /// </summary>
        private static Geometry ApplyMatrix(Geometry geometry, Matrix matrix)
        {
            Geometry copy = geometry.Clone();
            Matrix combined = Matrix.Multiply(geometry.Transform != null ? geometry.Transform.Value : Matrix.Identity, matrix);
            copy.Transform = combined.IsIdentity ? null : new MatrixTransform(combined);
            return copy;
        }

        /// <summary>
        /// Any null input or any exception from Combine becomes null, and every caller treats null
        /// as failure.
        /// </summary>
        private static Geometry SafeCombine(Geometry first, Geometry second, GeometryCombineMode mode)
        {
            if (first == null || second == null)
            {
                return null;
            }
            try
            {
                return Geometry.Combine(first, second, mode, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reduces a brush to one colour: a solid brush's colour, or a gradient's first stop. Any
        /// other brush, or a gradient with no stops, becomes opaque black.
        /// </summary>
        private static Color BrushColor(Brush brush)
        {
            SolidColorBrush solid = brush as SolidColorBrush;
            if (solid != null)
            {
                return solid.Color;
            }
            GradientBrush gradient = brush as GradientBrush;
            if (gradient != null && gradient.GradientStops.Count > 0)
            {
                return gradient.GradientStops[0].Color;
            }
            return Colors.Black;
        }

        /// <summary>
        /// Opacity of 0.999 or more leaves the colour as it is. Below that, alpha is multiplied and
        /// truncated. For example, alpha 200 at opacity 0.5 gives 100.
        /// </summary>
        private static Color ScaleAlpha(Color color, double opacity)
        {
            if (opacity >= 0.999)
            {
                return color;
            }
            return Color.FromArgb((byte)Math.Max(0.0, Math.Min(255.0, color.A * opacity)), color.R, color.G, color.B);
        }

        /// <summary>
        /// An exception here reads as zero area. The area comparisons in the callers then see that
        /// case as "nothing kept".
        /// </summary>
        private static double SafeArea(Geometry geometry)
        {
            try
            {
                return geometry.GetArea();
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Flattens the geometry to polylines with a 0.2 absolute tolerance. Each figure becomes
        /// one closed loop of at least three distinct points. evenOdd reports the flattened fill
        /// rule and stays true if flattening throws, in which case the list is empty.
        /// </summary>
        private static List<List<Point>> FlattenToLoops(Geometry geometry, out bool evenOdd)
        {
            List<List<Point>> loops = new List<List<Point>>();
            evenOdd = true;
            PathGeometry flattened;
            try
            {
                flattened = geometry.GetFlattenedPathGeometry(0.2, ToleranceType.Absolute);
            }
            catch
            {
                return loops;
            }

            evenOdd = flattened.FillRule == FillRule.EvenOdd;
            foreach (PathFigure figure in flattened.Figures)
            {
                List<Point> loop = new List<Point> { figure.StartPoint };
                // Flattening should leave only line-type segments. Any curve or arc that still
                // appears adds only its end point.
                foreach (PathSegment segment in figure.Segments)
                {
                    PolyLineSegment polySegment = segment as PolyLineSegment;
                    if (polySegment != null)
                    {
                        foreach (Point p in polySegment.Points)
                        {
                            loop.Add(p);
                        }
                        continue;
                    }

                    LineSegment lineSegment = segment as LineSegment;
                    if (lineSegment != null)
                    {
                        loop.Add(lineSegment.Point);
                    }
                    else
                    {
                        BezierSegment bezier = segment as BezierSegment;
                        if (bezier != null)
                        {
                            loop.Add(bezier.Point3);
                        }
                        else
                        {
                            QuadraticBezierSegment quadratic = segment as QuadraticBezierSegment;
                            if (quadratic != null)
                            {
                                loop.Add(quadratic.Point2);
                            }
                            else
                            {
                                ArcSegment arc = segment as ArcSegment;
                                if (arc != null)
                                {
                                    loop.Add(arc.Point);
                                }
                            }
                        }
                    }
                }

                // A closing point that repeats the start within 1e-6 is removed, because the loop
                // is already treated as closed.
                if (loop.Count > 2)
                {
                    Point first = loop[0];
                    Point last = loop[loop.Count - 1];
                    if (Math.Abs(first.X - last.X) < 1e-6 && Math.Abs(first.Y - last.Y) < 1e-6)
                    {
                        loop.RemoveAt(loop.Count - 1);
                    }
                }
                // Figures with fewer than three points have no area and are dropped.
                if (loop.Count >= 3)
                {
                    loops.Add(loop);
                }
            }
            return loops;
        }

        /// <summary>
        /// Builds a fill-only polyline: the outline colour is transparent, the width is a minimal
        /// 0.1, and the collected colour is used as the fill. Layer, document flag and font size
        /// come from the source object.
        /// </summary>
        private static PolylineVisual CreateFilledPiece(BaseVisual visual, List<List<Point>> loops, Color color, bool evenOdd)
        {
            PolylineVisual piece = new PolylineVisual { MainColor = Colors.Transparent, FillColor = color, LineWidth = 0.1 };
            piece.SetPathLoops(loops, evenOdd);
            piece.LayerName = visual.LayerName;
            piece.IsDocumentContent = visual.IsDocumentContent;
            piece.FontSize = visual.FontSize;
            piece.StrokeKind = "实线";
            return piece;
        }

        /// <summary>
        /// Cuts an image by rewriting its alpha over the rectangle between P1 and P2. A miss leaves
        /// it unchanged. Full erasure, or a mask that leaves no visible pixel, gives Ok with no
        /// pieces. A pixel exception gives Ok false.
        /// </summary>
        private static EraseResult CutPastedImage(PastedImageVisual image, EraseRegion region)
        {
            EraseResult result = new EraseResult();
            if (image.Image == null)
            {
                result.Fail = "图片对象没有位图";
                return result;
            }

            // The cut uses only the axis-aligned box between P1 and P2. The new piece has
            // TotalRotationDeg reset to 0.
            Rect rect = new Rect(image.P1, image.P2);
            if (rect.Width < 1e-6 || rect.Height < 1e-6)
            {
                result.Fail = "图片尺寸为零";
                return result;
            }

            Geometry eraseGeometry = RegionGeometry(region);
            Geometry keptGeometry = eraseGeometry == null ? null : SafeCombine(new RectangleGeometry(rect), eraseGeometry, GeometryCombineMode.Exclude);
            if (keptGeometry == null)
            {
                result.Fail = "图片区域裁剪失败";
                return result;
            }

            double fullArea = rect.Width * rect.Height;
            double keptArea = SafeArea(keptGeometry);
            // The region missed the image if it removed 0.0001 square units or less of the box.
            if (fullArea - keptArea <= 0.0001)
            {
                result.Ok = true;
                result.Changed = false;
                return result;
            }

            result.Ok = true;
            result.Changed = true;
            // Almost no area is left, so the image is removed without building a bitmap.
            if (keptArea <= 1e-6)
            {
                return result;
            }

            try
            {
                BitmapSource masked = MaskBitmap(image.Image, rect, keptGeometry);
                // Every pixel ended up transparent after masking, so this case is treated the same
                // as full erasure.
                if (masked == null)
                {
                    return result;
                }
                // The masked bitmap is used as both the current image and the original, so the
                // piece keeps no link to the unmasked pixels.
                PastedImageVisual piece = new PastedImageVisual { P1 = image.P1, P2 = image.P2, Image = masked, OriginalImage = masked, TotalRotationDeg = 0.0 };
                piece.MainColor = image.MainColor;
                piece.LineWidth = image.LineWidth;
                piece.LayerName = image.LayerName;
                piece.IsDocumentContent = image.IsDocumentContent;
                result.Pieces.Add(piece);
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.Changed = false;
                result.Fail = "图片像素改写失败：" + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Multiplies each pixel's alpha by a coverage mask made by rendering the kept geometry in
        /// white over the image rectangle. Pixels outside the kept area become transparent and edge
        /// pixels fade. Returns null when there are no pixels or nothing stays visible.
        /// </summary>
        private static BitmapSource MaskBitmap(BitmapSource source, Rect rect, Geometry keptGeometry)
        {
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            // Images over 4e7 pixels are first scaled down uniformly to about that count. For
            // example, 10000×8000 (8e7) gives a shrink of about 0.707, or roughly 7071×5657.
            if ((double)width * height > 4e7)
            {
                double shrink = Math.Sqrt(4e7 / ((double)width * height));
                TransformedBitmap scaled = new TransformedBitmap(source, new ScaleTransform(shrink, shrink));
                source = scaled;
                width = Math.Max(1, scaled.PixelWidth);
                height = Math.Max(1, scaled.PixelHeight);
            }

            // After any shrink, the mask is kept to 4e7 pixels on its own. When the two sizes
            // differ, the mask is sampled at a lower resolution below.
            double maskScale = 1.0;
            if ((double)width * height > 4e7)
            {
                maskScale = Math.Sqrt(4e7 / ((double)width * height));
            }
            int maskWidth = Math.Max(1, (int)Math.Round(width * maskScale));
            int maskHeight = Math.Max(1, (int)Math.Round(height * maskScale));

            DrawingVisual maskVisual = new DrawingVisual();
            using (DrawingContext dc = maskVisual.RenderOpen())
            {
                // Maps the world rectangle onto the mask bitmap: translate the rectangle's corner
                // to the origin, then stretch it to maskWidth by maskHeight. The code treats the
                // bitmap as covering the rectangle exactly.
                dc.PushTransform(new ScaleTransform(maskWidth / rect.Width, maskHeight / rect.Height));
                dc.PushTransform(new TranslateTransform(-rect.Left, -rect.Top));
                dc.DrawGeometry(Brushes.White, null, keptGeometry);
            }
            RenderTargetBitmap maskBitmap = new RenderTargetBitmap(maskWidth, maskHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            maskBitmap.Render(maskVisual);

            int stride = width * 4;
            byte[] pixels = new byte[stride * height];
            // Pixels are read as non-premultiplied Bgra32, so the colour channels stay valid when
            // only the alpha byte is changed.
            new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0.0).CopyPixels(pixels, stride, 0);
            byte[] mask = new byte[maskWidth * 4 * maskHeight];
            maskBitmap.CopyPixels(mask, maskWidth * 4, 0);

            bool anyVisible = false;
            for (int y = 0; y < height; y++)
            {
                // Nearest-neighbour lookup from image row to mask row, capped at the last row.
                // When the sizes match, this is the identity.
                int maskY = Math.Min(maskHeight - 1, (int)((long)y * maskHeight / height));
                int row = y * stride;
                int maskRow = maskY * maskWidth * 4;
                for (int x = 0; x < width; x++)
                {
                    int maskX = Math.Min(maskWidth - 1, (int)((long)x * maskWidth / width));
                    int maskAlpha = mask[maskRow + maskX * 4 + 3];
                    int alpha = pixels[row + x * 4 + 3];
                    // A fully covered pixel is left alone. It counts as visible when it already
                    // had some alpha.
                    if (maskAlpha >= 255)
                    {
                        if (alpha > 0)
                        {
                            anyVisible = true;
                        }
                    }
                    else
                    {
                        // Rounded product of the two alphas. For example, alpha 200 with coverage
                        // 128 gives (25600+127)/255 = 100. The byte is written only when it
                        // actually changes.
                        int newAlpha = (alpha * maskAlpha + 127) / 255;
                        if (newAlpha != alpha)
                        {
                            pixels[row + x * 4 + 3] = (byte)newAlpha;
                            if (newAlpha > 0)
                            {
                                anyVisible = true;
                            }
                        }
                    }
                }
            }

            // No surviving pixel was flagged visible, so no piece is built.
            if (!anyVisible)
            {
                return null;
            }

            BitmapSource masked = BitmapSource.Create(width, height, 96.0, 96.0, PixelFormats.Bgra32, null, pixels, stride);
            masked.Freeze();
            return masked;
        }

        /// <summary>
        /// Last fallback. Renders the object's drawing off-screen, clipped to the part of its
        /// padded bounds outside the region, and keeps the bitmap as a pasted-image piece placed
        /// over those bounds. Whether the object changed is judged from the bounds box, so a region
        /// that crosses only empty parts of the box still counts as a change.
        /// </summary>
        private static bool TryCutRenderedRaster(BaseVisual visual, EraseRegion region, EraseResult result)
        {
            Geometry eraseGeometry = RegionGeometry(region);
            if (eraseGeometry == null)
            {
                return false;
            }

            bool wasSelected = visual.IsSelected;
            try
            {
                visual.IsSelected = false;
                visual.Render();
                Drawing drawing = visual.Drawing;
                if (drawing == null)
                {
                    return false;
                }

                // Drawing bounds are used first. GetBounds is used only when the drawing reports
                // an empty box.
                Rect bounds = drawing.Bounds;
                if (bounds.IsEmpty)
                {
                    bounds = visual.GetBounds();
                }
                if (bounds.IsEmpty)
                {
                    return false;
                }
                // Adds 2 units on each side so antialiased edges are not cut off. For example, a
                // 100×50 box becomes 104×54.
                bounds.Inflate(2.0, 2.0);

                Geometry keptGeometry = SafeCombine(new RectangleGeometry(bounds), eraseGeometry, GeometryCombineMode.Exclude);
                if (keptGeometry == null)
                {
                    return false;
                }

                double fullArea = bounds.Width * bounds.Height;
                double keptArea = SafeArea(keptGeometry);
                // The region missed the padded box, so the object stays as it is.
                if (fullArea - keptArea <= 0.0001)
                {
                    result.Ok = true;
                    result.Changed = false;
                    return true;
                }

                result.Ok = true;
                result.Changed = true;
                // The region covers the whole padded box, so the object is removed without
                // rendering.
                if (keptArea <= 1e-6)
                {
                    return true;
                }

                // Renders at 2× unless that would go over 2.4e7 pixels. For example, a 4000×3000
                // box gives 4.8e7 at 2×, so the scale drops to √2 ≈ 1.414. It never drops below 1,
                // so very large boxes can still go over the limit.
                double scale = 2.0;
                if (bounds.Width * bounds.Height * scale * scale > 2.4e7)
                {
                    scale = Math.Max(1.0, Math.Sqrt(2.4e7 / (bounds.Width * bounds.Height)));
                }
                int pixelWidth = Math.Max(1, (int)Math.Ceiling(bounds.Width * scale));
                int pixelHeight = Math.Max(1, (int)Math.Ceiling(bounds.Height * scale));
                // Maps the top-left corner of bounds to pixel (0,0) and scales world units to
                // pixels.
                Matrix toPixels = new Matrix(scale, 0.0, 0.0, scale, -bounds.Left * scale, -bounds.Top * scale);

                DrawingVisual renderVisual = new DrawingVisual();
                using (DrawingContext dc = renderVisual.RenderOpen())
                {
                    // The clip is pushed before the transform, so it must already be in pixel
                    // space. That is why keptGeometry is mapped through toPixels here.
                    dc.PushClip(ApplyMatrix(keptGeometry, toPixels));
                    dc.PushTransform(new MatrixTransform(toPixels));
                    dc.DrawDrawing(drawing);
                }
                RenderTargetBitmap bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96.0, 96.0, PixelFormats.Pbgra32);
                bitmap.Render(renderVisual);
                bitmap.Freeze();

                // The bitmap is placed back over the same padded bounds, so its extra pixels are
                // squeezed into the original world size.
                PastedImageVisual piece = new PastedImageVisual { P1 = bounds.TopLeft, P2 = bounds.BottomRight, Image = bitmap, OriginalImage = bitmap, TotalRotationDeg = 0.0 };
                piece.MainColor = visual.MainColor;
                piece.LineWidth = visual.LineWidth;
                piece.LayerName = visual.LayerName;
                piece.IsDocumentContent = visual.IsDocumentContent;
                result.Pieces.Add(piece);
                return true;
            }
            catch (Exception ex)
            {
                result.Fail = "渲染结果裁剪失败：" + ex.Message;
                return false;
            }
            finally
            {
                visual.IsSelected = wasSelected;
                visual.Render();
            }
        }

        /// <summary>
        /// Builds a frozen, closed, filled figure from the region outline. Returns null when the
        /// outline is missing or has fewer than three points, and every caller treats that as
        /// failure.
        /// </summary>
        private static Geometry RegionGeometry(EraseRegion region)
        {
            List<Point> outline = region?.Outline();
            if (outline == null || outline.Count < 3)
            {
                return null;
            }

            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                // The figure is filled and closed, so Combine treats the region as an area rather
                // than a line.
                ctx.BeginFigure(outline[0], true, true);
                for (int i = 1; i < outline.Count; i++)
                {
                    ctx.LineTo(outline[i], true, false);
                }
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Collects the points of the Move and Line primitives in order and stops at the first
        /// Close. Other primitive kinds add no points. A null path gives an empty list.
        /// </summary>
        private static List<Point> SubPathPoints(SubPath path)
        {
            List<Point> pts = new List<Point>();
            if (path == null)
            {
                return pts;
            }
            foreach (PathPrim prim in path.Prims)
            {
                if (prim.Kind == PathPrimKind.Move || prim.Kind == PathPrimKind.Line)
                {
                    pts.Add(prim.FirstPoint);
                }
                else if (prim.Kind == PathPrimKind.Close)
                {
                    break;
                }
            }
            return pts;
        }

        /// <summary>
        /// Reports no change only when exactly one sub-path came back and it matches the original
        /// point for point within 1e-6. An empty or null list, a split, or a moved point all count
        /// as a change.
        /// </summary>
        private static bool PathChanged(List<SubPath> kept, List<Point> original)
        {
            if (kept == null || kept.Count != 1)
            {
                return true;
            }
            List<Point> pts = SubPathPoints(kept[0]);
            if (pts.Count != original.Count)
            {
                return true;
            }
            for (int i = 0; i < pts.Count; i++)
            {
                if (Math.Abs(pts[i].X - original[i].X) > 1e-6 || Math.Abs(pts[i].Y - original[i].Y) > 1e-6)
                {
                    return true;
                }
            }
            return false;
        }

        private static BaseVisual CreateStrokePiece(BaseVisual visual, List<Point> pts, bool isTwoPointLine)
        {
            BaseVisual piece;
            // Only a piece that came from a two-point line and still has two points becomes a
            // LineVisual. Everything else, including cut polygons and shapes, becomes an open
            // polyline.
            if (isTwoPointLine && pts.Count == 2)
            {
                LineVisual line = visual as LineVisual;
                piece = new LineVisual
                {
                    P1 = pts[0],
                    P2 = pts[1],
                    StartStyle = "无",
                    EndStyle = "无",
                    ArrowSize = line?.ArrowSize ?? 15.0,
                    ArrowRatio = line?.ArrowRatio ?? 4.0
                };
            }
            else
            {
                piece = new PolylineVisual { Points = new List<Point>(pts) };
            }
            piece.MainColor = visual.MainColor;
            piece.LineWidth = visual.LineWidth;
            piece.FillColor = Colors.Transparent;
            piece.LayerName = visual.LayerName;
            piece.IsDocumentContent = visual.IsDocumentContent;
            piece.FontSize = visual.FontSize;
            // Pieces always get the stroke kind "实线" and a transparent fill, whatever the source
            // had. The vertex route only takes stroke-only, non-cloud objects.
            piece.StrokeKind = "实线";
            return piece;
        }
    }
}
