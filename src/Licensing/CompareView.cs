namespace Licensing
{
    /// <summary>对比查看模式：并排、卷帘、洋葱皮、分色叠图。</summary>
    internal enum CompareView
    {
        Side,
        Swipe,
        Onion,
        Overlay
    }
}
