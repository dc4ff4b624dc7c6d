/*
 * Converts the external PDF annotations on a page into editable page content, and tracks which
 * ones were converted so the originals can be hidden. Stamp annotations whose appearance holds
 * only path objects are copied into page path objects with the stamp's transform applied; if any
 * step fails, the copies already inserted are removed again. The per-page lists of converted
 * entries feed SuppressOnLivePage, which removes a live annotation only while its geometry and
 * subtype still match. FlushAnnotationSuppressionIntoBaseBytes then saves the document to bytes so
 * a later reload starts without those annotations. The per-document state is cleared by
 * ResetAnnotationImportState, remapped when pages are renumbered, and used to refresh the
 * annotation toolbar buttons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Globalization;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These values match PDFium's constants: annotation subtype 0 is unknown and 13 is stamp,
        /// and page object type 2 is a path. In the subtype checks below, 0 is also accepted as a
        /// match.
        /// </summary>
        private const int AnnotSubtypeUnknown = 0;
        private const int AnnotSubtypeStamp = 13;
        private const int PageObjTypePath = 2;

        // 把印章批注外观里的路径对象复制成页面上的矢量路径对象。
        private bool TryConvertStampAppearanceToPagePaths(int pageIndex, PdfAnnotEntry e)
        {
            if (_pdfManager == null || !_pdfManager.IsLoaded || e == null)
                return false;
            if (e.Subtype != AnnotSubtypeStamp)
                return false;

            PdfNativeApi.PdfMatrix sourcePageMatrix;
            double sourcePageHeight, currentPageHeight;
            // Gets the matrix that maps the stamp appearance onto the page. If no transform can be
            // derived, the conversion is refused before any native handle is opened.
            if (!PdfAnnotationImport.TryGetStampTransform(e, out sourcePageMatrix,
                    out sourcePageHeight, out currentPageHeight))
                return false;
            var mgr = _pdfManager.GetPageElements(pageIndex);
            if (mgr == null) return false;
            var page = _pdfManager.GetPageHandle(pageIndex);
            if (page == IntPtr.Zero)
                return false;

            var insertedObjects = new List<IntPtr>();
            bool mutationSucceeded = false;
            IntPtr annot = IntPtr.Zero;
            try
            {
                // e.Index comes from an earlier scan, so the live annotation at that index is
                // checked again before anything is copied.
                annot = PdfNativeApi.FPDFPage_GetAnnot(page, e.Index);
                if (annot == IntPtr.Zero)
                    return false;

                PdfNativeApi.PdfCharBox currentRect;
                if (!PdfNativeApi.FPDFAnnot_GetRect(annot, out currentRect))
                    return false;
                // A rectangle check with a tolerance of 0.7 confirms the index still points at the
                // same annotation. A stale entry aborts the conversion instead of copying some
                // other annotation's appearance.
                if (!PdfAnnotationImport.SameRectSignature(
                        e.Left, e.Bottom, e.Right, e.Top,
                        currentRect.Left, currentRect.Bottom, currentRect.Right, currentRect.Top, 0.7))
                    return false;

                int currentSubtype = PdfNativeApi.FPDFAnnot_GetSubtype(annot, IntPtr.Zero, 0);
                if (currentSubtype != AnnotSubtypeUnknown &&
                    currentSubtype != AnnotSubtypeStamp)
                    return false;

                // A count of zero or below, including a failed read, aborts the conversion with
                // the page unchanged.
                int sourceCount = PdfNativeApi.TryGetAnnotObjectCount(annot);
                if (sourceCount <= 0)
                    return false;

                // 印章外观只接受路径对象。文本/图片/form 子对象如果混进来，
                // 这一步不能把它们悄悄降成沉没的矢量路径。
                var sources = new List<IntPtr>(sourceCount);
                // Every source object is checked first, before any mutation. An appearance that
                // mixes in a non-path object is therefore rejected with the page untouched.
                for (int sourceIndex = 0; sourceIndex < sourceCount; sourceIndex++)
                {
                    IntPtr source = PdfNativeApi.FPDFAnnot_GetObject(annot, sourceIndex);
                    if (source == IntPtr.Zero)
                        return false;
                    if (PdfNativeApi.FPDFPageObj_GetType(source) != PageObjTypePath)
                        return false;
                    sources.Add(source);
                }

                // The object count before insertion lets AppendInsertedPathObjects pick out
                // exactly the objects appended after this point.
                int beforeCount = PdfNativeApi.FPDFPage_CountObjects(page);
                foreach (var source in sources)
                {
                    IntPtr clone = PdfNativeApi.ClonePathObject(source);
                    if (clone == IntPtr.Zero)
                    {
                        RollbackInsertedPathObjects(page, insertedObjects);
                        return false;
                    }

                    PdfNativeApi.PdfMatrix sourceLocalMatrix;
                    PdfNativeApi.FPDFPageObj_GetMatrix(source, out sourceLocalMatrix);
                    // The object's own matrix is combined with the stamp-to-page transform so the
                    // clone lands where the stamp was drawn.
                    var adjusted = PdfAnnotationImport.MultiplyMatrix(sourceLocalMatrix, sourcePageMatrix);
                    PdfNativeApi.FPDFPageObj_SetMatrix(clone, ref adjusted);

                    float left, bottom, right, top;
                    // A clone is rejected only when both its width and its height are under 0.5. A
                    // 0.3 × 40 hairline passes, while a 0.3 × 0.2 speck fails and undoes the whole
                    // conversion.
                    if (!PdfNativeApi.FPDFPageObj_GetBounds(clone, out left, out bottom, out right, out top) ||
                        ((right - left) < 0.5f && (top - bottom) < 0.5f))
                    {
                        // This clone was never inserted, so it is destroyed here directly; the
                        // rollback only handles clones already on the page.
                        PdfNativeApi.FPDFPageObj_Destroy(clone);
                        RollbackInsertedPathObjects(page, insertedObjects);
                        return false;
                    }

                    if (!PdfNativeApi.FPDFPage_InsertObject(page, clone))
                    {
                        RollbackInsertedPathObjects(page, insertedObjects);
                        return false;
                    }
                    insertedObjects.Add(clone);
                }

                // Regenerates the page content stream from its objects. If that fails, the
                // inserted clones are removed so the page matches its previous content.
                if (!PdfNativeApi.FPDFPage_GenerateContent(page))
                {
                    RollbackInsertedPathObjects(page, insertedObjects);
                    return false;
                }

                // “印章”语义只剩矢量轮廓。
                mutationSucceeded = true;
                // From here on the page is already changed, so mutationSucceeded makes the outer
                // catch report success instead of rolling back.
                e.Target = "矢量印章";
                e.Note = "印章外观按矢量路径还原（字形是轮廓路径，不是可编辑文字）";
                List<PdfElementVisual> newElements = null;
                try
                {
                    // A failure while building the visuals is swallowed. The content change stays,
                    // and only the element panel misses the new objects.
                    newElements = _pdfManager.AppendInsertedPathObjects(pageIndex, beforeCount);
                }
                catch (Exception)
                {
                }
                if (newElements != null)
                {
                    foreach (var visual in newElements)
                    {
                        // The Contains check keeps a repeated append from listing the same visual
                        // twice.
                        if (!_pdfElems.Contains(visual))
                            _pdfElems.Add(visual);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                if (mutationSucceeded)
                    return true;
                RollbackInsertedPathObjects(page, insertedObjects);
                return false;
            }
            finally
            {
                // The annotation handle is closed on every exit, including the early returns
                // inside the try.
                if (annot != IntPtr.Zero)
                    PdfNativeApi.CloseAnnot(annot);
            }
        }

        /// <summary>
        /// Objects are removed newest first. Each one is destroyed only after the page has released
        /// it, so an object that could not be removed is left in place. The list is then cleared,
        /// so calling this a second time does nothing.
        /// </summary>
        private static void RollbackInsertedPathObjects(IntPtr page, List<IntPtr> inserted)
        {
            if (page == IntPtr.Zero || inserted == null)
                return;
            for (int i = inserted.Count - 1; i >= 0; i--)
            {
                var obj = inserted[i];
                if (obj == IntPtr.Zero)
                    continue;
                try
                {
                    if (PdfNativeApi.FPDFPage_RemoveObject(page, obj))
                        PdfNativeApi.FPDFPageObj_Destroy(obj);
                }
                catch (Exception)
                {
                }
            }
            inserted.Clear();
        }

        /// <summary>
        /// Removes again the live annotations of entries already converted on this page. The page
        /// is recorded for the next flush only when something was actually removed, while the
        /// last-removed count is stored even when it is zero.
        /// </summary>
        private int ReSuppressAlreadyConvertedOnLivePage(int pageIndex)
        {
            List<PdfAnnotEntry> prior;
            if (!_annotConvertedByPage.TryGetValue(pageIndex, out prior) || prior.Count == 0)
                return 0;
            int removed = SuppressOnLivePage(pageIndex, prior);
            if (removed > 0) _annotSuppressedPages.Add(pageIndex);
            _annotLastRemovedCount = removed;
            return removed;
        }

        // 原对象几何 + 子类型 都要能在当前活页面里对上；对不上就确保不删了。
        private int SuppressOnLivePage(int pageIndex, System.Collections.Generic.IEnumerable<PdfAnnotEntry> converted)
        {
            // Builds a key from the rectangle rounded to one decimal in invariant culture, plus
            // the subtype. For example, (10.04, 20.06, 100.0, 50.56, 13) becomes
            // "10|20.1|100|50.6|13".
            string sigKey(double l, double b, double r, double t, int sub)
            {
                var cul = System.Globalization.CultureInfo.InvariantCulture;
                return Math.Round(l, 1).ToString(cul) + "|" + Math.Round(b, 1).ToString(cul)
                     + "|" + Math.Round(r, 1).ToString(cul) + "|" + Math.Round(t, 1).ToString(cul)
                     + "|" + sub.ToString(cul);
            }
            if (_pdfManager == null) return 0;
            IntPtr page;
            try { page = _pdfManager.GetPageHandle(pageIndex); }
            catch { return 0; }
            if (page == IntPtr.Zero) return 0;
            int count;
            // Any failure to reach the page or read its annotations means nothing is removed.
            try { count = PdfNativeApi.TryGetAnnotCount(page); }
            catch { return 0; }
            if (count <= 0) return 0;

            var removable = new List<int>();

            // 先数当前页上每个签名出现几次，再数转换清单里每个签名各几条。
            // 只有当前页上该签名的批注全都在清单里时才撤。
            var liveCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Live annotations whose rectangle cannot be read are not counted.
            for (int i = 0; i < count; i++)
            {
                float l, b, r, t;
                if (!PdfNativeApi.TryGetAnnotRect(page, i, out l, out b, out r, out t))
                    continue;
                int sub = PdfNativeApi.TryGetAnnotSubtype(page, i);
                string key = sigKey(l, b, r, t, sub);
                int cc; liveCounts[key] = (liveCounts.TryGetValue(key, out cc) ? cc : 0) + 1;
            }
            var wantCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var src in converted)
            {
                // The wanted counts use the stored geometry and subtype, while the live counts use
                // what the page reports now. The two keys can therefore differ, for example when
                // the live subtype reads as 0.
                if (src.Index < 0 || src.Index >= count) continue;
                string key = sigKey(src.Left, src.Bottom, src.Right, src.Top, src.Subtype);
                int cc; wantCounts[key] = (wantCounts.TryGetValue(key, out cc) ? cc : 0) + 1;
            }
            foreach (var a in converted)
            {
                if (a.Index < 0 || a.Index >= count)
                    continue;
                float l, b, r, t;
                if (!PdfNativeApi.TryGetAnnotRect(page, a.Index, out l, out b, out r, out t))
                    continue;
                if (!PdfAnnotationImport.SameRectSignature(a.Left, a.Bottom, a.Right, a.Top, l, b, r, t, 0.7))
                    continue;

                int sub = PdfNativeApi.TryGetAnnotSubtype(page, a.Index);
                if (sub != AnnotSubtypeUnknown && sub != a.Subtype)
                    continue;
                string key = sigKey(l, b, r, t, sub);
                int liveC, wantC;
                // An entry is removed when its key is missing from either count or when the live
                // count does not exceed the wanted count. With two identical live stamps and one
                // converted, 2 > 1 keeps both; with both converted, 2 ≤ 2 removes both.
                if (!liveCounts.TryGetValue(key, out liveC) || !wantCounts.TryGetValue(key, out wantC) || liveC <= wantC)
                    removable.Add(a.Index);
            }
            if (removable.Count == 0) return 0;
            try
            {
                // Returns how many annotations the native call reports as removed; an exception
                // counts as none.
                return PdfNativeApi.RemoveAnnots(page, removable);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // 保存会直接落盘的是文档级 mutable 字节；这里把已转换页面的抑制写回文档结构。
        private bool FlushAnnotationSuppressionIntoBaseBytes()
        {
            // With no suppressed pages there is nothing to write, so this reports success without
            // saving.
            if (_annotSuppressedPages.Count == 0) return true;
            if (_pdfManager == null || !_pdfManager.IsLoaded) return false;
            try
            {
                // 得到改完后的完整 PDF；下一次重载会从这份字节开。
                var flushed = PdfNativeApi.SaveToBytes(_pdfManager.DocHandle);
                if (flushed == null || flushed.Length == 0) return false;
                // The bytes are replaced and the suppressed pages cleared only after a non-empty
                // save. After a failure the pages stay recorded and the next flush tries again.
                _openedPdfBytes = flushed;
                _annotSuppressedPages.Clear();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns all annotation-import state to the empty state, including the process-wide
        /// ViewAnnotations flag, which is shared by every document.
        /// </summary>
        private void ResetAnnotationImportState()
        {
            _annotScanByPage.Clear();
            _annotAnyByPage.Clear();
            _annotScanBytes = null;
            _annotScanTried = false;
            _annotScanRetryNotBefore = 0;
            _annotImportAttempted.Clear();
            _annotConvertApprovedPages.Clear();
            _annotConvertedByPage.Clear();
            _annotSrcByVisual.Clear();
            _annotSuppressedPages.Clear();
            _annotPanelDismissedPages.Clear();
            _annotVectorStampConverted = false;
            _annotNeedsSaveAs = false;
            _annotProtectedPath = "";
            _annotLastImportCount = _annotLastRemovedCount = 0;
            _annotSaveAsExplained = false;
            _annotFlushFailExplained = false;
            // 方案三：外部批注隐藏开关恢复到“渲染并可批注”的默认状态，
            // 避免上一份文档隐藏外部批注后，新文档无外部批注时按钮反而不出来。
            PdfNativeApi.ViewAnnotations = true;
        }

        // 文档页码重建后，文档级 provenance / 每页缓存必须跟着同一条映射变化。
        private void RemapAnnotationProvenancePage(Func<int, int?> remap)
        {
            // The remap returns null for a page that no longer exists.
            if (remap == null)
                return;

            // Sources whose page has no mapping keep their old page number, whereas the page sets
            // below simply drop unmapped pages.
            var srcReplacement = new Dictionary<BaseVisual, PdfAnnotSource>();
            foreach (var item in _annotSrcByVisual)
            {
                int? mapped = remap(item.Value.Page);
                if (!mapped.HasValue)
                {
                    srcReplacement[item.Key] = item.Value;
                    continue;
                }

                var src = item.Value;
                src.Page = mapped.Value;
                srcReplacement[item.Key] = src;
            }
            _annotSrcByVisual.Clear();
            foreach (var item in srcReplacement)
                _annotSrcByVisual[item.Key] = item.Value;

            var suppressedReplacement = new HashSet<int>();
            foreach (var oldPage in _annotSuppressedPages)
            {
                int? mapped = remap(oldPage);
                if (mapped.HasValue)
                    suppressedReplacement.Add(mapped.Value);
            }
            _annotSuppressedPages.Clear();
            foreach (var page in suppressedReplacement)
                _annotSuppressedPages.Add(page);

            // The scan caches are cleared instead of remapped, and resetting the tried flag and
            // retry time lets the next EnsureAnnotScan scan again.
            _annotScanByPage.Clear();
            _annotAnyByPage.Clear();
            _annotScanTried = false;
            _annotScanRetryNotBefore = 0;

            var importedReplacement = new HashSet<int>();
            foreach (var oldPage in _annotImportAttempted)
            {
                int? mapped = remap(oldPage);
                if (mapped.HasValue)
                    importedReplacement.Add(mapped.Value);
            }
            _annotImportAttempted.Clear();
            foreach (var page in importedReplacement)
                _annotImportAttempted.Add(page);

            // When two old pages map to the same new page, their converted lists are merged
            // instead of one overwriting the other.
            var convertedReplacement = new Dictionary<int, List<PdfAnnotEntry>>();
            foreach (var item in _annotConvertedByPage)
            {
                int? mapped = remap(item.Key);
                if (!mapped.HasValue)
                    continue;
                List<PdfAnnotEntry> rows;
                if (!convertedReplacement.TryGetValue(mapped.Value, out rows))
                    convertedReplacement[mapped.Value] = rows = new List<PdfAnnotEntry>();
                rows.AddRange(item.Value);
            }
            _annotConvertedByPage.Clear();
            foreach (var item in convertedReplacement)
                _annotConvertedByPage[item.Key] = item.Value;

            var dismissedReplacement = new HashSet<int>();
            foreach (var oldPage in _annotPanelDismissedPages)
            {
                int? mapped = remap(oldPage);
                if (mapped.HasValue)
                    dismissedReplacement.Add(mapped.Value);
            }
            _annotPanelDismissedPages.Clear();
            foreach (var page in dismissedReplacement)
                _annotPanelDismissedPages.Add(page);

            var approvedReplacement = new HashSet<int>();
            foreach (var oldPage in _annotConvertApprovedPages)
            {
                int? mapped = remap(oldPage);
                if (mapped.HasValue)
                    approvedReplacement.Add(mapped.Value);
            }
            _annotConvertApprovedPages.Clear();
            foreach (var page in approvedReplacement)
                _annotConvertApprovedPages.Add(page);
        }

        /// <summary>
        /// Once an import has been attempted on a page, it reports zero pending. Otherwise it
        /// counts the scanned entries whose index is not already in the converted list.
        /// </summary>
        private int CountPendingAnnotations(int pageIndex)
        {
            EnsureAnnotScan();
            List<PdfAnnotEntry> scan;
            if (!_annotScanByPage.TryGetValue(pageIndex, out scan) || scan.Count == 0)
                return 0;
            if (_annotImportAttempted.Contains(pageIndex))
                return 0;

            List<PdfAnnotEntry> converted;
            if (_annotConvertedByPage.TryGetValue(pageIndex, out converted) && converted.Count > 0)
            {
                var convertedIndexes = new HashSet<int>();
                foreach (var e in converted)
                    convertedIndexes.Add(e.Index);

                int pending = 0;
                foreach (var e in scan)
                {
                    if (!convertedIndexes.Contains(e.Index))
                        pending++;
                }
                return pending;
            }

            return scan.Count;
        }

        /// <summary>
        /// Prefers the live annotation count. The fallback takes the scanned total minus converted
        /// entries, floored at zero: 5 total with 2 converted gives 3, and 1 total with 3 converted
        /// gives 0.
        /// </summary>
        private int CountExternalAnnotations(int pageIndex)
        {
            if (_pdfManager != null && _pdfManager.IsLoaded)
            {
                try
                {
                    int? count = _pdfManager.TryGetAnnotCountBorrowed(pageIndex);
                    if (count.HasValue)
                        return count.Value;
                }
                catch
                {
                }
            }

            EnsureAnnotScan();
            int total;
            if (!_annotAnyByPage.TryGetValue(pageIndex, out total) || total <= 0)
                return 0;

            List<PdfAnnotEntry> converted;
            if (_annotConvertedByPage.TryGetValue(pageIndex, out converted) && converted.Count > 0)
                total = Math.Max(0, total - converted.Count);
            return total;
        }

        private void UpdateAnnotToolButtons()
        {
            var convert = FindName("BtnConvertAnnots") as Button;
            var toggle = FindName("BtnToggleAnnots") as Button;
            if (convert == null || toggle == null) return;

            // The buttons only act in the PdfEdit group with a loaded document and its bytes
            // present; otherwise both counts stay zero.
            bool loaded = _editGroup == "PdfEdit" && _openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded;
            int pending = loaded ? CountPendingAnnotations(_currentPage) : 0;
            int external = loaded ? CountExternalAnnotations(_currentPage) : 0;
            bool panelDismissed = _annotPanelDismissedPages.Contains(_currentPage);
            // The empty-page panel and the toggle button appear only when the page has external
            // annotations and the user has not dismissed the panel for that page.
            bool visible = loaded
                        && external > 0
                        && !panelDismissed;

            var emptyPanel = FindName("PdfEditEmptyPanel") as UIElement;
            if (emptyPanel != null)
                emptyPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

            convert.IsEnabled = pending > 0;
            convert.Content = pending > 0
                ? Localizer.Tf("转换外部批注（{0} 条）", new object[] { pending })
                : Localizer.T("转换外部批注（无）");

            toggle.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            toggle.IsEnabled = visible;
            toggle.Content = PdfNativeApi.ViewAnnotations ? Localizer.T("隐藏外部批注") : Localizer.T("显示外部批注");
            // The tooltip is replaced only while it is a string, so tooltip content of any other
            // type is left alone.
            if (toggle.ToolTip is string)
                toggle.ToolTip = external > 0 ? Localizer.T("显示或隐藏文件里原有的外部批注") : Localizer.T("当前页面没有外部批注");
        }

        private void BtnConvertAnnots_Click(object sender, RoutedEventArgs e)
        {
            if (_openedPdfBytes == null || _pdfManager == null || !_pdfManager.IsLoaded) return;
            int page = _currentPage;
            int pending = CountPendingAnnotations(page);
            if (pending <= 0)
            {
                UpdateAnnotToolButtons();
                return;
            }
            // The page is marked dismissed and approved before importing, so the later button
            // refresh already hides the panel for it.
            _annotPanelDismissedPages.Add(page);
            _annotConvertApprovedPages.Add(page);
            // “转换外部批注”本身就是保存路径自主选择转换对象 / 印章降级与另存副本说明，
            // 不再叠一条重复提示。
            _annotSaveAsExplained = true;
            int imported = ImportAnnotationsForPage(page);
            UpdateAnnotToolButtons();
            if (imported > 0)
            {
                UpdatePdfElemPanel(null);
                UpdateButtonStates();
            }
            else if (LblStatusSel != null)
            {
                LblStatusSel.Text = Localizer.T("这一页的外部批注没有转出任何对象（可能是几何读不出或类型不支持）");
            }
        }

        private void BtnToggleAnnots_Click(object sender, RoutedEventArgs e)
        {
            // Flips the process-wide render flag, then re-renders the current page so the change
            // shows immediately.
            PdfNativeApi.ViewAnnotations = !PdfNativeApi.ViewAnnotations;
            if (_pdfManager != null && _pdfManager.IsLoaded && _bgRender != null)
                _bgRender.OnCurrentPageChanged(_currentPage);
            UpdateAnnotToolButtons();
        }

        private void BtnCompare_Click(object sender, RoutedEventArgs e)
        {
            if (_reportBusy) return;
            // Clicks are ignored while a report is busy; otherwise the button toggles compare mode
            // on or off.
            if (_compareMode) ExitCompareMode(); else StartCompare();
        }

        private static Microsoft.Win32.OpenFileDialog PresetCompareDialog(string path)
        {
            // Accepts any file type and preselects the given path as the file name.
            return new Microsoft.Win32.OpenFileDialog { Filter = "All files|*.*", FileName = path };
        }
    }
}
