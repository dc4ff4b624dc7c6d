namespace TelraNia
{
    /// <summary>PDF 页面元素的种类（文本、图像、路径对象）。</summary>
    public enum PdfElemType
    {
        Text,
        Image,
        Path,
    }
}
