using System.Text;

namespace TelraNia
{
    /// <summary>
    /// OCR 结果的整理：统一换行、去掉行首行尾空白和空行、合并连续空白、去掉中文字符之间被引擎插入的空格；
    /// 以及判定「只有噪点」（没有一个字母、数字或汉字）。
    /// </summary>
    public static class OcrTextCleaner
    {
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' ').Replace('\u3000', ' ').Split('\n');
            StringBuilder all = new StringBuilder();
            foreach (string raw in lines)
            {
                string line = CleanLine(raw);
                if (line.Length == 0) continue;
                if (all.Length > 0) all.Append('\n');
                all.Append(line);
            }
            return all.ToString();
        }

        static string CleanLine(string raw)
        {
            StringBuilder sb = new StringBuilder();
            string t = raw.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsControl(c) && c != '\t') continue;
                if (char.IsWhiteSpace(c))
                {
                    // Runs of blanks become one space; a blank between two CJK characters is dropped.
                    int j = i;
                    while (j + 1 < t.Length && char.IsWhiteSpace(t[j + 1])) j++;
                    char before = sb.Length > 0 ? sb[sb.Length - 1] : ' ';
                    char after = j + 1 < t.Length ? t[j + 1] : ' ';
                    if (!(IsCjk(before) && IsCjk(after))) sb.Append(' ');
                    i = j;
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        static bool IsCjk(char c)
        {
            return (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFFEF);
        }

        /// <summary>空文本，或者没有一个字母、数字、汉字（只有标点、符号、空白）。</summary>
        public static bool IsNoiseOnly(string text)
        {
            if (string.IsNullOrEmpty(text)) return true;
            foreach (char c in text)
                if (char.IsLetterOrDigit(c)) return false;
            return true;
        }
    }
}
