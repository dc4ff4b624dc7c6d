/*
 * Parses HPGL/PLT plotter text into a PlotDocument of pen-down polylines, labels, pen colours and
 * bounds, while totalling cut length, travel length and pen drops. Parse reads the text once,
 * splitting it into letter commands and argument strings. A set of local delegates share the pen,
 * mode and current-point state: moveTo grows or breaks the active path, and flush commits it.
 * Circles, arcs and rectangles become point arrays drawn through drawClosedPoly, and each adds its
 * exact perimeter to the cut length itself. BuildSummaryRows and FormatSummary only read a
 * finished document for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using TelraNia;
using Rendering;

namespace Licensing
{
    /// <summary>
    /// HPGL / PLT 文本解析：把雕刻机走刀指令转成轨迹与走刀长度统计。
    /// </summary>
    internal static class PltParser
    {
        public static PlotDocument Parse(string text)
        {
            // Uses a default token, which is never cancelled, so only the point budget can stop
            // this parse early.
            return Parse(text, default(CancellationToken));
        }

        /// <summary>可取消解析：起步与解析途中检查取消信号，命中即抛
        /// <see cref="OperationCanceledException"/>；坐标点超出预算时抛
        /// <see cref="InvalidDataException"/>。</summary>
        public static PlotDocument Parse(string text, CancellationToken ct)
        {
            var doc = new PlotDocument();
            ct.ThrowIfCancellationRequested(); // 起步先做一次取消判定
            // Null or empty text yields an empty document, but only after the cancellation check
            // above has run.
            if (string.IsNullOrEmpty(text)) return doc;

            // State shared by every delegate below: pen number, absolute or relative mode, pen up
            // or down, current point, and the path being built, which is null when none is open.
            int pen = 1;
            bool abs = true;
            bool down = false;
            Point cur = new Point(0, 0);
            PlotPath active = null;
            // The label terminator starts as ETX (char 3) and is replaced by the character right
            // after a DT command.
            char termChar = (char)3;
            long totalPoints = 0;
            string curCmd = "";
            // Counts every point added to a path and throws InvalidDataException once the count
            // passes 5,000,000 or the estimated 40 bytes per point pass 200 MiB. The point limit
            // trips first, at point 5,000,001, because 200 MiB / 40 is about 5.24 million. The
            // current command name goes into the message.
            Action<string> charge = c =>
            {
                if (++totalPoints > 5000000 || totalPoints * 40L > 200L * 1024 * 1024)
                    throw new System.IO.InvalidDataException(Localizer.Tf(
                        "PLT 规模超出预算：已累计 {0} 个坐标点（约 {1} MB，上限 {2} 点 / {3} MB），已停止解析。触发指令：{4}。",
                        totalPoints, totalPoints * 40L / 1024 / 1024, 5000000L, 200L, c));
            };
            // Label totals keep counting past their caps, so the truncation flag stays set for the
            // rest of the parse.
            long labelCount = 0;
            long labelChars = 0;

            // Commits the open path only if it has at least two points and records its pen. It
            // always closes the path, so single-point paths are dropped.
            Action flush = delegate
            {
                if (active != null && active.Points.Count >= 2)
                {
                    doc.Paths.Add(active);
                    doc.RecordPen(active.Pen);
                }
                active = null;
            };
            // This flag is cleared only while drawClosedPoly runs, so shape edges are not added to
            // the cut length twice.
            bool countSegLen = true;
            // Moves the current point to q. With the pen down, it starts a path at the old point
            // if none is open, appends q and adds the segment length at 0.025 mm per unit; a
            // zero-length move adds no point but still widens the bounds. With the pen up, a real
            // move closes the path and adds travel length, while a zero-length pen-up move leaves
            // the open path alone.
            Action<Point, bool> moveTo = delegate (Point q, bool penDown)
            {
                double dx = q.X - cur.X, dy = q.Y - cur.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (penDown)
                {
                    doc.ExpandBounds(cur.X, cur.Y);
                    if (dist > 1e-9)
                    {
                        if (active == null)
                        {
                            active = new PlotPath { Pen = pen };
                            active.Points.Add(cur);
                            charge(curCmd);
                        }
                        active.Points.Add(q);
                        charge(curCmd);
                        // For example, a segment from (0,0) to (400,300) is 500 units long and
                        // adds 12.5 mm.
                        if (countSegLen) doc.CutLengthMm += dist * 0.025;
                    }
                    doc.ExpandBounds(q.X, q.Y);
                }
                else
                {
                    if (dist > 1e-9)
                    {
                        flush();
                        doc.TravelLengthMm += dist * 0.025;
                        doc.ExpandBounds(cur.X, cur.Y);
                        doc.ExpandBounds(q.X, q.Y);
                    }
                }
                cur = q;
            };

            // Draws a shape as its own path. It commits whatever was open, starts a new path at
            // the first point without counting travel to it, then makes pen-down moves through the
            // remaining points with segment lengths suppressed. A drop is counted if the pen was
            // up, and the earlier pen state is restored afterwards. The current point is left at
            // the last point of the shape.
            Action<Point[]> drawClosedPoly = delegate (Point[] pts)
            {
                if (pts == null || pts.Length == 0) return;
                bool wasDown = down;
                if (!down) { doc.DropCount++; down = true; }
                flush();
                active = new PlotPath { Pen = pen };
                active.Points.Add(pts[0]);
                charge(curCmd);
                doc.ExpandBounds(pts[0].X, pts[0].Y);
                cur = pts[0];
                countSegLen = false; // 闭合图形的切割长度由调用方另行累计
                // The finally block restores length counting even if charge throws partway through
                // the shape.
                try
                {
                    for (int k2 = 1; k2 < pts.Length; k2++) moveTo(pts[k2], true);
                }
                finally { countSegLen = true; }
                flush();
                down = wasDown;
            };

            int n = text.Length;
            // 解析循环每 4096 轮检查一次取消。
            int tick = 0;
            for (int i = 0; i < n;)
            {
                if (++tick >= 4096) { tick = 0; ct.ThrowIfCancellationRequested(); }
                while (i < n && (char.IsWhiteSpace(text[i]) || text[i] == ';' || text[i] == (char)0)) i++;
                if (i >= n) break;

                int cmdStart = i;
                while (i < n && char.IsLetter(text[i])) i++;
                // A character that is neither a separator nor a letter cannot start a command, so
                // it is skipped one at a time.
                if (i == cmdStart) { i++; continue; }

                // The whole letter run is uppercased and taken as the name, so a run such as
                // "PDPU" becomes one unknown command rather than two.
                string letters = text.Substring(cmdStart, i - cmdStart).ToUpperInvariant();

                // The letter scan also swallows label text that starts with a letter, so the
                // position is rewound to just after "LB". For example, "LBABC" becomes command LB
                // with the text "ABC".
                if (letters.Length > 2 && letters.StartsWith("LB", StringComparison.Ordinal))
                {
                    i = cmdStart + 2;
                    letters = "LB";
                }

                curCmd = letters;

                // DT takes the next character as the new label terminator and skips the rest of
                // its text up to the next semicolon, so it never reaches the switch below.
                if (letters == "DT")
                {
                    if (i < n) termChar = text[i];
                    while (i < n && text[i] != ';') i++;
                    continue;
                }

                if (letters == "LB")
                {
                    int start = i;
                    // Skip leading spaces.
                    while (start < n && (text[start] == ' ' || text[start] == '\t')) start++;
                    // Label text runs to the first DT terminator, ETX, semicolon, CR or LF it
                    // meets; that stop character is not part of the text.
                    int end = start;
                    while (end < n && text[end] != termChar && text[end] != (char)3 &&
                           text[end] != ';' && text[end] != '\r' && text[end] != '\n')
                        end++;
                    string label = text.Substring(start, end - start);
                    if (label.Length > 0)
                    {
                        labelCount++;
                        labelChars += label.Length;
                        // Empty labels are ignored. Past 1,000,000 labels or 16,000,000
                        // characters, further labels are dropped and only the truncated flag is
                        // set.
                        if (labelCount > 1000000L || labelChars > 16000000L)
                        {
                            doc.LabelsTruncated = true;
                        }
                        else
                        {
                            // Each label sits at the current point with a fixed height of 100
                            // units, and it widens the bounds by that point only.
                            doc.Labels.Add(new PlotLabel
                            {
                                Pen = pen,
                                Text = label,
                                At = cur,
                                Height = 100.0
                            });
                            doc.RecordPen(pen);
                            doc.ExpandBounds(cur.X, cur.Y);
                        }
                    }
                    i = end;
                    // Only an ETX terminator is consumed here. Any other stop character is left
                    // for the separator and skip logic at the top of the loop.
                    if (i < n && text[i] == (char)3) i++;
                    continue;
                }

                // Arguments run up to the next semicolon or letter. The exception is an E that
                // sits right after a digit or dot and right before a digit or sign, so "1.5e-2"
                // stays one argument while "PA10,20PD" splits at the P.
                int argStart = i;
                int scanEnd = i;
                while (scanEnd < n)
                {
                    char ch = text[scanEnd];
                    if (ch == ';') break;
                    if (char.IsLetter(ch))
                    {
                        // Special case: E / e may be exponent marker (e.g. 3e-1).
                        bool exponentE = (ch == 'e' || ch == 'E') &&
                                         scanEnd > argStart &&
                                         (char.IsDigit(text[scanEnd - 1]) || text[scanEnd - 1] == '.') &&
                                         scanEnd + 1 < n &&
                                         (char.IsDigit(text[scanEnd + 1]) || text[scanEnd + 1] == '+' || text[scanEnd + 1] == '-');
                        if (!exponentE) break;
                    }
                    scanEnd++;
                }
                string args = text.Substring(argStart, scanEnd - argStart);
                i = scanEnd;
                // A semicolon that ends the arguments is consumed here.
                if (i < n && text[i] == ';') i++;

                List<double> a = ParseNumbers(args);

                switch (letters)
                {
                    // IN resets pen, mode, pen state and position to their defaults and commits
                    // any open path. The jump back to the origin is not a move, so no travel is
                    // counted for it.
                    case "IN":
                        pen = 1;
                        abs = true;
                        down = false;
                        cur = new Point(0, 0);
                        flush();
                        break;
                    // A pen change commits the open path, so each path carries a single pen. A
                    // missing number gives pen 0, and negative numbers are clamped to 0.
                    case "SP":
                        flush();
                        int pn = a.Count > 0 ? (int)Math.Round(a[0]) : 0;
                        if (pn < 0) pn = 0;
                        pen = pn;
                        break;
                    // PU commits the path before moving, so every coordinate pair becomes travel.
                    // An odd trailing coordinate is ignored, as in every pair loop here.
                    case "PU":
                        if (down)
                        {
                            down = false;
                        }
                        flush();
                        for (int k = 0; k + 1 < a.Count; k += 2)
                        {
                            Point r = Apply(a[k], a[k + 1], cur, abs);
                            moveTo(r, false);
                        }
                        break;
                    // A drop is counted only on the change from up to down, so two PD commands in
                    // a row count once. Pairs are read in the current absolute or relative mode.
                    case "PD":
                        if (!down)
                        {
                            down = true;
                            doc.DropCount++;
                        }
                        for (int k = 0; k + 1 < a.Count; k += 2)
                        {
                            Point r = Apply(a[k], a[k + 1], cur, abs);
                            moveTo(r, true);
                        }
                        break;
                    case "PA":
                    case "PR":
                    {
                        // PA and PR also switch the mode for later PU and PD commands, and they
                        // move with the pen in whatever state it is already in.
                        bool isAbs = letters == "PA";
                        abs = isAbs;
                        for (int k = 0; k + 1 < a.Count; k += 2)
                        {
                            Point tgt = Apply(a[k], a[k + 1], cur, isAbs);
                            moveTo(tgt, down);
                        }
                        break;
                    }
                    case "CI":
                    {
                        // A radius that is zero, negative or NaN draws nothing. The circle is
                        // centred on the current point and sampled every 5 degrees: 72 segments
                        // and 73 points, with the first and last points coinciding.
                        double r = a.Count > 0 ? a[0] : 0;
                        if (!(r > 0)) break;
                        const int segments = 72;
                        Point[] pts = new Point[segments + 1];
                        for (int k = 0; k <= segments; k++)
                        {
                            double th = 2 * Math.PI * k / segments;
                            pts[k] = new Point(cur.X + r * Math.Cos(th), cur.Y + r * Math.Sin(th));
                        }
                        // drawClosedPoly leaves the current point on the rim, so the centre is
                        // saved and restored. The cut length uses the exact circumference 2πr
                        // rather than the polygon's perimeter; for example, r = 400 adds about
                        // 62.83 mm.
                        Point center = cur;
                        drawClosedPoly(pts);
                        doc.ExpandBounds(center.X - r, center.Y - r);
                        doc.ExpandBounds(center.X + r, center.Y + r);
                        doc.CutLengthMm += 2 * Math.PI * r * 0.025;
                        cur = center;
                        break;
                    }
                    case "AA":
                    case "AR":
                        if (a.Count >= 3)
                        {
                            // AA takes an absolute centre and AR a centre relative to the current
                            // point. The radius is the distance from the current point to the
                            // centre, and the arc starts at the current point.
                            Point center = letters == "AA"
                                ? new Point(a[0], a[1])
                                : new Point(cur.X + a[0], cur.Y + a[1]);
                            double sweepDeg = a[2];
                            // 扫角不许是 NaN 或无穷大，否则换算步数时会溢出。
                            if (double.IsNaN(sweepDeg)) sweepDeg = 0;
                            else if (double.IsPositiveInfinity(sweepDeg)) sweepDeg = 360;
                            else if (double.IsNegativeInfinity(sweepDeg)) sweepDeg = -360;
                            // The sweep is clamped to one full turn in either direction.
                            if (sweepDeg > 360) sweepDeg = 360;
                            if (sweepDeg < -360) sweepDeg = -360;
                            Vector v = cur - center;
                            double r = v.Length;
                            if (r > 1e-9 && Math.Abs(sweepDeg) > 1e-9)
                            {
                                double a0 = Math.Atan2(cur.Y - center.Y, cur.X - center.X);
                                double a1 = sweepDeg * Math.PI / 180.0;
                                // The arc gets about one step per 3 degrees, with at least 2
                                // steps. A 90 degree sweep gives 30 steps (31 points); a 1 degree
                                // sweep gives 2.
                                int steps = (int)Math.Ceiling(Math.Abs(sweepDeg) / 3.0);
                                if (steps < 2) steps = 2;
                                if (steps > 4096) steps = 4096;
                                Point[] pts = new Point[steps + 1];
                                for (int k = 0; k <= steps; k++)
                                {
                                    double ang = a0 + a1 * k / steps;
                                    pts[k] = new Point(center.X + r * Math.Cos(ang), center.Y + r * Math.Sin(ang));
                                }
                                // Unlike CI, the current point is not restored, so it ends at the
                                // arc's end point. The cut length is the exact arc length |a1|·r.
                                drawClosedPoly(pts);
                                NoteArcBounds(doc, center, r, a0, a1);
                                doc.CutLengthMm += Math.Abs(a1) * r * 0.025;
                            }
                        }
                        break;
                    case "EA":
                    case "ER":
                    case "RA":
                    case "RR":
                        if (a.Count >= 2)
                        {
                            // EA and RA take an absolute opposite corner, while ER and RR take one
                            // relative to the current point. All four trace the same outline from
                            // the current point and leave it at the opposite corner.
                            Point b = letters == "EA" || letters == "RA"
                                ? new Point(a[0], a[1])
                                : new Point(cur.X + a[0], cur.Y + a[1]);
                            Point aCorner = cur;
                            Point[] rect = new Point[]
                            {
                                aCorner,
                                new Point(b.X, aCorner.Y),
                                b,
                                new Point(aCorner.X, b.Y),
                                aCorner
                            };
                            drawClosedPoly(rect);
                            // The perimeter is 2(|dx|+|dy|); from (0,0) to (100,50) that is 300
                            // units, or 7.5 mm.
                            doc.CutLengthMm += 2 * (Math.Abs(b.X - aCorner.X) + Math.Abs(b.Y - aCorner.Y)) * 0.025;
                            cur = b;
                        }
                        break;
                    case "PC":
                        // PC needs at least four numbers: a pen index, rounded, and red, green and
                        // blue values that are clamped to 0..255 before the byte cast.
                        if (a.Count >= 4)
                        {
                            int pi = (int)Math.Round(a[0]);
                            doc.PenColors[pi] = Color.FromRgb(
                                (byte)Math.Max(0, Math.Min(255, a[1])),
                                (byte)Math.Max(0, Math.Min(255, a[2])),
                                (byte)Math.Max(0, Math.Min(255, a[3])));
                        }
                        break;
                    // 非走刀参数指令，只记录
                    case "PW": case "VS": case "FS": case "LT": case "SI": case "DI":
                    case "SR": case "SL": case "RO": case "SC": case "IP": case "IW": case "PS":
                    case "PG": case "NP": case "DT": case "LA": case "LM": case "LO":
                    case "CS": case "SS": case "UL": case "SD":
                    case "WU": case "BP": case "EP": case "PM": case "FP": case "CP":
                    case "ES": case "CV": case "TR": case "MG": case "DV": case "BR": case "NR":
                    case "OE": case "OP": case "OS": case "OW": case "OD": case "OI": case "OA":
                    case "OC": case "OF": case "OH": case "OY":
                        // Listed and unknown commands alike are only recorded by name; neither
                        // affects geometry or lengths.
                        doc.RecordSkipped(letters);
                        break;
                    default:
                        doc.RecordSkipped(letters);
                        break;
                }
            }

            // The last open path is committed here, because nothing else ends it when the text
            // runs out.
            flush();
            return doc;
        }

        // 弧线外接范围：两端点，再加上弧线扫过的每 90 度方向上的极值点。
        private static void NoteArcBounds(PlotDocument doc, Point center, double r, double a0, double a1)
        {
            doc.ExpandBounds(center.X + r * Math.Cos(a0), center.Y + r * Math.Sin(a0));
            doc.ExpandBounds(center.X + r * Math.Cos(a0 + a1), center.Y + r * Math.Sin(a0 + a1));
            double sweep = Math.Abs(a1);
            for (int q = 0; q < 8; q++)
            {
                double ang = q * Math.PI / 2;
                // Each multiple of 90 degrees is measured from a0 in the sweep direction and
                // normalised into [0, 2π). It counts as an extreme if that offset lies within the
                // sweep. For a0 = 0 and a1 = π, the directions at 0, 90 and 180 degrees are
                // included and 270 is not. q runs to 7, so each direction is checked twice, which
                // only widens the bounds to the same points again.
                double offset = a1 >= 0 ? ang - a0 : a0 - ang;
                while (offset < 0) offset += 2 * Math.PI;
                while (offset >= 2 * Math.PI) offset -= 2 * Math.PI;
                if (!(offset > sweep + 1e-9))
                    doc.ExpandBounds(center.X + r * Math.Cos(ang), center.Y + r * Math.Sin(ang));
            }
        }

        private static Point Apply(double x, double y, Point cur, bool abs)
        {
            // Relative coordinates are offsets from the current point; absolute ones ignore it.
            if (!abs) return new Point(cur.X + x, cur.Y + y);
            return new Point(x, y);
        }

        /// <summary>从参数串里取出以逗号或空白分隔的数字，支持正负号与指数写法。</summary>
        private static List<double> ParseNumbers(string s)
        {
            var l = new List<double>();
            if (string.IsNullOrEmpty(s)) return l;
            int p = 0;
            int n = s.Length;
            while (p < n)
            {
                while (p < n && (s[p] == ',' || char.IsWhiteSpace(s[p]))) p++;
                if (p >= n) break;
                int start = p;
                // A token is an optional sign, then digits and dots, then an exponent only if at
                // least one digit follows it. Otherwise the scan backs off to just before the "e".
                if (s[p] == '+' || s[p] == '-') p++;
                while (p < n && (char.IsDigit(s[p]) || s[p] == '.')) p++;
                if (p < n && (s[p] == 'e' || s[p] == 'E'))
                {
                    int exStart = p;
                    p++;
                    if (p < n && (s[p] == '+' || s[p] == '-')) p++;
                    int dStart = p;
                    while (p < n && char.IsDigit(s[p])) p++;
                    if (p == dStart) p = exStart;
                }
                // A character that starts no token, such as a stray letter, is skipped.
                if (p == start) { p++; continue; }
                double v;
                // Tokens that do not parse under invariant culture, such as "1.2.3" or a lone "-",
                // are dropped without raising an error.
                if (double.TryParse(s.Substring(start, p - start), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out v)) l.Add(v);
            }
            return l;
        }

        /// <summary>汇总统计行，供信息面板展示。</summary>
        /// <returns>键值序列：切割总长度(米)/落刀次数/空走长度(米)/占位长宽(毫米)/轨迹笔数</returns>
        public static List<KeyValuePair<string, string>> BuildSummaryRows(PlotDocument doc)
        {
            var list = new List<KeyValuePair<string, string>>();
            // A null document gives an empty list. Otherwise the list always has five rows in a
            // fixed order, with lengths in metres and the size in millimetres.
            if (doc == null) return list;
            list.Add(new KeyValuePair<string, string>(Localizer.T("有效切割总长度"), string.Format(CultureInfo.InvariantCulture, "{0:F3} m", doc.CutLengthM)));
            list.Add(new KeyValuePair<string, string>(Localizer.T("穿孔落刀次数"), Localizer.Tf("{0} 次", doc.DropCount)));
            list.Add(new KeyValuePair<string, string>(Localizer.T("空走刀总长度"), string.Format(CultureInfo.InvariantCulture, "{0:F3} m", doc.TravelLengthM)));
            list.Add(new KeyValuePair<string, string>(Localizer.T("实际占位长宽"), string.Format(CultureInfo.InvariantCulture, "{0:F2} × {1:F2} mm", doc.WidthMm, doc.HeightMm)));
            list.Add(new KeyValuePair<string, string>(Localizer.T("轨迹笔数"), string.Format(CultureInfo.InvariantCulture, "{0}", doc.PenObjects.Count)));
            return list;
        }

        /// <summary>一句话摘要：切割长度、落刀次数、空走长度与占位尺寸。</summary>
        public static string FormatSummary(PlotDocument doc)
        {
            // A null document yields an empty string. Otherwise the numbers are formatted with
            // invariant culture into the localised template.
            if (doc == null) return "";
            return string.Format(CultureInfo.InvariantCulture,
                Localizer.T("PLT：切割 {0:F3} m / 落刀 {1} 次 / 空走 {2:F3} m / 占位 {3:F2}×{4:F2} mm"),
                doc.CutLengthM, doc.DropCount, doc.TravelLengthM, doc.WidthMm, doc.HeightMm);
        }
    }
}
