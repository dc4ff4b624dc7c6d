using System;
using System.IO;
using System.Windows.Media.Imaging;
using Rendering;

namespace TelraNia
{
    /// <summary>
    /// The branding folder beside the settings (…\TelraNia\branding): the watermark image and the
    /// report-cover logo that a template brings along, with a one-deep backup so a template apply
    /// can be rolled back.
    /// </summary>
    public static class BrandingFiles
    {
        public const string FolderName = "branding";
        private const string BackupSuffix = ".bak";

        public static string GetBrandingPath(string fileName)
        {
            return Path.Combine(AppSettings.DirectoryPath, FolderName, Path.GetFileName(fileName ?? ""));
        }

        /// <summary>
        /// Copies the file to "&lt;path&gt;.bak" before it is overwritten. Nothing to back up (no file
        /// yet) is a success with a null backup, which tells <see cref="RestoreFile"/> to remove the
        /// new file again.
        /// </summary>
        public static bool TryBackupFile(string path, out string backupPath)
        {
            backupPath = null;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return true;
                string bak = path + BackupSuffix;
                File.Copy(path, bak, true);
                backupPath = bak;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Puts the backup back over path, or removes path when there was nothing before. Errors are swallowed.</summary>
        public static void RestoreFile(string path, string backupPath)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath)) File.Copy(backupPath, path, true);
                else if (string.IsNullOrEmpty(backupPath) && File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>Writes the image as PNG at path (folder made when missing; temporary file swapped in).</summary>
        public static bool SaveBrandingImage(BitmapSource bmp, string path, out string err)
        {
            err = null;
            if (bmp == null) { err = "没有可保存的图像"; return false; }
            try
            {
                string dir = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir)) { err = "路径不合法"; return false; }
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                AtomicFile.WriteAtomic(path, tmp => { using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write)) enc.Save(fs); });
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }
    }
}
