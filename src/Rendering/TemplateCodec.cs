/*
 * Turns template data to and from a versioned JSON document, and helps merge imported values into
 * live settings. WriteTemplate takes a TemplateSource, drops setting keys that must not leave the
 * machine, and flattens per-group style tables into plain values. It then emits a root dictionary
 * with ordinally sorted keys through JsonCodec. ReadTemplate checks kind and format, then fills an
 * ImportResult; bad values are counted and noted rather than stopping the import, while structural
 * problems throw JsonCodec.FormatErr. Both directions share the label/code maps built once at type
 * initialisation, so a group written as a code reads back as its label.
 */
using TelraNia;
using App.Redaction;
using Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Rendering
{
    internal static class TemplateCodec
    {
        /// <summary>
        /// ReadTemplate compares the root "kind" text to this exactly, case-sensitive, before
        /// reading anything else.
        /// </summary>
        public const string KindToken = "TelraNia.Template";
        /// <summary>
        /// ReadTemplate rejects any format above this value and quotes it in the error message.
        /// </summary>
        public const int FormatVersion = 2;
        public const int MinFormatVersion = 2;
        public const string Extension = ".annotpl";
        public const string SemVer = "1.0.0";
        public const string KeyKind = "kind";
        public const string KeyFormat = "format";
        public const string KeyVersion = "version";
        public const string KeyApp = "app";
        public const string KeyAppVersion = "app_version";
        public const string KeyExportedAt = "export_time";
        public const string KeySettings = "settings";
        public const string KeyFonts = "fonts";
        public const string KeyStyles = "styles";
        public const string KeyUntouched = "untouched";
        public const string KeyStamps = "stamps";
        public const string KeySignatures = "signatures";
        public const string KeyWatermark = "watermark_image";
        public const string KeyReportLogo = "report_logo";
        public const string KeyTallyGroups = "tally_groups";
        public const string ColorTag = "color";
        public const string FontAnn = "annotation";
        public const string FontAnnWater = "annotation_water";
        public const string FontText = "text";
        public const string FontDim = "dimension";
        public const string FontStamp = "stamp";
        public const string FontTally = "tally";
        /// <summary>
        /// Only the Token half is checked in this class: it is the key written under "fonts", and
        /// on import any token not listed here is dropped with a note.
        /// </summary>
        public static readonly (string Token, string Setting)[] FontKeys = new (string, string)[]
{
            (FontAnn, "def_font_ann"),
            (FontAnnWater, "def_font_ann_water"),
            (FontText, "def_font_text"),
            (FontDim, "def_font_dim"),
            (FontStamp, "def_font_stamp"),
            (FontTally, "def_font_tally")
};
        /// <summary>
        /// Style entries with these names hold option values; their text is turned into an
        /// OptionCodec code on export and back into a built-in value on import.
        /// </summary>
        private static readonly HashSet<string> OptionKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "EndStyle", "StartStyle", "StrokeKind", "SymbolKey", "ShapeType", "TextShape", "EraseShape", "EraseStyle"
        };
        /// <summary>
        /// Both maps are built once when the class is initialised, from every StyleGroup value, and
        /// are never changed afterwards.
        /// </summary>
        private static readonly Dictionary<string, string> _groupToCode = BuildGroupToCode();
        private static readonly Dictionary<string, string> _codeToGroup = BuildCodeToGroup();
        /// <summary>
        /// Width and Height are written as JSON numbers and read back with AsInt, defaulting to 0;
        /// an entry with empty Data is never written and never read back.
        /// </summary>
        internal sealed class ImageEntry
        {
            public int Width;
            public int Height;
            public string Name = "";
            public string Data = "";
        }
        /// <summary>
        /// Only these four types survive FlattenTable; an int or float value, for example, is
        /// reported as skipped even though ToPlainValue could convert it.
        /// </summary>
        internal static bool IsPlainValue(object value)
        {
            return value is string || value is bool || value is double || value is Color;
        }
        /// <summary>
        /// Maps one plain value to its JSON form; a Color becomes a one-key object holding its hex
        /// text, and TryReadValue reverses that shape.
        /// </summary>
        internal static object ToPlainValue(object value)
        {
            if (value is Color color)
            {
                return new Dictionary<string, object> { [ColorTag] = DocumentPackage.ColorToHex(color) };
            }
            if (value is string text)
            {
                return text;
            }
            if (value is bool flag)
            {
                return flag;
            }
            // Any other value goes through an invariant-culture double conversion, so an int 3
            // would be written as 3.0.
            return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Checks one raw JSON value from a style table and returns false with a short reason
        /// instead of throwing; ReadStyleTable passes that reason to NoteSkipped.
        /// </summary>
        internal static bool TryReadValue(object raw, out object value, out string reason)
        {
            value = null;
            reason = null;
            if (raw == null)
            {
                reason = "null";
                return false;
            }
            // An object is accepted only in the {"color": hex} shape that ToPlainValue writes; any
            // other object fails with reason "object", and a non-hex string fails with "bad
            // color".
            if (raw is Dictionary<string, object> table)
            {
                if (!table.ContainsKey(ColorTag) || !(table[ColorTag] is string hex))
                {
                    reason = "object";
                    return false;
                }
                if (!DocumentPackage.TryParseHexColor(hex, out var color))
                {
                    reason = "bad color " + hex;
                    return false;
                }
                value = color;
                return true;
            }
            if (raw is string || raw is bool)
            {
                value = raw;
                return true;
            }
            // Numbers outside ±1e6 are refused, as are NaN and infinity; for example 2e6 fails
            // with reason "magnitude 2000000".
            if (raw is double number)
            {
                if (double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 1e6)
                {
                    reason = "magnitude " + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return false;
                }
                value = raw;
                return true;
            }
            reason = "type " + raw.GetType().Name;
            return false;
        }
        /// <summary>
        /// Used only on export: a string under an option name is stored as its code, and every
        /// other value passes through ToPlainValue.
        /// </summary>
        private static object ExportValue(string key, object value)
        {
            if (value is string text && OptionKeys.Contains(key))
            {
                return OptionCodec.ToCode(text);
            }
            return ToPlainValue(value);
        }
        // 档位取值的中文（写导出表用）/ 反查（读时认中文也认原值）
        private static Dictionary<string, string> BuildGroupToCode()
        {
            // Ordinal keys mean labels must match exactly; if two options share a label, the later
            // enum value's code wins.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (StyleGroup option in Enum.GetValues(typeof(StyleGroup)))
            {
                string label = OptionCodec.GetLabel(option);
                string code = OptionCodec.GetCode(option);
                if (!string.IsNullOrEmpty(label))
                {
                    map[label] = code;
                }
            }
            return map;
        }
        /// <summary>
        /// Inverse of BuildGroupToCode, keyed by code; options with an empty code are left out, so
        /// such codes resolve to themselves in CodeToGroup.
        /// </summary>
        private static Dictionary<string, string> BuildCodeToGroup()
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (StyleGroup option in Enum.GetValues(typeof(StyleGroup)))
            {
                string label = OptionCodec.GetLabel(option);
                string code = OptionCodec.GetCode(option);
                if (!string.IsNullOrEmpty(code))
                {
                    map[code] = label;
                }
            }
            return map;
        }
        // 样式分组的写出表用的标识符（不翻译）/ 写显示时的中文
        public static string GroupToCode(string group)
        {
            // Empty or null input gives "", and an unknown label passes through unchanged, so a
            // group with no code is written under its own name.
            if (string.IsNullOrEmpty(group))
            {
                return "";
            }
            string code;
            if (!_groupToCode.TryGetValue(group, out code))
            {
                return group;
            }
            return code;
        }
        /// <summary>
        /// Unknown codes come back unchanged, which lets a plain label in an imported file still
        /// match a known group.
        /// </summary>
        public static string CodeToGroup(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return "";
            }
            string group;
            if (!_codeToGroup.TryGetValue(code, out group))
            {
                return code;
            }
            return group;
        }
        /// <summary>
        /// Lists every non-empty code known to the code-to-label map.
        /// </summary>
        public static IEnumerable<string> GroupCodes { get { return _codeToGroup.Keys; } }
        /// <summary>
        /// Builds a file name for an image: a .png source keeps its own name, and anything else
        /// gets a generated name from StampImages or SignatureImages, keyed by time and index.
        /// </summary>
        public static string ImageFileName(string sourceName, bool isStamp, int index, DateTime time, bool normalize)
        {
            string fileName = sourceName ?? "";
            // Both separators are checked, so "C:\a\logo.PNG" and "a/logo.PNG" both reduce to
            // "logo.PNG".
            int slash = Math.Max(fileName.LastIndexOf('\\'), fileName.LastIndexOf('/'));
            if (slash >= 0)
            {
                fileName = fileName.Substring(slash + 1);
            }
            string stem = fileName;
            int dot = fileName.LastIndexOf('.');
            if (dot >= 0)
            {
                stem = fileName.Substring(0, dot);
            }
            // The stem must be non-empty: a bare ".png" has stem "", so it falls through to a
            // generated name, as does "photo.jpg".
            if (stem.Length > 0 && fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                return normalize ? (TemplateStorage.MakeSafeFileStem(stem) + ".png") : fileName;
            }
            // Only isStamp chooses between the two generators; normalize has no effect on this
            // path.
            return isStamp ? StampImages.NameFor(time, index) : SignatureImages.NameFor(time, index);
        }
        /// <summary>
        /// Copies the listed keys from source to target and returns how many keys that already
        /// existed in target changed value; keys that are newly added do not count.
        /// </summary>
        internal static int ApplyAndCountChanges(Dictionary<string, string> source, Dictionary<string, string> target,
            IEnumerable<string> keys)
        {
            if (source == null || target == null || keys == null)
            {
                return 0;
            }

            int changed = 0;
            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                // before is captured before the write, so the comparison below sees the old value
                // even when the key is overwritten or removed.
                bool hadBefore = target.TryGetValue(key, out string before);
                // A missing or empty source value removes the key rather than storing "", so an
                // empty import clears the target entry.
                if (!(source.TryGetValue(key, out string incoming) && !string.IsNullOrEmpty(incoming)))
                {
                    target.Remove(key);
                }
                else
                {
                    target[key] = incoming;
                }

                // Example: target {a:"1", c:"z"}, source {a:"2", b:"x"}, keys [a,b,c] gives 2,
                // from a changing and c being removed; b is new and is not counted.
                if (hadBefore)
                {
                    string after = null; target.TryGetValue(key, out after);
                    if (!string.Equals(before, after, StringComparison.Ordinal))
                    {
                        changed++;
                    }
                }
            }
            return changed;
        }
        /// <summary>
        /// Blanks every listed setting whose value the predicate refuses, and returns the number
        /// blanked along with their keys.
        /// </summary>
        internal static int RemoveRejectedValues(Dictionary<string, string> settings, IEnumerable<string> keys,
            Func<string, bool> accept, out List<string> removed)
        {
            removed = new List<string>();
            if (settings == null || keys == null || accept == null)
            {
                return 0;
            }

            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key) || !settings.TryGetValue(key, out string value) || string.IsNullOrEmpty(value))
                {
                    continue;
                }

                bool accepted = false;
                // A predicate that throws counts as a refusal, so one faulty check blanks the
                // value instead of aborting the loop.
                try { accepted = accept(value); } catch { accepted = false; }
                if (!accepted)
                {
                    // The key is kept with an empty value rather than removed; a repeated key is
                    // therefore skipped the second time by the empty check above, and is listed
                    // only once.
                    settings[key] = "";
                    removed.Add(key);
                }
            }
            return removed.Count;
        }
        /// <summary>
        /// True when any key matches a WatermarkSpec setting key, ignoring case; only the presence
        /// of the key matters, not whether its value is empty.
        /// </summary>
        internal static bool HasWatermarkImage(IDictionary<string, string> settings)
        {
            return settings != null && settings.Keys.Any(key => !string.IsNullOrEmpty(key)
                && WatermarkSpec.SettingKeys.Any(watermarkKey => string.Equals(watermarkKey, key, StringComparison.OrdinalIgnoreCase)));
        }
        /// <summary>
        /// Blanks "wm_image" only when the imported settings carry watermark keys, keepImage is
        /// false, and a non-empty image is set; returns true only when it actually blanked it.
        /// </summary>
        internal static bool ClearWatermarkSetting(IDictionary<string, string> imported,
            Dictionary<string, string> settings, bool keepImage)
        {
            if (settings == null || keepImage || !HasWatermarkImage(imported))
            {
                return false;
            }

            // The lookup follows the comparer of the settings dictionary that was passed in, so
            // its case rules decide whether "wm_image" is found.
            if (!settings.TryGetValue("wm_image", out string image) || string.IsNullOrEmpty(image))
            {
                return false;
            }

            settings["wm_image"] = "";
            return true;
        }
        /// <summary>
        /// Input to WriteTemplate. Settings ignore key case; Defaults maps a group label to its
        /// style name→value table; Untouched lists group labels.
        /// </summary>
        internal sealed class TemplateSource
        {
            public Dictionary<string, string> Settings
                = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Fonts
                = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, Dictionary<string, object>> Defaults
                = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            public List<string> Untouched = new List<string>();
            public List<ImageEntry> Stamps = new List<ImageEntry>();
            public List<ImageEntry> Signatures = new List<ImageEntry>();
            public ImageEntry WatermarkImage;
            public ImageEntry ReportLogo;
            public List<GroupEntry> TallyGroups = new List<GroupEntry>();
            public string AppVersion = "";
            public string ExportedAt = "";
        }
        /// <summary>
        /// Matches a key against a list ignoring case, which fits the case-insensitive Settings
        /// dictionary of TemplateSource.
        /// </summary>
        private static bool IsListed(IEnumerable<string> keys, string key)
        {
            return keys.Any(listed => string.Equals(listed, key, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Returns the JSON text; skipped receives "path : reason" entries for style values and
        /// images that could not be written. A null source is written as an empty template.
        /// </summary>
        internal static string WriteTemplate(TemplateSource source, out List<string> skipped)
        {
            skipped = new List<string>();
            if (source == null)
            {
                source = new TemplateSource();
            }
            Dictionary<string, object> settings = new Dictionary<string, object>();
            // Iterating in ordinal key order makes repeated exports of the same settings produce
            // identical text.
            foreach (KeyValuePair<string, string> setting in (source.Settings ?? new Dictionary<string, string>()).OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (IsListed(AppSettings.FontSettingKeys, setting.Key))
                {
                    continue;
                }
                if (string.Equals(setting.Key, KeyTallyGroups, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (string.Equals(setting.Key, "license_code", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (IsListed(AppSettings.NetworkGatedSettingKeys, setting.Key))
                {
                    continue;
                }
                if (IsListed(AppSettings.WindowGeometrySettingKeys, setting.Key))
                {
                    continue;
                }
                if (IsListed(AppSettings.ReaderAppearanceSettingKeys, setting.Key))
                {
                    continue;
                }
                if (IsListed(AppSettings.SelectionSettingKeys, setting.Key))
                {
                    continue;
                }
                if (IsListed(AppSettings.MdPageSetupSettingKeys, setting.Key))
                {
                    continue;
                }
                if (IsListed(AppSettings.OcrExtensionSettingKeys, setting.Key))
                {
                    continue;
                }
                if (IsListed(AppSettings.PrintSettingKeys, setting.Key))
                {
                    continue;
                }
                if (string.Equals(setting.Key, "wm_image", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(setting.Key, "rpt_logo_path", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // 凭据不带出：模板是会被拿去分享的文件
                if (AppSettings.IsSecuritySettingKey(setting.Key))
                {
                    continue;
                }
                // A null value is written as "" so every settings entry is a JSON string, which is
                // the only form ReadTemplate accepts for settings.
                settings[setting.Key] = setting.Value ?? "";
            }
            Dictionary<string, object> fonts = new Dictionary<string, object>();
            // Fonts are written only for the listed tokens and only when non-empty; any other key
            // in source.Fonts is dropped without a skipped entry.
            foreach (var (token, setting) in FontKeys)
            {
                if (source.Fonts != null && source.Fonts.TryGetValue(token, out var font) && !string.IsNullOrEmpty(font))
                {
                    fonts[token] = font;
                }
            }
            Dictionary<string, object> styles = new Dictionary<string, object>();
            // Empty or null groups are skipped, and a group whose table flattens to nothing is
            // also left out of "styles".
            foreach (KeyValuePair<string, Dictionary<string, object>> group in (source.Defaults ?? new Dictionary<string, Dictionary<string, object>>()).OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (group.Value == null || group.Value.Count == 0)
                {
                    continue;
                }
                // Passing the group name makes skipped entries read as "group.key : reason".
                Dictionary<string, object> table = FlattenTable(group.Value, skipped, group.Key);
                if (table.Count > 0)
                {
                    styles[GroupToCode(group.Key)] = table;
                }
            }
            List<object> untouched = new List<object>();
            // Duplicate labels are removed first, and the rest are sorted by the code that is
            // written, so the array order follows the written text.
            foreach (string group in (source.Untouched ?? new List<string>()).Distinct(StringComparer.Ordinal).OrderBy(GroupToCode, StringComparer.Ordinal))
            {
                untouched.Add(GroupToCode(group));
            }
            // The tally groups come from source.TallyGroups rather than from the settings entry of
            // the same name that the loop above excluded.
            List<object> tallyGroups = GroupEntry.ToSerializable(source.TallyGroups);
            Dictionary<string, object> root = new Dictionary<string, object>
            {
                [KeyKind] = KindToken,
                [KeyFormat] = 2d,
                [KeyVersion] = SemVer,
                [KeyApp] = "TelraNia",
                [KeyAppVersion] = source.AppVersion ?? "",
                [KeyExportedAt] = source.ExportedAt ?? "",
                [KeySettings] = settings,
                [KeyFonts] = fonts,
                [KeyStyles] = styles
            };
            // Optional sections are added only when non-empty, and ReadList and ReadImage treat a
            // missing key as empty.
            if (tallyGroups.Count > 0)
            {
                root[KeyTallyGroups] = tallyGroups;
            }
            if (untouched.Count > 0)
            {
                root[KeyUntouched] = untouched;
            }
            List<object> stamps = WriteImageList(source.Stamps, skipped, KeyStamps);
            if (stamps != null)
            {
                root[KeyStamps] = stamps;
            }
            List<object> signatures = WriteImageList(source.Signatures, skipped, KeySignatures);
            if (signatures != null)
            {
                root[KeySignatures] = signatures;
            }
            Dictionary<string, object> watermark = WriteImage(source.WatermarkImage, skipped, KeyWatermark);
            if (watermark != null)
            {
                root[KeyWatermark] = watermark;
            }
            Dictionary<string, object> reportLogo = WriteImage(source.ReportLogo, skipped, KeyReportLogo);
            if (reportLogo != null)
            {
                root[KeyReportLogo] = reportLogo;
            }
            // The dictionary tree holds only strings, booleans, doubles, lists and nested
            // dictionaries, the shapes the read path expects back.
            return JsonCodec.SerializeFormatted(root, true);
        }
        /// <summary>
        /// Returns a new snake_case-keyed table of plain values; rejected entries go to skipped,
        /// which may be null.
        /// </summary>
        internal static Dictionary<string, object> FlattenTable(Dictionary<string, object> table,
            List<string> skipped, string group = null)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            if (table == null)
            {
                return result;
            }

            string prefix = string.IsNullOrEmpty(group) ? "" : (group + ".");
            // Sorting gives stable output; if two keys share one snake_case form, the later one in
            // ordinal order overwrites the earlier.
            foreach (KeyValuePair<string, object> entry in table.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (!IsPlainValue(entry.Value))
                {
                    skipped?.Add(prefix + entry.Key + " : " + (entry.Value == null ? "null" : entry.Value.GetType().Name));
                    continue;
                }

                // NaN and infinity pass IsPlainValue but cannot be stored as JSON numbers, so they
                // are filtered out here.
                if (entry.Value is double number && (double.IsNaN(number) || double.IsInfinity(number)))
                {
                    skipped?.Add(prefix + entry.Key + " : NaN/Infinity");
                    continue;
                }

                // The original key, not the snake_case one, decides whether ExportValue treats the
                // value as an option.
                result[OptionCodec.ToSnakeCase(entry.Key)] = ExportValue(entry.Key, entry.Value);
            }
            return result;
        }
        /// <summary>
        /// Converts one imported style table to name→value form, keeping only names the app knows
        /// and values that pass TryReadValue; a null result suppresses all notes.
        /// </summary>
        internal static Dictionary<string, object> ReadStyleTable(Dictionary<string, object> table, ImportResult result)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
            if (table == null)
            {
                return values;
            }

            foreach (KeyValuePair<string, object> entry in table)
            {
                // ResolveName maps the file key back to a DefKeyNames entry, and the IndexOf check
                // keeps only names actually in that list.
                string name = OptionCodec.ResolveName(OptionCodec.DefKeyNames, entry.Key);
                if (name == null || Array.IndexOf(OptionCodec.DefKeyNames, name) < 0)
                {
                    result?.Notes.Add(Localizer.Tf("跳过本软件没有的样式项：{0}", entry.Key));
                    continue;
                }
                
                object value;
                string reason;
                if (!TryReadValue(entry.Value, out value, out reason))
                {
                    if (result != null)
                    {
                        NoteSkipped(result, name, reason);
                    }
                    continue;
                }

                // Option entries must be text. An empty string is kept as is, an unknown non-empty
                // option is noted but not counted in SkippedValues, and a built-in code becomes
                // its built-in value.
                if (OptionKeys.Contains(name))
                {
                    if (!(value is string option))
                    {
                        if (result != null) NoteSkipped(result, name, "not text");
                        continue;
                    }
                    if (option.Length > 0 && !OptionCodec.IsKnownOption(option)) { if (result != null) result.Notes.Add(Localizer.Tf("跳过本软件没有的档位值：{0}={1}", name, option)); continue; }
                    if (OptionCodec.IsBuiltInCode(option)) value = OptionCodec.ToBuiltIn(option);
                }
                values[name] = value;
            }
            return values;
        }
        /// <summary>
        /// Returns null when nothing is written, so the caller omits the key; null entries and
        /// entries with empty Data are dropped without a skipped entry.
        /// </summary>
        private static List<object> WriteImageList(List<ImageEntry> images, List<string> skipped, string key)
        {
            if (images == null || images.Count == 0)
            {
                return null;
            }

            List<object> list = new List<object>();
            foreach (ImageEntry image in images)
            {
                if (image == null || string.IsNullOrEmpty(image.Data))
                {
                    continue;
                }

                list.Add(new Dictionary<string, object>
                {
                    ["name"] = image.Name ?? "",
                    ["width"] = (double)image.Width,
                    ["height"] = (double)image.Height,
                    ["data"] = image.Data
                });
            }
            // A list whose entries were all dropped is treated like an empty one.
            if (list.Count == 0)
            {
                return null;
            }
            return list;
        }
        /// <summary>
        /// A null image is simply absent, but an image with empty Data is recorded in skipped as
        /// "key : empty".
        /// </summary>
        private static Dictionary<string, object> WriteImage(ImageEntry image, List<string> skipped, string key)
        {
            if (image == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(image.Data))
            {
                skipped?.Add(key + " : empty");
                return null;
            }
            return new Dictionary<string, object>
            {
                ["name"] = image.Name ?? "",
                ["width"] = (double)image.Width,
                ["height"] = (double)image.Height,
                ["data"] = image.Data
            };
        }
        /// <summary>
        /// Output of ReadTemplate, with the same keys and case rules as TemplateSource plus
        /// counters and readable notes for everything left out.
        /// </summary>
        internal sealed class ImportResult
        {
            public Dictionary<string, string> Settings
                = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Fonts
                = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, Dictionary<string, object>> Defaults
                = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            public List<string> Untouched = new List<string>();
            public List<ImageEntry> Stamps = new List<ImageEntry>();
            public List<ImageEntry> Signatures = new List<ImageEntry>();
            public ImageEntry WatermarkImage;
            public ImageEntry ReportLogo;
            /// <summary>未读成合法值的个数</summary>
            public int SkippedValues;
            /// <summary>
            /// Counts settings dropped for being "license_code" or a key the app does not know;
            /// these get no note.
            /// </summary>
            public int RejectedSettings;
            public List<string> Notes = new List<string>();
            public string AppVersion = "";
            public string ExportedAt = "";
            public List<GroupEntry> TallyGroups = new List<GroupEntry>();
        }
        /// <summary>
        /// knownGroups lists the style group labels this app accepts; style and untouched entries
        /// for any other group are dropped with a note, or silently in the untouched case.
        /// </summary>
        internal static ImportResult ReadTemplate(string json, IEnumerable<string> knownGroups)
        {
            // A null knownGroups gives an empty set, which drops every style group and every
            // untouched entry.
            HashSet<string> groups = new HashSet<string>(knownGroups ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            ImportResult result = new ImportResult();
            Dictionary<string, object> root = JsonCodec.AsObject(JsonCodec.Parse(json), "模板的根");
            string kind = JsonCodec.AsText(JsonCodec.GetValue(root, KeyKind), KeyKind, "");
            // A missing kind reads as "", so it gets its own message rather than a comparison with
            // an empty value.
            if (kind != KindToken)
            {
                throw new JsonCodec.FormatErr(string.IsNullOrEmpty(kind)
                    ? Localizer.T("这不是 TelraNia 的模板（这一份没有写 kind）。")
                    : Localizer.Tf("这不是 TelraNia 的模板（kind 是「{0}」）。", kind));
            }
            // A missing format defaults to 1.0 and is therefore rejected as older; for example
            // format 3 is rejected as newer, since only 2 is accepted.
            double format = JsonCodec.AsNumber(JsonCodec.GetValue(root, KeyFormat), KeyFormat, 1.0);
            if (format < 2) throw new JsonCodec.FormatErr(
                Localizer.Tf("这一份模板是更早的 TelraNia 写的（格式 {0}，本软件从格式 {1} 起才认）。早期版本的键名与档位取值口径不同，强行读只会套用一半设置；请在旧版里用当前版本重新导出。",
                    format.ToString("0", System.Globalization.CultureInfo.InvariantCulture), FormatVersion));
            if (format > FormatVersion) throw new JsonCodec.FormatErr(
                Localizer.Tf("这一份模板由更新的 TelraNia 写出（格式 {0}，本软件只认到 {1}），请升级后再导入。",
                    format.ToString("0", System.Globalization.CultureInfo.InvariantCulture), FormatVersion));
            result.AppVersion = JsonCodec.AsText(JsonCodec.GetValue(root, KeyAppVersion), KeyAppVersion, "");
            // When app_version is empty the "app" text is used instead, which WriteTemplate always
            // writes as "TelraNia".
            if (string.IsNullOrEmpty(result.AppVersion))
            {
                result.AppVersion = JsonCodec.AsText(JsonCodec.GetValue(root, KeyApp), KeyApp, "");
            }
            result.ExportedAt = JsonCodec.AsText(JsonCodec.GetValue(root, KeyExportedAt), KeyExportedAt, "");
            // ReadTable throws if "settings" exists but is not an object, so that case aborts the
            // whole import.
            foreach (KeyValuePair<string, object> setting in ReadTable(root, KeySettings))
            {
                if (string.Equals(setting.Key, "license_code", StringComparison.OrdinalIgnoreCase))
                {
                    result.RejectedSettings++;
                    continue;
                }
                if (!AppSettings.IsKnownSettingKey(setting.Key))
                {
                    result.RejectedSettings++;
                    continue;
                }
                // Only string values are stored, which matches WriteTemplate writing every setting
                // as text.
                if (!(setting.Value is string text))
                {
                    NoteSkipped(result, "settings." + setting.Key, "not text");
                    continue;
                }
                result.Settings[setting.Key] = text;
            }
            foreach (KeyValuePair<string, object> font in ReadTable(root, KeyFonts))
            {
                // The type check comes before the token check, so a non-text value under an
                // unknown token counts as skipped rather than as unknown.
                if (!(font.Value is string fontText))
                {
                    NoteSkipped(result, "fonts." + font.Key, "not text");
                    continue;
                }
                if (Array.FindIndex(FontKeys, f => f.Token == font.Key) < 0)
                {
                    result.Notes.Add(Localizer.Tf("跳过本软件没有的字体项：{0}", font.Key));
                    continue;
                }
                result.Fonts[font.Key] = fontText;
            }
            foreach (KeyValuePair<string, object> style in ReadTable(root, KeyStyles))
            {
                // The file key is a code; it is turned back into a label before being checked
                // against knownGroups, and the note shows that label.
                string group = CodeToGroup(style.Key);
                if (!groups.Contains(group))
                {
                    result.Notes.Add(Localizer.Tf("跳过本软件没有的默认样式分组：{0}", group));
                    continue;
                }
                // A group whose value is not an object is counted as skipped; a later duplicate
                // key would replace an earlier Defaults entry.
                if (!(style.Value is Dictionary<string, object> table))
                {
                    NoteSkipped(result, "styles." + style.Key, "not a table");
                    continue;
                }
                result.Defaults[group] = ReadStyleTable(table, result);
            }
            // Non-string items, empty codes, unknown groups and repeats are all skipped without a
            // note.
            foreach (object item in ReadList(root, KeyUntouched))
            {
                if (item is string code && !string.IsNullOrEmpty(code))
                {
                    string group = CodeToGroup(code);
                    if (groups.Contains(group) && !result.Untouched.Contains(group))
                    {
                        result.Untouched.Add(group);
                    }
                }
            }
            // 包里的图
            ReadImageList(root, KeyStamps, result.Stamps, result);
            // Images are read after settings and styles, so a failure thrown here discards the
            // whole result, not just the images.
            ReadImageList(root, KeySignatures, result.Signatures, result);
            result.WatermarkImage = ReadImage(root, KeyWatermark, result);
            result.ReportLogo = ReadImage(root, KeyReportLogo, result);
            // Each tally entry is read on its own; text errors are caught here so one bad entry is
            // noted and the rest still load.
            foreach (object item in ReadList(root, KeyTallyGroups))
            {
                if (!(item is Dictionary<string, object> entry))
                {
                    NoteSkipped(result, KeyTallyGroups, "not an object");
                    continue;
                }
                string name, code;
                try
                {
                    name = JsonCodec.AsText(JsonCodec.GetValue(entry, "name"), "tally_groups.name", "");
                    code = JsonCodec.AsText(JsonCodec.GetValue(entry, "code"), "tally_groups.code", "");
                }
                catch
                {
                    NoteSkipped(result, KeyTallyGroups, "not text");
                    continue;
                }
                // CreateEntry returns null for an entry it refuses, which is noted as "empty
                // name".
                GroupEntry tallyGroup = GroupEntry.CreateEntry(name, code);
                if (tallyGroup == null)
                {
                    NoteSkipped(result, KeyTallyGroups, "empty name");
                    continue;
                }
                // The first entry with a given name wins, ignoring case, and later duplicates are
                // dropped without a note.
                if (!result.TallyGroups.Any(g => string.Equals(g.Name, tallyGroup.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    result.TallyGroups.Add(tallyGroup);
                }
            }
            return result;
        }
        /// <summary>
        /// Appends each usable image object from the array under key; non-object items and items
        /// with empty data are noted and skipped.
        /// </summary>
        private static void ReadImageList(Dictionary<string, object> root, string key, List<ImageEntry> images, ImportResult result)
        {
            foreach (object item in ReadList(root, key))
            {
                if (!(item is Dictionary<string, object> entry))
                {
                    NoteSkipped(result, key, "not an object");
                    continue;
                }
                // Only the data field is checked before adding; name, width and height fall back
                // to "", 0 and 0.
                string data = JsonCodec.AsText(JsonCodec.GetValue(entry, "data"), key + ".data", "");
                if (string.IsNullOrEmpty(data))
                {
                    NoteSkipped(result, key + ".data", "empty");
                    continue;
                }
                images.Add(new ImageEntry
                {
                    Name = JsonCodec.AsText(JsonCodec.GetValue(entry, "name"), key + ".name", ""),
                    Width = JsonCodec.AsInt(JsonCodec.GetValue(entry, "width"), key + ".width", 0),
                    Height = JsonCodec.AsInt(JsonCodec.GetValue(entry, "height"), key + ".height", 0),
                    Data = data
                });
            }
        }
        /// <summary>
        /// A missing key returns null with no note; a present entry with empty data is noted and
        /// also returns null.
        /// </summary>
        private static ImageEntry ReadImage(Dictionary<string, object> root, string key, ImportResult result)
        {
            // Absence is tested first, so AsObject is only called on a value that is really
            // present.
            if (!JsonCodec.HasKey(root, key))
            {
                return null;
            }

            Dictionary<string, object> entry = JsonCodec.AsObject(JsonCodec.GetValue(root, key), key);
            string data = JsonCodec.AsText(JsonCodec.GetValue(entry, "data"), key + ".data", "");
            if (string.IsNullOrEmpty(data))
            {
                NoteSkipped(result, key + ".data", "empty");
                return null;
            }
            return new ImageEntry
            {
                Name = JsonCodec.AsText(JsonCodec.GetValue(entry, "name"), key + ".name", ""),
                Width = JsonCodec.AsInt(JsonCodec.GetValue(entry, "width"), key + ".width", 0),
                Height = JsonCodec.AsInt(JsonCodec.GetValue(entry, "height"), key + ".height", 0),
                Data = data
            };
        }
        /// <summary>
        /// Every skipped-value note passes through here, keeping SkippedValues equal to the number
        /// of such notes.
        /// </summary>
        private static void NoteSkipped(ImportResult result, string path, string reason)
        {
            result.SkippedValues++;
            result.Notes.Add(TelraNia.Localizer.Tf("跳过读不出的值：{0}（{1}）", path, reason));
        }
        /// <summary>
        /// An absent section reads as an empty table so callers can loop over it without a null
        /// check.
        /// </summary>
        private static Dictionary<string, object> ReadTable(Dictionary<string, object> root, string key)
        {
            if (JsonCodec.GetValue(root, key) is Dictionary<string, object> table)
            {
                return table;
            }
            // A section that is present but is not an object is a structural error and throws
            // instead of being noted.
            if (JsonCodec.HasKey(root, key))
            {
                throw new JsonCodec.FormatErr(Localizer.Tf("模板里的 {0} 不是一张表。", key));
            }
            return new Dictionary<string, object>();
        }
        /// <summary>
        /// An absent list reads as empty; a present value goes through AsArray, which handles the
        /// wrong-type case.
        /// </summary>
        private static List<object> ReadList(Dictionary<string, object> root, string key)
        {
            if (!JsonCodec.HasKey(root, key))
            {
                return new List<object>();
            }
            return JsonCodec.AsArray(JsonCodec.GetValue(root, key), key);
        }
    }
}
