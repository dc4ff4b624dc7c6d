/*
 * Exports the open PDF's text layer to a plain-text or Markdown file and routes undo/redo to a
 * focused text box. CollectTextPages walks every page on the main thread and calls
 * CollectTextPageAt, which loads the page through PDFium and gathers three things: glyph boxes
 * (ReadPageGlyphs), straight line segments used as table evidence (ReadPageRules, WalkForm,
 * PathObjectRules), and whether images cover enough of the page (HasPageCoveringImage).
 * FinishTextExport takes the counters and pages left in the _txtExport* fields by a run and ends
 * the run. It then checks for text, asks for a target, and writes through a temp file before
 * showing a summary. The matrix helpers compose PDF 3x2 transforms so objects nested in forms land
 * in page user space before mapping to display coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using App.Redaction;
using Licensing;
using PdfTools;
using Rendering;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        // PDFium 页面对象 / 路径段 / 填充模式的取值
        private const int PdfObjTypePath = 2;
        private const int PdfObjTypeImage = 3;
        private const int PdfObjTypeForm = 5;
        private const int PdfSegLineTo = 0;
        private const int PdfSegBezierTo = 1;
        private const int PdfSegMoveTo = 2;
        /// <summary>
        /// Fill mode 0 means the path has no fill; only a filled path that is not stroked is
        /// measured as a possible thin-rectangle rule.
        /// </summary>
        private const int PdfFillModeNone = 0;

        // ===== 另存为文本 / Markdown：收尾并写出 =====
        private void FinishTextExport()
        {
            // Every run field is copied into a local first, because the run is ended and the page
            // list dropped right after, and everything below works from this snapshot. A missing
            // page list becomes an empty one, so it counts as zero characters.
            var pages = _txtExportPages ?? new List<TextExporter.PageContent>();
            int oversize = _txtExportOversizePages;
            int oversizeRules = _txtExportOversizeRules;
            int failed = _txtExportFailedPages;
            bool pending = _txtExportPendingEdits;
            int ocrPages = _txtExportOcrPages;
            int ocrTried = _txtExportOcrTriedPages;
            int ocrErr = _txtExportOcrFailedPages;
            int ocrEmpty = _txtExportOcrNoTextPages;
            int ocrBlank = _txtExportOcrBlankPages;
            string ocrFirstError = _txtExportOcrFirstError;
            // OCR counts as having run only when at least one page was tried; this picks which of
            // the two no-text messages is shown.
            bool ocrRan = ocrTried > 0;
            // Ending the run here releases the busy cursor before any message box or save dialog
            // opens.
            EndTextExportRun();
            _txtExportPages = null;
            UpdateSelectionStatus();
            int plain;
            // A failure while counting characters aborts with an error box, before any dialog or
            // file is created.
            try { plain = TextExporter.CountChars(pages); }
            catch (Exception ex) { UiMessageBox.Show(this, Localizer.Tf("读取文字层失败：{0}", ex.Message), Localizer.T("另存为文本 / Markdown"), MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // Zero characters means there is nothing to write, so the export stops with a warning
            // and no empty file is left behind.
            if (plain <= 0)
            {
                string msg;
                if (ocrRan)
                {
                    // 已对文字层缺失的页跑过 OCR,仍然没有任何字 → 没有东西可写，不留空白文件
                    msg = Localizer.T("这份 PDF 里没有可导出的文字层——扫描件通常就是这样：页面上是图像，不是字。")
                          + Localizer.Tf("已对 {0} 页尝试 OCR，仍然没有可写进文件的字", ocrTried);
                    // The failed-page count is followed by the first recorded OCR error text, when
                    // one was kept.
                    if (ocrErr > 0)
                    {
                        msg += string.IsNullOrEmpty(ocrFirstError)
                            ? Localizer.Tf("（其中 {0} 页识别失败）", ocrErr)
                            : Localizer.Tf("（其中 {0} 页识别失败：{1}）", ocrErr, ocrFirstError);
                    }
                    // Pages with content but no recognised text, and blank pages, each add their
                    // own note only when their count is positive.
                    if (ocrEmpty > 0) msg += Localizer.Tf("（其中 {0} 页页面上有内容，但 OCR 没有认出文字，可能是识别语言与文档不匹配）", ocrEmpty);
                    if (ocrBlank > 0) msg += Localizer.Tf("（其中 {0} 页是空白页）", ocrBlank);
                    msg += Localizer.T("，所以没有东西可写，已取消保存，没有生成任何文件。");
                }
                else
                {
                    // No page was tried with OCR, so the message says no engine was available
                    // rather than reporting OCR results.
                    msg = Localizer.T("这份 PDF 里没有可导出的原生文字层——扫描件通常就是这样：页面上是图像，不是字。这台机器上又没有可用的 OCR 引擎（Windows 7 / 8 需要先安装离线扩展包），所以没有东西可写，已取消保存，没有生成任何文件。");
                }
                UiMessageBox.Show(this, msg, Localizer.T("没有可导出的文本"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The suggested name is the export name with its extension stripped, letting
            // AddExtension and DefaultExt add one. The dialog's own overwrite prompt is off
            // because the final path can change extension below, so the replace question is asked
            // later against that path.
            var sfd = new SaveFileDialog
            {
                Filter = LocFilter("纯文本|*.txt|Markdown|*.md|所有文件|*.*"),
                Title = Localizer.T("另存为文本 / Markdown"),
                FileName = Path.GetFileNameWithoutExtension(TextExporter.BuildFileName(_openedFilePath, TextExporter.ExportFormat.Txt)),
                AddExtension = true,
                DefaultExt = "txt",
                InitialDirectory = string.IsNullOrEmpty(_openedFilePath) ? null : Path.GetDirectoryName(_openedFilePath),
                OverwritePrompt = false
            };
            // A cancelled dialog (false or null) ends the export with nothing written.
            if (sfd.ShowDialog(this) != true) return;
            // The format follows the typed extension first and the chosen filter second.
            var kind = KindFromDialog(sfd);
            // The written path gets the extension that matches the chosen format, so it may differ
            // from the name the dialog returned.
            string outPath = TextExporter.ChangeExtension(sfd.FileName, kind);
            // An output path that CompareText matches to the opened PDF is refused, so the source
            // document is never overwritten by its own export.
            if (TextExporter.CompareText(outPath, _openedFilePath))
            {
                UiMessageBox.Show(this, Localizer.T("不能把导出结果写回正在编辑的原件。请换一个文件名或目录。"),
                    Localizer.T("另存为文本 / Markdown"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The replace confirmation is asked here against the final path; any answer other than
            // Yes stops the export.
            if (File.Exists(outPath))
            {
                var ow = UiMessageBox.Show(this, Localizer.Tf("文件 {0} 已存在，是否要替换它？", Path.GetFileName(outPath)),
                    Localizer.T("另存为文本 / Markdown"), MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (ow != MessageBoxResult.Yes) return;
            }
            TextExporter.ExportResult res;
            // The text and its statistics are built before the target is touched; a failure here
            // leaves any existing file as it was.
            try { res = TextExporter.ExportDocument(pages, kind); }
            catch (Exception ex) { UiMessageBox.Show(this, Localizer.Tf("整理文字失败，没有写出任何文件：{0}", ex.Message), Localizer.T("另存为文本 / Markdown"), MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // When this feature-gate check fails, the method returns without writing a file or
            // showing a message.
            if (!FeatureGate.IsEnabled(512)) return;
            // 先写到同目录临时文件再换名:写入中途失败不会截坏用户原本已有的同名文件
            string tmp = AtomicFile.TempPathFor(outPath);
            try
            {
                // The encoded bytes go to the temp file, which is flushed to disk before
                // ReplaceFile swaps it in for the target.
                File.WriteAllBytes(tmp, TextExporter.Encode(res.Text, kind));
                AtomicFile.FlushToDisk(tmp);
                AtomicFile.ReplaceFile(tmp, outPath);
            }
            catch (Exception ex)
            {
                // On any write, flush or replace error the temp file is deleted and the error is
                // shown; no summary follows.
                AtomicFile.TryDeleteTemp(tmp);
                UiMessageBox.Show(this, Localizer.Tf("写不了文件：{0}", ex.Message), Localizer.T("另存为文本 / Markdown"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The base summary comes from DescribeExport; OCR notes are appended as extra lines
            // only when their counts are positive.
            string summary = DescribeExport(res, kind, outPath, pending, oversize, oversizeRules, failed);
            if (ocrPages > 0) summary += "\r\n" + Localizer.Tf("其中 {0} 页是扫描页，文字由 OCR 识别补出。", ocrPages);
            if (ocrEmpty > 0) summary += "\r\n" + Localizer.Tf("另有 {0} 页页面上有内容，但 OCR 没有认出文字（可能是系统识别语言与文档语言不匹配）。", ocrEmpty);
            if (ocrBlank > 0) summary += "\r\n" + Localizer.Tf("另有 {0} 页是空白页（整页没有墨迹）。", ocrBlank);
            if (ocrErr > 0)
            {
                summary += "\r\n" + Localizer.Tf("有 {0} 页 OCR 识别失败，未能补出文字。", ocrErr);
                if (!string.IsNullOrEmpty(ocrFirstError)) summary += " " + Localizer.Tf("首个错误：{0}", ocrFirstError);
            }
            // The closing summary goes through ShowSuppressible under the key "text_export_done"
            // with OK as its result.
            UiMessageBox.ShowSuppressible(this, summary,
                Localizer.T("另存为文本 / Markdown"),
                "text_export_done", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
        }

        // 收尾：清代际/产物引用 + 恢复光标
        private void EndTextExportRun()
        {
            // Clearing the running flag makes later CancelTextExport calls do nothing. Bumping the
            // generation gives the next run a new value, and the epoch returns to -1.
            _txtExportRunning = false;
            _txtExportGen++;
            _txtExportMgr = null;      // 只释放引用
            _txtExportEpoch = -1;
            Mouse.OverrideCursor = null;   // 忙碌时强占了光标 → 失败/取消也必须还原（取消路径也经此收尾）
        }
        /// <summary>
        /// Cancel does nothing unless a run is active; otherwise it ends the run, drops collected
        /// pages and reports in the status bar that nothing was written.
        /// </summary>
        internal void CancelTextExport()
        {
            if (!_txtExportRunning) return;
            EndTextExportRun();
            _txtExportPages = null;
            if (LblStatusSel != null) LblStatusSel.Text = Localizer.T("已取消导出，没有写出任何文件。");
        }

        /// <summary>
        /// Builds the CRLF-separated summary: a count line, table counts for Markdown only, the
        /// path and file size, then one warning per positive counter or pending-edit flag, and two
        /// fixed notes about what the text layer contains.
        /// </summary>
        internal static string DescribeExport(TextExporter.ExportResult res, TextExporter.ExportFormat kind, string outPath, bool pendingEdits,
            int oversizePages, int oversizeRules, int failedPages)
        {
            string kind_name = kind == TextExporter.ExportFormat.Markdown ? Localizer.T("Markdown") : Localizer.T("纯文本");
            var sb = new StringBuilder();
            sb.Append(Localizer.Tf("已导出 {0}：{1} 页、{2} 个字符（不含空格）、{3} 行。",
                kind_name, res.Pages, res.Chars, res.Lines));
            if (kind == TextExporter.ExportFormat.Markdown)
            {
                sb.Append(Localizer.Tf("识别出 {0} 处表格", res.Tables));
                // RuledTables is reported as the part of Tables that had drawn lines behind it;
                // the rest were judged by column alignment.
                sb.Append(Localizer.Tf("（其中 {0} 处有画线佐证，其余按列对齐判出；判不像的一律退成普通行）", res.RuledTables));
            }
            sb.Append("\r\n\r\n").Append(outPath);
            sb.Append("\r\n").Append(Localizer.T("体积：")).Append(TextExporter.FormatLong(FileLengthOrZero(outPath)));
            if (res.SkippedGlyphs > 0) sb.Append("\r\n").Append(Localizer.Tf("另有 {0} 个字形取不到位置，未计入。", res.SkippedGlyphs));
            if (failedPages > 0) sb.Append("\r\n").Append(Localizer.Tf("有 {0} 页的字形没取到，这些页按空页处理。", failedPages));
            if (oversizePages > 0) sb.Append("\r\n").Append(Localizer.Tf("有 {0} 页的文字量超过单页上限 {1}，只取了前面部分。", oversizePages, MaxTextExportGlyphsPerPage));
            if (oversizeRules > 0) sb.Append("\r\n").Append(Localizer.Tf("有 {0} 页的矢量线条或页面对象太多，表格判据只看了每页前 {1} 条线段、前 {2} 个对象。", oversizeRules, MaxRuleSegmentsPerPage, MaxPathObjectsPerPage));
            if (pendingEdits) sb.Append("\r\n").Append(Localizer.T("这份 PDF 上还有没写回文件的编辑（移动 / 改色 / 删除过的元素）。本次读到的是已写回内容流的状态：这些编辑不在导出的文本里，导出也不会替你写回。"));
            sb.Append("\r\n").Append(Localizer.T("内容取的是 PDF 自带的文字层：你画的标注、图章、云线都不在这里。没有文字层的扫描页会在本机有 OCR 引擎时尝试识别补字；引擎不可用时不会去猜字。"));
            sb.Append("\r\n").Append(Localizer.T("多栏 / 双栏 / 竖排版面的行是按几何行拼装的，栏（列）之间的读序可能与视觉顺序不同（竖排页现阶段按一字一行读出），请抽查核对。"));
            return sb.ToString();
        }

        /// <summary>
        /// The extension decides first, case-insensitively. For example "notes.MD" gives "md", so
        /// Markdown; "data.text" gives Txt. With no match, such as "report" or "a.csv", FilterIndex
        /// decides, which is 1-based, so 2 is the Markdown filter and anything else gives Txt.
        /// </summary>
        internal static TextExporter.ExportFormat KindFromDialog(SaveFileDialog dlg)
        {
            string ext = "";
            // An exception from GetExtension or a null dialog leaves ext empty, so the filter
            // index (or Txt for a null dialog) decides.
            try { ext = (Path.GetExtension(dlg?.FileName ?? "") ?? "").TrimStart('.').ToLowerInvariant(); } catch { ext = ""; }
            if (ext == "md" || ext == "markdown") return TextExporter.ExportFormat.Markdown;
            if (ext == "txt" || ext == "text") return TextExporter.ExportFormat.Txt;
            return dlg != null && dlg.FilterIndex == 2 ? TextExporter.ExportFormat.Markdown : TextExporter.ExportFormat.Txt;
        }

        // 只在真的打开成功的 PDF 上允许导出：_openedPdfBytes 非空且 _pdfManager 已加载。
        // 导出不要求可编辑——它只读 PDF 的文字层。
        private bool IsPdfDocumentForTextExport()
            => _openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded;

        /// <summary>主线程：逐页读文字层 + 识表所需的矢量数据。逐字符与逐对象带个数上限，
        /// 超过的页标一笔，照写其余。</summary>
        internal List<TextExporter.PageContent> CollectTextPages(out int oversizePages, out int oversizeRules, out int failedPages)
        {
            // Without a loaded document the list is empty and all three counters are zero.
            var pages = new List<TextExporter.PageContent>();
            oversizePages = 0;
            oversizeRules = 0;
            failedPages = 0;
            if (!IsPdfDocumentForTextExport()) return pages;
            // A negative page count is treated as zero, so the loop does not run.
            int count = Math.Max(0, _pdfManager.GetPageCount());
            IntPtr doc = _pdfManager.DocHandle;
            // Every page gets an entry, even one that failed to load, so list position i always
            // holds page number i + 1.
            for (int i = 0; i < count; i++)
                pages.Add(CollectTextPageAt(doc, i, ref oversizePages, ref oversizeRules, ref failedPages));
            return pages;
        }

        /// <summary>
        /// Reads one page into a PageContent numbered pi + 1. It starts from default A4 dimensions
        /// in points (595 x 842), and those stay in use when the page fails to load or reports a
        /// non-positive or NaN size. Glyphs, rules and the image-coverage flag are read while the
        /// page handle is open, and the handle is closed in finally even if a reader throws.
        /// </summary>
        internal static TextExporter.PageContent CollectTextPageAt(IntPtr doc, int pi, ref int oversizePages, ref int oversizeRules, ref int failedPages)
        {
            var glyphs = new List<TextExporter.Glyph>();
            var rules = new List<TextExporter.RuleLine>();
            double wPt = 595, hPt = 842;
            IntPtr page = PdfNativeApi.FPDF_LoadPage(doc, pi);
            // A page that cannot be loaded counts as failed and is returned empty at the default
            // size, with no rules and no image flag.
            if (page == IntPtr.Zero)
            {
                failedPages++;
                return new TextExporter.PageContent(pi + 1, wPt, hPt, glyphs, rules);
            }
            bool glyphsOk;
            bool coveringImage = false;
            try
            {
                int rot = PdfNativeApi.FPDFPage_GetRotation(page);
                wPt = PdfNativeApi.FPDF_GetPageWidth(page);
                hPt = PdfNativeApi.FPDF_GetPageHeight(page);
                if (!(wPt > 0) || double.IsNaN(wPt)) wPt = 595;
                if (!(hPt > 0) || double.IsNaN(hPt)) hPt = 842;
                glyphsOk = ReadPageGlyphs(page, pi, rot, wPt, hPt, glyphs, ref oversizePages);
                // ReadPageRules and HasPageCoveringImage run even when glyph reading failed, so a
                // failed page can still report lines and image coverage.
                ReadPageRules(page, rot, wPt, hPt, rules, ref oversizeRules);
                coveringImage = HasPageCoveringImage(page, rot, wPt, hPt);
            }
            finally
            {
                PdfNativeApi.FPDF_ClosePage(page);
            }
            // A glyph read failure is counted here once per page; ReadPageGlyphs has already
            // cleared any partial glyphs.
            if (!glyphsOk) failedPages++;
            var content = new TextExporter.PageContent(pi + 1, wPt, hPt, glyphs, rules) { HasFullPageImage = coveringImage };
            // EnsureLines is called on the finished content, after glyphs and rules are in place.
            content.EnsureLines();
            return content;
        }

        // --- 整页占比：图像对象面积之和（有界） ---
        internal static bool HasPageCoveringImage(IntPtr page, int rot, double wPt, double hPt)
        {
            double pageArea = wPt * hPt;
            // A zero, negative or NaN page area returns false, so the division below is never by
            // zero.
            if (!(pageArea > 0) || double.IsNaN(pageArea)) return false;
            double imageArea = 0;
            int total = MaxPathObjectsPerPage;
            try
            {
                for (int n = PdfNativeApi.FPDFPage_CountObjects(page), i = 0; i < n && total > 0; i++)
                {
                    var obj = PdfNativeApi.FPDFPage_GetObject(page, i);
                    if (obj == IntPtr.Zero) continue;
                    int ot = PdfNativeApi.FPDFPageObj_GetType(obj);
                    // Only image and form objects use up the shared MaxPathObjectsPerPage budget;
                    // text and path objects are skipped for free.
                    if (ot != PdfObjTypeImage && ot != PdfObjTypeForm) continue;
                    total--;
                    if (ot == PdfObjTypeImage)
                    {
                        // Top-level image bounds are taken as they are, through an identity
                        // matrix.
                        imageArea += ImageObjectArea(obj, MatrixIdentity());
                    }
                    else
                    {
                        PdfNativeApi.PdfMatrix m;
                        // A form whose matrix cannot be read is skipped entirely.
                        if (!PdfNativeApi.FPDFPageObj_GetMatrix(obj, out m)) continue;
                        imageArea += FormImageArea(obj, m, 1, ref total);
                    }
                    // The loop returns as soon as the threshold is reached, without visiting the
                    // remaining objects.
                    if (imageArea / pageArea >= OcrPageImageMinCoverage) return true;
                }
            }
            catch { }
            return imageArea / pageArea >= OcrPageImageMinCoverage;
        }

        // form 内图像对象面积（XObject 可含图像）：form-space 变换经 outer + 对象自身矩阵
        private static double FormImageArea(IntPtr form, PdfNativeApi.PdfMatrix outer, int depth, ref int budget)
        {
            // Depth starts at 1 for a top-level form, so at most three nested levels are read;
            // deeper forms add nothing.
            if (depth > 3 || budget <= 0) return 0;
            double area = 0;
            int cnt;
            try { cnt = PdfNativeApi.FPDFFormObj_CountObjects(form); } catch { return 0; }
            // Inside a form every child object spends one unit of the shared budget, not just
            // images and forms, and the budget is passed by ref so nested forms draw on the same
            // allowance.
            for (int i = 0; i < cnt && budget > 0; i++)
            {
                budget--;
                IntPtr o;
                // If a child cannot be fetched, the area gathered so far is returned and the
                // remaining children are skipped.
                try { o = PdfNativeApi.FPDFFormObj_GetObject(form, i); } catch { return area; }
                if (o == IntPtr.Zero) continue;
                int t;
                try { t = PdfNativeApi.FPDFPageObj_GetType(o); } catch { continue; }
                if (t == PdfObjTypeImage)
                {
                    area += ImageObjectArea(o, outer);
                }
                else
                {
                    PdfNativeApi.PdfMatrix m2;
                    if (t == PdfObjTypeForm && PdfNativeApi.FPDFPageObj_GetMatrix(o, out m2))
                        area += FormImageArea(o, MatrixCompose(outer, m2), depth + 1, ref budget);
                }
            }
            return area;
        }
        /// <summary>
        /// Maps the four corners of the object's bounds through m and returns the area of their
        /// axis-aligned box. With a 90-degree matrix (a=0, b=1, c=-1, d=0), 100 x 50 bounds give a
        /// 50 x 100 box, the same 5000; skewed or 45-degree matrices enlarge the box. Unreadable,
        /// empty or inverted bounds give 0.
        /// </summary>
        private static double ImageObjectArea(IntPtr obj, PdfNativeApi.PdfMatrix m)
        {
            float l, b, r, t;
            if (!PdfNativeApi.FPDFPageObj_GetBounds(obj, out l, out b, out r, out t)) return 0;
            if (r <= l || t <= b) return 0;
            Point p0 = MatrixApply(m, l, b);
            Point p1 = MatrixApply(m, r, b);
            Point p2 = MatrixApply(m, l, t);
            Point p3 = MatrixApply(m, r, t);
            double minX = Math.Min(Math.Min(p0.X, p1.X), Math.Min(p2.X, p3.X));
            double maxX = Math.Max(Math.Max(p0.X, p1.X), Math.Max(p2.X, p3.X));
            double minY = Math.Min(Math.Min(p0.Y, p1.Y), Math.Min(p2.Y, p3.Y));
            double maxY = Math.Max(Math.Max(p0.Y, p1.Y), Math.Max(p2.Y, p3.Y));
            return Math.Max(0, maxX - minX) * Math.Max(0, maxY - minY);
        }

        // 取一页的字符（逐字符 GetCharBox / GetLooseCharBox）。字符框是左下原点，换成显示坐标
        // （MapBoundsUserToCanvas）后入库。逐字符带个数上限 MaxTextExportGlyphsPerPage。
        internal static bool ReadPageGlyphs(IntPtr page, int pageIndex, int rot, double wPt, double hPt, List<TextExporter.Glyph> glyphs, ref int oversizePages)
        {
            IntPtr textPage = IntPtr.Zero;
            try
            {
                textPage = PdfNativeApi.FPDFText_LoadPage(page);
                if (textPage == IntPtr.Zero) return false;
                int count = PdfNativeApi.FPDFText_CountChars(textPage);
                // A page with no characters still returns true, so an empty text layer is not
                // counted as a failure.
                if (count <= 0) return true;
                // Pages over the cap keep only their first MaxTextExportGlyphsPerPage characters
                // and are counted once in oversizePages.
                if (count > MaxTextExportGlyphsPerPage)
                {
                    count = MaxTextExportGlyphsPerPage;
                    oversizePages++;
                }
                char[] chars = PdfTextPage.ReadChars(textPage, count);
                if (chars == null || chars.Length == 0) return true;
                double vox, voy;
                // The visible-box origin is computed once per page and used for every character's
                // mapping.
                PdfElementManager.ComputeVisibleBoxOrigin(page, out vox, out voy);
                for (int i = 0; i < count && i < chars.Length; i++)
                {
                    double left, right, bottom, top;
                    bool hasTight = PdfNativeApi.FPDFText_GetCharBox(textPage, (uint)i, out left, out right, out bottom, out top);
                    PdfNativeApi.PdfCharBox loose;
                    bool hasLoose = PdfNativeApi.FPDFText_GetLooseCharBox(textPage, (uint)i, out loose);
                    // A character with neither a tight nor a loose box is dropped.
                    if (!hasTight && !hasLoose) continue;
                    Rect? looseRect = hasLoose
                        ? PdfElementManager.MapBoundsUserToCanvas(rot, (float)loose.Left, (float)loose.Bottom, (float)loose.Right, (float)loose.Top, wPt, hPt, 1, 1, vox, voy)
                        : (Rect?)null;
                    Rect? tightRect = hasTight
                        ? PdfElementManager.MapBoundsUserToCanvas(rot, (float)left, (float)bottom, (float)right, (float)top, wPt, hPt, 1, 1, vox, voy)
                        : (Rect?)null;
                    // At least one box exists at this point, so each fallback chain yields a
                    // value. Horizontal extent prefers the loose box, vertical extent prefers the
                    // tight box, and the line band prefers the loose box, falling back to the
                    // vertical rectangle.
                    Rect horizontal = (looseRect ?? tightRect).Value;
                    Rect vertical = (tightRect ?? looseRect).Value;
                    Rect lineBox = looseRect ?? vertical;
                    glyphs.Add(new TextExporter.Glyph(chars[i], horizontal.Left, horizontal.Right, vertical.Top, vertical.Bottom, lineBox.Top, lineBox.Bottom));
                }
                return true;
            }
            catch
            {
                // Any exception discards glyphs already added, so a page ends up with either all
                // its readable glyphs up to the cap or none.
                glyphs.Clear();
                return false;
            }
            finally
            {
                if (textPage != IntPtr.Zero) PdfNativeApi.FPDFText_ClosePage(textPage);
            }
        }

        /// <summary>
        /// Collects straight segments under two per-page budgets: MaxRuleSegmentsPerPage for
        /// emitted segments and MaxPathObjectsPerPage for path and form objects visited. The page
        /// counts once in oversizeRules when either budget ends at zero. Exceptions are swallowed,
        /// keeping the rules collected so far.
        /// </summary>
        internal static void ReadPageRules(IntPtr page, int rot, double wPt, double hPt, List<TextExporter.RuleLine> rules, ref int oversizeRules)
        {
            int budget = MaxRuleSegmentsPerPage;
            int objects = MaxPathObjectsPerPage;
            double vox, voy;
            PdfElementManager.ComputeVisibleBoxOrigin(page, out vox, out voy);
            try
            {
                for (int n = PdfNativeApi.FPDFPage_CountObjects(page), i = 0; i < n && objects > 0; i++)
                {
                    IntPtr obj = PdfNativeApi.FPDFPage_GetObject(page, i);
                    if (obj == IntPtr.Zero) continue;
                    int type = PdfNativeApi.FPDFPageObj_GetType(obj);
                    if (type == PdfObjTypePath)
                    {
                        objects--;
                        // PathObjectRules returns false once the segment budget is spent, and that
                        // stops the whole page scan.
                        if (!PathObjectRules(obj, MatrixIdentity(), rot, wPt, hPt, rules, ref budget, vox, voy)) break;
                    }
                    else if (type == PdfObjTypeForm)
                    {
                        objects--;
                        PdfNativeApi.PdfMatrix m;
                        // The matrix call's success flag is not checked; the form is walked with
                        // whatever matrix came back.
                        PdfNativeApi.FPDFPageObj_GetMatrix(obj, out m);
                        WalkForm(obj, m, rot, wPt, hPt, rules, ref budget, ref objects, 1, vox, voy);
                    }
                }
            }
            catch { }
            if (budget <= 0 || objects <= 0) oversizeRules++;
        }

        /// <summary>
        /// Does for a form's children what ReadPageRules does for the page, with formMatrix mapping
        /// form space to page space. It shares both budgets by ref and stops below three nested
        /// levels. Running out of segment budget returns from this form only; the caller's next
        /// path then stops on the empty budget.
        /// </summary>
        private static void WalkForm(IntPtr form, PdfNativeApi.PdfMatrix formMatrix, int rot, double wPt, double hPt, List<TextExporter.RuleLine> rules, ref int budget, ref int objects, int depth, double vox, double voy)
        {
            if (depth > 3 || budget <= 0 || objects <= 0) return;
            int cnt;
            try { cnt = PdfNativeApi.FPDFFormObj_CountObjects(form); } catch { return; }
            for (int i = 0; i < cnt && objects > 0; i++)
            {
                IntPtr o;
                try { o = PdfNativeApi.FPDFFormObj_GetObject(form, i); } catch { break; }
                if (o == IntPtr.Zero) continue;
                int type;
                try { type = PdfNativeApi.FPDFPageObj_GetType(o); } catch { continue; }
                if (type == PdfObjTypePath)
                {
                    objects--;
                    if (!PathObjectRules(o, formMatrix, rot, wPt, hPt, rules, ref budget, vox, voy)) return;
                }
                else if (type == PdfObjTypeForm)
                {
                    objects--;
                    PdfNativeApi.PdfMatrix m2;
                    PdfNativeApi.FPDFPageObj_GetMatrix(o, out m2);
                    // A nested form's matrix is composed under the current one, so deeper paths
                    // pass through every enclosing transform.
                    WalkForm(o, MatrixCompose(formMatrix, m2), rot, wPt, hPt, rules, ref budget, ref objects, depth + 1, vox, voy);
                }
            }
        }

        // 逐个矢量对象取线段：只填充不描边的矩形按厚度判细边，其余按路径段取直线
        private static bool PathObjectRules(IntPtr obj, PdfNativeApi.PdfMatrix outer, int rot, double wPt, double hPt, List<TextExporter.RuleLine> rules, ref int budget, double vox, double voy)
        {
            int fillMode, stroke;
            // A path whose draw mode reads as not stroked is measured only by its bounds. A
            // stroked path, or one whose draw mode cannot be read, goes on to the segment walk
            // below.
            if (PdfNativeApi.FPDFPath_GetDrawMode(obj, out fillMode, out stroke) && stroke == 0)
            {
                float l, b, r, t;
                if (fillMode != PdfFillModeNone && PdfNativeApi.FPDFPageObj_GetBounds(obj, out l, out b, out r, out t))
                {
                    // Bounds are mapped through outer and re-boxed, so a rotated form still yields
                    // an axis-aligned thickness test.
                    Point q0 = MatrixApply(outer, l, b), q1 = MatrixApply(outer, r, b), q2 = MatrixApply(outer, l, t), q3 = MatrixApply(outer, r, t);
                    l = (float)Math.Min(Math.Min(q0.X, q1.X), Math.Min(q2.X, q3.X));
                    r = (float)Math.Max(Math.Max(q0.X, q1.X), Math.Max(q2.X, q3.X));
                    b = (float)Math.Min(Math.Min(q0.Y, q1.Y), Math.Min(q2.Y, q3.Y));
                    t = (float)Math.Max(Math.Max(q0.Y, q1.Y), Math.Max(q2.Y, q3.Y));
                    double w = r - l;
                    double h = t - b;
                    if (w > 0 && h > 0)
                    {
                        if (budget <= 0) return false;
                        // A filled rectangle at most FillRuleThickPt thick and at least 5 points
                        // long becomes one rule through its middle. For example, bounds 72..300 by
                        // 700..700.5 (h 0.5, w 228) give a horizontal rule from (72, 700.25) to
                        // (300, 700.25), as long as FillRuleThickPt is at least 0.5. Other
                        // rectangles add nothing and spend no budget.
                        if (h <= FillRuleThickPt && w >= 5)
                        {
                            AddRule(l, (b + t) * 0.5, r, (b + t) * 0.5, rot, wPt, hPt, rules, vox, voy);
                            budget--;
                        }
                        else if (w <= FillRuleThickPt && h >= 5)
                        {
                            AddRule((l + r) * 0.5, b, (l + r) * 0.5, t, rot, wPt, hPt, rules, vox, voy);
                            budget--;
                        }
                    }
                }
                return true;
            }
            PdfNativeApi.PdfMatrix own;
            PdfNativeApi.FPDFPageObj_GetMatrix(obj, out own);
            // Segment points are in the path's own space, so its matrix is composed under the
            // outer one before mapping.
            PdfNativeApi.PdfMatrix m = MatrixCompose(outer, own);
            int segCount;
            try { segCount = PdfNativeApi.FPDFPath_CountSegments(obj); } catch { return true; }
            if (segCount <= 0) return true;
            bool hasCurrent = false;
            double curX = 0, curY = 0, startX = 0, startY = 0;
            for (int s = 0; s < segCount; s++)
            {
                // The budget is checked before each segment; returning false tells callers to stop
                // walking the page.
                if (budget <= 0) return false;
                IntPtr seg = PdfNativeApi.FPDFPath_GetPathSegment(obj, s);
                if (seg == IntPtr.Zero) continue;
                int type = PdfNativeApi.FPDFPathSegment_GetType(seg);
                float px, py;
                PdfNativeApi.FPDFPathSegment_GetPoint(seg, out px, out py);
                Point p = MatrixApply(m, px, py);
                // MoveTo starts a subpath and remembers its start, which a later closing LineTo
                // uses for the closing edge.
                if (type == PdfSegMoveTo)
                {
                    curX = p.X;
                    curY = p.Y;
                    hasCurrent = true;
                    startX = p.X;
                    startY = p.Y;
                }
                else if (type == PdfSegLineTo && hasCurrent)
                {
                    AddRule(curX, curY, p.X, p.Y, rot, wPt, hPt, rules, vox, voy);
                    curX = p.X;
                    curY = p.Y;
                    budget--;
                    // A closed subpath whose end is more than 0.01 from its start gets an extra
                    // closing segment, which spends one more unit of budget.
                    if (PdfNativeApi.FPDFPathSegment_GetClose(seg) && (Math.Abs(curX - startX) > 0.01 || Math.Abs(curY - startY) > 0.01))
                    {
                        AddRule(curX, curY, startX, startY, rot, wPt, hPt, rules, vox, voy);
                        curX = startX;
                        curY = startY;
                        budget--;
                    }
                }
                else if (type == PdfSegBezierTo)
                {
                    // 曲线不出线段，只把当前点挪到曲线终点
                    int end = s + 2;
                    // A cubic curve takes three BezierTo segments in PDFium (two control points,
                    // then the end point), so the third one's point becomes the current point.
                    // Setting s to it lets the loop's increment skip the whole curve.
                    if (end < segCount)
                    {
                        IntPtr endSeg = PdfNativeApi.FPDFPath_GetPathSegment(obj, end);
                        float ex, ey;
                        if (endSeg != IntPtr.Zero && PdfNativeApi.FPDFPathSegment_GetPoint(endSeg, out ex, out ey))
                        {
                            Point e = MatrixApply(m, ex, ey);
                            curX = e.X;
                            curY = e.Y;
                            hasCurrent = true;
                        }
                        s = end;
                    }
                    else
                    {
                        // Fewer than three segments remain, so the last of the consecutive
                        // BezierTo segments is taken as the curve's end.
                        int last = s;
                        for (int k = s + 1; k < segCount; k++)
                        {
                            IntPtr next = PdfNativeApi.FPDFPath_GetPathSegment(obj, k);
                            if (next == IntPtr.Zero || PdfNativeApi.FPDFPathSegment_GetType(next) != PdfSegBezierTo) break;
                            last = k;
                        }
                        IntPtr lastSeg = PdfNativeApi.FPDFPath_GetPathSegment(obj, last);
                        float lx, ly;
                        if (lastSeg != IntPtr.Zero && PdfNativeApi.FPDFPathSegment_GetPoint(lastSeg, out lx, out ly))
                        {
                            Point e = MatrixApply(m, lx, ly);
                            curX = e.X;
                            curY = e.Y;
                            hasCurrent = true;
                        }
                        s = last;
                    }
                }
            }
            return true;
        }

        private static void AddRule(double ux0, double uy0, double ux1, double uy1, int rot, double wPt, double hPt, List<TextExporter.RuleLine> rules, double vox, double voy)
        {
            // Both endpoints go through the same page rotation and visible-box origin as glyphs,
            // so rules and text share display coordinates.
            Point a = MapUserPoint(rot, ux0, uy0, wPt, hPt, vox, voy);
            Point b = MapUserPoint(rot, ux1, uy1, wPt, hPt, vox, voy);
            // A segment with any NaN endpoint is dropped.
            if (double.IsNaN(a.X) || double.IsNaN(a.Y) || double.IsNaN(b.X) || double.IsNaN(b.Y)) return;
            rules.Add(new TextExporter.RuleLine(a.X, a.Y, b.X, b.Y));
        }

        private static Point MapUserPoint(int rot, double x, double y, double wPt, double hPt, double vox, double voy)
        {
            // A point is mapped as a zero-size box at scale 1, and its Left and Top are taken as
            // the mapped coordinates.
            Rect r = PdfElementManager.MapBoundsUserToCanvas(rot, (float)x, (float)y, (float)x, (float)y, wPt, hPt, 1, 1, vox, voy);
            return new Point(r.Left, r.Top);
        }

        /// <summary>
        /// Example: outer is a translation (a=d=1, e=10, f=20) and inner a scale (a=d=2). The
        /// result is a=d=2, e=10, f=20, so (1,1) maps to (12,22), the same as scaling to (2,2) and
        /// then translating. Products are computed in double and stored as float.
        /// </summary>
        static PdfNativeApi.PdfMatrix MatrixCompose(PdfNativeApi.PdfMatrix outer, PdfNativeApi.PdfMatrix inner)
        {
            // PDF 3x2：outer∘inner（inner 内层 form-space 点先经内层矩阵再经外层）
            return new PdfNativeApi.PdfMatrix
            {
                a = (float)(outer.a * inner.a + outer.c * inner.b),
                b = (float)(outer.b * inner.a + outer.d * inner.b),
                c = (float)(outer.a * inner.c + outer.c * inner.d),
                d = (float)(outer.b * inner.c + outer.d * inner.d),
                e = (float)(outer.a * inner.e + outer.c * inner.f + outer.e),
                f = (float)(outer.b * inner.e + outer.d * inner.f + outer.f),
            };
        }

        private static PdfNativeApi.PdfMatrix MatrixIdentity()
        {
            return new PdfNativeApi.PdfMatrix { a = 1f, b = 0f, c = 0f, d = 1f, e = 0f, f = 0f };
        }

        /// <summary>
        /// Applies x' = a*x + c*y + e and y' = b*x + d*y + f, the PDF row-vector convention that
        /// MatrixCompose follows.
        /// </summary>
        private static Point MatrixApply(PdfNativeApi.PdfMatrix m, double x, double y)
        {
            return new Point(m.a * x + m.c * y + m.e, m.b * x + m.d * y + m.f);
        }

        // ===== 撤销 / 重做：焦点在文本编辑框时先交给编辑框自己 =====
        internal void AttachUndoFocusTracking()
        {
            // The handler is registered with handledEventsToo set, so focus changes already marked
            // handled still update the remembered editor.
            AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((s, e) =>
            {
                IInputElement focus = e.NewFocus;
                if (focus is TextBoxBase editor)
                {
                    _undoFocusEditor = editor;
                    return;
                }
                // Focus moving to the Undo or Redo button keeps the remembered editor, so clicking
                // those buttons can still target the text box the user left; any other focus
                // target clears it.
                if ((object)focus != BtnUndo && (object)focus != BtnRedo)
                    _undoFocusEditor = null;
            }), true);
        }

        /// <summary>
        /// A text box that can take the action handles it first; otherwise the document-level undo
        /// or redo click handler runs with null sender and arguments.
        /// </summary>
        private void ExecuteUndoEntry(bool redo)
        {
            if (TryUndoFocusedEditor(redo)) return;
            if (redo)
            {
                BtnRedo_Click(null, null);
                return;
            }
            BtnUndo_Click(null, null);
        }

        private bool TryUndoFocusedEditor(bool redo)
        {
            TextBoxBase editor = ResolveUndoEditor(Keyboard.FocusedElement, BtnUndo, BtnRedo, _undoFocusEditor);
            // When EditorCanRoute rejects the editor, or none is found, false sends the action to
            // the document-level handler instead.
            if (!EditorCanRoute(editor, redo)) return false;
            if (redo) editor.Redo();
            else editor.Undo();
            return true;
        }

        /// <summary>
        /// A focused editor is returned directly. A focused Undo or Redo button returns the last
        /// remembered editor, which may be null. Anything else returns null, and a null button
        /// never matches.
        /// </summary>
        internal static TextBoxBase ResolveUndoEditor(object focused, object undoButton, object redoButton, TextBoxBase lastEditor)
        {
            if (focused is TextBoxBase editor) return editor;
            if (undoButton != null && focused == undoButton) return lastEditor;
            if (redoButton != null && focused == redoButton) return lastEditor;
            return null;
        }
    }
}
