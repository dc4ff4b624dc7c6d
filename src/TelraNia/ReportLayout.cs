using PdfSharp.Drawing;

namespace TelraNia
{
    /// <summary>对比报告文字页的栏位与字体（PdfReportWriter.WriteSection 的 ref 参数；单位 pt）。</summary>
    internal struct ReportLayout
    {
        public double left;
        public double right;
        public double bottom;
        public XFont ftTitle;
        public XFont fBody;
    }
}
