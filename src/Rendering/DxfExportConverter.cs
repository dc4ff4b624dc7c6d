/*
 * Converts annotation visuals into DXF entity records, appending them to a caller-owned entity
 * list and registering each layer name once in a caller-owned layer list. Path-data polylines are
 * handled inline as closed rings, optionally combined into one multi-ring HATCH; every other
 * visual goes through ConvertVisual, which tries each visual type in turn. Fill hatches are
 * emitted only when exportFills is set, and filledCount and skippedFillCount tally them. Freehand
 * strokes, regular polygons and symbols are emitted only when exportFills is set; otherwise they
 * count as skipped fills and also as unsupported. Symbols share one block definition per block
 * name within a call.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using TelraNia;

namespace Rendering
{
    /// <summary>
    /// 将标注可视对象转换为 DXF 实体（LINE / LWPOLYLINE / CIRCLE / ELLIPSE / HATCH / TEXT / SPLINE / INSERT）。
    /// 本类无实例状态。
    /// </summary>
    internal static class DxfExportConverter
    {
        /// <summary>
        /// Converts with fills off and no block list, discarding both fill counters; as a result,
        /// freehand, regular-polygon and symbol visuals are all reported as unsupported.
        /// </summary>
        public static int ConvertVisuals(IEnumerable<BaseVisual> visuals, CanvasTransform transform, List<DxfExportEntity> entities, List<string> layers) { int filledCount, skippedFillCount; return ConvertVisuals(visuals, transform, entities, layers, false, null, out filledCount, out skippedFillCount); }

        /// <summary>
        /// Same as the full overload, but drops the skipped-fill count.
        /// </summary>
        public static int ConvertVisuals(IEnumerable<BaseVisual> visuals, CanvasTransform transform, List<DxfExportEntity> entities, List<string> layers, bool exportFills, List<DxfExportBlock> blocks, out int filledCount) { int skippedFillCount; return ConvertVisuals(visuals, transform, entities, layers, exportFills, blocks, out filledCount, out skippedFillCount); }

        /// <summary>
        /// Returns the number of visuals that produced nothing or could not be handled; hidden and
        /// null visuals are skipped without being counted.
        /// </summary>
        public static int ConvertVisuals(IEnumerable<BaseVisual> visuals, CanvasTransform transform, List<DxfExportEntity> entities, List<string> layers, bool exportFills, List<DxfExportBlock> blocks, out int filledCount, out int skippedFillCount)
        {
            filledCount = 0;
            skippedFillCount = 0;
            int unsupported = 0;
            // With no visuals or no transform, nothing is written and 0 is returned.
            if (visuals == null || transform == null) return unsupported;
            // The map lives for this call only, so symbols of the same kind converted here reuse
            // one block definition.
            Dictionary<string, DxfExportBlock> blockMap = new Dictionary<string, DxfExportBlock>(StringComparer.Ordinal);
            // A null list is replaced with a local one, so symbol conversion still has somewhere
            // to add block definitions.
            if (blocks == null) blocks = new List<DxfExportBlock>();
            foreach (BaseVisual visual in visuals)
            {
                if (visual == null || visual.IsHidden) continue;
                PolylineVisual pathVisual = visual as PolylineVisual;
                // Non-empty path data takes precedence over the PolylineVisual's plain point list,
                // which ConvertVisual would otherwise use.
                if (pathVisual != null && !string.IsNullOrEmpty(pathVisual.PathData))
                {
                    List<List<Point>> loops = pathVisual.GetPathLoops();
                    // A path that yields no loops counts as unsupported, and its layer is not
                    // registered.
                    if (loops.Count == 0)
                    {
                        unsupported++;
                        continue;
                    }
                    string layer = LayerNameOf(visual);
                    AddLayer(layers, layer);
                    bool hasFill = HasFill(pathVisual);
                    // 仅在导出填充时为有填充的路径生成 HATCH；否则只计数被跳过的填充
                    bool fill = exportFills && hasFill;
                    // A fill is counted as skipped once per path, not once per loop.
                    if (!exportFills && hasFill) skippedFillCount++;
                    bool hatched = false;
                    // Rings are collected only when a hatch will be built, so the list stays null
                    // otherwise.
                    List<List<double>> rings = fill ? new List<List<double>>() : null;
                    foreach (List<Point> loop in loops)
                    {
                        // Loops with fewer than two points are dropped silently and do not affect
                        // the unsupported count.
                        if (loop == null || loop.Count < 2) continue;
                        DxfExportEntity polyline = new DxfExportEntity
                        {
                            Kind = "LWPOLYLINE",
                            Layer = layer,
                            Closed = true
                        };
                        for (int i = 0; i < loop.Count; i++)
                        {
                            // Every point passes through the canvas-to-world transform, so DXF
                            // coordinates are world units rather than canvas pixels.
                            Point point = transform.ToWorld(loop[i].X, loop[i].Y);
                            polyline.Points.Add(point.X);
                            polyline.Points.Add(point.Y);
                        }
                        entities.Add(polyline);
                        // The hatch ring shares the polyline's own coordinate list, so the outline
                        // and the fill boundary stay identical.
                        if (fill) rings.Add(polyline.Points);
                    }
                    // All loops of one path go into a single HATCH, letting nested loops act as
                    // holes; filledCount rises by one per path, however many rings it has.
                    if (fill && rings.Count > 0) { entities.Add(MakeMultiRingHatch(rings, layer)); hatched = true; }
                    if (hatched) filledCount++;
                    continue;
                }
                // Visuals that are not path-data polylines are dispatched by type, and a false
                // result marks them unsupported.
                if (!ConvertVisual(visual, transform, exportFills, entities, layers, blockMap, blocks, ref filledCount, ref skippedFillCount)) unsupported++;
            }
            return unsupported;
        }

        /// <summary>
        /// Tests each visual type in a fixed order and returns true once one of them produces
        /// output; a visual that matches no branch, or that fails a branch's size checks, returns
        /// false.
        /// </summary>
        private static bool ConvertVisual(BaseVisual visual, CanvasTransform transform, bool exportFills, List<DxfExportEntity> entities, List<string> layers, Dictionary<string, DxfExportBlock> blockMap, List<DxfExportBlock> blocks, ref int filledCount, ref int skippedFillCount)
        {
            string layer = LayerNameOf(visual);
            LineVisual line = visual as LineVisual;
            if (line != null)
            {
                List<Point> points = line.GetPathPoints();
                // Each consecutive point pair becomes its own LINE; with fewer than two points no
                // entity is written, yet the visual still counts as handled.
                for (int i = 1; i < points.Count; i++)
                {
                    Point start = transform.ToWorld(points[i - 1].X, points[i - 1].Y);
                    Point end = transform.ToWorld(points[i].X, points[i].Y);
                    AddEntity(entities, layers, new DxfExportEntity { Kind = "LINE", Layer = layer, X = start.X, Y = start.Y, EndX = end.X, EndY = end.Y });
                }
                return true;
            }
            PolylineVisual polylineVisual = visual as PolylineVisual;
            // Needs at least two points; shorter polylines fall through to the later type checks.
            if (polylineVisual != null && polylineVisual.Points != null && polylineVisual.Points.Count >= 2)
            {
                DxfExportEntity polyline = new DxfExportEntity { Kind = "LWPOLYLINE", Layer = layer };
                for (int i = 0; i < polylineVisual.Points.Count; i++)
                {
                    Point point = transform.ToWorld(polylineVisual.Points[i].X, polylineVisual.Points[i].Y);
                    polyline.Points.Add(point.X);
                    polyline.Points.Add(point.Y);
                }
                // 首尾点重合（至少 3 点）则视为闭合多边形
                int count = polyline.Points.Count;
                // Six doubles are three points. For example, (0,0),(4,0),(4,3),(0,0) gives eight
                // doubles whose last pair matches the first, so it becomes a closed triangle of
                // six doubles.
                if (count >= 6 && Math.Abs(polyline.Points[0] - polyline.Points[count - 2]) < 1e-9 && Math.Abs(polyline.Points[1] - polyline.Points[count - 1]) < 1e-9)
                {
                    // Y is removed before X because removing index count-2 first would shift the Y
                    // value out of position count-1.
                    polyline.Points.RemoveAt(count - 1);   // 删除重复闭合点（两坐标）
                    polyline.Points.RemoveAt(count - 2);
                    polyline.Closed = true;
                }
                AddEntity(entities, layers, polyline);
                // Only closed outlines get a fill, since an open polyline has no boundary a hatch
                // could use.
                if (polyline.Closed && HasFill(polylineVisual))
                {
                    if (exportFills) { entities.Add(MakePolygonHatch(polyline.Points, layer)); filledCount++; }
                    else skippedFillCount++;
                }
                return true;
            }
            ShapeVisual shape = visual as ShapeVisual;
            if (shape != null)
            {
                string shapeType = shape.ShapeType ?? "";
                // A non-positive scale falls back to 1 so that divisions by the scale stay finite.
                double scale = transform.Scale > 0 ? transform.Scale : 1.0;
                if (shapeType == "Circle")
                {
                    // P1 is the centre and the P1–P2 distance is the radius in canvas units. For
                    // example, P1 (10,10) and P2 (13,14) give a length of 5, which is 2.5 world
                    // units at scale 2.
                    double radius = (shape.P2 - shape.P1).Length / scale;
                    // Written as a negated comparison so that NaN is rejected along with zero.
                    if (!(radius > 0)) return false;
                    Point center = transform.ToWorld(shape.P1.X, shape.P1.Y);
                    AddEntity(entities, layers, new DxfExportEntity { Kind = "CIRCLE", Layer = layer, X = center.X, Y = center.Y, Radius = radius });
                    // 有填充且非云线描边时才出填充
                    if (HasFill(shape) && !IsCloudStroke(shape))
                    {
                        if (!exportFills) { skippedFillCount++; }
                        else
                        {
                            DxfExportEntity hatch = new DxfExportEntity { Kind = "HATCH", Layer = layer };
                            // Edge kind 2 is a full 0–360° counter-clockwise arc, which closes the
                            // hatch boundary with a single edge.
                            hatch.HatchEdges.Add(new HatchEdge { Kind = 2, CenterX = center.X, CenterY = center.Y, Radius = radius, StartDeg = 0, EndDeg = 360, Ccw = true });
                            entities.Add(hatch);
                            filledCount++;
                        }
                    }
                    return true;
                }
                // Any ShapeType other than Circle or Ellipse, including an empty one, is treated
                // as a rectangle from here on.
                double width = Math.Abs(shape.P2.X - shape.P1.X);
                double height = Math.Abs(shape.P2.Y - shape.P1.Y);
                // Degenerate shapes with zero width or height, whether ellipse or rectangle, are
                // reported as unsupported.
                if (width <= 0 || height <= 0) return false;
                // The box midpoint is computed in canvas units before the transform, so it serves
                // as the centre of the ellipse.
                Point middle = transform.ToWorld((shape.P1.X + shape.P2.X) / 2.0, (shape.P1.Y + shape.P2.Y) / 2.0);
                if (shapeType == "Ellipse")
                {
                    // For example, a 40×20 box at scale 2 gives radii 10 and 5: the major radius
                    // is 10, the minor ratio 0.5, and the major axis is horizontal.
                    double radiusX = width / 2.0 / scale;
                    double radiusY = height / 2.0 / scale;
                    double major = Math.Max(radiusX, radiusY);
                    double minor = Math.Min(radiusX, radiusY);
                    bool vertical = radiusY > radiusX;
                    // Radii equal within 1e-9 produce a CIRCLE instead of a degenerate ELLIPSE.
                    if (Math.Abs(radiusX - radiusY) < 1e-9)
                    {
                        AddEntity(entities, layers, new DxfExportEntity { Kind = "CIRCLE", Layer = layer, X = middle.X, Y = middle.Y, Radius = radiusX });
                    }
                    else
                    {
                        AddEntity(entities, layers, new DxfExportEntity
                        {
                            Kind = "ELLIPSE",
                            Layer = layer,
                            X = middle.X,
                            Y = middle.Y,
                            Radius = major,
                            MinorRatio = major > 0 ? minor / major : 1.0,
                            MajorAxisVertical = vertical
                        });
                    }
                    // 同圆形：有填充且非云线描边时才出填充
                    if (HasFill(shape) && !IsCloudStroke(shape))
                    {
                        if (!exportFills) { skippedFillCount++; }
                        else
                        {
                            DxfExportEntity hatch = new DxfExportEntity { Kind = "HATCH", Layer = layer };
                            // Edge kind 3 is an elliptic arc; its major-axis vector lies along X
                            // or Y according to the vertical flag, and its length is the major
                            // radius.
                            hatch.HatchEdges.Add(new HatchEdge
                            {
                                Kind = 3,
                                CenterX = middle.X,
                                CenterY = middle.Y,
                                AxisX = vertical ? 0 : major,
                                AxisY = vertical ? major : 0,
                                Ratio = major > 0 ? minor / major : 1.0,
                                StartDeg = 0,
                                EndDeg = 360,
                                Ccw = true
                            });
                            entities.Add(hatch);
                            filledCount++;
                        }
                    }
                    return true;
                }
                // 矩形：导出闭合矩形轮廓，有填充时另出 HATCH
                DxfExportEntity rectangle = new DxfExportEntity { Kind = "LWPOLYLINE", Layer = layer, Closed = true };
                // The corners are taken in the order P1, (P2.X, P1.Y), P2, (P1.X, P2.Y), so the
                // outline winds consistently whichever corner P1 is.
                Point topLeft = transform.ToWorld(shape.P1.X, shape.P1.Y);
                Point topRight = transform.ToWorld(shape.P2.X, shape.P1.Y);
                Point bottomRight = transform.ToWorld(shape.P2.X, shape.P2.Y);
                Point bottomLeft = transform.ToWorld(shape.P1.X, shape.P2.Y);
                rectangle.Points.Add(topLeft.X);
                rectangle.Points.Add(topLeft.Y);
                rectangle.Points.Add(topRight.X);
                rectangle.Points.Add(topRight.Y);
                rectangle.Points.Add(bottomRight.X);
                rectangle.Points.Add(bottomRight.Y);
                rectangle.Points.Add(bottomLeft.X);
                rectangle.Points.Add(bottomLeft.Y);
                AddEntity(entities, layers, rectangle);
                if (HasFill(shape) && !IsCloudStroke(shape))
                {
                    if (exportFills) { entities.Add(MakePolygonHatch(rectangle.Points, layer)); filledCount++; }
                    else skippedFillCount++;
                }
                return true;
            }
            SmartAnnotationVisual annotation = visual as SmartAnnotationVisual;
            if (annotation != null)
            {
                string annotationType = annotation.ShapeType ?? "";
                // Only annotations whose type starts with the text prefix are exported; any other
                // annotation falls through and ends up unsupported.
                if (annotationType.StartsWith("文本"))
                {
                    // 文本写 TEXT 实体：锚点为外框左下角（无外框时取中心）
                    Point anchor;
                    // An empty bounds rectangle means there is no frame, so the annotation's
                    // centre is used as the anchor instead.
                    Rect bounds = annotation.GetBounds();
                    if (bounds.IsEmpty) anchor = transform.ToWorld(annotation.Center.X, annotation.Center.Y);
                    else anchor = transform.ToWorld(bounds.Left, bounds.Bottom);
                    // Text height is the font size converted to world units with a floor of 0.01.
                    // For example, a font size of 12 at scale 4 gives a height of 3.
                    AddEntity(entities, layers, new DxfExportEntity
                    {
                        Kind = "TEXT",
                        Layer = layer,
                        X = anchor.X,
                        Y = anchor.Y,
                        TextHeight = Math.Max(0.01, annotation.FontSize / (transform.Scale > 0 ? transform.Scale : 1.0)),
                        Text = annotation.TextContent ?? ""
                    });
                    return true;
                }
            }
            FreehandVisual freehand = visual as FreehandVisual;
            if (freehand != null)
            {
                // A stroke needs two points to form a spline.
                if (freehand.Points == null || freehand.Points.Count < 2) return false;
                // With fills off, the stroke counts as a skipped fill and also as unsupported in
                // the caller's total.
                if (!exportFills)
                {
                    skippedFillCount++;
                    return false;
                }
                // Exported freehand strokes are added to filledCount even though a SPLINE is not a
                // hatch.
                AddEntity(entities, layers, MakeSpline(freehand, transform, layer));
                filledCount++;
                return true;
            }
            RegularPolygonVisual regularPolygon = visual as RegularPolygonVisual;
            if (regularPolygon != null)
            {
                // Fewer than three sides, or a radius below 1, is rejected before any vertices are
                // computed.
                if (regularPolygon.Sides < 3 || regularPolygon.Radius < 1) return false;
                if (!exportFills)
                {
                    skippedFillCount++;
                    return false;
                }
                DxfExportEntity polygon = new DxfExportEntity { Kind = "LWPOLYLINE", Layer = layer, Closed = true };
                foreach (Point vertex in regularPolygon.ComputeVertices())
                {
                    Point point = transform.ToWorld(vertex.X, vertex.Y);
                    polygon.Points.Add(point.X);
                    polygon.Points.Add(point.Y);
                }
                // Fewer than three transformed vertices cannot form a closed polygon, so the
                // visual is reported unsupported.
                if (polygon.Points.Count < 6) return false;
                AddEntity(entities, layers, polygon);
                if (HasFill(regularPolygon) && !IsCloudStroke(regularPolygon)) entities.Add(MakePolygonHatch(polygon.Points, layer));
                filledCount++;
                return true;
            }
            SymbolVisual symbol = visual as SymbolVisual;
            if (symbol != null)
            {
                // Symbols are written only as block inserts, which happens when fills are
                // exported.
                if (!exportFills) { skippedFillCount++; return false; }
                AddEntity(entities, layers, MakeSymbolInsert(symbol, transform, layer, blockMap, blocks));
                filledCount++;
                return true;
            }
            // Reached by unmatched types and by a PolylineVisual with fewer than two points and no
            // path data.
            return false;
        }

        private static bool HasFill(BaseVisual visual)
        {
            // Any non-zero alpha counts as a fill, even a nearly transparent one.
            return visual != null && visual.FillColor.A > 0;
        }

        // 云线描边的图形不出填充
        private static bool IsCloudStroke(BaseVisual visual)
        {
            // Compared ordinally against the exact stroke-kind string.
            return visual != null && string.Equals(visual.StrokeKind, "云线", StringComparison.Ordinal);
        }

        private static void AddEntity(List<DxfExportEntity> entities, List<string> layers, DxfExportEntity entity)
        {
            // Hatches bypass this method and are added with entities.Add directly; they share the
            // outline's layer, which this call has already registered.
            entities.Add(entity);
            AddLayer(layers, LayerOf(entity));
        }

        private static void AddLayer(List<string> layers, string layer)
        {
            // Null or whitespace layer names map to "0", matching LayerNameOf, so both paths
            // register the same name.
            string name = (layer ?? "").Trim();
            if (name.Length == 0) name = "0";
            // A linear, case-sensitive lookup keeps the list free of duplicates in first-seen
            // order.
            if (!layers.Contains(name)) layers.Add(name);
        }

        private static string LayerOf(DxfExportEntity entity)
        {
            return entity != null ? entity.Layer : "0";
        }

        private static string LayerNameOf(BaseVisual visual)
        {
            // Null visuals, null names and blank names all map to layer "0".
            string name = (visual != null ? visual.LayerName : "") ?? "";
            name = name.Trim();
            return name.Length != 0 ? name : "0";
        }

        private static DxfExportEntity MakePolygonHatch(List<double> points, string layer)
        {
            DxfExportEntity hatch = new DxfExportEntity { Kind = "HATCH", Layer = layer };
            hatch.HatchEdges.AddRange(PolygonEdges(points));
            return hatch;
        }

        // 闭合多边形（x, y 交替的坐标列）→ HATCH 直线边界
        private static List<HatchEdge> PolygonEdges(List<double> points)
        {
            List<HatchEdge> edges = new List<HatchEdge>();
            // An odd trailing value is ignored, and a null list yields no edges.
            int count = points != null ? points.Count / 2 : 0;
            for (int i = 0; i < count; i++)
            {
                // The modulo wraps the last vertex back to the first, closing the boundary.
                int next = (i + 1) % count;
                edges.Add(new HatchEdge { Kind = 1, StartX = points[i * 2], StartY = points[i * 2 + 1], EndX = points[next * 2], EndY = points[next * 2 + 1] });
            }
            return edges;
        }

        // 多环 HATCH：按嵌套深度排序（外环在前）；深度 0 标 1（外环），深度 1 标 16（洞），更深标 0
        private static DxfExportEntity MakeMultiRingHatch(IList<List<double>> rings, string layer)
        {
            // Ring depths are stored on the comparer so that the sort can order ring indices by
            // depth.
            HatchDepthComparer comparer = new HatchDepthComparer();
            DxfExportEntity hatch = new DxfExportEntity { Kind = "HATCH", Layer = layer };
            int count = rings != null ? rings.Count : 0;
            comparer.depths = new int[count];
            for (int i = 0; i < count; i++)
            {
                List<double> ring = rings[i];
                // Rings of fewer than three points keep depth 0 and are never tested as containers
                // of other rings.
                if (ring == null || ring.Count < 6) continue;
                double x = ring[0];
                double y = ring[1];
                int depth = 0;
                for (int j = 0; j < count; j++)
                {
                    // A ring's depth is the number of other rings that contain its first vertex.
                    // For example, a square with a hole gives the outer square depth 0 and the
                    // hole depth 1.
                    if (j != i && rings[j] != null && rings[j].Count >= 6 && PointInPolygon(rings[j], x, y)) depth++;
                }
                comparer.depths[i] = depth;
            }
            List<int> order = new List<int>(count);
            for (int i = 0; i < count; i++) order.Add(i);
            // Ascending depth puts outer rings first, and ties keep their original order.
            order.Sort(comparer.Compare);
            foreach (int index in order)
            {
                hatch.HatchRings.Add(PolygonEdges(rings[index]));
                // In the square-with-hole example, the rings come out in the order outer then
                // hole, with flags 1 then 16.
                hatch.HatchRingFlags.Add(comparer.depths[index] == 0 ? 1 : comparer.depths[index] == 1 ? 16 : 0);
            }
            return hatch;
        }

        private static bool PointInPolygon(List<double> points, double x, double y)
        {
            int count = points.Count / 2;
            bool inside = false;
            int i = 0;
            // Even-odd ray casting: j trails i, starting from the last vertex, so each edge (j,i)
            // is tested once, including the closing edge.
            for (int j = count - 1; i < count; j = i++)
            {
                double xi = points[i * 2];
                double yi = points[i * 2 + 1];
                double xj = points[j * 2];
                double yj = points[j * 2 + 1];
                // The division runs only when the edge straddles y, so yi and yj differ; each
                // crossing of the horizontal ray to the right toggles the result.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        // 自由笔迹 → 夹紧均匀 B 样条（阶数不超过 3）
        private static DxfExportEntity MakeSpline(FreehandVisual freehand, CanvasTransform transform, string layer)
        {
            DxfExportEntity spline = new DxfExportEntity { Kind = "SPLINE", Layer = layer };
            int pointCount = 0;
            for (int i = 0; i < freehand.Points.Count; i++)
            {
                Point point = transform.ToWorld(freehand.Points[i].X, freehand.Points[i].Y);
                spline.Points.Add(point.X);
                spline.Points.Add(point.Y);
                pointCount++;
            }
            // The degree drops below 3 when there are too few points. Two points give degree 1,
            // and four or more give degree 3.
            int degree = Math.Min(3, Math.Max(1, pointCount - 1));
            spline.SplineDegree = degree;
            // Degree+1 repeated end knots clamp the curve to its first and last points.
            for (int i = 0; i <= degree; i++) spline.Knots.Add(0.0);
            // The knot count totals points+degree+1. For example, 5 points at degree 3 give 4
            // zeros, one interior knot of 0.5 and 4 ones, which is 9 knots.
            int interior = pointCount - degree - 1;
            for (int i = 1; i <= interior; i++) spline.Knots.Add((double)i / (interior + 1));
            for (int i = 0; i <= degree; i++) spline.Knots.Add(1.0);
            return spline;
        }

        private static string SymbolBlockAlias(string symbolName)
        {
            // The alias depends on the symbol's position in SymbolKeys, not on its name text.
            int index = Array.IndexOf(SymbolVisual.SymbolKeys, symbolName);
            // A name not found in SymbolKeys falls back to the first alias.
            if (index < 0) return "CHECK";
            if (index < SymBlockAliases.Length) return SymBlockAliases[index];
            // Positions beyond the alias table get numbered names. For example, position 5 gives
            // "K5".
            return "K" + index.ToString();
        }

        // 符号按种类生成一次块定义（实心 HATCH），之后以 INSERT 引用
        private static DxfExportEntity MakeSymbolInsert(SymbolVisual symbol, CanvasTransform transform, string layer, Dictionary<string, DxfExportBlock> blockMap, List<DxfExportBlock> blocks)
        {
            // The kind is normalised to a name first, so that the prototype and the alias agree.
            string symbolName = SymbolVisual.SymbolName(symbol.SymbolKind);
            string alias = SymbolBlockAlias(symbolName);
            string blockName = "ANN_SYM_" + alias;
            // The first symbol of each kind builds the block; later ones only add an INSERT that
            // references it.
            if (!blockMap.ContainsKey(blockName))
            {
                DxfExportBlock block = new DxfExportBlock { Name = blockName };
                double scale = transform.Scale > 0 ? transform.Scale : 1.0;
                // The prototype sits at the origin at scale 1, so the block geometry is centred on
                // the insertion point.
                SymbolVisual prototype = new SymbolVisual { Center = new Point(0, 0), Scale = 1.0, SymbolKind = symbolName };
                foreach (Point[] poly in prototype.TaperedPolys())
                {
                    if (poly == null || poly.Length < 3) continue;
                    DxfExportEntity hatch = new DxfExportEntity { Kind = "HATCH", Layer = "0" };
                    for (int i = 0; i < poly.Length; i++)
                    {
                        Point start = poly[i];
                        Point end = poly[(i + 1) % poly.Length];
                        // Block coordinates are divided by the canvas scale and Y is negated; the
                        // symbol's own scale and rotation are applied later by the INSERT, not
                        // baked into the block.
                        hatch.HatchEdges.Add(new HatchEdge { Kind = 1, StartX = start.X / scale, StartY = -start.Y / scale, EndX = end.X / scale, EndY = -end.Y / scale });
                    }
                    block.Entities.Add(hatch);
                }
                Rect dot = prototype.DotRect();
                if (!dot.IsEmpty)
                {
                    DxfExportEntity dotHatch = new DxfExportEntity { Kind = "HATCH", Layer = "0" };
                    // The dot is filled as a full-circle hatch centred in its rectangle, with a
                    // radius of half its width.
                    dotHatch.HatchEdges.Add(new HatchEdge { Kind = 2, CenterX = (dot.X + dot.Width / 2.0) / scale, CenterY = -(dot.Y + dot.Height / 2.0) / scale, Radius = dot.Width / 2.0 / scale, StartDeg = 0, EndDeg = 360, Ccw = true });
                    block.Entities.Add(dotHatch);
                }
                // The block is registered in both the per-call map and the caller's list, so it is
                // written once.
                blockMap[blockName] = block;
                blocks.Add(block);
            }
            Point insertPoint = transform.ToWorld(symbol.Center.X, symbol.Center.Y);
            // The insert point is the transformed symbol centre, and X and Y take the same scale
            // factor.
            return new DxfExportEntity { Kind = "INSERT", Layer = layer, BlockName = blockName, X = insertPoint.X, Y = insertPoint.Y, ScaleX = symbol.Scale, ScaleY = symbol.Scale, RotationDeg = symbol.RotationDeg };
        }

        /// <summary>
        /// Indexed by position in SymbolVisual.SymbolKeys.
        /// </summary>
        private static readonly string[] SymBlockAliases = new string[] { "CHECK", "CROSS", "QUESTION", "EXCLAM" };

        /// <summary>
        /// Orders ring indices by the depths array, which must be filled in before sorting.
        /// </summary>
        private sealed class HatchDepthComparer
        {
            public int[] depths;

            internal int Compare(int left, int right)
            {
                // Subtraction is safe because depths and indices are small non-negative counts.
                if (depths[left] != depths[right]) return depths[left] - depths[right];
                return left - right;
            }
        }
    }
}
