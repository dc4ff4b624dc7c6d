/*
 * An immutable pair of family name and size, set once in the constructor and exposed read-only.
 */
namespace Licensing
{
    /// <summary>公式里正文文字所用的系统字体（族名与字号），交给 TeX 环境的 TextFont。</summary>
    internal sealed class TexTextFont : XamlMath.Fonts.ITeXFont
    {
        public TexTextFont(string family, double size)
        {
            Family = family;
            Size = size;
        }

        public string Family { get; }

        public double Size { get; }
    }
}
