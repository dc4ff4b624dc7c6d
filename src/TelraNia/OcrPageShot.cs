namespace TelraNia
{
    /// <summary>
    /// 一页（或一块区域）的识读结果：文字与词框（OCR 像素），以及把像素换回画布坐标所需的比例与画布尺寸。
    /// </summary>
    public sealed class OcrPageShot
    {
        public OcrPageText Text;
        /// <summary>画布点数 / OCR 像素。</summary>
        public double PtsPerPx;
        public double CanvasW, CanvasH;
        public int Page;
        /// <summary>识读的是一张嵌入图像时，它的原始像素尺寸（否则为 0）。</summary>
        public int OriginalObjectPixelWidth, OriginalObjectPixelHeight;
    }
}
