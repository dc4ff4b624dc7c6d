/*
 * Merges annotations read back from an external PDF into the open document, and manages the named
 * groups used by tally marks. The merge handler scans the external file and drops entries that
 * match id-less annotations already in the current file. It compares the rest against the stored
 * baselines, has the user settle each conflict, applies the decisions as one undoable command, and
 * then writes a new PDF plus a merge log. The group list is loaded lazily from settings into
 * `_tallyGroups` and shared by the combo box, the manager dialog and the mark-editing paths, which
 * all change that one list in place. `_supProp` is set while the UI is filled in code, so
 * selection and commit handlers ignore those events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PdfSharp.Pdf.IO;
using App.Redaction;

using PdfSharp.Pdf;
using PdfSharp.Drawing;
namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when the document has as many pages as the list and each MediaBox,
        /// after rotation, is within 1 unit of the stored PdfW/PdfH. The rotation is first
        /// normalised into 0–359, so -90 becomes 270. At 90 or 270, width and height are swapped: a
        /// 612×792 MediaBox with Rotate 90 is compared as 792 wide by 612 high. A page with no
        /// MediaBox counts as a mismatch.
        /// </summary>
        private static bool PageGeometryMatches(PdfDocument doc, List<StdAnnotPage> pages)
        {
            if (doc.PageCount != pages.Count) return false;
            for (int i = 0; i < pages.Count; i++)
            {
                var r = doc.Pages[i].Elements.GetRectangle("/MediaBox");
                if (r == null) return false;
                int rot = (((doc.Pages[i].Rotate % 360) + 360) % 360);
                bool swap = rot == 90 || rot == 270;
                double pw = swap ? r.Height : r.Width;
                double ph = swap ? r.Width : r.Height;
                if (Math.Abs(pw - pages[i].PdfW) > 1 || Math.Abs(ph - pages[i].PdfH) > 1) return false;
            }
            return true;
        }

        private void ShowBatchLocked()
            => UiMessageBox.Show(
                this,
                Loc.T("批量导出需要 Pro 授权。单份导出免费，仍可用。"),
                Loc.T("PDF 批注协作"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

        private void BtnStdAnnotMerge_Click(object sender, RoutedEventArgs e)
        {
            // When `B(4)` is false, the user sees the Pro-licence notice and nothing else happens.
            // When `a(4)` fails on the next check, the handler returns with no message.
            if (!global::Licensing.FeatureGate.B(4))
            {
                UiMessageBox.Show(
                    this,
                    Loc.T("回读合并需要 Pro 授权。单份导出免费，仍可用。"),
                    Loc.T("PDF 批注协作"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (!global::Licensing.FeatureGate.a(4)) return;

            if (!HasPdfDocument)
            {
                UiMessageBox.Show(
                    this,
                    Loc.T("请先打开一份 PDF，再来回读合并批注。"),
                    Loc.T("PDF 批注协作"),
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
                return;
            }

            var open = new OpenFileDialog
            {
                Title = Loc.T("选择要回读的外部 PDF"),
                Filter = "PDF (*.pdf)|*.pdf"
            };
            if (open.ShowDialog(this) != true) return;

            try
            {
                // The external file's bytes are read once. They are used both for the scan and for
                // `FilterExternalDuplicates`, which also opens the current document's own bytes to
                // compare against.
                var extBytes = File.ReadAllBytes(open.FileName);
                List<PdfAnnotEntry> extEntries;
                using (var d = OpenPdfSharpDoc(extBytes, PdfDocumentOpenMode.Import))
                {
                    extEntries = PdfAnnotationImport.Scan(d, out var unr, out var segs);
                }
                // Duplicate filtering happens before the empty check, so an external file whose
                // only annotations match id-less ones in the current document is reported as
                // having nothing to read back.
                extEntries = FilterExternalDuplicates(extEntries, extBytes);
                if (extEntries.Count == 0)
                {
                    UiMessageBox.Show(
                        this,
                        Loc.T("外部文件里没有可回读的批注。"),
                        Loc.T("PDF 批注协作"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                    return;
                }

                var curPages = BuildStdAnnotPages();
                // Each baseline's current revision is computed on demand from the page list built
                // just above. The compare step can then tell local edits from untouched baselines.
                var cmp = PdfStandardAnnotMerge.Compare(_stdAnnotBaselines.Values.ToList(), extEntries,
                    bl => CurrentLocalRev(bl, curPages));

                // The loop runs over a copy of the conflicts, so it is not disturbed if the
                // collection changes while choices are applied. Cancelling any single dialog ends
                // the whole merge before `ApplyMergeDecisions`, so the document stays unchanged
                // and no file is written.
                foreach (var d in cmp.Conflicts.ToList())
                {
                    // The dialog shows a 1-based page number. It takes the baseline's page first,
                    // then the remote entry's page, and falls back to page 0 (shown as 1) when
                    // neither exists.
                    var ep = d.Baseline != null
                        ? d.Baseline.PageIndex
                        : d.Remote != null
                            ? d.Remote.Page
                            : 0;
                    var dlg = new StdAnnotConflictDialog(
                        (ep + 1).ToString(),
                        d.Id,
                        LocalSummary(d),
                        RemoteSummary(d.Remote))
                    {
                        Owner = this
                    };
                    if (dlg.ShowDialog() != true || !dlg.Result.HasValue)
                    {
                        UiMessageBox.Show(
                            this,
                            Loc.T("合并已取消，未写任何文件。"),
                            Loc.T("PDF 批注协作"),
                            MessageBoxButton.OK,
                            MessageBoxImage.None);
                        return;
                    }

                    PdfStandardAnnotMerge.ApplyChoice(d, dlg.Result.Value);
                }

                // From this point the merge has changed the open document and sits on the undo
                // stack. Both later cancellations, at the save dialog or the overwrite prompt,
                // leave it applied and only skip writing a file.
                ApplyMergeDecisions(cmp.Decisions, curPages);

                var out_ = new SaveFileDialog
                {
                    Title = Loc.T("另存合并后的 PDF"),
                    Filter = "PDF (*.pdf)|*.pdf",
                    FileName = System.IO.Path.GetFileName(StdAnnotDefaultName(".merged.pdf")),
                    InitialDirectory = System.IO.Path.GetDirectoryName(StdAnnotDefaultName(".merged.pdf")),
                    OverwritePrompt = true,
                    AddExtension = true,
                    DefaultExt = ".pdf"
                };
                if (out_.ShowDialog(this) != true)
                {
                    UiMessageBox.Show(
                        this,
                        Loc.T("已把合并结果应用到当前文档（尚未写出文件；不满意可整体撤销）"),
                        Loc.T("PDF 批注协作"),
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                    return;
                }

                var outPath = out_.FileName;
                if (File.Exists(outPath))
                {
                    if (UiMessageBox.Show(
                            this,
                            Loc.Tf("目标文件已存在，确定覆盖吗？\n{0}", outPath),
                            Loc.T("覆盖确认"),
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        UiMessageBox.Show(
                            this,
                            Loc.T("已把合并结果应用到当前文档（尚未写出文件；不满意可整体撤销）"),
                            Loc.T("PDF 批注协作"),
                            MessageBoxButton.OK,
                            MessageBoxImage.None);
                        return;
                    }
                }

                byte[] outBytes;
                StdAnnotExportResult wr;
                // The output starts from the bytes of the file originally opened, not from the
                // external file. It gets the current annotation pages, which now hold the merged
                // result. `ExistingIdFor` lets visuals already mapped to an id keep that id in the
                // output.
                using (var outDoc = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Modify))
                {
                    var wopt = new StdAnnotExportOptions
                    {
                        IncludePrivateKeys = true,
                        CreationDate = PdfStandardAnnotExport.NowDate(),
                        ExistingIdFor = StdAnnotIdOf
                    };
                    wr = PdfStandardAnnotExport.Apply(outDoc, BuildStdAnnotPages(), wopt);
                    using (var ms = new MemoryStream())
                    {
                        // The `false` argument leaves the MemoryStream open after the document is
                        // saved, so `ToArray` can still read it.
                        outDoc.Save(ms, false);
                        outBytes = ms.ToArray();
                    }
                }

                WriteAllBytesSafe(outPath, outBytes);

                // The export record is updated only after the write call returns. If
                // `WriteAllBytesSafe` throws, control jumps to the outer catch and the earlier
                // record is kept.
                RememberStdAnnotExport(wr, BuildStdAnnotPages());

                try
                {
                    // The log sits next to the output as `<output>.annx-merge.log` and is written
                    // through `AtomicFile`. Its failure is swallowed because the PDF has already
                    // been saved.
                    global::Rendering.AtomicFile.WriteAtomic(outPath + ".annx-merge.log",
                        path => new AnnotMergeLogWriter { owner = this, mergeResult = cmp, outPath = outPath }.WriteMergeLog(path));
                }
                catch
                {
                    // 日志写不进去（名称太长、磁盘满、权限不足）不影响已经写出的 PDF，别终止流程。
                }

                UiMessageBox.Show(
                    this,
                    Loc.Tf(
                        "回读合并完成。\n输入：{0}\n输出：{1}\n静默合并 {2} 条，冲突已三选一 {3} 条，外部新增 {4} 条。\n合并日志：{5}",
                        Path.GetFileName(open.FileName),
                        outPath,
                        cmp.SilentCount,
                        cmp.ConflictCount,
                        cmp.ExternalCount,
                        outPath + ".annx-merge.log"),
                    Loc.T("PDF 批注协作"),
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(
                    this,
                    Loc.T("回读合并失败：") + ex.Message,
                    Loc.T("PDF 批注协作"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns an empty string when the baseline has no visual or its page is not in `pages`.
        /// Otherwise it returns `ComputeRev` for the visual on that page. It is passed as a
        /// callback into `PdfStandardAnnotMerge.Compare`.
        /// </summary>
        private string CurrentLocalRev(StdAnnotBaseline b, List<StdAnnotPage> pages)
        {
            if (b?.Visual == null) return "";
            var p = pages.FirstOrDefault(x => x.PageIndex == b.PageIndex);
            return p != null
                ? PdfStandardAnnotExport.ComputeRev(b.Visual, p)
                : "";
        }

        /// <summary>
        /// Builds the local side of the conflict dialog: subject and subtype, bounds rounded to
        /// whole units, and at most 60 characters of text. For example, a 75-character note shows
        /// its first 60 characters followed by "…". If the baseline's visual is gone, a placeholder
        /// message is shown instead.
        /// </summary>
        private static string LocalSummary(StdAnnotMergeDecision d)
        {
            var v = d.Baseline?.Visual;
            if (v == null) return Loc.T("（本地对象已不存在）");
            var txt = v.TextContent ?? "";
            var r = v.GetBounds();
            return string.Format(
                "{0} / {1}\n{2:0}×{3:0}  内容：{4}",
                d.Baseline.Subject,
                d.Baseline.Subtype,
                r.Width,
                r.Height,
                txt.Length > 60 ? txt.Substring(0, 60) + "…" : txt);
        }

        /// <summary>
        /// Builds the remote side: target and subtype, the Left/Bottom/Right/Top rectangle with at
        /// most one decimal, and the same 60-character cut of the text. A null entry gives an empty
        /// string.
        /// </summary>
        private static string RemoteSummary(PdfAnnotEntry e)
        {
            if (e == null) return "";
            var t = e.Text ?? "";
            return string.Format(
                "{0} / {1}\n[{2:0.#} {3:0.#} {4:0.#} {5:0.#}]  内容：{6}",
                e.Target,
                e.SubtypeName,
                e.Left,
                e.Bottom,
                e.Right,
                e.Top,
                t.Length > 60 ? t.Substring(0, 60) + "…" : t);
        }

        /// <summary>
        /// Builds keys only from the current document's annotations that have no AnnotationId. It
        /// then removes external entries that also have no id and share one of those keys. An
        /// external entry that carries an id is always kept. If the current document cannot be
        /// scanned, the key set stays empty and nothing is removed. A null input gives an empty
        /// list.
        /// </summary>
        private List<PdfAnnotEntry> FilterExternalDuplicates(List<PdfAnnotEntry> entries, byte[] extBytes)
        {
            if (entries == null) return new List<PdfAnnotEntry>();
            var ownKeys = new HashSet<string>();
            try
            {
                using (var mine = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Import))
                {
                    foreach (var e in PdfAnnotationImport.Scan(mine, out _, out _))
                    {
                        if (string.IsNullOrEmpty(e.AnnotationId))
                            ownKeys.Add(AnnotKey(e));
                    }
                }
            }
            catch
            {
                // 空签名/已经加密的 PDF 当前文档里扫不出来就不去过滤；别因为这个废了整个回读合并。
            }

            return entries.Where(e =>
                !string.IsNullOrEmpty(e.AnnotationId) || !ownKeys.Contains(AnnotKey(e))).ToList();
        }

        /// <summary>
        /// The key joins the subtype, the four coordinates rounded to two decimals, and the text.
        /// Left values of 10.456 and 10.4612 both give "10.46", so they count as the same
        /// annotation when everything else matches.
        /// </summary>
        private static string AnnotKey(PdfAnnotEntry e)
            => e.SubtypeName + "|" + e.Left.ToString("0.##") + "|" + e.Bottom.ToString("0.##") + "|"
               + e.Right.ToString("0.##") + "|" + e.Top.ToString("0.##") + "|" + e.Text;

        /// <summary>
        /// Turns compare decisions into edits on the pages. It adopts or adds remote objects,
        /// replaces the baseline visual when the remote side wins, and stamps remote ids. All of it
        /// is recorded as one undo step, and the user is told about remote versions that could not
        /// be rebuilt.
        /// </summary>
        private void ApplyMergeDecisions(List<StdAnnotMergeDecision> decisions, List<StdAnnotPage> pages)
        {
            bool any = false;
            var removed = new List<(int page, BaseVisual vis, string annoId)>();
            var added = new List<(int page, BaseVisual vis, string annoId)>();
            int lost = 0;

            foreach (var d in decisions)
            {
                // The remote version replaces the local one for AdoptRemote, ExternalNew and
                // conflicts resolved as TakeRemote. KeepBoth adds the remote copy and leaves the
                // local one in place.
                bool takeRemote =
                    d.State == StdAnnotMergeState.AdoptRemote ||
                    d.State == StdAnnotMergeState.ExternalNew ||
                    (d.State == StdAnnotMergeState.Conflict &&
                     d.Choice == StdAnnotConflictChoice.TakeRemote);
                bool keepBoth =
                    d.State == StdAnnotMergeState.Conflict &&
                    d.Choice == StdAnnotConflictChoice.KeepBoth;

                // These states are skipped, since neither flag can be true for them. Any other
                // state goes on to the remote-entry check.
                if (d.State == StdAnnotMergeState.NoChange ||
                    d.State == StdAnnotMergeState.KeepLocal ||
                    d.State == StdAnnotMergeState.RemoteMissing ||
                    (d.State == StdAnnotMergeState.Conflict &&
                     d.Choice == StdAnnotConflictChoice.KeepLocal))
                {
                    if (!takeRemote && !keepBoth)
                        continue;
                }

                if (d.Remote == null) continue;

                int pageIndex = d.Remote.Page;
                var p = pages.FirstOrDefault(x => x.PageIndex == pageIndex);
                if (p == null) continue;

                // The scale is canvas size over PDF size per axis. For example, a 612-point-wide
                // page drawn 1224 pixels wide gives an x scale of 2.
                var geom = new AnnotCanvasGeom(p.Rotation, p.PdfW, p.PdfH, p.CanvasW / p.PdfW,
                    p.CanvasH / p.PdfH);
                var vis = PdfAnnotationImport.BuildVisuals(d.Remote, geom);
                // When the remote entry builds no visuals, the local object is left alone. It is
                // counted as lost only when it would have been replaced.
                if (vis.Count == 0)
                {
                    if (takeRemote && d.Baseline?.Visual != null) lost++;
                    continue;
                }

                if (takeRemote && d.Baseline?.Visual != null)
                {
                    string oldExistingId = null;
                    // The replaced visual's old id is kept so that undo can restore the mapping
                    // after it is removed here.
                    if (_stdAnnotIdsByVisual.TryGetValue(d.Baseline.Visual, out var id))
                        oldExistingId = id;
                    RemoveOwnedFromPage(pageIndex, d.Baseline.Visual);
                    removed.Add((pageIndex, d.Baseline.Visual, oldExistingId));
                    _stdAnnotIdsByVisual.Remove(d.Baseline.Visual);
                    any = true;
                }

                foreach (var v in vis)
                {
                    AddOwnedToPage(pageIndex, v);

                    var remoteId = PdfStandardAnnotMerge.EffectiveId(d.Remote);
                    // Keep-both copies get no id mapping, so the remote id is not shared with the
                    // local object that still holds its own.
                    string stampId = !string.IsNullOrEmpty(remoteId) && !keepBoth ? remoteId : null;

                    if (stampId != null)
                        _stdAnnotIdsByVisual[v] = stampId;

                    added.Add((pageIndex, v, stampId));
                    any = true;
                }
            }

            if (any)
            {
                // The edits above are already live. The command stores copies of the lists: undo
                // removes added visuals, then restores removed ones with their ids; redo does the
                // reverse.
                var hitsRem = removed.ToList();
                var hitsAdd = added.ToList();
                Record(new global::Editing.AnnotationActionCommand(
                    () =>
                    {
                        foreach (var a in hitsAdd)
                        {
                            RemoveOwnedFromPage(a.page, a.vis);
                            _stdAnnotIdsByVisual.Remove(a.vis);
                        }

                        foreach (var r in hitsRem)
                        {
                            AddOwnedToPage(r.page, r.vis);
                            if (!string.IsNullOrEmpty(r.annoId))
                                _stdAnnotIdsByVisual[r.vis] = r.annoId;
                        }
                    },
                    () =>
                    {
                        foreach (var r in hitsRem)
                        {
                            RemoveOwnedFromPage(r.page, r.vis);
                            _stdAnnotIdsByVisual.Remove(r.vis);
                        }

                        foreach (var a in hitsAdd)
                        {
                            AddOwnedToPage(a.page, a.vis);
                            if (!string.IsNullOrEmpty(a.annoId))
                                _stdAnnotIdsByVisual[a.vis] = a.annoId;
                        }
                    }));
                MarkDirty();
                UpdateButtonStates();
            }

            if (lost > 0)
            {
                UiMessageBox.Show(
                    this,
                    Loc.Tf("有 {0} 条批注无法按远端版本重建，已保留本地版本。", lost),
                    Loc.T("PDF 批注协作"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        internal List<GroupEntry> TallyGroups()
        {
            // The cached list is returned once loaded. Callers change this same instance, so edits
            // remain in memory until `SaveTallyGroups` writes them.
            if (_tallyGroupsLoaded && _tallyGroups != null) return _tallyGroups;
            _tallyGroups = GroupEntry.Deserialize(AppSettings.Get(AppSettings.Load(), "tally_groups", ""));
            _tallyGroupsLoaded = true;
            // If the remembered group name is not in the loaded list, selection falls back to the
            // first group, or to an empty name when there are no groups.
            if (GroupEntry.FindByName(_tallyGroups, _tallyGroupName) == null)
                _tallyGroupName = _tallyGroups.Count > 0 ? _tallyGroups[0].Name : "";
            return _tallyGroups;
        }

        private GroupEntry CurrentTallyGroup => GroupEntry.FindByName(TallyGroups(), _tallyGroupName);

        private void SaveTallyGroups()
        {
            var groups = TallyGroups();
            string error;
            if (groups.Count == 0)
            {
                // 空组表（比如用户把组都删光了）不能写成空串：
                // 下次 Get(key, default) 会命中空串当成 JSON 原样传下去。改成删掉键，读出来走默认。
                AppSettings.Mutate(d => d.Remove("tally_groups"), out error);
            }
            else
            {
                // The whole list is serialized and stored under "tally_groups". Any error text
                // from `Mutate` is reported below.
                var json = GroupEntry.Serialize(groups);
                AppSettings.Mutate(d => d["tally_groups"] = json, out error);
            }

            // ❗磁盘写不通（占满/只读/目录被占）时别吞掉：提示一次，界面与内存仍保留这次用户编辑。
            if (!string.IsNullOrEmpty(error))
            {
                UiMessageBox.Show(
                    this,
                    Loc.Tf("点数组表没有保存：设置目录（{0}）写不进去，这次的组名改动没有记住。原因：{1}",
                        Path.GetFileName(AppSettings.DirectoryPath), error),
                    Loc.T("点数组表"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Clearing the name as well as the cache makes `TallyGroups` select the first group of the
        /// reloaded list. The combo box is then rebuilt from it.
        /// </summary>
        internal void ReloadTallyGroupsFromSettings()
        {
            _tallyGroups = null;
            _tallyGroupsLoaded = false;
            _tallyGroupName = "";
            TallyGroups();
            RefreshTallyGroupCombo();
        }

        /// <summary>
        /// Group names and codes are user data, so both controls are marked so that `Loc` does not
        /// translate their contents.
        /// </summary>
        private void MarkTallyGroupUserData()
        {
            Loc.SetNoTranslate(CmbTallyGroup, true);
            Loc.SetNoTranslate(TxtTallyCode, true);
        }

        private void RefreshTallyGroupCombo(string selectName = null)
        {
            if (CmbTallyGroup == null) return;
            MarkTallyGroupUserData();
            var groups = TallyGroups();
            // The previous suppression value is saved and restored in `finally`, so nested calls
            // such as `SyncTallyCodeBox` do not switch it off too early. While it is set,
            // `TallyGroup_Changed` and `CommitTallyGroupName` ignore the events this rebuild
            // raises.
            var sup = _supProp;
            _supProp = true;
            try
            {
                CmbTallyGroup.Items.Clear();
                foreach (var g in groups)
                {
                    var item = new ComboBoxItem { Content = g.Name, Tag = g };
                    Loc.SetNoTranslate(item, true);
                    CmbTallyGroup.Items.Add(item);
                }

                // Selection order is the requested name, then the current name, then the first
                // group. With an empty list nothing is selected and the name becomes "".
                var sel = GroupEntry.FindByName(groups, selectName ?? _tallyGroupName) ?? (groups.Count > 0 ? groups[0] : null);
                _tallyGroupName = sel != null ? sel.Name : "";
                if (sel != null)
                {
                    foreach (ComboBoxItem it in CmbTallyGroup.Items)
                    {
                        // Items are matched by display text, ignoring case. The first match wins.
                        if (string.Equals(it.Content?.ToString(), sel.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            CmbTallyGroup.SelectedItem = it;
                            break;
                        }
                    }
                }
                else
                    CmbTallyGroup.SelectedIndex = -1;

                CmbTallyGroup.Text = _tallyGroupName;
                SyncTallyCodeBox();
            }
            finally
            {
                _supProp = sup;
            }
        }

        private void SyncTallyCodeBox()
        {
            if (TxtTallyCode == null) return;
            var g = CurrentTallyGroup;
            var sup = _supProp;
            _supProp = true;
            try
            {
                // Shows the current group's code, or clears the box when no group matches
                // `_tallyGroupName`. Suppression keeps the programmatic text change from being
                // handled as user input.
                TxtTallyCode.Text = g != null ? g.Code : "";
            }
            finally
            {
                _supProp = sup;
            }
        }

        /// <summary>
        /// Finds the group by name or adds a new one to the shared list, and selects it. It does
        /// not save, so callers must call `SaveTallyGroups`. `CreateEntry` may return null, in
        /// which case nothing is added and the selection stays as it was.
        /// </summary>
        private GroupEntry EnsureTallyGroupForMark(string name, string code)
        {
            var groups = TallyGroups();
            var g = GroupEntry.FindByName(groups, name);
            if (g == null)
            {
                g = GroupEntry.CreateEntry(name, code);
                if (g != null) groups.Add(g);
            }

            if (g != null) _tallyGroupName = g.Name;
            return g;
        }

        private void TallyGroup_Changed(object s, SelectionChangedEventArgs e)
        {
            if (_supProp) return;
            if (!(CmbTallyGroup?.SelectedItem is ComboBoxItem it)) return;
            // `Tag` holds the `GroupEntry` when the combo box built the item. A name lookup is the
            // fallback.
            var g = it.Tag as GroupEntry ?? GroupEntry.FindByName(TallyGroups(), it.Content?.ToString());
            if (g == null) return;
            _tallyGroupName = g.Name;

            // With tally marks selected, choosing a group reassigns them. Without a selection, it
            // only updates the code box.
            var selected = SelectedTallies();
            if (selected.Count > 0)
                ApplyTallyGroupToMarks(selected, g.Name, g.Code);
            else
                SyncTallyCodeBox();
        }

        private void CmbTallyGroup_KeyDown(object s, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Marking Enter as handled stops it from reaching other handlers after the name is
            // committed.
            e.Handled = true;
            CommitTallyGroupName(CmbTallyGroup?.Text);
        }

        private void CmbTallyGroup_LostFocus(object s, RoutedEventArgs e)
            => CommitTallyGroupName(CmbTallyGroup?.Text);

        private void CommitTallyGroupName(string raw)
        {
            if (_supProp) return;
            var text = GroupEntry.TrimName(raw);
            var selected = SelectedTallies();
            if (selected.Count > 0)
            {
                // An empty name with marks selected changes nothing and only refreshes the row
                // state, so marks are never moved to a blank group.
                if (text.Length == 0)
                {
                    UpdateTallyGroupRowState();
                    return;
                }

                // A group created here starts with an empty code. If creation fails, the marks
                // still get the typed name and a null code. The list is saved even when the group
                // already existed.
                var g = EnsureTallyGroupForMark(text, "");
                ApplyTallyGroupToMarks(selected, g != null ? g.Name : text, g?.Code);
                SaveTallyGroups();
                RefreshTallyGroupCombo(_tallyGroupName);
                return;
            }

            var groups = TallyGroups();
            var hit = GroupEntry.FindByName(groups, text);
            bool added = false;
            if (hit == null)
            {
                hit = GroupEntry.CreateEntry(text, "");
                // If no entry can be created for the text, the rebuild puts the combo box back to
                // the current selection.
                if (hit == null) { RefreshTallyGroupCombo(); return; }
                groups.Add(hit);
                added = true;
            }

            _tallyGroupName = hit.Name;
            // Settings are written only when a new group was actually added. Selecting an existing
            // name just changes the selection.
            if (added) SaveTallyGroups();
            RefreshTallyGroupCombo(hit.Name);
        }

        /// <summary>每个组名在点数标记里被使用的次数。</summary>
        internal Dictionary<string, int> TallyMarksByGroup()
        {
            // Names are normalised with `GroupEntry.TrimName` and counted without regard to case,
            // and blank names are skipped. For example, marks named "Wall", "wall" and "" give a
            // single entry with a count of 2, stored under the first spelling seen.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var (_, v) in EnumerateTallies())
            {
                if (v == null) continue;
                var n = GroupEntry.TrimName(v.GroupName);
                if (n.Length == 0) continue;
                counts.TryGetValue(n, out int c);
                counts[n] = c + 1;
            }

            return counts;
        }

        /// <summary>
        /// 打开组表管理窗口；确认后写回组表并保存，需要时把改名同步到已有的点数标记上。
        /// </summary>
        private bool ManageTallyGroups()
        {
            // A null result means the dialog was cancelled, so nothing changes and false is
            // returned.
            var dlg = GroupManagerDialog.Show(this, TallyGroups(), _tallyGroupName, TallyMarksByGroup());
            if (dlg == null) return false;

            var groups = TallyGroups();
            // The cached list is refilled in place rather than replaced, so every holder of the
            // `TallyGroups()` instance sees the edited groups.
            groups.Clear();
            groups.AddRange(dlg.Groups);
            _tallyGroupName = dlg.SelectedName;
            SaveTallyGroups();

            // Marks are rewritten only when the user asked for it and at least one group was
            // renamed.
            if (dlg.SyncMarks && dlg.Renames.Count > 0) SyncTallyGroupRenamesToMarks(dlg.Renames);
            RefreshTallyGroupCombo(_tallyGroupName);
            UpdateTallyGroupRowState();
            return true;
        }

        private void BtnTallyManageGroups_Click(object sender, RoutedEventArgs e) => ManageTallyGroups();

        private void SyncTallyGroupRenamesToMarks(List<GroupRename> renames)
        {
            if (renames == null || renames.Count == 0) return;
            // Renames are keyed by old name without regard to case. A later rename of the same old
            // name overrides an earlier one.
            var byOld = new Dictionary<string, GroupRename>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in renames)
            {
                if (r != null && !string.IsNullOrEmpty(r.OldName)) byOld[r.OldName] = r;
            }

            var hits = new List<(TallyVisual v, string oldG, string oldC, string newG, string newC)>();
            foreach (var (_, v) in EnumerateTallies())
            {
                if (v == null) continue;
                if (!byOld.TryGetValue(GroupEntry.TrimName(v.GroupName), out var r)) continue;
                // The old name and code are captured before any change, so the recorded command
                // can restore each mark exactly.
                hits.Add((v, v.GroupName, v.GroupCode, r.NewName, r.NewCode));
            }

            if (hits.Count == 0) return;
            foreach (var h in hits)
            {
                h.v.GroupName = h.newG;
                h.v.GroupCode = h.newC;
                h.v.Render();
            }

            // Marks are updated and redrawn before the command is recorded. Its undo and redo
            // lambdas switch between the captured old and new values.
            Record(new global::Editing.AnnotationActionCommand(
                () => { foreach (var h in hits) { h.v.GroupName = h.oldG; h.v.GroupCode = h.oldC; h.v.Render(); } },
                () => { foreach (var h in hits) { h.v.GroupName = h.newG; h.v.GroupCode = h.newC; h.v.Render(); } }));
            MarkDirty();
        }
    }
}
