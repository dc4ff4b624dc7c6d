/*
 * Keeps a folder-based template library for the main window. Each template is a separate file in
 * the library folder, and an index.json beside them holds the record for each entry. Every create,
 * rename, remove and import first loads the entries through LibraryEntries, which reconciles the
 * index with the files actually on disk. It then edits that list and writes the whole index back
 * with SaveLibraryIndex. Imported text is checked by parsing it with TemplateCodec.ReadTemplate
 * against the known definition keys before it is copied into the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using App.Redaction;
using Licensing;
using Rendering;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Recomputed on every access from AppSettings.DirectoryPath, so a changed settings
        /// directory takes effect on the next library call.
        /// </summary>
        internal string LibraryDir => TemplateStorage.GetLibraryDirectory(AppSettings.DirectoryPath);

        internal bool LibraryCanApply => FeatureGate.B(8);

        /// <summary>
        /// Any exception from creating the folder is swallowed and turned into false. Each caller
        /// then decides whether to throw (create, pack import) or to return quietly (save, file
        /// import).
        /// </summary>
        private bool EnsureLibraryDir()
        {
            try
            {
                string libraryDir = LibraryDir;
                if (!Directory.Exists(libraryDir))
                {
                    Directory.CreateDirectory(libraryDir);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // 库索引只是派生的；文件夹里的模板文件才是正本，索引缺失或读不进来时按文件重新登记。
        internal List<DocumentRecord> LibraryEntries()
        {
            string note;
            return LibraryEntries(out note);
        }

        /// <summary>
        /// note stays null when the index was read cleanly or simply did not exist. It carries a
        /// user-facing message only when an existing index could not be read or parsed.
        /// </summary>
        internal List<DocumentRecord> LibraryEntries(out string note)
        {
            note = null;
            string libraryDir = LibraryDir;
            string text = Path.Combine(libraryDir, "index.json");
            List<DocumentRecord> list = new List<DocumentRecord>();
            // Remembers whether the index existed before this call. When it did not, the
            // reconciled list is saved below, so the first call creates index.json.
            bool num = File.Exists(text);
            try
            {
                if (num)
                {
                    string text2;
                    string detail;
                    // A failed read with an empty detail is reported with the size wording instead
                    // of a reason.
                    if (TryReadExchangeText(text, out text2, out detail))
                    {
                        // A non-empty detail2 from the parser becomes the note, and whatever list
                        // the parser returned is still reconciled with the folder below.
                        list = TemplateStorage.LoadLibraryIndex(text2, out var detail2);
                        if (!string.IsNullOrEmpty(detail2))
                        {
                            note = Loc.Tf("索引文件读不进来（{0}），已按文件夹里的模板文件重新登记：模板都在，名字与说明要重新填。", detail2);
                        }
                    }
                    else
                    {
                        list = new List<DocumentRecord>();
                        note = Loc.Tf("索引文件读不进来（{0}），已按文件夹里的模板文件重新登记：模板都在，名字与说明要重新填。", string.IsNullOrEmpty(detail) ? Loc.T("文件偏大") : detail);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading falls back to an empty list, so reconciliation
                // re-registers every template file in the folder without its name or note.
                list = new List<DocumentRecord>();
                note = Loc.Tf("索引文件读不进来（{0}），已按文件夹里的模板文件重新登记：模板都在，名字与说明要重新填。", ex.Message);
            }
            string[] files;
            try
            {
                // A folder that cannot be listed leaves the loaded index unreconciled and unsaved.
                files = (Directory.Exists(libraryDir) ? Directory.GetFiles(libraryDir) : new string[0]);
            }
            catch
            {
                return list;
            }
            int added;
            int dropped;
            // added and dropped count the changes reconciliation made, and they decide whether the
            // index has to be rewritten.
            List<DocumentRecord> list2 = TemplateStorage.ReconcileWithFiles(list, files, out added, out dropped);
            // A failed save is ignored here, and the reconciled list is returned anyway.
            if (!num || added > 0 || dropped > 0)
            {
                SaveLibraryIndex(list2);
            }
            return list2;
        }

        /// <summary>
        /// Serializes the full entry list and replaces index.json. It returns false when the folder
        /// cannot be created or the write throws.
        /// </summary>
        internal bool SaveLibraryIndex(IEnumerable<DocumentRecord> entries)
        {
            if (!EnsureLibraryDir())
            {
                return false;
            }
            string path = Path.Combine(LibraryDir, "index.json");
            try
            {
                WriteExchangeText(path, TemplateStorage.SerializeIndex(entries));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the last path component of the record's File is joined to LibraryDir. A null entry
        /// yields LibraryDir itself.
        /// </summary>
        internal string LibraryPathOf(DocumentRecord e)
        {
            return Path.Combine(LibraryDir, Path.GetFileName((e == null) ? "" : e.File));
        }

        // 存进库：返回展示名（发生了避让时与用户输入不同）。
        internal string LibraryCreateFromCurrent(string rawName, out string newId)
        {
            newId = null;
            if (!EnsureLibraryDir())
            {
                throw new IOException(Loc.Tf("建不出模板目录：{0}", LibraryDir));
            }
            List<DocumentRecord> entries = LibraryEntries();
            DocumentRecord created = TemplateStorage.CreateTemplate(rawName, DateTime.Now, entries);
            List<string> skipped;
            // The list of skipped items reported by WriteTemplate is not used here.
            string content = TemplateCodec.WriteTemplate(CurrentTemplateSnapshot(null, null), out skipped);
            WriteExchangeText(LibraryPathOf(created), content);
            entries.Add(created);
            if (!SaveLibraryIndex(entries))
            {
                throw new IOException(Loc.Tf("模板文件已存进库里，但索引写不进去：{0}", LibraryDir));
            }
            newId = created.Id;
            return created.Name;
        }

        /// <summary>
        /// Reloads the entries and looks the record up by Id, so a caller's stale copy of the
        /// record still renames the stored one.
        /// </summary>
        internal bool LibraryRename(DocumentRecord entry, string rawName)
        {
            if (entry == null)
            {
                return false;
            }
            List<DocumentRecord> entries = LibraryEntries();
            DocumentRecord hit = TemplateStorage.FindById(entries, entry.Id);
            if (hit == null)
            {
                return false;
            }
            // The record being renamed is left out of the names checked for uniqueness, so
            // renaming it to its own current name is not treated as a clash.
            hit.Name = TemplateStorage.MakeUniqueName(rawName, from t in entries
                                                                  where !object.ReferenceEquals(t, hit)
                                                                  select t.Name);
            return SaveLibraryIndex(entries);
        }

        /// <summary>
        /// The file is deleted before the index changes. If deletion throws, nothing is changed and
        /// false is returned. The index save result is ignored once the file is gone.
        /// </summary>
        internal bool LibraryRemove(DocumentRecord entry)
        {
            if (entry == null)
            {
                return false;
            }
            List<DocumentRecord> list = LibraryEntries();
            DocumentRecord hit = TemplateStorage.FindById(list, entry.Id);
            if (hit == null)
            {
                return false;
            }
            try
            {
                string path = LibraryPathOf(hit);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                return false;
            }
            list.Remove(hit);
            SaveLibraryIndex(list);
            return true;
        }

        // 逐份导入，一份失败不牵连后面；返回登记成功的份数，被拒与取消的分开计数。
        internal int LibraryImportFiles(IEnumerable<string> paths, out int rejected, out int canceled)
        {
            rejected = 0;
            canceled = 0;
            if (!EnsureLibraryDir())
            {
                return 0;
            }
            List<DocumentRecord> list = LibraryEntries();
            int num = 0;
            foreach (string path in paths ?? Enumerable.Empty<string>())
            {
                string text = null;
                string detail = null;
                // An empty path, or a read failure with no detail, counts as canceled. A read
                // failure with a detail counts as rejected.
                if (string.IsNullOrEmpty(path) || !TryReadExchangeText(path, out text, out detail))
                {
                    if (string.IsNullOrEmpty(detail))
                    {
                        canceled++;
                    }
                    else
                    {
                        rejected++;
                    }
                    continue;
                }
                try
                {
                    // The parse result is discarded; the call only validates the content, and any
                    // exception rejects the file.
                    TemplateCodec.ReadTemplate(text, _defs.Keys);
                }
                catch
                {
                    rejected++;
                    continue;
                }
                // The name comes from the file name without extension. The list passed in already
                // contains the files added earlier in this batch, so their names are visible to
                // CreateTemplate.
                DocumentRecord created = TemplateStorage.CreateTemplate(Path.GetFileNameWithoutExtension(path), DateTime.Now, list);
                try
                {
                    WriteExchangeText(LibraryPathOf(created), text);
                }
                catch
                {
                    rejected++;
                    continue;
                }
                list.Add(created);
                num++;
            }
            // The index is written once, after the whole batch, and only when at least one file
            // was added.
            if (num > 0)
            {
                SaveLibraryIndex(list);
            }
            return num;
        }

        // 从包里导入：名字从包内 manifest.json 读，没有清单时用包的文件名。
        internal string LibraryImportPack(string zipPath, out int added, out int rejected)
        {
            // A missing or invalid manifest, an oversized manifest, or more than 200 templates
            // each abort the whole import with an exception before any template is written.
            // Problems with a single member only add to rejected.
            added = 0;
            rejected = 0;
            if (!EnsureLibraryDir())
            {
                throw new IOException(Loc.Tf("建不出模板目录：{0}", LibraryDir));
            }
            List<DocumentRecord> list = LibraryEntries();
            string packName = "";
            // hashSet collects every template file name seen in the pack, oversized ones included.
            // hashSet2 collects the names that were actually added. Both ignore case.
            HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> hashSet2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (ZipArchive zipArchive = ZipFile.OpenRead(zipPath))
            {
                List<DocumentRecord> list2 = new List<DocumentRecord>();
                ZipArchiveEntry zipArchiveEntry = zipArchive.Entries.FirstOrDefault((ZipArchiveEntry z) => string.Equals(z.FullName, "manifest.json", StringComparison.OrdinalIgnoreCase));
                if (zipArchiveEntry != null)
                {
                    if (TemplateStorage.IsPackMemberTooLarge(zipArchiveEntry.Length))
                    {
                        throw new InvalidDataException(Loc.Tf("包里的 manifest.json 解出来超过 {0} MB，不像是一份正常的清单。", 64L.ToString("0")));
                    }
                    string reason;
                    if (!TemplateStorage.TryReadPackManifest(TemplateStorage.ReadPackMemberText(zipArchiveEntry.Open(), "manifest.json"), out packName, out list2, out reason))
                    {
                        throw new InvalidDataException(reason);
                    }
                }
                else
                {
                    // Without a manifest there are no per-file names or notes, so every template
                    // is named after its own file.
                    packName = Path.GetFileNameWithoutExtension(zipPath);
                }
                Dictionary<string, DocumentRecord> dictionary = new Dictionary<string, DocumentRecord>(StringComparer.OrdinalIgnoreCase);
                foreach (DocumentRecord item in list2)
                {
                    // Manifest records are keyed by file name, ignoring case; a later record with
                    // the same File replaces an earlier one.
                    dictionary[item.File] = item;
                }
                // The count is taken before any member is read, so an over-limit pack writes
                // nothing.
                int num = zipArchive.Entries.Count((ZipArchiveEntry e) => TemplateStorage.IsTemplatePackFile(e.FullName ?? "") && !string.Equals(Path.GetFileName(e.FullName ?? ""), "manifest.json", StringComparison.OrdinalIgnoreCase));
                if (num > 200)
                {
                    throw new InvalidDataException(Loc.Tf("这个包里有 {0} 份模板，超过单包上限（{1} 份）——不像是一份正常发出来的模板包。", num, 200));
                }
                foreach (ZipArchiveEntry entry in zipArchive.Entries)
                {
                    string text = entry.FullName ?? "";
                    if (!TemplateStorage.IsTemplatePackFile(text) || string.Equals(Path.GetFileName(text), "manifest.json", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string fileName = Path.GetFileName(text);
                    if (TemplateStorage.IsPackMemberTooLarge(entry.Length))
                    {
                        rejected++;
                        hashSet.Add(fileName);
                        continue;
                    }
                    hashSet.Add(fileName);
                    // Members are compared by bare file name, so a second member with the same
                    // name in another zip folder is rejected once the first was added. A
                    // same-named member whose earlier copy failed is still tried.
                    if (hashSet2.Contains(fileName))
                    {
                        rejected++;
                        continue;
                    }
                    string text2;
                    try
                    {
                        text2 = TemplateStorage.ReadPackMemberText(entry.Open(), fileName);
                    }
                    catch
                    {
                        rejected++;
                        continue;
                    }
                    try
                    {
                        TemplateCodec.ReadTemplate(text2, _defs.Keys);
                    }
                    catch
                    {
                        rejected++;
                        continue;
                    }
                    DocumentRecord value;
                    if (!dictionary.TryGetValue(fileName, out value))
                    {
                        value = null;
                    }
                    // A non-empty name from the manifest wins over the member's file name. The
                    // note is copied from the manifest, or left empty when there is none.
                    DocumentRecord created = TemplateStorage.CreateTemplate(value != null && !string.IsNullOrEmpty(value.Name) ? value.Name : Path.GetFileNameWithoutExtension(fileName), DateTime.Now, list);
                    created.Note = ((value == null) ? "" : (value.Note ?? ""));
                    try
                    {
                        WriteExchangeText(LibraryPathOf(created), text2);
                    }
                    catch
                    {
                        rejected++;
                        continue;
                    }
                    list.Add(created);
                    hashSet2.Add(fileName);
                    added++;
                }
                // Each manifest record whose file never appeared among the pack members adds one
                // rejection. For example, a manifest listing a.json and b.json in a pack holding
                // only a.json gives added 1 and rejected 1.
                foreach (DocumentRecord item2 in list2)
                {
                    if (!hashSet.Contains(item2.File))
                    {
                        rejected++;
                    }
                }
            }
            if (added > 0)
            {
                SaveLibraryIndex(list);
            }
            // Returns the manifest's pack name, or the zip's file name without extension when
            // there is no manifest.
            return packName;
        }

        /// <summary>
        /// Returns the parsed template, or null with a message in error. A FormatErr message is
        /// passed through unchanged, while any other exception is wrapped in a generic
        /// "unrecognized format" text.
        /// </summary>
        private TemplateCodec.ImportResult LibraryReadParsed(DocumentRecord entry, out string error)
        {
            error = null;
            string path = LibraryPathOf(entry);
            string content;
            string detail;
            if (!TryReadExchangeText(path, out content, out detail))
            {
                error = (string.IsNullOrEmpty(detail) ? Loc.Tf("读不到这份模板：{0}", path) : Loc.Tf("读不到这份模板：{0}", detail));
                return null;
            }
            try
            {
                return TemplateCodec.ReadTemplate(content, _defs.Keys);
            }
            catch (JsonCodec.FormatErr ex)
            {
                error = ex.Message;
                return null;
            }
            catch (Exception ex2)
            {
                error = Loc.Tf("这份模板不是能认的格式：{0}", ex2.Message);
                return null;
            }
        }

        // 确认文案：按列表顺序逐份列出模板内容。
        internal string LibraryDescribeApply(IReadOnlyList<DocumentRecord> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                return Loc.T("没有选中任何模板。");
            }
            StringBuilder stringBuilder = new StringBuilder();
            if (entries.Count > 1)
            {
                stringBuilder.Append(Loc.Tf("要用这 {0} 份模板覆盖当前设置吗？按列表顺序依次套用，同一组默认样式以后一份为准。", entries.Count));
            }
            else
            {
                stringBuilder.Append(Loc.T("要用这份模板覆盖当前设置吗？"));
            }
            stringBuilder.Append('\n').Append(Loc.T("联网相关的设置（更新地址、自动检测、首启询问）不采用文件里的值，仍按本机现值。"));
            stringBuilder.Append('\n').Append(Loc.T("界面语言是本机的个人设置，不随模板切换。"));
            stringBuilder.Append('\n').Append(Loc.T("本机的图片路径与窗口位置、大小也按本机现值保留。"));
            stringBuilder.Append('\n').Append(Loc.T("模板若带图片水印 / 报告封面 LOGO，会存进本机 branding 目录并接管当前那一张。"));
            stringBuilder.Append('\n').Append(Loc.T("模板若带图片图章 / 手写签名，会追加进各自的册子（同名的跳过）。"));
            stringBuilder.Append('\n').Append(Loc.T("模板若带计数器的组，会并进本机组表（同名的保留本机代号）。"));
            stringBuilder.Append('\n').Append(Loc.T("文档内容不受影响，这一步也不进撤销栈。"));
            // Each entry is read from disk and parsed at this moment, so a file that went missing
            // or became corrupt shows its error inline instead of failing the whole text.
            foreach (DocumentRecord entry in entries)
            {
                string error;
                TemplateCodec.ImportResult parsed = LibraryReadParsed(entry, out error);
                // Falls back to File only when Name is null, not when it is empty.
                stringBuilder.Append('\n').Append('—').Append(' ').Append(entry.Name ?? entry.File);
                if (parsed == null)
                {
                    stringBuilder.Append('：').Append(error ?? Loc.T("读不出来"));
                    continue;
                }
                int count = parsed.Defaults.Count;
                // Totals the items over all default groups. For example, two groups holding 3 and
                // 5 items produce "2 groups, 8 items".
                int value = parsed.Defaults.Values.Sum((Dictionary<string, object> m) => m.Count);
                stringBuilder.Append('：').Append(Loc.Tf("默认样式 {0} 组共 {1} 项、软件设置 {2} 项、字体 {3} 项", count, value, parsed.Settings.Count, parsed.Fonts.Count));
                if (parsed.Stamps.Count > 0 || parsed.Signatures.Count > 0)
                {
                    stringBuilder.Append(Loc.Tf("、图片图章 {0} 枚、签名 {1} 张", parsed.Stamps.Count, parsed.Signatures.Count));
                }
                if (!string.IsNullOrEmpty(parsed.ExportedAt))
                {
                    stringBuilder.Append(Loc.Tf("（导出于 {0}）", parsed.ExportedAt));
                }
            }
            return stringBuilder.ToString();
        }
    }
}
