/*
 * Keeps a local copy of the version of a document that each save in the application overwrites, so
 * the previous version can be compared later. CaptureBeforeSave copies the old file into tmp and
 * hashes it before the save is written. After a successful save, ArchiveCapturedVersion hashes the
 * new file and, if the content changed, moves the copy into blobs under its byte hash, appends a
 * record to index.json and prunes the store; otherwise DiscardCapture drops the copy.
 * FindPreviousVersion later finds the newest record whose post-save hash matches the file now on
 * disk, checks the blob and returns a preview copy. Index work, lookups, usage stats and clearing
 * run under a named cross-process mutex, and PDFs are hashed with per-write identifiers and dates
 * masked so an unchanged re-save does not count as a new version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TelraNia;
using Licensing;
using Rendering;

namespace App.Redaction
{
    /// <summary>保存前的上一版。点「保存」前复制一份进版本库（默认开）。只记本软件保存出去的文件；上限见下 const。</summary>
    internal static class VersionStore
    {
        /// <summary>设置键。默认开（缺省为开）。</summary>
        internal const string SettingKey = "versions_enabled";

        /// <summary>index.json 格式版本。</summary>
        internal const int FormatVersion = 1;

        /// <summary>每个文件保留多少版。</summary>
        internal const int KeepPerPath = 3;

        /// <summary>单个归档上限（字节）；超过则跳过归档。</summary>
        internal const long MaxArchiveBytes = 200L * 1024 * 1024;

        /// <summary>版本库总上限（字节）。</summary>
        internal const long MaxTotalBytes = 512L * 1024 * 1024;

        /// <summary>版本库总条数上限。</summary>
        internal const int MaxEntries = 300;

        /// <summary>只对不超过这个体积的文件计算归一化内容哈希；更大的直接用逐字节哈希。</summary>
        internal const long MaxContentHashBytes = 64L * 1024 * 1024;

        /// <summary>临时目录每次启动只清理一次。</summary>
        private static bool _staleCleaned;

        // ---- 进程间锁：同机多窗口同时保存时，保存流程互斥，避免索引被覆盖 ----
        private const string LockName = @"Local\TelraNia.VersionStore";
        /// <summary>
        /// Timeout for one wait on the mutex; AcquireLock makes up to 3 attempts, so a caller can
        /// block for about 4.5 seconds before it gives up.
        /// </summary>
        private const int LockWaitMs = 1500;
        /// <summary>
        /// In-process monitor taken by ReadStoreUsage, ClearStore and MarkNotified; it is the only
        /// guard for the _notified set.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Attempts run from 0 to 5, so there are six tries in all, with sleeps of 60, 120, 180,
        /// 240 and 300 ms (900 ms total) before the last IOException is rethrown.
        /// </summary>
        private const int ReadRetryCount = 5;
        private const int ReadRetryDelayMs = 60;

        /// <summary>还原会马上把文件写回当前路径；这种保存不应把刚显示过的旧文件再存进版本库。</summary>
        internal static string SuppressCaptureForPath;

        /// <summary>同一 (路径,新哈希) 一次进程只提示一次，避免刷屏。</summary>
        private static readonly HashSet<string> _notified =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>版本库目录：配置目录下的 versions。</summary>
        internal static string DirPath
        {
            // Every other store path (index, blobs, tmp) is built from this directory, so moving
            // the settings directory moves the whole store.
            get { return Path.Combine(AppSettings.DirectoryPath, "versions"); }
        }

        private static string IndexPath
        {
            get { return Path.Combine(DirPath, "index.json"); }
        }

        /// <summary>
        /// Blob files are named by the byte hash of the old file plus its extension, so several
        /// records can point at one blob.
        /// </summary>
        private static string BlobsDir
        {
            get { return Path.Combine(DirPath, "blobs"); }
        }

        /// <summary>
        /// Holds pending captures and the preview subfolder; CleanupStaleTemp ages both out by last
        /// write time.
        /// </summary>
        private static string TmpDir
        {
            get { return Path.Combine(DirPath, "tmp"); }
        }

        /// <summary>是否启用（默认 true）。读 AppSettings。</summary>
        internal static bool Enabled
        {
            get
            {
                // Any failure while loading settings falls back to enabled, so a broken settings
                // file does not silently switch capture off.
                try
                {
                    var d = AppSettings.Load() ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    return AppSettings.GetBool(d, SettingKey, true);
                }
                catch
                {
                    return true;
                }
            }
        }

        /* ================ 设置 ================ */

        /// <summary>写「保存前留一份上一版」开关。返回 null=成功，否则原因。</summary>
        internal static string SaveEnabledSetting(bool enabled)
        {
            string reason;
            // The value is stored as "1" or "0". A null reason on failure is replaced with a fixed
            // message, so callers always get a non-null string when the write did not happen.
            if (!AppSettings.Mutate(d => d[SettingKey] = enabled ? "1" : "0", out reason))
                return reason ?? "设置没有写回";
            return null;
        }

        /* ================ 保存前捕获（同步，必须极快） ================ */

        /// <summary>
        /// 在真正写盘之前捕获「磁盘上的旧文件」：把旧文件复制到 tmp 并算出哈希。
        /// 开关关、刚还原过的路径、旧文件不存在、类型不支持或空文件时返回 null；
        /// 超过单归档上限或复制失败时返回带说明（Note）的捕获，调用方原样传给 ArchiveCapturedVersion。
        /// </summary>
        internal static PendingCapture CaptureBeforeSave(string path)
        {
            // Every failure inside is turned into a skipped capture with a note rather than an
            // exception, so capture problems never stop the save itself.
            try
            {
                // The suppression is one-shot: it is cleared on the first matching save, so only
                // the save right after a restore is skipped. The comparison is against
                // NormalizePath(path), so the stored value has to be a normalized full path as
                // well.
                if (!string.IsNullOrEmpty(SuppressCaptureForPath) &&
                    string.Equals(NormalizePath(path), SuppressCaptureForPath, StringComparison.OrdinalIgnoreCase))
                {
                    SuppressCaptureForPath = null;
                    return null;
                }
                // The suppression check comes before this one, so the one-shot flag is consumed
                // even when capture is switched off.
                if (!Enabled) return null;                                  // 开关关（用户不想存旧版本）
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null; // 文件不存在（新文件即将首次保存）

                // Lowercased so that ".PDF" or ".JPG" still match the lowercase cases in
                // IsArchivableExtension.
                string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
                if (!IsArchivableExtension(ext)) return null;               // 不是受支持的可编辑文档类型

                var raw = new FileInfo(path);
                // A zero-length file returns null with no note, so nothing is shown to the user.
                if (raw.Length <= 0) return null;                            // 空文件不归档
                // The limit is 209,715,200 bytes; a file one byte larger gets a skipped capture
                // whose note ArchiveCapturedVersion later returns unchanged.
                if (raw.Length > MaxArchiveBytes)                            // 超过单归档上限：跳过归档
                    return SkippedCapture("文件超过 200 MB，上一版未归档；本次保存已完成。");

                // Runs at most once per process, before the new temp file is created.
                CleanupStaleTemp();

                Directory.CreateDirectory(TmpDir);
                // A fresh GUID name keeps concurrent captures from colliding; the original
                // extension is kept on the temp copy.
                string tmp = AtomicFile.TempPathFor(Path.Combine(TmpDir, Guid.NewGuid().ToString("N") + ext));

                // 单遍复制并计算逐字节哈希；不超过 MaxContentHashBytes 的再从副本算一次归一化哈希。
                string rawHash = CopyAndHash(path, tmp);

                // SourcePath is normalized so that it matches the keys FindPreviousVersion builds.
                // For files up to 64 MB the tmp copy is read again to compute the masked hash;
                // larger files reuse the byte hash, so later comparisons fall back to exact byte
                // equality.
                return new PendingCapture
                {
                    SourcePath = NormalizePath(path),
                    TmpPath = tmp,
                    Hash = rawHash,
                    ContentHash = raw.Length <= MaxContentHashBytes ? NormalizedHash(tmp) : rawHash,
                    Bytes = raw.Length,
                    Extension = ext,
                };
            }
            catch (Exception ex)
            {
                // The exception text is embedded in the localized note, and the save proceeds
                // because the caller treats any note as advisory.
                return SkippedCapture(string.Format(Localizer.T("上一版未归档：{0}（本次保存已完成）"), ex.Message));
            }
        }

        /* ================ 保存后归档（同步、IO） ================ */

        /// <summary>保存成功、新文件已写到 SourcePath 之后调用，把 tmp 里的旧文件记一条上一版。</summary>
        /// <returns>null=什么也没发生/已成功；否则一条人话提示（调用方冒泡）。</returns>
        internal static string ArchiveCapturedVersion(PendingCapture cap)
        {
            // A null capture means nothing was captured (disabled, new file, unsupported type or
            // empty), so there is nothing to report.
            if (cap == null) return null;
            // A skipped capture has no temp file; its note is passed straight through without
            // touching the store.
            if (cap.Skipped) return cap.Note;

            try
            {
                if (!File.Exists(cap.SourcePath))
                    return "上一版未归档：保存后的文件找不到（本次保存已完成）。";

                string curHash, curRaw;
                // Hashes of the newly written file are computed before the lock is taken, so the
                // mutex is held only for the index read-modify-write.
                HashFileContent(cap.SourcePath, out curHash, out curRaw);

                // 只有保存后内容真的变了，才有「上一版」可言；没变就没意义。
                // 逐字节哈希或归一化哈希任一与旧文件相同，都视为无变化。
                if (string.Equals(curRaw, cap.Hash, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(curHash, cap.ContentHash, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: a PDF re-saved with only a new trailer /ID differs byte for byte,
                    // but its masked hash equals ContentHash, so the copy is dropped and no record
                    // is written.
                    DiscardCapture(cap);
                    return null;
                }

                // The mutex spans reading, pruning and rewriting the index, so two windows saving
                // at once cannot overwrite each other's additions.
                using (var held = AcquireLock())
                {
                    // Without the lock nothing is written; the capture is dropped and the user is
                    // told the previous version was not kept.
                    if (!held.Held)
                    {
                        DiscardCapture(cap);
                        return string.Format(Localizer.T("上一版未归档：{0}（本次保存已完成）"),
                            Localizer.T("另一个窗口正在使用版本库，重试后仍未拿到锁"));
                    }

                    bool usable;
                    // An unusable index comes back as an empty list, so if it is backed up the
                    // rewritten index holds only the new record.
                    var entries = ReadIndex(out usable);
                    string backupNote = null;
                    if (!usable)
                    {
                        // If the unreadable index cannot be moved aside, the method stops before
                        // writing, so the old file is left in place and not replaced.
                        string backupName = BackupCorruptIndex();
                        if (backupName == null)
                        {
                            DiscardCapture(cap);
                            return Localizer.T("上一版索引读不动，且旧索引无法备份；本次未归档（本次保存已完成）。");
                        }
                        backupNote = string.Format(Localizer.T("上一版索引读不动，已备份为 {0}；本次保存只记录了当前这一版。"),
                            backupName);
                    }

                    Directory.CreateDirectory(BlobsDir);
                    // 相同内容指向同一归档：第二次保存同一版不再写第二份副本，省磁盘。
                    string blob = cap.Hash + cap.Extension;
                    string blobDest = Path.Combine(BlobsDir, blob);
                    // When the blob already exists, the new temp copy is deleted and the existing
                    // blob is reused.
                    if (File.Exists(blobDest))
                    {
                        // 归档副本已在版本库里，tmp 里的重复副本不再需要。
                        DiscardCapture(cap);
                    }
                    else
                    {
                        // After the move, TmpPath is cleared so that DiscardCapture in the catch
                        // block below cannot delete a file that is now the archived blob.
                        AtomicFile.ReplaceFile(cap.TmpPath, blobDest);
                        cap.TmpPath = null;   // 已迁移到 blobs（归档生效）
                    }

                    // 同一文件、同一新内容、同一旧内容的旧条目先去掉，避免列表里出现两行一模一样的记录。
                    // 同一 curHash 的不同旧版本仍各记一条。
                    entries.RemoveAll(e =>
                        string.Equals(e.Path, cap.SourcePath, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(e.CurHash, curHash, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(e.PrevHash, cap.Hash, StringComparison.OrdinalIgnoreCase));

                    // PrevHash is the blob's byte hash; FindPreviousVersion re-hashes the blob and
                    // compares it with this value before handing it out.
                    entries.Add(new VersionRecord
                    {
                        Path = cap.SourcePath,
                        CurHash = curHash,    // 与预览判同条目用的是同一归一化哈希；查找时也按逐字节哈希匹配
                        PrevHash = cap.Hash,  // 上一版内容哈希 == 旧文件内容哈希
                        Bytes = cap.Bytes,
                        SavedAt = DateTime.UtcNow,
                        Blob = blob,
                    });

                    // Orphan blobs are removed only when the index was readable; after a rebuild
                    // the list holds one record, and deleting every other blob would destroy files
                    // still referenced by the backed-up index.
                    Prune(entries, usable);   // 条数/总量/保留 N 版 剪枝；索引可用时清掉没被引用的归档副本
                    // The pruned list replaces index.json in full; records dropped by pruning
                    // disappear from the file here.
                    WriteIndex(entries);

                    // The backup note is returned only after the new record has been written, so
                    // the user learns the index was rebuilt.
                    if (backupNote != null) return backupNote;   // 提示脏库重建（旧库已备份）
                }
                return null;
            }
            catch (Exception ex)
            {
                // If the blob was already moved in, TmpPath is null and this leaves it alone;
                // otherwise the leftover temp copy is removed.
                DiscardCapture(cap);
                return string.Format(Localizer.T("上一版未归档：{0}（本次保存已完成）"), ex.Message);
            }
        }

        /// <summary>丢弃一份还没归档的捕获副本（取消另存、保存失败等），不动版本库。</summary>
        internal static void DiscardCapture(PendingCapture cap)
        {
            // A null TmpPath means the copy was already moved into blobs or discarded, so calling
            // this twice is harmless.
            if (cap == null || cap.TmpPath == null) return;
            try { AtomicFile.TryDeleteTemp(cap.TmpPath); }
            catch { }
            cap.TmpPath = null;
        }

        /// <summary>索引读不动才调：把旧 index.json 改名为 index.corrupt-时间.json；改名失败则复制后删除。返回备份文件名；失败返回 null。</summary>
        private static string BackupCorruptIndex()
        {
            try
            {
                if (!File.Exists(IndexPath)) return null;
                // UTC timestamp to the millisecond with a literal 'T'; if that name is taken,
                // suffixes -2 through -99 are tried in turn.
                string ts = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture);
                string backup = Path.Combine(DirPath, "index.corrupt-" + ts + ".json");
                for (int i = 2; i < 100 && File.Exists(backup); i++)
                    backup = Path.Combine(DirPath, "index.corrupt-" + ts + "-" + i + ".json");
                // Move is tried first; if it throws, the index is copied without overwriting and
                // then deleted, and any further failure returns null.
                try { File.Move(IndexPath, backup); }
                catch { File.Copy(IndexPath, backup, false); File.Delete(IndexPath); }
                return Path.GetFileName(backup);
            }
            catch { return null; }
        }

        /// <summary>写 index.json（调用方须持有版本库锁），经临时文件原子替换。</summary>
        private static void WriteIndex(List<VersionRecord> entries)
        {
            // Writing after ClearStore removed the directory still works because the directory is
            // created again here.
            Directory.CreateDirectory(DirPath);                     // versions 不存在也建
            var arr = new List<object>();
            foreach (var e in entries)
                arr.Add(new Dictionary<string, object>
                {
                    { "path", e.Path },
                    { "curHash", e.CurHash },
                    { "prevHash", e.PrevHash },
                    { "bytes", e.Bytes },
                    { "savedAt", e.SavedAt.ToString("o", CultureInfo.InvariantCulture) },
                    { "blob", e.Blob },
                });
            var root = new Dictionary<string, object>
            {
                { "format", FormatVersion },
                { "entries", arr },
            };
            // savedAt is written in the round-trip "o" format so ReadIndex can parse it back with
            // RoundtripKind; the text is UTF-8 without a byte-order mark.
            string json = JsonCodec.SerializeFormatted(root, true);
            AtomicFile.WriteAtomic(IndexPath, p => File.WriteAllText(p, json, new UTF8Encoding(false)));
        }

        /// <summary>剪枝：去重、每个文件只留最近 KeepPerPath 版，再按总条数、总字节封顶；deleteOrphans 为 true 时顺带删掉没被引用的归档副本。</summary>
        private static void Prune(List<VersionRecord> entries, bool deleteOrphans)
        {
            // 先按路径+哈希去重，防止历史里出现 (path,curHash,prevHash) 相同的重复行顶掉别的文件的版本。
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Records are walked newest first, so for a repeated (path, curHash, prevHash) key the
            // newest record survives and older duplicates are dropped.
            var unique = new List<VersionRecord>();
            foreach (var e in entries.OrderByDescending(e => e.SavedAt))
            {
                string key = e.Path + "|" + e.CurHash + "|" + e.PrevHash;
                if (seen.Add(key)) unique.Add(e);
            }
            entries.Clear();
            entries.AddRange(unique);

            // 保留最近 N 版：每文件一组，保留每组最新的 N 条，其余剔。
            var keep = new HashSet<VersionRecord>();
            // Example: five records for one path, saved at t1 through t5, keep t5, t4 and t3, and
            // the two oldest are removed.
            foreach (var g in entries.GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
                foreach (var e in g.OrderByDescending(e => e.SavedAt).Take(KeepPerPath)) keep.Add(e);
            // keep holds record references; VersionRecord does not override equality, so
            // membership means the same object.
            var filtered = entries.Where(e => keep.Contains(e)).ToList();
            entries.Clear();
            entries.AddRange(filtered);

            // 总条数封顶。
            while (entries.Count > MaxEntries) entries.Remove(Oldest(entries));
            // 总字节封顶：超限删最旧版，直到回到上限内。
            while (TotalBytes(entries) > MaxTotalBytes && entries.Count > 0) entries.Remove(Oldest(entries));
            // The count cap runs first, then the byte cap removes the oldest record across all
            // paths until the sum of Bytes fits. Bytes is the original file size per record, so
            // records that share one blob each add their full size to the total.
            if (deleteOrphans) DeleteOrphanBlobs(entries);
        }

        /// <summary>
        /// Linear scan for the earliest SavedAt; on ties the first record met wins, and an empty
        /// list gives null.
        /// </summary>
        private static VersionRecord Oldest(List<VersionRecord> entries)
        {
            VersionRecord oldest = null;
            foreach (var e in entries) if (oldest == null || e.SavedAt < oldest.SavedAt) oldest = e;
            return oldest;
        }

        /// <summary>
        /// Negative sizes, for example from a damaged index value, count as zero so they cannot
        /// hide other records' sizes.
        /// </summary>
        private static long TotalBytes(List<VersionRecord> entries)
        {
            long sum = 0;
            foreach (var e in entries) sum += Math.Max(0, e.Bytes);
            return sum;
        }

        /// <summary>删 versions\blobs 下不被任何条目引用的文件（剪枝后的孤儿）。</summary>
        private static void DeleteOrphanBlobs(List<VersionRecord> entries)
        {
            try
            {
                if (!Directory.Exists(BlobsDir)) return;
                // Any file in blobs whose name no remaining record references is deleted,
                // including files that did not come from a capture; names are compared
                // case-insensitively.
                var used = new HashSet<string>(entries.Select(e => e.Blob), StringComparer.OrdinalIgnoreCase);
                foreach (string f in Directory.GetFiles(BlobsDir))
                {
                    if (used.Contains(Path.GetFileName(f))) continue;
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        /// <summary>查当前文件的上一版。只认绝对路径，不退回文件名，否则别的文件夹里同名的版本会被匹配进来。
        /// 区分「根本没有版本」和「索引读不动」，界面据此给不同的提示。</summary>
        internal static VersionLookup FindPreviousVersion(string path)
        {
            // On every failure path, Path stays null and Reason explains why, so the UI can tell
            // "no version" apart from "index unreadable".
            var r = new VersionLookup();
            if (string.IsNullOrWhiteSpace(path)) { r.Reason = Localizer.T("当前文件还没有保存过，没有上一版可对比。"); return r; }

            string full;
            try { full = NormalizePath(path); }
            catch { r.Reason = Localizer.T("当前文件路径读不出来，无法查找上一版。"); return r; }
            if (!File.Exists(full)) { r.Reason = Localizer.T("当前文件不在磁盘上，没有上一版可对比。"); return r; }

            string curHash, curRaw;
            // The current file is hashed before locking, in both masked and raw forms, for
            // matching below.
            try { HashFileContent(full, out curHash, out curRaw); }
            catch { r.Reason = Localizer.T("当前文件读不动，无法核对上一版。"); return r; }

            try
            {
                using (var held = AcquireLock())
                {
                    if (!held.Held) { r.Reason = Localizer.T("版本库正忙（另一个窗口正在使用），请稍后再试。"); return r; }
                    bool usable;
                    // Unlike the archive path, a lookup does not back up an unreadable index; it
                    // only reports it.
                    var entries = ReadIndex(out usable);
                    if (!usable) { r.Reason = Localizer.T("上一版索引读不动，无法对比（可在「上一版版本库」里清空后重试）。"); return r; }

                    // 条目里的 curHash 按归一化哈希或逐字节哈希都认；大 PDF 仅文档 ID 不同也能对上。
                    var match = entries
                        .Where(e => string.Equals(e.Path, full, StringComparison.OrdinalIgnoreCase)
                            && (string.Equals(e.CurHash, curHash, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(e.CurHash, curRaw, StringComparison.OrdinalIgnoreCase)))
                        .OrderByDescending(e => e.SavedAt)
                        .FirstOrDefault();
                    // The query above takes the newest record for this exact full path whose
                    // CurHash equals either hash of the current file. For files over 64 MB both
                    // hashes are the byte hash, so only an exact byte match is found.
                    if (match == null)
                    {
                        r.Reason = Localizer.T("当前文件在本机版本库里没有上一版。只有在本软件里保存过的文件才会记录上一版。");
                        return r;
                    }

                    // The blob is shared by name, so it may have been removed by pruning or
                    // ClearStore after this record was written.
                    string preserved = Path.Combine(BlobsDir, match.Blob);
                    if (!File.Exists(preserved))
                    {
                        r.Reason = Localizer.T("上一版归档文件已不在（可能被清理），无法对比。");
                        return r;
                    }
                    // The blob's name comes from this same hash at archive time, so a mismatch
                    // means the file on disk has changed since.
                    if (!string.Equals(HashFile(preserved), match.PrevHash, StringComparison.OrdinalIgnoreCase))
                    {
                        r.Reason = Localizer.T("上一版归档文件校验不通过（内容已变化），无法对比。");
                        return r;
                    }

                    // 复制一份与原文件同名同扩展名的预览副本，便于按扩展名打开。
                    r.Path = MakePreviewCopy(match, preserved);
                    // Path is set only on success; PrevHash and SavedAt come from the matched
                    // record.
                    r.PrevHash = match.PrevHash;
                    r.SavedAt = match.SavedAt;
                    return r;
                }
            }
            catch (Exception ex)
            {
                // The exception text is kept in Reason rather than thrown, matching the other
                // failure paths.
                r.Reason = string.Format(Localizer.T("上一版索引读取失败：{0}"), ex.Message);
                return r;
            }
        }

        /// <summary>大小统计（总字节 + 条数 + 文件数）。失败返 0。</summary>
        internal static long GetStoreUsage(out int count, out int files)
        {
            // Same as ReadStoreUsage, but the usable flag is dropped for callers that only want
            // the numbers.
            bool usable;
            return ReadStoreUsage(out count, out files, out usable);
        }

        /// <summary>大小统计 + 是否可用。拿不到锁时返回 0；usable=false 表示锁或索引不可用。</summary>
        internal static long ReadStoreUsage(out int count, out int files, out bool usable)
        {
            // Outputs start at zero so every early return reports an empty store.
            count = 0;
            files = 0;
            usable = true;
            long total = 0;
            try
            {
                using (var held = AcquireLock())
                {
                    // A busy store reports 0 bytes with usable false, so the caller can tell it
                    // apart from a real empty store.
                    if (!held.Held) { usable = false; return 0; }
                    lock (_lock)
                    {
                        if (!Directory.Exists(DirPath)) return 0;
                        // The total covers every file under versions, including tmp copies,
                        // previews, index.json and corrupt-index backups, not only blobs.
                        foreach (string f in Directory.EnumerateFiles(DirPath, "*", SearchOption.AllDirectories))
                        {
                            try { total += new FileInfo(f).Length; } catch { }
                        }
                        // If the index is unreadable, count and files stay 0 while total still
                        // shows the disk use.
                        var entries = ReadIndex(out usable);
                        if (usable)
                        {
                            count = entries.Count;
                            // count is the number of records; files is the number of distinct
                            // source paths, compared case-insensitively.
                            files = entries.Select(e => e.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                        }
                    }
                }
            }
            catch { usable = false; }
            return total;
        }

        /// <summary>清空（整个 versions 目录）。无开关判断（开关关也能清，用户自己要清才到这儿）。返回总字节。</summary>
        internal static long ClearStore(out string reason)
        {
            reason = null;
            long total = 0;
            // 同机其他窗口持锁时安全返回，不删除。
            using (var held = AcquireLock())
            {
                // Nothing is deleted while another window holds the store.
                if (!held.Held) { reason = Localizer.T("版本库正忙（另一个窗口正在使用），请稍后再试。"); return 0; }
                lock (_lock)
                {
                    try
                    {
                        if (!Directory.Exists(DirPath)) return 0;
                        foreach (string f in Directory.EnumerateFiles(DirPath, "*", SearchOption.AllDirectories))
                        {
                            try { total += new FileInfo(f).Length; } catch { }
                        }
                        // Recursive delete of index, blobs, tmp and previews; if it fails partway,
                        // the measured total is still returned along with the exception message.
                        Directory.Delete(DirPath, true);
                        return total;
                    }
                    catch (Exception ex)
                    {
                        reason = ex.Message;
                        return total;
                    }
                }
            }
        }

        /// <summary>提示去重：同一 (path,curHash) 一次进程只提示一次。</summary>
        internal static bool MarkNotified(string path, string curHash)
        {
            // The key is the normalized path plus the hash; the first call for a key returns true
            // and later calls in the same process return false.
            string key = NormalizePath(path) + "|" + curHash;
            lock (_lock)
            {
                return _notified.Add(key);
            }
        }

        // ---- 内部工具 ----

        private static PendingCapture SkippedCapture(string note)
        {
            // Only Note is set, so Skipped is true and TmpPath stays null, which makes
            // DiscardCapture a no-op for it.
            return new PendingCapture { Note = note };
        }

        /// <summary>可归档的文档扩展名（小写、带点）。</summary>
        internal static bool IsArchivableExtension(string ext)
        {
            // Expects the lowercase dotted form produced in CaptureBeforeSave; only PDF and the
            // listed raster image types are archived.
            switch (ext)
            {
                case ".pdf":
                case ".png": case ".jpg": case ".bmp": case ".tif": case ".jpeg": case ".tiff":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>统一成「本机绝对路径」字符串，作为「属于当前打开文件」的唯一匹配键。</summary>
        internal static string NormalizePath(string path)
        {
            // Blank input becomes an empty string; if GetFullPath throws, the trimmed input is
            // used as the key instead.
            if (string.IsNullOrWhiteSpace(path)) return "";
            try { return Path.GetFullPath(path); }
            catch { return path.Trim(); }
        }

        /// <summary>把源文件单遍复制到目标副本，同时算出逐字节 SHA-256；读写冲突时短暂重试。</summary>
        private static string CopyAndHash(string srcPath, string dstPath)
        {
            // The loop only ends by returning a hash or by rethrowing after the last attempt.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var sha = SHA256.Create())
                    using (var src = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var dst = new FileStream(dstPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buf = new byte[81920];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Each block is hashed and written in the same pass, so the hash
                            // describes exactly the bytes written to the copy.
                            sha.TransformBlock(buf, 0, n, null, 0);
                            dst.Write(buf, 0, n);
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // Flush(true) asks the OS to write the copy through to disk before the
                        // hash is returned.
                        dst.Flush(true);
                        return ToHex(sha.Hash);
                    }
                }
                catch (IOException)
                {
                    // Only IOException, such as a sharing violation while another program is
                    // writing, is retried; other exceptions reach CaptureBeforeSave's catch at
                    // once.
                    if (attempt >= ReadRetryCount) throw;
                    // The partial copy is deleted because the destination is opened with
                    // CreateNew, which would fail on the next attempt if the file were still
                    // there.
                    try { File.Delete(dstPath); } catch { }
                    Thread.Sleep(ReadRetryDelayMs * (attempt + 1));
                }
            }
        }

        /// <summary>短暂重试读文件，覆盖写盘时的共享冲突。</summary>
        private static byte[] ReadAllBytesWithRetry(string path)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return File.ReadAllBytes(path);
                }
                catch (IOException)
                {
                    // Same schedule as CopyAndHash: six tries with growing delays before the
                    // exception is rethrown.
                    if (attempt >= ReadRetryCount) throw;
                    Thread.Sleep(ReadRetryDelayMs * (attempt + 1));
                }
            }
        }

        /// <summary>整文件流式 SHA-256（不做归一化）。</summary>
        private static string HashFile(string path)
        {
            // Streams in 80 KB blocks, so memory use stays flat for any file size.
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var buf = new byte[81920];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) sha.TransformBlock(buf, 0, n, null, 0);
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return ToHex(sha.Hash);
            }
        }

        /// <summary>算文件的两种哈希：normalized 在抹平 PDF 易变标识后计算，raw 为逐字节哈希；超过 MaxContentHashBytes 时两者相同。</summary>
        private static void HashFileContent(string path, out string normalized, out string raw)
        {
            normalized = null;
            raw = null;
            long length = -1;
            try { length = new FileInfo(path).Length; } catch { }

            // A length of -1 (FileInfo failed) or a size over 64 MB skips masking and streams the
            // byte hash instead of loading the file into memory.
            if (length >= 0 && length <= MaxContentHashBytes)
            {
                byte[] bytes = ReadAllBytesWithRetry(path);
                // The byte hash must be taken before NormalizePdfIds, because masking changes the
                // array in place.
                using (var sha = SHA256.Create()) raw = ToHex(sha.ComputeHash(bytes));
                NormalizePdfIds(bytes);
                using (var sha = SHA256.Create()) normalized = ToHex(sha.ComputeHash(bytes));
                return;
            }

            raw = HashFile(path);
            normalized = raw;
        }

        private static string NormalizedHash(string path)
        {
            string normalized, raw;
            HashFileContent(path, out normalized, out raw);
            return normalized;
        }

        /// <summary>在内存里把 PDF 每次重写都会变的 trailer/xref 的 <c>/ID</c>、Info 里的创建/修改时间和 XMP 标识抹成星号，
        /// 使这些差异不算作内容变化。只改传入的字节数组，不碰磁盘上的文件。</summary>
        private static void NormalizePdfIds(byte[] b)
        {
            if (b == null || b.Length < 5) return;
            // Anything else, including every image type, is left unchanged, so its masked hash
            // equals its byte hash.
            if (b[0] != 0x25 || b[1] != 0x50 || b[2] != 0x44 || b[3] != 0x46 || b[4] != 0x2D) return; // %PDF-

            // Trailer and Info searches cover only the last 4096 bytes; for a 10,000-byte file
            // they start at offset 5,904, and a shorter file is searched from 0.
            int tail = Math.Max(0, b.Length - 4096);
            // The XMP masks below scan the whole buffer, not just the tail.
            MaskTrailerId(b, tail);
            MaskInfoDates(b, tail);

            // XMP 里的时间与文档标识，只抹已知易变的几项。
            MaskBetween(b, "<xmp:CreateDate>", "</xmp:CreateDate>");
            MaskBetween(b, "<xmp:ModifyDate>", "</xmp:ModifyDate>");
            MaskUuid(b, "DocumentID");
            MaskUuid(b, "InstanceID");
        }

        /// <summary>只认 /ID 后（跳过空白）紧跟 '[' 且前面不远处有 trailer 或 xref 的数组。</summary>
        private static void MaskTrailerId(byte[] b, int start)
        {
            // Masked bytes are replaced with '*' in place; the array length never changes, so
            // offsets found earlier stay valid.
            byte[] key = Encoding.ASCII.GetBytes("/ID");
            int p = Math.Max(0, start);
            while (p < b.Length)
            {
                // p always moves past the current /ID before any continue, so the loop cannot
                // stall on the same match.
                int id = IndexOf(b, key, p);
                if (id < 0) return;
                p = id + key.Length;
                int array = p;
                while (array < b.Length && IsPdfWhitespace(b[array])) array++;
                if (array >= b.Length || b[array] != 0x5B) continue;
                // The /ID array is masked only if "trailer" or "xref" occurs within the 512 bytes
                // before it; /ID keys elsewhere are left alone.
                if (!HasKeywordBefore(b, id, "trailer", 512) && !HasKeywordBefore(b, id, "xref", 512)) continue;
                array++;
                while (array < b.Length && b[array] != 0x5D) b[array++] = 0x2A;
            }
        }

        /// <summary>
        /// Example: position 600 with radius 512 searches from 88 and returns true for an
        /// occurrence that ends at or before 600; a match starting after position ends the search.
        /// </summary>
        private static bool HasKeywordBefore(byte[] b, int position, string value, int radius)
        {
            byte[] key = Encoding.ASCII.GetBytes(value);
            int from = Math.Max(0, position - radius);
            while (from <= position)
            {
                int found = IndexOf(b, key, from);
                if (found < 0 || found > position) return false;
                if (found + key.Length <= position) return true;
                from = found + 1;
            }
            return false;
        }

        private static void MaskInfoDates(byte[] b, int start)
        {
            byte[] key = Encoding.ASCII.GetBytes("/Info");
            // Only the first /Info found after start is used.
            int p = IndexOf(b, key, Math.Max(0, start));
            if (p < 0) return;

            int q = p + key.Length;
            while (q < b.Length && IsPdfWhitespace(b[q])) q++;
            int numberStart = q;
            while (q < b.Length && b[q] >= 0x30 && b[q] <= 0x39) q++;
            if (q == numberStart) return;
            string objectNumber = Encoding.ASCII.GetString(b, numberStart, q - numberStart);
            while (q < b.Length && IsPdfWhitespace(b[q])) q++;
            int generationStart = q;
            while (q < b.Length && b[q] >= 0x30 && b[q] <= 0x39) q++;
            // Takes an indirect reference of the form "/Info N G R", where the generation digits
            // must end in '0'; the object is then looked up by the text "N 0 obj".
            if (q == generationStart || b[q - 1] != 0x30) return;
            int refEnd = q;
            while (refEnd < b.Length && IsPdfWhitespace(b[refEnd])) refEnd++;
            if (refEnd >= b.Length || b[refEnd] != 0x52) return;

            byte[] objectStart = Encoding.ASCII.GetBytes(objectNumber + " 0 obj");
            // The object header is searched from the start of the file; the first occurrence is
            // the one masked.
            int objectBegin = IndexOf(b, objectStart, 0);
            if (objectBegin < 0) return;
            int objectEnd = IndexOf(b, Encoding.ASCII.GetBytes("endobj"), objectBegin + objectStart.Length);
            // Without "endobj", masking runs to the end of the buffer.
            if (objectEnd < 0) objectEnd = b.Length;
            MaskPdfDate(b, "/CreationDate", objectBegin, objectEnd);
            MaskPdfDate(b, "/ModDate", objectBegin, objectEnd);
        }

        private static void MaskPdfDate(byte[] b, string keyName, int start, int end)
        {
            byte[] key = Encoding.ASCII.GetBytes(keyName);
            int p = start;
            while (p < end)
            {
                int found = IndexOf(b, key, p, end);
                if (found < 0) return;
                int valueStart = found + key.Length;
                while (valueStart < end && IsPdfWhitespace(b[valueStart])) valueStart++;
                // Only literal string values in parentheses are masked; any other value form is
                // skipped.
                if (valueStart < end && b[valueStart] == 0x28)
                {
                    int depth = 0;
                    while (valueStart < end)
                    {
                        byte c = b[valueStart];
                        // A backslash and the byte after it are both masked, so an escaped
                        // parenthesis does not change the depth count.
                        if (c == 0x5C)
                        {
                            b[valueStart++] = 0x2A;
                            if (valueStart < end) b[valueStart++] = 0x2A;
                        }
                        else if (c == 0x28)
                        {
                            depth++;
                            valueStart++;
                        }
                        else if (c == 0x29)
                        {
                            depth--;
                            valueStart++;
                            // Parentheses are kept and nesting is tracked, so for "(D:x(y)z)"
                            // every byte except the four parentheses becomes '*'.
                            if (depth <= 0) break;
                        }
                        else
                        {
                            b[valueStart++] = 0x2A;
                        }
                    }
                }
                // Guarantees forward progress even when no string value was masked.
                p = valueStart > found ? valueStart : found + key.Length;
            }
        }

        /// <summary>把起止标记之间的内容抹成星号。</summary>
        private static void MaskBetween(byte[] b, string startTag, string endTag)
        {
            byte[] open = Encoding.ASCII.GetBytes(startTag);
            byte[] close = Encoding.ASCII.GetBytes(endTag);
            int p = 0;
            while (p < b.Length)
            {
                int s = IndexOf(b, open, p);
                if (s < 0) return;
                int from = s + open.Length;
                int e = IndexOf(b, close, from);
                if (e < 0) return;
                // Tags are kept and only the bytes between them are masked; an opening tag with no
                // closing tag stops the scan.
                for (int i = from; i < e; i++) b[i] = 0x2A;
                p = e + close.Length;
            }
        }

        /// <summary>把 NAME 后跟的 uuid 部分抹成星号。</summary>
        private static void MaskUuid(byte[] b, string name)
        {
            byte[] key = Encoding.ASCII.GetBytes(name);
            byte[] uuid = Encoding.ASCII.GetBytes("uuid:");
            int p = 0;
            while (p < b.Length)
            {
                int s = IndexOf(b, key, p);
                if (s < 0) return;
                int from = s + key.Length;
                // "uuid:" must begin within 40 bytes after the name; then the next 36 bytes, the
                // length of a textual UUID, are masked, clipped at the array end.
                int u = IndexOf(b, uuid, from, Math.Min(b.Length, from + 40));
                if (u >= 0)
                {
                    int v = u + uuid.Length;
                    for (int i = v; i < Math.Min(b.Length, v + 36); i++) b[i] = 0x2A;
                    p = v + 36;
                }
                else
                {
                    p = from;
                }
            }
        }

        private static int IndexOf(byte[] b, byte[] pat, int from) { return IndexOf(b, pat, from, b.Length); }

        private static int IndexOf(byte[] b, byte[] pat, int from, int limit)
        {
            if (b == null || pat == null || pat.Length == 0) return -1;
            // limit is an exclusive end: a match must fit entirely before it, and a pattern longer
            // than the range yields -1.
            int end = Math.Min(limit, b.Length) - pat.Length;
            for (int i = Math.Max(0, from); i <= end; i++)
            {
                int j = 0;
                while (j < pat.Length && b[i + j] == pat[j]) j++;
                if (j == pat.Length) return i;
            }
            return -1;
        }

        // PDF 规定的空白字符（含 NUL）。
        private static bool IsPdfWhitespace(byte b)
        {
            // Used to skip spacing between PDF tokens when parsing references and arrays.
            return b == 0x00 || b == 0x20 || b == 0x0A || b == 0x0D || b == 0x09 || b == 0x0C;
        }

        private static string ToHex(byte[] hash)
        {
            if (hash == null) return "";
            var sb = new StringBuilder(hash.Length * 2);
            // Produces 64 lowercase hex characters for SHA-256; stored hashes are compared
            // case-insensitively elsewhere, so the case does not matter.
            for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>给归档副本做一份预览副本：和源文件同名同扩展名（加 .prev），放进 tmp\preview\路径摘要 下，
        /// 以免同名文件冲突。失败回退原归档路径（不影响预览打开）。</summary>
        private static string MakePreviewCopy(VersionRecord e, string preservedPath)
        {
            try
            {
                // Each source path gets its own folder from 8 hex characters of its hash, so two
                // files with the same name in different folders do not overwrite each other's
                // previews.
                string pathKey = PathKey(e.Path, 8);
                string previewDir = Path.Combine(TmpDir, "preview", pathKey);
                Directory.CreateDirectory(previewDir);
                string base0 = Path.GetFileNameWithoutExtension(e.Path) ?? "document";
                // Example: a source named "report. .pdf" gives "report. ", which trims to "report"
                // and yields "report.prev.pdf"; a name made only of dots or spaces becomes
                // "document".
                base0 = base0.TrimEnd(' ', '.');
                if (base0.Length == 0) base0 = "document";
                string ext = Path.GetExtension(e.Path) ?? "";
                string previewPath = Path.Combine(previewDir, base0 + ".prev" + ext);
                string preview = AtomicFile.TempPathFor(previewPath);
                try
                {
                    // The copy goes to a temporary name first and is then moved onto previewPath;
                    // on failure the temp copy is removed and the blob path itself is returned.
                    File.Copy(preservedPath, preview, true);
                    AtomicFile.ReplaceFile(preview, previewPath);
                    return previewPath;
                }
                catch
                {
                    // 复制失败时删掉残留的临时副本，回退到归档路径。
                    AtomicFile.TryDeleteTemp(preview);
                    return preservedPath;
                }
            }
            catch
            {
                return preservedPath;   // 失败回退原归档路径（不影响预览打开）
            }
        }

        /// <summary>路径的 SHA-256 十六进制前 length 位，用作预览子目录名。</summary>
        private static string PathKey(string path, int length)
        {
            // The path is hashed as UTF-8; a null path hashes the empty byte sequence.
            string hex = ToHex(Sha256(Encoding.UTF8.GetBytes(path ?? "")));
            if (hex.Length < length) return hex;
            return hex.Substring(0, length);
        }

        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        // ---- 垃圾清理：清掉 tmp 下过期的临时文件与预览副本 ----

        /// <summary>每次启动只扫一次 tmp：预览副本超过 7 天、其他临时文件超过 1 天即删。</summary>
        private static void CleanupStaleTemp()
        {
            // The flag is set before the scan, so a failing scan is not retried later in the same
            // process.
            if (_staleCleaned) return;
            _staleCleaned = true;
            try
            {
                if (!Directory.Exists(TmpDir)) return;
                string previewRoot = Path.Combine(TmpDir, "preview");
                foreach (string f in Directory.EnumerateFiles(TmpDir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        bool preview = f.StartsWith(previewRoot, StringComparison.OrdinalIgnoreCase);
                        // By last write time, files under preview are deleted after 7 days and any
                        // other tmp file, such as an abandoned capture, after 1 day.
                        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromDays(preview ? 7 : 1)) File.Delete(f);
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ---- 进程间锁（命名 Mutex）：并发保存互斥 ----

        /// <summary>同机多窗口同时保存时的互斥包装。Dispose 释放锁并关 Mutex。</summary>
        private static StoreLock AcquireLock()
        {
            Mutex mx = null;
            bool held = false;
            try
            {
                // Not initially owned; the Local\ prefix limits the name to the current Windows
                // session, so windows in other sessions use a separate lock.
                mx = new Mutex(false, LockName);
                for (int attempt = 0; attempt < 3 && !held; attempt++)
                {
                    // AbandonedMutexException means the previous owner exited without releasing
                    // it; ownership passes to this thread anyway, so it counts as held.
                    try { held = mx.WaitOne(LockWaitMs); }
                    catch (AbandonedMutexException) { held = true; }
                }
            }
            catch { }
            // If constructing the mutex threw, mx is null and held is false; StoreLock.Dispose
            // handles both.
            return new StoreLock(mx, held);
        }

        /// <summary>读 index.json → 条目。usable=false 表示「读失败或格式未知」（与「没有版本」区分）。</summary>
        private static List<VersionRecord> ReadIndex(out bool usable)
        {
            usable = true;
            var result = new List<VersionRecord>();
            try
            {
                if (!File.Exists(IndexPath)) return result;           // 不存在 = 还没存过任何版本，正常空库
                string json;
                // Shared read, write and delete access lets the file be opened even while another
                // handle on it exists.
                using (var fs = new FileStream(IndexPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8)) json = sr.ReadToEnd();
                var root = JsonCodec.AsObject(JsonCodec.Parse(json), "index");
                int format = JsonCodec.AsInt(JsonCodec.GetValue(root, "format"), "format", 0);
                // A missing or different format value reads as 0 or another number and marks the
                // whole index unusable.
                if (format != FormatVersion) { usable = false; return result; }   // 格式版本不支持 → 视为不可用

                foreach (object raw in JsonCodec.AsArray(JsonCodec.GetValue(root, "entries"), "entries"))
                {
                    var e = JsonCodec.AsObject(raw, "entry");
                    string path = JsonCodec.AsText(JsonCodec.GetValue(e, "path"), "path", "");
                    string curHash = JsonCodec.AsText(JsonCodec.GetValue(e, "curHash"), "curHash", "");
                    string prevHash = JsonCodec.AsText(JsonCodec.GetValue(e, "prevHash"), "prevHash", "");
                    string blob = JsonCodec.AsText(JsonCodec.GetValue(e, "blob"), "blob", "");
                    string savedAtStr = JsonCodec.AsText(JsonCodec.GetValue(e, "savedAt"), "savedAt", "");
                    // A record missing any key field is dropped while usable stays true, so one
                    // bad record does not invalidate the rest.
                    if (path.Length == 0 || curHash.Length == 0 || prevHash.Length == 0 || blob.Length == 0) continue; // 残缺条目丢掉，不影响其余
                    DateTime savedAt;
                    // Parsed with RoundtripKind and converted to UTC, matching the "o" format that
                    // WriteIndex writes.
                    try { savedAt = DateTime.Parse(savedAtStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime(); }
                    catch { continue; } // 时间损坏的条目丢弃
                    // bytes is read as a JSON number and truncated to long; a missing value
                    // becomes 0.
                    double bytes = JsonCodec.AsNumber(JsonCodec.GetValue(e, "bytes"), "bytes", 0.0);
                    result.Add(new VersionRecord { Path = path, CurHash = curHash, PrevHash = prevHash, Bytes = (long)bytes, SavedAt = savedAt, Blob = blob });
                }
            }
            catch
            {
                // Any parse or type error marks the index unusable and returns an empty list
                // instead of partial results.
                usable = false;
                result.Clear();
            }
            return result;
        }

        /// <summary>进程间锁的持有句柄：Dispose 时释放（仅已获得时）并关闭 Mutex。吞异常。</summary>
        private sealed class StoreLock : IDisposable
        {
            private Mutex _mx;
            private bool _held;
            internal StoreLock(Mutex mx, bool held) { _mx = mx; _held = held; }
            internal bool Held { get { return _held; } }
            public void Dispose()
            {
                // The mutex is released only if it was acquired, then the handle is closed; both
                // steps swallow exceptions so disposal never throws.
                try { if (_held) _mx.ReleaseMutex(); } catch { }
                try { if (_mx != null) _mx.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Passed from CaptureBeforeSave to ArchiveCapturedVersion or DiscardCapture; either Note
        /// is set (skipped) or TmpPath and the hashes describe the copied old file.
        /// </summary>
        internal sealed class PendingCapture
        {
            internal string SourcePath;      // 保存目标（本机绝对路径）
            internal string TmpPath;         // 旧文件复制到的临时文件；非 null = 捕获成功
            internal string Hash;            // 旧文件的逐字节哈希，也是归档副本的文件名
            internal string ContentHash;     // 抹平 PDF 易变标识后的哈希；超过 MaxContentHashBytes 时等于 Hash
            internal long Bytes;
            internal string Extension;
            internal string Note;            // 非 null = 上一版没存（与本次保存成败无关），内容直接给调用方显示
            /// <summary>
            /// Skipped captures carry only a note and are never written to the store.
            /// </summary>
            internal bool Skipped { get { return Note != null; } }
        }

        /// <summary>
        /// Result of FindPreviousVersion: on success Path, PrevHash and SavedAt are filled;
        /// otherwise only Reason is.
        /// </summary>
        internal sealed class VersionLookup
        {
            internal string Path;            // 上一版的预览副本路径（复制失败时为归档路径）
            internal string PrevHash;
            internal DateTime SavedAt;
            internal string Reason;          // Path 为 null 时说明原因，供界面按实际情况提示
        }

        /// <summary>
        /// One index.json entry: the saved file's full path, its masked hash after the save, the
        /// byte hash and blob name of the old file, the old size, and the UTC save time.
        /// </summary>
        private sealed class VersionRecord
        {
            internal string Path;
            internal string CurHash;
            internal string PrevHash;
            internal long Bytes;
            internal DateTime SavedAt;
            internal string Blob;
        }
    }
}
