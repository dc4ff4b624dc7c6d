/*
 * Handles saving, the version and update status bar, startup tasks and printing for the main
 * window. Save routes each document kind either to a save-as path or to writing back the opened
 * file, and shows one-time explanations when it cannot overwrite. Update settings are cached
 * behind a loaded flag, which callers clear to force a reread. Printing renders pages to bitmaps,
 * either whole pages through a page paginator or sheet by sheet from a layout dialog. Startup work
 * is guarded by one-shot flags so each step runs at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelraNia.Widgets;
using Rendering;
using Path = System.IO.Path;
namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The checks run in order and the first match wins: Markdown source, DXF, multi-frame
        /// image, never-saved document, converted annotations, and only then a write back to the
        /// opened file. Because of this order, a Markdown or DXF document never reaches the
        /// overwrite branch, even when an opened path is set.
        /// </summary>
        private void BtnSave_Click(object s, RoutedEventArgs e)
        {
            // Markdown源文件：没有可写回的 PDF 原文件，「保存」= 另存为 PDF
            // （默认 .md 同目录，文件名=md名+_已标注.pdf）。
            if (!string.IsNullOrEmpty(_mdSourcePath)) { SaveMarkdownAsPdf(); return; }

            // The false argument is the same one the plain Save As button passes, while the
            // new-file cases below pass true.
            if (IsDxfDocument) { SaveAsCore(false); return; }          // DXF → 始终另存为 PDF

            // 多页 TIFF → 保存 = 另存为
            if (_imgFrameCount > 1) { BtnSaveAs_Click(s, e); return; }

            if (string.IsNullOrEmpty(_openedFilePath)) { SaveAsCore(true); return; }
            // The explanation shows at most once per window. Every save that still needs it keeps
            // going through save-as.
            if (NeedsAnnotSaveAs) { ExplainAnnotSaveAsOnce(); SaveAsCore(true); return; }  // 有签名/原批注转换时保存=另存
            DoSave(_openedFilePath, false, PdfDisplayDpi, 1.0, null, null);              // ← 保存 = 回写原文件
        }

        /// <summary>
        /// Saves a Markdown source as a new PDF next to it. The default name is the source name
        /// plus a localized suffix, so a.md becomes a plus the suffix plus .pdf.
        /// </summary>
        private void SaveMarkdownAsPdf()
        {
            string name = Path.GetFileNameWithoutExtension(_mdSourcePath);
            string dir = Path.GetDirectoryName(_mdSourcePath) ?? "";
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = LocFilter("PDF 文档|*.pdf"),
                FileName = name + Localizer.T("_已标注") + ".pdf",
                InitialDirectory = string.IsNullOrEmpty(dir) ? null : dir,
                AddExtension = true,
                DefaultExt = "pdf",
                OverwritePrompt = false,
                Title = Localizer.T("另存为 PDF")
            };
            // Any dialog result other than true, including null, cancels the save without changing
            // anything.
            if (sfd.ShowDialog() != true) return;
            string path = sfd.FileName;
            // The extension is appended here, so the final path can differ from the one the dialog
            // checked. This is why the dialog's own overwrite prompt is off and the existence
            // check is done below on the final path.
            if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) path += ".pdf";
            if (File.Exists(path) && UiMessageBox.Show(this, "文件 " + Path.GetFileName(path) + " 已存在，是否要替换它？", "另存为 PDF", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The document is marked clean and the title refreshed only when DoSave reports
            // success. A failed write leaves the document dirty.
            if (DoSave(path, true, PdfDisplayDpi, 1.0, null, null)) { Dirty = false; UpdateWindowTitle(); }
        }

        /// <summary>
        /// Shows the explanation once. The flag is set before the box opens, so a second save while
        /// the box is showing does not show it again.
        /// </summary>
        private void ExplainAnnotSaveAsOnce()
        {
            if (_annotSaveAsExplained) return;
            _annotSaveAsExplained = true;
            // The signature note is added only when the document is flagged as carrying a
            // signature. Otherwise an empty string is appended.
            string sigNote = _annotDocHasSignature
                ? "\n另外：这份文档里有电子签名。转换后的新文件不再能通过签名校验（签名校验的就是「内容没被改动」），原件里的签名保持原样、不受影响。"
                : "";
            UiMessageBox.Show(this,
                "这份文档里有 Adobe 等外部程序写入的批注，已经转成本程序可编辑的对象。\n\n" +
                "转换会把文档里的那些原批注摘掉，所以第一次「保存」不会覆盖原文件，会改为另存为新文件" +
                "——原文件（包括可能存在的电子签名）保持原样；之后保存直接写入这个新文件。\n" +
                "另存出的新文件里放的是转换后的对象，外观按近似规则重画（文本框大小由文字度量反推、高亮用半透明填充代替正片叠底、波浪线用直线段近似）。" + sigNote,
                "改为另存为新文件", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Same once-only pattern as the save-as explanation, with a separate flag, so either
        /// message can appear once independently of the other.
        /// </summary>
        private void ExplainAnnotFlushFailOnce()
        {
            if (_annotFlushFailExplained) return;
            _annotFlushFailExplained = true;
            UiMessageBox.Show(this,
                "保存前的「批注摘除固化」这一步失败了，这次写出的文件里可能仍带着已转换批注的原件，" +
                "用其它程序打开会在那些位置看到重影（本程序画布上已摘掉）。重新保存通常会自动重试成功。",
                "批注固化失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e) => ShowUpdateDialog(false);

        /// <summary>
        /// Reads the update URL and auto-check flag from settings only when they are not already
        /// cached. Callers clear the loaded flag first to force a fresh read.
        /// </summary>
        private void EnsureUpdateSettings()
        {
            if (_updLoaded) return;
            _updLoaded = true;
            var st = AppSettings.Load();
            _updUrl = AppSettings.Get(st, "update_url", "https://updates.example/version.json");
            // When the key is absent, auto-check defaults to on.
            _updAuto = AppSettings.GetBool(st, "auto_check", true);         // 默认开（内置默认地址就能用）
        }


        private void LblStatusVersion_Click(object sender, MouseButtonEventArgs e) => ShowUpdateDialog(true);

        /// <summary>
        /// Opening from the status bar (runCheck true) also marks the new-version notice as seen,
        /// which hides it in UpdateVersionLabel. The stamp signer is captured before the dialog,
        /// because the dialog may change the license and ApplyLicenseChanges compares before and
        /// after.
        /// </summary>
        private void ShowUpdateDialog(bool runCheck)
        {
            if (runCheck) _updNoticeAcked = true;        // 用户主动来看过更新了，状态栏提示就此熄灭
            string signBefore = DefaultStampSign();
            // The callback stores any server version info that the dialog obtains and refreshes
            // the label immediately.
            AboutDialog.ShowFor(this, runCheck, info => { _srvInfo = info; UpdateVersionLabel(); });
            // The cache is cleared and reloaded after the dialog closes, so settings edited inside
            // the dialog take effect.
            _updLoaded = false;                          // 设置可能在对话框里改过
            EnsureUpdateSettings();
            UpdateVersionLabel();
            ApplyLicenseChanges(signBefore);
        }

        // 激活/清空授权后让「授权方」跟着换，但只动还指着以前默认值的那个元件（用户手填的不动）。
        private void ApplyLicenseChanges(string signBefore)
        {
            // The stamp definition's Sign is replaced only when the default changed and the stored
            // value still equals the old default. A value the user typed, or a missing stamp
            // definition, is left alone.
            string signAfter = DefaultStampSign();
            if (signAfter != signBefore &&
                _defs.TryGetValue(DefKey("图章"), out var stampDef) &&
                stampDef.TryGetValue("Sign", out var cur) &&
                cur is string curStr && curStr == signBefore)
                stampDef["Sign"] = signAfter;
        }

        /// <summary>
        /// Builds the version text, colour and tooltip from any cached server info. It must run
        /// before UpdatePageSizeLabel, which it calls last, because that method hides the page size
        /// whenever this label is visible.
        /// </summary>
        private void UpdateVersionLabel()
        {
            if (LblStatusVersion == null) return;
            // A version counts as new only when server info exists and AppVersion reports its
            // version as newer. Null info always shows the plain version.
            bool hasNew = _srvInfo != null && AppVersion.IsNewer(_srvInfo.Version);
            LblStatusVersion.Text = hasNew
                ? Localizer.Fit(AppVersion.Display + " → 发现 v" + (_srvInfo.Version ?? "").Trim())
                : AppVersion.Display;
            LblStatusVersion.Foreground = hasNew ? ThemeBrushes.BrushAccentHover : ThemeBrushes.BrushTextSub;
            LblStatusVersion.ToolTip = hasNew
                ? Localizer.Fit("新版本 v" + (_srvInfo.Version ?? "").Trim() + " 已发布：点一下打开「版本与版权信息」，看说明与下载地址")
                : Localizer.Fit("当前版本 " + AppVersion.Display + "。点一下打开「版本与版权信息」的「版本更新」页：立即检测、启动时自动检测开关、服务器地址");

            // 状态栏提示「发现新版本」，用户看过后不再显示。
            LblStatusVersion.Visibility = (hasNew && !_updNoticeAcked) ? Visibility.Visible : Visibility.Collapsed;
            UpdatePageSizeLabel();
        }

        /// <summary>当前页纸张宽×高（mm）；无文档或不适用时隐藏。</summary>
        private void UpdatePageSizeLabel()
        {
            // The page-size and version labels share the status bar slot. The version notice takes
            // priority over the page size.
            if (LblStatusPageSize == null) return;
            if (LblStatusVersion != null && LblStatusVersion.Visibility == Visibility.Visible)
            {
                LblStatusPageSize.Visibility = Visibility.Collapsed;   // 新版本提示时隐藏纸张尺寸
                return;
            }

            // Hidden with no document, when the canvas is not shown, in Markdown flow view, or
            // when the size cannot be worked out.
            if (!HasOpenDocument || CanvasBorder.Visibility != Visibility.Visible || MdFlowActive ||
                !TryGetPageSizeMm(out double wMm, out double hMm))
            {
                LblStatusPageSize.Visibility = Visibility.Collapsed;
                return;
            }
            // Rounded to whole millimetres. A4 shows as 210 × 297 mm.
            LblStatusPageSize.Text = string.Format("{0:F0} × {1:F0} mm", wMm, hMm);
            LblStatusPageSize.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Converts the current page's canvas size back to points by dividing by the scale, then
        /// from points to millimetres. For example, 595.28 pt / 72 × 25.4 ≈ 210.0 mm.
        /// </summary>
        private bool TryGetPageSizeMm(out double wMm, out double hMm)
        {
            wMm = hMm = 0;
            if (!WatermarkPageGeometry(_currentPage, out double pageW, out double pageH, out double scale))
                return false;
            // The negated comparisons also reject a NaN scale, since NaN > 0 is false. A zero or
            // negative scale would otherwise divide into an infinite or negative size.
            if (!(scale > 0) || double.IsNaN(pageW) || double.IsNaN(pageH)) return false;
            double wPt = pageW / scale;
            double hPt = pageH / scale;
            if (!(wPt > 0) || !(hPt > 0)) return false;
            wMm = wPt / 72.0 * 25.4;
            hMm = hPt / 72.0 * 25.4;
            // The final check rejects zero and infinite results, so the label never shows a
            // non-finite size.
            return wMm > 0 && hMm > 0 && !double.IsInfinity(wMm) && !double.IsInfinity(hMm);
        }

        /// <summary>启动时打开双击关联过来的文件（只一次）。
        /// 已有打开的文档或启动参数无路径时只刷新界面。</summary>
        private void OpenStartupFile()
        {
            // One-shot: later calls return at once, even if the first call found no path.
            if (_startupFileTried) return;
            _startupFileTried = true;
            var app = Application.Current as App;
            string path = app?.StartupFilePath;
            // Cleared before opening, so the pending flag stays false even if OpenFile fails.
            _startupFilePending = false;     // 已在此处理，不必再补开
            // A document that is already open takes precedence over the startup path. Only the
            // file UI is refreshed in that case.
            if (string.IsNullOrEmpty(path) || !string.IsNullOrEmpty(_openedFilePath))
            {
                UpdateFileUI(false);
                return;
            }
            OpenFile(path);
        }

        // 后台线程同步文档图标，不影响首屏与渲染。
        private void StartupDocIconSync()
        {
            if (_docIconLoopStarted) return;
            _docIconLoopStarted = true;
            // The catch covers only starting the task. An exception thrown inside Ping stays in
            // the discarded Task and does not reach this handler.
            try { System.Threading.Tasks.Task.Run(() => DocIconSync.Ping()); } catch { /* 忽略：图标问题不阻断其它操作 */ }
        }

        /// <summary>首屏就绪后再启动 PDFsharp 预热；已有文档或已加载时跳过。</summary>
        private void StartupPdfSharpWarmup()
        {
            if (_pdfSharpWarmStarted) return;
            _pdfSharpWarmStarted = true;
            // The flag is set before this check, so warm-up is never attempted later once a
            // document was already open at the first call.
            if (_openedPdfBytes != null || _pdfManager != null) return;
            try { System.Threading.Tasks.Task.Run(() => WarmPdfSharpEngine()); } catch { /* 忽略：预热失败不影响首启 */ }
        }

        /// <summary>启动时一次自动检测（界面就绪后调用）。
        /// 找到新版本只刷新状态栏（能点开详情再下载），不弹窗。</summary>
        private void StartupUpdateCheck()
        {
            // The label is refreshed on every call, but the first-run question and the silent
            // check happen only on the first call.
            EnsureUpdateSettings();
            UpdateVersionLabel();
            if (_updStartupDone) return;
            _updStartupDone = true;   // 只尝试一次
            // Asked before the silent check, so a first-run answer is already loaded into _updAuto
            // when SilentStartupCheck reads it.
            AskFirstRunUpdateCheck();
            UpdatePane.SilentStartupCheck(_updUrl, _updAuto,
                info => { _srvInfo = info; UpdateVersionLabel(); });
        }

        /// <summary>首次启动询问一次（设置里没记录过才问；明确说明「软件启动时联网检查新版本」）。</summary>
        private void AskFirstRunUpdateCheck()
        {
            var st = AppSettings.Load();
            // The question is skipped if either key exists. A user who set auto_check elsewhere is
            // never asked.
            if (st.ContainsKey("update_asked") || st.ContainsKey("auto_check")) return;   // 已问过/已关掉过
            bool allow = UiMessageBox.Show(this,
                Localizer.T("是否允许软件启动时自动检测新版本？") + "\n" +
                Localizer.Tf("选择\"是\"后，软件启动时会连接 {0} 只读获取版本说明（连不上就不出声），不会上传任何内容。", UpdateChecker.NormalizeUrl(_updUrl)) + "\n" +
                Localizer.T("之后可以随时在「版本与版权信息」窗口的「版本更新」页里更改这个选择。"),
                "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            // Both keys are written together, recording that the user was asked and what they
            // chose.
            AppSettings.Mutate(s => { s["update_asked"] = "1"; s["auto_check"] = allow ? "1" : "0"; }, out string saveError);
            _updLoaded = false;    // 重读设置
            EnsureUpdateSettings();
            // If saving failed, the reread settings do not hold the answer, so this run uses the
            // user's answer directly.
            if (!string.IsNullOrEmpty(saveError)) _updAuto = allow;   // 写入失败时按本次回答生效
        }

        // ==================== 原标题栏按钮 ====================

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // Markdown flow view is switched to paged view first, because printing works from the
            // paged canvas.
            if (!HasOpenDocument) return;
            EnsureMarkdownPaginated("已切回分页视图：打印在分页画布上完成。");
            var pd = new PrintDialog();
            // This pre-dialog page count only decides whether page-range entry is offered. Non-PDF
            // documents count as one page, so range selection stays off for them.
            int preDocPages = (_pdfManager != null && _pdfManager.IsLoaded)
                ? Math.Max(1, _pdfManager.GetPageCount())
                : 1;
            if (preDocPages > 1)
            {
                pd.UserPageRangeEnabled = true;
                pd.MinPage = 1;
                pd.MaxPage = (uint)preDocPages;
            }
            if (!pd.ShowDialog().GetValueOrDefault()) return;
            Mouse.OverrideCursor = Cursors.Wait;
            if (BtnPrint != null) BtnPrint.IsEnabled = false;
            try
            {
                // The selection is cleared and page data saved before rendering, so the current
                // page's edits are included. The PDF base bytes are also refreshed when a PDF is
                // open.
                ClearSel(false);
                SavePageData();
                if (_openedPdfBytes != null) GetPdfBaseBytes();

                // Resets the watermark miss flag so that only misses during this print job trigger
                // the warning at the end.
                ResetWatermarkRasterMiss();
                int pageCount = (_pdfManager != null && _pdfManager.IsLoaded) ? _pdfManager.GetPageCount() : 1;
                if (pageCount <= 0)
                {
                    UiMessageBox.Show(this, "没有可打印的页面。", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int printFrom = 1;
                int printTo = pageCount;
                if (pd.UserPageRangeEnabled && pd.PageRangeSelection == PageRangeSelection.UserPages)
                {
                    // The requested range is clamped to the document. With 10 pages, 8–20 prints
                    // 8–10, while 12–15 gives from 12 and to 10, which is rejected as invalid.
                    printFrom = Math.Max(1, pd.PageRange.PageFrom);
                    printTo = Math.Min(pageCount, pd.PageRange.PageTo);
                    if (printTo < printFrom)
                    {
                        UiMessageBox.Show(this, string.Format("页码范围无效（当前文档共 {0} 页）。", pageCount),
                            "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                int printPageCount = printTo - printFrom + 1;
                if (printPageCount > 50)
                {
                    // The wait cursor is cleared while the question is open and restored
                    // afterwards. Every early return still reaches the finally block, which clears
                    // it.
                    Mouse.OverrideCursor = null;
                    var ans = UiMessageBox.Show(this,
                        string.Format("本次将打印 {0} 页，打印准备可能耗时较长期间界面会暂时无法操作，是否继续？", printPageCount),
                        "页数较多", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    Mouse.OverrideCursor = Cursors.Wait;
                    if (ans != MessageBoxResult.Yes) return;
                }

                // 从 PrintTicket 取纸张尺寸与可打印区
                var paper = GetPrintPaperMetrics(pd);
                bool pdfNative = _openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded;
                // One size per printed page, in device-independent units. A 595 pt wide PDF page
                // at a monitor DPI of 96 becomes 595 × 96 / 72 ≈ 793 wide.
                var pageWinSizes = new List<Size>(printPageCount);
                if (pdfNative)
                {
                    for (int pn = printFrom; pn <= printTo; pn++)
                    {
                        var (pdfWpt, pdfHpt) = _pdfManager.GetPageSizePt(pn - 1);          // PDF 原始纸张尺寸（pt）
                        pageWinSizes.Add(new Size(pdfWpt * MonitorDpi / 72.0, pdfHpt * MonitorDpi / 72.0));
                    }
                }
                BitmapSource legacyPage = null;
                if (!pdfNative)
                {
                    // Without a native PDF only the first requested page is rendered. Its size is
                    // used for every page, with a 793 × 1123 fallback when rendering returns null.
                    legacyPage = RenderPageForPrint(printFrom - 1, PdfDisplayDpi);
                    double legPpi = GetPrintPixelsPerInch(PdfDisplayDpi);
                    Size legSize = legacyPage != null
                        ? new Size(legacyPage.PixelWidth * MonitorDpi / legPpi, legacyPage.PixelHeight * MonitorDpi / legPpi)
                        : new Size(793, 1123);
                    for (int k = 0; k < printPageCount; k++) pageWinSizes.Add(legSize);
                }

                // The print queue name is passed as an empty string when there is no queue.
                var layoutDlg = new PrintLayoutDialog(this, paper, pd.PrintQueue != null ? pd.PrintQueue.FullName : "", pageWinSizes, printFrom);
                Mouse.OverrideCursor = null;
                if (!layoutDlg.ShowDialog().GetValueOrDefault()) return;       // 取消打印版面 → 本次打印中止
                Mouse.OverrideCursor = Cursors.Wait;
                var opts = layoutDlg.Options ?? new PrintLayoutOptions();
                PrintLayoutResult result = layoutDlg.Layout;
                // Whole-page bitmap printing is used when the options match the one-click layout
                // or the dialog produced no layout.
                if (opts.IsLegacyEquivalent || result == null)
                {
                    // 等价旧版一键整页：按整页位图打印
                    BitmapSource probe = legacyPage ?? RenderPageForPrint(printFrom - 1, PdfDisplayDpi);
                    double probePpi = GetPrintPixelsPerInch(PdfDisplayDpi);
                    Size probeSize = probe != null
                        ? new Size(probe.PixelWidth * MonitorDpi / probePpi, probe.PixelHeight * MonitorDpi / probePpi)
                        : new Size(793, 1123);
                    // This holds the lowest render DPI across the range. For each PDF page, the
                    // budget-based DPI is capped at the display DPI. For plain images it stays at
                    // int.MaxValue, so no warning is shown.
                    int probeMinDpi = int.MaxValue;
                    if (pdfNative)
                    {
                        for (int pn = printFrom - 1; pn <= printTo - 1; pn++)
                        {
                            var (pdfWpt, pdfHpt) = _pdfManager.GetPageSizePt(pn);
                            int mk = DpiCalculator.DpiForPage(pdfWpt, pdfHpt);
                            int capDpi = mk > PdfDisplayDpi ? PdfDisplayDpi : mk;
                            if (capDpi < probeMinDpi) probeMinDpi = capDpi;
                        }
                    }
                    else if (IsDxfDocument && CanvasBorder.Width > 0 && CanvasBorder.Height > 0)
                    {
                        probeMinDpi = GetDxfPrintRenderDpi(PdfDisplayDpi);
                    }
                    if (probeMinDpi < 72)
                        UiMessageBox.Show(this, Localizer.Tf("这一页太大：内存预算内整页位图只能按 {0} dpi 渲染（低于 72 dpi），细节可能看不清，内存紧张时还可能出白页。可改用「打印版面」里的分块。", probeMinDpi),
                            "打印", MessageBoxButton.OK, MessageBoxImage.Warning);

                    var legacyPaginator = new PrintPaginator(this, pageCount, PdfDisplayDpi, probeSize);
                    if (probe != null) legacyPaginator.SetPrefetch(printFrom - 1, probe);
                    DocumentPaginator legacyPag = legacyPaginator;
                    // The range wrapper is added only when fewer than all pages are printed. A
                    // full-range job uses the base paginator directly.
                    if (printFrom != 1 || printTo != pageCount)
                        legacyPag = new RangePaginator(legacyPaginator, printFrom, printTo);
                    pd.PrintDocument(
                        legacyPag,
                        Path.GetFileNameWithoutExtension(_openedFilePath));
                }
                else
                {
                    // 按版面打印：逐张纸样渲染位图
                    var sheetRenderer = new PrintPageRenderer { owner = this, rangeFrom = printFrom };
                    // 预估：按版面比例本应 ≥72 dpi 的页被内存预算压到 72 dpi 以下 → 预警
                    {
                        // The per-page check uses each page's first sheet as the sample. It warns
                        // only when the layout scale alone would give at least 72 dpi but the
                        // memory cap lowers it below 72. For example, 150 dpi at scale 0.5 gives
                        // 75, so a cap of 60 warns.
                        int probeMinDpi = int.MaxValue;
                        foreach (var g in result.Sheets.GroupBy(s => s.PageIndex))
                        {
                            PrintSheet sample = g.First();
                            int intDpi = (int)Math.Round(PdfDisplayDpi * Math.Max(0.01, sample.Scale));
                            int capDpi = PrintLayout.BitmapDpiFor(sample.Scale, PdfDisplayDpi, sample.PageSizeDip);
                            if (intDpi >= 72 && capDpi < 72 && capDpi < probeMinDpi) probeMinDpi = capDpi;
                        }
                        if (probeMinDpi != int.MaxValue &&
                            UiMessageBox.Show(this, Localizer.Tf("这张图太大：内存预算内整页位图只能按 {0} dpi 渲染（低于 72 dpi），细节可能看不清，内存紧张时还可能出白页。建议改大纸张或缩小比例。", probeMinDpi),
                                "打印", MessageBoxButton.OK, MessageBoxImage.Warning) != MessageBoxResult.OK)
                            return;
                    }

                    // Sheets are rendered on demand through the callback. Tiles that fail become
                    // blank pages and are counted, and the count is reported after the job is
                    // submitted.
                    var tilePaginator = new PrintTilePaginator(result.Sheets, paper, opts, sheetRenderer.RenderSheetBitmap, printFrom);
                    pd.PrintDocument(tilePaginator, Path.GetFileNameWithoutExtension(_openedFilePath));
                    if (tilePaginator.FailedTileCount > 0)
                        UiMessageBox.Show(this, Localizer.Tf("有 {0} 块没能渲染，已按空白占位页出图（{1}）。",
                                tilePaginator.FailedTileCount, tilePaginator.FailedTilesNote),
                            "打印", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Set during rendering when a watermark could not be rasterized, and reported once
                // after either print path.
                if (_wmRasterBlank)
                    UiMessageBox.Show(this, WatermarkRasterMissedNote(),
                        "打印", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, "打印失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // The button is re-enabled only if a document is still open, whichever path or
                // exception ended the print.
                if (BtnPrint != null) BtnPrint.IsEnabled = HasOpenDocument;
            }
        }

        /// <summary>从打印机 PrintTicket 取纸张尺寸与可打印区原点。
        /// 取不到（如未装驱动的"打印到文件"伪队列）时回退 A4 默认尺寸，不会抛错。</summary>
        private static PrintPaperMetrics GetPrintPaperMetrics(PrintDialog pd)
        {
            // Each query sits in its own try block, so a failure in one still leaves the values
            // already read. Zero values mean unknown and lead to the fallbacks below.
            double pa_w = 0, pa_h = 0, ex = 0, ey = 0, cap_w = 0, cap_h = 0;
            try { pa_w = pd.PrintableAreaWidth; pa_h = pd.PrintableAreaHeight; } catch { /* 取不到就走默认 */ }
            try
            {
                var queue = pd.PrintQueue;
                var ticket = pd.PrintTicket;
                if (queue != null && ticket != null)
                {
                    var caps = queue.GetPrintCapabilities(ticket);
                    var img = caps.PageImageableArea;
                    // The imageable origin is used only when its extent is within 2 units of the
                    // dialog's printable area in both directions, so the origin and size describe
                    // the same page.
                    if (img != null && Math.Abs(img.ExtentWidth - pa_w) < 2.0 && Math.Abs(img.ExtentHeight - pa_h) < 2.0)
                    {
                        // 可打印区与对话框返回的尺寸一致时才采用其原点
                        ex = img.OriginWidth; ey = img.OriginHeight;
                    }
                    var ms = ticket.PageMediaSize;
                    if (ms != null) { cap_w = ms.Width ?? 0; cap_h = ms.Height ?? 0; }   // 纸张尺寸走票据
                }
            }
            catch { /* 取不到就走默认 */ }
            double pw, ph;
            // The ticket's media size is oriented to match the printable area. For example, media
            // 793.7 × 1122.5 with a printable area of 1100 × 770 becomes 1122.5 wide by 793.7
            // high.
            if (cap_w > 1 && cap_h > 1)
            {
                bool landscapePrinterArea = pa_w > pa_h;
                pw = landscapePrinterArea ? Math.Max(cap_w, cap_h) : Math.Min(cap_w, cap_h);
                ph = landscapePrinterArea ? Math.Min(cap_w, cap_h) : Math.Max(cap_w, cap_h);
            }
            else { pw = pa_w > 1 ? pa_w : 793.7; ph = pa_h > 1 ? pa_h : 1122.5; }
            return PrintPaperMetrics.Build(pw, ph, pa_w, pa_h, ex, ey);
        }

        /// <summary>渲染打印位图时实际用到的像素/英寸。
        /// PDF 按内部渲染 DPI；DXF 按封顶后的打印 dpi；图片按源图 DpiX（异常值回退 96）。</summary>
        private double GetPrintPixelsPerInch(int pdfDpi)
        {
            if (_openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded)
                return pdfDpi;
            if (IsDxfDocument)
                return GetDxfPrintRenderDpi(pdfDpi);
            double dpiX = (BgImage.Source as BitmapSource)?.DpiX ?? MonitorDpi;
            // Image DPI outside 1–2400, or NaN, falls back to the monitor DPI. This keeps the size
            // arithmetic in the print path finite.
            return (double.IsNaN(dpiX) || dpiX < 1 || dpiX > 2400) ? MonitorDpi : dpiX;
        }

        /// <summary>DXF 打印的位图渲染 dpi：按画布尺寸的内存预算封顶，正常页比例不变。</summary>
        private int GetDxfPrintRenderDpi(int printDpi)
        {
            // For non-DXF documents, or a canvas with no positive size, the requested DPI is
            // returned unchanged.
            if (!IsDxfDocument || !(CanvasBorder.Width > 0) || !(CanvasBorder.Height > 0)) return printDpi;
            int cap = DpiCalculator.DpiForPage(CanvasBorder.Width, CanvasBorder.Height);
            // Takes whichever is lower: the requested DPI or the canvas memory cap. The DPI is
            // never raised.
            return cap < printDpi ? cap : printDpi;
        }

        private BitmapSource RenderPageForPrint(int pageIndex, int dpi)
        {
            // The thin-line suspension is disposed when the using block ends, so rendering is
            // restored even if rendering throws.
            using (SuspendThinLineForRendering())
            {
                return RenderPageForPrintCore(pageIndex, dpi);
            }
        }

        // 整页渲染一页用于打印；pageIndex 为 0 基
        private BitmapSource RenderPageForPrintCore(int pageIndex, int dpi)
        {
            // Documents without a loaded PDF are rasterized through the export path, after the DXF
            // cap is applied.
            if (_openedPdfBytes == null || _pdfManager == null || !_pdfManager.IsLoaded)
            {
                dpi = GetDxfPrintRenderDpi(dpi);
                return RenderPageForExport(dpi, 1.0);      // DXF/图片 无 PDF 源，走导出栅格化路径
            }

            var (wPt, hPt) = _pdfManager.GetPageSizePt(pageIndex);
            var (origWpx, _) = GetDisplaySize(wPt, hPt, PdfDisplayDpi);   // 显示尺寸 dips
            // Pixel size comes from points. For example, 595 pt at 150 dpi gives 1240 px, with a
            // minimum of 1.
            int pw = Math.Max(1, (int)Math.Round(wPt / 72.0 * dpi));
            int ph = Math.Max(1, (int)Math.Round(hPt / 72.0 * dpi));
            const int MaxDim = 12000;
            // The first limit keeps each side at or below 12000 px while keeping the aspect ratio.
            if (pw > MaxDim || ph > MaxDim)
            {
                double sf = Math.Min((double)MaxDim / pw, (double)MaxDim / ph);
                pw = Math.Max(1, (int)Math.Round(pw * sf));
                ph = Math.Max(1, (int)Math.Round(ph * sf));
            }
            // 总像素面积预算：超大纸面按上限等比缩小，避免一次性分配过大位图
            const long TotalPixelBudget = 80_000_000L;     // ≈320 MB（Pbgra32）
            long totalPx = (long)pw * ph;
            if (totalPx > TotalPixelBudget)
            {
                // The second limit scales both sides by the square root of the budget ratio. For
                // example, 12000 × 12000 = 144M px gives sf ≈ 0.745, which yields about 8944 ×
                // 8944.
                double sf = Math.Sqrt((double)TotalPixelBudget / totalPx);
                pw = Math.Max(1, (int)Math.Round(pw * sf));
                ph = Math.Max(1, (int)Math.Round(ph * sf));
            }
            // The native render DPI is recomputed from the final pixel width, so the PDF bitmap
            // matches the clamped size before it is stretched into the target.
            float exportDpiX = (float)DpiCalculator.ComputeEdgeDpi(pw, wPt);
            BitmapSource pdfBmp = PdfNativeApi.RenderWithAnnotations(() => PdfNativeApi.RenderPageToBitmap(_pdfManager.DocHandle, pageIndex, exportDpiX, true, IntPtr.Zero));
            // A null native render makes the whole page null, and the caller then falls back to a
            // default size.
            if (pdfBmp == null) return null;

            var rtb = new RenderTargetBitmap(pw, ph, MonitorDpi, MonitorDpi, System.Windows.Media.PixelFormats.Pbgra32);
            var vis = new DrawingVisual();
            using (DrawingContext dc = vis.RenderOpen())
                dc.DrawImage(pdfBmp, new Rect(0, 0, pw, ph));
            rtb.Render(vis);

            if (_pages.TryGetValue(pageIndex, out var annots) && annots.Count > 0)
            {
                NoteWatermarkRasterMiss(annots);
                // Scale annotations from display DPI (origWpx dips wide) to print DPI (pw pixels wide)
                double annotScale = (double)pw / (double)origWpx;
                var annotVis = new DrawingVisual();
                using (DrawingContext dc = annotVis.RenderOpen())
                {
                    dc.PushTransform(new ScaleTransform(annotScale, annotScale));
                    foreach (var v in annots)
                    {
                        // PdfElementVisual items are skipped, so only the other page visuals are
                        // drawn over the rendered PDF bitmap.
                        if (v is PdfElementVisual) continue;
                        var drw = v.Drawing;
                        if (drw != null) dc.DrawDrawing(drw);
                    }
                    dc.Pop();
                }
                rtb.Render(annotVis);
            }
            return rtb;
        }

        /// <summary>
        /// Both buttons share SaveAsCore. Only the new-file flag differs.
        /// </summary>
        private void BtnSaveAs_Click(object s, RoutedEventArgs e) => SaveAsCore(false);
        private void BtnSaveAsNew_Click(object s, RoutedEventArgs e) => SaveAsCore(true);
    }
}
