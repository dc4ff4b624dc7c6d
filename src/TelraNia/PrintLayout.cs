/*
 * Works out how pages are scaled and optionally split into overlapping tiles to fit a printer's
 * imageable area, all in device-independent pixels at 96 per inch. PrintPaperMetrics describes and
 * validates the paper, PrintLayoutOptions turns the scale mode into a factor per page, and
 * PrintLayout.Compute uses CountAxis and Origins to cut each scaled page into PrintSheet entries.
 * Each sheet carries the slice of the scaled page to print, where it lands on paper and a preview
 * cell; SourceRectPixels maps that slice onto a rendered page bitmap and BitmapDpiFor picks the
 * render resolution.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Rendering;

namespace TelraNia
{
    public sealed class PrintLayoutOptions
    {
        public double CustomPercent = 100.0 ;
        public double RatioDenominator = 100.0 ;
        public PrintScaleMode ScaleMode;
        public bool Tile;
        public double OverlapMm = 5.0 ;
        public bool CutMarks;
        public bool TileLabels;

        internal static bool IsFinite (double value) { return !double.IsNaN (value) && !double.IsInfinity (value) ; }

        /// <summary>
        /// FitToPaper takes the tighter axis ratio, e.g. page 800×1000 on a 700×1050 area gives
        /// min(0.875, 1.05) = 0.875; CustomPercent is clamped to 0.01–10, so 250 gives 2.5 and 5000
        /// gives 10; EngineeringRatio clamps the denominator to 0.01–10000 and returns its
        /// reciprocal, so 50 gives 0.02. Non-finite or non-positive inputs and any other mode yield
        /// 1.0.
        /// </summary>
        public double ScaleFor (Size pageSizeDip, PrintPaperMetrics paper)
        {
            double pageW = pageSizeDip.Width;
            double pageH = pageSizeDip.Height;
            switch (ScaleMode) {
                case PrintScaleMode.FitToPaper :
                    if (!IsFinite (pageW) || !IsFinite (pageH) || pageW <= 0 || pageH <= 0) return 1.0 ;
                    if (!IsFinite (paper.ImageableWidthDip) || !IsFinite (paper.ImageableHeightDip)
                        || paper.ImageableWidthDip <= 0 || paper.ImageableHeightDip <= 0) return 1.0 ;
                    return Math.Min (paper.ImageableWidthDip / pageW, paper.ImageableHeightDip / pageH);
                case PrintScaleMode.CustomPercent :
                    if (!IsFinite (CustomPercent)) return 1.0 ;
                    return Math.Min (10.0, Math.Max (0.01, CustomPercent / 100.0)) ;
                case PrintScaleMode.EngineeringRatio :
                    if (!IsFinite (RatioDenominator)) return 1.0 ;
                    double den = Math.Max (0.01, Math.Min (10000.0, RatioDenominator)) ;
                    return 1.0 / den ;
                default :
                    return 1.0 ;
            }
        }

        public bool IsLegacyEquivalent {
            get { return ScaleMode == PrintScaleMode.ActualSize && !Tile ; }
        }
    }

    public struct PrintPaperMetrics
    {
        public double MediaWidthDip, MediaHeightDip;
        public double ImageableWidthDip, ImageableHeightDip;
        public double ImageableOriginXDip, ImageableOriginYDip;

        public const double DipPerMm = 96.0 / 25.4 ;

        public static double MmToDip (double mm) { return mm * DipPerMm ; }
        public static double DipToMm (double dip) { return dip / DipPerMm ; }

        /// <summary>
        /// Assumes a fixed 5 mm margin, about 18.9 DIP, on every side and keeps the imageable size
        /// at least 1 DIP, so a 793.7-wide medium gives about 755.9 DIP of width.
        /// </summary>
        public static PrintPaperMetrics FromMedia (double mediaWidthDip, double mediaHeightDip)
        {
            double margin = MmToDip (5) ;
            return new PrintPaperMetrics {
                MediaWidthDip = mediaWidthDip,
                MediaHeightDip = mediaHeightDip,
                ImageableOriginXDip = margin,
                ImageableOriginYDip = margin,
                ImageableWidthDip = Math.Max (1, mediaWidthDip - margin * 2),
                ImageableHeightDip = Math.Max (1, mediaHeightDip - margin * 2),
            };
        }

        /// <summary>
        /// Falls back in stages: an unusable media size switches to a fixed default medium, and an
        /// unusable imageable size or origin keeps the media but uses FromMedia's 5 mm margins. A
        /// result whose imageable area still ends up 1 DIP or smaller also falls back to FromMedia.
        /// </summary>
        public static PrintPaperMetrics Build (double mediaW, double mediaH,
            double imageableW, double imageableH, double originX, double originY)
        {
            if (!PrintLayoutOptions.IsFinite (mediaW) || !PrintLayoutOptions.IsFinite (mediaH))
                return FromMedia (793.7, 1122.5) ;
            if (!(mediaW > 1) || !(mediaH > 1)) return FromMedia (793.7, 1122.5) ;
            if (!PrintLayoutOptions.IsFinite (imageableW) || !PrintLayoutOptions.IsFinite (imageableH)
                || !PrintLayoutOptions.IsFinite (originX) || !PrintLayoutOptions.IsFinite (originY))
                return FromMedia (mediaW, mediaH) ;
            if (!(imageableW > 1) || !(imageableH > 1)) return FromMedia (mediaW, mediaH) ;
            double left = originX > 0 ? originX : 0 ;
            double top = originY > 0 ? originY : 0 ;
            var m = new PrintPaperMetrics {
                MediaWidthDip = mediaW,
                MediaHeightDip = mediaH,
            };
            double ox = left;
            double oy = top;
            // If the area would run past the media edge, the origin is pulled back rather than the
            // area shrunk, e.g. media 800, imageable 780, origin 40 gives origin 20; the Min below
            // then trims only an area wider than the media.
            if (ox + imageableW > mediaW) ox = Math.Max (0, mediaW - imageableW);
            if (oy + imageableH > mediaH) oy = Math.Max (0, mediaH - imageableH);
            m.ImageableOriginXDip = ox;
            m.ImageableOriginYDip = oy;
            m.ImageableWidthDip = Math.Min (imageableW, mediaW - ox);
            m.ImageableHeightDip = Math.Min (imageableH, mediaH - oy);
            if (!(m.ImageableWidthDip > 1) || !(m.ImageableHeightDip > 1))
                return FromMedia (mediaW, mediaH) ;
            return m;
        }
    }

    public sealed class PrintSheet
    {
        public int PageIndex;
        public Size PageSizeDip;
        public double Scale;
        public Rect ContentRect;
        public Rect PaperRect;
        public Rect PreviewRect;
        public int Column, Row, Columns, Rows;
        public int TileIndexOnPage;
        public int TilesOnPage;
        public double OverlapDip;
    }

    public sealed class PrintLayoutResult
    {
        public readonly List<PrintSheet> Sheets = new List<PrintSheet> ();
        /// <summary>
        /// Counts every planned sheet, including placeholders for empty pages; when
        /// TileLimitExceeded is set it holds the running total at the page that crossed the limit
        /// and Sheets stays empty.
        /// </summary>
        public int TotalSheets;
        public bool ContentClipped;
        public int MaxColumns = 1;
        public int MaxRows = 1;
        public bool TileLimitExceeded;
        public int TileLimit;
    }

    public static class PrintLayout
    {
        public const int DefaultTileLimit = 400 ;

        /// <summary>
        /// Works in two passes: the first computes each page's tile origins and stops once the
        /// running total exceeds tileLimit, before any sheet is built; the second builds one
        /// PrintSheet per tile, row by row and left to right. An empty page list or an imageable
        /// area of 1 DIP or less returns an empty result with TotalSheets 0.
        /// </summary>
        public static PrintLayoutResult Compute (IList<Size> pageSizesDip, PrintPaperMetrics paper,
            PrintLayoutOptions opt, int tileLimit = DefaultTileLimit)
        {
            var r = new PrintLayoutResult { TileLimit = tileLimit };
            if (pageSizesDip == null || pageSizesDip.Count == 0) return r ;
            opt = opt ?? new PrintLayoutOptions () ;
            double winW = paper.ImageableWidthDip;
            double winH = paper.ImageableHeightDip;
            if (!(winW > 1) || !(winH > 1)) return r ;
            // Overlap applies only when tiling; 5 mm gives about 18.9 DIP, and a negative value
            // becomes 0.
            double overlap = opt.Tile ? Math.Max (0, PrintPaperMetrics.MmToDip (opt.OverlapMm)) : 0;
            int total = 0 ;
            var axes = new List<double[][]> () ;
            for (int i = 0; i < pageSizesDip.Count; i++) {
                Size ps = pageSizesDip[i];
                // Pages with a non-positive or NaN size still count as one sheet, and the second
                // pass gives them a 1×1 placeholder.
                if (!(ps.Width > 0) || !(ps.Height > 0)) {
                    axes.Add (new double[][] { new double[] { 0 }, new double[] { 0 } }) ;
                    total++ ;
                    continue ;
                }
                double s = opt.ScaleFor (ps, paper);
                var scaled = new Size (ps.Width * s, ps.Height * s);
                double[] xs = new double[] { 0 } ;
                double[] ys = new double[] { 0 } ;
                if (opt.Tile) {
                    xs = Origins (scaled.Width, winW, overlap, CountAxis (scaled.Width, winW, overlap)) ;
                    ys = Origins (scaled.Height, winH, overlap, CountAxis (scaled.Height, winH, overlap)) ;
                }
                axes.Add (new double[][] { xs, ys }) ;
                total += xs.Length * ys.Length ;
                if (total > tileLimit) {
                    r.TileLimitExceeded = true ;
                    r.TotalSheets = total ;
                    return r ;
                }
            }
            r.TotalSheets = total ;
            for (int i = 0; i < pageSizesDip.Count; i++) {
                Size ps = pageSizesDip[i];
                if (!(ps.Width > 0) || !(ps.Height > 0)) {
                    r.Sheets.Add (new PrintSheet {
                        PageIndex = i,
                        PageSizeDip = new Size (1, 1),
                        Scale = 1,
                        ContentRect = new Rect (0, 0, 1, 1),
                        PaperRect = new Rect (paper.ImageableOriginXDip, paper.ImageableOriginYDip,
                            Math.Min (winW, 1), Math.Min (winH, 1)),
                        PreviewRect = new Rect (paper.ImageableOriginXDip, paper.ImageableOriginYDip,
                            Math.Min (winW, 1), Math.Min (winH, 1)),
                        Column = 0, Row = 0, Columns = 1, Rows = 1,
                        TileIndexOnPage = 0, TilesOnPage = 1,
                    }) ;
                    continue ;
                }
                double s = opt.ScaleFor (ps, paper);
                var scaled = new Size (ps.Width * s, ps.Height * s);
                double[] xs = axes[i][0];
                double[] ys = axes[i][1];
                if (xs.Length > r.MaxColumns) r.MaxColumns = xs.Length ;
                if (ys.Length > r.MaxRows) r.MaxRows = ys.Length ;
                if (!opt.Tile) {
                    // Clipping is flagged only without tiling, and only when the scaled page
                    // exceeds the imageable area by more than half a DIP.
                    if (scaled.Width > winW + 0.5 || scaled.Height > winH + 0.5)
                        r.ContentClipped = true ;
                }
                // Centres content smaller than the imageable area; a larger axis gets offset 0 and
                // starts at the imageable origin.
                double contentOriginX = paper.ImageableOriginXDip + Math.Max (0, (winW - scaled.Width) / 2);
                double contentOriginY = paper.ImageableOriginYDip + Math.Max (0, (winH - scaled.Height) / 2);
                int tile = 0 ;
                for (int row = 0; row < ys.Length; row++) {
                    for (int col = 0; col < xs.Length; col++) {
                        double ox = xs[col];
                        double oy = ys[row];
                        // Each tile takes what remains of the scaled page from its origin, capped
                        // at the window and never below 1, so on a 1500-wide page with window 700
                        // an origin of 1000 gives 500.
                        double cw = Math.Min (winW, Math.Max (1, scaled.Width - ox));
                        double ch = Math.Min (winH, Math.Max (1, scaled.Height - oy));
                        double paperX, paperY, paperW, paperH;
                        if (opt.Tile) {
                            paperX = xs.Length > 1 ? paper.ImageableOriginXDip : contentOriginX;
                            paperY = ys.Length > 1 ? paper.ImageableOriginYDip : contentOriginY;
                            paperW = cw;
                            paperH = ch;
                        } else {
                            paperX = contentOriginX;
                            paperY = contentOriginY;
                            paperW = Math.Max (1, scaled.Width);
                            paperH = Math.Max (1, scaled.Height);
                        }
                        r.Sheets.Add (new PrintSheet {
                            PageIndex = i,
                            PageSizeDip = ps,
                            Scale = s,
                            ContentRect = opt.Tile
                                ? new Rect (ox, oy, cw, ch)
                                : new Rect (0, 0, scaled.Width, scaled.Height),
                            PaperRect = new Rect (paperX, paperY, paperW, paperH),
                            PreviewRect = opt.Tile
                                ? new Rect (paper.ImageableOriginXDip + col * winW / xs.Length,
                                    paper.ImageableOriginYDip + row * winH / ys.Length,
                                    winW / xs.Length, winH / ys.Length)
                                : new Rect (paperX, paperY, paperW, paperH),
                            Column = col,
                            Row = row,
                            Columns = xs.Length,
                            Rows = ys.Length,
                            TileIndexOnPage = tile,
                            TilesOnPage = xs.Length * ys.Length,
                            OverlapDip = overlap,
                        }) ;
                        tile++ ;
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Returns 1 when the length fits the window within 1e-6 or the window is 1 DIP or less;
        /// otherwise one tile plus enough advances to cover the excess. Example: length 1500,
        /// window 700, overlap 18.9 gives advance 681.1 and ceil(800 / 681.1) + 1 = 3; the 1e-9
        /// keeps an exact multiple from rounding up to an extra tile.
        /// </summary>
        public static int CountAxis (double length, double window, double overlap)
        {
            if (!(length > window + 1e-6) || !(window > 1)) return 1 ;
            double advance = Advance (window, overlap) ;
            return Math.Max (1, (int)Math.Ceiling ((length - window) / advance - 1e-9) + 1) ;
        }

        /// <summary>
        /// Returns tile start offsets along one axis, normally from 0 to length − window so the
        /// final tile ends flush with the page edge. It lays down count − 1 origins one advance
        /// apart, then moves the last to the edge if that leaves no gap, appends the edge if it is
        /// at least a full advance away, or else respaces all origins evenly. Example: length 1500,
        /// window 700, advance 681.1, count 3 gives [0, 681.1], then even spacing [0, 400, 800].
        /// </summary>
        public static double[] Origins (double length, double window, double overlap, int count)
        {
            if (!PrintLayoutOptions.IsFinite (length) || !PrintLayoutOptions.IsFinite (window)) return new double[] { 0 } ;
            if (count <= 1 || !(length > window)) return new double[] { 0 } ;
            double advance = Advance (window, overlap) ;
            var list = new List<double> (count) ;
            for (int k = 0; k < count - 1; k++) {
                double o = k * advance;
                if (o > length - window) break ;
                list.Add (o) ;
            }
            if (list.Count == 0) return new double[] { Math.Max (0, length - window) } ;
            double last = Math.Max (0, length - window) ;
            if (list.Count >= 2 && last - list[list.Count - 2] <= window + 1e-9) {
                list[list.Count - 1] = last ;
                return list.ToArray () ;
            }
            if (last - list[list.Count - 1] >= advance - 1e-9) {
                list.Add (last) ;
                return list.ToArray () ;
            }
            int n = list.Count ;
            var a = new double[n + 1] ;
            for (int k = 0; k <= n; k++) a[k] = (length - window) * k / n ;
            a[n] = last ;
            return a ;
        }

        /// <summary>
        /// Step between tile origins is window minus overlap; if that leaves 5% of the window or
        /// less, half the window is used so tiles still advance, e.g. window 700 and overlap 680
        /// give 20, below 35, so 350.
        /// </summary>
        private static double Advance (double window, double overlap)
        {
            double advance = window - overlap;
            if (!(advance > window * 0.05)) advance = window * 0.5 ;
            return advance ;
        }

        /// <summary>
        /// Maps a sheet's slice, measured in scaled page DIPs, onto a bitmap of the whole scaled
        /// page by separate x and y ratios, e.g. a 1500-DIP-wide page in a 3000-pixel bitmap
        /// doubles x, so a slice at 800 of width 700 becomes 1600 and 1400. Returns Rect.Empty for
        /// a null sheet, an empty bitmap or a non-positive scaled size.
        /// </summary>
        public static Rect SourceRectPixels (PrintSheet sheet, int bitmapPixelWidth, int bitmapPixelHeight)
        {
            if (sheet == null || bitmapPixelWidth < 1 || bitmapPixelHeight < 1) return Rect.Empty ;
            double logicalW = sheet.PageSizeDip.Width * sheet.Scale ;
            double logicalH = sheet.PageSizeDip.Height * sheet.Scale ;
            if (!(logicalW > 0) || !(logicalH > 0)) return Rect.Empty ;
            double sx = bitmapPixelWidth / logicalW ;
            double sy = bitmapPixelHeight / logicalH ;
            Rect c = sheet.ContentRect;
            return new Rect (c.X * sx, c.Y * sy, c.Width * sx, c.Height * sy) ;
        }

        /// <summary>
        /// Multiplies the print DPI by the scale (floored at 0.01) and rounds, raises the result to
        /// at least 24, caps it at what DpiCalculator.DpiForPage returns for the page size in
        /// points (72 per inch, hence 72/96), and keeps it at 1 or more. Example: 600 DPI at scale
        /// 0.5 gives 300, and at 0.02 gives 12, raised to 24 unless the page cap is lower.
        /// </summary>
        public static int BitmapDpiFor (double scale, int printDpi, Size pageSizeDip)
        {
            double pageW = pageSizeDip.Width * 72.0 / 96.0 ;
            double pageH = pageSizeDip.Height * 72.0 / 96.0 ;
            int pageDpi = DpiCalculator.DpiForPage (pageW, pageH) ;
            int dpi = (int)Math.Round (printDpi * Math.Max (0.01, scale)) ;
            if (dpi < 24) dpi = 24 ;
            if (dpi > pageDpi) dpi = pageDpi ;
            if (dpi < 1) dpi = 1 ;
            return dpi ;
        }
    }
}
