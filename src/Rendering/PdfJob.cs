/*
 * Holds one batch job as plain fields, grouped by the operation that uses them, and converts two
 * of them for execution. FillColor and TryParseColor turn the erase fill text into a colour, and
 * each EraseRegionSpec becomes an EraseRegion. Describe on the job and on each region builds the
 * one-line text used for logging.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;
using TelraNia;
using App.Redaction;
using PdfTools;

namespace Rendering
{
    // 批处理的操作种类；Redact 只由界面里的批量脱敏排队（作业文件不接受）。
    internal enum BatchOperation
    {
        Erase,
        Compare,
        Split,
        Watermark,
        Stamp,
        Redact,
    }

    // 一个批处理作业：JobFile 从 .annojobs 读出，或界面批量脱敏排队；JobRunner 逐个执行。
    // 默认值都在 JobFile 的取值范围之内（缺省键沿用这里的值）。
    internal sealed class PdfJob
    {
        public int Index;
        public BatchOperation Op;
        public string InPath = "";
        public string OutPath = "";
        public string APath = "";
        public string BPath = "";
        public string ApprovalPath = "";

        // erase
        public string Fill = "white";
        /// <summary>
        /// The field is readonly, so callers add regions to this list rather than replacing it.
        /// </summary>
        public readonly List<EraseRegionSpec> Regions = new List<EraseRegionSpec>();

        // compare / split / stamp
        public string Pages = "";
        public PageMapMode PageMap = PageMapMode.SameIndex;
        public int PageOffset;
        public double PosTolPt = 6.0;   // = MainWindow.ComparePosTolPtDefault
        public int SplitMode;   // PdfSplitter.ModeLeftRight
        public double CutRatio = 0.5;

        // watermark
        public string WmText = "";
        public string WmImagePath = "";
        public string WmColor = "";
        public string WmScope = "all";
        public string WmRange = "";
        public double WmFontPt = 48;
        public double WmImageWidthPt = 120;
        public double WmOpacity = 15;
        public double WmAngle = 45;
        public double WmSpacing = 120;
        public double WmOffX;
        public double WmOffY;

        // stamp
        public string StText = "";
        public string StImagePath = "";
        public string StFont = "SimHei";
        public string StColor = "";
        public string StAnchor = "bottom-right";
        public double StWidth = 220;
        public double StFontSize = 20;
        public double StAngle;
        public double StMargin = 36;
        public bool StBold = true;

        // output and redaction options
        public bool Backup;
        public bool HidePaths;
        public bool NoRedactSidecar;
        public bool StripMetadata;
        public bool DropAttachments;
        public bool ClearOutline;
        public bool OutOutsideBase;
        public List<string> RedactNotes = new List<string>();
        public List<SensitiveRule> RedactRules = new List<SensitiveRule>();

        // The erase fill as a colour: null for "none" (objects are removed, nothing is painted).
        public Color? FillColor
        {
            get
            {
                // Null and surrounding spaces are tolerated, so a missing or blank Fill behaves
                // like "white".
                string f = (Fill ?? "").Trim();
                if (f.Length == 0 || string.Equals(f, "white", StringComparison.OrdinalIgnoreCase)) return Colors.White;
                if (string.Equals(f, "none", StringComparison.OrdinalIgnoreCase)) return null;
                Color c;
                // Text that is neither "white", "none" nor six hex digits also falls back to white
                // rather than failing; for example "#ff0000" gives red and "red" gives white.
                return TryParseColor(f, out c) ? c : (Color?)Colors.White;
            }
        }

        // One line for the log: "erase in.pdf -> out.pdf".
        public string Describe()
        {
            StringBuilder sb = new StringBuilder();
            // The operation name is lower-cased, so Watermark logs as "watermark".
            sb.Append(Op.ToString().ToLowerInvariant()).Append(' ');
            // Compare reads two inputs, so its line names APath and BPath instead of InPath, e.g.
            // "compare a.pdf vs b.pdf -> diff.pdf".
            if (Op == BatchOperation.Compare)
                sb.Append(Name(APath)).Append(" vs ").Append(Name(BPath)).Append(" -> ").Append(Name(OutPath));
            else
                sb.Append(Name(InPath)).Append(" -> ").Append(Name(OutPath));
            return sb.ToString();
        }

        /// <summary>
        /// Reduces a path to its file name for the log; an empty path gives "?", and a path that
        /// GetFileName rejects is shown whole.
        /// </summary>
        static string Name(string path)
        {
            if (string.IsNullOrEmpty(path)) return "?";
            try { return System.IO.Path.GetFileName(path); } catch { return path; }
        }

        // "#RRGGBB" (the leading # may be left out).
        public static bool TryParseColor(string text, out Color color)
        {
            color = Colors.Black;
            string t = (text ?? "").Trim();
            // Only one leading # is removed, and exactly six hex digits must remain, so
            // three-digit short forms are rejected.
            if (t.StartsWith("#", StringComparison.Ordinal)) t = t.Substring(1);
            if (t.Length != 6) return false;
            int rgb;
            if (!int.TryParse(t, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb)) return false;
            // Splits the 24-bit value into bytes: "#FF8000" gives rgb 0xFF8000, so red is 0xFF,
            // green 0x80 (the byte cast drops the higher bits) and blue 0x00; on failure color
            // stays black.
            color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            return true;
        }
    }

    // 作业文件里的一个擦除区域：PDF 点，左下原点；Page 从 0 起，负数 = 每一页。
    internal sealed class EraseRegionSpec
    {
        public EraseShapeKind Shape = EraseShapeKind.Rect;
        public int Page;
        // Kept as numbers so that a job list can be built where WPF's types are not loaded.
        double _x, _y, _w, _h;
        public Rect Box
        {
            get { return new Rect(_x, _y, _w, _h); }
            set { _x = value.X; _y = value.Y; _w = value.Width; _h = value.Height; }
        }
        public List<Point> Points = new List<Point>();

        public string Describe()
        {
            // Pages are stored from 0 but shown from 1, so Page 2 logs as "page 3".
            string page = Page < 0 ? "all pages" : "page " + (Page + 1);
            string shape = Shape.ToString().ToLowerInvariant();
            if (Shape == EraseShapeKind.Polygon)
                return string.Format(CultureInfo.InvariantCulture, "{0} ({1} points) on {2}", shape, Points == null ? 0 : Points.Count, page);
            return string.Format(CultureInfo.InvariantCulture, "{0} x={1:0.##} y={2:0.##} w={3:0.##} h={4:0.##} on {5}",
                shape, Box.X, Box.Y, Box.Width, Box.Height, page);
        }

        public EraseRegion ToEraseRegion()
        {
            // The points are copied so the EraseRegion does not share this spec's list; a null
            // list gives an empty polygon.
            if (Shape == EraseShapeKind.Polygon) return EraseRegion.MakePolygon(new List<Point>(Points ?? new List<Point>()));
            // Every non-polygon shape is passed to MakeBox with its box and kind.
            return EraseRegion.MakeBox(Box, Shape);
        }
    }
}
