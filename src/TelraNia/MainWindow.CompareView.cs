/*
 * Starts, re-runs and ends the document comparison in the main window. StartCompare checks the
 * open document A, takes a second file B from a dialog or a preset, and classifies both sides as
 * pdf, vector or image. It then loads B the way its kind requires, asks for the options, and moves
 * everything into the shared _cmp* fields before calling RunCompareScan. RunCompareScan clears the
 * previous results and restores the user's offsets. It either computes an offset page map
 * directly, or starts the alignment relay, which calls ContinueCompareScanAfterMap later. That
 * method chooses the A pages, records unmatched B pages, and starts the frame-by-frame scan under
 * a fresh generation number. ExitCompareMode undoes all of this and disposes B.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelraNia.Ui;
using Microsoft.Win32;

namespace TelraNia
{
    // 「文档对比」：选第 2 份文档（PDF / 图纸 / 图片），按选项扫描差异，
    // 把差异点叠在当前页画布上，并在左侧停靠「对比」卡。
    public partial class MainWindow
    {
        // 点工具条「文档对比」。把想对比的第 2 份给出来，跑一次，把差异点叠上去，进「对比模式」。
        private void StartCompare()
        {
            if (CompareBar == null) {
                return;
            }

            if (BtnCompare != null && !BtnCompare.IsEnabled) {
                return;
            }

            // 文档对比在分页画布上做。在 Markdown 流式视图下，叠色会铺到整篇、位置会错。
            if (MdFlowActive) {
                MessageBoxResult go = UiMessageBox.Show(this,
                    Localizer.T("文档对比在分页视图下进行。是否切回分页视图并继续？"),
                    Localizer.T("文档对比"),
                    MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (go != MessageBoxResult.Yes) {
                    return;
                }
                EnsureMarkdownPaginated("已切回分页视图：文档对比在分页画布上完成。");
            }

            // A DXF document needs its geometry (_dxfGeom). Any other document needs either PDF
            // bytes or an image to act as side A.
            bool dxfDoc = IsDxfDocument;
            if (dxfDoc) {
                if (_dxfGeom == null) {
                    UiMessageBox.Show(this, "当前未打开可对比的 DXF 图纸，无法对比。", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            } else if (_openedPdfBytes == null && !HasImageDocument) {
                UiMessageBox.Show(this, "当前未打开可对比的文档，无法对比。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A 是图片（既不是 DXF、也没打开 PDF）时，B 还可以是图片。
            bool crossA = !dxfDoc && _openedPdfBytes == null;
            string filter = crossA
                ? LocFilter("图片 / PDF / 图纸|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.pdf;*.dxf;*.plt;*.hpgl;*.svg")
                : LocFilter("PDF / 图纸|*.pdf;*.dxf;*.plt;*.hpgl;*.svg");
            string dialogTitle = Localizer.T("选择要对比的第 2 份文档（PDF / DXF / PLT / SVG）");

            // 预设了第 2 份的路径时，跳过「选 B 文件」那一步。
            bool usePreset = !string.IsNullOrWhiteSpace(_comparePresetB);
            OpenFileDialog dlg;
            if (!usePreset) {
                dlg = new OpenFileDialog {
                    Filter = filter,
                    Title = dialogTitle
                };
            } else {
                dlg = PresetCompareDialog(_comparePresetB);
            }

            if (!usePreset) {
                if (dlg.ShowDialog(this) != true) {
                    return; // 取消选择时不开始比对，保持原状。
                }

                // 未改动且选的是当前这份文件：提示重新选择。
                if (!Dirty && IsSamePdfFile(_openedFilePath, dlg.FileName)) {
                    MessageBoxResult reselect = UiMessageBox.Show(this,
                        "对比的是同一个文档，重新选择文档。\n\n是否重新选择？",
                        "同一个文档",
                        MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (reselect != MessageBoxResult.Yes) {
                        return;
                    }

                    OpenFileDialog second = new OpenFileDialog {
                        Filter = filter,
                        Title = dialogTitle
                    };
                    if (second.ShowDialog(this) != true) {
                        return; // 重选时再次取消也只是不开始比对。
                    }

                    dlg = second;
                }
            }

            string pathB = dlg.FileName;
            // The extension is lower-cased before the kind is chosen, so "plan.DXF" counts as
            // vector. An unknown or missing extension gives "", which is rejected below.
            string extB = (Path.GetExtension(pathB) ?? "").ToLowerInvariant();
            string kindB = extB == ".pdf" ? "pdf"
                : (extB == ".dxf" || extB == ".plt" || extB == ".hpgl" || extB == ".svg") ? "vector"
                : (extB == ".png" || extB == ".jpg" || extB == ".jpeg" || extB == ".bmp" || extB == ".tif" || extB == ".tiff") ? "image"
                : "";
            if (kindB.Length == 0) {
                UiMessageBox.Show(this, "只支持 PDF、DXF、PLT / HPGL、SVG 与常见图片作为第 2 份文档。", "不支持的文件", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string kindA = dxfDoc ? "vector" : (crossA ? "image" : "pdf");

            // 跨类比较（A、B 类型不同）。同类只有 PDF↔PDF 与图纸↔图纸。
            bool cross = !((kindA == "pdf" && kindB == "pdf") || (kindA == "vector" && kindB == "vector"));

            // 取第 2 份的「加载着的文档」。
            PdfElementManager mgrB = null;
            List<BaseVisual> cvB = null;
            List<BaseVisual> dxfVisB = null;
            double cvBW = 0;
            double cvBH = 0;
            BitmapSource imgB = null;
            int countA;
            int countB;
            // A vector B against a non-vector A is loaded as a single-page vector side with its
            // own size. A keeps its PDF page count, or 1 for DXF or image.
            if (kindB == "vector" && cross) {
                if (!TryLoadVectorSideB(pathB, out cvB, out cvBW, out cvBH, out string vecErr)) {
                    UiMessageBox.Show(this, vecErr, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                countA = dxfDoc ? 1 : ((_pdfManager != null && _pdfManager.IsLoaded) ? _pdfManager.GetPageCount() : 1);
                countB = 1;
            } else if (kindB == "image") {
                // An image B always has one page. A counts as one page too unless it is a loaded,
                // non-image PDF.
                if (!StampImages.TryLoad(pathB, out BitmapSource loadedBitmap, out string loadError) || loadedBitmap == null) {
                    UiMessageBox.Show(this, "读取图片失败：" + Localizer.T(loadError ?? ""), "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                imgB = loadedBitmap;
                countA = dxfDoc ? 1 : ((crossA || _pdfManager == null || !_pdfManager.IsLoaded)
                    ? 1 : _pdfManager.GetPageCount());
                countB = 1;
            } else if (kindB == "pdf") {
                byte[] bytesB;
                try {
                    bytesB = File.ReadAllBytes(dlg.FileName);
                } catch (Exception ex) {
                    UiMessageBox.Show(this, "读取文件失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                mgrB = new PdfElementManager();
                string pwdB = null;
                // The first attempt uses no password. The user is prompted only if the load failed
                // and the document reports that it needs one. An empty entry disposes B and quits
                // without a message.
                if (!mgrB.Load(bytesB, null) && mgrB.NeedsPassword) {
                    pwdB = PasswordInputDialog.Show(this,
                        "文档“" + Path.GetFileName(pathB) + "”已加密，请输入打开密码：",
                        "加密 PDF", "");
                    if (string.IsNullOrEmpty(pwdB)) {
                        mgrB.Dispose();
                        return;
                    }

                    if (!mgrB.Load(bytesB, pwdB)) {
                        mgrB.Dispose();
                        UiMessageBox.Show(this, "密码不正确或文档已损坏，无法对比。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                } else if (!mgrB.IsLoaded) {
                    mgrB.Dispose();
                    UiMessageBox.Show(this, "这份文件无法作为 PDF 打开，无法对比。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A 有多页时取 A 的页数，A 是图片则 1 页；B 取它自己的页数。
                countA = dxfDoc ? 1 : ((crossA || _pdfManager == null || !_pdfManager.IsLoaded)
                    ? 1 : _pdfManager.GetPageCount());
                countB = mgrB.GetPageCount();
            } else {
                try {
                    // Reaching this branch means B is vector and the comparison is not cross, so A
                    // is the DXF drawing.
                    if (extB == ".plt" || extB == ".hpgl" || extB == ".svg") {
                        if (!TryLoadVectorSideB(pathB, out dxfVisB, out double pvW, out double pvH, out string pvErr)) {
                            UiMessageBox.Show(this, pvErr, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // PLT / SVG 没有页框：把第 2 份整体移到第 1 份画布中心，差异点叠上去才在中间能看见。
                        double aw = Math.Max(1, CanvasBorder.Width);
                        double ah = Math.Max(1, CanvasBorder.Height);
                        Vector shift = new Vector((aw - pvW) * 0.5, (ah - pvH) * 0.5);
                        if (Math.Abs(shift.X) > 0.01 || Math.Abs(shift.Y) > 0.01) {
                            foreach (BaseVisual v in dxfVisB) {
                                v.Move(shift, null);
                            }
                        }

                        countA = 1;
                        countB = 1;
                    } else {
                        global::Rendering.DxfDocument dxfDocB = global::Rendering.DxfParser.Parse(ReadDxfText(pathB));
                        if (dxfDocB == null || dxfDocB.Entities.Count == 0) {
                            UiMessageBox.Show(this, "这份 DXF 里没有读到可用的实体，无法对比。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // B's transform is derived from A's _dxfGeom before conversion, so both
                        // drawings land on the same canvas coordinates.
                        global::Rendering.CanvasTransform geomB = global::Rendering.DxfConverter.RescaleViewport(dxfDocB, _dxfGeom);
                        global::Rendering.DxfConverter.ConversionResult bm = global::Rendering.DxfConverter.ConvertEntities(dxfDocB, geomB);
                        if (bm.Visuals.Count == 0) {
                            UiMessageBox.Show(this, "这份 DXF 里的实体都没能落成对象，无法对比。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        dxfVisB = bm.Visuals;
                        countA = 1;
                        countB = 1;
                    }
                } catch (Exception ex) {
                    UiMessageBox.Show(this, "读取第 2 份图纸失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // 对比选项框；取消则放弃第 2 份。
            global::Licensing.CompareOptions options = ShowCompareDialog(pathB, countA, countB, dxfDoc ? 0 : _currentPage, null, dxfDoc, cross);
            if (options == null) {
                mgrB?.Dispose();
                return;
            }

            if (_searchMode) {
                ExitSearchMode();
            }

            // The previous B manager is disposed before replacement. From here on, _cmpDocB owns
            // mgrB until ExitCompareMode or the next compare disposes it.
            _cmpDocB?.Dispose();
            _cmpDocB = mgrB;
            // For an image B, the bitmap just loaded goes into _cmpImgB.
            if (kindB != "image") {
                _cmpImgB = null; // 上次的 B 图片不再用
            } else {
                _cmpImgB = imgB;
            }

            _cmpCross = cross;
            _cmpKindA = kindA;
            _cmpKindB = kindB;
            // Null lists become empty lists, because later code calls Count and Clear on them
            // without null checks.
            _cmpVecB = cvB ?? new List<BaseVisual>();
            _cmpVecBW = cvBW;
            _cmpVecBH = cvBH;
            _cmpCrossB = null;
            _cmpCrossBPage = -1;
            _cmpIsDxf = dxfDoc;
            _cmpDxfVisualsB = dxfVisB ?? new List<BaseVisual>();
            _cmpFileB = pathB;
            _cmpCountA = countA;
            _cmpCountB = countB;
            // This is a first guess at the B pages beyond A's count, e.g. 3 and 5 give 2.
            // RunCompareScan recomputes it from the page map when there is one.
            _cmpExtraB = Math.Max(0, _cmpCountB - _cmpCountA);
            _compareMode = true;

            ShowCompareTab();

            UpdateCompareLegend();
            ApplyReportBrandGate();
            ApplyOverlayGate();
            CompareBar.Visibility = Visibility.Visible;
            SetCompareBtnActive(true);
            // The options must be applied before the scan, because RunCompareScan reads _cmpOpt
            // and resets its offsets from the user offsets stored here.
            ApplyCompareOptions(options);
            RunCompareScan();
        }

        // 落下对比选项：记住用户填的偏移，刷新色块与显示开关。
        private void ApplyCompareOptions(global::Licensing.CompareOptions opt)
        {
            // The entered offset is stored twice: as the live offset, which auto-alignment may
            // change, and as the user offset, which each scan and the setup dialog go back to.
            _cmpOpt = opt;
            _fill = null; // 颜色变了，填充要重算
            ClearCompareBodyCache();
            _cmpDxfOffX = opt.OffsetX;
            _cmpDxfOffY = opt.OffsetY;
            _cmpUserOffX = opt.OffsetX;
            _cmpUserOffY = opt.OffsetY;
            _cmpAutoAligned = false;

            SyncCompareSwatches(opt); // 对比条上的两枚色块 = 选项里的当前颜色
            SyncCompareShowFromBar();
        }

        // 对比条上的色块随选项颜色刷新。
        private void SyncCompareSwatches(global::Licensing.CompareOptions opt)
        {
            if (opt == null) {
                return;
            }

            SetSwatch(SwatchOnlyA, opt.ColorOnlyInA);
            SetSwatch(SwatchOnlyB, opt.ColorOnlyInB);
        }

        private static void SetSwatch(Border b, Color c)
        {
            if (b == null) {
                return;
            }

            b.Background = new SolidColorBrush(c);
            b.BorderBrush = new SolidColorBrush(c);
        }

        // 把条上「查看哪些差异」的四个复选框映到显示开关上。
        // _cmpShow[0]=A 底 [1]=B 底 [2]=B 独有 [3]=A 独有。
        private void SyncCompareShowFromBar()
        {
            // A missing checkbox falls back to a default: A base shown, B base hidden, and both
            // only-in-A and only-in-B differences shown.
            _cmpShow[0] = ChkCmpBaseA == null || ChkCmpBaseA.IsChecked == true;
            _cmpShow[1] = ChkCmpBaseB != null && ChkCmpBaseB.IsChecked == true;
            _cmpShow[2] = ChkCmpOnlyB == null || ChkCmpOnlyB.IsChecked == true;
            _cmpShow[3] = ChkCmpOnlyA == null || ChkCmpOnlyA.IsChecked == true;
        }

        // 条上任何一个复选框被点——只重画，不重新扫描。
        private void CmpChk_Changed(object sender, RoutedEventArgs e)
        {
            // While _cmpShowBatching is set, each checkbox change is ignored, so several boxes can
            // change without a redraw per box.
            if (!_compareMode || _cmpShowBatching) {
                return;
            }

            SyncCompareShowFromBar();
            // The ordering is rebuilt from the new flags before the page is redrawn and the count
            // in the label is refreshed.
            RebuildCompareOrder();
            // 按最新 _cmpShow 重画本页，再刷标题里的条数
            ShowCompareHighlightsOnCurrentPage();
            UpdateCompareLabel();
        }

        // 退出对比、回到单文档查看：释放对比 B，并把对比状态归零。
        private void ExitCompareMode()
        {
            // The method returns early when there is neither an active compare nor a loaded B, so
            // repeated calls are harmless.
            if (!_compareMode && _cmpDocB == null) {
                return;
            }

            _compareMode = false;
            _compareRunning = false;
            // Bumping the generation makes any queued relay step see a mismatched gen and return
            // without touching the state cleared below.
            _compareGen++;

            if (CompareBar != null) {
                CompareBar.Visibility = Visibility.Collapsed;
            }

            SetCompareBtnActive(false);
            ResetCompareView(); // 先复位再清高亮
            ClearCompareHighlights();
            _cmpItems.Clear();
            _cmpVisible.Clear();
            _cmpPages.Clear();
            _cmpMapB = null;
            _cmpUnmappedB = null;
            _cmpUnmappedBOutOfRange = 0;
            _cmpAlignMoved.Clear();
            _cmpAlignLowConf = false;
            _cmpAligning = false;
            _cmpFeatA = null;
            _cmpFeatB = null;
            _cmpReportNo?.Clear();
            Array.Clear(_cmpCounts, 0, _cmpCounts.Length);
            _cmpCur = -1;
            _cmpCurItem = -1;
            _cmpExtraB = 0;
            _cmpTruncated = false;
            _cmpPageSpecIgnored = false;
            _cmpPageSpecDropped = null;
            ResetCompareScanStats();

            _cmpDocB?.Dispose();
            _cmpDocB = null;
            _cmpIsDxf = false;
            _cmpCross = false;
            _cmpKindA = _cmpKindB = "";
            // These lists are cleared rather than set to null, so the Count checks in
            // BtnCompareSetup_Click keep working.
            _cmpVecB.Clear();
            _cmpVecBW = _cmpVecBH = 0;
            _cmpCrossB = null;
            _cmpCrossBPage = -1;
            _cmpDxfVisualsB.Clear();
            _cmpDxfOffX = _cmpDxfOffY = 0;
            _cmpFileB = "";
            _cmpOpt = null;
            _cmpImgB = null;
            UpdateCompareLegend();

            _fill = null;
            ClearCompareBodyCache();
            _cmpBaseB = null;
            _cmpBaseBPage = -1;
            // _compareMode is already false here, so UpdateCompareButton cannot call back into
            // ExitCompareMode.
            UpdateCompareButton();
            RestoreCompareTab();
        }

        // =============== 「对比」停靠卡 ===============

        /// <summary>显示左侧「对比」停靠卡，并把对比条挂进去。</summary>
        private void ShowCompareTab()
        {
            if (PanelCompareDock != null) {
                PanelCompareDock.Visibility = Visibility.Visible;
            }

            if (ScvCompareDockBody != null) {
                ScvCompareDockBody.Visibility = Visibility.Visible;
            }

            if (BtnCompareDockToggle != null) {
                BtnCompareDockToggle.Content = "▾";
            }

            // CompareBar 只构造一次；把它挂进停靠面板。
            if (CompareBar != null && CompareBarHost != null
                && CompareBar.Parent != CompareBarHost
            ) {
                if (CompareBar.Parent is System.Windows.Controls.ContentControl oldCc) {
                    oldCc.Content = null;
                } else if (CompareBar.Parent is Panel oldPanel) {
                    oldPanel.Children.Remove(CompareBar);
                }

                CompareBarHost.Content = CompareBar;
            }

            ApplyLeftPanelForMode();
            PanelCompareDock?.UpdateLayout();
        }

        /// <summary>收起「对比」停靠卡，回到普通文档浏览。</summary>
        private void RestoreCompareTab()
        {
            if (PanelCompareDock != null) {
                PanelCompareDock.Visibility = Visibility.Collapsed;
            }

            ApplyLeftPanelForMode();
        }

        private void BtnCompareDockToggle_Click(object sender, RoutedEventArgs e)
        {
            if (ScvCompareDockBody == null) {
                return;
            }

            // This toggles the dock body and shows ▾ when it is open and ▸ when it is collapsed.
            bool op = ScvCompareDockBody.Visibility == Visibility.Visible;
            ScvCompareDockBody.Visibility = op ? Visibility.Collapsed : Visibility.Visible;
            if (BtnCompareDockToggle != null) {
                BtnCompareDockToggle.Content = op ? "▸" : "▾";
            }
        }

        private void BtnCompareSetup_Click(object sender, RoutedEventArgs e)
        {
            if (!_compareMode) {
                return;
            }

            if (_reportBusy) {
                return;
            }

            // There is nothing to re-run unless some B side exists: a DXF comparison, a B PDF, B
            // vector visuals or a B image.
            if (!_cmpIsDxf && _cmpDocB == null
                && _cmpVecB.Count == 0 && _cmpImgB == null) {
                return;
            }

            // 自动配准开着时，框里显示用户自己填的偏移，而不是上一轮自动补过的偏移。
            global::Licensing.CompareOptions headOpt = _cmpOpt;
            if (headOpt != null && headOpt.AutoAlign) {
                if (headOpt.OffsetX != _cmpUserOffX || headOpt.OffsetY != _cmpUserOffY) {
                    // This copy leaves _cmpOpt untouched. Any CompareOptions property not listed
                    // here gets its default value in the dialog.
                    headOpt = new global::Licensing.CompareOptions {
                        Anchor = headOpt.Anchor,
                        OffsetX = _cmpUserOffX,
                        OffsetY = _cmpUserOffY,
                        PosTolPt = headOpt.PosTolPt,
                        Scope = headOpt.Scope,
                        PageSpec = headOpt.PageSpec,
                        CompareImagePixels = headOpt.CompareImagePixels,
                        AutoAlign = headOpt.AutoAlign,
                        ScanBw = headOpt.ScanBw,
                        PageMap = headOpt.PageMap,
                        PageOffset = headOpt.PageOffset,
                        ColorOnlyInA = headOpt.ColorOnlyInA,
                        ColorOnlyInB = headOpt.ColorOnlyInB
                    };
                }
            }

            // A cross comparison is not passed to the dialog as a DXF comparison, even when A is a
            // DXF drawing. Cancelling keeps the current results.
            global::Licensing.CompareOptions options = ShowCompareDialog(_cmpFileB, _cmpCountA, _cmpCountB, _cmpIsDxf ? 0 : _currentPage,
                headOpt, _cmpIsDxf && !_cmpCross, _cmpCross);
            if (options == null) {
                return;
            }

            ApplyCompareOptions(options);
            RunCompareScan();
        }

        // =============== 按钮 / 条 ===============

        private void SetCompareBtnActive(bool on)
        {
            if (BtnCompare == null) {
                return;
            }

            BtnCompare.Appearance = on
                ? UiButtonAppearance.Primary
                : UiButtonAppearance.Secondary;
        }

        // 随「有无文档」启闸——没文档就不能比，收起以免误点。
        private void UpdateCompareButton()
        {
            if (BtnCompare == null) {
                return;
            }

            // Without an open document the button is disabled and hidden, and an active comparison
            // is ended.
            bool has = HasOpenDocument;
            BtnCompare.IsEnabled = has;
            BtnCompare.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (!has && _compareMode) {
                ExitCompareMode();
            }
        }

        // 事件源是否在对比条里（沿可视树、再沿逻辑树往上找）。
        private bool IsEventInsideCompareBar(object originalSource)
        {
            if (CompareBar == null) {
                return false;
            }

            DependencyObject de = originalSource as DependencyObject;
            while (de != null) {
                if (ReferenceEquals(de, CompareBar)) {
                    return true;
                }

                // The walk uses the visual parent and falls back to the logical parent when there
                // is none. It reaches CompareBar even from elements that are not in the visual
                // tree.
                de = System.Windows.Media.VisualTreeHelper.GetParent(de)
                    ?? System.Windows.LogicalTreeHelper.GetParent(de);
            }

            return false;
        }

        // =============== 扫描（分帧） ===============

        private void RunCompareScan()
        {
            // Every result from the previous round is dropped before the new one starts: items,
            // counts, the cursor, highlights and cached B images.
            _cmpItems.Clear();
            _cmpVisible.Clear();
            _cmpCur = -1;
            _cmpCurItem = -1;
            _cmpReportNo?.Clear();
            Array.Clear(_cmpCounts, 0, _cmpCounts.Length);
            _cmpTruncated = false;
            _cmpPageSpecIgnored = false;
            _cmpPageSpecDropped = null;
            ResetCompareScanStats();
            // 上一轮的高亮与 B 底图作废
            ClearCompareHighlights();
            ClearCompareBodyCache();
            _cmpBaseB = null;
            _cmpBaseBPage = -1;
            _cmpCrossB = null;
            _cmpCrossBPage = -1;

            // 每轮扫描先回到用户填的偏移，再按需自动配准
            _cmpAutoAligned = false;
            // Offsets go back to the user's values, so an auto-alignment correction from the last
            // round is not applied again on top.
            if (_cmpOpt != null) {
                _cmpOpt.OffsetX = _cmpUserOffX;
                _cmpOpt.OffsetY = _cmpUserOffY;
            }

            // 上一轮的页面映射作废
            _cmpMapB = null;
            _cmpUnmappedB = null;
            _cmpUnmappedBOutOfRange = 0;
            _cmpAlignMoved.Clear();
            _cmpAlignLowConf = false;
            _cmpAlignFailed = false;
            _cmpAligning = false;
            // The page map is cleared here. With no map, the extra-B count is the plain page
            // difference.
            _cmpExtraB = Math.Max(0, _cmpCountB - _cmpCountA);

            // 同类 PDF 且选了页面映射：固定偏移直接算出映射；其余先逐页建特征再配准。
            if (!_cmpCross && !_cmpIsDxf && _cmpKindB == "pdf" && _cmpOpt != null
                && _cmpOpt.PageMap != global::PdfTools.PageMapMode.None) {
                if (_cmpOpt.PageMap == global::PdfTools.PageMapMode.Offset) {
                    global::PdfTools.PageAligner.AlignmentResult mapping = global::PdfTools.PageAligner.SelectMapping(
                        _cmpCountA, _cmpCountB,
                        global::PdfTools.PageMapMode.Offset,
                        _cmpOpt.PageOffset, null, null);
                    _cmpMapB = mapping.MapB;
                    RecomputeExtraBFromMap(mapping);
                } else {
                    StartAlignRelay();
                    return;
                }
            }

            ContinueCompareScanAfterMap();
        }

        private void ContinueCompareScanAfterMap()
        {
            // 定出要扫的 A 页：跨类时剔除 A 页范围外的页、至少留当前页；DXF 只有 1 页。
            _cmpPages.Clear();
            // In a cross comparison the page list is cut to 0..countA−1 when countA is positive.
            // If nothing is left, the clamped current page is used: current page 7 with 5 A pages
            // gives 4, and −1 gives 0.
            if (_cmpCross) {
                List<int> crossPages = BuildComparePageListEx(_cmpOpt, _cmpCountA, _cmpCountB, _currentPage, out _cmpPageSpecIgnored, out _cmpPageSpecDropped);
                _cmpPages.AddRange(crossPages);
                _cmpPages.RemoveAll(p => p < 0 || (_cmpCountA > 0 && p >= _cmpCountA));
                if (_cmpPages.Count == 0) {
                    _cmpPages.Add(Math.Min(Math.Max(_currentPage, 0), Math.Max(0, _cmpCountA - 1)));
                }
            } else if (_cmpIsDxf) {
                _cmpPages.Add(0);
                _cmpDxfOffX = _cmpOpt != null ? _cmpOpt.OffsetX : 0;
                _cmpDxfOffY = _cmpOpt != null ? _cmpOpt.OffsetY : 0;
            } else {
                _cmpPages.AddRange(BuildComparePageListEx(_cmpOpt, _cmpCountA, _cmpCountB, _currentPage, out _cmpPageSpecIgnored, out _cmpPageSpecDropped));
            }

            // 没配到 A 页的 B 页——整页记入「B 独有」
            AddUnmappedBWholePageItems();

            // Progress counts A pages to scan, with a minimum of 1.
            _compareDone = 0;
            _compareTotal = Math.Max(1, _cmpPages.Count);
            _compareRunning = true;
            UpdateCompareLabel(); // 先刷一次，免得第一批差异出来前顶着空壳

            // A fresh generation number retires any scan step still queued from an earlier run.
            int gen = ++_compareGen;
            CompareScanStep(0, gen);
        }

        // 配准后 B 里没有对应 A 页的那些页，各记一条整页的「B 独有」，
        // 挂在映射到它之前的最后一页 A 上；落在锚点之外的只计数。
        private void AddUnmappedBWholePageItems()
        {
            // The out-of-range counter is reset first. Nothing is recorded without a page map and
            // unmatched B pages, which only same-kind PDF mapping produces.
            _cmpUnmappedBOutOfRange = 0;
            if (_cmpMapB == null || _cmpUnmappedB == null || _cmpUnmappedB.Count == 0) {
                return;
            }

            if (_cmpPages.Count == 0 || _cmpDocB == null || !_cmpDocB.IsLoaded) {
                return;
            }

            // TrimOutsideAnchors yields the unmatched B pages to record and counts the ones it
            // drops in _cmpUnmappedBOutOfRange.
            foreach (int bPage in global::PdfTools.PageAligner.TrimOutsideAnchors(
                _cmpPages, _cmpMapB, _cmpCountA, _cmpUnmappedB, out _cmpUnmappedBOutOfRange)) {
                // The item is attached to the last A page in scan order whose mapped B page is
                // below bPage, or to the first scanned page if none is. With pages [0,1,2] mapping
                // to B 0, 2 and 3, B page 1 goes to A page 0.
                int rep = _cmpPages[0];
                double aW;
                double aH;
                double bW;
                double bH;
                global::Licensing.DiffItem item;
                foreach (int pageA in _cmpPages) {
                    int mapped = MapB(pageA);
                    if (mapped >= 0 && mapped < bPage) {
                        rep = pageA;
                    }
                }

                // A page outside A's range, or an unloaded A, produces no item for this B page.
                if (rep >= 0 && rep < _cmpCountA && _pdfManager != null && _pdfManager.IsLoaded) {
                    (aW, aH) = _pdfManager.GetPageSizePt(rep);

                    // B 侧框取 B 页四角，画在 A 画布上的框取 A 页四角。
                    (bW, bH) = _cmpDocB.GetPageSizePt(bPage);
                    // The boxes drawn on A's canvas span the whole A page, while BoxBRaw spans the
                    // B page in B's own size.
                    item = new global::Licensing.DiffItem {
                        Page = rep,
                        PageB = bPage,
                        Kind = global::Licensing.DiffKind.OnlyInB,
                        Content = global::Licensing.ContentKind.Region,
                        BoxA = new Rect(0, 0, aW, aH),
                        BoxB = new Rect(0, 0, aW, aH),
                        BoxBRaw = new Rect(0, 0, bW, bH),
                        PageWA = aW,
                        PageHA = aH,
                        PageWB = bW,
                        PageHB = bH,
                        Reason = Localizer.Tf("B 第 {0} 页没有对应页，整页记为「B 独有」", bPage + 1)
                    };
                    // The per-kind count rises even when the item list is already at
                    // CompareMaxItems. In that case the item is dropped and the result is marked
                    // as truncated.
                    _cmpCounts[(int)item.Kind]++;
                    if (_cmpItems.Count >= CompareMaxItems) {
                        _cmpTruncated = true;
                    } else {
                        _cmpItems.Add(item);
                    }
                }
            }
        }
    }
}
