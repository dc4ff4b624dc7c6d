/*
 * Names the two kinds a smart annotation can take.
 */
namespace TelraNia
{
    /// <summary>智能标注的种类：引线标注，或文本框。</summary>
    public enum AnnoToolKind
    {
        Callout,
        Text
    }
}
