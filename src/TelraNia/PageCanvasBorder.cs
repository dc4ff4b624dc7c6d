/*
 * Widens a Border's layout clip so drawing that spills beyond its layout slot, described by the
 * Overhang rectangle, stays visible. Changing Overhang invalidates layout, so WPF computes the
 * clip again on the next pass.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelraNia
{
    /// <summary>
    /// Border 子类：布局裁剪额外包含 <see cref="Overhang"/> 矩形，
    /// 让延伸到布局槽之外的绘制内容（如选择框）不被裁掉。
    /// <para>Overhang 为 Empty 时保持原版 Border 的裁剪行为。</para>
    /// </summary>
    public class PageCanvasBorder : Border
    {
        /// <summary>布局裁剪要额外包含的矩形（元素局部坐标）；Empty = 按 Border 原有裁剪。</summary>
        public static readonly DependencyProperty OverhangProperty =
            DependencyProperty.Register(
                "Overhang",
                typeof(Rect),
                typeof(PageCanvasBorder),
                new PropertyMetadata(Rect.Empty, OnOverhangChanged));
        private static void OnOverhangChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PageCanvasBorder pcb = (PageCanvasBorder)d;
            // 测量/排列两套布局缓存都要失效
            pcb.InvalidateMeasure();
            pcb.InvalidateArrange();
        }
        /// <summary>布局裁剪要额外包含的矩形（元素局部坐标）；Empty = 按 Border 原有裁剪。</summary>
        public Rect Overhang
        {
            get { return (Rect)GetValue(OverhangProperty); }
            set { SetValue(OverhangProperty, value); }
        }
        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            // 空 Overhang = 保持原版 Border 行为
            Rect overhang = Overhang;
            if (overhang.IsEmpty) return base.GetLayoutClip(layoutSlotSize);
            double w = layoutSlotSize.Width, h = layoutSlotSize.Height;
            // Negative or NaN sizes clamp to zero (NaN > 0 is false), so the slot rectangle still
            // starts at the origin.
            w = (w > 0d) ? w : 0d;
            h = (h > 0d) ? h : 0d;
            // 裁剪区 = 布局槽与 Overhang 的并集
            Rect vis = Rect.Union(overhang, new Rect(0d, 0d, w, h));
            // Example: a 100×50 slot and Overhang (-10, -10, 20, 20) give the clip (-10, -10, 110,
            // 60). A union with no area falls back to Border's own clip.
            return (vis.Width > 0d && vis.Height > 0d) ? new RectangleGeometry(vis) : base.GetLayoutClip(layoutSlotSize);
        }
    }
}
