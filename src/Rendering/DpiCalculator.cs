/*
 * Picks a render resolution for a page size given in points. The bitmap must stay within
 * MaxExportEdge pixels on its long edge and MaxExportPixels in total, and the smaller of the two
 * dpi limits wins. Unusable sizes yield FallbackDpi. MinimumDpi and MaximumDpi apply the per-page
 * rule across a document, and ComputeEdgeDpi recovers an effective dpi from a known pixel length
 * and point length.
 */
using System;
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Rendering
{
    internal static class DpiCalculator
    {
        public const int MaxExportEdge = 12000;   
        public const long MaxExportPixels = 80000000L;   // 8e7
    
        public const int FallbackDpi = 1200;
        public const double UnknowableEdgeDpi = 72.0;
        public const double MaxEdgeDpi = 3000.0;

        public static int DpiForPage(double widthPt, double heightPt)
        {
            // Negative and NaN sizes become 0 here, so they fall through to FallbackDpi below.
            double width = ((widthPt > 0.0) ? widthPt : 0.0);
            double height = ((heightPt > 0.0) ? heightPt : 0.0);
            if (width <= 0.0 || height <= 0.0)
            {
                return FallbackDpi;
            }
            double longEdge = Math.Max(width, height);
            if (longEdge < 0.001)
            {
                return FallbackDpi;
            }
            // 864000 is MaxExportEdge × 72 points per inch, so the long edge at this dpi stays
            // within 12000 px. A4 (595 × 842 pt) gives floor(1026.1) = 1026.
            int edgeDpi = (int)Math.Floor(864000.0 / longEdge);
            double area = width * height;
            if (area < 1E-06)
            {
                return FallbackDpi;
            }
            // 414720000000 is MaxExportPixels × 72², so width × height in pixels stays within 8e7.
            // A4 gives floor(√827801) = 909, which is lower than 1026 and is chosen.
            int pixelDpi = (int)Math.Floor(Math.Sqrt(414720000000.0 / area));
            int dpi = ((edgeDpi < pixelDpi) ? edgeDpi : pixelDpi);
            // Huge or infinite pages drive both limits to 0, so the result is clamped to 1.
            if (dpi < 1)
            {
                dpi = 1;
            }
            return dpi;
        }

        public static bool IsBelowMinimumDpi(double widthPt, double heightPt)
        {
            // At 72 dpi one pixel covers one point, so true means the page breaks the limits even
            // at that scale, for example when the long edge is over 12000 pt.
            return DpiForPage(widthPt, heightPt) < 72;
        }

        public static double ComputeEdgeDpi(double pixels, double points)
        {
            if (!IsPositiveFinite(points) || !IsPositiveFinite(pixels))
            {
                return UnknowableEdgeDpi;
            }
            // 1240 px across 595 pt gives about 150 dpi. Results above 3000 are capped, and
            // unusable inputs yield 72.
            double dpi = pixels * 72.0 / points;
            if (!IsPositiveFinite(dpi))
            {
                return UnknowableEdgeDpi;
            }
            if (!(dpi > MaxEdgeDpi))
            {
                return dpi;
            }
            return MaxEdgeDpi;
        }

        private static bool IsPositiveFinite(double value)
        {
            if (value > 0.0)
            {
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            return false;
        }

        /// <summary>
        /// Returns the lowest per-page dpi, which every page can render at. Null or empty lists
        /// give FallbackDpi.
        /// </summary>
        public static int MinimumDpi(IList<(double WidthPt, double HeightPt)> pages)
        {
            if (pages == null || pages.Count == 0)
            {
                return FallbackDpi;
            }
            int minimum = int.MaxValue;
            for (int i = 0; i < pages.Count; i++)
            {
                int dpi = DpiForPage(pages[i].WidthPt, pages[i].HeightPt);
                if (dpi < minimum)
                {
                    minimum = dpi;
                }
            }
            return minimum;
        }

        public static int MaximumDpi(IList<(double WidthPt, double HeightPt)> pages)
        {
            if (pages == null || pages.Count == 0)
            {
                return FallbackDpi;
            }
            int maximum = 0;
            for (int i = 0; i < pages.Count; i++)
            {
                int dpi = DpiForPage(pages[i].WidthPt, pages[i].HeightPt);
                if (dpi > maximum)
                {
                    maximum = dpi;
                }
            }
            return maximum;
        }
    }
}
