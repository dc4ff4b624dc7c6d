/*
 * Writes the closing notes page of a comparison PDF report, and switches how the two compared page
 * images are shown on screen. BuildReportFooterNotes reads the counters and flags left by the last
 * comparison run (the _cmp* fields) and turns them into titled sections through one
 * PdfReportWriter. A single ReportLayout is passed by ref so that each section starts below the
 * previous one. For the views, SetCompareViewMode changes _cmpView and the layer check boxes,
 * SyncCompareViewControls mirrors that state into the toolbar, and ApplyCompareView applies clip,
 * opacity or a tinted source to the B layer and places the split line. Swipe mode saves the "only
 * A / only B" choices when it is entered and restores them when it is left, so entry and exit must
 * stay paired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PdfSharp.Pdf;
using Licensing;
using PdfTools;
using TelraNia.Widgets;

namespace TelraNia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds section one (counting rules), section two (what was not or only partly compared),
    /// section three (comparison criteria) and, when a B page map exists, an appendix with the
    /// pairing table. Most content comes from _cmp* state; opt is read only for AutoAlign and
    /// ScanBw, while the page spec and offset come from _cmpOpt.
    /// </summary>
    private void BuildReportFooterNotes(PdfDocument doc, CompareOptions opt)
    {
        var cx = new PdfReportWriter { doc = doc, owner = this };
        try
        {
            // StartPage must run before the layout is filled in, because the right margin and
            // bottom are taken from cx.page.
            cx.StartPage();

            // Margins are 48 points on each side. For example, a page 612 points wide gives right
            // = 564.
            ReportLayout da = default;
            da.left = 48;
            da.right = cx.page.Width.Point - 48;
            da.bottom = cx.page.Height.Point;
            da.ftTitle = RptFont(10, true);
            da.fBody = RptFont(9, false);
            // The index order differs from the circled numbers: index 0 is ① A-only, 1 is ②
            // B-only, 3 is ④ both-but-different, and 2 is ③ identical.
            var dc = _cmpCounts[0];
            var dg = _cmpCounts[1];
            var dh = _cmpCounts[3];
            var @do = _cmpCounts[2];

            var secList = new List<string>();
            // In cross mode, identical items are counted in pages rather than objects, so only the
            // unit in the text changes.
            secList.Add(_cmpCross ? Localizer.Tf("① A 独有 {0} 处　② B 独有 {1} 处　④ 都有但不同 {2} 处　③ 完全相同 {3} 页",
                                                       dc, dg, dh, @do)
                                        : Localizer.Tf("① A 独有 {0} 处　② B 独有 {1} 处　④ 都有但不同 {2} 处　③ 完全相同 {3} 个对象",
                                                       dc, dg, dh, @do));
            // ④ 的口径：列表里一处、但两侧 A 独有/B 独有「各算一次」。
            secList.Add(Localizer.T("条上的「A 独有」= ① + ④，「B 独有」= ② + ④：一条 ④ 在两侧各记一次。"));
            // Example: with dc = 3, dg = 2 and dh = 4 the total is 9. The bar shows A-only 7 and
            // B-only 6, because ④ is counted on both sides.
            secList.Add(Localizer.Tf("「共 {0} 处差异」= ① + ② + ④，其中 ④ 只算一处。三列之和大于它，不是算错。",
                                      dc + dg + dh));
            secList.Add(Localizer.T("③「完全相同」只计数，不进差异清单、不计入任何「独有」。"));
            secList.Add(Localizer.T("报告里的「#」与框角小号 = 全篇序号，与对比条「第 x/n 处」同源（两层都勾选时逐个相等；只勾一侧时条上会少掉一部分，序号不变）。"));
            cx.WriteSection(Localizer.T("一、计数口径"), secList, ref da);

            var notes = new List<string>();
            // 未能对比的页已整页归入某侧独有，这里交代「那些页没比过」。
            if (_cmpFailedPages.Count > 0)
            {
                // Failed page indices may repeat, so they are de-duplicated and sorted. They are
                // 0-based and printed +1. The explicit page list is added only for 4 to 10 pages;
                // otherwise only the FailedPagesText line appears.
                var failList = _cmpFailedPages.Distinct().OrderBy(x => x).ToList();
                notes.Add(Localizer.Tf("{0}；这些页没有任何结论——不是「没差异」。", FailedPagesText()));
                if (failList.Count > 3 && failList.Count <= 10)
                    notes.Add(Localizer.Tf("未能对比的页码：{0}", string.Join(Localizer.IsEnglish ? ", " : "、", failList.Select(x => (x + 1).ToString()))));
            }
            if (_cmpCross)
            {
                // In cross mode, A pages for which cx.IsNotComparePage holds are reported as
                // whole-page A-only. B's page count is clamped so it never prints below zero.
                var unmatchedA = _cmpPages.Where(cx.IsNotComparePage).ToList();
                if (unmatchedA.Count > 0)
                    notes.Add(Localizer.Tf("A 有 {0} 页在 B 里没有对应页（B 共 {1} 页），这些页整页记为「A 独有」，没有逐对象比较。",
                        unmatchedA.Count, Math.Max(0, _cmpCountB)));
                // Applies only when B is a PDF. Example: B has 20 pages and 12 A pages were
                // scanned, so 8 B pages are reported as not compared.
                if (_cmpKindB == "pdf" && _cmpCountB > _cmpPages.Count)
                {
                    notes.Add(Localizer.Tf("B 另有 {0} 页未参与比较（本轮只扫了 A 的 {1} 页）。", _cmpCountB - _cmpPages.Count, _cmpPages.Count));
                }
            }
            if (_cmpMapB != null)
            {
                // Each unmapped A page becomes a 1-based single-page segment (n, n).
                // MergePageSegments joins neighbours into ranges before PageSegmentsText formats
                // them.
                var unmatchedA = _cmpPages.Where(cx.IsUnmappedPage).Select(x => (x + 1, x + 1)).ToList();
                if (unmatchedA.Count > 0)
                    notes.Add(Localizer.Tf("A 有 {0} 页在 B 里没有对应页（{1}），这些页整页记为「A 独有」。",
                        unmatchedA.Count, PageSegmentsText(MergePageSegments(unmatchedA))));
                if (_cmpAlignLowConf) notes.Add(Localizer.T("自动对齐把握不大（没配上的一偏多），请核对附录的配对表，或改用「页偏移」手动给出 B = A + k。"));
            }
            if (_cmpAlignFailed) notes.Add(Localizer.T("自动对齐没能完成，本轮已退回「同序号比较」。"));
            // With a null _cmpOpt, the spec part of the message is printed as an empty string.
            if (_cmpPageSpecIgnored)
                notes.Add(Localizer.Tf("指定的页面范围（{0}）在 A（共 {1} 页）里没有可比的页，本轮已改为比较全部页。",
                    _cmpOpt != null ? _cmpOpt.PageSpec : "", Math.Max(0, _cmpCountA)));
            if (_cmpPageSpecDropped != null && _cmpPageSpecDropped.Count > 0)
                notes.Add(Localizer.Tf("指定的页面范围（{0}）里，第 {1} 页这一轮没比：A 没有这一页，或超出了两份文档的页数。",
                    _cmpOpt != null ? _cmpOpt.PageSpec : "", PageSegmentsText(_cmpPageSpecDropped)));
            if (_cmpGeomMismatchPages.Count > 0)
            {
                // Mismatched pages are listed one by one only up to 10. Beyond that, only their
                // count is printed.
                var gm = _cmpGeomMismatchPages.Distinct().OrderBy(x => x).ToList();
                var pageText = gm.Count <= 10
                    ? Localizer.Tf("第 {0} 页", string.Join(Localizer.IsEnglish ? ", " : "、",
                        gm.Select(x => (x + 1).ToString())))
                    : Localizer.Tf("{0} 页", gm.Count);
                notes.Add(Localizer.Tf("{0}的页幅或旋转不一致，已按锚点对齐后比较；这类页的「位置不同」可能是对齐造成的，需人工复核。", pageText));
            }
            if (_cmpTextUnreadable > 0)
                notes.Add(Localizer.Tf("{0} 个文字对象取不出内容（多为缺 ToUnicode 的嵌入字体），未参与比较。",
                    _cmpTextUnreadable));
            if (_cmpFormDepthSkipped > 0)
                notes.Add(Localizer.Tf("{0} 个嵌套超过 3 层的 Form 容器没有下钻，里面的对象未参与比较。",
                    _cmpFormDepthSkipped));
            if (_cmpPathSegTruncated > 0)
                notes.Add(Localizer.Tf("{0} 条路径段数超过 4096，只比了前 4096 段（尾部改动看不出来）。",
                    _cmpPathSegTruncated));
            if (_cmpPathBudgetSkipped > 0)
                notes.Add(Localizer.Tf("{0} 条路径的签名与点列数据量超出每页 {1} MB 的预算，未参与比较。",
                    _cmpPathBudgetSkipped, WM_KEYDOWN));
            if (_cmpPixelPairsSkipped > 0)
                notes.Add(Localizer.Tf("{0} 对图片未做像素比对：一页参与像素比对的图片对数最多 {1} 对，超出的只按几何/签名判据出条。",
                    _cmpPixelPairsSkipped, ComparePixelPairsPerPage));
            if (_cmpObjTypeSkipped > 0)
                notes.Add(Localizer.Tf("{0} 个页面对象不属于文字/图片/矢量路径三类（渐变底纹、空 Form、未知类型），未参与比较。",
                    _cmpObjTypeSkipped));
            if (_cmpDxfUnsupported > 0)
                notes.Add(Localizer.Tf("{0} 个图纸对象没能进判据（图片/图章/认不出的实体/空文本/空折线），未参与比较。",
                    _cmpDxfUnsupported));
            // The body-colouring limit is written into the text as the fixed value 4000.
            if (_cmpDxfBodyTruncated)
                notes.Add(Localizer.Tf("差异本体超过 {0} 个，超出的只画位置框、没有按对象本体着色（计数与明细不受影响）。",
                    4000));
            // ExtraBPagesNote yields null when it has nothing to report, and only a non-null
            // result is added.
            var bpgNote = ExtraBPagesNote();
            if (bpgNote != null) notes.Add(bpgNote);
            if (_cmpTruncated) notes.Add(Localizer.T("差异清单已达上限，超出的差异只计数、不列明细、不可跳转。"));
            // The total number of difference pages is rebuilt as CmpReportMaxPages plus the pages
            // that were cut.
            if (_cmpReportTruncatedPages > 0)
                notes.Add(Localizer.Tf("差异页共 {0} 页，报告版面只画了前 {1} 页的明细与对照图（屏幕上的计数与跳转不受影响）。",
                    CmpReportMaxPages + _cmpReportTruncatedPages, CmpReportMaxPages));
            // Section two is never empty: when no gap was recorded, a single line states that
            // nothing was left uncompared.
            if (notes.Count == 0) notes.Add(Localizer.T("本次没有出现「没能比较」的内容。"));
            cx.WriteSection(Localizer.T("二、本次未比较 / 只比了一部分"), notes, ref da);

            var judge = new List<string>();
            // Exactly one criteria set is written: pixel-grid rules in cross mode, entity rules
            // for DXF, or object-level rules for PDF pairs.
            if (_cmpCross)
            {
                judge.Add(Localizer.T("两侧各渲染成白底图（长边 1400px）后按块平均网格判定：单像素噪点被平均掉；成片的颜色差才算一处。"));
                judge.Add(Localizer.T("像素对比只能指出「哪一块变了」，不能指出「哪个对象变了」；「区域」条目就是这一块，不是路径对象。"));
                judge.Add(Localizer.T("B 的页幅/比例与 A 不同时按等比缩放居中，页边距差异不会被放大成整页差异；但内容本身的相对位置差仍会如实标出。"));
                judge.Add(Localizer.T("旋转按各自显示朝向渲染后比，不做第二次换算。"));
            }
            else if (_cmpIsDxf)
            {
                judge.Add(Localizer.T("文字比的是内容 + 字号 + 颜色 + 粗体 + 排列角度 + 图层；字体族与倾斜不参与。"));
                judge.Add(Localizer.T("直线比的是方向（反向视为同一条）+ 颜色 + 线宽 + 端点样式 + 图层；折线比的是相对点列 + 颜色 + 线宽 + 图层；矩形/圆/椭圆比的是形状 + 颜色 + 填充 + 线宽 + 尺寸 + 图层。"));
                judge.Add(Localizer.T("用户在图上加的标注/图形与隐藏对象都不参与——与出图口径一致；导入器不产生的实体类型（图片、图章等）同样不参与，数量见上一节。"));
            }
            else
            {
                judge.Add(Localizer.T("对象配对：文字、图片、矢量路径三类内容全量参与；按内容签名与几何位置配对，位置和内容都一致才判「相同」。"));
                judge.Add(Localizer.T("除文字、图片、矢量路径以外的页面对象（渐变底纹、空 Form、未知类型）不参与比较；有跳过时数量见上一节。「完全相同」的结论以参与比较的对象为准。"));
                judge.Add(Localizer.T("文字比的是字符串 + 字号 + 填充色；字体族、字距、倾斜/加粗不参与——同一串文字换字体不会报出。"));
                judge.Add(Localizer.T("路径比的是段序列 + 填充/描边色 + 线宽 + 填充模式；虚线样式、裁剪路径（clip）、混合模式不参与签名。"));
                judge.Add(Localizer.T("批注（/Annots）与表单域不是页面对象，不参与比较。"));
                judge.Add(Localizer.T("图片差异按块平均网格判定：单像素噪点被平均掉；扫描件整体错位可先启用「自动对齐」。"));
            }
            // The note names the first scanned page, 1-based, and falls back to page 1 when no
            // page was scanned.
            if (_cmpCross && opt.AutoAlign) judge.Add(Localizer.Tf("自动对齐：只按本轮扫的第 {0} 页估一次整体位移，后续页沿用同一组值；各页错位不同时仍需手输位移逐页核。", _cmpPages.Count > 0 ? _cmpPages[0] + 1 : 1));
            if (_cmpCross && opt.ScanBw) judge.Add(Localizer.T("扫描件：两侧先各自 Otsu 二值化再比，纸面噪点归零。"));
            judge.Add(Localizer.T("对照图每页最多画 6 处，按明细顺序取最靠前的（未必是最重要的差异）；其余处看明细表。"));
            judge.Add(Localizer.T("「完全相同」按上述判据口径统计，不保证逐字节一致。"));
            judge.Add(Localizer.T("本报告由 TelraNia 在对比现场生成，不改动两份源文件。"));
            cx.WriteSection(Localizer.T("三、判据边界"), judge, ref da);

            if (_cmpMapB != null)
            {
                // Offset mode prints the offset k from _cmpOpt; any other mode is described as
                // content-based alignment.
                var how = _cmpOpt is { PageMap: PageMapMode.Offset } ? Localizer.Tf("页面对齐：B 页 = A 页 + {0}", _cmpOpt.PageOffset) : Localizer.T("页面对齐：按内容自动对齐");
                var lines = new List<string>();
                foreach (var p in _cmpPages)
                {
                    // MapB returns a negative value for an A page that has no B partner, and that
                    // page is then listed as whole-page A-only.
                    var b = MapB(p);
                    lines.Add(b >= 0 ? Localizer.Tf("A 第 {0} 页 ↔ B 第 {1} 页", p + 1, b + 1)
                                      : Localizer.Tf("A 第 {0} 页：B 无对应页（整页记为「A 独有」）", p + 1));
                }
                if (_cmpUnmappedB != null)
                    foreach (var b in _cmpUnmappedB)
                        lines.Add(Localizer.Tf("B 第 {0} 页：A 无对应页（整页记为「B 独有」）", b + 1));
                var secFoot = new List<string>();
                secFoot.Add(Localizer.Tf("{0}，配对如下（共 {1} 条）：", how, lines.Count));
                // Only the first MbiOffType pairing lines are printed, and the rest are summarised
                // by their count. The indent is an ideographic space in Chinese and a normal space
                // in English.
                foreach (var ln in lines.Take(MbiOffType)) secFoot.Add((Localizer.IsEnglish ? " " : "　") + ln);
                if (lines.Count > MbiOffType)
                    secFoot.Add(Localizer.Tf("　……其余 {0} 条略。", lines.Count - MbiOffType));
                if (_cmpAlignMoved.Count > 0)
                {
                    // Only Item1 of each moved pair, the A page, is named in the list.
                    var mv = _cmpAlignMoved.Select(t => Localizer.Tf("A第 {0} 页", t.Item1 + 1)).ToList();
                    secFoot.Add(Localizer.Tf("其中 {0} 对页序有调整（判为「被移动」，内容仍按配对比较）：{1}", mv.Count, string.Join(Localizer.IsEnglish ? "; " : "；", mv)));
                }
                cx.WriteSection(Localizer.T("附：页面对齐配对表"), secFoot, ref da);
            }

            cx.FinishPage();
        }
        finally
        {
            cx.FinishPage();
        }
    }

    /// <summary>
    /// Maps each of the nine anchor positions to its label. Any value not listed falls back to the
    /// top-left label.
    /// </summary>
    private static string AnchorText(AnchorPosition anchor)
    {
        switch (anchor)
        {
            case AnchorPosition.TopLeft:
                return Localizer.T("左上");
            case AnchorPosition.TopCenter:
                return Localizer.T("中上");
            case AnchorPosition.TopRight:
                return Localizer.T("右上");
            case AnchorPosition.MiddleLeft:
                return Localizer.T("左中");
            case AnchorPosition.Center:
                return Localizer.T("正中");
            case AnchorPosition.MiddleRight:
                return Localizer.T("右中");
            case AnchorPosition.BottomLeft:
                return Localizer.T("左下");
            case AnchorPosition.BottomCenter:
                return Localizer.T("中下");
            case AnchorPosition.BottomRight:
                return Localizer.T("右下");
        }
        return Localizer.T("左上");
    }

    internal Color CmpOverlayTint => _cmpOverlayTint;

    /// <summary>当前比较查看模式。</summary>
    internal CompareView CompareViewMode => _cmpView;

    /// <summary>
    /// Returns the split position in host units, or 0 before layout while the width is not
    /// positive. Example: width 800 at 25% gives 200.
    /// </summary>
    private double CmpSplitX()
    {
        var w = CompareHostLayer?.ActualWidth ?? 0;
        if (w <= 0) return 0;
        return w * (_cmpSplitPct / 100.0);
    }

    private void BtnCmpSide_Click(object s, RoutedEventArgs e) => SetCompareViewMode(CompareView.Side);
    /// <summary>
    /// Pressing the Swipe button again while already in Swipe returns to Side; the Onion and
    /// Overlay buttons toggle the same way.
    /// </summary>
    private void BtnCmpSwipe_Click(object s, RoutedEventArgs e) => SetCompareViewMode(_cmpView == CompareView.Swipe ? CompareView.Side : CompareView.Swipe);
    private void BtnCmpOnion_Click(object s, RoutedEventArgs e) => SetCompareViewMode(_cmpView == CompareView.Onion ? CompareView.Side : CompareView.Onion);
    private void BtnCmpOverlay_Click(object s, RoutedEventArgs e)
    {
        // Without the gated feature, a status message is shown and the view is forced back to
        // Side, so the Overlay button does not stay checked.
        if (!FeatureGate.B(1024)) { LblStatusSel.Text = Localizer.T("分色叠图是 Pro 功能（需要含该功能的激活码）。"); SetCompareViewMode(CompareView.Side); return; }
        SetCompareViewMode(_cmpView == CompareView.Overlay ? CompareView.Side : CompareView.Overlay);
    }

    private void RowCmpOverlayColor_ColorChanged(object s, RoutedEventArgs e)
    {
        if (RowCmpOverlayColor == null) return;
        var c0 = RowCmpOverlayColor.GetColor();
        // Alpha is dropped, so only RGB changes count. Clearing the cache and its key makes
        // EnsureTintedB build a fresh tinted bitmap.
        var c = Color.FromRgb(c0.R, c0.G, c0.B);
        if (c == _cmpOverlayTint) return;
        _cmpOverlayTint = c;
        _cmpOverlayCache = null;
        _cmpOverlayKey = "";
        ApplyCompareView();
    }

    internal void SetCompareViewMode(CompareView m)
    {
        // 先算「是否从滑动模式切走」再改状态
        var leavingSwipe = _cmpView == CompareView.Swipe;
        _cmpView = m;
        var changed = false;
        // While this flag is set the check boxes are rewritten. It is cleared in finally even on
        // an exception, and SyncCompareShowFromBar then reads the final state once.
        _cmpShowBatching = true;
        try
        {
            if (m == CompareView.Swipe)
            {
                // 进入滑动模式：保存当时的只显示选择，打开两层底图、关掉只显示
                if (!_cmpSwipeOnlySaved)
                {
                    _cmpSwipeOnlySaved = true;
                    // A missing check box is recorded as checked.
                    _cmpSwipeOnlyA = ChkCmpOnlyA is null || ChkCmpOnlyA.IsChecked == true;
                    _cmpSwipeOnlyB = ChkCmpOnlyB is null || ChkCmpOnlyB.IsChecked == true;
                }
                // Swipe needs both base layers visible and both "only" filters off, so that the
                // two sides can be wiped against each other.
                changed |= SetCmpChecked(ChkCmpBaseA, true);
                changed |= SetCmpChecked(ChkCmpBaseB, true);
                changed |= SetCmpChecked(ChkCmpOnlyA, false);
                changed |= SetCmpChecked(ChkCmpOnlyB, false);
            }
            else
            {
                if (leavingSwipe)
                    changed |= RestoreSwipeOnlyLayers();
                if (m != CompareView.Side) // Side 不在此处代用户改底图选层
                {
                    changed |= SetCmpChecked(ChkCmpBaseA, true);
                    changed |= SetCmpChecked(ChkCmpBaseB, true);
                }
            }
        }
        finally { _cmpShowBatching = false; }
        SyncCompareShowFromBar();
        // Order and highlights are rebuilt only when a check box actually changed and compare mode
        // is active.
        if (changed && _compareMode) { RebuildCompareOrder(); ShowCompareHighlightsOnCurrentPage(); UpdateCompareLabel(); }
        SyncCompareViewControls();
        ApplyCompareView();
    }

    /// <summary>仅在不同时写 IsChecked；返回 true = 改过勾选。</summary>
    private static bool SetCmpChecked(CheckBox? c, bool on)
    {
        // Writes nothing when the value is unchanged, so the result reports only real changes.
        if (c is null || c.IsChecked == on) return false;
        c.IsChecked = on;
        return true;
    }

    /// <summary>退出滑动模式时恢复进滑动前的只显示选择；返回 true = 改过勾选。</summary>
    private bool RestoreSwipeOnlyLayers()
    {
        // The flag is cleared before restoring, so a second call is a no-op until Swipe saves
        // again.
        if (!_cmpSwipeOnlySaved) return false;
        _cmpSwipeOnlySaved = false;
        var a = SetCmpChecked(ChkCmpOnlyA, _cmpSwipeOnlyA);
        var b = SetCmpChecked(ChkCmpOnlyB, _cmpSwipeOnlyB);
        return a || b;
    }

    /// <summary>离开比较清空视图。</summary>
    internal void ResetCompareView()
    {
        // Saved layers are restored before _cmpView is reset, and the split line is detached from
        // the host.
        RestoreSwipeOnlyLayers();
        _cmpView = CompareView.Side;
        _cmpSplitDragging = false;
        if (_cmpSplitLine != null && CompareHostLayer != null) CompareHostLayer.Children.Remove(_cmpSplitLine);
        _cmpSplitLine = null;
        SyncCompareViewControls();
    }

    private void SyncCompareViewControls()
    {
        if (BtnCmpSide != null) BtnCmpSide.IsChecked = _cmpView == CompareView.Side;
        if (BtnCmpSwipe != null) BtnCmpSwipe.IsChecked = _cmpView == CompareView.Swipe;
        if (BtnCmpOnion != null) BtnCmpOnion.IsChecked = _cmpView == CompareView.Onion;
        if (BtnCmpOverlay != null) BtnCmpOverlay.IsChecked = _cmpView == CompareView.Overlay;
        // The slider panel is hidden in Side; the colour panel shows only in Overlay.
        if (PanelCmpViewSlider != null) PanelCmpViewSlider.Visibility = _cmpView == CompareView.Side ? Visibility.Collapsed : Visibility.Visible;
        if (PanelCmpOverlayColors != null) PanelCmpOverlayColors.Visibility = _cmpView == CompareView.Overlay ? Visibility.Visible : Visibility.Collapsed;
        if (BdCmpViewGroup != null)
        {
            var overlay = _cmpView == CompareView.Overlay;
            BdCmpViewGroup.Background = overlay ? ThemeBrushes.BrushSurfaceAlt : System.Windows.Media.Brushes.Transparent;
            BdCmpViewGroup.BorderBrush = overlay ? ThemeBrushes.BrushBorderStrong : System.Windows.Media.Brushes.Transparent;
            BdCmpViewGroup.BorderThickness = new Thickness(overlay ? 1 : 0);
            BdCmpViewGroup.CornerRadius = new CornerRadius(6);
            BdCmpViewGroup.Padding = overlay ? new Thickness(5, 4, 5, 4) : new Thickness(0);
        }
        if (SldCmpView != null)
        {
            SldCmpView.IsEnabled = _cmpView != CompareView.Side;
            // _cmpViewFilling makes SldCmpView_ValueChanged ignore this programmatic write. The
            // previous value is restored rather than set to false, so nested calls keep the outer
            // guard.
            var old = _cmpViewFilling;
            _cmpViewFilling = true;
            // One slider serves two values: the split percentage in Swipe, and the opacity
            // percentage shared by Onion and Overlay.
            try { SldCmpView.Value = _cmpView == CompareView.Swipe ? _cmpSplitPct : _cmpOnionPct; }
            finally { _cmpViewFilling = old; }
        }
        if (LblCmpViewPct != null) LblCmpViewPct.Text = _cmpView == CompareView.Swipe ? Localizer.Tf("分割 {0}%", (int)Math.Round(_cmpSplitPct)) : _cmpView == CompareView.Side ? Localizer.T("关") : Localizer.Tf("不透明度 {0}%", (int)Math.Round(_cmpOnionPct));
    }

    private void SldCmpView_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
    {
        // Writes made by SyncCompareViewControls are skipped here. Without this guard, an update
        // would loop back into ApplyCompareView.
        if (_cmpViewFilling) return;
        if (_cmpView == CompareView.Swipe) _cmpSplitPct = e.NewValue;
        else _cmpOnionPct = e.NewValue;
        ApplyCompareView();
        SyncCompareViewControls();
    }

    internal void ApplyCompareView()
    {
        var host = CompareHostLayer;
        var cw = host?.ActualWidth ?? 0;
        var ch = host?.ActualHeight ?? 0;
        // All B-layer adjustments need the B base element; without it, only the split line is
        // handled.
        if (_cmpBaseBEl is FrameworkElement bF)
        {
            if (_cmpView == CompareView.Swipe && cw > 0)
            {
                RestoreBSource();
                // Example: cw = 1000 at 40% gives sx = 400. With B at el = 100 and width 800,
                // showW = 500, so the clip starts at 300 in B's own coordinates. If B ends left of
                // the split, an empty clip hides it.
                var sx = cw * (_cmpSplitPct / 100.0);
                var el = Canvas.GetLeft(bF); if (double.IsNaN(el)) el = 0;
                var w = bF.Width > 0 ? bF.Width : cw;
                var showW = Math.Max(0, el + w - sx);// B 向右伸出的部分（这一块左边是它的 X=0）
                var cH = bF.Height > 0 ? bF.Height : ch;
                bF.Clip = showW > 0.5
                    ? new RectangleGeometry(new Rect(sx - el, 0, showW, Math.Max(1, cH)))
                    : new RectangleGeometry(new Rect(0, 0, 0, 0));
                bF.Opacity = 1;
            }
            else if (_cmpView == CompareView.Onion)
            {
                RestoreBSource();
                bF.Clip = null;
                bF.Opacity = Math.Max(0, Math.Min(1, _cmpOnionPct / 100.0));
            }
            else if (_cmpView == CompareView.Overlay)
            {
                bF.Clip = null;
                var overlayBmp = EnsureTintedB();
                if (overlayBmp is not null && bF is Image overlayImg)
                {
                    // The original source is saved only on the first overlay apply, so later
                    // applies do not replace it with the tinted bitmap. RestoreBSource in the
                    // other modes puts it back.
                    if (!_cmpOverlayApplied) _cmpRestoreSource = overlayImg.Source;
                    overlayImg.Source = overlayBmp;
                    _cmpOverlayApplied = true;
                }
                bF.Opacity = Math.Max(0, Math.Min(1, _cmpOnionPct / 100.0));
            }
            else
            {
                RestoreBSource();
                bF.Clip = null;
                // In Side, B is drawn at half opacity when _cmpShow[0] is set.
                bF.Opacity = _cmpShow[0] ? 0.5 : 1;
            }
        }
        // 滑块线只在滑动模式下显示；其他模式从宿主层移除
        if (_cmpView == CompareView.Swipe && host != null && cw > 0 && ch > 0)
        {
            // The split line is created lazily, ignores hit testing, and its X is rounded to a
            // whole unit.
            if (_cmpSplitLine == null) { _cmpSplitLine = new Rectangle { Width = FillRuleThickPt, Fill = new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xD8)), IsHitTestVisible = false }; }
            if (!host.Children.Contains(_cmpSplitLine)) host.Children.Add(_cmpSplitLine);
            _cmpSplitLine.Height = ch;
            Canvas.SetLeft(_cmpSplitLine, Math.Round(cw * (_cmpSplitPct / 100.0)));
            Canvas.SetTop(_cmpSplitLine, 0);
        }
        else if (_cmpSplitLine != null && host != null) host.Children.Remove(_cmpSplitLine);
    }

    private void RaiseCompareSplitLineTop()
    {
        // Removing and re-adding the line moves it to the end of Children, so it draws above
        // anything added later. Outside Swipe, or when the line is not attached, nothing is done.
        if (_cmpView != CompareView.Swipe || _cmpSplitLine == null) return;
        var host = CompareHostLayer;
        if (host == null || !host.Children.Contains(_cmpSplitLine)) return;
        host.Children.Remove(_cmpSplitLine);
        host.Children.Add(_cmpSplitLine);
    }
}
