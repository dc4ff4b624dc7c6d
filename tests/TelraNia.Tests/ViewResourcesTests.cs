// The view's resources: the English table the window's texts go through, the title-bar icon and
// the notices the About dialog shows. Runs without WPF (no window is created).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace TelraNia.Tests
{
    public class ViewResourcesTests
    {
        private static readonly System.Reflection.Assembly App = typeof(Localizer).Assembly;

        private static string MainWindowXaml()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string p = Path.Combine(dir.FullName, "src", "TelraNia", "MainWindow.xaml");
                if (File.Exists(p)) return File.ReadAllText(p);
            }
            throw new FileNotFoundException("src/TelraNia/MainWindow.xaml");
        }

        [Fact]
        public void EveryChineseTextOfTheWindowAndTheCodeHasAnEnglishLineInTheEmbeddedTable()
        {
            Assert.True(Localizer.TryLoadTableText(out string text, out string error), error);
            var table = Localizer.Parse(text);
            var missing = Regex.Matches(MainWindowXaml(), "=\"([^\"]*[\u3400-\u9fff][^\"]*)\"")
                .Select(m => m.Groups[1].Value)
                .Where(zh => !table.ContainsKey(Localizer.Norm(zh)))
                .Distinct().ToList();
            Assert.Empty(missing);

            // The code's texts: every Chinese literal in the first argument of a T / Tf / En / Key call
            // (through Localizer, its aliases Loc and L, or bare under using static). Each branch of a ?:
            // is a key of its own; a $"" string has {} for its holes and pieces joined by + have {} for
            // what stands between them (a number stays as written), as Key matches them.
            const string Lit = "\"(?:[^\"\\\\]|\\\\.)*\"";
            var call = new Regex("(?:\\b(?:Localizer|Loc|L)\\.|(?<![\\w.]))(?:T|Tf|En|Key)\\(((?:" + Lit + "|\\((?<d>)|\\)(?<-d>)|(?(d)[^\"()]|[^\"(),]))*)");
            var keys = new HashSet<string>();
            foreach (string file in Directory.GetFiles(Src(), "*.cs", SearchOption.AllDirectories))
                foreach (Match c in call.Matches(File.ReadAllText(file)))
                {
                    string arg = Regex.Replace(c.Groups[1].Value, "\"\\s*\\+\\s*(?:(\\d+)|[^\"]+?)\\s*\\+\\s*\\$?\"", j => j.Groups[1].Success ? j.Groups[1].Value : "{}");
                    foreach (Match m in Regex.Matches(arg, "(\\$?)(" + Lit + ")"))
                    {
                        string zh = Regex.Unescape(m.Groups[2].Value.Substring(1, m.Groups[2].Length - 2));
                        if (m.Groups[1].Length > 0) zh = Regex.Replace(zh, "\\{[^{}]*\\}", "{}");
                        if (Regex.IsMatch(zh, "[\u3400-\u9fff]")) keys.Add(Localizer.Norm(zh));
                    }
                }
            Assert.Contains("版本更新", keys);
            Assert.Contains("PDF 删 {} 个", keys);
            Assert.Empty(keys.Where(zh => !table.ContainsKey(zh)).ToList());
        }

        // What never reaches the screen or is shown as written: log and diagnostic lines and the cache
        // notes of DocumentPackage.PrivateFieldVerdicts (checked on the statement the literal stands in),
        // regular-expression patterns, font family names, and the licence terms (LegalNotices.cs).
        private static readonly Regex LeftOutStatement = new Regex("\\b(?:Diag|TryWriteLogLine)\\(|\\bPrivateFieldVerdicts\\b");
        private static readonly Regex Pattern = new Regex("^\\^|\\(\\?|\\\\s");
        private static readonly Regex FontName = new Regex("^(?:微软雅黑|黑体|宋体|新宋体|楷体|仿宋|等线|幼圆)(?:#\\w+| \\([\\w ]+\\))?$");
        private static readonly Regex Han = new Regex("[\u3400-\u9fff]");
        private static readonly Regex Quote = new Regex("\\G\\$*@?\\$*(\"\"\"|\")");

        [Fact]
        public void EveryChineseLiteralOfTheCodeHasAnEnglishLineWholeOrAsAPieceOfATemplate()
        {
            Assert.True(Localizer.TryLoadTableText(out string text, out string error), error);
            var table = Localizer.Parse(text);
            // A shown text is looked up line by line: whole, or against a key with {} holes. A $"" hole
            // and a {0}-style format item are holes; a piece joined by + must stand between holes.
            string Canon(string s) => Regex.Replace(Regex.Replace(Localizer.Norm(s), "\\{\\d+(?:,[^{}]*)?(?::[^{}]*)?\\}", "{}"), "\\s*\\{\\}\\s*", "{}");
            var whole = new HashSet<string>(table.Keys.Select(Canon));
            var templates = whole.Where(k => k.Contains("{}")).Select(k => "{}" + k + "{}").ToList();
            var missing = new List<string>();
            foreach (string file in Directory.GetFiles(Src(), "*.cs", SearchOption.AllDirectories))
            {
                if (Path.GetFileName(file) == "LegalNotices.cs") continue;
                string src = File.ReadAllText(file);
                foreach (var lit in Literals(src, out string code))
                {
                    int start = Math.Max(code.LastIndexOf(';', lit.Key), 0);
                    if (!Han.IsMatch(lit.Value) || Pattern.IsMatch(lit.Value) || LeftOutStatement.IsMatch(code.Substring(start, lit.Key - start))) continue;
                    foreach (string line in lit.Value.Split('\n'))
                        if (Han.IsMatch(line) && !FontName.IsMatch(line.Trim()) && !whole.Contains(Canon(line))
                            && !templates.Any(t => t.Contains("{}" + Canon(line) + "{}")))
                            missing.Add(Path.GetFileName(file) + ": " + line);
                }
            }
            Assert.Empty(missing);
            // Every line keeps its key's placeholders, in the same order.
            string Holes(string s) => string.Join(" ", Regex.Matches(s, "\\{[^{}]*\\}").Select(h => h.Value));
            Assert.Empty(table.Where(kv => Holes(kv.Value) != Holes(kv.Key)).Select(kv => kv.Key).ToList());
        }

        /// <summary>The string literals of a C# file (position, text with {} for each $"" hole) and the
        /// file with comments and literal contents blanked, so that code can be read around them.</summary>
        private static List<KeyValuePair<int, string>> Literals(string s, out string code)
        {
            var lits = new List<KeyValuePair<int, string>>();
            char[] blank = s.ToCharArray();
            void Blank(int from, int to) { for (int k = from; k < to && k < s.Length; k++) if (blank[k] != '\n') blank[k] = ' '; }
            int i = 0, n = s.Length;
            while (i < n)
            {
                if (s[i] == '/' && i + 1 < n && (s[i + 1] == '/' || s[i + 1] == '*'))
                {
                    int j = s[i + 1] == '/' ? s.IndexOf('\n', i) : s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    j = j < 0 ? n : s[i + 1] == '/' ? j : j + 2;
                    Blank(i, j); i = j; continue;
                }
                if (s[i] == '\'')
                {
                    int j = i + 1;
                    while (j < n && s[j] != '\'') j += s[j] == '\\' ? 2 : 1;
                    Blank(i + 1, j); i = j + 1; continue;
                }
                Match m = i > 0 && (char.IsLetterOrDigit(s[i - 1]) || s[i - 1] == '_') ? Match.Empty : Quote.Match(s, i);
                if (!m.Success) { i++; continue; }
                bool interp = m.Value.Contains('$'), verbatim = m.Value.Contains('@');
                int p = i + m.Length;
                var sb = new StringBuilder();
                if (m.Groups[1].Length == 3) { int k = s.IndexOf("\"\"\"", p, StringComparison.Ordinal); sb.Append(s, p, k - p); p = k + 2; }
                else
                {
                    while (p < n)
                    {
                        char c = s[p];
                        if (interp && (c == '{' || c == '}') && p + 1 < n && s[p + 1] == c) { sb.Append(c); p += 2; }
                        else if (interp && c == '{') { sb.Append("{}"); for (int d = 0; p < n; p++) { if (s[p] == '"') { for (p++; p < n && s[p] != '"'; p++) if (s[p] == '\\') p++; } else if (s[p] == '{') d++; else if (s[p] == '}' && --d == 0) { p++; break; } } }
                        else if (verbatim && c == '"' && p + 1 < n && s[p + 1] == '"') { sb.Append('"'); p += 2; }
                        else if (c == '"') break;
                        else if (!verbatim && c == '\\') { sb.Append(s, p, 2); p += 2; }
                        else { sb.Append(c); p++; }
                    }
                    if (!verbatim) { string raw = sb.ToString(); sb.Clear().Append(Regex.Unescape(raw)); }
                }
                lits.Add(new KeyValuePair<int, string>(i, sb.ToString()));
                Blank(i + 1, p); i = p + 1;
            }
            code = new string(blank);
            return lits;
        }

        [Fact]
        public void ComboItemsReadBackToTheirChineseKeysInEnglish()
        {
            // The panels compare Localizer.Zh(item.Content) with the Chinese option names; Zh maps
            // the English text back, so no other line may give a combo item's English text.
            Assert.True(Localizer.TryLoadTableText(out string text, out string error), error);
            var table = Localizer.Parse(text);
            var items = Regex.Matches(MainWindowXaml(), "<ComboBoxItem[^>]*Content=\"([^\"]+)\"")
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            Assert.Contains("实线", items);
            foreach (string zh in items)
            {
                Assert.True(table.TryGetValue(zh, out string en), zh);
                Assert.Equal(new[] { zh }, table.Where(kv => kv.Value == en).Select(kv => kv.Key));
            }
        }

        private static string Src(params string[] parts)
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string p = Path.Combine(new[] { dir.FullName, "src" }.Concat(parts).ToArray());
                if (File.Exists(p) || Directory.Exists(p)) return p;
            }
            throw new FileNotFoundException(Path.Combine(parts));
        }

        [Fact]
        public void TheMarkupHoldsEveryNameKeyPartAndMenuTagTheCodeLooksUp()
        {
            // A lookup that misses fails only when the window runs (null control, XamlParseException,
            // a menu item that never enables), so the markup is checked against the code here.
            string window = MainWindowXaml();
            // In load order: the application resources (with the merged title-bar dictionary) come before the window.
            string markup = File.ReadAllText(Src("TelraNia", "Ui", "TitleBar.xaml")) + File.ReadAllText(Src("TelraNia", "App.xaml")) + window;
            string code = string.Join("\n", Directory.GetFiles(Src("TelraNia"), "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
            var names = Regex.Matches(window, "x:Name=\"(\\w+)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(names.Count, names.Distinct().Count());
            foreach (Match m in Regex.Matches(code, "FindName\\(\"(\\w+)\"\\)"))
                Assert.Contains(m.Groups[1].Value, names);
            // Resources: keyed in the markup, or the four menus the constructor files under their names.
            foreach (Match m in Regex.Matches(code, "FindResource\\(\"(\\w+)\"\\)"))
                Assert.True(markup.Contains("x:Key=\"" + m.Groups[1].Value + "\"") || new[] { "PageManageMenu", "SaveMenu", "OpenMenu", "ToolsMenu" }.Contains(m.Groups[1].Value), m.Groups[1].Value);
            foreach (Match m in Regex.Matches(markup, "StaticResource (\\w+)\\}"))
                Assert.True(markup.IndexOf("x:Key=\"" + m.Groups[1].Value + "\"", StringComparison.Ordinal) is int at && at >= 0 && at < m.Index, m.Groups[1].Value);
            foreach (string part in new[] { "PART_Minimize", "PART_Maximize", "PART_Close", "PART_MaxGlyph", "PART_RestoreGlyph", "TrailingHost" })
                Assert.Contains("x:Name=\"" + part + "\"", markup);
            foreach (Match m in Regex.Matches(code, "SyncMenuItems(?:ByTag|ToolTip)\\(menu, \"(\\w+)\""))
                Assert.Matches("<MenuItem[^>]*Tag=\"" + m.Groups[1].Value + "\"", window);
        }

        [Fact]
        public void NoticesLicencesAndIconAreEmbeddedUnderTheNamesTheCodeOpens()
        {
            string[] names = App.GetManifestResourceNames();
            Assert.Contains("THIRD-PARTY-NOTICES-zh.md", names);
            Assert.Contains("THIRD-PARTY-NOTICES.en.md", names);
            foreach (string package in new[] { "PDFsharp", "Markdig", "PDFium", "pdfium-binaries" })
                Assert.Contains(names, n => n.StartsWith("licenses/" + package, StringComparison.Ordinal));

            // pack://application:,,,/TelraNia.ico is read from the WPF resource table.
            using (Stream s = App.GetManifestResourceStream("TelraNia.g.resources"))
            using (var reader = new ResourceReader(s))
                Assert.Contains(reader.Cast<DictionaryEntry>(), e => (string)e.Key == "telrania.ico");
        }
    }
}
