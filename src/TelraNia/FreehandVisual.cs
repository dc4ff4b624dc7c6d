/*
 * Holds a freehand stroke as a list of points that grows while the user draws. Each point can be
 * smoothed by a filter as it arrives, and the stroke is refit once when drawing ends. The points'
 * extent, padded by 2 on each side, drives snapping, the eight selection handles and handle
 * scaling. HitTestHandle clears the drag state; MoveHandle then scales every point about an
 * anchor, carrying the anchor and the dragged corner between calls of the same drag. Move shifts
 * every point, re-renders and passes the delta on to snap followers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using App.Redaction;

namespace TelraNia
{
    /// <summary>User freehand stroke appended per-mousemove. Not a filled polygon</summary>
    public class FreehandVisual : BaseVisual
    {
        /// <summary>
        /// The filter is created on the first point added with AutoSmooth on, and _smoothStamp
        /// keeps the previous point's stamp in milliseconds.
        /// </summary>
        CurveSmoother.OneEuroFilter _smoothFilter; int _smoothStamp;
        /// <summary>
        /// Cleared on every auto-smoothed add and set after a refit, so FinishSmoothing refits only
        /// once until more points are added.
        /// </summary>
        bool _smoothBaked;
        /// <summary>
        /// Drag state: the handle in use, its fixed anchor and where the dragged corner ended up;
        /// it is only meaningful until the next HitTestHandle clears it.
        /// </summary>
        string _handleDragged; Point _handleAnchor, _handleFrom;
        private const double MinSpacing = 2;
        private const double Hs = 5;
        public List<Point> Points { get; set; } = new List<Point>();
        public FreehandVisual() { LineWidth = 2; MainColor = Colors.Red; } // default red
        /// <summary>Auto-smooth while drawing; baked to a clean spline on mouse-up</summary>
        public bool AutoSmooth { get; set; }
        /// <summary>Adds a point at least 2px from the previous one. With auto-smooth the point is filtered first, using the stamp (ms) as time base</summary>
        public bool TryAddPoint(Point p) => TryAddPoint(p, 0);
        public bool TryAddPoint(Point p, int stamp)
        {
            if (AutoSmooth)
            {
                // The first point seeds the filter and passes through unfiltered. Later points are
                // filtered with dt in seconds, e.g. stamps 1000 then 1016 give dt 0.016. Through
                // the stamp-less overload every stamp is 0, so dt is 0.
                if (_smoothFilter == null) { _smoothFilter = new CurveSmoother.OneEuroFilter(1, .02, 1); _smoothFilter.Reset(p); _smoothStamp = stamp; }
                else { double dt = (stamp - _smoothStamp) / 1000.0; _smoothStamp = stamp; p = _smoothFilter.Filter(p, dt); }
                _smoothBaked = false;
            }
            // The 2px spacing test runs on the filtered point, and the filter has already advanced
            // even when the point is then rejected.
            if (Points.Count > 0 && (p - Points[Points.Count - 1]).Length < MinSpacing) return false;
            Points.Add(p); return true;
        }
        /// <summary>On mouse-up: if auto-smooth was on, refit the raw collected points to a clean spline now</summary>
        public bool FinishSmoothing()
        {
            // A stroke needs at least 3 points to be refit.
            if (!AutoSmooth || _smoothBaked || Points.Count < 3) return false;
            var s = CurveSmoother.Smooth(Points);
            // A refit shorter than 2 points is discarded: the raw points stay and the stroke stays
            // unbaked, so a later call tries again.
            if (s.Count < 2) return false;
            Points = s; _smoothBaked = true;
            return true;
        }

        public override Rect GetBounds() => GetBoundsRect();
        public Rect GetBoundsRect()
        {
            if (Points.Count == 0) return Rect.Empty;
            double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
            foreach (Point p in Points) { if (p.X < mnx) mnx = p.X; if (p.X > mxx) mxx = p.X; if (p.Y < mny) mny = p.Y; if (p.Y > mxy) mxy = p.Y; }
            // Points (10,10) and (20,30) give Rect(8, 8, 14, 24): a 2px margin on each side, and
            // 4x4 for a single point.
            return new Rect(mnx - 2, mny - 2, Math.Max(1, mxx - mnx + 4), Math.Max(1, mxy - mny + 4));
        }

        /// <summary>Snap points: bounds corners, edge midpoints and the stroke's first and last point</summary>
        public override IEnumerable<Point> GetSnapPoints()
        {
            Rect r = GetBoundsRect();
            if (r.IsEmpty) yield break;
            yield return r.TopLeft; yield return r.TopRight; yield return r.BottomLeft; yield return r.BottomRight;
            double mx = r.Left + r.Width / 2, my = r.Top + r.Height / 2;
            yield return new Point(mx, r.Top); yield return new Point(mx, r.Bottom); yield return new Point(r.Left, my); yield return new Point(r.Right, my);
            // With any points present this yields ten snap points: the eight box points plus the
            // stroke's two ends.
            if (Points.Count > 0) { yield return Points[0]; yield return Points[Points.Count - 1]; }
        }

        public override void Render()
        {
            if (ClearIfHidden()) return;
            using (DrawingContext dc = OpenRender())
            {
                // Returning inside the using still closes the context, so fewer than two points
                // leave nothing drawn.
                if (Points.Count < 2) return;
                Brush brush = FrozenBrush(MainColor);
                Pen pen = FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Round, PenLineCap.Round, PenLineCap.Round);
                StreamGeometry g = new StreamGeometry();
                // An open, unfilled polyline through all points; the pen's round joins and caps
                // shape the corners.
                using (StreamGeometryContext gc = g.Open()) { gc.BeginFigure(Points[0], false, false); for (int i = 1; i < Points.Count; i++) gc.LineTo(Points[i], true, true); }
                g.Freeze();
                // Freehand honours the cloud toggle → cloud arcs, plain geometry otherwise
                var geo = IsCloudStroke ? CloudArcGeometry(CloudArcs(Points, false, CloudBump(LineWidth))) : (Geometry)g;
                DrawHitStroke(dc, geo);
                dc.DrawGeometry(null, pen, geo);
                if (IsSelected)
                {
                    Rect r = GetBoundsRect(); double mx = r.Left + r.Width / 2, my = r.Top + r.Height / 2;
                    DrawSelectionBox(dc, r);
                    DrawCloudTrack(dc, Points, false);
                    // Same positions and order as HandlePoints, which HitTestHandle uses to name
                    // the handles.
                    DrawHandles(dc, new[] { new Point(r.Left, r.Top), new Point(r.Right, r.Top), new Point(r.Left, r.Bottom), new Point(r.Right, r.Bottom), new Point(mx, r.Top), new Point(mx, r.Bottom), new Point(r.Left, my), new Point(r.Right, my) });
                    DrawLockedOverlay(dc, r);
                }
            }
        }

        static IEnumerable<Point> HandlePoints(Rect r)
        {
            double mx = r.Left + r.Width / 2, my = r.Top + r.Height / 2;
            yield return new Point(r.Left, r.Top); yield return new Point(r.Right, r.Top); yield return new Point(r.Left, r.Bottom); yield return new Point(r.Right, r.Bottom);
            yield return new Point(mx, r.Top); yield return new Point(mx, r.Bottom); yield return new Point(r.Left, my); yield return new Point(r.Right, my);
        }

        public override string HitTestHandle(Point pt)
        {
            // Every handle drag starts with a hit test, so a new drag starts from the bounds.
            _handleDragged = null;
            Rect r = GetBoundsRect();
            if (IsSelected && !IsLocked)
            {
                // Names are parallel to the HandlePoints order. Corners are tested first, so on a
                // tiny stroke, where the 10x10 boxes overlap, a corner wins.
                string[] names = { "TL", "TR", "BL", "BR", "MT", "MB", "ML", "MR" };
                var hs = HandlePoints(r).ToArray();
                for (int i = 0; i < hs.Length; i++) if (new Rect(hs[i].X - 5, hs[i].Y - 5, 10, 10).Contains(pt)) return names[i];
            }
            // Unselected or locked strokes still report "body" when the stroke itself is hit.
            if (!HitsStroke(pt)) return null;
            return "body";
        }
        bool HitsStroke(Point c)
        {
            // Hit tolerance is half the line width plus 4; for LineWidth 2 that is 5.
            double dt = LineWidth / 2 + 4;
            for (int i = 0; i < Points.Count - 1; i++) if (DistanceToSegment(c, Points[i], Points[i + 1]) <= dt) return true;
            return false;
        }
        static double DistanceToSegment(Point c, Point d, Point e)
        {
            double f = e.X - d.X, g = e.Y - d.Y;
            double i = f * f + g * g;
            if (i < 1e-10) return (c - d).Length;
            // j is the clamped projection onto the segment. For c=(5,5), d=(0,0), e=(10,0): i=100,
            // j=0.5, nearest point (5,0), distance 5.
            double j = Math.Max(0, Math.Min(1, ((c.X - d.X) * f + (c.Y - d.Y) * g) / i));
            return (c - new Point(d.X + j * f, d.Y + j * g)).Length;
        }

        public override void Move(Vector delta, HashSet<BaseVisual> moved = null)
        {
            // The shared set stops a visual from being moved twice when snap followers lead back
            // to it.
            if (moved != null && moved.Contains(this)) return;
            moved?.Add(this);
            for (int i = 0; i < Points.Count; i++) Points[i] += delta;
            Render();
            MoveSnapFollowers(delta, moved);
        }

        /// <summary>Scale curve via bbox handles (corners and edge midpoints)</summary>
        public override void MoveHandle(string handle, Point newPt)
        {
            Rect r = GetBoundsRect();
            // With no points the bounds are Rect.Empty, whose width is negative infinity, so
            // nothing is scaled.
            if (r.Width < 1 || r.Height < 1) return;
            Point anchor, dragFrom;
            switch (handle)
            {
                case "TL": anchor = new Point(r.Right, r.Bottom); dragFrom = new Point(r.Left, r.Top); break;
                case "TR": anchor = new Point(r.Left, r.Bottom); dragFrom = new Point(r.Right, r.Top); break;
                case "BL": anchor = new Point(r.Right, r.Top); dragFrom = new Point(r.Left, r.Bottom); break;
                case "BR": anchor = new Point(r.Left, r.Top); dragFrom = new Point(r.Right, r.Bottom); break;
                case "MT": anchor = new Point(r.Left, r.Bottom); dragFrom = new Point(r.Left, r.Top); break;
                case "MB": anchor = new Point(r.Left, r.Top); dragFrom = new Point(r.Left, r.Bottom); break;
                case "ML": anchor = new Point(r.Right, r.Top); dragFrom = new Point(r.Left, r.Top); break;
                case "MR": anchor = new Point(r.Left, r.Top); dragFrom = new Point(r.Right, r.Top); break;
                default: anchor = new Point(r.Left, r.Top); dragFrom = new Point(r.Right, r.Bottom); break;
            }
            // Edge handles scale one axis only: top and bottom keep X, left and right keep Y.
            bool fixX = handle == "MT" || handle == "MB";
            bool fixY = handle == "ML" || handle == "MR";
            // Continuing the same handle drag keeps its anchor and the dragged corner as last
            // scaled, so a mirrored stroke keeps its anchored edge.
            if (handle == _handleDragged) { anchor = _handleAnchor; dragFrom = _handleFrom; }
            double ay = dragFrom.X - anchor.X, by = dragFrom.Y - anchor.Y;
            // Bounds (0,0)-(100,50), dragging BR to (200,100): anchor (0,0), scale 2 on both axes.
            // A span under 0.5 gives scale 1, so once the dragged edge reaches the anchor that
            // axis stops scaling for the rest of the drag.
            double scaleX = fixX || Math.Abs(ay) < 0.5 ? 1 : (newPt.X - anchor.X) / ay;
            double scaleY = fixY || Math.Abs(by) < 0.5 ? 1 : (newPt.Y - anchor.Y) / by;
            // Records where the dragged corner landed (200,100 in the example above), so the next
            // call scales relative to the stroke as it now is.
            _handleDragged = handle; _handleAnchor = anchor; _handleFrom = new Point(anchor.X + ay * scaleX, anchor.Y + by * scaleY);
            for (int i = 0; i < Points.Count; i++)
                Points[i] = new Point(anchor.X + (Points[i].X - anchor.X) * scaleX, anchor.Y + (Points[i].Y - anchor.Y) * scaleY);
            Render();
        }
    }
}
