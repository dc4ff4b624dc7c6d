/*
 * Geometry and bookkeeping types for exporting canvas visuals as PDF annotations. StdAnnotPage
 * converts a page's canvas coordinates into PDF space, and ToPdfRect builds on ToPdf.
 * StdAnnotExportOptions holds the export settings. Each visual's outcome is a StdAnnotRecord, and
 * StdAnnotExportResult gathers these into its lists and counters. AnnotationPayload pairs a record
 * with the drawing data kept beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelraNia {
    public sealed class StdAnnotPage {
        public int PageIndex;
        public double PdfW, PdfH;
        public int Rotation;
        public double CanvasW, CanvasH;
        public double Ox, Oy;
        /// <summary>
        /// Canvas units per PDF point, falling back to 1 when CanvasW is not positive; the 1e-6
        /// floor avoids dividing by a zero width, e.g. 1224/612 = 2.
        /// </summary>
        public double ScaleX => CanvasW > 0 ? CanvasW / Math.Max(1e-6, PdfW) : 1.0;
        public double ScaleY => CanvasH > 0 ? CanvasH / Math.Max(1e-6, PdfH) : 1.0;
        /// <summary>
        /// PDF points per canvas unit, the inverse of ScaleX when CanvasW is positive, e.g.
        /// 612/1224 = 0.5.
        /// </summary>
        public double PtPerCanvas => PdfW / Math.Max(1e-6, CanvasW);

        public Point ToPdf(Point p) {
            // Rotation is taken as quarter turns modulo 4, so negative values wrap as well: -1
            // gives 3.
            int r = ((Rotation % 4) + 4) % 4;
            double sx = ScaleX, sy = ScaleY;
            switch (r) {
                case 1: return new Point(p.Y / sy + Ox, p.X / sx + Oy);
                case 2: return new Point(PdfW - p.X / sx + Ox, p.Y / sy + Oy);
                case 3: return new Point(PdfH - p.Y / sy + Ox, PdfW - p.X / sx + Oy);
                // Unrotated case: dividing by the scale and subtracting from PdfH flips the
                // downward canvas Y axis into upward PDF Y, e.g. (100,200) at scale 2, PdfH 792
                // and zero offsets gives (50,692).
                default: return new Point(p.X / sx + Ox, PdfH - p.Y / sy + Oy);
            }
        }

        /// <summary>
        /// All four corners are mapped because rotation can swap or mirror axes, so the result is
        /// their min/max bounding box; width and height are clamped to 0.01 so a degenerate
        /// rectangle keeps a non-zero size.
        /// </summary>
        public Rect ToPdfRect(Rect r) {
            Point a = ToPdf(new Point(r.Left, r.Top));
            Point b = ToPdf(new Point(r.Right, r.Top));
            Point c = ToPdf(new Point(r.Left, r.Bottom));
            Point d = ToPdf(new Point(r.Right, r.Bottom));
            double x0 = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), x1 = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
            double y0 = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)), y1 = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
            return new Rect(x0, y0, Math.Max(0.01, x1 - x0), Math.Max(0.01, y1 - y0));
        }

        public List<BaseVisual> Visuals = new List<BaseVisual>();
    }

    public sealed class StdAnnotExportOptions {
        public string Author = "TelraNia";
        public bool IncludePrivateKeys;
        public string CreationDate;
        public Func<BaseVisual, string> ExistingIdFor;
    }

    public sealed class StdAnnotRecord {
        public int PageIndex;
        public string Id = "", Rev = "", Sig = "";
        public double Left, Bottom, Right, Top;
        public string Subtype = "", Subject = "", Contents = "";
        public bool Exported, Degraded, Skipped, HasAppearance;
        public string Note = "";
        public BaseVisual Visual;
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, and "0.##" keeps at most two
        /// decimals, e.g. 30.256 prints as 30.26.
        /// </summary>
        public string RectText => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "[{0:0.##} {1:0.##} {2:0.##} {3:0.##}]", Left, Bottom, Right, Top);
    }

    public sealed class StdAnnotMappingInfo {
        public bool Exported, Degraded;
        public string Category = "", Subtype = "", Note = "";
    }

    public sealed class StdAnnotExportResult {
        public List<StdAnnotRecord> Records = new List<StdAnnotRecord>();
        public List<StdAnnotRecord> Skipped = new List<StdAnnotRecord>(), Degraded = new List<StdAnnotRecord>();
        /// <summary>
        /// Counted from Records by flag, while the skipped and degraded counts come from their own
        /// lists.
        /// </summary>
        public int ExportedCount => Records.Count(c => c.Exported);
        public int SkippedCount => Skipped.Count;
        public int DegradedCount => Degraded.Count;
        public int ThirdPartyBefore, ThirdPartyAfter, OwnedBefore, OwnedAfter, ExternalNoAppearance;
        public int PageCount;
        public string Error = "";
    }
}

namespace PdfTools {
    internal sealed class AnnotationPayload {
        public TelraNia.StdAnnotRecord Rec;
        public string Subtype, KeyId, KeyRev, KeySig;
        public string VectorContent;
        public byte[] ImageRgb, ImageMask; public int ImageW, ImageH;
        public double Right, Bottom, Left, Top;
        public double[] LArray;
        public List<List<double>> Strokes;
        public double[] Quads;
        public bool Measure, Multiply;
        public string LeStart = "", LeEnd = "", MeasureUnit = "";
        public double UnitsPerPoint = 1, Alpha = 1;
    }
}
