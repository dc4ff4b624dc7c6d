/*
 * Reorders, extracts and splits the pages of the opened PDF, manages the cached page setup for
 * Markdown documents, and imports existing PDF annotations onto the canvas as editable visuals.
 * Reordering rebuilds `_openedPdfBytes` and rekeys `_pages`, the annotation provenance and the
 * outline to the new positions. Extraction and splitting leave the source bytes alone and write
 * new files through `AtomicFile`. Annotation import first runs a scan of `_openedPdfBytes` that is
 * cached per byte array, then builds visuals page by page. Per-page attempt, approval and
 * conversion sets decide whether a page is imported once, retried later or only re-suppressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Licensing;
using PdfTools;
using Persistence;
using Rendering;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the document in the new page order and moves every piece of per-page state with
        /// it; any exception shows an error and leaves the rest of the steps undone.
        /// </summary>
        private void ApplyPageOrder(List<int> order)
        {
            if (order == null || order.Count == 0) return;
            // 粘贴中途重排会让粘贴残留对不上新页序，统一走「强制退出」的那条清理链
            if (_pasteMode) CancelPaste();
            try
            {
                var state = new PageOrderState();
                // Called for its side effect of applying pending PDF element edits to
                // `_openedPdfBytes` before those bytes are copied.
                GetPdfBaseBytes();
                EnsureOutlineLoaded(); // 大纲再映射须面对加载完毕的大纲

                state.count = order.Count;
                // 只接受「恰好是 0..N-1 的一个排列」
                if (order.Distinct().Count() != state.count || order.Any(state.IsOutOfRange))
                {
                    UiMessageBox.Show(this, Localizer.T("页序不完整（有页号丢失或越界），本次没有改动。"), Localizer.T("页面组织"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // `pos` is the inverse of `order`. For example, `order` [2,0,1] gives pos[2]=0,
                // pos[0]=1 and pos[1]=2, so `pos` answers "where did old page i go".
                state.pos = new int[state.count];
                for (int k = 0; k < state.count; k++) state.pos[order[k]] = k;   // 旧页号 -> 新位置

                string migrationNote = null;
                // Import mode is the PdfSharp mode that allows pages to be added to another
                // document, here the fresh `newDoc`.
                using (var doc = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Import))
                {
                    var newDoc = new PdfDocument();
                    foreach (int old in order) newDoc.AddPage(doc.Pages[old]);
                    // 文档信息、页码标签与目录级特性随页面迁移
                    var exportResult = new ExportResult();
                    // Each old page maps to exactly one new index, which is the shape
                    // `CopyPageLabels` expects for its page map.
                    var pageMap = new Dictionary<int, int[]>();
                    for (int k = 0; k < state.count; k++) pageMap[k] = new[] { state.pos[k] };
                    PdfSplitter.CopyDocumentInfo(doc, newDoc, exportResult);
                    PdfSplitter.CopyPageLabels(doc, newDoc, pageMap, exportResult);
                    PdfSplitter.CopyCatalogFeatures(doc, newDoc, exportResult);
                    migrationNote = PdfSplitter.BuildMigrationNote(exportResult);
                    using (var ms = new MemoryStream())
                    {
                        // Passing false keeps the MemoryStream open, so `ToArray` can still read
                        // it after `Save`.
                        newDoc.Save(ms, false);
                        // Replacing the array reference also invalidates the annotation scan
                        // cache, which compares by reference.
                        _openedPdfBytes = ms.ToArray();
                    }
                }
                ClearSel(false);
                // Runs before `_pages` is rekeyed, so anything it writes into `_pages` is rekeyed
                // along with the rest.
                SavePageData();
                // 页面标注跟着页面走：旧页号换成新位置
                var remapped = new Dictionary<int, List<BaseVisual>>();
                foreach (var kv in _pages)
                {
                    // Keys outside 0..N-1, such as negative ones, keep their key unchanged.
                    if (kv.Key >= 0 && kv.Key < state.count) remapped[state.pos[kv.Key]] = kv.Value;
                    else remapped[kv.Key] = kv.Value;
                }
                _pages.Clear();
                foreach (var kv in remapped) _pages[kv.Key] = kv.Value;
                RemapAnnotationProvenancePage(state.GetMappedIndex);
                RemapOutlinePages(state.TryMapIndex, state.count);
                InitPdfElementManager(true, null);
                // The view follows the page the user was on. With `order` [2,0,1] and current page
                // 0, the view moves to index 1; an out-of-range current page falls back to 0.
                int newPage = _currentPage >= 0 && _currentPage < state.count ? state.pos[_currentPage] : 0;
                ReloadPagePreservingCanvas(Math.Max(0, Math.Min(state.count - 1, newPage)));
                // Undo entries recorded against the old page numbering are discarded.
                _undoCoord.Clear();
                MarkDirty();
                UpdateFileUI(true);
                UpdateButtonStates();
                LblStatusSel.Text = Localizer.Tf("页序已更新（共 {0} 页）", state.count);
                if (!string.IsNullOrEmpty(migrationNote))
                    UiMessageBox.Show(this, Localizer.T("页序已更新。") + "\n\n" + migrationNote, Localizer.T("页面组织"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("调整页面顺序失败：{0}", ex.Message),
                    Localizer.T("页面组织"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exports the chosen zero-based pages into a new PDF and never writes over the open file;
        /// every exit after a failure or cancel shows a message or simply returns.
        /// </summary>
        private void ExtractSelectedPages(List<int> pages0)
        {
            var exporter = new AnnotationPdfExporter();
            exporter.Owner = this;
            SavePageData();
            try
            {
                GetPdfBaseBytes();
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("挂起的 PDF 元素编辑应用失败，抽页未执行：{0}", ex.Message), Localizer.T("页面组织"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            byte[] sourceBytes = _openedPdfBytes;
            if (sourceBytes == null) return;
            if (_openedPdfSigned)
            {
                string signedMsg = Localizer.T("这份 PDF 带电子签名。抽出的新文件不再是签署状态，原件与原件上的签名都不动。") + "\n\n" + Localizer.T("是否继续导出？");
                if (UiMessageBox.Show(this, signedMsg, Localizer.T("文档带有电子签名"), MessageBoxButton.YesNo, MessageBoxImage.Warning, Localizer.T("继续导出"), Localizer.T("取消")) != MessageBoxResult.Yes)
                    return;
            }
            // Annotations are drawn into the extracted pages through the exporter's
            // `DrawAnnotations` callback; a null result or null `Bytes` means the file could not
            // be opened or no page was extracted.
            var extracted = PdfPageExtractor.ExtractPagesDetailed(sourceBytes, pages0, _pdfPassword, exporter.DrawAnnotations);
            if (extracted == null || extracted.Bytes == null)
            {
                UiMessageBox.Show(this, Localizer.T("抽页失败：这份 PDF 打不开（加密件请先输入口令）或没有可抽的页。"), Localizer.T("页面组织"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            exporter.outBytes = extracted.Bytes;
            string baseName = string.IsNullOrEmpty(_openedFilePath) ? Localizer.T("未命名") : Path.GetFileNameWithoutExtension(_openedFilePath);
            string dir = string.IsNullOrEmpty(_openedFilePath) ? null : Path.GetDirectoryName(_openedFilePath);
            string suggested = Path.Combine(dir ?? "", baseName + Localizer.T("_选中页") + PdfPageExtractor.BuildPageSuffix(pages0) + ".pdf");
            string target = null;
            // Loops until a usable target is chosen or the dialog is cancelled. `OverwritePrompt`
            // is off because overwriting is confirmed by the custom prompt below.
            while (true)
            {
                var dlg = new SaveFileDialog
                {
                    Filter = LocFilter("PDF 文档|*.pdf"),
                    FileName = Path.GetFileName(suggested),
                    InitialDirectory = dir,
                    AddExtension = true,
                    DefaultExt = "pdf",
                    OverwritePrompt = false,
                    Title = Localizer.T("选择选中页的保存位置")
                };
                if (dlg.ShowDialog(this) != true) return;
                string path = dlg.FileName;
                // The extension is forced so that the same-file and exists checks see the name
                // actually written.
                if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) path += ".pdf";
                // Choosing the opened file itself re-opens the dialog instead of writing.
                if (SameFilePath(path, _openedFilePath))
                {
                    UiMessageBox.Show(this, Localizer.T("不能覆盖正在编辑的原件，请换一个文件名。"), Localizer.T("页面组织"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                if (!File.Exists(path))
                {
                    target = path;
                    break;
                }
                // 默认另存新名；只有明确点「覆盖」才写到已有文件上
                if (UiMessageBox.Show(this, Localizer.Tf("目标文件 {0} 已存在。", Path.GetFileName(path)) + "\n\n" + Localizer.T("默认另存为新文件名，不覆盖现有文件；只有显式确认才会覆盖。"), Localizer.T("页面组织"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question, Localizer.T("另存新名"), Localizer.T("覆盖")) == MessageBoxResult.No)
                {
                    target = path;
                    break;
                }
                suggested = PdfSplitter.GetAvailableFilePath(path);
            }
            try
            {
                // `SaveOutput` writes the `outBytes` set above. If the write throws, the method
                // returns before reporting success.
                AtomicFile.WriteAtomic(target, exporter.SaveOutput);
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.T("写盘失败，原件未改动：") + ex.Message, Localizer.T("页面组织"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            UiMessageBox.Show(this,
                Localizer.T("已导出选中页：") + "\n" + target + "\n\n"
                + Localizer.Tf("共 {0} 页（原文件 {1} 页，一个字节没动）。", exporter.outBytes == null ? 0 : PageCountOf(exporter.outBytes), PageCountOf(sourceBytes))
                + (string.IsNullOrEmpty(extracted.MigrationNote) ? "" : "\n\n" + extracted.MigrationNote),
                Localizer.T("页面组织"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Writes one PDF per comma-separated range, using the same 1-based syntax as the page box.
        /// A failing range is recorded and the loop moves on, so one bad range does not stop the
        /// others.
        /// </summary>
        private void BatchSplitByRanges(string rangesText)
        {
            SavePageData();
            try
            {
                GetPdfBaseBytes();
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("挂起的 PDF 元素编辑应用失败，批量拆分未执行：{0}", ex.Message), Localizer.T("页面组织"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            byte[] sourceBytes = _openedPdfBytes;
            if (sourceBytes == null) return;
            int pageCount;
            try
            {
                // Any failure reading the page count aborts silently, before ranges are parsed.
                pageCount = _pdfManager.GetPageCount();
            }
            catch
            {
                return;
            }
            // A null result means the text did not parse; ranges are checked against `pageCount`.
            var ranges = PdfPageExtractor.ParsePageRanges(rangesText, pageCount);
            if (ranges == null)
            {
                UiMessageBox.Show(this, Localizer.Tf("范围「{0}」解析不了：用逗号分段，每段写法与页码框一致（1 起，如 1-3, 4-9）。", rangesText), Localizer.T("按范围批量拆分"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_openedPdfSigned)
            {
                string signedMsg = Localizer.T("这份 PDF 带电子签名。拆出的新文件不再是签署状态，原件与原件上的签名都不动。") + "\n\n" + Localizer.T("是否继续导出？");
                if (UiMessageBox.Show(this, signedMsg, Localizer.T("文档带有电子签名"), MessageBoxButton.YesNo, MessageBoxImage.Warning, Localizer.T("继续导出"), Localizer.T("取消")) != MessageBoxResult.Yes)
                    return;
            }
            string baseName = string.IsNullOrEmpty(_openedFilePath) ? Localizer.T("未命名") : Path.GetFileNameWithoutExtension(_openedFilePath);
            // Without a source path, files go to the process's current directory.
            string dir = string.IsNullOrEmpty(_openedFilePath) ? Environment.CurrentDirectory : Path.GetDirectoryName(_openedFilePath);
            var written = new List<string>();
            var failed = new List<string>();
            var notes = new List<string>();
            foreach (var range in ranges)
            {
                var saver = new BytesFileSaver();
                try
                {
                    // Each range is extracted from the same untouched `sourceBytes`, with the
                    // canvas annotation layer drawn onto the new pages.
                    var part = PdfPageExtractor.ExtractPagesDetailed(sourceBytes, range, _pdfPassword,
                        (doc, page, idx, streams) => DrawAnnotationLayerOnto(doc, page, idx, streams));
                    saver.outBytes = part != null ? part.Bytes : null;
                    // Identical migration notes from different ranges are kept once.
                    if (part != null && !string.IsNullOrEmpty(part.MigrationNote) && !notes.Contains(part.MigrationNote))
                        notes.Add(part.MigrationNote);
                }
                catch
                {
                    saver.outBytes = null;
                }
                if (saver.outBytes == null)
                {
                    failed.Add(PdfPageExtractor.BuildPageSuffix(range));
                    continue;
                }
                string path = Path.Combine(dir ?? "", baseName + PdfPageExtractor.BuildPageSuffix(range) + ".pdf");
                // `GetAvailableFilePath` is asked for a free name. If the returned path still
                // exists, no free variant was found, and the range is reported as failed with "too
                // many duplicate names".
                path = PdfSplitter.GetAvailableFilePath(path);
                if (File.Exists(path))
                {
                    failed.Add(PdfPageExtractor.BuildPageSuffix(range) + Localizer.Tf("（{0}）", Localizer.T("重名太多")));
                    continue;
                }
                try
                {
                    AtomicFile.WriteAtomic(path, saver.Save4);
                    written.Add(path);
                }
                catch
                {
                    failed.Add(PdfPageExtractor.BuildPageSuffix(range));
                }
            }
            // The summary lists written files first, then unique migration notes, then failed
            // range suffixes. The icon becomes a warning if any range failed.
            string summary = Localizer.Tf("已拆出 {0} 份：", written.Count) + "\n"
                + string.Join("\n", written.Select<string, string>(DelegateCache.Instance.PrefixBullet))
                + (notes.Count > 0 ? "\n\n" + string.Join("\n", notes.Distinct()) : "");
            if (failed.Count > 0)
                summary = summary + "\n\n" + Localizer.Tf("另有 {0} 段没有写出：", failed.Count) + "\n"
                    + string.Join("\n", failed.Select<string, string>(DelegateCache.Instance.PrefixBulletPoint));
            UiMessageBox.Show(this, summary, Localizer.T("按范围批量拆分"), MessageBoxButton.OK,
                failed.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            if (written.Count > 0)
                LblStatusSel.Text = Localizer.Tf("已按范围拆出 {0} 份到原文档目录", written.Count);
        }

        /// <summary>
        /// Returns the page count of a PDF byte array, or -1 when the bytes cannot be opened.
        /// </summary>
        private static int PageCountOf(byte[] bytes)
        {
            try
            {
                using (var ms = new MemoryStream(bytes))
                using (var doc = PdfReader.Open(ms, PdfDocumentOpenMode.Import, (PdfReaderOptions)null))
                {
                    return doc.PageCount;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Loads the page setup once and caches it. A load failure falls back to a clone of
        /// `PageSetup.Default`, so the cache never holds the shared default instance itself.
        /// </summary>
        internal PageSetup CurrentPageSetup()
        {
            if (!_mdPageSetupLoaded)
            {
                try
                {
                    _mdPageSetupCache = PageSetupStore.Instance.Load();
                }
                catch
                {
                    _mdPageSetupCache = PageSetup.Default.Clone();
                }
                _mdPageSetupLoaded = true;
            }
            return _mdPageSetupCache;
        }

        /// <summary>
        /// Shows the page-setup dialog. A result that is null or equal to the current setup changes
        /// nothing. Otherwise the new setup is cached, persisted and, for an open Markdown file,
        /// applied by reopening that file.
        /// </summary>
        private void OpenPageSetup()
        {
            if (_mdFlowActive)
            {
                MdFlowHint("流式阅读不支持页面设置，请切到分页视图。");
                return;
            }
            var current = CurrentPageSetup();
            // Markup existence is passed so the dialog can take existing markup into account when
            // offering changes.
            bool hasMarkup = IsMarkdownDocumentOpen() && HasMarkupOrShapeObjects();
            var chosen = PageSetupDialog.ShowPageSetup(this, current, hasMarkup);
            if (chosen == null || chosen.IsSameAs(current)) return;
            _mdPageSetupCache = chosen;
            _mdPageSetupLoaded = true;
            PageSetupStore.Instance.Save(chosen);
            if (IsMarkdownDocumentOpen() && !string.IsNullOrEmpty(_mdSourcePath))
            {
                // 重新打开时保持分页视图
                _mdKeepPagedForPath = TglMdPaged != null && TglMdPaged.IsChecked == true ? _mdSourcePath : null;
                OpenFile(_mdSourcePath);
            }
        }

        /// <summary>
        /// True when any user-drawn visual exists on the live canvas or in stored page lists with
        /// non-negative keys.
        /// </summary>
        private bool HasMarkupOrShapeObjects()
        {
            // A set is used because a visual can sit both on the canvas and in the current page's
            // stored list.
            var all = new HashSet<BaseVisual>();
            if (MainCanvas != null)
                foreach (var v in MainCanvas.AllVisuals.OfType<BaseVisual>())
                    all.Add(v);
            foreach (var kv in _pages)
            {
                if (kv.Key < 0 || kv.Value == null) continue;
                foreach (var v in kv.Value)
                    if (v != null) all.Add(v);
            }
            // PDF element visuals, document content, the drag preview and pending paste visuals
            // are not counted as markup.
            return all.Any(v => !(v is PdfElementVisual) && !v.IsDocumentContent && v != _previewVisual && !_pasteVisuals.Contains(v));
        }

        /// <summary>
        /// True once a PDF annotation has produced a canvas visual or a stamp has been converted to
        /// vector page paths.
        /// </summary>
        private bool HasImportedAnnotations => _annotSrcByVisual.Count > 0 || _annotVectorStampConverted;

        private bool NeedsAnnotSaveAs => _annotNeedsSaveAs;

        /// <summary>
        /// Returns 0 when the scan failed, is cooling down or found nothing on that page.
        /// </summary>
        private int CountImportableAnnotations(int pageIndex)
        {
            EnsureAnnotScan();
            if (!_annotScanByPage.TryGetValue(pageIndex, out var entries)) return 0;
            return entries.Count;
        }

        /// <summary>
        /// Scans `_openedPdfBytes` once per byte array and groups the found annotations by page
        /// index. It also records the per-page counts from `anyByPage` and whether a signature is
        /// present.
        /// </summary>
        private void EnsureAnnotScan()
        {
            if (_openedPdfBytes == null) return;
            // Reference comparison: a rescan happens only after `_openedPdfBytes` is replaced by a
            // new array.
            if (_annotScanTried && _annotScanBytes == _openedPdfBytes) return;
            // 上次扫描失败后的冷却期内不重试
            if (_annotScanRetryNotBefore != 0 && Environment.TickCount - _annotScanRetryNotBefore < 0) return;
            _annotScanBytes = _openedPdfBytes;
            _annotScanByPage.Clear();
            _annotAnyByPage.Clear();
            _annotDocHasSignature = false;
            PdfDocument doc = null;
            try
            {
                doc = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Import);
                var entries = PdfAnnotationImport.Scan(doc, out bool hasSignature, out Dictionary<int, int> anyByPage);
                _annotDocHasSignature = hasSignature;
                foreach (var kv in anyByPage)
                    _annotAnyByPage[kv.Key] = kv.Value;
                foreach (var entry in entries)
                {
                    if (!_annotScanByPage.TryGetValue(entry.Page, out var list))
                        _annotScanByPage[entry.Page] = list = new List<PdfAnnotEntry>();
                    list.Add(entry);
                }
                _annotScanTried = true;
                _annotScanRetryNotBefore = 0;
            }
            catch (Exception)
            {
                // On failure the tried flag stays false and the caches are emptied, so callers see
                // no entries until a retry after 30 seconds.
                _annotScanRetryNotBefore = Environment.TickCount + 30000;
                _annotScanByPage.Clear();
                _annotAnyByPage.Clear();
            }
            finally
            {
                try { doc?.Close(); } catch { }
            }
        }

        /// <summary>
        /// Converts the approved page's PDF annotations into canvas visuals and returns how many
        /// were imported. The page is added to `_annotImportAttempted` on entry. It is removed
        /// again on conditions that may pass later, so a subsequent call retries.
        /// </summary>
        private int ImportAnnotationsForPage(int pageIndex)
        {
            if (_openedPdfBytes == null || _pdfManager == null || !_pdfManager.IsLoaded) return 0;
            if (!_annotConvertApprovedPages.Contains(pageIndex)) return 0;
            // A page already attempted is not rebuilt. Its converted originals are only suppressed
            // again, and the background is re-rendered if that touched the current page.
            if (_annotImportAttempted.Contains(pageIndex))
            {
                if (ReSuppressAlreadyConvertedOnLivePage(pageIndex) > 0 && pageIndex == _currentPage)
                    _bgRender.OnCurrentPageChanged(pageIndex);
                return 0;
            }
            _annotImportAttempted.Add(pageIndex);
            EnsureAnnotScan();
            if (!_annotScanByPage.TryGetValue(pageIndex, out var entries) || entries.Count == 0)
            {
                // A page with no entries stays marked only when the scan actually succeeded; after
                // a failed or cooling-down scan it can be retried.
                if (!_annotScanTried) _annotImportAttempted.Remove(pageIndex);
                return 0;
            }
            double canvasW = CanvasBorder.Width;
            double canvasH = CanvasBorder.Height;
            // The NaN checks matter because an unmeasured WPF `Width` is NaN. Import waits until
            // the canvas has a real size.
            if (!(canvasW > 0) || !(canvasH > 0) || double.IsNaN(canvasW) || double.IsNaN(canvasH))
            {
                _annotImportAttempted.Remove(pageIndex);
                return 0;
            }
            var (pageW, pageH) = _pdfManager.GetPageSizePt(pageIndex);
            if (!(pageW > 0) || !(pageH > 0))
            {
                _annotImportAttempted.Remove(pageIndex);
                return 0;
            }
            _pdfManager.GetVisibleBoxOrigin(pageIndex, out double originX, out double originY);
            // Scale is canvas pixels per PDF point on each axis. For example, a 1224-pixel-wide
            // canvas over a 612 pt page gives 2.0 horizontally.
            var geom = new AnnotCanvasGeom(_pdfManager.GetPageRotation(pageIndex), pageW, pageH, canvasW / pageW, canvasH / pageH, originX, originY);

            // 图章（Subtype 13）优先转成页面矢量路径；转不了就取位图
            var vectorStamps = new HashSet<PdfAnnotEntry>();
            foreach (var entry in entries)
            {
                // Subtype 13 is the Stamp annotation subtype.
                if (entry.Subtype != 13) continue;
                bool converted = false;
                try
                {
                    // A failed vector conversion is treated like false and falls through to the
                    // bitmap path. The bitmap is cached on the entry, so it is fetched once.
                    converted = TryConvertStampAppearanceToPagePaths(pageIndex, entry);
                }
                catch (Exception) { }
                if (converted) vectorStamps.Add(entry);
                else if (entry.StampBmp == null) entry.StampBmp = TryGetStampAnnotBitmap(pageIndex, entry);
            }

            int imported = 0;
            var convertedEntries = new List<PdfAnnotEntry>();
            bool anyBuilt = false;
            foreach (var entry in entries)
            {
                // A vector stamp now lives in the page content, so it is counted as imported
                // without adding any canvas visual.
                if (vectorStamps.Contains(entry))
                {
                    anyBuilt = true;
                    convertedEntries.Add(entry);
                    imported++;
                    _annotVectorStampConverted = true;
                    continue;
                }
                List<BaseVisual> visuals;
                try
                {
                    visuals = PdfAnnotationImport.BuildVisuals(entry, geom);
                }
                catch (Exception)
                {
                    continue;
                }
                if (visuals.Count == 0) continue;
                anyBuilt = true;
                // All visuals built from one entry share one source object in `_annotSrcByVisual`.
                var source = new PdfAnnotSource(entry);
                int added = 0;
                foreach (var v in visuals)
                {
                    try
                    {
                        v.Render();
                        MainCanvas.AddVisual(v);
                        _annotSrcByVisual[v] = source;
                        added++;
                        imported++;
                    }
                    catch (Exception) { }
                }
                // Only entries with at least one visual on the canvas go on to suppression.
                if (added > 0) convertedEntries.Add(entry);
            }
            if (imported == 0)
            {
                // If visuals were built but none could be added, the page is unmarked for retry.
                // If nothing could be built at all, it stays marked.
                if (anyBuilt) _annotImportAttempted.Remove(pageIndex);
                return 0;
            }
            // After a successful import, saving is routed to save-as, and the current path is
            // recorded for that purpose.
            _annotNeedsSaveAs = true;
            _annotProtectedPath = _openedFilePath ?? "";
            if (!_annotConvertedByPage.TryGetValue(pageIndex, out var convertedList))
                _annotConvertedByPage[pageIndex] = convertedList = new List<PdfAnnotEntry>();
            convertedList.AddRange(convertedEntries);
            // `SuppressOnLivePage` receives only the entries converted in this call; a positive
            // return marks the page as suppressed.
            int removed = SuppressOnLivePage(pageIndex, convertedEntries);
            if (removed > 0) _annotSuppressedPages.Add(pageIndex);
            _annotLastImportCount = imported;
            _annotLastRemovedCount = removed;
            // Only the current page's visuals are on `MainCanvas`, so only then is page data
            // stored.
            if (pageIndex == _currentPage) SavePageData();
            MarkDirty();
            if (pageIndex == _currentPage)
            {
                _bgRender.OnCurrentPageChanged(pageIndex);
                RefreshCanvasAfterImport();
            }
            return imported;
        }

        /// <summary>
        /// Gets a bitmap of a stamp annotation. It first tries the image object inside the stamp's
        /// appearance. Failing that, it crops the stamp's rectangle from a page render that
        /// includes annotations. It returns null if neither works.
        /// </summary>
        private BitmapSource TryGetStampAnnotBitmap(int pageIndex, PdfAnnotEntry e)
        {
            var renderer = new PdfPageRenderer();
            renderer.Owner = this;
            renderer.pageIndex = pageIndex;
            if (_pdfManager == null || !_pdfManager.IsLoaded || e == null) return null;

            IntPtr page = PdfNativeApi.FPDF_LoadPage(_pdfManager.DocHandle, pageIndex);
            IntPtr annot = IntPtr.Zero;
            int rotation = 0;
            // 先直接取图章外观里的图像对象
            try
            {
                bool pageLoaded = page != IntPtr.Zero;
                // The native rotation is a quarter-turn count of 0 to 3, hence the later `rotation
                // * 90`.
                if (pageLoaded) rotation = PdfNativeApi.FPDFPage_GetRotation(page);
                else rotation = _pdfManager.GetPageRotation(pageIndex);
                if (pageLoaded) annot = PdfNativeApi.FPDFPage_GetAnnot(page, e.Index);
                // A page that loads but has no annotation at `e.Index` returns null directly. The
                // finally block still closes the page, and the render fallback is skipped.
                if (pageLoaded && annot == IntPtr.Zero) return null;
                // Only the annotation's first object is examined.
                IntPtr obj = pageLoaded ? PdfNativeApi.FPDFAnnot_GetObject(annot, 0) : IntPtr.Zero;
                // 类型 3 = 图像对象
                if (obj != IntPtr.Zero && PdfNativeApi.FPDFPageObj_GetType(obj) == 3
                    && PdfNativeApi.TryGetRenderedPixels(_pdfManager.DocHandle, page, obj, out int width, out int height, out byte[] pixels, out int _)
                    && width > 0 && height > 0)
                {
                    var bmp = new WriteableBitmap(width, height, MonitorDpi, MonitorDpi, PixelFormats.Bgra32, null);
                    bmp.Lock();
                    try
                    {
                        // Pixels are copied straight into the back buffer, which assumes they are
                        // already laid out as Bgra32 rows of `width`.
                        Marshal.Copy(pixels, 0, bmp.BackBuffer, pixels.Length);
                        bmp.AddDirtyRect(new Int32Rect(0, 0, width, height));
                    }
                    finally
                    {
                        bmp.Unlock();
                    }
                    // Freezing makes the bitmap usable from other threads and prevents further
                    // changes.
                    bmp.Freeze();
                    if (rotation != 0)
                    {
                        var rotated = new TransformedBitmap(bmp, new RotateTransform(rotation * 90));
                        rotated.Freeze();
                        return rotated;
                    }
                    return bmp;
                }
            }
            catch (Exception) { }
            finally
            {
                if (annot != IntPtr.Zero) PdfNativeApi.CloseAnnot(annot);
                if (page != IntPtr.Zero) PdfNativeApi.FPDF_ClosePage(page);
            }

            // 退路：整页连注释一起渲染，再按注释矩形裁出
            try
            {
                // The fallback needs the annotation rectangle and a valid page size; without
                // either it gives up.
                if (!e.HasRect) return null;
                var (pageW, pageH) = _pdfManager.GetPageSizePt(pageIndex);
                if (!(pageW > 0) || !(pageH > 0)) return null;
                BitmapSource full = PdfNativeApi.RenderWithAnnotations<BitmapSource>(renderer.Render4);
                if (full == null) return null;
                double scaleX = full.PixelWidth / pageW;
                double scaleY = full.PixelHeight / pageH;
                _pdfManager.GetVisibleBoxOrigin(pageIndex, out double originX, out double originY);
                // The rectangle is shifted to the visible box origin and mapped at scale 1, giving
                // rotated page coordinates in points; the pixel scale is applied after.
                Rect r = PdfElementManager.MapBoundsUserToCanvas(rotation,
                    (float)(e.Left - originX), (float)(e.Bottom - originY), (float)(e.Right - originX), (float)(e.Top - originY),
                    pageW, pageH, 1, 1);
                // Floor on the position and ceiling on the size keep partial edge pixels. For
                // example, with scale 2, a mapped rect (100.4, 50, 40, 20) becomes x=200, y=100,
                // w=80, h=40.
                int x = (int)Math.Floor(r.X * scaleX);
                int y = (int)Math.Floor(r.Y * scaleY);
                int w = (int)Math.Ceiling(r.Width * scaleX);
                int h = (int)Math.Ceiling(r.Height * scaleY);
                // Clamping keeps the crop inside the rendered bitmap and at least 1×1, which
                // `CroppedBitmap` requires.
                x = Math.Max(0, Math.Min(x, full.PixelWidth - 1));
                y = Math.Max(0, Math.Min(y, full.PixelHeight - 1));
                w = Math.Max(1, Math.Min(w, full.PixelWidth - x));
                h = Math.Max(1, Math.Min(h, full.PixelHeight - y));
                var crop = new CroppedBitmap(full, new Int32Rect(x, y, w, h));
                crop.Freeze();
                return crop;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
