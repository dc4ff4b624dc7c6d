/*
 * Runs the Ctrl+F floating search bar over the loaded PDF's text layer, saves and restores the
 * left panel width, exports dimension annotations and tally markers to a CSV list, and regenerates
 * redaction audit reports from .redact.json records. A search scans one page per dispatcher
 * callback and collects hits into _searchHits. The fields _searchMode, _searchRunning, _searchGen,
 * _searchStale, _searchPendingJump and _searchCur link the input handlers, the scan chain and the
 * highlight drawing. A scan only runs while _searchMode is set and its generation number is
 * current. Each export commits pending edits before it collects any data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TelraNia.Ui;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PdfTools;
using Licensing;
using App.Redaction;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        #region 编辑态打开 / 搜索（Ctrl+F 浮动工具条）

        // 激活时用强调样式，否则用简约样式
        private void SetSearchBtnActive(bool on)
        {
            if (BtnSearchText == null) return;
            // Active shows the accent look and inactive the subtle look; a null button is skipped.
            BtnSearchText.Appearance = on ? UiButtonAppearance.Accent : UiButtonAppearance.Subtle;
        }

        // 搜索命中计数文字（"3/12" / "无结果"）
        private void SetSearchHitLabel(string s)
        {
            if (LblSearchHit == null) return;
            // A null argument becomes an empty string, and an empty label is collapsed, so passing
            // "" both clears and hides it.
            LblSearchHit.Text = s ?? "";
            LblSearchHit.Visibility = string.IsNullOrEmpty(s) ? Visibility.Collapsed : Visibility.Visible;
        }

        // CTRL+F 或点击 BtnSearchText.
        //  1. 强制切到分页视图（搜索依赖分页的 per-page 文本层）
        //  2. 退出范围比对（不在搜索时混淆）
        //  3. 显示浮动 bar + 聚焦搜索框
        private void EnterSearchMode()
        {
            // Does nothing when the bar or box is missing or the search button is disabled, so
            // Ctrl+F obeys the same enabled state as the button.
            if (SearchBar == null || TxtSearch == null) return;
            if (!BtnSearchText.IsEnabled) return;
            // 搜索定位在分页画布上，强制切回分页视图
            EnsureMarkdownPaginated("已切回分页视图：搜索定位在分页画布上。");
            // Compare mode is left first so its layer and the search highlights are never shown
            // together.
            if (_compareMode) ExitCompareMode();
            // Must be set before any scan starts, because ScanPageStep stops at once while
            // _searchMode is false.
            _searchMode = true;
            SearchBar.Visibility = Visibility.Visible;
            SetSearchBtnActive(true);
            // Text left in the box from an earlier search decides at once whether Next and Redact
            // start enabled.
            UpdateSearchActionState();
            // Dispatch：等 layout 稳定后再 focus + 全选
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => { TxtSearch.Focus(); TxtSearch.CaretIndex = TxtSearch.Text.Length; TxtSearch.SelectAll(); }));
        }

        // Esc（搜索框内）或点关闭按钮.
        // 退出搜索模式：清空搜索框、命中和高亮
        private void ExitSearchMode()
        {
            _searchMode = false;
            _searchRunning = false;
            _searchPendingJump = false;
            // Bumping the generation makes any queued ScanPageStep see a mismatch and stop, so an
            // old scan cannot add hits or jump after the bar closes.
            _searchGen++;
            _searchDeferredNoResult = false;
            if (SearchBar != null) SearchBar.Visibility = Visibility.Collapsed;
            SetSearchBtnActive(false);
            ClearSearchHighlights();
            _searchHits.Clear();
            _searchCur = -1;
            // Stale plus an empty needle means the next FindNext always rescans, even for the same
            // text.
            _searchStale = true;
            _searchNeedle = "";
            // Clearing the box raises TextChanged, which repeats the resets above; an already
            // empty box is left alone.
            if (TxtSearch != null && TxtSearch.Text.Length > 0) TxtSearch.Text = "";
            SetSearchHitLabel("");
            ApplySearchButtonState();
            // 焦点还给主窗口（让 canvas 能立刻接收快捷键 / 滚轮）
            Keyboard.Focus(this);
        }

        // 输入变化
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 输入变 → 标记需重算；清空命中与高亮
            _searchStale = true;
            // Any edit invalidates the hit list, and the next FindNext sees _searchStale and
            // rescans; a scan already running is not stopped here but is replaced when FindNext
            // starts a new generation.
            _searchDeferredNoResult = false;
            _searchHits.Clear(); _searchCur = -1;
            ClearSearchHighlights();
            SetSearchHitLabel("");
            UpdateSearchActionState();
        }

        // 按输入框是否为空调整查找 / 脱敏按钮的可用性
        private void UpdateSearchActionState()
        {
            if (TxtSearch == null) return;
            // Uses the untrimmed length, so a box holding only spaces enables the buttons, while
            // FindNext trims that input to empty and does nothing.
            bool hasText = TxtSearch.Text.Length > 0;
            if (BtnSearchRedact != null) BtnSearchRedact.IsEnabled = hasText;
            if (BtnSearchNext != null) BtnSearchNext.IsEnabled = hasText;
        }

        // 搜索框快捷键：Enter 下一处；Esc 关浮动 bar
        private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Passing true makes a changed or stale needle rescan before the jump; the key is
                // marked handled so it does not go on to other handlers.
                FindNext(true);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Esc is consumed here, so it closes only the search bar and goes no further.
                ExitSearchMode();
                e.Handled = true;
            }
        }

        // 搜索按钮：查找下一个（与回车相同）
        private void BtnSearchNext_Click(object sender, RoutedEventArgs e)
        {
            FindNext(true);
        }

        // 搜索按钮：关闭（×）
        private void BtnSearchClose_Click(object sender, RoutedEventArgs e)
        {
            ExitSearchMode();
        }

        // 判断事件是否发起于浮动 bar 内部（含 bar 自身子元素）.
        private bool IsEventInsideSearchBar(object originalSource)
        {
            if (SearchBar == null) return false;
            // Walks up from the event source, using the logical parent whenever the visual parent
            // is null; reaching the root without meeting SearchBar returns false.
            DependencyObject d = originalSource as DependencyObject;
            while (d != null)
            {
                if (d == SearchBar) return true;
                d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        // 查找下一个命中（含当前页 + 跨页）.
        //  fromStale=true → 命中过期时先重新扫描，扫描结束后跳到第一处
        //  fromStale=false→ 切换到下一处（环形）
        private void FindNext(bool fromStale)
        {
            if (TxtSearch == null) return;
            // The needle is trimmed; an empty result only blanks the label text and starts no
            // scan.
            string needle = (TxtSearch.Text ?? "").Trim();
            if (needle.Length == 0)
            {
                if (LblSearchHit != null) LblSearchHit.Text = "";
                return;
            }

            // While a scan for this same needle is running, repeated Enter presses only request
            // one jump for when the scan ends.
            if (_searchRunning && needle == _searchNeedle)
            {
                _searchPendingJump = true;
                return;
            }

            if (fromStale)
            {
                // A stale list or a different needle starts a new scan; if that scan is still
                // running, the jump is left to the end of ScanPageStep.
                if (_searchStale || needle != _searchNeedle)
                {
                    _searchPendingJump = true;
                    RunSearch(needle);
                    if (_searchRunning) return;
                }
            }

            // Reached when the hits are current, when fromStale is false, or when RunSearch
            // returned at once because no document was loaded.
            AdvanceToNextHit();
        }

        private void AdvanceToNextHit()
        {
            // With no text hits, OCR highlights are tried: if OCR boxes exist, no message is
            // shown; if OCR is still pending, the no-result notice is marked as deferred instead
            // of shown.
            if (_searchHits.Count == 0)
            {
                _searchCur = -1;
                ShowOcrSearchHighlightsOnCurrentPage();
                if (_ocrSearchBoxes.Count > 0) return;
                if (_ocrSearchPending) { _searchDeferredNoResult = true; return; }
                UpdateSearchLabel();
                UiMessageBox.Show(this, "没有找到匹配的文本内容。", "搜索", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Cycles with wraparound: with 12 hits, index 11 goes to 0, and the -1 left by a fresh
            // scan also goes to 0, the first hit.
            _searchCur = (_searchCur + 1) >= _searchHits.Count ? 0 : _searchCur + 1;
            GoToSearchHit(_searchCur);
        }

        // 扫描所有页（分步 Dispatcher 回调）.
        private void RunSearch(string needle)
        {
            _searchHits.Clear();
            _searchCur = -1;
            _searchNeedle = needle;
            _searchStale = false;
            _searchDeferredNoResult = false;
            ClearSearchHighlights();

            // Taking a new generation makes every step of an earlier scan stop at its next
            // callback.
            int gen = ++_searchGen;
            // With no loaded document the scan ends at once; the needle is already set, so the
            // label reads "无结果".
            if (_pdfManager == null || !_pdfManager.IsLoaded)
            {
                _searchRunning = false;
                UpdateSearchLabel();
                return;
            }
            // At least one step runs, so a page count of 0 still tries page 0; if that page fails
            // to load, no hits are added.
            int total = Math.Max(1, _pdfManager.GetPageCount());
            _searchRunning = true;
            UpdateSearchLabel();
            // The first page is scanned synchronously, and later pages follow through dispatcher
            // callbacks.
            ScanPageStep(0, total, needle, gen);
        }

        private void ScanPageStep(int pi, int total, string needle, int gen)
        {
            // Stops when search mode was closed or a newer RunSearch has taken over the
            // generation.
            if (!_searchMode || gen != _searchGen) return;
            if (pi >= total)
            {
                _searchRunning = false;
                // Orders by page, then start offset, then length; AdvanceToNextHit cycles through
                // hits in this order.
                _searchHits.Sort((a, b) => a.Page != b.Page ? a.Page.CompareTo(b.Page)
                                          : (a.Start != b.Start ? a.Start.CompareTo(b.Start) : a.Len.CompareTo(b.Len)));
                UpdateSearchLabel();
                ShowSearchHighlightsOnCurrentPage();
                // The jump requested by FindNext is done only here, once the list is complete and
                // sorted.
                if (_searchPendingJump)
                {
                    _searchPendingJump = false;
                    AdvanceToNextHit();
                }
                return;
            }

            ScanOnePage(pi, needle);
            UpdateSearchLabel();

            // Background priority lets input and rendering run between pages, so a long document
            // does not freeze the window while it is scanned.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => ScanPageStep(pi + 1, total, needle, gen)));
        }

        private void ScanOnePage(int pi, string needle)
        {
            // The current page uses the cached text model, so hit offsets index the same text that
            // GetRangeBounds and GetCharRects later measure.
            if (pi == _currentPage)
            {
                PdfTextPage model = GetCurrentTextModel();
                if (model != null)
                {
                    foreach ((int start, int len) in PdfTextPage.FindMatches(model.Text, needle))
                        _searchHits.Add(new SearchHit { Page = pi, Start = start, Len = len });
                }
                return;
            }

            if (_pdfManager == null || !_pdfManager.IsLoaded) return;
            // Other pages open native page and text handles only for this scan; the finally block
            // closes both, including on the early returns inside try.
            IntPtr page = PdfNativeApi.FPDF_LoadPage(_pdfManager.DocHandle, pi);
            if (page == IntPtr.Zero) return;
            IntPtr textPage = IntPtr.Zero;
            try
            {
                textPage = PdfNativeApi.FPDFText_LoadPage(page);
                if (textPage == IntPtr.Zero) return;
                int charCnt = PdfNativeApi.FPDFText_CountChars(textPage);
                // Pages with no characters or more than MaxTextExportGlyphsPerPage characters are
                // skipped and add no hits.
                if (charCnt <= 0 || charCnt > MaxTextExportGlyphsPerPage) return;
                char[] chars = PdfTextPage.ReadChars(textPage, charCnt);
                if (chars == null) return;
                foreach ((int start, int len) in PdfTextPage.FindMatches(chars, needle))
                    _searchHits.Add(new SearchHit { Page = pi, Start = start, Len = len });
            }
            catch { /* 脏文本层不影响其他页搜索 */ }
            finally
            {
                if (textPage != IntPtr.Zero) PdfNativeApi.FPDFText_ClosePage(textPage);
                PdfNativeApi.FPDF_ClosePage(page);
            }
        }

        private void UpdateSearchLabel()
        {
            if (LblSearchHit == null) return;
            // While a scan runs the label shows only the progress text; after it, the label reads
            // "cur/total", e.g. index 2 of 12 shows "3/12", and -1 before the first jump shows
            // "0/12".
            if (_searchRunning) SetSearchHitLabel("正在搜索…");
            else if (_searchNeedle.Length == 0) SetSearchHitLabel("");
            else SetSearchHitLabel(_searchHits.Count == 0 ? "无结果" : $"{Math.Min(_searchCur + 1, _searchHits.Count)}/{_searchHits.Count}");
        }

        // 跳到第 idx 处：必要时翻到正确页 + 滚动 viewport + 更新高亮层
        private void GoToSearchHit(int idx)
        {
            // Out-of-range indexes, including -1, are ignored.
            if (idx < 0 || idx >= _searchHits.Count) return;
            SearchHit h = _searchHits[idx];

            // If loading the hit's page throws, the jump is dropped without updating the view.
            if (h.Page != _currentPage)
            {
                // 翻到命中所在页
                try { LoadPage(h.Page, false); }
                catch { return; }
            }

            PdfTextPage model = GetCurrentTextModel();
            // A page without a text layer cannot be measured, so only the label is refreshed.
            if (model == null) { UpdateSearchLabel(); return; }   // 无文本层

            Rect rr = model.GetRangeBounds(h.Start, h.Start + h.Len);
            // Highlights are redrawn before scrolling, so the newly current hit is already drawn
            // amber.
            ShowSearchHighlightsOnCurrentPage();
            UpdateSearchLabel();

            if (rr.IsEmpty) return;

            // The hit's bounding box is centred in the viewport.
            ScrollCanvasPointIntoView(new Point(rr.Left + rr.Width * 0.5, rr.Top + rr.Height * 0.5));
        }

        // 把 canvas 坐标点滚到 viewport 中央
        private void ScrollCanvasPointIntoView(Point canvasPt)
        {
            if (ViewportScroll == null || MainCanvas == null) return;
            try
            {
                Point p = MainCanvas.TransformToVisual(ViewportScroll).Transform(canvasPt);
                // For example, HorizontalOffset 100, a point at X 700 and a viewport 800 wide give
                // 100 + 700 - 400 = 400; each offset is then clamped to [0,
                // ScrollableWidth/Height].
                double targetHOffset = ViewportScroll.HorizontalOffset + p.X - ViewportScroll.ViewportWidth * 0.5;
                double targetVOffset = ViewportScroll.VerticalOffset + p.Y - ViewportScroll.ViewportHeight * 0.5;
                ViewportScroll.ScrollToHorizontalOffset(Math.Max(0, Math.Min(targetHOffset, ViewportScroll.ScrollableWidth)));
                ViewportScroll.ScrollToVerticalOffset(Math.Max(0, Math.Min(targetVOffset, ViewportScroll.ScrollableHeight)));
            }
            catch { /* 布局未稳定时可能 TransformToVisual 抛异常，忽略 */ }
        }

        // 在 TextHighlightLayer 上摆放当前页的搜索高亮矩形
        //  - _searchCur 指定的命中用琥珀色、其他命中用黄色
        private void ShowSearchHighlightsOnCurrentPage()
        {
            // Clearing first means repeated calls replace rectangles instead of stacking them.
            ClearSearchHighlights();
            if (TextHighlightLayer == null || _searchNeedle.Length == 0) return;
            PdfTextPage model = GetCurrentTextModel();
            // Without a text model, OCR highlights are drawn instead.
            if (model == null) { ShowOcrSearchHighlightsOnCurrentPage(); return; }
            if (_txtSearchHi == null) _txtSearchHi = new List<Rectangle>();
            for (int i = 0; i < _searchHits.Count; i++)
            {
                SearchHit h = _searchHits[i];
                if (h.Page != _currentPage) continue;
                // Each character rectangle of a hit gets its own overlay; sizes are at least 1 so
                // zero-width glyph boxes stay visible, and hit testing is off so clicks reach the
                // canvas below.
                foreach (Rect rr in model.GetCharRects(h.Start, h.Start + h.Len))
                {
                    bool isCurrent = (i == _searchCur);
                    Rectangle rect = new Rectangle
                    {
                        Width = Math.Max(1, rr.Width),
                        Height = Math.Max(1, rr.Height),
                        // 当前命中琥珀色 #FF9E2D、其余命中荧光黄 #FFD400
                        Fill = new SolidColorBrush(isCurrent ? Color.FromArgb(0xB0, 0xFF, 0x9E, 0x2D) : Color.FromArgb(0x66, 0xFF, 0xD4, 0x00)),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(rect, rr.Left);
                    Canvas.SetTop(rect, rr.Top);
                    TextHighlightLayer.Children.Add(rect);
                    // Tracked so that ClearSearchHighlights removes exactly these rectangles and
                    // leaves other children of the layer untouched.
                    _txtSearchHi.Add(rect);
                }
            }
        }

        #endregion 编辑态打开/搜索

        #region 换页 / 文本图层统一索引

        // 换页后顺手重置文本图层相关状态
        private void RefreshTextLayerForPageChange()
        {
            ClearTextSelection();
            // The model is invalidated before any redraw, so highlights for the new page are not
            // measured against the old page's text.
            InvalidateTextModel();
            ClearSearchHighlights();
            // 搜索模式中：在新页上重新摆放高亮
            if (_searchMode && !_searchRunning && _searchNeedle.Length > 0)
                ShowSearchHighlightsOnCurrentPage();
            RefreshCompareLayerForPageChange();
        }

        private void ClearSearchHighlights()
        {
            // OCR highlights are cleared even when the text layer or its rectangle list is
            // missing.
            ClearOcrSearchHighlights();
            if (TextHighlightLayer == null || _txtSearchHi == null) return;
            foreach (Rectangle r in _txtSearchHi) TextHighlightLayer.Children.Remove(r);
            _txtSearchHi.Clear();
        }

        #endregion 换页 / 文本图层统一索引

        #region 左侧栏宽度

        // 拖拽分隔线松手：记住最终宽度并写入配置
        private void SplitLeft_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (ColLeft == null) return;
            // Clamped to between 240 and MaxLeftPanelW, so a 180-wide drag is stored as 240; "0.#"
            // with the invariant culture turns 312.46 into "312.5".
            _leftPanelW = Math.Max(240.0, Math.Min(MaxLeftPanelW, ColLeft.ActualWidth));
            try
            {
                AppSettings.Mutate(m => m["proprail_left_w"] = _leftPanelW.ToString("0.#", CultureInfo.InvariantCulture), out string error);
            }
            catch { /* 写配置失败则忽略 */ }
        }

        // 启动时读配置里的左栏宽度
        private void RestoreLeftPanelWidth()
        {
            try
            {
                string raw = AppSettings.Get(AppSettings.Load(), "proprail_left_w", "");
                double w;
                // A missing or unparsable value keeps the default; a parsed value gets the same
                // clamp as a drag.
                if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out w)) return;
                _leftPanelW = Math.Max(240.0, Math.Min(MaxLeftPanelW, w));
            }
            catch { /* 读配置失败则保持默认 */ }
        }
        #endregion 左侧栏宽度

        #region 工程量清单导出（Quantity Survey）

        // 把文档上的尺寸标注（线性/角度/面积）与点数标记导出为 CSV 清单
        private void BtnExportQuantity_Click(object sender, RoutedEventArgs e)
        {
            // 算量段（线性/角度/面积）需 Pro 授权；点数标记免费版也可导出
            bool paid = FeatureGate.Has(64);
            if (!HasOpenDocument)
            {
                UiMessageBox.Show(this, Localizer.T("请先打开一份文档，再导出它的工程量清单。"), Localizer.T("提示"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // 导出前把正在编辑的改动提交到页缓存，否则最后一笔改动可能不进清单
            if (_pasteMode) CancelPaste();      // 待粘好的浮动对象当作放弃
            // Undo state and page data are committed before collecting, because the collectors
            // read saved page objects.
            CommitPendingPropUndo();
            SavePageData();

            // Null when no PDF is loaded.
            Func<int, Point, Point> toPage = QuantityToPage();
            var pages = ExchangeObjectsOnPages();
            List<MeasurementRow> items = MeasurementCsv.CollectRows(pages, toPage);
            List<TallyEntry> pointItems = TallyReport.OrderTallies(pages, toPage);
            List<TallyGroup> pointRows = TallyReport.SummarizeGroups(pointItems);

            // The paid path stops only when measurements and tallies are both empty; the free path
            // looks at tallies alone, and any measurements are left out.
            if (paid)
            {
                if (items.Count == 0 && pointItems.Count == 0)
                {
                    // 没有任何可汇总的内容时单独提示（可勾选不再提醒）
                    UiMessageBox.ShowSuppressible(this,
                        Localizer.T("这份文档上既没有可汇总的尺寸标注，也没有点数标记。线性和角度、面积三种标注与「点数标记」才会进清单，PDF 自带的文字与图形不算。"),
                        Localizer.T("没有可汇总的标注"), "quantity_empty",
                        MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
                    return;
                }
            }
            else if (pointItems.Count == 0)
            {
                UiMessageBox.ShowSuppressible(this,
                    Localizer.T("这份文档上没有点数标记，没有可导出的内容。线性/角度/面积的工程量算量是 Pro 功能（需要含该位的激活码）。"),
                    Localizer.T("没有可导出的清单"), "quantity_free_empty",
                    MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
                return;
            }

            // The built-in overwrite prompt is off because the loop below asks instead.
            SaveFileDialog sfd = new SaveFileDialog
            {
                Filter = LocFilter(paid ? "CSV 算量清单|*.csv|所有文件|*.*" : "CSV 点数清单|*.csv|所有文件|*.*"),
                Title = Localizer.T(paid ? "导出工程量清单" : "导出点数清单"),
                FileName = MeasurementCsv.BuildFileName(_openedFilePath, paid ? null : "点数清单"),
                AddExtension = true,
                DefaultExt = "csv",
                OverwritePrompt = false          // 覆盖确认由下面自行弹窗
            };
            while (true)
            {
                // Cancel ends the export; a new file name leaves the loop; answering No on an
                // existing file reopens the dialog.
                if (!sfd.ShowDialog(this).GetValueOrDefault()) return;
                if (!File.Exists(sfd.FileName))
                    break;
                if (MessageBoxResult.Yes != UiMessageBox.Show(this,
                    Localizer.Tf("文件 {0} 已存在，是否要替换它？", Path.GetFileName(sfd.FileName)),
                    Localizer.T(paid ? "导出工程量清单" : "导出点数清单"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    continue;
                }
                break;
            }

            // 算量段导出前再确认授权
            if (paid && !FeatureGate.EnsurePaid(64)) return;

            try
            {
                // The CSV bytes start with a UTF-8 byte order mark; any write exception is shown
                // and ends the export before the summary.
                byte[] bytes = MeasurementCsv.ToUtf8WithBom(MeasurementCsv.BuildCombinedCsv(items, pointItems, pointRows, paid, QuantityPosHeader()));
                WriteAllBytesAtomic(sfd.FileName, bytes);
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("写不了文件：{0}", ex.Message), Localizer.T(paid ? "导出工程量清单" : "导出点数清单"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (paid)
            {
                // Counts per kind for the summary, e.g. 5 items with 3 linear, 1 angle and 1 area.
                int lc = items.Count(i => i.Kind == MeasurementKind.Linear);
                int ac = items.Count(i => i.Kind == MeasurementKind.Angle);
                int qc = items.Count(i => i.Kind == MeasurementKind.Area);
                string sum = Localizer.Tf("已导出 {0} 条工程量（线性 {1} / 角度 {2} / 面积 {3}）。", items.Count, lc, ac, qc);
                if (pointItems.Count > 0)
                    sum += Environment.NewLine + Localizer.Tf("另有 {0} 枚点数标记，共 {1} 组。", pointItems.Count, pointRows.Count);
                UiMessageBox.ShowSuppressible(this, sum + Environment.NewLine + Environment.NewLine + sfd.FileName,
                    Localizer.T("导出工程量清单"), "quantity_done", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
            }
            else
            {
                // 免费版：只有点数清单，不含算量（线性/角度/面积）
                string sum = Localizer.Tf("已导出 {0} 枚点数标记，共 {1} 组。", pointItems.Count, pointRows.Count) + Environment.NewLine
                           + Localizer.T("工程量算量（线性/角度/面积）是 Pro 功能，这一份清单里没有算量段。");
                UiMessageBox.ShowSuppressible(this, sum + Environment.NewLine + Environment.NewLine + sfd.FileName,
                    Localizer.T("导出点数清单"), "tally_done", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
            }
        }

        // 导出清单坐标列表头：PDF / DXF 文档用 pt，其余用 px。
        private string QuantityPosHeader()
        {
            // Unit label for the coordinate column: pt for PDF or DXF documents, px for all
            // others.
            return (HasPdfDocument || IsDxfDocument) ? Localizer.T("坐标(pt)") : Localizer.T("坐标(px)");
        }

        // 把 canvas 坐标输出为 PDF 当前坐标；如无 PDF 文档 / 未加载，返回 null。
        private Func<int, Point, Point> QuantityToPage()
        {
            // Page frames are built once when the export starts; the returned function maps a page
            // index and canvas point through that page's frame.
            if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded) return null;
            var frames = BuildPageFrames(ExchangePageCount());
            return (i, p) => { PageFrame f = QuantityManager.FrameOf(frames, i); return QuantityManager.CanvasToPage(f, p); };
        }

        #endregion 工程量清单导出（Quantity Survey）

        #region 脱敏审计报告
        private void BtnRedactAudit_Click(object sender, RoutedEventArgs e)
        {
            // 脱敏审计报告是 Pro 功能：先查授权，再选文件
            if (!FeatureGate.Has(2))
            {
                UiMessageBox.Show(this,
                    Localizer.T("脱敏审计报告属于 Pro 功能（大图拭除 / 批量脱敏）。当前授权不含这一位。"),
                    Localizer.T("脱敏审计报告"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new OpenFileDialog
            {
                Title = Localizer.T("选择脱敏审计记录"),
                Filter = LocFilter("脱敏审计记录 (*.redact.json)|*.redact.json|JSON|*.json"),
                Multiselect = true
            };
            if (!dlg.ShowDialog(this).GetValueOrDefault()) return;   // 取消/没选 → 静默返回
            if (dlg.FileNames.Length == 0) return;
            // 多份汇总需要批处理授权
            if (dlg.FileNames.Length > 1 && !FeatureGate.Has(4))
            {
                UiMessageBox.Show(this,
                    Localizer.T("多份审计记录汇总属于 Pro 功能（批处理）。当前授权不含这一位，单份报告仍可照常打开。"),
                    Localizer.T("脱敏审计报告"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 选项对话框：是否隐藏文件名与路径
            var panel = new RedactionReportDialog(AuditSettings.HidePaths, dlg.FileNames.Length);
            panel.Owner = this;
            if (!panel.ShowDialog().GetValueOrDefault()) return;   // 取消 → 静默返回

            // Only the hide-paths choice changes; NoSidecar is written back unchanged.
            AuditSettings.SaveSettings(panel.HidePaths, AuditSettings.NoSidecar);       // 下次打开沿用
            if (dlg.FileNames.Length == 1) OpenOneAudit(dlg.FileNames[0], panel.HidePaths);
            else                          OpenAuditSummary(dlg.FileNames, panel.HidePaths);
        }

        // 打开单份记录：重新生成 PDF / CSV 报告（原文一律显示为掩码；hidePaths 时连文件名和路径一起隐藏）。
        private void OpenOneAudit(string jsonPath, bool hidePaths)
        {
            if (!FeatureGate.Has(2)) return;      // 大图拭除/批量脱敏（需要含该位的激活码）
            // Both checks must pass; if either fails, the method returns without a message.
            if (!FeatureGate.EnsurePaid(2)) return;
            AuditRecord audit;
            string error;
            if (!ReadAudit(jsonPath, out audit, out error))
            {
                UiMessageBox.Show(this, Localizer.Tf("这份审计记录读不了：{0}", error), Localizer.T("脱敏审计报告"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Reports are written next to the original file's path, taken as the record path minus
            // its suffix.
            string baseName = BaseOfSidecar(jsonPath);
            string[] result;
            // 单份不填 SummaryDir
            var opts = new ReportOptions { HidePaths = hidePaths };
            if (!AuditRecord.WriteAuditFilesWith(new[] { audit }, baseName, opts, true, out result, out error))
            {
                UiMessageBox.Show(this, Localizer.Tf("审计报告没写成：{0}", error), Localizer.T("脱敏审计报告"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string sumMsg = Localizer.T("审计报告已重新生成（原文一律掩码）。");
            // result[2] and result[1] go in the same argument order used for the summary below:
            // book PDF first, then CSV.
            ShowRedactDone(sumMsg, result[2], result[1]);
        }

        // 多份记录：生成汇总册；读不了的记录记为失败，不影响整册。
        private void OpenAuditSummary(string[] jsonPaths, bool hidePaths)
        {
            if (!FeatureGate.Has(4)) return;           // 批量脱敏（需要含该位的激活码）
            if (!FeatureGate.EnsurePaid(4)) return;
            var audits = new List<AuditRecord>();
            foreach (string j in jsonPaths)
            {
                AuditRecord a; string err;
                // Each record keeps its folder in SummaryDir; an unreadable record becomes a
                // failed entry with a reason, so it is still counted and listed.
                if (ReadAudit(j, out a, out err))
                {
                    a.SummaryDir = Path.GetDirectoryName(Path.GetFullPath(j)) ?? "";  // 供解析相对路径
                    audits.Add(a);
                }
                else
                {
                    AuditRecord failed = AuditRecord.Failed(j, "failed", "");
                    failed.SummaryDir = Path.GetDirectoryName(Path.GetFullPath(j)) ?? "";
                    failed.Reason = Localizer.En(Localizer.Tf("这份审计记录读不了：{0}", err));
                    audits.Add(failed);
                }
            }
            var opts = new ReportOptions { Summary = true, HidePaths = hidePaths };
            List<VolumeSummary> summaries;
            string err2;
            bool built = AuditRecord.BuildVolumeSummaries(
                audits, opts, out summaries,
                out err2);
            // Stops only when building failed and produced no volumes; a partial success goes on
            // and appends the error to the message.
            if (!built && summaries.Count == 0)
            {
                UiMessageBox.Show(this, Localizer.Tf("汇总册没写成：{0}", err2), Localizer.T("脱敏审计报告"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            int ok = 0, fail = 0, part = 0, skip = 0;
            foreach (var a in audits)
            {
                // Any status other than ok, partial or skipped counts as a failure.
                if (a.Status == "ok") ok++;
                else if (a.Status == "partial") part++;
                else if (a.Status == "skipped") skip++;
                else fail++;
            }
            // 按状态计数：ok / partial（单列）/ skipped / 其余算失败
            string msg = Localizer.Tf("汇总册已生成：成功 {0} / 失败 {1} / 跳过 {2} 件。", ok, fail, skip);
            if (part > 0) msg += "\n" + Localizer.Tf("其中 {0} 件完成但有扫描缺口（partial，明细见账本）。", part);
            if (!built) msg += "\n" + Localizer.Tf("有汇总册没写成：{0}", err2);
            foreach (var e in summaries)
                if (e.Ok) msg += "\n" + Localizer.Tf("汇总册：{0}", e.PdfPath);
            string bookPdf = "", csvPath = "";
            // The first successful volume is the one handed on; if none succeeded, both paths stay
            // empty strings.
            foreach (var e in summaries)
            {
                if (e.Ok) { bookPdf = e.PdfPath; csvPath = e.CsvPath; break; }
            }
            ShowRedactDone(msg, bookPdf, csvPath);
        }

        // 读记录;坏 JSON/读不了返回 false 还附原因
        private static bool ReadAudit(string jsonPath, out AuditRecord audit, out string error)
        {
            audit = null;
            error = null;
            try
            {
                // Read errors such as a missing or locked file are turned into false with the
                // exception message; parse errors come from TryParse.
                return AuditRecord.TryParse(File.ReadAllText(jsonPath), out audit, out error);
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        // 去掉 .redact.json 后缀，还原原件路径
        private static string BaseOfSidecar(string jsonPath)
        {
            string full = Path.GetFullPath(jsonPath);
            // Case-insensitive, so "scan.pdf.REDACT.JSON" gives the full path of "scan.pdf"; a
            // name that is only the suffix keeps its full path.
            if (full.Length > ".redact.json".Length &&
                full.Substring(full.Length - ".redact.json".Length).Equals(".redact.json", StringComparison.OrdinalIgnoreCase))
                return full.Substring(0, full.Length - ".redact.json".Length);
            return full;
        }
        #endregion 脱敏审计报告

    }
}
