/*
 * Compares a cached page raster with a freshly rendered one, both BGRA byte buffers, and reports
 * where they differ. Compare averages both images over one shared coarse grid and flags cells
 * whose channel means diverge. It then dilates the flagged cells, flood-fills them and merges the
 * results into rectangles given as 0..1 fractions of the page. Too much coverage or too many
 * regions marks the whole page as different. FindOffset uses the same block averaging on luma to
 * estimate a small shift, ToThumbnail builds a 24×24 luma grid, BinarizeOtsu thresholds a buffer
 * in place, and RotateBounds maps relative boxes through quarter-turn orientations.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace PdfTools {
    // 两张 BGRA 栅格按网格求均值后逐格比较；差异格经膨胀与连通域聚成区域，
    // 以 0..1 的相对坐标输出。差异过多或覆盖面过大时判定整页不同。
    internal static class ImageDiffAnalyzer {
        public const int GridMaxEdge = 384;       // 差分用的下采样维度上限
        public const int GridMaxCells = 150000;   // 差分格数上限；两个约束共用，有哪个先触到就用哪个
        // 通道均值差超过此值才算差异。
        public const int ChannelTol = 32;
        public const int StrongTol = 64;          // 强差异阈值
        public const int MergeGapCells = 2;       // 差分块合并距离(格)
        public const int MaxRegions = 32;         // 差异块过多时判定整页不同
        public const double WholeCoverage = 0.55; // 差异格占比超过此值判定整页不同
        public const double MinRegionPt = 3.0;    // 输出差异区域的最小边长(PDF 点)

        /// <summary>
        /// Returns null for missing buffers, non-positive sizes, or a buffer shorter than
        /// width×height×4 bytes. Otherwise it returns a DiffResult whose Regions stay empty when
        /// nothing differs or the page is judged wholly different. The images may differ in size,
        /// because each grid cell averages the matching proportional slice of each image.
        /// </summary>
        public static DiffResult Compare(byte[] cached, int cachedW, int cachedH,
                                         byte[] renderedNorm, int rnW, int rnH) {
            if (cached == null || renderedNorm == null) return null;
            if (cachedW <= 0 || cachedH <= 0 || rnW <= 0 || rnH <= 0) return null;
            if ((long)cachedW * cachedH * 4 > cached.Length ||
                (long)rnW * rnH * 4 > renderedNorm.Length) return null;

            // 按 GridMaxCells / GridMaxEdge 选格子分辨率——取两者中较严苛者
            double scale = System.Math.Min(1.0,
                System.Math.Min((double)GridMaxEdge / System.Math.Min(cachedW, rnW),
                                (double)GridMaxEdge / System.Math.Min(cachedH, rnH)));
            int gw, gh;
            // Example: two 1000×1400 images give scale = min(1, 384/1000, 384/1400) ≈ 0.274, so gw
            // = 274 and gh = 384, which is 105216 cells and under GridMaxCells. A pass that
            // exceeds the cap shrinks scale by 10% and tries again. Grid sides never drop below 4.
            while (true) {
                gw = System.Math.Max(4, (int)System.Math.Round(System.Math.Min(cachedW, rnW) * scale));
                gh = System.Math.Max(4, (int)System.Math.Round(System.Math.Min(cachedH, rnH) * scale));
                if ((long)gw * gh <= GridMaxCells) break;
                scale *= 0.9;   // 长宽比悬殊，格子会顶到格数上限
            }

            var mask = new byte[gw * gh]; // 每格最大通道差 0..255
            int diffCells = 0;
            for (int gy = 0; gy < gh; gy++) {
                // Cell rows map to pixel rows by integer proportion, from gy·H/gh to (gy+1)·H/gh.
                // With 1400 rows and gh 384, row 0 covers pixels 0..2 and row 1 covers 3..6. An
                // empty span is widened to one pixel so every cell samples something, and the
                // clamps below keep it inside the image.
                int cy0 = (int)((long)gy * cachedH / gh), cy1 = (int)((long)(gy + 1) * cachedH / gh);
                if (cy1 <= cy0) cy1 = cy0 + 1;
                int ny0 = (int)((long)gy * rnH / gh), ny1 = (int)((long)(gy + 1) * rnH / gh);
                if (ny1 <= ny0) ny1 = ny0 + 1;
                for (int gx = 0; gx < gw; gx++) {
                    int cx0 = (int)((long)gx * cachedW / gw), cx1 = (int)((long)(gx + 1) * cachedW / gw);
                    if (cx1 <= cx0) cx1 = cx0 + 1;
                    int nx0 = (int)((long)gx * rnW / gw), nx1 = (int)((long)(gx + 1) * rnW / gw);
                    if (nx1 <= nx0) nx1 = nx0 + 1;
                    if (cx1 > cachedW) cx1 = cachedW;
                    if (nx1 > rnW) nx1 = rnW;
                    if (cy1 > cachedH) cy1 = cachedH;
                    if (ny1 > rnH) ny1 = rnH;
                    GridMeanRgba(cached, cachedW, cx0, cx1, cy0, cy1, out int cmr, out int cmg, out int cmb, out int cma);
                    GridMeanRgba(renderedNorm, rnW, nx0, nx1, ny0, ny1, out int nRR, out int nmg, out int nmb, out int nma);
                    // 四个通道的均值差取最大
                    int worst = System.Math.Max(
                        System.Math.Max(System.Math.Abs(cmr - nRR), System.Math.Abs(cmg - nmg)),
                        System.Math.Max(System.Math.Abs(cmb - nmb), System.Math.Abs(cma - nma)));
                    // Only cells above ChannelTol get a mask value, so any nonzero entry is at
                    // least 33 and marks a differing cell. StrongTol is later tested against this
                    // same stored value.
                    if (worst > ChannelTol) {
                        int idx = gy * gw + gx;
                        mask[idx] = (byte)System.Math.Min(255, worst);
                        diffCells++;
                    }
                }
            }
            var result = new DiffResult { DiffCells = diffCells, GridW = gw, GridH = gh };
            if (diffCells == 0) return result;
            // Example: on a 274×384 grid, 57869 or more differing cells reach 55% coverage and end
            // the analysis as a whole-page difference before any region work.
            if (result.Coverage >= WholeCoverage) { result.Whole = true; return result; }

            // 膨胀 1 格(3×3 近邻) + 8 向连通域。≥2 个差异格或含强差异格的块才保留。
            var blobs = new List<int[]>();
            // Each differing cell marks its 3×3 neighbourhood, clipped at the grid edge. As a
            // result, two differing cells in a row separated by up to two clean cells fall into
            // one component, while three clean cells keep them apart.
            var dil = new bool[gw * gh];
            for (int i = 0; i < mask.Length; i++) {
                if (mask[i] == 0) continue;
                int gx = i % gw, gy = i / gw;
                int x0 = System.Math.Max(0, gx - 1), x1 = System.Math.Min(gw - 1, gx + 1);
                int y0 = System.Math.Max(0, gy - 1), y1 = System.Math.Min(gh - 1, gy + 1);
                for (int yy = y0; yy <= y1; yy++)
                    for (int xx = x0; xx <= x1; xx++)
                        dil[yy * gw + xx] = true;
            }
            var stack = new System.Collections.Generic.Stack<int>();
            // This is an iterative flood fill with an explicit stack. Clearing a cell when it is
            // pushed means each cell is visited once, and the outer loop skips cells already
            // absorbed. The bounding box also spans dilated cells, so it reaches one cell past the
            // outermost differing cells except at grid edges.
            for (int i = 0; i < dil.Length; i++) {
                if (!dil[i]) continue;
                int gx = i % gw, gy = i / gw;
                int minX = gx, maxX = gx, minY = gy, maxY = gy, cells = 0;
                int strongCount = 0; // 超过 StrongTol 的差异格，另行统计。
                dil[i] = false;
                stack.Push(i);
                while (stack.Count > 0) {
                    int cur = stack.Pop();
                    int cx = cur % gw, cy = cur / gw;
                    // 连通格只统计原始差异格(非膨胀)
                    if (mask[cur] != 0) {
                        cells++;
                        if (mask[cur] > StrongTol) strongCount++;
                    }
                    if (cx < minX) minX = cx; if (cx > maxX) maxX = cx;
                    if (cy < minY) minY = cy; if (cy > maxY) maxY = cy;
                    for (int dyn = -1; dyn <= 1; dyn++)
                        for (int dxn = -1; dxn <= 1; dxn++) {
                            int nx = cx + dxn, ny = cy + dyn;
                            if (nx < 0 || ny < 0 || nx >= gw || ny >= gh) continue;
                            int ni = ny * gw + nx;
                            if (!dil[ni]) continue;
                            dil[ni] = false;
                            stack.Push(ni);
                        }
                }
                // 单格孤点且无强差异格时丢弃。
                if (cells <= 1 && strongCount == 0) continue;
                // Blob layout is minX, minY, maxX and maxY in grid cells (inclusive), then the
                // differing-cell count and the strong-cell count.
                blobs.Add(new[] { minX, minY, maxX, maxY, cells, strongCount });
            }
            result.Blobs = blobs.Count;
            if (blobs.Count == 0) return result;

            // 合并彼此相近的外接矩形
            var rects = new List<Rect>();
            foreach (var b in blobs) {
                // One is added because the max coordinates are inclusive: a blob from x 5 to x 7
                // is 3 cells wide.
                var r = new Rect(b[0], b[1], b[2] - b[0] + 1, b[3] - b[1] + 1);
                bool merged;
                // Each blob absorbs every stored rectangle whose MergeGapCells inflation
                // intersects its own. A union can grow to reach rectangles it missed earlier, so
                // the scan repeats until a pass merges nothing. The i-- re-examines the slot that
                // RemoveAt shifted down.
                do {
                    merged = false;
                    for (int i = 0; i < rects.Count; i++) {
                        var e = Inflate(rects[i], MergeGapCells);
                        if (e.IntersectsWith(Inflate(r, MergeGapCells))) {
                            r = Rect.Union(rects[i], r);
                            rects.RemoveAt(i);
                            merged = true;
                            i--;
                        }
                    }
                } while (merged);
                rects.Add(r);
                // The limit is checked after each insertion, so exceeding MaxRegions at any moment
                // stops the loop with Whole and TooMany set.
                if (rects.Count > MaxRegions) {
                    // 分离块过多时判定整页不同
                    result.Whole = true; result.TooMany = true; result.Regions.Clear();
                    return result;
                }
            }
            foreach (var r in rects) {
                var padded = Inflate(r, MergeGapCells); // 两格外边距
                // Example: a rectangle at x 10 with width 5 on a 274-column grid is padded to
                // 8..17, giving 8/274 ≈ 0.029 to 17/274 ≈ 0.062. Padding past the grid edge is
                // clipped to 0 or 1.
                double x = System.Math.Max(0, System.Math.Min(1, padded.Left / gw));
                double y = System.Math.Max(0, System.Math.Min(1, padded.Top / gh));
                double x1 = System.Math.Max(0, System.Math.Min(1, padded.Right / gw));
                double y1 = System.Math.Max(0, System.Math.Min(1, padded.Bottom / gh));
                if (x1 <= x || y1 <= y) continue;
                result.Regions.Add(new Rect(x, y, x1 - x, y1 - y));
            }
            // 没有可用区域时判定整页不同
            if (result.Regions.Count == 0) { result.Whole = true; result.TooMany = true; }
            return result;
        }

        // 大津(Otsu)全局阈值二值化；像素为 BGRA32 字节，就地改写：不高于阈值→黑，其余→白。
        public static void BinarizeOtsu(byte[] pixels) {
            if (pixels == null || pixels.Length < 4) return;
            // Luma uses integer weights 29, 150 and 77 on bytes 0, 1 and 2 (blue, green, red in
            // BGRA). The weights sum to 256, so white stays 255 after the shift. Bytes past the
            // last whole 4-byte pixel are left untouched.
            int count = pixels.Length / 4;
            var hist = new int[256];
            for (int i = 0; i < count; i++) {
                int p = i * 4;
                hist[(pixels[p] * 29 + pixels[p + 1] * 150 + pixels[p + 2] * 77) >> 8]++;
            }
            double total = count;
            double sumAll = 0;
            for (int t = 0; t < 256; t++) sumAll += (double)t * hist[t];
            double weightLow = 0, sumLow = 0, bestVariance = -1;
            // The threshold stays 128 when the image has a single luma level. The first nonempty t
            // then leaves weightHigh at zero and the search breaks, so an all-200 image becomes
            // entirely white.
            int threshold = 128;
            // For each t, pixels with luma ≤ t form the low class. The score
            // weightLow·weightHigh·(meanLow − meanHigh)² is the between-class variance without
            // normalisation, and strict > keeps the lowest t on ties.
            for (int t = 0; t < 256; t++) {
                weightLow += hist[t];
                if (weightLow <= 0) continue;
                double weightHigh = total - weightLow;
                if (weightHigh <= 0) break;
                sumLow += (double)t * hist[t];
                double meanLow = sumLow / weightLow;
                double meanHigh = (sumAll - sumLow) / weightHigh;
                double variance = weightLow * weightHigh * (meanLow - meanHigh) * (meanLow - meanHigh);
                if (variance > bestVariance) {
                    bestVariance = variance;
                    threshold = t;
                }
            }
            for (int i = 0; i < count; i++) {
                int p = i * 4;
                int luma = (pixels[p] * 29 + pixels[p + 1] * 150 + pixels[p + 2] * 77) >> 8;
                byte v = (byte)(luma <= threshold ? 0 : 255);
                pixels[p] = pixels[p + 1] = pixels[p + 2] = v;
                pixels[p + 3] = 255;
            }
        }

        // 在亮度网格上搜索 ±candidateLimit 格内平均绝对差最小的平移，偏移以图宽/图高的比例返回。
        public static bool FindOffset(byte[] cached, int cachedW, int cachedH,
                                      byte[] renderedNorm, int rnW, int rnH,
                                      out double dx, out double dy, int candidateLimit = 6) {
            dx = dy = 0;
            if (cached == null || renderedNorm == null) return false;
            if (cachedW <= 0 || cachedH <= 0 || rnW <= 0 || rnH <= 0) return false;
            if ((long)cachedW * cachedH * 4 > cached.Length ||
                (long)rnW * rnH * 4 > renderedNorm.Length) return false;
            // 网格列数固定，行数按纵横比换算
            int gridLen = System.Math.Max(16, (int)System.Math.Round(
                OffsetGridCols * (double)System.Math.Min(cachedH, rnH) / System.Math.Min(cachedW, rnW)));
            byte[] fullA = LumaGrid(cached, cachedW, cachedH, OffsetGridCols, gridLen);
            byte[] fullPre = LumaGrid(renderedNorm, rnW, rnH, OffsetGridCols, gridLen);
            if (fullA == null || fullPre == null) return false;

            long best = long.MaxValue;
            int bestX = 0, bestY = 0;
            // Shift (sx, sy) compares cached cell (co, r) with rendered cell (co+sx, r+sy), so a
            // positive sx means the rendered content sits further right. The default limit of 6
            // tries 13×13 shifts.
            for (int sy = -candidateLimit; sy <= candidateLimit; sy++) {
                for (int sx = -candidateLimit; sx <= candidateLimit; sx++) {
                    long score = 0, n = 0;
                    for (int r = 0; r < gridLen; r++) {
                        int sr = r + sy;
                        if (sr < 0 || sr >= gridLen) continue;
                        for (int co = 0; co < OffsetGridCols; co++) {
                            int sc = co + sx;
                            if (sc < 0 || sc >= OffsetGridCols) continue;
                            score += Math.Abs(fullA[r * OffsetGridCols + co] - fullPre[sr * OffsetGridCols + sc]);
                            n++;
                        }
                    }
                    // 重叠面积至少四分之一才参与比较
                    if (n < OffsetGridCols * gridLen / 4 || score >= best) continue;
                    best = score;
                    bestX = sx;
                    bestY = sy;
                }
            }
            if (best == long.MaxValue) return false;
            // Example: bestX = 3 gives dx = 3/64 ≈ 0.047 of the image width.
            dx = bestX / (double)OffsetGridCols;
            dy = bestY / (double)gridLen;
            return true;
        }

        internal static byte[] ToThumbnail(byte[] A, int imageW, int imageH) {
            return LumaGrid(A, imageW, imageH, ThumbnailGridSide, ThumbnailGridSide);
        }

        /// <summary>
        /// Averages luma over proportional pixel blocks into a row-major grid of gridCols×gridRows
        /// bytes. It uses the same span splitting and one-pixel widening as Compare. A block with
        /// no pixels gets 128.
        /// </summary>
        private static byte[] LumaGrid(byte[] A, int imageW, int imageH,
                                       int gridCols, int gridRows) {
            var buf = new byte[gridCols * gridRows];
            for (int gy = 0; gy < gridRows; gy++) {
                int py0 = (int)((long)gy * imageH / gridRows), py1 = (int)((long)(gy + 1) * imageH / gridRows);
                if (py1 <= py0) py1 = py0 + 1;
                if (py1 > imageH) py1 = imageH;
                for (int gx = 0; gx < gridCols; gx++) {
                    int px0 = (int)((long)gx * imageW / gridCols), px1 = (int)((long)(gx + 1) * imageW / gridCols);
                    if (px1 <= px0) px1 = px0 + 1;
                    if (px1 > imageW) px1 = imageW;
                    // 平均亮度采用标准灰度权重。
                    long luma = 0;
                    for (int yy = py0; yy < py1; yy++) {
                        int row = (yy * imageW + px0) * 4;
                        int end = row + (px1 - px0) * 4;
                        for (int i = row; i < end; i += 4)
                            luma += (A[i] * 29 + A[i + 1] * 150 + A[i + 2] * 77) >> 8;
                    }
                    long px = (long)(px1 - px0) * (py1 - py0);
                    buf[gy * gridCols + gx] = (byte)(px > 0 ? luma / px : 128);
                }
            }
            return buf;
        }

        const int ThumbnailGridSide = 24; // 缩略图网格边长
        const int OffsetGridCols = 64;    // 偏移搜索网格的列数

        // 变换包围框

        public static Rect RotateBounds(Rect box, int orient4, Rect bounds) {
            // bounds holds relative 0..1 coordinates. Its four corners go through TransformPoint
            // and the axis-aligned hull is taken, so a quarter turn swaps width and height.
            // Example: box (0,0,600,800), orient4 1 and bounds (0.1,0.2)-(0.3,0.4) give x from 360
            // to 480 and y from 80 to 240. Negative orientations fold, so −1 becomes 3.
            orient4 = ((orient4 % 4) + 4) % 4;
            Point topLeft = TransformPoint(box, orient4, bounds.Left, bounds.Top);
            Point topRight = TransformPoint(box, orient4, bounds.Right, bounds.Top);
            Point bottomLeft = TransformPoint(box, orient4, bounds.Left, bounds.Bottom);
            Point bottomRight = TransformPoint(box, orient4, bounds.Right, bounds.Bottom);
            double left = Math.Min(Math.Min(topLeft.X, topRight.X), Math.Min(bottomLeft.X, bottomRight.X));
            double right = Math.Max(Math.Max(topLeft.X, topRight.X), Math.Max(bottomLeft.X, bottomRight.X));
            double top = Math.Min(Math.Min(topLeft.Y, topRight.Y), Math.Min(bottomLeft.Y, bottomRight.Y));
            double bottom = Math.Max(Math.Max(topLeft.Y, topRight.Y), Math.Max(bottomLeft.Y, bottomRight.Y));
            // 宽高至少为 3
            double width = Math.Max(MinRegionPt, right - left);
            double height = Math.Max(MinRegionPt, bottom - top);
            // 以原中心为准展开
            double cx = (left + right) * 0.5, cy = (top + bottom) * 0.5;
            return new Rect(cx - width * 0.5, cy - height * 0.5, width, height);
        }

        /// <summary>
        /// Maps relative (tx, ty) into box. Case 0 is a plain scale. Cases 1, 2 and 3 send the
        /// origin to (Right, Top), (Right, Bottom) and (Left, Bottom) respectively.
        /// </summary>
        static Point TransformPoint(Rect bounds, int orient4, double tx, double ty) {
            switch (orient4) {
                case 1: return new Point(bounds.Right - ty * bounds.Width, bounds.Top + tx * bounds.Height);
                case 2: return new Point(bounds.Right - tx * bounds.Width, bounds.Bottom - ty * bounds.Height);
                case 3: return new Point(bounds.Left + ty * bounds.Width, bounds.Bottom - tx * bounds.Height);
                default: return new Point(bounds.Left + tx * bounds.Width, bounds.Top + ty * bounds.Height);
            }
        }

        static Rect Inflate(Rect r, double d) {
            return new Rect(r.X - d, r.Y - d, r.Width + d * 2, r.Height + d * 2);
        }

        /// <summary>
        /// Sums bytes 0..3 of each pixel over the block and divides with integer truncation.
        /// Compare treats all four channels alike, and an empty block yields zeros.
        /// </summary>
        static void GridMeanRgba(byte[] A, int imageW, int px0, int px1, int py0, int py1,
                                 out int r, out int g, out int b, out int a) {
            long r0 = 0, g0 = 0, b0 = 0, a0 = 0;
            for (int yy = py0; yy < py1; yy++) {
                int row = (yy * imageW + px0) * 4;
                int end = row + (px1 - px0) * 4;
                for (int i = row; i < end; i += 4) {
                    r0 += A[i]; g0 += A[i + 1]; b0 += A[i + 2]; a0 += A[i + 3];
                }
            }
            long px = (long)(px1 - px0) * (py1 - py0);
            if (px <= 0) { r = g = b = a = 0; return; }
            r = (int)(r0 / px);
            g = (int)(g0 / px);
            b = (int)(b0 / px);
            a = (int)(a0 / px);
        }

        /// <summary>
        /// Whole means the page counts as different throughout. TooMany is also set when the region
        /// count, or the lack of any usable region, caused it. Regions are page fractions, GridW
        /// and GridH are the grid used, and Blobs counts components kept before merging.
        /// </summary>
        public sealed class DiffResult {
            public bool Whole;
            public bool TooMany;
            public int DiffCells;
            public int GridW;
            public int GridH;
            public int Blobs;

            public double Coverage {
                get {
                    long cells = (long)GridW * GridH;
                    if (cells <= 0) return 0;
                    return (double)DiffCells / cells;
                }
            }

            public readonly List<Rect> Regions = new List<Rect>();
        }
    }
}
