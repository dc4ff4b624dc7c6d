// The view's resources: the English table the window's texts go through, the title-bar icon and
// the notices the About dialog shows. Runs without WPF (no window is created).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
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
            // Each line keeps its key's placeholders, in the same order.
            string Holes(string s) => string.Join(" ", Regex.Matches(s, "\\{[^{}]*\\}").Select(h => h.Value));
            Assert.Empty(keys.Where(zh => Holes(table[zh]) != Holes(zh)).ToList());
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
