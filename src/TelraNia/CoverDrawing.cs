using PdfSharp.Drawing;

namespace TelraNia
{
    /// <summary>封面排版时的画布（MainWindow.DrawWrappedText 的 ref 参数）。</summary>
    internal struct CoverDrawing
    {
        public XGraphics Graphics;
    }
}
