/*
 * A mutable struct passed by ref, so changes that one call makes to the cursor, page and graphics
 * are seen by the next; a copy would split that state.
 */
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace TelraNia
{
    // 差异报告交叉对照一节的状态（MainWindow 以 ref 传递）：正在写的文档、当前页与画笔、纵向游标，
    // 以及这一节 A / B 两侧整页图（只渲染一次，失败不重试）。
    internal struct CrossReportContext
    {
        public PdfDocument doc;
        public PdfPage page;
        public XGraphics Graphics;
        public double CursorY;
        public int PageIndex;
        public double WidthA, HeightA;
        public bool fullTried;
        public BitmapSource fullA, fullB;
    }
}
