/*
 * Combines a paper size, given as a size ID plus custom millimetre dimensions, with a header band
 * and a footer band. Normalize cleans the paper fields and both bands, then moves a page number
 * off a text item at the same position. ToJson and Parse round-trip the settings through
 * JsonCodec; Parse normalizes the result and falls back to Default on any exception. IsSameAs
 * compares normalized JSON. PageSetupStore reads and writes this JSON under the md_page_setup
 * settings key and always saves a normalized copy.
 */
using System;
using System.Collections.Generic;
using TelraNia;
using Licensing;
using PdfTools;

namespace PdfTools
{
    // ─────── 页面设置（编辑器 / 阅读器 / 打印 / Markdown 导出 共用一份）─────── 纸张规格 +
    // 页眉页脚内容。以 JSON 串持久化进设置表。
    internal sealed class PageSetup
    {
        public PageBand Header; // 页眉
        public PageBand Footer; // 页脚
        public string SizeId = "A4"; // 纸张规格 ID
        public double CustomWmm = 210; // 自定义纸张宽度 mm
        public double CustomHmm = 297; // 自定义纸张高度 mm
        /// <summary>
        /// Lists every number style that PageBand.NormalizeNumberStyle accepts, with "none" first.
        /// </summary>
        public static readonly string[] NumberStyleIds = { PageBand.NumberNone, PageBand.NumberPlain, PageBand.NumberSlash, PageBand.NumberFull, PageBand.NumberCurrent, PageBand.NumberDeco };
        /// <summary>
        /// Returns a new instance on every access, so callers may change it freely.
        /// </summary>
        public static PageSetup Default => new PageSetup();

        /// <summary>
        /// By default the header shows no number and the footer shows a centered "3 / 10"-style
        /// number.
        /// </summary>
        public PageSetup() { Header = new PageBand(); Header.NumberStyle = PageBand.NumberNone; Footer = new PageBand(); Footer.NumberStyle = PageBand.NumberSlash; Footer.NumberAlign = PageBand.AlignCenter; }

        /// <summary>
        /// Copies the bands too, so changes to the clone stay out of this instance.
        /// </summary>
        public PageSetup Clone() => new PageSetup { SizeId = SizeId, CustomWmm = CustomWmm, CustomHmm = CustomHmm, Header = Header.Clone(), Footer = Footer.Clone() };

        /// <summary>
        /// Each property asks PageSizes for both dimensions and discards the one it does not
        /// return.
        /// </summary>
        public double WidthPt { get { PageSizes.GetPageSizePoints(SizeId, CustomWmm, CustomHmm, out double w, out double h); return w; } }
        public double HeightPt { get { PageSizes.GetPageSizePoints(SizeId, CustomWmm, CustomHmm, out double w, out double h); return h; } }

        // 纸张 ID 合法 / 行口径规范 / 自定义纸张尺寸不合法时回落到 A4 尺寸。
        // 已知规格统一写回当前枚举项真实尺寸。
        public void Normalize()
        {
            SizeId = PageSizes.NormalizeId(SizeId);
            // Custom dimensions are kept only if ValidateCustomSize accepts them; otherwise they
            // reset to 210 × 297.
            if (PageSizes.IsCustomId(SizeId))
            {
                if (!PageSizes.ValidateCustomSize(CustomWmm, CustomHmm, out _)) { CustomWmm = 210; CustomHmm = 297; }
            }
            else
            {
                PageSizeOption item = PageSizes.FindOption(SizeId);
                // For a named size, the custom fields are overwritten with that option's real
                // dimensions.
                CustomWmm = item.WidthMm; CustomHmm = item.HeightMm;
            }
            Header.Normalize();
            Footer.Normalize();
            // Runs after the bands are normalized, so both alignments are already canonical
            // lowercase.
            NormalizeClash(Header);
            NormalizeClash(Footer);
        }

        // 若一行里文本项与页码项的水平位置完全相同，两者会叠在一起，
        // 于是把页码项的水平位置顺时针换一格。
        private static void NormalizeClash(PageBand x)
        {
            // Only applies when the row has both visible text and a number.
            if (!x.HasText || !x.HasNumber) return;
            if (x.TextAlign != x.NumberAlign) return;
            // Only the number moves, one step. Text and number both centered leaves the number on
            // the right. Since the text stays put, they can no longer collide.
            x.NumberAlign = NextAlignment(x.NumberAlign);
        }

        // 顺时针换一格：左 → 中 → 右 → 左。
        internal static string NextAlignment(string a)
        {
            // Any value other than left or center, including unknown ones, maps to left.
            if (a == PageBand.AlignLeft) return PageBand.AlignCenter;
            if (a == PageBand.AlignCenter) return PageBand.AlignRight;
            return PageBand.AlignLeft;
        }

        // 按样式拼出要显示的页码串。
        public static string FormatPageLabel(string style, int pageNo, int total)
        {
            // Unknown styles normalize to none and give an empty label.
            switch (PageBand.NormalizeNumberStyle(style))
            {
                case PageBand.NumberPlain: return pageNo.ToString();
                case PageBand.NumberSlash: return pageNo + " / " + total;
                // Page 3 of 10 gives "Page 3 of 10" in English.
                case PageBand.NumberFull: return Localizer.IsEnglish ? ("Page " + pageNo + " of " + total) : ("第 " + pageNo + " 页 / 共 " + total + " 页");
                case PageBand.NumberCurrent: return Localizer.IsEnglish ? ("Page " + pageNo) : ("第 " + pageNo + " 页");
                // Page 3 gives "— 3 —".
                case PageBand.NumberDeco: return "— " + pageNo + " —";
                default: return "";
            }
        }

        // 页码样式的可读说明（设置界面用）。
        // 样本恒为第 3 页、共 10 页：选项是「要不要编号」而非「实际页数多少」。
        public static string FormatPreview(string style)
        {
            string s = PageBand.NormalizeNumberStyle(style);
            // None has no sample number, so a localized phrase is shown instead.
            if (s == PageBand.NumberNone) return Localizer.T("不显示页码");
            return FormatPageLabel(s, 3, 10);
        }

        public string ToJson()
        {
            var m = new Dictionary<string, object>
            {
                ["size"] = SizeId, ["customW"] = CustomWmm, ["customH"] = CustomHmm,
                ["header"] = Ser(Header), ["footer"] = Ser(Footer),
            };
            return JsonCodec.SerializeFormatted(m, false);
        }
        /// <summary>
        /// These keys must match the ones Deser reads.
        /// </summary>
        private static Dictionary<string, object> Ser(PageBand x) => new Dictionary<string, object>
        {
            ["text"] = x.Text, ["textAlign"] = x.TextAlign, ["textSize"] = x.TextSizePt, ["textColor"] = x.TextColor,
            ["numberStyle"] = x.NumberStyle, ["numberAlign"] = x.NumberAlign, ["numberSize"] = x.NumberSizePt, ["numberColor"] = x.NumberColor,
            ["rule"] = x.RuleEnabled, ["ruleStyle"] = x.RuleStyle, ["ruleWidth"] = x.RuleWidthPt, ["ruleColor"] = x.RuleColor,
        };

        public static PageSetup Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return Default;
            // Any exception, including malformed JSON or a non-object root, returns Default.
            try
            {
                Dictionary<string, object> o = JsonCodec.AsObject(JsonCodec.Parse(s), "页面设置");
                var c = new PageSetup();
                // The defaults passed here match the field initializers of a new PageSetup.
                c.SizeId = PageSizes.NormalizeId(JsonCodec.AsText(JsonCodec.GetValue(o, "size"), "size", "A4"));
                c.CustomWmm = JsonCodec.AsNumber(JsonCodec.GetValue(o, "customW"), "customW", 210d);
                c.CustomHmm = JsonCodec.AsNumber(JsonCodec.GetValue(o, "customH"), "customH", 297d);
                // Passing the constructor's band keeps it when "header" is missing or is not an
                // object.
                c.Header = Deser(JsonCodec.GetValue(o, "header"), c.Header);
                c.Footer = Deser(JsonCodec.GetValue(o, "footer"), c.Footer);
                // Stored values that are out of range or wrongly cased are coerced here.
                c.Normalize();
                return c;
            }
            catch { return Default; }
        }
        private static PageBand Deser(object v, PageBand d)
        {
            var o = v as Dictionary<string, object>;
            // Only a JSON object replaces the band. An object that lacks "numberStyle" gets none,
            // even for the footer, whose constructor default is slash.
            if (o == null) return d;
            return new PageBand
            {
                Text = JsonCodec.AsText(JsonCodec.GetValue(o, "text"), "text", ""),
                TextAlign = JsonCodec.AsText(JsonCodec.GetValue(o, "textAlign"), "textAlign", PageBand.AlignLeft),
                TextSizePt = JsonCodec.AsNumber(JsonCodec.GetValue(o, "textSize"), "textSize", PageBand.DefaultSizePt),
                TextColor = JsonCodec.AsText(JsonCodec.GetValue(o, "textColor"), "textColor", PageBand.DefaultInk),
                NumberStyle = JsonCodec.AsText(JsonCodec.GetValue(o, "numberStyle"), "numberStyle", PageBand.NumberNone),
                NumberAlign = JsonCodec.AsText(JsonCodec.GetValue(o, "numberAlign"), "numberAlign", PageBand.AlignCenter),
                NumberSizePt = JsonCodec.AsNumber(JsonCodec.GetValue(o, "numberSize"), "numberSize", PageBand.DefaultSizePt),
                NumberColor = JsonCodec.AsText(JsonCodec.GetValue(o, "numberColor"), "numberColor", PageBand.DefaultInk),
                RuleEnabled = JsonCodec.AsBool(JsonCodec.GetValue(o, "rule"), "rule", false),
                RuleStyle = JsonCodec.AsText(JsonCodec.GetValue(o, "ruleStyle"), "ruleStyle", PageBand.RuleSolid),
                RuleWidthPt = JsonCodec.AsNumber(JsonCodec.GetValue(o, "ruleWidth"), "ruleWidth", PageBand.DefaultRuleWidthPt),
                RuleColor = JsonCodec.AsText(JsonCodec.GetValue(o, "ruleColor"), "ruleColor", PageBand.DefaultInk),
            };
        }

        public bool IsSameAs(PageSetup o)
        {
            if (o == null) return false;
            // Comparing normalized clones leaves both arguments unchanged and treats equivalent
            // values as equal, such as "#abc" and "#AABBCC".
            var a = Clone(); a.Normalize();
            var b = o.Clone(); b.Normalize();
            return a.ToJson() == b.ToJson();
        }
    }
}

namespace Persistence
{
    // 页面设置的持久化：读写设置表里的 md_page_setup 一项。
    internal sealed class PageSetupStore : IPageSetupStorage
    {
        public PageSetup Load()
        {
            // A missing key gives "", which Parse turns into Default; any other failure also
            // returns Default.
            try { return PageSetup.Parse(AppSettings.Get(AppSettings.Load(), "md_page_setup", "")); }
            catch { return PageSetup.Default; }
        }
        // 写回前先取一份规范化后的副本。
        public void Save(PageSetup c)
        {
            try
            {
                // A null setup is ignored without saving.
                if (c == null) return;
                var snapshot = c.Clone(); snapshot.Normalize();
                // The error output is discarded and exceptions are caught, so the caller never
                // learns whether the save failed.
                AppSettings.Mutate(d => { d["md_page_setup"] = snapshot.ToJson(); }, out string error);
            }
            catch { }
        }
        /// <summary>
        /// Shared instance used as the single store for this key.
        /// </summary>
        public static readonly PageSetupStore Instance = new PageSetupStore();
    }
}
