/*
 * Manages a folder of stamp images stored as PNG files under the per-user local application data
 * directory. It builds and parses timestamped file names, lists the folder, hands out free paths,
 * and loads and saves pixels. AllocatePath finds an unused path by probing NameFor names in order.
 * TrySavePng encodes to a temporary file and then replaces its target. TryParseName reverses
 * NameFor and backs IsStampFile, while List returns every PNG regardless of name. Deleting,
 * renaming, thumbnails and image geometry are delegated to SignatureImages with this folder's
 * name, so stamps share the signature rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using Rendering;

namespace TelraNia
{
    /// <summary>
    /// 一颗「图章」的最小视图：磁盘路径、文件名、修改时间。
    /// </summary>
    public sealed class StampImageItem
    {
        /// <summary>
        /// Full path as returned by the directory scan.
        /// </summary>
        public string Path;
        public string FileName;
        /// <summary>
        /// List fills this from the file's last write time, not from the name, so sorting follows
        /// disk time.
        /// </summary>
        public DateTime When;
    }

    /// <summary>
    /// 电子印章册：一套平的 PNG。
    ///
    /// <para>路径：<c>%LOCALAPPDATA%\TelraNia\stamps</c>（<see cref="FolderName"/>）。
    /// 文件名 <c>stamp_yyyyMMdd_HHmmss.png</c>；同一秒再存：<c>_2.png</c>、<c>_3.png</c>。</para>
    /// </summary>
    public static class StampImages
    {
        /// <summary>图章册文件夹名。</summary>
        public const string FolderName = "stamps";

        /// <summary>文件名头：<c>stamp_</c> + 压缩时间。</summary>
        public const string Prefix = "stamp_";

        /// <summary>
        /// Compared case-insensitively when parsing and listing, so .PNG also qualifies.
        /// </summary>
        public const string Extension = ".png";

        /// <summary>时间压缩格式：<c>yyyyMMdd_HHmmss</c>。</summary>
        public const string TimeFormat = "yyyyMMdd_HHmmss";

        /// <summary>长边上限 px。</summary>
        public const int MaxEdge = 2048;

        // ------------------------------------------------------------------
        //  路径 / 名字
        // ------------------------------------------------------------------

        public static string DirPath()
        {
            // Resolved per user; this does not create the folder, which EnsureDir or TrySavePng
            // does.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelraNia",
                FolderName);
        }

        public static string NameFor(DateTime when, int dup = 1)
        {
            // InvariantCulture keeps digits and separators identical on every locale, which
            // TryParseExact in TryParseName depends on.
            string stamp = Prefix + when.ToString(TimeFormat, CultureInfo.InvariantCulture);
            // A dup of 1 or below gives the bare name; dup 3 appends _3 before .png.
            if (dup > 1)
            {
                return stamp + "_" + dup.ToString(CultureInfo.InvariantCulture) + Extension;
            }
            return stamp + Extension;
        }

        /// <summary>
        /// 能解析就返回真，顺便给出时间和重卡序号。
        /// 重卡小于 2 不算合法。文件名必须是 <c>stamp_</c> 开头（大小写无所谓）。
        /// </summary>
        public static bool TryParseName(string fileName, out DateTime when, out int dup)
        {
            when = default(DateTime);
            dup = 1;
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            // Directory parts are stripped, so full paths are accepted.
            string name = Path.GetFileName(fileName);
            if (!name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The prefix and extension share no characters, so a name passing both checks yields a
            // core length of zero or more; stamp_.png gives an empty core, which then fails.
            string core = name.Substring(Prefix.Length, name.Length - Prefix.Length - Extension.Length);
            // core 两种：yyyyMMdd_HHmmss （基础）
            //               yyyyMMdd_HHmmss_N （同一秒再存时撞 _N）
            // 判定靠：前 15 位是 yyyyMMdd_HHmmss，第 16 位必须是 '_' 才接 N；否则就是没有重卡。
            string stamp;
            string dupText;
            // A 15-character core is the bare form. Longer ones need '_' at index 15 and at least
            // one character after it; a core of exactly 16 characters goes to the else branch and
            // fails the length check.
            if (core.Length == 15)
            {
                stamp = core;
                dupText = "";
            }
            else if (core.Length > 16 && core[15] == '_')
            {
                stamp = core.Substring(0, 15);
                dupText = core.Substring(16);
            }
            else
            {
                stamp = core;
                dupText = "";
            }

            // The separator position is checked before the exact parse, so misplaced shapes are
            // rejected early.
            if (stamp.Length != 15 || stamp[8] != '_')
            {
                return false;
            }
            if (!DateTime.TryParseExact(stamp, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
            {
                return false;
            }

            if (dupText.Length == 0)
            {
                dup = 1;
                return true;
            }

            int n;
            // NumberStyles.None rejects signs and spaces, and values below 2 are refused, so _1
            // and _0 never count while _02 parses as 2.
            if (!int.TryParse(dupText, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 2)
            {
                return false;
            }
            dup = n;
            return true;
        }

        public static bool IsStampFile(string fileName)
        {
            // Only the success flag matters; the parsed values are discarded.
            DateTime dummy;
            int dummyDup;
            return TryParseName(fileName, out dummy, out dummyDup);
        }

        // ------------------------------------------------------------------
        //  列表 / 分配 / 磁盘
        // ------------------------------------------------------------------

        /// <summary>扫一遍 <paramref name="dir"/> 里的 PNG，按修改时间倒序（新的在前）返回。</summary>
        public static List<StampImageItem> List(string dir)
        {
            List<StampImageItem> list = new List<StampImageItem>();
            if (string.IsNullOrEmpty(dir))
            {
                return list;
            }
            try
            {
                if (!Directory.Exists(dir))
                {
                    return list;
                }
                // Every PNG is listed, stamp-named or not. The suffix check below keeps only names
                // that truly end in .png, since the wildcard can also match longer extensions.
                string[] files = Directory.GetFiles(dir, "*.png");
                for (int i = 0; i < files.Length; i++)
                {
                    string name = Path.GetFileName(files[i]);
                    if (!name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    StampImageItem item = new StampImageItem();
                    item.Path = files[i];
                    item.FileName = name;
                    item.When = File.GetLastWriteTime(files[i]);
                    list.Add(item);
                }
            }
            catch
            {
                // Any I/O failure returns whatever was gathered so far, unsorted.
                return list;
            }
            list.Sort(delegate(StampImageItem a, StampImageItem b)
            {
                // Comparing b to a puts the newest first. Equal times fall back to a descending,
                // case-insensitive name comparison, so the order is repeatable across scans.
                int c = b.When.CompareTo(a.When);
                if (c == 0)
                {
                    return string.Compare(b.FileName, a.FileName, StringComparison.OrdinalIgnoreCase);
                }
                return c;
            });
            return list;
        }

        /// <summary>
        /// 给 <paramref name="now"/> 分配一个还不存在的文件路径：依次试 <c>.png</c>、<c>_2.png</c> … <c>_999.png</c>，
        /// 都占了就给 <c>_1000.png</c>。
        /// </summary>
        public static string AllocatePath(string dir, DateTime now)
        {
            // i = 1 produces the bare name, so the tries go .png, _2.png and onward.
            for (int i = 1; i < 1000; i++)
            {
                // A null dir yields a bare file name, which resolves against the current
                // directory.
                string candidate = Path.Combine(dir ?? "", NameFor(now, i));
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return Path.Combine(dir ?? "", NameFor(now, 1000));
        }

        public static bool EnsureDir(string dir)
        {
            try
            {
                // CreateDirectory does nothing for an existing folder, so repeat calls are
                // harmless. The result reports whether the folder exists afterwards, and any
                // exception maps to false.
                Directory.CreateDirectory(dir);
                return Directory.Exists(dir);
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------
        //  像素 I/O
        // ------------------------------------------------------------------

        /// <summary>从磁盘读（含 SVG），冻住返回。失败返回假并给中文原因。</summary>
        public static bool TryLoad(string path, out BitmapSource img, out string err)
        {
            img = null;
            err = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                err = "文件不存在";
                return false;
            }
            string ext = Path.GetExtension(path) ?? "";
            // SVG and compressed SVG go to SvgImageLoader, which fills both out values itself.
            if (ext.Equals(".svg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".svgz", StringComparison.OrdinalIgnoreCase))
            {
                return SvgImageLoader.TryLoad(path, out img, out err);
            }
            try
            {
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards. Freeze lets the image be used from other threads.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                // The file's own pixel format is kept and embedded color profiles are ignored.
                bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile
                                   | BitmapCreateOptions.PreservePixelFormat;
                // An absolute Uri is required; a relative path throws here and its message becomes
                // err.
                bi.UriSource = new Uri(path, UriKind.Absolute);
                bi.EndInit();
                bi.Freeze();
                img = bi;
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 把 <paramref name="img"/> 编成 PNG 落到 <paramref name="path"/>。
        /// 目录不存在由本函数自己建。
        /// </summary>
        public static bool TrySavePng(BitmapSource img, string path, out string err)
        {
            err = null;
            // tmp stays null until a temp name is chosen, so earlier failures reach the catch with
            // nothing to clean up.
            string tmp = null;
            if (img == null)
            {
                err = "没有可保存的图像";
                return false;
            }
            if (string.IsNullOrEmpty(path))
            {
                err = "路径不合法";
                return false;
            }
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir))
                {
                    err = "路径不合法";
                    return false;
                }
                // The target folder is created on demand, so any directory works, not only
                // DirPath.
                if (!EnsureDir(dir))
                {
                    err = "建不出图章目录";
                    return false;
                }

                // Pixels pass through ImageScaler.FitToDefaultLimits before encoding, and a null
                // result is reported as unreadable pixels.
                BitmapSource f = ImageScaler.FitToDefaultLimits(img);
                if (f == null)
                {
                    err = "这张图读不出像素";
                    return false;
                }

                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(f));
                // The PNG is first written to the path from AtomicFile.TempPathFor. ReplaceFile
                // moves it onto the target only after the stream closes and FlushToDisk runs, so
                // an encoding failure stops before the target is touched.
                tmp = AtomicFile.TempPathFor(path);
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    enc.Save(fs);
                }

                AtomicFile.FlushToDisk(tmp);
                AtomicFile.ReplaceFile(tmp, path);
                tmp = null; // ownership transferred; nothing to clean up
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                AtomicFile.TryDeleteTemp(tmp);
                return false;
            }
        }

        // ------------------------------------------------------------------
        //  删除 / 重命名
        // ------------------------------------------------------------------

        /// <summary>
        /// 删这一枚。path 必须落在图章册文件夹下。
        /// </summary>
        public static bool TryDelete(string path, out string err)
        {
            err = null;
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    err = "没有选中图片";
                    return false;
                }
                // The folder check runs before any file access, and a path that fails it is
                // refused with err set.
                if (!SignatureImages.IsInNamedFolder(path, FolderName))
                {
                    err = "这张图不是图章册里的文件，不删";
                    return false;
                }

                // A file that is already gone counts as deleted, so repeated deletes succeed.
                if (!File.Exists(path))
                {
                    return true;
                }

                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 重命名；只处理图章册文件夹下的文件。
        /// 成功返回真，<paramref name="newPath"/> 为实际落点。
        /// </summary>
        public static bool TryRename(string oldPath, string newName, out string newPath, out string err)
        {
            // The folder name and refusal message are passed in so the shared rename code applies
            // to the stamp folder.
            return SignatureImages.RenameInFolder(oldPath, newName, FolderName,
                "这张图不是图章册里的文件，不改名", out newPath, out err);
        }

        /// <summary>
        /// 算出目录里一个「没撞名」的目标路径；和签名同一套规则。
        /// </summary>
        public static string UniqueTargetPath(string dir, string newName)
        {
            return SignatureImages.UniqueTargetPath(dir, newName);
        }

        public static bool TryLoadThumb(string path, int decodeWidth, out BitmapSource img, out string err)
        {
            // decodeWidth is passed through unchanged to the shared thumbnail loader.
            return SignatureImages.TryLoadThumb(path, decodeWidth, out img, out err);
        }

        // ==================================================================
        //  几何
        // ==================================================================

        /// <summary>按长边上限 <c>maxEdge</c> 缩放；和签名同一套。</summary>
        public static BitmapSource ScaleToEdge(BitmapSource src, int maxEdge)
        {
            return SignatureImages.ScaleToEdge(src, maxEdge);
        }

        public static double Aspect(BitmapSource img)
        {
            return SignatureImages.Aspect(img);
        }

        /// <summary>
        /// 在 (<paramref name="x"/>, <paramref name="y"/>, <paramref name="w"/>x<paramref name="h"/>)
        /// 里塞一张比例 <paramref name="aspect"/> 的印章；<c>rightAlign</c> 时靠右。
        /// </summary>
        public static System.Windows.Rect FitInBox(double x, double y, double w, double h,
                                                  double aspect, bool rightAlign)
        {
            return SignatureImages.FitInBox(x, y, w, h, aspect, rightAlign);
        }
    }
}
