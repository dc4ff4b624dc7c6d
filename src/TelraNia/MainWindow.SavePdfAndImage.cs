/*
 * Writes the current document to disk, either as a rebuilt PDF or as a raster image chosen by the
 * target extension. DoSave is the entry point: it runs the PDF safety checks (images left only
 * covered, electronic signatures, the encryption gate), takes a snapshot of the file already on
 * disk before an overwrite, discards that snapshot on failure and archives it on success, and only
 * then moves the open path, dirty flag and recent-file list. RenderPage draws the page background
 * and then every annotation drawing, scaled from display units to export pixels. SaveAsPdfFromPdf
 * copies the selected source pages into a new PdfSharp document. On each annotated page it wraps
 * the old content in balanced q/Q pairs, sized from a scan of the page's content streams, draws
 * the annotations as vectors, and writes the result through AtomicFile.
 */
using App.Redaction;
using TelraNia.Widgets;
using Licensing;
using Markdig;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfTools;
using Rendering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Window = System.Windows.Window;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        // ── Save / Export ────────────────────────────────────────────────────────
        private bool DoSave(string path, bool isSaveAs, int dpi = 150, double imageScale = 1.0,
            List<int> pagesToSave = null, PdfSecurityOptions imagePdfSecurity = null)
        {
            // A null or empty path returns false before any dialog is shown or any state changes.
            if (string.IsNullOrEmpty(path)) return false;

            // 覆盖写前检查盘上文件自打开后是否被改过（别的程序，或另一个 TelraNia 实例）：
            //   是 → 照常往下写（覆盖）；否 → 改成「另存为」（当前编辑仍指向原文件）；取消 → 这次不写盘
            if (!isSaveAs && TargetChangedOnDisk(path))
            {
                var confirm = UiMessageBox.Show(this,
                    Localizer.Tf("文件：{0}", System.IO.Path.GetFileName(path)) + "\n" +
                    "在这份文档打开之后，盘上的这个文件被改动过（大小或最后修改时间对不上）——可能是别的程序，也可能是另一个 TelraNia 实例。\n" +
                    "现在保存会把那一份改动直接盖掉，盖掉之后没法找回。\n" +
                    "「是」＝仍要覆盖这个文件；\n" +
                    "「否」＝另存为新文件（当前编辑仍指向原文件）；\n" +
                    "「取消」＝这次不写盘，你的改动都留着。",
                    "文件已被其他程序改动", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                // Cancel returns with Dirty untouched. No hands off to SaveAsCore(false) and
                // returns its result, so nothing below runs for this path.
                if (confirm == MessageBoxResult.Cancel) return false;
                if (confirm == MessageBoxResult.No)
                    return SaveAsCore(false);
            }

            ClearSel(false); // 保存前取消选中框

            // The extension is lower-cased so ".PDF" still takes the PDF branch. Every extension
            // other than .pdf goes down the bitmap branch.
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            // 覆盖保存前留下的上一版快照；写失败时丢弃，写成功后归档
            VersionStore.PendingCapture safeKeptPreviousOnDisk = null;

            // The snapshot capture and the write both sit inside this try, so either catch can
            // discard a pending capture. On save-as the capture stays null, and the Discard and
            // Archive calls then receive null.
            try
            {
                if (ext == ".pdf")
                {
                    // This check runs only when the document was opened from PDF bytes; a PDF
                    // built from an image source skips it.
                    if (_openedPdfBytes != null)
                    {
                        // The pages come back as the result and the image count through the out
                        // parameter. Any count above zero blocks the save, for both overwrite and
                        // save-as, before any snapshot is taken.
                        var unredactedNow = UnredactedErasePages(out int unredactedNow_image);
                        if (unredactedNow_image > 0)
                        {
                            string pagesStr = string.Join(", ", unredactedNow);
                            string msg = "未保存：这一刀里有图像没能改写像素，只被覆盖版式遮住了——原始图像仍然完整地留在 PDF 文件里。\n\n" +
                                Localizer.Tf("涉及第 {0} 页，共 {1} 张图。", pagesStr, unredactedNow_image) + "\n\n" +
                                "这样的文件交出去等于没脱敏。请改用「导出为图片」把这几页栅格化后再交付，或重新拭除这几页（只删整只落进区域的对象不会产生「仅覆盖」），确认信息卡里的「仅覆盖」归零后再保存。";
                            UiMessageBox.Show(this, msg, "有图像未真正擦除", MessageBoxButton.OK, MessageBoxImage.Error);
                            return false;
                        }
                    }

                    // ── 签名提醒：只在「覆盖保存」分支弹（另存/导成 PDF 不动原件，不该提醒）────
                    if (!isSaveAs && _openedPdfSigned && !_pdfSignatureNoticeShown)
                    {
                        var ask = UiMessageBox.Show(this,
                            "这份文档带有电子签名。TelraNia 的编辑与保存会整份重写 PDF，覆盖保存后原有签名将失效，而且无法恢复。\n\n" +
                            "「是」＝仍要覆盖这个文件（签名失效）；\n" +
                            "「否」＝另存为新文件（原件与签名保持不动，当前编辑仍指向原文件）；\n" +
                            "「取消」＝这次不写盘。",
                            "文档带有电子签名", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                        // The flag is set only after Yes, so later overwrites in this session skip
                        // the prompt. Cancel and No leave it unset, so the question is asked again
                        // next time.
                        if (ask == MessageBoxResult.Cancel) return false;
                        if (ask == MessageBoxResult.No) return SaveAsCore(false);
                        _pdfSignatureNoticeShown = true;
                    }

                    // For an encrypted source the protection gate must pass; if it doesn't, the
                    // method returns before any snapshot exists.
                    if (_openedPdfBytes != null && _sourceProtection != null
                        && _sourceProtection.IsEncrypted
                        && !EnsureSourceProtectionGate()) return false;

                    // The snapshot is taken only after every prompt has been answered, so a
                    // cancelled prompt never leaves a pending capture behind.
                    if (!isSaveAs)
                        safeKeptPreviousOnDisk = VersionStore.CaptureBeforeSave(path);

                    // SaveAsPdf reports false only when the PDF manager is unusable. Exceptions
                    // thrown while writing land in the catch blocks, which also discard the
                    // capture.
                    if (!SaveAsPdf(path, imageScale, pagesToSave, isSaveAs, imagePdfSecurity))
                    {
                        VersionStore.DiscardCapture(safeKeptPreviousOnDisk);
                        return false;
                    }
                }
                else
                {
                    // This clears the miss tracking before rendering. RenderPage notes the
                    // watermarks it cannot rasterize, and WatermarkRasterMissedNote then reports
                    // only what this render found.
                    ResetWatermarkRasterMiss();
                    var rtb = RenderPageForExport(dpi, imageScale);
                    // 96 is the value SaveBitmap treats as "keep the rendered metadata". The
                    // sources below are tried in order: PDF page width in points, then DXF canvas
                    // width read as points, then the DPI of a TIF background; anything else stays
                    // at 96.
                    int dpi_save = 96;
                    if (_openedPdfBytes != null && _pdfManager != null)
                    {
                        // PDF 源用真实页面物理尺寸（pt）反算 DPI
                        double pageWPt = _pdfManager.GetPageSizePt(_currentPage).Item1;
                        // Example: a page 612 pt wide rendered to 1275 px gives 1275 × 72 / 612 =
                        // 150 dpi. Math.Max keeps the result at 1 or more.
                        dpi_save = Math.Max(1, (int)Math.Round(rtb.PixelWidth * 72.0 / pageWPt));
                    }
                    else if (IsDxfDocument && CanvasBorder.Width > 0)
                        dpi_save = Math.Max(1, (int)Math.Round(rtb.PixelWidth * 72.0 / CanvasBorder.Width));
                    else if (ext == ".tif" || ext == ".tiff")
                    {
                        // 非 PDF 栅格（TIF 等）带 dpiX：按像素比缩放写回
                        var bgsTif = BgImage.Source as BitmapSource;
                        // Source DPI outside 1–10000 is ignored. Example: a 300 dpi source 2480 px
                        // wide, rendered at 1240 px, is written back at 300 × 1240 / 2480 = 150
                        // dpi.
                        if (bgsTif != null && bgsTif.PixelWidth > 0 && bgsTif.DpiX >= 1 && bgsTif.DpiX <= 10000)
                            dpi_save = Math.Max(1, (int)Math.Round(bgsTif.DpiX * rtb.PixelWidth / bgsTif.PixelWidth));
                    }

                    // 覆盖保存前先留一份上一版快照
                    if (!isSaveAs)
                        safeKeptPreviousOnDisk = VersionStore.CaptureBeforeSave(path);

                    // The write is atomic through a temp file. If it throws, the catch below
                    // discards the snapshot.
                    SaveBitmap(rtb, path, ext, dpi_save);
                    string msgSave = isSaveAs ? "保存成功！（备份导出，当前编辑仍指向原文件）" : "保存成功！";
                    string bitmapSaveVecMissNote = WatermarkRasterMissedNote();
                    // When watermarks could not be rasterized, a plain message box is shown so the
                    // note cannot be hidden. Otherwise the suppressible key "save_bitmap_done"
                    // lets the user turn the success message off.
                    if (bitmapSaveVecMissNote.Length > 0)
                        UiMessageBox.Show(this, msgSave + "\n\n" + bitmapSaveVecMissNote, "保存",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        UiMessageBox.ShowSuppressible(this, msgSave,
                            "保存", "save_bitmap_done", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (IOException ioEx)
            {
                // The snapshot is discarded so the old version is not archived as if a new one had
                // replaced it. Returning false leaves Dirty set.
                VersionStore.DiscardCapture(safeKeptPreviousOnDisk);
                UiMessageBox.Show(this,
                    "保存失败！文件可能正被其他程序占用，请先关闭该文件后重试。\n\n" + ioEx.Message +
                    "\n\n目录里可能留下「xxx.pdf.tmp~数字」这种临时文件（写到一半的替身）；关闭程序后可手动删除。",
                    "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            catch (Exception ex)
            {
                // Same cleanup as the I/O case, but any other exception is shown with an error
                // icon.
                VersionStore.DiscardCapture(safeKeptPreviousOnDisk);
                UiMessageBox.Show(this,
                    "保存失败，发生未预期的错误：\n\n" + ex.Message +
                    "\n\n目录里可能留下「xxx.pdf.tmp~数字」这种临时文件（写到一半的替身）；关闭程序后可手动删除。",
                    "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Archiving happens only after a successful write. The warning box appears only when
            // MarkNotified returns true for this path and message.
            string backupLogMsg = VersionStore.ArchiveCapturedVersion(safeKeptPreviousOnDisk);
            if (!string.IsNullOrEmpty(backupLogMsg) && VersionStore.MarkNotified(path, backupLogMsg))
                UiMessageBox.Show(this, backupLogMsg, "上一版快照",
                    MessageBoxButton.OK, MessageBoxImage.Warning);

            // Save-as writes a copy only, so the open path, dirty flag and recent files are
            // updated just for an overwrite.
            if (!isSaveAs)
            {
                _openedFilePath = path;
                RememberOpenStamp(path);   // 刷新落盘时间戳（让下一次 Ctrl+S 看到的是本次写出去的模样）
                // The need-save-as flag is cleared only when the written path differs from
                // _annotProtectedPath; writing back to that same path leaves it set.
                if (_annotNeedsSaveAs && !string.Equals(path, _annotProtectedPath, StringComparison.OrdinalIgnoreCase))
                    _annotNeedsSaveAs = false;
                _mdSourcePath = ""; UpdateMarkdownPaperFill();
                // This is the only place where Dirty is cleared, and it is reached only after a
                // successful write.
                Dirty = false; UpdateWindowTitle();
                AddRecentFile(path);
                RefreshRecentFilesUI();   // 刷新以反映保存后的最新文件列表
            }
            // 另存为的目标若正是打开时记录的那份文件，也刷新落盘时间戳
            if (string.Equals(path, _openStampPath, StringComparison.OrdinalIgnoreCase))
                RememberOpenStamp(path);
            return true;
        }

        /// <summary>
        /// Renders the current page into a Pbgra32 bitmap. A PDF source is sized as page points ×
        /// dpi. Other sources use background pixels × imageScale, or the DXF canvas size × dpi.
        /// Annotations are drawn afterwards in display coordinates, scaled up to match.
        /// </summary>
        private System.Windows.Media.Imaging.RenderTargetBitmap RenderPage(int dpi = 300, double imageScale = 1.0)
        {
            // GetPdfBaseBytes is called before rendering, and its return value is not used here.
            if (_openedPdfBytes != null)
                GetPdfBaseBytes();

            int wDisp, hDisp;
            int pixelW, pixelH;
            BitmapSource bg;

            if (_openedPdfBytes != null && _pdfManager != null)
            {
                // PDF：以物理页面尺寸 × DPI 计算实际渲染像素，上限 12000px 防溢出
                var (widthPt, heightPt) = _pdfManager.GetPageSizePt(_currentPage);
                // wDisp is the page width at PdfDisplayDpi. That is the coordinate space the
                // annotation visuals use, and exportScale below is derived from it.
                var (dispW, dispH) = GetDisplaySize(widthPt, heightPt, PdfDisplayDpi);
                wDisp = dispW; hDisp = dispH;
                // Example: an A4 page 595 pt wide at 300 dpi becomes 595 / 72 × 300 ≈ 2479 px.
                pixelW = Math.Max(1, (int)Math.Round(widthPt / 72.0 * dpi));
                pixelH = Math.Max(1, (int)Math.Round(heightPt / 72.0 * dpi));
                // The cap keeps the aspect ratio. Example: A4 at 1200 dpi is 9917 × 14033 px;
                // scale = 12000 / 14033 ≈ 0.855, giving about 8480 × 12000.
                if (pixelW > 12000 || pixelH > 12000)
                {
                    double scale = Math.Min(12000.0 / pixelW, 12000.0 / pixelH);
                    pixelW = Math.Max(1, (int)Math.Round(pixelW * scale));
                    pixelH = Math.Max(1, (int)Math.Round(pixelH * scale));
                }

                // The background bitmap comes from CurrentPageRenderer, run through
                // PdfNativeApi.RenderWithAnnotations. Its exportDpiX is computed from the capped
                // pixel width and the page width in points.
                var renderer = new CurrentPageRenderer { owner = this };
                renderer.exportDpiX = (float)DpiCalculator.ComputeEdgeDpi(pixelW, widthPt);
                bg = PdfNativeApi.RenderWithAnnotations(new Func<BitmapSource>(renderer.RenderCurrentPage));
            }
            else
            {
                bg = BgImage.Source as BitmapSource;
                // DXF canvas sizing is used only when there is no background image at all.
                bool useDxfSize = bg == null && IsDxfDocument && CanvasBorder.Width > 0 && CanvasBorder.Height > 0;

                if (bg != null)
                {
                    wDisp = bg.PixelWidth;
                    hDisp = bg.PixelHeight;
                }
                else if (useDxfSize)
                {
                    wDisp = Math.Max(1, (int)Math.Round(CanvasBorder.Width));
                    hDisp = Math.Max(1, (int)Math.Round(CanvasBorder.Height));
                }
                else
                {
                    // This is the last fallback, the laid-out grid size. It can be 0 before
                    // layout, which is why it is clamped to 1 below.
                    wDisp = (int)PageGrid.ActualWidth;
                    hDisp = (int)PageGrid.ActualHeight;
                }
                if (wDisp < 1) wDisp = 1;
                if (hDisp < 1) hDisp = 1;

                if (useDxfSize)
                {
                    // Canvas units are treated as points, so 72 units become dpi pixels. The same
                    // 12000 px cap as the PDF branch follows.
                    pixelW = Math.Max(1, (int)Math.Round(wDisp / 72.0 * dpi));
                    pixelH = Math.Max(1, (int)Math.Round(hDisp / 72.0 * dpi));
                    const double maxDim = 12000.0;
                    if (pixelW > maxDim || pixelH > maxDim)
                    {
                        double scale = Math.Min(maxDim / pixelW, maxDim / pixelH);
                        pixelW = Math.Max(1, (int)Math.Round(pixelW * scale));
                        pixelH = Math.Max(1, (int)Math.Round(pixelH * scale));
                    }
                }
                else
                {
                    // imageScale is clamped to 0.01–1, so raster export can only shrink the image:
                    // 2.0 becomes 1.0 and 0 becomes 0.01. The dpi argument is not used on this
                    // path.
                    double imgScale = Math.Max(0.01, Math.Min(1.0, imageScale));
                    pixelW = Math.Max(1, (int)Math.Round(wDisp * imgScale));
                    pixelH = Math.Max(1, (int)Math.Round(hDisp * imgScale));
                }
            }

            // A non-DXF page without a background throws here, and DoSave's general catch reports
            // it. A DXF page gets a white rectangle instead.
            if (bg == null && !IsDxfDocument)
                throw new InvalidOperationException("当前页面没有可用的渲染图像（文档可能未能完整加载），无法导出。");
            // The bitmap is tagged with MonitorDpi. SaveBitmap sets the DPI written to the file
            // separately.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(pixelW, pixelH, MonitorDpi, MonitorDpi, System.Windows.Media.PixelFormats.Pbgra32);
            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                if (bg != null)
                    dc.DrawImage(bg, new System.Windows.Rect(0, 0, pixelW, pixelH));
                else
                    dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, pixelW, pixelH));
            }
            rtb.Render(dv);

            // This maps display units to export pixels. Example: wDisp 1000 and pixelW 2000 draw
            // every annotation at 2×.
            var exportScale = (double)pixelW / wDisp;
            var dvExport = new System.Windows.Media.DrawingVisual();
            using (var dc = dvExport.RenderOpen())
            {
                dc.PushTransform(new System.Windows.Media.ScaleTransform(exportScale, exportScale));
                // Watermark misses are noted for every BaseVisual, including the paste visuals
                // that are skipped in the loop below.
                NoteWatermarkRasterMiss(MainCanvas.AllVisuals.OfType<BaseVisual>());
                // Visuals held in _pasteVisuals are left out of the export.
                foreach (var v in MainCanvas.AllVisuals.OfType<BaseVisual>().Where(pv => !_pasteVisuals.Contains(pv)))
                {
                    // PDF 元素已在底图里，不再重画
                    if (v is PdfElementVisual) continue;
                    System.Windows.Media.DrawingGroup d = v.Drawing;
                    if (d == null) continue;
                    dc.DrawDrawing(d);
                }
                dc.Pop();
            }
            // The second Render call composites the annotations over the background already in the
            // same bitmap.
            rtb.Render(dvExport);

            return rtb;
        }

        /// <summary>
        /// The thin-line suspension lasts only for this render and is undone by the using block
        /// even if RenderPage throws.
        /// </summary>
        private System.Windows.Media.Imaging.RenderTargetBitmap RenderPageForExport(int dpi, double imageScale)
        {
            using (SuspendThinLineForRendering())
            {
                return RenderPage(dpi, imageScale);
            }
        }

        /// <summary>
        /// The encoder is chosen by extension, and any unlisted extension gets PNG bytes. JPEG is
        /// written at quality 95 and TIFF with LZW compression.
        /// </summary>
        private static void SaveBitmap(System.Windows.Media.Imaging.RenderTargetBitmap rtb, string path, string ext, int dpi = 96)
        {
            var writer = new BitmapFileWriter();
            bool isTiff = ext == ".tif" || ext == ".tiff";
            if (ext == ".jpg" || ext == ".jpeg")
                writer.encoder = new JpegBitmapEncoder { QualityLevel = 95 };
            else if (ext == ".bmp")
                writer.encoder = new BmpBitmapEncoder();
            else if (isTiff)
                writer.encoder = new TiffBitmapEncoder { Compression = TiffCompressOption.Lzw };
            else
                writer.encoder = new PngBitmapEncoder();

            // 按目标 DPI 重写位图元数据（像素不变）
            BitmapSource source = rtb;
            // A DPI of 96 or less than 1 keeps rtb as it is. Otherwise the pixels are copied
            // unchanged into a WriteableBitmap carrying the new DPI, using a buffer of stride ×
            // height bytes.
            if (dpi > 0 && dpi != 96)
            {
                var wb = new WriteableBitmap(rtb.PixelWidth, rtb.PixelHeight, dpi, dpi, PixelFormats.Pbgra32, null);
                wb.Lock();
                try
                {
                    rtb.CopyPixels(new Int32Rect(0, 0, rtb.PixelWidth, rtb.PixelHeight), wb.BackBuffer, wb.BackBufferStride * rtb.PixelHeight, wb.BackBufferStride);
                    wb.AddDirtyRect(new Int32Rect(0, 0, rtb.PixelWidth, rtb.PixelHeight));
                }
                finally
                {
                    wb.Unlock();
                }
                source = wb;
            }

            // TIFF frames are converted to Bgr24, which drops the alpha channel. Other formats
            // encode the Pbgra32 source directly.
            BitmapSource frameSource = isTiff ? new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0.0) : source;
            writer.encoder.Frames.Add(BitmapFrame.Create(frameSource));

            // The temp path is computed before writing so the finally block can delete a
            // half-written temp file. It is set to null after success, so nothing is deleted then.
            string tempPath = null;
            try
            {
                tempPath = AtomicFile.TempPathFor(path);
                AtomicFile.WriteAtomic(path, new Action<string>(writer.SaveToFile));
                tempPath = null;
            }
            finally
            {
                AtomicFile.TryDeleteTemp(tempPath);
            }
        }

        /// <summary>
        /// Installs the font resolver and flushes page data first. The only false return is for an
        /// opened PDF whose manager is not loaded; an image source goes to the image-to-PDF path.
        /// </summary>
        private bool SaveAsPdf(string path, double imageScale = 1.0, List<int> pages = null, bool isSaveAs = false, PdfSecurityOptions imagePdfSecurity = null)
        {
            SystemFontResolver.EnsureInstalled();
            SavePageData();
            GetPdfBaseBytes();
            if (_openedPdfBytes != null)
            {
                if (_pdfManager == null || !_pdfManager.IsLoaded)
                {
                    UiMessageBox.Show(this,
                        "PDF 文档当前处于不可用状态（上一步元素编辑应用失败），无法保存。\n\n请重新打开文件后再试。",
                        "无法保存", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            if (_openedPdfBytes != null)
                SaveAsPdfFromPdf(path, pages, isSaveAs);
            else
                SaveAsPdfFromImage(path, imageScale, isSaveAs, imagePdfSecurity);
            return true;
        }

        /// <summary>
        /// Puts a stream of N "q" operators in front of the page's content array and a stream of N
        /// "Q" after it. Content drawn on the page later then starts from the default graphics
        /// state even if the source leaves q/Q unbalanced. N = clamp(depth + 1, 4, 64): depth 2
        /// gives 4, depth 10 gives 11, depth 100 gives 64.
        /// </summary>
        private static void IsolatePageGraphicsStateForAnnotations(PdfSharp.Pdf.PdfDocument doc, PdfPage page)
        {
            var contents = page.Contents;
            if (contents == null)
                return;

            var elements = contents.Elements;
            int sourceQDepth = SourceStreamQDepth(page);
            int wrapCount = Math.Min(Math.Max(4, sourceQDepth + 1), 64);
            string prefix = string.Join("", Enumerable.Repeat("q\n", wrapCount));
            string suffix = string.Join("", Enumerable.Repeat("Q\n", wrapCount));

            var open = new PdfSharp.Pdf.Advanced.PdfContent(doc);
            open.CreateStream(System.Text.Encoding.ASCII.GetBytes(prefix));
            doc.Internals.AddObject(open);
            var close = new PdfSharp.Pdf.Advanced.PdfContent(doc);
            close.CreateStream(System.Text.Encoding.ASCII.GetBytes(suffix));
            doc.Internals.AddObject(close);

            elements.Insert(0, open.Reference);
            elements.Add(close.Reference);
        }

        /// <summary>
        /// Returns the deepest q/Q depth found across the page's content streams. On any exception
        /// it returns the maximum reached so far, 0 if nothing was scanned.
        /// </summary>
        private static int SourceStreamQDepth(PdfSharp.Pdf.PdfPage page)
        {
            int maxDepth = 0;
            try
            {
                var contents = page.Contents;
                if (contents == null)
                    return 0;

                var elements = contents.Elements;
                for (int i = 0; i < elements.Count; i++)
                {
                    var sdict = elements.GetDictionary(i);
                    var stream = sdict?.Stream;
                    if (stream == null)
                        continue;

                    // UnfilteredValue is the decoded stream, so q and Q appear as plain bytes.
                    // Empty or missing streams are skipped.
                    byte[] raw = stream.UnfilteredValue;
                    if (raw == null || raw.Length == 0)
                        continue;

                    maxDepth = Math.Max(maxDepth, ScanQDepth(raw));
                }
            }
            catch
            {
                return maxDepth;
            }

            return maxDepth;
        }

        /// <summary>
        /// Counts standalone q and Q operators outside literal strings, hex strings and comments.
        /// It returns the largest of the final depth, the peak depth and the deepest underflow. "q
        /// q Q" gives 2 (peak), and "Q Q q" gives 2 (underflow to -2).
        /// </summary>
        private static int ScanQDepth(byte[] raw)
        {
            int depth = 0, maxDepth = 0, minDepth = 0;
            int i = 0, n = raw.Length;
            while (i < n)
            {
                byte ch = raw[i];
                if (ch == '(') { i = SkipPdfLiteralString(raw, i); continue; }
                // "<<" starts a dictionary, not a hex string, so both bytes are skipped together;
                // ">>" needs no handling because bare ">" is not counted.
                if (ch == '<' && i + 1 < n && raw[i + 1] == '<') { i += 2; continue; }
                if (ch == '<') { i = SkipPdfUntil(raw, i, (byte)'>'); continue; }
                if (ch == '%') { i = SkipPdfUntil(raw, i, (byte)'\n'); continue; }

                bool isTok  = ch == 'q' || ch == 'Q';
                bool edgeL  = i == 0     || IsPdfTokenEdge(raw[i - 1]);
                bool edgeR  = i + 1 >= n || IsPdfTokenEdge(raw[i + 1]);
                // "/" counts as a token edge, so this extra check is what stops a name such as /Q
                // from being counted as an operator.
                bool noName = i == 0     || raw[i - 1] != (byte)'/';
                if (isTok && edgeL && edgeR && noName)
                {
                    if (ch == 'q') { depth++; if (depth > maxDepth) maxDepth = depth; }
                    else           { depth--; if (depth < minDepth) minDepth = depth; }
                }
                i++;
            }
            return Math.Max(Math.Max(depth, maxDepth), -minDepth);
        }

        /// <summary>
        /// These are the PDF whitespace and delimiter bytes that can border an operator.
        /// </summary>
        private static bool IsPdfTokenEdge(byte c) =>
            c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32 ||
            c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' ||
            c == '{' || c == '}' || c == '/' || c == '%';

        /// <summary>
        /// Skips a literal string with nested parentheses; a backslash skips the following byte.
        /// Returns the index after the closing parenthesis, or the array length if the string never
        /// closes.
        /// </summary>
        private static int SkipPdfLiteralString(byte[] raw, int i)
        {
            int depth = 1; i++;
            while (i < raw.Length && depth > 0)
            {
                byte c = raw[i];
                if (c == '\\') { i += 2; continue; }
                if (c == '(') depth++;
                else if (c == ')') depth--;
                i++;
            }
            return Math.Min(i, raw.Length);
        }

        /// <summary>
        /// Used for hex strings and comments. Returns the index after the end byte, or the length
        /// when no end byte follows.
        /// </summary>
        private static int SkipPdfUntil(byte[] raw, int i, byte end)
        {
            i++; // skip opening delimiter
            while (i < raw.Length && raw[i] != end) i++;
            return Math.Min(i + 1, raw.Length);
        }

        /// <summary>
        /// _saveProtectionPlan is used by one save only: it is cleared here, so the next save has
        /// no plan unless a new one is set.
        /// </summary>
        private void SaveAsPdfFromPdf(string path, List<int> pages, bool isSaveAs = false)
        {
            var saveAction = new PdfSaveAction();
            saveAction.preservation = _saveProtectionPlan;
            _saveProtectionPlan = null;

            // A null list means every page in order, counted by the manager or, without one, by a
            // probe open of the bytes.
            if (pages == null)
            {
                int pageCount;
                if (_pdfManager != null)
                {
                    pageCount = _pdfManager.GetPageCount();
                }
                else
                {
                    using (PdfSharp.Pdf.PdfDocument probe = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Import))
                    {
                        pageCount = probe.PageCount;
                    }
                }
                pages = Enumerable.Range(0, pageCount).ToList();
            }

            // The miss counters are reset so the notes below describe this save only.
            _wmVecMissedPages = 0;
            _imgVecMissed = 0;
            // Collects disposables created while drawing annotations. The outer finally disposes
            // them after the write, or after a failure.
            var stampIds = new List<IDisposable>();
            try
            {
                using (PdfSharp.Pdf.PdfDocument src = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Import))
                {
                    saveAction.dstDoc = new PdfSharp.Pdf.PdfDocument();
                    try
                    {
                        foreach (int pageIndex in pages)
                        {
                            // Source pages are imported in the order given in the list. An index
                            // outside the source range throws, and DoSave reports the exception.
                            PdfPage dstPage = saveAction.dstDoc.AddPage(src.Pages[pageIndex]);
                            if (dstPage.HasCropBox)
                            {
                                PdfRectangle crop = dstPage.CropBox;
                                // A crop box narrower or shorter than 1 pt is removed, so the page
                                // falls back to its MediaBox.
                                if (crop == null || crop.Width < 1.0 || crop.Height < 1.0)
                                    dstPage.Elements.Remove("/CropBox");
                            }

                            PdfPageGeometry.GetRotatedSize(dstPage, out double widthPt, out double heightPt);
                            int dispW = GetDisplaySize(widthPt, heightPt, PdfDisplayDpi).Item1;
                            // Example: if dispW were 816 for a 612 pt page, each display unit
                            // would map to 0.75 pt.
                            double ptPerDisplayPx = widthPt / dispW;
                            XMatrix pageMatrix = PdfPageGeometry.BuildPageMatrix(dstPage, ptPerDisplayPx);
                            List<BaseVisual> visuals = _pages.TryGetValue(pageIndex, out List<BaseVisual> stored) ? stored : new List<BaseVisual>();
                            // Pages with no stored visuals are copied as they are, without the q/Q
                            // wrapping.
                            if (visuals.Count != 0)
                            {
                                IsolatePageGraphicsStateForAnnotations(saveAction.dstDoc, dstPage);
                                using (XGraphics gfx = XGraphics.FromPdfPage(dstPage))
                                {
                                    // Save and Restore keep the page matrix limited to the
                                    // annotation drawing.
                                    XGraphicsState state = gfx.Save();
                                    gfx.MultiplyTransform(pageMatrix);
                                    DrawAnnotationsVector(gfx, 1.0, 1.0, visuals, stampIds);
                                    gfx.Restore(state);
                                }
                            }
                        }

                        // Outline, preserved security and then _pdfSecurity are applied in that
                        // order; _pdfSecurity also receives the index of the last page.
                        WriteOutlineToSavedDoc(saveAction.dstDoc, src, pages);
                        PdfSecurityReader.ApplySecuritySettings(saveAction.dstDoc, saveAction.preservation);
                        PdfSecurity.Apply(saveAction.dstDoc, _pdfSecurity, saveAction.dstDoc.PageCount - 1);
                        // _pendingTmpFile holds the temp path while writing. It is cleared only
                        // after success, so it stays set if WriteAtomic throws.
                        _pendingTmpFile = AtomicFile.TempPathFor(path);
                        AtomicFile.WriteAtomic(path, new Action<string>(saveAction.SaveWithPreservedSecurity));
                        _pendingTmpFile = null;
                    }
                    finally
                    {
                        // The destination document is disposed whether or not the write succeeded.
                        if (saveAction.dstDoc != null)
                            saveAction.dstDoc.Dispose();
                    }
                }
            }
            finally
            {
                foreach (IDisposable id in stampIds)
                    id.Dispose();
            }

            string securityNote = PdfSecurity.Describe(_pdfSecurity);
            string protectionNote = "";
            // A preserved plan is described first. Otherwise, for an encrypted source, the user is
            // warned that new encryption replaced the old one, or that the output is unencrypted
            // when the choice was DoNotPreserve.
            if (saveAction.preservation != null)
            {
                protectionNote = PdfSecurityReader.DescribePlan(saveAction.preservation);
            }
            else if (_sourceProtection != null && _sourceProtection.IsEncrypted)
            {
                if (_pdfSecurity != null && _pdfSecurity.EncryptEnabled)
                    protectionNote = PdfSecurityReader.ReplacedSecurityWarning();
                else if (_srcProtChoice == ProtectionChoice.DoNotPreserve)
                    protectionNote = PdfSecurityReader.NotEncryptedWarning();
            }

            string msg = isSaveAs ? "PDF 保存成功！（备份导出，当前编辑仍指向原文件）" : "PDF 保存成功！";
            string wmNote = WatermarkVecMissedNote();
            if (wmNote.Length > 0)
                msg = msg + "\n\n" + wmNote;
            string outlineNote = OutlineSaveMissedNote();
            if (outlineNote.Length > 0)
                msg = msg + "\n\n" + outlineNote;
            string imgNote = ImgVecMissedNote();
            if (imgNote.Length > 0)
                msg = msg + "\n\n" + imgNote;

            // Any non-empty note forces a box that cannot be suppressed. The security and
            // protection notes are appended after the watermark, outline and image notes.
            if (securityNote.Length > 0 || wmNote.Length > 0 || outlineNote.Length > 0 || protectionNote.Length > 0 || imgNote.Length > 0)
            {
                UiMessageBox.Show(this,
                    msg + (securityNote.Length > 0 ? "\n\n" + securityNote : "") + (protectionNote.Length > 0 ? "\n\n" + protectionNote : ""),
                    "保存", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            UiMessageBox.ShowSuppressible(this, msg,
                "保存", "save_pdf_done", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
