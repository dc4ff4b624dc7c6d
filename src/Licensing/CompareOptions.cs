using System.Windows.Media;
using PdfTools;

namespace Licensing
{
    /// <summary>
    /// 一轮对比的选项（对话框、批处理与报告共用）。调用方会改它，所以 <see cref="Default"/> 每次给一份新的。
    /// </summary>
    internal sealed class CompareOptions
    {
        /// <summary>B 页对齐到 A 页的锚点。</summary>
        public AnchorPosition Anchor = AnchorPosition.TopLeft;
        /// <summary>锚点对齐之后 B 再平移的量（pt）。</summary>
        public double OffsetX, OffsetY;
        /// <summary>位置容差（pt）。</summary>
        public double PosTolPt = 6.0;
        public PageScope Scope = PageScope.AllPages;
        /// <summary>Scope 为自定义时的页码范围（1 起，如 "1-3,5"）。</summary>
        public string PageSpec = "";
        /// <summary>图片逐张解码比像素，否则只比尺寸。</summary>
        public bool CompareImagePixels = true;
        /// <summary>扫描件：自动估计对齐位移。</summary>
        public bool AutoAlign;
        /// <summary>扫描件：黑白二值化后再比。</summary>
        public bool ScanBw;
        public PageMapMode PageMap = PageMapMode.SameIndex;
        /// <summary>PageMap 为 Offset 时：B 页 = A 页 + PageOffset。</summary>
        public int PageOffset;
        public Color ColorOnlyInA = Color.FromRgb(229, 72, 77);
        public Color ColorOnlyInB = Color.FromRgb(37, 99, 235);

        /// <summary>默认选项，每次一份新的实例。</summary>
        public static CompareOptions Default
        {
            get { return new CompareOptions(); }
        }
    }
}
