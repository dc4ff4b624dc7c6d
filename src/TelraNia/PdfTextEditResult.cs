namespace TelraNia
{
    /// <summary>改写 PDF 文本对象内容的结果。</summary>
    public enum PdfTextEditResult
    {
        Success,
        Ok = Success,
        Failed,
        EmptyTextNotSupported,
        NewlineNotSupported,
        MissingGlyphSupport,
    }
}
