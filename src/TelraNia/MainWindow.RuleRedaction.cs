/*
 * Runs rule-based redaction of PDFs from the main window, either on the open document or on a list
 * of chosen files. Both entry points load and compile the rule library, then scan one page per
 * dispatcher step; pages without a usable text layer are rendered and passed to background OCR. A
 * scan is finished once the page relay has passed the last page and no OCR job is counted in
 * flight. The hits collected in _rrCands go to a review dialog. In single mode the approved hits
 * are erased in place with rollback and undo; in batch mode each approved file becomes a PdfJob
 * and the next file is loaded. The _rr and _rb fields hold the state shared by every step, and
 * _rrRunning stops a second run from starting while it is set.
 */
using App.Redaction;
using Editing;
using Licensing;
using Microsoft.Win32;
using PdfTools;
using Rendering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        // ---------------------------------------------------------------
        // 规则化脱敏：扫描 → 审查 → 执行（单份文档 / 批量）
        // ---------------------------------------------------------------

        private void BtnRedactRules_Click(object sender, RoutedEventArgs e)
        {
            // The licence check comes before every other guard, so an unlicensed user gets the
            // information message even when no document is open.
            if (!FeatureGate.B(2))
            {
                UiMessageBox.Show(this, Localizer.T("规则化脱敏属于 Pro 功能（大图拭除 / 批量脱敏）。当前授权不含这一位，单处拭除与关键词批量拭除仍可照常使用。"), Localizer.T("规则化脱敏"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // While a run is under way, further clicks return silently and show no message.
            if (_rrRunning)
            {
                return;
            }
            if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded)
            {
                UiMessageBox.Show(this, Localizer.T("请先打开一份 PDF 文档。"), Localizer.T("规则化脱敏"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            List<string> warnings;
            // The open file's path is passed so that rules recorded for this document are
            // re-enabled. A false result means no rule compiled, and the user has already been
            // told.
            if (!PrepareRules(_openedFilePath, out warnings))
            {
                return;
            }
            // Cancelling the warning list aborts before any run state is touched.
            if (!ShowRuleWarnings(warnings))
            {
                return;
            }
            // Resets the shared scan state for a single-document run. _rrScanGen is incremented so
            // that OCR jobs from an earlier run still carry an older generation number than jobs
            // started now.
            _rrIsBatch = false;
            _rrCands.Clear();
            _rrNotes.Clear();
            _rrPage = 0;
            // Math.Max clamps a negative page count to 0. With zero pages, the first step goes
            // straight to the end-of-relay branch.
            _rrPageCount = Math.Max(0, _pdfManager.GetPageCount());
            _rrPath = _openedFilePath;
            // The scan keeps its own clone of the opened bytes, so later changes to
            // _openedPdfBytes do not alter this run's copy.
            _rrBytes = _openedPdfBytes == null ? null : (byte[])_openedPdfBytes.Clone();
            _rrRunning = true;
            _rrScanGen++;
            _rrOcrInFlight = 0;
            _rrRelayDone = false;
            Mouse.OverrideCursor = Cursors.Wait;
            LblStatusSel.Text = Localizer.Tf("正在按规则扫描…（0/{0} 页）", _rrPageCount);
            // Starts the relay at page 0. Each step queues the following one on the dispatcher.
            ScanRedactPageStep(0);
        }

        private void BtnRedactBatch_Click(object sender, RoutedEventArgs e)
        {
            if (!FeatureGate.B(4))
            {
                UiMessageBox.Show(this, Localizer.T("批量规则化脱敏属于 Pro 功能（批处理）。当前授权不含这一位，单份文档的规则化脱敏仍可照常使用。"), Localizer.T("批量规则化脱敏"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_rrRunning)
            {
                return;
            }
            var dialog = new OpenFileDialog
            {
                Title = Localizer.T("选择要批量脱敏的 PDF"),
                Filter = LocFilter("PDF 文档|*.pdf"),
                Multiselect = true
            };
            // ShowDialog returns a nullable bool. GetValueOrDefault turns a dialog closed without
            // a result (null) into false.
            if (!dialog.ShowDialog(this).GetValueOrDefault())
            {
                return;
            }
            if (dialog.FileNames.Length == 0)
            {
                return;
            }
            List<string> warnings;
            // Rules are prepared once for the whole batch, so the same compiled _rrActive set
            // scans every file in the queue.
            if (!PrepareRules(null, out warnings))
            {
                return;
            }
            if (!ShowRuleWarnings(warnings))
            {
                return;
            }
            // Resets the batch queue, the reviewed jobs, the failure lines and the failure audits.
            // _rbIndex starts at the first selected file.
            _rrIsBatch = true;
            _rbFiles.Clear();
            _rbFiles.AddRange(dialog.FileNames);
            _rbIndex = 0;
            _rbJobs.Clear();
            _rbReviewFails.Clear();
            _rbReviewAudits.Clear();
            _rbCancel = false;
            _rrRunning = true;
            _rrScanGen++;
            _rrOcrInFlight = 0;
            _rrRelayDone = false;
            Mouse.OverrideCursor = Cursors.Wait;
            // NextRedactBatchFile loads the first file that opens and starts its scan. Files that
            // cannot be read or loaded are recorded as failures along the way.
            NextRedactBatchFile();
        }

        private void BtnRedactRuleLib_Click(object sender, RoutedEventArgs e)
        {
            if (!FeatureGate.B(2))
            {
                UiMessageBox.Show(this, Localizer.T("脱敏规则属于 Pro 功能（大图拭除 / 批量脱敏）。当前授权不含这一位。"), Localizer.T("脱敏规则"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_rrRunning)
            {
                return;
            }
            string loadError;
            // A load error is shown but does not stop the editor from opening; whatever library
            // Load returned is still handed to it.
            RuleStore.RuleLibrary library = RuleStore.Load(out loadError);
            if (loadError != null)
            {
                UiMessageBox.Show(this, loadError, Localizer.T("脱敏规则"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // The rule editor opens modally and gets the current file path, which is empty when no
            // file is open.
            new RedactionRulesWindow(library, _openedFilePath) { Owner = this }.ShowDialog();
        }

        // 载入规则库；若该文档记录过所用规则，则按记录启用。返回 false 表示没有可用规则。
        private bool PrepareRules(string docPath, out List<string> bad)
        {
            // bad collects both the load error and the compile errors; ShowRuleWarnings later
            // lists them together.
            bad = new List<string>();
            string loadError;
            _rrLib = RuleStore.Load(out loadError);
            if (loadError != null)
            {
                // The load error is shown immediately and also kept in bad, so it reappears in the
                // later warning list.
                bad.Add(loadError);
                UiMessageBox.Show(this, loadError, Localizer.T("脱敏规则"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            List<string> docRuleIds = RuleStore.GetDocumentIds(_rrLib, docPath);
            // When the document has recorded rule ids, every rule's Enabled flag in the loaded
            // library is overwritten to match them. For example, the ids {a, b} enable exactly
            // rules a and b and disable all others. With no record, the library's own flags stand.
            if (docRuleIds.Count > 0)
            {
                foreach (SensitiveRule rule in _rrLib.Rules.Rules)
                {
                    rule.Enabled = docRuleIds.Contains(rule.Id);
                }
            }
            _rrSet = _rrLib.Rules;
            List<string> compileErrors;
            // Only the enabled rules are compiled, and the messages from compiling are appended to
            // bad.
            _rrActive = _rrSet.CompileEnabledRules(out compileErrors);
            bad.AddRange(compileErrors);
            // With zero active rules the user is told, and callers stop because false is returned.
            if (_rrActive.Count == 0)
            {
                UiMessageBox.Show(this, Localizer.T("一条可用的规则都没有。请先在「工具 ▾ → 脱敏规则…」里启用或添加规则。"), Localizer.T("规则化脱敏"), MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            return true;
        }

        private bool ShowRuleWarnings(List<string> bad)
        {
            // A null or empty list means there is nothing to warn about, so the run proceeds
            // without a dialog.
            if (bad == null || bad.Count == 0)
            {
                return true;
            }
            // Two problems A and B become the lines "· A" and "· B" between the heading and the
            // closing sentence. The result is true only when the user presses OK.
            string text = Localizer.T("这些规则这次用不上：") + "\n· " + string.Join("\n· ", bad) + "\n\n" + Localizer.T("其余规则照常扫描。");
            return UiMessageBox.Show(this, text, Localizer.T("规则化脱敏"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
        }

        // 逐页扫描，每页之后让出 UI 线程再继续下一页
        private void ScanRedactPageStep(int k)
        {
            // The stepper carries this step's page index into the dispatcher callback queued at
            // the end of the method.
            var stepper = new RedactScanStepper { owner = this, step = k };
            // Once the run has ended, any step still queued stops here without doing anything.
            if (!_rrRunning)
            {
                return;
            }
            // Batch mode scans the file loaded into _batchManager; single mode scans the editor's
            // _pdfManager.
            PdfElementManager mgr = _rrIsBatch ? _batchManager : _pdfManager;
            if (mgr == null || !mgr.IsLoaded)
            {
                EndRedact(Localizer.T("文档已关闭，规则化脱敏已中止。"));
                return;
            }
            // Past the last page the relay is marked done. FinishRedactScan is called here only
            // when no OCR job is counted in flight.
            if (stepper.step >= _rrPageCount)
            {
                _rrRelayDone = true;
                if (_rrOcrInFlight == 0)
                {
                    FinishRedactScan();
                }
                return;
            }
            // A page that throws is recorded in _rrNotes, and the relay still moves on to later
            // pages.
            try
            {
                ScanOnePage(mgr, stepper.step);
            }
            catch (Exception ex)
            {
                _rrNotes.Add(Localizer.Tf("第 {0} 页扫描失败：{1}", stepper.step + 1, ex.Message));
            }
            _rrPage = stepper.step;
            LblStatusSel.Text = Localizer.Tf("正在按规则扫描…（{0}/{1} 页）", stepper.step + 1, _rrPageCount);
            // Background priority lets input and rendering run between pages, which keeps the
            // window responsive on long documents.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(stepper.RunScanStep));
        }

        // 文字层扫描；无文字层或扫描出错且无命中时，改由后台 OCR 续接
        private void ScanOnePage(PdfElementManager mgr, int pi)
        {
            // The job carries the manager and page index, receives err and noText from the finder,
            // and later holds the rendered page for OCR.
            var job = new OcrPageJob { owner = this, pdfManager = mgr, pageIndex2 = pi };
            List<MatchResult> found = MatchFinder.FindPageMatches(job.pdfManager.DocHandle, job.pageIndex2, _rrActive, out job.err, out job.noText);
            // Text-layer hits are kept even when an error is reported for the same page.
            if (found.Count > 0)
            {
                _rrCands.AddRange(found);
            }
            // Because && binds tighter than ||, this reads as noText || (err != null &&
            // found.Count == 0). So an error on a page that still had hits is only noted below and
            // does not trigger OCR.
            if (job.noText || job.err != null && found.Count == 0)
            {
                // Without an OCR engine the page is noted as unscanned. The wording depends on
                // whether the page had no text layer or a scan error.
                if (!OcrHost.AnyAvailable)
                {
                    if (job.noText)
                    {
                        _rrNotes.Add(Localizer.Tf("第 {0} 页没有文字层，且本机没有可用的 OCR 引擎，这一页未扫描。", job.pageIndex2 + 1));
                        return;
                    }
                    _rrNotes.Add(Localizer.Tf("第 {0} 页扫描有问题：{1}", job.pageIndex2 + 1, job.err) + " " + Localizer.T("本机没有可用的 OCR 引擎兜底，这一页未扫描。"));
                    return;
                }
                string renderError;
                // The page is rendered here on the UI thread at OcrRenderDpi. Only the recognition
                // step runs on the thread pool.
                if (!OcrPageRunner.TryPageRender(job.pdfManager.DocHandle, job.pageIndex2, OcrRenderDpi, out job.render, out renderError))
                {
                    _rrNotes.Add(Localizer.Tf("第 {0} 页 OCR 没认成（{1}），这一页可能还有未发现的命中。", job.pageIndex2 + 1, renderError ?? ""));
                    return;
                }
                // The job is tagged with the current generation and counted in flight before
                // Task.Run. This means the end-of-relay check sees a nonzero count while the job
                // is pending.
                job.myGen = _rrScanGen;
                _rrOcrInFlight++;
                Task.Run(() => job.RunOcr());
                return;
            }
            if (job.err != null)
            {
                _rrNotes.Add(Localizer.Tf("第 {0} 页扫描有问题：{1}", job.pageIndex2 + 1, job.err));
            }
        }

        private static Func<Rect, Rect> RedactPtToUser(PdfElementManager mgr, int pi)
        {
            // Returns a delegate bound to this manager and page that maps canvas rectangles to PDF
            // rectangles.
            return new PageRectMapper { pdfManager = mgr, pageIndex3 = pi }.MapCanvasRectToPdf;
        }

        private void FinishRedactScan()
        {
            // The count includes both text-layer hits and hits that OCR jobs added to _rrCands.
            LblStatusSel.Text = Localizer.Tf("扫描完成：{0} 处命中。", _rrCands.Count);
            Mouse.OverrideCursor = null;
            if (_rrNotes.Count > 0)
            {
                // At most 12 notes are listed. For example, 15 notes show 12 lines followed by a
                // line saying that 3 were omitted.
                string text = Localizer.T("这些页没能完整扫描（命中可能还有没被发现的）：") + "\n· "
                    + string.Join("\n· ", _rrNotes.Take(12))
                    + (_rrNotes.Count > 12 ? "\n" + Localizer.Tf("（其余 {0} 条从略）", _rrNotes.Count - 12) : "")
                    + "\n\n" + Localizer.T("仍然可以复核已扫出的命中，或先取消、装好 OCR 扩展包再来。");
                // Cancel calls EndRedact even in batch mode, so the queue does not advance to the
                // next file.
                if (UiMessageBox.Show(this, text, Localizer.T("规则化脱敏"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                {
                    EndRedact(Localizer.T("规则化脱敏已取消（尚未执行）。"));
                    return;
                }
            }
            // With zero hits, a batch run records the file as skipped and moves on, while a single
            // run reports the result and ends.
            if (_rrCands.Count == 0)
            {
                string noHits = Localizer.T("按当前规则没有扫出命中（文档未改动）。");
                if (_rrIsBatch)
                {
                    string reason = Localizer.T("按当前规则零命中（未执行）");
                    _rbReviewFails.Add(Localizer.Tf("跳过  {0} — {1}", Path.GetFileName(_rrPath), reason));
                    _rbReviewAudits.Add(AuditRecord.Failed(_rrPath, "skipped", reason));
                    LblStatusSel.Text = Localizer.Tf("（{0}）{1}", Path.GetFileName(_rrPath), noHits);
                    NextRedactBatchFileAfterReview();
                    return;
                }
                UiMessageBox.Show(this, noHits + "\n\n" + Localizer.T("可先到「工具 ▾ → 脱敏规则…」检查启用的规则与关键词，再试一次。"), Localizer.T("规则化脱敏"), MessageBoxButton.OK, MessageBoxImage.Information);
                EndRedact(noHits);
                return;
            }
            if (_rrIsBatch)
            {
                ReviewCurrentBatchFile();
                return;
            }
            ReviewAndExecuteSingle();
        }

        private Func<int, PageImage> MakePreview(PdfElementManager mgr)
        {
            // The review dialog gets a delegate that renders page bitmaps from the manager that
            // was scanned.
            return new PageBitmapRenderer { pdfManager = mgr }.RenderPageBitmap;
        }

        private void ReviewAndExecuteSingle()
        {
            // The dialog receives a copy of the candidates, so its edits do not change _rrCands.
            // The title falls back to a generic label when the path is empty, and the backup box
            // is pre-ticked only when a rule set exists and has Backup set.
            var dialog = new RedactionReviewDialog(
                _openedFilePath.Length > 0 ? Path.GetFileName(_openedFilePath) : Localizer.T("当前文档"),
                new List<MatchResult>(_rrCands),
                MakePreview(_pdfManager),
                Math.Max(1, _pdfManager.GetPageCount()),
                false,
                true,
                _rrSet != null && _rrSet.Backup,
                AuditSettings.HidePaths,
                AuditSettings.NoSidecar,
                RedactOptions.StripMetadata,
                RedactOptions.DropAttachments,
                RedactOptions.ClearOutline);
            dialog.Owner = this;
            // Closing or cancelling the review ends the run without touching the document.
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                EndRedact(Localizer.T("规则化脱敏已取消（文档未改动）。"));
                return;
            }
            // The hide-paths choice is persisted while the no-sidecar setting is saved unchanged.
            // The three clean-export choices are kept in _rr fields for ExecuteRedactSingle and
            // are also persisted.
            AuditSettings.SaveSettings(dialog.HidePaths, AuditSettings.NoSidecar);
            _rrStripMetadata = dialog.StripMetadata;
            _rrDropAttachments = dialog.DropAttachments;
            _rrClearOutline = dialog.ClearOutline;
            RedactOptions.Save(_rrStripMetadata, _rrDropAttachments, _rrClearOutline);
            ExecuteRedactSingle(dialog.Approved, dialog.Backup, dialog.HidePaths);
        }

        // 执行：回验 → 备份 → 复核记录 → 逐页抹除 → 审计报告 → 重载并登记撤销；任一步失败整次回滚
        private void ExecuteRedactSingle(List<MatchResult> approved, bool backup, bool hidePaths)
        {
            // ExecuteState holds the before and after bytes, the counts, the visuals and the audit
            // data that Undo, Redo and BuildSummary use after this method returns.
            var state = new ExecuteState { owner = this, approved = approved };
            // The licence is checked again right before the document is modified; failing the
            // check returns without any message.
            if (!FeatureGate.B(2) || !FeatureGate.a(2))
            {
                return;
            }
            if (_pdfManager == null || !_pdfManager.IsLoaded || _openedPdfBytes == null)
            {
                EndRedact(Localizer.T("文档已关闭，规则化脱敏已取消。"));
                return;
            }
            if (state.approved == null || state.approved.Count == 0)
            {
                EndRedact(Localizer.T("没有勾选任何命中（文档未改动）。"));
                return;
            }
            try
            {
                // Pending element edits are applied first, so the snapshot and the verification
                // below work on the document as the user currently sees it.
                GetPdfBaseBytes();
            }
            catch (Exception ex)
            {
                EndRedact(Localizer.Tf("挂起的 PDF 元素编辑应用失败，本次脱敏未执行：{0}", ex.Message));
                return;
            }
            // Applying pending edits can change the loaded state, so the document is checked again
            // before the snapshot is taken.
            if (_pdfManager == null || !_pdfManager.IsLoaded || _openedPdfBytes == null)
            {
                EndRedact(Localizer.T("文档已关闭，规则化脱敏已取消。"));
                return;
            }
            // This snapshot is the single source for verification, backup, the review record,
            // every rollback and undo.
            state.before = (byte[])_openedPdfBytes.Clone();
            string backupPath = "";
            bool backupExisted = false;
            bool recordSaved = false;
            // A separate manager loaded from the snapshot checks that each approved candidate
            // still matches the rules. This rejects stale hits before anything is written, and the
            // using block disposes the manager.
            using (var verifier = new PdfElementManager())
            {
                if (!verifier.Load(state.before, null))
                {
                    EndRedact(Localizer.T("回验打不开这份 PDF，本次脱敏未执行。"));
                    return;
                }
                string verifyError;
                if (!MatchFinder.VerifyCandidatesOnPages(verifier, state.approved, _rrSet != null ? _rrSet.Rules : null, out verifyError))
                {
                    EndRedact(Localizer.Tf("复核候选回验不通过，本次脱敏未执行：{0}", verifyError));
                    return;
                }
            }
            // A backup is made only when the document has a file path. backupExisted is passed to
            // RecycleRedactCredentials on each later rollback.
            if (backup && _openedFilePath.Length > 0)
            {
                try
                {
                    backupPath = RedactBackupPath(_openedFilePath);
                    backupExisted = File.Exists(backupPath);
                    AtomicFile.WriteAtomic(backupPath, new Action<string>(state.SaveBeforeBytes));
                }
                catch (Exception ex)
                {
                    EndRedact(Localizer.Tf("备份失败，未执行脱敏：{0}", ex.Message));
                    return;
                }
            }
            if (_openedFilePath.Length > 0)
            {
                string recordError;
                // The review record stores the pre-redaction bytes, the approved hits and the
                // active rule ids. A failure stops the run before anything is erased, and
                // recordSaved tells the rollback helper whether a record exists.
                if (!RedactionRecord.TrySave(_openedFilePath, state.before, state.approved, ActiveRuleIds(), out recordError))
                {
                    EndRedact(Localizer.Tf("复核记录没写下来，本次脱敏未执行：{0}", recordError));
                    return;
                }
                recordSaved = true;
            }

            byte[] resultBytes = null;
            state.removed = 0;
            state.rewritten = 0;
            state.skipped = 0;
            int oversize = 0;
            var eraseNotes = new List<string>();
            state.visuals = new List<KeyValuePair<int, EraseVisual>>();
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Hits are erased one page at a time. Every rectangle of every hit on a page
                // becomes a rectangular region, and all regions of the page are erased with a
                // blank pattern in one call.
                foreach (KeyValuePair<int, List<MatchResult>> group in GroupByPage(state.approved))
                {
                    var regions = new List<EraseRegion>();
                    foreach (MatchResult hit in group.Value)
                    {
                        foreach (Rect rect in hit.Rects)
                        {
                            regions.Add(EraseRegion.MakeBox(rect, EraseShapeKind.Rect));
                        }
                    }
                    PdfElementManager.EraseRegionResult result = _pdfManager.EraseContentMany(group.Key, regions, ErasePattern.Blank(EraseVisual.BlankColor));
                    if (result.Error != null)
                    {
                        // An error on any page restores the whole document from the snapshot, so
                        // pages erased earlier in the loop are undone as well.
                        ReinitFromBytes((byte[])state.before.Clone(), _currentPage, false);
                        RecycleRedactCredentials(backupPath, backupExisted, _openedFilePath, recordSaved);
                        EndRedact(Localizer.Tf("第 {0} 页脱敏失败：{1}。已回滚到执行之前。", group.Key + 1, result.Error));
                        return;
                    }
                    // Each page that reports a change overwrites resultBytes, so the bytes from
                    // the last changed page are the ones used below.
                    if (result.Changed && result.Bytes != null)
                    {
                        resultBytes = result.Bytes;
                    }
                    state.removed += result.Removed;
                    state.rewritten += result.RewrittenImages;
                    state.skipped += result.SkippedImages + result.SkippedForms + result.SkippedOthers;
                    oversize += result.OversizeImages;
                    // Erase notes are deduplicated across pages, and blank notes are dropped.
                    foreach (string note in result.Notes)
                    {
                        if (!string.IsNullOrWhiteSpace(note) && !eraseNotes.Contains(note))
                        {
                            eraseNotes.Add(note);
                        }
                    }
                    foreach (MatchResult hit in group.Value)
                    {
                        foreach (Rect rect in hit.Rects)
                        {
                            // The overlay rectangles are converted to canvas coordinates and
                            // stored with their page index. They are attached to the canvas only
                            // after the reload succeeds.
                            Rect canvasRect = KeywordHighlightToCanvas(group.Key, rect);
                            state.visuals.Add(new KeyValuePair<int, EraseVisual>(group.Key, new EraseVisual
                            {
                                StartPoint = canvasRect.TopLeft,
                                EndPoint = new Point(canvasRect.Right, canvasRect.Bottom),
                                Shape = EraseShapeKind.Rect,
                                EraseStyle = "留白",
                                CoverColor = EraseVisual.BlankColor,
                                CoverOpacity = 1.0,
                                Block = EraseVisual.ClampBlock(_eraseBlock)
                            }));
                        }
                    }
                }
            }
            finally
            {
                // The cursor is restored even if an erase call throws.
                Mouse.OverrideCursor = null;
            }

            // Any skipped item, whether an image, a form or other content, rolls back the whole
            // run because that content would stay visible. For example, two skipped images and one
            // skipped form give skipped = 3. Oversize images are reported as part of that count.
            if (state.skipped > 0)
            {
                ReinitFromBytes((byte[])state.before.Clone(), _currentPage, false);
                RecycleRedactCredentials(backupPath, backupExisted, _openedFilePath, recordSaved);
                EndRedact(Localizer.Tf("本次脱敏没有写回：有 {0} 处内容切不开、没能从文件里抹掉，界内内容仍然可见，其中 {1} 张图超过像素上限。已整次回滚，文件没有任何改动（已经删掉的文字也一并还原）。", state.skipped, oversize));
                return;
            }
            // When no page changed, the document is left as it is, and only the backup and record
            // are passed to the rollback helper.
            if (resultBytes == null)
            {
                RecycleRedactCredentials(backupPath, backupExisted, _openedFilePath, recordSaved);
                EndRedact(Localizer.T("这些命中位置上没有可删除的 PDF 内容（文档未改动）。"));
                return;
            }
            EraseRunner.EraseOutcome outcome = null;
            // The clean export is optional. If CleanExport returns null, the erased bytes are used
            // unchanged, and the outcome is still recorded in the audit later.
            if (_rrStripMetadata || _rrDropAttachments || _rrClearOutline)
            {
                byte[] cleaned = EraseRunner.CleanExport(resultBytes, _rrActive, _rrStripMetadata, _rrDropAttachments, _rrClearOutline, out outcome);
                if (cleaned != null)
                {
                    resultBytes = cleaned;
                }
            }
            int pageCount = _pdfManager != null && _pdfManager.IsLoaded ? _pdfManager.GetPageCount() : 0;
            state.audit = AuditRecord.FromRedaction(_openedFilePath, state.before, "", null, pageCount, state.approved, backupPath);
            // Scan notes and erase notes are merged into the audit without duplicates, and any
            // note at this point marks the audit as partial.
            foreach (string note in _rrNotes)
            {
                if (!string.IsNullOrEmpty(note) && !state.audit.Notes.Contains(note))
                {
                    state.audit.Notes.Add(note);
                }
            }
            foreach (string note in eraseNotes)
            {
                if (!string.IsNullOrEmpty(note) && !state.audit.Notes.Contains(note))
                {
                    state.audit.Notes.Add(note);
                }
            }
            CarrierScanner.RecordCarriers(state.audit, resultBytes);
            if (state.audit.Notes.Count > 0)
            {
                state.audit.Status = "partial";
            }
            if (_openedFilePath.Length > 0)
            {
                // This note is added after the partial check, so on its own it does not mark the
                // audit as partial.
                state.audit.Notes.Add("Output not yet written: this was an in-editor change; the file on disk remains the input version until the document is saved (" + _openedFilePath + ").");
            }
            EraseRunner.RecordCleanExport(state.audit, outcome);
            // Every note, including the ones added above, is passed through Localizer.En before
            // the audit is written.
            for (int i = 0; i < state.audit.Notes.Count; i++)
            {
                state.audit.Notes[i] = Localizer.En(state.audit.Notes[i]);
            }
            string[] auditFiles = null;
            string auditError = null;
            state.auditOpt = new ReportOptions { HidePaths = hidePaths };
            state.auditBase = AuditRecord.DefaultAuditPath(_openedFilePath);
            // The audit files must be written before the document is reloaded; a failure rolls the
            // document back and counts the run as failed.
            if (!AuditRecord.WriteAuditFilesWith(new[] { state.audit }, state.auditBase, state.auditOpt, true, out auditFiles, out auditError))
            {
                ReinitFromBytes((byte[])state.before.Clone(), _currentPage, false);
                RecycleRedactCredentials(backupPath, backupExisted, _openedFilePath, recordSaved);
                EndRedact(Localizer.Tf("审计报告没写成，本次脱敏已回滚（这一件不算成功）：{0}", auditError));
                return;
            }
            state.snapPage = _currentPage;
            ReinitFromBytes(resultBytes, state.snapPage, true);
            // If the reload fails, the audit artifacts are deleted and the snapshot is reloaded.
            // The message then depends on whether that restore left a loaded document.
            if (_pdfManager == null || !_pdfManager.IsLoaded)
            {
                AuditRecord.DeleteArtifacts(state.auditBase);
                RecycleRedactCredentials(backupPath, backupExisted, _openedFilePath, recordSaved);
                ReinitFromBytes((byte[])state.before.Clone(), state.snapPage, false);
                EndRedact(_pdfManager != null && _pdfManager.IsLoaded
                    ? Localizer.T("脱敏后的文档无法重新加载，已回滚到执行之前；本次审计账没有落盘。")
                    : Localizer.T("脱敏后的文档无法重新加载，回滚也没有成功，请重新打开文件检查；本次审计账没有落盘。"));
                return;
            }
            // Visuals for the current page are added to the canvas and rendered now. Visuals for
            // other pages go into their _pages lists, which are created on demand.
            foreach (KeyValuePair<int, EraseVisual> pair in state.visuals)
            {
                if (pair.Key == _currentPage)
                {
                    MainCanvas.AddVisual(pair.Value);
                    pair.Value.Render();
                }
                else
                {
                    List<BaseVisual> pageVisuals;
                    if (!_pages.TryGetValue(pair.Key, out pageVisuals))
                    {
                        pageVisuals = new List<BaseVisual>();
                        _pages[pair.Key] = pageVisuals;
                    }
                    pageVisuals.Add(pair.Value);
                }
            }
            // The after bytes are taken once the reload has succeeded, so the recorded command has
            // both sides for Undo and Redo.
            state.after = (byte[])_openedPdfBytes.Clone();
            PdfRecord(new PdfActionCommand(state.snapPage, new Action(state.Undo), new Action(state.Redo)));
            MarkDirty();
            UpdateButtonStates();
            RememberActiveRules(null);
            VersionStore.SuppressCaptureForPath = _openedFilePath;
            EndRedact(state.BuildSummary());
            string summary = state.BuildSummary();
            // auditFiles[2] is passed as the report path and auditFiles[1] as the CSV path. The
            // version-store warning is shown only when VersionStore is enabled.
            ShowRedactDone(summary, auditFiles[2], auditFiles[1], backupPath,
                VersionStore.Enabled
                    ? Localizer.Tf("本机版本库（{0}）可能留有旧版本归档或 .prev.pdf 预览（含脱敏前原文），交付前请清理。", VersionStore.DirPath)
                    : null);
        }

        private void ShowRedactDone(string summary, string reportPath, string csvPath, string backupPath = null, string versionNote = null)
        {
            // The completion summary dialog is modal and owned by this window.
            new RedactDoneDialog(summary, reportPath, csvPath, backupPath, versionNote) { Owner = this }.ShowDialog();
        }

        // 批量：依次载入下一份可打开的文件并开始扫描；队列走完后执行已复核的任务
        private void NextRedactBatchFile()
        {
            // _rbIndex advances before each attempt, so a file that fails is never retried, and
            // the loop goes on to the next path.
            while (_rbIndex < _rbFiles.Count)
            {
                string path = _rbFiles[_rbIndex++];
                byte[] bytes;
                try
                {
                    bytes = File.ReadAllBytes(path);
                }
                catch (Exception ex)
                {
                    string reason = Localizer.Tf("读不了文件：{0}", ex.Message);
                    _rbReviewFails.Add(Localizer.Tf("FAIL  {0} — {1}", Path.GetFileName(path), reason));
                    _rbReviewAudits.Add(AuditRecord.Failed(path, "failed", reason));
                    continue;
                }
                // A manager that fails to load is disposed immediately. One that loads becomes
                // _batchManager and is disposed in NextRedactBatchFileAfterReview.
                var mgr = new PdfElementManager();
                if (!mgr.Load(bytes, null))
                {
                    string reason = Localizer.T("打不开这份 PDF");
                    _rbReviewFails.Add(Localizer.Tf("FAIL  {0} — {1}", Path.GetFileName(path), reason));
                    _rbReviewAudits.Add(AuditRecord.Failed(path, "failed", reason));
                    mgr.Dispose();
                }
                else
                {
                    // Per-file scan state is reset while the batch-level lists keep accumulating
                    // across files.
                    _batchManager = mgr;
                    _rrPath = path;
                    _rrBytes = bytes;
                    _rrCands.Clear();
                    _rrNotes.Clear();
                    _rrPage = 0;
                    _rrPageCount = Math.Max(0, mgr.GetPageCount());
                    LblStatusSel.Text = Localizer.Tf("正在扫描 {0}…（0/{1} 页）", Path.GetFileName(path), _rrPageCount);
                    // Returning here hands control to the dispatcher relay. Once this file is
                    // reviewed or skipped, the flow comes back to this method.
                    ScanRedactPageStep(0);
                    return;
                }
            }
            // Reached when no unscanned file is left in the queue.
            RunRedactBatchJobs();
        }

        private void ReviewCurrentBatchFile()
        {
            // This is the same review dialog as in single mode, shown over this file's candidates
            // and _batchManager's pages.
            var dialog = new RedactionReviewDialog(
                Path.GetFileName(_rrPath),
                new List<MatchResult>(_rrCands),
                MakePreview(_batchManager),
                Math.Max(1, _batchManager.GetPageCount()),
                true,
                true,
                _rrSet != null && _rrSet.Backup,
                AuditSettings.HidePaths,
                AuditSettings.NoSidecar,
                RedactOptions.StripMetadata,
                RedactOptions.DropAttachments,
                RedactOptions.ClearOutline);
            dialog.Owner = this;
            // Cancelling one file's review ends the whole batch without calling
            // RunRedactBatchJobs, so jobs already queued are not run by this path.
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                EndRedact(Localizer.T("批量脱敏已取消，未执行任何文件。"));
                return;
            }
            _rbHidePaths = dialog.HidePaths;
            // Unlike single mode, batch mode also stores and saves the dialog's no-sidecar choice.
            _rbNoSidecar = dialog.NoSidecar;
            AuditSettings.SaveSettings(dialog.HidePaths, dialog.NoSidecar);
            RedactOptions.Save(dialog.StripMetadata, dialog.DropAttachments, dialog.ClearOutline);
            if (dialog.SkipFile)
            {
                string reason = Localizer.T("复核时选择跳过（未执行）");
                _rbReviewFails.Add(Localizer.Tf("跳过  {0} — 复核时选择跳过（未执行）", Path.GetFileName(_rrPath)));
                _rbReviewAudits.Add(AuditRecord.Failed(_rrPath, "skipped", reason));
                NextRedactBatchFileAfterReview();
                return;
            }
            string recordError;
            // The record is saved against the input path together with the bytes read when the
            // file was loaded. A failure marks the file as failed and the batch continues with the
            // next file.
            if (!RedactionRecord.TrySave(_rrPath, _rrBytes, dialog.Approved, ActiveRuleIds(), out recordError))
            {
                _rbReviewFails.Add(Localizer.Tf("FAIL  {0} — {1}", Path.GetFileName(_rrPath), recordError));
                _rbReviewAudits.Add(AuditRecord.Failed(_rrPath, "failed", recordError));
                NextRedactBatchFileAfterReview();
                return;
            }
            string dir = Path.GetDirectoryName(_rrPath) ?? "";
            string stem = Path.GetFileNameWithoutExtension(_rrPath);
            // The output is written next to the input, so for example in/report.pdf becomes
            // in/report.redacted.pdf. The notes and active rules are copied into new lists, so
            // later files do not change this job.
            _rbJobs.Add(new PdfJob
            {
                Op = BatchOperation.Redact,
                InPath = _rrPath,
                OutPath = Path.Combine(dir, stem + ".redacted.pdf"),
                ApprovalPath = RedactionRecord.ToRecordPath(_rrPath),
                Backup = dialog.Backup,
                HidePaths = dialog.HidePaths,
                NoRedactSidecar = dialog.NoSidecar,
                StripMetadata = dialog.StripMetadata,
                DropAttachments = dialog.DropAttachments,
                ClearOutline = dialog.ClearOutline,
                RedactNotes = new List<string>(_rrNotes),
                RedactRules = new List<SensitiveRule>(_rrActive)
            });
            NextRedactBatchFileAfterReview();
        }

        private void NextRedactBatchFileAfterReview()
        {
            // Dispose errors are swallowed so the queue always advances to the next file.
            if (_batchManager != null)
            {
                try
                {
                    _batchManager.Dispose();
                }
                catch
                {
                }
                _batchManager = null;
            }
            _rrBytes = null;
            NextRedactBatchFile();
        }
    }
}
