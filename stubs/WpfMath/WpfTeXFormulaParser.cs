// Stand-in for the WpfMath 2.1.0 / XamlMath.Shared 2.1.0 packages, which are not served here.
// It holds only the members Licensing/MarkdownRenderer.cs calls, and it does NOT typeset TeX:
// a formula is laid out as its plain source text (one line, in the given font) turned into a geometry.
using XamlMath;
using XamlMath.Exceptions;

namespace WpfMath.Parsers
{
    public sealed class WpfTeXFormulaParser
    {
        public static WpfTeXFormulaParser Instance { get; } = new WpfTeXFormulaParser();

        private WpfTeXFormulaParser() { }

        /// <summary>Keeps the source text; an empty formula or unbalanced braces are refused as a parser would.</summary>
        public TexFormula Parse(string value, string textStyle)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new TexException("Empty formula.");
            int depth = 0;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\') { i++; continue; }
                if (value[i] == '{') depth++;
                else if (value[i] == '}' && --depth < 0) throw new TexException("Unbalanced braces.");
            }
            if (depth != 0) throw new TexException("Unbalanced braces.");
            return new TexFormula(value);
        }
    }
}
