/*
 * Shrinks WPF bitmaps to fit size and byte budgets and converts them to and from PNG data URIs.
 * FitWithinLimits computes one uniform scale from the edge and pixel caps. EncodePngWithinBudget
 * starts from that result, encodes PNG and keeps shrinking until the bytes fit MaxBytes, and
 * ToPngDataUri wraps the bytes as base64. FromDataUri goes the other way: it checks the header's
 * pixel count before decoding, then decodes straight to a reduced size. Scaled results are frozen.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelraNia;

namespace Rendering
{
    internal static class ImageScaler
    {
        public const int MaxEdge = 2048;
        public const int MaxPixels = 2048 * 2048;
        public const int MaxBytes = 900 * 1024;
        private const double ShrinkStep = 0.85;
        private const int ShrinkRounds = 8;
        public const long MaxDecodedPixels = 8192L * 8192L;
        public const int MaxDataUriChars = 32 * 1024 * 1024;

        /// <summary>
        /// A non-positive maxEdge or maxPixels turns that cap off. No shrink returns the same
        /// instance, and a null or empty source returns null.
        /// </summary>
        public static BitmapSource FitWithinLimits(BitmapSource source, int maxEdge = MaxEdge, int maxPixels = MaxPixels)
        {
            if (source == null)
            {
                return null;
            }
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            if (width <= 0 || height <= 0)
            {
                return null;
            }
            double scale = 1.0;
            int longEdge = Math.Max(width, height);
            if (maxEdge > 0 && longEdge > maxEdge)
            {
                scale = Math.Min(scale, (double)maxEdge / longEdge);
            }
            double pixels = (double)width * height;
            if (maxPixels > 0 && pixels > maxPixels)
            {
                // The square root cuts the area while keeping the aspect ratio. For 4000 × 3000,
                // the edge cap gives 0.512 and the pixel cap gives √(4194304 / 12000000) ≈ 0.591,
                // so 0.512 wins and the result is 2048 × 1536.
                scale = Math.Min(scale, Math.Sqrt(maxPixels / pixels));
            }
            if (scale >= 1.0)
            {
                return source;
            }
            TransformedBitmap scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            // Freezing makes the bitmap read-only, so it can be used from other threads.
            scaled.Freeze();
            return scaled;
        }

        public static BitmapSource FitToDefaultLimits(BitmapSource source)
        {
            return FitWithinLimits(source, MaxEdge, MaxPixels);
        }

        /// <summary>
        /// The out sizes stay 0 whenever null is returned. Each round shrinks the previous round's
        /// bitmap, so the scales multiply.
        /// </summary>
        public static byte[] EncodePngWithinBudget(BitmapSource source, out int width, out int height)
        {
            width = height = 0;
            BitmapSource bitmapSource = FitToDefaultLimits(source);
            if (bitmapSource == null)
            {
                return null;
            }
            // The loop encodes nine times at most. Null comes back when every encoding is over
            // budget while the long edge stays above 64 px.
            for (int i = 0; i <= ShrinkRounds; i++)
            {
                byte[] png = EncodePng(bitmapSource);
                if (png == null)
                {
                    return null;
                }
                // Once the long edge is 64 px or less, the image is
                // accepted even if it is over budget rather than shrunk further.
                if (png.Length <= MaxBytes || Math.Max(bitmapSource.PixelWidth, bitmapSource.PixelHeight) <= 64)
                {
                    width = bitmapSource.PixelWidth;
                    height = bitmapSource.PixelHeight;
                    return png;
                }
                // Estimates the shrink from the byte ratio with a 5% margin and holds it between
                // 0.3 and ShrinkStep. An encoding twice the budget gives √0.5 × 0.95 ≈ 0.67. One
                // twenty times the budget would give 0.21, which is raised to 0.3.
                double scale = Math.Max(0.3, Math.Min(ShrinkStep, Math.Sqrt(MaxBytes / (double)png.Length) * 0.95));
                TransformedBitmap transformedBitmap = new TransformedBitmap(bitmapSource, new ScaleTransform(scale, scale));
                transformedBitmap.Freeze();
                bitmapSource = transformedBitmap;
            }
            return null;
        }

        public static string ToPngDataUri(BitmapSource source, out int width, out int height)
        {
            byte[] png = EncodePngWithinBudget(source, out width, out height);
            if (png == null)
            {
                return null;
            }
            return "data:image/png;base64," + Convert.ToBase64String(png);
        }

        public static string ToPngDataUri(BitmapSource source)
        {
            int width;
            int height;
            return ToPngDataUri(source, out width, out height);
        }

        private static byte[] EncodePng(BitmapSource source)
        {
            try
            {
                PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
                pngBitmapEncoder.Frames.Add(BitmapFrame.Create(source));
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    pngBitmapEncoder.Save(memoryStream);
                    return memoryStream.ToArray();
                }
            }
            catch
            {
            }
            // Runs only if direct encoding threw. The pixels are copied as 4 bytes each into a
            // Bgra32 bitmap at 96 dpi, and that bitmap is encoded. Any failure here returns null.
            try
            {
                int width = source.PixelWidth;
                int height = source.PixelHeight;
                if (width <= 0 || height <= 0)
                {
                    return null;
                }
                int stride = width * 4;
                byte[] pixels = new byte[stride * height];
                source.CopyPixels(pixels, stride, 0);
                BitmapSource bitmapSource = BitmapSource.Create(width, height, 96.0, 96.0, PixelFormats.Bgra32, null, pixels, stride);
                bitmapSource.Freeze();
                PngBitmapEncoder pngBitmapEncoder2 = new PngBitmapEncoder();
                pngBitmapEncoder2.Frames.Add(BitmapFrame.Create(bitmapSource));
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    pngBitmapEncoder2.Save(memoryStream);
                    return memoryStream.ToArray();
                }
            }
            catch
            {
            }
            return null;
        }

        public static BitmapSource FromDataUri(string dataUri)
        {
            if (string.IsNullOrEmpty(dataUri))
            {
                return null;
            }
            // The length is checked before Trim or base64 decoding, so an oversized string is
            // rejected without being copied.
            if (dataUri.Length > MaxDataUriChars)
            {
                return null;
            }
            string text = dataUri.Trim();
            int comma = text.IndexOf(',');
            // For a data: URI, only the text after the first comma is decoded. Any other string is
            // treated as bare base64.
            if (text.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
            {
                text = text.Substring(comma + 1);
            }
            try
            {
                byte[] buffer = Convert.FromBase64String(text);
                BitmapImage bitmapImage = new BitmapImage();
                using (MemoryStream memoryStream = new MemoryStream(buffer))
                {
                    memoryStream.Position = 0L;
                    // DelayCreation reads the dimensions from the header without decoding the
                    // pixels, so images above MaxDecodedPixels are refused before any full decode.
                    BitmapFrame bitmapFrame = BitmapFrame.Create(memoryStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    long pixelCount = (long)bitmapFrame.PixelWidth * (long)bitmapFrame.PixelHeight;
                    if (pixelCount <= 0L || pixelCount > MaxDecodedPixels)
                    {
                        return null;
                    }
                    int pixelWidth = bitmapFrame.PixelWidth;
                    int pixelHeight = bitmapFrame.PixelHeight;
                    memoryStream.Position = 0L;
                    bitmapImage.BeginInit();
                    // OnLoad decodes during EndInit, so the bitmap keeps working after the stream
                    // is disposed at the end of the using block.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.CreateOptions = BitmapCreateOptions.None;
                    bitmapImage.StreamSource = memoryStream;
                    // Uses the same caps as FitWithinLimits. For 6000 × 4000, the edge cap gives
                    // 0.341 and the pixel cap 0.418, so the image is decoded 2048 px wide.
                    double scale = Math.Min(1.0, Math.Min(MaxEdge / (double)Math.Max(pixelWidth, pixelHeight), Math.Sqrt(MaxPixels / ((double)pixelWidth * pixelHeight))));
                    if (scale < 1.0)
                    {
                        // Only the long side's decode size is set, which lets the decoder keep the
                        // aspect ratio.
                        if (pixelWidth >= pixelHeight)
                        {
                            bitmapImage.DecodePixelWidth = Math.Max(1, (int)(pixelWidth * scale));
                        }
                        else
                        {
                            bitmapImage.DecodePixelHeight = Math.Max(1, (int)(pixelHeight * scale));
                        }
                    }
                    bitmapImage.EndInit();
                }
                bitmapImage.Freeze();
                return FitToDefaultLimits(bitmapImage);
            }
            catch
            {
                // Bad base64 or image data that cannot be decoded ends up here and yields null.
                return null;
            }
        }

        public static long EstimateDataUriBytes(string dataUri)
        {
            if (string.IsNullOrEmpty(dataUri))
            {
                return 0L;
            }
            int comma = dataUri.IndexOf(',');
            string text = ((comma >= 0) ? dataUri.Substring(comma + 1) : dataUri);
            // Counts three bytes per four base64 characters after the first comma and ignores
            // padding. So 1228800 characters estimate 921600 bytes, and the estimate can exceed
            // the real size by up to 2.
            return (long)text.Length * 3L / 4L;
        }
    }
}
