/*
 * Reads a source PDF's encryption state and permission flags, turns them into a plan that
 * re-applies that protection on output, puts the plan on a document and checks the written bytes
 * against it. Open first tries PDFsharp without a password and retries with the given one only
 * when the bytes contain /Encrypt. ReadEncryptDictionary reads /V, /R and /P, and pdfium's
 * permission word is the fallback when PDFsharp exposes none. BuildPlan and PlanFromSource turn a
 * reader into a PdfSecurityPlan, and ApplySecuritySettings hands it to the save path.
 * VerifyPermissions reopens the output through Open and compares the seven plan flags. The
 * remaining methods only build localized messages from a reader, a plan or the user's options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using TelraNia;

namespace PdfTools
{
    // 源文件保护的处理方式：Ask = 还没问过（默认值）。
    internal enum ProtectionChoice
    {
        Ask = 0,
        Preserve,
        DoNotPreserve,
    }

    // 写出时要加的口令与七项权限位（PDFsharp 的标准安全处理器）。
    internal sealed class PdfSecurityPlan
    {
        /// <summary>
        /// An empty UserPassword means the output opens without a password. VerifyPermissions
        /// relies on this, and falls back to UserPassword when OwnerPassword is empty.
        /// </summary>
        public string UserPassword = "";
        public string OwnerPassword = "";
        /// <summary>
        /// These defaults apply only to a plan created directly; BuildPlan overwrites all seven
        /// flags from the source.
        /// </summary>
        public bool PermitPrint = true;
        public bool PermitModifyDocument;
        public bool PermitExtractContent;
        public bool PermitAnnotations = true;
        public bool PermitFormsFill;
        public bool PermitAssembleDocument;
        public bool PermitFullQualityPrint = true;
    }

    // 读出源 PDF 的加密状态与权限位（/Encrypt 字典的 /V /R /P），并按它建立保留方案、核对写出结果。
    internal sealed class PdfSecurityReader
    {
        // /P 位（PDF 32000 表 22，从 1 起）。
        const int BitPrint = 1 << 2, BitModify = 1 << 3, BitExtract = 1 << 4, BitAnnotations = 1 << 5,
                  BitFormsFill = 1 << 8, BitAccessibility = 1 << 9, BitAssemble = 1 << 10, BitFullQualityPrint = 1 << 11;

        /// <summary>
        /// Stays false for empty input, for bytes with no /Encrypt that PDFsharp cannot open, and
        /// for a readable file whose security dictionary has no /Filter.
        /// </summary>
        public bool IsEncrypted;
        /// <summary>
        /// Set only when the passwordless open throws and the bytes contain /Encrypt. It stays true
        /// even if the retry with a password succeeds.
        /// </summary>
        public bool NeedsPasswordToOpen;
        /// <summary>
        /// True only after SetPermissions has run. While false, the Permit fields keep their
        /// defaults and say nothing about the file.
        /// </summary>
        public bool PermissionsReadable;
        public int Version;
        public int Revision;
        /// <summary>
        /// Every flag starts allowed, so an unencrypted or unreadable file reports full
        /// permissions. BuildPlan, ExportPermissionWarning and AccessibilityWarning therefore check
        /// IsEncrypted and PermissionsReadable before using them.
        /// </summary>
        public bool PermitPrint = true;
        public bool PermitModifyDocument = true;
        public bool PermitExtractContent = true;
        public bool PermitAnnotations = true;
        public bool PermitFormsFill = true;
        public bool PermitAssembleDocument = true;
        public bool PermitFullQualityPrint = true;
        public bool PermitAccessibility = true;

        public static PdfSecurityReader Open(byte[] bytes, string password)
        {
            // Without a pdfium handle there is no fallback, so an encrypted file that PDFsharp
            // cannot expose keeps PermissionsReadable false.
            return Open(bytes, password, IntPtr.Zero);
        }

        // docHandle: the pdfium document already open on these bytes; its permission word is used
        // when PDFsharp cannot read the /Encrypt dictionary (e.g. a security handler it lacks).
        public static PdfSecurityReader Open(byte[] bytes, string password, IntPtr docHandle)
        {
            PdfSecurityReader r = new PdfSecurityReader();
            // Null or empty input yields a reader that reports an unprotected file.
            if (bytes == null || bytes.Length == 0) return r;
            PdfDocument doc = null;
            try
            {
                try
                {
                    // The stream is read-only over the caller's array, and Import mode is enough
                    // to inspect the security dictionary.
                    doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Import);
                }
                catch
                {
                    // Only an encrypted file is worth a second try; without /Encrypt the file is
                    // simply unreadable here and counts as unprotected.
                    if (!ContainsEncrypt(bytes)) return r;
                    r.IsEncrypted = true;
                    r.NeedsPasswordToOpen = true;
                    if (!string.IsNullOrEmpty(password))
                    {
                        // If the retry also throws, doc stays null. The reader then reports
                        // encrypted, password needed and permissions unreadable, unless the pdfium
                        // fallback below supplies them.
                        try { doc = PdfReader.Open(new MemoryStream(bytes, false), password, PdfDocumentOpenMode.Import); }
                        catch { doc = null; }
                    }
                }
                // Reached by either open. A passwordless success on an encrypted file is also
                // handled here, since ReadEncryptDictionary sets IsEncrypted itself.
                if (doc != null) r.ReadEncryptDictionary(doc);
            }
            finally
            {
                // Close errors are swallowed so they cannot replace the result already gathered.
                if (doc != null) { try { doc.Close(); } catch { } }
            }
            // The fallback runs only for an encrypted file whose flags PDFsharp left unread. A
            // pdfium failure is swallowed, and permissions then stay unreadable.
            if (r.IsEncrypted && !r.PermissionsReadable && docHandle != IntPtr.Zero)
            {
                try
                {
                    uint p = FPDF_GetDocPermissions(docHandle);
                    int rev = FPDF_GetSecurityHandlerRevision(docHandle);
                    // A revision of zero or less is not trusted, so permissions stay unreadable.
                    if (rev > 0)
                    {
                        // Revision is set before SetPermissions because the revision-2 mapping
                        // there depends on it.
                        r.Revision = rev;
                        // pdfium returns the word unsigned, and the unchecked cast keeps the same
                        // 32 bits. For example, 0xFFFFF0C4 becomes -3900.
                        r.SetPermissions(unchecked((int)p));
                    }
                }
                catch { }
            }
            return r;
        }

        /// <summary>
        /// If the native library or export is missing, the call throws and the catch above absorbs
        /// it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("pdfium")]
        static extern uint FPDF_GetDocPermissions(IntPtr document);

        [System.Runtime.InteropServices.DllImport("pdfium")]
        static extern int FPDF_GetSecurityHandlerRevision(IntPtr document);

        void ReadEncryptDictionary(PdfDocument doc)
        {
            PdfDictionary enc = null;
            // An exception from the getter is treated the same as having no dictionary.
            try { enc = doc.SecurityHandler; } catch { }
            if (enc == null || enc.Elements.Count == 0 || enc.Elements["/Filter"] == null)
            {
                // Opened, yet the bytes name an /Encrypt dictionary: PDFsharp did not expose it.
                if (IsEncrypted) PermissionsReadable = false;
                return;
            }
            // Set here as well, so a file that opens without a password but carries owner
            // restrictions counts as encrypted.
            IsEncrypted = true;
            Version = enc.Elements.GetInteger("/V");
            // When /R reads as 0, SetPermissions uses the separate bits rather than the revision-2
            // mapping.
            Revision = enc.Elements.GetInteger("/R");
            PdfItem p = enc.Elements["/P"];
            // /P may be an indirect object, so the reference is resolved to the value it points
            // to.
            if (p is PdfSharp.Pdf.Advanced.PdfReference) p = ((PdfSharp.Pdf.Advanced.PdfReference)p).Value;
            PdfInteger pi = p as PdfInteger;
            PdfLongInteger pl = p as PdfLongInteger;
            PdfReal pr = p as PdfReal;
            // /P may be stored as a plain integer, a long or a real. Any other type leaves the
            // flags unreadable.
            if (pi == null && pl == null && pr == null) { PermissionsReadable = false; return; }
            // A /P written unsigned, such as 4294963396, arrives as a long. The unchecked cast to
            // int below turns it into -3900, which has the same bits.
            long v = pi != null ? pi.Value : pl != null ? pl.Value : (long)pr.Value;
            // V=5 without /Perms is a damaged AES-256 dictionary: its /P cannot be trusted.
            if (Version >= 5 && enc.Elements["/Perms"] == null) { PermissionsReadable = false; return; }
            SetPermissions(unchecked((int)v));
        }

        /// <summary>
        /// Each flag is one bit of the signed word. For example, -3900 (0xFFFFF0C4) has bit
        /// 1&lt;&lt;2 set and bits 1&lt;&lt;3 to 1&lt;&lt;5 and 1&lt;&lt;8 to 1&lt;&lt;11 clear, so
        /// only printing is allowed when the revision is 3 or later.
        /// </summary>
        void SetPermissions(int p)
        {
            PermissionsReadable = true;
            PermitPrint = (p & BitPrint) != 0;
            PermitModifyDocument = (p & BitModify) != 0;
            PermitExtractContent = (p & BitExtract) != 0;
            PermitAnnotations = (p & BitAnnotations) != 0;
            // Revision 2 has no separate bits for forms, accessibility, assembly and quality print:
            // they follow the older bits.
            bool r2 = Revision > 0 && Revision < 3;
            PermitFormsFill = r2 ? PermitAnnotations : (p & BitFormsFill) != 0;
            PermitAccessibility = r2 ? PermitExtractContent : (p & BitAccessibility) != 0;
            PermitAssembleDocument = r2 ? PermitModifyDocument : (p & BitAssemble) != 0;
            PermitFullQualityPrint = r2 ? PermitPrint : (p & BitFullQualityPrint) != 0;
        }

        /// <summary>
        /// Scans the raw bytes for the eight-byte token and returns true at the first full match.
        /// Arrays shorter than the token give false.
        /// </summary>
        static bool ContainsEncrypt(byte[] bytes)
        {
            byte[] token = { (byte)'/', (byte)'E', (byte)'n', (byte)'c', (byte)'r', (byte)'y', (byte)'p', (byte)'t' };
            // The loop bound keeps i + j inside the array while the remaining bytes are compared.
            for (int i = 0; i + token.Length <= bytes.Length; i++)
            {
                if (bytes[i] != token[0]) continue;
                int j = 1;
                while (j < token.Length && bytes[i + j] == token[j]) j++;
                if (j == token.Length) return true;
            }
            return false;
        }

        // The plan that keeps the source's protection: an open password stays the open password and
        // also becomes the owner password; a file without an open password gets a random owner
        // password that is not kept. Null when it cannot be kept (unreadable bits, no password).
        public static PdfSecurityPlan BuildPlan(PdfSecurityReader src, string password)
        {
            // An unprotected source and one with unreadable flags both give null, so callers
            // cannot tell the two apart from the result alone.
            if (src == null || !src.IsEncrypted || !src.PermissionsReadable) return null;
            PdfSecurityPlan plan = new PdfSecurityPlan
            {
                PermitPrint = src.PermitPrint,
                PermitModifyDocument = src.PermitModifyDocument,
                PermitExtractContent = src.PermitExtractContent,
                PermitAnnotations = src.PermitAnnotations,
                PermitFormsFill = src.PermitFormsFill,
                PermitAssembleDocument = src.PermitAssembleDocument,
                PermitFullQualityPrint = src.PermitFullQualityPrint,
            };
            if (src.NeedsPasswordToOpen)
            {
                // An open password cannot be kept without knowing it, so a missing password gives
                // no plan.
                if (string.IsNullOrEmpty(password)) return null;
                plan.UserPassword = password;
                plan.OwnerPassword = password;
            }
            else
            {
                plan.UserPassword = "";
                // 16 random bytes give a 32-character hex string. It is not stored anywhere, so
                // nobody can later use it as the owner password.
                plan.OwnerPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            }
            return plan;
        }

        // For runs that never ask (batch): a plan that keeps the source protection, null for an
        // unprotected source; error is set when the protection cannot be kept without a prompt.
        public static PdfSecurityPlan PlanFromSource(byte[] bytes, out PdfSecurityReader reader, out string error)
        {
            error = null;
            // Passing no password makes any file that needs an open password stop at the check
            // below, without prompting.
            reader = Open(bytes, null);
            if (!reader.IsEncrypted) return null;
            if (reader.NeedsPasswordToOpen)
            {
                error = "the file needs an open password";
                return null;
            }
            if (!reader.PermissionsReadable)
            {
                error = "the file is encrypted but its permission bits cannot be read";
                return null;
            }
            PdfSecurityPlan plan = BuildPlan(reader, null);
            if (plan == null) error = "the file's protection cannot be rebuilt";
            return plan;
        }

        // Puts the plan on a document before it is saved; null leaves the document unencrypted.
        // The encryption itself is the save path's own (PdfSecurity.ApplyEncryptionOnly).
        public static void ApplySecuritySettings(PdfDocument doc, PdfSecurityPlan plan)
        {
            // With no plan the document is left untouched and saved unencrypted.
            if (doc == null || plan == null) return;
            // The options carry no accessibility flag, and AccessibilityWarning reports that loss.
            PdfSecurity.ApplyEncryptionOnly(doc, new PdfSecurityOptions
            {
                EncryptEnabled = true,
                UserPassword = plan.UserPassword,
                OwnerPassword = plan.OwnerPassword,
                PermitPrint = plan.PermitPrint,
                PermitModifyDocument = plan.PermitModifyDocument,
                PermitExtractContent = plan.PermitExtractContent,
                PermitAnnotations = plan.PermitAnnotations,
                PermitFormsFill = plan.PermitFormsFill,
                PermitAssembleDocument = plan.PermitAssembleDocument,
                PermitFullQualityPrint = plan.PermitFullQualityPrint,
            });
        }

        // Reopens written bytes: an open password must be needed exactly when the plan has one, the
        // owner password must open it, and the seven bits must match the plan.
        public static bool VerifyPermissions(byte[] bytes, PdfSecurityPlan plan, out string error)
        {
            error = null;
            // A null plan means nothing was required, so any output passes.
            if (plan == null) return true;
            // The passwordless open tells whether the output asks for an open password.
            PdfSecurityReader plain = Open(bytes, null);
            if (!plain.IsEncrypted) { error = Localizer.T("写出的文件没有加密。"); return false; }
            bool wantsPassword = !string.IsNullOrEmpty(plan.UserPassword);
            if (plain.NeedsPasswordToOpen != wantsPassword)
            {
                error = wantsPassword ? Localizer.T("写出的文件打开时不需要口令。") : Localizer.T("写出的文件打开时需要口令。");
                return false;
            }
            // Falls back to the user password when the plan has no owner password.
            string owner = string.IsNullOrEmpty(plan.OwnerPassword) ? plan.UserPassword : plan.OwnerPassword;
            // With an open password, the flags can only be read after reopening with that
            // password; otherwise the first reader already has them.
            PdfSecurityReader r = wantsPassword ? Open(bytes, owner) : plain;
            if (!r.PermissionsReadable) { error = Localizer.T("写出的文件读不出权限位。"); return false; }
            List<string> diff = new List<string>();
            // Only the seven plan flags are compared; the accessibility bit is not checked.
            if (r.PermitPrint != plan.PermitPrint) diff.Add(Localizer.T("打印"));
            if (r.PermitModifyDocument != plan.PermitModifyDocument) diff.Add(Localizer.T("修改文档"));
            if (r.PermitExtractContent != plan.PermitExtractContent) diff.Add(Localizer.T("复制内容"));
            if (r.PermitAnnotations != plan.PermitAnnotations) diff.Add(Localizer.T("注释"));
            if (r.PermitFormsFill != plan.PermitFormsFill) diff.Add(Localizer.T("填写表单"));
            if (r.PermitAssembleDocument != plan.PermitAssembleDocument) diff.Add(Localizer.T("组合文档"));
            if (r.PermitFullQualityPrint != plan.PermitFullQualityPrint) diff.Add(Localizer.T("高质量打印"));
            if (diff.Count > 0)
            {
                // Every mismatched flag is named, joined with the localized separator.
                error = Localizer.Tf("写出的文件权限位与方案不符：{0}", string.Join(Localizer.Semi, diff.ToArray()));
                return false;
            }
            return true;
        }

        public static bool VerifyOutputFile(string path, PdfSecurityPlan plan, out string error)
        {
            byte[] bytes;
            // A read failure is returned as its message rather than thrown.
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception ex) { error = ex.Message; return false; }
            return VerifyPermissions(bytes, plan, out error);
        }

        /// <summary>
        /// Lists the flags in the same order as the VerifyPermissions mismatch messages.
        /// </summary>
        public static string DescribePermissions(bool print, bool modify, bool extract, bool annotations,
            bool formsFill, bool assemble, bool fullQualityPrint)
        {
            string Item(string name, bool on) => name + (on ? Localizer.T("允许") : Localizer.T("禁止"));
            return string.Join(Localizer.Semi, new[]
            {
                Item(Localizer.T("打印"), print),
                Item(Localizer.T("修改文档"), modify),
                Item(Localizer.T("复制内容"), extract),
                Item(Localizer.T("注释"), annotations),
                Item(Localizer.T("填写表单"), formsFill),
                Item(Localizer.T("组合文档"), assemble),
                Item(Localizer.T("高质量打印"), fullQualityPrint),
            });
        }

        public static string DescribePlan(PdfSecurityPlan plan)
        {
            // No plan gives an empty description, so callers can append the result without
            // checking.
            if (plan == null) return "";
            string open = string.IsNullOrEmpty(plan.UserPassword)
                ? Localizer.T("打开不需要口令")
                : Localizer.T("打开需要口令");
            return Localizer.T("安全设置：已保留源文件的加密与权限位") + "（" + open + "）：" + DescribePermissions(plan.PermitPrint,
                plan.PermitModifyDocument, plan.PermitExtractContent, plan.PermitAnnotations, plan.PermitFormsFill,
                plan.PermitAssembleDocument, plan.PermitFullQualityPrint);
        }

        public static string ReplacedSecurityWarning()
        {
            return Localizer.T("安全设置：源文件的加密与权限位已被「PDF 安全与签名」里的设置取代。");
        }

        public static string NotEncryptedWarning()
        {
            return Localizer.T("注意：源文件带有加密或权限限制，这份输出没有保留，不加密、权限全开。");
        }

        // The user's own encryption allows something the source denied: said before the export.
        public static string ExportPermissionWarning(PdfSecurityReader src, PdfSecurityOptions user)
        {
            // An empty string means there is nothing to warn about, including when the source
            // flags are unknown.
            if (src == null || !src.IsEncrypted || !src.PermissionsReadable || user == null) return "";
            List<string> wider = new List<string>();
            if (user.PermitPrint && !src.PermitPrint) wider.Add(Localizer.T("打印"));
            if (user.PermitModifyDocument && !src.PermitModifyDocument) wider.Add(Localizer.T("修改文档"));
            if (user.PermitExtractContent && !src.PermitExtractContent) wider.Add(Localizer.T("复制内容"));
            if (user.PermitAnnotations && !src.PermitAnnotations) wider.Add(Localizer.T("注释"));
            if (user.PermitFormsFill && !src.PermitFormsFill) wider.Add(Localizer.T("填写表单"));
            if (user.PermitAssembleDocument && !src.PermitAssembleDocument) wider.Add(Localizer.T("组合文档"));
            if (user.PermitFullQualityPrint && !src.PermitFullQualityPrint) wider.Add(Localizer.T("高质量打印"));
            // Dropping the source's open password also counts as a looser setting.
            if (src.NeedsPasswordToOpen && string.IsNullOrEmpty(user.UserPassword)) wider.Add(Localizer.T("打开口令"));
            if (wider.Count == 0) return "";
            return Localizer.Tf("你设置的加密比源文件宽松：{0}。源文件禁止的这些项在导出件里将被放开。", string.Join(Localizer.Semi, wider.ToArray()));
        }

        // The output is written with PDFsharp's default (128-bit) handler: an AES-256 source is
        // weakened, which is said rather than hidden.
        public static string Aes256DowngradeWarning(PdfSecurityReader src)
        {
            // Version comes only from the /V PDFsharp read, and 5 or above marks an AES-256
            // handler.
            if (src == null || !src.IsEncrypted || src.Version < 5) return "";
            return Localizer.T("注意：源文件使用 AES-256 加密，输出改用 128 位加密。");
        }

        // The accessibility bit has no setting of its own in the plan: a source that allowed screen
        // readers while denying copying loses that permission.
        public static string AccessibilityWarning(PdfSecurityReader src)
        {
            if (src == null || !src.IsEncrypted || !src.PermissionsReadable) return "";
            // Only the case where screen-reader extraction was allowed but copying was denied
            // loses anything, because the plan's copy flag carries over to both.
            if (src.PermitAccessibility && !src.PermitExtractContent)
                return Localizer.T("注意：源文件允许读屏软件提取文字，输出沿用「复制内容」的禁止，读屏提取也随之关闭。");
            return "";
        }
    }
}
