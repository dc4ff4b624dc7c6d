/*
 * Builds the font picker list from the installed system families. Entries scans them once under a
 * lock and caches each family's names and whether it can set Chinese. GetItems splits that cache
 * into a Chinese-capable block followed by the rest, each block led by a header item and sorted by
 * its visible label. Labels are chosen on every call, so a change of interface language changes
 * the labels without a rescan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Media;

namespace TelraNia
{
    /// <summary>
    /// The font list of the font combos: the installed families, Chinese-capable ones first, each
    /// group under a header row. Labels follow the interface language (the Chinese name of a
    /// family in the Chinese interface).
    /// </summary>
    public static class FontCatalog
    {
        /// <summary>
        /// One cached family: the source string that serves as the family key, the Chinese and
        /// English display names (each falling back to the source), and whether it can set Chinese
        /// text.
        /// </summary>
        private sealed class Entry
        {
            public string Source;
            public string ZhName;
            public string EnName;
            public bool Cjk;
        }

        /// <summary>
        /// Guards the one-time fill of _entries, so concurrent first calls don't scan the fonts
        /// twice.
        /// </summary>
        private static readonly object Gate = new object();
        private static List<Entry> _entries;

        public static IReadOnlyList<FontChoice> GetItems()
        {
            bool en = Localizer.IsEnglish;
            var items = new List<FontChoice>();
            var all = Entries();
            // true comes first, so the Chinese-capable group precedes the other fonts.
            foreach (bool cjk in new[] { true, false })
            {
                // Sorting uses the shown label, ignoring case in the current culture, so the order
                // can differ between interface languages.
                var group = all.Where(e => e.Cjk == cjk)
                               .Select(e => new FontChoice { Family = e.Source, Label = en ? e.EnName : e.ZhName })
                               .OrderBy(f => f.Label, StringComparer.CurrentCultureIgnoreCase)
                               .ToList();
                // An empty group gets no header row.
                if (group.Count == 0) continue;
                items.Add(new FontChoice { IsHeader = true, Label = Localizer.T(cjk ? "中文字体" : "西文字体") });
                items.AddRange(group);
            }
            return items;
        }

        /// <summary>The installed families, read once.</summary>
        private static List<Entry> Entries()
        {
            lock (Gate)
            {
                if (_entries != null) return _entries;
                var list = new List<Entry>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FontFamily ff in Fonts.SystemFontFamilies)
                {
                    string source = ff.Source;
                    // Sources are de-duplicated ignoring case; the first family with a given
                    // source wins, and a family with an empty source is dropped.
                    if (string.IsNullOrEmpty(source) || !seen.Add(source)) continue;
                    // The Chinese name is looked up under zh-cn, then zh-tw, then zh-hk.
                    string zh = NameIn(ff, "zh-cn") ?? NameIn(ff, "zh-tw") ?? NameIn(ff, "zh-hk");
                    list.Add(new Entry
                    {
                        Source = source,
                        ZhName = zh ?? source,
                        EnName = NameIn(ff, "en-us") ?? source,
                        // A family with a Chinese name, or one that has 中 and 文, can set Chinese text.
                        Cjk = zh != null || Covers(ff, '中') && Covers(ff, '文'),
                    });
                }
                _entries = list;
                return list;
            }
        }

        private static string NameIn(FontFamily ff, string tag)
        {
            string v;
            // A missing or blank name counts as absent and returns null, so the callers fall back
            // to another tag or to the source.
            return ff.FamilyNames.TryGetValue(XmlLanguage.GetLanguage(tag), out v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        }

        private static bool Covers(FontFamily ff, char c)
        {
            // Any exception while reading typefaces is swallowed, and the character is treated as
            // not covered.
            try
            {
                foreach (Typeface tf in ff.GetTypefaces())
                {
                    GlyphTypeface gt;
                    if (tf.TryGetGlyphTypeface(out gt) && gt.CharacterToGlyphMap.ContainsKey(c)) return true;
                }
            }
            catch { }
            return false;
        }
    }
}
