/*
 * Lays out two report sections for one A page index with PdfSharp. BuildReportPageSection adds an
 * A4 page with a thumbnail of the A page, numbered colored boxes over it, a legend, and a wrapped
 * detail table that can spill onto continuation pages. BuildReportCropsSection adds pages with up
 * to six items, each shown as an A crop and a B crop side by side. Crops are rendered with native
 * page handles loaded for the section. When a side comes back null, it is cut from full-page
 * renders with CropRegion instead. Item numbers come from the _cmpReportNo map, and box colors
 * come from the compare options, falling back to CompareOptions.Default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Licensing;

namespace TelraNia
{
    public partial class MainWindow
    {
        /// <summary>BuildReportPageSection 明细表的排版位置与表头字体。</summary>
        private sealed class ColumnLayout
        {
            /// <summary>
            /// left and right are the horizontal margins in points; BuildReportPageSection sets
            /// them to 48 and to page width minus 48.
            /// </summary>
            public double left;
            public double right;
            /// <summary>
            /// BaselineY is the running baseline shared by the table loop and DrawHeader; every drawn line
            /// moves it down, and a continuation page resets it to 56.
            /// </summary>
            public double BaselineY;
            /// <summary>
            /// Font is the bold 8.5pt header font that DrawHeader uses for all three column titles.
            /// </summary>
            public XFont Font;
            /// <summary>
            /// txNo, txKind and txText are the x positions of the No., type and content columns:
            /// left + 0, + 34 and + 92.
            /// </summary>
            public double txNo;
            public double txKind;
            public double txText;
        }
        // ---------- 差异报告：按 A（确认稿）的「页」重组 ----------
        //  条目 No.：全文续号（与下方「第 k 处」一致）。

        private void BuildReportPageSection(
            PdfDocument doc, int pi, ref int drawnPages)
        {
            // Only items whose A page equals pi belong to this section. An empty list adds no page
            // and leaves drawnPages unchanged.
            var items = _cmpItems.Where(x => x.PageA == pi).ToList();
            if (items.Count == 0) return;

            // 页尺寸
            if (!TryGetComparePageSize(pi, out double wa, out double ha)) return;
            // The negated comparisons also reject NaN sizes, which a plain <= 0 test would let
            // through.
            if (!(wa > 0) || !(ha > 0)) return;

            // 新 PDF 页
            var page = doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            // Only this first page of the section is counted. Continuation pages added by the
            // table loop never increment drawnPages, which is later compared with
            // CmpReportMaxPages.
            drawnPages++;

            // 缩小页：最长边约 1000 像素
            double scale = 1000.0 / Math.Max(wa, ha);
            // The longer side becomes 1000 pixels. For example, a 595×842 A page gives scale ≈
            // 1.188 and a 707×1000 thumbnail. Math.Max(1, …) keeps a very thin page at least 1
            // pixel wide.
            int thumbW = Math.Max(1, (int)Math.Round(wa * scale));
            int thumbH = Math.Max(1, (int)Math.Round(ha * scale));

            BitmapSource thumb = null;
            // A render exception is swallowed. A null thumb then selects the placeholder box below
            // instead of aborting the page.
            try { thumb = RenderCrossA(pi, thumbW, thumbH); } catch { }

            // These disposables are declared outside the try so finally can release them. g may be
            // replaced by a continuation page's graphics before that happens.
            MemoryStream imgStream = null;
            XImage xImg = null;
            XGraphics g = null;
            try
            {
                g = XGraphics.FromPdfPage(page);

                // 排版参数
                var dr = new ColumnLayout();
                // The margins are kept both as locals and in dr, so the thumbnail code, the legend
                // and the table share them.
                double left = dr.left = 48, right = dr.right = page.Width.Point - 48;
                double ty = dr.BaselineY = 50;

                // The three counts feed the summary line under the title. Any other kinds are not
                // counted there.
                int ca = items.Count(x => x.Kind == DiffKind.OnlyInA);
                int cb = items.Count(x => x.Kind == DiffKind.OnlyInB);
                int cm = items.Count(x => x.Kind == DiffKind.Differ);

                g.DrawString(PageTitle(pi, Localizer.Tf("第 {0} 页 · {1} 处差异", pi + 1, items.Count), Localizer.Tf("{0} 处差异", items.Count)),
                    RptFont(13, true), RptHead, new XPoint(left, ty));
                ty += 15;
                g.DrawString(Localizer.Tf("A 独有 {0}　B 独有 {1}　都有但不同 {2}", ca, cb, cm),
                    RptFont(8.5), RptDim, new XPoint(left, ty));
                ty += 13;
                // 本页条目 No. 列表（与下方「第 k 处」续号一致）
                string nosText = ReportNosText(items);
                // An empty number list skips the line and its 14pt advance.
                if (nosText.Length > 0)
                {
                    g.DrawString(nosText, RptFont(8), RptDim, new XPoint(left, ty));
                    ty += 14;
                }
                ty += 2;

                // 缩略图与叠框（按缩小页坐标）
                double imgW = 0, imgH = 0, imgX = left, imgY = ty;
                bool hasImg = thumb != null;
                if (hasImg)
                {
                    // The WPF bitmap is PNG-encoded into memory and loaded as an XImage from that
                    // stream. Both are kept until finally.
                    imgStream = new MemoryStream();
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(thumb));
                    enc.Save(imgStream);
                    imgStream.Position = 0;
                    xImg = XImage.FromStream(imgStream);

                    // The thumbnail is fitted into 300×350 points, keeping its aspect. The
                    // 707×1000 example first gives 300×424; that exceeds 350, so height becomes
                    // 350 and width 350·707/1000 ≈ 247.5.
                    imgW = 300;
                    imgH = imgW * thumb.PixelHeight / Math.Max(1, thumb.PixelWidth);
                    if (imgH > 350) { imgH = 350; imgW = imgH * thumb.PixelWidth / Math.Max(1, thumb.PixelHeight); }

                    g.DrawImage(xImg, imgX, imgY, imgW, imgH);
                    g.DrawRectangle(new XPen(XColor.FromArgb(148, 163, 184), 1.0), imgX, imgY, imgW, imgH);
                }

                // 框色：取自比较选项
                XColor groupAColor = XColor.FromArgb(optColorA_R(), optColorA_G(), optColorA_B());
                XColor groupBColor = XColor.FromArgb(optColorB_R(), optColorB_G(), optColorB_B());
                var penA = new XPen(groupAColor, 1.2);
                var penB = new XPen(groupBColor, 1.2);

                if (hasImg && imgW > 0 && imgH > 0)
                {
                    // relX and relY map A page points to thumbnail points. For example, BoxA.X =
                    // 100 on a 595pt page with imgW 247.5 lands 41.6pt right of imgX.
                    double relX = imgW / Math.Max(1, wa);
                    double relY = imgH / Math.Max(1, ha);

                    // Boxes are drawn only for the first CmpReportMaxRows items, the same items
                    // that get table rows.
                    foreach (var it in items.Take(CmpReportMaxRows))
                    {
                        int no = ReportNo(it);
                        // Region items are outlined in B's color when only in B and in A's color
                        // otherwise. They continue, so they never get a second box.
                        if (it.Content == ContentKind.Region)
                        {
                            bool addInB = it.Kind == DiffKind.OnlyInB;
                            var pen = addInB ? penB : penA;
                            var fill = addInB ? groupBColor : groupAColor;
                            double rx = imgX + it.BoxA.X * relX;
                            double ry = imgY + it.BoxA.Y * relY;
                            // FillRuleThickPt is the minimum side, so zero-size or hairline boxes
                            // stay visible on the thumbnail.
                            double rw = Math.Max(FillRuleThickPt, it.BoxA.Width * relX);
                            double rh = Math.Max(FillRuleThickPt, it.BoxA.Height * relY);
                            g.DrawRectangle(pen, rx, ry, rw, rh);
                            DrawNoTag(g, rx, ry, no, fill);
                            continue;
                        }
                        // OnlyInB items are placed from BoxA but drawn with the B pen and tagged
                        // in B's color.
                        if (it.Kind == DiffKind.OnlyInB)
                        {
                            double rx = imgX + it.BoxA.X * relX;
                            double ry = imgY + it.BoxA.Y * relY;
                            double rw = Math.Max(FillRuleThickPt, it.BoxA.Width * relX);
                            double rh = Math.Max(FillRuleThickPt, it.BoxA.Height * relY);
                            g.DrawRectangle(penB, rx, ry, rw, rh);
                            DrawNoTag(g, rx, ry, no, groupBColor);
                            continue;
                        }

                        // OnlyInA and Differ items get a tagged A box. Only Differ items go on to
                        // a second, untagged box from BoxB.
                        double xA = imgX + it.BoxA.X * relX;
                        double yA = imgY + it.BoxA.Y * relY;
                        double wA = Math.Max(FillRuleThickPt, it.BoxA.Width * relX);
                        double hA = Math.Max(FillRuleThickPt, it.BoxA.Height * relY);
                        g.DrawRectangle(penA, xA, yA, wA, hA);
                        DrawNoTag(g, xA, yA, no, groupAColor);

                        if (it.Kind != DiffKind.Differ) continue;
                        // BoxB is mapped with the same relX/relY as BoxA, so it lands in A-page
                        // thumbnail coordinates.
                        double xB = imgX + it.BoxB.X * relX;
                        double yB = imgY + it.BoxB.Y * relY;
                        double wB = Math.Max(FillRuleThickPt, it.BoxB.Width * relX);
                        double hB = Math.Max(FillRuleThickPt, it.BoxB.Height * relY);
                        g.DrawRectangle(penB, xB, yB, wB, hB);
                    }
                }
                else
                {
                    // 渲染失败：占位提示
                    g.DrawRectangle(new XPen(XColor.FromArgb(203, 213, 225), 0.8),
                        imgX, imgY, 300, 34);
                    g.DrawString(Localizer.T("（本页渲染图未能生成，只有明细，没有叠框图）"), RptFont(8), RptDim,
                        new XPoint(imgX + 6, imgY + 21));
                    // imgH is set to the 34pt placeholder height so the table starts under it.
                    imgH = 34;
                }

                // 右侧颜色图例
                if (hasImg)
                {
                    // The legend starts 16pt right of the thumbnail. legW has a 40pt floor so
                    // WrapText still gets a positive width when the image nears the right margin.
                    double legX = imgX + imgW + 16;
                    double legY = imgY + 4;
                    double legW = Math.Max(40, right - legX);
                    g.DrawString(Localizer.T("框的颜色"), RptFont(8.5, true), RptHead, new XPoint(legX, legY));
                    legY += 13;
                    // Each swatch is a 9×7 outline placed 6pt above the label's baseline so it
                    // sits beside the text.
                    g.DrawRectangle(penA, legX, legY - 6, 9, 7);
                    g.DrawString(Localizer.T("A 侧内容"), RptFont(8.5), RptDim, new XPoint(legX + 14, legY));
                    legY += 13;
                    g.DrawRectangle(penB, legX, legY - 6, 9, 7);
                    g.DrawString(Localizer.T("B 侧内容"), RptFont(8.5), RptDim, new XPoint(legX + 14, legY));
                    legY += 18;
                    foreach (string w in WrapText(g, Localizer.T("框按对齐后的 A 页坐标画，"), RptFont(8), legW))
                    {
                        g.DrawString(w, RptFont(8), RptDim, new XPoint(legX, legY));
                        legY += 10;
                    }
                    foreach (string w in WrapText(g, Localizer.T("B 的框已叠加位移。"), RptFont(8), legW))
                    {
                        g.DrawString(w, RptFont(8), RptDim, new XPoint(legX, legY));
                        legY += 12;
                    }
                    foreach (string w in WrapText(g, Localizer.T("框角小号 = 全篇第几处"), RptFont(8), legW))
                    {
                        g.DrawString(w, RptFont(8), RptDim, new XPoint(legX, legY));
                        legY += 10;
                    }
                }

                // ---- 条目列表（图下方；截断）----
                dr.BaselineY = imgY + Math.Max(imgH, 0) + 16;
                var fTitle2 = RptFont(8.5);
                var fKind2 = RptFont(8);
                var fb = dr.Font = RptFont(8.5, true);

                dr.txNo = left + 0;
                dr.txKind = left + 34;
                dr.txText = left + 92;
                // w2 is the wrap width for both detail and position text, from the content column
                // to the right margin.
                double w2 = right - dr.txText;

                // 表头
                void DrawHeader()
                {
                    // DrawHeader reads g and dr when called, so after a page break it draws on the
                    // new page at the reset baseline.
                    g.DrawString(Localizer.T("页 No."), dr.Font, RptHead, new XPoint(dr.txNo, dr.BaselineY));
                    g.DrawString(Localizer.T("类型"), dr.Font, RptHead, new XPoint(dr.txKind, dr.BaselineY));
                    g.DrawString(Localizer.T("内容"), dr.Font, RptHead, new XPoint(dr.txText, dr.BaselineY));
                    dr.BaselineY += 12;
                }
                DrawHeader();

                int rows = 0;
                // rows ends as the number of items listed, capped at CmpReportMaxRows. The
                // overflow note compares it with items.Count.
                for (; rows < items.Count && rows < CmpReportMaxRows; rows++)
                {
                    var it = items[rows];
                    var tLines = WrapText(g, it.DetailText(), fTitle2, w2);
                    string kl = it.PositionText();
                    var kLines = string.IsNullOrEmpty(kl) ? null : WrapText(g, kl, fKind2, w2);
                    // needed counts wrapped lines, and the break test below treats each as 11pt.
                    // Position lines actually advance 10pt, and each row adds 4pt after it.
                    int needed = tLines.Count + (kLines != null ? kLines.Count : 0);

                    // If the row would pass 56pt above the bottom edge, the current page gets its
                    // footer and its graphics are disposed. A new A4 page then continues with a
                    // smaller title and a repeated header. A row taller than a full page is still
                    // drawn after one break.
                    if (dr.BaselineY + needed * 11 > page.Height.Point - 56)
                    {
                        // doc.PageCount - 1 is the index of the page being finished.
                        RptFooter(g, page, doc.PageCount - 1);
                        g.Dispose();
                        page = doc.AddPage();
                        page.Size = PdfSharp.PageSize.A4;
                        g = XGraphics.FromPdfPage(page);
                        dr.BaselineY = 56;
                        g.DrawString(PageTitle(pi, Localizer.Tf("第 {0} 页 · 明细（续）", pi + 1), Localizer.T("明细（续）")), RptFont(12, true), RptHead,
                            new XPoint(dr.left, dr.BaselineY));
                        dr.BaselineY += 18;
                        DrawHeader();
                    }

                    // The number and type sit on the row's first baseline. The detail lines then
                    // move the baseline down 11pt each.
                    g.DrawString(ReportNo(it).ToString(), fTitle2, RptInk, new XPoint(dr.txNo, dr.BaselineY));
                    g.DrawString(CmpContentName(it.Content), fTitle2, RptInk, new XPoint(dr.txKind, dr.BaselineY));
                    foreach (string ln in tLines)
                    {
                        g.DrawString(ln, fTitle2, RptInk, new XPoint(dr.txText, dr.BaselineY));
                        dr.BaselineY += 11;
                    }
                    if (kLines != null)
                    {
                        foreach (string ln in kLines)
                        {
                            g.DrawString(ln, fKind2, RptDim, new XPoint(dr.txText, dr.BaselineY));
                            dr.BaselineY += 10;
                        }
                    }
                    dr.BaselineY += 4;
                }

                // Items beyond the row cap get a wrapped note with the number left out and the
                // cap.
                if (rows < items.Count)
                {
                    dr.BaselineY += 4;
                    foreach (string ln in WrapText(g, Localizer.Tf("另有 {0} 处未在本页列出（报告单页上限 {1} 条；计数与屏幕上逐处查看不受影响）。", items.Count - rows, CmpReportMaxRows),
                        RptFont(8), right - left))
                    { g.DrawString(ln, RptFont(8), RptDim, new XPoint(left, dr.BaselineY)); dr.BaselineY += 10; }
                }

                // The too-many-pages note appears only when pages were truncated and this
                // section's page brought drawnPages to exactly CmpReportMaxPages.
                if (_cmpReportTruncatedPages > 0 && drawnPages == CmpReportMaxPages)
                {
                    dr.BaselineY += 6;
                    foreach (string ln in WrapText(g, Localizer.Tf("（差异页过多，仅画前 {0} 页的明细。）", CmpReportMaxPages), RptFont(8), right - left))
                    { g.DrawString(ln, RptFont(8), RptDim, new XPoint(left, dr.BaselineY)); dr.BaselineY += 10; }
                }

                // The last page of the section, whether first or continuation, gets its footer
                // here.
                RptFooter(g, page, doc.PageCount - 1);
            }
            finally
            {
                // Only the current graphics is disposed here; graphics from earlier continuation
                // breaks were already disposed in the loop.
                g?.Dispose();
                xImg?.Dispose();
                imgStream?.Dispose();
            }
        }

        // ---------- 差异报告 · 逐处差异区域对照图 ----------
        //  每条差异从 A、B 两侧裁出同一区域，左 A 右 B 并排画出。
        private void BuildReportCropsSection(PdfDocument doc, int pi, List<DiffItem> items)
        {
            // Unlike BuildReportPageSection, the caller supplies and orders the item list.
            if (items.Count == 0) return;

            if (!TryGetComparePageSize(pi, out double wa, out double ha)) return;
            if (!(wa > 0) || !(ha > 0)) return;

            var opt = _cmpOpt ?? CompareOptions.Default;
            // Each box is widened by at least 8pt per side, or by twice the position tolerance
            // when that is larger. PosTolPt 6 gives a 12pt margin.
            double marginPt = Math.Max(8, opt.PosTolPt * 2);
            double padPt = 12;                                // 裁剪框最短边 ≥12pt
            const double scaleMax = 12;

            // A/B 整页图（仅需要兜底的条目才渲染）
            BitmapSource fullA = null, fullB = null;
            // These are copied into and back out of the CrossReportContext on each fallback, so
            // full-page renders produced for one item stay available to later items.
            bool fullTried = false;

            var fNote = RptFont(8);
            var fHead = RptFont(9, true);
            IntPtr pageA = IntPtr.Zero, pageB = IntPtr.Zero;
            // The A handle is loaded only when A's bytes and manager are loaded and pi is within
            // A's page count; otherwise pageA stays IntPtr.Zero.
            if (_openedPdfBytes != null && _pdfManager != null && _pdfManager.IsLoaded && pi < _cmpCountA)
                pageA = PdfNativeApi.FPDF_LoadPage(_pdfManager.DocHandle, pi);
            // MapB gives B's page index for pi. A handle is loaded only for a loaded PDF B with
            // that index in range. Both handles are closed in finally.
            int bCropped = MapB(pi);
            if (_cmpKindB == "pdf" && _cmpDocB != null && _cmpDocB.IsLoaded && bCropped >= 0 && bCropped < _cmpCountB)
                pageB = PdfNativeApi.FPDF_LoadPage(_cmpDocB.DocHandle, bCropped);

            PdfPage page = null;
            XGraphics g = null;
            double y = 0;

            // 新 PDF 页
            void AddNewPage()
            {
                // AddNewPage replaces the page and g shared with the loop and resets y to the 48pt
                // top margin.
                page = doc.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                g = XGraphics.FromPdfPage(page);
                y = 48;
            }
            // 收尾当前页：页脚 + 释放画布
            void ClosePage()
            {
                // Because ClosePage nulls g, the call in finally after the normal one does
                // nothing. After an exception, it still writes the footer and disposes the open
                // page.
                if (g == null) return;
                RptFooter(g, page, doc.PageCount - 1);
                g.Dispose();
                g = null;
            }

            try
            {
                AddNewPage();
                // 标题 + 小注
                g.DrawString(PageTitle(pi, Localizer.Tf("第 {0} 页 · 差异对照（A / B）", pi + 1), Localizer.T("差异对照（A / B）")), RptFont(13, true), RptHead,
                    new XPoint(48, y));
                y += 15;
                foreach (string ln in WrapText(g, Localizer.T("左图裁自 A 页原位，右图裁自 B 页对齐后的同一块区域；两张图框住的是同一处内容，并排看差别。"), RptFont(8.5), page.Width.Point - 96))
                { g.DrawString(ln, RptFont(8.5), RptDim, new XPoint(48, y)); y += 12; }
                y += 8;

                double left = 48, gap = 16;
                // colA is each column's width. With an A4 width of about 595pt, minus the two 48pt
                // margins and the 16pt gap, halved, it is about 241.5pt, capped at CmpReportCropW.
                double colA = Math.Min(CmpReportCropW, (page.Width.Point - 48 - left - gap) / 2);
                int drawn = 0;

                // At most six items are handled. drawn and idx advance together, so drawn ends
                // equal to the number of items processed.
                for (int idx = 0; idx < items.Count && drawn < 6; drawn++, idx++)
                {
                    var it = items[idx];
                    var boxA = it.BoxA;
                    // Only Differ items crop B at BoxB; other kinds crop B at the A box location.
                    var boxB = it.Kind == DiffKind.Differ ? it.BoxB : it.BoxA;

                    Rect cropAr = CropRectFor(boxA, wa, ha, marginPt, padPt);
                    Rect cropBr = CropRectFor(boxB, wa, ha, marginPt, padPt);

                    // 两侧裁剪框的并集决定缩放
                    const double reportArea = 4e6;
                    // One scale is taken from the union of both crop rects so both sides render
                    // alike. scL fits the union width into CmpReportCropW at 200/72 pixels per
                    // point, scA keeps the pixel area near 4e6, and scaleMax caps the result. A
                    // 40×20pt union gives scA = √(4e6/800) ≈ 70.7, so scL or 12 decides.
                    Rect unionRect = Rect.Union(cropAr, cropBr);
                    double scL = CmpReportCropW * 200.0 / 72.0 / Math.Max(1, unionRect.Width);
                    double scA = Math.Sqrt(reportArea / Math.Max(1, unionRect.Width * unionRect.Height));
                    double scale = Math.Min(Math.Min(scL, scA), scaleMax);

                    BitmapSource cropA = null, cropB = null;
                    bool failA = false, failB = false;
                    // extraB marks OnlyInB items that carry their own B page. They skip the A crop
                    // and render B from PageB without a preloaded handle.
                    bool extraB = it.Kind == DiffKind.OnlyInB && it.PageB >= 0;
                    // Exceptions set the fail flags. A null result without an exception is left to
                    // the full-page fallback.
                    try { if (!extraB) cropA = RenderCropA(pi, cropAr, scale, pageA); }
                    catch { failA = true; }
                    try { cropB = extraB ? RenderCropBOfPage(pi, it.PageB, cropBr, scale, IntPtr.Zero) : RenderCropB(pi, cropBr, scale, pageB); }
                    catch { failB = true; }

                    // 整页图兜底（OnlyInB 除外）
                    if (!extraB && (cropA == null || cropB == null))
                    {
                        // RenderCrossPair supplies full-page A and B renders through the context,
                        // and CropRegion cuts the same box plus margin from them. Errors there
                        // just leave the crop null.
                        var cc = new CrossReportContext { fullTried = fullTried, fullA = fullA, fullB = fullB, WidthA = wa, HeightA = ha, PageIndex = pi };
                        RenderCrossPair(ref cc);
                        fullTried = cc.fullTried; fullA = cc.fullA; fullB = cc.fullB;
                        try { if (cropA == null) cropA = CropRegion(fullA, boxA, wa, ha, marginPt); }
                        catch { }
                        try { if (cropB == null) cropB = CropRegion(fullB, boxB, wa, ha, marginPt); }
                        catch { }
                    }
                    // Any A crop still null after the fallback is a failure.
                    if (!extraB && cropA == null) failA = true;
                    // If pi has no B page in range, a null B crop is not a failure. DrawCrop then
                    // shows the "no content on this side" box instead.
                    bool bMissingPage = !extraB && (MapB(pi) < 0 || MapB(pi) >= _cmpCountB);
                    if (cropB == null && !bMissingPage) failB = true;

                    // 条目头 + 说明 + 图带的预估高度
                    double headEst = 13 + 146 + ((failA || failB) ? CmpNameMax : 0);
                    double needed = y + headEst;
                    if (needed > page.Height.Point - 50)
                    {
                        ClosePage();
                        AddNewPage();
                    }

                    // 条目头行
                    g.DrawString(Localizer.Tf("第 {0} 处", ReportNo(it))
                        + (Localizer.IsEnglish ? " " : "　") + CmpContentName(it.Content) + " · " + KindName(it.Kind),
                        fHead, RptInk, new XPoint(48, y));
                    y += 13;
                    foreach (string ln in WrapText(g, it.DetailText(), fNote, page.Width.Point - 96))
                    { g.DrawString(ln, fNote, RptDim, new XPoint(48, y)); y += 10; }
                    y += 3;

                    // 两侧图等高并排
                    double rowH;
                    // If DrawCropPair throws, both sides are marked failed and one 34pt
                    // placeholder becomes the row height.
                    try { rowH = DrawCropPair(g, cropA, cropB, left, left + colA + gap, y, colA, CmpReportCropH, failA, failB); }
                    catch { failA = failB = true; rowH = DrawCropFailed(g, left, y, colA, "A"); }
                    y += rowH + 12;

                    if (failA || failB)
                    {
                        // tag names the failed side or sides in the note.
                        string tag = failA && failB ? "A/B" : failA ? "A" : "B";
                        foreach (string ln in WrapText(g, Localizer.Tf("该区域裁剪失败（{0} 侧未能渲染，图中以空白占位）。", tag), RptFont(8), page.Width.Point - 96))
                        { g.DrawString(ln, RptFont(8), RptDim, new XPoint(48, y)); y += 10; }
                        y += 2;
                    }
                }
                // drawn equals six here whenever items remain, so the note reports the rest
                // against that count.
                if (items.Count > drawn)
                {
                    y += 4;
                    foreach (string ln in WrapText(g, Localizer.Tf("另有 {0} 处未出对照图（本页只画前 {1} 处）。", items.Count - drawn, drawn), fNote, page.Width.Point - 96))
                    { g.DrawString(ln, fNote, RptDim, new XPoint(48, y)); y += 10; }
                }
                ClosePage();
            }
            finally
            {
                ClosePage();
                // The native pages are closed after the last report page is finished, whether or
                // not an exception occurred.
                if (pageA != IntPtr.Zero) { PdfNativeApi.FPDF_ClosePage(pageA); pageA = IntPtr.Zero; }
                if (pageB != IntPtr.Zero) { PdfNativeApi.FPDF_ClosePage(pageB); pageB = IntPtr.Zero; }
            }
        }
        /// <summary>
        /// Draws the A and B crops in their columns at one shared scale, the smaller of the two fit
        /// scales. It returns the taller column height so the caller can advance y.
        /// </summary>
        private static double DrawCropPair(XGraphics g,
            BitmapSource cropA, BitmapSource cropB,
            double xA, double xB, double y, double w, double hMax,
            bool failA = false, bool failB = false)
        {
            // 两侧用同一缩放比，保证 A/B 等高
            double forced = Math.Min(CropFitScale(cropA, w, hMax), CropFitScale(cropB, w, hMax));
            // A null side has an infinite fit scale, so the other side alone sets forced. DrawCrop
            // ignores an infinite forceScale because it is never below its own scale.
            double rowA = DrawCrop(g, cropA, xA, y, w, hMax, "A", forced, failA);
            double rowB = DrawCrop(g, cropB, xB, y, w, hMax, "B", forced, failB);
            return Math.Max(rowA, rowB);
        }
        /// <summary>
        /// Returns the largest scale that fits the bitmap into w×hMax. A null or empty bitmap
        /// yields positive infinity so it never wins the Math.Min in DrawCropPair.
        /// </summary>
        private static double CropFitScale(BitmapSource bmp, double w, double hMax)
        {
            if (bmp == null || bmp.PixelWidth <= 0 || bmp.PixelHeight <= 0) return double.PositiveInfinity;
            return Math.Min(w / bmp.PixelWidth, hMax / bmp.PixelHeight);
        }

        // 按原比例嵌入一张裁剪图到 (x,y) 起的列里，放大≤6 倍，返回实际用去的高度
        // forceScale>0 用统一缩放保证 A/B 等高；单侧失败（bmp=null 且 failed=true）画小提示占位。
        private static double DrawCrop(XGraphics g,
            BitmapSource bmp, double x, double y, double w, double hMax, string tag, double forceScale = 0,
            bool failed = false)
        {
            // A null bitmap draws either the failure placeholder or a "no content" box. Both are
            // 34pt tall.
            if (bmp == null)
            {
                if (failed) return DrawCropFailed(g, x, y, w, tag);
                g.DrawRectangle(new XPen(XColor.FromArgb(203, 213, 225), 0.8), x, y, w, 34);
                g.DrawString(Localizer.T("（这一侧没有内容）"), RptFont(8), RptDim, new XPoint(x + 6, y + 22));
                g.DrawString(tag, RptFont(8, true), RptDim, new XPoint(x + w - 12, y + 22));
                return 34;
            }
            MemoryStream ms = null; XImage img = null;
            try
            {
                ms = new MemoryStream();
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                enc.Save(ms);
                ms.Position = 0;
                img = XImage.FromStream(ms);

                // The scale fits the column, capped at 6×. For example, a 600×200 pixel crop in a
                // 241.5pt column with hMax 200 gets min(0.4025, 1, 6) = 0.4025, so it is drawn at
                // 241.5×80.5. A shared forceScale can only lower this.
                double scale = Math.Min(Math.Min(w / Math.Max(1, bmp.PixelWidth), hMax / Math.Max(1, bmp.PixelHeight)), 6);
                if (forceScale > 0 && forceScale < scale) scale = forceScale;
                double nw = Math.Max(1, bmp.PixelWidth * scale), nh = Math.Max(1, bmp.PixelHeight * scale);
                double sx = x + (w - nw) / 2;            // 列内居中
                g.DrawImage(img, sx, y, nw, nh);
                g.DrawRectangle(new XPen(XColor.FromArgb(148, 163, 184), 0.8), sx, y, nw, nh);
                g.DrawString(tag, RptFont(8, true), RptDim, new XPoint(sx + 3, y + nh + 9));
                // The extra 11pt holds the side tag drawn under the image.
                return nh + 11;
            }
            catch
            {
                // Any encoding or drawing error falls back to the failure placeholder at the same
                // position.
                return DrawCropFailed(g, x, y, w, tag);
            }
            finally
            {
                img?.Dispose();
                ms?.Dispose();
            }
        }
        // 裁剪失败占位（高 34pt）
        private static double DrawCropFailed(XGraphics g, double x, double y, double w, string tag)
        {
            // Drawing errors are swallowed and 34 is returned either way, so the caller's layout
            // advances by a fixed height.
            try
            {
                g.DrawRectangle(new XPen(XColor.FromArgb(203, 213, 225), 0.8), x, y, w, 34);
                g.DrawString(Localizer.T("（裁剪失败）"), RptFont(8), RptDim, new XPoint(x + 6, y + 22));
                g.DrawString(tag, RptFont(8, true), RptDim, new XPoint(x + w - 12, y + 22));
            }
            catch { }
            return 34;
        }
        // 给定框的裁剪矩形：外扩 marginPt；边长不足 minSidePt 向中心外扩
        private static Rect CropRectFor(Rect boxPt, double pageW, double pageH, double marginPt, double minSidePt)
        {
            // For example, a 0×0 box with margin 2 gives 4×4, which is widened around its center
            // to 12×12 with minSidePt 12. The rect is then limited to the page size and shifted
            // back inside the page.
            double x = boxPt.Left - marginPt, y = boxPt.Top - marginPt;
            double w = Math.Max(boxPt.Width, 0) + marginPt * 2, h = Math.Max(boxPt.Height, 0) + marginPt * 2;
            if (w < minSidePt) { x -= (minSidePt - w) / 2; w = minSidePt; }
            if (h < minSidePt) { y -= (minSidePt - h) / 2; h = minSidePt; }
            w = Math.Min(w, pageW); h = Math.Min(h, pageH);
            x = Math.Max(0, Math.Min(x, pageW - w));   // 平移进页内
            y = Math.Max(0, Math.Min(y, pageH - h));
            // Width and height are at least 1 point.
            return new Rect(x, y, Math.Max(1, w), Math.Max(1, h));
        }
        /// <summary>
        /// Cuts the box plus margin out of a full-page bitmap, converting points to pixels with
        /// separate horizontal and vertical factors. Either side is widened to at least 24 pixels
        /// around its center and clamped to the bitmap. It returns null for a null source, a bad
        /// page size, an empty result or a CroppedBitmap error.
        /// </summary>
        private static BitmapSource CropRegion(BitmapSource src, Rect boxPt, double pageW, double pageH, double marginPt)
        {
            if (src == null || !(pageW > 0) || !(pageH > 0)) return null;
            // A 1190-pixel-wide render of a 595pt page gives hs = 2 pixels per point.
            double hs = src.PixelWidth / pageW, vs = src.PixelHeight / pageH;
            double rx = (boxPt.Left - marginPt) * hs, ry = (boxPt.Top - marginPt) * vs;
            double rw = (Math.Max(boxPt.Width, 0) + marginPt * 2) * hs, rh = (Math.Max(boxPt.Height, 0) + marginPt * 2) * vs;
            if (rw < 24) { rx -= (24 - rw) / 2; rw = 24; }
            if (rh < 24) { ry -= (24 - rh) / 2; rh = 24; }
            int ax = (int)Math.Floor(Math.Max(0, rx)), ay = (int)Math.Floor(Math.Max(0, ry));
            int aw = (int)Math.Ceiling(rw), ah = (int)Math.Ceiling(rh);
            // Only the right and bottom edges trim the size. A negative rx is clamped to 0 without
            // reducing aw.
            aw = Math.Min(aw, src.PixelWidth - ax);
            ah = Math.Min(ah, src.PixelHeight - ay);
            if (aw <= 0 || ah <= 0) return null;
            try { return new CroppedBitmap(src, new Int32Rect(ax, ay, aw, ah)); }
            catch { return null; }
        }

        // ---------- 报告辅助 ----------
        // 差异类型名
        private static string KindName(DiffKind k)
        {
            // Differ and any other value fall to the default name.
            switch (k)
            {
                case DiffKind.Identical: return Localizer.T("两份一致");
                case DiffKind.OnlyInB: return Localizer.T("B 独有");
                case DiffKind.OnlyInA: return Localizer.T("A 独有");
                default: return Localizer.T("都有但不同");
            }
        }
        // 报告里的条目编号（导出时按 _cmpItems 顺序从 1 编起）；不在编号表里的为 0，不出号。
        private int ReportNo(DiffItem it)
        {
            // Returns 0 for a null item, a missing number map, or an item not in the map.
            return it != null && _cmpReportNo != null && _cmpReportNo.TryGetValue(it, out int no) ? no : 0;
        }
        // 框色分量（取自比较选项）
        private byte optColorA_R() { return (_cmpOpt ?? CompareOptions.Default).ColorOnlyInA.R; }
        /// <summary>
        /// Each component reads the options afresh and falls back to CompareOptions.Default when
        /// none are set.
        /// </summary>
        private byte optColorA_G() { return (_cmpOpt ?? CompareOptions.Default).ColorOnlyInA.G; }
        private byte optColorA_B() { return (_cmpOpt ?? CompareOptions.Default).ColorOnlyInA.B; }
        private byte optColorB_R() { return (_cmpOpt ?? CompareOptions.Default).ColorOnlyInB.R; }
        private byte optColorB_G() { return (_cmpOpt ?? CompareOptions.Default).ColorOnlyInB.G; }
        private byte optColorB_B() { return (_cmpOpt ?? CompareOptions.Default).ColorOnlyInB.B; }
        // 内容类型名
        private static string CmpContentName(ContentKind c)
        {
            // Any value other than Region, Image or Text gets the default name.
            switch (c)
            {
                case ContentKind.Region: return Localizer.T("区域");
                case ContentKind.Image: return Localizer.T("图片");
                case ContentKind.Text: return Localizer.T("文字");
                default: return Localizer.T("路径");
            }
        }
    }
}
