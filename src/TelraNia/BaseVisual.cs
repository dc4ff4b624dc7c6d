/*
 * Provides the shared drawing toolkit for canvas shapes built on DrawingVisual. It includes cached
 * frozen brushes, pens and typefaces, thin-line stroke widths and pixel snapping, the cloud-stroke
 * bubble generator, selection and lock decorations, hit-distance tests and arrow-cap geometry.
 * Subclasses implement Render, Move and the handle members, open their drawing through OpenRender,
 * and call these protected helpers while drawing. The static ThinLineMode, ThinLineWidth and
 * RenderPxPerUnit values are read on each call to the width and snapping helpers, so a change only
 * shows once shapes render again. Cloud strokes flow from CloudArcs into a CloudBubble list, which
 * CloudArcGeometry draws and CloudChain turns into one outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    public abstract class BaseVisual : DrawingVisual
    {
        /// <summary>
        /// Shared limits for the brush, pen and typeface caches: a cache is trimmed only once it
        /// holds more than FrozenCacheCap entries, and then its FrozenCacheDrop oldest entries are
        /// removed.
        /// </summary>
        private const int FrozenCacheCap = 512, FrozenCacheDrop = 128;
        /// <summary>
        /// Each cache dictionary has a matching queue that records keys in insertion order, so
        /// eviction is first-in first-out rather than least-recently-used.
        /// </summary>
        private static readonly Dictionary<Color, SolidColorBrush> _frozenBrushes = new Dictionary<Color, SolidColorBrush>();
        private static readonly Dictionary<(Color, double, PenLineJoin, PenLineCap, PenLineCap), Pen> _frozenPens = new Dictionary<(Color, double, PenLineJoin, PenLineCap, PenLineCap), Pen>();
        private static readonly Queue<Color> _brushOrder = new Queue<Color>();
        private static readonly Queue<(Color, double, PenLineJoin, PenLineCap, PenLineCap)> _penOrder = new Queue<(Color, double, PenLineJoin, PenLineCap, PenLineCap)>();
        /// <summary>
        /// The 14-unit pen with an almost invisible brush gives thin strokes a wider band that
        /// still catches hit tests.
        /// </summary>
        protected static readonly Pen HitPen14 = MakeHitPen(14.0);

        /// <summary>
        /// These three globals feed HairlineStrokePx. Thin-line behaviour is active only when
        /// ThinLineMode is true, and pixel snapping also needs RenderPxPerUnit above zero; the
        /// value 0 disables snapping.
        /// </summary>
        public static bool ThinLineMode { get; set; } = false;
        public static double ThinLineWidth = 1.0;
        public static double RenderPxPerUnit = 0.0;

        protected static readonly Pen CloudTrackPen = MakePen(Color.FromRgb(0, 0x72, 0xC6), 1.2);

        private static readonly Dictionary<string, Typeface> _typefaceCache = new Dictionary<string, Typeface>();
        private static readonly Queue<string> _typefaceOrder = new Queue<string>();

        /// <summary>
        /// Decoration resources are frozen once at type initialisation and shared by every
        /// instance.
        /// </summary>
        private static readonly Pen HandleBorderPen = MakePen(Color.FromRgb(0, 114, 198), 1.2);
        private static readonly Brush SelectionFillBrush = MakeBrush(Color.FromArgb(25, 0x00, 0x78, 0xD7));
        private static readonly Pen SelectionBorderPen = MakePen(Color.FromRgb(0, 114, 198), 1.5);
        private static readonly Pen CircleHandlePen = MakePen(Colors.OrangeRed, 1.2);
        private static readonly Pen LockedDashPen = MakePen(Color.FromArgb(210, 0xD2, 0x5F, 0x00), 1.5, 5, 3);
        private static readonly Brush LockedFillBrush = MakeBrush(Color.FromArgb(18, 0xFF, 0x8C, 0x00));

        protected static readonly Pen PendingBorderPen = MakePen(Color.FromRgb(0, 120, 215), 1.4, 5, 3);
        protected static readonly Pen PendingAnchorPen = MakePen(Color.FromRgb(0, 120, 215), 1.6);
        protected static readonly Brush PendingAnchorFill = MakeBrush(Color.FromArgb(235, 255, 255, 255));

        private static readonly Brush LockBadgeBrush = MakeBrush(Color.FromRgb(210, 90, 0));
        private static readonly Pen LockBadgeShacklePen = MakePen(Color.FromRgb(210, 90, 0), 2.2);
        private static readonly Pen LockBadgeBodyPen = MakePen(Colors.White, 0.6);

        /// <summary>
        /// Move receives an optional set that is handed on unchanged to snap followers through
        /// MoveSnapFollowers. HitTestHandle returns a handle name, which MoveHandle later takes
        /// back.
        /// </summary>
        public abstract void Render();
        public abstract void Move(Vector delta, HashSet<BaseVisual> moved = null);
        public abstract string HitTestHandle(Point p);
        public abstract void MoveHandle(string handle, Point p);

        /// <summary>
        /// Returns one shared frozen brush per colour and creates it on the first request.
        /// </summary>
        protected static SolidColorBrush FrozenBrush(Color c)
        {
            if (!_frozenBrushes.TryGetValue(c, out SolidColorBrush b))
            {
                // Trimming runs only on a miss. For example, when the cache holds 513 colours and
                // a new one arrives, the 128 oldest are dropped and the new one is added, which
                // leaves 386.
                if (_frozenBrushes.Count > FrozenCacheCap)
                    for (int i = 0; i < FrozenCacheDrop && _brushOrder.Count > 0; i++)
                        _frozenBrushes.Remove(_brushOrder.Dequeue());
                b = new SolidColorBrush(c);
                b.Freeze();
                _frozenBrushes[c] = b;
                _brushOrder.Enqueue(c);
            }
            return b;
        }

        /// <summary>
        /// Builds a pen whose brush has alpha 1, so it draws nothing visible but still has a
        /// painted brush.
        /// </summary>
        private static Pen MakeHitPen(double w)
        {
            var b = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
            b.Freeze();
            var p = new Pen(b, w);
            p.Freeze();
            return p;
        }

        /// <summary>
        /// Imported geometry is drawn without the widened hit band.
        /// </summary>
        protected void DrawHitStroke(DrawingContext dc, Geometry geo)
        {
            if (!IsImportedGeometry)
                dc.DrawGeometry(null, HitPen14, geo);
        }

        /// <summary>
        /// The cache key holds colour, width, join and both caps, so pens that differ in any of
        /// these are cached separately. The brush comes from FrozenBrush, and the pen cache evicts
        /// on its own regardless of the brush cache.
        /// </summary>
        protected static Pen FrozenPen(Color c, double width, PenLineJoin join = PenLineJoin.Miter,
            PenLineCap startCap = PenLineCap.Flat, PenLineCap endCap = PenLineCap.Flat)
        {
            var key = (c, width, join, startCap, endCap);
            if (!_frozenPens.TryGetValue(key, out Pen p))
            {
                if (_frozenPens.Count > FrozenCacheCap)
                    for (int i = 0; i < FrozenCacheDrop && _penOrder.Count > 0; i++)
                        _frozenPens.Remove(_penOrder.Dequeue());
                p = new Pen(FrozenBrush(c), width) { LineJoin = join, StartLineCap = startCap, EndLineCap = endCap };
                p.Freeze();
                _frozenPens[key] = p;
                _penOrder.Enqueue(key);
            }
            return p;
        }

        /// <summary>
        /// Gives the on-screen stroke width in pixels, or 0 when thin-line mode is off or the scale
        /// is unknown. Otherwise width times scale is capped at max(1, ThinLineWidth) and kept at
        /// least 1. For example, width 2 at 1.5 px per unit with ThinLineWidth 1 gives min(3, 1) =
        /// 1 px.
        /// </summary>
        protected static double HairlineStrokePx(double width)
        {
            if (!ThinLineMode || RenderPxPerUnit <= 0) return 0;
            return Math.Max(1.0, Math.Min(width * RenderPxPerUnit, Math.Max(1.0, ThinLineWidth)));
        }

        /// <summary>
        /// Converts back to document units. Continuing the example, 1 px / 1.5 gives about 0.667
        /// units. Without a known scale, thin mode just caps the width at ThinLineWidth, and with
        /// thin mode off the width passes through.
        /// </summary>
        protected static double StrokeW(double width)
        {
            double px = HairlineStrokePx(width);
            if (px > 0) return px / RenderPxPerUnit;
            if (!ThinLineMode) return width;
            return Math.Min(width, ThinLineWidth);
        }

        /// <summary>
        /// Thin-line adjustment applies only to shapes flagged as document content; other visuals
        /// keep their nominal width.
        /// </summary>
        protected double DocStrokeW(double width)
            => IsDocumentContent ? StrokeW(width) : width;

        /// <summary>
        /// Moves coordinate c so the stroke edges land on whole device pixels at scale k. For
        /// example, with c = 10.3, k = 2 and a 1 px stroke, 20.6 - 0.5 rounds to 20, then 20.5 / 2
        /// = 10.25 puts the line on a pixel centre. An even pixel width lands on a pixel boundary
        /// instead.
        /// </summary>
        protected static double SnapToPixel(double c, double k, double strokePx)
            => (Math.Round(c * k - strokePx / 2.0) + strokePx / 2.0) / k;

        /// <summary>
        /// Returns the same list instance when snapping is off, the input has fewer than two
        /// points, or no axis-aligned segment moved.
        /// </summary>
        protected static List<Point> SnapHairlinePoints(List<Point> pts, double width)
        {
            double px = HairlineStrokePx(width);
            double k = RenderPxPerUnit;
            if (px <= 0 || pts == null || pts.Count < 2) return pts;
            return SnapAxisRuns(pts, px, k, false) ?? pts;
        }

        /// <summary>
        /// The outer list is copied only when the first loop actually changes. Unchanged loops keep
        /// their original inner lists, and when nothing changes the input list itself is returned.
        /// </summary>
        protected static List<List<Point>> SnapHairlineLoops(List<List<Point>> loops, double width, bool closed)
        {
            double px = HairlineStrokePx(width);
            double k = RenderPxPerUnit;
            if (px <= 0 || loops == null) return loops;
            List<List<Point>> result = null;
            for (int i = 0; i < loops.Count; i++)
            {
                var loop = loops[i];
                var snapped = loop == null || loop.Count < 2 ? null : SnapAxisRuns(loop, px, k, closed);
                if (snapped == null) continue;
                if (result == null)
                    result = new List<List<Point>>(loops);
                result[i] = snapped;
            }
            return result ?? loops;
        }

        /// <summary>
        /// Snaps all four edges independently.
        /// </summary>
        protected static Rect SnapHairlineRect(Rect r, double width)
        {
            double px = HairlineStrokePx(width);
            double k = RenderPxPerUnit;
            if (px <= 0 || k <= 0 || r.IsEmpty || r.Width <= 0 || r.Height <= 0) return r;
            double left = SnapToPixel(r.Left, k, px);
            double top = SnapToPixel(r.Top, k, px);
            double right = SnapToPixel(r.Right, k, px);
            double bottom = SnapToPixel(r.Bottom, k, px);
            // If rounding collapses the rectangle to zero or negative size, the unsnapped
            // rectangle is kept.
            if (right - left <= 0 || bottom - top <= 0) return r;
            return new Rect(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Works on an array copy of the points. Each segment whose ends differ by at most 0.02 in
        /// Y, or failing that in X, has both ends set to the coordinate snapped from its first
        /// point. A point shared by two runs keeps the value from the later segment. Returns null
        /// when nothing moved so callers can keep the original list.
        /// </summary>
        private static List<Point> SnapAxisRuns(List<Point> src, double strokePx, double k, bool closed)
        {
            int n = src.Count;
            Point[] pts = src.ToArray();
            bool changed = false;
            // A closed loop whose last point already repeats the first needs no wrap-around
            // segment; otherwise closed input gets an extra segment from the last point back to
            // the first.
            bool endsMeet = Math.Abs(pts[0].X - pts[n - 1].X) <= 0.02 && Math.Abs(pts[0].Y - pts[n - 1].Y) <= 0.02;
            int segs = closed && !endsMeet ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                int j = (i + 1) % n;
                // Horizontal runs are tested first, so a segment short enough to pass both tests
                // is only snapped in Y.
                if (Math.Abs(pts[i].Y - pts[j].Y) <= 0.02)
                {
                    double y = SnapToPixel(pts[i].Y, k, strokePx);
                    if (pts[i].Y != y || pts[j].Y != y) { pts[i].Y = y; pts[j].Y = y; changed = true; }
                }
                else if (Math.Abs(pts[i].X - pts[j].X) <= 0.02)
                {
                    double x = SnapToPixel(pts[i].X, k, strokePx);
                    if (pts[i].X != x || pts[j].X != x) { pts[i].X = x; pts[j].X = x; changed = true; }
                }
            }
            return changed ? new List<Point>(pts) : null;
        }

        /// <summary>
        /// These wrappers snap only document content and use the shape's own LineWidth to decide
        /// the pixel width.
        /// </summary>
        protected List<Point> DocSnapHairlinePoints(List<Point> pts)
            => IsDocumentContent ? SnapHairlinePoints(pts, LineWidth) : pts;

        protected List<List<Point>> DocSnapHairlineLoops(List<List<Point>> loops, bool closed)
            => IsDocumentContent ? SnapHairlineLoops(loops, LineWidth, closed) : loops;

        protected Rect DocSnapHairlineRect(Rect r)
            => IsDocumentContent ? SnapHairlineRect(r, LineWidth) : r;

        protected void DrawTextOrThin(DrawingContext dc, FormattedText ft, Point origin, Color color)
        {
            dc.DrawText(ft, origin);
        }


        public bool IsSelected { get; set; }
        public bool IsLocked { get; set; }

        public bool IsHidden { get; set; }

        /// <summary>
        /// Gates the Doc-prefixed width and snapping helpers above.
        /// </summary>
        public bool IsDocumentContent { get; set; }
        public Color MainColor { get; set; } = Colors.Red;
        public Color FillColor { get; set; } = Colors.Transparent;
        public double LineWidth { get; set; } = 2;
        public double FontSize { get; set; } = 20;
        public string TextContent { get; set; } = "";
        public string LayerName { get; set; } = "";

        /// <summary>在所在画布上的层次序号（越大越靠上）；不在画布上为 -1。</summary>
        public int ZOrder => (VisualTreeHelper.GetParent(this) as DrawingCanvas)?.IndexOf(this) ?? -1;

        /// <summary>
        /// Compared against StrokeCloud to switch drawing and handle style to the cloud variant.
        /// </summary>
        public string StrokeKind { get; set; } = StrokeSolid;
        public const string StrokeSolid = "实线", StrokeCloud = "云线";
        protected bool IsCloudStroke => StrokeKind == StrokeCloud;

        /// <summary>
        /// Annotations that move together with this shape; MoveSnapFollowers drives them and prunes
        /// null entries.
        /// </summary>
        public readonly List<SmartAnnotationVisual> SnapFollowers = new List<SmartAnnotationVisual>();

        /// <summary>
        /// One cloud bubble. Arc runs from the shared tangent with the previous bubble to the
        /// direction of the next vertex and is what gets drawn. Env ends at the shared tangent with
        /// the next bubble, so consecutive Env lists chain into a closed-looking outline.
        /// </summary>
        public sealed class CloudBubble
        {
            public List<Point> Arc;
            public List<Point> Env;
        }

        /// <summary>
        /// CloudRadiusRatio scales bubble radius against the mean of neighbouring vertex spacing.
        /// Vertices whose turn makes the dot product of unit directions fall below CloudCornerCos
        /// count as corners.
        /// </summary>
        private const double CloudRadiusRatio = 0.56;
        private const double CloudCornerCos = 0.906308;

        /// <summary>
        /// Bubble spacing grows with line width and is clamped to 14..40: width 1 gives 14, width 2
        /// gives 20, and width 5 or more gives 40.
        /// </summary>
        public static double CloudBump(double lineWidth)
            => Math.Max(14.0, Math.Min(40.0, lineWidth * 10.0));

        /// <summary>
        /// Builds cloud bubbles along a polyline. Corners and ends become fixed vertices, each span
        /// between them is split into pieces of about bump length, and a circle sits at every
        /// vertex. Neighbouring circles are joined at their intersection points on the outward
        /// side. The result is empty for null input, fewer than two distinct points, or zero total
        /// length.
        /// </summary>
        public static List<CloudBubble> CloudArcs(IList<Point> src, bool closed, double bump)
        {
            var result = new List<CloudBubble>();
            if (src == null || src.Count < 2) return result;
            // The negated comparison also replaces NaN with the default of 8.
            if (!(bump >= 2.0)) bump = 8.0;

            var pts = new List<Point>(src.Count);
            foreach (var p in src) pts.Add(p);
            // A closed path whose last point repeats the first would create a zero-length segment,
            // so that duplicate is removed.
            if (closed && pts.Count > 1 && (pts[pts.Count - 1] - pts[0]).Length < 1e-9)
                pts.RemoveAt(pts.Count - 1);
            int n = pts.Count;
            if (n < 2) return result;
            // Two points cannot enclose anything, so such a path is treated as open.
            if (closed && n < 3) closed = false;

            // cum[i] is the arc length from the first point to point i; the final entry is the
            // total length, including the closing edge when the path is closed.
            int segCount = closed ? n : n - 1;
            var cum = new double[segCount + 1];
            double total = 0;
            for (int i = 0; i < segCount; i++)
            {
                total += (pts[(i + 1) % n] - pts[i]).Length;
                cum[i + 1] = total;
            }
            if (!(total > 1e-6)) return result;

            // Open-path ends are always fixed vertices. Points with a zero-length neighbouring
            // edge are left unmarked.
            bool[] outward = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if (!closed && (i == 0 || i == n - 1)) { outward[i] = true; continue; }
                Vector vin = pts[i] - pts[Mod(i - 1, n)];
                Vector vout = pts[Mod(i + 1, n)] - pts[i];
                if (vin.Length < 1e-9 || vout.Length < 1e-9)
                    continue;
                vin /= vin.Length; vout /= vout.Length;
                outward[i] = (vin.X * vout.X + vin.Y * vout.Y) < CloudCornerCos;
            }
            // The arc-length positions of the corners become span boundaries.
            List<double> paramList = new List<double>();
            for (int i = 0; i < n; i++) if (outward[i]) paramList.Add(cum[i]);
            if (closed)
            {
                // A closed path with no corners starts at 0. The first boundary is repeated one
                // full length later so the last span wraps around to it.
                if (paramList.Count == 0) paramList.Add(0);
                paramList.Add(paramList[0] + total);
            }
            else
            {
                // Open paths always include both ends as boundaries.
                if (paramList.Count == 0 || paramList[0] > 1e-9) paramList.Insert(0, 0);
                if (paramList[paramList.Count - 1] < total - 1e-9) paramList.Add(total);
            }

            var param = new List<double>();
            for (int s = 0; s + 1 < paramList.Count; s++)
            {
                double a = paramList[s], len = paramList[s + 1] - paramList[s];
                if (len <= 1e-9) continue;
                // For example, a 100-unit span with bump 20 gets 5 pieces of 20 units. A span
                // shorter than half a bump still gets one piece.
                int segs = Math.Max(1, (int)Math.Round(len / bump));
                // A closed loop with at most one corner is forced to at least three vertices, so
                // the bubbles surround an area.
                if (closed && paramList.Count == 2) segs = Math.Max(3, segs);
                for (int k = 0; k < segs; k++) param.Add(a + len * k / segs);
            }
            // Only open paths add the final endpoint; on closed paths the wrap-around point would
            // duplicate the first vertex.
            if (!closed && param.Count > 0 && param[param.Count - 1] < total - 1e-9) param.Add(total);

            int M = param.Count;
            if (M < 2) return result;
            var vert = new Point[M];
            for (int i = 0; i < M; i++)
                vert[i] = RouteAt(pts, cum, n, closed ? Mod(param[i], total) : param[i]);

            // The centroid of the original input decides which side is outside. It is NaN for thin
            // or open shapes, and then the turn-based normal is used unchanged.
            Point payload = AreaCentroid(src);
            bool hasPayload = !double.IsNaN(payload.X);
            var outDir = new Vector[M];
            var chord = new double[M];
            for (int i = 0; i < M; i++)
            {
                var P = Prev(vert, i, closed); var Nx = Next(vert, i, closed);
                Vector inV = vert[i] - P, outV = Nx - vert[i];
                double li = inV.Length, lo = outV.Length;
                if (li < 1e-9) li = 1e-9;
                if (lo < 1e-9) lo = 1e-9;
                inV /= li; outV /= lo;
                // This is the left normal of the summed unit in and out directions, which bisects
                // the turn. On a full reversal the sum vanishes, so the normal of the outgoing
                // edge is used instead.
                var sum = new Vector(-inV.Y - outV.Y, inV.X + outV.X);
                if (sum.Length < 1e-9) sum = new Vector(-outV.Y, outV.X);
                sum /= sum.Length;
                // The normal is flipped to point away from the centroid, so bubbles bulge outward
                // whatever the winding direction.
                if (hasPayload && sum.X * (vert[i].X - payload.X) + sum.Y * (vert[i].Y - payload.Y) < 0)
                    sum = new Vector(-sum.X, -sum.Y);
                outDir[i] = sum;
                // Bubble radius is 0.56 times the mean neighbour distance. For example, neighbours
                // 20 units away on both sides give a radius of 11.2, so adjacent circles overlap.
                chord[i] = CloudRadiusRatio * (li + lo) / 2.0;
            }

            var tangent = new Point[M];
            var sharedOK = new bool[M];
            {
                // Only consecutive vertex pairs are processed, plus the wrap-around pair for
                // closed paths. sharedOK stays false for pairs that were skipped.
                int sn = closed ? M : M - 1;
                for (int i = 0; i < sn; i++)
                {
                    int j = (i + 1) % M;
                    Vector d = vert[j] - vert[i];
                    double D = d.Length;
                    if (D < 1e-9) continue;
                    d /= D;
                    // Standard two-circle intersection: a is the distance from vert[i] along the
                    // joining line to the chord between the intersections, and hr is half that
                    // chord.
                    double a = (D * D + chord[i] * chord[i] - chord[j] * chord[j]) / (2.0 * D);
                    double disc = chord[i] * chord[i] - a * a;
                    // When the circles do not meet, hr is 0 and the join point falls on the line
                    // between the two vertices.
                    double hr = disc > 0 ? Math.Sqrt(disc) : 0;
                    var left = new Vector(-d.Y, d.X);
                    // Of the two intersection points, the one on the same side as this vertex's
                    // outward normal is chosen.
                    if (left.X * outDir[i].X + left.Y * outDir[i].Y < 0) left = new Vector(-left.X, -left.Y);
                    tangent[i] = new Point(vert[i].X + d.X * a + left.X * hr, vert[i].Y + d.Y * a + left.Y * hr);
                    sharedOK[i] = true;
                }
            }
            // Each bubble starts at the join with the previous bubble. Where no join exists, as at
            // open ends, the neighbouring vertex or its mirror image is used instead.
            for (int i = 0; i < M; i++)
            {
                Point P = Prev(vert, i, closed), Nx = Next(vert, i, closed);
                int iPrev = (i == 0) ? M - 1 : i - 1;
                // For an open path, vertex 0 would wrap to the last pair, whose sharedOK is false
                // anyway; the extra condition keeps the two ends unjoined.
                bool usePrev = sharedOK[iPrev] && (closed || i > 0);
                bool useNext = sharedOK[i] && (closed || i < M - 1);
                Point rp = usePrev ? tangent[iPrev] : P;
                Point rn = useNext ? tangent[i] : Nx;
                double ap = Math.Atan2(rp.Y - vert[i].Y, rp.X - vert[i].X);
                double an = Math.Atan2(rn.Y - vert[i].Y, rn.X - vert[i].X);
                // am points toward the next vertex and ends the drawn Arc. an points to the shared
                // join and ends Env.
                double am = Math.Atan2(Nx.Y - vert[i].Y, Nx.X - vert[i].X);
                result.Add(new CloudBubble
                {
                    Arc = CloudArc(vert[i], chord[i], ap, am, outDir[i]),
                    Env = CloudArc(vert[i], chord[i], ap, an, outDir[i])
                });
            }
            return result;
        }

        /// <summary>
        /// On open paths the ends use a point mirrored through the vertex, so end bubbles still get
        /// a direction and spacing.
        /// </summary>
        private static Point Prev(Point[] v, int i, bool closed)
        {
            if (closed) return v[(i - 1 + v.Length) % v.Length];
            if (i <= 0) return v[i] + (v[i] - v[i + 1]);
            return v[i - 1];
        }
        private static Point Next(Point[] v, int i, bool closed)
        {
            if (closed) return v[(i + 1) % v.Length];
            if (i >= v.Length - 1) return v[i] + (v[i] - v[i - 1]);
            return v[i + 1];
        }
        /// <summary>
        /// C# % keeps the sign of the dividend, so negatives are shifted up: Mod(-1, 5) gives 4.
        /// </summary>
        private static int Mod(int a, int n)
        {
            int r = a % n;
            return r < 0 ? r + n : r;
        }
        private static double Mod(double a, double m)
        {
            double r = a % m;
            return r < 0 ? r + m : r;
        }
        /// <summary>
        /// Finds the point at arc length t by a linear scan over cum, then interpolates inside the
        /// segment. Values beyond the ends clamp to the first or last point; for closed paths
        /// segCount equals n, so the end maps back to pts[0].
        /// </summary>
        private static Point RouteAt(List<Point> pts, double[] cum, int n, double t)
        {
            int segCount = cum.Length - 1;
            if (t <= 0) return pts[0];
            if (t >= cum[segCount]) return pts[segCount % n];
            for (int i = 0; i < segCount; i++)
            {
                if (t <= cum[i + 1])
                {
                    double segLen = cum[i + 1] - cum[i];
                    double u = segLen > 1e-9 ? (t - cum[i]) / segLen : 0;
                    var a = pts[i]; var b = pts[(i + 1) % n];
                    return new Point(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u);
                }
            }
            return pts[segCount % n];
        }

        /// <summary>
        /// Samples a circular arc around c from angle a0 to a1. Of the two possible ways round, it
        /// picks the one that passes through the outward direction.
        /// </summary>
        private static List<Point> CloudArc(Point c, double r, double a0, double a1, Vector outDir)
        {
            double sweep = (a1 - a0) % (2.0 * Math.PI);
            if (sweep < 0) sweep += 2.0 * Math.PI;
            // Equal start and end angles return a full 48-segment circle, with the first point
            // repeated at the end.
            if (sweep < 1e-4)
            {
                int n = 48;
                var f = new List<Point>(n + 1);
                for (int k = 0; k <= n; k++)
                {
                    double a = 2.0 * Math.PI * k / n;
                    f.Add(new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
                }
                return f;
            }
            double mid = Math.Atan2(outDir.Y, outDir.X);
            double dev = (mid - a0) % (2.0 * Math.PI);
            if (dev < 0) dev += 2.0 * Math.PI;
            // If the outward direction lies within the counter-clockwise sweep from a0, the arc
            // goes that way; otherwise it goes the other way round through the complementary
            // angle.
            double delta = dev <= sweep ? sweep : -(2.0 * Math.PI - sweep);
            // Roughly one sample per 8 degrees with a minimum of 6. A half turn gives 22.5, which
            // Math.Round's default banker's rounding makes 22.
            int steps = System.Math.Max(6, (int)System.Math.Round(System.Math.Abs(delta) / (2.0 * Math.PI / 45.0)));
            var r0 = new List<Point>(steps + 1);
            for (int k = 0; k <= steps; k++)
            {
                double a = a0 + delta * k / steps;
                r0.Add(new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
            return r0;
        }

        /// <summary>
        /// Joins the Env lists of all usable bubbles into one point list, skipping null or
        /// too-short entries.
        /// </summary>
        public static List<Point> CloudChain(List<CloudBubble> bubbles)
        {
            var pts = new List<Point>();
            if (bubbles == null) return pts;
            foreach (var b in bubbles)
                if (b != null && b.Env != null && b.Env.Count >= 2)
                    pts.AddRange(b.Env);
            return pts;
        }
        /// <summary>
        /// Polygon centroid by the shoelace formula. It returns NaN for fewer than three points or
        /// when the area is tiny compared with the squared perimeter. A 10×10 square (area 100,
        /// limit 1.6) passes; a 100×0.2 strip (area 20, limit about 40.2) does not.
        /// </summary>
        private static Point AreaCentroid(IList<Point> pts)
        {
            int n = pts?.Count ?? 0;
            if (n < 3) return new Point(double.NaN, double.NaN);
            double a = 0, cx = 0, cy = 0, tone = 0;
            for (int i = 0; i < n; i++)
            {
                Point p = pts[i], q = pts[(i + 1) % n];
                double f = p.X * q.Y - q.X * p.Y;
                a += f; cx += (p.X + q.X) * f; cy += (p.Y + q.Y) * f;
                tone += (q - p).Length;
            }
            if (tone < 1e-6 || System.Math.Abs(a) / 2 < tone * tone * 1e-3)
                return new Point(double.NaN, double.NaN);
            return new Point(cx / a / 3, cy / a / 3);
        }
        /// <summary>
        /// Builds a frozen polyline geometry; fewer than two points yield an empty frozen geometry.
        /// </summary>
        protected static Geometry CloudGeometry(List<Point> pts, bool closed, bool filled)
        {
            var g = new StreamGeometry();
            if (pts != null && pts.Count >= 2)
                using (var cx = g.Open())
                {
                    cx.BeginFigure(pts[0], filled, closed);
                    for (int i = 1; i < pts.Count; i++) cx.LineTo(pts[i], true, false);
                }
            g.Freeze();
            return g;
        }
        /// <summary>
        /// Each bubble's Arc becomes its own open, unfilled figure, so the arcs are stroked
        /// separately and never filled.
        /// </summary>
        protected static Geometry CloudArcGeometry(List<CloudBubble> bubbles)
        {
            var g = new StreamGeometry();
            if (bubbles != null)
                using (var cx = g.Open())
                    foreach (var b in bubbles)
                    {
                        var p = b?.Arc;
                        if (p == null || p.Count < 2) continue;
                        cx.BeginFigure(p[0], false, false);
                        for (int i = 1; i < p.Count; i++) cx.LineTo(p[i], true, false);
                    }
            g.Freeze();
            return g;
        }
        /// <summary>
        /// Public entry to the same arc geometry.
        /// </summary>
        public static Geometry CloudRingGeometry(List<CloudBubble> bubbles) => CloudArcGeometry(bubbles);

        /// <summary>
        /// Cloud pens are cached with round joins and caps and with the document-adjusted width.
        /// </summary>
        protected Pen CloudStrokePen() => FrozenPen(MainColor, DocStrokeW(LineWidth),
            PenLineJoin.Round, PenLineCap.Round, PenLineCap.Round);

        /// <summary>
        /// Draws the underlying route in the fixed track pen, only for a selected, unlocked
        /// cloud-stroke shape.
        /// </summary>
        protected void DrawCloudTrack(DrawingContext dc, IList<Point> pts, bool closed)
        {
            if (!IsCloudStroke || !IsSelected || IsLocked) return;
            if (pts == null || pts.Count < 2) return;
            var g = new StreamGeometry();
            using (var cx = g.Open())
            {
                cx.BeginFigure(pts[0], false, closed);
                for (int i = 1; i < pts.Count; i++) cx.LineTo(pts[i], true, false);
            }
            g.Freeze();
            dc.DrawGeometry(null, CloudTrackPen, g);
        }

        /// <summary>
        /// Corners in clockwise screen order (y down), with no repeated closing point.
        /// </summary>
        public static List<Point> RectOutlinePoints(Rect r)
            => new List<Point> { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };

        /// <summary>
        /// Samples 96 points evenly by parameter angle, without repeating the first point at the
        /// end.
        /// </summary>
        public static List<Point> EllipseOutlinePoints(Point c, double rx, double ry)
        {
            const int n = 96;
            var list = new List<Point>(n);
            for (int i = 0; i < n; i++)
            {
                double a = 2.0 * Math.PI * i / n;
                list.Add(new Point(c.X + rx * Math.Cos(a), c.Y + ry * Math.Sin(a)));
            }
            return list;
        }


        /// <summary>
        /// Opening and immediately disposing a render context leaves the visual with empty content.
        /// The true result tells the caller to skip its normal drawing.
        /// </summary>
        protected bool ClearIfHidden()
        {
            if (!IsHidden) return false;
            using (OpenRender()) { }
            return true;
        }
        /// <summary>
        /// The default bounds are empty, and the decoration helpers treat empty bounds as nothing
        /// to draw.
        /// </summary>
        public virtual Rect GetBounds() => Rect.Empty;
        public virtual void PerformSnap(IEnumerable<BaseVisual> all) { }

        public bool IsImportedGeometry { get; set; }

        /// <summary>
        /// Invoked by OpenRender, before the new drawing starts, for imported geometry only.
        /// </summary>
        internal Action<BaseVisual> RenderDirtyHook;
        protected DrawingContext OpenRender()
        {
            if (IsImportedGeometry) RenderDirtyHook?.Invoke(this);
            return RenderOpen();
        }

        /// <summary>
        /// The default yields no snap points.
        /// </summary>
        public virtual IEnumerable<Point> GetSnapPoints()
        {
            yield break;
        }

        /// <summary>
        /// Walks backwards so removing a null follower does not skip the next entry. The moved set
        /// is passed to each follower's Move.
        /// </summary>
        protected void MoveSnapFollowers(Vector delta, HashSet<BaseVisual> moved)
        {
            for (int i = SnapFollowers.Count - 1; i >= 0; i--)
            {
                var f = SnapFollowers[i];
                if (f == null) { SnapFollowers.RemoveAt(i); continue; }
                f.Move(delta, moved);
            }
        }

        /// <summary>
        /// A null or empty family falls back to a language-dependent default. The key prefix keeps
        /// bold and regular faces of the same family apart.
        /// </summary>
        private static Typeface GetTypeface(string fontFamily, bool bold)
        {
            string name = string.IsNullOrEmpty(fontFamily)
                ? (Localizer.IsEnglish ? "Segoe UI" : "仿宋") : fontFamily;
            string key = (bold ? "B|" : "R|") + name;
            // Lookups and inserts happen under a lock on the dictionary, so concurrent callers do
            // not interleave cache updates.
            lock (_typefaceCache)
            {
                if (!_typefaceCache.TryGetValue(key, out Typeface tf))
                {
                    if (_typefaceCache.Count > FrozenCacheCap)
                        for (int i = 0; i < FrozenCacheDrop && _typefaceOrder.Count > 0; i++)
                            _typefaceCache.Remove(_typefaceOrder.Dequeue());
                    tf = new Typeface(new FontFamily(name), FontStyles.Normal,
                        bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                    _typefaceCache[key] = tf;
                    _typefaceOrder.Enqueue(key);
                }
                return tf;
            }
        }

        /// <summary>
        /// Uses the main window's DPI scale, falling back to 1.0 when there is no window or the
        /// query throws.
        /// </summary>
        private static double ScreenPixelsPerDip()
        {
            try
            {
                var w = System.Windows.Application.Current?.MainWindow;
                if (w != null)
                {
                    var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(w);
                    return dpi.PixelsPerDip;
                }
            }
            catch { }
            return 1.0;
        }

        /// <summary>
        /// Empty text is replaced by a single space and font size is kept at least 1, so the
        /// FormattedText always has content and a positive size.
        /// </summary>
        protected static FormattedText MakeText(string text, double fs, Brush brush, string fontFamily = "仿宋", bool bold = false)
            => new FormattedText(string.IsNullOrEmpty(text) ? " " : text, System.Globalization.CultureInfo.CurrentCulture,
                                 FlowDirection.LeftToRight, GetTypeface(fontFamily, bold), Math.Max(1, fs), brush, ScreenPixelsPerDip());

        private static Brush MakeBrush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private static Pen MakePen(Color c, double w) { var p = new Pen(MakeBrush(c), w); p.Freeze(); return p; }
        /// <summary>
        /// Dash lengths are given in multiples of the pen width, starting at offset 0.
        /// </summary>
        private static Pen MakePen(Color c, double w, params double[] dashes)
        { var p = new Pen(MakeBrush(c), w) { DashStyle = new DashStyle(dashes, 0) }; p.Freeze(); return p; }

        /// <summary>
        /// Handles appear only on selected, unlocked shapes. Cloud-stroke shapes get 5-unit-radius
        /// circles, others get 10×10 squares centred on each point.
        /// </summary>
        protected void DrawHandles(DrawingContext dc, params Point[] pts)
        {
            if (!IsSelected) return;
            if (IsLocked) return;
            if (IsCloudStroke)
            {
                foreach (var p in pts)
                    dc.DrawEllipse(Brushes.White, HandleBorderPen, p, 5, 5);
                return;
            }
            foreach (var p in pts)
                dc.DrawRectangle(Brushes.White, HandleBorderPen, new Rect(p.X - 5, p.Y - 5, 10, 10));
        }

        protected void DrawRoundHandles(DrawingContext dc, params Point[] pts)
        {
            if (!IsSelected) return;
            if (IsLocked) return;
            foreach (var p in pts)
                dc.DrawEllipse(Brushes.White, HandleBorderPen, p, 5, 5);
        }

        /// <summary>
        /// The translucent selection box is drawn only when selected, unlocked and with non-empty
        /// bounds.
        /// </summary>
        protected void DrawSelectionBox(DrawingContext dc, Rect bounds)
        {
            if (!IsSelected || IsLocked || bounds.IsEmpty) return;
            dc.DrawRectangle(SelectionFillBrush, SelectionBorderPen, bounds);
        }

        protected void DrawCircleHandles(DrawingContext dc, params Point[] pts)
        {
            if (!IsSelected) return;
            if (IsLocked) return;
            foreach (var p in pts)
                dc.DrawEllipse(Brushes.White, CircleHandlePen, p, 5, 5);
        }

        /// <summary>
        /// A locked selection gets a dashed rectangle enlarged by 2 units on every side. The lock
        /// badge sits just outside its top-right corner.
        /// </summary>
        protected void DrawLockedOverlay(DrawingContext dc, Rect bounds)
        {
            if (!IsSelected || !IsLocked || bounds.IsEmpty) return;
            dc.DrawRectangle(LockedFillBrush, LockedDashPen,
                new Rect(bounds.X - 2, bounds.Y - 2, bounds.Width + 4, bounds.Height + 4));
            DrawLockBadge(dc, new Point(bounds.Right + 2, bounds.Top - 2));
        }

        /// <summary>
        /// Draws a 14×10 rounded body starting 5 units below the anchor, a shackle arc above it,
        /// and a white dot as the keyhole.
        /// </summary>
        protected static void DrawLockBadge(DrawingContext dc, Point anchor)
        {
            double x = anchor.X, y = anchor.Y;
            var body = new Rect(x, y + 5, 14, 10);
            dc.DrawRoundedRectangle(LockBadgeBrush, LockBadgeBodyPen, body, 2, 2);
            var g = new StreamGeometry();
            using (var cx = g.Open())
            {
                cx.BeginFigure(new Point(x + 3, y + 6), false, false);
                cx.LineTo(new Point(x + 3, y + 3), true, false);
                cx.ArcTo(new Point(x + 11, y + 3), new Size(4, 4), 0, false, SweepDirection.Clockwise, true, false);
                cx.LineTo(new Point(x + 11, y + 6), true, false);
            }
            g.Freeze();
            dc.DrawGeometry(null, LockBadgeShacklePen, g);
            dc.DrawEllipse(Brushes.White, null, new Point(x + 7, y + 10), 1.8, 1.8);
        }

        /// <summary>
        /// Tests distance to the segment by clamping the projection to its ends. For example,
        /// a=(0,0), b=(10,0), p=(15,3) gives t=1.5, clamped to 1, so the distance to (10,0) is
        /// about 5.83. A zero-length segment uses the distance to a.
        /// </summary>
        protected static bool NearLine(Point p, Point a, Point b, double tol)
        {
            Vector ab = b - a, ap = p - a;
            double len2 = ab.LengthSquared;
            if (len2 < 1e-9) return ap.Length <= tol;
            double t = Math.Max(0.0, Math.Min(1.0, (ap.X * ab.X + ap.Y * ab.Y) / len2));
            return (p - new Point(a.X + ab.X * t, a.Y + ab.Y * t)).Length <= tol;
        }

        protected static bool NearRect(Point p, Rect r, double tol)
            => NearLine(p, r.TopLeft, r.TopRight, tol) || NearLine(p, r.TopRight, r.BottomRight, tol)
            || NearLine(p, r.BottomRight, r.BottomLeft, tol) || NearLine(p, r.BottomLeft, r.TopLeft, tol);

        /// <summary>
        /// Approximates distance to the outline by scaling how far the normalised radius is from 1
        /// by the smaller radius. Ellipses with a radius under 1 are never hit.
        /// </summary>
        protected static bool NearEllipse(Point c, double rx, double ry, Point p, double tol)
        {
            if (rx < 1 || ry < 1) return false;
            double k = Math.Sqrt(Math.Pow((p.X - c.X) / rx, 2) + Math.Pow((p.Y - c.Y) / ry, 2));
            return Math.Abs(k - 1) * Math.Min(rx, ry) <= tol;
        }

        /// <summary>
        /// A strict inside test on a box of half-width hw and half-height hh around the centre.
        /// </summary>
        protected static bool NearText(Point p, Point center, double hw, double hh)
            => Math.Abs(p.X - center.X) < hw && Math.Abs(p.Y - center.Y) < hh;

        public const double OpenArrowHalfAngleDeg = 28.0;
        public static readonly double OpenArrowRefRatio = 1.0 / (2.0 * Math.Tan(0.4886921905584123));

        /// <summary>
        /// Builds a filled, closed triangle with its tip at `to` and its base size * ratio back
        /// along the from-to direction, size wide. A direction shorter than 1 unit yields an empty
        /// geometry.
        /// </summary>
        public Geometry MakeArrow(Point from, Point to, double size, double ratio)
        {
            Vector v = to - from;
            if (v.Length < 1) return Geometry.Empty;
            v.Normalize();
            Vector perp = new Vector(-v.Y, v.X);
            double len = size * ratio, width = size;
            Point baseP = new Point(to.X - v.X * len, to.Y - v.Y * len);
            var g = new StreamGeometry();
            using (var cx = g.Open())
            {
                cx.BeginFigure(to, true, true);
                cx.LineTo(new Point(baseP.X + perp.X * width / 2, baseP.Y + perp.Y * width / 2), true, false);
                cx.LineTo(new Point(baseP.X - perp.X * width / 2, baseP.Y - perp.Y * width / 2), true, false);
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Cap styles are matched by exact string. The two triangle styles also truncate the shaft,
        /// and the hollow and open styles are drawn as strokes.
        /// </summary>
        public static bool IsArrowCap(string style)
            => style == "实心箭头" || style == "空心箭头" || style == "开式箭头";

        public static bool IsObliqueCap(string style) => style == "45°斜线";

        /// <summary>
        /// Tick half-length is aw/2 with a minimum of 0.5. For example, aw=8 gives a tick from
        /// (cx-4, cy+4) to (cx+4, cy-4), rising to the right on a y-down canvas.
        /// </summary>
        public static void ObliqueTickEnds(Point center, double aw, out Point a, out Point b)
        {
            double s = System.Math.Max(0.5, aw / 2.0);
            a = new Point(center.X - s, center.Y + s);
            b = new Point(center.X + s, center.Y - s);
        }

        public static bool TruncatesShaft(string style)
            => IsTriangleCap(style);

        public static bool IsTriangleCap(string style) => style == "实心箭头" || style == "空心箭头";

        /// <summary>
        /// Returns how far the apex sits back from the tip for a given pen width, half-width and
        /// depth. It takes the smaller root of a quadratic in a and gives depth - a. For example,
        /// pen 2, half-width 5 and depth 10 give k=0.2 and a≈8.097, so the inset is about 1.903. A
        /// pen nearly as wide as the cap returns 90% of depth, and invalid inputs return 0.
        /// </summary>
        public static double CapApexInset(double penWidth, double halfWidth, double depth)
        {
            if (!(penWidth > 0) || !(halfWidth > 1e-9) || !(depth > 1e-9)) return 0;
            double k = penWidth / (2.0 * halfWidth);
            if (k >= 0.999) return depth * 0.9;
            double k2 = k * k;
            double disc = depth * depth - (1.0 - k2) * (depth * depth - k2 * halfWidth * halfWidth);
            if (disc <= 0) return 0;
            double a = (depth - System.Math.Sqrt(disc)) / (1.0 - k2);
            double inset = depth - a;
            if (!(inset > 0) || !(inset < depth)) return 0;
            return inset;
        }

        public static bool CapIsStroked(string style) => style == "空心箭头" || style == "开式箭头";

        /// <summary>
        /// Same tip and base as MakeArrow, but as an open, unfilled two-stroke chevron.
        /// </summary>
        public Geometry MakeArrowOpen(Point from, Point to, double size, double ratio)
        {
            Vector v = to - from;
            if (v.Length < 1) return Geometry.Empty;
            v.Normalize();
            Vector perp = new Vector(-v.Y, v.X);
            double lineHalf = size / 2.0, depth = size * ratio;
            Point baseP = new Point(to.X - v.X * depth, to.Y - v.Y * depth);
            var g = new StreamGeometry();
            using (var cx = g.Open())
            {
                cx.BeginFigure(new Point(baseP.X + perp.X * lineHalf, baseP.Y + perp.Y * lineHalf), false, false);
                cx.LineTo(to, true, false);
                cx.LineTo(new Point(baseP.X - perp.X * lineHalf, baseP.Y - perp.Y * lineHalf), true, false);
            }
            g.Freeze();
            return g;
        }

        private static Point CirclePt(Point c, double r, double a)
            => new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));

        /// <summary>
        /// A single ArcTo cannot draw a whole circle because start and end would coincide, so two
        /// clockwise arcs from -95° to 95° and from 85° to 275° are used; they overlap by 10° at
        /// each joint.
        /// </summary>
        protected static void DrawCircleStroke(DrawingContext dc, Point c, double r, Pen pen)
        {
            const double Deg = System.Math.PI / 180.0;
            var g = new StreamGeometry();
            using (var cx = g.Open())
            {
                cx.BeginFigure(CirclePt(c, r, -95 * Deg), false, false);
                cx.ArcTo(CirclePt(c, r, +95 * Deg), new Size(r, r), 0, true, SweepDirection.Clockwise, true, false);
                cx.BeginFigure(CirclePt(c, r, +85 * Deg), false, false);
                cx.ArcTo(CirclePt(c, r, +275 * Deg), new Size(r, r), 0, true, SweepDirection.Clockwise, true, false);
            }
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
        }

        /// <summary>
        /// Gives the same base point MakeArrow uses. If from and to are less than 1 unit apart it
        /// returns `to` unchanged.
        /// </summary>
        public static Point ArrowBasePoint(Point from, Point to, double size, double ratio)
        {
            Vector v = to - from;
            if (v.Length < 1) return to;
            v.Normalize();
            double len = size * ratio;
            return new Point(to.X - v.X * len, to.Y - v.Y * len);
        }
    }
}
