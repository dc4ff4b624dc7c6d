using System.Windows.Media.Imaging;

namespace App.Redaction
{
    /// <summary>
    /// One rendered page for the hit-review preview: the bitmap plus the page rotation and the PDF
    /// page size in points, so hit rectangles in PDF space can be mapped onto the bitmap.
    /// </summary>
    internal sealed class PageImage
    {
        public BitmapSource Bitmap;
        public int Rotation;
        public double PdfW;
        public double PdfH;
    }
}
