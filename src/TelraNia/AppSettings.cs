/*
 * Keeps the application's string settings in app_settings.json under the per-user local data
 * folder, as one flat JSON object with case-insensitive keys. Load returns a copy of a map cached
 * against the file's existence, length and write time; ReadAll does the real read with retries,
 * accepts older key=value text, falls back to settings.txt only when the JSON file is missing, and
 * moves an unparseable file aside. Save and Mutate hold a named mutex around SaveCore, which
 * writes a temp file and replaces the settings file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Licensing;
using Rendering;

namespace TelraNia
{
    public static class AppSettings
    {
        public const string KeyUpdateUrl = "update_url";
        public const string KeyAutoCheck = "auto_check";
        public const string KeyUpdateAsked = "update_asked";
        public const string KeyUiLanguage = "ui_language";
        public const string KeySelContainOnly = "sel_contain_only";
        public const string KeyWinWidth = "win_w";
        public const string KeyWinHeight = "win_h";
        public const string KeyWinLeft = "win_l";
        public const string KeyWinTop = "win_t";
        public const string KeyWinMax = "win_max";
        public const string KeyPropRailLeftW = "proprail_left_w";
        public const string KeyReaderBg = "reader_bg";
        public const string KeyReaderPaper = "reader_paper";
        public const string KeyReaderFlowFontPx = "reader_flow_font_px";
        public const string KeyMdPageSetup = "md_page_setup";
        public const string KeyOcrDir = "ocr_dir";
        public const string KeyOcrDetectedDir = "ocr_dir_detected";
        /// <summary>
        /// Any key starting with this prefix, in any letter case, is accepted by both
        /// IsKnownSettingKey and IsSecuritySettingKey without being listed.
        /// </summary>
        public const string SuppressKeyPrefix = "msg_off_";

        public static readonly string[] WindowGeometrySettingKeys =
        {
            KeyWinWidth, KeyWinHeight, KeyWinLeft, KeyWinTop, KeyWinMax, KeyPropRailLeftW,
        };

        public static readonly string[] ReaderAppearanceSettingKeys =
        {
            KeyReaderBg, KeyReaderPaper, KeyReaderFlowFontPx,
        };

        public static readonly string[] SelectionSettingKeys = { KeySelContainOnly };

        public static readonly string[] MdPageSetupSettingKeys = { KeyMdPageSetup };

        public static readonly string[] OcrExtensionSettingKeys = { KeyOcrDir, KeyOcrDetectedDir };

        /// <summary>
        /// Built on the first IsKnownSettingKey call and reused afterwards; case-insensitive like
        /// the settings maps.
        /// </summary>
        private static HashSet<string> _knownSettingKeys;

        public const string KeyDefFontAnn = "def_font_ann";
        public const string KeyDefFontAnnWater = "def_font_ann_water";
        public const string KeyDefFontText = "def_font_text";
        public const string KeyDefFontDim = "def_font_dim";
        public const string KeyDefFontStamp = "def_font_stamp";
        public const string KeyDefFontTally = "def_font_tally";

        public const string KeyTallyGroups = "tally_groups";

        public const string KeyCalloutLeader = "callout_leader";
        public const string KeyCalloutBox = "callout_box";
        public const string KeyCalloutContent = "callout_content";

        public const string KeyRedactHidePaths = "redact_hide_paths";
        public const string KeyRedactNoSidecar = "redact_no_sidecar";
        public const string KeyRedactStripMetadata = "redact_strip_metadata";
        public const string KeyRedactDropAttachments = "redact_drop_attachments";
        public const string KeyRedactClearOutline = "redact_clear_outline";

        public static readonly string[] SecuritySettingKeys =
        {
            KeyRedactHidePaths, KeyRedactNoSidecar, KeyRedactStripMetadata,
            KeyRedactDropAttachments, KeyRedactClearOutline,
        };

        /// <summary>
        /// Mixes named constants with literal watermark and report keys that have no constant of
        /// their own.
        /// </summary>
        public static readonly string[] TemplateSettingKeys =
        {
            KeyCalloutLeader, KeyCalloutBox, KeyCalloutContent,
            "wm_text", "wm_font", "wm_imgw", "wm_color", "wm_opacity", "wm_angle",
            "wm_spacing", "wm_offx", "wm_offy", "wm_scope", "wm_range", "wm_above",
            "rpt_project", "rpt_parties", "rpt_reviewer",
        };

        public static readonly string[] FontSettingKeys =
        {
            KeyDefFontAnn, KeyDefFontAnnWater, KeyDefFontText,
            KeyDefFontDim, KeyDefFontStamp, KeyDefFontTally,
        };

        /// <summary>
        /// Refers to the print constants declared below; this works because const values are fixed
        /// at compile time, independent of field order.
        /// </summary>
        public static readonly string[] PrintSettingKeys =
        {
            KeyPrintScaleMode, KeyPrintPercent, KeyPrintRatio, KeyPrintTile,
            KeyPrintOverlap, KeyPrintMarks, KeyPrintLabels,
        };

        public const string KeyPrintScaleMode = "print_scale_mode";
        public const string KeyPrintPercent = "print_percent";
        public const string KeyPrintRatio = "print_ratio";
        public const string KeyPrintTile = "print_tile";
        public const string KeyPrintOverlap = "print_overlap";
        public const string KeyPrintMarks = "print_marks";
        public const string KeyPrintLabels = "print_labels";

        public const string KeyLicenseCode = "license_code";

        public static readonly string[] NetworkGatedSettingKeys =
            { KeyUpdateUrl, KeyAutoCheck, KeyUpdateAsked };

        public const string DefaultUpdateUrl = "https://updates.example/version.json";
        public const bool DefaultAutoCheck = true;

        /// <summary>
        /// 设置文件的读改写要"命名 Mutex 互斥 + 写临时文件 + 原子替换"，
        /// 否则两个并发 Save 会把一份改动丢掉。
        /// </summary>
        private const string LockName = "Local\\TelraNia.Settings";
        /// <summary>
        /// Save and Mutate wait at most 1.5 s for the mutex.
        /// </summary>
        private const int LockWaitMs = 1500;
        private const int WriteRetries = 4;
        /// <summary>
        /// ReadAll tries up to 8 times and SaveCore up to 4, sleeping 25 ms between attempts, so a
        /// read gives up after about 175 ms of sleeping.
        /// </summary>
        private const int ReadRetries = 8;
        private const int RetrySleepMs = 25;

        /// <summary>
        /// Per thread because a Mutex must be released by the thread that acquired it; the count
        /// tracks nested acquisitions on that thread.
        /// </summary>
        [ThreadStatic] private static Mutex _held;
        [ThreadStatic] private static int _heldCount;

        /// <summary>
        /// Snapshot of the last cached read: folder, whether the file existed, its length, its UTC
        /// write time and the parsed map, all read and written only under LoadCacheGate.
        /// </summary>
        private static bool _loadCacheValid;
        private static string _loadCacheDir;
        private static bool _loadCacheExists;
        private static long _loadCacheLen;
        private static DateTime _loadCacheUtc;
        private static Dictionary<string, string> _loadCacheMap;
        private static readonly object LoadCacheGate = new object();

        /// <summary>
        /// 是否为已知设置键（消息抑制前缀的键一律算已知）。
        /// </summary>
        public static bool IsKnownSettingKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (key.StartsWith(SuppressKeyPrefix, StringComparison.OrdinalIgnoreCase)) return true;
            if (_knownSettingKeys == null)
            {
                var all = new List<string>();
                all.AddRange(TemplateSettingKeys);
                all.AddRange(SecuritySettingKeys);
                all.AddRange(NetworkGatedSettingKeys);
                all.AddRange(WindowGeometrySettingKeys);
                all.AddRange(ReaderAppearanceSettingKeys);
                all.AddRange(SelectionSettingKeys);
                all.AddRange(MdPageSetupSettingKeys);
                all.AddRange(OcrExtensionSettingKeys);
                all.AddRange(PrintSettingKeys);
                all.AddRange(FontSettingKeys);
                all.Add(KeyUiLanguage);
                all.Add(KeyTallyGroups);
                all.Add(KeyLicenseCode);
                // wm_image and rpt_logo_path are known keys although they appear in none of the
                // key arrays.
                all.Add("wm_image");
                all.Add("rpt_logo_path");
                _knownSettingKeys = new HashSet<string>(all, StringComparer.OrdinalIgnoreCase);
            }
            return _knownSettingKeys.Contains(key);
        }

        /// <summary>
        /// 是否为安全/脱敏设置键（消息抑制前缀的键也算在内）。
        /// </summary>
        public static bool IsSecuritySettingKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (key.StartsWith(SuppressKeyPrefix, StringComparison.OrdinalIgnoreCase)) return true;
            // Matches SecuritySettingKeys ignoring case, so REDACT_NO_SIDECAR counts as a security
            // key.
            return SecuritySettingKeys.Any(s =>
                string.Equals(s, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 测试用：把设置目录指到别处。为空时用系统目录。
        /// </summary>
        internal static string DirOverride { get; set; }

        private static string DirPath
        {
            get
            {
                // A non-empty DirOverride replaces the whole folder, so FilePath and
                // LegacyFilePath move with it.
                if (!string.IsNullOrEmpty(DirOverride)) return DirOverride;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TelraNia");
            }
        }
        internal static string DirectoryPath { get { return DirPath; } }
        private static string FilePath { get { return Path.Combine(DirPath, "app_settings.json"); } }

        // 旧版的纯文本 key=value 档：只在 JSON 档不存在时读取，迁移成功写盘后删除。
        private static string LegacyFilePath { get { return Path.Combine(DirPath, "settings.txt"); } }

        /// <summary>
        /// 拿到"跨进程独占"。可重入：同一线程再拿一次只加计数不再真正申请，
        /// 免得日后有谁从已经持锁的地方再调一次就把自己憋死。
        /// </summary>
        private static bool AcquireLock()
        {
            // A nested call on a thread already holding the mutex only raises the count;
            // ReleaseLock must then be called the same number of times.
            if (_heldCount > 0) { _heldCount++; return true; }
            Mutex m = null;
            try
            {
                bool created;
                // The Local\ prefix puts the name in the current session's namespace, so processes
                // in the same logon session share this mutex.
                m = new Mutex(false, LockName, out created);
                try
                {
                    // On timeout nothing is held and false is returned; Save and Mutate then still
                    // run, skipping ReleaseLock.
                    if (!m.WaitOne(LockWaitMs)) { m.Dispose(); return false; }
                }
                catch (AbandonedMutexException)
                {
                    // 上一个持有者被杀在临界区里：这个进程仍然是独占的，照常持有
                }
                _held = m;
                _heldCount = 1;
                return true;
            }
            catch
            {
                if (m != null) { try { m.Dispose(); } catch { } }
                return false;
            }
        }

        private static void ReleaseLock()
        {
            if (_heldCount <= 0) return;
            // Only the outermost release, taking the count from 1 to 0, releases and disposes the
            // mutex.
            if (--_heldCount > 0) return;
            Mutex m = _held;
            _held = null;
            try { if (m != null) m.ReleaseMutex(); }
            catch { }
            finally { try { if (m != null) m.Dispose(); } catch { } }
        }

        /// <summary>
        /// 读取设置。文件的存在、长度和修改时间都没变时，返回缓存内容的副本，
        /// 免得反复整份读盘和解析。
        /// </summary>
        public static Dictionary<string, string> Load()
        {
            // Captured once so the cache check and the stat calls in this call all refer to the
            // same folder.
            string dir = DirPath;
            bool unused;
            try
            {
                var statFi = new FileInfo(Path.Combine(dir, "app_settings.json"));
                bool exists = statFi.Exists;
                // A missing file is recorded as length -1 with a default time, so a file appearing
                // or vanishing always misses the cache.
                long lenS = exists ? statFi.Length : -1;
                DateTime utcS = exists ? statFi.LastWriteTimeUtc : default(DateTime);
                lock (LoadCacheGate)
                {
                    // A hit needs the same folder and existence, and for an existing file the same
                    // length and write time; the copy stops callers from changing the cached map.
                    if (_loadCacheValid && _loadCacheDir == dir &&
                        exists == _loadCacheExists &&
                        (!exists || (lenS == _loadCacheLen && utcS == _loadCacheUtc)))
                        return new Dictionary<string, string>(_loadCacheMap, _loadCacheMap.Comparer);
                }
            }
            catch { }

            // State taken before reading; preOk stays false if the stat throws, which rules out
            // caching for this call.
            bool preOk = false, preEx = false;
            long preLen = -1;
            DateTime preUtc = default(DateTime);
            try
            {
                var preStat = new FileInfo(Path.Combine(dir, "app_settings.json"));
                preEx = preStat.Exists;
                preLen = preEx ? preStat.Length : -1;
                preUtc = preEx ? preStat.LastWriteTimeUtc : default(DateTime);
                preOk = true;
            }
            catch { }
            var m = ReadAll(out unused);
            // unused carries ReadAll's committed flag: an unreadable file, or a broken one that
            // could not be moved aside, is returned but never cached.
            if (!unused) return m;
            try
            {
                // 读完后连取两次文件状态，一致才写入缓存
                var finalStat = new FileInfo(Path.Combine(dir, "app_settings.json"));
                bool fEx = finalStat.Exists;
                long fLen = fEx ? finalStat.Length : -1;
                DateTime fUtc = fEx ? finalStat.LastWriteTimeUtc : default(DateTime);
                var postStat = new FileInfo(Path.Combine(dir, "app_settings.json"));
                bool pEx = postStat.Exists;
                long pLen = pEx ? postStat.Length : -1;
                DateTime pUtc = pEx ? postStat.LastWriteTimeUtc : default(DateTime);
                // Caching needs the state before the read to equal both states after it; if a
                // writer replaced the file meanwhile, say length 210 before and 240 after, the map
                // is returned uncached.
                if (fEx == pEx && fLen == pLen && fUtc == pUtc &&
                    preOk && preEx == fEx && preLen == fLen && preUtc == fUtc)
                {
                    lock (LoadCacheGate)
                    {
                        _loadCacheValid = true;
                        _loadCacheDir = dir;
                        _loadCacheExists = fEx;
                        _loadCacheLen = fLen;
                        _loadCacheUtc = fUtc;
                        _loadCacheMap = m;
                    }
                }
            }
            catch { }
            // Callers always get a copy with the same case-insensitive comparer; the cached
            // instance stays private.
            return new Dictionary<string, string>(m, m.Comparer);
        }

        /// <summary>
        /// 读取设置档，读不动时短暂重试。
        /// 只有档真不存在才退到 settings.txt；文件在却读不成时绝不退，
        /// 那会把一份活的当前配置用旧文本盖住。
        /// </summary>
        internal static Dictionary<string, string> ReadAll(out bool committed)
        {
            // Every path sets committed: true when the map reflects the file, including a missing
            // or moved-aside file, false when the result must not be written back or cached.
            for (int i = 1; ; i++)
            {
                try
                {
                    committed = true;
                    string text;
                    using (var fs = OpenRead())
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                        text = sr.ReadToEnd();

                    // 第一个非空白字符不是 '{'：按旧的 key=value 格式解析
                    string head = text.TrimStart();
                    // Non-JSON text with at least one key=value line is used as is and becomes
                    // JSON on the next save.
                    if (head.Length > 0 && head[0] != '{')
                    {
                        var legacy = Parse(text);
                        if (legacy.Count > 0) return legacy;
                        // 既不是 JSON 也解析不出键值：改名挪开，按空设置处理
                        if (TryRenameBroken()) return Empty();
                        // If the file could not be moved aside, committed is false, so Mutate
                        // refuses to overwrite it and Load does not cache the empty map.
                        committed = false;
                        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    bool badJson;
                    var map = ParseJson(text, out badJson);
                    if (badJson)
                    {
                        if (TryRenameBroken()) return Empty();
                        committed = false;
                        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    return map;
                }
                catch (FileNotFoundException)
                {
                    // Only a missing JSON file leads to settings.txt; a null from TryLoadLegacy
                    // becomes an empty map.
                    committed = true;
                    return TryLoadLegacy() ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                catch (DirectoryNotFoundException)
                {
                    // A missing settings folder holds no settings.txt either, so an empty map is
                    // returned at once.
                    committed = true;
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                catch
                {
                    // Any other failure, such as a sharing violation, is retried; after the eighth
                    // attempt an empty, uncommitted map is returned.
                    if (i >= ReadRetries) { committed = false; return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
                    System.Threading.Thread.Sleep(RetrySleepMs);
                }
            }
        }

        /// <summary>
        /// Set when settings.txt supplied the settings; SaveCore deletes settings.txt after the
        /// next successful write and clears it. Shared by all threads.
        /// </summary>
        private static bool _legacyMigrated;

        private static Dictionary<string, string> TryLoadLegacy()
        {
            try
            {
                if (!File.Exists(LegacyFilePath)) return null;
                string text;
                // Sharing read, write and delete lets this read go ahead while another process
                // holds or removes the file.
                using (var fs = new FileStream(LegacyFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8)) text = sr.ReadToEnd();
                var map = Parse(text);
                // A file with no usable key=value lines counts as absent, so no migration is
                // recorded.
                if (map.Count == 0) return null;
                _legacyMigrated = true;
                return map;
            }
            catch { return null; }
        }

        private static bool TryRenameBroken()
        {
            try
            {
                // The moved file gets .bad- plus a UTC stamp to the millisecond, with -1, -2 and
                // so on appended when that name is taken, so earlier broken copies are kept.
                string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                string bad = FilePath + ".bad-" + stamp;
                int n = 1;
                while (File.Exists(bad))
                    bad = FilePath + ".bad-" + stamp + "-" + (n++).ToString(CultureInfo.InvariantCulture);
                File.Move(FilePath, bad);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static FileStream OpenRead()
        {
            // Full sharing so this handle does not block a concurrent replace or delete by
            // SaveCore.
            return new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        private static Dictionary<string, string> Empty()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 整份覆盖写。临时文件 + 替换：写到一半被杀最多丢掉这一改，绝不把上一份撕碎。
        ///</summary>
        public static void Save(Dictionary<string, string> map) { string m; Save(map, out m); }

        /// <summary>
        /// held is false when the mutex could not be obtained; the write still runs, and only an
        /// obtained lock is released.
        /// </summary>
        public static bool Save(Dictionary<string, string> map, out string err)
        {
            bool held = AcquireLock();
            try
            {
                return SaveCore(map, out err);
            }
            finally
            {
                if (held) ReleaseLock();
            }
        }

        /// <summary>
        /// 在同一把锁内先重读设置、交给调用方修改，再整份写回。
        /// </summary>
        public static bool Mutate(Action<Dictionary<string, string>> body, out string err)
        {
            err = null;
            if (body == null) { err = "没有要改的内容"; return false; }
            bool held = AcquireLock();
            try
            {
                bool committed;
                // Reading inside the lock makes body edit the latest saved state, so two processes
                // changing different keys both keep their change.
                Dictionary<string, string> cur = ReadAll(out committed);
                // An uncommitted read is an empty map; saving it would wipe the stored settings,
                // so the change is dropped with a message.
                if (!committed) { err = "设置文件读不动，这次改动没有写回"; return false; }
                body(cur);
                return SaveCore(cur, out err);
            }
            finally { if (held) ReleaseLock(); }
        }

        private static bool SaveCore(Dictionary<string, string> map, out string err)
        {
            for (int i = 1; ; i++)
            {
                string tmp = null;
                try
                {
                    Directory.CreateDirectory(DirPath);
                    // The temp file sits next to the settings file and carries this pid, so temps
                    // from different processes never collide.
                    tmp = AtomicFile.TempPathFor(FilePath);
                    // A null map is written as an empty object; UTF8Encoding(false) writes no byte
                    // order mark.
                    File.WriteAllText(tmp, Format(map ?? Empty()), new UTF8Encoding(false));
                    AtomicFile.ReplaceFile(tmp, FilePath);
                    // settings.txt is removed only after the JSON file has been replaced, so a
                    // failed write leaves the legacy source in place.
                    if (_legacyMigrated)
                    {
                        // If the delete fails the flag stays set, so the next successful save
                        // tries again.
                        try { if (File.Exists(LegacyFilePath)) File.Delete(LegacyFilePath); _legacyMigrated = false; }
                        catch { }
                    }
                    err = null;
                    return true;
                }
                catch (Exception ex)
                {
                    // A null tmp, from a failure before the name was built, is ignored by
                    // TryDeleteTemp.
                    AtomicFile.TryDeleteTemp(tmp);
                    // After the fourth failure the last exception's message is returned in err.
                    if (i >= WriteRetries) { err = ex.Message; return false; }
                    System.Threading.Thread.Sleep(RetrySleepMs);
                }
            }
        }

        public static string Get(Dictionary<string, string> map, string key, string def)
        {
            if (map == null) return def;
            string v;
            if (!map.TryGetValue(key, out v)) return def;
            // Blank or whitespace-only values count as unset, so the default wins.
            if (string.IsNullOrWhiteSpace(v)) return def;
            return v;
        }

        public static bool GetBool(Dictionary<string, string> map, string key, bool def)
        {
            string v;
            if (map == null || !map.TryGetValue(key, out v)) return def;
            // Example: " Yes " becomes "yes" and gives true; "2" or an empty string gives def.
            v = (v ?? "").Trim().ToLowerInvariant();
            if (v == "1" || v == "true" || v == "on" || v == "yes") return true;
            if (v == "0" || v == "false" || v == "off" || v == "no") return false;
            return def;
        }

        public static Dictionary<string, string> Parse(string text)
        {
            bool unused;
            // Same dispatch as ParseJson with the broken flag dropped, so bad JSON yields an empty
            // map.
            return ParseJson(text, out unused);
        }

        /// <summary>
        /// 解析设置档：以 '{' 开头的按 JSON 对象解析，否则按旧的 key=value 格式解析。
        /// JSON 解析失败或不是对象时 broken 为 true。
        /// </summary>
        internal static Dictionary<string, string> ParseJson(string text, out bool broken)
        {
            broken = false;
            if (string.IsNullOrEmpty(text)) return Empty();
            string head = text.TrimStart();
            if (head.Length == 0) return Empty();
            // Text whose first non-whitespace character is not '{' goes to the key=value reader,
            // and broken stays false.
            if (head[0] != '{') return ParseLegacy(text);

            var map = Empty();
            try
            {
                var o = JsonCodec.Parse(text) as Dictionary<string, object>;
                // A valid JSON value that is not an object, such as an array, marks the text
                // broken.
                if (o == null) { broken = true; return map; }
                // Each entry is flattened to a string; keys differing only in case collapse to the
                // last one, and values of other kinds such as null, arrays or objects are dropped.
                foreach (var kv in o)
                {
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    var s = kv.Value as string;
                    if (s != null) { map[kv.Key] = s; continue; }
                    // 布尔收成 1/0；整数值写成整数串，其余数值用 R 格式
                    if (kv.Value is bool) map[kv.Key] = ((bool)kv.Value) ? "1" : "0";
                    else if (kv.Value is double)
                    {
                        double d = (double)kv.Value;
                        // Example: 1280.0 gives "1280" and 0.5 gives "0.5"; the 1e15 bound keeps
                        // the cast to long within the range where doubles hold integers exactly.
                        map[kv.Key] = (d == Math.Floor(d) && Math.Abs(d) < 1e15) ?
                            ((long)d).ToString(CultureInfo.InvariantCulture) :
                            d.ToString("R", CultureInfo.InvariantCulture);
                    }
                }
            }
            catch { broken = true; return Empty(); }
            return map;
        }

        private static Dictionary<string, string> ParseLegacy(string text)
        {
            var map = Empty();
            if (string.IsNullOrEmpty(text)) return map;
            // CRLF, lone CR and LF are all treated as line breaks.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                // The first '=' splits key from value, so "a = b=c" gives key a and value b=c; a
                // line starting with '=' is skipped.
                if (eq <= 0) continue;
                var k = line.Substring(0, eq).Trim();
                var v = line.Substring(eq + 1).Trim();
                if (k.Length == 0) continue;
                // A repeated key, in any letter case, keeps the last value.
                map[k] = v;
            }
            return map;
        }

        public static string Format(Dictionary<string, string> map)
        {
            var o = new Dictionary<string, object>();
            if (map != null)
                foreach (var kv in map.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    // Line breaks become spaces, so a reloaded value can differ from the saved
                    // one; null becomes an empty string.
                    o[kv.Key] = (kv.Value ?? "").Replace("\r", " ").Replace("\n", " ");
                }
            return JsonCodec.SerializeFormatted(o, true);
        }
    }
}
