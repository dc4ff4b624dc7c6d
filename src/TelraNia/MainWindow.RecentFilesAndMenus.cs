/*
 * Handles the main window's file entry points, the recent-files list and the toolbar drop-down
 * menus. Documents arrive from the Open dialog, a recent-file row or a drag-and-drop onto the
 * viewport, and each path ends in OpenFile, usually after PromptSave. The recent list is held in
 * the static _recentCache, filled from recent.txt on first use, and each change rewrites that
 * cache at once and then queues a background disk write. The drop-down buttons place a ContextMenu
 * resource under themselves, and each menu's Opened handler enables items and sets tooltips by
 * their Tag from the current document and feature checks.
 */
using Microsoft.Win32;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using TelraNia.Widgets;
using App.Redaction;
using Licensing;
using PdfTools;
using Rendering;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        // 按当前说明印章选定的符号键
        private string SymbolKeySel
        {
            get
            {
                // Returns the Tag of the first checked radio; with no radios, none checked or a
                // non-string Tag, it falls back to the same default key "对勾".
                var radios = SymbolRadios;
                if (radios != null)
                    foreach (var rb in radios)
                        if (rb != null && rb.IsChecked == true) return rb.Tag as string ?? "对勾";
                return "对勾";
            }
        }
        // 说明印章当前字体（下拉存的是本地化前的原始名）/ 是否加粗
        private string StampFont
        {
            get
            {
                // Any null along the chain (no combo, no selection, no content) leaves raw null,
                // and a null from Localizer.Zh sends the getter to the DefFontOf fallback below.
                string raw = (CmbStampFont?.SelectedItem as ComboBoxItem)?.Content?.ToString();
                string resolved = Localizer.Zh(raw);
                return resolved ?? DefFontOf("def_font_stamp", DefFontHeavy);
            }
        }
        private bool StampBold
        {
            get { return BtnStampBold?.IsChecked == true; }
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            // PromptSave returning false stops the open, so the dialog is never shown.
            if (!PromptSave()) return;
            var dlg = new OpenFileDialog
            {
                Filter = LocFilter("图像 / PDF / 图纸 / Markdown|*.pdf;*.dxf;*.plt;*.hpgl;*.svg;*.md;*.markdown;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff")
            };
            if (dlg.ShowDialog() != true) return;
            OpenFile(dlg.FileName);
        }

        private static bool ShouldReadPdfOffThread(string fileName)
        {
            // Any failure to stat the file, such as a missing file or a bad path, yields false,
            // and the PDF is then read on the calling thread. The size must be strictly greater
            // than PdfReadOffThreadMinBytes.
            try { return new FileInfo(fileName).Length > PdfReadOffThreadMinBytes; }
            catch { return false; }
        }

        // 在后台线程上读文件，并把原始字节与规整后的字节一起返回
        private static (byte[] bytes, byte[] normalized) ReadPdfOpenBytes(string fileName)
        {
            // Static and free of UI access, so it can run on a worker thread; read or normalize
            // exceptions are not caught here and reach the caller.
            byte[] bytes = File.ReadAllBytes(fileName);
            byte[] normalized = PdfProcessor.NormalizeDocument(bytes);
            return (bytes, normalized);
        }

        // 读盘期间锁住视口并显示等待光标
        private void SetOpenBusy(bool busy)
        {
            if (ViewportBorder != null) ViewportBorder.IsEnabled = !busy;
            // Setting OverrideCursor to null restores normal cursor handling, so each
            // SetOpenBusy(true) needs a matching SetOpenBusy(false), or the wait cursor and
            // disabled viewport stay.
            System.Windows.Input.Mouse.OverrideCursor = busy ? System.Windows.Input.Cursors.Wait : null;
        }

        // 近期记录：最多 8 条路径存 recent.txt，打开时登记，删除/清空时移除
        private static string RecentFilePath { get { return Path.Combine(AppSettings.DirectoryPath, "recent.txt"); } }

        /// <summary>
        /// Keeps only paths that still exist, drops case-insensitive duplicates (first wins) and
        /// caps at 8. A missing or unreadable recent.txt gives an empty list rather than an
        /// exception.
        /// </summary>
        private static List<string> ReadRecentFilesFromDisk()
        {
            try
            {
                return File.ReadAllLines(RecentFilePath)
                    .Where(p => File.Exists(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(8)
                    .ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Disk is read only while the cache is null; later calls reuse the cache but filter again
        /// for existence, duplicates and the 8-entry cap, so a file deleted since the last call
        /// disappears from the result without touching recent.txt.
        /// </summary>
        private static List<string> LoadRecentFiles()
        {
            try
            {
                // Because ReadRecentFilesFromDisk swallows its own errors, the cache is set even
                // on failure (to an empty list), so a failed read is not retried.
                if (_recentCache == null) _recentCache = ReadRecentFilesFromDisk();
                return _recentCache
                    .Where(p => File.Exists(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(8)
                    .ToList();
            }
            catch { return new List<string>(); }
        }

        private static void SaveRecentFiles(List<string> list)
        {
            try
            {
                // GetDirectoryName returns null only for a root-like path; "." then makes the
                // directory call a harmless no-op.
                Directory.CreateDirectory(Path.GetDirectoryName(RecentFilePath) ?? ".");
                // The write goes to a temporary file handed in by WriteAtomic, and Take(8) trims
                // the 9-entry list AddRecentFile can produce. Any failure is swallowed, so a lost
                // write only means an older recent list on next start.
                AtomicFile.WriteAtomic(RecentFilePath, tmp => File.WriteAllLines(tmp, list.Take(8)));
            }
            catch { }
        }

        // 缓存即时刷新，磁盘写放到后台；较晚的写入会让较早排队的写入作废
        private static void SaveRecentFilesInBackground(List<string> list)
        {
            // The cache is replaced synchronously so the next LoadRecentFiles and
            // RefreshRecentFilesUI on this thread see the change before any disk write happens.
            _recentCache = new List<string>(list);
            // A separate copy is handed to the task so later edits to the caller's list or the
            // cache cannot change what gets written.
            var snapshot = new List<string>(list);
            // Each call takes a new sequence number. If two saves are queued back to back as 1 and
            // 2, task 1 finds the counter at 2 and skips, so only the newest list is written. A
            // task that has already passed the check still writes its own snapshot.
            var seq = Interlocked.Increment(ref _recentWriteSeq);
            try
            {
                Task.Run(() =>
                {
                    if (seq == Volatile.Read(ref _recentWriteSeq))
                        SaveRecentFiles(snapshot);
                });
            }
            catch { }
        }

        // 打开后登记：同一路径先移除再置顶
        private static void AddRecentFile(string path)
        {
            // Up to 8 existing entries are loaded; removing the path case-insensitively and
            // inserting it at index 0 moves a reopened file to the top instead of duplicating it.
            // With 8 other entries the list briefly holds 9, and the cap is applied again on load
            // and on save.
            var list = LoadRecentFiles();
            list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, path);
            SaveRecentFilesInBackground(list);
        }

        // 移除单条记录（点 ×）
        private void RemoveRecentFile(string path)
        {
            var list = LoadRecentFiles();
            list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            SaveRecentFilesInBackground(list);
            // The row list is rebuilt from the cache, which SaveRecentFilesInBackground has
            // already updated, so the removed row disappears at once.
            RefreshRecentFilesUI();
        }

        private void RefreshRecentFilesUI()
        {
            if (RecentFilesPanel == null) return;
            RecentFilesPanel.Children.Clear();
            // Only the first 4 of up to 8 stored entries are shown; the header hides when none
            // remain.
            var recents = LoadRecentFiles().Take(4).ToList();
            if (PanelRecentHeader != null)
                PanelRecentHeader.Visibility = recents.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (string path in recents)
            {
                var rowBorder = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Background = Brushes.Transparent,
                    Padding = new Thickness(8, 6, 6, 6),
                    Margin = new Thickness(0, 1, 0, 1),
                    Cursor = Cursors.Hand
                };
                rowBorder.SnapsToDevicePixels = true;

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // 扩展名角标：PDF 红色，其余蓝色
                string ext = (Path.GetExtension(path) ?? "").TrimStart('.').ToUpperInvariant();
                // Badge text is at most three letters: "report.tiff" becomes "TIF", and a path
                // with no extension shows "DOC".
                if (ext.Length > 3) ext = ext.Substring(0, 3);
                if (ext.Length == 0) ext = "DOC";
                bool isPdf = ext == "PDF";
                var badge = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(8) };
                badge.Background = new SolidColorBrush(isPdf ? Color.FromRgb(239, 68, 68) : Color.FromRgb(59, 130, 246));
                badge.Child = new TextBlock
                {
                    Text = ext,
                    FontSize = 9,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(badge, 0);
                grid.Children.Add(badge);

                // 副标题：目录 + 大小；文件不在时显示完整路径
                string subtitle = "";
                try
                {
                    var fi = new FileInfo(path);
                    if (fi.Exists)
                    {
                        // Binary units: 1,572,864 bytes is at least 1,048,576 and shows "1.5 MB";
                        // 500 bytes gives 0.49 KB, which Math.Max raises to "1 KB", so a tiny file
                        // never shows 0 KB.
                        string size = fi.Length >= 1073741824L ? string.Format("{0:F1} GB", fi.Length / 1.073741824e+09)
                            : fi.Length >= 1048576L ? string.Format("{0:F1} MB", fi.Length / 1.048576e+06)
                            : string.Format("{0:F0} KB", Math.Max(1d, fi.Length / 1024d));
                        subtitle = Path.GetDirectoryName(path) + "  ·  " + size;
                    }
                    else
                    {
                        // A missing file, or a FileInfo error in the catch below, shows the full
                        // path so the user can see where it was expected.
                        subtitle = path;
                    }
                }
                catch
                {
                    subtitle = path;
                }

                var texts = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 8, 0)
                };
                texts.Children.Add(new TextBlock
                {
                    Text = Path.GetFileName(path),
                    FontSize = 12.5,
                    Foreground = ThemeBrushes.BrushText,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                texts.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 10.5,
                    Foreground = ThemeBrushes.BrushTextFaint,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 1, 0, 0)
                });
                Grid.SetColumn(texts, 1);
                grid.Children.Add(texts);

                // Opacity 0 keeps the button in the layout and clickable while invisible; the row
                // hover handlers below fade it in and out.
                var del = new Button
                {
                    Content = "×",
                    FontSize = 15,
                    Width = MdFlowFontMaxPx,
                    Height = MdFlowFontMaxPx,
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = ThemeBrushes.BrushTextFaint,
                    Cursor = Cursors.Hand,
                    Opacity = 0,
                    VerticalAlignment = VerticalAlignment.Center,
                    Focusable = false,
                    ToolTip = Localizer.T("从记录中移除（不删除文件）")
                };
                Grid.SetColumn(del, 2);
                grid.Children.Add(del);

                // The path is captured in a local for the click handler.
                string delPath = path;
                // Marking the click handled keeps the removal from also acting as a row click.
                del.Click += (s, e) => { e.Handled = true; RemoveRecentFile(delPath); };
                del.MouseEnter += (s, e) => del.Foreground = ThemeBrushes.BrushText;
                del.MouseLeave += (s, e) => del.Foreground = ThemeBrushes.BrushTextFaint;

                var hoverOn = ThemeBrushes.BrushSurfaceAlt;
                rowBorder.MouseEnter += (s, e) => { rowBorder.Background = hoverOn; del.Opacity = 1; };
                rowBorder.MouseLeave += (s, e) => { rowBorder.Background = Brushes.Transparent; del.Opacity = 0; };
                // Clicking the row opens that recent file after the same save prompt the Open
                // button uses.
                rowBorder.MouseLeftButtonDown += (s, e) =>
                {
                    if (!PromptSave()) return;
                    OpenFile(path);
                };
                rowBorder.ToolTip = path;
                rowBorder.Child = grid;
                RecentFilesPanel.Children.Add(rowBorder);
            }
        }

        private static void ClearRecentFiles()
        {
            // Goes through the same background path as other edits, so the cache empties at once
            // and the newest queued write leaves recent.txt empty.
            SaveRecentFilesInBackground(new List<string>());
        }

        // 清空全部记录
        private void BtnClearRecents_Click(object sender, RoutedEventArgs e)
        {
            ClearRecentFiles();
            RefreshRecentFilesUI();
        }

        private void Viewport_DragOver(object s, DragEventArgs e)
        {
            // Only file drops get the Copy effect; any other dragged data shows the no-drop
            // cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        // 支持打开的文件格式
        internal static bool IsSupportedFilePath(string path)
        {
            // The extension keeps its leading dot and is lower-cased, so ".PDF" becomes ".pdf"; a
            // match needs an entry in SupportedExtensions in that same lower-case dotted form,
            // compared ordinally.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            if (ext.Length == 0) return false;
            foreach (var e in SupportedExtensions)
                if (string.Equals(e, ext, StringComparison.Ordinal))
                    return true;
            return false;
        }

        private void EmptyState_DragEnter(object s, DragEventArgs e)
        {
            // The hint overlay appears only for file drags; other data leaves the empty-state text
            // unchanged.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (DropHintOverlay != null) DropHintOverlay.Visibility = Visibility.Visible;
            if (LblEmptyTitle != null) LblEmptyTitle.Text = "松开鼠标即可立即载入图纸";
        }

        private void EmptyState_DragLeave(object s, DragEventArgs e)
        {
            if (DropHintOverlay != null) DropHintOverlay.Visibility = Visibility.Collapsed;
            if (LblEmptyTitle != null) LblEmptyTitle.Text = "把文件拖到这里打开";
        }

        private void Viewport_Drop(object s, DragEventArgs e)
        {
            // The drop resets the same hint overlay and title that DragLeave resets.
            if (DropHintOverlay != null) DropHintOverlay.Visibility = Visibility.Collapsed;
            if (LblEmptyTitle != null) LblEmptyTitle.Text = "把文件拖到这里打开";
            // Only the first dropped path is used; extra files in a multi-file drop are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            {
                if (!IsSupportedFilePath(paths[0]))
                {
                    OpenFile(paths[0]);
                    e.Handled = true;
                    return;
                }
                // If the user cancels the save prompt, the method returns before setting Handled.
                if (!PromptSave()) return;
                OpenFile(paths[0]);
            }
            e.Handled = true;
        }

        private void BtnPageManage_Click(object sender, RoutedEventArgs e)
        {
            // The sender is used as the anchor when it is a UIElement; otherwise the toolbar
            // button field is used. A missing "PageManageMenu" resource does nothing.
            var basis = sender as UIElement ?? BtnPageManage;
            if (base.TryFindResource("PageManageMenu") is ContextMenu cm)
            {
                cm.PlacementTarget = basis;
                cm.Placement = PlacementMode.Bottom;
                // The menu is recorded in _menuOpenedByClick before IsOpen is set, so the field is
                // already assigned when the menu opens.
                _menuOpenedByClick = cm;
                cm.IsOpen = true;
            }
        }

        /// <summary>
        /// 保存按钮旁的下拉菜单。
        /// </summary>
        private void BtnSaveMenu_Click(object sender, RoutedEventArgs e)
        {
            var basis = sender as UIElement ?? BtnSaveMenu;
            if (base.TryFindResource("SaveMenu") is ContextMenu cm)
            {
                cm.PlacementTarget = basis;
                cm.Placement = PlacementMode.Bottom;
                _menuOpenedByClick = cm;
                cm.IsOpen = true;
            }
        }

        /// <summary>
        /// 打开按钮旁的下拉菜单：包括在目录里定位当前文件。
        /// </summary>
        private void BtnOpenMenu_Click(object sender, RoutedEventArgs e)
        {
            var basis = sender as UIElement ?? BtnOpenMenu;
            // Same placement pattern as the other drop-down buttons, using the "OpenMenu"
            // resource.
            if (base.TryFindResource("OpenMenu") is ContextMenu cm)
            {
                cm.PlacementTarget = basis;
                cm.Placement = PlacementMode.Bottom;
                _menuOpenedByClick = cm;
                cm.IsOpen = true;
            }
        }

        private void OpenMenu_Opened(object s, RoutedEventArgs e)
        {
            if (!(s is ContextMenu menu)) return;
            // The shared Tag sync runs first; the "openloc" item is then set from
            // CanRevealOpenDocument.
            SyncMenuItemsState(menu);
            SyncMenuItemsByTag(menu, "openloc", CanRevealOpenDocument);
        }

        /// <summary>
        /// True only with a document open and a non-empty stored path.
        /// </summary>
        private bool CanRevealOpenDocument => HasOpenDocument && !string.IsNullOrEmpty(_openedFilePath);

        // 在文件夹里定位当前文档
        private void BtnOpenReveal_Click(object sender, RoutedEventArgs e)
        {
            string path = _openedFilePath;
            if (string.IsNullOrEmpty(path)) return;

            // A stale path gets an informational message instead of opening Explorer on a missing
            // file.
            if (!File.Exists(path))
            {
                UiMessageBox.Show(this, Localizer.T("文件已不在磁盘上（可能被移动或删除），没法在目录里选中它。"),
                    Localizer.T("打开文档所在目录"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // 先用 Shell 接口打开目录并选中文件，失败时退回 explorer /select
            IntPtr dirPidl = IntPtr.Zero;
            IntPtr pidl = IntPtr.Zero;
            try
            {
                // Both PIDLs are needed: the folder to open and the item to select, counted as 1
                // in the call below. A negative HRESULT, a null PIDL or an exception from these
                // calls falls through to the explorer.exe fallback.
                dirPidl = ILCreateFromPathW(Path.GetDirectoryName(path));
                pidl = ILCreateFromPathW(path);
                if (dirPidl != IntPtr.Zero && pidl != IntPtr.Zero
                    && SHOpenFolderAndSelectItems(dirPidl, 1u, new[] { pidl }, 0u) >= 0)
                    return;
            }
            catch { }
            finally
            {
                // The finally block frees both PIDLs on every path, including the early return
                // after a successful select.
                if (dirPidl != IntPtr.Zero) ILFree(dirPidl);
                if (pidl != IntPtr.Zero) ILFree(pidl);
            }
            // The path is wrapped in quotes so a path containing spaces still reaches Explorer as
            // one argument.
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }

        /// <summary>
        /// 工具按钮的下拉菜单。
        /// </summary>
        private void BtnTools_Click(object sender, RoutedEventArgs e)
        {
            var basis = sender as UIElement ?? BtnTools;
            // Same placement pattern as the other drop-down buttons, using the "ToolsMenu"
            // resource.
            if (base.TryFindResource("ToolsMenu") is ContextMenu cm)
            {
                cm.PlacementTarget = basis;
                cm.Placement = PlacementMode.Bottom;
                _menuOpenedByClick = cm;
                cm.IsOpen = true;
            }
        }

        private void PageManageMenu_Opened(object s, RoutedEventArgs e)
        {
            if (!(s is ContextMenu menu)) return;
            Localizer.ApplyMenu(menu);

            bool pdfLoaded = _pdfManager != null && _pdfManager.IsLoaded;
            // Page operations need a loaded PDF with more than one page, so a single-page PDF
            // leaves "pageop" items disabled.
            bool hasPages = pdfLoaded && _pdfManager.GetPageCount() > 1;

            SyncMenuItemsByTag(menu, "rotate", HasOpenDocument && !IsMarkdownDocumentOpen());
            SyncMenuItemsByTag(menu, "pageop", hasPages && !IsMarkdownDocumentOpen());
            // Page organisation additionally needs the opened PDF's bytes in _openedPdfBytes.
            // Every item here is disabled while a Markdown document is open.
            SyncMenuItemsByTag(menu, "pageorg", pdfLoaded && _openedPdfBytes != null && !IsMarkdownDocumentOpen());
        }

        private void SaveMenu_Opened(object s, RoutedEventArgs e)
        {
            if (!(s is ContextMenu menu)) return;
            SyncMenuItemsState(menu);
        }

        private void ToolsMenu_Opened(object s, RoutedEventArgs e)
        {
            if (!(s is ContextMenu menu)) return;
            SyncMenuItemsState(menu);
        }

        // 下拉菜单打开时按 Tag 统一同步各菜单项的 IsEnabled 与 ToolTip
        private void SyncMenuItemsState(ContextMenu menu)
        {
            // Localization runs before the tooltip updates below, and each tip set here passes
            // through Localizer.T itself.
            Localizer.ApplyMenu(menu);
            // Save and export items follow the IsEnabled state of their toolbar buttons, so they
            // stay in step with whatever enables those buttons.
            SyncMenuItemsByTag(menu, "savenew", BtnSaveAsNew != null && BtnSaveAsNew.IsEnabled);
            SyncMenuItemsByTag(menu, "export", BtnSaveAs != null && BtnSaveAs.IsEnabled);
            SyncMenuItemsByTag(menu, "objx", HasOpenDocument);
            SyncMenuItemsByTag(menu, "cfgx", true);

            // 保存菜单：裁剪页框
            SyncMenuItemsByTag(menu, "split", HasPdfDocument);
            SyncMenuItemsToolTip(menu, "split", Localizer.T("只改页框：被裁掉的内容仍留在文件里，可被恢复"));

            SyncMenuItemsByTag(menu, "pdfsec", BtnPdfSecurity != null && BtnPdfSecurity.IsEnabled);
            SyncMenuItemsToolTip(menu, "pdfsec", Localizer.T(PdfSecurity.ButtonTip(_pdfSecurity)));

            // Each feature check is re-run every time a menu opens. A missing feature disables the
            // item and swaps in a tooltip naming it as a Pro feature, while exporting and
            // importing template files ("tplpkg") stays enabled.
            bool hasTplFeat = FeatureGate.CheckSilent(8);
            SyncMenuItemsByTag(menu, "tpl", hasTplFeat);
            SyncMenuItemsToolTip(menu, "tpl", hasTplFeat
                ? Localizer.T("在库面板里一键套用模板")
                : Localizer.T("模板库是 Pro 功能（需要含该功能的激活码）；模板文件本身照旧能导出、能导入"));
            SyncMenuItemsByTag(menu, "tplpkg", true);
            bool hasBatchFeat = FeatureGate.CheckSilent(4);
            SyncMenuItemsByTag(menu, "batch", hasBatchFeat);
            SyncMenuItemsToolTip(menu, "batch", hasBatchFeat
                ? Localizer.T("按作业文件批量擦除 / 比对")
                : Localizer.T("批处理是 Pro 功能（需要含该功能的激活码）"));
            SyncMenuItemsByTag(menu, "splitbatch", hasBatchFeat);
            SyncMenuItemsToolTip(menu, "splitbatch", hasBatchFeat
                ? Localizer.T("按同一套计划裁剪整个目录")
                : Localizer.T("批量打印用裁剪是 Pro 功能（需要含该功能的激活码）"));
            bool hasRedactFeat = FeatureGate.CheckSilent(2);
            SyncMenuItemsByTag(menu, "redactrules", hasRedactFeat && HasPdfDocument);
            SyncMenuItemsToolTip(menu, "redactrules", hasRedactFeat
                ? Localizer.T("规则化脱敏") : Localizer.T("规则化脱敏是 Pro 功能（需要含该功能的激活码）"));
            SyncMenuItemsByTag(menu, "kwhl", hasRedactFeat && HasPdfDocument);
            SyncMenuItemsToolTip(menu, "kwhl", hasRedactFeat
                ? Localizer.T("批量高亮标注") : Localizer.T("批量高亮标注是 Pro 功能（需要含该功能的激活码）"));
            bool hasBatchRedact = FeatureGate.CheckSilent(4);
            SyncMenuItemsByTag(menu, "redactbatch", hasBatchRedact);
            SyncMenuItemsToolTip(menu, "redactbatch", hasBatchRedact
                ? Localizer.T("批量规则化脱敏") : Localizer.T("批量规则化脱敏是 Pro 功能（需要含该功能的激活码）"));
            SyncMenuItemsByTag(menu, "redactrulelib", hasRedactFeat);
            SyncMenuItemsToolTip(menu, "redactrulelib", hasRedactFeat
                ? Localizer.T("脱敏规则") : Localizer.T("脱敏规则是 Pro 功能（需要含该功能的激活码）"));
            SyncMenuItemsByTag(menu, "redactaudit", hasRedactFeat);
            SyncMenuItemsToolTip(menu, "redactaudit", hasRedactFeat
                ? Localizer.T("脱敏审计报告") : Localizer.T("脱敏审计报告是 Pro 功能（需要含该功能的激活码）"));
            SyncMenuItemsByTag(menu, "stdannot", HasPdfDocument);
            SyncMenuItemsByTag(menu, "stdannotexport", HasPdfDocument);
            SyncMenuItemsByTag(menu, "stdannotbatch", hasBatchFeat && HasPdfDocument);
            SyncMenuItemsByTag(menu, "stdannotmerge", hasBatchFeat && HasPdfDocument);
            SyncMenuItemsToolTip(menu, "stdannotexport", Localizer.T("把当前文档的标注写成标准 /Annots（免费；默认另存新文件）"));
            SyncMenuItemsToolTip(menu, "stdannotbatch", hasBatchFeat
                ? Localizer.T("批量写入同一套标准批注") : Localizer.T("批量导出标准批注是 Pro 功能（需要含该功能的激活码）"));
            SyncMenuItemsToolTip(menu, "stdannotmerge", hasBatchFeat
                ? Localizer.T("回读外部 /Annots；冲突只有本地 / 远端 / 两者都留三选")
                : Localizer.T("回读合并批注是 Pro 功能（需要含该功能的激活码）"));

            SyncMenuItemsByTag(menu, "ocrpage", IsOcrSourceDocument);
            SyncMenuItemsByTag(menu, "ocrpack", true);

            // 标注工程量：点数清单免费，算量需要功能位
            bool hasQty = FeatureGate.CheckSilent(64);
            SyncMenuItemsByTag(menu, "qty", HasOpenDocument);
            SyncMenuItemsToolTip(menu, "qty", hasQty
                ? Localizer.T("汇总标注工程量")
                : Localizer.T("导出点数清单（CSV）；线性/角度/面积的工程量算量需要 Pro 功能位"));

            bool hasFlatten = FeatureGate.CheckSilent(256);
            SyncMenuItemsByTag(menu, "flatten", hasFlatten && HasOpenDocument);
            SyncMenuItemsToolTip(menu, "flatten", hasFlatten ? Localizer.T("把标注烘进页面成终版图")
                : Localizer.T("批注烘焙是 Pro 功能（需要含该功能的激活码）"));

            bool hasHF = FeatureGate.CheckSilent(MbiOffState);
            SyncMenuItemsByTag(menu, "wm", hasHF && HasOpenDocument);
            SyncMenuItemsToolTip(menu, "wm", hasHF ? Localizer.T("按角度、间距、页码规则铺满整页")
                : Localizer.T("水印是 Pro 功能（需要含该功能的激活码）"));
            SyncMenuItemsByTag(menu, "wmclean", hasHF && HasOpenDocument);
            SyncMenuItemsToolTip(menu, "wmclean", hasHF ? Localizer.T("扫描并从 PDF 里移除可独立定位的水印对象")
                : Localizer.T("清理独立水印对象是 Pro 功能（需要含该功能的激活码）"));
            bool hasTextOut = FeatureGate.CheckSilent(512);
            SyncMenuItemsByTag(menu, "txtout", hasTextOut && HasPdfDocument);
            SyncMenuItemsToolTip(menu, "txtout", hasTextOut ? Localizer.T("导出 PDF 自带的文字层")
                : Localizer.T("文本导出是 Pro 功能（需要含该功能的激活码）"));
            bool hasMd = FeatureGate.CheckSilent(1);
            SyncMenuItemsByTag(menu, "mdbatch", hasMd);
            SyncMenuItemsToolTip(menu, "mdbatch", hasMd
                ? Localizer.T("批量提取 PDF 文字层 / 把 Markdown 排成 PDF")
                : Localizer.T("批量转 Markdown 是 Pro 功能（需要含该功能的激活码）"));
            // Version comparison needs an open document, an enabled compare button and
            // VersionStore.Enabled; "verstore" itself is always enabled.
            bool canCompare = HasOpenDocument && BtnCompare != null && BtnCompare.IsEnabled;
            SyncMenuItemsByTag(menu, "vercmp", canCompare && VersionStore.Enabled);
            SyncMenuItemsByTag(menu, "verstore", true);
        }

        /// <summary>递归地按 Tag 同步所有 MenuItem 的 IsEnabled；顶层 MenuItem 也支持</summary>
        private static void SyncMenuItemsByTag(ContextMenu menu, string tag, bool enabled)
        {
            // Works on every item in the menu tree, so the same Tag can be placed on several items
            // and all are updated together.
            SyncMenuItemsByTag(menu.Items, tag, enabled);
        }

        private static void SyncMenuItemsByTag(ItemCollection items, string tag, bool enabled)
        {
            foreach (var obj in items)
            {
                // Non-MenuItem entries such as separators are skipped, and their contents are not
                // searched.
                if (!(obj is MenuItem item)) continue;
                // Tags are compared with exact, case-sensitive string equality; an item with a
                // non-string Tag never matches.
                if ((item.Tag as string) == tag)
                    item.IsEnabled = enabled;
                // A matching item is still searched for matching children, so nested items with
                // the same Tag are updated too.
                if (item.Items.Count > 0)
                    SyncMenuItemsByTag(item.Items, tag, enabled);
            }
        }

        /// <summary>递归地按 Tag 同步所有 MenuItem 的 ToolTip</summary>
        private static void SyncMenuItemsToolTip(ContextMenu menu, string tag, string tip)
        {
            // Same depth-first walk as the IsEnabled version, setting ToolTip on every MenuItem
            // whose Tag matches exactly.
            SyncMenuItemsToolTip(menu.Items, tag, tip);
        }

        private static void SyncMenuItemsToolTip(ItemCollection items, string tag, string tip)
        {
            foreach (var obj in items)
            {
                if (!(obj is MenuItem item)) continue;
                if ((item.Tag as string) == tag)
                    item.ToolTip = tip;
                if (item.Items.Count > 0)
                    SyncMenuItemsToolTip(item.Items, tag, tip);
            }
        }
    }
}
