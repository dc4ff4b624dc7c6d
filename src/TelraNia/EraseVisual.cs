/*
 * Models an erase region over PDF content that is painted either as a grid of small square cells
 * or as one solid cover, clipped to a rectangle, circle, ellipse or polygon. StartPoint and
 * EndPoint form the box used for drawing, hit testing, handles and snapping. Polygon shapes also
 * keep their vertices in Poly, which MoveHandle rescales and Move translates along with the box.
 * Render builds the clip geometry, takes a cached frozen brush derived from CoverColor and
 * CoverOpacity, and for the mosaic style lays out cells with CellPlan and CellRect. HitTestHandle
 * returns the handle names that MoveHandle accepts, and both edit methods finish by calling
 * Render.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    /// <summary>
    /// 擦除对象（PDF 内容擦除）：以马赛克或纯色覆盖遮住矩形、圆形、椭圆或多边形区域。
    /// </summary>
    public class EraseVisual : BaseVisual
    {
        /// <summary>
        /// StyleMosaic and StyleBlank are stored style values that equal built-in names, which
        /// OptionCodec maps to "mosaic" and "blank". The Label constants are the display texts, so
        /// mosaic shows the same text while blank shows a different one.
        /// </summary>
        public const string StyleMosaic = "马赛克";
        public const string StyleBlank = "留白";
        public const string StyleMosaicLabel = "马赛克";
        public const string StyleBlankLabel = "纯色覆盖";
        public const double DefaultBlock = 10.0;
        public const double MinBlock = 2.0;
        public const double MaxBlock = 200.0;
        public const double DefaultOpacity = 1.0;
        public const double MinOpacity = 0.05;
        /// <summary>
        /// With GapRatio 0.2, each cell fills 80% of its step and leaves 10% empty on each side.
        /// </summary>
        public const double GapRatio = 0.2;
        public const int MaxCells = 1200;

        /// <summary>
        /// Brush cache for CoverBrush. _coverBrushReady tells a stored colour apart from the
        /// default Color the field starts with.
        /// </summary>
        private Brush _coverBrush;
        private Color _coverBrushCache;
        private bool _coverBrushReady;

        public static readonly Color BlankColor = Colors.White;
        public static readonly Color MosaicColor = Color.FromRgb(128, 128, 128);

        public static string StyleLabelOf(string style)
        {
            return IsMosaic(style) ? StyleMosaicLabel : StyleBlankLabel;
        }

        public EraseVisual() { }

        public static Color DefaultCoverOf(string style)
        {
            return IsMosaic(style) ? MosaicColor : BlankColor;
        }

        public Point StartPoint { get; set; } = new Point();
        public Point EndPoint { get; set; } = new Point();
        public EraseShapeKind Shape { get; set; }
        // 多边形形状时使用的顶点；为 null 或不足三点时不生成几何。
        public List<Point> Poly { get; set; }
        /// <summary>
        /// The defaults pair the mosaic style with its gray. Setting EraseStyle later does not
        /// change CoverColor by itself.
        /// </summary>
        public string EraseStyle { get; set; } = StyleMosaic;
        public Color CoverColor { get; set; } = MosaicColor;
        public double CoverOpacity { get; set; } = DefaultOpacity;
        public double Block { get; set; } = DefaultBlock;
        // 最近一次擦除的统计计数。
        public int RemovedPdfObjects { get; set; }
        public int RemovedOwnObjects { get; set; }
        public int CutPdfObjects { get; set; }
        public int DegradedPdfObjects { get; set; }
        public int CoveredOnlyImage { get; set; }
        public int SkippedPdfObjects { get; set; }
        public int RewrittenImage { get; set; }

        public static bool IsMosaic(string style)
        {
            // This is exact ordinal equality, so null, the code "mosaic" or any other text counts
            // as blank in StyleLabelOf, DefaultCoverOf and Render.
            return style == StyleMosaic;
        }

        public Rect BoxRect()
        {
            // Rect built from two points normalizes them, so the box is valid whichever corner
            // StartPoint holds.
            return new Rect(StartPoint, EndPoint);
        }

        public static double ClampOpacity(double v)
        {
            // Non-finite input resets to fully opaque. Other values are kept in [0.05, 1], so a
            // cover never becomes fully transparent.
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                return 1.0;
            }
            if (v < MinOpacity)
            {
                return MinOpacity;
            }
            if (v > 1.0)
            {
                return 1.0;
            }
            return v;
        }

        public static double ClampBlock(double v)
        {
            // Non-finite or non-positive sizes fall back to DefaultBlock (10), not MinBlock. Other
            // values are clamped to [2, 200], so 0.5 gives 2 and 500 gives 200.
            if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0)
            {
                return DefaultBlock;
            }
            if (v < MinBlock)
            {
                return MinBlock;
            }
            if (v > MaxBlock)
            {
                return MaxBlock;
            }
            return v;
        }

        public Color EffectiveColor()
        {
            // For example, opacity 0.5 gives 127.5, which Math.Round rounds to even as 128, and
            // the minimum 0.05 gives 12.75, which rounds to 13. CoverColor's own alpha is
            // replaced.
            var aByte = (byte)Math.Round(ClampOpacity(CoverOpacity) * 255);
            return Color.FromArgb(aByte, CoverColor.R, CoverColor.G, CoverColor.B);
        }

        public EraseRegion Region()
        {
            // A polygon with null Poly passes an empty list, so the region always receives a list.
            // Every other shape is described by the box.
            return Shape == EraseShapeKind.Polygon
                ? EraseRegion.MakePolygon(Poly ?? new List<Point>())
                : EraseRegion.MakeBox(BoxRect(), Shape);
        }

        public List<Point> OutlinePts()
        {
            return Region().Outline();
        }

        public override Rect GetBounds()
        {
            // 多边形时取包围盒与多边形区域外接框的并集。
            var box = BoxRect();
            if (Shape != EraseShapeKind.Polygon || Poly == null || Poly.Count == 0)
                return box;
            var poly = Region().Bounds;
            if (poly.IsEmpty)
                return box;
            // For example, a box from (0,0) to (10,10) and a polygon spanning (5,5) to (20,8) give
            // bounds from (0,0) to (20,10).
            double l = Math.Min(box.Left, poly.Left);
            double t = Math.Min(box.Top, poly.Top);
            double r = Math.Max(box.Right, poly.Right);
            double b = Math.Max(box.Bottom, poly.Bottom);
            return new Rect(l, t, r - l, b - t);
        }

        // 马赛克格规划：步长为 ClampBlock(block)，格数超过 MaxCells 时放大步长；
        // 格边长 = 步长 ×（1 - GapRatio）。
        public static void CellPlan(Rect box, double block, out double step, out double size, out int cols, out int rows)
        {
            double w = Math.Max(0.0, box.Width);
            double h = Math.Max(0.0, box.Height);
            double clamped = ClampBlock(block);
            if (w > 0.0 && h > 0.0)
            {
                // The step grows so the cell count stays near MaxCells. For a 600×400 box with
                // block 10, minb = sqrt(240000/1200) ≈ 14.14, which gives 43 columns, 29 rows and
                // a cell size of about 11.31. The ceilings can push the count slightly above
                // MaxCells, here to 1247. A zero-width or zero-height box skips this step and
                // still gets one column and one row.
                double minb = Math.Sqrt(w * h / MaxCells);
                if (clamped < minb)
                {
                    clamped = minb;
                }
            }
            int numCols = Math.Max(1, (int)Math.Ceiling(w / clamped));
            int numRows = Math.Max(1, (int)Math.Ceiling(h / clamped));
            double s = clamped;
            double z = clamped * (1.0 - GapRatio);
            step = s;
            size = z;
            cols = numCols;
            rows = numRows;
        }

        // 第 (i,j) 格：size×size，在步长格内居中。
        public static Rect CellRect(Rect box, double step, double size, int i, int j)
        {
            // Cells start at the box's top-left corner and are centred in their step-sized slots.
            // With step 10 and size 8, cell (2,0) starts at Left + 21. The last column or row can
            // run past the box, and Render's clip trims it.
            double x = box.Left + i * step + (step - size) / 2.0;
            double y = box.Top + j * step + (step - size) / 2.0;
            return new Rect(x, y, size, size);
        }

        public Geometry BuildGeometry()
        {
            var box = BoxRect();
            // 过小的区域不生成几何。
            if (box.Width < 0.5 || box.Height < 0.5)
                return null;
            switch (Shape)
            {
                case EraseShapeKind.Rect:
                {
                    var rg = new RectangleGeometry(box);
                    // Freezing makes the geometry immutable, so it can be returned and reused
                    // without change tracking.
                    rg.Freeze();
                    return rg;
                }
                case EraseShapeKind.Circle:
                {
                    // The smaller side sets the radius, so the circle fits centred in the box: a
                    // 100×40 box gives radius 20.
                    double rad = Math.Min(box.Width, box.Height) / 2.0;
                    if (rad <= 0)
                    {
                        return null;
                    }
                    var cc = new EllipseGeometry(new Point(box.Left + box.Width / 2.0,
                        box.Top + box.Height / 2.0), rad, rad);
                    cc.Freeze();
                    return cc;
                }
                case EraseShapeKind.Ellipse:
                {
                    var ce = new EllipseGeometry(new Point(box.Left + box.Width / 2.0,
                        box.Top + box.Height / 2.0), box.Width / 2.0, box.Height / 2.0);
                    ce.Freeze();
                    return ce;
                }
                case EraseShapeKind.Polygon:
                {
                    var pts = Poly;
                    // The size check above uses the box, not the vertices, so a polygon whose box
                    // is under 0.5 units also gets no geometry.
                    if (pts == null || pts.Count < 3)
                    {
                        return null;
                    }
                    var fig = new PathFigure { StartPoint = pts[0], IsClosed = true, IsFilled = true };
                    var seg = new PolyLineSegment();
                    for (int i = 1; i < pts.Count; i++)
                    {
                        seg.Points.Add(pts[i]);
                    }
                    fig.Segments.Add(seg);
                    var pg = new PathGeometry();
                    pg.Figures.Add(fig);
                    // Under EvenOdd, areas enclosed by crossing edges are left out of the fill,
                    // and so out of the clip.
                    pg.FillRule = FillRule.EvenOdd;
                    pg.Freeze();
                    return pg;
                }
                default:
                {
                    // Any other shape value is drawn as the box.
                    var rg = new RectangleGeometry(box);
                    rg.Freeze();
                    return rg;
                }
            }
        }

        // 覆盖画刷：按有效颜色缓存的单色冻结画刷。
        public Brush CoverBrush()
        {
            var col = EffectiveColor();
            // The brush is rebuilt only when CoverColor's RGB or the clamped opacity changes.
            // Otherwise the same frozen instance is reused across renders.
            if (_coverBrushReady && _coverBrushCache == col && _coverBrush != null)
            {
                return _coverBrush;
            }
            var b = new SolidColorBrush(col);
            b.Freeze();
            _coverBrush = b;
            _coverBrushCache = col;
            _coverBrushReady = true;
            return b;
        }

        public override void Render()
        {
            // When ClearIfHidden returns true, Render stops before opening a drawing context.
            if (ClearIfHidden())
            {
                return;
            }
            using (var dc = RenderOpen())
            {
                var box = BoxRect(); var geom = BuildGeometry();
                if (geom == null || box.Width < 0.5 || box.Height < 0.5)
                    return;
                var brush = CoverBrush();
                // The clip makes both the cell grid and the solid box fill follow the circle,
                // ellipse or polygon. It is popped before selection drawing, so the outline and
                // handles are not clipped.
                dc.PushClip(geom);
                if (IsMosaic(EraseStyle))
                {
                    double step, size; int cols, rows;
                    CellPlan(box, Block, out step, out size, out cols, out rows);
                    for (int j = 0; j < rows; j++)
                    {
                        for (int i = 0; i < cols; i++)
                        {
                            dc.DrawRectangle(brush, null, CellRect(box, step, size, i, j));
                        }
                    }
                }
                else
                {
                    dc.DrawRectangle(brush, null, box);
                }
                dc.Pop();
                if (IsSelected)
                {
                    DrawSelectionBox(dc, box);
                    // The selected state adds a 1.2-wide outline along the actual shape, the eight
                    // handles in the same order HitTestHandle tests them, and the lock overlay.
                    var rp = FrozenPen(Color.FromRgb(0, 114, 198), 1.2, PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat);
                    dc.DrawGeometry(null, rp, geom);
                    var hs = new Point[]
                    {
                        box.TopLeft, box.TopRight, box.BottomLeft, box.BottomRight,
                        new Point(box.Left + box.Width / 2.0, box.Top),
                        new Point(box.Left + box.Width / 2.0, box.Bottom),
                        new Point(box.Left, box.Top + box.Height / 2.0),
                        new Point(box.Right, box.Top + box.Height / 2.0)
                    };
                    DrawHandles(dc, hs);
                    DrawLockedOverlay(dc, box);
                }
            }
        }

        public override string HitTestHandle(Point p)
        {
            var box = BoxRect();
            if (box.Width < 0.5 || box.Height < 0.5)
            {
                return null;
            }
            // When IsLocked is set, handle tests are skipped, so the result can only be "body" or
            // null.
            if (!IsLocked)
            {
                var tl = box.TopLeft;
                var tr = box.TopRight;
                var bl = box.BottomLeft;
                var br = box.BottomRight;
                var mt = new Point(box.Left + box.Width / 2.0, box.Top);
                var mb = new Point(box.Left + box.Width / 2.0, box.Bottom);
                var ml = new Point(box.Left, box.Top + box.Height / 2.0);
                var mr = new Point(box.Right, box.Top + box.Height / 2.0);
                // Handles are tried in a fixed order, each within radius 8, so on a small box
                // where several are in reach, corners win over midpoints and TL wins first. In a
                // 10×10 box, TL and MT are only 5 apart.
                if ((p - tl).Length <= 8.0)
                {
                    return "TL";
                }
                if ((p - tr).Length <= 8.0)
                {
                    return "TR";
                }
                if ((p - bl).Length <= 8.0)
                {
                    return "BL";
                }
                if ((p - br).Length <= 8.0)
                {
                    return "BR";
                }
                if ((p - mt).Length <= 8.0)
                {
                    return "MT";
                }
                if ((p - mb).Length <= 8.0)
                {
                    return "MB";
                }
                if ((p - ml).Length <= 8.0)
                {
                    return "ML";
                }
                if ((p - mr).Length <= 8.0)
                {
                    return "MR";
                }
            }
            // 区域内部或靠近轮廓均算命中。
            var rg = Region();
            var loop = rg.Outline();
            // A point counts as "body" when it is inside a valid region or within 8 of its
            // outline. The outline needs at least three points.
            if (rg.IsValid && rg.Contains(p))
            {
                return "body";
            }
            if (loop.Count >= 3 && EraseCut.DistToLoop(p, loop) <= 8.0)
            {
                return "body";
            }
            // 矩形另以外扩 3 的包围盒判定。
            if (Shape == EraseShapeKind.Rect)
            {
                var hb = box;
                // Inflating by 3 grows each side, so a 100×50 box accepts points inside 106×56.
                hb.Inflate(3, 3);
                if (!hb.Contains(p))
                {
                    return null;
                }
                return "body";
            }
            return null;
        }

        public override void MoveHandle(string h, Point p)
        {
            var box = BoxRect();
            double l = box.Left, t = box.Top, r = box.Right, b = box.Bottom;
            // Corner handles set two edges and midpoint handles set one. Unknown names, including
            // "body", return without changing anything or rendering.
            switch (h)
            {
                case "TL":
                    l = p.X;
                    t = p.Y;
                    break;
                case "TR":
                    r = p.X;
                    t = p.Y;
                    break;
                case "BL":
                    l = p.X;
                    b = p.Y;
                    break;
                case "BR":
                    r = p.X;
                    b = p.Y;
                    break;
                case "MT":
                    t = p.Y;
                    break;
                case "MB":
                    b = p.Y;
                    break;
                case "ML":
                    l = p.X;
                    break;
                case "MR":
                    r = p.X;
                    break;
                default:
                    return;
            }
            // Width and height are floored at 1e-6, so dragging an edge past the opposite one
            // collapses the box instead of flipping it. For a box from left 10 to right 50,
            // dragging ML to 70 gives l = 70 and width 1e-6, so the box runs from 70 to about
            // 70.000001.
            var box0 = new Rect(l, t, Math.Max(1e-6, r - l), Math.Max(1e-6, b - t));
            StartPoint = box0.TopLeft;
            EndPoint = box0.BottomRight;
            // 多边形顶点随包围盒缩放。
            if (Shape == EraseShapeKind.Polygon && Poly != null && Poly.Count > 0)
            {
                // Each vertex keeps its relative place in the box. If the box shrinks from 0–100
                // to 0–50 wide, a vertex at x = 80 moves to 40. This relies on box holding the old
                // bounds, and an old side of near-zero size keeps scale 1.
                double sx = box.Width > 1e-9 ? box0.Width / box.Width : 1.0;
                double sy = box.Height > 1e-9 ? box0.Height / box.Height : 1.0;
                for (int i = 0; i < Poly.Count; i++)
                {
                    Poly[i] = new Point(box0.Left + (Poly[i].X - box.Left) * sx,
                        box0.Top + (Poly[i].Y - box.Top) * sy);
                }
            }
            Render();
        }

        public override void Move(Vector d, HashSet<BaseVisual> movingNow = null)
        {
            // The box corners and the vertices shift by the same d, which keeps a polygon aligned
            // with its box.
            StartPoint += d;
            EndPoint += d;
            if (Shape == EraseShapeKind.Polygon && Poly != null)
            {
                for (int i = 0; i < Poly.Count; i++)
                {
                    Poly[i] += d;
                }
            }
            Render();
        }

        public override IEnumerable<Point> GetSnapPoints()
        {
            var box = BoxRect();
            // The four box corners and the centre are offered, never the polygon vertices.
            yield return box.TopLeft;
            yield return box.TopRight;
            yield return box.BottomLeft;
            yield return box.BottomRight;
            yield return new Point(box.Left + box.Width / 2.0, box.Top + box.Height / 2.0);
        }

        public EraseVisual CloneErase()
        {
            // Copies the shape, style, colour, statistics, MainColor and LineWidth. Selection and
            // lock state and the brush cache are not among the copied properties, so the clone
            // builds its own brush on first use.
            var v = new EraseVisual
            {
                StartPoint = StartPoint,
                EndPoint = EndPoint,
                Shape = Shape,
                EraseStyle = EraseStyle,
                IsHidden = IsHidden,
                CoverColor = CoverColor,
                CoverOpacity = CoverOpacity,
                Block = Block,
                RemovedPdfObjects = RemovedPdfObjects,
                RemovedOwnObjects = RemovedOwnObjects,
                CutPdfObjects = CutPdfObjects,
                DegradedPdfObjects = DegradedPdfObjects,
                CoveredOnlyImage = CoveredOnlyImage,
                RewrittenImage = RewrittenImage,
                SkippedPdfObjects = SkippedPdfObjects,
                MainColor = MainColor,
                LineWidth = LineWidth
            };
            if (Poly != null)
            {
                // Poly gets a new list of Point values, so later vertex edits on either visual
                // leave the other unchanged.
                v.Poly = new List<Point>(Poly);
            }
            return v;
        }

        public string ShapeName()
        {
            return EraseShapes.NameOf(Shape);
        }
    }
}
