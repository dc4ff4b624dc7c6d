/*
 * Places a bitmap in the rectangle spanned by two corners, P1 and P2, which may be in any order.
 * GetBounds, snapping, rendering and hit testing all work on the normalised Rect(P1, P2), and a
 * translucent grey box stands in when no image is set. A resize is one HitTestHandle call, which
 * clears the drag state, followed by MoveHandle calls that overwrite the edges named by the handle
 * and remember the corners they wrote. Move shifts both corners and passes the delta to snap
 * followers, using a shared set so each visual moves once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelraNia
{
    /// <summary>
    /// A bitmap placed on the canvas. Supports move / resize via corner and edge handles.
    /// The rotation is kept as TotalRotationDeg; P1/P2 give the placed rectangle.
    /// Also stores OriginalImage alongside the displayed image.
    /// </summary>
    public class PastedImageVisual : BaseVisual
    {
        public BitmapSource Image { get; set; }
        public Point P1 { get; set; }
        public Point P2 { get; set; }
        public BitmapSource OriginalImage { get; set; }
        /// <summary>Rotation in degrees.</summary>
        public double TotalRotationDeg { get; set; } = 0;

        /// <summary>
        /// One frozen brush, alpha 40 of 255, shared by every instance.
        /// </summary>
        private static readonly Brush MissingImageBrush = BaseVisual.FrozenBrush(Color.FromArgb(40, 100, 100, 100));

        private string _handleDragged;
        /// <summary>
        /// The corners MoveHandle last wrote. They are compared with P1/P2 to tell whether anything
        /// else changed them since.
        /// </summary>
        private Point _handleP1, _handleP2;

        public override Rect GetBounds() => new Rect(P1, P2);

        public override IEnumerable<Point> GetSnapPoints()
        {
            Rect r = new Rect(P1, P2);
            // Rectangles under 1 unit wide or high offer no snap points.
            if (r.IsEmpty || r.Width < 1 || r.Height < 1) yield break;
            yield return new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
            yield return r.TopLeft;
            yield return r.TopRight;
            yield return r.BottomLeft;
            yield return r.BottomRight;
        }

        public override void Render()
        {
            if (ClearIfHidden()) return;
            using (DrawingContext dc = this.OpenRender())
            {
                Rect r = new Rect(P1, P2);
                if (Image == null) dc.DrawRectangle(MissingImageBrush, null, r); else dc.DrawImage(Image, r);
                if (IsSelected)
                {
                    DrawSelectionBox(dc, r);
                    DrawHandles(dc, new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight, 
                        new Point(r.Left + r.Width / 2, r.Top), new Point(r.Left + r.Width / 2, r.Bottom), 
                        new Point(r.Left, r.Top + r.Height / 2), new Point(r.Right, r.Top + r.Height / 2) });
                    DrawLockedOverlay(dc, r);
                }
            }
        }

        public override string HitTestHandle(Point p)
        {
            // Every handle drag starts with a hit test, so a new drag starts from the normalised bounds.
            _handleDragged = null;
            Rect r = this.GetBounds();
            if (r.IsEmpty) return null;
            if (IsSelected && !IsLocked)
            {
                // Corners are tested before midpoints within the same 8-unit radius, so on a small
                // image a corner wins.
                if ((p - r.TopLeft).Length <= 8) return "TL";
                if ((p - r.TopRight).Length <= 8) return "TR";
                if ((p - r.BottomLeft).Length <= 8) return "BL";
                if ((p - r.BottomRight).Length <= 8) return "BR";
                Point mt = new Point(r.Left + r.Width / 2, r.Top), mb = new Point(r.Left + r.Width / 2, r.Bottom), ml = new Point(r.Left, r.Top + r.Height / 2), mr = new Point(r.Right, r.Top + r.Height / 2);
                if ((p - mt).Length <= 8) return "MT";
                if ((p - mb).Length <= 8) return "MB";
                if ((p - ml).Length <= 8) return "ML";
                if ((p - mr).Length <= 8) return "MR";
            }
            // The body is hit up to 4 units outside the image, whether or not it is selected.
            Rect inflated = r; inflated.Inflate(4, 4);
            return inflated.Contains(p) ? "body" : null;
        }

        public override void MoveHandle(string h, Point p)
        {
            Rect r = this.GetBounds();
            double left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom;
            // Continuing with the same handle keeps the edges as last written, so a flipped rectangle keeps its anchor.
            if (h == _handleDragged && P1 == _handleP1 && P2 == _handleP2) { left = P1.X; top = P1.Y; right = P2.X; bottom = P2.Y; }
            switch (h)
            {
                case "TL": left = p.X; top = p.Y; break;
                case "TR": right = p.X; top = p.Y; break;
                case "BL": left = p.X; bottom = p.Y; break;
                case "BR": right = p.X; bottom = p.Y; break;
                case "MT": top = p.Y; break;
                case "MB": bottom = p.Y; break;
                case "ML": left = p.X; break;
                case "MR": right = p.X; break;
            }
            P1 = new Point(left, top);
            P2 = new Point(right, bottom);
            // A handle name outside the eight cases changes no edge, but P1/P2 are still rewritten
            // as the normalised corners.
            _handleDragged = h; _handleP1 = P1; _handleP2 = P2;
            Render();
        }

        public override void Move(Vector d, HashSet<BaseVisual> m = null)
        {
            // The set marks this visual as moved before followers run, so a chain that leads back
            // here stops.
            if (m != null && m.Contains(this)) return;
            m?.Add(this);
            P1 += d;
            P2 += d;
            Render();
            MoveSnapFollowers(d, m);
        }
    }
}
