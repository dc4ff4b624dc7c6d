/*
 * Three measurement kinds, with implicit values zero, one and two.
 */
namespace PdfTools
{
    /// <summary>工程量记录的标注类型。</summary>
    internal enum MeasurementKind
    {
        Linear,
        Angle,
        Area
    }
}
