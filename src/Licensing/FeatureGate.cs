using System;
using System.Collections.Generic;
using System.Text;
using TelraNia;

namespace Licensing
{
    /// <summary>
    /// Pro feature gate. The activation code is kept in the <c>license_code</c> setting; a code is
    /// issued per name and e-mail and carries the feature bits, signed by the maker. Verifying that
    /// signature needs the maker's public key, which is not part of this project, so no code
    /// verifies here: <see cref="Current"/> stays null, <see cref="FeatureBits"/> stays 0 and every
    /// check below refuses. Callers show their own "needs Pro" message on a refusal.
    /// Bits: 1 Markdown, 2 large erase / rule redaction, 4 batch, 8 template library,
    /// 16 DXF write-back, 32 watermark, 64 quantities, 128 report cover, 256 bake,
    /// 512 text export, 1024 colour overlay.
    /// </summary>
    public static class FeatureGate
    {
        /// <summary>What a verified activation code grants.</summary>
        public sealed class Entitlement
        {
            internal Entitlement(string name, string email, string dateDisplay, string code, int bits)
            {
                Name = name ?? "";
                Email = email ?? "";
                DateDisplay = dateDisplay ?? "";
                Code = code ?? "";
                Bits = bits;
            }

            public string Name { get; }
            public string Email { get; }
            public string DateDisplay { get; }
            /// <summary>The normalized code as stored.</summary>
            public string Code { get; }
            public int Bits { get; }

            /// <summary>True when every bit of <paramref name="bit"/> is granted (0 is never granted).</summary>
            public bool Has(int bit) { return bit != 0 && (Bits & bit) == bit; }
        }

        /// <summary>Read back by AboutDialog to tell this case from a plain write failure.</summary>
        private const string ReplacedOnDisk = "盘上的激活已换成另一串激活码，本次没有清除";

        private static readonly object Gate = new object();
        private static bool _loaded;
        private static Entitlement _current;

        /// <summary>
        /// The activation in force for this session (null when not activated). The stored code is
        /// read and verified once, then follows TryActivate and Clear.
        /// </summary>
        public static Entitlement Current
        {
            get
            {
                lock (Gate)
                {
                    if (!_loaded)
                    {
                        string unused;
                        _current = Verify(StoredCode(), out unused);
                        _loaded = true;
                    }
                    return _current;
                }
            }
        }

        public static int FeatureBits
        {
            get { var lic = Current; return lic == null ? 0 : lic.Bits; }
        }

        /// <summary>The name in the activation code (default stamp signature), or null.</summary>
        public static string SignerName
        {
            get { var lic = Current; return lic == null || lic.Name.Length == 0 ? null : lic.Name; }
        }

        // ----- plain checks: enable menus, pick the free or Pro path -----

        public static bool Has(int bit) { var lic = Current; return lic != null && lic.Has(bit); }
        public static bool B(int bit) { return Has(bit); }
        public static bool Is(int bit) { return Has(bit); }
        public static bool IsEnabled(int bit) { return Has(bit); }
        public static bool HasFeature(int bit) { return Has(bit); }
        public static bool CheckSilent(int bit) { return Has(bit); }

        // ----- second checks, made right before the paid action: the stored code is verified again,
        // so a code removed or swapped on disk since start-up no longer counts -----

        public static bool IsLicensed(int bit) { return Recheck(bit); }
        public static bool a(int bit) { return Recheck(bit); }
        public static bool EnsurePaid(int bit) { return Recheck(bit); }
        public static bool Authorize(int bit) { return Recheck(bit); }
        public static bool AssertAcquisitionForExport(int bit) { return Recheck(bit); }

        private static bool Recheck(int bit)
        {
            var lic = Current;
            if (lic == null || !lic.Has(bit)) return false;
            string unused;
            var again = Verify(StoredCode(), out unused);
            return again != null && again.Code == lic.Code && again.Has(bit);
        }

        /// <summary>
        /// Verifies <paramref name="code"/> and, when it verifies, stores it. Returns null when the
        /// code is not valid (reason says why). A non-null result with a non-null reason means the
        /// code is in force for this session but could not be written to the settings file.
        /// </summary>
        public static Entitlement TryActivate(string code, out string reason)
        {
            string norm = NormalizeCode(code);
            if (norm.Length == 0) { reason = "请输入激活码"; return null; }
            var lic = Verify(norm, out reason);
            if (lic == null) return null;
            string err;
            bool stored = AppSettings.Mutate(s => s[AppSettings.KeyLicenseCode] = norm, out err);
            lock (Gate) { _current = lic; _loaded = true; }
            reason = stored ? null : (err ?? "设置文件写不进去");
            return lic;
        }

        /// <summary>
        /// Removes the stored activation. Refuses (with the fixed failure text) when the code on disk
        /// is no longer the one in force, so a code entered elsewhere is not cleared by mistake.
        /// </summary>
        public static bool Clear(out string failure)
        {
            var lic = Current;
            bool replaced = false;
            string err;
            bool ok = AppSettings.Mutate(s =>
            {
                string onDisk = NormalizeCode(AppSettings.Get(s, AppSettings.KeyLicenseCode, ""));
                if (lic != null && onDisk.Length > 0 && onDisk != lic.Code) { replaced = true; return; }
                s.Remove(AppSettings.KeyLicenseCode);
            }, out err);
            if (replaced)
            {
                // The session follows the disk: the other code is verified afresh.
                lock (Gate) { _loaded = false; }
                failure = ReplacedOnDisk;
                return false;
            }
            lock (Gate) { _current = null; _loaded = true; }
            failure = ok ? null : (err ?? "设置文件写不进去");
            return ok;
        }

        /// <summary>Shows only the last 6 characters of a code.</summary>
        public static string MaskCode(string code)
        {
            string c = NormalizeCode(code);
            if (c.Length <= 6) return new string('•', c.Length);
            return new string('•', Math.Min(c.Length - 6, 12)) + c.Substring(c.Length - 6);
        }

        /// <summary>Drops white space and line breaks picked up when the code was pasted.</summary>
        public static string NormalizeCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            var sb = new StringBuilder(code.Length);
            foreach (char ch in code)
                if (!char.IsWhiteSpace(ch) && ch != '\u200B' && ch != '\uFEFF') sb.Append(ch);
            return sb.ToString();
        }

        private static string StoredCode()
        {
            try { return NormalizeCode(AppSettings.Get(AppSettings.Load(), AppSettings.KeyLicenseCode, "")); }
            catch { return ""; }
        }

        /// <summary>
        /// Checks the maker's signature over the code. The maker's public key is not part of this
        /// project, so no signature can be checked and no code verifies.
        /// </summary>
        private static Entitlement Verify(string code, out string reason)
        {
            if (string.IsNullOrEmpty(code)) { reason = "请输入激活码"; return null; }
            reason = "这不是一个有效的激活码";
            return null;
        }
    }
}
