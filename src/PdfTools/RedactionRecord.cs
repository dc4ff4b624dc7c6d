/*
 * Saves reviewed redaction candidates with a fingerprint of their source file and reads them back.
 * TrySave builds a dictionary tree holding the absolute source path, its SHA-256 and length, the
 * rule ids, and each candidate's page, rule, mask, OCR flag and rectangles rounded to two
 * decimals. It serializes the tree through JsonCodec and writes it via AtomicFile next to the
 * source. TryLoad parses that tree, refusing unknown versions, hashes that are not 64 characters
 * long, negative pages and rectangle arrays without four entries, then fills the public fields.
 * Callers check MatchesContent against the file bytes before taking GetEraseRegionsByPage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using TelraNia;
using App.Redaction;
using Licensing;
using Rendering;

namespace PdfTools
{
    /// <summary>
    /// 复核记录：把复核确认过的候选连同源文件指纹存成文件，关掉软件重开后可以继续复核。
    ///
    /// 记录对应一份源文件：源文件的 SHA-256 和大小收在记录里，对不上就不往下走。
    /// 记录文件与源文件同目录，命名是 源文件名.annoredact。
    /// </summary>
    internal sealed class RedactionRecord
    {
        public const int Version = 1;
        public const string Extension = ".annoredact";
        /// <summary>
        /// Byte length of the source, compared before the hash in MatchesContent.
        /// </summary>
        public long Size;

        /// <summary>记录文件的路径：源文件路径 + .annoredact。只拼路径，不判断是否存在。</summary>
        public static string ToRecordPath(string sourcePath) => sourcePath + Extension;

        /// <summary>字节级别 SHA-256 十六进制串（小写）。</summary>
        public static string ComputeSha256(byte[] data)
        {
            if (data == null) return "";
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(data);
                // BitConverter yields dash-separated upper-case pairs; removing dashes and
                // lower-casing gives 64 hex characters for the 32-byte hash, the length TryLoad
                // checks.
                return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>以 16 字节随机盐加在数据前，算出带盐的 SHA-256。</summary>
        /// <param name="saltHex">所用盐的小写十六进制串（32 字符）。</param>
        public static string ComputeSaltedHash(byte[] data, out string saltHex)
        {
            saltHex = "";
            if (data == null) return "";
            var salt = new byte[16];
            // A fresh random salt on each call, so two calls on the same data give different
            // hashes; the returned saltHex is needed to reproduce one.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            var sb = new StringBuilder(salt.Length * 2);
            foreach (byte b in salt) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            saltHex = sb.ToString();
            // The hash input is the salt followed by the data.
            var mixed = new byte[salt.Length + data.Length];
            Buffer.BlockCopy(salt, 0, mixed, 0, salt.Length);
            Buffer.BlockCopy(data, 0, mixed, salt.Length, data.Length);
            return ComputeSha256(mixed);
        }

        /// <summary>
        /// 把候选写进与源文件同目录的记录文件；写不进去时返回 false 并给出原因。
        /// </summary>
        public static bool TrySave(string sourcePath, byte[] sourceData, IList<MatchResult> candidates, IList<string> ruleIds, out string err)
        {
            err = null;
            // Checks run in this order and stop at the first failure with err set.
            if (string.IsNullOrEmpty(sourcePath)) { err = Localizer.T("没有源文件路径"); return false; }
            if (sourceData == null) { err = Localizer.T("没有源文件内容"); return false; }
            if (candidates == null || candidates.Count == 0) { err = Localizer.T("没有通过复核的候选"); return false; }

            // The stored path is made absolute, and size plus hash let a later load tell whether
            // the source has changed.
            var file = new Dictionary<string, object>
            {
                { "path", Path.GetFullPath(sourcePath) },
                { "sha256", ComputeSha256(sourceData) },
                { "size", (long)sourceData.Length },
            };
            var cands = new List<object>();
            foreach (var c in candidates)
            {
                // Candidates without rectangles are left out since they have nothing to erase.
                if (c == null || c.Rects.Count == 0) continue;
                var rs = new List<object>();
                foreach (var r in c.Rects)
                {
                    // Each rectangle becomes an [x, y, width, height] array rounded to two
                    // decimals, the four-element shape TryLoad requires.
                    var item = new List<object> { Math.Round(r.X, 2), Math.Round(r.Y, 2), Math.Round(r.Width, 2), Math.Round(r.Height, 2) };
                    rs.Add(item);
                }
                cands.Add(new Dictionary<string, object>
                {
                    { "page", c.Page },                       // 源文件里的物理纸张页号
                    { "rule", c.RuleId },                     // 候选来自哪个规则
                    { "mask", c.Masked ?? "" },               // 掩码串
                    { "fromOcr", c.FromOcr },
                    { "rects", rs },
                });
            }
            var rules = new List<object>();
            if (ruleIds != null) foreach (var r in ruleIds) rules.Add(r);

            // createdAt is local time in the sortable "s" format, without a time zone.
            var root = new Dictionary<string, object>
            {
                { "version", Version },
                { "tool", "TelraNia" },
                { "createdAt", DateTime.Now.ToString("s", CultureInfo.InvariantCulture) },
                { "file", file },
                { "rules", rules },
                { "candidates", cands },
            };

            try
            {
                string path = ToRecordPath(sourcePath);
                string json = JsonCodec.SerializeFormatted(root, true);
                // AtomicFile hands the lambda the path to write, which gets UTF-8 without a BOM;
                // any exception from serializing or writing becomes err.
                AtomicFile.WriteAtomic(path, target => File.WriteAllText(target, json, new UTF8Encoding(false)));
                return true;
            }
            catch (Exception ex)
            {
                err = Localizer.Tf("复核记录写不进去：{0}", ex.Message);
                return false;
            }
        }

        /// <summary>读取记录文件；版本不认识、哈希无效或没有可用候选时返回 false。</summary>
        public static bool TryLoad(string recordPath, out RedactionRecord record, out string err)
        {
            record = null;
            err = null;
            // A nonexistent file is reported before any parsing.
            if (string.IsNullOrEmpty(recordPath) || !File.Exists(recordPath))
            { err = Localizer.T("找不到复核记录（.annoredact）"); return false; }

            try
            {
                string json = File.ReadAllText(recordPath, Encoding.UTF8);
                var root = JsonCodec.AsObject(JsonCodec.Parse(json), "复核记录的根");
                int version = JsonCodec.AsInt(JsonCodec.GetValue(root, "version"), "version", 1);
                // Any version other than the current constant is refused.
                if (version != Version)
                {
                    err = Localizer.Tf("复核记录版本不认识（{0}）", version);
                    return false;
                }

                var file = JsonCodec.AsObject(JsonCodec.GetValue(root, "file"), "file");
                var loaded = new RedactionRecord
                {
                    SourcePath = JsonCodec.AsText(JsonCodec.GetValue(file, "path"), "path", ""),
                    Sha256 = JsonCodec.AsText(JsonCodec.GetValue(file, "sha256"), "sha256", ""),
                    Size = (long)JsonCodec.AsNumber(JsonCodec.GetValue(file, "size"), "size", 0d),
                    CreatedAt = JsonCodec.AsText(JsonCodec.GetValue(root, "createdAt"), "createdAt", ""),
                    Tool = JsonCodec.AsText(JsonCodec.GetValue(root, "tool"), "tool", ""),
                };
                // Only the length is checked here; the real comparison against file bytes happens
                // in MatchesContent.
                if (loaded.Sha256.Length != 64)
                {
                    err = Localizer.T("复核记录没有有效的源文件哈希");
                    return false;
                }

                object rulesObj = JsonCodec.GetValue(root, "rules");
                // The rules array is optional, and non-string or empty entries are dropped.
                if (rulesObj != null)
                {
                    foreach (var r in JsonCodec.AsArray(rulesObj, "rules"))
                    {
                        var rid = r as string;
                        if (!string.IsNullOrEmpty(rid)) loaded.RuleIds.Add(rid);
                    }
                }

                foreach (var cObj in JsonCodec.AsArray(JsonCodec.GetValue(root, "candidates"), "candidates"))
                {
                    var c = JsonCodec.AsObject(cObj, "");
                    var cand = new MatchResult
                    {
                        Page = JsonCodec.AsInt(JsonCodec.GetValue(c, "page"), "page", -1),   // 起算 0，-1 = 解析不出来
                        RuleId = JsonCodec.AsText(JsonCodec.GetValue(c, "rule"), "rule", ""),
                        Masked = JsonCodec.AsText(JsonCodec.GetValue(c, "mask"), "mask", ""),
                        FromOcr = JsonCodec.AsBool(JsonCodec.GetValue(c, "fromOcr"), "fromOcr", false),
                    };
                    // A bad page fails the whole load rather than skipping that candidate.
                    if (cand.Page < 0) { err = Localizer.T("复核记录里有不成立的页号"); return false; }
                    foreach (var robj in JsonCodec.AsArray(JsonCodec.GetValue(c, "rects"), "rects"))
                    {
                        var arr = JsonCodec.AsArray(robj, "rect");
                        // A wrong-sized rectangle array also fails the whole load, whereas the
                        // check below skips just one rectangle.
                        if (arr.Count != 4) { err = Localizer.T("复核记录里有不成立的矩形"); return false; }
                        double x = JsonCodec.AsNumber(arr[0], "x", 0d), y = JsonCodec.AsNumber(arr[1], "y", 0d);
                        double ww = JsonCodec.AsNumber(arr[2], "w", 0d), h = JsonCodec.AsNumber(arr[3], "h", 0d);
                        // e.g. [10, 20, 0, 5] is skipped because its width is 0.
                        if (double.IsNaN(x) || double.IsNaN(y) || ww <= 0 || h <= 0) continue;   // 矩形不成立就跳过这个矩形
                        cand.Rects.Add(new Rect(x, y, ww, h));
                    }
                    // Candidates whose rectangles were all skipped are dropped.
                    if (cand.Rects.Count > 0) loaded.Candidates.Add(cand);
                }
                if (loaded.Candidates.Count == 0)
                { err = Localizer.T("复核记录里没有可执行的候选"); return false; }

                record = loaded;
                return true;
            }
            catch (Exception ex)
            {
                // Parse and type errors from JsonCodec end here, leaving record null.
                err = Localizer.Tf("复核记录读不了：{0}", ex.Message);
                return false;
            }
        }

        /// <summary>传进来的内容是不是记录对应的那份源文件：大小和哈希都要一致。</summary>
        public bool MatchesContent(byte[] data)
        {
            if (data == null) return false;
            // Lengths are compared first, so hashing runs only when sizes agree; the
            // case-insensitive compare also accepts an upper-case stored hash.
            return Size == data.Length && string.Equals(Sha256, ComputeSha256(data), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>记录里的候选按页号归档为擦除区域（键为物理纸张页号）。</summary>
        public SortedDictionary<int, List<EraseRegion>> GetEraseRegionsByPage()
        {
            // SortedDictionary yields pages in ascending order; each rectangle becomes a
            // rectangular box region, and candidates on the same page share one list.
            var dict = new SortedDictionary<int, List<EraseRegion>>();
            foreach (var c in Candidates)
            {
                List<EraseRegion> list;
                if (!dict.TryGetValue(c.Page, out list)) dict[c.Page] = list = new List<EraseRegion>();
                foreach (var r in c.Rects) list.Add(EraseRegion.MakeBox(r, EraseShapeKind.Rect));
            }
            return dict;
        }

        /// <summary>
        /// These fields are filled by TryLoad; TrySave writes from its arguments and does not read
        /// them.
        /// </summary>
        public string SourcePath = "";
        public string Sha256 = "";
        public string CreatedAt = "";
        public string Tool = "";
        public readonly List<string> RuleIds = new List<string>();
        public readonly List<MatchResult> Candidates = new List<MatchResult>();
    }
}
