// Stand-in for the WpfMath 2.1.0 / XamlMath.Shared 2.1.0 packages, which are not served here.
// It holds only the members Licensing/MarkdownRenderer.cs calls, and it does NOT typeset TeX:
// a formula is laid out as its plain source text (one line, in the given font) turned into a geometry.
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace XamlMath
{
    public sealed class TexFormula
    {
        internal TexFormula(string source)
        {
            Source = source;
        }

        /// <summary>The formula's TeX source, drawn as it stands.</summary>
        public string Source { get; }

        internal FormattedText Format(TexEnvironment environment, double emSize)
        {
            return new FormattedText(Source, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(environment.FontName), emSize > 0 ? emSize : 1.0, environment.Foreground ?? Brushes.Black, 1.0);
        }

        /// <summary>One text line: its height above the baseline, in ems.</summary>
        internal Box CreateBox(TexEnvironment environment)
        {
            return new Box { Height = new FontFamily(environment.FontName).Baseline };
        }
    }

    public sealed class Box
    {
        public double Height { get; set; }
    }
}
