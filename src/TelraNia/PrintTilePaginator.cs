/*
 * Feeds pre-laid-out print tiles to WPF printing, one PrintSheet per physical page. When the print
 * engine requests a page, GetPage asks the tile callback for a bitmap and draws it into the
 * sheet's paper rectangle, or draws a white placeholder when none comes back, then adds optional
 * cut marks and a position label. Each failed sheet is recorded once and exposed through
 * FailedTileCount and FailedTilesNote, which are complete only after every page has been
 * requested. Page numbers in labels and notes are the sheet's PageIndex plus the first page
 * number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelraNia
{
    /// <summary>
    /// WPF 文档分页器：把所有逻辑拼接页（已经过缩放 + 瓦片化）映射为物理纸张页。
    /// 实现 <see cref="DocumentPaginator.GetPage"/> 的懒加载，仅在打印引擎请求时按 PageIndex 渲染。
    /// </summary>
    public sealed class PrintTilePaginator : DocumentPaginator
    {
        private readonly IList<PrintSheet> _sheets;
        private readonly PrintPaperMetrics _paper;
        private readonly PrintLayoutOptions _opt;
        private readonly Func<PrintSheet, BitmapSource> _tileSource;
        // 标注里使用的起始页号（至少为 1）。
        private readonly int _firstPageNumber;
        /// <summary>
        /// Mutable because the PageSize setter can replace it; later pages and label placement then
        /// use the new value.
        /// </summary>
        private Size _pageSize;

        public PrintTilePaginator(IList<PrintSheet> sheets,
                                  PrintPaperMetrics paper,
                                  PrintLayoutOptions opt,
                                  Func<PrintSheet, BitmapSource> tileSource)
            : this(sheets, paper, opt, tileSource, 1)
        {
        }

        // 渲染失败的物理纸张页号集合：同一张页失败不重复计数（同一页可能被取两次）。
        private readonly HashSet<int> _failedPages = new HashSet<int>();
        private readonly List<string> _failedNotes = new List<string>();

        /// <param name="firstPageNumber">物理纸张 PageIndex 0 对应的页号。</param>
        public PrintTilePaginator(IList<PrintSheet> sheets,
                                  PrintPaperMetrics paper,
                                  PrintLayoutOptions opt,
                                  Func<PrintSheet, BitmapSource> tileSource,
                                  int firstPageNumber)
        {
            // Null sheets act as an empty list, so PageCount is 0.
            _sheets = sheets ?? new List<PrintSheet>();
            _paper = paper;
            _opt = opt ?? new PrintLayoutOptions();
            _tileSource = tileSource;
            // e.g. 0 or a negative value becomes 1.
            _firstPageNumber = Math.Max(1, firstPageNumber);
            // Each dimension is at least 1 DIP.
            _pageSize = new Size(Math.Max(1.0, paper.MediaWidthDip),
                                 Math.Max(1.0, paper.MediaHeightDip));
        }

        /// <summary>因渲染失败而换成占位的纸张张数。</summary>
        public int FailedTileCount => _failedPages.Count;

        /// <summary>换成占位的位置汇总，没有就是空串。</summary>
        public string FailedTilesNote => _failedNotes.Count > 0
            ? string.Join(" / ", _failedNotes) : "";

        public override DocumentPage GetPage(int pageNumber)
        {
            // Indexes outside the sheet list yield DocumentPage.Missing instead of throwing.
            if (pageNumber < 0 || pageNumber >= _sheets.Count) return DocumentPage.Missing;
            var s = _sheets[pageNumber];
            BitmapSource bmp = null;
            if (_tileSource != null)
            {
                // A callback that throws is handled like one returning null.
                try { bmp = _tileSource(s); }
                catch { bmp = null; }
            }
            if (bmp == null)
            {
                // 渲染失败兜底：记下失败位置，下面在纸矩形里画白底加文字占位。
                if (_failedPages.Add(pageNumber))
                    _failedNotes.Add(Localizer.Tf("第 {0} 页 第 {1} 块", _firstPageNumber + s.PageIndex, s.TileIndexOnPage + 1));
            }

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                if (bmp != null)
                {
                    // The bitmap is stretched to fill the sheet's paper rectangle.
                    dc.DrawImage(bmp, s.PaperRect);
                }
                else
                {
                    DrawFailedPlaceholder(dc, s);
                }
                if (_opt.CutMarks) DrawCutMark(dc, s.PaperRect);
                // A lone tile on the first logical page gets no label.
                if (_opt.TileLabels && (s.TilesOnPage > 1 || s.PageIndex > 0))
                    DrawTileLabel(dc, s);
            }

            // No bleed box; the content box is the whole page.
            return new DocumentPage(visual, _pageSize, Rect.Empty, new Rect(_pageSize));
        }

        /// <summary>纸边细实线（黑、0.8 DIP）。</summary>
        private static void DrawCutMark(DrawingContext dc, Rect r)
        {
            // Inset by half the 0.8 pen width so the stroke stays inside the paper rectangle; e.g.
            // 100×50 becomes 99.2×49.2 starting 0.4 in.
            Rect cm = new Rect(r.Left + 0.4, r.Top + 0.4, r.Width - 0.8, r.Height - 0.8);
            // Rectangles too small after the inset get no mark.
            if (cm.Width <= 2 || cm.Height <= 2) return;
            var pen = new Pen(Brushes.Black, 0.8);
            pen.Freeze();
            dc.DrawRectangle(null, pen, cm);
        }

        /// <summary>渲染失败时在本该出图的纸矩形里画的占位：白底 + 居中文字标注。</summary>
        private void DrawFailedPlaceholder(DrawingContext dc, PrintSheet s)
        {
            dc.DrawRectangle(Brushes.White, null, s.PaperRect);
            string notice = Localizer.Tf("第 {0} 页 第 {1} 块 渲染失败（空白占位）", _firstPageNumber + s.PageIndex, s.TileIndexOnPage + 1);
            var tf = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var ft = new FormattedText(notice, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf,
                                       10, Brushes.Black, 1.0);
            // Centred, with Math.Max keeping text wider or taller than the rectangle at its left
            // or top edge rather than outside it.
            double x = s.PaperRect.Left + Math.Max(0, (s.PaperRect.Width - ft.Width) / 2);
            double y = s.PaperRect.Top + Math.Max(0, (s.PaperRect.Height - ft.Height) / 2);
            dc.DrawText(ft, new Point(x, y));
        }

        /// <summary>
        /// 瓦片标注文本：页号为物理纸张页号 + firstPageNumber，随后是行列号与本页块序号。
        /// </summary>
        public static string TileLabelText(PrintSheet sheet, int firstPageNumber)
        {
            if (sheet == null) return "";
            // e.g. PageIndex 0, Row 1, Column 2, TileIndexOnPage 3 of 6 with first page 1 gives
            // "P1 · R2C3 · 4/6".
            return string.Format(CultureInfo.InvariantCulture, "P{0} · R{1}C{2} · {3}/{4}",
                Math.Max(1, firstPageNumber) + sheet.PageIndex,
                sheet.Row + 1, sheet.Column + 1,
                sheet.TileIndexOnPage + 1, sheet.TilesOnPage);
        }

        private void DrawTileLabel(DrawingContext dc, PrintSheet s)
        {
            string txt = TileLabelText(s, _firstPageNumber);
            // 半透明白底标注。
            var tf = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var ft = new FormattedText(txt, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf,
                                       8, Brushes.Black, 1.0);
            double pad = PrintPaperMetrics.MmToDip(1.2);

            // 底块宽取字宽 + 左右内边距；高取字高 + 上下内边距。
            double pillW = ft.Width + pad * 2;
            // Total vertical padding is 0.6 pad and the text is drawn 0.3 pad down, so it sits
            // centred in the pill.
            double pillH = ft.Height + pad * 0.6;

            // 首选底边外侧；底边外侧放不下时，退到顶边外侧；两侧都放不下才不画。
            double x = Math.Max(0, Math.Min(_pageSize.Width - pillW, s.PaperRect.Left + pad));
            double yBelow = s.PaperRect.Bottom + pad * 0.5;
            double yAbove = s.PaperRect.Top - pillH - pad * 0.5;
            double y;
            // Below is used when the pill's bottom stays within the page height.
            if (yBelow + pillH <= _pageSize.Height) y = yBelow;
            else if (yAbove >= 0) y = yAbove;
            else return;

            var pillRect = new Rect(x, y, pillW, pillH);
            // Alpha 200 of 255 leaves the white background partly transparent.
            var pillBrush = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
            pillBrush.Freeze();
            dc.DrawRectangle(pillBrush, null, pillRect);

            dc.DrawText(ft, new Point(pillRect.Left + pad, pillRect.Top + pad * 0.3));
        }

        /// <summary>
        /// All sheets are known at construction, so the count is final from the start.
        /// </summary>
        public override bool IsPageCountValid => true;
        public override int PageCount => _sheets.Count;
        public override Size PageSize
        {
            get => _pageSize;
            set => _pageSize = value;
        }
        /// <summary>
        /// There is no backing document source.
        /// </summary>
        public override IDocumentPaginatorSource Source => null;
    }
}
