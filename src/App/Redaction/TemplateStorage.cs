/*
 * Keeps a template library as a JSON index plus one file per template, and moves templates in and
 * out through zip packs. The index side parses with LoadLibraryIndex, writes with SerializeIndex,
 * and lines the index up with a directory listing through ReconcileWithFiles. CreateTemplate
 * builds a new record from MakeUniqueName and MakeUniqueFileName, which rely on
 * CollapseWhitespace, MakeSafeFileStem and the reserved-name checks. The pack side writes entries
 * and then a manifest through WritePackArchive and BuildPackManifest. On import,
 * IsTemplatePackFile filters members, the size checks and ReadPackMemberText bound what gets read,
 * and TryReadPackManifest validates the manifest. Everything is static and shares only the
 * constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Licensing;

namespace App.Redaction
{
    /// <summary>
    /// Stateless helpers: every method works on the values passed in, and only WritePackArchive and
    /// ReadPackMemberText touch streams.
    /// </summary>
    internal static class TemplateStorage
    {
        public const string IndexFileName = "index.json";

        public const string SubdirName = "templates";

        /// <summary>
        /// Written into the index's kind field; on load it must match exactly, case included,
        /// because it is compared with !=.
        /// </summary>
        public const string KindToken = "TelraNia.TemplateLibrary";

        /// <summary>
        /// Written into both the index and the pack manifest. Readers reject any larger number but
        /// accept this one or a smaller one, and a missing format counts as this version.
        /// </summary>
        public const int FormatVersion = 1;

        public const string PackKindToken = "TelraNia.TemplatePack";

        public const string PackExtension = ".zip";

        public const string ManifestFileName = "manifest.json";

        /// <summary>
        /// 64 MiB, or 67,108,864 bytes: the ceiling on one pack member's size, checked against a
        /// given size and again while reading bytes.
        /// </summary>
        public const long PackMemberMaxBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Marks a file as a template entry; IsEntryFile compares it without regard to case.
        /// </summary>
        public const string EntryExtension = ".annotpl";

        /// <summary>
        /// Cap on display names; the numbered-suffix path in MakeUniqueName keeps suffixed names
        /// within it as well.
        /// </summary>
        public const int MaxNameLength = 60;

        /// <summary>
        /// Cap on a file stem before the entry extension is added.
        /// </summary>
        public const int MaxFileStemLength = 80;

        /// <summary>
        /// Keys used by the pack manifest code; the index code writes and reads the same words as
        /// literals.
        /// </summary>
        public const string KeyKind = "kind";

        public const string KeyFormat = "format";

        public const string KeyEntries = "entries";

        public const string KeyName = "name";

        public const string KeyFile = "file";

        public const string KeyCreated = "created";

        public const string KeyNote = "note";

        public const string KeyPackName = "pack_name";

        public const string KeyItems = "items";

        public const int PackMaxEntries = 200;

        /// <summary>
        /// Passing false means no byte order mark is written, so entries and manifest begin
        /// directly with their text. Because it does not throw on bad bytes, ReadPackMemberText
        /// gets replacement characters instead of an exception.
        /// </summary>
        internal static readonly System.Text.UTF8Encoding PackUtf8 =
            new UTF8Encoding(false);

        /// <summary>
        /// A null or empty base yields the relative path templates, which later file calls resolve
        /// against the current directory.
        /// </summary>
        public static string GetLibraryDirectory(string baseDirectory)
        {
            if (string.IsNullOrEmpty(baseDirectory))
            {
                return SubdirName;
            }

            return Path.Combine(baseDirectory, SubdirName);
        }

        /// <summary>
        /// Always returns a list, possibly empty. Failures parsing the root or the entries array
        /// are caught and put in error, not thrown. Blank input counts as an empty library and sets
        /// no error.
        /// </summary>
        public static List<DocumentRecord> LoadLibraryIndex(string json, out string error)
        {
            error = null;
            var entries = new List<DocumentRecord>();
            if (string.IsNullOrWhiteSpace(json))
            {
                return entries;
            }

            Dictionary<string, object> root;
            try
            {
                root = JsonCodec.AsObject(JsonCodec.Parse(json), "模板库索引的根");
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return entries;
            }

            // A missing kind and a wrong kind get different messages; either one stops loading
            // with no entries.
            var kind = JsonCodec.AsText(JsonCodec.GetValue(root, "kind"), "kind", "");
            if (kind != KindToken)
            {
                error = string.IsNullOrEmpty(kind)
                    ? TelraNia.Localizer.T("索引文件里没有写 kind。")
                    : TelraNia.Localizer.Tf("索引文件的 kind 是「{0}」。", kind);
                return entries;
            }

            // A missing format defaults to the current version, so an index without that field
            // still loads. Format 2 is rejected, while 1 or 0 passes.
            var format = JsonCodec.AsNumber(JsonCodec.GetValue(root, "format"), "format", (double)FormatVersion);
            if (format > FormatVersion)
            {
                error = TelraNia.Localizer.Tf("索引文件比本软件新（格式 {0}，本软件只认到 {1}）。",
                    format.ToString("0", CultureInfo.InvariantCulture),
                    FormatVersion.ToString(CultureInfo.InvariantCulture));
                return entries;
            }

            // An absent entries key is an empty library, not an error.
            var entriesValue = JsonCodec.GetValue(root, "entries");
            if (entriesValue == null)
            {
                return entries;
            }

            List<object> items;
            try
            {
                items = JsonCodec.AsArray(entriesValue, "entries");
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return entries;
            }

            // Case-insensitive, so the first of A.annotpl and a.ANNOTPL wins and later duplicates
            // are skipped without a word.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                // Items that are not JSON objects are skipped rather than failing the whole index.
                if (!(item is Dictionary<string, object> map))
                {
                    continue;
                }

                // GetFileName keeps only the last path component, so sub/x.annotpl or ../x.annotpl
                // is stored as the bare name x.annotpl.
                var file = Path.GetFileName(JsonCodec.AsText(JsonCodec.GetValue(map, "file"), "file", ""));
                if (!IsEntryFile(file) || !seen.Add(file))
                {
                    continue;
                }

                // Id is not set here; only the four stored fields come from the index.
                entries.Add(new DocumentRecord
                {
                    Name = JsonCodec.AsText(JsonCodec.GetValue(map, "name"), "name", ""),
                    File = file,
                    Created = JsonCodec.AsText(JsonCodec.GetValue(map, "created"), "created", ""),
                    Note = JsonCodec.AsText(JsonCodec.GetValue(map, "note"), "note", ""),
                });
            }

            return entries;
        }

        /// <summary>
        /// Drops null records and records whose File lacks the entry extension. Orders by File
        /// using ordinal comparison so the output does not depend on input order. Null name,
        /// created or note are written as empty strings. Duplicates are not removed here.
        /// </summary>
        public static string SerializeIndex(IEnumerable<DocumentRecord> entries)
        {
            var items = new List<object>();
            foreach (var entry in (entries ?? Enumerable.Empty<DocumentRecord>())
                                      .Where(e => e != null && IsEntryFile(e.File))
                                      .OrderBy(e => e.File, StringComparer.Ordinal))
            {
                items.Add(new Dictionary<string, object>
                {
                    ["name"] = entry.Name ?? "",
                    ["file"] = entry.File,
                    ["created"] = entry.Created ?? "",
                    ["note"] = entry.Note ?? "",
                });
            }

            // The format is stored as a double, the type AsNumber reads back.
            return JsonCodec.SerializeFormatted(new Dictionary<string, object>
            {
                ["kind"] = KindToken,
                ["format"] = (double)FormatVersion,
                ["entries"] = items,
            }, true);
        }

        /// <summary>
        /// Collapses whitespace, substitutes a default name if nothing is left, cuts to 60
        /// characters, then checks existing names without regard to case. With Report and Report
        /// (2) taken, it returns Report (3). For a 60-character base the suffix (2) is four
        /// characters long, so the stem is cut to 56 and the candidate is again 60 characters.
        /// </summary>
        public static string MakeUniqueName(string name, IEnumerable<string> existingNames)
        {
            var baseName = CollapseWhitespace(name);
            if (baseName.Length == 0)
            {
                baseName = TelraNia.Localizer.T("未命名模板");
            }

            if (baseName.Length > MaxNameLength)
            {
                baseName = baseName.Substring(0, MaxNameLength);
            }

            var taken = new HashSet<string>(
                (existingNames ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)),
                StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(baseName))
            {
                return baseName;
            }

            // Tries suffixes 2 through 9999 in order and returns the first one not taken.
            for (var counter = 2; counter < 10000; counter++)
            {
                var suffix = " (" + counter.ToString(CultureInfo.InvariantCulture) + ")";
                var maxStem = Math.Max(1, MaxNameLength - suffix.Length);
                var candidate = (baseName.Length > maxStem ? baseName.Substring(0, maxStem) : baseName) + suffix;
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }

            // Reached only when all 9998 numbered candidates are taken; it appends the local time
            // as HHmmss and does not check the result against taken.
            return baseName + " (" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Turns each run of whitespace, the ideographic space U+3000 included, into one space.
        /// Leading runs vanish because pendingSpace is set only once the builder holds a character.
        /// Trailing runs vanish because a space is added only before a following non-space
        /// character. For example, two spaces, a, tab, U+3000, b gives a b.
        /// </summary>
        public static string CollapseWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            var builder = new StringBuilder(text.Length);
            var pendingSpace = false;
            foreach (var ch in text)
            {
                if (char.IsWhiteSpace(ch) || ch == '\u3000')
                {
                    pendingSpace = builder.Length > 0;
                    continue;
                }

                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }

                builder.Append(ch);
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Turns a display name into a file stem. Characters the platform rejects in file names
        /// become underscores, so on Windows a/b: c. becomes a_b_ c. Leading and trailing dots and
        /// spaces are trimmed, and a result that becomes empty falls back to template.
        /// </summary>
        public static string MakeSafeFileStem(string name)
        {
            var collapsed = CollapseWhitespace(name);
            if (collapsed.Length == 0)
            {
                return "template";
            }

            var invalid = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(collapsed.Length);
            foreach (var ch in collapsed)
            {
                builder.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            }

            var stem = builder.ToString().Trim().Trim('.', ' ');
            if (stem.Length == 0)
            {
                return "template";
            }

            if (stem.Length > MaxFileStemLength)
            {
                // Trimmed again because the cut can leave a trailing space.
                stem = stem.Substring(0, MaxFileStemLength).Trim();
            }

            // Windows 设备名  CON/PRN/AUX/NUL、COM1－9、LPT1－9  不能作文件名——拼出来一定读不回去。
            if (IsReservedFileName(stem))
            {
                // An underscore moves the name off the device name, so CON becomes _CON and
                // nul.txt becomes _nul.txt.
                stem = "_" + stem;
            }

            return stem;
        }

        /// <summary>
        /// Checks both the whole name and the part before the first dot, so aux.report is reserved.
        /// A name like .con is not, because dot must be past index 0.
        /// </summary>
        public static bool IsReservedFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if (IsReservedDeviceName(name))
            {
                return true;
            }

            var dot = name.IndexOf('.');
            return dot > 0 && IsReservedDeviceName(name.Substring(0, dot));
        }

        /// <summary>
        /// Trims the name and compares it in upper case, so con and Con match. Any single digit
        /// after COM or LPT matches, COM0 and LPT0 included.
        /// </summary>
        private static bool IsReservedDeviceName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            var upper = name.Trim().ToUpperInvariant();
            if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL")
            {
                return true;
            }

            if (upper.Length == 4 && (upper.StartsWith("COM", StringComparison.Ordinal)
                                   || upper.StartsWith("LPT", StringComparison.Ordinal)))
            {
                if (upper[3] >= '0' && upper[3] <= '9')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds taken from existing File values without regard to case, then adds numbered
        /// suffixes while the name collides. If Report.annotpl exists, the result is Report
        /// (2).annotpl. The stem is cut to 80 minus the suffix length so the stem stays within
        /// MaxFileStemLength.
        /// </summary>
        public static string MakeUniqueFileName(string name, IEnumerable<DocumentRecord> entries)
        {
            var taken = new HashSet<string>(
                (entries ?? Enumerable.Empty<DocumentRecord>()).Where(t => t != null && !string.IsNullOrEmpty(t.File)).Select(t => t.File),
                StringComparer.OrdinalIgnoreCase);
            var stem = MakeSafeFileStem(name);
            var fileName = stem + EntryExtension;
            for (var counter = 2; taken.Contains(fileName) && counter < 10000; counter++)
            {
                var suffix = " (" + counter.ToString(CultureInfo.InvariantCulture) + ")";
                var maxStem = Math.Max(1, MaxFileStemLength - suffix.Length);
                fileName = (stem.Length > maxStem ? stem.Substring(0, maxStem) : stem) + suffix + EntryExtension;
            }

            return fileName;
        }

        /// <summary>
        /// Name and file are made unique separately, so they can differ. If name A is free but
        /// A.annotpl exists, the record gets A and A (2).annotpl. The invariant 24-hour timestamp
        /// makes ordinal string order match time order, which SortEntries depends on.
        /// </summary>
        public static DocumentRecord CreateTemplate(string name, DateTime created, IEnumerable<DocumentRecord> entries)
        {
            var names = (entries ?? Enumerable.Empty<DocumentRecord>())
                      .Where(t => t != null && !string.IsNullOrEmpty(t.Name))
                      .Select(t => t.Name)
                      .ToList();
            var uniqueName = MakeUniqueName(name, names);
            var file = MakeUniqueFileName(uniqueName,
                (entries ?? Enumerable.Empty<DocumentRecord>()).Where(t => t != null && !string.IsNullOrEmpty(t.File)));
            return new DocumentRecord
            {
                Name = uniqueName,
                File = file,
                Created = created.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Note = "",
            };
        }

        /// <summary>
        /// Checks only the extension, without regard to case, so paths with directories also pass.
        /// </summary>
        public static bool IsEntryFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            return string.Equals(Path.GetExtension(fileName), EntryExtension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Newest first, by ordinal comparison of the Created text in yyyy-MM-dd HH:mm:ss form.
        /// Empty or null Created sorts last. Ties are ordered by name without regard to case.
        /// </summary>
        public static List<DocumentRecord> SortEntries(IEnumerable<DocumentRecord> entries)
        {
            return (entries ?? Enumerable.Empty<DocumentRecord>())
                   .Where(t => t != null)
                   .OrderByDescending(t => t.Created ?? "", StringComparer.Ordinal)
                   .ThenBy(t => t.Name ?? "", StringComparer.OrdinalIgnoreCase)
                   .ToList();
        }

        /// <summary>
        /// Returns the first record whose Id matches without regard to case, or null when the id is
        /// empty or nothing matches.
        /// </summary>
        public static DocumentRecord FindById(IEnumerable<DocumentRecord> entries, string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            foreach (var entry in entries ?? Enumerable.Empty<DocumentRecord>())
            {
                if (entry != null && string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps index records whose bare file name is on disk, keeping the first of any duplicates
        /// and counting the rest in dropped. Disk files missing from the index are added with empty
        /// Created, so after sorting they come after dated records. For index a, b, a and disk a,
        /// c, the result keeps a, adds c, and reports dropped 2 and added 1.
        /// </summary>
        public static List<DocumentRecord> ReconcileWithFiles(IEnumerable<DocumentRecord> entries, IEnumerable<string> files,
            out int dropped, out int added)
        {
            dropped = 0;
            added = 0;
            // Disk paths may be full paths; only names with the entry extension are kept, cut down
            // to bare file names.
            var onDisk = new HashSet<string>(
                (files ?? Enumerable.Empty<string>()).Where(IsEntryFile).Select(Path.GetFileName),
                StringComparer.OrdinalIgnoreCase);
            var result = new List<DocumentRecord>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries ?? Enumerable.Empty<DocumentRecord>())
            {
                if (entry == null)
                {
                    continue;
                }

                var fileName = Path.GetFileName(entry.File ?? "");
                if (!IsEntryFile(fileName) || !onDisk.Contains(fileName))
                {
                    dropped++;
                    continue;
                }

                if (!seen.Add(fileName))
                {
                    dropped++;
                    continue;
                }

                if (string.IsNullOrEmpty(entry.Name))
                {
                    // The caller's record is changed in place and reused in the result, not
                    // copied.
                    entry.Name = Path.GetFileNameWithoutExtension(fileName);
                }

                result.Add(entry);
            }

            // Walked in name order so records added in the same run get a fixed order before the
            // final sort.
            foreach (var fileName in onDisk.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
            {
                if (!seen.Add(fileName))
                {
                    continue;
                }

                result.Add(new DocumentRecord
                {
                    Name = Path.GetFileNameWithoutExtension(fileName),
                    File = fileName,
                    Created = "",
                    Note = "",
                });
                added++;
            }

            return SortEntries(result);
        }

        /// <summary>
        /// Like SerializeIndex, but adds the pack name and a pack-level timestamp and leaves out
        /// per-item created. File is cut down to a bare name to match the names WritePackArchive
        /// gives archive entries.
        /// </summary>
        public static string BuildPackManifest(string packName, DateTime created, IEnumerable<DocumentRecord> entries)
        {
            var items = new List<object>();
            foreach (var entry in (entries ?? Enumerable.Empty<DocumentRecord>())
                                      .Where(e => e != null && IsEntryFile(e.File))
                                      .OrderBy(e => e.File ?? "", StringComparer.Ordinal))
            {
                items.Add(new Dictionary<string, object>
                {
                    [KeyName] = entry.Name ?? "",
                    [KeyFile] = Path.GetFileName(entry.File),
                    [KeyNote] = entry.Note ?? "",
                });
            }

            return JsonCodec.SerializeFormatted(new Dictionary<string, object>
            {
                [KeyKind] = PackKindToken,
                [KeyFormat] = (double)FormatVersion,
                [KeyPackName] = packName ?? "",
                [KeyCreated] = created.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                [KeyItems] = items,
            }, true);
        }

        /// <summary>
        /// Unlike LoadLibraryIndex, a blank manifest, a missing items key, or a bad root or items
        /// array makes it return false with a message. Items are filtered the same way: bare names,
        /// entry extension required, first duplicate kept. Created is left empty because items
        /// carry none.
        /// </summary>
        public static bool TryReadPackManifest(string json, out string packName, out List<DocumentRecord> entries, out string error)
        {
            packName = "";
            entries = new List<DocumentRecord>();
            error = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                error = TelraNia.Localizer.T("包里没有 manifest.json。");
                return false;
            }

            Dictionary<string, object> root;
            try
            {
                root = JsonCodec.AsObject(JsonCodec.Parse(json), "包清单的根");
            }
            catch (Exception ex)
            {
                error = TelraNia.Localizer.Tf("manifest.json 读不出来：{0}", ex.Message);
                return false;
            }

            var kind = JsonCodec.AsText(JsonCodec.GetValue(root, KeyKind), KeyKind, "");
            if (kind != PackKindToken)
            {
                error = string.IsNullOrEmpty(kind)
                    ? TelraNia.Localizer.T("manifest.json 里没有写 kind。")
                    : TelraNia.Localizer.Tf("这不是 TelraNia 的模板包（kind 是「{0}」）。", kind);
                return false;
            }

            // A missing format is taken as the current version; only a larger number is refused.
            var format = JsonCodec.AsNumber(JsonCodec.GetValue(root, KeyFormat), KeyFormat, (double)FormatVersion);
            if (format > FormatVersion)
            {
                error = TelraNia.Localizer.Tf("这个模板包由更新的 TelraNia 写出（格式 {0}），请升级后再导入。",
                    format.ToString("0", CultureInfo.InvariantCulture));
                return false;
            }

            packName = JsonCodec.AsText(JsonCodec.GetValue(root, KeyPackName), KeyPackName, "");
            var itemsValue = JsonCodec.GetValue(root, KeyItems);
            if (itemsValue == null)
            {
                error = TelraNia.Localizer.T("manifest.json 里没有 items。");
                return false;
            }

            List<object> items;
            try
            {
                items = JsonCodec.AsArray(itemsValue, KeyItems);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                if (!(item is Dictionary<string, object> map))
                {
                    continue;
                }

                var file = Path.GetFileName(JsonCodec.AsText(JsonCodec.GetValue(map, KeyFile), KeyFile, ""));
                if (!IsEntryFile(file) || !seen.Add(file))
                {
                    continue;
                }

                entries.Add(new DocumentRecord
                {
                    Name = JsonCodec.AsText(JsonCodec.GetValue(map, KeyName), KeyName, ""),
                    File = file,
                    Created = "",
                    Note = JsonCodec.AsText(JsonCodec.GetValue(map, KeyNote), KeyNote, ""),
                });
            }

            return true;
        }

        /// <summary>
        /// Rejects null characters and any colon, which covers drive letters. Also rejects leading
        /// slashes or backslashes, rooted paths, any .. segment and a trailing separator, which
        /// marks a directory entry. So dir/x.annotpl passes, while ../x.annotpl, C:x, /x and dir/
        /// fail. A single . segment is allowed.
        /// </summary>
        public static bool IsSafeRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (path.IndexOf('\0') >= 0)
            {
                return false;
            }

            if (path.IndexOf(':') >= 0)
            {
                return false;
            }

            if (path.StartsWith("/", StringComparison.Ordinal)
                || path.StartsWith("\\", StringComparison.Ordinal))
            {
                return false;
            }

            // Any ArgumentException or IOException from the rooted check is treated as unsafe
            // rather than passed up.
            try
            {
                if (Path.IsPathRooted(path))
                {
                    return false;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }

            // Splits on both separators whatever the platform, since zip entry names may use
            // either.
            foreach (var segment in path.Split('/', '\\'))
            {
                if (segment == "..")
                {
                    return false;
                }
            }

            if (path.EndsWith("/", StringComparison.Ordinal)
                || path.EndsWith("\\", StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Strictly greater, so exactly 64 MiB is allowed; this checks only the size the caller
        /// supplies.
        /// </summary>
        public static bool IsPackMemberTooLarge(long size)
        {
            return size > PackMemberMaxBytes;
        }

        /// <summary>
        /// Copies in 80 KB chunks and counts the bytes actually read. Once the count passes the cap
        /// it throws InvalidDataException before storing that chunk, so the buffer never holds more
        /// than 64 MiB whatever size was declared. A null stream also throws InvalidDataException,
        /// naming the member.
        /// </summary>
        public static string ReadPackMemberText(Stream stream, string memberName)
        {
            if (stream == null)
            {
                throw new InvalidDataException(
                    TelraNia.Localizer.Tf("{0} 读不出来。", memberName));
            }

            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[81920];
                long total = 0;
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    total += read;
                    if (total > PackMemberMaxBytes)
                    {
                        throw new InvalidDataException(
                            TelraNia.Localizer.Tf("{0} 解出来的内容超过 {1} MB——zip 头里声明的尺寸不可信，这份包按构造的恶意文件处理。",
                                memberName, (PackMemberMaxBytes / 1024 / 1024).ToString("0")));
                    }

                    buffer.Write(chunk, 0, read);
                }

                // Decodes all the gathered bytes as UTF-8 in one call, so a multibyte character
                // split across chunk boundaries still decodes correctly.
                return PackUtf8.GetString(buffer.ToArray());
            }
        }

        /// <summary>
        /// Keeps only records with the entry extension, orders them by File, writes each text under
        /// its bare file name, and writes the manifest last from the same ordered list. The
        /// manifest therefore describes exactly the members written. leaveOpen true leaves output
        /// open for the caller; the archive is finished when the using block ends.
        /// </summary>
        public static void WritePackArchive(Stream output, string packName,
            DateTime created, IEnumerable<KeyValuePair<DocumentRecord, string>> members)
        {
            var ordered = (members ?? Enumerable.Empty<KeyValuePair<DocumentRecord, string>>())
                      .Where(p => p.Key != null && IsEntryFile(p.Key.File))
                      .OrderBy(p => p.Key.File, StringComparer.Ordinal)
                      .ToList();
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                foreach (var member in ordered)
                {
                    // Each entry writer is disposed before the next CreateEntry, because a zip
                    // archive in create mode allows only one open entry stream at a time.
                    using (var writer = new StreamWriter(
                               archive.CreateEntry(Path.GetFileName(member.Key.File), CompressionLevel.Optimal).Open(),
                               PackUtf8))
                    {
                        // A null text is written as an empty member, so the entry still exists and
                        // matches its manifest item.
                        writer.Write(member.Value ?? "");
                    }
                }

                using (var manifestWriter = new StreamWriter(
                           archive.CreateEntry(ManifestFileName, CompressionLevel.Optimal).Open(),
                           PackUtf8))
                {
                    manifestWriter.Write(BuildPackManifest(packName, created, ordered.Select(p => p.Key)));
                }
            }
        }

        /// <summary>
        /// Accepts a member only if its path passes IsSafeRelativePath and its last component is
        /// the manifest or a template entry. Only the name is checked, so sub/manifest.json also
        /// counts.
        /// </summary>
        public static bool IsTemplatePackFile(string path)
        {
            if (!IsSafeRelativePath(path))
            {
                return false;
            }

            var fileName = Path.GetFileName(path);
            if (string.Equals(fileName, ManifestFileName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IsEntryFile(fileName);
        }
    }
}
