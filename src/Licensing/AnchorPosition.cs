namespace Licensing
{
    /// <summary>对比时 B 页对齐到 A 页的锚点（九宫格）。</summary>
    internal enum AnchorPosition
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        Center,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }
}
