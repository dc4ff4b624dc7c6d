using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;
using App.Redaction;
using Editing;
using Licensing;
using PdfTools;

namespace TelraNia
{
    public partial class MainWindow
    {
        private void OutlineRename_Click(object sender, RoutedEventArgs e)
        {
            BeginOutlineRename(SelectedOutlineNode());
        }

        // Re-aim the selected entry at the user's CURRENT view: same page, same
        // position. Lets the user fix one entry without deleting and re-adding it.
        private void OutlineRetarget_Click(object sender, RoutedEventArgs e)
        {
            OutlineNode node = SelectedOutlineNode();
            if (node == null || !HasPdfDocument) return;
            node.Target = OutlineTarget.Page;
            // The URI is cleared so the entry cannot keep an external link alongside its new page
            // target.
            node.ExternalUri = string.Empty;
            node.PageIndex = _currentPage;
            double cx, cy;
            // With no position captured, the entry falls back to a whole-page Fit on the current
            // page and clears Left/Top so no stale coordinates from the old target remain.
            if (TryCaptureOutlineView(out cx, out cy))
            {
                node.DestType = PdfPageDestinationType.Xyz;
                node.Left = cx;
                node.Top = cy;
                // A null zoom in an XYZ destination keeps whatever zoom the reader already has, so
                // only the page and position are pinned.
                node.Zoom = null;
            }
            else
            {
                node.DestType = PdfPageDestinationType.Fit;
                node.Left = node.Top = null;
            }
            MarkOutlineDirty();
            RefreshOutlineTree();
            // The refresh rebuilds the rows, so the entry is selected again afterwards to keep the
            // selection on it.
            SelectOutlineNode(node);
        }

        private void OutlineDelete_Click(object sender, RoutedEventArgs e)
        {
            DeleteOutlineNode(SelectedOutlineNode());
        }

        private void DeleteOutlineNode(OutlineNode node)
        {
            if (node == null) return;
            List<OutlineNode> siblings = SiblingsOf(node);
            if (siblings == null) return;
            int idx = siblings.IndexOf(node);
            if (idx < 0) return;

            // Snapshot before any branch below mutates the list.
            List<OutlineNode> actionBefore = OutlineHelper.CloneOutlines(_outlineNodes);

            if (node.Children.Count > 0)
            {
                // A bookmark with children: deleting it would silently take the
                // subtree with it. Offer the three options instead of doing
                // either destructive action by accident.
                int descendants = OutlineHelper.CountOutlines(node.Children);
                // The count covers every level below the node, not just its direct children.
                MessageBoxResult choice = UiMessageBox.Show(this,
                    Localizer.Tf("「{0}」下面还有 {1} 个子项。", node.Title ?? string.Empty, descendants) + "\n" + Localizer.T("「是」＝连同子项一起删除") + "\n" + Localizer.T("「否」＝只删这一条，子项上提到它的位置") + "\n" + Localizer.T("「取消」＝不删"),
                    Localizer.T("删除目录项"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (choice == MessageBoxResult.Cancel) return;
                if (choice == MessageBoxResult.No)
                {
                    siblings.RemoveAt(idx);
                    siblings.InsertRange(idx, node.Children);   // promote, keep order
                }
                else
                {
                    siblings.RemoveAt(idx);
                }
            }
            else
            {
                // Any answer other than Yes, including closing the box, leaves the outline
                // untouched.
                if (UiMessageBox.Show(this, Localizer.Tf("删除目录项「{0}」？", node.Title ?? string.Empty),
                        Localizer.T("删除目录项"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                siblings.RemoveAt(idx);
            }

            _outlineRenaming = null;   // the node we might be renaming is gone
            MarkOutlineDirty();
            // This must run after the list edit, because it clones the post-edit tree as the redo
            // state.
            RecordOutlineSnapshot(actionBefore);
            RefreshOutlineTree();
        }

        // A delete / structural edit records against the whole-document history,
        // so Ctrl+Z comes back via the normal whole-document undo.
        private void RecordOutlineSnapshot(List<OutlineNode> before)
        {
            List<OutlineNode> after = OutlineHelper.CloneOutlines(_outlineNodes);
            RecordWholeDocument(new AnnotationActionCommand(() => RestoreOutlineSnapshot(before), () => RestoreOutlineSnapshot(after)));
        }

        private void RestoreOutlineSnapshot(List<OutlineNode> snapshot)
        {
            // A null snapshot restores as an empty outline. The edited flag keeps a later save
            // from re-reading the outline out of the source file.
            _outlineNodes = snapshot != null ? OutlineHelper.CloneOutlines(snapshot) : new List<OutlineNode>();
            _outlineLoaded = true;
            _outlineReadFailed = false;
            _outlineEditedByUser = true;
            _outlineRenaming = null;
            MarkDirty();
            RefreshOutlineTree();
        }

        // ---- Inline rename ---------------------------------------------------
        // No modal dialog: the title block just becomes a text box.

        private void BeginOutlineRename(OutlineNode node)
        {
            if (node == null) return;
            OutlineRow row;
            if (!_outlineRows.TryGetValue(node, out row)) return;
            // A rename still open on another entry is committed first, so switching entries never
            // discards typed text.
            if (_outlineRenaming != null && !object.ReferenceEquals(_outlineRenaming, node)) CommitOutlineRename();
            _outlineRenaming = node;
            row.Edit.Text = node.Title ?? string.Empty;
            row.Title.Visibility = System.Windows.Visibility.Collapsed;
            row.Edit.Visibility = System.Windows.Visibility.Visible;
            // Selecting the row first keeps the context-menu / keyboard targets right.
            row.Item.IsSelected = true;
            try { row.Edit.Focus(); row.Edit.SelectAll(); } catch { }
        }

        private void CommitOutlineRename()
        {
            OutlineNode node = _outlineRenaming;
            // The field is cleared before the early return, so a row that has already gone cannot
            // leave a rename hanging.
            _outlineRenaming = null;
            OutlineRow row;
            if (node == null || !_outlineRows.TryGetValue(node, out row)) return;
            row.Edit.Visibility = System.Windows.Visibility.Collapsed;
            row.Title.Visibility = System.Windows.Visibility.Visible;
            string text = (row.Edit.Text ?? string.Empty).Trim();
            if (text.Length == 0) return;                          // an empty title is meaningless; keep the old one
            if (text == node.Title) return;                        // no change, no dirty
            node.Title = text;
            // Only this row is updated in place. The tree is not rebuilt for a title change.
            SetOutlineTitle(row.Title, text);
            (row.Item as FrameworkElement).ToolTip = new System.Windows.Controls.ToolTip { Content = text };
            MarkOutlineDirty();
            ReclaimKeyboardFocus();
        }

        private void CancelOutlineRename()
        {
            OutlineNode node = _outlineRenaming;
            _outlineRenaming = null;
            OutlineRow row;
            if (node == null || !_outlineRows.TryGetValue(node, out row)) return;
            row.Edit.Visibility = System.Windows.Visibility.Collapsed;
            row.Title.Visibility = System.Windows.Visibility.Visible;
            ReclaimKeyboardFocus();
        }

        // F2 renames, Delete removes, Insert adds — all on the selected entry,
        // no reach for the buttons.
        private void TreeOutline_KeyDown(object sender, KeyEventArgs e)
        {
            OutlineNode node = SelectedOutlineNode();
            // With nothing selected, the keys are left unhandled and pass on as usual.
            if (node == null) return;
            if (e.Key == Key.F2)
            {
                e.Handled = true;
                BeginOutlineRename(node);
                return;
            }
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                DeleteOutlineNode(node);
                return;
            }
            if (e.Key == Key.Insert)
            {
                e.Handled = true;
                OutlineAddChild_Click(sender, e);
                return;
            }
        }

        // The bookmark whose Children collection holds `node`, or null when `node`
        // is a top-level entry. Linear scan of the whole forest: outlines are small,
        // so there's no stored back-pointer to keep in sync.
        private OutlineNode FindOutlineParent(OutlineNode node)
        {
            return FindOutlineParentIn(_outlineNodes, node, 1);
        }

        private static OutlineNode FindOutlineParentIn(List<OutlineNode> list, OutlineNode node, int depth)
        {
            // The search stops below 16 levels. A node nested deeper is never found, so SiblingsOf
            // returns null and delete does nothing for it.
            if (list == null || node == null || depth > 16) return null;
            foreach (OutlineNode b in list)
            {
                if (b.Children.Contains(node)) return b;
                OutlineNode deeper = FindOutlineParentIn(b.Children, node, depth + 1);
                if (deeper != null) return deeper;
            }
            return null;
        }

        // The list a node currently lives in (the top-level list or its parent's
        // Children). Every structural edit (delete / reorder) needs this; null when
        // the node isn't in the tree at all (e.g. it was already deleted).
        private List<OutlineNode> SiblingsOf(OutlineNode node)
        {
            if (node == null) return null;
            // The top-level list is checked here because the recursive helper only looks inside
            // Children lists.
            if (_outlineNodes.Contains(node)) return _outlineNodes;
            return FindOutlineSiblingsIn(_outlineNodes, node, 1);
        }

        private static List<OutlineNode> FindOutlineSiblingsIn(List<OutlineNode> list, OutlineNode node, int depth)
        {
            if (list == null || depth > 16) return null;
            foreach (OutlineNode b in list)
            {
                if (b.Children.Contains(node)) return b.Children;
                List<OutlineNode> deeper = FindOutlineSiblingsIn(b.Children, node, depth + 1);
                if (deeper != null) return deeper;
            }
            return null;
        }

        // 1 for a top-level entry, +1 per ancestor (walk bounded at 16 steps).
        private int OutlineDepthOf(OutlineNode node)
        {
            int depth = 1;
            int guard = 0;
            // Each step is bounded, so the result is at most 17 even for a malformed tree.
            for (OutlineNode parent = FindOutlineParent(node); parent != null && guard++ < 16; parent = FindOutlineParent(parent))
                depth++;
            return depth;
        }

        // Remaps every bookmark page target after the pages moved, then re-renders.
        // Cheap no-op when no outline has been loaded.
        private void RemapOutlinePages(Func<int, int?> remap, int newPageCount)
        {
            // When no outline has been loaded, or it is empty, the method returns without doing
            // anything.
            if (!_outlineLoaded || _outlineNodes.Count == 0) return;
            OutlineHelper.RemapPageIndices(_outlineNodes, remap, newPageCount);
            if (TreeOutline != null) RefreshOutlineTree();
        }

        // Writes the outline into a saved document. When only some pages are saved,
        // every source page index is remapped through "pages kept, in the order saved"
        // (old index -> new index) and bookmarks whose page was not written are dropped.
        // Never throws: a failure to write the outline is non-fatal (the pages still save).
        private void WriteOutlineToSavedDoc(PdfDocument dstDoc, PdfDocument srcDoc, List<int> pages)
        {
            int rebuilt = 0;
            try
            {
                if (dstDoc == null) return;
                // The counters are reset on every save, so the note from OutlineSaveMissedNote
                // describes only the latest write.
                _outlineSaveDropped = 0;
                _outlineSaveDroppedTarget = 0;
                // The user may save before the outline tree was ever loaded —
                // the sidebar is lazy — so read what is in the source file.
                if (!_outlineLoaded && !_outlineEditedByUser)
                {
                    _outlineNodes = ReadOutlineWithCounts(srcDoc);
                    _outlineLoaded = true;
                    try { UpdateOutlineEmptyState(); } catch { }
                }
                int srcCount = srcDoc != null ? srcDoc.PageCount : 0;
                // Work on a clone so the remap never touches the live tree.
                List<OutlineNode> structural = OutlineHelper.CloneOutlines(_outlineNodes);
                // Pages are remapped only for a strict subset. Example: pages [4, 0, 7] of 10 give
                // the map 4→0, 0→1, 7→2, and a bookmark on old page 3 is removed.
                if (pages != null && srcCount > 0 && pages.Count > 0 && pages.Count < srcCount)
                {
                    Dictionary<int, int> map = new Dictionary<int, int>(pages.Count);
                    // If a page index appears twice, its last position wins.
                    for (int i = 0; i < pages.Count; i++) map[pages[i]] = i;
                    OutlineHelper.PruneUnmappedOutlines(structural, delegate(int oldIndex)
                    {
                        int newIndex;
                        return map.TryGetValue(oldIndex, out newIndex) ? (int?)newIndex : (int?)null;
                    });
                }
                ImportReport built = new ImportReport();
                rebuilt = OutlineHelper.WriteOutlines(dstDoc, structural, dstDoc.PageCount, built);
                // Negative counts are clamped to 0, so the note treats them as nothing lost.
                _outlineSaveDropped = Math.Max(0, built.DroppedByGuard);
                _outlineSaveDroppedTarget = Math.Max(0, built.DroppedBadTarget);
            }
            catch { }

            // This sits outside the first try so the page mode is still copied when the outline
            // write throws. In that case rebuilt stays 0.
            try { OutlineHelper.CopyPageMode(dstDoc, srcDoc, rebuilt > 0, _outlineEditedByUser); } catch { }
        }

        // Says, in one short sentence, which part of the outline did NOT make it into
        // the saved file: guard-dropped entries (depth / total caps) and entries with
        // an unrecognised jump target. Empty when nothing was lost.
        private string OutlineSaveMissedNote()
        {
            int g = _outlineSaveDropped, b = _outlineSaveDroppedTarget;
            if (g <= 0 && b <= 0) return string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.Append(Localizer.T("注意：这份 PDF 里的目录比屏幕上少——"));
            // The 5000 here is the same total cap the auto extraction applies below. If one
            // changes and the others don't, the messages disagree with each other.
            if (g > 0) sb.Append("\n· ").Append(Localizer.Tf("至少 {0} 条目录超出 {1} 层 / {2} 条的上限，没有写入新文件。", g, 16, 5000));
            if (b > 0) sb.Append("\n· ").Append(Localizer.Tf("{0} 条书签的跳转目标认不出来（例如启动程序 / 查不到的名字目标），没有写入新文件。", b));
            return sb.ToString();
        }

        // Automatic outline extraction: reads the open document's native text layer
        // page by page and turns heading-looking lines into a leveled outline. The
        // result is undoable and saved with the document.
        //
        // Re-entry:
        //  • _autoOutlineRunning rejects a second click while one is in flight.
        //  • _autoOutlineGen is captured per run; every step bounces when the run
        //    was cancelled or superseded.
        //  • the document epoch and the PdfElementManager reference: closing or
        //    reloading mid-run aborts instead of using lines from a discarded document.
        // Scanned PDFs with no native text are not OCR'd.
        private void BtnOutlineAuto_Click(object sender, RoutedEventArgs e)
        {
            // The licence is checked before the document, so without the licence bit this message
            // shows even when no file is open.
            if (!FeatureGate.B(512))
            {
                UiMessageBox.Show(this, Localizer.T("按文字样式提取目录属于 Pro 功能（PDF 文本导出）。当前授权不含这一位。"), Localizer.T("大纲 / 目录"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded)
            {
                UiMessageBox.Show(this, Localizer.T("请先打开一份 PDF 文档。"), Localizer.T("大纲 / 目录"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A second click while a run is in flight is ignored without any message.
            if (_autoOutlineRunning) return;   // a run is in flight; Esc cancels it

            // Preflight: sample the first, middle and last page. Any probed page
            // with enough native characters lets the extraction run.
            int tot = Math.Max(1, _pdfManager.GetPageCount());
            int[] probePages;
            if (tot == 1) probePages = new[] { 0 };
            else if (tot == 2) probePages = new[] { 0, 1 };
            else probePages = new[] { 0, tot / 2, tot - 1 };

            bool hasNative = false;
            foreach (int probe in probePages)
            {
                // At least 4 non-whitespace native chars on any single probed page is enough to
                // allow the run.
                if (OutlinePreflightChars(probe) >= 4)
                {
                    hasNative = true;
                    break;
                }
            }
            if (!hasNative)
            {
                UiMessageBox.Show(this, Localizer.T("这份 PDF 里没有可提取的原生文字层（扫描件通常就是这样：页面上是图像，不是字）。") + " " + Localizer.T("可以先用「识别当前页」把扫描页认成文字，再用「+ 添加书签」手工搭目录。"), Localizer.T("按文字样式提取目录"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int pageCount = Math.Max(1, _pdfManager.GetPageCount());
            string warn = Localizer.Tf("将扫描全书 {0} 页，按字号与居中样式挑出标题行，生成目录。扫描件（没有文字层）提不出内容；提取结果可以直接改、也可以删。继续吗？", pageCount);
            if (UiMessageBox.Show(this, warn, Localizer.T("按文字样式提取目录"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // The outline is loaded first, so the replace-or-append question at the end sees the
            // entries that really exist.
            EnsureOutlineLoaded();
            _autoOutlineLines = new List<OutlineTextLine>();
            _autoOutlineFailed.Clear();
            _autoOutlineOversize.Clear();
            _autoOutlineGarbled = 0L;
            _autoOutlineChars = 0L;
            _autoOutlineRunning = true;
            _autoOutlineMgr = _pdfManager;
            _autoOutlineEpoch = _pdfManager != null ? _pdfManager.DocumentEpoch : -1;
            // Each run gets a fresh generation that every queued step carries. EndAutoOutline
            // bumps it again, which retires all steps of this run.
            int gen = ++_autoOutlineGen;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            LblStatusSel.Text = Localizer.Tf("正在提取目录…（0/{0} 页，按 Esc 取消）", pageCount);
            // The first page is read synchronously. Each later page is queued as its own
            // dispatcher item.
            AutoOutlineStep(0, pageCount, gen);
        }

        private void AutoOutlineStep(int pi, int total, int gen)
        {
            // Re-entry guard #1 — a stale dispatcher item from a cancelled / replaced
            // run finds its generation gone and silently dies.
            if (gen != _autoOutlineGen) return;
            // Guard #2 — the document vanished or was swapped under us. Seal the
            // run with the status line rather than throwing inside a dispatcher
            // item: an unhandled exception there would strand _autoOutlineRunning.
            if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded)
            {
                EndAutoOutline(gen, Localizer.T("文档已关闭，目录提取已中止。"));
                return;
            }
            if (!object.ReferenceEquals(_pdfManager, _autoOutlineMgr) ||
                _pdfManager.DocumentEpoch != _autoOutlineEpoch)
            {
                EndAutoOutline(gen, Localizer.T("文档已变化，目录提取已中止。"));
                return;
            }
            if (pi >= total)
            {
                FinishAutoOutline(gen);
                return;
            }
            try
            {
                bool oversize;
                List<OutlineTextLine> lines = ReadPageLines(pi, out oversize);
                // A null result means the page could not be loaded. An exception is handled the
                // same way. Either one records the page as failed and the run continues.
                if (lines == null) { _autoOutlineFailed.Add(pi); } else
                {
                    if (oversize) _autoOutlineOversize.Add(pi);
                    if (lines.Count > 0) _autoOutlineLines.AddRange(lines);
                }
            }
            catch { _autoOutlineFailed.Add(pi); }
            LblStatusSel.Text = Localizer.Tf("正在提取目录…（{0}/{1} 页，按 Esc 取消）", pi + 1, total);
            // Background priority keeps the viewer responsive while a long document
            // is processed; a cancelled run bounces at its generation check above.
            Dispatcher.BeginInvoke(new Action(delegate { AutoOutlineStep(pi + 1, total, gen); }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        // Quick probe: the number of non-whitespace native chars on the page
        // (capped). An unreadable page counts as 0; the caller treats the document
        // as text-less only when every probed page reads below the gate.
        private int OutlinePreflightChars(int pi)
        {
            // The text page is closed before its page by the nested finally blocks, and each
            // handle is closed only once it was opened.
            IntPtr ph = PdfNativeApi.FPDF_LoadPage(_pdfManager.DocHandle, pi);
            if (ph == IntPtr.Zero) return 0;
            try
            {
                IntPtr text = PdfNativeApi.FPDFText_LoadPage(ph);
                if (text == IntPtr.Zero) return 0;
                try
                {
                    int n = PdfNativeApi.FPDFText_CountChars(text);
                    if (n <= 0) return 0;
                    // Only the first 100000 chars are read, so very dense pages still give a
                    // bounded count.
                    if (n > 100000) n = 100000;
                    char[] arr = PdfTextPage.ReadChars(text, n);
                    if (arr == null) return 0;
                    int nws = 0;
                    foreach (char ch in arr) if (!char.IsWhiteSpace(ch)) nws++;
                    return nws;
                }
                finally { PdfNativeApi.FPDFText_ClosePage(text); }
            }
            finally { PdfNativeApi.FPDF_ClosePage(ph); }
        }

        private List<OutlineTextLine> ReadPageLines(int pi, out bool oversize)
        {
            oversize = false;
            List<OutlineTextLine> res = new List<OutlineTextLine>();
            IntPtr ph = PdfNativeApi.FPDF_LoadPage(_pdfManager.DocHandle, pi);
            if (ph == IntPtr.Zero) return null;
            try
            {
                int rot = PdfNativeApi.FPDFPage_GetRotation(ph);
                double vw = PdfNativeApi.FPDF_GetPageWidth(ph);
                double vh = PdfNativeApi.FPDF_GetPageHeight(ph);
                // A non-positive or NaN page size falls back to 595 × 842 so the coordinate
                // mapping still has a usable size.
                if (!(vw > 0) || double.IsNaN(vw)) vw = 595;
                if (!(vh > 0) || double.IsNaN(vh)) vh = 842;
                List<TextExporter.Glyph> glyphs = new List<TextExporter.Glyph>();
                int droppedChars = 0;
                if (!ReadPageGlyphs(ph, pi, rot, vw, vh, glyphs, ref droppedChars))
                    return null;   // text load failed — broken page: record, continue
                oversize = droppedChars > 0;
                // Running quality probe for the whole document: unmapped glyphs.
                long garbled = 0;
                // U+FFFD marks a char with no text mapping. The totals add up across all pages for
                // the 5% check in FinishAutoOutline.
                foreach (TextExporter.Glyph g in glyphs) if (g.Ch == '\uFFFD') garbled++;
                _autoOutlineGarbled += garbled;
                _autoOutlineChars += glyphs.Count;
                double originX, originY;
                PdfElementManager.ComputeVisibleBoxOrigin(ph, out originX, out originY);
                List<TextExporter.TextLine> vLines = TextExporter.ExtractLines(glyphs, out int splitLines);
                foreach (TextExporter.TextLine vl in vLines)
                {
                    string txt = TextExporter.LineToText(vl).Replace('\t', ' ').Trim();
                    if (txt.Length == 0) continue;
                    // An empty Cells list throws here. The caller catches the exception and
                    // records the page as failed.
                    double right = vl.Cells[0].X0;
                    for (int ci = 0; ci < vl.Cells.Count; ci++)
                        if (vl.Cells[ci].X1 > right) right = vl.Cells[ci].X1;
                    // Jump target in PDF user space.
                    double tux, tuy;
                    PdfElementManager.MapCanvasPointToPdfPoint(rot, vl.Cells[0].X0, vl.Top, vw, vh, 1.0, 1.0, originX, originY, out tux, out tuy);
                    // The box is at least 1 wide and 0.5 high. LeftUser is kept only when rotation
                    // is 1 or 3. Otherwise it is NaN, which becomes a null Left on the bookmark.
                    res.Add(new OutlineTextLine
                    {
                        Page = pi,
                        Text = txt,
                        Box = new Rect(vl.Cells[0].X0, vl.Top, Math.Max(1, right - vl.Cells[0].X0), Math.Max(0.5, vl.Bottom - vl.Top)),
                        PageW = vw,
                        PageH = vh,
                        Size = vl.LooseHeight > 0.5 ? vl.LooseHeight : vl.Height,
                        TopUser = tuy,
                        LeftUser = (rot % 2) == 1 ? tux : double.NaN
                    });
                }
                return res;
            }
            finally { PdfNativeApi.FPDF_ClosePage(ph); }
        }

        private void FinishAutoOutline(int gen)
        {
            if (gen != _autoOutlineGen) return;   // cancelled / superseded since
            List<OutlineTextLine> lines = _autoOutlineLines ?? new List<OutlineTextLine>();
            // The buffer is released here. A later EndAutoOutline also clears it, so it is not
            // kept after the run.
            _autoOutlineLines = null;
            int removed;
            int dropped;
            List<OutlineHeading> candidates = PdfOutlineExtract.ExtractWithReport(
                PdfOutlineExtract.FilterRunningHeaders(lines, out removed), 3, out dropped);
            // Map-quality note: a document-wide share of unmapped characters becomes
            // one sentence in the finish message.
            string mapNote;
            // The check is integer-only: unmapped × 20 ≥ total means at least 5%. Example: 50
            // unmapped out of 1000 gives 1000 ≥ 1000, so the note shows 5%.
            if (_autoOutlineChars > 0 && _autoOutlineGarbled * 20 >= _autoOutlineChars)
                mapNote = " " + Localizer.Tf("全文档 {0}% 的字符映射异常（取不出对应文字），生成的标题可能有乱码，请抽查。", (int)Math.Round(100.0 * _autoOutlineGarbled / _autoOutlineChars));
            else mapNote = string.Empty;
            // With no candidates, the outline is not touched and no undo step is recorded.
            if (candidates.Count == 0)
            {
                string msg = Localizer.T("没有找到像标题的文字行（这一份可能是扫描件，或者正文与标题同字号）。");
                if (_autoOutlineFailed.Count > 0) msg += " " + Localizer.Tf("另有 {0} 页取字失败（{1}），这些页的标题没参与判断。", _autoOutlineFailed.Count, PageRanges.FormatPages(_autoOutlineFailed));
                if (_autoOutlineOversize.Count > 0) msg += " " + Localizer.Tf("另有 {0} 页的文字量超出单页上限，只取了前面部分，这些页后段的标题没参与判断。", _autoOutlineOversize.Count);
                msg += mapNote;
                EndAutoOutline(gen, msg);
                return;
            }
            // When an outline already exists, ask whether to replace it or append.
            bool replace = true;
            if (_outlineNodes.Count > 0)
            {
                MessageBoxResult ask = UiMessageBox.Show(this, Localizer.Tf("已经提取到 {0} 条标题。要替换现有目录吗？选「否」= 追加在末尾，选「取消」= 放弃这次提取。", candidates.Count), Localizer.T("按文字样式提取目录"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (ask == MessageBoxResult.Cancel) { EndAutoOutline(gen, Localizer.T("已放弃这次提取，目录未改动。")); return; }
                replace = ask == MessageBoxResult.Yes;
            }
            // The snapshot is taken before the Clear, so undo brings back the replaced outline.
            List<OutlineNode> before = OutlineHelper.CloneOutlines(_outlineNodes);
            if (replace) _outlineNodes.Clear();
            List<OutlineLevelEntry> stack = new List<OutlineLevelEntry>();
            int added = 0;
            // Room is 5000 minus the existing entries. After a replace the list is empty, so room
            // is the full 5000. Appending to 4900 entries leaves room for 100.
            int room = Math.Max(0, 5000 - OutlineHelper.CountOutlines(_outlineNodes));
            foreach (OutlineHeading h in candidates)
            {
                if (added >= room) break;
                OutlineNode node = new OutlineNode(h.Title, h.Page)
                {
                    Opened = true,
                    DestType = PdfPageDestinationType.Xyz,
                    Left = double.IsNaN(h.LeftUser) ? (double?)null : h.LeftUser,
                    Top = h.Top,
                    Zoom = null
                };
                while (stack.Count > 0 && stack[stack.Count - 1].Level >= h.Level) stack.RemoveAt(stack.Count - 1);
                // After the pop, the nearest shallower heading is on top, and the new node becomes
                // its child. Levels 1, 2, 2, 1 give one root with two children, then a second
                // root.
                if (stack.Count == 0) _outlineNodes.Add(node);
                else stack[stack.Count - 1].Node.Children.Add(node);
                stack.Add(new OutlineLevelEntry { Node = node, Level = h.Level });
                added++;
            }
            MarkOutlineDirty();
            RecordOutlineSnapshot(before);
            RefreshOutlineTree();
            // Headings past the room limit are counted here, never added.
            int overflow = Math.Max(0, candidates.Count - added);
            string done = Localizer.Tf("已从 {0} 页的文字层提取 {1} 条目录（可逐条改名 / 删除）。", _pdfManager.GetPageCount(), added);
            if (overflow > 0) done += " " + Localizer.Tf("另有 {0} 条超出 {1} 条的上限，未加入。", overflow, 5000);
            if (dropped > 0) done += " " + Localizer.Tf("另有 {0} 条超出 {1} 条的候选上限，未参与分级。", dropped, 2000);
            if (removed > 0) done += " " + Localizer.Tf("另有 {0} 条同名行在多个页面的同一位置重复出现，已按页眉剔除。", removed);
            if (_autoOutlineOversize.Count > 0) done += " " + Localizer.Tf("另有 {0} 页的文字量超出单页上限，只取了前面部分，这些页后段的标题没参与判断。", _autoOutlineOversize.Count);
            if (_autoOutlineFailed.Count > 0) done += " " + Localizer.Tf("另有 {0} 页取字失败（{1}），这些页的标题没参与判断。", _autoOutlineFailed.Count, PageRanges.FormatPages(_autoOutlineFailed));
            done += mapNote;
            EndAutoOutline(gen, done);
        }

        internal void CancelAutoOutline()
        {
            // With no run in progress there is nothing to cancel, so the status line is left as it
            // is.
            if (!_autoOutlineRunning) return;
            EndAutoOutline(_autoOutlineGen, Localizer.T("已取消目录提取，没有改动目录。"));
        }

        private void EndAutoOutline(int gen, string status)
        {
            // Only the run that owns the current generation clears the running flag. Ending a
            // stale generation does not release a newer run.
            if (gen == _autoOutlineGen) _autoOutlineRunning = false;
            _autoOutlineGen++;   // kills any stale dispatcher item / outstanding step
            _autoOutlineLines = null;
            _autoOutlineMgr = null;
            _autoOutlineEpoch = -1;
            _autoOutlineFailed.Clear();
            _autoOutlineOversize.Clear();
            _autoOutlineGarbled = 0L;
            _autoOutlineChars = 0L;
            try { Mouse.OverrideCursor = null; } catch { }
            if (LblStatusSel != null) LblStatusSel.Text = status ?? string.Empty;
            UpdateButtonStates();
        }

        // ---------- Organizer entry ---------------------------------------------------
        // Opens the page organizer over the already-open document and applies
        // whatever it hands back: a new page order, pages to extract, or page
        // ranges to split into separate files.
        private void BtnPageOrganizer_Click(object sender, RoutedEventArgs e)
        {
            // The organizer also requires the opened file's bytes, not just a loaded native
            // document.
            if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded || _openedPdfBytes == null) return;
            int total;
            try { total = _pdfManager.GetPageCount(); } catch { return; }
            if (total <= 0) return;

            // Thumbnails come off the current document's own native handle — the
            // organizer window never opens a second one.
            Func<int, System.Windows.Media.ImageSource> render = p =>
            {
                try
                {
                    if (_pdfManager == null || !_pdfManager.IsLoaded) return null;
                    // The manager is read when each thumbnail is drawn. A closed or failed
                    // document yields a null image and does not throw.
                    return PdfNativeApi.RenderPageToBitmap(_pdfManager.DocHandle, p, 96f, false, 0);
                }
                catch { return null; }
            };

            var win = new PageOrganizerWindow(this, total, render, FeatureGate.B(4));
            bool? ok = win.ShowDialog();
            if (!ok.GetValueOrDefault()) return;

            // Only one result is applied: a new order wins, then extraction, then split ranges.
            if (win.ResultOrder != null)
            {
                ApplyPageOrder(win.ResultOrder);
            }
            else if (win.ResultExtract != null && win.ResultExtract.Count > 0)
            {
                ExtractSelectedPages(win.ResultExtract);
            }
            else if (!string.IsNullOrEmpty(win.ResultSplitRanges))
            {
                if (!FeatureGate.B(4))
                {
                    UiMessageBox.Show(this, Localizer.T("按范围批量拆分是 Pro 功能（批处理），当前授权不含这一位；单份抽页仍然免费。"), Localizer.T("页面组织"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                BatchSplitByRanges(win.ResultSplitRanges);
            }
        }
    }
}
