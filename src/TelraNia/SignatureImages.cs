using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelraNia
{
    /// <summary>
    /// 手写签名册：一套平的 PNG，和图章册（StampImages）同一套规则。
    /// 路径：<c>%LOCALAPPDATA%\TelraNia\signatures</c>，文件名 <c>sign_yyyyMMdd_HHmmss.png</c>；
    /// 同一秒再存：<c>_2.png</c>、<c>_3.png</c>。文件夹检查、改名、缩略图和几何两边共用这里。
    /// </summary>
    public static class SignatureImages
    {
        public const string FolderName = "signatures";
        public const string Prefix = "sign_";
        public const string Extension = ".png";
        public const string TimeFormat = "yyyyMMdd_HHmmss";

        public static string DirPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelraNia",
                FolderName);
        }

        /// <summary>dup ≤ 1 gives the base name; dup 3 gives "sign_yyyyMMdd_HHmmss_3.png".</summary>
        public static string NameFor(DateTime when, int dup = 1)
        {
            string stamp = Prefix + when.ToString(TimeFormat, CultureInfo.InvariantCulture);
            return dup > 1 ? stamp + "_" + dup.ToString(CultureInfo.InvariantCulture) + Extension : stamp + Extension;
        }

        public static bool EnsureDir(string dir)
        {
            return StampImages.EnsureDir(dir);
        }

        /// <summary>
        /// Encodes the image as PNG at path, scaled to the default limits. Written to a temporary
        /// file first and swapped in, so a failed write leaves an existing file as it was.
        /// </summary>
        public static bool TrySavePng(BitmapSource img, string path, out string err)
        {
            return StampImages.TrySavePng(img, path, out err);
        }

        // ------------------------------------------------------------------
        //  文件夹 / 改名
        // ------------------------------------------------------------------

        /// <summary>The file lies directly in a folder called <paramref name="folder"/> (any case).</summary>
        public static bool IsInNamedFolder(string path, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder)) return false;
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                return !string.IsNullOrEmpty(dir)
                    && string.Equals(Path.GetFileName(dir), folder, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Renames a file of the named folder within that folder. The new name gets the .png
        /// extension when it has none; a name already taken gets " (2)", " (3)" … added.
        /// <paramref name="newPath"/> is where the file ends up.
        /// </summary>
        public static bool RenameInFolder(string oldPath, string newName, string folder, string notInFolderMsg,
                                          out string newPath, out string err)
        {
            newPath = oldPath;
            err = null;
            try
            {
                if (string.IsNullOrEmpty(oldPath) || !File.Exists(oldPath))
                {
                    err = "文件不存在";
                    return false;
                }
                if (!IsInNamedFolder(oldPath, folder))
                {
                    err = notInFolderMsg;
                    return false;
                }
                string name = (newName ?? "").Trim();
                if (name.Length == 0)
                {
                    err = "名字不能为空";
                    return false;
                }
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                    || name == "." || name == "..")
                {
                    err = "名字里有不能用在文件名里的字符";
                    return false;
                }
                if (!name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) name += Extension;
                string dir = Path.GetDirectoryName(Path.GetFullPath(oldPath));
                // The same name (in any case) is a no-op, not a clash with itself.
                if (string.Equals(Path.GetFileName(oldPath), name, StringComparison.OrdinalIgnoreCase))
                {
                    if (Path.GetFileName(oldPath) == name) return true;
                    string target = Path.Combine(dir, name);
                    File.Move(oldPath, target);
                    newPath = target;
                    return true;
                }
                string dest = UniqueTargetPath(dir, name);
                File.Move(oldPath, dest);
                newPath = dest;
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        /// <summary>dir\name, or dir\name (2).ext, (3) … when that is taken.</summary>
        public static string UniqueTargetPath(string dir, string newName)
        {
            string name = Path.GetFileName(newName ?? "");
            string path = Path.Combine(dir ?? "", name);
            if (!File.Exists(path)) return path;
            string stem = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name);
            for (int i = 2; ; i++)
            {
                path = Path.Combine(dir ?? "", stem + " (" + i.ToString(CultureInfo.InvariantCulture) + ")" + ext);
                if (!File.Exists(path)) return path;
            }
        }

        /// <summary>Small copy for a list: decoded at <paramref name="decodeWidth"/> px wide, frozen, file not held open.</summary>
        public static bool TryLoadThumb(string path, int decodeWidth, out BitmapSource img, out string err)
        {
            img = null;
            err = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                err = "文件不存在";
                return false;
            }
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                if (decodeWidth > 0) bi.DecodePixelWidth = decodeWidth;
                bi.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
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

        // ------------------------------------------------------------------
        //  几何 / 像素
        // ------------------------------------------------------------------

        /// <summary>Scales down so the long side is at most <paramref name="maxEdge"/> px; smaller images come back as they are.</summary>
        public static BitmapSource ScaleToEdge(BitmapSource src, int maxEdge)
        {
            if (src == null || maxEdge <= 0) return src;
            int longEdge = Math.Max(src.PixelWidth, src.PixelHeight);
            if (longEdge <= maxEdge) return src;
            double s = (double)maxEdge / longEdge;
            var t = new TransformedBitmap(src, new ScaleTransform(s, s));
            t.Freeze();
            return t;
        }

        /// <summary>Width / height in pixels; 0 when there is no image.</summary>
        public static double Aspect(BitmapSource img)
        {
            if (img == null || img.PixelWidth <= 0 || img.PixelHeight <= 0) return 0.0;
            return (double)img.PixelWidth / img.PixelHeight;
        }

        /// <summary>
        /// The largest rectangle of ratio <paramref name="aspect"/> inside the box, centred
        /// vertically, and horizontally centred or against the right edge. A ratio of 0 or less
        /// gives the box itself.
        /// </summary>
        public static Rect FitInBox(double x, double y, double w, double h, double aspect, bool rightAlign)
        {
            if (w <= 0 || h <= 0 || aspect <= 0 || double.IsNaN(aspect) || double.IsInfinity(aspect))
                return new Rect(x, y, Math.Max(0, w), Math.Max(0, h));
            double fw = w, fh = w / aspect;
            if (fh > h) { fh = h; fw = h * aspect; }
            double fx = rightAlign ? x + w - fw : x + (w - fw) / 2;
            return new Rect(fx, y + (h - fh) / 2, fw, fh);
        }

        /// <summary>
        /// A rectangle given in fractions of the image turned into whole pixels: edges rounded
        /// outwards, clipped to the image. Empty when nothing is left.
        /// </summary>
        public static Int32Rect PixelRectFromNormalized(double x, double y, double w, double h, int pw, int ph)
        {
            if (pw <= 0 || ph <= 0 || double.IsNaN(x + y + w + h) || w <= 0 || h <= 0) return Int32Rect.Empty;
            int l = (int)Math.Max(0, Math.Floor(x * pw));
            int t = (int)Math.Max(0, Math.Floor(y * ph));
            int r = (int)Math.Min(pw, Math.Ceiling((x + w) * pw));
            int b = (int)Math.Min(ph, Math.Ceiling((y + h) * ph));
            if (r <= l || b <= t) return Int32Rect.Empty;
            return new Int32Rect(l, t, r - l, b - t);
        }

        /// <summary>The part of the image inside <paramref name="r"/> (clipped); an empty rectangle gives the image back.</summary>
        public static BitmapSource Crop(BitmapSource src, Int32Rect r)
        {
            if (src == null || r.IsEmpty) return src;
            int l = Math.Max(0, r.X), t = Math.Max(0, r.Y);
            int rr = Math.Min(src.PixelWidth, r.X + r.Width), bb = Math.Min(src.PixelHeight, r.Y + r.Height);
            if (rr <= l || bb <= t) return src;
            var c = new CroppedBitmap(src, new Int32Rect(l, t, rr - l, bb - t));
            c.Freeze();
            return c;
        }
    }
}
