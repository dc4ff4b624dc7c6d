using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Rendering
{
    /// <summary>
    /// 从文件读 DXF：按 BOM / 版本 / $DWGCODEPAGE 解码成文本。
    /// AC1021（2007）起的 DXF 是 UTF-8；更早的按文件头写的代码页（缺省 936，与 DxfWriter 写出的一致）。
    /// </summary>
    internal static class DxfDocumentLoader
    {
        public static string ReadText(string path)
        {
            return Decode(File.ReadAllBytes(path));
        }

        internal static string Decode(byte[] raw)
        {
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
                return Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
            // The header variables sit near the top and are plain ASCII in every code page.
            string head = Encoding.ASCII.GetString(raw, 0, Math.Min(raw.Length, 16384));
            string version = HeaderValue(head, "$ACADVER");
            if (version != null && string.CompareOrdinal(version.ToUpperInvariant(), "AC1021") >= 0)
                return new UTF8Encoding(false).GetString(raw);
            try
            {
                return new UTF8Encoding(false, true).GetString(raw);
            }
            catch (DecoderFallbackException)
            {
                return EncodingOf(HeaderValue(head, "$DWGCODEPAGE")).GetString(raw);
            }
        }

        /// <summary>"ANSI_1252" → 1252 号代码页；认不出时按 936。</summary>
        private static Encoding EncodingOf(string codePage)
        {
            int cp;
            string digits = codePage == null ? "" : codePage.Substring(codePage.LastIndexOf('_') + 1);
            if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out cp))
            {
                try { return Encoding.GetEncoding(cp); }
                catch (ArgumentException) { }
                catch (NotSupportedException) { }
            }
            return Encoding.GetEncoding(936);
        }

        /// <summary>HEADER 里 "9 / 变量名" 之后那一对的值。</summary>
        private static string HeaderValue(string head, string name)
        {
            string[] lines = head.Split('\n');
            for (int i = 0; i + 3 < lines.Length; i++)
            {
                if (lines[i].Trim() == "9" && string.Equals(lines[i + 1].Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return lines[i + 3].Trim();
            }
            return null;
        }
    }
}
