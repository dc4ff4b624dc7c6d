/*
 * Read-only browsing of a finished comparison between document A (the open file) and document B.
 * `_cmpVisible` lists which entries of `_cmpItems` the current filters allow. `_cmpCur` is a
 * position in that list, or negative when nothing is selected. The Prev and Next buttons wrap the
 * cursor around through MoveCompareCursor. GoToCompareDiff then loads the target page, redraws
 * highlights, refreshes the toolbar and scrolls the diff into view. UpdateCompareLabel turns the
 * counts, filters, progress and caveats into the toolbar text. ShowCompareDialog wraps the dialog
 * built by BuildCompareDialogUi in a modal window and returns the chosen options, or null when
 * cancelled.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TelraNia.Widgets;
using Licensing;

namespace TelraNia
{
    public partial class MainWindow
    {
        // ===============  对比浏览（只读）  ===============

        private void RefreshCompareLayerForPageChange()
        {
            // Highlights are cleared before the mode check, so leftovers from the previous page
            // disappear even when compare mode is off or a comparison is still running.
            ClearCompareHighlights();
            if (!_compareMode || _compareRunning) return;

            ShowCompareHighlightsOnCurrentPage();
            UpdateCompareLabel();
        }

        private void BtnCompareNext_Click(object sender, RoutedEventArgs e) { MoveCompareCursor(+1); }
        private void BtnComparePrev_Click(object sender, RoutedEventArgs e) { MoveCompareCursor(-1); }
        private void BtnCompareClose_Click(object sender, RoutedEventArgs e) { ExitCompareMode(); }

        /// <summary>按当前筛选移动光标（可用条目 = 当前档位 × 勾选的类型）。未定位时
        /// step&lt;0 取末尾。</summary>
        private void MoveCompareCursor(int step)
        {
            // An empty filtered list still refreshes the label, so the toolbar explains why there
            // is nothing to jump to.
            if (_cmpVisible.Count == 0) { UpdateCompareLabel(); return; }
            int n = _cmpVisible.Count;
            // With no cursor, a forward step starts at the first entry and a backward step at the
            // last. Otherwise the index wraps: with n=5, cur=4 and step +1 gives (4+1+5)%5 = 0,
            // and cur=0 with step -1 gives 4. Adding n keeps the operand non-negative for steps of
            // size up to n.
            int next = _cmpCur < 0
                ? (step > 0 ? 0 : n - 1)
                : (_cmpCur + step + n) % n;
            GoToCompareDiff(next);
        }

        private void GoToCompareDiff(int orderIdx)
        {
            // orderIdx is a position in the filtered list, not an index into `_cmpItems`, so it is
            // range-checked against `_cmpVisible`.
            if (orderIdx < 0 || orderIdx >= _cmpVisible.Count) return;
            int itemIdx = _cmpVisible[orderIdx];
            var it = _cmpItems[itemIdx];

            if (it.Page != _currentPage)
            {
                bool loaded = true;
                // A page load that throws is treated as not switched, not as an error.
                try { LoadPage(it.Page, false); }
                catch (Exception) { loaded = false; }

                // 若该页未真正切换，只记下光标，不画高亮也不滚动。
                if (!loaded || _currentPage != it.Page)
                {
                    // The cursor is still recorded, so the next Prev/Next continues from this
                    // entry even though nothing was drawn.
                    _cmpCurItem = itemIdx;
                    _cmpCur = orderIdx;
                    UpdateCompareLabel();
                    return;
                }
            }

            _cmpCurItem = itemIdx;
            _cmpCur = orderIdx;
            // Highlights are drawn only after `_cmpCurItem` is updated, presumably so the current
            // entry can be marked differently.
            ShowCompareHighlightsOnCurrentPage();
            UpdateCompareLabel();

            // Without a page-to-canvas scale nothing can be scrolled, but the cursor and label are
            // already updated.
            if (!TryGetCompareScale(out double sx, out double sy)) return;
            // A Differ entry exists on both sides, so the view centres on the union of both boxes;
            // other kinds use BoxA only.
            var focus = it.Kind == DiffKind.Differ
                ? Rect.Union(it.BoxA, it.BoxB)
                : it.BoxA;
            // Centre of the focus rect in page units, scaled to canvas units. Example: BoxA
            // (10,20,30,40) with sx=sy=2 gives ((10+15)*2, (20+20)*2) = (50,80).
            System.Windows.Point center = new System.Windows.Point((focus.Left + focus.Width * 0.5) * sx,
                                                                    (focus.Top + focus.Height * 0.5) * sy);
            ScrollCanvasPointIntoView(center);
        }

        private static bool IsSamePdfFile(string a, string b)
        {
            // An empty path on either side never matches, even if both are empty.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Both paths are normalised to full paths and compared ignoring case. A path that
            // GetFullPath rejects counts as not the same file.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private void UpdateCompareLegend()
        {
            // The legend label may not exist yet, for example before the window content is loaded.
            if (LblCmpLegend == null) return;
            if (!_compareMode)
            {
                // Outside compare mode the legend shows generic A/B captions and no tooltip.
                LblCmpLegend.Text = Localizer.T("A=当前文档") + "\n" + Localizer.T("B=第2文档");
                LblCmpLegend.ToolTip = null;
                return;
            }
            string aShort = string.IsNullOrEmpty(_openedFilePath) ? Localizer.T("未保存的文档")
                                                                  : ClipDocName(Path.GetFileName(_openedFilePath));
            // A null B path becomes an empty name instead of passing null to GetFileName.
            string bName = ClipDocName(Path.GetFileName(_cmpFileB ?? ""));
            LblCmpLegend.Text = Localizer.Tf("A={0}", aShort) + "\n" + Localizer.Tf("B={0}", bName);
            // The tooltip carries the full, unclipped paths that the short labels leave out.
            LblCmpLegend.ToolTip = "A: " + (string.IsNullOrEmpty(_openedFilePath) ? Localizer.T("未保存的文档") : _openedFilePath)
                                 + "\nB: " + _cmpFileB;
        }

        /// <summary>按字符数截断文件名，**保留结尾**（结尾常带编号/版本，是分辨同名转换件的关键）。</summary>
        private static string ClipDocName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length <= CmpNameMax) return name;
            // The result keeps the first 9 characters, an ellipsis and the last CmpNameMax-10
            // characters, so it is exactly CmpNameMax long. With a limit of 30, a 50-character
            // name becomes 9 + 1 + 20 characters.
            int tail = 9, head = CmpNameMax - 1 - tail;
            return name.Substring(0, tail) + "…" + name.Substring(name.Length - head);
        }

        /// <summary>把光标状态写进工具条：差异总数 + 档位计数 + 当前光标。
        /// 类型开关标的是**真实处数**；光标只数**可操作**的——关掉独有档后两者对不上是正常的。</summary>
        private void UpdateCompareLabel()
        {
            if (LblComparePos == null) return;

            int nOnlyA = _cmpCounts[0];
            int nOnlyB = _cmpCounts[1];
            int nDiff = _cmpCounts[3];
            int nSame = _cmpCounts[2];
            // Each side's counter adds the Differ count to its own-only count, because a differing
            // element is present on both sides.
            int matchesA = nOnlyA + nDiff;
            int matchesB = nOnlyB + nDiff;
            if (LblCmpOnlyACount != null) LblCmpOnlyACount.Text = matchesA.ToString();
            if (LblCmpOnlyBCount != null) LblCmpOnlyBCount.Text = matchesB.ToString();
            DimWhenHidden(SwatchOnlyA, _cmpShow[3]);
            DimWhenHidden(SwatchOnlyB, _cmpShow[2]);

            if (_compareRunning)
            {
                // Progress shows the page being worked on (done + 1), clamped so it never exceeds
                // the total once the last page is done.
                LblComparePos.Text = _cmpAligning
                    ? Localizer.Tf("正在对齐页面 {0}/{1}…", Math.Min(_compareDone + 1, _compareTotal), _compareTotal)
                    : Localizer.Tf("正在对比 {0}/{1} 页…", Math.Min(_compareDone + 1, _compareTotal), _compareTotal);
                LblComparePos.Visibility = Visibility.Visible;
                SetCompareWhat(null);
                if (LblCmpDiffBadge != null) LblCmpDiffBadge.Text = "…";
                if (BtnCompareReport != null) BtnCompareReport.IsEnabled = false;   // 跑完前别让人点进半成品报告
                return;
            }
            // Re-enabled on every non-running refresh, which undoes the lock taken while a
            // comparison runs.
            if (BtnCompareReport != null) BtnCompareReport.IsEnabled = true;

            // Identical places are not part of the total.
            int total = nOnlyA + nOnlyB + nDiff;
            // The badge falls back to a dash when there is neither a difference nor a match, which
            // the next check reports in detail.
            if (LblCmpDiffBadge != null)
                LblCmpDiffBadge.Text = total > 0 ? Localizer.Tf("{0} 处差异", total)
                                     : (nSame == 0 ? "—" : Localizer.T("无差异"));

            // 一轮对比不是**完整**对比就必须说清楚——是「有差异」不是「已比较部分里有」。
            var caveats = BuildCompareCaveats();
            // Caveats such as failed pages are appended to every final status line, so an
            // incomplete run is never shown as a plain result.
            string caveat = caveats.Count > 0 ? " · " + string.Join(" · ", caveats) : "";

            if (total == 0 && nSame == 0)
            {
                LblComparePos.Text = Localizer.T("未发现可比内容") + caveat;
                LblComparePos.Visibility = Visibility.Visible;
                // The reason is chosen in order: no pages selected, then failed pages, then
                // nothing recognisable on either side.
                SetCompareWhat(Localizer.T(_cmpPages.Count == 0 ? "没选中要比较的页面"
                                  : _cmpFailedPages.Count > 0 ? "有页面未能对比，本轮结论不完整"
                                  : "两侧都没有可识别的文字 / 图片 / 路径"));
                return;
            }
            if (total == 0)
            {
                // Cross-format runs count matching pages, while same-format runs count matching
                // places. The wording is hedged whenever caveats exist.
                string head = Localizer.Key(caveats.Count > 0
                    ? (_cmpCross ? $"已比较部分未发现差异（{nSame} 页一致）"
                                 : $"已比较部分一致（{nSame} 处相同）")
                    : (_cmpCross ? $"像素判据下未发现差异（{nSame} 页一致）"
                                 : $"两份文档内容一致（{nSame} 处相同）"));
                LblComparePos.Text = head + caveat;
                LblComparePos.Visibility = Visibility.Visible;
                SetCompareWhat(Localizer.T("未发现差异"));
                return;
            }
            if (_cmpVisible.Count == 0)
            {
                // Differences exist but none pass the current filters, so only the total is shown.
                LblComparePos.Text = Localizer.Key($"共 {total} 处") + caveat;
                LblComparePos.Visibility = Visibility.Visible;
                // The reason distinguishes both own-only categories switched off from any other
                // filter combination leaving nothing navigable.
                SetCompareWhat(Localizer.T(!_cmpShow[3] && !_cmpShow[2] ? "两档「独有」都关着"
                                                                 : "当前勾选项里没有可跳转的条目"));
                return;   // 不能让光标在不存在的条目上闪
            }
            // Before the first jump only the count is shown; afterwards it shows a 1-based
            // position, e.g. `_cmpCur` 2 of 7 reads 3/7.
            string head2 = Localizer.Key(_cmpCur < 0
                ? $"共 {_cmpVisible.Count} 处"
                : $"第 {_cmpCur + 1}/{_cmpVisible.Count} 处");
            LblComparePos.Text = head2 + caveat;
            LblComparePos.Visibility = Visibility.Visible;
            // The description line holds either a navigation hint or the current item's Summary.
            SetCompareWhat(_cmpCur < 0 ? Localizer.Key("↑↓ 逐处查看") : _cmpItems[_cmpVisible[_cmpCur]].Summary());
        }

        /// <summary>图例档两个色块：关掉时变淡——淡就是「这档现在是关的」。</summary>
        private static void DimWhenHidden(System.Windows.Controls.Border b, bool shown)
        {
            // A null swatch is ignored, so this is safe before the toolbar exists.
            if (b != null) b.Opacity = shown ? 1d : 0.3d;
        }

        /// <summary>失败页的工具条说明（有序去重；至多名三页，否则 N 页）。</summary>
        private string FailedPagesText()
        {
            // Page indices are deduplicated and sorted, then shown 1-based. For example, {4,1,4}
            // gives pages 2 and 5. More than three pages are reported only as a count.
            var failed = _cmpFailedPages.Distinct().OrderBy(p => p).ToList();
            if (failed.Count == 0) return "";
            // The list separator follows the UI language.
            string sep = Localizer.IsEnglish ? ", " : "、";
            return failed.Count <= 3
                ? Localizer.Tf("{0}未能对比", string.Join(sep, failed.Select(p => Localizer.Tf("第 {0} 页", p + 1))))
                : Localizer.Tf("{0} 页未能对比", failed.Count);
        }

        /// <summary>工具条里「这处差异说了什么」（安静的一行说明）。</summary>
        private void SetCompareWhat(string text)
        {
            if (LblCompareWhat == null) return;
            LblCompareWhat.Text = text ?? "";
            // A null or empty text collapses the line instead of leaving an empty gap.
            LblCompareWhat.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // ===============  对比对话框  ===============

        private CompareOptions ShowCompareDialog(string fileB, int pagesA, int pagesB, int currentPage,
                                                 CompareOptions preset)
            => ShowCompareDialog(fileB, pagesA, pagesB, currentPage, preset, false);

        /// <summary>
        /// The shorter overloads forward to the seven-argument one, defaulting dxf and cross to
        /// false.
        /// </summary>
        private CompareOptions ShowCompareDialog(string fileB, int pagesA, int pagesB, int currentPage,
                                                 CompareOptions preset, bool dxf)
            => ShowCompareDialog(fileB, pagesA, pagesB, currentPage, preset, dxf, false);

        // cross=true：跨格式对比（PDF×图片），对话框换标题。
        private CompareOptions ShowCompareDialog(string fileB, int pagesA, int pagesB, int currentPage,
                                                 CompareOptions preset, bool dxf, bool cross)
        {
            // The dialog content and its OK button come from BuildCompareDialogUi; this method
            // only hosts them in a window.
            var ui = BuildCompareDialogUi(fileB, pagesA, pagesB, currentPage, preset, dxf, cross);
            // Width is pinned to the left-panel width. Height follows the content but stays
            // between 150 and 640.
            var win = new Window
            {
                Title = dxf ? "DXF 图纸对比" : "PDF 文档对比",
                Width = MaxLeftPanelW, MinWidth = MaxLeftPanelW, MaxWidth = MaxLeftPanelW,
                SizeToContent = SizeToContent.Height,   // 高度随内容走
                MinHeight = 150, MaxHeight = 640,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                // 窗口统一字号基线
                FontSize = 13
            };
            WindowStyler.Apply(win);   // 统一窗口外观；跨格式换标题
            // The cross-format title is set after styling so it replaces the DXF/PDF title.
            if (cross) win.Title = "跨格式对比";
            win.Content = ui.Root;

            CompareOptions result = null;
            // Options are built only on OK. Setting DialogResult closes the window, and any other
            // close returns null.
            ui.Ok.Click += (s, _) => { result = ui.BuildOptions(); win.DialogResult = true; };
            // Localisation is attached before ShowDialog blocks, so the texts are translated when
            // first shown.
            Localizer.Attach(win);
            return win.ShowDialog() == true ? result : null;
        }

        /// <summary>
        /// Static overloads of the UI builder that fill in false for the flags they omit.
        /// </summary>
        private static CompareDialogUi BuildCompareDialogUi(string fileB, int pagesA, int pagesB, int currentPage,
                                                            CompareOptions preset)
            => BuildCompareDialogUi(fileB, pagesA, pagesB, currentPage, preset, false, false);

        private static CompareDialogUi BuildCompareDialogUi(string fileB, int pagesA, int pagesB, int currentPage,
                                                            CompareOptions preset, bool dxf)
            => BuildCompareDialogUi(fileB, pagesA, pagesB, currentPage, preset, dxf, false);
    }
}
