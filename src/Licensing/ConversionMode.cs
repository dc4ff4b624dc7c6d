namespace Licensing
{
    /// <summary>批量转换方向。</summary>
    internal enum ConversionMode
    {
        PdfToMarkdown,
        MarkdownToPdf
    }
}
