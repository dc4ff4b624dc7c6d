namespace PdfTools
{
    /// <summary>
    /// 对比时 A 页与 B 页的对应方式：同序号、固定页差（B = A + PageOffset）、按内容自动对齐。
    /// 同一值在各处有两种写法（SameIndex/Identity/None，AutoContent/Auto）。
    /// </summary>
    internal enum PageMapMode
    {
        None = 0,
        SameIndex = None,
        Identity = None,
        Offset = 1,
        AutoContent = 2,
        Auto = AutoContent
    }
}
