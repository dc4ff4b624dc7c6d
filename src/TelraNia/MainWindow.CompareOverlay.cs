/*
 * Builds the comparison overlay that draws differences between document A and document B over the
 * page canvas. A static helper turns a pixel diff of one image pair into DiffItem entries. The
 * drawing side works from shared state: _cmpItems holds every difference, _cmpVisible and _cmpCur
 * hold the filtered order and the current position, and the _cmpShow flags say which layers
 * appear. RebuildCompareOrder should run before ShowCompareHighlightsOnCurrentPage, which clears
 * the layers and then stacks, in order, the optional white cover, B's base bitmap, the coloured
 * bodies and the focus cloud. Rendered bodies are cached per page and reset when the page changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Licensing;
using PdfTools;
using Rendering;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns null whenever either path, resolved object, pixel render or diff is missing, so
        /// callers must treat null as "no pixel verdict". Otherwise the list holds one of four
        /// outcomes: a single capped entry, one entry per changed region, one whole-image entry, or
        /// a single Identical or Differ verdict that depends on placement. capped is reported
        /// through the out flag.
        /// </summary>
        private static List<DiffItem> PixelDiffImagePair(int page, int[] pathA, int[] pathB, Rect boxA, Rect boxB, string label, IntPtr docA, IntPtr pageA, int rotA, IntPtr docB, IntPtr pageB, int rotB, bool fullPageScan, double posTolPt, int regionCap, out bool capped)
        {
            capped = false;
            if (pathA == null || pathB == null) return null;
            IntPtr objA = ResolvePageObj(pageA, pathA, out PdfNativeApi.PdfMatrix matrixA);
            if (objA == IntPtr.Zero) return null;
            IntPtr objB = ResolvePageObj(pageB, pathB, out PdfNativeApi.PdfMatrix matrixB);
            if (objB == IntPtr.Zero) return null;
            if (!PdfNativeApi.TryGetRenderedPixels(docA, pageA, objA, out int wA, out int hA, out byte[] pixA, out _)) return null;
            if (!PdfNativeApi.TryGetRenderedPixels(docB, pageB, objB, out int wB, out int hB, out byte[] pixB, out _)) return null;
            ImageDiffAnalyzer.DiffResult diff = ImageDiffAnalyzer.Compare(pixA, wA, hA, pixB, wB, hB);
            if (diff == null) return null;
            var result = new List<DiffItem>();
            if (diff.Regions.Count > 0)
            {
                int total = diff.Regions.Count;
                // Any region count above regionCap collapses into a single entry covering both
                // full boxes. With a cap of 0, even one region is capped.
                if (total > regionCap)
                {
                    capped = true;
                    result.Add(new DiffItem { Page = page, Kind = DiffKind.Differ, Content = ContentKind.Image, BoxA = boxA, BoxB = boxB, PathA = pathA, PathB = pathB, Label = label, Reason = Localizer.T("图片多处不同（清单已截断）") });
                    return result;
                }
                // Each region is mapped into page space separately for A and B, using each side's
                // page rotation. With 3 regions the reasons carry 1/3, 2/3 and 3/3. A single
                // region uses the plain reason with no numbering.
                for (int k = 0; k < total; k++)
                {
                    result.Add(new DiffItem
                    {
                        Page = page,
                        Kind = DiffKind.Differ,
                        Content = ContentKind.Image,
                        BoxA = ImageDiffAnalyzer.RotateBounds(boxA, rotA, diff.Regions[k]),
                        BoxB = ImageDiffAnalyzer.RotateBounds(boxB, rotB, diff.Regions[k]),
                        PathA = pathA,
                        PathB = pathB,
                        Label = label,
                        Reason = total == 1 ? Localizer.T("图片像素不同") : Localizer.Tf("图片像素不同（第 {0}/{1} 块）", new object[] { k + 1, total })
                    });
                }
                return result;
            }
            // Reached only when the diff reported no discrete regions. Whole marks a change across
            // the full image. TooMany selects a reason that includes the blob count.
            if (diff.Whole)
            {
                string reason = diff.TooMany ? Localizer.Tf("图片多处不同（{0} 块）", new object[] { diff.Blobs }) : Localizer.T("图片整幅不同");
                result.Add(new DiffItem { Page = page, Kind = DiffKind.Differ, Content = ContentKind.Image, BoxA = boxA, BoxB = boxB, PathA = pathA, PathB = pathB, Label = label, Reason = reason });
                return result;
            }
            // The pixels match here. A full-page scan counts as identical even when the boxes
            // moved, but it gets its own reason so that case can still be told apart.
            if (fullPageScan || BoxSame(boxA, boxB, posTolPt))
            {
                string reason = fullPageScan && !BoxSame(boxA, boxB, posTolPt) ? Localizer.T("整页扫描像素一致") : Localizer.T("两份一致");
                result.Add(new DiffItem { Page = page, Kind = DiffKind.Identical, Content = ContentKind.Image, BoxA = boxA, BoxB = boxB, PathA = pathA, PathB = pathB, Label = label, Reason = reason });
                return result;
            }
            // The pixels match but the boxes differ beyond posTolPt, so the item is a placement
            // difference.
            result.Add(new DiffItem { Page = page, Kind = DiffKind.Differ, Content = ContentKind.Image, BoxA = boxA, BoxB = boxB, PathA = pathA, PathB = pathB, Label = label, Reason = ReasonPlaced(boxA, boxB, posTolPt) });
            return result;
        }

        /// <summary>
        /// Gives the offset of B's top-left corner inside A's page so that B lines up on the chosen
        /// anchor. Example with Center, A 600×800 and B 400×600: dx = 100 and dy = 100. When B is
        /// larger the offsets go negative. Unknown anchors fall back to top-left.
        /// </summary>
        private static void AnchorOffset(AnchorPosition anchor, double wa, double ha, double wb, double hb, out double dx, out double dy)
        {
            double midX = (wa - wb) / 2.0;
            double midY = (ha - hb) / 2.0;
            switch (anchor)
            {
                case AnchorPosition.TopLeft: dx = 0; dy = 0; return;
                case AnchorPosition.TopCenter: dx = midX; dy = 0; return;
                case AnchorPosition.TopRight: dx = wa - wb; dy = 0; return;
                case AnchorPosition.MiddleLeft: dx = 0; dy = midY; return;
                case AnchorPosition.Center: dx = midX; dy = midY; return;
                case AnchorPosition.MiddleRight: dx = wa - wb; dy = midY; return;
                case AnchorPosition.BottomLeft: dx = 0; dy = ha - hb; return;
                case AnchorPosition.BottomCenter: dx = midX; dy = ha - hb; return;
                case AnchorPosition.BottomRight: dx = wa - wb; dy = ha - hb; return;
                default: dx = 0; dy = 0; return;
            }
        }

        /// <summary>
        /// For DXF or image documents the scale stays 1 and only needs a visible canvas with a
        /// positive size. For PDFs it is canvas pixels per PDF point, for example a 612 pt page on
        /// a 1224 px canvas gives sx = 2. Returns false, leaving the scale at 1, when nothing is
        /// loaded, the canvas is hidden or a size is zero.
        /// </summary>
        private bool TryGetCompareScale(out double sx, out double sy)
        {
            sx = sy = 1.0;
            if (_cmpIsDxf || IsDxfDocument || HasImageDocument)
            {
                if (CanvasBorder == null || CanvasBorder.Visibility != Visibility.Visible) return false;
                if (!TryGetValidCanvasSize(out double cw, out double ch)) return false;
                return cw > 0 && ch > 0;
            }
            if (_pdfManager == null || !_pdfManager.IsLoaded || _currentPage < 0) return false;
            if (CanvasBorder == null || CanvasBorder.Visibility != Visibility.Visible) return false;
            var size = _pdfManager.GetPageSizePt(_currentPage);
            double pw = size.Item1, ph = size.Item2;
            if (pw <= 0 || ph <= 0) return false;
            if (!TryGetValidCanvasSize(out double w, out double h)) return false;
            if (w <= 0 || h <= 0) return false;
            sx = w / pw;
            sy = h / ph;
            return true;
        }

        private void EnsureCompareBrushes()
        {
            // Brushes are built once from the options current at that moment. This method never
            // rebuilds them if _cmpOpt changes later.
            if (_fill != null) return;
            CompareOptions opt = _cmpOpt ?? CompareOptions.Default;
            _fill = new SolidColorBrush[2];
            _fill[0] = FreezeBrush(opt.ColorOnlyInA);
            _fill[1] = FreezeBrush(opt.ColorOnlyInB);
        }

        /// <summary>
        /// A frozen brush is read-only, so one instance can be shared by many overlay elements.
        /// </summary>
        private static SolidColorBrush FreezeBrush(Color c)
        {
            SolidColorBrush brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        /// <summary>差异体的着色：A 面用「A 独有」色，B 面用「B 独有」色。</summary>
        private Brush BodyBrush(bool sideA)
        {
            EnsureCompareBrushes();
            return _fill[sideA ? 0 : 1];
        }

        /// <summary>
        /// Differ items have a face on both sides, so they pass both this test and FaceBOf.
        /// </summary>
        private static bool FaceAOf(DiffItem it) => it.Kind == DiffKind.OnlyInA || it.Kind == DiffKind.Differ;

        private static bool FaceBOf(DiffItem it) => it.Kind == DiffKind.OnlyInB || it.Kind == DiffKind.Differ;

        /// <summary>
        /// _cmpVisible stores indexes into _cmpItems for items whose A face or B face is switched
        /// on (_cmpShow[3] and _cmpShow[2]). _cmpCur is then re-derived as the position of
        /// _cmpCurItem in that list. It becomes -1 if that item is filtered out. Example: visible
        /// list [2, 5, 9] with _cmpCurItem 5 gives _cmpCur = 1.
        /// </summary>
        private void RebuildCompareOrder()
        {
            _cmpVisible.Clear();
            bool fa = _cmpShow[3], fb = _cmpShow[2];
            for (int i = 0; i < _cmpItems.Count; i++)
                if ((fa && FaceAOf(_cmpItems[i])) || (fb && FaceBOf(_cmpItems[i])))
                    _cmpVisible.Add(i);
            _cmpCur = _cmpCurItem >= 0 ? _cmpVisible.IndexOf(_cmpCurItem) : -1;
        }
        /// <summary>
        /// The order of steps sets the z-order: the cover hides A's page when _cmpShow[0] is off,
        /// then B's base bitmap, then bodies, then the focus ring, and the split line is raised
        /// last. Cross and DXF comparisons use their own drawing and return before any of that.
        /// </summary>
        private void ShowCompareHighlightsOnCurrentPage()
        {
            ClearCompareHighlights();
            if (CompareHostLayer == null) return;
            if (!TryGetCompareScale(out double sx, out double sy)) return;
            if (_cmpHi == null) _cmpHi = new List<UIElement>();
            if (_cmpCross)
            {
                ShowCrossCompareHighlights();
                return;
            }
            if (_cmpIsDxf) { ShowDxfCompareHighlights(); return; }
            InvalidateBodyCacheIfPageChanged();
            if (!_cmpShow[0]) AddPageCover();
            if (_cmpShow[1]) AddBaseLayerB(sx, sy);
            if (_cmpShow[3] || _cmpShow[2])
            {
                EnsureCompareBrushes();
                DrawCompareBodies(sx, sy);
            }
            DrawCompareFocusRing(sx, sy);
            RaiseCompareSplitLineTop();
        }
        private void DrawCompareFocusRing(double sx, double sy)
        {
            // The ring follows the current visible item and is drawn only when that item is on the
            // displayed page. Boxes under half a unit in both directions are skipped.
            if (_cmpCur < 0 || _cmpCur >= _cmpVisible.Count) return;
            DiffItem j = _cmpItems[_cmpVisible[_cmpCur]];
            if (j == null || j.Page != _currentPage) return;
            System.Windows.Rect box = CloudLayout.GetItemBox(j);
            if (box.IsEmpty || (box.Width < 0.5 && box.Height < 0.5)) return;
            System.Windows.Rect scaled = new System.Windows.Rect(box.X * sx, box.Y * sy, box.Width * sx, box.Height * sy);
            Canvas host = CompareHostLayer;
            if (host == null) return;
            double w = host.ActualWidth, h = host.ActualHeight;
            if (w <= 0 || h <= 0) return;
            double bump = BaseVisual.CloudBump(FocusCloudStrokeDip);
            // 图形与画布边之间留 OcrPageImageMinCoverage × 云线幅度 的空白（云弧向外鼓最多 bump，留这么多才不出框；不依赖缩放/平移设置）。
            double freeSpace = bump * OcrPageImageMinCoverage;
            // The item box is inflated and clipped into this inset area so the cloud's outward
            // bumps stay inside the canvas.
            Rect host_d = new Rect(freeSpace, freeSpace, Math.Max(0, w - freeSpace * 2), Math.Max(0, h - freeSpace * 2));
            if (host_d.Width < 1 || host_d.Height < 1) return;
            Rect area = CloudLayout.InflateAndClip(scaled, host_d, 4, 24, out _);
            if (area.IsEmpty || area.Width < 1 || area.Height < 1) return;
            var arcs = BaseVisual.CloudArcs(new List<Point> { new Point(area.Left, area.Top), new Point(area.Right, area.Top), new Point(area.Right, area.Bottom), new Point(area.Left, area.Bottom) }, true, bump);
            if (arcs == null || arcs.Count == 0) return;
            System.Windows.Media.Geometry g = BaseVisual.CloudRingGeometry(arcs);
            // The wide translucent white halo is added before the coloured stroke, so it sits
            // underneath and keeps the ring readable on dark content.
            System.Windows.Shapes.Path halo = new System.Windows.Shapes.Path { Data = g, Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 4.8, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round, Opacity = 0.75, IsHitTestVisible = false };
            System.Windows.Shapes.Path main = new System.Windows.Shapes.Path { Data = g, Stroke = FreezeBrush(FocusCloudColor), StrokeThickness = FocusCloudStrokeDip, StrokeLineJoin = System.Windows.Media.PenLineJoin.Round, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round, IsHitTestVisible = false };
            AddCompareElement(halo);
            AddCompareElement(main);
        }
        /// <summary>
        /// Cached bodies and the per-side text budgets belong to one page, so they are dropped as
        /// soon as another page is shown.
        /// </summary>
        private void InvalidateBodyCacheIfPageChanged()
        {
            if (_cmpBodyPage == _currentPage) return;
            _cmpGeomCache.Clear();
            _cmpTextCache.Clear();
            _cmpTextBodies[0] = _cmpTextBodies[1] = 0; _cmpTextPixels[0] = _cmpTextPixels[1] = 0;
            _cmpBodyPage = _currentPage;
        }
        private void ClearCompareBodyCache()
        {
            _cmpGeomCache.Clear();
            _cmpTextCache.Clear();
            _cmpTextBodies[0] = _cmpTextBodies[1] = 0; _cmpTextPixels[0] = _cmpTextPixels[1] = 0;
            // A page index of -1 matches no page, so the next draw also resets through
            // InvalidateBodyCacheIfPageChanged.
            _cmpBodyPage = -1;
        }
        // 当前对比要叠加图形（背景、层叠、B 面）应当挂到哪个浮动层上：DXF 走
        // DxfCompareLayer；PDF / 图片走 CompareHighlightLayer。
        private Canvas CompareHostLayer => _cmpIsDxf ? DxfCompareLayer : CompareHighlightLayer;

        /// <summary>
        /// Every overlay element is recorded in _cmpHi as well as added to the host canvas. Null
        /// elements, such as a failed box face, are ignored.
        /// </summary>
        private void AddCompareElement(UIElement el)
        {
            Canvas host = CompareHostLayer;
            if (el == null || host == null) return;
            host.Children.Add(el);
            if (_cmpHi == null) _cmpHi = new List<UIElement>();
            _cmpHi.Add(el);
        }
        /// <summary>
        /// Both layers are cleared whatever the mode. The B base element reference is dropped and
        /// its refresh timer stopped, so a pending refresh finds nothing to replace.
        /// </summary>
        private void ClearCompareHighlights()
        {
            if (CompareHighlightLayer != null) CompareHighlightLayer.Children.Clear();
            if (DxfCompareLayer != null) DxfCompareLayer.Children.Clear();
            if (_cmpHi != null) _cmpHi.Clear();
            _cmpBaseBEl = null;
            _cmpBaseBTick?.Stop();
            InvalidateOverlayCache();
        }
        private void AddPageCover()
        {
            Canvas host = CompareHostLayer;
            if (host == null) return;
            double w = host.ActualWidth, h = host.ActualHeight;
            if (w <= 0 || h <= 0) return;
            System.Windows.Shapes.Rectangle cover = new System.Windows.Shapes.Rectangle { Width = w, Height = h, Fill = System.Windows.Media.Brushes.White, IsHitTestVisible = false };
            Canvas.SetLeft(cover, 0); Canvas.SetTop(cover, 0);
            AddCompareElement(cover);
        }
        /// <summary>
        /// Renders B's matching page as a bitmap placed at A's scale, offset by the anchor and the
        /// user offset. The bitmap is cached by A's page index and render width.
        /// </summary>
        private void AddBaseLayerB(double sx, double sy)
        {
            if (_cmpDocB == null || !_cmpDocB.IsLoaded) return;
            int p = _currentPage;
            int pb = MapB(p);
            if (p < 0 || pb < 0 || pb >= _cmpCountB) return;
            double pwA, phA;
            if (_pdfManager != null && _pdfManager.IsLoaded && p < _cmpCountA) { var sizeA = _pdfManager.GetPageSizePt(p); pwA = sizeA.Item1; phA = sizeA.Item2; }
            else { pwA = 0; phA = 0; }
            var size = _cmpDocB.GetPageSizePt(pb);
            double pw = size.Item1, ph = size.Item2;
            if (pw <= 0 || ph <= 0) return;
            // 基底层也按当前缩放放大（预览文字才清晰）；分辨率按像素总量上限控内存。
            double zoom = CanvasScale != null ? Math.Max(0.05, CanvasScale.ScaleX) : 1.0;
            double dpiX = 1.0;
            try { dpiX = Math.Max(0.1, VisualTreeHelper.GetDpi(this).DpiScaleX); } catch { }
            // The target DPI follows canvas scale, zoom and monitor DPI, and it is capped so the
            // bitmap stays near 4 million pixels. Example: a 612×792 pt page gives a cap of about
            // 206.8 DPI, so a target of 216 is lowered to that, rendering about 1758 px wide. The
            // floor is 36 DPI.
            double zDpi = 72.0 * sx * zoom * dpiX;
            double maxDpiBySide = 72.0 * Math.Sqrt(4e6 / (pw * ph));
            double dpi = Math.Max(36.0, Math.Min(zDpi, maxDpiBySide));
            int renderW = Math.Max(1, (int)Math.Round(pw / 72.0 * dpi));
            // The cached bitmap is reused unless the page changed or the wanted width moved by
            // more than 25%. Example: cached 1758 px, wanted 1300 px, the difference of 458
            // exceeds 325, so it re-renders.
            if (_cmpBaseB == null || _cmpBaseBPage != p || Math.Abs(renderW - _cmpBaseBW) > Math.Max(1, renderW * 0.25))
            {
                _cmpBaseB = null; _cmpBaseBPage = -1; _cmpBaseBW = -1;
                try { _cmpBaseB = PdfNativeApi.RenderPageToBitmap(_cmpDocB.DocHandle, pb, (float)dpi, true, IntPtr.Zero); }
                catch { _cmpBaseB = null; }
                if (_cmpBaseB == null) return;
                _cmpBaseBPage = p; _cmpBaseBW = renderW;
            }
            double ox = 0, oy = 0;
            CompareOptions opt = _cmpOpt ?? CompareOptions.Default;
            // Without a valid A page size, B is drawn at the top-left with no user offset.
            if (pwA > 0 && phA > 0) { AnchorOffset(opt.Anchor, pwA, phA, pw, ph, out ox, out oy); ox += opt.OffsetX; oy += opt.OffsetY; }
            // A 底图显示时 B 底图半透明叠加。
            double opacity = _cmpShow[0] ? 0.5 : 1.0;
            System.Windows.Controls.Image img = new System.Windows.Controls.Image { Source = _cmpBaseB, Width = Math.Max(1, pw * sx), Height = Math.Max(1, ph * sy), Opacity = opacity, Stretch = System.Windows.Media.Stretch.Fill, IsHitTestVisible = false };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
            Canvas.SetLeft(img, ox * sx); Canvas.SetTop(img, oy * sy);
            _cmpBaseBEl = img; // 对比的重要图层：base B 层
            AddCompareElement(img);
            ApplyCompareView();
        }
        /// <summary>
        /// Debounces zoom-driven re-renders. Each call restarts a 150 ms timer, so only the last
        /// call in a burst triggers RefreshBaseLayerBLayer. Cross and DXF modes never use the B
        /// base layer.
        /// </summary>
        private void RequestBaseLayerBRefresh()
        {
            if (_cmpCross || _cmpIsDxf) return;
            if (_cmpBaseBEl == null) return;
            if (_cmpBaseBTick == null) { _cmpBaseBTick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) }; _cmpBaseBTick.Tick += (s, e) => { _cmpBaseBTick.Stop(); RefreshBaseLayerBLayer(); }; }
            _cmpBaseBTick.Stop(); _cmpBaseBTick.Start();
        }
        /// <summary>
        /// Swaps the old B bitmap element for one rendered at the current zoom. The old element is
        /// removed only from CompareHighlightLayer, which matches the non-DXF guard in
        /// RequestBaseLayerBRefresh.
        /// </summary>
        private void RefreshBaseLayerBLayer()
        {
            UIElement old = _cmpBaseBEl;
            if (old == null) return; // 层已关（或被清）则无需刷新
            if (!_cmpShow[1]) return; // B 底图层已关，无需替换
            if (!TryGetCompareScale(out double sx, out double sy)) return;
            _cmpBaseBEl = null;
            if (CompareHighlightLayer != null) CompareHighlightLayer.Children.Remove(old);
            if (_cmpHi != null) _cmpHi.Remove(old);
            AddBaseLayerB(sx, sy); // 以当前 zoom 重渲染 + 挂到最上层（_cmpBaseBEl 在其内赋值）
            RaiseCompareSplitLineTop(); // 确保分割线在最上层
        }
        /// <summary>
        /// Collects one CompareFace per visible item side on this page. An A face needs PathA or a
        /// whole-page body. For a B face, Differ items use PathB and BoxB, while OnlyInB items take
        /// their path and box from the A fields. The current item gets the stronger opacity.
        /// </summary>
        private void DrawCompareBodies(double sx, double sy)
        {
            CompareOptions opt = _cmpOpt ?? CompareOptions.Default;
            bool wantA = _cmpShow[3], wantB = _cmpShow[2];
            var faces = new List<CompareFace>();
            for (int k = 0; k < _cmpVisible.Count; k++)
            {
                int ix = _cmpVisible[k];
                DiffItem m = _cmpItems[ix];
                if (m.Page != _currentPage) continue;
                bool cur = k == _cmpCur;
                bool hasBody = m.CoversWholePage();
                if (wantA && FaceAOf(m) && (m.PathA != null || hasBody)) faces.Add(new CompareFace { ItemIdx = ix, SideA = true, Path = m.PathA, Box = m.BoxA, Content = m.Content, Current = cur });
                if (wantB && FaceBOf(m))
                {
                    bool differ = m.Kind == DiffKind.Differ;
                    int[] p = differ ? m.PathB : m.PathA;
                    if (p == null && !hasBody) continue;
                    faces.Add(new CompareFace { ItemIdx = ix, SideA = false, Path = p, Box = differ ? m.BoxB : m.BoxA, Content = m.Content, Current = cur });
                }
            }
            if (faces.Count == 0) return;
            EnsureCompareBodies(faces, opt);
            foreach (CompareFace f in faces)
            {
                UIElement ui = f.Visual;
                if (ui == null) continue;
                ui.Opacity = f.Current ? CmpBodyOpacityCurrent : CmpBodyOpacity;
                AddCompareElement(ui);
            }
        }
        /// <summary>
        /// Loads a native page only for the sides that some face needs, and closes both pages in
        /// finally. B faces are shifted by the anchor offset computed against A's page size. That
        /// size falls back to the manager's value when A's native page was not loaded.
        /// </summary>
        private void EnsureCompareBodies(List<CompareFace> faces, CompareOptions opt)
        {
            bool needA = false, needB = false;
            foreach (CompareFace f in faces) { if (f.SideA) needA = true; else needB = true; }
            IntPtr pdocA = (_pdfManager != null && _pdfManager.IsLoaded) ? _pdfManager.DocHandle : IntPtr.Zero;
            IntPtr pdocB = (_cmpDocB != null && _cmpDocB.IsLoaded) ? _cmpDocB.DocHandle : IntPtr.Zero;
            IntPtr pgA = IntPtr.Zero, pgB = IntPtr.Zero;
            double pwA = 0, phA = 0, pwB = 0, phB = 0;
            int rotA = 0, rotB = 0;
            try
            {
                if (pdocA != IntPtr.Zero && needA) { pgA = PdfNativeApi.FPDF_LoadPage(pdocA, _currentPage); if (pgA != IntPtr.Zero) { pwA = PdfNativeApi.FPDF_GetPageWidth(pgA); phA = PdfNativeApi.FPDF_GetPageHeight(pgA); rotA = PdfNativeApi.FPDFPage_GetRotation(pgA); } }
                if (pdocB != IntPtr.Zero && needB)
                {
                    int pb = MapB(_currentPage);
                    if (pb >= 0 && pb < _cmpCountB) { pgB = PdfNativeApi.FPDF_LoadPage(pdocB, pb); if (pgB != IntPtr.Zero) { pwB = PdfNativeApi.FPDF_GetPageWidth(pgB); phB = PdfNativeApi.FPDF_GetPageHeight(pgB); rotB = PdfNativeApi.FPDFPage_GetRotation(pgB); } }
                }
                double pws = pwA, phs = phA;
                if (pws <= 0 || phs <= 0) { var ps = (_pdfManager != null && _pdfManager.IsLoaded) ? _pdfManager.GetPageSizePt(_currentPage) : (0.0, 0.0); pws = ps.Item1; phs = ps.Item2; }
                int tpEmitted = 0; // 非当前路径体计数
                foreach (CompareFace f in faces)
                {
                    IntPtr pg = f.SideA ? pgA : pgB;
                    IntPtr doc = f.SideA ? pdocA : pdocB;
                    double pw = f.SideA ? pwA : pwB, ph = f.SideA ? phA : phB;
                    int rot = f.SideA ? rotA : rotB;
                    double ox = 0, oy = 0;
                    if (!f.SideA && pg != IntPtr.Zero && pws > 0 && phs > 0) { AnchorOffset(opt.Anchor, pws, phs, pw, ph, out ox, out oy); ox += opt.OffsetX; oy += opt.OffsetY; }
                    // Without a usable page handle or size, the face falls back to its outline
                    // box.
                    if (pg == IntPtr.Zero || pw <= 0 || ph <= 0) { f.Visual = MakeBoxFace(f); continue; }
                    // 非当前路径体受数量上限控制，超限则 MakeBoxFace。
                    if (f.Content == ContentKind.Path && !f.Current)
                    {
                        // Once 4000 non-current path bodies exist, further ones become outline
                        // boxes. The current item is always rendered in full.
                        if (tpEmitted >= 4000) { f.Visual = MakeBoxFace(f); continue; }
                        tpEmitted++;
                    }
                    f.Visual = BuildFaceVisual(f, doc, pg, rot, pw, ph, ox, oy);
                }
            }
            catch (Exception) { foreach (CompareFace f in faces) { try { if (f.Visual == null) f.Visual = MakeBoxFace(f); } catch (Exception) { } } /* 兜底：未渲染的体出占位框，保留其余 */ }
            finally { if (pgA != IntPtr.Zero) PdfNativeApi.FPDF_ClosePage(pgA); if (pgB != IntPtr.Zero) PdfNativeApi.FPDF_ClosePage(pgB); }
        }
        /// <summary>
        /// Draws a plain outline of the face box in the side's colour, scaled from page units.
        /// Returns null when no scale is available, and DrawCompareBodies then skips the face.
        /// </summary>
        private System.Windows.UIElement MakeBoxFace(CompareFace f)
        {
            if (!TryGetCompareScale(out double sx, out double sy)) return null;
            System.Windows.Media.Brush brush = BodyBrush(f.SideA);
            System.Windows.Shapes.Rectangle r = new System.Windows.Shapes.Rectangle { Width = Math.Max(1, f.Box.Width * sx), Height = Math.Max(1, f.Box.Height * sy), Stroke = brush, StrokeThickness = BoxFaceStrokePx, IsHitTestVisible = false };
            Canvas.SetLeft(r, f.Box.X * sx); Canvas.SetTop(r, f.Box.Y * sy);
            return r;
        }
        /// <summary>
        /// Image and region faces are always outline boxes. Paths become vector geometry and text
        /// becomes a rendered bitmap, and each of those falls back to a box when its object or
        /// render is missing.
        /// </summary>
        private System.Windows.UIElement BuildFaceVisual(CompareFace f, IntPtr doc, IntPtr page, int rot, double pw, double ph, double ox, double oy)
        {
            if (f.Content == ContentKind.Image) return MakeBoxFace(f);
            // Region 显示占位框。
            if (f.Content == ContentKind.Region) return MakeBoxFace(f);
            IntPtr obj = ResolvePageObj(page, f.Path, out PdfNativeApi.PdfMatrix matrix);
            if (obj == IntPtr.Zero) return MakeBoxFace(f);
            if (f.Content == ContentKind.Path)
            {
                System.Windows.Media.Geometry g = GeometryBody(f, obj, matrix, rot, pw, ph, ox, oy);
                return g != null ? WrapGeometry(g, f) : MakeBoxFace(f);
            }
            // Text
            if (f.Content == ContentKind.Text)
            {
                System.Windows.Media.Imaging.BitmapSource bs = TextBody(f, doc, page, obj, rot);
                if (bs != null) return MaskedFace(f, bs);
            }
            return MakeBoxFace(f);
        }
        /// <summary>
        /// The geometry stays in page units and is scaled by a RenderTransform, so the stroke width
        /// scales with it. When FaceHasInk reports no ink for the fill and stroke flags, the face
        /// is stroked anyway so it stays visible.
        /// </summary>
        private System.Windows.UIElement WrapGeometry(System.Windows.Media.Geometry g, CompareFace f)
        {
            if (!TryGetCompareScale(out double sx, out double sy)) return null;
            System.Windows.Media.Brush brush = BodyBrush(f.SideA);
            bool wantFill = f.DoFill;
            bool wantStroke = f.DoStroke || !FaceHasInk(f.DoFill, f.DoStroke);
            System.Windows.Shapes.Path p = new System.Windows.Shapes.Path { Data = g, IsHitTestVisible = false, StrokeThickness = wantStroke ? Math.Max(0.1, f.StrokeW) : 0 };
            p.RenderTransform = new System.Windows.Media.ScaleTransform(sx, sy);
            if (wantFill) p.Fill = brush;
            if (wantStroke) p.Stroke = brush;
            Canvas.SetLeft(p, 0); Canvas.SetTop(p, 0);
            return p;
        }
        /// <summary>
        /// Budget per side: new text bitmaps are allowed only while fewer than 1000 exist and the
        /// summed pixel count is below CmpTextBodyMaxPixelsPerSide.
        /// </summary>
        private static bool TextBodyFits(int have, long px) => have < 1000 && px < CmpTextBodyMaxPixelsPerSide;
        private System.Windows.Media.Imaging.BitmapSource TextBody(CompareFace f, IntPtr doc, IntPtr page, IntPtr obj, int rot)
        {
            if (doc == IntPtr.Zero || page == IntPtr.Zero) return null;
            // The cache key packs item and side, so item 7 on side B is 15. Cache hits bypass the
            // budget check.
            int key = f.ItemIdx * 2 + (f.SideA ? 0 : 1);
            System.Windows.Media.Imaging.BitmapSource cached;
            if (_cmpTextCache.TryGetValue(key, out cached)) return cached;
            int side = f.SideA ? 0 : 1;
            if (!TextBodyFits(_cmpTextBodies[side], _cmpTextPixels[side])) return null;
            if (!PdfNativeApi.FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t)) return null;
            double bw = r - l, bh = t - b;
            if (bw <= 0.5 || bh <= 0.5) return null;
            double longSide = Math.Max(bw, bh);
            // The render scale aims the long side at CmpTextBodyMaxEdgePx, clamped between 1× and
            // 4×. Very small text is never enlarged past 4×, and large text is never shrunk below
            // 1×.
            double textScale = CmpTextBodyMaxEdgePx / longSide;
            if (textScale > 4) textScale = 4;
            if (textScale < 1) textScale = 1;
            // 仅渲染单个文本对象。
            System.Windows.Media.Imaging.BitmapSource bs = PdfNativeApi.RenderTextObjectToBitmapSource(doc, page, obj, (float)textScale);
            if (bs == null) return null;
            // The page rotation is applied in quarter turns, and the result is frozen so the
            // cached bitmap can be shared.
            if (rot != 0) { System.Windows.Media.Imaging.TransformedBitmap tb = new System.Windows.Media.Imaging.TransformedBitmap(bs, new System.Windows.Media.RotateTransform(rot * 90.0)); tb.Freeze(); bs = tb; }
            _cmpTextBodies[side]++;
            _cmpTextPixels[side] += (long)bs.PixelWidth * bs.PixelHeight;
            _cmpTextCache[key] = bs;
            return bs;
        }
    }
}
