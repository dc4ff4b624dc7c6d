/*
 * Turns an erase region into a per-pixel byte mask over one bitmap. TryBuild maps the region
 * outline from user space through ImgMatrix's inverse into bitmap pixels, with rows running
 * downward, and records a padded, clamped pixel box. BuildMask is then called on that result and
 * sizes its mask to the box. It scanline-fills the outline, marking inside pixels as cover, or as
 * gap when the pattern has cells; ApplyCells then turns gap pixels whose centres map into a cell
 * back to cover. ErasePixelTools holds separate byte-level helpers for strided pixel buffers,
 * transparency sampling and comparing a decoded bitmap with a rendered one.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace TelraNia
{
    /// <summary>
    /// 一张页子的遮罩:哪些整数像素落在区域内。
    /// 直接从多边形 + 矩阵算出来。
    /// </summary>
    public sealed class EraseRaster
    {
        /// <summary>
        /// Caps both sides so the mask size W*H stays at most 400,000,000, inside int range for the
        /// byte array.
        /// </summary>
        public const int MaxSide = 20000;

        /// <summary>
        /// Mask values: 0 leaves the pixel alone, 1 paints Cover and 2 paints Gap. ApplyCells tests
        /// against the literal 2, so these must stay in step.
        /// </summary>
        public const byte KindOutside = 0;
        public const byte KindCover = 1;
        public const byte KindGap = 2;

        public int Width, Height;              // 位图像素尺寸
        public ImgMatrix Mat;                  // 调用方传进来的矩阵
        public List<Point> Loop;               // 映射到位图像素的轮廓(Y 向下)
        public int MinX, MinY, MaxX, MaxY;     // 像素边界框(已夹在位图内;调用方一定要先判断 IsEmptyBox)
        public Rect BoxPx;                     // 位图像素,Y 朝下即位图行方向。浮点范围(未夹入像素栅格)

        public bool IsEmptyBox { get { return MaxX < MinX || MaxY < MinY; } }
        public int MaskWidth { get { return MaxX - MinX + 1; } }
        public int MaskHeight { get { return MaxY - MinY + 1; } }

        /// <summary>
        /// 把区域轮廓经矩阵映射到 w×h 位图像素,求出夹在位图内的像素边界框。
        /// </summary>
        public static bool TryBuild(EraseRegion region, ImgMatrix m, int w, int h, out EraseRaster raster)
        {
            raster = null;
            if (region == null || !region.IsValid) return false;
            if (w <= 0 || h <= 0 || w > MaxSide || h > MaxSide) return false;
            // 退化/不可逆矩阵:轮廓无法映回图像坐标。
            if (!m.IsInvertible) return false;

            List<Point> outline = region.Outline();
            if (outline == null || outline.Count < 3) return false;
            List<Point> loop = new List<Point>(outline.Count);
            double bx0 = double.MaxValue, by0 = double.MaxValue;
            double bx1 = double.MinValue, by1 = double.MinValue;
            for (int i = 0; i < outline.Count; i++)
            {
                double u, v;
                // Each vertex is taken back to normalized image coordinates; any failure abandons
                // the whole build rather than producing a partial outline.
                if (!m.TryToUnit(outline[i].X, outline[i].Y, out u, out v)) return false;
                // Example: u=0.25, v=0.75 on a 400×200 bitmap gives x=100, y=50.
                double x = u * w;
                double y = (1.0 - v) * h;     // 图像归一化的 Y 向上,位图行号朝下
                if (!Finite(x) || !Finite(y)) return false;
                loop.Add(new Point(x, y));
                if (x < bx0) bx0 = x;
                if (x > bx1) bx1 = x;
                if (y < by0) by0 = y;
                if (y > by1) by1 = y;
            }

            // The box is widened by one pixel past floor and ceiling so pixels merely touched by
            // the outline, which BuildMask's touch passes fill, stay inside the mask. Longs keep
            // huge coordinates from wrapping before the clamp.
            long bx0i = (long)Math.Floor(bx0) - 1;
            long bx1i = (long)Math.Ceiling(bx1) + 1;
            long by0i = (long)Math.Floor(by0) - 1;
            long by1i = (long)Math.Ceiling(by1) + 1;

            EraseRaster r = new EraseRaster { Width = w, Height = h, Mat = m, Loop = loop };
            r.BoxPx = new Rect(bx0, by0, bx1 - bx0, by1 - by0);
            // The overlap test uses the unclamped long box; a region that is only partly on the
            // bitmap falls through and is clamped below.
            if (bx1i < 0 || bx0i > w - 1 || by1i < 0 || by0i > h - 1)
            {
                // 区域完全落在位图外:边界框为空,BuildMask 会直接回 null。
                r.MinX = r.MinY = 1; r.MaxX = 0; r.MaxY = 0;
                raster = r;
                return true;
            }
            // Clamping to [0, w-1] after the overlap test guarantees MinX<=MaxX and MinY<=MaxY on
            // this path.
            r.MinX = (int)Math.Max(0L, Math.Min(w - 1L, bx0i));
            r.MaxX = (int)Math.Max(0L, Math.Min(w - 1L, bx1i));
            r.MinY = (int)Math.Max(0L, Math.Min(h - 1L, by0i));
            r.MaxY = (int)Math.Max(0L, Math.Min(h - 1L, by1i));
            raster = r;
            return true;
        }

        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        public byte[] BuildMask(ErasePattern pat)
        {
            if (pat == null || IsEmptyBox) return null;
            int W = MaskWidth, H = MaskHeight;
            if (W <= 0 || H <= 0) return null;

            // The mask is row-major over the box only: index (Y-MinY)*W + (X-MinX) holds bitmap
            // pixel (X,Y).
            byte[] m = new byte[W * H];
            bool tiles = pat.TilesCells;

            bool[] rowBits = new bool[W];
            for (int Y = MinY; Y <= MaxY; Y++)
            {
                Array.Clear(rowBits, 0, W);
                // Three passes per row: pixel centres on the row's mid line, plus any pixel the
                // interior touches along the row's top and bottom edges, so thin slivers and edges
                // that fall between centres are still covered.
                FillSpans(rowBits, Y + 0.5, MinX, W, fillTouched: false);
                FillSpans(rowBits, Y, MinX, W, fillTouched: true);
                FillSpans(rowBits, Y + 1.0, MinX, W, fillTouched: true);
                int row = (Y - MinY) * W;
                for (int k = 0; k < W; k++)
                {
                    // Inside pixels start as gap when a cell grid exists, leaving ApplyCells to
                    // promote those under cells to cover; otherwise they become cover directly.
                    if (rowBits[k])
                        m[row + k] = tiles ? KindGap : KindCover;
                }
            }

            if (tiles)
            {
                ApplyCells(m, W, H, pat);
            }
            return m;
        }

        /// <summary>
        /// 求水平扫描线 y=py 与多边形的交点。奇偶规则,
        /// 自交轮廓也按奇偶走。
        /// </summary>
        private List<double> ScanlineCrossings(double py)
        {
            List<double> xs = new List<double>();
            int n = Loop.Count;
            // With the half-open rule each vertex is counted once, so a closed loop yields
            // crossings in pairs.
            for (int i = 0; i < n; i++)
            {
                Point a = Loop[i], b = Loop[(i + 1) % n];
                double ay = a.Y, by = b.Y;
                bool aOn = (ay <= py && by > py);          // 半开区间:上面的点算交点,下面的不算
                bool bOn = (by <= py && ay > py);
                // Horizontal edges never satisfy either test, so the division below never sees by
                // equal to ay.
                if (!aOn && !bOn) continue;
                // t is the fraction along the edge where it reaches py; example a=(0,0), b=(10,4),
                // py=1 gives t=0.25 and x=2.5.
                double t = (py - ay) / (by - ay);
                xs.Add(a.X + (b.X - a.X) * t);
            }
            // Sorting puts crossings left to right so consecutive pairs bound inside spans under
            // the even-odd rule.
            xs.Sort();
            return xs;
        }

        /// <summary>
        /// 把扫描线 py 上落在多边形内的整像素置 true。fillTouched 时边缘被碰到的像素也算。
        /// </summary>
        private void FillSpans(bool[] bits, double py, int x0, int W, bool fillTouched)
        {
            List<double> xs = ScanlineCrossings(py);
            // Pairs (0,1), (2,3) and so on are the inside spans; an odd leftover crossing is
            // ignored.
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                double xa = xs[i], xb = xs[i + 1];
                if (xb < xa) continue;
                // Centre rule: pixel ix is in when ix+0.5 lies in [xa, xb], so ix runs from
                // ceil(xa-0.5) to floor(xb-0.5). Touch rule: pixel [ix, ix+1] overlaps [xa, xb]
                // for ix from ceil(xa-1) to floor(xb). Example xa=2.3, xb=5.2, x0=0: centre gives
                // pixels 2..4, touch gives 2..5.
                double lo = fillTouched ? xa - 1.0 : xa - 0.5;
                double hi = fillTouched ? xb : xb - 0.5;
                // Subtracting x0 makes the indices relative to the mask row.
                long ix0 = (long)Math.Ceiling(lo - x0), ix1 = (long)Math.Floor(hi - x0);
                if (ix1 < 0 || ix0 > W - 1) continue;
                if (ix0 < 0) ix0 = 0;                      // 剪到这张图内
                if (ix1 > W - 1) ix1 = W - 1;
                for (long ix = ix0; ix <= ix1; ix++) bits[ix] = true;
            }
        }

        /// <summary>镶砖:区域内的间隙像素,中心落在某个细胞矩形内的改为覆盖。</summary>
        private void ApplyCells(byte[] mask, int W, int H, ErasePattern pat)
        {
            List<Rect> cells = pat.CellsUser;
            for (int c = 0; c < cells.Count; c++)
            {
                Rect cell = cells[c];
                if (cell.IsEmpty) continue;
                int cx0, cy0, cx1, cy1;
                // The cell's pixel box limits the scan to bitmap pixels that can lie under the
                // cell.
                if (!CellPixelBox(cell, out cx0, out cy0, out cx1, out cy1)) continue;

                // 与遮罩的像素边界框相交
                int jx0 = Math.Max(cx0, MinX), jx1 = Math.Min(cx1, MaxX);
                int jy0 = Math.Max(cy0, MinY), jy1 = Math.Min(cy1, MaxY);
                if (jx1 < jx0 || jy1 < jy0) continue;

                double cL = cell.Left, cR = cell.Right, cT = cell.Top, cB = cell.Bottom;
                for (int iy = jy0; iy <= jy1; iy++)
                {
                    int rowMask = (iy - MinY) * W;
                    // Inverts y=(1-v)*h at the pixel centre, the same flip TryBuild applies.
                    double pyUnit = 1.0 - (iy + 0.5) / Height;
                    for (int ix = jx0; ix <= jx1; ix++)
                    {
                        int mi = rowMask + (ix - MinX);
                        if (mask[mi] != 2) continue;           // 只看间隙像素
                        // Each candidate pixel centre is mapped forward into user space and tested
                        // against the cell with inclusive bounds, so a pixel exactly on a cell
                        // edge becomes cover.
                        Point u = Mat.ToUser((ix + 0.5) / Width, pyUnit);
                        if (u.X >= cL && u.X <= cR && u.Y >= cT && u.Y <= cB)
                            mask[mi] = 1;
                    }
                }
            }
        }

        /// <summary>
        /// 把用户空间矩形的四个角映到位图像素,取外扩一像素、夹在位图内的整数边界框。
        /// </summary>
        private bool CellPixelBox(Rect u, out int x0, out int y0, out int x1, out int y1)
        {
            // These defaults form an empty box in case of an early false.
            x0 = y0 = 0; x1 = y1 = -1;
            double bx0 = double.MaxValue, by0 = double.MaxValue;
            double bx1 = double.MinValue, by1 = double.MinValue;
            // Because the map is affine, the four mapped corners bound the whole mapped rectangle,
            // even when it is rotated or sheared.
            double[] cornersX = { u.Left, u.Right, u.Right, u.Left };
            double[] cornersY = { u.Top, u.Top, u.Bottom, u.Bottom };
            for (int i = 0; i < 4; i++)
            {
                double cu, cv;
                if (!Mat.TryToUnit(cornersX[i], cornersY[i], out cu, out cv)) return false;
                double x = cu * Width;
                double y = (1.0 - cv) * Height;
                if (!Finite(x) || !Finite(y)) return false;
                if (x < bx0) bx0 = x;
                if (x > bx1) bx1 = x;
                if (y < by0) by0 = y;
                if (y > by1) by1 = y;
            }

            // Same one-pixel padding and clamping as TryBuild, so centres near the cell border are
            // still tested.
            long ix0 = (long)Math.Floor(bx0) - 1;
            long ix1 = (long)Math.Ceiling(bx1) + 1;
            long iy0 = (long)Math.Floor(by0) - 1;
            long iy1 = (long)Math.Ceiling(by1) + 1;
            if (ix1 < 0 || ix0 > Width - 1 || iy1 < 0 || iy0 > Height - 1) return false;

            x0 = (int)Math.Max(0L, Math.Min(Width - 1L, ix0));
            x1 = (int)Math.Max(0L, Math.Min(Width - 1L, ix1));
            y0 = (int)Math.Max(0L, Math.Min(Height - 1L, iy0));
            y1 = (int)Math.Max(0L, Math.Min(Height - 1L, iy1));
            return x1 >= x0 && y1 >= y0;
        }
    }

    /// <summary>
    /// 位图像素的小工具:每像素字节数、行跨距、写像素、透明检测、解码与渲染结果的颜色比较。
    /// </summary>
    public static class ErasePixelTools
    {
        /// <summary>
        /// Format codes other than 1 to 4 give 0, which StrideOf and the other helpers treat as
        /// unsupported.
        /// </summary>
        public static int BytesPerPixel(int bitmapFormat)
        {
            switch (bitmapFormat)
            {
                case 1: return 1;
                case 2: return 3;
                case 3: return 4;
                case 4: return 4;
                default: return 0;
            }
        }

        /// <summary>行跨距,按 4 字节对齐;未知格式回 0。</summary>
        public static int StrideOf(int width, int bitmapFormat)
        {
            int bpp = BytesPerPixel(bitmapFormat);
            if (bpp == 0) return 0;
            // Rounds up to a multiple of 4; example width 5 at 3 bytes: 15 rounds to 16.
            return (width * bpp + 3) & ~3;
        }

        /// <summary>写一个像素(BGR 顺序;1 字节时写亮度,4 字节时 alpha 置 255)。越界回 false。</summary>
        public static bool PutPixel(byte[] buf, int stride, int bpp, int x, int y, byte r, byte g, byte b)
        {
            if (buf == null || bpp <= 0) return false;
            // Long arithmetic keeps a large x or y from wrapping before the bounds check.
            long off = (long)y * stride + (long)x * bpp;
            if (off < 0 || off + bpp > buf.Length) return false;
            int i = (int)off;
            if (bpp == 1)
            {
                buf[i] = Luminance(r, g, b);
                return true;
            }
            buf[i] = b;
            buf[i + 1] = g;
            buf[i + 2] = r;
            if (bpp == 4) buf[i + 3] = 255;
            return true;
        }

        public static byte Luminance(byte r, byte g, byte b)
        {
            // Weighted sum of the channels, rounded and clamped; example r=g=b=255 gives 255.
            int l = (int)Math.Round(0.299 * r + 0.587 * g + 0.114 * b);
            return (byte)(l < 0 ? 0 : (l > 255 ? 255 : l));
        }

        /// <summary>按步长抽样 4 字节像素的 alpha,出现低于 240 的 alpha 即认为有透明。</summary>
        public static bool HasTransparency(byte[] px, int w, int h, int format, int step,
                                            out int samples, out int minAlpha)
        {
            samples = 0; minAlpha = 255;
            int bpp = BytesPerPixel(format);
            // Only 4-byte formats are read, with alpha at byte 3 of each pixel; anything else
            // reports no transparency with zero samples.
            if (px == null || bpp != 4 || w <= 0 || h <= 0) return false;
            if (step < 1) step = 1;
            int stride = StrideOf(w, format);
            for (int py = 0; py < h; py += step)
            {
                long row = (long)py * stride;
                for (int ix = 0; ix < w; ix += step)
                {
                    long i = row + (long)ix * 4 + 3;
                    if (i >= px.Length) continue;
                    byte a = px[i];
                    samples++;
                    // Because of the early return, minAlpha and samples reflect only what was read
                    // up to that point.
                    if (a < minAlpha) minAlpha = a;
                    if (a < 240) return true;   // 只要出现半透明就可以下结论了
                }
            }
            return false;
        }

        public static bool RoundTripFidelity(byte[] decoded, int dw, int dh, int dformat,
                                              byte[] rendered, int rw, int rh,
                                              int samplesPerAxis, int alphaMin,
                                              out double worstMeanDelta, out int compared)
        {
            worstMeanDelta = double.MaxValue; compared = 0;
            if (decoded == null || rendered == null) return false;
            int dbpp = BytesPerPixel(dformat);
            if (dbpp == 0) return false;
            if (dw <= 0 || dh <= 0 || rw <= 0 || rh <= 0) return false;
            // Grid size falls back to 8 below 2 and caps at 64; an alphaMin outside 0..255 falls
            // back to 250.
            int n = samplesPerAxis < 2 ? 8 : (samplesPerAxis > 64 ? 64 : samplesPerAxis);
            int amin = alphaMin < 0 || alphaMin > 255 ? 250 : alphaMin;
            int dStride = StrideOf(dw, dformat);
            // The rendered buffer is read as 4 bytes per pixel in B,G,R,A order, with its stride
            // computed from format code 4.
            int rStride = StrideOf(rw, 4);

            int used = 0;
            double[] meanD = new double[3];
            double[] meanR = new double[3];
            for (int gy = 0; gy < n; gy++)
            {
                // Both images are sampled at the same normalized cell centres, so differing sizes
                // still line up; example n=8, dh=100: gy=0 gives vy=0.0625 and dy=6.
                double vy = (gy + 0.5) / n;
                int dy = Math.Min(dh - 1, (int)(vy * dh));
                int ry = Math.Min(rh - 1, (int)(vy * rh));
                for (int gx = 0; gx < n; gx++)
                {
                    double vx = (gx + 0.5) / n;
                    int dx = Math.Min(dw - 1, (int)(vx * dw));
                    int rx = Math.Min(rw - 1, (int)(vx * rw));
                    long rOff = (long)ry * rStride + (long)rx * 4;
                    if (rOff + 4 > rendered.Length) continue;
                    // Samples whose rendered alpha is below the threshold are skipped and do not
                    // count toward used.
                    if (rendered[rOff + 3] < amin) continue;
                    long dOff = (long)dy * dStride + (long)dx * dbpp;
                    if (dOff + dbpp > decoded.Length) continue;
                    byte db, dg, dr;
                    if (dbpp == 1)
                    {
                        // One-byte decoded pixels are spread to all three channels.
                        byte L = decoded[dOff];
                        db = L; dg = L; dr = L;
                    }
                    else
                    {
                        db = decoded[dOff]; dg = decoded[dOff + 1]; dr = decoded[dOff + 2];
                    }
                    meanR[0] += rendered[rOff + 2];
                    meanR[1] += rendered[rOff + 1];
                    meanR[2] += rendered[rOff + 0];
                    meanD[0] += dr; meanD[1] += dg; meanD[2] += db;
                    used++;
                }
            }
            compared = used;
            // Fewer than 8 usable samples gives false, while compared still reports the count.
            if (used < 8) return false;

            double worst = 0.0;
            for (int c = 0; c < 3; c++)
            {
                // The result is the largest per-channel difference of mean colours, not a
                // per-pixel difference, so offsets that cancel across samples go unseen.
                double d = Math.Abs(meanD[c] - meanR[c]) / used;
                if (d > worst) worst = d;
            }
            worstMeanDelta = worst;
            return true;
        }
    }
}
