namespace Licensing
{
    /// <summary>Markdown 排版里一段文字的墨色种类（实际颜色由 MarkdownRenderer.Resolve / PdfInk 决定）。</summary>
    internal enum Ink
    {
        Text,
        Muted,
        Link,
        Code,
        CodeKeyword,
        CodeString,
        CodeComment,
        CodeNumber
    }
}
