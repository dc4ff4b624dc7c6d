using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using PdfTools;
using TelraNia;

namespace Licensing
{
    /// <summary>
    /// 对比得到的一处差异（或一处相同）。Page 是 A 侧页号，PageB 是 B 侧页号（-1 = 无对应页）。
    /// 框以 pt 计、页面左上为原点；OnlyInB 项的框已换到 A 页的坐标里，放在 BoxA。
    /// </summary>
    internal sealed partial class DiffItem
    {
        public int Page;
        public int PageB;
        public DiffKind Kind;
        public ContentKind Content;
        public Rect BoxA;
        public Rect BoxB;
        /// <summary>B 侧未经锚点/位移换算的原始框。</summary>
        public Rect BoxBRaw;
        public double PageWA, PageHA, PageWB, PageHB;
        /// <summary>页面是画布（DXF/图片），页号和页内毫米位置没有意义。</summary>
        public bool PageIsCanvas;
        public string Label = "";
        public string Reason = "";
        public string TextA, TextB;
        public int[] PathA, PathB;
        /// <summary>像素差异没能落到具体位置（说明已追加到 Reason）。</summary>
        public bool PixUnlocated;

        /// <summary>A 侧页号，即 Page。</summary>
        public int PageA
        {
            get { return Page; }
            set { Page = value; }
        }

        /// <summary>区域项的框盖满整页（整页不同、B 无对应页等）。</summary>
        public bool CoversWholePage()
        {
            if (Content != ContentKind.Region || BoxA.IsEmpty || !(PageWA > 0) || !(PageHA > 0)) return false;
            return BoxA.Left <= 0.5 && BoxA.Top <= 0.5
                && BoxA.Width >= PageWA - 1.0 && BoxA.Height >= PageHA - 1.0;
        }

        /// <summary>工具条上的一行说明：页、类别、内容类型、标签与原因。</summary>
        public string Summary()
        {
            string s = (PageIsCanvas ? "" : Localizer.Tf("第 {0} 页", Page + 1) + " · ")
                + KindText(Kind) + " · " + ContentText(Content);
            if (!string.IsNullOrEmpty(Label)) s += " · " + Label;
            if (!string.IsNullOrEmpty(Reason)) s += Localizer.IsEnglish ? " (" + Reason + ")" : "（" + Reason + "）";
            return s;
        }

        /// <summary>明细与清单的「说明」：标签、原因，文字改动再附上改动片段。</summary>
        public string DetailText()
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Label)) parts.Add(Label);
            if (!string.IsNullOrEmpty(Reason)) parts.Add(Reason);
            if (Kind == DiffKind.Differ && Content == ContentKind.Text)
            {
                string diff = DiffHelper.FormatDiffSnippet(TextA, TextB);
                if (diff != null) parts.Add(diff);
                else if (DiffHelper.IsDiffTooLarge(TextA, TextB)) parts.Add(Localizer.T("文字过长，未逐字比较"));
            }
            if (parts.Count == 0) parts.Add(KindText(Kind));
            return string.Join(Localizer.Semi, parts);
        }

        /// <summary>位置说明：A 侧（及 B 侧）的页号与页内方位。</summary>
        public string PositionText()
        {
            bool hasA = Kind != DiffKind.OnlyInB;
            bool hasB = Kind != DiffKind.OnlyInA;
            // OnlyInB 项的唯一框在 BoxA；Differ 项的 B 面在 BoxB。
            Rect boxB = Kind == DiffKind.Differ ? BoxB : BoxA;
            string gridA = PageWA > 0 && PageHA > 0 ? GridLocation(BoxA, PageWA, PageHA) : "";
            string gridB = PageWB > 0 && PageHB > 0 ? GridLocation(boxB, PageWB, PageHB) : gridA;
            if (PageIsCanvas)
            {
                string g = hasA ? gridA : gridB;
                return g.Length > 0 ? Localizer.Tf("图面{0}", g) : "";
            }
            var parts = new List<string>();
            if (hasA) parts.Add(Localizer.Tf("A 第 {0} 页", Page + 1) + gridA);
            if (hasB && PageB >= 0) parts.Add(Localizer.Tf("B 第 {0} 页", PageB + 1) + gridB);
            return string.Join(" / ", parts);
        }

        /// <summary>pt → mm，一位小数，不随区域设置（清单里用）。例：72 → "25.4"。</summary>
        public static string ToMillimetresText(double pt)
        {
            return (pt * 25.4 / 72.0).ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>框中心落在页面九宫格的哪一格（左上…右下）；空框或无页面尺寸返回 ""。</summary>
        public static string GridLocation(Rect box, double pageW, double pageH)
        {
            if (box.IsEmpty || !(pageW > 0) || !(pageH > 0)) return "";
            double cx = (box.Left + box.Right) / 2.0, cy = (box.Top + box.Bottom) / 2.0;
            int col = cx < pageW / 3.0 ? 0 : cx < pageW * 2.0 / 3.0 ? 1 : 2;
            int row = cy < pageH / 3.0 ? 0 : cy < pageH * 2.0 / 3.0 ? 1 : 2;
            switch (row * 3 + col)
            {
                case 0: return Localizer.T("左上");
                case 1: return Localizer.T("中上");
                case 2: return Localizer.T("右上");
                case 3: return Localizer.T("左中");
                case 4: return Localizer.T("正中");
                case 5: return Localizer.T("右中");
                case 6: return Localizer.T("左下");
                case 7: return Localizer.T("中下");
                default: return Localizer.T("右下");
            }
        }

        private static string KindText(DiffKind k)
        {
            switch (k)
            {
                case DiffKind.OnlyInA: return Localizer.T("A 独有");
                case DiffKind.OnlyInB: return Localizer.T("B 独有");
                case DiffKind.Identical: return Localizer.T("两份一致");
                default: return Localizer.T("都有但不同");
            }
        }

        private static string ContentText(ContentKind c)
        {
            switch (c)
            {
                case ContentKind.Text: return Localizer.T("文字");
                case ContentKind.Image: return Localizer.T("图片");
                case ContentKind.Region: return Localizer.T("区域");
                default: return Localizer.T("路径");
            }
        }
    }
}
