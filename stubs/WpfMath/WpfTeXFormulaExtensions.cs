// Stand-in for the WpfMath 2.1.0 / XamlMath.Shared 2.1.0 packages, which are not served here.
// It holds only the members Licensing/MarkdownRenderer.cs calls, and it does NOT typeset TeX:
// a formula is laid out as its plain source text (one line, in the given font) turned into a geometry.
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using XamlMath;

namespace WpfMath.Rendering
{
    public static class WpfTeXFormulaExtensions
    {
        /// <summary>The formula's source text in the environment's font, scale as the em size, top-left at (x, y).</summary>
        public static Geometry RenderToGeometry(this TexFormula formula, TexEnvironment environment, double scale, double x, double y)
        {
            FormattedText text = formula.Format(environment, scale);
            return text.BuildGeometry(new Point(x, y));
        }
    }
}
