// Stand-in for the WpfMath 2.1.0 / XamlMath.Shared 2.1.0 packages, which are not served here.
// It holds only the members Licensing/MarkdownRenderer.cs calls, and it does NOT typeset TeX:
// a formula is laid out as its plain source text (one line, in the given font) turned into a geometry.
using System.Windows.Media;
using XamlMath;

namespace WpfMath.Rendering
{
    public static class WpfTeXEnvironment
    {
        public static TexEnvironment Create(TexStyle style, double scale, string systemTextFontName, Brush foreground, Brush background)
        {
            return new TexEnvironment(style, scale, string.IsNullOrEmpty(systemTextFontName) ? "Arial" : systemTextFontName, foreground, background);
        }
    }
}
