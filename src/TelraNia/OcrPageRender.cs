using System.Windows.Media.Imaging;

namespace TelraNia
{
    /// <summary>
    /// OCR 的第一步：渲染出来、还没识读的页面（或区域）位图，连同它在画布上的尺寸（pt）与每像素多少 pt。
    /// </summary>
    public sealed class OcrPageRender
    {
        public BitmapSource Bitmap;
        public double WidthPt, HeightPt;
        /// <summary>画布点数 / OCR 像素。</summary>
        public double PtsPerPx;
        public int Page;
        /// <summary>识读的是一张嵌入图像时，它的原始像素尺寸（否则为 0）。</summary>
        public int OriginalObjectPixelWidth, OriginalObjectPixelHeight;
    }
}
