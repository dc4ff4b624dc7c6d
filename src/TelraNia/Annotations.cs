/*
 * Two annotation visuals derived from BaseVisual are defined here: an editable polyline or
 * polygon, and a polyline dimension that labels its total length. PolylineVisual keeps its
 * vertices either in Points or, for multi-loop shapes, serialized in the PathData string.
 * GetPathLoops is the single source that bounds, snapping, hit testing, moving and rendering all
 * read from, and it parses PathData through a per-instance cache keyed by that string. Loop-shape
 * edits are written back through SetPathLoops, which re-serializes the loops and also resets
 * Points. PolylineMeasureVisual measures its label during Render and keeps that size for later
 * bounds and hit tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Globalization;
using System.Text;

namespace TelraNia
{
    // ====================================================================
    //  共通: ポリライン (ポリゴン時は閉じた領域)  / 再編集可能なポリライン/ポリゴン
    //  頂点を保持し、後からドラッグで編集できる。
    // ====================================================================
    /// <summary>ポリラインを描く。IsClosed で閉じた線、PathData があれば
    ///  複数ループの図形として描く。</summary>
    public class PolylineVisual : BaseVisual
    {
        /// <summary>ジオメトリ文字列が示すループ集合(頂点列)</summary>
        public List<List<Point>> GetPathLoops()
        {
            // PathData is only parsed when it is non-empty; otherwise the plain vertex list is
            // used.
            var loops = string.IsNullOrEmpty(PathData)
                ? new List<List<Point>>() : PathLoops();
            // ループが無い時は頂点列を 1 つのループとして使う
            if (loops.Count == 0 && Points != null && Points.Count >= 2)
                loops.Add(new List<Point>(Points));
            return loops;
        }

        /// <summary>
        /// Compared ordinally with PathData, so any change to the string, including one made by
        /// SetPathLoops, forces a fresh parse on the next read.
        /// </summary>
        private string _loopsSrc;                // 解析元文字列(キャッシュ鍵)
        private List<List<Point>> _loopsCache;

        /// <summary>PathData の解析結果を返す(呼び出し側が触っても汚れないよう深いコピー)。
        ///  同じ文字列に対しては解析済みループを使い回す。</summary>
        private List<List<Point>> PathLoops()
        {
            // A parse is reused only while the stored source string still matches PathData
            // exactly.
            if (_loopsCache == null || !string.Equals(_loopsSrc, PathData, StringComparison.Ordinal))
            {
                _loopsSrc = PathData;
                _loopsCache = ParseLoops(PathData);
            }
            // Move and MoveHandle change the returned points in place. Without this copy they
            // would alter the cached loops while the cache key still matched, and later reads
            // would disagree with PathData.
            var copy = new List<List<Point>>(_loopsCache.Count);
            for (int i = 0; i < _loopsCache.Count; i++)
                copy.Add(new List<Point>(_loopsCache[i]));
            return copy;
        }

        /// <summary>格納文字列をループ集合に解析する</summary>
        private static List<List<Point>> ParseLoops(string path)
        {
            var parsed = new List<List<Point>>();
            try
            {
                // The fill-rule prefix before '|' is skipped and not read here; the rule lives in
                // PathEvenOdd. Without a '|' the whole string is treated as loop data.
                int bar = path.IndexOf('|');
                string body = bar >= 0 ? path.Substring(bar + 1) : path;
                foreach (string lp in body.Split(';'))
                {
                    if (string.IsNullOrWhiteSpace(lp)) continue;
                    var pl = new List<Point>();
                    // Each space-separated token must be "x,y" with a non-empty x part; tokens
                    // that fail to parse are silently dropped. Example: "E|0,0 10,0 10,10;5,5"
                    // gives one loop of three points, and "5,5" is discarded below.
                    foreach (string tok in lp.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int c = tok.IndexOf(',');
                        double x, y;
                        if (c > 0 && double.TryParse(tok.Substring(0, c), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out x)
                            && double.TryParse(tok.Substring(c + 1), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out y))
                            pl.Add(new Point(x, y));
                    }
                    // Loops that end up with fewer than two valid points are dropped, the same
                    // limit SetPathLoops uses when writing.
                    if (pl.Count >= 2) parsed.Add(pl);
                }
            }
            catch { parsed.Clear(); }
            return parsed;
        }

        /// <summary>
        /// Only affects plain polylines; any shape stored in PathData is always drawn and
        /// hit-tested as closed.
        /// </summary>
        public bool IsClosed        { get; set; }
        public List<Point> Points   { get; set; } = new List<Point>();

        /// <summary>複数ループで図形を表す時の格納文字列(空なら無し)。
        ///  形式 "<c>E|</c>" または "<c>N|</c>" に続く ';' 区切りのループ
        ///  (ループは空白区切りの「x,y」頂点列)。E=偶奇、N=非ゼロ</summary>
        public string PathData      { get; set; } = "";

        /// <summary>塗りつぶし規則。true= 偶奇, false= 非ゼロ。</summary>
        public bool PathEvenOdd     { get; set; } = true;

        /// <summary>全ループの境界矩形。</summary>
        public override Rect GetBounds() => GetBoundsRect();

        /// <summary>全ループの頂点を囲む矩形(余白つき)</summary>
        public Rect GetBoundsRect()
        {
            var loops = GetPathLoops();
            if (loops.Count == 0) return Rect.Empty;
            // Seeded with the extreme values so that the first point replaces both bounds on each
            // axis.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var loop in loops)
            foreach (var pt in loop)
            {
                if (pt.X < minX) minX = pt.X;
                if (pt.X > maxX) maxX = pt.X;
                if (pt.Y < minY) minY = pt.Y;
                if (pt.Y > maxY) maxY = pt.Y;
            }
            // Adds a 2-unit margin on every side and keeps each size at least 1. Example: points
            // (0,0) and (10,5) give Rect(-2,-2,14,9).
            return new Rect(minX - 2, minY - 2,
                            Math.Max(1, maxX - minX + 4), Math.Max(1, maxY - minY + 4));
        }

        /// <summary>ループ集合を格納文字列に書き込む。
        ///  形式: "<c>E|</c>"/"<c>N|</c>" + ループ(空白区切りの x,y)+ ';' 区切り。
        ///  塗りつぶし規則は PathEvenOdd に記録し、Points は先頭ループにする。</summary>
        public void SetPathLoops(List<List<Point>> loops, bool evenOdd)
        {
            // Stored first, so the fill rule is recorded even when no loop is written.
            PathEvenOdd = evenOdd;                                 // 記録上の規則
            var sb = new System.Text.StringBuilder();
            sb.Append(evenOdd ? "E|" : "N|");
            bool first = true;
            if (loops != null)
                foreach (var lp in loops)
                {
                    // Loops with fewer than two points are left out of the string, matching the
                    // limit ParseLoops applies.
                    if (lp == null || lp.Count < 2) continue;
                    if (!first) sb.Append(';');
                    first = false;
                    for (int i = 0; i < lp.Count; i++)
                    {
                        if (i > 0) sb.Append(' ');
                        // "R" formatting with the invariant culture round-trips each double
                        // exactly. It also keeps '.' as the decimal mark, so it cannot clash with
                        // the ',' between x and y.
                        sb.Append(lp[i].X.ToString("R", CultureInfo.InvariantCulture))
                          .Append(',')
                          .Append(lp[i].Y.ToString("R", CultureInfo.InvariantCulture));
                    }
                }
            // If every loop was skipped, PathData becomes empty and the visual falls back to
            // Points.
            PathData = first ? "" : sb.ToString();
            // Points takes a copy of loops[0] as passed, even when that loop was too short to be
            // written into PathData.
            Points = (loops != null && loops.Count > 0 && loops[0] != null)
                ? new List<Point>(loops[0]) : new List<Point>();
        }

        public override IEnumerable<Point> GetSnapPoints()
        {
            foreach (var loop in GetPathLoops())
                foreach (var p in loop) yield return p;
        }

        /// <summary>
        /// The moved set stops a visual from being shifted twice when snap followers lead back to
        /// it; a null set skips that guard.
        /// </summary>
        public override void Move(Vector delta, HashSet<BaseVisual> moved = null)
        {
            if (moved != null)
            {
                if (moved.Contains(this)) return;
                moved.Add(this);
            }
            // Loop shapes are parsed, shifted and written back, so the new string invalidates the
            // parse cache.
            if (!string.IsNullOrEmpty(PathData))
            {
                // ループ図形は全ループを平行移動
                var loops = GetPathLoops();
                foreach (var lp in loops)
                    for (int i = 0; i < lp.Count; i++) lp[i] += delta;
                SetPathLoops(loops, PathEvenOdd);
            }
            else
            {
                for (int i = 0; i < Points.Count; i++) Points[i] += delta;
            }
            Render();
            // Followers are moved after this visual with the same set, so chains of followers stay
            // consistent.
            MoveSnapFollowers(delta, moved);
        }

        /// <summary>"pt{i}" は i 番目の頂点(ループ0,1,...を連番で辿る)。
        ///  頂点・線・塗りの順に当たり判定する</summary>
        public override string HitTestHandle(Point p)
        {
            var loops = GetPathLoops();
            if (loops.Count == 0) return null;
            // Shapes stored in PathData always count as closed, so their closing segment can be
            // grabbed.
            bool closed = IsClosed || !string.IsNullOrEmpty(PathData);

            if (IsSelected && !IsLocked)
            {
                // Vertex numbers run on across loops, matching the flattening in MoveHandle. For
                // loops of 4 and 3 points, the first vertex of the second loop is "pt4". Vertices
                // are only grabbable within 7 units, and only when the visual is selected and
                // unlocked.
                int n = 0;
                foreach (var lp in loops)
                for (int i = 0; i < lp.Count; i++, n++)
                    if ((p - lp[i]).Length <= 7) return "pt" + n;
            }

            // The tolerance grows with the stroke but is never below 6. LineWidth 10 gives 9,
            // while LineWidth 2 gives 6.
            double tol = Math.Max(6, LineWidth / 2 + 4);
            foreach (var loop in loops)
            {
                for (int i = 0; i < loop.Count - 1; i++)
                    if (NearLine(p, loop[i], loop[i + 1], tol)) return "body";
                if (closed && loop.Count > 2 && NearLine(p, loop[loop.Count - 1], loop[0], tol))
                    return "body";
            }
            // The interior only counts when the fill is not fully transparent, so unfilled shapes
            // are picked by their lines alone.
            if (FillColor.A > 0 && BuildGeometry().FillContains(p)) return "body";
            return null;
        }

        public override void MoveHandle(string handle, Point newPt)
        {
            if (handle == null || !handle.StartsWith("pt")) return;
            int idx;
            // Expects "pt" followed by a non-negative integer; anything else, including "body",
            // leaves the shape unchanged.
            if (!int.TryParse(handle.Substring(2), out idx) || idx < 0) return;
            // For loop shapes the index walks all loops in order; if it is beyond the last vertex,
            // nothing changes.
            if (!string.IsNullOrEmpty(PathData))
            {
                var loops = GetPathLoops();
                int n = 0;
                foreach (var lp in loops)
                for (int i = 0; i < lp.Count; i++, n++)
                    if (n == idx)
                    {
                        lp[i] = newPt;
                        SetPathLoops(loops, PathEvenOdd);
                        Render();
                        return;
                    }
            }
            else if (idx < Points.Count)
            {
                Points[idx] = newPt;
                Render();
            }
        }

        /// <summary>線のジオメトリを作る。既定(c==null)では GetPathLoops() の結果を使う。
        ///  複数ループは PathEvenOdd の規則で塗りつぶす</summary>
        private StreamGeometry BuildGeometry(List<List<Point>> c = null)
        {
            // The fill rule is set from PathEvenOdd even for a single loop built from Points.
            var g = new StreamGeometry
            {
                FillRule = PathEvenOdd ? FillRule.EvenOdd : FillRule.Nonzero
            };
            var loops = c ?? GetPathLoops();
            bool closeLoop = IsClosed || !string.IsNullOrEmpty(PathData);
            if (loops.Count > 0)
            {
                using (var ctx = g.Open())
                {
                    foreach (var loop in loops)
                    {
                        if (loop.Count < 2) continue;
                        // Both the fill and close flags follow closeLoop, so an open polyline is
                        // neither closed nor filled.
                        ctx.BeginFigure(loop[0], closeLoop, closeLoop);
                        for (int i = 1; i < loop.Count; i++)
                            ctx.LineTo(loop[i], true, false);
                    }
                }
            }
            // Frozen so the geometry can be shared with the frozen pens and brushes used in
            // drawing.
            g.Freeze();
            return g;
        }

        public override void Render()
        {
            // Rendering stops here when ClearIfHidden returns true.
            if (ClearIfHidden()) return;
            using (DrawingContext dc = OpenRender())
            {
                var loops = GetPathLoops();
                // Returning inside the using block still disposes the drawing context.
                if (loops.Count == 0) return;

                bool hasLoops = !string.IsNullOrEmpty(PathData);
                bool closeLoop = IsClosed || hasLoops;
                Geometry geom = BuildGeometry(DocSnapHairlineLoops(loops, closeLoop));
                // The cloud outline only applies to plain polylines and is rebuilt from Points as
                // an open run of arcs, replacing the straight geometry.
                bool cloudStroke = IsCloudStroke && !hasLoops;
                if (cloudStroke)
                {
                    // 囲み線は頂点列から雲形に作り直す
                    geom = CloudArcGeometry(CloudArcs(Points, false, CloudBump(LineWidth)));
                }
                // DrawHitStroke is given the same geometry before the visible stroke is drawn.
                DrawHitStroke(dc, geom);

                Brush     fill = FillColor.A > 0 ? FrozenBrush(FillColor) : null;
                var       pen  = cloudStroke ? CloudStrokePen()
                    : FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Round, PenLineCap.Flat, PenLineCap.Flat);
                dc.DrawGeometry(fill, pen, geom);

                if (IsSelected)
                {
                    var bounds = GetBoundsRect();
                    DrawSelectionBox(dc, bounds);
                    // The cloud track is closed only for a closed plain polyline; loop shapes pass
                    // false.
                    DrawCloudTrack(dc, Points, closeLoop && !hasLoops);   // 囲み線の足跡
                    var handlePts = new List<Point>();
                    // Handles are gathered in the same flattened order that HitTestHandle numbers
                    // them.
                    foreach (var loop in loops) handlePts.AddRange(loop);
                    DrawHandles(dc, handlePts.ToArray());
                    DrawLockedOverlay(dc, bounds);
                }
            }
        }
    }

    // ====================================================================
    //  共通: ポリライン寸法線
    // ====================================================================
    /// <summary>ポリライン寸法線: ポリライン ＋ 頂点の点 ＋ 寸法値(全長×換算係数)。</summary>
    public class PolylineMeasureVisual : BaseVisual
    {
        public List<Point>  Pts         { get; set; } = new List<Point>();
        /// <summary>
        /// The measured length is multiplied by this value before it is formatted.
        /// </summary>
        public double       ScaleFactor { get; set; } = 1.0;
        public string       ScalePrefix { get; set; } = "";
        public string       ScaleUnit   { get; set; } = "";
        public bool         IsAutoText  { get; set; } = true;
        public Color        TextColor   { get; set; } = Colors.Red;
        public Color        TextBgColor { get; set; } = Colors.Transparent;
        public Color        TextBorderColor { get; set; } = Colors.Transparent;
        public double       TextBorderWidth { get; set; }
        public string       FontFamily  { get; set; } = "仿宋";
        public bool FontBold { get; set; }

        /// <summary>
        /// Filled by Render after the label is measured. Until then Size.Empty fails the size
        /// checks, and the width and height estimates are used instead.
        /// </summary>
        private Size _txtSize = Size.Empty;
        /// <summary>寸法値の位置が手動で動かされたか(true なら LabelPos を使う)</summary>
        public bool LabelPlaced { get; set; }
        public Point LabelPos { get; set; }

        /// <summary>寸法値の本文を作る (全長 ×換算係数)</summary>
        public string ComputeAutoText()
        {
            double raw  = RawLength(Pts);
            // Totals under 0.5 give empty text, so no label is drawn and no "txt" handle is
            // offered.
            if (raw < 0.5) return "";
            // 表記は寸法線(DimensionVisual)と同じ
            string num  = DimensionVisual.FormatDimValue(raw * ScaleFactor);
            string su   = DimensionVisual.SuperscriptUnit(ScaleUnit);
            string pre  = DimensionVisual.SuperscriptUnit(ScalePrefix);
            // The unit is separated by a space only when it is non-empty, and the prefix is joined
            // with no space.
            string body = string.IsNullOrEmpty(su) ? num : num + " " + su;
            return string.IsNullOrEmpty(pre) ? body : pre + body;
        }

        /// <summary>
        /// Sums the lengths of the consecutive segments and returns 0 for null or fewer than two
        /// points. Example: (0,0), (3,4), (3,10) gives 5 + 6 = 11.
        /// </summary>
        public static double RawLength(IList<Point> pts)
        {
            int n = pts?.Count ?? 0;
            if (n < 2) return 0;
            double t = 0;
            for (int i = 1; i < n; i++) t += (pts[i] - pts[i - 1]).Length;
            return t;
        }

        /// <summary>
        /// When automatic text is off, the stored TextContent is used, with null treated as empty.
        /// </summary>
        public string CurrentText()
            => IsAutoText ? ComputeAutoText() : (TextContent ?? "");

        /// <summary>終点の右上に置く寸法値の既定位置(中心)</summary>
        private static Point DefaultLabelPos(Point last, double w, double h)
            => new Point(last.X + w / 2 + 10, last.Y - h / 2 - 10);

        /// <summary>寸法値の占有矩形(位置=中心)</summary>
        private static Rect LabelRectAt(Point pos, double w, double h)
            => new Rect(pos.X - w / 2 - 2, pos.Y - h / 2, w + 4, h);

        /// <summary>寸法値の位置と占有矩形(ヒットテスト・選択枠・描画で共通)</summary>
        private bool TryLabelRect(double w, double h, out Point center, out Rect rect)
        {
            center = new Point();
            rect = Rect.Empty;
            int n = Pts?.Count ?? 0;
            if (n < 2) return false;
            center = LabelPlaced ? LabelPos : DefaultLabelPos(Pts[n - 1], w, h);
            rect = LabelRectAt(center, w, h);
            return true;
        }

        /// <summary>計測済みの文字幅。まだ計られていない時は概算</summary>
        private static double TxtSizeWidth(Size s, double fontSize)
            => s.Width > 0.5 ? s.Width : Math.Max(12, fontSize * 2.2);

        /// <summary>計測済みの文字高さ。まだ計られていない時は文字サイズ</summary>
        private static double TxtSizeHeight(Size s, double fontSize)
            => s.Height > 0.5 ? s.Height : fontSize;

        public bool TryLayoutOut(double w, double h, out Point center, out Rect rect)
            => TryLabelRect(w, h, out center, out rect);

        /// <summary>頂点列の折れ線ジオメトリ</summary>
        private static Geometry BuildGeo(IList<Point> pts, bool filled)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                if (pts == null || pts.Count == 0) return g;
                ctx.BeginFigure(pts[0], filled, false);
                for (int i = 1; i < pts.Count; i++)
                    ctx.LineTo(pts[i], true, false);
            }
            g.Freeze();
            return g;
        }

        /// <summary>点列と寸法値の矩形を合わせた範囲</summary>
        public override Rect GetBounds()
        {
            // Starts from the first two points, then unions all points, then the label rectangle
            // when there is text. It is finally grown by half the line width, at least 1.
            if ((Pts?.Count ?? 0) < 2) return Rect.Empty;
            var bounds = new Rect(Pts[0], Pts[1]);
            foreach (var pt in Pts) bounds.Union(pt);
            if (!string.IsNullOrEmpty(CurrentText())
                && TryLabelRect(TxtSizeWidth(_txtSize, FontSize), TxtSizeHeight(_txtSize, FontSize),
                                out _, out var lr)) bounds.Union(lr);
            bounds.Inflate(Math.Max(LineWidth / 2, 1), Math.Max(LineWidth / 2, 1));
            return bounds;
        }

        public override void Move(Vector delta, HashSet<BaseVisual> moved = null)
        {
            if (moved != null)
            {
                if (moved.Contains(this)) return;
                moved.Add(this);
            }
            for (int i = 0; i < Pts.Count; i++) Pts[i] += delta;
            // A placed label moves with the line. A default label already follows the last vertex.
            if (LabelPlaced) LabelPos += delta;
            Render();
            MoveSnapFollowers(delta, moved);
        }

        public override IEnumerable<Point> GetSnapPoints()
        {
            if (Pts == null) yield break;
            foreach (var p in Pts) yield return p;
        }

        public override string HitTestHandle(Point p)
        {
            int n = Pts?.Count ?? 0;
            if (n < 2) return null;
            if (IsSelected && !IsLocked)
            {
                // Vertices are checked first within 10 units, then the label inflated by 4, then
                // the segments. A vertex under the label therefore wins, and there is no fill
                // test.
                for (int i = 0; i < n; i++)
                    if ((Pts[i] - p).Length <= 10) return "v" + i;
                // 文字矩形も掴める(線より先に判定)
                if (!string.IsNullOrEmpty(CurrentText())
                    && TryLabelRect(TxtSizeWidth(_txtSize, FontSize), TxtSizeHeight(_txtSize, FontSize),
                                    out _, out var tr)
                    && Rect.Inflate(tr, 4, 4).Contains(p)) return "txt";
            }
            double tol = Math.Max(6, LineWidth / 2 + 4);
            for (int i = 0; i < n - 1; i++)
                if (NearLine(p, Pts[i], Pts[i + 1], tol)) return "body";
            return null;
        }

        public override void MoveHandle(string handle, Point newPt)
        {
            if (handle == null) return;
            if (handle == "txt")
            {
                // Dragging the label pins it, so it stops following the last vertex.
                LabelPlaced = true;
                LabelPos = newPt;
                Render();
                return;
            }
            // Expects "v" plus an index inside Pts; "body" and out-of-range indexes change
            // nothing.
            if (handle.StartsWith("v") && int.TryParse(handle.Substring(1), out int idx)
                && idx >= 0 && idx < Pts.Count)
            {
                Pts[idx] = newPt;
                Render();
            }
        }

        public override void Render()
        {
            // The automatic text is refreshed before the hidden check, so TextContent stays
            // current even while the visual is hidden.
            if (IsAutoText) TextContent = ComputeAutoText();
            if (ClearIfHidden()) return;
            using (DrawingContext dc = OpenRender())
            {
                int n = Pts?.Count ?? 0;
                if (n < 2) return;

                var geom = BuildGeo(Pts, false);
                var pen  = FrozenPen(MainColor, DocStrokeW(LineWidth), PenLineJoin.Round, PenLineCap.Flat, PenLineCap.Flat);
                DrawHitStroke(dc, geom);
                dc.DrawGeometry(null, pen, geom);

                // The dot radius is 0.9 times LineWidth, clamped to the range 1.8–3.2. LineWidth 1
                // gives 1.8, 3 gives 2.7, and 5 gives 3.2.
                double dotR = Math.Max(1.8, Math.Min(3.2, LineWidth * 0.9));
                var dotBrush = FrozenBrush(MainColor);
                foreach (var p in Pts)
                    dc.DrawEllipse(dotBrush, null, p, dotR, dotR);

                // 寸法値(背景・枠つき)
                string txt = TextContent;
                if (!string.IsNullOrEmpty(txt))
                {
                    var rt = DimRichText.Build(txt, FontSize, MakeLabelText);
                    // The measured size is kept for GetBounds and HitTestHandle, which run outside
                    // Render.
                    _txtSize = new Size(rt.Width, rt.Height);
                    if (TryLabelRect(rt.Width, rt.Height, out var center, out var tr))
                    {
                        Brush   bg = TextBgColor.A > 0 ? FrozenBrush(TextBgColor) : null;
                        Pen     bp = (TextBorderColor.A > 0 && TextBorderWidth > 0)
                            ? FrozenPen(TextBorderColor, DocStrokeW(TextBorderWidth),
                                        PenLineJoin.Miter, PenLineCap.Flat, PenLineCap.Flat) : null;
                        // The background box is drawn only when the background or the border would
                        // be visible.
                        if (bg != null || bp != null)
                            dc.DrawRectangle(bg, bp, tr);
                        // The text's top-left is offset by half its size, so the text is centred
                        // on the label point.
                        rt.Draw(dc, new Point(center.X - rt.Width / 2,
                                              center.Y - rt.Height / 2));
                    }
                }

                if (IsSelected)
                {
                    DrawSelectionBox(dc, GetBounds());
                    DrawHandles(dc, Pts.ToArray());
                    // 寸法値の位置にも掴み点を描く(HitTestHandle の「txt」と同じ矩形)
                    if (!string.IsNullOrEmpty(txt)
                        && TryLabelRect(TxtSizeWidth(_txtSize, FontSize), TxtSizeHeight(_txtSize, FontSize),
                                        out var lc, out _))
                        DrawCircleHandles(dc, new[] { lc });
                    DrawLockedOverlay(dc, GetBounds());
                }
            }
        }

        /// <summary>寸法値の文字(色・書体・太字はこの寸法線の設定)</summary>
        private FormattedText MakeLabelText(string text, double size)
            => MakeText(text, size, FrozenBrush(TextColor), FontFamily, FontBold);
    }
}
