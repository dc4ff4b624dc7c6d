using System;
using System.Globalization;

namespace PdfTools
{
    // 一项纸张规格（毫米，纵向）。
    internal sealed class PageSizeOption
    {
        public string Id;
        public string Label;
        public double WidthMm;
        public double HeightMm;

        public PageSizeOption(string id, string label, double widthMm, double heightMm)
        {
            Id = id; Label = label; WidthMm = widthMm; HeightMm = heightMm;
        }
    }

    // 纸张规格表：预设项在前，「自定义」在最后（下拉框按同一顺序排列）。
    internal static class PageSizes
    {
        public const string CustomId = "custom";
        public const double MinCustomMm = 20;
        public const double MaxCustomMm = 5000;
        const double PtPerMm = 72.0 / 25.4;

        public static readonly PageSizeOption[] Options =
        {
            new PageSizeOption("A3", "A3", 297, 420),
            new PageSizeOption("A4", "A4", 210, 297),
            new PageSizeOption("A5", "A5", 148, 210),
            new PageSizeOption("B4", "B4", 250, 353),
            new PageSizeOption("B5", "B5", 176, 250),
            new PageSizeOption("Letter", "Letter", 215.9, 279.4),
            new PageSizeOption("Legal", "Legal", 215.9, 355.6),
        };

        // 下拉框里「自定义」的位置。
        public static int CustomIndex { get { return Options.Length; } }

        public static bool IsCustomId(string id)
        {
            return string.Equals((id ?? "").Trim(), CustomId, StringComparison.OrdinalIgnoreCase);
        }

        // 已知 ID 按表里的写法返回；未知或空回落到 A4。
        public static string NormalizeId(string id)
        {
            string t = (id ?? "").Trim();
            if (IsCustomId(t)) return CustomId;
            foreach (PageSizeOption o in Options)
                if (string.Equals(o.Id, t, StringComparison.OrdinalIgnoreCase)) return o.Id;
            return "A4";
        }

        public static PageSizeOption FindOption(string id)
        {
            string n = NormalizeId(id);
            foreach (PageSizeOption o in Options)
                if (o.Id == n) return o;
            return Options[1];
        }

        public static bool ValidateCustomSize(double widthMm, double heightMm, out string error)
        {
            error = null;
            if (double.IsNaN(widthMm) || double.IsNaN(heightMm) || double.IsInfinity(widthMm) || double.IsInfinity(heightMm)
                || widthMm < MinCustomMm || heightMm < MinCustomMm || widthMm > MaxCustomMm || heightMm > MaxCustomMm)
            {
                error = string.Format(CultureInfo.InvariantCulture, "宽高须在 {0}–{1} 毫米之间。", MinCustomMm, MaxCustomMm);
                return false;
            }
            return true;
        }

        // 规格 → 点（1/72 英寸）；自定义尺寸不合法时按 A4。
        public static void GetPageSizePoints(string id, double customWmm, double customHmm, out double widthPt, out double heightPt)
        {
            double w, h;
            if (IsCustomId(id) && ValidateCustomSize(customWmm, customHmm, out _)) { w = customWmm; h = customHmm; }
            else if (IsCustomId(id)) { w = 210; h = 297; }
            else { PageSizeOption o = FindOption(id); w = o.WidthMm; h = o.HeightMm; }
            widthPt = w * PtPerMm;
            heightPt = h * PtPerMm;
        }
    }
}
