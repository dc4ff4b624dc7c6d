/*
 * Finishes a batch redaction run and handles the print-crop export and standard-annotation export
 * commands of the main window. RunRedactBatchJobs runs the queued jobs and merges scan-phase
 * failures and audit records with each job's result into report lines and audit entries. It then
 * builds volume summaries, records which rules were used, resets the redaction state through
 * EndRedact and shows the done window. The crop handler flushes pending edits, probes the source,
 * lets the user pick a crop plan and a target file, then writes the result atomically. Annotation
 * export flattens every page's visuals into StdAnnotPage inputs; after an export that includes
 * private keys, RememberStdAnnotExport keeps a visual-to-id map that StdAnnotIdOf feeds back into
 * later exports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using PdfSharp.Pdf.IO;
using Rendering;
using PdfTools;
using Licensing;
using App.Redaction;
using TelraNia;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>批量脱敏：逐件跑脱敏任务，汇总结果行与审计记录，写出审计汇总后弹出完成窗。</summary>
        private void RunRedactBatchJobs()
        {
            // 上一次遗留的管理器先释放
            if (_batchManager != null) { try { _batchManager.Dispose(); } catch { } _batchManager = null; }

            // Starts as a fresh JobBatch so the code below still has an object to read when no
            // jobs are queued.
            JobBatch batch = new JobBatch();
            if (_rbJobs.Count > 0)
            {
                // The wait cursor is cleared in the finally block, so an exception from RunJobs
                // cannot leave it stuck.
                Mouse.OverrideCursor = Cursors.Wait;
                LblStatusSel.Text = Localizer.Tf("正在批量脱敏…（0/{0} 件）", _rbJobs.Count);
                try
                {
                    // The cancel lambda reads _rbCancel on every call, so a flag set during the
                    // run is seen; the progress index i is zero-based, so after the first of 5
                    // jobs the status reads 1/5.
                    batch = JobRunner.RunJobs(_rbJobs, null, () => _rbCancel, (i, r) =>
                    {
                        LblStatusSel.Text = Localizer.Tf("正在批量脱敏…（{0}/{1} 件）", i + 1, _rbJobs.Count);
                    });
                }
                finally { Mouse.OverrideCursor = null; }
            }

            var allLines = new List<string>();
            var allEntries = new List<AuditRecord>();
            // Scan-phase failures come first, so the report lists them before the per-job rows.
            foreach (string f in _rbReviewFails) allLines.Add(f);                                 // 扫描阶段挂掉的文件
            foreach (AuditRecord f in _rbReviewAudits)                                             // 扫描阶段的审计记录，转成英文原文
            {
                // Reason and Notes are rewritten in place on the objects held in _rbReviewAudits,
                // not on copies.
                f.Reason = Localizer.En(f.Reason);
                for (int n = 0; n < f.Notes.Count; n++) f.Notes[n] = Localizer.En(f.Notes[n]);
                allEntries.Add(f);
            }
            foreach (JobResult r in batch.Rows)                                                    // 脱敏阶段每件的结果
            {
                // A row without a Job gets an empty file name.
                string name = Path.GetFileName(r.Job != null ? r.Job.InPath : "");
                // Cancelled rows use the skip text from DescribeResult; the others start with "OK
                // " or "FAIL", both four characters wide, so the names line up.
                allLines.Add(r.Cancelled
                    ? Localizer.Tf("跳过  {0} — {1}", name, JobRunner.DescribeResult(r))
                    : Localizer.Tf("{0}  {1} — {2}", r.Ok ? "OK  " : "FAIL", name, r.Message));
                // Every row adds exactly one audit entry; a row with no audit gets a placeholder
                // marked "skipped" or "failed" that carries its message.
                if (r.Audit != null) allEntries.Add(r.Audit);
                else allEntries.Add(AuditRecord.Failed(r.Job != null ? r.Job.InPath : "", r.Cancelled ? "skipped" : "failed", r.Message));
            }

            // Paths are hidden if any of three switches is on; of the jobs, only the first one's
            // HidePaths is checked.
            bool hide = AuditSettings.HidePaths ||                           // 使用者全局的隐私开关
                        _rbHidePaths ||
                        (_rbJobs.Count > 0 && _rbJobs[0].HidePaths);
            List<VolumeSummary> vols = new List<VolumeSummary>();
            string sumErr = null;
            bool sumOk = true;
            // With no entries no summary is built, so vols stays empty, sumOk stays true and
            // sumErr stays null.
            if (allEntries.Count > 0)
            {
                ReportOptions opts = new ReportOptions { Summary = true, HidePaths = hide, NoSidecar = _rbNoSidecar };
                sumOk = AuditRecord.BuildVolumeSummaries(allEntries, opts, out vols, out sumErr);
            }
            // The done window links the PDF and CSV of the first volume that succeeded; both stay
            // empty if none did.
            string sumPdf = "", sumCsv = "";
            foreach (VolumeSummary v in vols)
                if (v.Ok) { sumPdf = v.PdfPath; sumCsv = v.CsvPath; break; }

            // 回写规则库使用记录（只记成功的文件）
            RememberActiveRules(batch.Rows.Where(r => r.Ok).Select(r => r.Job != null ? r.Job.InPath : null));

            // EndRedact shows the banner in the status bar; the same banner is built again below
            // as the head of the done-window text.
            EndRedact(CompleteBanner(batch, allEntries, vols, sumErr, sumOk));

            string lines = CompleteBanner(batch, allEntries, vols, sumErr, sumOk);
            // At most CmpReportMaxPages lines are listed; with a cap of 50 and 60 lines, the first
            // 50 appear, followed by a note that 10 were left out.
            if (allLines.Count > 0) lines += "\n\n" + string.Join("\n", allLines.Take(CmpReportMaxPages))
                + (allLines.Count > CmpReportMaxPages ? "\n" + Localizer.Tf("（其余 {0} 条从略）", allLines.Count - CmpReportMaxPages) : "");

            // The done window is only shown while the window is still loaded.
            if (IsLoaded) ShowRedactDone(lines, sumPdf, sumCsv, null, null);
        }

        /// <summary>把命中结果按页码分组。</summary>
        private static SortedDictionary<int, List<MatchResult>> GroupByPage(IEnumerable<MatchResult> list)
        {
            // A SortedDictionary keeps the pages in ascending order, while hits within one page
            // keep their input order.
            SortedDictionary<int, List<MatchResult>> dict = new SortedDictionary<int, List<MatchResult>>();
            foreach (MatchResult e in list)
            {
                List<MatchResult> l;
                // A page's list is created on its first hit and reused for every later hit on that
                // page.
                if (!dict.TryGetValue(e.Page, out l)) { l = new List<MatchResult>(); dict[e.Page] = l; }
                l.Add(e);
            }
            return dict;
        }

        // 当前套用规则的 Id 集合
        private List<string> ActiveRuleIds()
        {
            // Returns an empty list when no rules are active, so callers still get a list.
            List<string> ids = new List<string>();
            if (_rrActive != null) foreach (SensitiveRule e in _rrActive) ids.Add(e.Id);
            return ids;
        }

        /// <summary>
        /// 把用过的规则记到规则库使用记录：批量时记 okPaths（缺省为全部文件），否则记当前打开的文件。
        /// </summary>
        private void RememberActiveRules(IEnumerable<string> okPaths = null)
        {
            try
            {
                // Without a loaded rule library nothing is recorded or saved.
                if (_rrLib == null) return;
                List<string> ids = ActiveRuleIds();
                bool any = false;
                if (_rrIsBatch)
                {
                    // When okPaths is null, every file in _rbFiles is recorded; null or empty
                    // paths (such as rows without a Job) are skipped.
                    foreach (string p in okPaths ?? _rbFiles) { if (string.IsNullOrEmpty(p)) continue; RuleStore.RecordDocument(_rrLib, p, ids); any = true; }
                }
                else if (!string.IsNullOrEmpty(_openedFilePath))
                {
                    RuleStore.RecordDocument(_rrLib, _openedFilePath, ids); any = true;
                }
                // The library is saved only if at least one document was recorded; any exception
                // in here is swallowed, so rule bookkeeping never interrupts the caller.
                if (any) RuleStore.Save(_rrLib);
            }
            catch { }
        }

        /// <summary>
        /// 导出副本的目标路径：「源文件名 + ".bak.pdf"」，与源文件同目录。
        /// </summary>
        private static string RedactBackupPath(string source)
        {
            // GetDirectoryName can return null (for a root path); falling back to "" makes Combine
            // yield a bare file name.
            string dir = Path.GetDirectoryName(source) ?? "";
            // Whatever the extension is, it is dropped: C:\docs\a.pdf becomes C:\docs\a.bak.pdf,
            // and a.txt would also become a.bak.pdf.
            string stem = Path.GetFileNameWithoutExtension(source);   // 去 .pdf
            return Path.Combine(dir, stem + ".bak.pdf");
        }

        /// <summary>回收脱敏凭据：删掉本次新建的备份副本与已写出的审批记录。</summary>
        private void RecycleRedactCredentials(string backupPath, bool backupExisted, string sourcePath, bool approvalWritten)
        {
            try
            {
                // A backup is deleted only if it did not exist before this run, so a backup that
                // was already there is left in place.
                if (!backupExisted && !string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                    File.Delete(backupPath);
            }
            catch { }
            try
            {
                // The approval record is deleted only when this run wrote it; being in its own try
                // block, it is still attempted if deleting the backup failed.
                if (approvalWritten && !string.IsNullOrEmpty(sourcePath))
                {
                    string recordPath = RedactionRecord.ToRecordPath(sourcePath);
                    if (File.Exists(recordPath)) File.Delete(recordPath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs FinishRedactScan only once the relay is done, no OCR call is in flight and a scan
        /// is still marked running; it can therefore be called after each completion event.
        /// </summary>
        private void MaybeFinishRedactScan()
        {
            if (_rrRelayDone && _rrOcrInFlight == 0 && _rrRunning) FinishRedactScan();
        }

        /// <summary>
        /// Resets the redaction UI state: stops the running flag, disposes the batch manager,
        /// restores the cursor and shows the status text.
        /// </summary>
        private void EndRedact(string status)
        {
            _rrRunning = false;
            // Each end advances _rrScanGen, so a generation value captured before this call no
            // longer equals the current one.
            _rrScanGen++;
            if (_batchManager != null) { try { _batchManager.Dispose(); } catch { } _batchManager = null; }
            Mouse.OverrideCursor = null;
            // A null status clears the label rather than leaving the old text.
            if (LblStatusSel != null) LblStatusSel.Text = status ?? "";
            UpdateButtonStates();
        }

        // 打印用裁剪：只改页框，被裁掉的内容仍留在文件里。
        private void BtnSplitPdf_Click(object sender, RoutedEventArgs e)
        {
            if (!HasPdfDocument || _openedPdfBytes == null) return;
            try
            {
                // This call applies pending PDF element edits; if that fails, the crop window is
                // not opened.
                GetPdfBaseBytes();
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("挂起的 PDF 元素编辑应用失败，裁剪窗口未打开：{0}", ex.Message), Localizer.T("打印用裁剪"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // _openedPdfBytes is read only after GetPdfBaseBytes and is checked for null again.
            byte[] source = _openedPdfBytes;
            if (source == null) return;

            // The probe plan is used only to catch errors early and to get SourcePageCount.
            SplitResult probe = PdfSplitter.BuildSplitPlan(source, 0, 0.5, "", _pdfPassword);
            if (probe.Error != null)
            {
                UiMessageBox.Show(this, SplitErrorText(probe.Error), Localizer.T("打印用裁剪"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Func<int, ImageSource> preview = page => RenderSplitPreview(page);
            // The start page is clamped to the source: with 3 pages and _currentPage 7 it starts
            // at 2, and with 0 pages Math.Max gives 0.
            CropDialog dlg = new CropDialog(this, source, _pdfPassword, Math.Max(0, Math.Min(probe.SourcePageCount - 1, _currentPage)), preview);
            if (dlg.ShowDialog() != true) return;
            SplitResult plan = dlg.Plan;
            if (plan == null || plan.Error != null) return;

            // The signature warning appears if either the plan or the open document reports a
            // signature; anything but Yes cancels.
            if (plan.Signed || _openedPdfSigned)
            {
                string msg = Localizer.T("这份 PDF 带电子签名。导出的新文件不再是签署状态，原件与原件上的签名都不动。") + "\n\n" + Localizer.T("是否继续导出？");
                if (UiMessageBox.Show(this, msg, Localizer.T("文档带有电子签名"), MessageBoxButton.YesNo, MessageBoxImage.Warning, Localizer.T("继续导出"), Localizer.T("取消")) != MessageBoxResult.Yes)
                    return;
            }

            PdfSecurityPlan protection;
            bool keepSecurity;
            string protectionNote;
            if (!ResolveDerivedProtection(Localizer.T("打印用裁剪"), out protection, out keepSecurity, out protectionNote)) return;
            // An explicit protection plan wins; otherwise keepSecurity rebuilds the source
            // encryption from _pdfSecurity, and otherwise the output is unprotected.
            PdfSecurityPlan security = protection ?? (keepSecurity ? PdfSecurity.BuildEncryptionSettings(_pdfSecurity) : null);

            string stem = string.IsNullOrEmpty(_openedFilePath) ? Localizer.T("未命名") : Path.GetFileNameWithoutExtension(_openedFilePath);
            string dir = string.IsNullOrEmpty(_openedFilePath) ? null : Path.GetDirectoryName(_openedFilePath);
            // GetAvailableFilePath turns the default name into one that is free to use; an unsaved
            // document uses the localized "untitled" stem and no folder.
            string suggested = PdfSplitter.GetAvailableFilePath(Path.Combine(dir ?? "", stem + Localizer.T("_打印用裁剪") + ".pdf"));
            string target = null;
            // The save dialog repeats until a target is accepted; cancelling the dialog leaves the
            // handler without writing.
            while (true)
            {
                SaveFileDialog sfd = new SaveFileDialog
                {
                    Filter = LocFilter("PDF 文档|*.pdf"), FileName = Path.GetFileName(suggested), InitialDirectory = dir,
                    AddExtension = true, DefaultExt = "pdf", OverwritePrompt = false, Title = Localizer.T("选择打印用裁剪的保存位置")
                };
                if (sfd.ShowDialog(this) != true) return;
                string chosen = sfd.FileName;
                // Adds .pdf when the chosen name lacks it (checked without regard to case).
                if (!chosen.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) chosen += ".pdf";
                // The file being edited is never a valid target; the dialog opens again with a
                // fresh suggestion.
                if (SameFilePath(chosen, _openedFilePath))
                {
                    UiMessageBox.Show(this, Localizer.T("不能覆盖正在编辑的原件，请换一个文件名。"), Localizer.T("打印用裁剪"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    suggested = PdfSplitter.GetAvailableFilePath(Path.Combine(dir ?? "", stem + Localizer.T("_打印用裁剪") + ".pdf"));
                }
                else
                {
                    // A name that does not exist yet is accepted at once.
                    if (!File.Exists(chosen)) { target = chosen; break; }
                    // 默认另存新名；只有显式点「覆盖」才写到已有文件上
                    if (UiMessageBox.Show(this, Localizer.Tf("目标文件 {0} 已存在。", Path.GetFileName(chosen)) + "\n\n" + Localizer.T("默认另存为新文件名，不覆盖现有文件；只有显式确认才会覆盖。"),
                            Localizer.T("打印用裁剪"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question, Localizer.T("另存新名"), Localizer.T("覆盖")) == MessageBoxResult.No)
                    { target = chosen; break; }
                    // The No button is labelled as overwrite, so only No writes over the file; Yes
                    // (save under a new name) or Cancel reopens the dialog with a free name
                    // derived from the chosen one.
                    suggested = PdfSplitter.GetAvailableFilePath(chosen);
                }
            }

            // The split runs on the same bytes the probe and dialog used, with the chosen security
            // plan.
            ExportResult result = PdfSplitter.ExecuteSplit(source, plan, _pdfPassword, security);
            if (result.Error != null || result.Bytes == null)
            {
                // ErrorDetail is passed through Localizer.Key and added after the mapped error
                // text.
                string detail = string.IsNullOrEmpty(result.ErrorDetail) ? "" : "  " + Localizer.Key(result.ErrorDetail);
                UiMessageBox.Show(this, Localizer.T("导出失败：") + SplitErrorText(result.Error) + detail, Localizer.T("打印用裁剪"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                // The bytes are written through AtomicFile.WriteAtomic's temporary path; a failure
                // is reported as leaving the original untouched.
                AtomicFile.WriteAtomic(target, tmp => File.WriteAllBytes(tmp, result.Bytes));
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.T("写盘失败，原件未改动：") + ex.Message, Localizer.T("打印用裁剪"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Untouched pages are output pages minus two per split page: 10 output pages with 3
            // split pages means 6 halves and 4 kept pages.
            UiMessageBox.Show(this,
                Localizer.T("已导出打印用裁剪副本：") + "\n" + target + "\n\n"
                + Localizer.Tf("共 {0} 页；其中 {1} 页各切成 2 格，{2} 页原样保留。", result.OutputPageCount, result.SplitPageCount, result.OutputPageCount - result.SplitPageCount * 2)
                + (string.IsNullOrEmpty(result.MigrationNote) ? "" : "\n\n" + result.MigrationNote)
                + (string.IsNullOrEmpty(protectionNote) ? "" : "\n\n" + protectionNote)
                + "\n\n" + Localizer.T("只改了页框，被裁掉的内容仍留在文件里，可被恢复。"),
                Localizer.T("打印用裁剪"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Maps split error codes to messages; any unknown code falls through to the generic
        /// cannot-open-or-damaged message.
        /// </summary>
        private static string SplitErrorText(string code)
        {
            if (code == "AcroForm") return Localizer.T("这份 PDF 含表单字段（/AcroForm），无法安全按页框裁开。请先用别的工具处理表单后再裁剪。");
            if (code == "Encrypted") return Localizer.T("这份 PDF 是加密的，需要先输入打开口令才能裁剪。");
            if (code == "Range") return Localizer.T("页码范围写得不对（写法例如 1-3,5）。");
            if (code == "EmptyRange") return Localizer.T("这个范围里没有一页落在这份文件里。");
            if (code == "TooSmall") return Localizer.T("页面太小，无法按这个位置切开。");
            if (code == "Protect") return Localizer.T("导出件没有保住源文件的加密与权限位，本次没有写出文件。");
            return Localizer.T("这份 PDF 打不开或已损坏，没法裁剪。");
        }

        /// <summary>
        /// Compares full paths without regard to case; an empty input or a GetFullPath exception
        /// counts as different paths.
        /// </summary>
        private static bool SameFilePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void BtnSplitBatchPdf_Click(object sender, RoutedEventArgs e)
        {
            // Both checks on feature 4 must pass before the batch crop window opens.
            if (!FeatureGate.Is(4) || !FeatureGate.AssertAcquisitionForExport(4)) return;
            BatchCropWindow win = new BatchCropWindow(this);
            win.ShowDialog();
        }

        // ======================================================================
        //  标准 PDF 批注 —— 导出标准批注 与 批量导出标准批注
        // ======================================================================

        /// <summary>清掉标准批注基线。</summary>
        private void ResetStdAnnotState()
        {
            // Both maps are cleared together so that ids and baselines never disagree.
            _stdAnnotBaselines.Clear();
            _stdAnnotIdsByVisual.Clear();
        }

        /// <summary>把当前文档的每页批注整理成标准批注导出器要的输入。</summary>
        private List<StdAnnotPage> BuildStdAnnotPages()
        {
            List<StdAnnotPage> pages = new List<StdAnnotPage>();
            // Without a loaded document the list is empty, which callers treat as nothing to
            // export.
            if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded) return pages;

            // Saves the current page's edits first so the _pages read below includes them.
            SavePageData(); // 把当前可见页的编辑先落回文档，避免漏掉用户刚改到一半的内容
            int n = _pdfManager.GetPageCount();
            for (int i = 0; i < n; i++)
            {
                var size = _pdfManager.GetPageSizePt(i);
                double pdfW = size.Item1, pdfH = size.Item2;
                // Pages with a non-positive size are skipped, so the list can be shorter than the
                // page count; PageIndex keeps the real index.
                if (pdfW <= 0 || pdfH <= 0) continue;
                // Canvas size comes from the PDF size at PdfDisplayDpi, paired with the visible
                // box origin for mapping coordinates.
                var display = GetDisplaySize(pdfW, pdfH, PdfDisplayDpi);
                int cw = display.Item1, ch = display.Item2;
                double ox, oy;
                _pdfManager.GetVisibleBoxOrigin(i, out ox, out oy);
                List<BaseVisual> vis;
                pages.Add(new StdAnnotPage
                {
                    PageIndex = i, PdfW = pdfW, PdfH = pdfH, Rotation = _pdfManager.GetPageRotation(i),
                    CanvasW = cw, CanvasH = ch, Ox = ox, Oy = oy,
                    Visuals = _pages.TryGetValue(i, out vis) ? vis : new List<BaseVisual>()
                });
            }
            return pages;
        }

        /// <summary>统计各页里某一类批注对象的个数。</summary>
        private int CountVisual<T>(List<StdAnnotPage> pages) where T : BaseVisual
        {
            // Counts only visuals of type T, summed across all pages.
            return pages.Sum(p => p.Visuals.OfType<T>().Count());
        }

        /// <summary>按导出映射分类，数出可导出、降级和跳过的对象；不改当前文档。</summary>
        private (int exported, int degraded, int skipped) CountStdAnnot(List<StdAnnotPage> pages)
        {
            // Degraded objects are also counted as exported: 5 visuals with 1 unexportable and 1
            // degraded give (4, 1, 1).
            int exported = 0, degraded = 0, skipped = 0;
            foreach (StdAnnotPage p in pages)
                foreach (BaseVisual v in p.Visuals)
                {
                    StdAnnotMappingInfo m = PdfStandardAnnotExport.Classify(v);
                    if (!m.Exported) { skipped++; continue; }
                    exported++;
                    if (m.Degraded) degraded++;
                }
            return (exported, degraded, skipped);
        }

        private string StdAnnotDefaultName(string suffix)
        {
            // Falls back to My Documents when the open file has no folder or the folder no longer
            // exists.
            string dir = Path.GetDirectoryName(_openedFilePath ?? "");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            string stem = string.IsNullOrEmpty(_openedFilePath) ? Localizer.T("未命名") : Path.GetFileNameWithoutExtension(_openedFilePath);
            return Path.Combine(dir, stem + suffix);
        }

        /// <summary>
        /// Every annotation output goes through the same atomic write.
        /// </summary>
        private static void WriteAllBytesSafe(string path, byte[] bytes) { AtomicFile.WriteAtomic(path, tmp => File.WriteAllBytes(tmp, bytes)); }

        private void BtnStdAnnotExport_Click(object sender, RoutedEventArgs e)
        {
            if (!HasPdfDocument)
            { UiMessageBox.Show(this, Localizer.T("请先打开一份 PDF，再来导出标准批注。"), Localizer.T("PDF 批注协作"), MessageBoxButton.OK, MessageBoxImage.None); return; }

            // An empty list means no page had a usable size, or no document was loaded.
            List<StdAnnotPage> pages = BuildStdAnnotPages();
            if (pages.Count == 0)
            { UiMessageBox.Show(this, Localizer.T("这份文档没有可用的页面尺寸，暂时不能导出。"), Localizer.T("PDF 批注协作"), MessageBoxButton.OK, MessageBoxImage.None); return; }

            (int exported, int degraded, int skipped) counts = CountStdAnnot(pages);
            int total = counts.exported;
            int degradedCount = counts.degraded;
            int skippedCount = counts.skipped;
            if (total == 0)
            { UiMessageBox.Show(this, Localizer.T("当前文档没有可导出的标准批注。"), Localizer.T("PDF 批注协作"), MessageBoxButton.OK, MessageBoxImage.None); return; }

            // Only an unlocked feature 4 lets the dialog offer private keys.
            bool wsUnlocked = FeatureGate.Is(4);
            StdAnnotExportDialog dlg = new StdAnnotExportDialog(total, degradedCount, skippedCount, wsUnlocked);
            dlg.Owner = this;
            if (dlg.ShowDialog() != true || !dlg.Confirmed) return;

            SaveFileDialog sfd = new SaveFileDialog
            {
                Title = Localizer.T("另存标准 PDF 批注"), Filter = "PDF (*.pdf)|*.pdf",
                FileName = Path.GetFileName(StdAnnotDefaultName(".annotations.pdf")),
                InitialDirectory = Path.GetDirectoryName(StdAnnotDefaultName(".annotations.pdf")),
                OverwritePrompt = true, AddExtension = true, DefaultExt = ".pdf"
            };
            if (sfd.ShowDialog(this) != true) return;

            string outPath = sfd.FileName;
            // A second overwrite confirmation is asked in the app's own box; declining stops
            // before anything is written.
            if (File.Exists(outPath))
            {
                MessageBoxResult owr = UiMessageBox.Show(this, Localizer.Tf("目标文件已存在，确定覆盖吗？\n{0}\n原 PDF 不会被改动。", outPath), Localizer.T("覆盖确认"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (owr != MessageBoxResult.Yes) return;
            }

            try
            {
                byte[] bytes;
                StdAnnotExportResult res;
                // Annotations are applied to a document opened from the in-memory bytes and saved
                // to a new byte array; the open file is not written back.
                using (PdfSharp.Pdf.PdfDocument outDoc = OpenPdfSharpDoc(_openedPdfBytes, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
                {
                    StdAnnotExportOptions opts = new StdAnnotExportOptions
                    {
                        IncludePrivateKeys = wsUnlocked && dlg.IncludePrivate,
                        CreationDate = PdfStandardAnnotExport.NowDate(),
                        ExistingIdFor = StdAnnotIdOf
                    };
                    res = PdfStandardAnnotExport.Apply(outDoc, pages, opts);
                    // Returning inside the using block still disposes the document.
                    if (!string.IsNullOrEmpty(res.Error))
                    { UiMessageBox.Show(this, Localizer.T("导出失败：") + res.Error, Localizer.T("PDF 批注协作"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    using (MemoryStream ms = new MemoryStream()) { outDoc.Save(ms, false); bytes = ms.ToArray(); }
                }
                WriteAllBytesSafe(outPath, bytes);
                // The baseline is only replaced after an export that included private keys.
                if (wsUnlocked && dlg.IncludePrivate) RememberStdAnnotExport(res, pages);
                string msg = Localizer.Tf("标准批注已导出。\n文件：{0}\n导出 {1} 条（降级 {2} 条，跳过 {3} 条）\n原 PDF 未改动；文件里已有的第三方注释数量：{4} → {5}",
                                    outPath, res.ExportedCount, res.DegradedCount, res.SkippedCount, res.ThirdPartyBefore, res.ThirdPartyAfter);
                // Notes how many external annotations have no appearance stream.
                if (res.ExternalNoAppearance > 0) msg += "\n" + Localizer.Tf("其中 {0} 条外部注释没有外观流，部分阅读器不显示。", res.ExternalNoAppearance);
                UiMessageBox.Show(this, msg, Localizer.T("PDF 批注协作"), MessageBoxButton.OK, MessageBoxImage.None);
            }
            catch (Exception ex)
            { UiMessageBox.Show(this, Localizer.T("导出失败：") + ex.Message, Localizer.T("PDF 批注协作"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>记住刚导出成功的那批标准批注，作为新的基线。</summary>
        private void RememberStdAnnotExport(StdAnnotExportResult res, List<StdAnnotPage> pages)
        {
            // The old baseline is discarded rather than merged; records that were not exported or
            // have no visual are left out, and a repeated id keeps the last record.
            _stdAnnotBaselines.Clear();
            _stdAnnotIdsByVisual.Clear();
            foreach (StdAnnotRecord rec in res.Records)
            {
                if (!rec.Exported || rec.Visual == null) continue;
                _stdAnnotIdsByVisual[rec.Visual] = rec.Id;
                _stdAnnotBaselines[rec.Id] = new StdAnnotBaseline
                {
                    Id = rec.Id, Rev = rec.Rev, Sig = rec.Sig, PageIndex = rec.PageIndex,
                    Subtype = rec.Subtype, Subject = rec.Subject, Visual = rec.Visual
                };
            }
        }

        private string StdAnnotIdOf(BaseVisual v)
        {
            string id;
            // A null visual or one without a remembered id yields null.
            return v != null && _stdAnnotIdsByVisual.TryGetValue(v, out id) ? id : null;
        }

        /// <summary>批量导出标准批注（多份 PDF → 一批 原名.annotations.pdf）。</summary>
        private void BtnStdAnnotBatch_Click(object sender, RoutedEventArgs e)
        {
            // A locked feature shows the lock notice; the acquisition check runs only after that.
            if (!FeatureGate.Is(4))
            {
                ShowBatchLocked();
                return;
            }
            if (!FeatureGate.AssertAcquisitionForExport(4)) return;
            if (!HasPdfDocument)
            { UiMessageBox.Show(this, Localizer.T("请先打开一份 PDF，再来批量导出标准批注。"), Localizer.T("PDF 批注协作"), MessageBoxButton.OK, MessageBoxImage.None); return; }

            List<StdAnnotPage> pages = BuildStdAnnotPages();
            // The current document's pages are the single annotation set written into every chosen
            // file.
            if (pages.Count == 0 || CountStdAnnot(pages).exported == 0)
            { UiMessageBox.Show(this, Localizer.T("当前文档没有可导出的标准批注。"), Localizer.T("PDF 批注协作"), MessageBoxButton.OK, MessageBoxImage.None); return; }

            OpenFileDialog ofd = new OpenFileDialog
            { Title = Localizer.T("选择要写入同一套批注的 PDF（可多选）"), Filter = "PDF (*.pdf)|*.pdf", Multiselect = true };
            if (ofd.ShowDialog(this) != true || ofd.FileNames.Length == 0) return;

            // Cancelling the folder dialog stops the batch before any file is read.
            string outDir = SelectFolder(Localizer.T("选择批量输出目录"));
            if (outDir == null) return;

            List<string> report = new List<string>();
            int ok = 0, fail = 0;
            foreach (string inPath in ofd.FileNames)
            {
                string stem = Path.GetFileNameWithoutExtension(inPath);
                // Outputs are named after the input stem in one folder, so inputs with the same
                // file name write to the same output path and the later one replaces the earlier.
                string outPath = Path.Combine(outDir, stem + ".annotations.pdf");
                try
                {
                    byte[] bytes = File.ReadAllBytes(inPath);
                    using (PdfSharp.Pdf.PdfDocument outDoc = OpenPdfSharpDoc(bytes, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
                    {
                        // A file whose page structure or sizes differ is counted as failed and
                        // skipped; continue still disposes the document.
                        if (!PageGeometryMatches(outDoc, pages))
                        { fail++; report.Add(Localizer.Tf("失败：{0}（页面结构/尺寸与当前文档不一致）", Path.GetFileName(inPath))); continue; }
                        StdAnnotExportOptions opts = new StdAnnotExportOptions
                        { IncludePrivateKeys = true, CreationDate = PdfStandardAnnotExport.NowDate(), ExistingIdFor = StdAnnotIdOf };
                        StdAnnotExportResult res = PdfStandardAnnotExport.Apply(outDoc, pages, opts);
                        if (!string.IsNullOrEmpty(res.Error))
                        { fail++; report.Add(Localizer.Tf("失败：{0}（{1}）", Path.GetFileName(inPath), res.Error)); continue; }
                        // Each file is saved and written on its own, so one failure does not stop
                        // the others.
                        using (MemoryStream ms = new MemoryStream()) { outDoc.Save(ms, false); WriteAllBytesSafe(outPath, ms.ToArray()); }
                        ok++; report.Add(Localizer.Tf("成功：{0} → {1}（{2} 条）", Path.GetFileName(inPath), outPath, res.ExportedCount));
                    }
                }
                catch (Exception ex) { fail++; report.Add(Localizer.Tf("失败：{0}（{1}）", Path.GetFileName(inPath), ex.Message)); }
            }
            // The report lists every file without a cap, after the success and failure counts.
            UiMessageBox.Show(this, Localizer.Tf("批量导出完成：成功 {0} 份，失败 {1} 份。", ok, fail) + "\n\n" + string.Join("\n", report), Localizer.T("PDF 批注协作"), MessageBoxButton.OK, MessageBoxImage.None);
        }

        private string SelectFolder(string title)
        {
            // Starts in the open file's folder when it exists; any exception returns null, the
            // same as a cancel.
            using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.Description = title;
                fbd.ShowNewFolderButton = true;
                try
                {
                    if (!string.IsNullOrEmpty(_openedFilePath) && Directory.Exists(Path.GetDirectoryName(_openedFilePath)))
                        fbd.SelectedPath = Path.GetDirectoryName(_openedFilePath);
                    return fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK ? fbd.SelectedPath : null;
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
