/*
 * Writes a PDF in which every page is one raster image, and handles the file-system work around
 * it. ExportFileName derives the default output name. IsSameFile decides whether two paths reach
 * the same file, first by comparing paths resolved through Win32 handles and then by volume serial
 * and file index. WritePdfFromPageSource builds the document page by page, applies the security
 * plan, verifies the saved file, and only then moves a temporary file over the target, leaving the
 * target untouched on failure. FormatByteSize and FormatSizeChange render sizes for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using TelraNia;
using PdfTools;

namespace Rendering
{
    internal static partial class PdfExporter
    {
        public const int Dpi = 150;

        public const string Extension = ".pdf";

        /// <summary>
        /// The same localization key that ExportFileName passes to Localizer.T for the name suffix.
        /// </summary>
        public const string NameSuffixKey = "防篡改";

        /// <summary>
        /// CreateFile returns this value, INVALID_HANDLE_VALUE, when it fails.
        /// </summary>
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint="CreateFileW")]
        private static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint="GetFinalPathNameByHandleW")]
        private static extern uint GetFinalPathNameByHandle(IntPtr file, System.Text.StringBuilder filePath, uint bufferLength, uint flags);
        [DllImport("kernel32.dll", SetLastError = true, EntryPoint="GetFileInformationByHandle")]
        private static extern bool GetFileInformationByHandle(IntPtr file, out NativeFileInformation information);
        [DllImport("kernel32.dll", SetLastError = true, EntryPoint="CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);
        private const uint FileShareAll = 7u;
        private const uint OpenExisting = 3u;
        /// <summary>
        /// Backup semantics lets CreateFile open directories as well as files. NormalizePath needs
        /// this when it resolves a parent folder.
        /// </summary>
        private const uint FileFlagBackupSemantics = 33554432u;

        public static string ExportFileName(string sourcePath)
        {
            string text = Localizer.T("防篡改");
            // An empty translation falls back to "flattened".
            string text2 = ((!string.IsNullOrEmpty(text)) ? text : "flattened");
            try
            {
                if (!string.IsNullOrEmpty(sourcePath))
                {
                    string text3 = System.IO.Path.GetFileNameWithoutExtension(sourcePath);
                    // If the name is empty or whitespace, or GetFileNameWithoutExtension throws,
                    // only the suffix is kept. For "report.pdf" the result is "report_" + suffix +
                    // ".pdf".
                    if (!string.IsNullOrWhiteSpace(text3))
                    {
                        text2 = text3 + "_" + text2;
                    }
                }
            }
            catch
            {
            }
            return text2 + ".pdf";
        }

        public static bool IsSameFile(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return false;
            }
            try
            {
                // Paths that resolve to the same text match at once. Otherwise both files must
                // exist and share a volume serial and file index, which also matches hard links.
                // Any exception gives false.
                if (string.Equals(NormalizePath(first), NormalizePath(second), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                uint firstVolume;
                uint secondVolume;
                ulong firstIndex;
                ulong secondIndex;
                return TryGetFileId(first, out firstVolume, out firstIndex) && TryGetFileId(second, out secondVolume, out secondIndex) && firstVolume == secondVolume && firstIndex == secondIndex;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves a path to the form the file system reports for its handle. If the file does not
        /// exist yet, the parent folder is resolved and the file name appended, so a planned output
        /// can still be compared. If both fail, the full path without trailing separators is used.
        /// </summary>
        private static string NormalizePath(string path)
        {
            string fullPath = System.IO.Path.GetFullPath(path);
            string text = GetFinalPath(fullPath);
            if (text != null)
            {
                return text;
            }
            string directoryName = System.IO.Path.GetDirectoryName(fullPath);
            string fileName = System.IO.Path.GetFileName(fullPath);
            if (!string.IsNullOrEmpty(directoryName))
            {
                string text2 = GetFinalPath(directoryName);
                if (text2 != null)
                {
                    return System.IO.Path.Combine(text2, fileName);
                }
            }
            return fullPath.TrimEnd(new char[2]
            {
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar
            });
        }

        private static string GetFinalPath(string path)
        {
            // Zero desired access opens the handle only to query metadata. Sharing all modes
            // avoids failing on files that others have open.
            IntPtr intPtr = CreateFile(path, 0u, FileShareAll, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
            if (intPtr == InvalidHandle)
            {
                return null;
            }
            try
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(512);
                // Flags 0 asks for the normalized path with a drive-letter volume name. When the
                // buffer is too small, the call returns the size it needs, so it is retried with
                // that size plus one.
                uint length = GetFinalPathNameByHandle(intPtr, stringBuilder, (uint)stringBuilder.Capacity, 0u);
                if (length == 0)
                {
                    return null;
                }
                if (length >= (uint)stringBuilder.Capacity)
                {
                    stringBuilder = new System.Text.StringBuilder((int)(length + 1));
                    length = GetFinalPathNameByHandle(intPtr, stringBuilder, (uint)stringBuilder.Capacity, 0u);
                    if (length == 0)
                    {
                        return null;
                    }
                }
                string text = stringBuilder.ToString();
                // Strips the extended-length prefix so results compare equal to ordinary paths.
                // "\\?\UNC\server\share" becomes "\\server\share", and "\\?\C:\x" becomes "C:\x".
                if (text.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase))
                {
                    text = "\\\\" + text.Substring(8);
                }
                else if (text.StartsWith("\\\\?\\", StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(4);
                }
                return text.TrimEnd(new char[2]
                {
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar
                });
            }
            finally
            {
                // Once opened, the handle is closed on every path, including the early returns.
                CloseHandle(intPtr);
            }
        }

        private static bool TryGetFileId(string path, out uint volumeSerial, out ulong fileIndex)
        {
            volumeSerial = 0u;
            fileIndex = 0uL;
            IntPtr intPtr = CreateFile(System.IO.Path.GetFullPath(path), 0u, FileShareAll, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
            if (intPtr == InvalidHandle)
            {
                return false;
            }
            try
            {
                if (!GetFileInformationByHandle(intPtr, out NativeFileInformation info))
                {
                    return false;
                }
                volumeSerial = info.VolumeSerialNumber;
                // The index arrives as two 32-bit halves; high 1 and low 5 give 4294967301.
                fileIndex = ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow;
                return true;
            }
            finally
            {
                CloseHandle(intPtr);
            }
        }

        public static void WritePdf(string outputPath, IList<PdfPageImage> pages, PdfSecurityPlan securityPlan)
        {
            if (pages == null)
            {
                throw new System.ArgumentNullException("pages");
            }
            // The list is read by index through the shared page-source writer.
            WritePdfFromPageSource(outputPath, pages.Count, delegate(int i)
            {
                return pages[i];
            }, securityPlan);
        }

        public static void WritePdfFromPageSource(string outputPath, int pageCount, Func<int, PdfPageImage> pageAt, PdfSecurityPlan securityPlan)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new System.ArgumentException("输出路径为空", "outputPath");
            }
            if (pageCount <= 0)
            {
                throw new System.ArgumentOutOfRangeException("pageCount");
            }
            if (pageAt == null)
            {
                throw new System.ArgumentNullException("pageAt");
            }
            // Output goes to a temporary path first; outputPath changes only in the final replace.
            string text = AtomicFile.TempPathFor(outputPath);
            try
            {
                using (PdfDocument document = new PdfDocument())
                {
                    for (int i = 0; i < pageCount; i++)
                    {
                        // pageAt is called once per index, in order from 0.
                        PdfPageImage pageImage = pageAt(i);
                        if (pageImage == null || pageImage.Image == null)
                        {
                            throw new System.InvalidOperationException("第 " + (i + 1) + " 页没有可用的渲染图像");
                        }
                        // The test is written as !(x > 0), so NaN sizes are rejected too. Error
                        // messages number pages from 1.
                        if (!(pageImage.WidthPt > 0.0) || !(pageImage.HeightPt > 0.0))
                        {
                            throw new System.InvalidOperationException("第 " + (i + 1) + " 页的尺寸无效");
                        }
                        PdfPage pdfPage = document.AddPage();
                        // The page size comes from the points alone. The bitmap is encoded to PNG
                        // in memory and stretched to fill the page from the top-left corner.
                        pdfPage.Width = XUnit.FromPoint(pageImage.WidthPt);
                        pdfPage.Height = XUnit.FromPoint(pageImage.HeightPt);
                        using (XGraphics gfx = XGraphics.FromPdfPage(pdfPage))
                        {
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
                                pngBitmapEncoder.Frames.Add(BitmapFrame.Create(pageImage.Image));
                                pngBitmapEncoder.Save(memoryStream);
                                memoryStream.Position = 0L;
                                XImage img = XImage.FromStream((Stream)memoryStream);
                                try
                                {
                                    gfx.DrawImage(img, 0.0, 0.0, pageImage.WidthPt, pageImage.HeightPt);
                                }
                                finally
                                {
                                    img.Dispose();
                                }
                            }
                        }
                    }
                    // Security settings are applied before Save, so they are part of the written
                    // file.
                    PdfSecurityReader.ApplySecuritySettings(document, securityPlan);
                    document.Save(text);
                }
                // Verification runs only when a plan is given. On failure, the catch below removes
                // the temp file, and the message carries the reader's error text.
                if (securityPlan != null && !PdfSecurityReader.VerifyOutputFile(text, securityPlan, out var error))
                {
                    throw new System.InvalidOperationException(Localizer.T("保留源文件的加密与权限位失败，本次没有写出文件（原文件未被改动）。") + "\n" + error);
                }
                AtomicFile.FlushToDisk(text);
                AtomicFile.ReplaceFile(text, outputPath);
            }
            catch
            {
                // Any failure, including one thrown by pageAt, deletes the temp file and rethrows
                // the original exception.
                AtomicFile.TryDeleteTemp(text);
                throw;
            }
        }

        /// <summary>
        /// Uses 1024-based units and the current culture's number format, and shows negatives as 0
        /// B. 1572864 gives "1.5 MB" and 1023 gives "1023 B".
        /// </summary>
        public static string FormatByteSize(long bytes)
        {
            if (bytes < 0)
            {
                bytes = 0L;
            }
            if (bytes >= 1073741824)
            {
                return ((double)bytes / 1073741824.0).ToString("F2") + " GB";
            }
            if (bytes >= 1048576)
            {
                return ((double)bytes / 1048576.0).ToString("F1") + " MB";
            }
            if (bytes >= 1024)
            {
                return ((double)bytes / 1024.0).ToString("F0") + " KB";
            }
            return bytes + " B";
        }

        public static string FormatSizeChange(long before, long after)
        {
            string text = FormatByteSize(after);
            // Without a positive before size, only the new size is shown.
            if (before <= 0)
            {
                return text;
            }
            long delta = after - before;
            string sign = ((delta >= 0) ? "+" : "-");
            double percent = ((before > 0) ? ((double)Math.Abs(delta) * 100.0 / (double)before) : 0.0);
            // Going from 2097152 to 1048576 gives "2.0 MB → 1.0 MB (-1.0 MB, -50%)". An unchanged
            // size gets a plus sign.
            return FormatByteSize(before) + " → " + text + " (" + sign + FormatByteSize(Math.Abs(delta)) + ", " + sign + percent.ToString("0.#") + "%)";
        }
    }
}
