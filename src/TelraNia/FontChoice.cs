/*
 * An item in a font list that says whether a family will not reach an exported PDF as shown. The
 * check runs once, on the first read of Warn or WarnText, and its result is cached. Header entries
 * never warn.
 */
using TelraNia.Widgets;

namespace TelraNia
{
    public sealed class FontChoice
    {
        private bool? _warn;

        private string _warnText;

        public string Family { get; set; } = "";

        public string Label { get; set; } = "";

        public bool IsHeader { get; set; }

        public bool Warn
        {
            get
            {
                // Checked before the cache, so a header reports false even if a value was cached
                // earlier.
                if (IsHeader)
                {
                    return false;
                }
                if (!_warn.HasValue)
                {
                    Evaluate();
                }
                return _warn.Value;
            }
        }

        public string WarnText
        {
            get
            {
                if (!_warn.HasValue)
                {
                    Evaluate();
                }
                return _warnText;
            }
        }

        private void Evaluate()
        {
            if (IsHeader)
            {
                _warn = false;
                _warnText = "";
                return;
            }
            // Embedding permission is tested before the style, so a family that cannot be embedded
            // and also lacks a bold face gets only the embedding message.
            SystemFontResolver.EmbeddingPermission permission = SystemFontResolver.GetEmbeddingPermission(Family);
            // Any permission other than Ok means the font will not be embedded.
            // Restricted fonts get their own message.
            if (permission != SystemFontResolver.EmbeddingPermission.Ok)
            {
                _warn = true;
                _warnText = ((permission == SystemFontResolver.EmbeddingPermission.Restricted) ? Localizer.T("该字体版权限制禁止嵌入，导出 PDF 时将自动替换为其他字体。") : Localizer.T("该字体未登记进嵌入表，导出 PDF 时将自动替换为其他字体。"));
            }
            else if (!SystemFontResolver.HasStyle(Family, true, false))
            {
                _warn = true;
                _warnText = Localizer.T("该字体没有粗体字面：屏幕上的合成加粗不会写进 PDF，导出后粗体将退化为常规字重。");
            }
            else
            {
                _warn = false;
                _warnText = "";
            }
        }

        /// <summary>
        /// Lets a control that shows the item without a template display the family name.
        /// </summary>
        public override string ToString()
        {
            return Family;
        }
    }
}
