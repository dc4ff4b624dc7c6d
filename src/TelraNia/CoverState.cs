namespace TelraNia
{
    /// <summary>封面排版时共用的版面（MainWindow.DrawWrappedText 的 ref 参数）。</summary>
    internal struct CoverState
    {
        public CoverLayout Layout;
    }
}
