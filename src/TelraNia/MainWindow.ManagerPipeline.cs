/*
 * Opens a file chosen by the user, reads or builds its content first, and only then replaces the
 * current document with it. Markdown is laid out into PDF bytes on a worker thread. Large PDFs may
 * also be read on a worker thread. Both paths then share the PDF loading steps, while DXF, PLT,
 * SVG and image files go to their own loaders. The shared _openBusy flag and the _openSeq counter
 * keep a slow background read from being applied after the window unloads or after a later open
 * has started. When loading succeeds, the method resets save and protection state, updates the
 * window title and recent files, and may enter the Markdown flow view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App.Redaction;
using Licensing;
using PdfTools;

namespace TelraNia
{
    public partial class MainWindow
    {
        private async void OpenFile(string fileName)
        {
            var decodeContext = new OpenDecodeContext();
            decodeContext.Owner = this;
            decodeContext.fileName = fileName;
            // An empty name, or an open already in progress, returns silently without any message.
            if (string.IsNullOrEmpty(fileName) || _openBusy)
            {
                return;
            }

            if (!File.Exists(fileName))
            {
                UiMessageBox.Show(this, "文件不存在或已被移动：\n" + fileName, "打开失败", MessageBoxButton.OK, MessageBoxImage.Error);
                RestoreWelcomePanelIfEmpty();
                return;
            }

            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            bool isMarkdown = ext == ".md" || ext == ".markdown";
            bool isPdf = ext == ".pdf" | isMarkdown;
            bool isDxf = ext == ".dxf";
            bool isHpgl = ext == ".plt" || ext == ".hpgl";
            bool isSvg = ext == ".svg";
            if (!IsSupportedFilePath(fileName))
            {
                UiMessageBox.Show(this, "不支持的文件格式。\n\nTelraNia 只能打开 PDF、Markdown、DXF、PLT (HPGL)、SVG 与图像文件（.pdf / .md / .markdown / .dxf / .plt / .hpgl / .svg / .png / .jpg / .jpeg / .bmp / .tif / .tiff）。", "无法打开", MessageBoxButton.OK, MessageBoxImage.Warning);
                RestoreWelcomePanelIfEmpty();
                return;
            }

            byte[] pdfBytes = null;
            byte[] decodedBytes = null;
            List<MarkdownPdfBuilder.LinkArea> links = null;
            string documentText = null;
            PageLayout layout = null;
            double layoutWidth = 0d;
            string fontFamily = null;
            int openSeq = 0;

            if (isMarkdown)
            {
                var openState = new MarkdownOpenState();
                openState.Owner = decodeContext;
                _mdFlowPreviewShown = false;
                _mdFlowPreviewOffsetToRestore = 0d;
                long fileLength;
                try
                {
                    fileLength = new FileInfo(fileName).Length;
                }
                catch (Exception ex)
                {
                    UiMessageBox.Show(this, "无法读取文件信息：" + ex.Message, "打开失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    RestoreWelcomePanelIfEmpty();
                    return;
                }

                // The limit is 20 MiB (20 × 1024 × 1024 bytes). A larger file is refused before
                // any build work starts.
                if (fileLength > 20971520L)
                {
                    UiMessageBox.Show(this,
                        Localizer.Tf("这份 Markdown 有 {0}，超过 {1} 的打开上限。请拆分后再打开。",
                            new object[] { TextExporter.FormatLong(fileLength), TextExporter.FormatLong(20971520L) }),
                        Localizer.T("文件过大"), MessageBoxButton.OK, MessageBoxImage.Information);
                    RestoreWelcomePanelIfEmpty();
                    return;
                }

                _openBusy = true;
                SetOpenBusy(true);
                openSeq = ++_openSeq;
                openState.BuildCancellation = new CancellationTokenSource();
                // Publishing the source in _mdBuildCancel lets other code cancel this build, as
                // the status text tells the user. The field is cleared again in the finally block.
                _mdBuildCancel = openState.BuildCancellation;
                if (LblStatusSel != null)
                {
                    LblStatusSel.Text = Localizer.T("正在排版 Markdown…（按 Esc 取消）");
                }

                try
                {
                    var buildContext = new MarkdownBuildContext();
                    buildContext.Owner = openState;
                    buildContext.mdProgress = openState.StartPreviewBuild;
                    buildContext.mdSetup = CurrentPageSetup();
                    buildContext.pvFontPx = _mdFlowFontPx;
                    buildContext.mdPreviewColW = 0d;
                    buildContext.mdPreviewViewH = 0d;
                    buildContext.mdPreviewTarget = 0d;
                    try
                    {
                        // The page width minus 108 points is scaled to view units and floored at
                        // 320. For example, a 612 pt page gives 504 pt before scaling.
                        double columnWidth = ((buildContext.mdSetup ?? PageSetup.Default).WidthPt - 108d) * RedactUnitsPerPoint;
                        if (columnWidth < 320d)
                        {
                            columnWidth = 320d;
                        }
                        buildContext.mdPreviewColW = MdFlowView.ColumnWidthFor(ViewportBorder != null ? ViewportBorder.ActualWidth : 0d, columnWidth);
                        // The negated test also catches NaN, so any non-positive or undefined
                        // viewport result falls back to the page-based width.
                        if (!(buildContext.mdPreviewColW > 0d))
                        {
                            buildContext.mdPreviewColW = columnWidth;
                        }
                        buildContext.mdPreviewViewH = ViewportBorder != null ? ViewportBorder.ActualHeight : 0d;
                        if (!(buildContext.mdPreviewViewH > 0d))
                        {
                            buildContext.mdPreviewViewH = 900d;
                        }
                        // The preview aims to cover one viewport height plus 1500 more units.
                        buildContext.mdPreviewTarget = buildContext.mdPreviewViewH + 1500d;
                    }
                    catch
                    {
                        // A failure while measuring only turns the preview width off. It does not
                        // stop the open.
                        buildContext.mdPreviewColW = 0d;
                    }

                    // Layout runs on the thread pool. Its cancellation surfaces as
                    // OperationCanceledException below.
                    var result = await Task.Run(() => buildContext.BuildMarkdownDocument());
                    documentText = result.Text;
                    pdfBytes = result.Bytes;
                    links = result.Links;
                    layout = result.Layout;
                    layoutWidth = result.LayoutW;
                    fontFamily = result.Family;
                }
                catch (OperationCanceledException)
                {
                    if (LblStatusSel != null)
                    {
                        LblStatusSel.Text = Localizer.T("已取消打开这份 Markdown。");
                    }
                    RestoreWelcomePanelIfEmpty();
                    return;
                }
                catch (InvalidOperationException ex)
                {
                    // If the window has already unloaded, the error is dropped without showing UI.
                    if (!IsLoaded)
                    {
                        return;
                    }
                    UiMessageBox.Show(this, ex.Message, "无法打开这份 Markdown", MessageBoxButton.OK, MessageBoxImage.Information);
                    RestoreWelcomePanelIfEmpty();
                    return;
                }
                catch (Exception ex)
                {
                    if (!IsLoaded)
                    {
                        return;
                    }
                    UiMessageBox.Show(this, "无法读取 Markdown 文件：\n" + ex.Message, "打开失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    RestoreWelcomePanelIfEmpty();
                    return;
                }
                finally
                {
                    // This runs on every exit, including the early returns in the catch blocks, so
                    // the busy state and preview are always cleared.
                    _mdBuildCancel = null;
                    openState.BuildCancellation.Dispose();
                    HideMarkdownOpenPreview();
                    _openBusy = false;
                    SetOpenBusy(false);
                }

                if (!IsLoaded || openSeq != _openSeq)
                {
                    return;
                }

                // Output shorter than 64 bytes is treated as a failed layout rather than a PDF.
                if (pdfBytes == null || pdfBytes.Length < 64)
                {
                    UiMessageBox.Show(this, "这份 Markdown 没能排成 PDF（内容为空或版式失败），已取消打开。", "打开失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    RestoreWelcomePanelIfEmpty();
                    return;
                }
            }
            else if (isPdf)
            {
                try
                {
                    (byte[], byte[]) openBytes;
                    // The busy flag and sequence check apply only to the off-thread read. The
                    // synchronous read blocks the UI thread, so nothing can overlap it.
                    if (ShouldReadPdfOffThread(fileName))
                    {
                        _openBusy = true;
                        SetOpenBusy(true);
                        openSeq = ++_openSeq;
                        try
                        {
                            openBytes = await Task.Run(() => decodeContext.ReadOpenBytes());
                        }
                        finally
                        {
                            _openBusy = false;
                            SetOpenBusy(false);
                        }

                        if (!IsLoaded || openSeq != _openSeq)
                        {
                            return;
                        }
                    }
                    else
                    {
                        openBytes = ReadPdfOpenBytes(fileName);
                    }

                    // Item1 holds the file's bytes. Item2 holds decoded bytes, which may be null,
                    // and is passed to the element manager.
                    pdfBytes = openBytes.Item1;
                    decodedBytes = openBytes.Item2;
                }
                catch (Exception ex)
                {
                    if (!IsLoaded)
                    {
                        return;
                    }
                    UiMessageBox.Show(this, "无法读取 PDF 文件（可能被其他程序占用）：\n" + ex.Message, "打开失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    RestoreWelcomePanelIfEmpty();
                    return;
                }
            }

            // Up to here, any failure returns with the previous document still open. From here on,
            // the old state is torn down.
            if (_pdfEditModeActive)
            {
                SetEditGroup("Read", true);
            }
            ClearAll();
            _openedFilePath = fileName;
            SyncModeRadios();
            _mdSourcePath = isMarkdown ? fileName : "";
            _mdLinks = isMarkdown ? links : null;
            UpdateMarkdownPaperFill();
            RememberOpenStamp(fileName);

            if (isPdf)
            {
                _openedPdfBytes = pdfBytes;
                // The signature notice flag is reset so the notice can appear once for the new
                // document.
                _openedPdfSigned = PdfProcessor.HasSignature(pdfBytes);
                _pdfSignatureNoticeShown = false;
                // Markdown documents get no page navigation panel even though they are loaded as
                // PDF.
                PanelNav.Visibility = isMarkdown ? Visibility.Collapsed : Visibility.Visible;
                if (!InitPdfElementManager(false, decodedBytes))
                {
                    string reason = _pdfMgrLastFailureReason();
                    // Password and security failures get a hint about the password. Every other
                    // load error gets a hint about file damage.
                    string hint = _lastPdfLoadError == PdfLoadError.Password || _lastPdfLoadError == PdfLoadError.Security
                        ? "请确认打开密码正确后重试。"
                        : "请确认文件未损坏，或改用其它工具生成的 PDF。";
                    CloseDocumentCore();
                    UiMessageBox.Show(this, reason + "文件已关闭。\n\n" + hint, "无法打开该 PDF", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                LoadPage(0, false);
                // The manager's handle is reused only when it was opened from pdfBytes itself. If
                // decoded bytes were given to the manager, the security reader opens pdfBytes on
                // its own.
                bool reuseHandle = decodedBytes == null && _pdfManager != null;
                _sourceProtection = reuseHandle
                    ? PdfSecurityReader.Open(pdfBytes, _pdfPassword, _pdfManager.DocHandle)
                    : PdfSecurityReader.Open(pdfBytes, _pdfPassword);
                // Protection choices start over for each document, so a save will ask again.
                _srcProtChoice = ProtectionChoice.Ask;
                _srcProtSupersededNotified = false;
                _saveProtectionPlan = null;
            }
            else if (isDxf)
            {
                _openedPdfBytes = null;
                PanelNav.Visibility = Visibility.Collapsed;
                if (!await LoadDxfAsync(fileName))
                {
                    return;
                }
            }
            else if (isHpgl)
            {
                _openedPdfBytes = null;
                PanelNav.Visibility = Visibility.Collapsed;
                if (!await LoadHpglAsync(fileName))
                {
                    return;
                }
            }
            else if (isSvg)
            {
                _openedPdfBytes = null;
                PanelNav.Visibility = Visibility.Collapsed;
                if (!await LoadSvgAsync(fileName))
                {
                    return;
                }
            }
            else
            {
                _openedPdfBytes = null;
                PanelNav.Visibility = Visibility.Collapsed;
                // Any extension not matched above reaches the image loader, since
                // IsSupportedFilePath has already filtered unsupported types.
                if (!LoadImage(fileName))
                {
                    return;
                }
            }

            UpdateWindowTitle();
            UpdateFileUI(true);
            // Non-Markdown opens store null and 0 here, so seeds from an earlier Markdown document
            // are not carried over.
            _mdFlowSeedLayout = layout;
            _mdFlowSeedWidth = layoutWidth;
            _mdFlowSeedFamily = fontFamily;
            if (isMarkdown)
            {
                TryEnterMarkdownFlow(documentText, fileName);
            }
            // A freshly opened document starts clean, after loading work that may have set Dirty.
            Dirty = false;
            AddRecentFile(fileName);
            RefreshRecentFilesUI();

            var directoryHolder = new OpenDirectoryHolder();
            directoryHolder.openDir = null;
            try
            {
                // GetDirectoryName can throw on malformed paths. In that case openDir stays null
                // and the directory task is skipped.
                directoryHolder.openDir = Path.GetDirectoryName(fileName);
            }
            catch
            {
            }
            if (!string.IsNullOrEmpty(directoryHolder.openDir))
            {
                // The task is not awaited, so its failures do not affect the open.
                Task.Run(() => directoryHolder.LaunchDirectory());
            }

            // Only the first TIFF frame is loaded, so the user is warned that saving becomes an
            // export to a new file.
            if (_imgFrameCount > 1)
            {
                UiMessageBox.Show(this,
                    string.Format("该 TIFF 文件包含 {0} 页，目前只加载并编辑第 1 页。\n\n", _imgFrameCount)
                    + "为避免覆盖原文件时丢失其余页面，\"保存\"将改为\"备份导出\"——请另存为新文件。",
                    "多页 TIFF", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
