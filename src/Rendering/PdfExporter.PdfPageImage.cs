/*
 * Declares small data types nested in PdfExporter. SizeChange holds a page count with the sizes in
 * bytes before and after. PdfPageImage pairs a rendered bitmap with its page size in points.
 * NativeFileInformation receives file data from GetFileInformationByHandle.
 */
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace Rendering
{
    internal static partial class PdfExporter
    {
        public readonly struct SizeChange
        {
            public readonly int Pages;
            public readonly long BeforeBytes;
            public readonly long AfterBytes;

            public SizeChange(int pages, long beforeBytes, long afterBytes)
            {
                Pages = pages;
                BeforeBytes = beforeBytes;
                AfterBytes = afterBytes;
            }
        }

        public sealed class PdfPageImage
        {
            /// <summary>
            /// The image is stretched over the whole WidthPt × HeightPt page, so its pixel size
            /// sets the output resolution, not the page size.
            /// </summary>
            public readonly BitmapSource Image;

            public readonly double WidthPt;

            public readonly double HeightPt;

            public PdfPageImage(BitmapSource image, double widthPt, double heightPt)
            {
                Image = image;
                WidthPt = widthPt;
                HeightPt = heightPt;
            }
        }
        /// <summary>
        /// Field order and types mirror the Win32 BY_HANDLE_FILE_INFORMATION layout that the out
        /// parameter is marshalled into. Reordering the fields would scramble the values read.
        /// </summary>
        private struct NativeFileInformation
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }
    }
}
