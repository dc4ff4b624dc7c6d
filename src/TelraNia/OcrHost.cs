/*
 * Runs offline OCR on a bitmap with one of two local engines: the built-in Windows OCR through
 * SystemOcr, and a Tesseract install that TesseractRunner drives. It also reports in localized
 * text whether each engine is usable. The Tesseract folder is never stored. Every read of
 * PluginDir and the paths built from it re-reads the settings "ocr_dir" and "ocr_dir_detected" and
 * re-checks the disk, so status follows the current files. Only two things are cached: version
 * strings, keyed by executable timestamp, and a DLL-missing flag, keyed by a timestamp stamp.
 * Recognition goes through one semaphore, tries the native engine first and the extension second,
 * and counts as success only when non-blank text comes back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Licensing;

#pragma warning disable CS0618

namespace TelraNia
{
    /// <summary>OCR 识别出来的一个词（带它在图上的位置）。</summary>
    public sealed class OcrWord
    {
        public string Text;
        public Rect Box;
    }

    /// <summary>
    /// Recognition result for one page. RecognizeCoreCancel accepts it only when Text is not null
    /// or whitespace, and otherwise hands the caller null instead.
    /// </summary>
    public sealed class OcrPageText
    {
        public string Text;
        public string Engine;
        /// <summary>引擎返回的行数。</summary>
        public int Lines;

        /// <summary>带图上位置的词。</summary>
        public readonly List<OcrWord> Words = new List<OcrWord>();
    }
}

namespace Licensing
{
    /// <summary>
    /// Scales a rectangle by independent horizontal and vertical factors, multiplying position and
    /// size alike.
    /// </summary>
    internal static class RectScaling
    {
        /// <summary>把框按横、纵两个比例缩放；比例不是正数时原样返回。</summary>
        public static System.Windows.Rect Scale(System.Windows.Rect rect, double scaleX, double scaleY)
        {
            // The negated comparisons also reject NaN, because NaN > 0 is false. For example,
            // scaleX = 2 and scaleY = 0.5 map (10, 20, 30, 40) to (20, 10, 60, 20), while scaleY =
            // 0 or NaN returns the input unchanged.
            if (!(scaleX > 0) || !(scaleY > 0)) return rect;
            return new System.Windows.Rect(rect.X * scaleX, rect.Y * scaleY, rect.Width * scaleX, rect.Height * scaleY);
        }
    }
}

namespace TelraNia
{
    /// <summary>离线 OCR 入口（两个引擎，先试系统 OCR，失败或没跑通再试离线扩展包）。
    /// <para>「系统 OCR」：Windows 自带的 OCR。</para>
    /// <para>「离线扩展包」：Tesseract，装在「可执行文件目录」下的 `plugins\ocr\`、设置里指定的目录或检测到的目录。</para>
    /// <para>全部离线：没有任何网络请求。</para>
    /// </summary>
    public static class OcrHost
    {
        /// <summary>离线扩展包的默认安装位置（`可执行文件目录\plugins\ocr`）。</summary>
        public static string DefaultPluginDir
        {
            // Built from the application base directory, so this path is never blank and
            // ResolvePluginDir always has it as a candidate.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", "ocr"); }
        }

        /// <summary>
        /// Set by MarkDllMissing and only valid while _extDllMissingStamp still matches the current
        /// ExtensionStamp; ExtensionDllMissing clears it otherwise.
        /// </summary>
        private static bool _extDllMissing;
        /// <summary>
        /// Timestamp string recorded when the flag was set, used to detect that the extension files
        /// changed since then.
        /// </summary>
        private static string _extDllMissingStamp;

        /// <summary>
        /// Guards the flag and its stamp together so a reader never sees one updated without the
        /// other.
        /// </summary>
        private static readonly object DllStateLock = new object();
        private static readonly object VerCacheLock = new object();
        /// <summary>
        /// Maps "exe path|last-write ticks" to the probed version text. Keys ignore case to match
        /// Windows paths, and entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, string> VerCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Admits one recognition into the engines at a time. The count of 1 makes concurrent
        /// callers queue instead of running two engines in parallel.
        /// </summary>
        private static readonly SemaphoreSlim EngineGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// One Tesseract folder found by FindInstallations, with its version (empty if unknown),
        /// sorted language names and install state.
        /// </summary>
        internal sealed class OcrEngineInfo
        {
            public string Dir;
            public string Version;
            public List<string> Languages;
            public ExtensionOcrStatus State;
        }

        internal enum OcrSource
        {
            Custom = 0,
            Default = 1,
            Detected = 2,
        }

        internal enum NativeOcrStatus
        {
            Missing = 0,
            NoLanguage = 1,
            Ready = 2,
        }

        /// <summary>
        /// Values follow the order of checks in GetInstallStatus: the first missing piece decides
        /// the status.
        /// </summary>
        internal enum ExtensionOcrStatus
        {
            Missing = 0,
            NoLanguagePack = 1,
            MissingTsv = 2,
            Ready = 3,
        }

        /// <summary>当前用的离线扩展包目录（见 <see cref="ResolvePluginDir"/>）。</summary>
        public static string PluginDir
        {
            // Re-resolved on every access (settings read plus file checks). Callers that need a
            // consistent directory for several steps should resolve once and reuse the value.
            get
            {
                OcrSource source;
                return ResolvePluginDir(out source);
            }
        }

        /// <summary>
        /// Each of these path properties calls PluginDir again, so they can point at different
        /// folders if files change between calls.
        /// </summary>
        public static string TesseractExe
        {
            get { return Path.Combine(PluginDir, "tesseract.exe"); }
        }

        public static string TessDataDir
        {
            get { return Path.Combine(PluginDir, "tessdata"); }
        }

        public static string TsvConfig
        {
            get { return Path.Combine(TessDataDir, "configs", "tsv"); }
        }

        /// <summary>按「自定义 → 默认 → 检测到」的顺序挑当前用的目录：先挑完整可用的，再挑至少有 tesseract.exe 的，都没有就用第一个候选；`source` 是挑中那份的来源。</summary>
        internal static string ResolvePluginDir(out OcrSource source)
        {
            // Blank or unreadable settings come back as "", which AddCandidate skips.
            string custom = GetSetting("ocr_dir");
            string detected = GetSetting("ocr_dir_detected");

            // Candidates are added in priority order, and a path equal to an earlier one (ignoring
            // case) is dropped. For example, a custom dir equal to the default keeps the Custom
            // source.
            var candidates = new List<KeyValuePair<string, OcrSource>>();
            AddCandidate(candidates, custom, OcrSource.Custom);
            AddCandidate(candidates, DefaultPluginDir, OcrSource.Default);
            AddCandidate(candidates, detected, OcrSource.Detected);

            // First pass takes the first candidate whose status is Ready, so a complete detected
            // install beats a custom folder that only has tesseract.exe.
            foreach (var kv in candidates)
            {
                if (GetInstallStatus(kv.Key) == ExtensionOcrStatus.Ready)
                {
                    source = kv.Value;
                    return kv.Key;
                }
            }
            // Second pass settles for any candidate that at least has tesseract.exe, so status
            // messages can name what is missing there.
            foreach (var kv in candidates)
            {
                if (File.Exists(Path.Combine(kv.Key, "tesseract.exe")))
                {
                    source = kv.Value;
                    return kv.Key;
                }
            }
            // The default path is always in the list, so index 0 exists. It is the custom dir if
            // one is set, otherwise the default.
            source = candidates[0].Value;
            return candidates[0].Key;
        }

        private static string GetSetting(string key)
        {
            // Any failure while loading settings is treated as "not set".
            try { return (AppSettings.Get(AppSettings.Load(), key, "") ?? "").Trim(); }
            catch { return ""; }
        }

        /// <summary>
        /// Settings variant: keeps the path text as given and does not check that the folder
        /// exists. The overload further down normalizes paths and requires tesseract.exe.
        /// </summary>
        private static void AddCandidate(List<KeyValuePair<string, OcrSource>> list,
            string path, OcrSource source)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i].Key, path, StringComparison.OrdinalIgnoreCase)) return;
            }
            list.Add(new KeyValuePair<string, OcrSource>(path, source));
        }

        /// <summary>
        /// Checks in order: tesseract.exe, then a tessdata folder with at least one non-osd
        /// .traineddata, then tessdata\configs\tsv. Any exception reports Missing.
        /// </summary>
        internal static ExtensionOcrStatus GetInstallStatus(string dir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dir)) return ExtensionOcrStatus.Missing;
                if (!File.Exists(Path.Combine(dir, "tesseract.exe"))) return ExtensionOcrStatus.Missing;
                string tessdata = Path.Combine(dir, "tessdata");
                if (!Directory.Exists(tessdata)) return ExtensionOcrStatus.NoLanguagePack;
                // A tessdata folder holding only osd.traineddata counts as having no language
                // pack, because ListLanguagesIn drops osd.
                if (ListLanguagesIn(dir).Count == 0) return ExtensionOcrStatus.NoLanguagePack;
                if (!File.Exists(Path.Combine(tessdata, "configs", "tsv"))) return ExtensionOcrStatus.MissingTsv;
                return ExtensionOcrStatus.Ready;
            }
            catch { return ExtensionOcrStatus.Missing; }
        }

        internal static string GetDirDisplayName(string dir)
        {
            try
            {
                // Trailing separators are removed first so "D:\tools\ocr\" yields "ocr". If no
                // name part remains, the original text is shown.
                string trimmed = (dir ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string name = Path.GetFileName(trimmed);
                return string.IsNullOrEmpty(name) ? (dir ?? "") : name;
            }
            catch { return dir ?? ""; }
        }

        internal static string SourceLabel(OcrSource source)
        {
            switch (source)
            {
                case OcrSource.Custom: return Localizer.T("自定义目录");
                case OcrSource.Detected: return Localizer.T("检测到的目录");
                default: return Localizer.T("默认目录");
            }
        }

        internal static string DescribeLocation(OcrSource source, string dir)
        {
            return Localizer.Tf("{0}（{1}）", GetDirDisplayName(dir), SourceLabel(source));
        }

        internal static ExtensionOcrStatus ExtensionStatus
        {
            get { return GetInstallStatus(PluginDir); }
        }

        /// <summary>离线扩展包是否完整可用（tesseract.exe、至少一个语言包和 `tessdata\configs\tsv` 都在）。</summary>
        public static bool ExtensionInstalled
        {
            get { return ExtensionStatus == ExtensionOcrStatus.Ready; }
        }

        /// <summary>
        /// Builds "exeTicks:dirTicks:tessdataTicks" from last-write times, using 0 for any missing
        /// item and "" on error. Any change in these times produces a different stamp.
        /// </summary>
        private static string ExtensionStamp()
        {
            try
            {
                long exeTicks = File.Exists(TesseractExe)
                    ? File.GetLastWriteTimeUtc(TesseractExe).Ticks : 0L;
                long dirTicks = Directory.Exists(PluginDir)
                    ? Directory.GetLastWriteTimeUtc(PluginDir).Ticks : 0L;
                long tessTicks = Directory.Exists(TessDataDir)
                    ? Directory.GetLastWriteTimeUtc(TessDataDir).Ticks : 0L;
                return exeTicks + ":" + dirTicks + ":" + tessTicks;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Records the current stamp with the flag, so the flag lasts only until tesseract.exe or
        /// the plugin or tessdata folders change.
        /// </summary>
        internal static void MarkDllMissing()
        {
            lock (DllStateLock)
            {
                _extDllMissingStamp = ExtensionStamp();
                _extDllMissing = true;
            }
        }

        /// <summary>
        /// Clears a stale flag when it is read: if the stamp differs from the one saved by
        /// MarkDllMissing, it resets and returns false.
        /// </summary>
        internal static bool ExtensionDllMissing
        {
            get
            {
                lock (DllStateLock)
                {
                    if (!_extDllMissing) return false;
                    if (!string.Equals(_extDllMissingStamp, ExtensionStamp(), StringComparison.Ordinal))
                    {
                        _extDllMissing = false;
                        return false;
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Builds the user-facing reason the extension cannot be used, adding the folder and its
        /// source when it is not the default one.
        /// </summary>
        internal static string GetMissingMessage()
        {
            OcrSource source;
            string dir = ResolvePluginDir(out source);
            // Status comes from a fresh resolve through ExtensionStatus, separate from the dir
            // resolved above. Every non-language, non-tsv state falls to the tesseract.exe
            // message, worded by source.
            switch (ExtensionStatus)
            {
                case ExtensionOcrStatus.NoLanguagePack:
                    return With(Localizer.T("离线扩展包缺少语言包（tessdata 里需要 chi_sim.traineddata 与 eng.traineddata）"), source, dir);
                case ExtensionOcrStatus.MissingTsv:
                    return With(Localizer.T("离线扩展包缺少 tessdata\\configs\\tsv（Tesseract 的 TSV 输出配置；少了它会返回空结果）"), source, dir);
                default:
                    if (source == OcrSource.Custom) return Localizer.Tf("未在自定义目录「{0}」里找到 tesseract.exe", GetDirDisplayName(dir));
                    if (source == OcrSource.Detected) return Localizer.Tf("未在检测到的目录「{0}」里找到 tesseract.exe", GetDirDisplayName(dir));
                    return Localizer.T("未安装离线扩展包（plugins\\ocr\\ 里没有 tesseract.exe）");
            }
        }

        /// <summary>只在非默认目录时追加「目录：xxx」。</summary>
        private static string With(string text, OcrSource source, string dir)
        {
            if (source == OcrSource.Default) return text;
            return text + " " + Localizer.Tf("（目录：{0}）", DescribeLocation(source, dir));
        }

        /// <summary>离线扩展包的语言包，取 `PluginDir` 下 `tessdata/*.traineddata` 的文件名（不含 osd）。</summary>
        internal static List<string> ListLanguages()
        {
            return ListLanguagesIn(PluginDir);
        }

        /// <summary>
        /// Lists the language names (file names without .traineddata) in dir\tessdata, skipping osd
        /// in any case. Returns an empty list if the folder is missing; if an error stops the loop,
        /// only the names read so far come back.
        /// </summary>
        internal static List<string> ListLanguagesIn(string dir)
        {
            var names = new List<string>();
            try
            {
                string tess = Path.Combine(dir ?? "", "tessdata");
                if (!Directory.Exists(tess)) return names;
                foreach (string f in Directory.GetFiles(tess, "*.traineddata"))
                {
                    string n = Path.GetFileNameWithoutExtension(f);
                    if (string.IsNullOrEmpty(n)) continue;
                    if (string.Equals(n, "osd", StringComparison.OrdinalIgnoreCase)) continue;
                    names.Add(n);
                }
                // Sorted ignoring case, so the list and ExtensionLanguages come out in a stable
                // order.
                names.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Builds Tesseract's "-l" style value. It keeps only chi_sim and eng when either is
        /// present, and otherwise joins every name with '+'.
        /// </summary>
        internal static string BuildLanguageArg(IEnumerable<string> names)
        {
            var list = new List<string>();
            if (names != null)
            {
                foreach (string n in names)
                {
                    if (string.IsNullOrEmpty(n)) continue;
                    if (string.Equals(n, "osd", StringComparison.OrdinalIgnoreCase)) continue;
                    // Duplicates are removed with the default case-sensitive comparison, while osd
                    // is skipped in any case.
                    if (!list.Contains(n)) list.Add(n);
                }
            }
            bool hasChi = list.Contains("chi_sim");
            bool hasEng = list.Contains("eng");
            // Worked cases: {eng, deu, chi_sim} gives "chi_sim+eng"; {deu, eng} gives "eng" and
            // drops deu; {deu, fra} gives "deu+fra". {Eng} also gives "Eng", because the
            // chi_sim/eng checks are case-sensitive. Null or empty input gives "".
            if (hasChi && hasEng) return "chi_sim+eng";
            if (hasChi) return "chi_sim";
            if (hasEng) return "eng";
            if (list.Count > 0) return string.Join("+", list);
            return "";
        }

        /// <summary>离线扩展包支持的语言（`chi_sim,eng` 这样逗号连接），没有就是空。</summary>
        public static string ExtensionLanguages
        {
            get
            {
                // Comma-joined for display, unlike the '+' form BuildLanguageArg produces for the
                // engine.
                var names = ListLanguages();
                return names.Count == 0 ? "" : string.Join(",", names);
            }
        }

        /// <summary>系统 OCR（Windows 自带的引擎）是否可用；读取出错就当不可用。</summary>
        public static bool NativeAvailable
        {
            get
            {
                try { return SystemOcr.IsOcrAvailable(); }
                catch { return false; }
            }
        }

        /// <summary>系统 OCR 支持的语言（逗号连接），取不到就空。</summary>
        public static string NativeLanguages
        {
            get
            {
                try { return SystemOcr.GetAvailableLanguageTags(); }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Separates "no OCR on this Windows" from "OCR present but no recognition language
        /// installed". Any failure counts as Missing.
        /// </summary>
        internal static NativeOcrStatus NativeStatus
        {
            get
            {
                try
                {
                    if (SystemOcr.IsOcrAvailable()) return NativeOcrStatus.Ready;
                    bool supported;
                    // Load failures of the OCR types count as unsupported, which yields Missing.
                    try { supported = SystemOcr.IsOcrSupported(); }
                    catch (TypeLoadException) { supported = false; }
                    catch { supported = false; }
                    return supported ? NativeOcrStatus.NoLanguage : NativeOcrStatus.Missing;
                }
                catch { return NativeOcrStatus.Missing; }
            }
        }

        /// <summary>系统 OCR 或离线扩展包任一可用即为真。</summary>
        public static bool AnyAvailable
        {
            get { return NativeAvailable || ExtensionInstalled; }
        }

        /// <summary>能用的离线 OCR 情况一句话。</summary>
        public static string StatusLine()
        {
            // Combines the native and extension states into one line joined by a full-width bar,
            // e.g. "<native state>｜<extension state>".
            string sys;
            switch (NativeStatus)
            {
                case NativeOcrStatus.Ready: sys = Localizer.Tf("系统 OCR 可用（{0}）", NativeLanguages); break;
                case NativeOcrStatus.NoLanguage: sys = Localizer.T("系统 OCR 不可用（Windows 里没有安装识别语言）"); break;
                default: sys = Localizer.T("系统 OCR 不可用（这套 Windows 没有系统 OCR）"); break;
            }
            OcrSource src;
            string dir = ResolvePluginDir(out src);
            string ext;
            switch (ExtensionStatus)
            {
                case ExtensionOcrStatus.Ready:
                    ext = ExtensionDllMissing
                        ? Localizer.T("离线扩展包缺依赖 DLL（tesseract.exe 同目录的 DLL 不全）")
                        : Localizer.Tf("离线扩展包可用（{0}；{1}）", ExtensionLanguages, DescribeLocation(src, dir));
                    break;
                case ExtensionOcrStatus.NoLanguagePack:
                    ext = With(Localizer.T("离线扩展包缺少语言包（tessdata 里需要 chi_sim.traineddata 与 eng.traineddata）"), src, dir);
                    break;
                case ExtensionOcrStatus.MissingTsv:
                    ext = With(Localizer.T("离线扩展包缺少 tessdata\\configs\\tsv（Tesseract 的 TSV 输出配置；少了它会返回空结果）"), src, dir);
                    break;
                default:
                    if (src == OcrSource.Custom) ext = Localizer.Tf("未在自定义目录「{0}」里找到 tesseract.exe", GetDirDisplayName(dir));
                    else if (src == OcrSource.Detected) ext = Localizer.Tf("未在检测到的目录「{0}」里找到 tesseract.exe", GetDirDisplayName(dir));
                    else ext = Localizer.T("未安装离线扩展包（plugins\\ocr\\ 里没有 tesseract.exe）");
                    break;
            }
            // This full line is also appended to the "no OCR engine" error in RecognizeCoreCancel.
            return sys + "｜" + ext;
        }

        /// <summary>离线扩展包当前状态的简短标签；不是默认目录时附上来源。</summary>
        internal static string GetExtensionLabel()
        {
            OcrSource src;
            // Called only to learn the source. The status below is resolved again through
            // ExtensionStatus.
            ResolvePluginDir(out src);
            string label;
            switch (ExtensionStatus)
            {
                case ExtensionOcrStatus.Ready:
                    label = ExtensionDllMissing ? Localizer.T("OCR 扩展包：缺依赖 DLL") : Localizer.T("OCR 扩展包：已装");
                    break;
                case ExtensionOcrStatus.NoLanguagePack: label = Localizer.T("OCR 扩展包：缺语言包"); break;
                case ExtensionOcrStatus.MissingTsv: label = Localizer.T("OCR 扩展包：缺 configs\\tsv"); break;
                default: label = Localizer.T("OCR 扩展包：缺 tesseract.exe"); break;
            }
            // Adds the source label, e.g. custom or detected, only when the folder is not the
            // default one.
            if (src != OcrSource.Default) return label + Localizer.Tf("（{0}）", SourceLabel(src));
            return label;
        }

        /// <summary>当前目录的扩展包明细：目录、来源、版本（读 `--version`）和语言包。</summary>
        internal static string BuildDiagnostics()
        {
            OcrSource src;
            string dir = ResolvePluginDir(out src);
            var langs = ListLanguagesIn(dir);
            string ver = GetVersion(dir);
            // Four lines joined by "\n": directory, source, version (or unknown), and language
            // packs (or none).
            return Localizer.Tf("目录：{0}", dir) + "\n" +
                   Localizer.Tf("来源：{0}", SourceLabel(src)) + "\n" +
                   (ver.Length > 0 ? Localizer.Tf("版本：{0}", ver) : Localizer.T("版本：未知")) + "\n" +
                   (langs.Count > 0 ? Localizer.Tf("语言包：{0}", string.Join(", ", langs)) : Localizer.T("语言包：没有"));
        }

        internal static string GetVersion(string dir)
        {
            string exe;
            try
            {
                exe = Path.Combine(dir ?? "", "tesseract.exe");
                if (!File.Exists(exe)) return "";
                // The key includes the executable's write time, so replacing tesseract.exe forces
                // a new probe. An empty result is cached too and kept until the timestamp changes.
                string key = exe + "|" + File.GetLastWriteTimeUtc(exe).Ticks;
                lock (VerCacheLock)
                {
                    string cached;
                    if (VerCache.TryGetValue(key, out cached)) return cached;
                }
                // The lock is not held during the probe, so two callers may both run it. The later
                // write to the cache simply wins.
                string probed = ProbeVersionBlocking(exe);
                lock (VerCacheLock)
                {
                    VerCache[key] = probed;
                }
                return probed;
            }
            catch { return ""; }
        }

        private static string ProbeVersionBlocking(string exe)
        {
            try
            {
                // Runs "tesseract.exe --version" hidden, with its own folder as the working
                // directory so DLLs next to it can be found, and both output streams redirected
                // for reading.
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = "--version",
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return "";
                    // 两边都必须同时排空——只读 StandardOutput、WaitForExit 之后再读 StandardError
                    // 在 stderr 输出较多时会卡到 5 秒超时。
                    Task<string> outTask = p.StandardOutput.ReadToEndAsync();
                    Task<string> errTask = p.StandardError.ReadToEndAsync();
                    // On a 5-second timeout the process is killed and "" is returned; failure to
                    // kill is ignored.
                    if (!p.WaitForExit(5000)) { try { p.Kill(); } catch { } return ""; }
                    string stdout; try { stdout = outTask.GetAwaiter().GetResult(); } catch { stdout = ""; }
                    string stderr; try { stderr = errTask.GetAwaiter().GetResult(); } catch { stderr = ""; }
                    // Prefers stdout and falls back to stderr. A first line of the form "tesseract
                    // <version>" is reduced to the part after the prefix.
                    string raw = FirstNonEmptyLine(stdout);
                    if (raw.Length == 0) raw = FirstNonEmptyLine(stderr);
                    if (raw.StartsWith("tesseract ", StringComparison.OrdinalIgnoreCase))
                        raw = raw.Substring("tesseract ".Length).Trim();
                    return raw;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Splits on '\n' only. Trim then removes any '\r', so Windows line endings still work.
        /// </summary>
        private static string FirstNonEmptyLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            foreach (string line in text.Split(new[] { '\n' }))
            {
                string trimmed = line.Trim();
                if (trimmed.Length > 0) return trimmed;
            }
            return "";
        }

        /// <summary>在本机查找已装的 tesseract.exe：`PATH` 里的每个目录，以及 `Program Files`、`Program Files (x86)`、`LOCALAPPDATA\Programs` 下的 `Tesseract-OCR`；去重后列出目录、版本、语言包和状态。</summary>
        internal static List<OcrEngineInfo> FindInstallations()
        {
            var list = new List<string>();
            try
            {
                // Each PATH entry is trimmed of spaces and quotes. The scan overload of
                // AddCandidate keeps only entries that really contain tesseract.exe.
                foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(new[] { ';' }))
                    AddCandidate(list, dir.Trim().Trim(new[] { '"' }));
            }
            catch { }
            // These usual install folders are checked after PATH. JoinPath returns null when the
            // variable is unset, and AddCandidate ignores null.
            AddCandidate(list, JoinPath("ProgramFiles"));
            AddCandidate(list, JoinPath("ProgramFiles(x86)"));
            AddCandidate(list, JoinPath("LOCALAPPDATA", "Programs"));

            var items = new List<OcrEngineInfo>();
            foreach (string dir in list)
            {
                List<string> langs = ListLanguagesIn(dir);
                items.Add(new OcrEngineInfo
                {
                    Dir = dir,
                    Version = GetVersion(dir),
                    Languages = langs,
                    State = GetInstallStatus(dir),
                });
            }
            return items;
        }

        /// <summary>
        /// Gives %envName%\tail...\Tesseract-OCR, e.g. LOCALAPPDATA plus "Programs" gives
        /// ...\Programs\Tesseract-OCR.
        /// </summary>
        private static string JoinPath(string envName, params string[] tail)
        {
            try
            {
                string baseDir = Environment.GetEnvironmentVariable(envName);
                if (string.IsNullOrWhiteSpace(baseDir)) return null;
                var parts = new List<string> { baseDir };
                parts.AddRange(tail);
                parts.Add("Tesseract-OCR");
                return Path.Combine(parts.ToArray());
            }
            catch { return null; }
        }

        /// <summary>
        /// Scan variant: a relative entry is resolved against the current directory. The folder is
        /// kept only if tesseract.exe is there, and repeats are dropped ignoring case. Invalid path
        /// text is skipped silently.
        /// </summary>
        private static void AddCandidate(List<string> list, string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return;
            try
            {
                string full = Path.GetFullPath(dir);
                if (!File.Exists(Path.Combine(full, "tesseract.exe"))) return;
                foreach (string existing in list)
                {
                    if (string.Equals(existing, full, StringComparison.OrdinalIgnoreCase)) return;
                }
                list.Add(full);
            }
            catch { }
        }

        /// <summary>对一张位图做离线 OCR：先试系统 OCR，拿不到文字再试离线扩展包（Tesseract）。取到一段非空文字才算成功。
        /// <para>失败时 `error` 说明原因（哪个引擎没装、引擎跑通了但没认出文字等）。</para></summary>
        public static bool TryRecognize(BitmapSource bmp, out OcrPageText res, out string error)
        {
            // Discards the ran-fine flag, so callers see only success or failure plus the error
            // text.
            bool fell;
            return TryRecognizeWithStatus(bmp, out res, out error, out fell);
        }

        /// <summary><see cref="TryRecognize"/> 的扩展版：`ranFine=true` 表示引擎跑通了，只是没认出文字。</summary>
        public static bool TryRecognizeWithStatus(BitmapSource bmp, out OcrPageText res, out string error,
            out bool ranFine)
        {
            bool cancelled;
            // Uses CancellationToken.None, so cancelled is always false on this path.
            return TryRecognizeWithStatusCancel(bmp, CancellationToken.None, out res, out error, out ranFine, out cancelled);
        }

        /// <summary>`TryRecognizeWithStatus` 的带 `CancellationToken` 版：在进入引擎前和两个引擎之间检查取消。
        /// <para>同一时刻只有一次识别进入引擎；已经在跑的引擎不会被中断。</para>
        /// <para>`cancelled` = true 时 `error = "已取消"`。</para></summary>
        public static bool TryRecognizeWithStatusCancel(BitmapSource bmp, CancellationToken ct,
            out OcrPageText res, out string error, out bool ranFine, out bool cancelled)
        {
            res = null;
            error = null;
            cancelled = false;
            // Input is checked before taking the gate, so bad images never wait behind a running
            // recognition.
            if (bmp == null)
            {
                error = Localizer.T("没有可识别的图像");
                ranFine = false;
                return false;
            }
            // Images under 8 pixels in either dimension are rejected, e.g. 600×7.
            if (bmp.PixelWidth < 8 || bmp.PixelHeight < 8)
            {
                error = Localizer.T("图像太小，无法识别");
                ranFine = false;
                return false;
            }

            ranFine = false;
            // ranFine is assigned before this early return because out parameters must be set on
            // every path.
            if (ct.IsCancellationRequested) { cancelled = true; error = Localizer.T("已取消"); return false; }
            // 同一时刻只让一次识别进引擎；拿到闸门后还会再查一次取消。
            EngineGate.Wait();
            try
            {
                // The gate is released in finally, so an exception from an engine cannot leave it
                // held and block later calls.
                return RecognizeCoreCancel(bmp, ct, out res, out error, out ranFine, out cancelled);
            }
            finally { EngineGate.Release(); }
        }

        private static bool RecognizeCoreCancel(BitmapSource bmp, CancellationToken ct,
            out OcrPageText res, out string error, out bool ranFine, out bool cancelled)
        {
            res = null;
            error = null;
            cancelled = false;
            ranFine = false;
            if (ct.IsCancellationRequested) { cancelled = true; error = Localizer.T("已取消"); return false; }

            // The native engine runs first. A non-blank result returns at once and the extension
            // is never started.
            if (NativeAvailable)
            {
                string nativeRawError;
                bool nativeCancelled;
                bool nativeOk = SystemOcr.TryRecognizePageCancellable(bmp, ct, out res, out nativeRawError, out nativeCancelled);
                if (nativeCancelled)
                {
                    cancelled = true;
                    error = Localizer.T("已取消");
                    return false;
                }
                if (nativeOk && res != null && !string.IsNullOrWhiteSpace(res.Text))
                    return true;
                // An empty result from the native engine sets ranFine. A native failure keeps its
                // raw error, which the extension step may later replace.
                if (nativeOk) ranFine = true;
                else error = nativeRawError;
            }

            if (ct.IsCancellationRequested) { cancelled = true; error = Localizer.T("已取消"); return false; }
            // ExtensionInstalled checks only the files on disk, not the DLL-missing flag.
            if (ExtensionInstalled)
            {
                string extError;
                bool extCancelled;
                bool extOk = TesseractRunner.TryRecognizeCancellable(bmp, ct, out res, out extError, out extCancelled);
                if (extCancelled)
                {
                    cancelled = true;
                    error = Localizer.T("已取消");
                    return false;
                }
                if (extOk && res != null && !string.IsNullOrWhiteSpace(res.Text))
                    return true;
                // An empty extension result clears any native error. A failure without a message
                // also clears it, so the final message then comes from the fallbacks below.
                if (extOk)
                {
                    ranFine = true;
                    error = null;
                }
                else if (!string.IsNullOrEmpty(extError)) error = extError;
                else error = null;
            }

            // Worked cases: native ran empty and the extension is absent gives "no text
            // recognized". Native failed with error X and no extension gives X. Neither engine is
            // available gives "no OCR engine" plus StatusLine.
            if (ranFine && string.IsNullOrEmpty(error))
                error = Localizer.T("没有识别到文字（引擎跑通了，但这一页没有可用的识别结果）");
            else if (string.IsNullOrEmpty(error))
                error = Localizer.T("没有可用的 OCR 引擎。") + " " + StatusLine();
            // Any result with blank text is dropped, so on failure res is always null.
            res = null;
            return false;
        }

        /// <summary>隔行隔列抽样比较每个像素和第一个像素的颜色：与它相差超过 40 的像素占比不低于 0.05% 时返回真（图上有明显的色差）；图像为空、太小或读取出错时返回假。</summary>
        internal static bool HasInk(BitmapSource bmp)
        {
            if (bmp == null) return false;
            try
            {
                int w = bmp.PixelWidth, h = bmp.PixelHeight;
                if (w < 8 || h < 8) return false;
                BitmapSource src = bmp;
                // Converted to Bgra32 so every pixel is four bytes and the offsets below hold for
                // any source format. Alpha (byte 3) is never compared.
                if (src.Format != System.Windows.Media.PixelFormats.Bgra32)
                {
                    var conv = new FormatConvertedBitmap();
                    conv.BeginInit();
                    conv.Source = src;
                    conv.DestinationFormat = System.Windows.Media.PixelFormats.Bgra32;
                    conv.EndInit();
                    src = conv;
                }
                int stride = w * 4;
                byte[] px = new byte[stride];
                // Samples at most about 400 steps per axis, e.g. h = 1200 gives stepY = 3, about
                // 400 rows, and w = 1000 gives stepX = 2, 500 columns.
                int stepY = Math.Max(1, h / 400), stepX = Math.Max(1, w / 400);
                long n = 0, diff = 0;
                byte r0 = 0, g0 = 0, b0 = 0; bool first = false;
                for (int y = 0; y < h; y += stepY)
                {
                    // Copies one full row at a time into a buffer of w*4 bytes, so memory use does
                    // not grow with image height.
                    src.CopyPixels(new System.Windows.Int32Rect(0, y, w, 1), px, stride, 0);
                    for (int x = 0; x < w; x += stepX)
                    {
                        int o = x * 4;
                        byte r = px[o], g = px[o + 1], b = px[o + 2];
                        // The reference colour is the first sample, the top-left pixel. A page
                        // whose corner is dark is judged against that dark colour.
                        if (!first) { r0 = r; g0 = g; b0 = b; first = true; }
                        // A sample differs when any one channel differs from the reference by more
                        // than 40.
                        n++; if (Math.Abs(r - r0) > 40 || Math.Abs(g - g0) > 40 || Math.Abs(b - b0) > 40) diff++;
                    }
                }
                // diff*2000 < n means under 0.05% differ. With n = 200000 samples, at least 100
                // differing ones are needed to return true.
                return n > 0 && !(diff * 2000 < n);
            }
            catch { return false; }
        }
    }
}
