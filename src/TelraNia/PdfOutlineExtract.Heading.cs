namespace TelraNia
{
    public static partial class PdfOutlineExtract
    {
        /// <summary>
        /// 一行是否像标题：字号 ≥ 正文 × <see cref="BodyFactor"/>，长度不超过 <see cref="MaxTitleLen"/>，
        /// 至少含一个文字，不落在页眉/页脚带里；只稍大一号时还要居中、带编号或不以句读收尾。
        /// </summary>
        public static bool IsHeading(OutlineTextLine l, double body)
        {
            if (l == null || string.IsNullOrWhiteSpace(l.Text) || body <= 0 || l.Size <= 0) return false;
            string t = l.Text.Trim();
            if (t.Length > MaxTitleLen) return false;
            bool hasWord = false;
            foreach (char c in t)
                if (char.IsLetter(c)) { hasWord = true; break; }
            if (!hasWord) return false;
            if (l.Size < body * BodyFactor) return false;
            if (l.PageH > 0)
            {
                // Box is in view coordinates (top origin).
                if (l.Box.Bottom <= l.PageH * HeaderBandFrac) return false;
                if (l.Box.Top >= l.PageH * (1 - FooterBandFrac)) return false;
            }
            bool centered = l.PageW > 0
                && System.Math.Abs((l.Box.Left + l.Box.Right) / 2 - l.PageW / 2) <= l.PageW * CenterTol;
            if (centered || HasHeadingNumbering(t) || l.Size >= body * 1.5) return true;
            // A slightly larger left-aligned line that ends like a sentence is emphasised prose.
            char last = t[t.Length - 1];
            return "。.；;，,：:".IndexOf(last) < 0;
        }
    }
}
