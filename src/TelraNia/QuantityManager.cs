using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Licensing;

namespace TelraNia
{
    /// <summary>一页的画布尺寸与 PDF 页面尺寸（点）。</summary>
    internal readonly struct PageFrame
    {
        public readonly double PdfW, PdfH, CanvasW, CanvasH;

        public PageFrame(double pdfW, double pdfH, double canvasW, double canvasH)
        {
            PdfW = pdfW; PdfH = pdfH; CanvasW = canvasW; CanvasH = canvasH;
        }

        public bool IsValid => PdfW > 0 && PdfH > 0 && CanvasW > 0 && CanvasH > 0;
    }

    /// <summary>工程量清单的坐标换算：画布坐标 → PDF 页面坐标（点，左下角为原点）。</summary>
    internal static class QuantityManager
    {
        /// <summary>第 <paramref name="page"/> 页（0 起）的页框；该页没有记录时取最近的前一页，再没有取第一页。</summary>
        public static PageFrame FrameOf(Dictionary<int, DocumentPackage.PageInfo> frames, int page)
        {
            if (frames == null || frames.Count == 0) return default;
            if (!frames.TryGetValue(page, out var f) || f == null)
            {
                int key = frames.Keys.Where(k => k <= page).DefaultIfEmpty(frames.Keys.Min()).Max();
                f = frames[key];
            }
            return f == null ? default : new PageFrame(f.PdfW, f.PdfH, f.CanvasW, f.CanvasH);
        }

        /// <summary>画布点换成 PDF 页面坐标；页框无效时原样返回。</summary>
        public static Point CanvasToPage(PageFrame frame, Point p)
        {
            if (!frame.IsValid) return p;
            double x = p.X * frame.PdfW / frame.CanvasW;
            double y = frame.PdfH - p.Y * frame.PdfH / frame.CanvasH;
            return new Point(x, y);
        }
    }
}
