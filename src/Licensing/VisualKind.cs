/*
 * Member values are implicit and follow declaration order from zero, so reordering members changes
 * each kind's number.
 */
namespace Licensing
{
    /// <summary>对象交换包（.annox）里标注对象的类型代号（经 OptionCodec 转成 dim_linear 这类代码）。</summary>
    internal enum VisualKind
    {
        Annotation,
        DimLinear,
        DimAngle,
        DimArea,
        Line,
        Shape,
        Image,
        Freehand,
        Polyline,
        Polygon,
        Stamp,
        Symbol,
        Erase,
        Tally,
        Highlight,
        PolyMeasure
    }
}
