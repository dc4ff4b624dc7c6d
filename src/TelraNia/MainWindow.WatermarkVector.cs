/*
 * Loads and saves watermark settings through AppSettings, and draws the watermark as vector
 * content into a PdfSharp XGraphics context, as text or as an image repeated at each tile center
 * the WatermarkVisual supplies. DrawWatermarkVec scales screen coordinates by sx and sy, clips to
 * the page, and hands image mode to DrawWatermarkImageVec, which can pass ownership of its image
 * and stream to the caller. The rest of the partial class asks for a target path for a cleaned
 * copy with explicit overwrite confirmation, localizes scan errors, classifies visuals and the
 * open document, and builds undo closures that restore a visual's position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        // ================= 水印 =================
        private WatermarkSpec LoadWatermarkSettings() => WatermarkSpec.Read(AppSettings.Load());
        // 通过 AppSettings.Mutate 读改写回水印设置
        private void SaveWatermarkSettings(WatermarkSpec spec)
        {
            if (spec == null) return;
            // Mutate applies the lambda, which writes the spec's fields into the loaded settings
            // object before they are stored; the out message is discarded here.
            AppSettings.Mutate(t => spec.WriteTo(t), out string _);
        }
        // 字面导出时没能画进矢量文件的的水印页数→下一条状态提示的补充文字
        private string WatermarkVecMissedNote()
        {
            // A zero or negative count gives an empty string, so a caller can append the result to
            // a status message without checking first.
            if (_wmVecMissedPages <= 0) return "";
            return Loc.Tf("注意：另有 {0} 页的水印没能画进这份 PDF（图片读不出来或版面尺寸读不到）。屏幕上看到的那一层在文件里是缺的。", _wmVecMissedPages);
        }

        // 把网格中心点列表（屏幕坐标系）画成矢量层；图片模式交给 DrawWatermarkImageVec。
        // pendingStreams：传入则把本张图的 XImage + MemoryStream 交给调用方释放；
        // 传 null 则本方法自己释放。
        internal static bool DrawWatermarkVec(PdfSharp.Drawing.XGraphics gfx, WatermarkVisual wm,
            double sx, double sy, System.Collections.Generic.List<System.IDisposable> pendingStreams)
        {
            var spec = wm.Spec;
            var centers = wm.TileCenters();
            // With no tile centers nothing is drawn, and the method returns before any graphics
            // state is saved.
            if (centers.Count == 0) return false;
            // The outer save lets the finally block undo the clip on every path, including the
            // early returns and the image-mode branch.
            var gs = gfx.Save();
            try
            {
                // The clip is the page size in output units. For example, a 600×800 page with sx =
                // sy = 0.5 clips to 300×400, so tiles that cross the edge are cut off.
                gfx.IntersectClip(new PdfSharp.Drawing.XRect(0, 0, wm.PageW * sx, wm.PageH * sy));
                // The image-mode result is returned as is, and the finally block still restores
                // the outer state.
                if (wm.IsImageMode)
                    return DrawWatermarkImageVec(gfx, wm, centers, sx, sy, pendingStreams);
                string txt = spec.Text ?? "";
                // Null text becomes empty, and empty text draws nothing and reports false.
                if (txt.Length == 0) return false;
                // Size is the clamped point size × UnitsPerPoint × the mean of sx and sy, with a
                // floor of 0.1. If the clamp leaves 36 pt, UnitsPerPoint is 1, sx = 0.5 and sy =
                // 1, the size is 36 × 0.75 = 27.
                double sizePx = Math.Max(0.1, WatermarkSpec.ClampFontPt(spec.FontPt) * wm.UnitsPerPoint * ((sx + sy) / 2));
                var font = PickXFont(txt, sizePx, bold: false,
                                     familyName: global::TelraNia.WatermarkVisual.FontFamily);
                var brush = new PdfSharp.Drawing.XSolidBrush(ToXColor(spec.EffectiveColor()));
                foreach (var c in centers)
                {
                    // Each tile gets its own save and restore, so translations and rotations do
                    // not add up from one tile to the next.
                    var state = gfx.Save();
                    gfx.TranslateTransform(c.X * sx, c.Y * sy);
                    gfx.RotateTransform(-spec.AngleDeg);      // WPF 顺时针 → PDFsharp 用 -角度
                    // With Center alignment the middle of the text sits on the translated origin,
                    // which is the tile center.
                    gfx.DrawString(txt, font, brush, new PdfSharp.Drawing.XPoint(0, 0),
                                   PdfSharp.Drawing.XStringFormats.Center);
                    gfx.Restore(state);
                }
                return true;
            }
            finally { gfx.Restore(gs); }
        }

        // 图片水印画进矢量层：把水印位图编成 PNG，套在每个中心点上。
        internal static bool DrawWatermarkImageVec(PdfSharp.Drawing.XGraphics gfx, WatermarkVisual wm,
            System.Collections.Generic.List<System.Windows.Point> centers, double sx, double sy,
            System.Collections.Generic.List<System.IDisposable> pendingStreams)
        {
            var spec = wm.Spec;
            // An image already rendered on the visual is preferred; otherwise the file is loaded
            // through the cache with the spec's opacity. A null bitmap or zero width gives false,
            // which also keeps the division below away from zero.
            System.Windows.Media.Imaging.BitmapSource baked = wm.RenderedImage ?? global::App.Redaction.BitmapLoader.LoadCached(spec.ImagePath, spec.Opacity);
            if (baked == null || baked.PixelWidth <= 0) return false;
            MemoryStream ms = null; PdfSharp.Drawing.XImage ximg = null;
            try
            {
                ms = new MemoryStream();
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(baked));
                // The stream is rewound after encoding so XImage.FromStream reads the PNG from its
                // start.
                enc.Save(ms); ms.Position = 0;
                ximg = PdfSharp.Drawing.XImage.FromStream(ms);
                // Width uses only sx, and height follows the bitmap's aspect ratio. With 100 pt
                // clamped width, UnitsPerPoint 1 and sx = 2, wPx = 200; a 400×100 bitmap then
                // gives hPx = 50.
                double wPx = WatermarkSpec.ClampImageWidthPt(spec.ImageWidthPt) * wm.UnitsPerPoint * sx;
                double hPx = wPx * baked.PixelHeight / baked.PixelWidth;
                foreach (var c in centers)
                {
                    var state = gfx.Save();
                    gfx.TranslateTransform(c.X * sx, c.Y * sy);
                    gfx.RotateTransform(-spec.AngleDeg);
                    // The rectangle is centered on the origin, so after rotation the image turns
                    // about the tile center.
                    gfx.DrawImage(ximg, new PdfSharp.Drawing.XRect(-wPx / 2, -hPx / 2, wPx, hPx));
                    gfx.Restore(state);
                }
                // When a list is given, the image and stream are added to it and the locals are
                // nulled, so the finally block disposes nothing and the caller owns both. With a
                // null list, or after an exception, they are disposed here.
                if (pendingStreams != null) { pendingStreams.Add(ximg); pendingStreams.Add(ms); ximg = null; ms = null; }
                return true;
            }
            catch (Exception) { return false; }
            finally { ximg?.Dispose(); ms?.Dispose(); }
        }

        /// <summary>
        /// Returns a path to write the cleaned PDF to, or null if the user cancels. The suggested
        /// name is the opened file's base name (or a localized placeholder) plus ".clean.pdf", in
        /// the same folder when that folder exists. A path that does not exist yet is returned at
        /// once. An existing path is returned only after two confirmations.
        /// </summary>
        private string AskWatermarkCleanTarget()
        {
            string orig = _openedFilePath ?? "";
            string dir = orig.Length > 0 ? Path.GetDirectoryName(orig) : "";
            string baseName = (orig.Length > 0 ? Path.GetFileNameWithoutExtension(orig) : Loc.T("未命名")) + ".clean.pdf";
            while (true)
            {
                // The dialog's own overwrite prompt is off because the loop below handles an
                // existing file itself.
                var sfd = new SaveFileDialog
                {
                    Title = Loc.T("移除水印对象：另存为新文件"),
                    Filter = LocFilter("PDF 文档|*.pdf"),
                    DefaultExt = ".pdf", AddExtension = true,
                    FileName = baseName,
                    OverwritePrompt = false
                };
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) sfd.InitialDirectory = dir;
                if (sfd.ShowDialog(this) != true) return null;
                string target = sfd.FileName;
                if (!File.Exists(target)) return target;
                var ask = UiMessageBox.Show(this,
                    Loc.Tf("目标文件 {0} 已存在。", Path.GetFileName(target)) + "\n\n" +
                    Loc.T("默认另存为新文件名，不覆盖原文件；只有显式确认才会覆盖。"),
                    Loc.T("清理独立水印对象"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                    Loc.T("另存新名"), Loc.T("覆盖"));
                // Yes is the "save under new name" button: the next candidate from
                // DxfNextSaveCandidate becomes the suggested name and the dialog opens again.
                if (ask == MessageBoxResult.Yes) { baseName = Path.GetFileName(DxfNextSaveCandidate(target)); continue; }
                if (ask == MessageBoxResult.No)
                {
                    // The second warning's No button is labeled as overwrite, and only that answer
                    // returns the existing path. Yes or Cancel fall through to choosing a new
                    // name.
                    if (UiMessageBox.Show(this, Loc.T("覆盖会改写原文件。清理前会自动备份原文件（时间戳备份，保留最近 3 份），备份成功才写盘。"),
                        Loc.T("清理独立水印对象"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning,
                        Loc.T("另存新名"), Loc.T("覆盖")) == MessageBoxResult.No) return target;
                    baseName = Path.GetFileName(DxfNextSaveCandidate(target)); continue;
                }
                // Cancel or closing the first prompt abandons the whole choice.
                return null;
            }
        }
        /// <summary>
        /// Null or empty errors give "". For an error with the known prefix, only the prefix goes
        /// through Loc.T and the detail after it is appended unchanged. Any other message is looked
        /// up as a whole.
        /// </summary>
        private static string LocalizeScanError(string err)
        {
            if (string.IsNullOrEmpty(err)) return "";
            if (err.StartsWith("无法读取这份 PDF：", StringComparison.Ordinal))
                return Loc.T("无法读取这份 PDF：") + err.Substring("无法读取这份 PDF：".Length);
            return Loc.T(err);
        }
        private static bool SamePath(string a, string b) => global::Rendering.PdfExporter.IsSameFile(a, b);

        // ================= 工具 =================
        private bool _readMode => _editGroup == "Read";

        // ================= 选择集 =================
        private bool IsSelectionOn => RbSelect?.IsChecked == true;

        /// <summary>
        /// A null ShapeType counts as empty, so such an annotation is not a text visual.
        /// </summary>
        private static bool IsTextGroup(BaseVisual v) =>
            v is SmartAnnotationVisual s && (s.ShapeType ?? "").StartsWith("文本");
        // 归属注释组的图元（含各类标注/标记）
        private static bool IsAnnoGroup(BaseVisual v) =>
            IsTextGroup(v) || v is SmartAnnotationVisual || v is DimensionVisual || v is AngleDimensionVisual || v is AreaDimensionVisual
                || v is PolylineMeasureVisual || v is MarkVisualBase || v is HighlightVisual;
        // 矢量图形：属于形状组
        private static bool IsShapeGroup(BaseVisual v) =>
            v is LineVisual || v is ShapeVisual || v is FreehandVisual || v is PolylineVisual || v is RegularPolygonVisual;
        // PDF 元素与粘贴图片
        private static bool IsPdfGroup(BaseVisual v) => v is PdfElementVisual || v is PastedImageVisual;
        /// <summary>
        /// True only for a visual registered in _annotSrcByVisual; null gives false.
        /// </summary>
        private bool IsConvertedAnnot(BaseVisual v) => v != null && _annotSrcByVisual.ContainsKey(v);

        /// <summary>
        /// The one selected visual, or null when nothing or more than one is selected.
        /// </summary>
        private BaseVisual Single => _selection.Count == 1 ? _selection[0] : null;

        // 是否已经打开了某份文档（PDF 或位图）——菜单/按钮的"需要已打开文档"用它判断
        private bool HasOpenDocument => (_pdfManager != null && _pdfManager.IsLoaded)
                                          || BgImage.Source != null
                                          || IsDxfDocument;
        // 工程图文档
        private bool IsDxfDocument => _dxfGeom != null;
        /// <summary>
        /// An image document is one that is open but has no PDF bytes and no DXF geometry.
        /// </summary>
        private bool HasImageDocument => HasOpenDocument && _openedPdfBytes == null && !IsDxfDocument;
        private bool HasPdfDocument => HasOpenDocument && _openedPdfBytes != null;

        // 位置类动作的撤销快照：记下操作前的位置，返回把图元恢复到该位置的动作。
        private static Action MakePositionSnapshot(BaseVisual v)
        {
            // Each branch captures the current values now and returns a closure that writes them
            // back. Lists are copied when captured and again on every restore, so later edits to a
            // restored list do not change the snapshot and the closure can be run more than once.
            if (v is SmartAnnotationVisual sav) { var c = sav.Center; var t = sav.TipOffset; var lb = sav.LeaderBends == null ? null : new System.Collections.Generic.List<Point>(sav.LeaderBends); return () => { sav.Center = c; sav.TipOffset = t; sav.LeaderBends = lb == null ? null : new System.Collections.Generic.List<Point>(lb); }; }
            if (v is LineVisual lv) { var p1 = lv.P1; var p2 = lv.P2; var bd = lv.Bends == null ? null : new System.Collections.Generic.List<Point>(lv.Bends); return () => { lv.P1 = p1; lv.P2 = p2; lv.Bends = bd == null ? null : new System.Collections.Generic.List<Point>(bd); }; }
            if (v is ShapeVisual shv) { var p1 = shv.P1; var p2 = shv.P2; return () => { shv.P1 = p1; shv.P2 = p2; }; }
            if (v is HighlightVisual hvPos) { var p1 = hvPos.P1; var p2 = hvPos.P2; var bd = hvPos.Bands == null ? null : new System.Collections.Generic.List<Rect>(hvPos.Bands); return () => { hvPos.P1 = p1; hvPos.P2 = p2; hvPos.Bands = bd == null ? null : new System.Collections.Generic.List<Rect>(bd); }; }
            if (v is DimensionVisual dv) { var p1 = dv.P1; var p2 = dv.P2; var hp = dv.HeightPt; return () => { dv.P1 = p1; dv.P2 = p2; dv.HeightPt = hp; }; }
            if (v is AngleDimensionVisual av) { var p1 = av.RayStart; var vx = av.Vertex; var p2 = av.RayEnd; var ap = av.ArcPoint; double td = av.TextDistance; return () => { av.RayStart = p1; av.Vertex = vx; av.RayEnd = p2; av.ArcPoint = ap; av.TextDistance = td; }; }
            // Pts is copied with ToList when captured, so this branch expects a non-null point
            // list.
            if (v is AreaDimensionVisual zv) { var pts = zv.Pts.ToList(); var lp = zv.LabelPos; bool pl = zv.LabelPlaced; var ps = zv.PerimShift; double td = zv.TextDistance; return () => { zv.Pts = new System.Collections.Generic.List<Point>(pts); zv.LabelPos = lp; zv.LabelPlaced = pl; zv.PerimShift = ps; zv.TextDistance = td; }; }
            if (v is PolylineMeasureVisual plmPos) { var pts = plmPos.Pts.ToList(); var lp = plmPos.LabelPos; bool pl = plmPos.LabelPlaced; return () => { plmPos.Pts = new System.Collections.Generic.List<Point>(pts); plmPos.LabelPos = lp; plmPos.LabelPlaced = pl; }; }
            if (v is PastedImageVisual iv) { var p1 = iv.P1; var p2 = iv.P2; return () => { iv.P1 = p1; iv.P2 = p2; }; }
            if (v is FreehandVisual fvPos) { var pts = fvPos.Points.ToList(); return () => { fvPos.Points = new System.Collections.Generic.List<Point>(pts); }; }
            if (v is PolylineVisual plPos) { var pts = plPos.Points.ToList(); string pd = plPos.PathData; bool pe = plPos.PathEvenOdd; bool cl = plPos.IsClosed; return () => { plPos.Points = new System.Collections.Generic.List<Point>(pts); plPos.PathData = pd; plPos.PathEvenOdd = pe; plPos.IsClosed = cl; }; }
            if (v is RegularPolygonVisual rpvPos) { var cen = rpvPos.Center; double rad = rpvPos.Radius; return () => { rpvPos.Center = cen; rpvPos.Radius = rad; }; }
            // Marks restore scale and rotation along with the center, because all three are
            // captured together.
            if (v is MarkVisualBase mvk) { var c = mvk.Center; double k = mvk.Scale; double a = mvk.RotationDeg; return () => { mvk.Center = c; mvk.Scale = k; mvk.RotationDeg = a; }; }
            if (v is EraseVisual evPos) { var p1e = evPos.StartPoint; var p2e = evPos.EndPoint; var pole = evPos.Poly == null ? null : new System.Collections.Generic.List<Point>(evPos.Poly); return () => { evPos.StartPoint = p1e; evPos.EndPoint = p2e; evPos.Poly = pole == null ? null : new System.Collections.Generic.List<Point>(pole); }; }
            // Other visual types get a no-op, so callers can always invoke the returned action.
            return () => { };   // 其它类型：无需恢复
        }
    }
}
