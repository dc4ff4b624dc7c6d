using System;
using System.Collections.Generic;
using PdfSharp.Drawing;

namespace TelraNia
{
    /// <summary>按封面设置排出封面版面（左右边距 48pt，LOGO 在右上，签章框在右下）。</summary>
    internal static class LayoutBuilder
    {
        private const double Margin = 48;
        private const double LogoMaxW = 160, LogoMaxH = 56, LogoTop = 36;
        private const double SignW = 220, SignH = 64, SignBottomGap = 64;

        public static CoverLayout Create(ReportSettings s, double pageW, double pageH, bool hasLogo, int logoW, int logoH)
        {
            CoverLayout lay = CreateEmpty(pageW);
            if (s == null) return lay;
            if (hasLogo && logoW > 0 && logoH > 0)
            {
                // 等比缩进 160×56 的框，靠右上。
                double k = Math.Min(LogoMaxW / logoW, LogoMaxH / logoH);
                double w = logoW * k, h = logoH * k;
                lay.LogoBox = new XRect(pageW - Margin - w, LogoTop, w, h);
                lay.TextTop = LogoTop + h + 14;
            }
            if (!string.IsNullOrWhiteSpace(s.Project))
            {
                lay.Lines.Add(s.Project.Trim());
                lay.FirstLineIsProject = true;
            }
            foreach (string line in (s.Parties ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Trim().Length > 0) lay.Lines.Add(line.Trim());
            }
            if (!string.IsNullOrWhiteSpace(s.Reviewer))
            {
                lay.SignBox = new XRect(pageW - Margin - SignW, pageH - SignBottomGap - SignH, SignW, SignH);
                lay.SignLabel = Localizer.T("审核 / 签章");
                lay.SignName = s.Reviewer.Trim();
                lay.SignNameMaxWidth = SignW - 20;
            }
            return lay;
        }

        public static CoverLayout CreateEmpty(double pageW)
        {
            return new CoverLayout { TextMaxWidth = Math.Max(0, pageW - Margin * 2) };
        }
    }
}
