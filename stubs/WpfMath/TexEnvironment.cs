// Stand-in for the WpfMath 2.1.0 / XamlMath.Shared 2.1.0 packages, which are not served here.
// It holds only the members Licensing/MarkdownRenderer.cs calls, and it does NOT typeset TeX:
// a formula is laid out as its plain source text (one line, in the given font) turned into a geometry.
using System.Windows.Media;
using XamlMath.Fonts;

namespace XamlMath
{
    public enum TexStyle
    {
        Display = 0,
        Text = 2
    }

    public sealed record TexEnvironment(TexStyle Style, double Scale, string FontName, Brush Foreground, Brush Background)
    {
        /// <summary>Kept for the caller; the stand-in draws with FontName.</summary>
        public ITeXFont TextFont { get; init; }
    }
}

namespace XamlMath.Fonts
{
    public interface ITeXFont
    {
    }
}

namespace XamlMath.Exceptions
{
    public class TexException : System.Exception
    {
        public TexException(string message) : base(message) { }
    }
}
