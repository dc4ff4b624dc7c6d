/*
 * Four erase-region shapes; their order fixes the underlying values 0 to 3.
 */
namespace TelraNia
{
    /// <summary>擦除区域的形状。</summary>
    public enum EraseShapeKind
    {
        Rect,
        Circle,
        Ellipse,
        Polygon,
    }
}
