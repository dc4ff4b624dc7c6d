namespace Licensing
{
    /// <summary>差异项的内容类型：文字、图片、路径，或渲染比对得到的区域。</summary>
    internal enum ContentKind
    {
        Text,
        Image,
        Path,
        Region
    }
}
