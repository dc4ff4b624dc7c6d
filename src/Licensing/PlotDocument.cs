/*
 * Holds a parsed plot: lists of pen paths and text labels, plus running totals that code outside
 * this class fills in. The class adds only a few helpers. RecordPen notes which pens drew
 * something, RecordSkipped counts ignored commands, and ExpandBounds grows the bounding box one
 * point at a time. Lengths are kept in millimetres and exposed again in metres. The bounds stay in
 * plotter units until WidthMm and HeightMm multiply them by MmPerUnit.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Licensing
{
    /// <summary>一笔连续的下刀轨迹（绘图仪单位，0.025 mm，Y 向上）。</summary>
    internal sealed class PlotPath
    {
        /// <summary>
        /// Pen number starts at 1 when a path is created without an explicit pen.
        /// </summary>
        public int Pen = 1;
        public readonly List<Point> Points = new List<Point>();
    }

    /// <summary>LB 标签：文字、位置与字高（绘图仪单位）。</summary>
    internal sealed class PlotLabel
    {
        public int Pen = 1;
        public string Text = "";
        public Point At;
        public double Height;
    }

    /// <summary>
    /// PltParser 的结果：轨迹、标签、用到的笔、笔色和走刀统计。坐标是绘图仪单位（0.025 mm）。
    /// </summary>
    internal sealed partial class PlotDocument
    {
        public const double MmPerUnit = 0.025;

        public readonly List<PlotPath> Paths = new List<PlotPath>();
        public readonly List<PlotLabel> Labels = new List<PlotLabel>();
        /// <summary>PC 指令给出的笔色。</summary>
        public readonly Dictionary<int, Color> PenColors = new Dictionary<int, Color>();
        /// <summary>落了轨迹或标签的笔号。</summary>
        public readonly SortedSet<int> PenObjects = new SortedSet<int>();
        /// <summary>跳过的指令：两字母指令 → 次数。</summary>
        public readonly Dictionary<string, int> Skipped = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public double CutLengthMm;
        public double TravelLengthMm;
        public int DropCount;
        public bool LabelsTruncated;

        /// <summary>
        /// The bounds start inverted (min at +∞, max at −∞), so the first ExpandBounds call sets
        /// all four from a single point.
        /// </summary>
        public double MinX = double.PositiveInfinity;
        public double MinY = double.PositiveInfinity;
        public double MaxX = double.NegativeInfinity;
        public double MaxY = double.NegativeInfinity;

        public double CutLengthM { get { return CutLengthMm / 1000.0; } }
        public double TravelLengthM { get { return TravelLengthMm / 1000.0; } }
        /// <summary>
        /// False until at least one point has been added, because −∞ &gt;= +∞ fails. A single point
        /// gives true with zero width.
        /// </summary>
        public bool HasBounds { get { return MaxX >= MinX && MaxY >= MinY; } }
        /// <summary>
        /// Example: MinX 0 and MaxX 4000 units give 4000 × 0.025 = 100 mm.
        /// </summary>
        public double WidthMm { get { return HasBounds ? (MaxX - MinX) * MmPerUnit : 0; } }
        public double HeightMm { get { return HasBounds ? (MaxY - MinY) * MmPerUnit : 0; } }
        public bool IsEmpty { get { return Paths.Count == 0 && Labels.Count == 0; } }

        public void RecordPen(int pen)
        {
            PenObjects.Add(pen);
        }

        public void RecordSkipped(string command)
        {
            // A null command is counted under the empty key. The dictionary ignores case, so "pu"
            // and "PU" share one counter.
            string key = command ?? "";
            int n;
            // On a missing key TryGetValue leaves n at 0, so the first occurrence is stored as 1.
            Skipped.TryGetValue(key, out n);
            Skipped[key] = n + 1;
        }

        public void ExpandBounds(double x, double y)
        {
            // A point with a NaN or infinite coordinate is ignored entirely, so one bad value
            // cannot spread into the bounds.
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y)) return;
            if (x < MinX) MinX = x;
            if (x > MaxX) MaxX = x;
            if (y < MinY) MinY = y;
            if (y > MaxY) MaxY = y;
        }
    }
}
