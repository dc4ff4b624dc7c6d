/*
 * Wraps one PDFium page object (path, image or text) as a canvas visual. It keeps the object's
 * canvas box, draws its selection chrome and drag previews, hit-tests the pointer, and writes
 * moves, resizes and colour edits back through native calls. A move only adds to a drag offset
 * that GetBounds applies to BoundsRect; ApplyMoveToPdf then folds that offset into the object
 * matrix and zeroes it. A resize needs BeginResizeDrag first, so Render has a preview baseline and
 * ComputeResizeTransform records the path stroke width that RestoreStrokeWidth writes later, and
 * EndResizeDrag afterwards. Colour edits wait in NewStrokeColor/NewFillColor until ApplyColorToPdf
 * commits them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelraNia;

/// <summary>PDF 元素可视化：路径、图像、文本。包含绘制、命中测试、颜色读写和矩阵变换。
/// 渲染：虚线边框 + 8 控制点 + 角标括线。
/// 命中：若本对象已选中且未锁定，优先识别控制点；否则按墨迹几何、稀疏墨迹矩形或外框返回 "body"。
/// Move 采用惰性策略：仅更新视觉偏移量，松手时通过 ApplyMoveToPdf 一次写入 PDFium 矩阵。</summary>
public class PdfElementVisual : BaseVisual
{
    /// <summary>指向 PDFium 的原始 FPDF_PAGEOBJECT* 句柄。</summary>
    public IntPtr PdfHandle { get; internal set; }
    /// <summary>
    /// A negative index marks an object outside the page content stream, which AboveContent
    /// reports.
    /// </summary>
    public int ObjIndex { get; internal set; }
    public int BoundEpoch { get; internal set; }

    /// <summary>
    /// Decides which native colour setters ApplyColorToPdf uses, whether a resize records a stroke
    /// width to restore, and whether the selected box gets a "T" tag.
    /// </summary>
    public PdfElemType ElemType { get; }

    /// <summary>
    /// Canvas box before the drag offset. GetBounds adds the offset to it, and both
    /// ComputeResizeTransform and ApplyMoveToPdf overwrite it. Ink rectangles and subpaths are
    /// stored as fractions of the box returned by GetBounds.
    /// </summary>
    public Rect BoundsRect { get; set; }

    /// <summary>不是页面内容流里的对象（无对象序号，如悬停提示），不参与对象序号的重排。</summary>
    public bool AboveContent => ObjIndex < 0;

    /// <summary>画布上的改动还没写进 PDF（移动、改色），或对象已删除；重新载入后不能再按句柄接回。</summary>
    public bool IsModified => IsHidden || ColorChanged || _dragOffset.X != 0 || _dragOffset.Y != 0;

    /// <summary>可在「内容编辑」里编辑：有句柄、未锁定、未删除。</summary>
    public bool SelectableInPdf => PdfHandle != IntPtr.Zero && !IsLocked && !IsHidden;

    /// <summary>对象自身的描边线宽（未乘矩阵缩放，见 GetEffectiveStrokeWidthPt）；读不到为 0。</summary>
    public float StrokeWidth => PdfHandle != IntPtr.Zero && PdfNativeApi.FPDFPageObj_GetStrokeWidth(PdfHandle, out float w) ? w : 0f;

    /// <summary>文字对象的渲染模式（0 只填充，2 填充加描边……）；不是文字对象为 0。</summary>
    public int TextRenderMode => PdfHandle != IntPtr.Zero && ElemType == PdfElemType.Text ? PdfNativeApi.FPDFTextObj_GetTextRenderMode(PdfHandle) : 0;

    /// <summary>对象当前的描边色分量（0–255）；读不到为 0。</summary>
    public uint StrokeR => ReadStrokeColor().r;
    /// <summary>
    /// Each component property makes its own native read through ReadStrokeColor.
    /// </summary>
    public uint StrokeG => ReadStrokeColor().g;
    public uint StrokeB => ReadStrokeColor().b;
    public uint StrokeA => ReadStrokeColor().a;

    /// <summary>
    /// Returns all zeros when there is no handle or the native read fails, so a failed read looks
    /// the same as fully transparent black.
    /// </summary>
    private (uint r, uint g, uint b, uint a) ReadStrokeColor()
        => PdfHandle != IntPtr.Zero && PdfNativeApi.FPDFPageObj_GetStrokeColor(PdfHandle, out uint r, out uint g, out uint b, out uint a)
            ? (r, g, b, a) : (0u, 0u, 0u, 0u);

    /// <summary>改色撤销用的颜色快照：描边色、填充色（未写入时取新色）、不透明度、描边与填充是否可见。</summary>
    public (PdfElementVisual el, Color stroke, Color fill, double op, bool strokeVisible, bool fillVisible) GetSnapshot()
        => (this, ColorChanged ? NewStrokeColor : OrigStrokeColor, ColorChanged ? NewFillColor : OrigFillColor,
            ElemOpacity, HasStroke, HasFill);

    /// <summary>拖动偏移量（松手时通过 ApplyMoveToPdf 写入 PDFium）。</summary>
    private Vector _dragOffset;

    /// <summary>
    /// Slack in canvas pixels around sparse ink rectangles, in both hit testing and marquee
    /// intersection. It is also the fallback for InkBodyTolerance.
    /// </summary>
    public const double InkHitTolerance = 6d;
    /// <summary>
    /// Rectangles are fractions of the current bounds (0–1 on each axis). Null or empty turns
    /// sparse ink off, and hit testing then uses the plain box.
    /// </summary>
    private Rect[]? _inkHitRects;
    /// <summary>
    /// Kept null whenever SetInkGeometry receives null or an empty array; HasInkGeometry depends on
    /// that.
    /// </summary>
    private InkSubpath[]? _inkSubpaths;
    /// <summary>
    /// Corner bracket arms are a quarter of the shorter side, capped at this length. Boxes narrower
    /// or shorter than SelectedMinBracketSize get a full thick rectangle instead of brackets.
    /// </summary>
    private const double SelectedCornerArmMax = 14d;
    private const double SelectedMinBracketSize = 24d;

    public string TextStr { get; set; }
    /// <summary>Canvas 上可见的像素高度（旋转轴向自动对齐）。</summary>
    public double CanvasFontSz { get; set; }
    /// <summary>是否存在填充色（作为图元颜色菜单显示用）。</summary>
    public bool HasFill { get; set; }
    /// <summary>是否存在描边颜色（作为图元颜色菜单显示用）。</summary>
    public bool HasStroke { get; set; }
    /// <summary>
    /// GetSnapshot reports this while no colour change is staged. ApplyColorToPdf replaces it with
    /// NewFillColor once a write succeeds.
    /// </summary>
    public Color OrigFillColor { get; set; } = Colors.Transparent;
    /// <summary>原始描边色（取消编辑时可请求原图恢复）。</summary>
    public Color OrigStrokeColor { get; set; } = Colors.Black;
    /// <summary>原始线宽（用于取消编辑的原图恢复判定）。</summary>
    public double OrigLineWidth { get; set; } = 1d;
    /// <summary><c>ColorChanged</c>=true 且颜色被修改时写入；不修改则 false。</summary>
    public bool ColorChanged { get; set; }
    /// <summary>
    /// For text objects ApplyColorToPdf writes only this colour, used as the text colour, and
    /// ignores NewFillColor.
    /// </summary>
    public Color NewStrokeColor { get; set; }
    public Color NewFillColor { get; set; }
    /// <summary>颜色菜单按类型启用状态（false 则菜单项灰/隐藏）。</summary>
    public bool IsFillable { get; set; } = true;
    /// <summary>
    /// Selects the slightly darker unselected border pen and the "Form" tag on the selected box.
    /// </summary>
    public bool IsFormXObject { get; set; }

    /// <summary>
    /// 拖动期间的预览图（canvas 像素分辨率）。
    /// 只影响绘制，不影响命中（BoundsRect）与选框包围盒；未选中时由 Render 清空。
    /// </summary>
    public BitmapSource? DragPreviewImage { get; set; }
    /// <summary>
    /// 背景采样预览声明：true 时渲染以 <c>DragPreviewRect</c> 作 ImageBrush.Viewbox，
    /// 把对应部分贴到当前边界上。
    /// </summary>
    public bool DragPreviewIsBgSample { get; set; }
    /// <summary>
    /// 拖动预览图的重采样方式：true 走高质量缩放，false 走最近邻。
    /// </summary>
    public bool DragPreviewHighQuality { get; set; }
    /// <summary>
    /// 拖动期间文本预览的向量字形：基于<b>原始字型 + 原始字号</b>的自绘矢量。
    /// </summary>
    public FormattedText? DragText { get; set; }
    /// <summary>
    /// DragText 起笔相对其自身 (0,0) 的偏移，绘制时需先平移到此点。
    /// </summary>
    public Point DragTextOrigin { get; set; }
    /// <summary>
    /// Layout-space y that the text preview transform places on the target top edge, instead of the
    /// layout's own y = 0.
    /// </summary>
    public double DragTextBoxTop { get; set; }
    /// <summary>Typeface 坐标里的真实字形轮廓，经矩阵变换后绘制。</summary>
    public Geometry? DragTextGeometry { get; set; }
    /// <summary>
    /// The pen and fill brush are used only when DragTextGeometry is drawn. With DragTextStrokeOnly
    /// set, the outline is stroked and left unfilled.
    /// </summary>
    public Pen? DragTextStrokePen { get; set; }
    public bool DragTextStrokeOnly { get; set; }
    public SolidColorBrush? DragTextFillBrush { get; set; }
    /// <summary>
    /// Canvas offset of a move that is not yet written to the PDF matrix.
    /// </summary>
    public Vector DragOffset => _dragOffset;

    /// <summary>拖动开始时拍下的背景快照；预览时绘制在 <c>OrigBackdropRect</c> 上，
    /// 没有时沿用白底。</summary>
    public BitmapSource? OrigBackdropImage { get; set; }
    /// <summary>背景快照的图像空间区域。
    /// 它只描述背景层，可与 <c>DragPreviewRect</c> 不同。</summary>
    public Rect OrigBackdropRect { get; set; } = Rect.Empty;
    /// <summary>快照经缩图时取高质量缩放，否则走最近邻。</summary>
    public bool OrigBackdropReduced { get; set; }

    /// <summary>拖动预览的图像空间区域。</summary>
    public Rect DragPreviewRect { get; set; } = Rect.Empty;
    /// <summary>文本自然排版尺寸（按所选字体度量）。</summary>
    public Size DragTextNaturalSize { get; set; } = Size.Empty;
    /// <summary>不足自然宽度时的文本间距绽开余量。</summary>
    public double DragTextLoose { get; set; } = 1.0;
    /// <summary>
    /// 文本间距绽开的实合成字距倍数；空为沿用 <c>DragTextLoose</c> 的等比兼容值。
    /// </summary>
    public double DragTextLooseX { get; set; } = double.NaN;
    /// <summary>
    /// Used only when it lies between 0.7 and 1.5. Otherwise the vertical factor falls back to
    /// DragTextLoose.
    /// </summary>
    public double DragTextLooseY { get; set; } = double.NaN;
    /// <summary>显式文本行基线高度比例；NaN 时回落旧内容框比例路径。</summary>
    public double DragTextBaseFrac { get; set; } = double.NaN;
    /// <summary>显式文本行基线到行盒顶端的比例。</summary>
    public double DragTextAnchorFrac { get; set; } = double.NaN;

    /// <summary>原文本实测墨迹盒（相对边界的比例）。非空且数值合理时预览按它落位；
    /// 空则预览走间距绽开 + 同心/基线路径。</summary>
    public Rect DragTextTargetFrac { get; set; } = Rect.Empty;

    /// <summary>描边/填充 Alpha。PDF 里常是色值 0 且靠 Alpha 表达虚掉；
    /// 忽略它会把实心黑块、虚线、阴影、图章叠层全部误画成黑色。</summary>
    public double ElemOpacity { get; set; } = 1.0;
    /// <summary>
    /// Chooses even-odd (true) or nonzero winding (false) for the interior test in HitInkGeometry.
    /// </summary>
    public bool FillEvenOdd { get; set; } = true;
    /// <summary>
    /// Distance in canvas pixels from a subpath edge that still counts as a hit. It also widens
    /// each subpath box for the quick reject test.
    /// </summary>
    public double InkBodyTolerance { get; set; } = InkHitTolerance;

    // ---- 拖缩的进行中原态（拖动开始时记下、松手时卸下）----
    internal Rect _resizeOrigBounds = Rect.Empty;
    /// <summary>
    /// NaN means nothing is pending. ComputeResizeTransform sets it for path objects while a resize
    /// drag is active, and RestoreStrokeWidth consumes and clears it.
    /// </summary>
    internal float _pendingStrokeRestore = float.NaN;

    /// <summary>
    /// Scales only the alpha by ElemOpacity and rounds it; for example alpha 255 at opacity 0.4
    /// becomes 102.
    /// </summary>
    private Color ApplyOpacity(Color c)
        => Color.FromArgb((byte)Math.Round(c.A * ElemOpacity), c.R, c.G, c.B);

    /// <summary>
    /// The handle may be zero. Every native read then returns its default, every write is skipped,
    /// and HitTestHandle never reports a hit.
    /// </summary>
    public PdfElementVisual(int index, IntPtr handle, PdfElemType type)
    {
        ObjIndex = index;
        PdfHandle = handle;
        ElemType = type;
    }

    /// <summary>当前总边界 = 原始 BoundingBox 偏移 DragOffset。</summary>
    public override Rect GetBounds() => BoundsRect.IsEmpty ? Rect.Empty
        : new Rect(BoundsRect.X + _dragOffset.X, BoundsRect.Y + _dragOffset.Y, BoundsRect.Width, BoundsRect.Height);

    #region 墨迹命中

    public Rect[]? InkHitRects => _inkHitRects;
    /// <summary>
    /// Sparse ink counts only when the array has at least one rectangle.
    /// </summary>
    public bool HasSparseInk => _inkHitRects != null && _inkHitRects.Length != 0;
    public int InkRectCount => _inkHitRects != null ? _inkHitRects.Length : 0;

    /// <summary>
    /// Stores the caller's array reference itself, not a copy. Entries must be fractions of the
    /// bounds, and null or empty turns sparse ink off.
    /// </summary>
    public void SetInkHitRects(Rect[] normalized) { _inkHitRects = normalized; }

    public bool HasInkGeometry => _inkSubpaths != null && _inkSubpaths.Length != 0;
    public int InkSubpathCount => _inkSubpaths != null ? _inkSubpaths.Length : 0;

    /// <summary>
    /// A non-positive tolerance falls back to InkHitTolerance (6 px). An empty subpath array clears
    /// ink geometry, so hit testing falls back to sparse ink or the box.
    /// </summary>
    public void SetInkGeometry(InkSubpath[] subs, bool fillEvenOdd, double tolCanvas)
    {
        _inkSubpaths = subs != null && subs.Length != 0 ? subs : null;
        FillEvenOdd = fillEvenOdd;
        InkBodyTolerance = tolCanvas <= 0 ? InkHitTolerance : tolCanvas;
    }

    /// <summary>
    /// The index must be below InkSubpathCount. Example: NormBox (0.25, 0.5, 0.5, 0.25) on b =
    /// (100, 200, 80, 40) maps to (120, 220, 40, 10).
    /// </summary>
    public Rect GetInkSubpathRect(int i, Rect b)
    {
        Rect n = _inkSubpaths![i].NormBox;
        return new Rect(b.X + n.X * b.Width, b.Y + n.Y * b.Height, n.Width * b.Width, n.Height * b.Height);
    }

    /// <summary>
    /// Tests two ways. A hit is within the tolerance of any subpath edge, or, for filled objects
    /// only, inside the combined shape.
    /// </summary>
    private bool HitInkGeometry(Point p, Rect b)
    {
        // A zero-width or zero-height box collapses every normalized point, so nothing can be hit.
        if (_inkSubpaths == null || b.Width <= 0 || b.Height <= 0) return false;
        double tol = InkBodyTolerance;
        foreach (InkSubpath sp in _inkSubpaths)
        {
            // Fewer than two points give no segment to measure. Such a subpath still takes part in
            // the fill test below, where fewer than three points never contain the point.
            if (sp.Pts == null || sp.Pts.Length < 2) continue;
            Rect nb = sp.NormBox;
            // Quick reject: skip the subpath when the point lies outside its normalized box mapped
            // to canvas and widened by the tolerance.
            double left = b.X + nb.X * b.Width - tol;
            double top = b.Y + nb.Y * b.Height - tol;
            double right = b.X + (nb.X + nb.Width) * b.Width + tol;
            double bottom = b.Y + (nb.Y + nb.Height) * b.Height + tol;
            if (p.X < left || p.X > right || p.Y < top || p.Y > bottom) continue;
            int n = sp.Pts.Length;
            for (int i = 0; i < n; i++)
            {
                // The segment from the last point back to the first exists only for closed
                // subpaths; an open one stops at its last point.
                int j = i + 1;
                if (j == n)
                {
                    if (!sp.Closed) break;
                    j = 0;
                }
                Point a = sp.Pts[i], z = sp.Pts[j];
                double x1 = b.X + a.X * b.Width, y1 = b.Y + a.Y * b.Height;
                double x2 = b.X + z.X * b.Width, y2 = b.Y + z.Y * b.Height;
                if (DistanceToSegment(p, x1, y1, x2, y2) <= tol) return true;
            }
        }
        // Without a fill, only points near the edges hit, so the empty middle of a stroked outline
        // stays clickable through to objects behind it.
        if (HasFill)
        {
            bool inside;
            if (FillEvenOdd)
            {
                // Each subpath that contains the point flips the result. For a square ring, a
                // point in the hole lies inside both squares, flips twice and is outside.
                bool odd = false;
                foreach (InkSubpath sp in _inkSubpaths)
                    if (IsInsideEvenOdd(sp, p, b)) odd = !odd;
                inside = odd;
            }
            else
            {
                // Winding numbers add up across subpaths. An inner square drawn the same way round
                // as the outer gives 2, so it is filled; drawn the opposite way it gives 0, so it
                // is a hole.
                int winding = 0;
                foreach (InkSubpath sp in _inkSubpaths)
                    winding += WindingNumber(sp, p, b);
                inside = winding != 0;
            }
            if (inside) return true;
        }
        return false;
    }

    /// <summary>
    /// Projects p onto the segment and clamps the parameter to [0, 1]. Example: segment
    /// (0,0)–(10,0) and p (15,3) give t = 1.5, clamped to 1, so the distance to (10,0) is √34 ≈
    /// 5.83. A zero-length segment is measured as a point.
    /// </summary>
    private static double DistanceToSegment(Point p, double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1, dy = y2 - y1;
        double len2 = dx * dx + dy * dy;
        double t = len2 <= 1e-12 ? 0 : ((p.X - x1) * dx + (p.Y - y1) * dy) / len2;
        if (t < 0) t = 0;
        else if (t > 1) t = 1;
        double ex = x1 + t * dx - p.X, ey = y1 + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// Counts polygon edges that cross the horizontal line through p to the right of p. The subpath
    /// is treated as closed whatever its Closed flag says. The half-open comparison skips
    /// horizontal edges and counts a shared vertex once, and it keeps yj − yi from being zero in
    /// the division.
    /// </summary>
    private static bool IsInsideEvenOdd(InkSubpath sp, Point p, Rect b)
    {
        if (sp.Pts == null || sp.Pts.Length < 3) return false;
        bool inside = false;
        int n = sp.Pts.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double yi = b.Y + sp.Pts[i].Y * b.Height;
            double yj = b.Y + sp.Pts[j].Y * b.Height;
            if (yi > p.Y != yj > p.Y)
            {
                double xi = b.X + sp.Pts[i].X * b.Width;
                double xj = b.X + sp.Pts[j].X * b.Width;
                if (xi + (p.Y - yi) / (yj - yi) * (xj - xi) > p.X) inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// Adds one for each upward crossing with p left of the edge and subtracts one for each
    /// downward crossing with p right of it. Edges run from point i to the point before it, so the
    /// sign follows point order; the caller only checks for zero.
    /// </summary>
    private static int WindingNumber(InkSubpath sp, Point p, Rect b)
    {
        if (sp.Pts == null || sp.Pts.Length < 3) return 0;
        int winding = 0;
        int n = sp.Pts.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = b.X + sp.Pts[i].X * b.Width;
            double yi = b.Y + sp.Pts[i].Y * b.Height;
            double xj = b.X + sp.Pts[j].X * b.Width;
            double yj = b.Y + sp.Pts[j].Y * b.Height;
            double cross = (xj - xi) * (p.Y - yi) - (p.X - xi) * (yj - yi);
            if (yi <= p.Y)
            {
                if (yj > p.Y && cross > 0) winding++;
            }
            else if (yj <= p.Y && cross < 0) winding--;
        }
        return winding;
    }

    /// <summary>
    /// Same mapping as GetInkSubpathRect, for sparse ink rectangles. The index must be below
    /// InkRectCount.
    /// </summary>
    public Rect GetInkRect(int i, Rect b)
    {
        Rect n = _inkHitRects![i];
        return new Rect(b.X + n.X * b.Width, b.Y + n.Y * b.Height, n.Width * b.Width, n.Height * b.Height);
    }

    /// <summary>
    /// Uses the fixed InkHitTolerance, not InkBodyTolerance, around each rectangle.
    /// </summary>
    private bool HitSparseInk(Point p, Rect b)
    {
        if (!HasSparseInk || b.Width <= 0 || b.Height <= 0) return false;
        double tol = InkHitTolerance;
        foreach (Rect n in _inkHitRects!)
        {
            double x = b.X + n.X * b.Width;
            double y = b.Y + n.Y * b.Height;
            double w = n.Width * b.Width;
            double h = n.Height * b.Height;
            if (p.X >= x - tol && p.X <= x + w + tol && p.Y >= y - tol && p.Y <= y + h + tol) return true;
        }
        return false;
    }

    /// <summary>
    /// Marquee test. Without sparse ink, touching the box is enough. With it, the area must touch
    /// at least one ink rectangle widened by 6 px, so a marquee through empty parts of the box does
    /// not catch the object.
    /// </summary>
    public bool IntersectsInk(Rect area)
    {
        Rect r = GetBounds();
        if (r.IsEmpty) return false;
        if (!HasSparseInk) return area.IntersectsWith(r);
        if (r.Width <= 0 || r.Height <= 0) return false;
        for (int i = 0; i < _inkHitRects!.Length; i++)
        {
            Rect ink = GetInkRect(i, r);
            ink.Inflate(InkHitTolerance, InkHitTolerance);
            if (area.IntersectsWith(ink)) return true;
        }
        return false;
    }

    /// <summary>
    /// Every ink rectangle must lie inside the area, unwidened. Example: bounds 0–100 wide with one
    /// ink rectangle at 40–60 are caught by an area spanning 30–70.
    /// </summary>
    public bool ContainsInk(Rect area)
    {
        Rect r = GetBounds();
        if (r.IsEmpty || area.IsEmpty) return false;
        if (!HasSparseInk) return area.Contains(r);
        if (r.Width <= 0 || r.Height <= 0) return false;
        for (int i = 0; i < _inkHitRects!.Length; i++)
            if (!area.Contains(GetInkRect(i, r))) return false;
        return true;
    }

    #endregion

    /// <summary>
    /// Frozen brushes and pens cannot be changed, so the static instances below can be shared by
    /// every visual.
    /// </summary>
    private static Brush MakeBrush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen MakePen(Color c, double w) { var p = new Pen(MakeBrush(c), w); p.Freeze(); return p; }
    private static Pen MakePen(Color c, double w, params double[] dashes)
    {
        var p = new Pen(MakeBrush(c), w) { DashStyle = new DashStyle(dashes, 0) };
        p.Freeze();
        return p;
    }
    private static readonly Pen NormalBorderPenForm = MakePen(Color.FromArgb(55, 0, 100, 220), 0.8, 3, 3);
    private static readonly Pen NormalBorderPenPlain = MakePen(Color.FromArgb(45, 0, 100, 220), 0.8, 3, 3);
    /// <summary>
    /// Alpha 1 makes a practically invisible fill. A null brush would leave only the dashed outline
    /// visible to WPF's visual hit testing.
    /// </summary>
    private static readonly Brush NormalFillBrush = MakeBrush(Color.FromArgb(1, 0, 0, 0));
    private static readonly Pen LockDashPen = MakePen(Color.FromArgb(210, 210, 95, 0), 1.5, 5, 3);
    private static readonly Brush LockFillBrush = MakeBrush(Color.FromArgb(18, 255, 140, 0));
    private static readonly Pen SelectedBorderPen = MakePen(Color.FromRgb(0x00, 0x72, 0xC6), 1.5);
    private static readonly Pen SelectedCornerPen = MakePen(Color.FromRgb(0x00, 0x72, 0xC6), 2);
    private static readonly Brush TagTextBrush = MakeBrush(Color.FromRgb(0, 100, 200));

    #region 拖动载体统计

    /// <summary>
    /// Shared by every instance. The Last fields keep the most recent non-empty record and the Peak
    /// fields the largest total seen; only NoteDragCarriersHeld writes them.
    /// </summary>
    public static long DragPeakTotalPx;
    public static long DragPeakPrevPx;
    public static long DragPeakBackPx;
    public static int DragPeakPrevW;
    public static int DragPeakPrevH;
    public static int DragPeakBackW;
    public static int DragPeakBackH;
    public static long DragLastTotalPx;
    public static long DragLastPrevPx;
    public static long DragLastBackPx;
    public static int DragLastPrevW;
    public static int DragLastPrevH;
    public static int DragLastBackW;
    public static int DragLastBackH;
    public static int DragNoteCount;
    public static string DragPeakAt = "—";
    public static string DragLastAt = "—";

    /// <summary>
    /// Render overwrites several of these on each text preview, keeping the latest layout numbers.
    /// </summary>
    public static double TxtPrevNatW;
    public static double TxtPrevNatH;
    public static double TxtPrevBoxW;
    public static double TxtPrevBoxH;
    public static double TxtPrevKx;
    public static double TxtPrevKy;
    public static double TxtPrevEm;
    public static double TxtPrevLineBoxH;
    public static double TxtPrevRefTop;
    public static double TxtPrevLoose = 1d;
    public static string TxtPrevLooseNote = "";
    public static double TxtPrevBaseFrac = double.NaN;
    public static double TxtPrevAnchorFrac = double.NaN;
    public static string TxtPrevAnchorNote = "";
    public static string TxtPrevAnchorMode = "—";
    public static string TxtPrevAt = "—";
    public static double TxtPrevInkErrX = double.NaN;
    public static double TxtPrevInkErrY = double.NaN;
    public static double TxtPrevWpfInkX = double.NaN;
    public static double TxtPrevWpfInkY = double.NaN;
    public static double TxtPrevLooseX = double.NaN;
    public static double TxtPrevLooseY = double.NaN;
    public static bool TxtPrevStroked = false;
    public static string TxtPrevInkNote = "";

    /// <summary>
    /// A zero total records nothing. Otherwise the Last fields are always replaced and the Peak
    /// fields only when the total is strictly larger. Example: 1,000,000 then 800,000 leaves the
    /// peak at 1,000,000 and the last at 800,000.
    /// </summary>
    public static void NoteDragCarriersHeld(long prevPx, int prevW, int prevH, long backPx, int backW, int backH)
    {
        long total = prevPx + backPx;
        if (total <= 0) return;
        DragNoteCount++;
        string at = DateTime.Now.ToString("HH:mm:ss");
        DragLastTotalPx = total;
        DragLastPrevPx = prevPx;
        DragLastBackPx = backPx;
        DragLastPrevW = prevW;
        DragLastPrevH = prevH;
        DragLastBackW = backW;
        DragLastBackH = backH;
        DragLastAt = at;
        if (total <= DragPeakTotalPx) return;
        DragPeakTotalPx = total;
        DragPeakPrevPx = prevPx;
        DragPeakBackPx = backPx;
        DragPeakPrevW = prevW;
        DragPeakPrevH = prevH;
        DragPeakBackW = backW;
        DragPeakBackH = backH;
        DragPeakAt = at;
    }

    /// <summary>
    /// Sums pixel counts across the visuals and keeps the size of the largest single bitmap of each
    /// kind. Example: previews 100×50 and 40×40 give 6,600 pixels and 100×50. Null entries are
    /// skipped.
    /// </summary>
    public static void NoteDragCarriersHeld(IEnumerable<PdfElementVisual> vs)
    {
        if (vs == null) return;
        long prevPx = 0, backPx = 0;
        int prevW = 0, prevH = 0, backW = 0, backH = 0;
        foreach (PdfElementVisual v in vs)
        {
            if (v == null) continue;
            BitmapSource? prev = v.DragPreviewImage;
            if (prev != null)
            {
                long px = (long)prev.PixelWidth * prev.PixelHeight;
                prevPx += px;
                if (px > (long)prevW * prevH)
                {
                    prevW = prev.PixelWidth;
                    prevH = prev.PixelHeight;
                }
            }
            BitmapSource? back = v.OrigBackdropImage;
            if (back != null)
            {
                long px = (long)back.PixelWidth * back.PixelHeight;
                backPx += px;
                if (px > (long)backW * backH)
                {
                    backW = back.PixelWidth;
                    backH = back.PixelHeight;
                }
            }
        }
        NoteDragCarriersHeld(prevPx, prevW, prevH, backPx, backW, backH);
    }

    /// <summary>
    /// Returns early when nothing is held, because Render calls this on every redraw of an
    /// unselected visual. Without the early return, each redraw would touch the statistics and
    /// request a reclaim.
    /// </summary>
    public void ClearDragPreviewCarriers()
    {
        if (DragPreviewImage == null && OrigBackdropImage == null && DragText == null
            && DragTextGeometry == null && DragTextStrokePen == null && DragTextFillBrush == null
            && DragPreviewRect == Rect.Empty && OrigBackdropRect == Rect.Empty)
            return;
        NoteDragCarriersHeld(new[] { this });
        // The pixel count must be taken before the bitmaps are released below.
        long px = (DragPreviewImage != null ? (long)DragPreviewImage.PixelWidth * DragPreviewImage.PixelHeight : 0L)
                + (OrigBackdropImage != null ? (long)OrigBackdropImage.PixelWidth * OrigBackdropImage.PixelHeight : 0L);
        DragPreviewImage = null;
        DragPreviewRect = Rect.Empty;
        DragPreviewIsBgSample = false;
        DragPreviewHighQuality = false;
        DragText = null;
        DragTextOrigin = default;
        DragTextBoxTop = 0;
        DragTextLoose = 1.0;
        DragTextLooseX = double.NaN;
        DragTextLooseY = double.NaN;
        DragTextBaseFrac = double.NaN;
        DragTextAnchorFrac = double.NaN;
        DragTextGeometry = null;
        DragTextStrokePen = null;
        DragTextStrokeOnly = false;
        DragTextFillBrush = null;
        OrigBackdropImage = null;
        OrigBackdropRect = Rect.Empty;
        OrigBackdropReduced = false;
        // A reclaim is requested only when bitmaps were actually released.
        if (px > 0)
            global::Rendering.PageRenderer.RequestMemoryReclaim(px);
    }

    #endregion

    #region Render

    /// <summary>
    /// Draws in this order: reset an unselected visual, stop if hidden, paint backdrop or white
    /// paper under a preview, draw the preview content, then the box chrome, then the tag.
    /// </summary>
    public override void Render()
    {
        // RenderOpen replaces the previous drawing, so an early return leaves the visual empty;
        // that is how hidden objects disappear.
        using var dc = RenderOpen();
        // ---- 取消/刷新：未选中的矩阵预览必须无条件重置为原图象 ----
        if (!IsSelected)
        {
            // An unselected visual discards any unwritten drag offset, its previews and the resize
            // baseline. A move must therefore be applied with ApplyMoveToPdf before deselection,
            // or it is lost.
            _dragOffset = new Vector(0, 0);
            ClearDragPreviewCarriers();
            _resizeOrigBounds = Rect.Empty;
        }

        if (IsHidden) return;

        bool moving = _dragOffset.X != 0 || _dragOffset.Y != 0;
        // 矩阵预览快照的基线：缩放＝拖动开始时记下的原 BoundsRect（持续有效直到松手）
        bool skewing = (DragPreviewImage != null || DragText != null) && !_resizeOrigBounds.IsEmpty && !moving;
        bool previewing = moving || skewing;
        Rect paper;
        if (previewing)
        {
            // The paper sits on the pre-move or pre-resize box, 2 px larger on each side. When a
            // backdrop snapshot exists it is drawn at OrigBackdropRect instead, and the paper is
            // not drawn.
            Rect prevBase = skewing ? _resizeOrigBounds : BoundsRect;
            paper = prevBase; paper.Inflate(2, 2);
            if (OrigBackdropImage != null && !OrigBackdropRect.IsEmpty)
            {
                // A backdrop that was downscaled when captured is redrawn with high-quality
                // scaling; otherwise nearest neighbour keeps the pixels exact.
                RenderOptions.SetBitmapScalingMode(this, OrigBackdropReduced
                    ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
                dc.DrawImage(OrigBackdropImage, OrigBackdropRect);
            }
            else dc.DrawRectangle(System.Windows.Media.Brushes.White, null, paper);
        }

        // r includes the drag offset. An empty box still leaves the paper drawn above.
        Rect r = GetBounds();
        if (r.IsEmpty) return;

        // ---- 预览 ----
        if (previewing && DragText != null)
        {
            // A natural size of 0.5 or less falls back to the box size, which gives a scale of 1
            // before the loose factors.
            double w0 = DragTextNaturalSize.Width > 0.5 ? DragTextNaturalSize.Width : r.Width;
            double h0 = DragTextNaturalSize.Height > 0.5 ? DragTextNaturalSize.Height : r.Height;
            // Out-of-range factors fall back. Example: DragTextLoose 1.1 with DragTextLooseX NaN
            // or 1.6 gives kx = 1.1; DragTextLoose 2.5 gives 1.0.
            double kk = (DragTextLoose is > 0.6 and < 2.0) ? DragTextLoose : 1.0;
            double kx = DragTextLooseX is > 0.7 and < 1.5 ? DragTextLooseX : kk;
            double ky = DragTextLooseY is > 0.7 and < 1.5 ? DragTextLooseY : kk;
            // The target box is widened by the loose factors around the box centre. Example: r
            // 100×20 with kx 1.1 gives tw = 110 and ox = r.X − 5.
            double tw = r.Width * kx, th = r.Height * ky;
            double sx = w0 > 0 ? tw / w0 : 1.0, sy = h0 > 0 ? th / h0 : 1.0;
            if (!(sx > 0) || double.IsNaN(sx) || double.IsInfinity(sx)) sx = 1.0;
            if (!(sy > 0) || double.IsNaN(sy) || double.IsInfinity(sy)) sy = 1.0;
            double ox = r.X - (tw - r.Width) / 2, oy = r.Y - (th - r.Height) / 2;
            string anchorMode = Localizer.T("同心"); // 回退兜底
            // Baseline anchoring places the text's anchor fraction on the box's baseline fraction.
            // Example: r.Y 0, height 20, BaseFrac 0.8, AnchorFrac 0.75, th 20 give atop = 16 − 15
            // = 1. That is within 10 of the centred top 0, so the baseline mode is used.
            if (!double.IsNaN(DragTextBaseFrac) && !double.IsNaN(DragTextAnchorFrac))
            {
                double atop = r.Y + DragTextBaseFrac * r.Height - DragTextAnchorFrac * th;
                if (Math.Abs(atop - oy) <= r.Height * 0.5) { oy = atop; anchorMode = Localizer.T("基线"); }
                else anchorMode = Localizer.T("基线出界→同心");
            }
            // A measured ink box with width and height fractions between 0.2 and 4 and a finite
            // position replaces both the size and the position computed above.
            if (!DragTextTargetFrac.IsEmpty && DragTextTargetFrac.Width > 0.2 && DragTextTargetFrac.Width < 4
                && DragTextTargetFrac.Height > 0.2 && DragTextTargetFrac.Height < 4
                && !double.IsNaN(DragTextTargetFrac.X) && !double.IsNaN(DragTextTargetFrac.Y)
                && !double.IsInfinity(DragTextTargetFrac.X) && !double.IsInfinity(DragTextTargetFrac.Y))
            {
                tw = r.Width * DragTextTargetFrac.Width;
                th = r.Height * DragTextTargetFrac.Height;
                ox = r.X + DragTextTargetFrac.X * r.Width;             // 绝对落位：左缘=量得的真实 x
                oy = r.Y + DragTextTargetFrac.Y * r.Height;           // 上缘 = 量得的真实 y
                // When the measured box is 0.5 px or smaller, the new position is kept but the
                // earlier scale stays.
                if (tw > 0.5 && th > 0.5)
                {
                    sx = w0 > 0 ? tw / w0 : 1.0; sy = h0 > 0 ? th / h0 : 1.0;
                    if (!(sx > 0) || double.IsNaN(sx) || double.IsInfinity(sx)) sx = 1.0;
                    if (!(sy > 0) || double.IsNaN(sy) || double.IsInfinity(sy)) sy = 1.0;
                    anchorMode = Localizer.T("实测墨迹盒");
                }
            }
            // Stores this preview's layout numbers and time in the static TxtPrev fields.
            TxtPrevNatW = w0; TxtPrevNatH = h0; TxtPrevBoxW = r.Width; TxtPrevBoxH = r.Height;
            TxtPrevKx = sx; TxtPrevKy = sy; TxtPrevEm = CanvasFontSz; TxtPrevLineBoxH = DragText.Height;
            TxtPrevRefTop = DragTextBoxTop; TxtPrevLoose = kk; TxtPrevBaseFrac = DragTextBaseFrac; TxtPrevAnchorFrac = DragTextAnchorFrac; TxtPrevAnchorMode = anchorMode; TxtPrevAt = System.DateTime.Now.ToString("HH:mm:ss");
            // Scale first, then translate, so the layout point DragTextOrigin + (0,
            // DragTextBoxTop) lands on (ox, oy). Example: sx = sy = 2, origin (3, 4), BoxTop 5 and
            // target (100, 50) map layout (3, 9) to (6 + 94, 18 + 32) = (100, 50).
            var g = new TransformGroup();
            g.Children.Add(new ScaleTransform(sx, sy));
            g.Children.Add(new TranslateTransform(ox - DragTextOrigin.X * sx,
                                                  oy - (DragTextOrigin.Y + DragTextBoxTop) * sy));
            // The outline path needs both the geometry and the pen. The clone carries this frame's
            // transform, so the stored geometry is left unchanged.
            if (DragTextGeometry != null && DragTextStrokePen != null)
            {
                // 真实轮廓盖过旧背景。
                var xg = DragTextGeometry.Clone();
                xg.Transform = g;
                xg.Freeze();
                dc.DrawGeometry(DragTextStrokeOnly ? null : DragTextFillBrush,
                    DragTextStrokePen, xg);
                TxtPrevStroked = true;
            }
            else
            {
                // The pushed transform must be popped after DrawText so the box chrome below is
                // drawn untransformed.
                dc.PushTransform(g);
                // 拖动预览临时使用理想文本排版模式，绘制后恢复原设置。
                TextFormattingMode fm = TextOptions.GetTextFormattingMode(this);
                TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
                dc.DrawText(DragText, DragTextOrigin);
                TextOptions.SetTextFormattingMode(this, fm);
                dc.Pop();
                TxtPrevStroked = false;
            }
        }
        else if (previewing && DragPreviewImage != null)
        {
            // In this branch DragPreviewRect is a relative Viewbox (fractions of the image). In
            // the next branch it is in the same canvas units as BoundsRect.
            if (DragPreviewIsBgSample && !DragPreviewRect.IsEmpty)
            {
                // 背景采样预览：按 DragPreviewRect 作 Viewbox 截取，贴到当前边界区域
                var bg = new ImageBrush(DragPreviewImage)
                {
                    Viewbox = DragPreviewRect,
                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                    Stretch = Stretch.Fill,
                };
                RenderOptions.SetBitmapScalingMode(bg, BitmapScalingMode.HighQuality);
                dc.DrawRectangle(bg, null, r);
            }
            else if (!DragPreviewRect.IsEmpty)
            {
                // Maps the preview rectangle from the baseline box onto the current box. Example:
                // base (100,100,50,50), r (120,100,100,50) and preview (110,100,30,50) give fx =
                // 2, fy = 1 and pr = (140,100,60,50).
                Rect baseR = skewing ? _resizeOrigBounds : BoundsRect;
                double fx = baseR.Width > 0 ? r.Width / baseR.Width : 1.0;
                double fy = baseR.Height > 0 ? r.Height / baseR.Height : 1.0;
                var pr = new Rect(r.X + (DragPreviewRect.X - baseR.X) * fx,
                                  r.Y + (DragPreviewRect.Y - baseR.Y) * fy,
                                  DragPreviewRect.Width * fx, DragPreviewRect.Height * fy);
                RenderOptions.SetBitmapScalingMode(this,
                    DragPreviewHighQuality ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
                dc.DrawImage(DragPreviewImage, pr);
            }
            else
            {
                // With no preview rectangle the image is stretched over the whole current box.
                RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
                dc.DrawImage(DragPreviewImage, r);
            }
        }

        // Unselected objects get only a faint dashed outline over a near-invisible fill.
        if (!IsSelected)
        {
            // 未选中：虚细线轮廓，Form XObject 颜色略深
            dc.DrawRectangle(NormalFillBrush,
                             IsFormXObject ? NormalBorderPenForm : NormalBorderPenPlain, r);
        }
        else if (IsSelected)
        {
            // A locked selection shows an orange dashed box and a badge without handles, matching
            // HitTestHandle, which offers no handles for locked objects.
            if (IsLocked)
            {
                dc.DrawRectangle(LockFillBrush, LockDashPen, r);
                DrawLockBadge(dc, new Point(r.Right + 2, r.Top - 2));
            }
            else
            {
                dc.DrawRectangle(null, SelectedBorderPen, r);
                DrawSelectionBrackets(dc, r);
                // Handle positions are in the same order HitTestHandle checks them: four corners,
                // then top, bottom, left and right midpoints.
                DrawHandles(dc, new[]
                {
                    r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight,
                    new Point(r.Left + r.Width/2, r.Top), new Point(r.Left + r.Width/2, r.Bottom),
                    new Point(r.Left, r.Top + r.Height/2), new Point(r.Right, r.Top + r.Height/2),
                });
            }
        }

        // The tag is drawn only while selected: "Form" for form objects, otherwise "T" for text.
        if (ElemType == PdfElemType.Text || IsFormXObject)
        {
            if (IsSelected)
            {
                FormattedText label = MakeText(IsFormXObject ? "Form" : "T", 10, TagTextBrush,
                    "仿宋", false);
                dc.DrawText(label, new Point(r.Left + 2, r.Top));
            }
        }
    }

    /// <summary>
    /// Example: a 100×40 box gets arms of min(14, 40 / 4) = 10. A 20×40 box is under the 24 px
    /// minimum and gets a thick full rectangle.
    /// </summary>
    private static void DrawSelectionBrackets(DrawingContext dc, Rect r)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        if (r.Width < SelectedMinBracketSize || r.Height < SelectedMinBracketSize)
        {
            dc.DrawRectangle(null, SelectedCornerPen, r);
            return;
        }
        double arm = Math.Min(SelectedCornerArmMax, Math.Min(r.Width, r.Height) / 4);
        double l = r.Left, t = r.Top, rt = r.Right, b = r.Bottom;
        dc.DrawLine(SelectedCornerPen, new Point(l, t + arm), new Point(l, t));
        dc.DrawLine(SelectedCornerPen, new Point(l, t), new Point(l + arm, t));
        dc.DrawLine(SelectedCornerPen, new Point(rt - arm, t), new Point(rt, t));
        dc.DrawLine(SelectedCornerPen, new Point(rt, t), new Point(rt, t + arm));
        dc.DrawLine(SelectedCornerPen, new Point(rt, b - arm), new Point(rt, b));
        dc.DrawLine(SelectedCornerPen, new Point(rt, b), new Point(rt - arm, b));
        dc.DrawLine(SelectedCornerPen, new Point(l + arm, b), new Point(l, b));
        dc.DrawLine(SelectedCornerPen, new Point(l, b), new Point(l, b - arm));
    }

    #endregion

    #region 命中测试（BaseVisual 重写）

    /// <summary>
    /// Handles apply only to an unlocked selection, within 8 px, with corners tested before
    /// midpoints. On a 10 px wide box, a point on the top-left corner is 5 px from MT yet returns
    /// TL.
    /// </summary>
    public override string? HitTestHandle(Point p)
    {
        if (IsHidden || PdfHandle == IntPtr.Zero) return null;
        Rect r = GetBounds();
        if (r.IsEmpty) return null;
        if (IsSelected && !IsLocked)
        {
            if ((p - r.TopLeft).Length <= 8) return "TL";
            if ((p - r.TopRight).Length <= 8) return "TR";
            if ((p - r.BottomLeft).Length <= 8) return "BL";
            if ((p - r.BottomRight).Length <= 8) return "BR";
            var mt = new Point(r.Left + r.Width / 2, r.Top);
            var mb = new Point(r.Left + r.Width / 2, r.Bottom);
            var ml = new Point(r.Left, r.Top + r.Height / 2);
            var mr = new Point(r.Right, r.Top + r.Height / 2);
            if ((p - mt).Length <= 8) return "MT";
            if ((p - mb).Length <= 8) return "MB";
            if ((p - ml).Length <= 8) return "ML";
            if ((p - mr).Length <= 8) return "MR";
        }
        // Ink geometry decides alone, selected or not: a miss returns null even inside the box.
        if (HasInkGeometry)
            return HitInkGeometry(p, r) ? "body" : null;
        // Sparse ink only narrows hits while unselected, so a selected object can be grabbed
        // anywhere in its box.
        if (HasSparseInk && !IsSelected)
            return HitSparseInk(p, r) ? "body" : null;
        // The plain box is widened by 4 px so thin objects can still be picked.
        Rect hit = r;
        hit.Inflate(4, 4);
        return hit.Contains(p) ? "body" : null;
    }

    internal const bool KeepStrokeWidthOnResize = true;
    #endregion

    public override void MoveHandle(string handle, Point p) { /* handled externally */ }

    /// <summary>拖缩开始时记下原始边界，务必与 EndResizeDrag 成对调用。</summary>
    public void BeginResizeDrag() { _resizeOrigBounds = BoundsRect; }
    /// <summary>松手卸下进行中原态。</summary>
    public void EndResizeDrag() { _resizeOrigBounds = Rect.Empty; }

    #region 矩阵编辑缩放

    /// <summary>
    /// 按控制点拖到的新位置计算 PDF 空间的缩放与平移 (sx, sy, tx, ty)，并更新 BoundsRect。
    /// 路径对象在拖缩期间记下待恢复的线宽。
    /// </summary>
    public (double, double, double, double)? ComputeResizeTransform(string handle, Point newPt,
        double pdfW, double pdfH, double canvasW, double canvasH, int rotation = 0, double ox = 0, double oy = 0)
    {
        // Returns an incremental transform. BoundsRect is updated at the end, so the next call
        // during the same drag measures from the last result, not from the drag start. Example:
        // bounds (100,100,50,20) with BR dragged to (200,130) give fx = 3 and fy = 1.5.
        if (BoundsRect.IsEmpty) return null;
        // Canvas-to-PDF scale per axis; a non-positive canvas size falls back to 1.
        double scaleX = canvasW > 0 ? canvasW / pdfW : 1.0;
        double scaleY = canvasH > 0 ? canvasH / pdfH : 1.0;
        Rect orig = BoundsRect;
        double left = orig.Left, top = orig.Top, right = orig.Right, bottom = orig.Bottom;
        // The pointer is clamped to the canvas before any edge moves.
        double px = Math.Max(0, Math.Min(canvasW, newPt.X));
        double py = Math.Max(0, Math.Min(canvasH, newPt.Y));
        switch (handle)
        {
            case "TL":
                // Each handle moves only its own edges and keeps at least 4 px to the opposite
                // edge, so the box cannot flip or vanish.
                left = Math.Min(px, right - 4);
                top = Math.Min(py, bottom - 4);
                break;
            case "TR":
                right = Math.Max(px, left + 4);
                top = Math.Min(py, bottom - 4);
                break;
            case "BL":
                left = Math.Min(px, right - 4);
                bottom = Math.Max(py, top + 4);
                break;
            case "BR":
                right = Math.Max(px, left + 4);
                bottom = Math.Max(py, top + 4);
                break;
            case "MT":
                top = Math.Min(py, bottom - 4);
                break;
            case "MB":
                bottom = Math.Max(py, top + 4);
                break;
            case "ML":
                left = Math.Min(px, right - 4);
                break;
            case "MR":
                right = Math.Max(px, left + 4);
                break;
            default:
                return null;
        }
        double newW = right - left, newH = bottom - top;
        double oldW = orig.Width, oldH = orig.Height;
        // A near-zero original size would make the scale factors infinite, so no transform is
        // returned.
        if (oldW < 0.001 || oldH < 0.001) return null;
        double fx = newW / oldW, fy = newH / oldH;
        // With an odd rotation, canvas x runs along PDF y, so the two factors trade places.
        bool swapped = rotation % 2 == 1;
        double sx = swapped ? fy : fx;
        double sy = swapped ? fx : fy;
        // Both the old and the new box centres are mapped into PDF space.
        PdfElementManager.MapCanvasPointToPdfPoint(rotation, orig.Left + orig.Width / 2, orig.Top + orig.Height / 2,
            pdfW, pdfH, scaleX, scaleY, ox, oy, out double oldCx, out double oldCy);
        PdfElementManager.MapCanvasPointToPdfPoint(rotation, left + newW / 2, top + newH / 2,
            pdfW, pdfH, scaleX, scaleY, ox, oy, out double newCx, out double newCy);
        // t is chosen so the old centre lands on the new centre under p' = s·p + t. Example: sx 2,
        // old centre x 50, new centre x 120 give tx = 20, and 2·50 + 20 = 120.
        double tx = newCx - sx * oldCx;
        double ty = newCy - sy * oldCy;
        BoundsRect = new Rect(left, top, newW, newH);
        // Only path objects inside an active resize drag record a width. It is the current width
        // divided by √(sx·sy), so the later write keeps the stroke's visual thickness.
        if (PdfHandle != IntPtr.Zero && ElemType == PdfElemType.Path && !_resizeOrigBounds.IsEmpty
            && PdfNativeApi.FPDFPageObj_GetStrokeWidth(PdfHandle, out float sw))
        {
            _pendingStrokeRestore = sw / (float)Math.Sqrt(Math.Max(1e-9, sx * sy));
        }
        return (sx, sy, tx, ty);
    }

    /// <summary>
    /// √|det| of the matrix's linear part. Example: a scale of 2 by 3 gives √6 ≈ 2.45, and a pure
    /// rotation gives 1. Non-path objects, a failed read or a degenerate matrix give 1.
    /// </summary>
    public float StrokeMatrixScale()
    {
        if (PdfHandle == IntPtr.Zero || ElemType != PdfElemType.Path) return 1f;
        if (!PdfNativeApi.FPDFPageObj_GetMatrix(PdfHandle, out PdfNativeApi.PdfMatrix m)) return 1f;
        double s = Math.Sqrt(Math.Abs((double)m.a * m.d - (double)m.b * m.c));
        if (!(s > 1e-6) || double.IsNaN(s) || double.IsInfinity(s)) return 1f;
        return (float)s;
    }

    /// <summary>
    /// The out argument overwrites the initial 1 on any native call, so 1 is used only when there
    /// is no handle. Negative widths count as 0.
    /// </summary>
    public float GetEffectiveStrokeWidthPt()
    {
        float w = 1f;
        if (PdfHandle != IntPtr.Zero)
            PdfNativeApi.FPDFPageObj_GetStrokeWidth(PdfHandle, out w);
        return Math.Max(0f, w) * StrokeMatrixScale();
    }

    /// <summary>对对象施加缩放 + 平移矩阵；路径对象保持视觉线宽不变。</summary>
    internal static void TransformPreservingStroke(PdfElementVisual v, double sx, double sy, double tx, double ty)
    {
        if (v == null || v.PdfHandle == IntPtr.Zero) return;
        // The width is read before the transform; NaN means a non-path object or a failed read,
        // and its width is left alone.
        float pre = float.NaN;
        if (v.ElemType == PdfElemType.Path && !PdfNativeApi.FPDFPageObj_GetStrokeWidth(v.PdfHandle, out pre))
            pre = float.NaN;
        // Applies scale and translation only, with no shear or rotation terms.
        PdfNativeApi.FPDFPageObj_Transform(v.PdfHandle, sx, 0, 0, sy, tx, ty);
        if (!float.IsNaN(pre))
        {
            // Dividing by √|sx·sy| keeps width times matrix scale constant. Example: width 1 on an
            // identity matrix scaled by 2 becomes 0.5, and 0.5 × 2 = 1.
            PdfNativeApi.FPDFPageObj_SetStrokeWidth(v.PdfHandle,
                pre / (float)Math.Sqrt(Math.Max(1e-9, Math.Abs(sx * sy))));
        }
    }

    /// <summary>
    /// One-shot write of the width recorded during the resize. It also marks the object dirty, then
    /// clears the pending value so a second call does nothing.
    /// </summary>
    public void RestoreStrokeWidth()
    {
        if (float.IsNaN(_pendingStrokeRestore) || PdfHandle == IntPtr.Zero) return;
        PdfNativeApi.FPDFPageObj_SetStrokeWidth(PdfHandle, _pendingStrokeRestore);
        PdfNativeApi.FPDFPageObj_MarkDirty(PdfHandle);
        _pendingStrokeRestore = float.NaN;
    }

    #endregion

    #region 移动与颜色写回

    /// <summary>
    /// Only accumulates the offset and redraws; the PDF is untouched until ApplyMoveToPdf.
    /// </summary>
    public override void Move(Vector delta, HashSet<BaseVisual>? moved = null)
    {
        _dragOffset += delta;
        Render();
    }

    /// <summary>
    /// Converts the canvas offset to a PDF delta and adds it to the matrix translation. If the
    /// matrix cannot be read, a translation-only transform is applied instead.
    /// </summary>
    public void ApplyMoveToPdf(double scaleX, double scaleY, int rotation = 0)
    {
        if (PdfHandle == IntPtr.Zero || (_dragOffset.X == 0 && _dragOffset.Y == 0)) return;
        PdfElementManager.MapCanvasDeltaToPdfDelta(rotation, _dragOffset.X, _dragOffset.Y, scaleX, scaleY,
            out double dx, out double dy);
        if (PdfNativeApi.FPDFPageObj_GetMatrix(PdfHandle, out PdfNativeApi.PdfMatrix m))
        {
            m.e += (float)dx;
            m.f += (float)dy;
            PdfNativeApi.FPDFPageObj_SetMatrix(PdfHandle, ref m);
        }
        else
        {
            PdfNativeApi.FPDFPageObj_Transform(PdfHandle, 1, 0, 0, 1, dx, dy);
        }
        PdfNativeApi.FPDFPageObj_MarkDirty(PdfHandle);
        // The offset is folded into BoundsRect before it is zeroed, so GetBounds stays where the
        // user dropped it. Example: offset (10, −5) moves BoundsRect by (10, −5), and the drawn
        // box stays put.
        BoundsRect = new Rect(BoundsRect.X + _dragOffset.X, BoundsRect.Y + _dragOffset.Y, BoundsRect.Width, BoundsRect.Height);
        _dragOffset = new Vector(0, 0);
    }

    /// <summary>
    /// Both colours first get their alpha scaled by ElemOpacity. For any ElemType other than path
    /// or text, no colour is written, yet the object is marked dirty and the staged colours are
    /// committed.
    /// </summary>
    public void ApplyColorToPdf()
    {
        if (PdfHandle == IntPtr.Zero || !ColorChanged) return;
        Color stroke = ApplyOpacity(NewStrokeColor);
        Color fill = ApplyOpacity(NewFillColor);
        bool applied = false;
        if (ElemType == PdfElemType.Path)
        {
            bool hasMode = PdfNativeApi.FPDFPath_GetDrawMode(PdfHandle, out int fillMode, out int strokeMode);
            int origFillMode = fillMode, origStrokeMode = strokeMode;
            // The stroke colour is written only when the object has a stroke and the colour is not
            // fully transparent; otherwise it is set to fully transparent. A drawing mode that was
            // off is switched on when a visible colour is given to it.
            if (HasStroke && stroke.A > 0)
            {
                applied |= PdfNativeApi.FPDFPageObj_SetStrokeColor(PdfHandle, stroke.R, stroke.G, stroke.B, stroke.A);
                if (hasMode && strokeMode == 0) strokeMode = 1;
            }
            else
            {
                applied |= PdfNativeApi.FPDFPageObj_SetStrokeColor(PdfHandle, 0u, 0u, 0u, 0u);
            }
            if (fill.A > 0)
            {
                applied |= PdfNativeApi.FPDFPageObj_SetFillColor(PdfHandle, fill.R, fill.G, fill.B, fill.A);
                if (hasMode && fillMode == 0) fillMode = 2;
            }
            else
            {
                applied |= PdfNativeApi.FPDFPageObj_SetFillColor(PdfHandle, 0u, 0u, 0u, 0u);
            }
            // The draw mode is rewritten only when the read succeeded and a mode actually changed.
            if (hasMode && (fillMode != origFillMode || strokeMode != origStrokeMode))
                PdfNativeApi.FPDFPath_SetDrawMode(PdfHandle, fillMode, strokeMode);
        }
        else if (ElemType == PdfElemType.Text)
        {
            // Text takes one colour, the staged stroke colour. If the text setter fails, that
            // colour goes to both fill and stroke.
            bool ok = PdfNativeApi.FPDFTextObj_SetColor(PdfHandle, stroke.R, stroke.G, stroke.B, stroke.A);
            applied |= ok;
            if (!ok)
            {
                applied |= PdfNativeApi.FPDFPageObj_SetFillColor(PdfHandle, stroke.R, stroke.G, stroke.B, stroke.A);
                applied |= PdfNativeApi.FPDFPageObj_SetStrokeColor(PdfHandle, stroke.R, stroke.G, stroke.B, stroke.A);
            }
        }
        // When no native setter succeeded for a path or text, ColorChanged stays true, so the edit
        // is still pending and can be applied again.
        if (!applied && (ElemType == PdfElemType.Path || ElemType == PdfElemType.Text)) return;
        PdfNativeApi.FPDFPageObj_MarkDirty(PdfHandle);
        // Committing makes the new colours the baseline for GetSnapshot and clears the pending
        // state that IsModified reports.
        OrigStrokeColor = NewStrokeColor;
        OrigFillColor = NewFillColor;
        ColorChanged = false;
    }

    #endregion

    /// <summary>墨迹子路径：归一化到对象边界的点列与包围盒。</summary>
    public sealed class InkSubpath
    {
        /// <summary>
        /// Pts are fractions of the bounds (0–1). Closed adds the last-to-first segment to the edge
        /// test only, since the fill tests always close the polygon. NormBox is the points'
        /// normalized box, used for quick rejection.
        /// </summary>
        public Point[] Pts;
        public bool Closed;
        public Rect NormBox;
    }
}
