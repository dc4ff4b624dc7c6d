namespace TelraNia
{
    /// <summary>打开 PDF 失败的原因（由 pdfium 的 FPDF_GetLastError 映射）。</summary>
    public enum PdfLoadError
    {
        None,
        Unknown,
        File,
        Format,
        Password,
        Security,
    }
}
