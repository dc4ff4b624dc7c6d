/*
 * Block kinds for layout lines, numbered from zero in declaration order.
 */
namespace Licensing
{
    /// <summary>Markdown 排版行所属的块种类。</summary>
    internal enum RichBlockKind
    {
        Body,
        Heading,
        List,
        Code,
        TableHeader,
        TableBody
    }
}
