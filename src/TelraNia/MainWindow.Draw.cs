/*
 * Keeps dragged or moved items inside the canvas and finds snap targets while drawing or dragging.
 * ClampDelta trims a proposed drag vector so selected shapes stay fully on the canvas, but some
 * stamps only need a small margin to stay visible. The PDF variants and ClampSelectionToPage do
 * similar work for PDF elements and pasted images, either by trimming a delta before the move or
 * by shifting items back afterwards. SnapToShapeGroup and UpdateBodyTranslateSnap search other
 * visuals' snap points within a threshold, show one or two indicator markers, and set
 * _pendingBodySnapDelta, which HideSnapIndicator clears. The Collect helpers walk ChildrenNodes
 * and SnapFollowers with a shared HashSet, so each visual is counted once and recursion stops on
 * cycles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns d reduced so that every collected box, once moved, lies inside 0..W by 0..H.
        /// Each box is tested with the delta as adjusted so far, so a later box can shrink it
        /// further. Example: a box with Left = 5 and d.X = -10 would land at -5, so d.X becomes -5.
        /// </summary>
        private Vector ClampDelta(Vector d)
        {
            double W = MainCanvas.ActualWidth, H = MainCanvas.ActualHeight;
            var list = new System.Collections.Generic.List<Rect>();
            var visited = new System.Collections.Generic.HashSet<BaseVisual>();
            var stampGems = new System.Collections.Generic.List<StampVisual>();
            // The page count is used only when a PDF is loaded; otherwise it counts as a single
            // page.
            int curPageLocal = (_pdfManager != null && _pdfManager.IsLoaded) ? _pdfManager.GetPageCount() : 1;
            // True only when PDF bytes are open, there is more than one page, and the current page
            // is not the last one.
            bool hasNextDrag = _openedPdfBytes != null && curPageLocal > 1
                               && _currentPage >= 0 && _currentPage < curPageLocal - 1;
            // When hasNextDrag holds, stamps that are neither SeamCopy nor PageCopy get the looser
            // margin rule below. Every other visual adds tight bounds for itself and its
            // smart-annotation descendants.
            foreach (BaseVisual v in _selection)
            {
                StampVisual st = v as StampVisual;
                if (st != null && !st.SeamCopy && !st.PageCopy && hasNextDrag)
                    stampGems.Add(st);
                else
                    CollectTightBounds(v, list, visited);
            }
            foreach (Rect b in list)
            {
                if (b.IsEmpty) continue;
                // Rect is a struct, so Offset moves only this copy and leaves the collected box
                // unchanged.
                Rect next = b; next.Offset(d);
                if (next.Left < 0)       d.X -= next.Left;
                if (next.Right > W)      d.X -= next.Right - W;
                if (next.Top < 0)        d.Y -= next.Top;
                if (next.Bottom > H)     d.Y -= next.Bottom - H;
            }
            foreach (StampVisual s in stampGems)
            {
                Rect next = s.GetBounds();
                next.Offset(d);
                // A stamp only has to keep vis pixels on the canvas on each axis, so it can hang
                // mostly off an edge. vis is 12 or one fifth of the shorter side, whichever is
                // smaller. Example: a 40×30 stamp gives vis = min(12, 6) = 6.
                double vis = Math.Min(12, Math.Min(next.Width, next.Height) / 5.0);
                if (next.Right < vis) d.X += vis - next.Right;
                if (next.Left > W - vis) d.X -= next.Left - (W - vis);
                if (next.Bottom < vis) d.Y += vis - next.Bottom;
                if (next.Top > H - vis) d.Y -= next.Top - (H - vis);
            }
            return d;
        }

        /// <summary>
        /// 仅线条几何精确 AABB（按线宽外扩），用于 ClampDelta；用 HashSet 去重。
        /// </summary>
        private static void CollectTightBounds(BaseVisual v, System.Collections.Generic.List<Rect> list, HashSet<BaseVisual> visited)
        {
            // visited.Add returns false for a visual already seen, so a shared or cyclic child
            // adds its box only once.
            if (v == null || !visited.Add(v)) return;
            Rect b;
            if (v is LineVisual lv)
            {
                // The box is padded by half the line width, at least 1 px. pts[0] is read
                // directly, so GetPathPoints must return at least one point.
                double lg = Math.Max(lv.LineWidth / 2.0, 1.0);
                var pts = lv.GetPathPoints();
                double minX = pts[0].X, maxX = pts[0].X, minY = pts[0].Y, maxY = pts[0].Y;
                for (int i = 1; i < pts.Count; i++)
                {
                    if (pts[i].X < minX) minX = pts[i].X;
                    if (pts[i].X > maxX) maxX = pts[i].X;
                    if (pts[i].Y < minY) minY = pts[i].Y;
                    if (pts[i].Y > maxY) maxY = pts[i].Y;
                }
                // Width and height are floored at 1 before padding, so a straight horizontal or
                // vertical line still gets a real box. Example: points (10,20) and (50,20) with
                // LineWidth 4 give lg = 2 and the rect (8, 18, 44, 5).
                b = new Rect(minX - lg, minY - lg, Math.Max(1, maxX - minX) + lg * 2, Math.Max(1, maxY - minY) + lg * 2);
            }
            else
            {
                b = v.GetBounds();
            }
            if (!b.IsEmpty) list.Add(b);
            if (v is SmartAnnotationVisual sv)
            {
                foreach (SmartAnnotationVisual ch in sv.ChildrenNodes.Values)
                    CollectTightBounds(ch, list, visited);
            }
        }
        /// <summary>
        /// 沿 ChildrenNodes 展开智能图形的包围盒；用 visited 去重。
        /// </summary>
        private static void CollectChainBounds(BaseVisual v, System.Collections.Generic.List<Rect> list, HashSet<BaseVisual> visited)
        {
            // Same walk as CollectTightBounds, but every visual, lines included, uses its plain
            // GetBounds.
            if (v == null || !visited.Add(v)) return;
            Rect b = v.GetBounds();
            if (!b.IsEmpty) list.Add(b);
            if (v is SmartAnnotationVisual sa)
            {
                foreach (SmartAnnotationVisual ch in sa.ChildrenNodes.Values)
                    CollectChainBounds(ch, list, visited);
            }
        }

        /// <summary>
        /// Moves each component toward zero and never flips its sign. A positive step is capped at
        /// the space left to the far edge, and a negative step at the space to the near edge.
        /// Example: Right = 590, W = 600 and d.X = 25 give d.X = 10. An item already past an edge
        /// gets 0 movement in that direction and is not pulled back.
        /// </summary>
        private Vector ClampPdfDragDelta(Vector d, List<PdfElementVisual> items)
        {
            if (items.Count == 0) return d;
            double W, H;
            // If no usable canvas size is available, the delta passes through unchanged.
            if (!TryGetValidCanvasSize(out W, out H)) return d;
            foreach (var v in items)
            {
                Rect goldBase = v.GetBounds();
                if (goldBase.IsEmpty) continue;
                if (d.X > 0) d.X = Math.Min(d.X, Math.Max(0, W - goldBase.Right));
                else if (d.X < 0) d.X = Math.Max(d.X, Math.Min(0, -goldBase.Left));
                if (d.Y > 0) d.Y = Math.Min(d.Y, Math.Max(0, H - goldBase.Bottom));
                else if (d.Y < 0) d.Y = Math.Max(d.Y, Math.Min(0, -goldBase.Top));
            }
            return d;
        }

        private void ClampPdfElementsToPage(List<PdfElementVisual> items)
        {
            if (items.Count == 0) return;
            double W, H;
            if (!TryGetValidCanvasSize(out W, out H)) return;
            // Records the largest overshoot on each side across all items. For each axis, the push
            // with the larger magnitude wins, and ties favour right or down. Example: one item at
            // Left = -8 and another at Right = W + 3 give pushRight = 8 and pushLeft = -3, so dx =
            // 8.
            double pushRight = 0, pushLeft = 0, pushDown = 0, pushUp = 0;
            foreach (var v in items)
            {
                Rect b = v.GetBounds();
                if (b.IsEmpty) continue;
                if (b.Left < 0) pushRight = Math.Max(pushRight, -b.Left);
                if (b.Right > W) pushLeft = Math.Min(pushLeft, W - b.Right);
                if (b.Top < 0) pushDown = Math.Max(pushDown, -b.Top);
                if (b.Bottom > H) pushUp = Math.Min(pushUp, H - b.Bottom);
            }
            double dx = Math.Abs(pushRight) >= Math.Abs(pushLeft) ? pushRight : pushLeft;
            double dy = Math.Abs(pushDown) >= Math.Abs(pushUp) ? pushDown : pushUp;
            if (Math.Abs(dx) < 0.01 && Math.Abs(dy) < 0.01) return;
            var shift = new Vector(dx, dy);
            // All items move by one shared shift, so their relative layout is kept. The shift is
            // also added to the drag delta that _pdfInteract tracks.
            foreach (var v in items) v.Move(shift, null);
            _pdfInteract.AddDragDelta(shift);
        }

        private void ClampSelectionToPage()
        {
            double W = MainCanvas.ActualWidth, H = MainCanvas.ActualHeight;
            if (W <= 0 || H <= 0) return;
            // Only pasted images in the selection are clamped. It uses the same largest-push rule
            // as ClampPdfElementsToPage, but the shift is not reported anywhere else.
            var images = _selection.OfType<PastedImageVisual>().ToList();
            if (images.Count == 0) return;
            double pushRight = 0, pushLeft = 0, pushDown = 0, pushUp = 0;
            foreach (var img in images)
            {
                Rect b = img.GetBounds();
                if (b.IsEmpty) continue;
                if (b.Left < 0) pushRight = Math.Max(pushRight, -b.Left);
                if (b.Right > W) pushLeft = Math.Min(pushLeft, W - b.Right);
                if (b.Top < 0) pushDown = Math.Max(pushDown, -b.Top);
                if (b.Bottom > H) pushUp = Math.Min(pushUp, H - b.Bottom);
            }
            double dx = Math.Abs(pushRight) >= Math.Abs(pushLeft) ? pushRight : pushLeft;
            double dy = Math.Abs(pushDown) >= Math.Abs(pushUp) ? pushDown : pushUp;
            if (Math.Abs(dx) > 0.01 || Math.Abs(dy) > 0.01)
            {
                var shift = new Vector(dx, dy);
                foreach (var img in images) img.Move(shift, null);
            }
        }

        private static Point SnapOrtho(Point o, Point pt)
        {
            // Keeps pt's coordinate on the axis with the larger movement and takes o's on the
            // other, giving a horizontal or vertical segment. Ties go vertical. Example: o = (0,0)
            // and pt = (10,3) give (10,0).
            return Math.Abs(pt.X - o.X) > Math.Abs(pt.Y - o.Y)
                ? new Point(pt.X, o.Y) : new Point(o.X, pt.Y);
        }

        private Point SnapToShapeGroup(Point candidate, BaseVisual self, double threshold = 8.0,
            IEnumerable<Point> extraPoints = null)
        {
            // 按住 Shift 时不吸附
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            { HideSnapIndicator(); return candidate; }
            Point best = candidate;
            // Only points strictly closer than threshold count. On equal distances, the first
            // point found wins, and extraPoints are checked after the visuals' points.
            double bestDist = threshold;
            foreach (var v in MainCanvas.AllVisuals.OfType<BaseVisual>())
            {
                if (v == self) continue;
                foreach (Point sp in v.GetSnapPoints())
                {
                    double d = (candidate - sp).Length;
                    if (d < bestDist) { bestDist = d; best = sp; }
                }
            }
            if (extraPoints != null)
            {
                foreach (Point sp in extraPoints)
                {
                    double d = (candidate - sp).Length;
                    if (d < bestDist) { bestDist = d; best = sp; }
                }
            }
            // If a snap point coincides exactly with candidate, best equals candidate and the
            // indicator stays hidden.
            if (best != candidate) ShowSnapIndicator(best);
            else HideSnapIndicator();
            return best;
        }

        private void ShowSnapIndicator(Point p)
        {
            if (SnapIndicator == null || SnapIndicatorTransform == null) return;
            // The translate transform centres the marker on p using the marker's own size.
            SnapIndicatorTransform.X = p.X - SnapIndicator.Width / 2;
            SnapIndicatorTransform.Y = p.Y - SnapIndicator.Height / 2;
            SnapIndicator.Visibility = Visibility.Visible;
        }

        private void HideSnapIndicator()
        {
            if (SnapIndicator != null) SnapIndicator.Visibility = Visibility.Collapsed;
            HideSnapIndicator2();
            // Any hide also drops a pending body snap, so a stale delta cannot outlive its
            // markers.
            _pendingBodySnapDelta = null;
        }

        private void ShowSnapIndicator2(Point p)
        {
            if (SnapIndicator2 == null || SnapIndicator2Transform == null) return;
            SnapIndicator2Transform.X = p.X - SnapIndicator2.Width / 2;
            SnapIndicator2Transform.Y = p.Y - SnapIndicator2.Height / 2;
            SnapIndicator2.Visibility = Visibility.Visible;
        }

        private void HideSnapIndicator2()
        {
            if (SnapIndicator2 != null) SnapIndicator2.Visibility = Visibility.Collapsed;
        }

        /// <param name="movingGroup">当前拖动的物体集合</param>
        private void UpdateBodyTranslateSnap(IEnumerable<BaseVisual> movingGroup, double threshold = 8.0)
        {
            // 按住 Shift 时不吸附
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                _pendingBodySnapDelta = null;
                HideSnapIndicator(); HideSnapIndicator2();
                return;
            }
            // The moving group is widened with smart-annotation descendants, then with direct
            // SnapFollowers and their descendants. This stops points that move along with the drag
            // from snapping to each other. The follower pass iterates a snapshot, so followers
            // added here are not scanned for their own followers.
            var groupSet = new HashSet<BaseVisual>(movingGroup);
            {
                foreach (SmartAnnotationVisual sa in System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<SmartAnnotationVisual>(groupSet)))
                    CollectSmartDescendants(sa, groupSet);
            }
            foreach (BaseVisual x in System.Linq.Enumerable.ToList(groupSet))
            {
                foreach (SmartAnnotationVisual li in System.Linq.Enumerable.ToList(x.SnapFollowers))
                {
                    if (li != null && groupSet.Add(li))
                    {
                        var snaCopy = li;
                        CollectSmartDescendants((SmartAnnotationVisual)snaCopy, groupSet);
                    }
                }
            }
            // Snap points of every visual outside the moving group are the stationary targets.
            var others = new List<Point>();
            foreach (var v in MainCanvas.AllVisuals.OfType<BaseVisual>())
            {
                if (groupSet.Contains(v)) continue;
                foreach (Point p in v.GetSnapPoints()) others.Add(p);
            }
            double bestDist = threshold;
            Point bestA = new Point(), bestB = new Point();
            bool found = false;
            // Every moving point is compared with every stationary point, and the single closest
            // pair under threshold is kept.
            foreach (BaseVisual moving in groupSet)
            {
                foreach (Point mp in moving.GetSnapPoints())
                {
                    foreach (Point op in others)
                    {
                        double d = (mp - op).Length;
                        if (d < bestDist)
                        {
                            bestDist = d;
                            bestA = mp;
                            bestB = op;
                            found = true;
                        }
                    }
                }
            }
            if (found)
            {
                // Stored as the offset that would place bestA exactly on bestB, with a marker on
                // each point. Example: bestA = (100,50) and bestB = (103,48) give (3,-2).
                _pendingBodySnapDelta = bestB - bestA;
                ShowSnapIndicator(bestA);
                ShowSnapIndicator2(bestB);
            }
            else
            {
                _pendingBodySnapDelta = null;
                HideSnapIndicator(); HideSnapIndicator2();
            }
        }

        private static void CollectSmartDescendants(SmartAnnotationVisual node, HashSet<BaseVisual> into)
        {
            foreach (SmartAnnotationVisual child in node.ChildrenNodes.Values)
            {
                // Add returns false for a node already in the set, which also ends recursion on
                // cycles.
                if (child != null && into.Add(child)) CollectSmartDescendants(child, into);
            }
        }

        private static void CollectSnapFollowers(BaseVisual v, HashSet<BaseVisual> into)
        {
            // Transitive: followers of followers are gathered, each with its descendants. v itself
            // is not added.
            foreach (SmartAnnotationVisual f in v.SnapFollowers)
            {
                if (f == null) continue;
                if (!into.Add(f)) continue;
                CollectSmartDescendants(f, into);
                CollectSnapFollowers(f, into);
            }
        }
    }
}
