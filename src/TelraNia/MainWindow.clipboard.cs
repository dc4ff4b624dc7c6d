using System.Windows.Input;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows.Markup;
using Rendering;
namespace TelraNia;

/// <summary>
/// MainWindow 的复制/粘贴命令处理与剪贴板路由：
/// 打开文档 / 未开文档两态下的剪贴板分流、PDF 元素按图片复制、注释粘贴，
/// 以及 PDF 页面对象的隔离渲染与渲染后恢复失败时的文档重新加载。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// 把 PDF 元素按图片复制：每个元素优先取图像对象的原始位图，其次隔离渲染该对象，
    /// 最后从整页位图按元素边界裁切；结果包装为 PastedImageVisual 写入注释剪贴板。
    /// 没有任何元素得到位图时返回 false。
    /// </summary>
    private bool CopyPdfElemsAsImages(List<PdfElementVisual> elems)
    {
        BitmapSource pageBmp = null;
        List<BaseVisual> markers = new();
        try
        {
            // 画布尺寸
            if (!TryGetValidCanvasSize(out double cw, out double ch)) return false;
            float bmpDpi = 300f;   // 高 DPI，避免缩放模糊

            // 整页位图像素与画布坐标的换算比
            double scaleX = 1, scaleY = 1;

            foreach (var src in elems)
            {
                var r = src.BoundsRect;
                if (r.IsEmpty) continue;

                // 图像对象直接取原始位图；否则隔离渲染；再不行从整页位图裁切。
                BitmapSource bmp = src.PdfHandle != IntPtr.Zero
                    ? PdfNativeApi.ExtractImageObjectBitmap(src.PdfHandle)
                    : null;
                if (bmp is null) bmp = RenderIsolatedObject(src, r, bmpDpi);
                if (bmp is null)
                {
                    // The full page is rendered at most once per call and shared by every element
                    // that needs cropping; the scale is set only if that render succeeds.
                    if (pageBmp is null)
                    {
                        pageBmp = PdfNativeApi.RenderPageToBitmap(_pdfManager?.DocHandle ?? IntPtr.Zero, _currentPage, bmpDpi, true);
                        if (pageBmp is not null)
                        { scaleX = pageBmp.PixelWidth / cw; scaleY = pageBmp.PixelHeight / ch; }
                    }
                    if (pageBmp is not null)
                    {
                        // For example, with a 918-wide canvas and a 2550 px page bitmap, scaleX ≈
                        // 2.778, so r.Left = 100 maps to px = 278.
                        int px = Math.Max(0, (int)Math.Round(r.Left * scaleX));
                        int py = Math.Max(0, (int)Math.Round(r.Top * scaleY));
                        int pw = Math.Max(1, (int)Math.Round(r.Width * scaleX));
                        int ph = Math.Max(1, (int)Math.Round(r.Height * scaleY));
                        // If the bounds start beyond the bitmap edge, the width goes to zero or
                        // below and the element is skipped without a crop.
                        pw = Math.Min(pw, pageBmp.PixelWidth - px);
                        ph = Math.Min(ph, pageBmp.PixelHeight - py);
                        if (pw > 0 && ph > 0)
                        {
                            var cropped = new CroppedBitmap(pageBmp, new System.Windows.Int32Rect(px, py, pw, ph));
                            cropped.Freeze();
                            bmp = cropped;
                        }
                    }
                }

                if (bmp is not null)
                {
                    markers.Add(new PastedImageVisual
                    {
                        Image = bmp,
                        P1 = r.TopLeft,
                        P2 = r.BottomRight
                    });
                }
            }
        }
        catch { /* 渲染失败忽略，不阻断其他路径 */ }
        finally
        {
            // The page bitmap is handed back even when rendering throws partway through.
            if (pageBmp is not null) PageRenderer.ReclaimImage(pageBmp);
            pageBmp = null;
        }
        if (markers.Count == 0) return false;
        // 把像素化的 PastedImageVisual 集合写入注释剪贴板
        _clip.SetAnnotationClips(markers, _currentPage);
        return true;
    }

    private static bool ClipboardContainsImageSafe()
    {
        try { return System.Windows.Clipboard.ContainsImage(); } catch { return false; }
    }

    /// <summary>
    /// Ctrl+V 路由：焦点不在文本框时执行粘贴（RichTextBox 等其他可编辑控件交给系统处理）；
    /// 焦点在 TextBox 上时，剪贴板有图片或本程序的内容就执行粘贴；数字框只在粘贴后整段
    /// 是合法数值时交给文本框，否则转为执行粘贴；其他文本框交给系统处理。
    /// 返回 true 表示已处理。
    /// </summary>
    private bool TryRoutePasteShortcut()
    {
        var focused = Keyboard.FocusedElement;
        var tb = focused as TextBox;
        bool hasImg = ClipboardContainsImageSafe();
        bool wePasteStuff = ClipboardOwnedByAppSafe();   // 注记/PDF 元素 → 任何目标都直接粘
        if (tb is null)
        {
            // RichTextBox and other non-TextBox editors keep the system paste; only a focus
            // outside any text editor goes to the canvas.
            if (focused is TextBoxBase) return false;   // RichTextBox/ComboBox 可编辑区：让系统处理
            ExecutePaste();
            return true;
        }
        // An image or app-owned content always goes to the canvas, even from inside a TextBox.
        if (hasImg || wePasteStuff) { ExecutePaste(); return true; }
        // 数字框：粘贴后整段是合法数值时放行给文本框，否则转为执行粘贴。
        if (IsNumericBox(tb))
        {
            string clipText = "";
            try { if (System.Windows.Clipboard.ContainsText()) clipText = System.Windows.Clipboard.GetText(); }
            catch { /* 剪贴板暂时不可用时按"无文本"处理 */ }
            // The whole resulting text is validated, not just the pasted part, so pasting "5" into
            // "1.2" at the caret is judged on the combined string.
            bool pasteable = IsValidNumericString(PreviewTextBoxInsert(tb, clipText), IsRotateBox(tb));
            if (!pasteable) { ExecutePaste(); return true; }
            return false;
        }
        return false;
    }

    /// <summary>只读注记剪贴板判据（不清空、不弹提示）。</summary>
    private bool ClipboardOwnedByAppSafe()
    {
        try
        {
            if (_clip is not null && _clip.WeOwnSystemClipboard) return true;
            return System.Windows.Clipboard.ContainsData("TelraNiaPdfTextPayload");
        }
        catch { return false; }
    }

    /// <summary>数字框判据：样式为 NumBox 或控件名以 Num 开头。</summary>
    private bool IsNumericBox(TextBox tb)
    {
        if (tb is null) return false;
        if ((tb.Name ?? "").StartsWith("Num", StringComparison.Ordinal)) return true;
        // Only the exact NumBox style instance matches; a style based on it does not.
        return TryFindResource("NumBox") is Style s && ReferenceEquals(tb.Style, s);
    }

    /// <summary>把剪贴文本插进控件当前文本（替换选中部分或插在插入点）后的预览串。</summary>
    private static string PreviewTextBoxInsert(TextBox tb, string clipText)
    {
        string self = tb.Text ?? "";
        clipText = clipText ?? "";
        if (tb.SelectionLength > 0)
            return self.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, clipText);
        // The caret is clamped in case it lies past the current text.
        int at = Math.Max(0, Math.Min(tb.CaretIndex, self.Length));
        return self.Insert(at, clipText);
    }

    /// <summary>执行粘贴分支：无文档=剪贴板图片直接打开，有文档=按剪贴板内容分支处理。</summary>
    private void ExecutePaste()
    {
        if (!HasOpenDocument)
        {
            try
            {
                // With no document open, only image clipboard content is used; other kinds are
                // ignored.
                var clip = _clip.GetClipboardContent(false);
                if (clip.Source == PasteSourceKind.ExternalImage
                || clip.Source == PasteSourceKind.SystemImage)
                {
                    OpenImageFromClipboard(clip.Image);
                }
            }
            catch (ExternalException) { }  // 剪贴板被占用。
            return;
        }
        try { ExecutePasteCore(); }
        catch (ExternalException) { }   // OpenClipboard 失败（他程序持锁是常态）
    }

    // 打开文档时的粘贴：区分图片 / 注释 / PDF 元素 / 文本。
    private void ExecutePasteCore()
    {
        var pt = _pasteAtCtxPoint ? _ctxPoint : System.Windows.Input.Mouse.GetPosition(MainCanvas);
        // The flag is cleared before the clipboard is read, so a clipboard exception cannot leave
        // it set for the next paste.
        _pasteAtCtxPoint = false;   // 消耗掉标记，避免污染下一次粘贴/快捷键
        var clip = _clip.GetClipboardContent(_pdfManager is not null);
        switch (clip.Source)
        {
            case PasteSourceKind.ExternalImage:
            case PasteSourceKind.SystemImage:
                BeginPasteFromImage(clip.Image);
                break;
            case PasteSourceKind.InternalVisuals:
                var clones = _clip.AnnotationClips
                                  .Select(v => CloneVisual(v))
                                  .Where(v => v is not null)
                                  .Select(v => v!)
                                  .ToList();

                if (clones.Count > 0)
                {
                    double canvasW = MainCanvas.ActualWidth;
                    double canvasH = MainCanvas.ActualHeight;
                    var delta = pt;   // 粘贴锚点：右键菜单触发点或鼠标位置

                    // 同页粘贴：把整组按 bbox 中心平移到粘贴锚点
                    if (_clip.AnnotationSourcePage == _currentPage)
                    {
                        var oldBounds = clones.Select(v => v.GetBounds()).Where(r => !r.IsEmpty).ToList();
                        if (oldBounds.Count > 0)
                        {
                            // The centre is the mean of the element centres, not the centre of
                            // their union. For example, centres (100,100) and (300,100) give
                            // (200,100); with the anchor at (250,400) the group moves by (50,300).
                            double oldCenterX = oldBounds.Average(r => r.Left + r.Width / 2);
                            double oldCenterY = oldBounds.Average(r => r.Top + r.Height / 2);
                            var deltaVec = new Vector(delta.X - oldCenterX, delta.Y - oldCenterY);
                            foreach (var clone in clones)
                                clone.Move(deltaVec);
                        }
                    }

                    // 将整组平移到页面内部
                    ClampGroupToPage(clones, canvasW, canvasH);

                    // 粘贴出的对象重新分配计数编号
                    AssignFreshTallyNumbers(clones);

                    // 进入粘贴待放模式
                    BeginPasteMode(clones);
                }
                break;
            case PasteSourceKind.PdfElements:
                // 打开文档态：PDF 元素粘贴。
                ExecutePdfElemPaste();
                break;
            case PasteSourceKind.SystemText:
                BeginPasteTextAsAnnotation(clip.Text);
                break;
        }
    }

    /// <summary>把整组对象平移使其保持在页面矩形内（组级 clamp）。</summary>
    private static void ClampGroupToPage(List<BaseVisual> clones, double pageW, double pageH)
    {
        var boundsList = clones.Select(v => v.GetBounds()).Where(r => !r.IsEmpty).ToList();
        if (boundsList.Count == 0) return;
        double minX = boundsList.Min(r => r.Left);
        double minY = boundsList.Min(r => r.Top);
        double maxX = boundsList.Max(r => r.Left + r.Width);
        double maxY = boundsList.Max(r => r.Top + r.Height);
        double dx = 0, dy = 0;
        // When the group is wider or taller than the page, the left and top edges win, so overflow
        // goes off the right and bottom.
        if (minX < 0) dx = -minX;
        else if (maxX > pageW) dx = pageW - maxX;
        if (minY < 0) dy = -minY;
        else if (maxY > pageH) dy = pageH - maxY;
        if (dx != 0 || dy != 0)
            foreach (var clone in clones) clone.Move(new Vector(dx, dy));
    }

    /// <summary>实时预览用：把 PDF 元素隔离渲染为位图；渲染失败时非文字对象用
    /// 半透明色块兜底，文字对象返回 null。</summary>
    private BitmapSource? RenderPdfElemToPreviewBitmap(PdfElementVisual src, System.Windows.Rect bounds)
    {
        if (bounds.IsEmpty) return null;

        var bmp = RenderIsolatedObject(src, bounds, 96);   // 96 DPI 保画布空间预览感
        if (bmp is not null) return bmp;

        if (src.ElemType == PdfElemType.Text) return null;
        // The stroke colour is preferred, then the fill colour, then DimGray when both are fully
        // transparent.
        return RenderFallbackRect(bounds, src.OrigStrokeColor.A > 0 ? src.OrigStrokeColor
                                         : src.OrigFillColor.A > 0 ? src.OrigFillColor
                                         : System.Windows.Media.Colors.DimGray);
    }

    /// <summary>最后的预览兜底：对象边界大小的半透明实体色块，仅作预览。</summary>
    private static BitmapSource? RenderFallbackRect(System.Windows.Rect bounds, System.Windows.Media.Color color)
    {
        if (bounds.IsEmpty || bounds.Width < 1 || bounds.Height < 1) return null;
        try
        {
            // At least 4×4 px, so that the 1 px inset border still leaves a visible fill.
            int w = Math.Max(4, (int)Math.Ceiling(bounds.Width));
            int h = Math.Max(4, (int)Math.Ceiling(bounds.Height));
            var rt = new RenderTargetBitmap(w, h, MonitorDpi, MonitorDpi, System.Windows.Media.PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                var strong = color.A > 0 ? color : System.Windows.Media.Colors.DimGray;
                // An alpha of 30 gives about 12% fill opacity; the outline keeps the full colour.
                dc.DrawRectangle(
                    new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                        30, strong.R, strong.G, strong.B)),
                    new System.Windows.Media.Pen(new SolidColorBrush(strong), FillRuleThickPt),
                    new System.Windows.Rect(1, 1, Math.Max(1, w - 2), Math.Max(1, h - 2)));
            }
            rt.Render(dv);
            rt.Freeze();
            return rt;
        }
        catch { return null; }
    }

    /// <summary>按 PDF 页面尺寸（点）+ DPI 计算渲染像素尺寸，任一边超过 12000px 时整体
    /// 等比缩小到 ≤ 12000px。</summary>
    private static void PageRasterSize(double pdfW, double pdfH, float dpi, out int pixW, out int pixH)
    {
        pixW = Math.Max(1, (int)Math.Round(pdfW / 72.0 * dpi));
        pixH = Math.Max(1, (int)Math.Round(pdfH / 72.0 * dpi));
        // For example, a 612 pt width at 300 DPI gives 2550 px. A 5000×5000 pt page at 300 DPI
        // would give 20833 px per side, so f ≈ 0.576 and both sides shrink to 12000, keeping the
        // aspect ratio.
        if (pixW > 12000 || pixH > 12000)
        {
            double f = Math.Min(12000.0 / pixW, 12000.0 / pixH);
            pixW = Math.Max(1, (int)Math.Round(pixW * f));
            pixH = Math.Max(1, (int)Math.Round(pixH * f));
        }
    }

    /// <summary>
    /// 对 PDF 元素执行"隔离渲染"：暂时摘除页面上的全部对象，只把目标对象插回，
    /// 渲染 canvasBounds 对应的像素区域（带透明通道）。文字对象不处理。
    /// finally 中无条件摘净并按原顺序插回全部对象；恢复失败时丢弃内存中的文档并重新加载，
    /// 然后抛出异常中止本次操作。
    /// </summary>
    private BitmapSource? RenderIsolatedObject(PdfElementVisual src, System.Windows.Rect canvasBounds,
                                                float dpi = 96f)
    {
        if (src.ElemType == PdfElemType.Text) return null;   // 文字由其他路径单独处理
        if (_pdfManager is null || src.ObjIndex < 0) return null;
        var page = _pdfManager.GetPageHandle(_currentPage);
        if (page == IntPtr.Zero) return null;

        var siblings = new List<nint>();
        // Exceptions before this flag is set leave nNow at 0, so the finally block neither strips
        // nor reinserts anything and no reload is triggered.
        bool moved = false;        // 只有 true 之后的异常才需要 finally 里回退恢复
        int failedRestores = 0;
        try
        {
            // 记下页面对象的原顺序
            int n = PdfNativeApi.FPDFPage_CountObjects(page);
            if (src.ObjIndex >= n) return null;
            for (int i = 0; i < n; i++)
            {
                var o = PdfNativeApi.FPDFPage_GetObject(page, i);
                if (o != IntPtr.Zero) siblings.Add(o);
            }
            var target = src.PdfHandle;
            // Identity is checked by handle, not by ObjIndex; ObjIndex is only range-checked
            // against the current count.
            if (!siblings.Contains(target)) return null;   // 句柄已非本页对象（过期/失效）

            _pdfManager.InvalidateTextPageBeforeObjectRemoval(_currentPage);   // 批量摘除对象前先关闭文本页
            moved = true;                           // 开始摘除 → 之后不论成功失败均要回退
            // Removal runs from the last index down, so taking out object i never shifts the
            // indices of the objects still to be visited.
            for (int i = n - 1; i >= 0; i--)
            {
                var o = PdfNativeApi.FPDFPage_GetObject(page, i);
                // 摘除失败计数，由 finally 统一回退
                if (o != IntPtr.Zero && !PdfNativeApi.FPDFPage_RemoveObject(page, o)) failedRestores++;
            }
            // A partial removal returns here with failedRestores above zero, which makes finally
            // skip reinsertion and go straight to the reload.
            if (failedRestores > 0) return null;   // 部分成功 = 需完全恢复
            if (!PdfNativeApi.FPDFPage_InsertObject(page, target))
            {
                failedRestores++;   // 对象无法加回 → 交给 finally 统一做恢复
                return null;
            }

            // 画布坐标 → 渲染像素：页面尺寸（点）× 缩放 = 画布尺寸
            var (pageW, pageH) = _pdfManager.GetPageSizePt(_currentPage);
            var (scaleX, scaleY) = _pdfManager.GetPageScale(_currentPage);
            double pdfCanvasW = pageW * scaleX;
            double pdfCanvasH = pageH * scaleY;
            if (pdfCanvasW < 1 || pdfCanvasH < 1) return null;

            PageRasterSize(pageW, pageH, dpi, out int pixW, out int pixH);
            // These are pixels per canvas unit. For example, a 612×792 pt page at scale 1.5 gives
            // a 918×1188 canvas; at 96 DPI it rasters to 816×1056, so kx = 816/918 ≈ 0.889.
            double kx = pixW / pdfCanvasW, ky = pixH / pdfCanvasH;
            var region = PixelRegionOf(canvasBounds, kx, ky, pixW, pixH);
            if (region.IsEmpty) return null;

            return RenderPageRegionToBitmap(page, pixW, pixH, region, withAlpha: true, lcdText: false);
        }
        catch { return null; }
        finally
        {
            // 先把页面上剩余的对象全部摘净，再按原顺序插回。
            int nNow = 0;
            if (moved)   try { nNow = PdfNativeApi.FPDFPage_CountObjects(page); } catch { /* 页句柄关后读不到就按 0 处理 */ }
            // Everything still on the page is stripped first, whether that is the lone target or a
            // half-removed set, so that reinserting siblings afterwards rebuilds the original
            // object order exactly.
            for (int i = nNow - 1; i >= 0; i--)
            {
                try { var o = PdfNativeApi.FPDFPage_GetObject(page, i); if (o != IntPtr.Zero && !PdfNativeApi.FPDFPage_RemoveObject(page, o)) failedRestores++; }
                catch { failedRestores++; }
            }
            int finalFail = 0;
            // Reinsertion runs only when every object came off; after any failed removal the page
            // holds an unknown mix, so it is left to the reload instead of being patched.
            if (moved && failedRestores == 0)
                foreach (var o in siblings)
                    try { if (!PdfNativeApi.FPDFPage_InsertObject(page, o)) finalFail++; }
                    catch { finalFail++; /* 与摘除计数分开：>0 即认"未原样恢复" */ }
            if (finalFail > 0 || failedRestores > 0)
            {
                // 页面对象未能原样恢复：丢弃内存中的文档并重新加载
                RescuePdfAfterIsolatedRenderFailure(finalFail + failedRestores, siblings.Count);
                // Throwing from finally replaces any bitmap the try block was returning, so a
                // render that succeeded still ends in this exception once the page could not be
                // rebuilt; callers see an exception, never a bitmap from a broken page.
                throw new InvalidOperationException($"隔离渲染后恢复页面对象失败 {finalFail + failedRestores}/{siblings.Count} 个，已丢弃内存中的文档并从最近一次应用的版本重新加载，本次操作已中止。");
            }
        }
    }

    /// <summary>按 fullW×fullH 的整页像素坐标渲染页面，只取 region 范围写入位图。
    /// withAlpha 时用透明底（Bgra32），否则用页面底色（Bgr32），lcdText 开启 LCD 文字渲染。</summary>
    private static BitmapSource? RenderPageRegionToBitmap(nint page, int fullW, int fullH,
                                                          System.Windows.Int32Rect region, bool withAlpha, bool lcdText)
    {
        if (page == IntPtr.Zero || fullW < 1 || fullH < 1) return null;
        if (region.Width < 1 || region.Height < 1) return null;
        // This matches the 12000 px cap in PageRasterSize.
        if (region.Width > 12000 || region.Height > 12000) return null;

        var pdfBitmap = PdfNativeApi.FPDFBitmap_Create(region.Width, region.Height, withAlpha ? 1 : 0);
        if (pdfBitmap == IntPtr.Zero) return null;
        try
        {
            PdfNativeApi.FPDFBitmap_FillRect(pdfBitmap, 0, 0, region.Width, region.Height, withAlpha ? 0u : PdfNativeApi.PageFill);
            // In PDFium flag 1 is FPDF_ANNOT and flag 2 is FPDF_LCD_TEXT; the transparent path
            // draws without either.
            int flags = withAlpha ? 0 : (1 | (lcdText ? 2 : 0));
            using (PdfNativeApi.BeginThinLineRender(page, fullW, fullH))
            {
                // Rendering at the full page size with a negative offset places the region's
                // top-left at the bitmap origin; only region-sized memory is allocated.
                PdfNativeApi.FPDF_RenderPageBitmap(pdfBitmap, page, -region.X, -region.Y, fullW, fullH, 0, flags);
            }
            var buffer = PdfNativeApi.FPDFBitmap_GetBuffer(pdfBitmap);
            int stride = PdfNativeApi.FPDFBitmap_GetStride(pdfBitmap);
            if (buffer == IntPtr.Zero) return null;

            var format = withAlpha ? System.Windows.Media.PixelFormats.Bgra32 : System.Windows.Media.PixelFormats.Bgr32;
            var wb = new WriteableBitmap(region.Width, region.Height, MonitorDpi, MonitorDpi, format, null);
            wb.Lock();
            try
            {
                // 逐行拷贝，行宽取两边 stride 的较小值
                int rowBytes = Math.Min(stride, wb.BackBufferStride);
                var row = new byte[rowBytes];
                for (int y = 0; y < region.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(buffer, y * stride), row, 0, rowBytes);
                    Marshal.Copy(row, 0, IntPtr.Add(wb.BackBuffer, y * wb.BackBufferStride), rowBytes);
                }
                wb.AddDirtyRect(new System.Windows.Int32Rect(0, 0, region.Width, region.Height));
            }
            finally { wb.Unlock(); }
            wb.Freeze();
            return wb;
        }
        finally { PdfNativeApi.FPDFBitmap_Destroy(pdfBitmap); }
    }

    /// <summary>按 region 渲染页面对象子集：onlyTarget 时只保留目标对象（透明底），
    /// 否则保留除目标外的全部对象（不透明底、LCD 文字）。
    /// 摘除开始后任何一个原页面对象未能原样恢复即算恢复失败——失败时丢弃内存中的文档
    /// 并重新加载，绝不把缺对象的页面留在文档里。</summary>
    private BitmapSource? RenderTargetSubsetRegion(PdfElementVisual target, bool onlyTarget,
                                                   System.Windows.Int32Rect region, int fullW, int fullH)
    {
        // 文本不用摘除页面对象
        if (target.ElemType == PdfElemType.Text) return null;
        if (_pdfManager is null || target.ObjIndex < 0 || target.PdfHandle == IntPtr.Zero) return null;
        var page = _pdfManager.GetPageHandle(_currentPage);
        if (page == IntPtr.Zero) return null;

        var siblings = new List<nint>();
        bool moved = false;        // 同隔离渲染，摘除开始后的异常才需要回退
        int failedRestores = 0;
        try
        {
            int n = PdfNativeApi.FPDFPage_CountObjects(page);
            if (target.ObjIndex >= n) return null;
            for (int i = 0; i < n; i++) { var o = PdfNativeApi.FPDFPage_GetObject(page, i); if (o != IntPtr.Zero) siblings.Add(o); }
            var t = target.PdfHandle;
            // 目标句柄必须仍是本页对象
            if (!siblings.Contains(t)) return null;

            _pdfManager.InvalidateTextPageBeforeObjectRemoval(_currentPage);   // 批量摘除对象前先关闭文本页
            moved = true;                           // 开始摘除 → 之后不论成功失败均要回退
            for (int i = n - 1; i >= 0; i--)
            {
                var o = PdfNativeApi.FPDFPage_GetObject(page, i);
                // 摘除失败计数，由 finally 统一回退
                if (o != IntPtr.Zero && !PdfNativeApi.FPDFPage_RemoveObject(page, o)) failedRestores++;
            }
            if (failedRestores > 0) return null;   // 部分成功 = 需完全恢复
            // 按原顺序插回要参与渲染的对象
            foreach (var o in siblings)
            {
                bool isT = (o == t);
                // When onlyTarget is true, every object except the target is skipped; otherwise
                // only the target is skipped. Insertion follows the siblings order, so stacking
                // order is preserved.
                if (onlyTarget ? !isT : isT) continue;
                if (!PdfNativeApi.FPDFPage_InsertObject(page, o))
                {
                    failedRestores++;   // 交给 finally 统一回退恢复
                    return null;
                }
            }

            return RenderPageRegionToBitmap(page, fullW, fullH, region,
                                            withAlpha: onlyTarget, lcdText: !onlyTarget);     // 非目标对象上 LCD
        }
        catch { return null; }
        finally
        {
            // 先把页面上剩余的对象全部摘净，再按原顺序插回。
            int nNow = 0;
            if (moved)   try { nNow = PdfNativeApi.FPDFPage_CountObjects(page); } catch { /* 页句柄关后读不到就按 0 处理 */ }
            for (int i = nNow - 1; i >= 0; i--)
            {
                try { var o = PdfNativeApi.FPDFPage_GetObject(page, i); if (o != IntPtr.Zero && !PdfNativeApi.FPDFPage_RemoveObject(page, o)) failedRestores++; }
                catch { failedRestores++; }
            }
            int extra = 0;
            if (moved && failedRestores == 0)
                foreach (var o in siblings)
                    try { if (!PdfNativeApi.FPDFPage_InsertObject(page, o)) extra++; }
                    catch { extra++; /* 与摘除计数分开：>0 即认"未原样恢复" */ }

            if (extra > 0 || failedRestores > 0)
            {
                RescuePdfAfterIsolatedRenderFailure(extra + failedRestores, siblings.Count);
                throw new InvalidOperationException($"隔离渲染后恢复页面对象失败 {extra + failedRestores}/{siblings.Count} 个，" +
                                                    "已丢弃内存中的文档并从最近一次应用的版本重新加载，本次操作已中止。");
            }
        }
    }

    /// <summary>
    /// 隔离渲染后页面对象未能原样恢复：内存中的文档可能缺对象，不能再继续交互或保存，
    /// 因此从最近一次应用的版本重新加载，并提示用户。
    /// </summary>
    private void RescuePdfAfterIsolatedRenderFailure(int restoreFail, int total)
    {
        // 拿不到最近一次应用的版本时保留现状，只提示。
        try
        {
            // Without the bytes from the last applied version, the document is left as it is and
            // only the message is shown.
            if (_pdfManager is not null && _openedPdfBytes is not null)
                ReinitFromBytes(_openedPdfBytes, _currentPage, true);
        }
        catch (Exception) { /* 重新加载失败时仍继续提示 */ }

        UiMessageBox.Show(this, $"页面对象未能完整恢复（{restoreFail}/{total}）。\n\n" +
                        "为避免把缺对象的页面写入文件，已丢弃内存中的文档状态并从最近一次应用的版本重新加载：尚未生效的 PDF 元素编辑已被丢弃，选中状态已清空。\n\n" +
                        "本次复制/粘贴已中止，请检查当前页面后重试，必要时先用\"备份导出\"另存一份。",
                        "页面对象恢复失败", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
