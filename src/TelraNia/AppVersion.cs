/*
 * Holds the product version string and parses version text loosely into four-part System.Version
 * values, so IsNewer can compare a remote version with the running one.
 */
using System;
using System.Globalization;

namespace TelraNia
{
    /// <summary>
    /// 版本号的唯一真源。别的模块要用就引用这里，禁止再抄一份。
    /// </summary>
    public static class AppVersion
    {
        /// <summary>「版本号」。</summary>
        public const string Text = "1.0.4";

        /// <summary>显示用文本："v" + 版本号。</summary>
        public static string Display { get { return "v" + Text; } }

        /// <summary>已解析的当前版本。拿不到就退化到 0.0.0.0。</summary>
        public static Version Current { get { return Parse(Text); } }

        /// <summary>
        /// Four explicit components, like every value TryParse builds, so comparisons never meet
        /// the -1 of an unset build or revision.
        /// </summary>
        public static readonly Version Zero = new Version(0, 0, 0, 0);
        public static Version Parse(string text)
        {
            Version v;
            if (!TryParse(text, out v)) return Zero;
            return v;
        }

        /// <summary>
        /// 缺省分量按 0 补齐；不足两段（「1」「1.2」）也放行，
        /// 可带前导 v/V，连字 / 加号后缀只取前面的主数部分；
        /// 只有出现负数 / 非数字 / 超过四段时返回 false。
        /// </summary>
        public static bool TryParse(string text, out Version value)
        {
            value = Zero;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim();
            if (s.Length > 1 && (s[0] == 'v' || s[0] == 'V') && char.IsDigit(s[1])) s = s.Substring(1);
            int cut = s.IndexOfAny(new[] { '-', '+' });
            if (cut >= 0) s = s.Substring(0, cut);
            string[] parts = s.Split('.');
            if (parts.Length > 4) return false;
            int[] p = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                int n;
                if (!int.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 0) return false;
                p[i] = n;
            }
            value = new Version(p[0], p[1], p[2], p[3]);
            return true;
        }

        /// <summary>
        /// 远端版本是否比当前版本新；解析不了就算不新。
        /// </summary>
        public static bool IsNewer(string remote)
        {
            Version r;
            return TryParse(remote, out r) && r > Current;
        }
    }
}
