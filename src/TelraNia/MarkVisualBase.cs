/*
 * Provides the shared placement model for canvas marks that can be selected, moved, scaled and
 * rotated. A center anchor, a clamped scale and a normalized angle define an unrotated local box,
 * and ToLocal and ToCanvas rotate points between the canvas and that box around Center. Hit
 * testing, handle dragging, world bounds and snap points all go through that pair of transforms,
 * so the pointer is mapped into the box before handles are checked against it. Subclasses supply
 * BaseW, BaseH and the drawing, and turn on the rotation handle by overriding SupportsRotation.
 * Each geometry change made through Move or MoveHandle ends with Render.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    /// <summary>
    /// 「可落到画板上、能选中、缩放、旋转」的共用底座：
    /// 锚点 + 当前倍率 + 当前角度 + 本地框 + 选中态四角把手 + 顶部旋转柄 + 命中测试。
    ///
    /// 子类负责：
    /// <list type="bullet">
    /// <item>给出 BaseW/BaseH（局部未旋转、未缩放时的尺寸）；</item>
    /// <item>在 Render 里画出自己的内容。</item>
    /// </list>
    /// </summary>
    public abstract class MarkVisualBase : BaseVisual
    {
        /// <summary>缩放保险丝：倍率硬性卡在区间［0.12, 8］。</summary>
        public const double MinScale = 0.12;

        /// <summary>放大上限；超过这个倍率不再生长。</summary>
        public const double MaxScale = 8.0;

        /// <summary>旋转手柄点到物体本地框顶边的距离（像素）。</summary>
        public const double RotateHandleGap = 22.0;

        /// <summary>局部未缩放未旋转时的宽；由子类给出。</summary>
        protected abstract double BaseW { get; }

        /// <summary>局部未缩放未旋转时的高；由子类给出。</summary>
        protected abstract double BaseH { get; }

        /// <summary>物体类型名。</summary>
        public abstract string MarkName { get; }

        // ------------------------------------------------------------------
        //  放置字段
        // ------------------------------------------------------------------

        /// <summary>锚点；其余几何都围它转。</summary>
        public Point Center { get; set; }

        /// <summary>
        /// Backing field, written only through the Scale setter, so it always stays inside the
        /// clamp range.
        /// </summary>
        private double _scale = 1.0;

        /// <summary>相对默认尺寸的倍率；<c>ClampScale</c> 兜底。</summary>
        public double Scale
        {
            get { return _scale; }
            // Every assignment goes through ClampScale, so 0, negatives and NaN become 1, and 20
            // becomes 8.
            set { _scale = ClampScale(value); }
        }

        private double _rot = 0.0;

        /// <summary>当前角度，归一化到 (-180, 180]。</summary>
        public double RotationDeg
        {
            get { return _rot; }
            // Normalizing on write means readers never see 370; it is stored as 10.
            set { _rot = NormalizeAngle(value); }
        }

        /// <summary>半宽（= BaseW * Scale / 2），至少 0.5。</summary>
        protected double HalfW
        {
            // The 0.5 floor keeps the box at least 1 px across even when BaseW is 0; for example,
            // BaseW 100 at the minimum scale 0.12 gives 6.
            get { return Math.Max(0.5, BaseW * Scale / 2.0); }
        }

        /// <summary>半高（= BaseH * Scale / 2），至少 0.5。</summary>
        protected double HalfH
        {
            get { return Math.Max(0.5, BaseH * Scale / 2.0); }
        }

        /// <summary>scaledHalfW — 实际半宽。</summary>
        public double ScaledHalfW { get { return HalfW; } }

        /// <summary>scaledHalfH — 实际半高。</summary>
        public double ScaledHalfH { get { return HalfH; } }

        // ------------------------------------------------------------------
        //  几何 API
        // ------------------------------------------------------------------

        /// <summary>未旋转本地轴对齐包络框（局部坐标系）。</summary>
        public Rect LocalRect()
        {
            // The box is centered on Center in the unrotated frame, so it follows the anchor and
            // ignores RotationDeg.
            return new Rect(
                Center.X - HalfW, Center.Y - HalfH,
                HalfW * 2.0, HalfH * 2.0);
        }

        /// <summary>本地四角，顺序 TL、TR、BR、BL。</summary>
        public Point[] LocalCorners()
        {
            Rect r = LocalRect();
            // DrawMarkSelection and GetSnapPoints both rely on this TL, TR, BR, BL order.
            return new Point[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };
        }

        /// <summary>旋转后画板世界坐标的轴对齐外接框（命中 / 选区用）。</summary>
        public override Rect GetBounds()
        {
            // Extreme seeds ensure the first rotated corner sets all four bounds.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            Point[] cs = LocalCorners();
            for (int i = 0; i < cs.Length; i++)
            {
                // The min and max over the rotated corners give the axis-aligned box of the
                // rotated shape; at 45° a 100×100 box yields about 141×141.
                Point c = ToCanvas(cs[i]);
                if (c.X < minX) minX = c.X;
                if (c.X > maxX) maxX = c.X;
                if (c.Y < minY) minY = c.Y;
                if (c.Y > maxY) maxY = c.Y;
            }
            // Width and height are floored at 1, so callers never get an empty rect.
            return new Rect(minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY));
        }

        /// <summary>世界 → 物体局部；用于命中测试与四角 / 旋转手柄推导。</summary>
        public Point ToLocal(Point p)
        {
            // Rotates by +RotationDeg about Center, the opposite of ToCanvas, so the two undo each
            // other, and a point keeps its distance from Center.
            return new RotateTransform(RotationDeg, Center.X, Center.Y).Transform(p);
        }

        /// <summary>反变换：物体局部 → 世界。</summary>
        public Point ToCanvas(Point lp)
        {
            return new RotateTransform(-RotationDeg, Center.X, Center.Y).Transform(lp);
        }

        // ------------------------------------------------------------------
        //  旋转手柄
        // ------------------------------------------------------------------

        /// <summary>局部旋转手柄点；挂在本地框顶边上方。</summary>
        protected Point LocalRotateHandle()
        {
            // The handle sits RotateHandleGap above the top edge. HalfH grows with Scale, but the
            // gap stays a fixed number of pixels.
            return new Point(Center.X, Center.Y - HalfH - RotateHandleGap);
        }

        /// <summary>旋转手柄的世界坐标。</summary>
        public Point RotateHandlePoint()
        {
            return ToCanvas(LocalRotateHandle());
        }

        // ------------------------------------------------------------------
        //  局部点构造 — 主要给子类用
        // ------------------------------------------------------------------

        /// <summary>相对 Center 的偏移 → 点。</summary>
        protected Point LocalPt(double x, double y)
        {
            return new Point(Center.X + x, Center.Y + y);
        }

        // ------------------------------------------------------------------
        //  行为
        // ------------------------------------------------------------------

        /// <inheritdoc/>
        public override void Move(Vector delta, HashSet<BaseVisual> moved = null)
        {
            // Only the anchor shifts and scale and angle are kept. Every derived point follows
            // because each one is computed from Center on demand.
            Center += delta;
            Render();
        }

        /// <inheritdoc/>
        public override string HitTestHandle(Point p)
        {
            // 旋转手柄最优先。
            if (!IsLocked && SupportsRotation && (p - RotateHandlePoint()).Length <= 9.0)
            {
                return "rot";
            }
            // 缩放边角把手压过 body：两者区域若重叠，捏形意图优先。
            Point lp = ToLocal(p);
            // Corners are tested in local space with the same 9 px radius as the rotation handle.
            // Rotation preserves distances, so the radius means the same on screen at any angle. A
            // locked mark skips both handle kinds and can only report body.
            if (!IsLocked)
            {
                Rect r = LocalRect();
                if ((lp - r.TopLeft).Length <= 9.0)
                {
                    return "TL";
                }
                if ((lp - r.TopRight).Length <= 9.0)
                {
                    return "TR";
                }
                if ((lp - r.BottomRight).Length <= 9.0)
                {
                    return "BR";
                }
                if ((lp - r.BottomLeft).Length <= 9.0)
                {
                    return "BL";
                }
            }
            // Body hits get 3 px of slack beyond the box; anything else returns null, meaning no
            // hit.
            if (!LocalContains(lp))
            {
                return null;
            }
            return "body";
        }

        /// <summary>局部框 ±3px 容差命中。</summary>
        public bool LocalContains(Point lp)
        {
            Rect r = LocalRect();
            // Each side grows by 3, so a 20×10 box is tested as 26×16.
            r.Inflate(3, 3);
            return r.Contains(lp);
        }

        /// <summary>子类如果支持 <c>handle == "rot"</c>，就重写返回真。</summary>
        protected virtual bool SupportsRotation { get { return false; } }

        /// <inheritdoc/>
        public override void MoveHandle(string handle, Point p)
        {
            // A null handle, or any string not matched below, leaves the mark unchanged and skips
            // Render.
            if (handle == null)
            {
                return;
            }
            if (handle == "rot")
            {
                if (!SupportsRotation)
                {
                    return;
                }
                Vector v = p - Center;
                // Near Center the direction is unstable, so pointer positions within 3 px are
                // ignored.
                if (v.Length < 3.0)
                {
                    return;
                }
                // Atan2(-x, -y) makes a pointer straight above Center read as 0. A pointer to the
                // right, v = (50, 0), gives -90, and ToCanvas then rotates the handle by +90 so it
                // lands to the right, under the pointer.
                RotationDeg = NormalizeAngle(
                    Math.Atan2(-v.X, -v.Y) * 180.0 / Math.PI);
                Render();
                return;
            }
            if (handle == "TL" || handle == "TR" || handle == "BR" || handle == "BL")
            {
                Point lp = ToLocal(p);
                // Scale comes from the pointer's local distance from Center relative to the base
                // half-size, and the larger axis wins, so one factor keeps the aspect. With BaseW
                // 100, BaseH 40 and a pointer at local offset (60, 10), the ratios are 1.2 and
                // 0.5, so Scale becomes 1.2 before the setter clamps it.
                double ratioX = Math.Abs(lp.X - Center.X) / (BaseW / 2.0);
                double ratioY = Math.Abs(lp.Y - Center.Y) / (BaseH / 2.0);
                Scale = Math.Max(ratioX, ratioY);
                Render();
                return;
            }
            if (handle == "body")
            {
                // Dragging the body puts Center exactly at the pointer position.
                Center = p;
                Render();
            }
        }

        // ------------------------------------------------------------------
        //  静态工具 — 几何
        // ------------------------------------------------------------------

        /// <summary>
        /// 让倍率落进区间。
        /// <para>s 不是正数（含 NaN）就回 1。</para>
        /// </summary>
        public static double ClampScale(double s)
        {
            // Written as !(s > 0) so NaN, which fails every comparison, also takes the fallback.
            if (!(s > 0.0))
            {
                return 1.0;
            }
            // Positive infinity ends at MaxScale.
            return Math.Max(MinScale, Math.Min(MaxScale, s));
        }

        /// <summary>归一化到 (-180, 180]；NaN / 无穷给回 0。</summary>
        public static double NormalizeAngle(double deg)
        {
            if (double.IsNaN(deg) || double.IsInfinity(deg))
            {
                return 0.0;
            }
            // The C# % operator keeps the dividend's sign, so the result lies in (-360, 360), and
            // the two steps below fold it: 190 becomes -170, -190 becomes 170, and -180 becomes
            // 180.
            double a = deg % 360.0;
            if (a > 180.0)
            {
                a -= 360.0;
            }
            if (a <= -180.0)
            {
                a += 360.0;
            }
            return a;
        }

        // ------------------------------------------------------------------
        //  共用绘制
        // ------------------------------------------------------------------

        /// <summary>统一画「选中框 + 四角把手 + 旋转柄 + 锁定覆盖」。</summary>
        protected void DrawMarkSelection(DrawingContext dc)
        {
            Rect lr = LocalRect();
            // Everything here is drawn in the same unrotated coordinates that LocalRect uses.
            DrawSelectionBox(dc, lr);
            Point[] cs = LocalCorners();
            DrawHandles(dc, new Point[] { cs[0], cs[1], cs[2], cs[3] });
            if (SupportsRotation && !IsLocked)
            {
                Point r = LocalRotateHandle();
                // The connector runs from the top-center of the box up to the handle, and only
                // under the same unlocked-and-rotatable condition that HitTestHandle uses.
                dc.DrawLine(FrozenPen(
                        System.Windows.Media.Color.FromRgb(0x00, 0x72, 0xC6), 1.2,
                        PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat),
                    new Point(Center.X, lr.Top), r);
                DrawCircleHandles(dc, new Point[] { r });
            }
            // The locked overlay is drawn last, so it sits over the box and handles.
            DrawLockedOverlay(dc, lr);
        }

        /// <summary>
        /// 沿中心线按各点半宽生成锥形多边形：先左边顺序，再右边逆序。
        /// </summary>
        public static Point[] TaperPolygon(IList<Point> center,
                                           IList<double> halfWidth)
        {
            // Missing inputs, fewer than two points or mismatched counts all yield an empty array
            // instead of throwing.
            if (center == null || halfWidth == null)
            {
                return new Point[0];
            }
            int n = center.Count;
            if (n < 2 || halfWidth.Count != n)
            {
                return new Point[0];
            }

            Point[] left = new Point[n];
            Point[] right = new Point[n];
            for (int i = 0; i < n; i++)
            {
                // Each tangent spans the point's neighbours, one-sided at the ends, so inner
                // points get a direction that blends both adjacent segments.
                int iPrev = Math.Max(0, i - 1);
                int iNext = Math.Min(n - 1, i + 1);
                double dx = center[iNext].X - center[iPrev].X;
                double dy = center[iNext].Y - center[iPrev].Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Coincident neighbours would divide by zero, so the tangent falls back to +X,
                // which gives a normal along +Y.
                if (len < 1e-9)
                {
                    dx = 1.0;
                    dy = 0.0;
                    len = 1.0;
                }
                // (-dy, dx)/len is the unit normal. Left is the center plus normal·hw and right is
                // the center minus it, with negative widths treated as 0.
                double nx = -dy / len;
                double ny = dx / len;
                double hw = Math.Max(0, halfWidth[i]);
                left[i] = new Point(center[i].X + nx * hw, center[i].Y + ny * hw);
                right[i] = new Point(center[i].X - nx * hw, center[i].Y - ny * hw);
            }

            // Left side forward, then right side backward, traces one closed outline. Centers
            // (0,0),(10,0) with half width 2 give (0,2),(10,2),(10,-2),(0,-2).
            var poly = new Point[2 * n];
            for (int i = 0; i < n; i++)
            {
                poly[i] = left[i];
            }
            for (int i = 0; i < n; i++)
            {
                poly[n + i] = right[n - 1 - i];
            }
            return poly;
        }

        /// <summary>
        /// 单元坐标（以半宽 / 半高为单位，相对 Center）→ 点。
        /// </summary>
        protected Point UnitToLocal(double ux, double uy)
        {
            // Unit coordinates scale with the current box: (1, 1) is the bottom-right corner and
            // (0, -1) is the middle of the top edge.
            return new Point(Center.X + ux * HalfW, Center.Y + uy * HalfH);
        }

        // ------------------------------------------------------------------
        //  吸附点
        // ------------------------------------------------------------------

        /// <summary>吸附点：中心 + 四角（世界坐标）。</summary>
        public override IEnumerable<Point> GetSnapPoints()
        {
            // Yields five points: Center, then the four rotated corners in TL, TR, BR, BL order.
            yield return Center;
            foreach (Point c in LocalCorners())
            {
                yield return ToCanvas(c);
            }
        }
    }
}
