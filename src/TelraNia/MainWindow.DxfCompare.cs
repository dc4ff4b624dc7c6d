/*
 * Compares two DXF drawings entity by entity, matching geometry directly instead of comparing
 * rendered images, and draws the comparison overlay. CollectDxfItems sends each side's visible
 * document visuals through DxfItemOf, which builds a PageItem whose Sig encodes kind, style, layer
 * and shape. Line, text and shape signatures hold no position, while polyline signatures start
 * with one absolute vertex. SameDxfGeomWithinTol and SameDxfTextWithinTol give a looser,
 * tolerance-based equality for pairs. ShowDxfCompareHighlights stacks the page cover, B base
 * layer, tinted A/B bodies from BuildDxfFace, focus ring and split line, driven by the shared
 * _cmpShow flags, _cmpItems/_cmpVisible/_cmpCur and the B-side offsets _cmpDxfOffX/_cmpDxfOffY.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Licensing;

namespace TelraNia
{
    public partial class MainWindow
    {
        // ============================================================
        //  DXF 原生直接对比
        //
        //  直接用 BaseVisual 做「单元（条目）级几何比对」——不栅格化。
        // ============================================================

        /// <summary>把一侧可见顶层条目转成 DXF 比对条目（不支持的形状数+1）。</summary>
        private List<PageItem> CollectDxfItems(IEnumerable<BaseVisual> src, double dx, double dy, bool fromB)
        {
            List<PageItem> list = new List<PageItem>();
            if (src == null) return list;
            foreach (BaseVisual v in src)
            {
                // Once CompareMaxItems entries exist, the remaining visuals are dropped without
                // being counted as unsupported.
                if (list.Count >= CompareMaxItems) break;
                if (v == null || !v.IsDocumentContent || v.IsHidden) continue;
                PageItem it = DxfItemOf(v, dx, dy, fromB);
                // DxfItemOf returns null for unrecognised visual types, text that normalises to
                // empty, and polylines with fewer than two points; each of these only increments
                // _cmpDxfUnsupported, which this method never resets.
                if (it == null) { _cmpDxfUnsupported++; continue; }
                list.Add(it);
            }
            return list;
        }

        // ---------------- 几何签名 / 公差比对 ----------------

        /// <summary>折线/多段线签名（取起点与方向的最小规范形）。</summary>
        private static string PolylineSig(IList<Point> pts, bool closed)
        {
            // Every polyline with fewer than two points gets the same empty signature.
            if (pts == null || pts.Count < 2) return "";
            int m = pts.Count;
            // A closed ring that repeats its first point at the end loses that duplicate, so
            // explicitly and implicitly closed rings produce the same signature.
            if (closed && ToTenthsRounded(pts[0].X - pts[m - 1].X) == 0 && ToTenthsRounded(pts[0].Y - pts[m - 1].Y) == 0)
                m--;
            if (m < 2) return "";
            // A closed ring of m vertices has m edges, the last wrapping back to the first; an
            // open path has m-1.
            int edges = closed ? m : m - 1;
            if (edges < 1) return "";

            double[] xs = new double[m], ys = new double[m];
            for (int i = 0; i < m; i++) { xs[i] = pts[i].X; ys[i] = pts[i].Y; }
            // pack writes the start vertex, then each edge as a delta while walking in direction
            // step. An open path returns null if the walk leaves the array; a closed one wraps.
            // Example: closed m=4, start=2, step=1 visits 3,0,1,2.
            System.Func<int, int, string> pack = delegate(int start, int step)
            {
                string s = ToTenthsRounded(xs[start]) + "," + ToTenthsRounded(ys[start]);
                int idx = start;
                for (int t = 0; t < edges; t++)
                {
                    int nx = idx + step;
                    if (nx < 0)
                    {
                        if (!closed) return null;
                        nx += m;
                    }
                    else if (nx >= m)
                    {
                        if (!closed) return null;
                        nx -= m;
                    }
                    s += ":" + ToTenthsRounded(xs[nx] - xs[idx]) + "," + ToTenthsRounded(ys[nx] - ys[idx]);
                    idx = nx;
                }
                return s;
            };

            // The canonical start is the vertex with the lowest quantised X, then lowest Y. Every
            // vertex tied at that minimum is packed in both directions and the ordinally smallest
            // string wins, so rotated or reversed copies of one ring get one signature.
            if (closed)
            {
                int mx = 0, my = 0;
                for (int i = 0; i < m; i++)
                {
                    int qx = ToTenthsRounded(xs[i]), qy = ToTenthsRounded(ys[i]);
                    if (i == 0 || qx < mx || (qx == mx && qy < my)) { mx = qx; my = qy; }
                }
                List<int> starts = new List<int>(2);
                for (int i = 0; i < m; i++)
                    if (ToTenthsRounded(xs[i]) == mx && ToTenthsRounded(ys[i]) == my) starts.Add(i);
                if (starts.Count == 0) starts.Add(0);
                string best = null;
                foreach (int start in starts)
                {
                    string sf = pack.Invoke(start, 1);
                    string sb = pack.Invoke(start, -1);
                    if (best == null || string.CompareOrdinal(sf, best) < 0) best = sf;
                    if (string.CompareOrdinal(sb, best) < 0) best = sb;
                }
                return best;
            }

            // Forward from the first vertex and backward from the last both stay inside the array
            // for m-1 edges. Taking the smaller string makes a reversed point order give the same
            // signature.
            int start0 = 0, end0 = m - 1;
            string sf0 = pack.Invoke(start0, 1);
            string sb0 = pack.Invoke(end0, -1);
            return string.CompareOrdinal(sf0, sb0) <= 0 ? sf0 : sb0;
        }

        /// <summary>直线/折线/形状在坐标公差内的几何比对。</summary>
        private static bool SameDxfGeomWithinTol(PageItem x, PageItem y, double tol)
        {
            // Only pairs of the same visual type can match; a type mismatch, or any other type,
            // returns false.
            if (x == null || y == null) return false;
            BaseVisual vx = x.Dxf;
            BaseVisual vy = y.Dxf;
            if (vx == null || vy == null) return false;

            LineVisual lx = vx as LineVisual;
            if (lx != null)
            {
                LineVisual ly = vy as LineVisual;
                if (ly == null) return false;
                if (lx.StartStyle != ly.StartStyle || lx.EndStyle != ly.EndStyle) return false;
                if (lx.StrokeKind != ly.StrokeKind || lx.LayerName != ly.LayerName) return false;
                if (ColorSig(lx.MainColor) != ColorSig(ly.MainColor)) return false;
                // Width is compared after ToTenthsRounded; style, stroke kind, layer and the full
                // ARGB colour must match exactly.
                if (ToTenthsRounded(lx.LineWidth) != ToTenthsRounded(ly.LineWidth)) return false;
                double wx = lx.P2.X - lx.P1.X, hx = lx.P2.Y - lx.P1.Y;
                double wy = ly.P2.X - ly.P1.X, hy = ly.P2.Y - ly.P1.Y;
                // The direction vector is flipped when X is negative, or when X is zero and Y is
                // negative, so P1→P2 equals P2→P1. Example: (-3,4) becomes (3,-4). Only the extent
                // is compared, never the position.
                if (wx < 0 || (wx == 0 && hx < 0)) { wx = -wx; hx = -hx; }
                if (wy < 0 || (wy == 0 && hy < 0)) { wy = -wy; hy = -hy; }
                return Math.Abs(wx - wy) <= tol && Math.Abs(hx - hy) <= tol;
            }

            PolylineVisual px = vx as PolylineVisual;
            if (px != null)
            {
                PolylineVisual py = vy as PolylineVisual;
                if (py == null) return false;
                if (px.IsClosed != py.IsClosed || px.StrokeKind != py.StrokeKind ||
                    px.PathEvenOdd != py.PathEvenOdd || px.LayerName != py.LayerName)
                    return false;
                // PathData must match ordinally; two null values also count as equal.
                if (!string.Equals(px.PathData, py.PathData, StringComparison.Ordinal))
                    return false;
                if (ColorSig(px.MainColor) != ColorSig(py.MainColor)) return false;
                if (ToTenthsRounded(px.LineWidth) != ToTenthsRounded(py.LineWidth)) return false;
                // Vertices are compared by edge deltas only, so a translated copy still matches.
                return PolylineWithinTol(px.Points, py.Points, px.IsClosed, tol);
            }

            ShapeVisual sx = vx as ShapeVisual;
            if (sx != null)
            {
                ShapeVisual sy = vy as ShapeVisual;
                if (sy == null) return false;
                if (sx.ShapeType != sy.ShapeType || sx.StrokeKind != sy.StrokeKind ||
                    sx.LayerName != sy.LayerName)
                    return false;
                if (ColorSig(sx.MainColor) != ColorSig(sy.MainColor)) return false;
                if (ColorSig(sx.FillColor) != ColorSig(sy.FillColor)) return false;
                if (ToTenthsRounded(sx.LineWidth) != ToTenthsRounded(sy.LineWidth)) return false;
                // Shapes are compared by bounding-box size alone; position is ignored.
                Rect bx = sx.GetBounds();
                Rect by = sy.GetBounds();
                return Math.Abs(bx.Width - by.Width) <= tol && Math.Abs(bx.Height - by.Height) <= tol;
            }
            return false;
        }

        /// <summary>文本/尺寸标注：归一化正文 + 粗体/层/颜色全等，字号/方向留公差。</summary>
        private static bool SameDxfTextWithinTol(PageItem x, PageItem y)
        {
            SmartAnnotationVisual ax = x != null ? x.Dxf as SmartAnnotationVisual : null;
            SmartAnnotationVisual ay = y != null ? y.Dxf as SmartAnnotationVisual : null;
            if (ax == null || ay == null) return false;
            // Null text is treated as empty before normalisation.
            if (!string.Equals(NormalizeTextSig(ax.TextContent ?? ""), NormalizeTextSig(ay.TextContent ?? ""), StringComparison.Ordinal))
                return false;
            if (ax.FontBold != ay.FontBold || ax.LayerName != ay.LayerName) return false;
            if (ColorSig(ax.TextColor) != ColorSig(ay.TextColor)) return false;
            // Font size and direction use a fixed 0.25 tolerance rather than a caller-supplied
            // one.
            if (Math.Abs(ax.FontSize - ay.FontSize) > 0.25) return false;
            if (Math.Abs(ax.TextDirection - ay.TextDirection) > 0.25) return false;
            return true;
        }

        private static bool PolylineWithinTol(IList<Point> a0, IList<Point> b0, bool closed, double tol)
        {
            List<Point> a = PolylineRing(a0, closed);
            List<Point> b = PolylineRing(b0, closed);
            // After the closing duplicate is dropped, both sides must have the same vertex count,
            // so an extra collinear vertex prevents a match.
            if (a == null || b == null || a.Count != b.Count) return false;
            int m = a.Count;
            // Rings over 256 vertices never match, which bounds the start-by-direction search,
            // roughly m² edge checks.
            if (m > 256) return false;
            int edges = closed ? m : m - 1;
            // For a closed ring, each vertex of b is tried as the partner of a[0] in both
            // directions. For an open path only start 0 is tried; its backward run fails on the
            // first step.
            for (int start0 = 0; start0 < (closed ? m : 1); start0++)
            {
                if (SameEdgeRun(a, b, closed, start0, 1, edges, tol)) return true;
                if (SameEdgeRun(a, b, closed, start0, -1, edges, tol)) return true;
            }
            // For an open path, walking b backward from its last vertex matches a polyline stored
            // in reverse order.
            if (!closed && SameEdgeRun(a, b, closed, m - 1, -1, edges, tol)) return true;
            return false;
        }

        private static bool SameEdgeRun(IList<Point> a, IList<Point> b, bool closed, int start, int step, int edges, double tol)
        {
            int m = b.Count;
            // Brings start into [0,m) even when it is negative.
            int bi = ((start % m) + m) % m;
            for (int i = 0; i < edges; i++)
            {
                int ni = bi + step;
                if (ni < 0) { if (!closed) return false; ni += m; }
                else if (ni >= m) { if (!closed) return false; ni -= m; }
                // a is always walked forward from index 0, and the modulo wraps its last closed
                // edge back to a[0]. Each a edge must match the b edge reached by step within tol
                // on each axis. Example: tol 0.5 accepts dx 10 against 10.3.
                int ai = (i + 1) % a.Count;
                if (Math.Abs((a[ai].X - a[i].X) - (b[ni].X - b[bi].X)) > tol) return false;
                if (Math.Abs((a[ai].Y - a[i].Y) - (b[ni].Y - b[bi].Y)) > tol) return false;
                bi = ni;
            }
            return true;
        }

        private static List<Point> PolylineRing(IList<Point> pts, bool closed)
        {
            if (pts == null || pts.Count < 2) return null;
            int n = pts.Count;
            int m = n;
            // Uses the same rule for dropping the duplicate closing point as PolylineSig, so both
            // paths agree on ring size.
            if (closed && ToTenthsRounded(pts[0].X - pts[n - 1].X) == 0 && ToTenthsRounded(pts[0].Y - pts[n - 1].Y) == 0)
                m = n - 1;
            // Returns null when fewer than two distinct points remain; PolylineWithinTol then
            // reports no match.
            if (m < 2) return null;
            List<Point> ring = new List<Point>(m);
            for (int i = 0; i < m; i++) ring.Add(pts[i]);
            return ring;
        }

        // ---------------- 条目构造 ----------------

        private static PageItem DxfItemOf(BaseVisual v, double dx, double dy, bool fromB)
        {
            if (v == null || !v.IsDocumentContent) return null;
            if (v.IsHidden) return null;
            ContentKind kind;
            string sig;
            string label;
            Rect box;
            string text = "";

            SmartAnnotationVisual sa = v as SmartAnnotationVisual;
            // Only annotations whose ShapeType begins with "文本" become text entries; other
            // annotations go through the same type tests as any visual.
            if (sa != null && (sa.ShapeType ?? "").StartsWith("文本"))
            {
                string t = sa.TextContent ?? "";
                string norm = NormalizeTextSig(t);
                // Text that normalises to empty produces no entry.
                if (norm.Length == 0) return null;
                box = sa.GetBounds();
                // The text signature carries content, size, colour, boldness, direction and layer,
                // but no position.
                sig = "T|" + norm + "|" + ToTenthsRounded(sa.FontSize) + "|" + ColorSig(sa.TextColor) + "|"
                    + (sa.FontBold ? "B" : "b") + "|" + ToTenthsRounded(sa.TextDirection) + "|" + LayerSig(v);
                // The label is cut to 24 characters plus an ellipsis; TextFull keeps the whole
                // string.
                label = t.Length > 24 ? t.Substring(0, 24) + "…" : t;
                text = t;
                kind = ContentKind.Text;
            }
            else
            {
                LineVisual ln = v as LineVisual;
                if (ln != null)
                {
                    box = BoundsOf(ln.P1, ln.P2);
                    int wx = ToTenthsRounded(ln.P2.X - ln.P1.X), hy = ToTenthsRounded(ln.P2.Y - ln.P1.Y);
                    // Applies the direction flip from SameDxfGeomWithinTol to quantised values, so
                    // reversed lines share a signature.
                    if (wx < 0 || (wx == 0 && hy < 0)) { wx = -wx; hy = -hy; }
                    sig = "L|" + ColorSig(ln.MainColor) + "|" + ToTenthsRounded(ln.LineWidth) + "|"
                        + wx + "," + hy + "|" + ln.StartStyle + "|" + ln.EndStyle + "|" + ln.StrokeKind + "|" + LayerSig(v);
                    label = Localizer.T("直线");
                    kind = ContentKind.Path;
                }
                else
                {
                    PolylineVisual pl = v as PolylineVisual;
                    if (pl != null)
                    {
                        if (pl.Points == null || pl.Points.Count < 2) return null;
                        System.Text.StringBuilder sb = new System.Text.StringBuilder(pl.Points.Count * 16 + 48);
                        // Includes PathData and PolylineSig; because PolylineSig begins with an
                        // absolute vertex, identical polylines at different places get different
                        // signatures.
                        sb.Append("P|").Append(ColorSig(pl.MainColor)).Append('|').Append(ToTenthsRounded(pl.LineWidth)).Append('|')
                          .Append(pl.IsClosed ? "C" : "O").Append('|').Append(pl.StrokeKind).Append('|')
                          .Append(pl.PathEvenOdd ? "E" : "N").Append('|').Append(pl.PathData ?? "").Append('|')
                          .Append(LayerSig(v)).Append('|')
                          .Append(PolylineSig(pl.Points, pl.IsClosed));
                        sig = sb.ToString();
                        box = BoundsOf(pl.Points);
                        label = Localizer.T("折线");
                        kind = ContentKind.Path;
                    }
                    else
                    {
                        ShapeVisual sh = v as ShapeVisual;
                        if (sh != null)
                        {
                            box = sh.GetBounds();
                            // The shape signature uses bounding-box width and height, not
                            // location.
                            sig = "S|" + sh.ShapeType + "|" + ColorSig(sh.MainColor) + "|" + ColorSig(sh.FillColor) + "|"
                                + ToTenthsRounded(sh.LineWidth) + "|" + sh.StrokeKind + "|"
                                + ToTenthsRounded(box.Width) + "x" + ToTenthsRounded(box.Height) + "|" + LayerSig(v);
                            label = Localizer.T(sh.ShapeType == "Circle" ? "圆" : (sh.ShapeType == "Ellipse" ? "椭圆" : CalloutBoxRect));
                            kind = ContentKind.Path;
                        }
                        else return null; // 未知形状：不保留条目
                    }
                }
            }
            // The box is shifted by (dx,dy) and each side is raised to at least 1; RawBox removes
            // the shift again. Example: box (10,20,0.4,5) with dx=3 gives Box (13,20,1,5) and
            // RawBox (10,20,1,5).
            box = new Rect(box.X + dx, box.Y + dy, Math.Max(1, box.Width), Math.Max(1, box.Height));
            return new PageItem { Content = kind, Box = box,
                RawBox = dx == 0 && dy == 0 ? box : new Rect(box.X - dx, box.Y - dy, Math.Max(1, box.Width), Math.Max(1, box.Height)), Sig = sig, Label = label,
                TextFull = text, Dxf = v, FromB = fromB };
        }

        private static Rect BoundsOf(Point a, Point b)
        {
            double x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
            // Width and height are at least 1, so horizontal or vertical lines still get a usable
            // box.
            return new Rect(x, y, Math.Max(1, Math.Max(a.X, b.X) - x), Math.Max(1, Math.Max(a.Y, b.Y) - y));
        }

        private static Rect BoundsOf(List<Point> pts)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (Point p in pts)
            {
                if (p.X < x0) x0 = p.X;
                if (p.X > x1) x1 = p.X;
                if (p.Y < y0) y0 = p.Y;
                if (p.Y > y1) y1 = p.Y;
            }
            // An empty point list leaves the extremes inverted and falls back to a 1×1 box at the
            // origin.
            if (x1 < x0 || y1 < y0) return new Rect(0, 0, 1, 1);
            return new Rect(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
        }

        private static string ColorSig(System.Windows.Media.Color c)
        {
            // Produces eight hex digits in AARRGGBB order, so a difference in alpha alone breaks
            // equality. Opaque red gives "FFFF0000".
            return c.A.ToString("X2") + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        private static string LayerSig(BaseVisual v)
        {
            // A null layer gives the same signature as an empty layer name.
            return v.LayerName ?? ""; // 图层是身份的一部分
        }

        // ---------------- 渲染 ----------------

        private void ShowDxfCompareHighlights()
        {
            // The drawing order sets the stacking: page cover (only when _cmpShow[0] is off), B
            // base layer, bodies, focus ring, and the split line last.
            if (!_cmpShow[0]) AddPageCover();
            // _cmpBaseBEl is cleared when the base layer is hidden, so it never holds an element
            // from an earlier pass.
            if (_cmpShow[1]) AddDxfBaseLayerB(); else _cmpBaseBEl = null;

            if (_cmpShow[3] || _cmpShow[2])
            {
                // Brushes must exist before DrawDxfCompareBodies calls BodyBrush.
                EnsureCompareBrushes();
                DrawDxfCompareBodies();
            }

            ApplyCompareView();
            double sxr, syr;
            // The focus ring is drawn only when a comparison scale is available.
            if (TryGetCompareScale(out sxr, out syr))
                DrawCompareFocusRing(sxr, syr);

            RaiseCompareSplitLineTop(); // 分割线最顶（包含焦点云）
        }

        /// <summary>B 侧全部文档项的整体底纸（画在 B 体之下）。</summary>
        private void AddDxfBaseLayerB()
        {
            if (_cmpDxfVisualsB == null || _cmpDxfVisualsB.Count == 0) return;
            Canvas layer = new Canvas { IsHitTestVisible = false };
            // The base layer is drawn at half opacity when _cmpShow[0] is on.
            layer.Opacity = _cmpShow[0] ? 0.5 : 1.0;
            // At most min(CompareMaxItems, 4000) visuals are visited, including those for which
            // BuildDxfFace returns null; hitting the cap sets _cmpDxfBodyTruncated.
            int limit = Math.Min(CompareMaxItems, 4000);
            int n = 0;
            foreach (BaseVisual v in _cmpDxfVisualsB)
            {
                if (n >= limit) { _cmpDxfBodyTruncated = true; break; }
                n++;
                // A null tint keeps the original colours, and fromB true applies the B→A offset.
                UIElement el = BuildDxfFace(v, null, true);
                if (el != null) layer.Children.Add(el);
            }
            // The layer is added only if something was drawn, and _cmpBaseBEl keeps a reference to
            // it.
            if (layer.Children.Count > 0) { AddCompareElement(layer); _cmpBaseBEl = layer; }
            else _cmpBaseBEl = null;
        }

        /// <summary>A/B 半透明体。</summary>
        private void DrawDxfCompareBodies()
        {
            // _cmpShow[3] switches the A bodies on and _cmpShow[2] the B bodies.
            bool fA = _cmpShow[3];
            bool fB = _cmpShow[2];
            int n = 0;
            for (int vi = 0; vi < _cmpVisible.Count; vi++)
            {
                // The 4000 cap counts only elements actually added, across both sides together.
                if (n >= 4000) { _cmpDxfBodyTruncated = true; return; }
                int i = _cmpVisible[vi];
                DiffItem it = _cmpItems[i];
                // The diff at position _cmpCur in the visible list is drawn with
                // CmpBodyOpacityCurrent.
                bool isCur = (vi == _cmpCur);

                if (fA && FaceAOf(it) && it.DxfA != null)
                {
                    UIElement e = BuildDxfFace(it.DxfA, BodyBrush(true), it.DxfAFromB);
                    if (e != null)
                    {
                        e.Opacity = isCur ? CmpBodyOpacityCurrent : CmpBodyOpacity;
                        AddCompareElement(e);
                        n++;
                    }
                }
                if (fB && FaceBOf(it))
                {
                    // Differ items draw DxfB as the B body; other kinds reuse DxfA, with its own
                    // fromB flag, tinted as B.
                    bool aiB = (it.Kind == DiffKind.Differ);
                    BaseVisual v = aiB ? it.DxfB : it.DxfA;
                    bool vfb = aiB ? it.DxfBFromB : it.DxfAFromB;
                    if (v != null)
                    {
                        UIElement e = BuildDxfFace(v, BodyBrush(false), vfb);
                        if (e != null)
                        {
                            e.Opacity = isCur ? CmpBodyOpacityCurrent : CmpBodyOpacity;
                            AddCompareElement(e);
                            n++;
                        }
                    }
                }
            }
        }

        /// <summary>把一个 BaseVisual 转成只读矢量体；fromB 时叠加 B→A 的整体平移。</summary>
        // 类型本来就是椭圆/圆就用本形，其余形状回退矩形描边。
        private UIElement BuildDxfFace(BaseVisual v, Brush tint, bool fromB)
        {
            if (v == null) return null;
            // The offset applies only to visuals taken from side B.
            double tx = fromB ? _cmpDxfOffX : 0;
            double ty = fromB ? _cmpDxfOffY : 0;
            try
            {
                SmartAnnotationVisual sa = v as SmartAnnotationVisual;
                if (sa != null && (sa.ShapeType ?? "").StartsWith("文本"))
                {
                    // A tint replaces the visual's own colours; without a tint, frozen brushes of
                    // the original colours are used.
                    Brush tb = tint ?? FreezeBrush(sa.TextColor);
                    // Text becomes geometry centred on sa.Center. Null text renders as a single
                    // space, the font falls back to Segoe UI, and the size is at least 1. The
                    // Black brush is irrelevant because the path is filled with tb.
                    var ft = new FormattedText(sa.TextContent ?? " ", System.Globalization.CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight,
                        new Typeface(new FontFamily(string.IsNullOrEmpty(sa.FontFamily) ? "Segoe UI" : sa.FontFamily),
                            FontStyles.Normal, sa.FontBold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                        Math.Max(1, sa.FontSize), Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    Geometry geo = ft.BuildGeometry(new Point(sa.Center.X - ft.Width / 2 + tx, sa.Center.Y - ft.Height / 2 + ty));
                    var tp = new System.Windows.Shapes.Path { Data = geo, Fill = tb, IsHitTestVisible = false };
                    // Rotates by minus TextDirection around the shifted centre, skipping angles
                    // within 0.01 of zero.
                    if (Math.Abs(sa.TextDirection) > 0.01)
                        tp.RenderTransform = new RotateTransform(-sa.TextDirection, sa.Center.X + tx, sa.Center.Y + ty);
                    return tp;
                }
                LineVisual ln = v as LineVisual;
                if (ln != null)
                {
                    var geo = new LineGeometry(new Point(ln.P1.X + tx, ln.P1.Y + ty), new Point(ln.P2.X + tx, ln.P2.Y + ty));
                    // Tinted strokes use FocusCloudStrokeDip; untinted strokes use the visual's
                    // own width, with a minimum of 0.8.
                    return Stroke(geo, tint ?? FreezeBrush(ln.MainColor), tint != null ? FocusCloudStrokeDip : Math.Max(0.8, ln.LineWidth), null);
                }
                PolylineVisual pl = v as PolylineVisual;
                if (pl != null)
                {
                    if (pl.Points == null || pl.Points.Count < 2) return null;
                    var sg = new StreamGeometry();
                    using (StreamGeometryContext c = sg.Open())
                    {
                        // An unfilled figure is traced through the shifted points in order.
                        c.BeginFigure(new Point(pl.Points[0].X + tx, pl.Points[0].Y + ty), false, false);
                        for (int k = 1; k < pl.Points.Count; k++)
                            c.LineTo(new Point(pl.Points[k].X + tx, pl.Points[k].Y + ty), true, false);
                    }
                    sg.Freeze();
                    return Stroke(sg, tint ?? FreezeBrush(pl.MainColor), tint != null ? FocusCloudStrokeDip : Math.Max(0.8, pl.LineWidth), null);
                }
                ShapeVisual sh = v as ShapeVisual;
                if (sh != null)
                {
                    Geometry geo;
                    if (sh.ShapeType == "Circle")
                    {
                        // A circle is centred on P1, with the distance to P2 as its radius.
                        double r = (sh.P2 - sh.P1).Length;
                        geo = new EllipseGeometry(new Point(sh.P1.X + tx, sh.P1.Y + ty), r, r);
                    }
                    else if (sh.ShapeType == "Ellipse")
                    {
                        // An ellipse fills the P1–P2 rectangle, each radius at least 0.5.
                        Rect br = new Rect(sh.P1, sh.P2);
                        geo = new EllipseGeometry(new Point(br.X + br.Width / 2 + tx, br.Y + br.Height / 2 + ty), Math.Max(0.5, br.Width / 2), Math.Max(0.5, br.Height / 2));
                    }
                    else
                    {
                        Rect br = new Rect(sh.P1, sh.P2);
                        geo = new RectangleGeometry(new Rect(br.X + tx, br.Y + ty, br.Width, br.Height));
                    }
                    // Tinted shapes get a faint TintFill; untinted shapes are filled only when
                    // FillColor alpha is above 0.
                    Brush fill = tint != null ? TintFill(tint) : (sh.FillColor.A > 0 ? FreezeBrush(sh.FillColor) : null);
                    return Stroke(geo, tint ?? FreezeBrush(sh.MainColor), tint != null ? FocusCloudStrokeDip : Math.Max(0.8, sh.LineWidth), fill);
                }
                return BoxFace(v, tint, tx, ty); // 其它形状：包围盒回退
            }
            catch (Exception)
            {
                // If building any face throws, the bounding-box outline is tried instead; if that
                // also throws, null is returned and callers skip the element.
                try { return BoxFace(v, tint, tx, ty); } catch { return null; }
            }
        }

        private static System.Windows.Shapes.Path Stroke(Geometry geo, Brush stroke, double width, Brush fill)
        {
            // Round caps and joins are used, and the element is not hit-testable, so the overlay
            // never takes mouse input.
            var p = new System.Windows.Shapes.Path { Data = geo, Stroke = stroke, StrokeThickness = width, Fill = fill, IsHitTestVisible = false };
            p.StrokeStartLineCap = PenLineCap.Round;
            p.StrokeEndLineCap = PenLineCap.Round;
            p.StrokeLineJoin = PenLineJoin.Round;
            return p;
        }

        private static Brush TintFill(Brush tint)
        {
            SolidColorBrush sb = tint as SolidColorBrush;
            if (sb == null) return null;
            Color c = sb.Color;
            // Alpha 38 of 255, about 15%, keeps the tinted fill faint; a tint that is not a
            // SolidColorBrush gives no fill.
            var f = new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B));
            f.Freeze();
            return f;
        }

        private UIElement BoxFace(BaseVisual v, Brush tint, double dx, double dy)
        {
            Rect b = v.GetBounds();
            // Empty bounds produce no element; otherwise the outline is at least 1×1, drawn with
            // BoxFaceStrokePx when tinted and 0.9 when not.
            if (b.IsEmpty) return null;
            var rect = new RectangleGeometry(new Rect(b.X + dx, b.Y + dy, Math.Max(1, b.Width), Math.Max(1, b.Height)));
            return Stroke(rect, tint ?? FreezeBrush(v.MainColor), tint != null ? BoxFaceStrokePx : 0.9, null);
        }
    }
}
