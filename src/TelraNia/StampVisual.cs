/*
 * Lays out and draws a stamp annotation at the visual's current Scale. Render first takes the
 * scanned-stamp path when a stamp image is set, then the form-5 path built from
 * ComputeSignOnlyLayout. Otherwise it draws the framed stamp from CurrentLayout, which feeds
 * scaled sizes and the DateLine and SignLine strings into ComputeLayoutSigned. Text widths used
 * for fitting come from the TextUnits estimate, not from measured glyphs. EffectiveForm is
 * evaluated on each call, so changing StampForm, ShowDate or ShowSign also changes BaseW, BaseH
 * and the layout.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelraNia
{
    /// <summary>
    /// 图章（批注）：外框 + 正中文字 + 下边行（签名 / 日期）；或印记扫描图；或仅 [签名][日期]。
    ///   形态 1：文字｜签字｜日期      形态 2：文字
    ///   形态 3：文字｜日期            形态 4：文字｜签字
    ///   形态 5：仅 [签字][日期]（无外框）
    /// 形态持久化：StampForm（"1".."5"）；缺省时按 ShowDate/ShowSign 兼容映射。
    /// 章体内签名图按 字高×1.8 显示；形态 5 的签名图按日期位置 DatePlacement（after / below）排布。
    /// </summary>
    public class StampVisual : MarkVisualBase
    {
        /// <summary>
        /// BaseWidth and BaseHeight are the framed stamp's size at Scale 1; the form-5 layout also
        /// uses them as its size budget.
        /// </summary>
        public const double BaseWidth = 220.0;
        public const double BaseHeight = 104.0;
        // 预设文本；「自定义」= 任意手写文本
        public const string CustomKey = "自定义";
        public const string DefaultPreset = "审核通过";
        // 着色：外框底色为墨水的淡底（透明度 28）
        public const byte BackAlpha = 28;

        // 形态键
        public const string FormTextSignDate = "1";
        public const string FormTextOnly = "2";
        public const string FormTextDate = "3";
        public const string FormTextSign = "4";
        public const string FormSignOnly = "5";   // 仅 [签字][日期]，无文字
        // 日期位置键
        public const string DateAfterSign = "after"; // [签字][日期]
        public const string DateBelowSign = "below"; // [签字]，下方[日期]

        /// <summary>
        /// Offsets a line's vertical centre to its baseline in both layouts, multiplied by the font
        /// size.
        /// </summary>
        public const double BaselineK = 0.3591;
        public const double SignImageEm = 1.8;
        /// <summary>
        /// Padding, image-to-date gap and minimum box size of form 5, in unscaled base units.
        /// </summary>
        public const double SignOnlyPad = 2.0;
        public const double SignOnlyGap = 4.0;
        public const double SignOnlyMinW = 20.0;
        public const double SignOnlyMinH = 12.0;

        /// <summary>
        /// In form 5 the base size follows the signature-only content instead of the fixed 220 by
        /// 104 box; ComputeSignOnlyLayout reads the constants, not BaseW, so this does not recurse.
        /// </summary>
        protected override double BaseW => IsSignOnlyForm() ? ComputeSignOnlyLayout().BoxW : BaseWidth;
        protected override double BaseH => IsSignOnlyForm() ? ComputeSignOnlyLayout().BoxH : BaseHeight;
        protected override bool SupportsRotation => true;

        /// <summary>按字符估算文字宽度（以字号为单位）：中日韩 / 全角 1.02，空格 0.34，窄字符 0.36，
        /// 宽字母 0.94，其它 ASCII 0.68，其余 0.9。</summary>
        public static double TextUnits(string s) {
            // Each character adds a fixed em estimate: "OK 1" gives 0.68 + 0.68 + 0.34 + 0.68 =
            // 2.38, and "审核通过" gives 4 × 1.02 = 4.08.
            if (string.IsNullOrEmpty(s)) return 0.0;
            double total = 0.0;
            foreach (char c in s) {
                int code = c;
                // These ranges cover CJK radicals through unified ideographs, compatibility
                // ideographs, halfwidth and fullwidth forms, and CJK symbols and punctuation.
                if ((code >= 0x2E80 && code <= 0x9FFF) || (code >= 0xF900 && code <= 0xFAFF) || (code >= 0xFF00 && code <= 0xFFEF) || (code >= 0x3000 && code <= 0x303F))
                    total += 1.02;
                else if (c == ' ')
                    total += 0.34;
                else if ("iljt.,:;'!|\\/-()[]{}".IndexOf(c) >= 0)
                    total += 0.36;
                else if ("MW@mw".IndexOf(c) >= 0)
                    total += 0.94;
                else if (code < 128)
                    total += 0.68;
                else
                    total += 0.9;
            }
            return total;
        }

        /// <summary>
        /// Positions are relative to the stamp centre, with the main area on the negative-y side
        /// from -boxH/2 and the bottom band toward +boxH/2; MainCY and BottomCY are the vertical
        /// centres of those two areas.
        /// </summary>
        public struct StampLayout {
            public double Inset, InnerW, InnerH;
            public double MainFs, MainCY, MainBaseline;   // 主文字（中心，竖向独立定位）
            public double BottomFs, BottomCY, BottomBaseline; // 下边行：签名 / 日期（左 / 右）
            public double LeftX, RightX;
            public double DividerY, BandH;
            // 签名图：左起 SignX，竖向以 BottomCY 为中心
            public double SignX, SignY, SignW, SignH;
        }

        public struct SignOnlyLayout {
            public double BoxW, BoxH;
            public double ImgX, ImgY, ImgW, ImgH;
            public double DateFs, DateX, DateBaseline;
            public bool HasImage, HasDate;
        }

        /// <summary>
        /// Same as ComputeLayoutSigned with signAspect 0, so any signature is measured as text.
        /// </summary>
        public static StampLayout ComputeLayout(double boxW, double boxH, double lineWidth, double mainFs, double k, string mainText, string dateText, string signText)
            => ComputeLayoutSigned(boxW, boxH, lineWidth, mainFs, k, mainText, dateText, signText, 0.0);

        /// <summary>同 ComputeLayout；signAspect（签名图 宽/高，0=无）：章体内签名 = 章体字高 × 1.8 取宽高比。</summary>
        public static StampLayout ComputeLayoutSigned(double boxW, double boxH, double lineWidth, double mainFs, double k, string mainText, string dateText, string signText, double signAspect) {
            // A zero, negative, NaN or infinite aspect counts as having no signature image.
            bool hasImg = signAspect > 0 && !double.IsNaN(signAspect) && !double.IsInfinity(signAspect);
            // With lineWidth 2 and k 1 the inset is max(4.5, 3.2 + 2.5) = 5.7, so a 220 by 104 box
            // has an inner area of 208.6 by 92.6; the 0.5 floors keep tiny boxes from going
            // negative.
            double inset = Math.Max(4.5 * k, lineWidth * 1.6 + 2.5 * k);
            double iw = Math.Max(0.5, boxW - 2.0 * inset);
            double ih = Math.Max(0.5, boxH - 2.0 * inset);

            double fs = Math.Max(8.0 * k, mainFs);
            // The bottom font is capped at 34% of the main font and never below 5k; with a main
            // font of 20 this is 6.8.
            double minSub = Math.Max(5.0 * k, fs * 0.34);

            // 主文字：竖向独立（占满主区域）
            double mainCY = -boxH / 2.0 + inset;
            // Width-limited main font: the text must fit 98% of the inner width, so "审核通过" at 4.08
            // units in 208.6 allows about 50.1; the 0.6 floor avoids dividing by zero for empty
            // text.
            double fsByH = iw * 0.98 / Math.Max(0.6, TextUnits(mainText));

            // 下边行：日期与签名（文字 / 图）共用横向预算
            double dU = TextUnits(dateText);
            // An image signature counts as aspect × 1.8 units, matching its drawn height of 1.8
            // bottom-font sizes; an aspect of 3 counts as 5.4 units.
            double sU = hasImg ? signAspect * SignImageEm : TextUnits(signText);
            // The 0.5-unit gap is added only when both a date and a signature are present.
            double combined = dU + sU + (dU > 0 && sU > 0 ? 0.5 : 0.0);
            double fsByW = iw * 0.98 / Math.Max(0.6, combined);

            bool hasBottom = combined > 0;
            // With no date or signature the band height is 0 and the main text gets the whole
            // inner height; otherwise the band is 2.1 × minSub capped at half the inner height,
            // e.g. min(14.28, 46.3) = 14.28 in the running example.
            double bandH = hasBottom ? Math.Min(minSub * 2.1, Math.Max(2.0 * k, ih) * 0.50) : 0.0;
            double bottomFsMax = hasBottom ? Math.Min(minSub, Math.Max(4.0 * k, bandH / 2.1)) : minSub;

            // Continuing the example, the divider sits at 52 - 5.7 - 14.28 = 32.02, and the main
            // area runs from -46.3 down to it, 78.32 tall.
            double dividerY = boxH / 2.0 - inset - bandH;

            double availMain = Math.Max(1.0 * k, dividerY - mainCY);
            // Main font is the smallest of the requested size, 86% of the main area and the width
            // limit: min(20, 67.35, 50.1) = 20 in the example, centred at -46.3 + 78.32 / 2 =
            // -7.14.
            double mainFsF = Math.Min(Math.Min(fs, availMain * 0.86), fsByH);
            double bottomFs = Math.Min(bottomFsMax, fsByW);

            double bm = mainCY + availMain / 2.0;
            double bb = dividerY + bandH / 2.0;

            double lx = -boxW / 2.0 + inset;
            double rx = boxW / 2.0 - inset;

            double signX = 0, signY = 0, signW = 0, signH = 0;
            if (hasImg) {
                // The image is 1.8 bottom fonts tall but no taller than the band; it is then
                // narrowed, keeping its aspect, when it would run into the width reserved for the
                // right-aligned date.
                signH = Math.Min(bottomFs * SignImageEm, bandH);
                signW = signH * signAspect;
                double dateWidth = dU + (dU > 0 ? 0.5 : 0.0);
                // The available width runs from the left edge to where the date text starts, using
                // the same unit estimate as fsByW.
                double maxW = (rx - dateWidth * bottomFs) - lx;
                if (signW > maxW) { signW = Math.Max(0.0, maxW); signH = signW / signAspect; }
            }

            // Baselines are the vertical centres offset by BaselineK times the font size; Render
            // subtracts each FormattedText's own baseline from them to place the text.
            return new StampLayout {
                Inset = inset, InnerW = iw, InnerH = ih,
                MainFs = mainFsF, MainCY = bm, MainBaseline = bm + mainFsF * BaselineK,
                BottomFs = bottomFs, BottomCY = bb, BottomBaseline = bb + bottomFs * BaselineK,
                LeftX = lx, RightX = rx, DividerY = dividerY, BandH = bandH,
                SignX = lx, SignY = bb - signH / 2.0, SignW = signW, SignH = signH
            };
        }

        /// <summary>形态 5（仅 [签字][日期]）的布局：签名图按标准章体的内框等比缩放，日期在其右侧或下方。</summary>
        public SignOnlyLayout ComputeSignOnlyLayout() {
            // Values here are in unscaled base units relative to the centre; Render multiplies
            // each one by Scale.
            string date = DateLine();
            bool hasDate = date.Length > 0;
            double aspect = ShowSign && UseImageSign ? SignatureImages.Aspect(SignImage) : 0.0;
            bool hasImg = aspect > 0 && !double.IsNaN(aspect) && !double.IsInfinity(aspect);
            // A standard stamp laid out with only the date supplies the inset, band height and
            // date font size, so form 5 uses the same date size a framed stamp would.
            StampLayout std = ComputeLayoutSigned(BaseWidth, BaseHeight, LineWidth, FontSize, 1.0, "", date, "", 0.0);
            double inset = std.Inset;
            double maxW = Math.Max(1.0, BaseWidth - 2.0 * inset);
            // The image may use the inner height minus the date band when there is a date.
            double maxH = Math.Max(1.0, BaseHeight - 2.0 * inset - (hasDate ? std.BandH : 0.0));
            double dateFs = Math.Max(1.0, std.BottomFs);

            double imgW = 0, imgH = 0;
            if (hasImg) {
                // The image starts at full allowed height and shrinks to fit the width with its
                // aspect kept; e.g. aspect 4 with maxW 208.6 gives 208.6 by 52.15 whenever maxH
                // exceeds 52.15.
                imgH = maxH;
                imgW = imgH * aspect;
                if (imgW > maxW) { imgW = maxW; imgH = imgW / aspect; }
            }

            double dateW = hasDate ? TextUnits(date) * dateFs : 0.0;
            double dateH = hasDate ? dateFs * 1.1406 : 0.0;
            double boxW, boxH, imgX, imgY, dateX, dateBaseline;
            // After: image and date sit side by side from the left padding, both vertically
            // centred on 0. Below: both are centred horizontally and stacked from the top padding
            // with the gap between them.
            if (DateAfterImage()) {
                boxW = imgW + (hasDate ? SignOnlyGap + dateW : 0.0) + 2.0 * SignOnlyPad;
                boxH = Math.Max(imgH, dateH) + 2.0 * SignOnlyPad;
                imgX = -boxW / 2.0 + SignOnlyPad;
                imgY = -imgH / 2.0;
                dateX = imgX + imgW + SignOnlyGap;
                dateBaseline = dateFs * BaselineK;
            } else {
                boxW = Math.Max(imgW, dateW) + 2.0 * SignOnlyPad;
                boxH = imgH + (hasDate ? SignOnlyGap + dateH : 0.0) + 2.0 * SignOnlyPad;
                imgX = -imgW / 2.0;
                imgY = -boxH / 2.0 + SignOnlyPad;
                dateX = -dateW / 2.0;
                dateBaseline = imgY + imgH + SignOnlyGap + dateH / 2.0 + dateFs * BaselineK;
            }

            // The 20 by 12 minimum keeps a stamp with neither image nor date from collapsing to
            // padding only.
            return new SignOnlyLayout {
                BoxW = Math.Max(SignOnlyMinW, boxW), BoxH = Math.Max(SignOnlyMinH, boxH),
                ImgX = imgX, ImgY = imgY, ImgW = imgW, ImgH = imgH,
                DateFs = dateFs, DateX = dateX, DateBaseline = dateBaseline,
                HasImage = hasImg, HasDate = hasDate
            };
        }

        // ---------- 形态判定 ----------

        /// <summary>预设文本。</summary>
        public static readonly string[] PresetTexts = { "受控文件", "作废", "驳回", "审核通过", "仅供参考" };
        // 预设语义色：红=作废/警示、黄=警示、绿=审核通过、蓝=仅供参考
        public static readonly Color RedInk = Color.FromRgb(0xD0, 0x1F, 0x22);
        public static readonly Color YellowInk = Color.FromRgb(0xE0, 0xA4, 0x00);
        public static readonly Color GreenInk = Color.FromRgb(0x1E, 0x8B, 0x3A);
        public static readonly Color BlueInk = Color.FromRgb(0x1D, 0x5F, 0xC0);

        public static readonly string[] FormKeys = { "1", "2", "3", "4", "5" };

        /// <summary>当前文本属于哪个预设（含英文译文）；都不是 = 自定义。</summary>
        public static string StyleOf(string text) {
            // Matches the trimmed text against each preset and its English form, so translated
            // preset text keeps its style; null or empty text is custom.
            string t = (text ?? "").Trim();
            if (t.Length == 0) return CustomKey;
            foreach (var p in PresetTexts)
                if (t == p || t == Localizer.EnglishOf(p)) return p;
            return CustomKey;
        }

        public static bool IsPresetText(string text) {
            string t = (text ?? "").Trim();
            // Same test as StyleOf, returned as a flag; empty text is never a preset.
            if (t.Length == 0) return false;
            foreach (var p in PresetTexts)
                if (t == p || t == Localizer.EnglishOf(p)) return true;
            return false;
        }

        /// <summary>预设 → 默认墨水色。</summary>
        public static Color PresetInk(string key) {
            // Only the approval and reference presets get their own ink; every other key,
            // including CustomKey, 受控文件, 作废 and 驳回, maps to red.
            switch (key) {
                case DefaultPreset: return GreenInk;       // 审核通过
                case "仅供参考": return BlueInk;
                default: return RedInk;
            }
        }

        /// <summary>从墨水色派生底色（带透明度的淡底色）。</summary>
        public static Color BackOf(Color ink) => Color.FromArgb(BackAlpha, ink.R, ink.G, ink.B);

        // ---------- 状态 ----------

        /// <summary>使用签名图；无图回退文字签名。</summary>
        public bool UseImageSign { get; set; } = false;
        /// <summary>签名图像。</summary>
        public BitmapSource SignImage { get; set; }
        /// <summary>使用印记图；无图回退默认绘制（外框 + 按形态取文）。</summary>
        public bool UseImageStamp { get; set; } = false;
        /// <summary>印记图像。</summary>
        public BitmapSource StampImage { get; set; }

        /// <summary>1 字符键 1~5 → 形态；否则按 ShowDate / ShowSign 兼容映射。</summary>
        public string EffectiveForm() {
            // A single character 1 to 5 wins; anything else, such as "" or "7", falls back to the
            // flags, e.g. ShowSign false with ShowDate true gives form 3.
            string k = StampForm ?? "";
            if (k.Length == 1 && k[0] >= '1' && k[0] <= '5') return k;
            if (!ShowSign) return ShowDate ? FormTextDate : FormTextOnly;   // 3 / 2
            return ShowDate ? FormTextSignDate : FormTextSign;              // 1 / 4
        }

        public bool IsSignOnlyForm() => EffectiveForm() == FormSignOnly;

        /// <summary>
        /// Only the exact, case-sensitive "below" stacks the date; any other value, including null
        /// or "Below", keeps it after the image.
        /// </summary>
        public bool DateAfterImage() => !string.Equals(DatePlacement, DateBelowSign, StringComparison.Ordinal);

        public Guid StampId { get; set; } = Guid.Empty;
        public bool SeamEnabled { get; set; } = false;
        public int SeamEndPage { get; set; }
        public Guid SeamId { get; set; } = Guid.Empty;
        public bool SeamCopy { get; set; } = false;
        public bool PageCopy { get; set; } = false;
        /// <summary>骑缝章的原件（副本由它生成）。</summary>
        public bool IsSeamOriginal => SeamEnabled && !SeamCopy;
        public string DateText { get; set; } = "";          // 日期文本（空 → 今天）
        public string SignText { get; set; } = "";          // 签名文本（空 → 不显示签名行）
        public string FontFamily { get; set; } = "黑体";
        public bool FontBold { get; set; } = true;
        public bool ShowDate { get; set; } = true;
        public bool ShowSign { get; set; } = true;
        public string SignImagePath { get; set; } = "";      // 签名图片路径（持久化）
        public string StampImagePath { get; set; } = "";     // 印记图片路径（持久化）
        public string StampForm { get; set; } = "";          // 形态 1~5
        public string DatePlacement { get; set; } = DateAfterSign; // 日期位置 after/below
        public Rect SeamClip { get; set; } = Rect.Empty;

        // 签名图纵横比（宽/高）；不用签名图时为 0
        public double SignAspect() {
            // Returning 0 makes ComputeLayoutSigned measure the signature as text.
            if (!ShowSign || !UseImageSign) return 0;
            return SignatureImages.Aspect(SignImage);
        }

        public override string MarkName => "图章";

        // 复制印记：不带选区手柄
        public override string HitTestHandle(Point p)
            => SeamCopy ? null : base.HitTestHandle(p);

        // ---------- 布局（可缩放） ----------

        /// <summary>当前缩放下的线粗 / 字体（下限保证屏幕上可读）。</summary>
        public double ScaledLineWidth => Math.Max(0.4, LineWidth * Scale);
        /// <summary>
        /// Both have floors so lines and text stay visible at small scales: at Scale 0.5 a font
        /// size of 10 becomes max(3, 5) = 5.
        /// </summary>
        public double ScaledFontSize => Math.Max(6.0 * Scale, FontSize * Scale);
        /// <summary>
        /// This layout is computed at the scaled size, so its offsets are already in drawing units,
        /// unlike the form-5 layout.
        /// </summary>
        public StampLayout CurrentLayout()
            => ComputeLayoutSigned(BaseW * Scale, BaseH * Scale, ScaledLineWidth, ScaledFontSize, Scale, TextContent, DateLine(), SignLine(), SignAspect());

        /// <summary>章体宽 = 基础宽 ×Scale。</summary>
        public double StampWidth {
            // The setter inverts the getter after clamping to at least 1: setting 440 on a framed
            // stamp gives Scale 2, and 0 gives 1/220.
            get => BaseW * Scale;
            set => Scale = Math.Max(1.0, value) / BaseW;
        }

        /// <summary>日期行文字（默认取今天）；形态 5 不带「日期」前缀。</summary>
        public string DateLine() {
            // An empty DateText falls back to today's date; framed forms prefix the localized 日期
            // label.
            if (!ShowDate) return "";
            string d = string.IsNullOrEmpty(DateText) ? Today() : DateText;
            if (IsSignOnlyForm()) return d;
            return Localizer.T("日期") + " " + d;
        }

        /// <summary>签名行文字「签名 姓名」；签名图时为空（在页面上画图替代）。</summary>
        public string SignLine() {
            // Only a text signature with non-empty SignText produces a line; image and hidden
            // signatures return empty so Render can draw the image instead.
            if (ShowSign && !UseImageSign) {
                if (!string.IsNullOrEmpty(SignText))
                    return Localizer.T("签名") + " " + SignText;
                return "";
            }
            return "";
        }

        public override void Render() {
            // Each early return below pops the rotation and, when pushed, the seam clip, in
            // reverse order of pushing, so the drawing context stays balanced.
            if (ClearIfHidden()) return;
            // 整体绕图章中心旋转
            using (var dc = RenderOpen()) {
              // A non-empty SeamClip limits drawing to that rectangle; it is pushed before the
              // rotation, so it applies in the unrotated frame.
              bool seamClipped = !SeamClip.IsEmpty;
              if (seamClipped) dc.PushClip(new RectangleGeometry(SeamClip));
              dc.PushTransform(new RotateTransform(-RotationDeg, Center.X, Center.Y));
              Rect r = LocalRect();
              StampLayout l = CurrentLayout();
              SolidColorBrush brush = BaseVisual.FrozenBrush(MainColor);   // 文字（主墨）
              double lw = ScaledLineWidth;


              // 印记图：用扫描图替代整套绘制（等比居中）
              if (UseImageStamp && StampImage != null) {
                  // The scan is fitted into the local rect with its aspect kept: in 220 by 104, an
                  // aspect of 3 would be 312 wide, so it becomes 220 by 73.33, centred 15.33 down.
                  double imgAspect = StampImages.Aspect(StampImage);
                  if (imgAspect > 0) {
                      double drawW = r.Height * imgAspect, drawH = r.Height;
                      if (drawW > r.Width) { drawW = r.Width; drawH = r.Width / imgAspect; }
                      Rect dest = new Rect(r.X + (r.Width - drawW) / 2.0, r.Y + (r.Height - drawH) / 2.0, drawW, drawH);
                      dc.DrawImage(StampImage, dest);
                  }
                  if (IsSelected && !SeamCopy) DrawMarkSelection(dc);
                  dc.Pop();
                  if (seamClipped) dc.Pop();
                  return;
              }               if (IsSignOnlyForm()) {
                  // 仅 [签名][日期]（无外框）
                  SignOnlyLayout la = ComputeSignOnlyLayout();
                  double s = Scale;
                  // Layout values are centre-relative base units, so each is multiplied by Scale
                  // before drawing.
                  if (la.HasImage)
                      dc.DrawImage(SignImage, new Rect(Center.X + la.ImgX * s, Center.Y + la.ImgY * s, la.ImgW * s, la.ImgH * s));
                  if (la.HasDate) {
                      FormattedText ft = BaseVisual.MakeText(DateLine(), la.DateFs * s, brush, FontFamily, false);
                      dc.DrawText(ft, LocalPt(la.DateX * s, la.DateBaseline * s - ft.Baseline));
                  }                  if (IsSelected && !SeamCopy) DrawMarkSelection(dc);
                  dc.Pop();
                  if (seamClipped) dc.Pop();
                  return;
              }

              // 外框（底色 + 主墨线框 + 内框）
              dc.DrawRectangle(BaseVisual.FrozenBrush(FillColor), null, r);
              // Over the tinted fill, the outer border uses the full line width and the inner
              // border, inset by l.Inset, a thinner pen of at least 0.8.
              dc.DrawRectangle(null, BaseVisual.FrozenPen(MainColor, lw), r);
              Rect infillRect = new Rect(r.X + l.Inset, r.Y + l.Inset, Math.Max(1, r.Width - 2 * l.Inset), Math.Max(1, r.Height - 2 * l.Inset));
              dc.DrawRectangle(null, BaseVisual.FrozenPen(MainColor, Math.Max(0.8, lw * 0.34)), infillRect);

              // 主文字（居中，竖向独立）
              if (!string.IsNullOrEmpty(TextContent)) {
                    FormattedText ft = BaseVisual.MakeText(TextContent, l.MainFs, brush, FontFamily, FontBold);
                    dc.DrawText(ft, LocalPt(-ft.Width / 2.0, l.MainBaseline - ft.Baseline));
              }

              var divPen = BaseVisual.FrozenPen(MainColor, Math.Max(0.6, lw * 0.24));
              // The divider and bottom band exist only when the layout reserved a band, which
              // requires a date or signature.
              if (l.BandH > 0) {
                  dc.DrawLine(divPen, LocalPt(l.LeftX, l.DividerY), LocalPt(l.RightX, l.DividerY));
              }

              // 下边行：签名（左）与日期（右）同一条带
              if (l.BandH > 0) {
                  string signLine = SignLine();
                  // A text signature takes precedence; the image is drawn only when SignLine is
                  // empty and the fitted image exceeds half a unit in both directions.
                  if (signLine.Length > 0) {
                      FormattedText ft = BaseVisual.MakeText(signLine, l.BottomFs, brush, FontFamily, false);
                      dc.DrawText(ft, LocalPt(l.LeftX, l.BottomBaseline - ft.Baseline));
                  } else if (UseImageSign && SignImage != null && l.SignW > 0.5 && l.SignH > 0.5) {
                      // 章体内签名图：放在下边行左侧
                      dc.DrawImage(SignImage, new Rect(Center.X + l.SignX, Center.Y + l.SignY, l.SignW, l.SignH));
                  }

                  string dateLine = DateLine();
                  if (dateLine.Length > 0) {
                      FormattedText ft = BaseVisual.MakeText(dateLine, l.BottomFs, brush, FontFamily, false);
                      // The date is right-aligned by subtracting its measured width from RightX.
                      dc.DrawText(ft, LocalPt(l.RightX - ft.Width, l.BottomBaseline - ft.Baseline));
                  }
              }

              if (IsSelected) DrawMarkSelection(dc);
              dc.Pop();
              if (seamClipped) dc.Pop();
            }
        }

        /// <summary>
        /// Invariant culture keeps the digits and separators the same whatever the user's locale.
        /// </summary>
        public static string Today() => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
