/*
 * Models a polyline from P1 through the Bends points to P2, with an optional cap at each end
 * chosen by a style string. GetPathPoints builds that ordered point list, and bounds, hit testing,
 * bend insertion and rendering all work from it. MoveHandle accepts the keys HitTestHandle
 * returns: "p1", "p2", or "b" followed by a bend index. Move shifts every point and then passes
 * the same visited set to MoveSnapFollowers, so a visual reached twice in one move is shifted
 * once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    public class LineVisual : BaseVisual
    {
        public Point P1 { get; set; }
        public Point P2 { get; set; }
        public double ArrowSize { get; set; } = 15;
        public double ArrowRatio { get; set; } = 4;
        public string StartStyle { get; set; } = "无";
        public string EndStyle { get; set; } = "实心箭头";
        public List<Point> Bends { get; set; } = new List<Point>();
        /// <summary>
        /// Always has at least two entries, P1 first and P2 last, which lets Render and MakePoly
        /// index path[1] and path[Count - 2] without checks.
        /// </summary>
        public List<Point> GetPathPoints()
        {
            var pts = new List<Point>((Bends?.Count ?? 0) + 2);
            pts.Add(P1);
            if (Bends != null) pts.AddRange(Bends);
            pts.Add(P2);
            return pts;
        }
        /// <summary>
        /// Adds a bend at the nearest projection onto a segment within 9 units of p, and returns
        /// whether one was added.
        /// </summary>
        public bool TryInsertBend(Point p)
        {
            if (IsLocked) return false;
            var pts = GetPathPoints();
            int edge = -1; Point proj = default;
            double minD = 9;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                // A segment whose ends coincide has no direction and is skipped, which avoids
                // dividing by a near-zero length.
                if (len2 < 1e-6) continue;
                // t is the projection of p along the segment as a fraction of its length; a
                // projection on or beyond either end of the segment is ignored for that segment.
                double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
                if (t <= 0 || t >= 1) continue;
                var q = new Point(a.X + dx * t, a.Y + dy * t);
                double d = (p - q).Length;
                if (d <= minD) { minD = d; edge = i; proj = q; }
            }
            if (edge < 0) return false;
            // A projection within 3 units of either end of its segment would almost duplicate that
            // point, so it is refused.
            if ((proj - pts[edge]).Length < 3 || (proj - pts[edge + 1]).Length < 3) return false;
            if (Bends == null) Bends = new List<Point>();
            // Segment i runs from pts[i] to pts[i + 1], and pts[i + 1] is Bends[i] when it is a
            // bend, so inserting at index i places the new bend between them; with one bend, a
            // click on the second segment (edge 1) appends after it.
            Bends.Insert(edge, proj);
            Render();
            return true;
        }
        public bool RemoveBendAt(int idx)
        {
            if (Bends == null || idx < 0 || idx >= Bends.Count) return false;
            Bends.RemoveAt(idx);
            Render();
            return true;
        }
        /// <summary>
        /// A cloud stroke forces both cap styles to "无" whatever the stored styles are.
        /// </summary>
        public string EffectiveStartStyle => IsCloudStroke ? "无" : StartStyle;
        public string EffectiveEndStyle => IsCloudStroke ? "无" : EndStyle;
        public override System.Windows.Rect GetBounds()
        {
            var pts = GetPathPoints();
            double minx = pts[0].X, maxx = pts[0].X, miny = pts[0].Y, maxy = pts[0].Y;
            for (int i = 1; i < pts.Count; i++)
            {
                if (pts[i].X < minx) minx = pts[i].X;
                if (pts[i].X > maxx) maxx = pts[i].X;
                if (pts[i].Y < miny) miny = pts[i].Y;
                if (pts[i].Y > maxy) maxy = pts[i].Y;
            }
            // Pads the point extent by 6 on each side and keeps each side at least 1 before
            // padding; a horizontal line from (0,0) to (100,0) gives (-6,-6,112,13).
            return new System.Windows.Rect(minx - 6, miny - 6, Math.Max(1, maxx - minx) + 12, Math.Max(1, maxy - miny) + 12);
        }
        public override IEnumerable<Point> GetSnapPoints() { yield return P1; yield return P2; }
        public override void Render()
        {
            if (ClearIfHidden()) return;
            using (var dc = OpenRender())
            {
                var stroke = FrozenBrush(MainColor);
                var path = GetPathPoints();
                var drawPts = new List<Point>(path);
                string startS = EffectiveStartStyle;
                string endS = EffectiveEndStyle;
                // The point before P2 (P1 when there are no bends) sets the direction of the end
                // cap, as path[1] does for the start cap.
                var lastBend = path[path.Count - 2];
                bool endArrow = IsArrowCap(endS);
                bool startArrow = IsArrowCap(startS);
                // drawPts is a copy, so shortening the drawn shaft to the arrow base leaves path
                // at the real endpoints for the hit stroke and the handles.
                if (TruncatesShaft(endS))
                    drawPts[drawPts.Count - 1] = ArrowBasePoint(lastBend, P2, ArrowSize, ArrowRatio);
                if (TruncatesShaft(startS))
                    drawPts[0] = ArrowBasePoint(path[1], P1, ArrowSize, ArrowRatio);
                if (IsSelected) DrawSelectionBox(dc, GetBounds());
                if (IsCloudStroke)
                {
                    var cg = CloudArcGeometry(CloudArcs(path, false, CloudBump(LineWidth)));
                    dc.DrawGeometry(null, CloudStrokePen(), cg);
                    DrawHitStroke(dc, cg);
                    DrawCloudTrack(dc, path, false);
                }
                else
                {
                    var leaderGeo = MakePoly(DocSnapHairlinePoints(drawPts));
                    dc.DrawGeometry(null, FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat), leaderGeo);
                    if (!IsImportedGeometry)
                        DrawHitStroke(dc, MakePoly(path));
                }
                if (endS == "开式箭头")
                    dc.DrawGeometry(null, FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat)
                        , MakeArrowOpen(lastBend, P2, ArrowSize, ArrowRatio));
                else if (endArrow)
                {
                    var endArrowGeo = MakeArrow(lastBend, P2, ArrowSize, ArrowRatio);
                    if (endS == "空心箭头")
                        dc.DrawGeometry(null, FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat), endArrowGeo);
                    else
                        dc.DrawGeometry(stroke, null, endArrowGeo);
                }
                else if (endS == "实心圆点")
                    dc.DrawEllipse(stroke, null, P2, ArrowSize / 2, ArrowSize / 2);
                if (startS == "开式箭头")
                    dc.DrawGeometry(null, FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat)
                        , MakeArrowOpen(path[1], P1, ArrowSize, ArrowRatio));
                else if (startArrow)
                {
                    var startArrowGeo = MakeArrow(path[1], P1, ArrowSize, ArrowRatio);
                    if (startS == "空心箭头")
                        dc.DrawGeometry(null, FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat), startArrowGeo);
                    else
                        dc.DrawGeometry(stroke, null, startArrowGeo);
                }
                else if (startS == "实心圆点")
                    dc.DrawEllipse(stroke, null, P1, ArrowSize / 2, ArrowSize / 2);
                DrawHandles(dc, path.ToArray());
                DrawLockedOverlay(dc, GetBounds());
            }
        }
        public override string HitTestHandle(Point p)
        {
            // A locked line offers no handles but can still be hit on its body; bend handles use a
            // slightly smaller radius and appear only while selected.
            if (!IsLocked)
            {
                if ((p - P1).Length <= 8) return "p1";
                if ((p - P2).Length <= 8) return "p2";
                if (IsSelected && Bends != null)
                    for (int b = 0; b < Bends.Count; b++)
                        if ((p - Bends[b]).Length <= 7) return "b" + b;
            }
            var pts = GetPathPoints();
            for (int i = 1; i < pts.Count; i++)
                if (NearLine(p, pts[i - 1], pts[i], 8)) return "body";
            return null;
        }
        public override void MoveHandle(string h, System.Windows.Point p)
        {
            // Bend keys are parsed back to an index; a key that does not parse or is out of range
            // changes no point, though the line is still redrawn.
            if (h == "p1") P1 = p;
            else if (h == "p2") P2 = p;
            else if (h != null && h.Length > 1 && h[0] == 'b' && int.TryParse(h.Substring(1), out int b) && Bends != null && b >= 0 && b < Bends.Count)
                Bends[b] = p;
            Render();
        }
        public override void Move(System.Windows.Vector d, HashSet<BaseVisual> m = null)
        {
            // The visited set stops this visual from being moved twice when snap followers lead
            // back to it.
            if (m != null && m.Contains(this)) return;
            m?.Add(this);
            P1 += d; P2 += d;
            if (Bends != null) for (int i = 0; i < Bends.Count; i++) Bends[i] += d;
            Render();
            MoveSnapFollowers(d, m);
        }
        /// <summary>
        /// Builds an open, unfilled figure of stroked straight segments and freezes it before
        /// returning it.
        /// </summary>
        private static System.Windows.Media.Geometry MakePoly(List<Point> pts)
        {
            var g = new System.Windows.Media.StreamGeometry();
            using (var sg = g.Open())
            {
                sg.BeginFigure(pts[0], false, false);
                for (int i = 1; i < pts.Count; i++) sg.LineTo(pts[i], true, false);
            }
            g.Freeze();
            return g;
        }
    }
}
