namespace TelraNia
{
    /// <summary>路径图元的种类：起点、直线、三次贝塞尔、闭合。</summary>
    public enum PathPrimKind
    {
        Move,
        Line,
        Bezier,
        Close,
    }
}
