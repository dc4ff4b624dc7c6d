/*
 * Picks the file to open from the startup arguments. Each argument is trimmed and unquoted, and
 * empty ones or ones starting with '-' or '/' are skipped. The first remaining argument that
 * resolves to a full path, is not an existing directory and passes MainWindow's support check is
 * returned. If none qualifies, an empty string is returned.
 */
using System;

namespace App.Redaction
{
    /// <summary>
    /// 启动参数打开文件：从命令行参数里取第一个受支持的文件路径。
    /// </summary>
    static class CommandLineFiles
    {
        /// <summary>依次检查参数：去引号、跳过空参与开关参数、跳过目录，返回第一个受支持文件的完整路径；没有则返回空串。</summary>
        public static string FirstSupportedPath(string[] args) {
            if (args == null) return "";
            foreach (string raw in args) {
                string t = Unquote(raw);
                if (t.Length == 0) continue; // 空参
                if (IsSwitch(t)) continue;   // 开关参数
                string full;
                // Relative arguments resolve against the current directory; an argument
                // GetFullPath rejects is skipped and the scan goes on.
                try { full = System.IO.Path.GetFullPath(t); }
                catch { continue; }          // 非法路径（通配、NUL 等）
                if (System.IO.Directory.Exists(full)) continue; // 目录
                if (TelraNia.MainWindow.IsSupportedFilePath(full)) return full;
            }
            return "";
        }

        /// <summary>去掉首尾空白及最多两层成对的引号。</summary>
        private static string Unquote(string arg) {
            string t = (arg ?? "").Trim();
            // Stripping stops after two layers, so "'a.pdf'" becomes a.pdf, while three nested
            // pairs leave one pair in place.
            for (int n = 0; n < 2 && t.Length >= 2; n++) {
                char c = t[0], e = t[t.Length - 1];
                if ((c == '"' && e == '"') || (c == '\'' && e == '\'')) t = t.Substring(1, t.Length - 2).Trim();
                else break;
            }
            return t;
        }

        /// <summary>以「-」或「/」开头的参数视为开关。</summary>
        private static bool IsSwitch(string arg) => arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("/", StringComparison.Ordinal);
    }
}
