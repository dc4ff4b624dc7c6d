/*
 * Converts between PDF page space and the upright rendered image of a page. GetVisibleBox clips
 * the MediaBox by a usable CropBox, and GetRotatedSize swaps that box's width and height for
 * quarter turns. ComputeRotatedBox maps a PDF rectangle into display coordinates with a top-left
 * origin. BuildPageMatrix solves an affine transform from the visible box's corners to the
 * rendered image's corners. Rotate is normalized into 0–359 first, so -90 behaves as 270, and only
 * 90, 180 and 270 get special handling.
 */
using System;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Licensing
{
    /// <summary>PDF 页面几何：可见框、旋转后尺寸，以及页面像素坐标与 PDF 坐标之间的矩阵。</summary>
    internal static class PdfPageGeometry
    {
        /// <summary>
        /// 页面的可见框（MediaBox 与 CropBox 的交）；CropBox 无效时用 MediaBox。
        /// </summary>
        public static void GetVisibleBox(PdfPage page, out double leftX, out double bottomY, out double rightX, out double topY)
        {
            var mediaBox = page.MediaBox;
            // A box may be stored with either corner first, so min and max give normalized edges.
            double mediaLeft = Math.Min(mediaBox.X1, mediaBox.X2);
            double mediaRight = Math.Max(mediaBox.X1, mediaBox.X2);
            double mediaBottom = Math.Min(mediaBox.Y1, mediaBox.Y2);
            double mediaTop = Math.Max(mediaBox.Y1, mediaBox.Y2);
            leftX = mediaLeft;
            bottomY = mediaBottom;
            rightX = mediaRight;
            topY = mediaTop;
            // Without a CropBox, the media box is the result.
            if (!page.HasCropBox) return;
            var cb = page.CropBox;
            if (cb != null && cb.Width > 0 && cb.Height > 0)
            {
                // Intersecting with the media box means a crop that reaches past the media never
                // enlarges the visible area.
                double left = Math.Max(mediaLeft, Math.Min(cb.X1, cb.X2));
                double right = Math.Min(mediaRight, Math.Max(cb.X1, cb.X2));
                double bottom = Math.Max(mediaBottom, Math.Min(cb.Y1, cb.Y2));
                double top = Math.Min(mediaTop, Math.Max(cb.Y1, cb.Y2));
                // The intersection is used only when it is at least one unit wide and high;
                // otherwise, as with a crop lying outside the media box, the media box stands.
                if ((right - left) >= 1 && (top - bottom) >= 1) { leftX = left; bottomY = bottom; rightX = right; topY = top; }
            }
        }

        /// <summary>
        /// 把 PDF 坐标（Y 向上）里的矩形换算成页面按 Rotate 显示后、以可见框左上为原点（Y 向下）的矩形。
        /// </summary>
        public static void ComputeRotatedBox(double boxLeft, double boxBottom, double boxRight, double boxTop, int rotate, double x, double y, double width, double height, out double resultX, out double resultY, out double resultWidth, out double resultHeight)
        {
            // Double modulo brings negative values into range: -90 % 360 is -90, and adding 360
            // gives 270.
            int r = ((rotate % 360) + 360) % 360;
            // Unrotated example with a box from 0 to 600 wide and 0 to 800 high: a rect at x 100,
            // y 700, 50 wide and 20 high becomes x 100, y 800−700−20 = 80.
            switch (r)
            {
                // Quarter turns swap width and height along with the axes.
                case 90: resultX = y - boxBottom; resultY = x - boxLeft; resultWidth = height; resultHeight = width; break;
                case 180: resultX = boxRight - x - width; resultY = y - boxBottom; resultWidth = width; resultHeight = height; break;
                case 270: resultX = boxTop - y - height; resultY = boxRight - x - width; resultWidth = height; resultHeight = width; break;
                // 未旋转：只翻转 Y
                default: resultX = x - boxLeft; resultY = boxTop - y - height; resultWidth = width; resultHeight = height; break;
            }
        }

        /// <summary>
        /// 页面按 Rotate 显示后的宽高（可见框尺寸，90/270 时交换）。
        /// </summary>
        public static void GetRotatedSize(PdfPage page, out double width, out double height)
        {
            int rotate = ((page.Rotate % 360) + 360) % 360;
            bool swap = rotate == 90 || rotate == 270;
            double left, bottom, right, top;
            // The size comes from the visible box, not the raw media box.
            GetVisibleBox(page, out left, out bottom, out right, out top);
            double boxW = right - left;
            double boxH = top - bottom;
            width = swap ? boxH : boxW;
            height = swap ? boxW : boxH;
        }

        /// <summary>
        /// 由可见框四角与旋转后图像四角的对应关系解出仿射矩阵（图像坐标 / zoom → PDF 坐标），并翻转 Y 轴到页面高度。
        /// </summary>
        public static XMatrix BuildPageMatrix(PdfPage page, double zoom)
        {
            int rotate = ((page.Rotate % 360) + 360) % 360;
            // The final Y flip uses page.Height rather than the visible box height.
            double pageH = page.Height.Point;
            double left, bottom, right, top;
            GetVisibleBox(page, out left, out bottom, out right, out top);
            double visW, visH;
            GetRotatedSize(page, out visW, out visH);
            // 可见框四角（PDF 坐标）：左下、右下、右上、左上
            double[][] pdfCorners = new double[][] {
                new double[] { left, bottom },
                new double[] { right, bottom },
                new double[] { right, top },
                new double[] { left, top },
            };
            // 每个 PDF 角在旋转后图像里对应的角（0 左上、1 右上、2 右下、3 左下）
            int[] order;
            // order[i] gives the image corner that PDF corner i lands on; unrotated, PDF corner 0
            // (bottom-left) goes to image corner 3 (bottom-left).
            switch (rotate)
            {
                case 90: order = new int[] { 0, 3, 2, 1 }; break;
                case 180: order = new int[] { 1, 0, 3, 2 }; break;
                case 270: order = new int[] { 2, 1, 0, 3 }; break;
                default: order = new int[] { 3, 2, 1, 0 }; break;
            }
            double[] cornerX = new double[] { 0d, visW, visW, 0d };
            double[] cornerY = new double[] { 0d, 0d, visH, visH };
            double[] imgX = new double[4];
            double[] imgY = new double[4];
            for (int i = 0; i < 4; i++)
            {
                // Dividing by zoom turns rendered pixel positions into unzoomed units: at zoom 2,
                // image x 200 becomes 100 before the solve.
                imgX[i] = cornerX[order[i]] / zoom;
                imgY[i] = cornerY[order[i]] / zoom;
            }
            // 取前三对角点解仿射：pdfX = m11·x + m21·y + ox，pdfY = m12·x + m22·y + oy
            double x0 = imgX[0], y0 = imgY[0];
            double x1 = imgX[1], y1 = imgY[1];
            double x2 = imgX[2], y2 = imgY[2];
            double px0 = pdfCorners[0][0], py0 = pdfCorners[0][1];
            double px1 = pdfCorners[1][0], py1 = pdfCorners[1][1];
            double px2 = pdfCorners[2][0], py2 = pdfCorners[2][1];
            // Cramer's rule on the first three corner pairs. det is the cross product of the two
            // image edge vectors from corner 0, and it is zero when the visible width or height is
            // zero.
            double det = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);
            double m11 = ((px1 - px0) * (y2 - y0) - (px2 - px0) * (y1 - y0)) / det;
            double m21 = ((px2 - px0) * (x1 - x0) - (px1 - px0) * (x2 - x0)) / det;
            double ox = px0 - m11 * x0 - m21 * y0;
            double m12 = ((py1 - py0) * (y2 - y0) - (py2 - py0) * (y1 - y0)) / det;
            double m22 = ((py2 - py0) * (x1 - x0) - (py1 - py0) * (x2 - x0)) / det;
            double oy = py0 - m12 * x0 - m22 * y0;
            // Negating the Y terms and using pageH − oy flips the output so that Y runs down from
            // the page top: PDF y 700 on an 800-high page comes out as 100.
            return new XMatrix(m11, -m12, m21, -m22, ox, pageH - oy);
        }
    }
}
