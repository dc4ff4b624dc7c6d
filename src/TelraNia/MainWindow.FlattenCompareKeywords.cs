/*
 * Provides three main-window features: baking the annotation layer into a new PDF, comparing two
 * PDFs without a UI, and batch keyword highlighting. For flattening, the click handler checks
 * preconditions, asks for confirmation and picks a protection plan and output path that is never
 * the source. FlattenToFile then pulls every page through a FlattenContext callback into
 * PdfExporter and reports the size change. CompareHeadless builds an optional page map, records
 * whole-page gaps on either side, and runs ScanPdfPageHeadless on each mapped pair through native
 * PDFium handles. The keyword scan runs one page per dispatcher turn, and the _kwhl* fields carry
 * its state, generation and document identity until FinishKeywordHighlightScan turns the hits into
 * visuals under a single undo command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Annotations;
using R = PdfSharp.Pdf.Content.Objects;
using PdfArray = PdfSharp.Pdf.PdfArray;
using PdfName = PdfSharp.Pdf.PdfName;
using PdfInteger = PdfSharp.Pdf.PdfInteger;
using Editing;
using History;
using Licensing;
using PdfTools;
using Rendering;

namespace TelraNia;

public partial class MainWindow : Window
{
    // ============================== 批注烘焙：把标注层画进页面像素，只写新文件 ==============================
    private void BtnFlatten_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently when FeatureGate.B(256) is false. FlattenToFile checks
        // FeatureGate.a(256) again and throws, so a caller that bypasses this handler still stops
        // before anything is written.
        if (!FeatureGate.B(256)) return;
        EnsureMarkdownPaginated("已切回分页视图：烘焙在分页画布上完成。");
        if (!HasOpenDocument)
        { UiMessageBox.Show(this, Localizer.T("请先打开一份文档，再烘焙为防篡改 PDF。"), Localizer.T("提示"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        SavePageData();
        var pageCount = FlattenPageCount();
        var confirm = Localizer.Tf("烘焙会逐页把标注层（图章、云线、尺寸等）画进页面像素，再包成一份新 PDF。只写新文件，原件不会被改动；文字不再能选中或搜索，标注也不能再单独编辑或删除；按 {0} dpi 出图，文件体积会变大。这一步不可逆，继续吗？（共 {1} 页）", PdfDisplayDpi, pageCount);
        // The confirmation is suppressible under the key "flatten_confirm". Any answer other than
        // Yes cancels before protection or path are chosen.
        if (UiMessageBox.ShowSuppressible(this, confirm, Localizer.T("烘焙为防篡改 PDF"), "flatten_confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes, null) != MessageBoxResult.Yes) return;

        if (!ResolveDerivedProtection(Localizer.T("烘焙为防篡改 PDF"), out var plan, out var keepSecurity, out var protectionNote)) return;
        // An explicit plan from ResolveDerivedProtection wins. Without one, the current document's
        // security is rebuilt from _pdfSecurity only when keepSecurity is true, and otherwise null
        // is passed on.
        var protection = plan ?? (keepSecurity ? PdfSecurity.BuildEncryptionSettings(_pdfSecurity) : null);

        var suggested = PdfExporter.ExportFileName(_openedFilePath);
        var dlg = new SaveFileDialog
        {
            Filter = LocFilter("PDF 文档|*.pdf"),
            Title = Localizer.T("烘焙为防篡改 PDF"),
            FileName = Path.GetFileNameWithoutExtension(suggested),
            InitialDirectory = string.IsNullOrEmpty(_openedFilePath) ? null : Path.GetDirectoryName(_openedFilePath),
            AddExtension = true,
            DefaultExt = "pdf",
            OverwritePrompt = false
        };
        if (dlg.ShowDialog(this) != true) return;
        // The extension is forced afterwards, e.g. "out.txt" becomes "out.pdf". For that reason
        // the dialog's own overwrite prompt is off, and the existence check below runs on this
        // final path.
        var outputPath = Path.ChangeExtension(dlg.FileName, ".pdf");

        // 绝不回写源文档
        if (PdfExporter.IsSameFile(outputPath, _openedFilePath))
        { UiMessageBox.Show(this, Localizer.T("不能把烘焙结果写回正在编辑的原件。请换一个文件名或目录——这是为了保护原件不被不可逆地改掉。"), Localizer.T("烘焙为防篡改 PDF"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The replace question comes only after the same-file check, so the opened original is
        // never offered for replacement.
        if (File.Exists(outputPath))
        {
            if (UiMessageBox.Show(this, Localizer.Tf("文件 {0} 已存在，是否要替换它？", Path.GetFileName(outputPath)), Localizer.T("烘焙为防篡改 PDF"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        }

        PdfExporter.SizeChange result;
        // Any exception from FlattenToFile ends the command with an error box, and the success
        // summary is not shown.
        try { result = FlattenToFile(outputPath, protection); }
        catch (Exception ex)
        { UiMessageBox.Show(this, Localizer.Tf("烘焙失败，没有写出任何文件：{0}", Localizer.Fit(ex.Message)), Localizer.T("烘焙为防篡改 PDF"), MessageBoxButton.OK, MessageBoxImage.Error); return; }

        UiMessageBox.ShowSuppressible(this,
            Localizer.Tf("已烘焙 {0} 页，输出为新文件（原件未改动）：", result.Pages) + "\r\n\r\n" + outputPath + "\r\n\r\n"
            + Localizer.T("体积：") + PdfExporter.FormatSizeChange(result.BeforeBytes, result.AfterBytes) + "\r\n"
            + Localizer.T("打开后标注与文字都已变成像素，不能再单独编辑、删除或选中。")
            + (string.IsNullOrEmpty(protectionNote) ? "" : "\r\n\r\n" + protectionNote),
            Localizer.T("烘焙为防篡改 PDF"), "flatten_done", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, null);
    }

    /// <summary>
    /// Uses the real page count only when PDF bytes and a loaded manager are both present, and
    /// never returns less than 1. Any other document is treated as a single page, and a loaded PDF
    /// reporting 0 pages also yields 1.
    /// </summary>
    private int FlattenPageCount()
    {
        if (_openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded)
            return Math.Max(1, _pdfManager.GetPageCount());
        return 1;
    }

    internal PdfExporter.SizeChange FlattenToFile(string outputPath, PdfSecurityPlan protection)
    {
        // FlattenToFile repeats the same-file and feature checks so that this internal entry point
        // refuses to write even when it is called without the click handler.
        var context = new FlattenContext { Owner = this };
        if (PdfExporter.IsSameFile(outputPath, _openedFilePath))
            throw new InvalidOperationException("不能覆盖正在编辑的原件");
        if (!FeatureGate.a(256))
            throw new InvalidOperationException("这一份授权里没有批注烘焙（bit256），本次没有写出任何文件");
        // Per the keyword handler's note, this merges pending element edits into the byte
        // snapshot. It runs before the size and page count are read, so "before" reflects the
        // merged bytes.
        if (_openedPdfBytes != null) GetPdfBaseBytes();
        // Tells the page callback whether pages come from a loaded PDF rather than from the canvas
        // alone.
        context.pdf = _openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded;
        var pageCount = FlattenPageCount();
        // The "before" size is the in-memory PDF length, falling back to the opened file's length,
        // or 0 when neither exists.
        long before = _openedPdfBytes != null ? _openedPdfBytes.Length : FileLengthOrZero(_openedFilePath);
        PdfExporter.WritePdfFromPageSource(outputPath, pageCount, context.GetExportPage, protection);
        // The "after" size is read back from disk; 0 means the file could not be measured.
        var after = FileLengthOrZero(outputPath);
        return new PdfExporter.SizeChange(pageCount, before, after);
    }

    private static long FileLengthOrZero(string path)
    {
        // Returns 0 for an empty path, a missing file, or any file-system exception instead of
        // throwing.
        try { return !string.IsNullOrEmpty(path) && File.Exists(path) ? new FileInfo(path).Length : 0L; }
        catch { return 0L; }
    }

    // ============================== 无界面比对两份 PDF ==============================
    internal static CompareReport CompareHeadless(PdfElementManager docA, PdfElementManager docB, CompareOptions opt, int currentPage)
    {
        // Null options fall back to CompareOptions.Default, and a document that is not loaded
        // counts as 0 pages. ExtraB first holds the plain surplus, e.g. A=10 and B=12 gives 2.
        // Once a page map exists, ExtraB is replaced by the number of unmapped B pages.
        var report = new CompareReport();
        var options = opt ?? CompareOptions.Default;
        var pagesA = docA != null && docA.IsLoaded ? docA.GetPageCount() : 0;
        var pagesB = docB != null && docB.IsLoaded ? docB.GetPageCount() : 0;
        report.PageCountA = pagesA;
        report.PageCountB = pagesB;
        report.ExtraB = Math.Max(0, pagesB - pagesA);

        int[] mapB = null;
        // For any other PageMap mode, mapB stays null and page i of A is paired with page i of B.
        if (options.PageMap == PageMapMode.Offset)
            mapB = PageAligner.OffsetIndexes(pagesA, pagesB, options.PageOffset);
        else if (options.PageMap == PageMapMode.AutoContent)
        {
            var featA = new PageAligner.PageElement[Math.Max(0, pagesA)];
            var featB = new PageAligner.PageElement[Math.Max(0, pagesB)];
            for (var i = 0; i < pagesA; i++) featA[i] = BuildPageFeat(docA, i);
            for (var i = 0; i < pagesB; i++) featB[i] = BuildPageFeat(docB, i);
            PageAligner.AlignmentResult align = null;
            // Alignment exceptions are swallowed. A null result, or a map whose length is not
            // pagesA, sets AlignFailed and leaves mapB null, so comparison falls back to index
            // pairing.
            try { align = PageAligner.ComputeMapping(featA, featB); }
            catch (Exception) { }
            if (align != null && align.MapB != null && align.MapB.Length == pagesA)
            {
                mapB = align.MapB;
                report.AlignLowConfidence = align.LowConfidence;
            }
            else report.AlignFailed = true;
        }

        if (mapB != null)
        {
            report.MapB = mapB;
            report.UnmappedB = new List<int>();
            var mapped = new bool[Math.Max(0, pagesB)];
            // Map entries of -1 or outside B's range mark nothing. Example: pagesB=4 and
            // mapB={0,2,3} give UnmappedB={1} and ExtraB=1.
            foreach (var b in mapB)
                if (b >= 0 && b < pagesB) mapped[b] = true;
            for (var i = 0; i < pagesB; i++)
                if (!mapped[i]) report.UnmappedB.Add(i);
            report.ExtraB = report.UnmappedB.Count;
        }

        report.Pages.AddRange(BuildComparePageListEx(options, pagesA, pagesB, currentPage, out var specIgnored, out var specDropped));
        report.SpecIgnored = specIgnored;
        if (specDropped != null && specDropped.Count > 0) report.SpecDropped = specDropped;
        // Requested pages outside A are dropped. If nothing is left and A has pages, page 0 is
        // compared.
        report.Pages.RemoveAll(p => p < 0 || p >= pagesA);
        if (report.Pages.Count == 0 && pagesA > 0) report.Pages.Add(0);

        // B 中没有对应页的页：整页记为「B 独有」，挂在映射位置之前最近的 A 页上
        if (mapB != null && report.UnmappedB != null && report.UnmappedB.Count > 0 && report.Pages.Count > 0
            && docA != null && docA.IsLoaded && docB != null && docB.IsLoaded)
        {
            // Only the unmapped pages returned by TrimOutsideAnchors get an item; the rest land in
            // UnmappedBOutOfRange. The anchor is the last listed A page whose mapped B index is
            // below pageB, defaulting to the first listed page. Example: Pages {0,1,2}, mapB
            // {0,2,3}, pageB 1 gives anchor 0, because only page 0 maps below 1.
            foreach (var pageB in PageAligner.TrimOutsideAnchors(report.Pages, mapB, pagesA, report.UnmappedB, out report.UnmappedBOutOfRange))
            {
                var anchor = report.Pages[0];
                foreach (var pa in report.Pages)
                {
                    var mb = pa >= 0 && pa < mapB.Length ? mapB[pa] : -1;
                    if (mb >= 0 && mb < pageB) anchor = pa;
                }
                if (anchor < 0 || anchor >= pagesA) continue;
                var (wa, ha) = docA.GetPageSizePt(anchor);
                var (wb, hb) = docB.GetPageSizePt(pageB);
                // BoxA and BoxB both span A's page size, while B's true size is kept in BoxBRaw
                // and PageWB/PageHB.
                var item = new DiffItem
                {
                    Page = anchor,
                    PageB = pageB,
                    Kind = DiffKind.OnlyInB,
                    Content = ContentKind.Region,
                    BoxA = new Rect(0, 0, wa, ha),
                    BoxB = new Rect(0, 0, wa, ha),
                    BoxBRaw = new Rect(0, 0, wb, hb),
                    PageWA = wa,
                    PageHA = ha,
                    PageWB = wb,
                    PageHB = hb,
                    Reason = Localizer.Tf("B 第 {0} 页没有对应页，整页记为「B 独有」", pageB + 1)
                };
                // Counts grow for every item, even past the cap. Items stops at CompareMaxItems
                // and sets Truncated instead.
                report.Counts[(int)item.Kind]++;
                if (report.Items.Count < CompareMaxItems) report.Items.Add(item);
                else report.Truncated = true;
            }
        }

        foreach (var pa in report.Pages)
        {
            // Without a map, pb equals pa even when B is shorter; the scan then loads only A's
            // page. The OnlyInA item is produced only when a map exists and gives -1.
            var pb = mapB == null ? pa : pa >= 0 && pa < mapB.Length ? mapB[pa] : -1;
            if (mapB != null && pb < 0 && docA != null && docA.IsLoaded && pa < pagesA)
            {
                var (w, h) = docA.GetPageSizePt(pa);
                var item = new DiffItem
                {
                    Page = pa,
                    PageB = -1,
                    Kind = DiffKind.OnlyInA,
                    Content = ContentKind.Region,
                    BoxA = new Rect(0, 0, w, h),
                    BoxB = new Rect(0, 0, w, h),
                    PageWA = w,
                    PageHA = h,
                    PageWB = w,
                    PageHB = h,
                    Reason = Localizer.T("B 没有对应页")
                };
                report.Counts[(int)item.Kind]++;
                if (report.Items.Count < CompareMaxItems) report.Items.Add(item);
                else report.Truncated = true;
            }
            else
            {
                // A page that fails is recorded in FailedPages, and the loop moves on to the
                // remaining pages.
                var pageItems = ScanPdfPageHeadless(docA, docB, pa, options, mapB, out var truncated, out var failed);
                if (truncated) report.Truncated = true;
                if (failed)
                {
                    if (report.FailedPages == null) report.FailedPages = new List<int>();
                    report.FailedPages.Add(pa);
                }
                foreach (var item in pageItems)
                {
                    report.Counts[(int)item.Kind]++;
                    // Identical pairs are counted but never listed.
                    if (item.Kind == DiffKind.Identical) continue;
                    if (report.Items.Count >= CompareMaxItems) report.Truncated = true;
                    else report.Items.Add(item);
                }
            }
        }

        // Orders items by A page, then by top edge, then by left edge of BoxA.
        report.Items.Sort((x, y) =>
        {
            var c = x.Page.CompareTo(y.Page);
            if (c != 0) return c;
            c = x.BoxA.Y.CompareTo(y.BoxA.Y);
            return c != 0 ? c : x.BoxA.X.CompareTo(y.BoxA.X);
        });
        return report;
    }

    private static List<DiffItem> ScanPdfPageHeadless(PdfElementManager docA, PdfElementManager docB, int pi, CompareOptions opt, int[] mapB, out bool truncated, out bool failed)
    {
        // Either side may be absent; each diff's PageB is -1 when B's page was not loaded. Any
        // exception sets failed and returns an empty list. The finally block closes whichever
        // native handles were opened, text pages before their pages.
        truncated = false;
        failed = false;
        var empty = new List<DiffItem>();
        var pb = mapB == null ? pi : pi >= 0 && pi < mapB.Length ? mapB[pi] : -1;
        IntPtr pageA = IntPtr.Zero, pageB = IntPtr.Zero, textA = IntPtr.Zero, textB = IntPtr.Zero;
        try
        {
            if (docA != null && docA.IsLoaded && pi < docA.GetPageCount())
                pageA = PdfNativeApi.FPDF_LoadPage(docA.DocHandle, pi);
            if (docB != null && docB.IsLoaded && pb >= 0 && pb < docB.GetPageCount())
                pageB = PdfNativeApi.FPDF_LoadPage(docB.DocHandle, pb);
            // With neither page loaded there is nothing to compare. The finally block still runs,
            // but every handle is zero.
            if (pageA == IntPtr.Zero && pageB == IntPtr.Zero) return empty;

            var wa = pageA != IntPtr.Zero ? PdfNativeApi.FPDF_GetPageWidth(pageA) : 0d;
            var ha = pageA != IntPtr.Zero ? PdfNativeApi.FPDF_GetPageHeight(pageA) : 0d;
            var wb = pageB != IntPtr.Zero ? PdfNativeApi.FPDF_GetPageWidth(pageB) : 0d;
            var hb = pageB != IntPtr.Zero ? PdfNativeApi.FPDF_GetPageHeight(pageB) : 0d;
            double offX = 0, offY = 0;
            // The anchor offset plus the user offset is computed only when both pages exist, and
            // it is applied to B's items alone.
            if (pageA != IntPtr.Zero && pageB != IntPtr.Zero)
            {
                AnchorOffset(opt.Anchor, wa, ha, wb, hb, out offX, out offY);
                offX += opt.OffsetX;
                offY += opt.OffsetY;
            }
            var rotA = pageA != IntPtr.Zero ? PdfNativeApi.FPDFPage_GetRotation(pageA) : 0;
            var rotB = pageB != IntPtr.Zero ? PdfNativeApi.FPDFPage_GetRotation(pageB) : 0;
            textA = pageA != IntPtr.Zero ? PdfNativeApi.FPDFText_LoadPage(pageA) : IntPtr.Zero;
            textB = pageB != IntPtr.Zero ? PdfNativeApi.FPDFText_LoadPage(pageB) : IntPtr.Zero;

            // One cache is shared by both sides. Its PathBudgetSkipped count marks the page as
            // truncated.
            var cache = new PageItemCache();
            var itemsA = CollectPageItems(pageA, textA, rotA, wa, ha, 0d, 0d, opt.CompareImagePixels, cache);
            var itemsB = CollectPageItems(pageB, textB, rotB, wb, hb, offX, offY, opt.CompareImagePixels, cache);
            if (itemsA.Count >= CompareMaxItems || itemsB.Count >= CompareMaxItems) truncated = true;
            if (cache.PathBudgetSkipped > 0) truncated = true;

            var diffs = PairPage(pi, itemsA, itemsB, opt.PosTolPt);
            // Pixel comparison needs both pages. It receives the image counts of each side and can
            // also flag truncation.
            if (opt.CompareImagePixels && pageA != IntPtr.Zero && pageB != IntPtr.Zero)
            {
                var imagesA = 0;
                var imagesB = 0;
                foreach (var it in itemsA)
                    if (it.Content == ContentKind.Image) imagesA++;
                foreach (var it in itemsB)
                    if (it.Content == ContentKind.Image) imagesB++;
                diffs = ApplyImagePixelDiffs(diffs, docA.DocHandle, pageA, rotA, docB.DocHandle, pageB, rotB, opt.PosTolPt, imagesA, imagesB, wa, ha, wb, hb, out var pixelTruncated, out var pixelSkipped);
                if (pixelTruncated) truncated = true;
                if (pixelSkipped > 0) truncated = true;
            }
            foreach (var d in diffs)
                d.PageB = pageB != IntPtr.Zero ? pb : -1;
            return diffs;
        }
        catch (Exception)
        {
            failed = true;
            return empty;
        }
        finally
        {
            if (textA != IntPtr.Zero) PdfNativeApi.FPDFText_ClosePage(textA);
            if (textB != IntPtr.Zero) PdfNativeApi.FPDFText_ClosePage(textB);
            if (pageA != IntPtr.Zero) PdfNativeApi.FPDF_ClosePage(pageA);
            if (pageB != IntPtr.Zero) PdfNativeApi.FPDF_ClosePage(pageB);
        }
    }

    // ============================== 批量高亮关键词：逐页扫描（异步）+ 一次性应用 ==============================
    private void BtnKeywordHighlight_Click(object sender, RoutedEventArgs e)
    {
        if (!FeatureGate.B(2)) { UiMessageBox.Show(this, Localizer.T("批量高亮标注属于 Pro 功能（大图拭除 / 批量脱敏）。当前授权不含这一位，手工高亮仍可照常使用。"), Localizer.T("批量高亮标注"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // A second click while a scan is running is ignored.
        if (_kwhlRunning) return;
        if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded || _openedPdfBytes == null)
        { UiMessageBox.Show(this, Localizer.T("请先打开一份 PDF 文档。"), Localizer.T("批量高亮标注"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var dlg = new KeywordDialog { Owner = this };
        if (dlg.ShowDialog() != true) return;
        _kwhlRules = dlg.Rules;
        _kwhlColor = dlg.HighlightColor;

        // 先把挂起的 PDF 元素编辑合入字节快照，再拿文档句柄
        try { GetPdfBaseBytes(); }
        catch (Exception ex) { UiMessageBox.Show(this, Localizer.Tf("挂起的 PDF 元素编辑应用失败，批量高亮未执行：{0}", ex.Message), Localizer.T("批量高亮标注"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The state is checked again because the merge step may leave no loaded document.
        if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded || _openedPdfBytes == null)
        { UiMessageBox.Show(this, Localizer.T("文档已关闭，批量高亮已中止。"), Localizer.T("批量高亮标注"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var pageCount = Math.Max(0, _pdfManager.GetPageCount());
        if (pageCount == 0) { UiMessageBox.Show(this, Localizer.T("这份 PDF 一页都没有。"), Localizer.T("批量高亮标注"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        _kwhlResults = new List<PageMatches>();
        _kwhlFailedPages = 0;
        _kwhlRunning = true;
        // The generation and the captured bytes, handle and open sequence identify this scan.
        // Every later step compares against them.
        var gen = ++_kwhlGen;
        _kwhlDocBytes = _openedPdfBytes!;
        _kwhlDocHandle = _pdfManager.DocHandle;
        _kwhlOpenSeq = _openSeq;
        Mouse.OverrideCursor = Cursors.Wait;
        LblStatusSel.Text = Localizer.Tf("正在扫描关键词…（{0}/{1} 页）", 0, pageCount);
        // The first page is scanned synchronously; each later page is queued by the step before
        // it.
        KeywordHighlightScanStep(0, gen, pageCount);
    }

    /// <summary>逐页扫描一步：扫完一页让出一拍再扫下一页。每步先校验世代与文档身份，不符即止，不碰任何 PDFium 句柄。</summary>
    private void KeywordHighlightScanStep(int k, int gen, int total)
    {
        // r is true when a step handed off to the next one, or found a newer generation that owns
        // the shared state. In every other exit the finally block clears the running flag and the
        // wait cursor.
        var r = false;
        try
        {
            if (gen != _kwhlGen) { r = true; return; }
            if (!KeywordHighlightDocAlive())
            {
                EndKeywordHighlight(gen, Localizer.T("文档已关闭或切换，批量高亮已中止。"));
                return;
            }
            if (k >= total) { FinishKeywordHighlightScan(gen); return; }

            PageMatches f1;
            // A failing page counts as failed and is stored without a text layer, so it also
            // counts toward the summary's no-text pages.
            try { f1 = PageSearcher.Search(_pdfManager.DocHandle, k, _kwhlRules!); }
            catch (Exception)
            { _kwhlFailedPages++; f1 = new PageMatches { PageIndex0 = k, HasTextLayer = false }; }  // 单页扫描失败不影响整次
            _kwhlResults!.Add(f1);

            // The status refreshes on pages 0, 8, 16 and so on, plus the last page, so the label
            // does not update on every step.
            if ((k & 7) == 0 || k == total - 1) LblStatusSel.Text = Localizer.Tf("正在扫描关键词…（{0}/{1} 页）", k + 1, total);
            // Background priority lets input and rendering run between pages.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => KeywordHighlightScanStep(k + 1, gen, total)));
            r = true;
        }
        catch (Exception ex)
        {
            // An unexpected error drops all partial results. The finally block then ends the run.
            _kwhlResults = null;
            LblStatusSel.Text = Localizer.Tf("批量高亮扫描中断：{0}", ex.Message);
        }
        finally
        {
            if (!r) { _kwhlRunning = false; Mouse.OverrideCursor = null; }
        }
    }

    /// <summary>扫描开始时的文档仍在：同一份字节、同一个句柄、同一次打开。</summary>
    private bool KeywordHighlightDocAlive()
    {
        // The == on the byte arrays is reference equality, so any new snapshot array counts as a
        // different document even if its content matches.
        return HasPdfDocument && _pdfManager != null && _pdfManager.IsLoaded
            && _openedPdfBytes == _kwhlDocBytes
            && _pdfManager.DocHandle == _kwhlDocHandle
            && _openSeq == _kwhlOpenSeq;
    }

    /// <summary>递增世代让排队中的扫描步自然熄火；正在扫描时一并清掉扫描状态。</summary>
    private void InvalidateKeywordHighlightScan()
    {
        // The generation always advances, so queued steps stop at their first check. Scan state is
        // cleared only while a scan is running.
        _kwhlGen++;
        if (!_kwhlRunning) return;
        _kwhlRunning = false;
        _kwhlResults = null;
        _kwhlRules = null;
        _kwhlDocBytes = null;
        _kwhlDocHandle = IntPtr.Zero;
        _kwhlOpenSeq = -1;
        Mouse.OverrideCursor = null;
    }

    /// <summary>扫描结束：汇总后征得确认，把命中落成 HighlightVisual（当前页进画布，其他页挂进 _pages），整批记为一条撤销。</summary>
    private void FinishKeywordHighlightScan(int gen)
    {
        // A stale generation means this scan was superseded, and its results are left alone.
        if (gen != _kwhlGen) return;
        Mouse.OverrideCursor = null;
        _kwhlRunning = false;
        var pagesWithHits = _kwhlResults.Count(d => d.Hits.Count > 0);
        var hitCount = _kwhlResults.Sum(d => d.Hits.Count);
        var noTextPages = _kwhlResults.Count(d => !d.HasTextLayer);
        // cappedPages counts results whose TimedOut flag is set.
        var cappedPages = _kwhlResults.Count(d => d.TimedOut);
        var failedPages = _kwhlFailedPages;

        if (hitCount == 0)
        {
            var msg = noTextPages > 0
                ? Localizer.Tf("没有找到匹配；另有 {0} 页没有文字层（扫描件），不参与高亮。", noTextPages)
                : Localizer.T("没有找到匹配。");
            if (failedPages > 0) msg = msg + "\n" + Localizer.Tf("另有 {0} 页扫描失败，已跳过。", failedPages);
            LblStatusSel.Text = msg;
            return;
        }

        var prompt = Localizer.Tf("在 {0} 页找到 {1} 处匹配，将逐处落成荧光条标注（不改文档内容，可用一次撤销整批回退）。继续吗？", pagesWithHits, hitCount);
        if (noTextPages > 0) prompt = prompt + "\n" + Localizer.Tf("另有 {0} 页没有文字层（扫描件），不参与高亮。", noTextPages);
        if (cappedPages > 0) prompt = prompt + "\n" + Localizer.Tf("{0} 页的扫描触发单页上限或超时，该页只取了前 " + 4000 + " 处。", cappedPages);
        if (failedPages > 0) prompt = prompt + "\n" + Localizer.Tf("另有 {0} 页扫描失败，已跳过。", failedPages);
        if (UiMessageBox.Show(this, prompt, Localizer.T("批量高亮标注"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            LblStatusSel.Text = Localizer.T("已取消，没有落任何高亮。");
            return;
        }

        // All visuals are built before the canvas is touched. A page is kept only if at least one
        // hit produced a non-empty band.
        var items = new List<KeyValuePair<int, List<HighlightVisual>>>();
        var cur = _currentPage;
        foreach (var dr in _kwhlResults)
        {
            if (dr.Hits.Count == 0) continue;
            var vl = new List<HighlightVisual>();
            foreach (var h in dr.Hits)
            {
                // 命中矩形（PDF 点）→画布坐标，上下各放宽 2 点成荧光条
                var bands = new List<Rect>();
                var full = Rect.Empty;
                foreach (var r in h.LineRects)
                {
                    var cr = KeywordHighlightToCanvas(dr.PageIndex0, r);
                    if (cr.IsEmpty || cr.Width <= 0 || cr.Height <= 0) continue;
                    // Each band grows 2 units above and below, e.g. y=100, h=12 becomes y=98,
                    // h=16.
                    var b = new Rect(cr.X, cr.Y - 2, cr.Width, cr.Height + 4);
                    bands.Add(b);
                    // full is the union of all of a hit's bands, so a hit spanning several lines
                    // gets one P1/P2 box.
                    full = full.IsEmpty ? b : Rect.Union(full, b);
                }
                if (bands.Count == 0) continue;
                var v = new HighlightVisual { P1 = full.TopLeft, P2 = full.BottomRight, Bands = bands, FillColor = _kwhlColor };
                v.Render();
                vl.Add(v);
            }
            if (vl.Count == 0) continue;
            items.Add(new KeyValuePair<int, List<HighlightVisual>>(dr.PageIndex0, vl));
        }
        if (items.Count == 0)
        {
            LblStatusSel.Text = Localizer.T("没有落任何高亮（命中矩形换算后全为空）。");
            return;
        }

        foreach (var kv in items)
            foreach (var v in kv.Value)
            {
                // Hits on the current page go straight to the canvas. Other pages get them
                // appended to their _pages list, which is created if missing.
                if (kv.Key == cur) MainCanvas.AddVisual(v);
                else
                {
                    if (!_pages.TryGetValue(kv.Key, out var lst)) { lst = new List<BaseVisual>(); _pages[kv.Key] = lst; }
                    lst.Add(v);
                }
            }

        var swapper = new HighlightPageSwapper { Owner = this };
        // The snapshot copies each page's list, so undo and redo act on exactly the visuals added
        // here.
        swapper.snapshot = items.Select(kv => new KeyValuePair<int, List<HighlightVisual>>(kv.Key, new List<HighlightVisual>(kv.Value))).ToList();
        // RemoveHighlights and AddHighlights are wrapped into one whole-document command, so one
        // undo reverts the whole batch.
        AnnotationUndoCommand command = new AnnotationActionCommand(new Action(swapper.RemoveHighlights), new Action(swapper.AddHighlights)) { WholeDocument = true, Page = -1 };
        Record(command);
        MarkDirty();
        var total = swapper.snapshot.Sum(kv => kv.Value.Count);
        LblStatusSel.Text = Localizer.Tf("已高亮 {0} 页共 {1} 处（一次撤销整批回退）", swapper.snapshot.Count, total);
        _kwhlResults = null;
    }
}
