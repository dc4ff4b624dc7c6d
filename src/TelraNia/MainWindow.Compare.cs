/*
 * Exports a document comparison as a PDF report and keeps the compare toolbar's enabled state in
 * step with that export and with feature gates. A click on the report button runs
 * ExportCompareReport, which loads cover settings and an optional logo, asks for a target path,
 * and then calls BuildCompareReportPdf. That wrapper sets _reportBusy, greys the toolbar and shows
 * a wait cursor around BuildCompareReportPdfCore, and restores all of it in a finally block. The
 * core build captures _compareGen and checks it again between stages, so closing or rerunning the
 * comparison mid-export returns an abort message instead of a half-built file. FitText, WrapText
 * and RptDocLine measure text with XGraphics to clip and wrap it, while BuildCompareCaveats and
 * ExtraBPagesNote turn comparison counters into localized sentences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Licensing;
using Rendering;
using App.Redaction;
using TelraNia.Widgets;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace TelraNia
{
    /// <summary>
    /// 文档比较：比较工具栏状态与对比报告（PDF）导出。
    /// </summary>
    public partial class MainWindow
    {
        private void BtnCompareReport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The click is ignored unless a comparison is showing and neither a compare run nor an
            // export is in progress. _reportBusy is set by BuildCompareReportPdf, so a second
            // click during an export stops here.
            if (!_compareMode || _compareRunning || _reportBusy)
            {
                return;
            }
            // An exception that escapes the export is shown as an error box instead of reaching
            // the dispatcher. This includes the one rethrown after temp-file cleanup in
            // BuildCompareReportPdfCore.
            try
            {
                ExportCompareReport();
            }
            catch (Exception ex)
            {
                UiMessageBox.Show(this, Localizer.Tf("导出对比报告失败：{0}", ex.Message), Localizer.T("错误"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>导出期间把比较工具栏置灰，避免导出中拿走数据源。</summary>
        private void SetCompareBarBusy(bool busy)
        {
            // Each control is null-checked before use, so a missing element is skipped rather than
            // throwing.
            if (BtnCompareClose != null)
            {
                BtnCompareClose.IsEnabled = !busy;
            }
            if (BtnCompareDockToggle != null)
            {
                BtnCompareDockToggle.IsEnabled = !busy;
            }
            if (BtnCompareSetup != null)
            {
                BtnCompareSetup.IsEnabled = !busy;
            }
            if (BtnComparePrev != null)
            {
                BtnComparePrev.IsEnabled = !busy;
            }
            if (BtnCompareNext != null)
            {
                BtnCompareNext.IsEnabled = !busy;
            }
            if (BtnCompareReport != null)
            {
                BtnCompareReport.IsEnabled = !busy;
            }
            if (BtnCompareCloud != null)
            {
                BtnCompareCloud.IsEnabled = !busy;
            }
            if (BtnCompareChangeList != null)
            {
                BtnCompareChangeList.IsEnabled = !busy;
            }
            // When busy is false, the brand and overlay buttons apply the same gates that
            // ApplyReportBrandGate and ApplyOverlayGate use, so ending an export does not enable a
            // gated button.
            if (BtnCompareBrand != null)
            {
                BtnCompareBrand.IsEnabled = !busy && FeatureGate.IsEnabled(128);
            }
            if (BtnCmpOverlay != null)
            {
                BtnCmpOverlay.IsEnabled = !busy && FeatureGate.IsEnabled(1024);
            }
            if (BtnCmpSide != null)
            {
                BtnCmpSide.IsEnabled = !busy;
            }
            if (BtnCmpSwipe != null)
            {
                BtnCmpSwipe.IsEnabled = !busy;
            }
            if (BtnCmpOnion != null)
            {
                BtnCmpOnion.IsEnabled = !busy;
            }
            if (SldCmpView != null)
            {
                // The slider stays disabled in side-by-side view even when the bar is not busy.
                SldCmpView.IsEnabled = !busy && _cmpView != CompareView.Side;
            }
            if (ChkCmpBaseA != null)
            {
                ChkCmpBaseA.IsEnabled = !busy;
            }
            if (ChkCmpBaseB != null)
            {
                ChkCmpBaseB.IsEnabled = !busy;
            }
            if (ChkCmpOnlyA != null)
            {
                ChkCmpOnlyA.IsEnabled = !busy;
            }
            if (ChkCmpOnlyB != null)
            {
                ChkCmpOnlyB.IsEnabled = !busy;
            }
        }

        /// <summary>步骤文案经 SetCompareWhat 显示到底栏。</summary>
        private void ReportStep(string text)
        {
            // Any failure in setting the text or pumping the dispatcher is swallowed, so a
            // progress message cannot abort the export. The Background-priority pump also lets
            // queued input run during the synchronous build, and that input can close the
            // comparison. This is why BuildCompareReportPdfCore calls Live() after each
            // ReportStep.
            try
            {
                SetCompareWhat(text);
                // 让出一次消息泵，底栏文字得以刷新
                base.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch
            {
            }
        }

        /// <summary>自定义对比报告封面（工程名 / 参建单位 / LOGO / 审核签章）—— Pro 功能。</summary>
        private void BtnCompareBrand_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The gate is checked here as well as through the button's enabled state.
            if (!FeatureGate.IsEnabled(128))
            {
                return;
            }
            // The modal dialog is seeded from freshly loaded settings each time, not from the
            // _cmpBrand snapshot that an export takes.
            new CoverSettingsWindow(this, ReportSettings.FromSettings(AppSettings.Load())).ShowDialog();
        }

        /// <summary>
        /// Sets both enablement and a tooltip, so a disabled button still shows why it is disabled.
        /// </summary>
        private void ApplyReportBrandGate()
        {
            if (BtnCompareBrand == null)
            {
                return;
            }
            bool flag = FeatureGate.IsEnabled(128);
            BtnCompareBrand.IsEnabled = flag;
            BtnCompareBrand.ToolTip = (object)(flag ? Localizer.T("报告封面设置：工程名 / 参建单位 / LOGO / 审核签章") : Localizer.T("报告封面自定义是 Pro 功能（需要含该功能的激活码）"));
        }

        /// <summary>
        /// Follows the same pattern as ApplyReportBrandGate, with gate 1024 applied to the overlay
        /// view button.
        /// </summary>
        private void ApplyOverlayGate()
        {
            if (BtnCmpOverlay == null)
            {
                return;
            }
            bool flag = FeatureGate.IsEnabled(1024);
            BtnCmpOverlay.IsEnabled = flag;
            BtnCmpOverlay.ToolTip = (object)(flag ? Localizer.T("分色叠图（B 侧单色化后与 A 底图叠放）") : Localizer.T("分色叠图是 Pro 功能（需要含该功能的激活码）"));
        }

        /// <summary>导出对比报告（PDF）：进度走底栏。</summary>
        private void ExportCompareReport()
        {
            // Per-export state is reset first: the logo draw-failure flag, logo image and stream
            // left from an earlier export, and the logo bytes and size.
            _cmpBrandLogoDrawFailed = false;
            DisposeBrandLogoResources();
            // Custom cover settings need both IsEnabled and IsLicensed for gate 128. Otherwise a
            // default ReportSettings is used, so the report still builds.
            bool flag = FeatureGate.IsEnabled(128) && FeatureGate.IsLicensed(128);
            _cmpBrand = flag ? ReportSettings.FromSettings(AppSettings.Load()) : new ReportSettings();
            _cmpBrandLogoPng = null;
            _cmpBrandLogoW = (_cmpBrandLogoH = 0);
            if (!string.IsNullOrWhiteSpace(_cmpBrand.LogoPath))
            {
                string detail;
                // LoadLogo returns null on failure and puts the reason in detail. The user may go
                // on without a logo. The prompt can be suppressed under the key report_no_logo and
                // passes Yes as its default result.
                _cmpBrandLogoPng = ReportSettings.LoadLogo(_cmpBrand.LogoPath, out _cmpBrandLogoW, out _cmpBrandLogoH, out detail);
                if (_cmpBrandLogoPng == null && UiMessageBox.ShowSuppressible(this, Localizer.Tf("{0}报告将不带 LOGO 导出，是否继续？", detail + "\n\n"), Localizer.T("导出对比报告"), "report_no_logo", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.Yes) != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
            }
            // The suggested name uses a yyyyMMdd_HHmm timestamp, so two exports in the same minute
            // suggest the same name.
            string text = Localizer.Tf("对比报告_{0}.pdf", DateTime.Now.ToString("yyyyMMdd_HHmm"));
            // The dialog's own overwrite prompt is turned off. The File.Exists check below asks
            // instead, using the app's message box.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = LocFilter("PDF 文档|*.pdf"),
                FileName = text,
                AddExtension = true,
                OverwritePrompt = false
            };
            if (!dialog.ShowDialog(this).GetValueOrDefault())
            {
                return;
            }
            string fileName = dialog.FileName;
            if (File.Exists(fileName))
            {
                if (UiMessageBox.Show(this, Localizer.Tf("文件 {0} 已存在，是否要替换它？", Path.GetFileName(fileName)), Localizer.T("导出对比报告"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
            }
            // A null result means success. Any other value is a user-facing reason, such as the
            // abort text returned when the comparison was closed mid-export.
            string text2 = BuildCompareReportPdf(fileName);
            if (text2 != null)
            {
                UiMessageBox.Show(this, Localizer.Tf("导出对比报告失败：{0}", text2), Localizer.T("错误"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }
            // A logo can load and still fail to draw. If _cmpBrandLogoDrawFailed is true at this
            // point, success is reported with a warning instead of the suppressible information
            // box.
            if (_cmpBrandLogoDrawFailed)
            {
                UiMessageBox.Show(this, Localizer.Tf("对比报告已导出：{0}", fileName) + "\n\n" + Localizer.T("但 LOGO 未能画入封面；请检查图片格式或重新选择。"), Localizer.T("导出对比报告"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            else
                UiMessageBox.ShowSuppressible(this, Localizer.Tf("对比报告已导出：{0}", fileName), Localizer.T("导出对比报告"), "report_done", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information, System.Windows.MessageBoxResult.OK);
        }

        /// <summary>导出期间切忙碌态：置灰工具栏、显示等待光标；_reportBusy 同时挡住重复导出。</summary>
        private string BuildCompareReportPdf(string path)
        {
            // The busy flag and toolbar state are set before any work. The finally block undoes
            // them on every exit: success, an abort string, or an exception.
            _reportBusy = true;
            SetCompareBarBusy(true);
            // The previous override cursor is saved and restored rather than reset to null, so a
            // cursor set by an outer caller survives.
            System.Windows.Input.Cursor overrideCursor = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                return BuildCompareReportPdfCore(path);
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = overrideCursor;
                SetCompareBarBusy(false);
                _reportBusy = false;
                // Logo resources are released after each build, so they live only for one export.
                // UpdateCompareLabel then refreshes the compare label after the progress messages.
                DisposeBrandLogoResources();
                UpdateCompareLabel();
            }
        }

        /// <summary>释放上一次导出留下的 LOGO 图像与流。</summary>
        private void DisposeBrandLogoResources()
        {
            // Each Dispose is wrapped on its own, so a failure on the image still lets the stream
            // be released. Both fields are nulled afterwards, so a repeat call does nothing.
            try
            {
                _cmpBrandLogoImage?.Dispose();
            }
            catch
            {
            }
            try
            {
                _cmpBrandLogoStream?.Dispose();
            }
            catch
            {
            }
            _cmpBrandLogoImage = null;
            _cmpBrandLogoStream = null;
        }

        /// <summary>
        /// Builds the cover, an optional summary, the per-page sections with crops, and the footer
        /// notes, then saves the file. Returns null on success or the shared abort message.
        /// </summary>
        private string BuildCompareReportPdfCore(string path)
        {
            // This is the single message that every early return shares.
            string Aborted() => Localizer.T("对比在导出期间被关闭，报告未生成。");
            SystemFontResolver.EnsureInstalled();
            ReportStep(Localizer.T("正在生成对比报告…"));
            // A null _cmpOpt falls back to CompareOptions.Default for the cover and footer notes.
            CompareOptions opt = _cmpOpt ?? CompareOptions.Default;
            var doc = new PdfDocument();
            doc.Info.Title = Localizer.T("文档对比报告");
            doc.Info.Creator = AppName;
            // _compareGen is captured once. Live() turns false when compare mode ends or the
            // generation moves on, which is how a closed or rerun comparison is detected between
            // stages.
            int gen = _compareGen;
            bool Live() => _compareMode && _compareGen == gen;
            // Each DiffItem is mapped to its 1-based position in _cmpItems, so the first item gets
            // number 1. The map is rebuilt on every export, so numbers always match the current
            // item list.
            if (_cmpReportNo == null)
            {
                _cmpReportNo = new Dictionary<DiffItem, int>();
            }
            _cmpReportNo.Clear();
            for (int i = 0; i < _cmpItems.Count; i++)
            {
                _cmpReportNo[_cmpItems[i]] = i + 1;
            }
            // Reported pages are the compared A pages that have a B counterpart, deduplicated and
            // sorted ascending. For example, _cmpPages {3,1,1,7} with no B page for 7 gives [1,3].
            var reported = _cmpPages.Where(BHasComparePage).Distinct().OrderBy((int p) => p).ToList();
            // Records how many reported pages exceed CmpReportMaxPages; with 5 pages over the cap
            // it stores 5, and with fewer pages than the cap it stores 0. The loop below stops
            // emitting at the cap.
            _cmpReportTruncatedPages = Math.Max(0, reported.Count - CmpReportMaxPages);
            if (!Live())
            {
                return Aborted();
            }
            BuildReportCover(doc, opt, reported.Count);
            if (!Live())
            {
                return Aborted();
            }
            // The summary depends on the count of _cmpPages, not the filtered reported list. A
            // single compared page gets no summary even if it is reported.
            if (_cmpPages.Count > 1)
            {
                BuildReportSummary(doc, reported);
            }
            int emitted = 0;
            // All page rendering runs inside one StableRenderScope. The using block disposes it
            // even when an abort returns from inside the loop.
            using (PdfNativeApi.StableRenderScope())
            {
                foreach (var pi in reported)
                {
                    // emitted is passed by ref to BuildReportPageSection, so the cap counts what
                    // that method records rather than loop passes.
                    if (emitted >= CmpReportMaxPages)
                    {
                        break;
                    }
                    if (!Live())
                    {
                        return Aborted();
                    }
                    ReportStep(Localizer.Tf("正在生成对比报告…（第 {0}/{1} 页）", emitted + 1, reported.Count));
                    // Checked again because the dispatcher pump in ReportStep may just have
                    // processed a close of the comparison.
                    if (!Live())
                    {
                        return Aborted();
                    }
                    BuildReportPageSection(doc, pi, ref emitted);
                    // The crop section gets only the diff items whose Page equals this A page
                    // index.
                    var pageItems = _cmpItems.Where((DiffItem it) => it.Page == pi).ToList();
                    BuildReportCropsSection(doc, pi, pageItems);
                }
            }
            ReportStep(Localizer.T("正在写出对比报告…"));
            if (!Live())
            {
                return Aborted();
            }
            BuildReportFooterNotes(doc, opt);
            if (!Live())
            {
                return Aborted();
            }
            // The PDF is saved to a temp path from AtomicFile.TempPathFor, flushed, and only then
            // moved onto the target. _pendingTmpFile holds the temp path for as long as that file
            // may exist.
            string save = AtomicFile.TempPathFor(path);
            _pendingTmpFile = save;
            try
            {
                doc.Save(save);
                AtomicFile.FlushToDisk(save);
                AtomicFile.ReplaceFile(save, path);
                _pendingTmpFile = null;
            }
            catch
            {
                // _pendingTmpFile is cleared only if the temp file was actually deleted. The
                // exception is rethrown to the handler in BtnCompareReport_Click.
                if (AtomicFile.TryDeleteTemp(save))
                {
                    _pendingTmpFile = null;
                }
                throw;
            }
            return null;
        }

        // ---- 导出工具 ----

        private static XFont RptFont(double size, bool bold = false)
        {
            // Uses the family from PdfCjkFamily when it returns one, otherwise Microsoft YaHei.
            return new XFont(PdfCjkFamily() ?? "Microsoft YaHei", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        }

        private static void RptFooter(XGraphics g, PdfPage page, int no)
        {
            // Prints no + 1, so callers pass a 0-based page index. The text sits 30 pt from the
            // right edge and 18 pt from the bottom.
            g.DrawString((no + 1).ToString(), RptFont(8.0), RptDim, new XPoint(page.Width.Point - 30.0, page.Height.Point - 18.0));
        }

        /// <summary>文档行：粗体文件名，下接最多两行目录路径；返回下一行的 y。</summary>
        private static double RptDocLine(XGraphics g, double x, double y, string label, string full, double right)
        {
            // Only a value containing a slash or backslash is split into file name and directory.
            // A bare name is shown whole, with no path lines. Exceptions from Path on odd input
            // are swallowed, and the unsplit text is kept.
            string @string = full ?? "";
            string text = "";
            try
            {
                if (!string.IsNullOrEmpty(full) && (full.IndexOf('\\') >= 0 || full.IndexOf('/') >= 0))
                {
                    @string = Path.GetFileName(full);
                    text = Path.GetDirectoryName(full) ?? "";
                }
            }
            catch
            {
            }
            // An empty name prints as "-" so the label is never left bare.
            if (string.IsNullOrEmpty(@string))
            {
                @string = "-";
            }
            g.DrawString(label + Localizer.T("：") + ClipDocName(@string), RptFont(10.0, true), RptInk, new XPoint(x, y));
            y += MdFlowBasePx;
            if (!string.IsNullOrEmpty(text))
            {
                // The wrap width is the span up to right minus a 12 pt indent, with a floor of 40
                // pt so a narrow column still wraps.
                double num = Math.Max(40.0, right - x - 12.0);
                List<string> list = WrapText(g, text, RptFont(8.0), num);
                // A longer directory keeps two lines, and the second is refit with an ellipsis. A
                // path that wraps to four lines prints lines one and two, and the second ends in
                // "…".
                if (list.Count > 2)
                {
                    list = list.Take(2).ToList();
                    list[1] = FitText(g, list[1] + "…", RptFont(8.0), num);
                }
                foreach (string text2 in list)
                {
                    g.DrawString(text2, RptFont(8.0), RptDim, new XPoint(x + 12.0, y));
                    y += 10.0;
                }
            }
            // The extra 4 pt leaves a gap before whatever the caller draws next.
            return y + 4.0;
        }

        /// <summary>
        /// Draws the legend using the A and B option colors and returns the y for the next block.
        /// </summary>
        private double RptLegend(XGraphics g, double x, double y, double right)
        {
            var xPen = new XPen(XColor.FromArgb((int)optColorA_R(), (int)optColorA_G(), (int)optColorA_B()), 1.2);
            var xPen2 = new XPen(XColor.FromArgb((int)optColorB_R(), (int)optColorB_G(), (int)optColorB_B()), 1.2);
            g.DrawString(Localizer.T("图例"), RptFont(9.0, true), RptHead, new XPoint(x, y));
            y += 13.0;
            // Each row advances 13 pt. The swatch starts 6 pt above the baseline, so it overlaps
            // the row's text.
            g.DrawRectangle(xPen, x + 2.0, y - 6.0, 12.0, 8.0);
            g.DrawString(Localizer.T("框 = A 侧内容（① A 独有，或 ④ 的 A 面）"), RptFont(9.0), RptDim, new XPoint(x + 19.0, y));
            y += 13.0;
            g.DrawRectangle(xPen2, x + 2.0, y - 6.0, 12.0, 8.0);
            g.DrawString(Localizer.T("框 = B 侧内容（② B 独有，或 ④ 的 B 面）"), RptFont(9.0), RptDim, new XPoint(x + 19.0, y));
            y += 13.0;
            // The explanatory note wraps at the width after the 19 pt swatch indent and uses 11 pt
            // line spacing.
            foreach (string item in WrapText(g, Localizer.T("④ 一处两只框；「区域」两侧重合，只画一只框。框角小号 = 全篇序号，与明细表「#」同源。"), RptFont(8.5), Math.Max(40.0, right - x - 19.0)))
            {
                g.DrawString(item, RptFont(8.5), RptDim, new XPoint(x + 19.0, y));
                y += 11.0;
            }
            return y + 2.0;
        }

        /// <summary>框角编号小标（与明细表「#」同源）。</summary>
        private static void DrawNoTag(XGraphics g, double x, double y, int no, XColor c)
        {
            // Items without a positive report number get no tag.
            if (no <= 0)
            {
                return;
            }
            string text = no.ToString();
            XFont font = RptFont(6.5, true);
            // The tag is the measured text width plus 2 pt padding on each side, with a fixed
            // height of 8.5 pt.
            double num = g.MeasureString(text, font).Width + 4.0;
            // 标签默认画在框顶之上；上方放不下时退到框内。
            double num2 = 8.5;
            // For a box at y = 5, 5 - 8.5 - 1 = -4.5 falls above the page, so the tag moves to y =
            // 6, just inside the box.
            double num3 = y - num2 - 1.0;
            if (num3 < 0.0)
            {
                num3 = y + 1.0;
            }
            // The fill uses the caller's color at alpha 232, so it is nearly opaque behind the
            // white number.
            g.DrawRectangle(new XSolidBrush(XColor.FromArgb(232, c)), x, num3, num, num2);
            g.DrawString(text, font, new XSolidBrush(XColors.White), new XPoint(x + 2.0, num3 + 6.6));
        }

        /// <summary>本区编号列表：10 处以内逐个列出，否则写首尾编号与总数。</summary>
        private string ReportNosText(List<DiffItem> items)
        {
            // Numbers come from ReportNo, non-positive ones are dropped, and the rest are sorted.
            // Twelve items numbered 3 to 14 give the range form with first 3, last 14 and total
            // 12. The range shows only the ends and does not imply the numbers are contiguous.
            List<int> list = (from no in items.Select(ReportNo)
                              where no > 0
                              orderby no
                              select no).ToList();
            if (list.Count == 0)
            {
                return "";
            }
            if (list.Count <= 10)
            {
                return Localizer.Tf("本页编号：{0}", string.Join(Localizer.Comma, list));
            }
            return Localizer.Tf("本页编号：第 {0}–{1} 处（共 {2} 处）", list[0], list[list.Count - 1], list.Count);
        }

        /// <summary>A 第 p 页在 B 里是否有可比的页。</summary>
        private bool BHasComparePage(int p)
        {
            // The checks run in order: drawing, then alignment map, then cross-format, then same
            // index. The first case that applies decides the result.
            if (_cmpIsDxf)
            {
                return true; // 图纸没有分页
            }
            if (_cmpMapB != null)
            {
                // A negative MapB result counts as having no partner page.
                return MapB(p) >= 0;
            }
            if (_cmpCross)
            {
                // PDF×图纸：图纸只有一张"页"
                return _cmpKindB == "pdf" ? p >= 0 && p < _cmpCountB : p == 0;
            }
            // In a plain same-index comparison, A page p matches only when B has at least p + 1
            // pages.
            return p >= 0 && p < _cmpCountB;
        }

        /// <summary>报告里把 A 页号与 B 页号一并写出（自动对齐时两者不同）。</summary>
        private string PageTitle(int pi, string sameIndexTitle, string tail)
        {
            // Without an alignment map, pages pair by index, so the caller's single-number title
            // is used unchanged.
            if (_cmpMapB == null)
            {
                return sameIndexTitle;
            }
            int q = MapB(pi);
            // Both numbers print 1-based. For example, pi 4 mapped to B index 6 shows A page 5 and
            // B page 7.
            return q < 0 ? Localizer.Tf("A 第 {0} 页 · B 无对应页 · {1}", pi + 1, tail) : Localizer.Tf("A 第 {0} 页 ↔ B 第 {1} 页 · {2}", pi + 1, q + 1, tail);
        }

        /// <summary>放不下时截断并补省略号（二分找最长能放下的前缀）。</summary>
        private static string FitText(XGraphics g, string s, XFont f, double maxW)
        {
            // Empty input or a width of 1 pt or less returns the text unchanged, with null
            // returned as "".
            if (string.IsNullOrEmpty(s) || maxW <= 1.0)
            {
                return s ?? "";
            }
            if (g.MeasureString(s, f).Width <= maxW)
            {
                return s;
            }
            // Binary search over prefix lengths 1 to Length - 1 finds the longest prefix that fits
            // once trimmed and given "…". If no prefix fits, a lone "…" is returned.
            int lo = 1;
            int hi = s.Length - 1;
            int best = 0;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                string candidate = s.Substring(0, mid).TrimEnd() + "…";
                if (g.MeasureString(candidate, f).Width <= maxW)
                {
                    best = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return best <= 0 ? "…" : s.Substring(0, best).TrimEnd() + "…";
        }

        /// <summary>按宽度逐字折行；字母数字串尽量不从中间劈开。</summary>
        private static List<string> WrapText(XGraphics g, string text, XFont f, double maxW)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                // Empty text yields one empty line, so callers always get a line back. A width of
                // 1 pt or less returns the text unbroken.
                lines.Add("");
                return lines;
            }
            if (maxW <= 1.0)
            {
                lines.Add(text);
                return lines;
            }
            var line = new StringBuilder(text.Length);
            double lineWidth = 0.0;
            int wordStart = -1; // 行尾所在词的起点；-1 = 行尾不在词里
            foreach (char ch in text)
            {
                // Each character is measured alone and the widths are summed, so spacing between
                // characters is not measured.
                double chWidth = g.MeasureString(ch.ToString(), f).Width;
                // A break happens only when the line already has text, so a single character wider
                // than maxW still takes its own line and the loop moves on.
                if (lineWidth + chWidth > maxW && line.Length > 0)
                {
                    int cut = line.Length;
                    // If the overflow character and the last character on the line are both word
                    // characters, and the word started after position 0, the cut moves back to the
                    // word start. With room for 10 characters, "see ABC-1234" breaks as "see " /
                    // "ABC-1234". A word that fills the whole line is split instead.
                    if (IsWordChar(ch) && IsWordChar(line[line.Length - 1]) && wordStart > 0)
                    {
                        cut = wordStart;
                    }
                    lines.Add(line.ToString(0, cut));
                    string carry = line.ToString(cut, line.Length - cut);
                    line.Clear();
                    line.Append(carry);
                    lineWidth = 0.0;
                    wordStart = -1;
                    // The carried text's width and word start are recomputed, so the next overflow
                    // test and word cut start from the new line.
                    for (int i = 0; i < carry.Length; i++)
                    {
                        lineWidth += g.MeasureString(carry[i].ToString(), f).Width;
                        if (IsWordChar(carry[i]))
                        {
                            if (wordStart < 0)
                            {
                                wordStart = i;
                            }
                        }
                        else
                        {
                            wordStart = -1;
                        }
                    }
                }
                if (IsWordChar(ch))
                {
                    if (wordStart < 0)
                    {
                        wordStart = line.Length;
                    }
                }
                else
                {
                    wordStart = -1;
                }
                line.Append(ch);
                lineWidth += chWidth;
            }
            if (line.Length > 0)
            {
                lines.Add(line.ToString());
            }
            return lines;
        }

        private static bool IsWordChar(char c)
        {
            // ASCII letters and digits plus . - # % / : _ count as word characters, so tokens like
            // A-101, 25% or a/b stay together. CJK characters are not word characters, so Chinese
            // text can break after any character.
            return (c >= '0' && c <= '9')
                || (c >= 'a' && c <= 'z')
                || (c >= 'A' && c <= 'Z')
                || c == '.' || c == '-' || c == '#' || c == '%' || c == '/' || c == ':' || c == '_';
        }

        /// <summary>本次比较的局限说明（范围、对齐、上限、跳过的对象），逐条成句。</summary>
        private List<string> BuildCompareCaveats()
        {
            var list = new List<string>();
            // Scope sentences need _cmpOpt. The other sentences read flags and counters from the
            // comparison, and each is added only when its flag is set or its count is positive.
            CompareOptions opt = _cmpOpt;
            if (opt != null)
            {
                // CurrentPage scope is reported only when at most one page was compared.
                if (opt.Scope == PageScope.CurrentPage && _cmpPages.Count <= 1)
                {
                    list.Add(Localizer.T("只比较了当前页"));
                }
                else if (opt.Scope == PageScope.CustomPages && _cmpPages.Count > 0)
                {
                    list.Add(Localizer.Tf("只比较了指定页面（{0} 页）", _cmpPages.Count));
                }
            }
            if (_cmpPageSpecIgnored)
            {
                list.Add(Localizer.T("指定页面超出 A 的范围，已改为全部页"));
            }
            if (_cmpPageSpecDropped != null && _cmpPageSpecDropped.Count > 0)
            {
                list.Add(Localizer.Tf("指定页面有没比的页：{0}", PageSegmentsText(_cmpPageSpecDropped)));
            }
            if (_cmpAlignFailed)
            {
                list.Add(Localizer.T("自动对齐失败，已退回同序号比较"));
            }
            // With an alignment map, extra B pages are described as unmatched and split by whether
            // they fell outside the scanned range. Without a map, they are simply reported as not
            // compared.
            if (_cmpMapB != null)
            {
                if (_cmpAlignMoved.Count > 0)
                {
                    list.Add(Localizer.Tf("页序有调整：{0} 对页判为「被移动」", _cmpAlignMoved.Count));
                }
                if (_cmpAlignLowConf)
                {
                    list.Add(Localizer.T("自动对齐把握不大，请核对配对表或改用页偏移"));
                }
                if (_cmpExtraB > 0)
                {
                    list.Add(_cmpUnmappedBOutOfRange > 0
                        ? Localizer.Tf("B 有 {0} 页在 A 里没有对应页；本次只扫了部分页，其中 {1} 页在扫描范围之外，未记为「B 独有」", _cmpExtraB, _cmpUnmappedBOutOfRange)
                        : Localizer.Tf("B 有 {0} 页在 A 里没有对应页（整页记为「B 独有」）", _cmpExtraB));
                }
            }
            else if (_cmpExtraB > 0)
            {
                list.Add(Localizer.Tf("B 另有 {0} 页未比较", _cmpExtraB));
            }
            if (_cmpTruncated)
            {
                list.Add(Localizer.T("差异清单已达上限"));
            }
            if (_cmpFailedPages.Count > 0)
            {
                list.Add(FailedPagesText());
            }
            if (_cmpGeomMismatchPages.Count > 0)
            {
                list.Add(Localizer.Tf("{0} 页页幅或旋转不一致", _cmpGeomMismatchPages.Count));
            }
            if (_cmpTextUnreadable > 0)
            {
                list.Add(Localizer.Tf("{0} 个文字对象取不出内容", _cmpTextUnreadable));
            }
            if (_cmpFormDepthSkipped > 0)
            {
                list.Add(Localizer.Tf("{0} 个 Form 容器未下钻", _cmpFormDepthSkipped));
            }
            if (_cmpPathSegTruncated > 0)
            {
                list.Add(Localizer.Tf("{0} 条路径只比了前 4096 段", _cmpPathSegTruncated));
            }
            if (_cmpPathBudgetSkipped > 0)
            {
                list.Add(Localizer.Tf("{0} 条路径超出每页 {1} MB 字节预算未参与", _cmpPathBudgetSkipped, 256));
            }
            if (_cmpPixelPairsSkipped > 0)
            {
                list.Add(Localizer.Tf("{0} 对图片未做像素比对（每页上限 {1} 对）", _cmpPixelPairsSkipped, ComparePixelPairsPerPage));
            }
            if (_cmpObjTypeSkipped > 0)
            {
                list.Add(Localizer.Tf("{0} 个非文字/图片/矢量对象未参与", _cmpObjTypeSkipped));
            }
            if (_cmpDxfUnsupported > 0)
            {
                list.Add(Localizer.Tf("{0} 个图纸对象未参与", _cmpDxfUnsupported));
            }
            return list;
        }

        /// <summary>B 多出页的说明；没有多出页或图纸×PDF 比较时为 null。</summary>
        private string ExtraBPagesNote()
        {
            // Returns null when B has no extra pages or the comparison is cross-format. Otherwise
            // the wording follows whether an alignment map exists, mirroring the matching caveat
            // in BuildCompareCaveats.
            if (_cmpExtraB <= 0 || _cmpCross)
            {
                return null;
            }
            if (_cmpMapB != null)
            {
                return _cmpUnmappedBOutOfRange > 0
                    ? Localizer.Tf("B 另有 {0} 页在 A 里没有对应页，其中 {1} 页在扫描范围之外、未记为「B 独有」（见配对表）。", _cmpExtraB, _cmpUnmappedBOutOfRange)
                    : Localizer.Tf("B 另有 {0} 页在 A 里没有对应页，已整页记为「B 独有」（见配对表）。", _cmpExtraB);
            }
            return Localizer.Tf("B 比 A 多 {0} 页，多出的页没有对应页可叠，未参与比较。", _cmpExtraB);
        }
    }
}
