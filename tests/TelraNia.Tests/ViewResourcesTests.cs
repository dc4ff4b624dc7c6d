// The view's resources: the English table the window's texts go through, the title-bar icon and
// the notices the About dialog shows. Runs without WPF (no window is created).
using System;
using System.Collections;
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
        public void EveryChineseTextOfTheWindowHasAnEnglishLineInTheEmbeddedTable()
        {
            Assert.True(Localizer.TryLoadTableText(out string text, out string error), error);
            var table = Localizer.Parse(text);
            var missing = Regex.Matches(MainWindowXaml(), "=\"([^\"]*[\u3400-\u9fff][^\"]*)\"")
                .Select(m => m.Groups[1].Value)
                .Where(zh => !table.ContainsKey(Localizer.Norm(zh)))
                .Distinct().ToList();
            Assert.Empty(missing);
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
