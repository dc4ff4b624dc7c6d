/*
 * Burns an erase region into a copy of a bitmap's pixels using a two-colour pattern and returns
 * the result as a new frozen Bgra32 BitmapSource. TryRewrite checks inputs and size limits, maps
 * the region onto the pixel grid through EraseRaster, and copies the image into a byte buffer. It
 * then writes the pattern's cover or gap colour wherever the mask is set and rebuilds a bitmap
 * from the buffer. Failures return false with a note; a successful call can still leave result
 * null when nothing was painted.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelraNia
{
    /// <summary>
    /// 把拭除区域按拭除样式直接写进底图像素，结果为新的冻结 <see cref="BitmapSource"/>。
    /// </summary>
    public static class ImageErasePixels
    {
        public static bool TryRewrite(BitmapSource source, EraseRegion region,
            ErasePattern pattern, long maxPixels,
            out BitmapSource result, out int painted, out string note)
        {
            result = null;
            painted = 0;
            note = null;
            // Each failure returns false with a message in note, leaving result null.
            if (source == null) { note = "没有可改写的底图"; return false; }
            if (region == null || !region.IsValid) { note = "拭除区域不成立"; return false; }
            if (pattern == null) { note = "拭除样式没有准备好"; return false; }
            int w = source.PixelWidth, h = source.PixelHeight;
            if (w <= 0 || h <= 0) { note = "底图没有有效像素"; return false; }
            // 单边像素硬上限。
            if (w > 20000 || h > 20000) { note = "底图 " + w + "×" + h + " 超过单边像素上限 20000"; return false; }
            long area = (long)w * h;
            // A maxPixels of zero or less turns off the area check; the 20000-pixel limit per side
            // still applies.
            if (maxPixels > 0 && area > maxPixels)
            {
                note = "底图 " + w + "×" + h + " 超过像素上限 " + (maxPixels / 1000000L) + "M";
                return false;
            }
            var mat = ImgMatrix.Of(w, 0.0, 0.0, -h, 0.0, (double)h);
            EraseRaster ras;
            if (!EraseRaster.TryBuild(region, mat, w, h, out ras))
            {
                note = "拭除区映射不进底图像素栅格";
                return false;
            }
            // An empty raster box counts as success with result null and painted at 0, so callers
            // must read a null result as no change.
            if (ras.IsEmptyBox) return true;
            // Each Bgra32 pixel takes four bytes; for example, a 20000×20000 image gives
            // 80000-byte rows and 1,600,000,000 bytes in all.
            int stride = checked(w * 4);
            long needLong = (long)stride * h;
            if (needLong > int.MaxValue)
            {
                note = "底图太大，像素缓冲超出可分配范围";
                return false;
            }
            byte[] buf;
            try
            {
                // 统一转成 Bgra32 再取像素。
                BitmapSource u = source.Format == PixelFormats.Bgra32
                    ? source
                    : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
                buf = new byte[needLong];
                // Any decode or conversion error becomes a false return with the exception message
                // in note.
                u.CopyPixels(buf, stride, 0);
            }
            catch (OutOfMemoryException)
            {
                note = "内存不足，没能为底图像素改写分配缓冲";
                return false;
            }
            catch (Exception ex)
            {
                note = "底图解码失败：" + ex.Message;
                return false;
            }
            var m = ras.BuildMask(pattern);
            if (m == null) { note = "拭除样式没能铺出像素掩膜"; return false; }
            int mw = ras.MaskWidth;
            byte cr = pattern.Cover.R, cg = pattern.Cover.G, cb = pattern.Cover.B;
            byte gr = pattern.Gap.R, gg = pattern.Gap.G, gb = pattern.Gap.B;
            for (int y = ras.MinY; y <= ras.MaxY; y++)
            {
                int ro = (y - ras.MinY) * mw;
                for (int x = ras.MinX; x <= ras.MaxX; x++)
                {
                    // The mask covers only the raster box, MaskWidth bytes per row. A value of 0
                    // leaves the pixel alone, 1 writes the cover colour and any other value writes
                    // the gap colour.
                    byte cv = m[ro + (x - ras.MinX)];
                    if (cv == 0) continue;
                    bool ok = cv == 1
                        ? ErasePixelTools.PutPixel(buf, stride, 4, x, y, cr, cg, cb)
                        : ErasePixelTools.PutPixel(buf, stride, 4, x, y, gr, gg, gb);
                    // painted counts only the pixels that PutPixel reports as written.
                    if (ok) painted++;
                }
            }
            m = null;
            // If no pixel was written, the call succeeds without building a new bitmap.
            if (painted == 0) return true;
            try
            {
                double dpx = source.DpiX, dpy = source.DpiY;
                // A DPI outside 1..10000, or one that is not finite, falls back to 96.
                if (!(dpx >= 1 && dpx <= 10000) || double.IsNaN(dpx) || double.IsInfinity(dpx)) dpx = 96.0;
                if (!(dpy >= 1 && dpy <= 10000) || double.IsNaN(dpy) || double.IsInfinity(dpy)) dpy = 96.0;
                var outImg = BitmapSource.Create(w, h, dpx, dpy, PixelFormats.Bgra32, null, buf, stride);
                // Freezing makes the bitmap read-only and usable from other threads.
                outImg.Freeze();
                result = outImg;
                return true;
            }
            catch (OutOfMemoryException)
            {
                note = "内存不足，没能生成改写后的底图";
                return false;
            }
            catch (Exception ex)
            {
                note = "生成改写后的底图失败：" + ex.Message;
                return false;
            }
        }
    }
}
