/*
 * Holds the user's encryption and signing choices and applies them to a PDFsharp document. Apply
 * first writes the document's security settings when encryption is on. When signing is on, it then
 * picks a page, computes a signature box that stays upright under the page rotation, and registers
 * a SHA-256 signer with SignatureAppearanceHandler drawing the box. Describe and ButtonTip turn
 * the two enable flags into status and tooltip text. BuildEncryptionSettings applies the same
 * password rule to produce a plan object without touching a document.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using TelraNia.Widgets;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using PdfSharp.Pdf.Signatures;
using PdfTools;

namespace TelraNia {
    // PDF 安全设置：密码加密与数字签名。签名走 PDFsharp 的 DigitalSignatureHandler。
    public sealed class PdfSecurityOptions : IDisposable {
        public bool ExplicitlySet { get; set; }
        public bool EncryptEnabled { get; set; }
        public string UserPassword { get; set; } = "";
        public string OwnerPassword { get; set; } = "";
        public bool PermitPrint { get; set; } = true;
        public bool PermitModifyDocument { get; set; }
        public bool PermitExtractContent { get; set; }
        public bool PermitAnnotations { get; set; } = true;
        public bool PermitFormsFill { get; set; }
        public bool PermitAssembleDocument { get; set; }
        public bool PermitFullQualityPrint { get; set; } = true;
        public bool SignEnabled { get; set; }
        public string CertificatePath { get; set; } = "";
        public string CertificateSubject { get; set; } = "";
        public string SignReason { get; set; } = "文档确认";
        public string SignLocation { get; set; } = "";
        public string SignContact { get; set; } = "";
        public bool VisibleSignature { get; set; } = true;
        public X509Certificate2 Certificate { get; set; }

        public bool HasAnyEnabled {
            get { return EncryptEnabled || SignEnabled; }
        }

        /// <summary>
        /// Releases the certificate, swallowing any error from its disposal, and blanks every text
        /// field. The permission flags and enable switches keep their values, so HasAnyEnabled can
        /// still be true afterwards.
        /// </summary>
        public void Dispose() {
            try { Certificate?.Dispose(); } catch { }
            Certificate = null;
            UserPassword = "";
            OwnerPassword = "";
            CertificatePath = "";
            CertificateSubject = "";
            SignReason = "";
            SignLocation = "";
            SignContact = "";
        }

        /// <summary>
        /// Unlike Dispose, this clears only the two passwords and leaves the certificate and
        /// signing fields as they are.
        /// </summary>
        public void ZeroSecrets() {
            // 抹掉字符串外壳即可——底层 string 仍在堆上，此处只做尽力而为。
            UserPassword = "";
            OwnerPassword = "";
        }
    }

    public static class PdfSecurity {
        // 签名框的默认尺寸与页边距；页面较小时 SignatureRect 会收缩。
        public const double SignatureBoxWidth = 190;
        public const double SignatureBoxHeight = 56;
        public const double SignatureMargin = 24;

        // 先设置加密，再添加签名。
        public static void Apply(PdfDocument doc, PdfSecurityOptions options, int signaturePageIndex) {
            // A null document or null options makes this a no-op. Each step may throw
            // InvalidOperationException from its own checks, and a throw during encryption means
            // signing is never reached.
            if (doc == null || options == null) return;
            if (options.EncryptEnabled) ApplyEncryption(doc, options);
            if (options.SignEnabled) ApplySignature(doc, options, signaturePageIndex);
        }

        // 只应用加密。
        public static void ApplyEncryptionOnly(PdfDocument doc, PdfSecurityOptions options) {
            if (doc == null || options == null || !options.EncryptEnabled) return;
            ApplyEncryption(doc, options);
        }

        // 把选项转换为加密计划；两项密码都空时拒绝，所有者密码为空时沿用打开密码。
        internal static PdfSecurityPlan BuildEncryptionSettings(PdfSecurityOptions c) {
            if (c == null || !c.EncryptEnabled) return null;
            string u = c.UserPassword ?? "", o = c.OwnerPassword ?? "";
            if (u.Length == 0 && o.Length == 0)
                throw new InvalidOperationException("启用密码加密时，打开密码和所有者密码至少填写一项。");
            // Example: user "a" with an empty owner yields "a" for both passwords, while an empty
            // user with owner "b" keeps the user password empty.
            if (o.Length == 0) o = u;
            return new PdfSecurityPlan {
                UserPassword = u,
                OwnerPassword = o,
                PermitPrint = c.PermitPrint,
                PermitModifyDocument = c.PermitModifyDocument,
                PermitExtractContent = c.PermitExtractContent,
                PermitAnnotations = c.PermitAnnotations,
                PermitFormsFill = c.PermitFormsFill,
                PermitAssembleDocument = c.PermitAssembleDocument,
                PermitFullQualityPrint = c.PermitFullQualityPrint,
            };
        }

        // 两项密码都空时拒绝；所有者密码为空时沿用打开密码。
        static void ApplyEncryption(PdfDocument doc, PdfSecurityOptions c) {
            string u = c.UserPassword ?? "", o = c.OwnerPassword ?? "";
            if (u.Length == 0 && o.Length == 0)
                throw new InvalidOperationException("启用密码加密时，打开密码和所有者密码至少填写一项。");
            if (o.Length == 0) o = u;
            PdfSecuritySettings s = doc.SecuritySettings;
            // The user password is assigned only when non-empty, so an owner-only setup leaves the
            // settings' user password as it was.
            if (u.Length > 0) s.UserPassword = u;
            s.OwnerPassword = o;
            s.PermitPrint = c.PermitPrint;
            s.PermitModifyDocument = c.PermitModifyDocument;
            s.PermitExtractContent = c.PermitExtractContent;
            s.PermitAnnotations = c.PermitAnnotations;
            s.PermitFormsFill = c.PermitFormsFill;
            s.PermitAssembleDocument = c.PermitAssembleDocument;
            s.PermitFullQualityPrint = c.PermitFullQualityPrint;
        }

        static void ApplySignature(PdfDocument doc, PdfSecurityOptions c, int pageIndex) {
            X509Certificate2 cert = c.Certificate;
            // The private key is required because the signer created below signs with this
            // certificate.
            if (cert == null || !cert.HasPrivateKey)
                throw new InvalidOperationException("数字签名证书没有可用的私钥，无法签名。请在「PDF 安全与签名」里重新选择证书。");
            if (doc.PageCount == 0) throw new InvalidOperationException("输出文档没有页面，无法添加数字签名。");
            // 签名外观需要字体解析器
            SystemFontResolver.EnsureInstalled();
            // Any negative or too-large index falls back to the last page.
            if (pageIndex < 0 || pageIndex >= doc.PageCount) pageIndex = doc.PageCount - 1;
            PdfPage page = doc.Pages[pageIndex];
            int rot = NormalizeRotate(page.Rotate);
            // The box and the appearance handler get the same normalized rotation, so the drawn
            // block lines up with the box it fills.
            PdfSharp.Drawing.XRect rect = SignatureRect(page.Width.Point, page.Height.Point, rot, c.VisibleSignature);
            PdfSharpDefaultSigner signer = new PdfSharpDefaultSigner(
                cert, PdfMessageDigestType.SHA256, null);
            DigitalSignatureOptions opts = new DigitalSignatureOptions {
                PageIndex = pageIndex,
                Rectangle = rect,
                Reason = c.SignReason ?? "",
                Location = c.SignLocation ?? "",
                ContactInfo = c.SignContact ?? "",
                AppName = "TelraNia",
                AppearanceHandler = new SignatureAppearanceHandler(rot, c.VisibleSignature, cert, c.SignReason),
            };
            DigitalSignatureHandler.ForDocument(doc, signer, opts);
        }

        // 归一到 0/90/180/270，取最近的直角。
        public static int NormalizeRotate(int rotate) {
            int r = ((rotate % 360) + 360) % 360;
            if (r >= 315 || r < 45) return 0;
            if (r < 135) return 90;
            if (r < 225) return 180;
            return 270;
        }

        /// <summary>
        /// Example: an unrotated 595×842 page gets margin min(24, 595/6) = 24 and box (381, 24,
        /// 190, 56). With /Rotate 90 the paper is 842×595 and the box becomes (515, 628, 56, 190),
        /// with width and height swapped in page coordinates. A 60×60 page shrinks the margin to 10
        /// and the box to 40×40. Invisible signatures get a 1×1 box at the origin.
        /// </summary>
        public static PdfSharp.Drawing.XRect SignatureRect(double pageWidth, double pageHeight, int rotate, bool visible) {
            if (!visible) return new PdfSharp.Drawing.XRect(0, 0, 1, 1);
            rotate = NormalizeRotate(rotate);
            bool rt = rotate == 90 || rotate == 270;
            // 按读者所见的纸面方向计算宽高，再换回页面坐标。
            double paperW = rt ? pageHeight : pageWidth;
            double paperH = rt ? pageWidth : pageHeight;
            double margin = System.Math.Min(SignatureMargin, System.Math.Min(paperW, paperH) / 6.0);
            if (margin < 0) margin = 0;
            double boxW = System.Math.Min(SignatureBoxWidth, System.Math.Max(1, paperW - margin * 2));
            double boxH = System.Math.Min(SignatureBoxHeight, System.Math.Max(1, paperH - margin * 2));
            switch (rotate) {
                case 90:  return new PdfSharp.Drawing.XRect(pageWidth - margin - boxH, pageHeight - margin - boxW, boxH, boxW);
                case 180: return new PdfSharp.Drawing.XRect(margin, pageHeight - margin - boxH, boxW, boxH);
                case 270: return new PdfSharp.Drawing.XRect(margin, margin, boxH, boxW);
                default:  return new PdfSharp.Drawing.XRect(pageWidth - margin - boxW, margin, boxW, boxH);
            }
        }

        /// <summary>
        /// The text depends only on the two enable flags, and an empty string means there is
        /// nothing to report.
        /// </summary>
        public static string Describe(PdfSecurityOptions options) {
            if (options == null) return "";
            if (options.EncryptEnabled && options.SignEnabled) return "安全设置：已启用密码加密，并添加数字签名。";
            if (options.EncryptEnabled) return "安全设置：已启用密码加密。";
            if (options.SignEnabled) return "安全设置：已添加数字签名。";
            return "";
        }

        public static string ButtonTip(PdfSecurityOptions options) {
            // A null or fully disabled option set yields the plain button label.
            if (options == null || !options.HasAnyEnabled) return "PDF 安全与签名";
            if (options.EncryptEnabled && options.SignEnabled) return "PDF 安全与签名（加密 + 签名）";
            if (options.EncryptEnabled) return "PDF 安全与签名（已启用加密）";
            return "PDF 安全与签名（已添加签名）";
        }
    }
}
