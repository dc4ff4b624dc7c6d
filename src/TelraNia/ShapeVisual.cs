/*
 * Draws a rectangle, circle or ellipse chosen by ShapeType from two points P1 and P2. For
 * "Circle", P1 is the centre and P2 a point on the rim, so the radius is their distance; the other
 * types use the rectangle that P1 and P2 span. HitTestHandle names the handle under the pointer
 * and clears the drag memory, and MoveHandle then rewrites P1 and P2 from that key, remembering
 * the points it wrote so that a continuing drag keeps its edges. Move shifts both points and
 * passes the visited set on to the snap followers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    public class ShapeVisual : BaseVisual
    {
        public Point P1 { get; set; }
        public Point P2 { get; set; }
        public string ShapeType { get; set; } = "Rect";
        /// <summary>
        /// Handle key and the P1 and P2 last written by MoveHandle; together they mark an ongoing
        /// drag of one handle.
        /// </summary>
        private string _handleDragged;
        private Point _handleP1, _handleP2;

        /// <summary>
        /// Only meaningful for "Circle", where P2 lies on the rim.
        /// </summary>
        private double GetRadius() => (P2 - P1).Length;
        private Rect GetRect() => new Rect(P1, P2);

        public override Rect GetBounds()
        {
            if (ShapeType == "Circle")
            {
                double r = GetRadius();
                // Example: centre (10,10) with rim point (13,14) gives radius 5 and bounds
                // (5,5,10,10).
                return new Rect(P1.X - r, P1.Y - r, r * 2, r * 2);
            }
            return GetRect();
        }
        public override IEnumerable<Point> GetSnapPoints()
        {
            if (ShapeType == "Circle")
            {
                double r = GetRadius();
                yield return P1;
                yield return new Point(P1.X + r, P1.Y);
                yield return new Point(P1.X - r, P1.Y);
                yield return new Point(P1.X, P1.Y + r);
                yield return new Point(P1.X, P1.Y - r);
                yield break;
            }
            var rect = GetRect();
            yield return rect.TopLeft;
            yield return rect.TopRight;
            yield return rect.BottomLeft;
            yield return rect.BottomRight;
            yield return new Point(rect.Left + rect.Width / 2, rect.Top);
            yield return new Point(rect.Left + rect.Width / 2, rect.Bottom);
            yield return new Point(rect.Left, rect.Top + rect.Height / 2);
            yield return new Point(rect.Right, rect.Top + rect.Height / 2);
            yield return new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        }
        /// <summary>
        /// The outline points become cloud arcs; the fill is drawn from the chained arcs with no
        /// pen, and the border from the arcs alone with the cloud pen.
        /// </summary>
        private void DrawCloudFigure(DrawingContext c, Brush fill, List<Point> outline)
        {
            var arcs = CloudArcs(outline, true, CloudBump(LineWidth));
            c.DrawGeometry(fill, null, CloudGeometry(CloudChain(arcs), true, true));
            c.DrawGeometry(null, CloudStrokePen(), CloudArcGeometry(arcs));
            DrawCloudTrack(c, outline, true);
        }
        public override void Render()
        {
            if (ClearIfHidden()) return;
            using (var dc = OpenRender())
            {
                var pen = FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat);
                // A fully transparent fill is replaced by an almost transparent white brush so the
                // interior still takes part in hit testing, except for imported geometry, which
                // gets no fill at all.
                Brush fill = FillColor.A == 0
                    ? (IsImportedGeometry ? (Brush)null : FrozenBrush(Color.FromArgb(1, 255, 255, 255)))
                    : FrozenBrush(FillColor);
                if (ShapeType == "Rect")
                {
                    Rect rect = GetRect();
                    if (IsCloudStroke) DrawCloudFigure(dc, fill, RectOutlinePoints(rect));
                    else dc.DrawRectangle(fill, pen, DocSnapHairlineRect(rect));
                    if (IsSelected)
                    {
                        DrawSelectionBox(dc, rect);
                        DrawHandles(dc, new[] { rect.TopLeft, rect.TopRight, rect.BottomLeft, rect.BottomRight });
                        DrawHandles(dc, new[] { new Point(rect.Left + rect.Width / 2, rect.Top), new Point(rect.Left + rect.Width / 2, rect.Bottom),
                                                        new Point(rect.Left, rect.Top + rect.Height / 2), new Point(rect.Right, rect.Top + rect.Height / 2) });
                        DrawLockedOverlay(dc, rect);
                    }
                }
                else if (ShapeType == "Circle")
                {
                    double r = GetRadius();
                    if (IsCloudStroke) DrawCloudFigure(dc, fill, EllipseOutlinePoints(P1, r, r));
                    else dc.DrawEllipse(fill, pen, P1, r, r);
                    if (IsSelected)
                    {
                        DrawSelectionBox(dc, GetBounds());
                        DrawHandles(dc, new[] { P1 + new Vector(r, 0), P1 + new Vector(-r, 0), P1 + new Vector(0, r), P1 + new Vector(0, -r) });
                        DrawLockedOverlay(dc, GetBounds());
                    }
                }
                else
                {
                    // Any ShapeType other than "Rect" and "Circle" is drawn as the ellipse
                    // inscribed in the rectangle.
                    Rect rect = GetRect();
                    Point center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                    if (IsCloudStroke) DrawCloudFigure(dc, fill, EllipseOutlinePoints(center, rect.Width / 2, rect.Height / 2));
                    else dc.DrawEllipse(fill, pen, center, rect.Width / 2, rect.Height / 2);
                    if (IsSelected)
                    {
                        DrawSelectionBox(dc, rect);
                        DrawHandles(dc, new[] { rect.TopLeft, rect.TopRight, rect.BottomLeft, rect.BottomRight });
                        DrawHandles(dc, new[] { new Point(center.X, rect.Top), new Point(center.X, rect.Bottom),
                                            new Point(rect.Left, center.Y), new Point(rect.Right, center.Y) });
                        DrawLockedOverlay(dc, rect);
                    }
                }
            }
        }
        public override string HitTestHandle(Point p)
        {
            // Every handle drag starts with a hit test, so a new drag starts from the normalised rectangle.
            _handleDragged = null;
            if (ShapeType == "Circle")
            {
                double r = GetRadius();
                // Touching any of the four rim handles returns "radius"; locking hides them, but
                // the outline can still be hit within 9 units.
                if (!IsLocked)
                    foreach (var h in new[] { P1 + new Vector(r, 0), P1 + new Vector(-r, 0), P1 + new Vector(0, r), P1 + new Vector(0, -r) })
                        if ((p - h).Length <= 8) return "radius";
                return NearEllipse(P1, r, r, p, 9) ? "body" : null;
            }
            var rect = GetRect();
            // Corners are checked before edge midpoints, so on a rectangle small enough for them
            // to overlap, the corner wins.
            if (!IsLocked)
            {
                if ((p - rect.TopLeft).Length <= 8) return "TL";
                if ((p - rect.TopRight).Length <= 8) return "TR";
                if ((p - rect.BottomLeft).Length <= 8) return "BL";
                if ((p - rect.BottomRight).Length <= 8) return "BR";
                Point mT = new Point(rect.Left + rect.Width / 2, rect.Top);
                Point mB = new Point(rect.Left + rect.Width / 2, rect.Bottom);
                Point mL = new Point(rect.Left, rect.Top + rect.Height / 2);
                Point mR = new Point(rect.Right, rect.Top + rect.Height / 2);
                if ((p - mT).Length <= 8) return "MT";
                if ((p - mB).Length <= 8) return "MB";
                if ((p - mL).Length <= 8) return "ML";
                if ((p - mR).Length <= 8) return "MR";
            }
            // Types other than "Ellipse" and "Circle" fall through to the rectangle test.
            if (ShapeType == "Ellipse")
                return NearEllipse(new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2), rect.Width / 2, rect.Height / 2, p, 9) ? "body" : null;
            return NearRect(p, rect, 9) ? "body" : null;
        }
        /// <summary>
        /// Rebuilds the rectangle from its four edges. Dragging past the opposite edge flips it, and
        /// while the same handle drag goes on, the edges are taken as last written, so the opposite
        /// edge stays put. Any other key just resets P1 and P2 to the top-left and bottom-right.
        /// </summary>
        public override void MoveHandle(string h, System.Windows.Point p)
        {
            if (ShapeType == "Circle")
            {
                // Sets the rim point to the pointer, so the radius becomes its distance from the
                // centre; other keys leave a circle unchanged but still redraw it.
                if (h == "radius") P2 = p;
            }
            else
            {
                var rect = GetRect();
                double l = rect.Left, t = rect.Top, r = rect.Right, b = rect.Bottom;
                // Example: rect (0,0)-(100,50) dragged by TL to (150,10) stores P1=(150,10) and
                // P2=(100,50). On the next TL move to (160,10) the stored points match, so r stays
                // 100 and l becomes 160. Starting from the normalised rect instead would read
                // r=150 and lose the fixed edge at 100.
                if (h == _handleDragged && P1 == _handleP1 && P2 == _handleP2) { l = P1.X; t = P1.Y; r = P2.X; b = P2.Y; }
                switch (h)
                {
                    case "TL": l = p.X; t = p.Y; break; case "TR": r = p.X; t = p.Y; break;
                    case "BL": l = p.X; b = p.Y; break; case "BR": r = p.X; b = p.Y; break;
                    case "MT": t = p.Y; break; case "MB": b = p.Y; break;
                    case "ML": l = p.X; break; case "MR": r = p.X; break;
                }
                P1 = new Point(l, t); P2 = new Point(r, b);
                // Recording the written points lets the check above tell whether anything else has
                // changed P1 or P2 since; if so, the next call starts from the normalised
                // rectangle again.
                _handleDragged = h; _handleP1 = P1; _handleP2 = P2;
            }
            Render();
        }
        public override void Move(System.Windows.Vector d, HashSet<BaseVisual> m = null)
        {
            // Guards against moving this shape twice when snap followers lead back to it.
            if (m != null && m.Contains(this)) return;
            m?.Add(this);
            P1 += d; P2 += d;
            Render();
            MoveSnapFollowers(d, m);
        }
    }
}
