/*
 * Draws and edits a regular polygon in WPF, recomputing its vertices from center, radius, side
 * count and rotation whenever they are needed. ComputeVertices feeds the bounds, snap points,
 * rendering and hit testing, so all of them follow the current properties. A radius below 1 or
 * fewer than 3 sides yields empty bounds, no snap points, no drawing and no hits. Dragging a
 * vertex changes only the radius, while Move shifts the center and passes the shift to snap
 * followers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    // 정다각형. 변 수는 360 초과 불가.
    public class RegularPolygonVisual : BaseVisual
    {
        /// <summary>정다각형 변 개수 상한.</summary>
        public const int MaxSides = 360;

        public RegularPolygonVisual() { LineWidth = 2; MainColor = Colors.Red; FillColor = Colors.Transparent; }

        public double Radius { get; set; } = 60;
        public Point Center { get; set; }
        private int _sides = 6;
        /// <summary>
        /// Values above MaxSides are clamped; zero or negative values are stored unchanged and the
        /// callers check for them.
        /// </summary>
        public int Sides { get => _sides; set => _sides = value > MaxSides ? MaxSides : value; }
        public double RotationDeg { get; set; } = 0;

        public Point[] ComputeVertices()
        {
            if (Sides <= 0) return new Point[0];
            Point[] pts = new Point[Sides];
            for (int i = 0; i < Sides; i++)
            {
                // The angle runs clockwise from straight up, so sin gives x and y is subtracted
                // because screen y grows downward; for 4 sides, rotation 0, center (0,0) and
                // radius 60 this gives (0,-60), (60,0), (0,60) and (-60,0).
                double a = (RotationDeg + i * 360.0 / Sides) * Math.PI / 180.0;
                pts[i] = new Point(Center.X + Radius * Math.Sin(a), Center.Y - Radius * Math.Cos(a));
            }
            return pts;
        }

        public override Rect GetBounds() => GetBoundsRect();
        public Rect GetBoundsRect()
        {
            if (Radius < 1 || Sides < 3) return Rect.Empty;
            var verts = ComputeVertices();
            if (verts.Length == 0) return Rect.Empty;
            double minX = verts[0].X, minY = verts[0].Y, maxX = minX, maxY = minY;
            foreach (Point v in verts)
            {
                if (v.X < minX) minX = v.X; if (v.X > maxX) maxX = v.X;
                if (v.Y < minY) minY = v.Y; if (v.Y > maxY) maxY = v.Y;
            }
            // Half the line width pads every side so the whole stroke fits inside the box, and
            // Math.Max keeps the width and height at least 1.
            double r = LineWidth / 2.0;
            return new Rect(minX - r, minY - r, Math.Max(1, maxX - minX + r * 2), Math.Max(1, maxY - minY + r * 2));
        }

        public override IEnumerable<Point> GetSnapPoints()
        {
            if (Radius < 1 || Sides < 3) yield break;
            yield return Center;
            foreach (Point v in ComputeVertices()) yield return v;
        }

        public override void Render()
        {
            if (ClearIfHidden()) return;
            using (DrawingContext dc = OpenRender())
            {
                if (Radius < 1 || Sides < 3) return;  // 반경 1 미만 → 보이지도 선택도 안 됨
                Point[] v = ComputeVertices();
                var geom = new StreamGeometry();
                using (StreamGeometryContext ctx = geom.Open())
                {
                    // The figure is filled and closed, so the last vertex joins the first without
                    // a final LineTo.
                    ctx.BeginFigure(v[0], true, true);
                    for (int i = 1; i < v.Length; i++) ctx.LineTo(v[i], true, false);
                }
                geom.Freeze();
                SolidColorBrush lineBrush = FrozenBrush(MainColor);
                SolidColorBrush fillBrush = FrozenBrush(FillColor);
                Pen strokePen = FrozenPen(MainColor, DocStrokeW(LineWidth));
                if (IsCloudStroke)
                {
                    // The cloud style replaces the plain stroke: the fill follows the bubble chain
                    // and the arcs are drawn with their own pen.
                    List<CloudBubble> bubbles = CloudArcs(new List<Point>(v), true, CloudBump(LineWidth));
                    dc.DrawGeometry(fillBrush, null, CloudGeometry(CloudChain(bubbles), true, true));
                    dc.DrawGeometry(null, CloudStrokePen(), CloudArcGeometry(bubbles));
                }
                else dc.DrawGeometry(fillBrush, strokePen, geom);
                if (IsSelected)
                {
                    Rect bb = GetBoundsRect();
                    DrawSelectionBox(dc, bb);
                    DrawCloudTrack(dc, v, true);
                    DrawHandles(dc, v);
                    DrawLockedOverlay(dc, bb);
                }
            }
        }

        public override string HitTestHandle(Point pt)
        {
            if (Radius < 1 || Sides < 3) return null;  // 보이지 않는 도형은 잡히지도 않음
            var v = ComputeVertices();
            // Vertex handles react only while the shape is selected and unlocked, within a 10 by
            // 10 box around each vertex; otherwise a point within 9 of an edge grabs the body.
            if (IsSelected && !IsLocked)
                foreach (var p in v) if (new Rect(p.X - 5, p.Y - 5, 10, 10).Contains(pt)) return "vertex";
            for (int i = 0; i < v.Length; i++)
                if (NearLine(pt, v[i], v[(i + 1) % v.Length], 9)) return "body";
            return null;
        }

        public override void Move(Vector delta, HashSet<BaseVisual> moved = null)
        {
            // A visual already in the shared set is skipped, so each one moves once per step even
            // if the followers lead back to it.
            if (moved != null && moved.Contains(this)) return;
            moved?.Add(this);
            Center += delta;
            Render();
            MoveSnapFollowers(delta, moved);
        }

        public override void MoveHandle(string handle, Point newPt)
        {
            if (handle != "vertex") return;
            double r = (newPt - Center).Length;
            // Drags closer than 4 to the center are ignored, which keeps the radius above the
            // visibility threshold of 1.
            if (r < 4) return;
            Radius = r;
            Render();
        }
    }
}
