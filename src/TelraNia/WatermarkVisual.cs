/*
 * Draws a watermark as one page-sized visual and loads the images it may use. WatermarkVisual
 * scales the spec's point values into document units with UnitsPerPoint and gets tile positions
 * from WatermarkSpec.TileCenters. Render then draws the text or the image once per position, each
 * rotated about its own center and clipped to the page. The visual cannot be moved and has no
 * handles or snap points. BitmapLoader decodes an image file, bakes the opacity into its alpha
 * channel, and keeps at most eight results, keyed by file identity and alpha level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Redaction;
namespace TelraNia
{
    /// <summary>按页铺设的透明水印。各个图案绕自身位置旋转，并裁剪在页面范围内。</summary>
    public class WatermarkVisual : BaseVisual
    {
        /// <summary>
        /// Holds the caller's spec object itself, not a copy, so when RotatePage changes AngleDeg,
        /// anyone else holding that spec sees the change.
        /// </summary>
        public WatermarkSpec Spec { get; private set; }
        /// <summary>页面宽高（文档单位）。</summary>
        public double PageW { get; private set; }
        public double PageH { get; private set; }
        /// <summary>1 pt 等于多少文档单位，用来把 pt 值换算成文档单位。</summary>
        public double UnitsPerPoint { get; private set; }

        /// <summary>水印字体：中文界面用黑体，英文界面用 Segoe UI。</summary>
        public static string FontFamily { get { return Localizer.IsEnglish ? "Segoe UI" : "\u9ed1\u4f53"; } }
        public BitmapSource RenderedImage { get; private set; }

        /// <summary>
        /// Sizes below 1 are raised to 1, and a non-positive scale becomes 1. The visual renders
        /// immediately, so the spec must be complete when it is passed in.
        /// </summary>
        public WatermarkVisual(WatermarkSpec spec, double pageW, double pageH, double unitsPerPoint)
        {
            Spec = spec ?? new WatermarkSpec();
            PageW = Math.Max(1, pageW);
            PageH = Math.Max(1, pageH);
            UnitsPerPoint = unitsPerPoint > 0 ? unitsPerPoint : 1.0;
            Render();
        }

        /// <summary>页面 90° 旋转后：宽高互换，水印角度随之补偿。</summary>
        public void RotatePage(bool clockwise)
        {
            // Width and height swap to match the turned page, and the angle is shifted 90 the
            // other way to compensate. For example, 45 after a clockwise turn becomes
            // NormalizeAngle(-45).
            double w = PageW; PageW = PageH; PageH = w;
            Spec.AngleDeg = WatermarkSpec.NormalizeAngle(Spec.AngleDeg + (clockwise ? -90 : 90));
            Render();
        }

        /// <summary>在当前页面内按倾斜角和间距铺设的参考点；水印不会绘制到页面外。</summary>
        public List<Point> TileCenters()
        {
            // Spacing and offsets are in points and are scaled here; the angle is not. With
            // UnitsPerPoint 2, a 120 pt spacing becomes a 240-unit step.
            double step = WatermarkSpec.ClampSpacingPt(Spec.SpacingPt) * UnitsPerPoint;
            return WatermarkSpec.TileCenters(PageW, PageH, step,
                Spec.OffsetXPt * UnitsPerPoint, Spec.OffsetYPt * UnitsPerPoint, Spec.AngleDeg);
        }

        public bool IsImageMode { get { return !string.IsNullOrWhiteSpace(Spec.ImagePath); } }

        /// <summary>
        /// The bounds are always the whole page, whatever the tile positions, and the move and
        /// handle members below do nothing.
        /// </summary>
        public override Rect GetBounds() { return new Rect(0, 0, PageW, PageH); }
        public override void Move(Vector delta, System.Collections.Generic.HashSet<BaseVisual> moved = null) { /* 水印整体固定在页面 */ }
        public override string HitTestHandle(Point p) { return null; }
        public override void MoveHandle(string handle, Point p) { }
        public override IEnumerable<Point> GetSnapPoints() { yield break; }

        public override void Render()
        {
            if (ClearIfHidden()) return;
            // Cleared first so RenderedImage only refers to an image that the current render
            // actually drew.
            RenderedImage = null;
            List<Point> pts = TileCenters();
            using (DrawingContext dc = RenderOpen())
            {
                // Returning inside the using still closes the context, so a page with no tiles
                // ends up with an empty drawing.
                if (pts.Count == 0) return;
                // The page clip is popped in finally, so push and pop stay balanced even if
                // drawing throws.
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, PageW, PageH)));
                try
                {
                    if (IsImageMode) DrawImage(dc, pts);
                    else DrawText(dc, pts);
                }
                finally { dc.Pop(); }
            }
        }

        private void DrawText(DrawingContext dc, List<Point> pts)
        {
            string text = Spec.Text ?? "";
            if (text.Length == 0) return;
            double sizePx = WatermarkSpec.ClampFontPt(Spec.FontPt) * UnitsPerPoint;
            // The formatted text is built once and reused for every tile. Its brush carries the
            // effective alpha, so text opacity comes from EffectiveColor.
            FormattedText ft = MakeText(text, sizePx, FrozenBrush(Spec.EffectiveColor()), FontFamily, false);
            double w = ft.Width, h = ft.Height;
            foreach (Point pt in pts)
            {
                // WPF rotates clockwise for positive angles, so the angle is negated. The rotation
                // is centered on the tile point, so each mark turns in place.
                dc.PushTransform(new RotateTransform(-Spec.AngleDeg, pt.X, pt.Y));
                // Subtracting half the measured width and height centers the text on the tile
                // point.
                dc.DrawText(ft, new Point(pt.X - w / 2.0, pt.Y - h / 2.0));
                dc.Pop();
            }
        }

        private void DrawImage(DrawingContext dc, List<Point> pts)
        {
            // In image mode, BitmapLoader bakes the opacity into the bitmap's alpha instead of
            // applying it through a brush.
            BitmapSource src = BitmapLoader.LoadCached(Spec.ImagePath, Spec.Opacity);
            if (src == null || src.PixelWidth <= 0 || src.PixelHeight <= 0) return;
            RenderedImage = src;
            double wDoc = WatermarkSpec.ClampImageWidthPt(Spec.ImageWidthPt) * UnitsPerPoint;
            // Height follows the pixel aspect ratio. A 200 x 100 pixel image at 120 pt width and 1
            // unit per point is drawn 120 x 60.
            double hDoc = wDoc * src.PixelHeight / (double)src.PixelWidth;
            foreach (Point pt in pts)
            {
                dc.PushTransform(new RotateTransform(-Spec.AngleDeg, pt.X, pt.Y));
                dc.DrawImage(src, new Rect(pt.X - wDoc / 2.0, pt.Y - hDoc / 2.0, wDoc, hDoc));
                dc.Pop();
            }
        }
    }
}

namespace App.Redaction
{
    /// <summary>
    /// 水印图片的解码缓存。透明度直接应用到解码后的 alpha 通道。
    /// </summary>
    internal static class BitmapLoader
        {
        private static readonly Dictionary<string, BitmapSource> _cache =
            new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _cacheLock = new object();

        /// <summary>返回按透明度处理后的位图；文件不存在或解码失败时返回 null。</summary>
        public static BitmapSource LoadCached(string path, double opacity)
        {
            // Blank paths, missing files and FileInfo failures give null. The key combines full
            // path, size, last write time and the alpha step round(opacity × 255). An edited file
            // or a new opacity step therefore decodes again, while 0.15 and 0.1505 (both 38) share
            // one entry.
            if (string.IsNullOrWhiteSpace(path)) return null;
            string key;
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists) return null;
                key = fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|"
                    + Math.Round(TelraNia.WatermarkSpec.ClampOpacity(opacity) * 255);
            }
            catch { return null; }
            lock (_cacheLock) { BitmapSource hit; if (_cache.TryGetValue(key, out hit)) return hit; }
            // Decoding runs outside the lock. The second lookup returns whatever another thread
            // stored for the same key in the meantime.
            BitmapSource made = DecodeBitmap(path, opacity);
            if (made == null) return null;
            lock (_cacheLock)
            {
                BitmapSource again; if (_cache.TryGetValue(key, out again)) return again;
                // Keeps the cache small: once eight entries exist, the whole cache is dropped
                // before the new one is added.
                if (_cache.Count >= 8) _cache.Clear();
                _cache[key] = made;
            }
            return made;
        }

        public static BitmapSource DecodeBitmap(string path, double opacity)
        {
            try
            {
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole image during EndInit, and IgnoreImageCache skips WPF's
                // own URI cache, so a changed file on disk is read again.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // The path must be absolute. A relative path makes the Uri constructor throw,
                // which ends in the null return.
                bi.UriSource = new Uri(path, UriKind.Absolute);
                bi.EndInit();
                // Freezing lets these bitmaps be used from any thread, which matters because the
                // cache is static.
                bi.Freeze();
                BitmapSource frame = global::Rendering.ImageScaler.FitToDefaultLimits(bi);
                if (frame == null) return null;
                // Converting to Bgra32 fixes the layout at four bytes per pixel with alpha last,
                // which the loop below depends on.
                FormatConvertedBitmap conv = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                conv.Freeze();
                int width = conv.PixelWidth, height = conv.PixelHeight;
                int stride = width * 4;
                byte[] pixels = new byte[stride * height];
                conv.CopyPixels(pixels, stride, 0);
                double op = TelraNia.WatermarkSpec.ClampOpacity(opacity);
                // Scales every alpha byte by the clamped opacity. At 0.15, an opaque pixel becomes
                // round(38.25) = 38, and a pixel already at 128 becomes 19.
                for (int i = 3; i < pixels.Length; i += 4)
                    pixels[i] = (byte)Math.Max(0, Math.Min(255.0, Math.Round(pixels[i] * op)));
                BitmapSource res = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32,
                    null, pixels, stride);
                res.Freeze();
                return res;
            }
            catch { return null; }
        }
    }
}
