/*
 * Builds the cover page and the per-page summary page of a document-comparison report as A4 pages
 * added to a PdfSharp document, drawing from comparison state held in fields (counts, diff items,
 * scanned pages, page mapping, brand layout). The cover moves a vertical cursor down the page and
 * checks it against a computed bottom bound. Content that does not fit is skipped or cut, and a
 * short note on the cover says so. The summary page lists one row per scanned page until the page
 * runs out of room. Each method stamps its footer with doc.PageCount - 1, the index of the page it
 * just appended, so it expects that page to still be the last one when the footer is drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Licensing;
using PdfTools;
using Rendering;

namespace TelraNia
{
    /// <summary>文档对比报告（封面 + 逐页 + 汇总）。</summary>
    public partial class MainWindow
    {
        /// <summary>
        /// pagesWithItems is used only in the truncation line, where it is reported next to
        /// CmpReportMaxPages.
        /// </summary>
        private void BuildReportCover(PdfDocument doc, CompareOptions opt, int pagesWithItems)
        {
            PdfPage cover = doc.AddPage();
            cover.Size = PageSize.A4;
            // When FeatureGate.B(128) passes, the layout comes from _cmpBrand, sized to the page
            // and told whether a logo PNG exists. Otherwise an empty layout with only the page
            // width is used.
            var coverLay = FeatureGate.B(128)
                ? LayoutBuilder.Create(_cmpBrand, cover.Width.Point, cover.Height.Point,
                    _cmpBrandLogoPng != null,
                    _cmpBrandLogoW, _cmpBrandLogoH)
                : LayoutBuilder.CreateEmpty(cover.Width.Point);
            List<string> caveatList = BuildCompareCaveats();
            // An empty caveat list yields an empty string, and caveats.Length == 0 is what later
            // allows the green "identical" verdict.
            string caveats = caveatList.Count == 0 ? "" : string.Join(Localizer.Semi, caveatList);
            using (XGraphics g = XGraphics.FromPdfPage(cover))
            {
                // Body text must end 26 pt above the signature box, or, without one, 48 pt plus
                // MdFlowBasePx above the page bottom.
                double contentBottom = coverLay.SignBox.HasValue
                    ? coverLay.SignBox.Value.Y - 26
                    : cover.Height.Point - 48 - MdFlowBasePx;
                bool clipped = false;
                // 封面正文逐行排（PdfMain 里带 ref 状态的那份），排不下的记进 clipped。
                double DrawWrappedText(string text, XFont font, XBrush brush, double yy, double lineH, int maxLines = 0)
                {
                    var cs = new CoverState { Layout = coverLay };
                    var cd = new CoverDrawing { Graphics = g };
                    var cl = new ClipState { clipped = clipped, contentBottom = contentBottom };
                    yy = MainWindow.DrawWrappedText(text, font, brush, yy, lineH, maxLines, ref cs, ref cd, ref cl);
                    clipped = cl.clipped;
                    return yy;
                }
                double rcy = 64;
                g.DrawString(Localizer.T("文档对比报告"), RptFont(20, true), RptHead, new XPoint(48, rcy));
                // The body starts at whichever is lower on the page: 98 pt or the layout's
                // TextTop.
                rcy = Math.Max(98.0, coverLay.TextTop);
                for (int li = 0; li < coverLay.Lines.Count; li++)
                {
                    // Only the first layout line can be the project line, drawn larger, bold and
                    // with a 21 pt line height.
                    bool sub = li == 0 && coverLay.FirstLineIsProject;
                    rcy = DrawWrappedText(coverLay.Lines[li], RptFont(sub ? 12 : 9.5, sub), sub ? RptHead : RptDim, rcy, sub ? 21 : 15);
                }
                if (coverLay.Lines.Count > 0) rcy += 9;
                rcy = DrawWrappedText(DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RptFont(10, false), RptDim, rcy, MdFlowBasePx);
                rcy += 12;
                string nameA = string.IsNullOrEmpty(_openedFilePath) ? Localizer.T("未保存的文档") : _openedFilePath;
                string nameB = string.IsNullOrEmpty(_cmpFileB) ? "-" : _cmpFileB;
                double coverRight = cover.Width.Point - 48;
                // Each document line needs 40 pt of room. If that room is missing, the line is
                // dropped entirely rather than wrapped, and clipped is set.
                if (rcy + 40 <= contentBottom)
                    rcy = RptDocLine(g, 48, rcy, Localizer.T("A（当前文档）"), nameA, coverRight); else clipped = true;
                if (rcy + 40 <= contentBottom)
                    rcy = RptDocLine(g, 48, rcy, Localizer.T("B（第 2 份文档）"), nameB, coverRight); else clipped = true;
                rcy += 10;
                string cmpUnit = _cmpCross ? Localizer.T("渲染像素（跨格式）") : _cmpIsDxf ? Localizer.T("对象配对（图纸）") : Localizer.T("对象配对（PDF）");
                // The first matching case wins: current page, then custom page spec, then (only
                // when a B-page map exists) offset or content alignment, else same-numbered pages.
                string scopeText =
                    opt.Scope == PageScope.CurrentPage
                        ? Localizer.T("仅当前页")
                        : opt.Scope == PageScope.CustomPages
                            ? Localizer.Tf("指定页面（{0}）", opt.PageSpec)
                            : _cmpMapB != null
                                ? (opt.PageMap == PageMapMode.Offset
                                    ? Localizer.Tf("全部页面（B 页 = A 页 + {0}）", opt.PageOffset)
                                    : Localizer.T("全部页面（按内容自动对齐）"))
                                : Localizer.T("全部同序号页");
                // DXF comparisons always report origin alignment. The others name the anchor and
                // say whether the offset includes an automatic estimate.
                string offText = _cmpIsDxf
                    ? Localizer.Tf("对齐：图纸原点对齐；位移 ({0:0.#}, {1:0.#}) pt", opt.OffsetX, opt.OffsetY)
                    : opt.AutoAlign
                        ? Localizer.Tf("对齐：锚点 {0}；位移 ({1:0.#}, {2:0.#}) pt（含自动对齐估计值）", AnchorText(opt.Anchor), opt.OffsetX, opt.OffsetY)
                        : Localizer.Tf("对齐：锚点 {0}；手输位移 ({1:0.#}, {2:0.#}) pt", AnchorText(opt.Anchor), opt.OffsetX, opt.OffsetY);
                // The tolerance is also shown in millimetres via 25.4/72; for example, 7.2 pt
                // prints as about 2.5 mm.
                var prm = new List<string>
                {
                    Localizer.Tf("判据：{0}；位置容差 {1:0.#} pt（约 {2:0.0} mm）", cmpUnit, opt.PosTolPt, opt.PosTolPt * 25.4 / 72.0),
                    offText,
                    Localizer.Tf("范围：{0}（共扫 {1} 页）", scopeText, _cmpPages.Count),
                    _cmpCross ? Localizer.T("图片：两侧渲染成白底图后逐块比对")
                        : opt.CompareImagePixels ? Localizer.T("图片：逐张解码比内容") : Localizer.T("图片：只比尺寸，未解码比内容")
                };
                if (_cmpCross && opt.AutoAlign)
                    prm.Add(Localizer.Tf("扫描件：已启用自动对齐（按本轮扫的第 {0} 页估计）", _cmpPages.Count > 0 ? _cmpPages[0] + 1 : 1));
                if (_cmpCross && opt.ScanBw)
                    prm.Add(Localizer.T("扫描件：已启用黑白二值化判据"));
                if (_cmpMapB != null)
                    prm.Add(opt.PageMap == PageMapMode.Offset
                        ? Localizer.Tf("页面对齐：B 页 = A 页 + {0}", opt.PageOffset)
                        : Localizer.T("页面对齐：按内容自动对齐"));
                foreach (string ln in prm)
                    rcy = DrawWrappedText(ln, RptFont(9.5, false), RptDim, rcy, MdFlowBasePx);
                rcy += 6;
                // The legend is drawn only if 58 pt remain above the bottom bound.
                if (rcy + 58 <= contentBottom)
                {
                    rcy = RptLegend(g, 48, rcy, coverRight);
                    rcy += 10;
                }
                else clipped = true;
                // _cmpCounts is indexed 0 = only in A, 1 = only in B, 2 = identical, 3 = present
                // in both but different. A ④ item counts toward both sides, so rNA=3, rNB=2, rNU=1
                // prints A 4 and B 3, while the total below is 6.
                int rNA = _cmpCounts[0], rNB = _cmpCounts[1], rNU = _cmpCounts[3], rNE = _cmpCounts[2];
                rcy = DrawWrappedText(
                    Localizer.Tf("A 独有：{0} 处（① {1} + ④ {2}）　　B 独有：{3} 处（② {4} + ④ {2}）",
                        rNA + rNU, rNA, rNU, rNB + rNU, rNB),
                    RptFont(12, true), RptInk, rcy, 20);
                // Identical items count pages in cross-format pixel mode and objects otherwise.
                string sameText = _cmpCross ? Localizer.Tf("{0} 页", rNE) : Localizer.Tf("{0} 个对象", rNE);
                rcy = DrawWrappedText(
                    Localizer.Tf("都有但不同（④）：{0} 处　　完全相同（③）：{1}", rNU, sameText),
                    RptFont(12, true), RptInk, rcy, 18);
                rcy = DrawWrappedText(Localizer.T("口径：一条 ④ 同时计入 A/B 两侧，但在「共 N 处」里只算一处；「完全相同」不计入差异。"),
                    RptFont(9.0, false), RptDim, rcy, MdFlowFontMaxPx);
                // Identical items never enter the difference total.
                int rTotal = rNA + rNB + rNU;
                string conc;
                XColor cc;
                // The verdict branches are: any difference; identical content with no caveats;
                // identical content but with caveats; nothing comparable at all. Each branch has
                // its own text colour.
                if (rTotal > 0)
                {
                    conc = Localizer.Tf("结论：共发现 {0} 处差异（① {1} / ② {2} / ④ {3}）。", rTotal, rNA, rNB, rNU);
                    cc = XColor.FromArgb(0xB9, 0x1C, 0x1C);
                }
                else if (rNE > 0 && caveats.Length == 0)
                {
                    conc = _cmpCross
                        ? Localizer.Tf("结论：在像素判据下未发现差异（{0}一致）。", sameText)
                        : Localizer.Tf("结论：两份文档内容一致（{0} 完全相同）。", sameText);
                    cc = XColor.FromArgb(0x16, 0x80, 0x3D);
                }
                else if (rNE > 0)
                {
                    conc = _cmpCross
                        ? Localizer.T("结论：已比较的部分在像素判据下未发现差异，但不足以判定两份文档整体一致。")
                        : Localizer.T("结论：已比较的部分没有差异，但不足以判定两份文档整体一致。");
                    cc = XColor.FromArgb(0xA1, 0x62, 0x07);
                }
                else
                {
                    conc = Localizer.T("结论：未发现可比内容，本轮不足以判定两份文档是否一致。");
                    cc = XColor.FromArgb(0x5A, 0x60, 0x6C);
                }
                rcy = DrawWrappedText(conc, RptFont(12, true), new XSolidBrush(cc), rcy, 18);
                if (caveats.Length > 0)
                {
                    // Caveats reuse the verdict colour and are capped at 6 lines.
                    rcy = DrawWrappedText(Localizer.Tf("范围与完整性：{0}。", caveats), RptFont(9.5, false), new XSolidBrush(cc), rcy, 13, 6);
                }
                // This note appears only when detail pages were dropped from the report, and it is
                // capped at 3 lines.
                if (_cmpReportTruncatedPages > 0)
                {
                    rcy = DrawWrappedText(Localizer.Tf("报告版面：差异页共 {0} 页，本报告只画前 {1} 页的明细与对照图。", pagesWithItems, CmpReportMaxPages),
                        RptFont(9.5, false), RptDim, rcy, 13, 3);
                }
                rcy += 4;
                // The overflow note sits 12 pt above the signature box, or 36 pt above the page
                // bottom, and is cut to TextMaxWidth.
                if (clipped)
                {
                    XFont f = RptFont(8, false);
                    string cut = FitText(g, Localizer.T("（封面空间不足，部分说明从略；完整口径见末页。）"), f, coverLay.TextMaxWidth);
                    double cy = coverLay.SignBox.HasValue ? coverLay.SignBox.Value.Y - 12 : cover.Height.Point - 36;
                    g.DrawString(cut, f, RptDim, new XPoint(48, cy));
                }
                // The logo is drawn only if the layout reserved a box and PNG bytes exist. The
                // stream and image are kept in fields instead of being disposed here.
                if (coverLay.LogoBox.HasValue && _cmpBrandLogoPng != null)
                {
                    try
                    {
                        _cmpBrandLogoStream = new MemoryStream(_cmpBrandLogoPng);
                        _cmpBrandLogoImage = XImage.FromStream(_cmpBrandLogoStream);
                        var lb = coverLay.LogoBox.Value;
                        g.DrawImage(_cmpBrandLogoImage, lb.X, lb.Y, lb.Width, lb.Height);
                    }
                    catch
                    {
                        // 解不出来 → 封面上不出 logo，但整份报告照常产出。
                        _cmpBrandLogoDrawFailed = true;
                        DisposeBrandLogoResources();
                    }
                }
                // The signature box holds a label near its top and a name near its bottom, both
                // cut to SignNameMaxWidth.
                if (coverLay.SignBox is { } sbox)
                {
                    g.DrawRectangle(new XPen(XColor.FromArgb(0x94, 0xA3, 0xB8), 0.8),
                        sbox.X, sbox.Y, sbox.Width, sbox.Height);
                    g.DrawString(FitText(g, coverLay.SignLabel, RptFont(8.5, false), coverLay.SignNameMaxWidth),
                        RptFont(8.5, false), RptDim, new XPoint(sbox.X + 10, sbox.Y + 16));
                    g.DrawString(FitText(g, coverLay.SignName, RptFont(11, false), coverLay.SignNameMaxWidth),
                        RptFont(11, false), RptInk, new XPoint(sbox.X + 10, sbox.Y + sbox.Height - 14));
                }
                // The footer receives the cover's zero-based page index.
                RptFooter(g, cover, doc.PageCount - 1);
            }
        }

        // 汇总页：逐页差异个数的列表（先看这一张就知道差在哪几页）。
        private void BuildReportSummary(PdfDocument doc, List<int> pagesWithItems)
        {
            PdfPage sp = doc.AddPage();
            sp.Size = PageSize.A4;
            using (XGraphics g = XGraphics.FromPdfPage(sp))
            {
                double sx = 48;
                double syC = 56;
                double sRight = sp.Width.Point - 48;

                g.DrawString(Localizer.T("逐页汇总"), RptFont(15, true), RptHead, new XPoint(sx, syC));
                syC += 20;
                // The explanatory note wraps to the full content width at 12 pt per line.
                foreach (string ln in WrapText(g,
                             Localizer.T("「A 独有」= ① + ④，「B 独有」= ② + ④；一条 ④ 在两侧各记一次，所以三列之和大于实际处数。「完全相同」只计数、不进差异清单。"),
                             RptFont(8.5, false),
                             sRight - sx))
                {
                    g.DrawString(ln, RptFont(8.5, false), RptDim, new XPoint(sx, syC));
                    syC += 12;
                }
                syC += 6;
                // A "B page" column is inserted before the remarks column only when a B-page map
                // exists.
                bool hasB = _cmpMapB != null;
                XFont f0 = RptFont(9, false), fb = RptFont(9, true);
                string[] heads = new[] { Localizer.T("页码"), Localizer.T("A 独有"), Localizer.T("B 独有"), Localizer.T("都有但不同") }
                    .Concat(hasB ? new[] { Localizer.T("B 页") } : Array.Empty<string>())
                    .Concat(new[] { Localizer.T("备注") }).ToArray();
                // Each column starts where the previous one ended: header width plus 12, but at
                // least 52. The remarks column starts at the final cursor. If that cursor is
                // beyond sRight - CmpReportCropH, it is pulled back there, though never closer
                // than 52 pt to the previous column.
                double[] tx = new double[heads.Length];
                double cur = sx;
                for (int k = 0; k < heads.Length; k++)
                {
                    tx[k] = cur;
                    if (k == heads.Length - 1) break;
                    double wk = g.MeasureString(heads[k], fb).Width;
                    cur += Math.Max(52, wk + 12);
                    if (k == heads.Length - 2 && cur > sRight - CmpReportCropH) cur = Math.Max(tx[k] + 52, sRight - CmpReportCropH);  // 备注列保留点宽度
                }
                for (int k = 0; k < heads.Length; k++) g.DrawString(heads[k], fb, RptInk, new XPoint(tx[k], syC));
                syC += 5;
                g.DrawLine(new XPen(XColor.FromArgb(0xCB, 0xD5, 0xE1)), sx, syC, sRight, syC);
                syC += 14;

                // Sets turn the failed and geometry-mismatch page lists into quick per-row
                // lookups.
                var failedSet = new HashSet<int>(_cmpFailedPages);
                var geomSet = new HashSet<int>(_cmpGeomMismatchPages);
                XSolidBrush ibr = new XSolidBrush(XColor.FromArgb(0xB9, 0x1C, 0x1C));
                int drawn = 0;
                int totalBefore = _cmpPages.Count;
                foreach (int p in _cmpPages)
                {
                    // Rows stop once the cursor passes 60 pt above the page bottom, and drawn
                    // records how many made it.
                    if (syC > sp.Height.Point - 60) break;
                    int nA = 0, nB = 0, nU = 0;
                    // Every page rescans all diff items, so items on pages outside _cmpPages are
                    // never counted here.
                    foreach (DiffItem item in _cmpItems)
                    {
                        if (item.Page != p) continue;
                        if (item.Kind == DiffKind.OnlyInA) nA++;
                        else if (item.Kind == DiffKind.OnlyInB) nB++;
                        else if (item.Kind == DiffKind.Differ) nU++;
                    }
                    string note;
                    XSolidBrush nbr = RptInk;
                    // Remarks follow a fixed order: failed page (the whole row in red), B lacking
                    // the page, page size or rotation mismatch, then "no difference" only when all
                    // three counts are zero, otherwise blank.
                    if (failedSet.Contains(p)) { note = Localizer.T("未能对比，本页结论缺失"); nbr = ibr; }
                    else if (!BHasComparePage(p)) note = Localizer.T("B 无此页（本页只有 A）");
                    else if (geomSet.Contains(p)) note = Localizer.T("页幅或旋转不一致，按对齐后口径比较");
                    else note = (nA + nB + nU) == 0 ? Localizer.T("无差异") : "";
                    g.DrawString((p + 1).ToString(), f0, nbr, new XPoint(tx[0], syC));
                    // The A and B columns each add nU, matching the header note that a ④ counts on
                    // both sides.
                    g.DrawString((nA + nU).ToString(), f0, nbr, new XPoint(tx[1], syC));
                    g.DrawString((nB + nU).ToString(), f0, nbr, new XPoint(tx[2], syC));
                    g.DrawString(nU.ToString(), f0, nbr, new XPoint(tx[3], syC));
                    int k2 = 4;
                    // The mapped B page is shown 1-based, or as a dash when MapB returns a
                    // negative value. k2 then advances so the remarks shift one column right.
                    if (hasB) { int pb = MapB(p); g.DrawString(pb >= 0 ? (pb + 1).ToString() : "—", f0, nbr, new XPoint(tx[k2++], syC)); }
                    g.DrawString(FitText(g, note, f0, sRight - tx[k2]), f0, nbr, new XPoint(tx[k2], syC));
                    syC += 14;
                    drawn++;
                }
                // A trailer reports how many rows were dropped when the page filled before every
                // scanned page was listed.
                if (drawn < _cmpPages.Count)
                {
                    syC += 8;
                    g.DrawString(Localizer.Tf("（共 {0} 页，本表只列前 {1} 页。）", totalBefore, drawn), RptFont(8.5, false), RptDim, new XPoint(sx, syC));
                }
                // When the diff list hit its cap, per-page counts come only from the stored items
                // and can be low.
                if (_cmpTruncated)
                {
                    syC += 16;
                    foreach (string ln in WrapText(g, Localizer.T("注：差异清单已达上限，本表按已入库的条目统计，页内计数可能偏少（总计不受影响）。"),
                                 RptFont(8.5, false), sRight - sx))
                    {
                        g.DrawString(ln, RptFont(8.5, false), RptDim, new XPoint(sx, syC));
                        syC += 12;
                    }
                }
                // The footer receives the summary page's zero-based index.
                RptFooter(g, sp, doc.PageCount - 1);
            }
        }
    }
}
