namespace TelraNia
{
    /// <summary>Names of the editor modes kept in MainWindow._mode.</summary>
    internal static class AppMode
    {
        /// <summary>The default mode: select and edit the marks on the document.</summary>
        public const string Annotate = "Select";
    }
}
