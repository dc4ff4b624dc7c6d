/*
 * Turns ASCII DXF text into a DxfDocument in two passes. ReadPairs splits the text into code/value
 * pairs, and ParseCore walks those pairs, tracking the current section and handing each group-0
 * record to that section's handler. Entities go through ReadEntity, which reads one record with
 * FindValue and returns the index of the next record; ReadHatch decodes HATCH boundaries. The
 * withBlocks flag decides whether block definitions are kept and whether INSERT, HATCH and SPLINE
 * become entities or are only counted as skipped. Cancellation is polled at intervals in both
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Rendering
{
    /// <summary>
    /// ASCII DXF 读取：HEADER 的 $INSUNITS、TABLES 的线型、BLOCKS 的块定义和 ENTITIES 里的
    /// LINE / LWPOLYLINE / POLYLINE / CIRCLE / ARC / ELLIPSE / TEXT / MTEXT / POINT / HATCH / SPLINE / INSERT。
    /// 其余实体只按名字计数（DxfDocument.Skipped）。二进制 DXF 不支持。
    /// </summary>
    internal static class DxfParser
    {
        /// <summary>只读画布能落成对象的模型空间实体；块引用（INSERT）、填充（HATCH）和样条（SPLINE）计入跳过。</summary>
        public static DxfDocument Parse(string text)
        {
            // Plain parse: no block definitions are kept, and the default token can never be
            // cancelled.
            return ParseCore(text, false, default(CancellationToken));
        }

        /// <summary>同 <see cref="Parse"/>，途中按 ct 取消（抛 OperationCanceledException）。</summary>
        public static DxfDocument ParseCancellable(string text, CancellationToken ct)
        {
            return ParseCore(text, false, ct);
        }

        /// <summary>连同 BLOCKS 段的块定义、INSERT、HATCH 和 SPLINE 一起读（写出后的自检用）。</summary>
        public static DxfDocument ParseWithBlocks(string text)
        {
            return ParseCore(text, true, default(CancellationToken));
        }

        /// <summary>
        /// One group code and its value line; values stay strings and are converted on demand by
        /// Num or Int.
        /// </summary>
        private struct Pair
        {
            public int Code;
            public string Value;
        }

        private static DxfDocument ParseCore(string text, bool withBlocks, CancellationToken ct)
        {
            // Checked before any work, so a token cancelled in advance throws even for empty text.
            ct.ThrowIfCancellationRequested();
            DxfDocument doc = new DxfDocument();
            // Null or empty text gives an empty document rather than an error.
            if (string.IsNullOrEmpty(text)) return doc;
            if (text.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
                throw new InvalidDataException("二进制 DXF 不支持，请另存为 ASCII DXF。");

            // The whole text is split into pairs up front, so the walk below can look ahead by
            // index, for example at the pair after SECTION or $INSUNITS.
            List<Pair> pairs = ReadPairs(text, ct);
            int i = 0;
            string section = "";
            while (i < pairs.Count)
            {
                // 4095 masks the low twelve bits, so the token is polled whenever i lands on a
                // multiple of 4096 (0, 4096, 8192), keeping the cost per pair low.
                if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
                Pair p = pairs[i];
                // Checked before the group-0 filter because the 9 and 70 pairs are not group 0;
                // only a 70 immediately after the name is taken, so 9/$INSUNITS followed by 70/4
                // gives InsUnits 4.
                if (p.Code == 9 && section == "HEADER" && string.Equals(p.Value, "$INSUNITS", StringComparison.OrdinalIgnoreCase)
                    && i + 1 < pairs.Count && pairs[i + 1].Code == 70)
                {
                    doc.InsUnits = Int(pairs[i + 1].Value);
                }
                // Handlers consume whole records; any non-zero pairs still left over are stepped
                // past one at a time here.
                if (p.Code != 0) { i++; continue; }
                string name = p.Value.ToUpperInvariant();
                if (name == "SECTION")
                {
                    // The section name is the group-2 pair right after SECTION, and i += 2 passes
                    // both. A missing name leaves section empty, so the default branch skips that
                    // section's records.
                    section = i + 1 < pairs.Count && pairs[i + 1].Code == 2 ? pairs[i + 1].Value.ToUpperInvariant() : "";
                    i += 2;
                    continue;
                }
                // Records between ENDSEC and the next SECTION fall into the default branch and are
                // skipped.
                if (name == "ENDSEC") { section = ""; i++; continue; }
                if (name == "EOF") break;
                switch (section)
                {
                    case "TABLES":
                        if (name == "LTYPE")
                        {
                            // Only a linetype name other than ByBlock, ByLayer or Continuous sets
                            // the custom-linetype flag; the table record itself is not stored.
                            string lt = FindValue(pairs, i, 2);
                            if (lt != null && !IsStockLinetype(lt)) doc.HasCustomLinetypes = true;
                        }
                        i = NextZero(pairs, i);
                        break;
                    case "BLOCKS":
                        if (name == "BLOCK")
                        {
                            // The block name comes from the BLOCK record's group 2. The body runs
                            // from the next record up to ENDBLK, and ENDSEC also ends the loop, so
                            // a block without ENDBLK stops at the section end.
                            DxfBlock block = new DxfBlock { Name = FindValue(pairs, i, 2) ?? "" };
                            i = NextZero(pairs, i);
                            // What a block body leaves unread is not counted: its INSERT already is.
                            DxfDocument bodySkips = new DxfDocument();
                            while (i < pairs.Count && !IsZero(pairs[i], "ENDBLK") && !IsZero(pairs[i], "ENDSEC"))
                            {
                                ct.ThrowIfCancellationRequested();
                                // Block bodies are always read in full mode, so INSERT, HATCH and
                                // SPLINE inside a block are kept. The ENDBLK record is left for
                                // the outer loop, which passes it through the else branch.
                                i = ReadEntity(pairs, i, block.Entities, bodySkips, true);
                            }
                            // Without withBlocks the body is still parsed, only to move past it,
                            // and is then discarded.
                            if (withBlocks) doc.Blocks.Add(block);
                        }
                        else i = NextZero(pairs, i);
                        break;
                    case "ENTITIES":
                        // Here doc itself receives the skip counts, unlike block bodies, which use
                        // a throwaway document.
                        i = ReadEntity(pairs, i, doc.Entities, doc, withBlocks);
                        break;
                    default:
                        i = NextZero(pairs, i);
                        break;
                }
            }
            return doc;
        }

        private static List<Pair> ReadPairs(string text, CancellationToken ct)
        {
            List<Pair> pairs = new List<Pair>();
            int pos = 0;
            int n = text.Length;
            int lineNo = 0;
            while (pos < n)
            {
                string codeLine = NextLine(text, ref pos);
                lineNo++;
                // An extra blank last line ends reading instead of becoming a code with no value.
                if (pos >= n && codeLine.Trim().Length == 0) break;
                // If the text ends right after a code line, the value is read as an empty string,
                // because NextLine at the end returns nothing.
                string value = NextLine(text, ref pos);
                lineNo++;
                int code;
                // Both lines have already been counted, so lineNo - 1 is the 1-based number of the
                // bad code line.
                if (!int.TryParse(codeLine.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
                    throw new InvalidDataException("DXF 第 " + (lineNo - 1) + " 行不是组码：" + codeLine.Trim());
                // Text values (1, 3) keep their spaces; every other value is trimmed.
                pairs.Add(new Pair { Code = code, Value = code == 1 || code == 3 ? value : value.Trim() });
                // Polls cancellation every 65536 pairs, whenever the low 16 bits of the count are
                // zero.
                if ((pairs.Count & 65535) == 0) ct.ThrowIfCancellationRequested();
            }
            return pairs;
        }

        private static string NextLine(string text, ref int pos)
        {
            // Returns the text up to the next '\n' and moves pos past it. A '\r' before the '\n'
            // is dropped, so LF and CRLF files read the same. At the end of the text it returns
            // the rest and sets pos to the length.
            int start = pos;
            int end = text.IndexOf('\n', pos);
            if (end < 0) { pos = text.Length; end = text.Length; }
            else pos = end + 1;
            if (end > start && text[end - 1] == '\r') end--;
            return text.Substring(start, end - start);
        }

        private static bool IsZero(Pair p, string name)
        {
            return p.Code == 0 && string.Equals(p.Value, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>从 i 之后找下一个组码 0。</summary>
        private static int NextZero(List<Pair> pairs, int i)
        {
            // Starts after i, so calling it on a group-0 record gives the next record. It returns
            // pairs.Count when no record is left, which ends the callers' loops.
            i++;
            while (i < pairs.Count && pairs[i].Code != 0) i++;
            return i;
        }

        /// <summary>在 i 起头的这一条记录里找组码 code 的第一个值。</summary>
        private static string FindValue(List<Pair> pairs, int i, int code)
        {
            // Stops at the next group-0 pair, so a value is never taken from the following record.
            // Only the first occurrence counts, so repeated codes such as polyline vertices need
            // their own loops.
            for (int k = i + 1; k < pairs.Count && pairs[k].Code != 0; k++)
            {
                if (pairs[k].Code == code) return pairs[k].Value;
            }
            return null;
        }

        private static bool IsStockLinetype(string name)
        {
            return string.Equals(name, "ByBlock", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "ByLayer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Continuous", StringComparison.OrdinalIgnoreCase);
        }

        private static double Num(string s)
        {
            double v;
            // Null, unparsable, NaN or infinite input becomes 0, so a missing coordinate reads as
            // 0 instead of throwing. The invariant culture keeps '.' as the decimal separator.
            if (s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v)) return v;
            return 0;
        }

        private static int Int(string s)
        {
            // Rounded, not truncated: "3.6" gives 4, and a missing value gives 0 through Num.
            return (int)Math.Round(Num(s));
        }

        /// <summary>读 i 起头的一个实体，加进 list；返回下一条记录的下标。</summary>
        private static int ReadEntity(List<Pair> pairs, int i, List<DxfEntity> list, DxfDocument doc, bool full)
        {
            string type = pairs[i].Value.ToUpperInvariant();
            // end is the index of the next record; most cases read pairs between i and end and
            // return end.
            int end = NextZero(pairs, i);
            DxfEntity e = new DxfEntity();
            // Later 8 and 62 pairs overwrite earlier ones, so the last layer and colour in the
            // record win.
            for (int k = i + 1; k < end; k++)
            {
                if (pairs[k].Code == 8) e.Layer = pairs[k].Value;
                else if (pairs[k].Code == 62) e.Color = Int(pairs[k].Value);
            }
            switch (type)
            {
                case "LINE":
                    e.Kind = DxfEntityKind.Line;
                    e.X = Num(FindValue(pairs, i, 10)); e.Y = Num(FindValue(pairs, i, 20));
                    e.X2 = Num(FindValue(pairs, i, 11)); e.Y2 = Num(FindValue(pairs, i, 21));
                    break;
                case "POINT":
                    e.Kind = DxfEntityKind.Point;
                    e.X = Num(FindValue(pairs, i, 10)); e.Y = Num(FindValue(pairs, i, 20));
                    break;
                case "CIRCLE":
                    e.Kind = DxfEntityKind.Circle;
                    e.X = Num(FindValue(pairs, i, 10)); e.Y = Num(FindValue(pairs, i, 20));
                    e.Radius = Num(FindValue(pairs, i, 40));
                    break;
                case "ARC":
                    e.Kind = DxfEntityKind.Arc;
                    e.X = Num(FindValue(pairs, i, 10)); e.Y = Num(FindValue(pairs, i, 20));
                    e.Radius = Num(FindValue(pairs, i, 40));
                    e.StartDeg = Num(FindValue(pairs, i, 50)); e.EndDeg = Num(FindValue(pairs, i, 51));
                    break;
                case "ELLIPSE":
                    {
                        e.Kind = DxfEntityKind.Ellipse;
                        e.X = Num(FindValue(pairs, i, 10)); e.Y = Num(FindValue(pairs, i, 20));
                        // Groups 11/21 are the major-axis endpoint relative to the centre. Its
                        // length is the semi-major radius and its angle is the rotation, so (3, 4)
                        // gives Radius 5 and about 53.13 degrees.
                        double ax = Num(FindValue(pairs, i, 11)), ay = Num(FindValue(pairs, i, 21));
                        e.Radius = Math.Sqrt(ax * ax + ay * ay);
                        e.RotationDeg = Math.Atan2(ay, ax) * 180.0 / Math.PI;
                        string ratio = FindValue(pairs, i, 40);
                        e.MinorRatio = ratio == null ? 1.0 : Num(ratio);
                        string p0 = FindValue(pairs, i, 41), p1 = FindValue(pairs, i, 42);
                        // Groups 41/42 are parameters in radians and are converted to degrees;
                        // when they are missing, the ellipse gets a full 0 to 360 sweep.
                        e.StartDeg = p0 == null ? 0 : Num(p0) * 180.0 / Math.PI;
                        e.EndDeg = p1 == null ? 360.0 : Num(p1) * 180.0 / Math.PI;
                        break;
                    }
                case "TEXT":
                case "MTEXT":
                    {
                        e.Kind = type == "TEXT" ? DxfEntityKind.Text : DxfEntityKind.MText;
                        e.X = Num(FindValue(pairs, i, 10)); e.Y = Num(FindValue(pairs, i, 20));
                        e.X2 = Num(FindValue(pairs, i, 11)); e.Y2 = Num(FindValue(pairs, i, 21));
                        e.TextHeight = Num(FindValue(pairs, i, 40));
                        e.RotationDeg = Num(FindValue(pairs, i, 50));
                        // MTEXT splits long text into 3-chunks followed by the final 1.
                        string chunks = "", last = "";
                        for (int k = i + 1; k < end; k++)
                        {
                            if (pairs[k].Code == 3) chunks += pairs[k].Value;
                            else if (pairs[k].Code == 1) last = pairs[k].Value;
                        }
                        // For example, 3 "abc", 3 "def", 1 "gh" gives "abcdefgh". When several
                        // group-1 pairs appear, only the last one is kept.
                        e.Text = chunks + last;
                        break;
                    }
                case "LWPOLYLINE":
                    {
                        e.Kind = DxfEntityKind.Polyline;
                        // Bit 1 of group 70 is the closed flag.
                        e.Closed = (Int(FindValue(pairs, i, 70)) & 1) != 0;
                        for (int k = i + 1; k < end; k++)
                        {
                            // Coordinates are appended in file order, so x and y alternate as long
                            // as each 10 is followed by its 20.
                            if (pairs[k].Code == 10) e.Points.Add(Num(pairs[k].Value));
                            else if (pairs[k].Code == 20) e.Points.Add(Num(pairs[k].Value));
                            else if (pairs[k].Code == 42 && Math.Abs(Num(pairs[k].Value)) > 1e-12)
                            {
                                // Arc segments (bulge) are not read.
                                doc.RecordSkipped(type);
                                // A single non-zero bulge drops the whole polyline and counts it
                                // as skipped; the 1e-12 threshold treats rounding noise as a
                                // straight segment.
                                return end;
                            }
                        }
                        break;
                    }
                case "POLYLINE":
                    {
                        e.Kind = DxfEntityKind.Polyline;
                        int flags = Int(FindValue(pairs, i, 70));
                        e.Closed = (flags & 1) != 0;
                        bool bulged = false;
                        // An old-style POLYLINE keeps its vertices in separate VERTEX records
                        // after the header. The scan therefore continues from end, and this case
                        // returns an index past those records rather than end.
                        int k = end;
                        while (k < pairs.Count && IsZero(pairs[k], "VERTEX"))
                        {
                            int vEnd = NextZero(pairs, k);
                            int vFlags = Int(FindValue(pairs, k, 70));
                            // Spline frame points (16) and mesh/face records (128) carry no outline vertex.
                            if ((vFlags & 16) == 0 && (vFlags & 128) == 0)
                            {
                                e.Points.Add(Num(FindValue(pairs, k, 10)));
                                e.Points.Add(Num(FindValue(pairs, k, 20)));
                                // A bulge on any kept vertex marks the polyline as bulged; the
                                // vertex is still read so the scan stays in step.
                                if (Math.Abs(Num(FindValue(pairs, k, 42))) > 1e-12) bulged = true;
                            }
                            k = vEnd;
                        }
                        // SEQEND closes the vertex run and is consumed here, so the caller resumes
                        // after it.
                        if (k < pairs.Count && IsZero(pairs[k], "SEQEND")) k = NextZero(pairs, k);
                        // 3D meshes and polyface meshes are not outlines.
                        if (bulged || (flags & (16 | 64)) != 0)
                        {
                            // Group 70 bits 16 and 64 mark 3D and polyface meshes. Both return k,
                            // so the vertex records are consumed whether the polyline is kept or
                            // skipped.
                            doc.RecordSkipped(type);
                            return k;
                        }
                        list.Add(e);
                        return k;
                    }
                case "SPLINE":
                    {
                        // Outside full mode only the skip counter changes, and the record is
                        // stepped over.
                        if (!full)
                        {
                            doc.RecordSkipped(type);
                            return end;
                        }
                        e.Kind = DxfEntityKind.Spline;
                        e.SplineDegree = Int(FindValue(pairs, i, 71));
                        e.Closed = (Int(FindValue(pairs, i, 70)) & 1) != 0;
                        // fit gathers fit points so they can stand in for control points when none
                        // are given. Four values means at least two points, and degree 1 with no
                        // knots draws straight segments through them.
                        List<double> fit = new List<double>();
                        for (int k = i + 1; k < end; k++)
                        {
                            switch (pairs[k].Code)
                            {
                                case 40: e.Knots.Add(Num(pairs[k].Value)); break;
                                // Control points (10/20) go into Points, fit points (11/21) go
                                // into the side list, and knots (40) accumulate in order.
                                case 10: case 20: e.Points.Add(Num(pairs[k].Value)); break;
                                case 11: case 21: fit.Add(Num(pairs[k].Value)); break;
                            }
                        }
                        // A spline given only by fit points is drawn through them.
                        if (e.Points.Count == 0 && fit.Count >= 4) { e.Points.AddRange(fit); e.Knots.Clear(); e.SplineDegree = 1; }
                        break;
                    }
                case "INSERT":
                    if (!full)
                    {
                        doc.RecordSkipped(type);
                        return end;
                    }
                    e.Kind = DxfEntityKind.Insert;
                    e.BlockName = FindValue(pairs, i, 2) ?? "";
                    // Insertion point from 10/20. The X and Y scales default to 1 only when 41/42
                    // are absent; a present but unparsable value gives 0 through Num.
                    e.X = Num(FindValue(pairs, i, 10)); e.Y = Num(FindValue(pairs, i, 20));
                    { string sx = FindValue(pairs, i, 41); e.ScaleX = sx == null ? 1.0 : Num(sx); }
                    { string sy = FindValue(pairs, i, 42); e.ScaleY = sy == null ? 1.0 : Num(sy); }
                    e.RotationDeg = Num(FindValue(pairs, i, 50));
                    break;
                case "HATCH":
                    if (!full)
                    {
                        doc.RecordSkipped(type);
                        return end;
                    }
                    e.Kind = DxfEntityKind.Hatch;
                    // ReadHatch reads only pairs before end, so it cannot run into the next
                    // record.
                    ReadHatch(pairs, i, end, e);
                    break;
                default:
                    // VERTEX, SEQEND and ATTRIB records that reach here on their own are stepped
                    // over without being counted.
                    if (type == "SEQEND" || type == "VERTEX" || type == "ATTRIB") return end;
                    doc.RecordSkipped(type);
                    return end;
            }
            list.Add(e);
            return end;
        }

        /// <summary>HATCH：图案名、实心标志和全部边界边（多圈按顺序拼在一起；多段线边界拆成直线边）。</summary>
        private static void ReadHatch(List<Pair> pairs, int i, int end, DxfEntity e)
        {
            // k is shared by every stage below and only moves forward, so each stage starts where
            // the previous one stopped.
            int k = i + 1;
            int paths = 0;
            for (; k < end; k++)
            {
                Pair p = pairs[k];
                if (p.Code == 2) e.HatchPattern = p.Value;
                else if (p.Code == 70) e.HatchSolid = Int(p.Value) == 1;
                else if (p.Code == 91) { paths = Int(p.Value); k++; break; }
            }
            // Each path starts at its group-92 flag: with bit 2 set it is a polyline loop,
            // otherwise a list of typed edges.
            for (int path = 0; path < paths && k < end; path++)
            {
                while (k < end && pairs[k].Code != 92) k++;
                if (k >= end) break;
                int flag = Int(pairs[k].Value);
                k++;
                if ((flag & 2) != 0)
                {
                    // Polyline boundary: 72 has-bulge, 73 closed, 93 vertex count, 10/20 (42).
                    bool closed = true;
                    int count = 0;
                    // Closed defaults to true, and a 73 before the 93 count can turn it off.
                    // Vertices are then read until count pairs of 10/20 are collected; 42 bulges
                    // are passed over, and any other code ends the list early.
                    while (k < end && pairs[k].Code != 93) { if (pairs[k].Code == 73) closed = Int(pairs[k].Value) != 0; k++; }
                    if (k < end) { count = Int(pairs[k].Value); k++; }
                    List<double> pts = new List<double>();
                    while (k < end && pts.Count < count * 2)
                    {
                        int c = pairs[k].Code;
                        if (c == 10 || c == 20) pts.Add(Num(pairs[k].Value));
                        else if (c != 42) break;
                        k++;
                    }
                    int n = pts.Count / 2;
                    // Four closed vertices give four edges, the last joining vertex 3 back to
                    // vertex 0 through the modulo; open gives three. With no vertices, segs is 0
                    // or -1, so no edge is added.
                    int segs = closed ? n : n - 1;
                    for (int s = 0; s < segs; s++)
                    {
                        int t = (s + 1) % n;
                        e.HatchEdges.Add(new HatchEdge { Kind = 1, StartX = pts[s * 2], StartY = pts[s * 2 + 1], EndX = pts[t * 2], EndY = pts[t * 2 + 1] });
                    }
                }
                else
                {
                    int count = 0;
                    while (k < end && pairs[k].Code != 93) k++;
                    if (k < end) { count = Int(pairs[k].Value); k++; }
                    // Each edge begins at its group-72 type; a count larger than the edges present
                    // stops at end.
                    for (int edge = 0; edge < count && k < end; edge++)
                    {
                        while (k < end && pairs[k].Code != 72) k++;
                        if (k >= end) break;
                        int kind = Int(pairs[k].Value);
                        k++;
                        HatchEdge he = new HatchEdge { Kind = kind };
                        int stop = k;
                        while (stop < end && pairs[stop].Code != 72 && pairs[stop].Code != 92 && pairs[stop].Code != 97) stop++;
                        // Spline edges (4) carry many repeated codes; only their end points are kept as a line.
                        if (kind == 4)
                        {
                            // With fewer than two control points, the edge keeps its zero defaults
                            // but is still added.
                            he.Kind = 1;
                            List<double> ctl = new List<double>();
                            for (int q = k; q < stop; q++) if (pairs[q].Code == 10 || pairs[q].Code == 20) ctl.Add(Num(pairs[q].Value));
                            if (ctl.Count >= 4) { he.StartX = ctl[0]; he.StartY = ctl[1]; he.EndX = ctl[ctl.Count - 2]; he.EndY = ctl[ctl.Count - 1]; }
                        }
                        else
                        {
                            for (int q = k; q < stop; q++)
                            {
                                // Line edges (1) use 10/11 as start and end, and other kinds use
                                // them as centre and axis. Group 40 is the radius for kind 2 and
                                // the ratio otherwise; a non-zero 73 sets Ccw.
                                double v = Num(pairs[q].Value);
                                switch (pairs[q].Code)
                                {
                                    case 10: if (kind == 1) he.StartX = v; else he.CenterX = v; break;
                                    case 20: if (kind == 1) he.StartY = v; else he.CenterY = v; break;
                                    case 11: if (kind == 1) he.EndX = v; else he.AxisX = v; break;
                                    case 21: if (kind == 1) he.EndY = v; else he.AxisY = v; break;
                                    case 40: if (kind == 2) he.Radius = v; else he.Ratio = v; break;
                                    case 50: he.StartDeg = v; break;
                                    case 51: he.EndDeg = v; break;
                                    case 73: he.Ccw = pairs[q].Value.Trim() != "0"; break;
                                }
                            }
                        }
                        e.HatchEdges.Add(he);
                        // k jumps to stop, which is the next edge's 72, the next path's 92, or a
                        // 97.
                        k = stop;
                    }
                }
            }
        }
    }
}
