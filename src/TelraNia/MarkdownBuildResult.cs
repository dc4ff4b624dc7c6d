namespace TelraNia
{
    /// <summary>Markdown 排版的六项结果：原文、PDF 字节、链接区、版面、版面数值（LayoutW）、字体族。</summary>
    internal sealed class MarkdownBuildResult<T1, T2, T3, T4, T5, T6>
    {
        public T1 Text { get; }
        public T2 Bytes { get; }
        public T3 Links { get; }
        public T4 Layout { get; }
        public T5 LayoutW { get; }
        public T6 Family { get; }

        public MarkdownBuildResult(T1 text, T2 bytes, T3 links, T4 layout, T5 layoutW, T6 family)
        {
            Text = text;
            Bytes = bytes;
            Links = links;
            Layout = layout;
            LayoutW = layoutW;
            Family = family;
        }
    }
}
