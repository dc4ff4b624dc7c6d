/*
 * Draws a highlight as one or more filled rectangles, taking the list in Bands when it has entries
 * and otherwise the single rectangle spanned by P1 and P2. GetBands feeds bounds, hit testing and
 * rendering, so all three work from the same shapes. Dragging a handle collapses the bands into
 * one rectangle, and moving the visual as a whole does nothing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    public class HighlightVisual : BaseVisual
    {
        public Point P1 { get; set; }
        public Point P2 { get; set; }
        public List<Rect> Bands { get; set; }

        private Rect GetRect() => new Rect(P1, P2);

        /// <summary>
        /// Returns a new one-element list when Bands is null or empty, so callers can always index
        /// the first and the last element.
        /// </summary>
        public List<Rect> GetBands()
        {
            if (Bands == null || Bands.Count <= 0) return new List<Rect> { GetRect() };
            return Bands;
        }

        public override Rect GetBounds()
        {
            var bands = GetBands();
            Rect r = bands[0];
            // Example: bands (0,0,100,10) and (0,12,60,10) union to (0,0,100,22).
            for (int i = 1; i < bands.Count; i++) r.Union(bands[i]);
            return r;
        }

        public override string HitTestHandle(Point p)
        {
            if (IsLocked) return null;
            var bands = GetBands();
            // Only two handles exist: the first band's top-left and the last band's bottom-right,
            // each within 8 units.
            if ((p - bands[0].TopLeft).Length <= 8) return "TL";
            if ((p - bands[bands.Count - 1].BottomRight).Length <= 8) return "BR";
            return null;
        }

        public override void MoveHandle(string h, Point p)
        {
            // Works from the union of all bands: dragging BR of the example above to (80,30) gives
            // P1=(0,0) and P2=(80,30) and drops the bands. Any other key leaves the visual as it
            // is without redrawing.
            Rect rb = GetBounds();
            double l = rb.Left, t = rb.Top, r = rb.Right, b = rb.Bottom;
            if (h == "TL") { l = p.X; t = p.Y; }
            else if (h == "BR") { r = p.X; b = p.Y; }
            else return;
            P1 = new Point(l, t); P2 = new Point(r, b);
            Bands = null;
            Render();
        }

        public override void Move(System.Windows.Vector d, HashSet<BaseVisual> m = null)
        {
            // 荧光笔锁死在其原始上下文坐标上，不跟随形状移动
        }

        public override IEnumerable<Point> GetSnapPoints() { yield break; }

        public override void Render()
        {
            if (ClearIfHidden()) return;
            using (var dc = OpenRender())
            {
                var bands = GetBands();

                System.Windows.Media.SolidColorBrush fillBrush;
                if (FillColor.A == 0) // 如果前面没有设置填充色，则给预设值
                    fillBrush = FrozenBrush(Color.FromArgb(1, 255, 255, 255)); // 几乎透明色 (A=1)，防止无法触发Hit测试
                else
                    fillBrush = FrozenBrush(FillColor);

                foreach (var band in bands)
                    dc.DrawRectangle(fillBrush, null, band);

                if (IsSelected)
                {
                    foreach (var band in bands)
                        DrawSelectionBox(dc, band);
                    if (!IsLocked)
                        DrawRoundHandles(dc, new[] { bands[0].TopLeft, bands[bands.Count - 1].BottomRight });
                    DrawLockedOverlay(dc, GetBounds());
                }
            }
        }
    }
}
