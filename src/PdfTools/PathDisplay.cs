/*
 * Shortens absolute paths for display when hiding is on. ShortenPath keeps at most the last
 * directory and the final name, found by LastSegment and ParentName, and drops a level equal to
 * the current Windows user name. MaskUserPaths finds drive-letter and UNC paths inside free text
 * with a regular expression and runs each through ShortenPath.
 */
using System;
using System.Text.RegularExpressions;
using TelraNia;

namespace PdfTools
{
    /// <summary>
    /// 展示用路径文本：把绝对路径收短，避免在界面上露出完整目录。
    /// hide=false 时原样返回。
    /// </summary>
    internal static class PathDisplay
    {
        /// <summary>
        /// 路径收成「…/末级目录/文件名」。拿不到目录名（根路径）时退成「…/文件名」；连文件名都拿不到就给「…」。
        /// 名称与当前用户名相同时不显示该级。输入会先去掉首尾空白。
        /// </summary>
        public static string ShortenPath(string path, bool hide)
        {
            string p = (path ?? "").Trim();
            // When hiding is off the trimmed text is returned, not the raw input.
            if (!hide || p.Length == 0) return p;

            string file = LastSegment(p);
            if (file.Length == 0) return "…";
            if (IsUserName(file)) return "…";                 // 最后一级就是用户名：整条不显示
            string parent = ParentName(p);
            if (parent.Length == 0 || IsUserName(parent)) return "…/" + file;
            // e.g. "D:\Data\Docs\a.pdf" gives "…/Docs/a.pdf".
            return "…/" + parent + "/" + file;
        }

        /// <summary>
        /// 把文本里出现的 Windows 绝对路径（盘符路径与 UNC 路径）逐个收短。
        /// 每个路径末尾的空白（含换行）原样保留。
        /// </summary>
        public static string MaskUserPaths(string text, bool hide)
        {
            if (!hide || string.IsNullOrEmpty(text)) return text ?? "";
            // 每个路径到下一个盘符路径或 UNC 开头为止，同一行里的几个路径各自收短。
            return Regex.Replace(text, @"\\\\(?:(?![A-Za-z]:[\\/]|\s\\\\)[^'""\r\n，。；：、）】])*|[A-Za-z]:[\\/](?:(?![A-Za-z]:[\\/]|\s\\\\)[^'""\r\n，。；：、）】])*",
                delegate(Match m)
                {
                    // Trailing whitespace is split off and put back, so line breaks after a path
                    // survive the shortening.
                    string core = m.Value.TrimEnd();
                    string trail = m.Value.Substring(core.Length);
                    return ShortenPath(core, true) + trail;
                });
        }

        // 最后一级名称（文件名或末级目录名）；没有分隔符时返回整个串。
        private static string LastSegment(string path)
        {
            string trimmed = path.TrimEnd('\\', '/');
            int last = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return last < 0 ? trimmed : trimmed.Substring(last + 1);
        }

        // 父目录名；根路径（C:\ 之类）收不到，返回空串。
        private static string ParentName(string path)
        {
            string trimmed = path.TrimEnd('\\', '/');
            int last = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            // No separator, or one only at index 0 as in "/a.pdf", yields no parent.
            if (last <= 0) return "";
            string parent = trimmed.Substring(0, last);
            return LastSegment(parent);
        }

        // 名称与当前 Windows 用户名相同（忽略大小写）。
        private static bool IsUserName(string name)
        {
            string who = "";
            try { who = Environment.UserName ?? ""; } catch { }
            // An empty or unreadable user name never matches.
            return who.Length > 0 && string.Equals(name, who, StringComparison.OrdinalIgnoreCase);
        }
    }
}
