/*
 * Removes standalone watermark objects from the open PDF through a scan, choose, clean and save
 * flow. It snapshots the current bytes and the document manager, runs the scan and the clean on
 * background tasks, and shows a selection dialog between them. After each await or dialog it
 * checks that the same document is still open before going on. When the output overwrites the open
 * file, it backs up the original first and then reloads the view from the cleaned bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Untouched is 0, so a default-initialised value of this enum reads as Untouched.
        /// </summary>
        private enum PropertyOverride
        {
            Untouched = 0,
            ExplicitOn = 1,
            ExplicitOff = 2
        }

        /// <summary>
        /// Field order and types follow the Win32 SYSTEM_INFO layout, so sequential marshalling
        /// lines up only while this order is kept.
        /// </summary>
        private struct SystemInfo
        {
            public uint dwOemId;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        private struct MemoryPhase
        {
            public string Label;
            public long PrivCommit;
            public string Location;
        }

        private struct DragRegion
        {
            public Int32Rect Region;
            public double OriginX;
            public double OriginY;
            public int GridW;
            public int GridH;
            public bool Reduced;
        }

        /// <summary>
        /// NoOp is 0, so default(RefreshResult) is NoOp.
        /// </summary>
        private enum RefreshResult
        {
            NoOp = 0,
            Success = 1,
            FailedBeforeSwap = 2,
            FailedAfterSwap = 3
        }

        private struct SearchHit
        {
            public int Page;
            public int Start;
            public int Len;
        }

        private struct CursorPosition
        {
            public int X;
            public int Y;
        }

        private struct AddressSpaceScan
        {
            public long PrivCommit;
            public long MapCommit;
            public long ImgCommit;
            public long PrivReserve;
            public long BigBytes;
            public int Regions;
            public int Truncated;
            public List<long> BigAllocations;
            public int Count32;
            public int Count8To32;
            public int Count2To8;
            public long Bytes32;
            public long Bytes8To32;
            public long Bytes2To8;
        }

        private enum ElementKind
        {
            Text = 0,
            Image = 1,
            Path = 2,
            Shape = 3
        }

        private enum ScaleField
        {
            Factor = 0,
            Prefix = 1,
            Unit = 2
        }

        private async void CleanWatermarksMenu_Click(object sender, RoutedEventArgs e)
        {
            void ShowMessage(string text, MessageBoxImage icon) =>
                UiMessageBox.Show(this, text, Localizer.T("清理独立水印对象"), MessageBoxButton.OK, icon, null, null, null, null, null);

            // The busy flag stops a second click from starting a parallel run while the awaits
            // below are pending; the finally block clears it.
            if (_wmCleanBusy) return;
            // A false result here shows the Pro notice, while a false from the next check returns
            // without any message.
            if (!Licensing.FeatureGate.B(MbiOffState))
            {
                ShowMessage(Localizer.T("清理独立水印对象是 Pro 功能（需要含该功能的激活码）"), MessageBoxImage.Information);
                return;
            }
            if (!Licensing.FeatureGate.a(MbiOffState)) return;
            if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded || _openedPdfBytes == null || _openedPdfBytes.Length == 0)
            {
                ShowMessage(Localizer.T("请先打开一份 PDF。"), MessageBoxImage.Information);
                return;
            }
            // The call is made only for its side effects; if it throws, the cleanup stops before
            // any scan.
            try { GetPdfBaseBytes(); }
            catch (Exception ex) { ShowMessage(Localizer.Tf("挂起的 PDF 元素编辑应用失败，本次清理没有执行：{0}", ex.Message), MessageBoxImage.Error); return; }
            // The same checks run again after GetPdfBaseBytes, before the fields are captured
            // below.
            if (_pdfManager == null || !_pdfManager.IsLoaded || _openedPdfBytes == null || _openedPdfBytes.Length == 0)
            {
                ShowMessage(Localizer.T("文档已切换或关闭，本次清理没有落盘。"), MessageBoxImage.Information);
                return;
            }
            // Both background tasks use this local snapshot, so the scan and the clean see the
            // same bytes even if the fields change during an await.
            byte[] src = _openedPdfBytes;
            PdfElementManager mgr = _pdfManager;
            int epoch = mgr.DocumentEpoch;
            string srcPath = _openedFilePath ?? "";

            // True only when the captured manager is still current, still loaded and has the same
            // epoch. It is rechecked after each await and after the dialog, because the user can
            // switch or close the document in the meantime.
            bool IsCleanupStillValid() => _pdfManager == mgr && mgr.IsLoaded && mgr.DocumentEpoch == epoch;
            void ShowCleanupAborted() => ShowMessage(Localizer.T("文档已切换或关闭，本次清理没有落盘。"), MessageBoxImage.Information);
            // Previews render through the captured manager, not through whatever _pdfManager holds
            // later.
            BitmapSource RenderPreviewBitmap(int pageIndex) => new PageBitmapRenderer { pdfManager = mgr }.RenderPageBitmap(pageIndex)?.Bitmap;

            _wmCleanBusy = true;
            Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                PdfTools.AuditReport scan = null;
                try { scan = await Task.Run(() => PdfTools.WatermarkCleaner.ScanWatermarks(src)); }
                catch (Exception ex) { ShowMessage(Localizer.Tf("扫描失败：{0}", ex.Message), MessageBoxImage.Error); return; }
                if (scan == null) { ShowMessage(Localizer.Tf("扫描失败：{0}", "null"), MessageBoxImage.Error); return; }
                // Any non-empty Error counts as a failed scan, even when other report data is
                // present.
                if (scan.Error != null && scan.Error.Length > 0)
                {
                    ShowMessage(LocalizeScanError(scan.Error), MessageBoxImage.Error);
                    return;
                }
                if (!IsCleanupStillValid()) { ShowCleanupAborted(); return; }
                var win = new global::App.Redaction.CleanupDialog(scan, RenderPreviewBitmap) { Owner = this };
                // ShowDialog returns bool?, so only an explicit true goes on; cancel and close
                // both end here.
                if (win.ShowDialog() != true) return;
                if (!IsCleanupStillValid()) { ShowCleanupAborted(); return; }
                string[] keys = win.SelectedKeys;
                // An empty selection ends the run without a message.
                if (keys == null || keys.Length == 0) return;
                PdfTools.SanitizeResult clean = null;
                try { clean = await Task.Run(() => PdfTools.WatermarkCleaner.CleanWatermarks(src, scan, keys)); }
                catch (Exception ex) { ShowMessage(Localizer.Tf("清理失败：{0}", ex.Message), MessageBoxImage.Error); return; }
                // Success needs a non-null result, a null Error and non-null Bytes; any other
                // combination is reported as a failure.
                if (clean == null || clean.Error != null || clean.Bytes == null)
                {
                    ShowMessage(Localizer.Tf("清理失败：{0}", clean != null ? (clean.Error ?? "无输出") : "null"), MessageBoxImage.Error);
                    return;
                }
                if (!IsCleanupStillValid()) { ShowCleanupAborted(); return; }
                string target = AskWatermarkCleanTarget();
                if (target == null) return;
                bool sameFile = SamePath(target, _openedFilePath);
                if (sameFile)
                {
                    // The backup copies the file on disk at srcPath, not the in-memory bytes. A
                    // backup failure returns before the target is touched, so the original is left
                    // unchanged.
                    string backup = DxfBackupPath(target);
                    try
                    {
                        Rendering.AtomicFile.WriteAtomic(backup, dst => File.Copy(srcPath, dst, true));
                        TrimDxfBackups(target, 3);
                    }
                    catch (Exception ex) { ShowMessage(Localizer.Tf("原文件备份失败，这次没有写出（原文件未改动）：{0}", ex.Message), MessageBoxImage.Error); return; }
                }
                // The cleaned bytes go through WriteAtomic's callback into its dst path, not
                // directly into target.
                try { Rendering.AtomicFile.WriteAtomic(target, dst => File.WriteAllBytes(dst, clean.Bytes)); }
                catch (Exception ex) { ShowMessage(Localizer.Tf("写入失败：{0}", ex.Message), MessageBoxImage.Error); return; }
                if (sameFile)
                {
                    // The view reloads only when the original was overwritten; saving to another
                    // path leaves the open document and its dirty state as they were.
                    ReinitFromBytes(clean.Bytes, _currentPage, false);
                    _openedFilePath = target;
                    Dirty = false;
                    RememberOpenStamp(target);
                    UpdateWindowTitle();
                }
                // The reported count adds image operations and annotations, so 2 image ops and 1
                // annotation show as 3.
                int removed = clean.RemovedImageOps + clean.RemovedAnnots;
                string done = Localizer.Tf("已移除水印对象 {0} 处", removed);
                ShowMessage(sameFile ? Localizer.Tf("清理完成：{0}，已覆盖原文件：{1}", done, target) : Localizer.Tf("清理完成：{0}，已另存为：{1}", done, target), MessageBoxImage.Information);
            }
            catch (Exception ex) { if (IsLoaded) ShowMessage(Localizer.Tf("清理失败：{0}", ex.Message), MessageBoxImage.Error); }
            finally
            {
                // Setting Cursor to null clears the wait cursor on every exit path, including the
                // early returns above.
                Cursor = null;
                _wmCleanBusy = false;
            }
        }
    }
}
