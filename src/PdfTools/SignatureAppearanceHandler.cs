/*
 * Draws the visible signature block as a white box with a coloured border and left bar, holding a
 * title, the signer name, the current local time and an optional reason. DrawAppearance first
 * rotates the graphics so the block reads upright on a page with /Rotate. DrawCore then lays out
 * the text in that rotated w×h space, shortening each line with TrimToWidth.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using TelraNia;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;

namespace PdfTools {
    // 可见签名块的外观处理器；按页面 /Rotate 旋转绘制，使签名块对读者保持正向。
    internal sealed class SignatureAppearanceHandler : IAnnotationAppearanceHandler {
        private readonly int _rotate;
        private readonly bool _visible;
        private readonly string _signer;
        private readonly string _reason;

        public SignatureAppearanceHandler(int rotate, bool visible, X509Certificate2 signerCert, string reason) {
            _rotate = PdfSecurity.NormalizeRotate(rotate);
            _visible = visible;
            _reason = reason ?? "";
            _signer = DescribeCert(signerCert);
        }

        /// <summary>
        /// Prefers the certificate's simple name, and falls back to the full subject when that name
        /// is empty or reading it throws.
        /// </summary>
        static string DescribeCert(X509Certificate2 cert) {
            if (cert == null) return "";
            try {
                string sm = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
                if (!string.IsNullOrEmpty(sm)) return sm;
            } catch { }
            return cert.Subject ?? "";
        }

        public void DrawAppearance(XGraphics gfx, XRect rect) {
            if (gfx == null) return;
            if (!_visible || rect.Width <= 1.5 || rect.Height <= 1.5) return;
            // 旋转坐标系到用户视角，再绘制。
            bool rt = _rotate == 90 || _rotate == 270;
            double w = rt ? rect.Height : rect.Width;
            double h = rt ? rect.Width : rect.Height;
            // Restoring in finally keeps the rotation from leaking into later drawing, even if
            // DrawCore throws.
            var saved = gfx.Save();
            try {
                switch (_rotate) {
                    // This matrix sends drawing point (x, y) to (y, H − x). The w×h content space,
                    // where w is rect.Height, is therefore laid along the rect turned a quarter.
                    case 90: gfx.MultiplyTransform(new XMatrix(0, -1, 1, 0, 0, rect.Height)); break;
                    case 180: gfx.MultiplyTransform(new XMatrix(-1, 0, 0, -1, rect.Width, rect.Height)); break;
                    case 270: gfx.MultiplyTransform(new XMatrix(0, 1, -1, 0, rect.Width, 0)); break;
                    default: break;
                }
                DrawCore(gfx, w, h);
            } finally {
                gfx.Restore(saved);
            }
        }

        private void DrawCore(XGraphics g, double w, double h) {
            XPen pen = new XPen(XColor.FromArgb(31, 78, 121), 1.0);
            XSolidBrush accent = new XSolidBrush(XColor.FromArgb(31, 78, 121));
            g.DrawRectangle(XBrushes.White, 0, 0, w, h);
            g.DrawRectangle(pen, 0.5, 0.5, System.Math.Max(0, w - 1.0), System.Math.Max(0, h - 1.0));
            g.DrawRectangle(accent, 0, 0, System.Math.Min(3.5, w), h);
            string fam = TelraNia.Widgets.SystemFontResolver.GetCjkFallbackFamily();
            // With the default 190-point width, leftPad is 9 and the text may use 176 points.
            double leftPad = System.Math.Min(9.0, w * 0.06);
            double textW = System.Math.Max(10, w - leftPad - 5);
            string l1 = TelraNia.Localizer.T("TelraNia 数字签名");
            string l2 = TelraNia.Localizer.T("签署人：") + _signer;
            string l3 = TelraNia.Localizer.T("时间：") + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            string l4 = string.IsNullOrEmpty(_reason) ? "" : TelraNia.Localizer.T("原因：") + _reason;
            XFont titleF = new XFont(fam, 8.5, XFontStyleEx.Bold);
            XFont bodyF = new XFont(fam, 7, XFontStyleEx.Regular);
            XSolidBrush black = new XSolidBrush(XColor.FromArgb(31, 41, 55));
            g.DrawString(TrimToWidth(g, titleF, l1, textW), titleF, black, leftPad, 14);
            // 行高按可用高度限制在 8~11 之间；底部的可选第四行放不下就省略。
            double lineH = System.Math.Min(11, System.Math.Max(8, (h - 18) / 3));
            double y = 14 + lineH;
            g.DrawString(TrimToWidth(g, bodyF, l2, textW), bodyF, black, leftPad, y);
            y += lineH;
            g.DrawString(TrimToWidth(g, bodyF, l3, textW), bodyF, black, leftPad, y);
            if (l4.Length > 0 && y + lineH <= h - 2) {
                g.DrawString(TrimToWidth(g, bodyF, l4, textW), bodyF, black, leftPad, y + lineH);
            }
        }

        // 按给定宽度截断文字并追加…；测量失败时原样返回。
        private static string TrimToWidth(XGraphics g, XFont font, string text, double maxWidth) {
            if (string.IsNullOrEmpty(text)) return "";
            try {
                XSize sz = g.MeasureString(text, font);
                if (sz.Width <= maxWidth) return text;
                // Drops one trailing character per try and measures each shortened string with an
                // ellipsis, costing one measurement per removed character. If even one character
                // plus … is too wide, only … is returned.
                for (int cut = text.Length - 1; cut > 0; cut--) {
                    string candidate = text.Substring(0, cut) + "…";
                    sz = g.MeasureString(candidate, font);
                    if (sz.Width <= maxWidth) return candidate;
                }
                return "…";
            } catch {
                return text;
            }
        }
    }
}
