/*
 * Classifies canvas visuals into PDF annotation subtypes and produces the identity values stamped
 * on each exported annotation. Apply calls Classify to decide whether a visual is exported,
 * degraded or skipped. Classify runs the same SupportsMeasurement test as ComputeAnnoData, so the
 * subtype chosen here matches the measurement data built there. MappingTable is a fixed summary
 * for display and does not drive Classify. ComputeRev hashes a text fingerprint of a visual's
 * category, geometry and style, ComputeSig hashes the ID with the revision, and both go through
 * Sha16.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Windows;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace TelraNia
{
    /// <summary>
    /// 把 TelraNia 的矢量可视对象导出成 PDF 的**标准注释**（Annot），插入原 PDF 的 /Annots 数组。
    ///
    /// 导出规则：
    ///  1. 线段 / 矩形 / 椭圆 / 多边形 / 折线 / 手绘 / 高亮分别导出为 Line 或 PolyLine / Square / Circle /
    ///     Polygon / PolyLine / Ink / Highlight，外观流 /AP /N 用矢量路径绘制。
    ///  2. 文本框、点数、角度以及未设自动测量的尺寸/面积导出为 FreeText，图章/符号导出为 Stamp，
    ///     外观为位图，文字另写 /Contents。
    ///  3. 设了自动测量与单位的尺寸/面积写 /IT + /Measure，外观同样是位图。
    ///  4. 高亮写 /BM /Multiply（正片叠底）。
    ///  5. 每条注释可带 TelraNia 私有字段（ID / 修订号 / 签名）；再次导出时先删掉旧的自有注释。
    ///  6. 拭除框、水印、贴图、PDF 原生元素没有对应注释 —— 跳过并计数。
    ///  7. 第三方注释原样保留。
    /// </summary>
    public static partial class PdfStandardAnnotExport
    {
        // ============================================================ 公开常量
        /// <summary>TelraNia 注释身份私有字段。</summary>
        public const string PrivateId = "/ANNX_ID";
        /// <summary>
        /// Holds the ComputeRev hash, which changes when the fingerprinted geometry or style
        /// changes.
        /// </summary>
        public const string PrivateRev = "/ANNX_REV";
        /// <summary>TelraNia 自算签名（SHA256 前 8 字节）。</summary>
        public const string PrivateSig = "/ANNX_SIG";

        /// <summary>位图外观相对画布的放大倍数。</summary>
        private const double BitmapScale = 2d;

        // ============================================================ 标识与时间
        public static string NewId()
        {
            // A fixed prefix followed by a GUID in "N" format: 32 hex digits without hyphens.
            return "ANNX-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Formats the current local time as a PDF date string with the UTC offset as sign, hours
        /// and minutes. An offset of -330 minutes becomes -05'30'.
        /// </summary>
        public static string NowDate()
        {
            DateTime now = DateTime.Now;
            // The offset is taken for the current instant, so a daylight-saving shift is included.
            int offMin = (int)TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes;
            string sign = offMin < 0 ? "-" : "+";
            // Hours and minutes are split from the absolute value, so neither part prints its own
            // sign.
            offMin = Math.Abs(offMin);
            return "D:" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                 + sign + (offMin / 60).ToString("00", CultureInfo.InvariantCulture) + "'"
                 + (offMin % 60).ToString("00", CultureInfo.InvariantCulture) + "'";
        }

        /// <summary>
        /// Checks run top to bottom and the first match wins, so order decides the outcome for any
        /// visual that passes more than one test. The non-exported types are checked first.
        /// </summary>
        public static StdAnnotMappingInfo Classify(BaseVisual v)
        {
            if (v == null)
                return M("未知对象", "", "不是可导出对象", false, false, true);
            if (v is EraseVisual)
                return M("拭除框", "", "不导出：拭除是本地编辑痕迹，PDF 标准注释无对应语义", false, false, true);
            if (v is WatermarkVisual)
                return M("水印", "", "不导出：水印属于页内容，标准注释无对应语义", false, false, true);
            if (v is PdfElementVisual)
                return M("PDF 原生元素", "", "不导出：本来就是 PDF 页内容", false, false, true);
            if (v is PastedImageVisual)
                return M("贴图", "", "不导出：自有多媒体对象无标准注释子类型", false, false, true);
            if (v is SmartAnnotationVisual)
                return M("文本框", "FreeText", "位图外观 + /Contents 双写（中文不乱码）", true, false, false);
            if (v is LineVisual lv)
            {
                // Any bend makes the line a PolyLine. ComputeAnnoData then writes no /L, and the
                // points become /Vertices.
                bool hasBends = lv.Bends != null && lv.Bends.Count > 0;
                return M("线段", hasBends ? "PolyLine" : "Line",
                         hasBends ? "折点写成 /Vertices，箭头画进外观流" : "/L 端点 + 外观流箭头",
                         true, false, false);
            }
            if (v is ShapeVisual sv)
            {
                // Every ShapeType other than "Rect" maps to Circle, which covers both circles and
                // ellipses.
                string st = sv.ShapeType == "Rect" ? "Square" : "Circle";
                return M(sv.ShapeType == "Rect" ? "矩形" : "椭圆/圆形", st, "描边/填充写进 /AP /N", true, false, false);
            }
            if (v is RegularPolygonVisual)
                return M("多边形", "Polygon", "顶点写 /Vertices，闭合路径", true, false, false);
            // The loop count changes only the note; the subtype is PolyLine either way.
            if (v is PolylineVisual plv)
                return M("折线", "PolyLine",
                         plv.GetPathLoops().Count > 1
                             ? "多回路只写首个回路到 /Vertices，外观仍画全部回路"
                             : "点列写 /Vertices",
                         true, false, false);
            if (v is FreehandVisual)
                return M("手绘", "Ink", "采样点写 /InkList", true, false, false);
            if (v is HighlightVisual)
                return M("高亮", "Highlight", "/QuadPoints 逐行 + 正片叠底外观", true, false, false);
            // Stamps and symbols are exported but flagged as degraded.
            if (v is StampVisual || v is SymbolVisual)
                return M("图章", "Stamp", "降级：整枚图章拍成位图外观 + /Contents", true, true, false);
            if (v is TallyVisual)
                return M("点数", "FreeText", "降级：点位数值写成位图 FreeText + /Contents", true, true, false);
            if (v is AngleDimensionVisual)
                return M("角度", "FreeText", "降级：角度数值写成位图 FreeText + /Contents", true, true, false);
            if (v is AreaDimensionVisual adv)
            {
                // 至少三个顶点且没有洞时才写测量字典，否则降级。
                if (SupportsMeasurement(adv.IsAutoText, adv.ScaleUnit,
                        adv.Pts != null && adv.Pts.Count >= 3 && (adv.Holes==null||adv.Holes.Count==0)))
                    return M("面积", "Polygon", "测量注释：/IT /PolygonDimension + /Measure + /Vertices（Acrobat 按测量显示）", true, false, false);
                return M("面积", "FreeText", "降级：面积数值写成位图 FreeText + /Contents", true, true, false);
            }
            if (v is DimensionVisual dv)
            {
                // 设了自动测量 + 有效单位时走 /IT "/LineDimension" + /Measure + /L，Acrobat 才按
                // 测量重新显示数值；极短线退化成降级文本导出。
                if (SupportsMeasurement(dv.IsAutoText, dv.ScaleUnit, dv.GetRawLength() >= 0.5))
                    return M("尺寸", "Line", "测量注释：/IT /LineDimension + /Measure + /L（Acrobat 按测量显示）", true, false, false);
                // The degraded fallback applies when auto-text is off, the unit is blank, or the
                // raw length is under 0.5.
                return M("尺寸", "FreeText", "降级：尺寸数值写成位图 FreeText + /Contents", true, true, false);
            }
            // Any other type is skipped, with its runtime type name as the category.
            return M(v.GetType().Name, "", "不导出：未纳入标准注释映射", false, false, true);
        }

        static StdAnnotMappingInfo M(string c, string s, string n, bool ok, bool deg, bool skip)
        {
            // Fills in category, subtype, note and the two flags. Apply derives the skipped state
            // from Exported.
            return new StdAnnotMappingInfo { Category = c, Subtype = s, Note = n, Exported = ok, Degraded = deg };
        }

        // 测量字典需要「自动文本、几何可用、单位非空」同时成立；缺一则按无测量注释处理。
        static bool SupportsMeasurement(bool autoText, string scaleUnit, bool usable)
        {
            // All three conditions must hold; a unit made only of spaces counts as missing.
            return autoText && usable && !string.IsNullOrWhiteSpace(scaleUnit);
        }

        /// <summary>映射表：每类 TelraNia 对象对应的 PDF 标准注释子类型与导出方式。</summary>
        public static List<StdAnnotMappingInfo> MappingTable()
        {
            // Returns a new list on each call. Labels such as "Line / PolyLine" describe
            // alternatives and are not subtype names written to the PDF.
            return new List<StdAnnotMappingInfo>
            {
                M("文本框",        "FreeText", "导出：位图外观 + /Contents（中文不乱码）", true, false, false),
                M("线段",          "Line / PolyLine", "导出：/L 或 /Vertices，箭头画进外观流", true, false, false),
                M("矩形",          "Square", "导出：描边/填充写进 /AP /N", true, false, false),
                M("椭圆 / 圆形",   "Circle", "导出：描边/填充写进 /AP /N", true, false, false),
                M("多边形",        "Polygon", "导出：顶点写 /Vertices", true, false, false),
                M("折线",          "PolyLine", "导出：点列写 /Vertices", true, false, false),
                M("手绘",          "Ink", "导出：采样点写 /InkList", true, false, false),
                M("高亮",          "Highlight", "导出：/QuadPoints 逐行 + 正片叠底外观", true, false, false),
                M("图章",          "Stamp", "降级：整枚图章拍成位图外观 + /Contents", true, true, false),
                M("符号",          "Stamp", "降级：符号拍成位图外观 + /Contents", true, true, false),
                M("尺寸",          "Line / FreeText", "导出：设了自动测量与单位时写 /IT + /Measure（Acrobat 按测量显示），否则降级位图 FreeText", true, false, false),
                M("点数",          "FreeText", "降级：位图 FreeText + /Contents", true, true, false),
                M("角度",          "FreeText", "降级：位图 FreeText + /Contents", true, true, false),
                M("面积",          "Polygon / FreeText", "导出：设了自动测量与单位时写 /IT + /Measure（Acrobat 按测量显示），否则降级位图 FreeText", true, false, false),
                M("拭除框",        "",
                  "不导出：本地编辑痕迹，无标准语义", false, false, true),
                M("水印",          "",
                  "不导出：属于页内容，无标准语义", false, false, true),
                M("贴图",          "",
                  "不导出：无标准注释子类型", false, false, true),
                M("PDF 原生元素",    "",
                  "不导出：本来就是页内容", false, false, true),
            };
        }

        // ============================================================ 修订号 / 签名
        public static string ComputeRev(BaseVisual v, StdAnnotPage page)
        {
            // Missing inputs give an empty revision without hashing, and ComputeSig then hashes
            // the ID with an empty revision.
            if (v == null || page == null) return "";
            StringBuilder sb = new StringBuilder();
            StdAnnotMappingInfo map = Classify(v);
            // Category and subtype are part of the fingerprint. A dimension that switches between
            // measurement and FreeText export therefore gets a new revision.
            sb.Append(map.Category).Append('|').Append(map.Subtype).Append('|');
            Rect rc = v.GetBounds();
            // Empty bounds leave the geometry segment out.
            if (!rc.IsEmpty)
            {
                sb.Append(F(rc.Left)).Append(',').Append(F(rc.Top)).Append(',')
                  .Append(F(rc.Width)).Append(',').Append(F(rc.Height)).Append('|');
            }
            // These fields are common to all visuals and pass through F. Changes smaller than
            // 0.001 can leave the revision unchanged.
            sb.Append(v.TextContent ?? "").Append('|')
              .Append(F(v.LineWidth)).Append('|').Append(F(v.FontSize)).Append('|')
              .Append(F(v.MainColor)).Append('|').Append(F(v.FillColor)).Append('|');
            // Only the first matching branch adds type-specific data.
            if (v is LineVisual lv)
            {
                sb.Append(F(lv.P1.X)).Append(',').Append(F(lv.P1.Y)).Append(';')
                  .Append(F(lv.P2.X)).Append(',').Append(F(lv.P2.Y));
                if (lv.Bends != null)
                    foreach (var b in lv.Bends) sb.Append(';').Append(F(b.X)).Append(',').Append(F(b.Y));
                // The fingerprint uses the raw StartStyle and EndStyle, not the effective styles
                // the export draws.
                sb.Append('|').Append(lv.StartStyle).Append('|').Append(lv.EndStyle);
            }
            else if (v is ShapeVisual sv)
            {
                sb.Append(sv.ShapeType).Append('|')
                  .Append(F(sv.P1.X)).Append(',').Append(F(sv.P1.Y)).Append(';')
                  .Append(F(sv.P2.X)).Append(',').Append(F(sv.P2.Y));
            }
            else if (v is RegularPolygonVisual rp)
            {
                sb.Append(F(rp.Center.X)).Append(',').Append(F(rp.Center.Y))
                  .Append('|').Append(F(rp.Radius)).Append('|').Append(rp.Sides)
                  .Append('|').Append(F(rp.RotationDeg));
            }
            else if (v is PolylineVisual plv)
            {
                // 全回路路径：含内外圈的圆环折线不能只按外圈计算修订号
                foreach (var loop in plv.GetPathLoops())
                    foreach (var p in loop) sb.Append(F(p.X)).Append(',').Append(F(p.Y)).Append(';');
            }
            else if (v is FreehandVisual fv)
            {
                foreach (var p in fv.Points ?? new List<Point>())
                    sb.Append(F(p.X)).Append(',').Append(F(p.Y)).Append(';');
            }
            else if (v is HighlightVisual hv)
            {
                foreach (var r in hv.GetBands())
                    sb.Append(F(r.Left)).Append(',').Append(F(r.Top)).Append(',')
                      .Append(F(r.Width)).Append(',').Append(F(r.Height)).Append(';');
            }
            else if (v is DimensionVisual dv)
            {
                sb.Append(F(dv.P1.X)).Append(',').Append(F(dv.P1.Y)).Append(';')
                  .Append(F(dv.P2.X)).Append(',').Append(F(dv.P2.Y));
            }
            else if (v is AngleDimensionVisual av)
            {
                sb.Append(F(av.RayStart.X)).Append(',').Append(F(av.RayStart.Y)).Append(';')
                  .Append(F(av.RayEnd.X)).Append(',').Append(F(av.RayEnd.Y));
            }
            else if (v is AreaDimensionVisual adv)
            {
                foreach (var p in adv.Pts)
                    sb.Append(F(p.X)).Append(',').Append(F(p.Y)).Append(';');
                // Area dimensions also include tail width, text distance and their colors, so
                // edits to style alone change the revision.
                sb.Append('|').Append(F(adv.TailWidth)).Append('|').Append(F(adv.TextDistance))
                  .Append('|').Append(F(adv.ExtLineColor)).Append('|').Append(F(adv.TextColor))
                  .Append('|').Append(F(adv.TextBgColor)).Append('|').Append(F(adv.TextBorderColor));
            }
            else if (v is SmartAnnotationVisual sa)
            {
                // Text boxes add their center, tip offset and text styling.
                sb.Append(F(sa.Center.X)).Append(',').Append(F(sa.Center.Y)).Append(';')
                  .Append(F(sa.TipOffset.X)).Append(',').Append(F(sa.TipOffset.Y))
                  .Append('|').Append(F(sa.TextColor)).Append('|').Append(F(sa.TextBgColor))
                  .Append('|').Append(F(sa.TextBorderColor)).Append('|').Append(F(sa.TextBorderWidth));
            }
            return Sha16(sb.ToString());
        }

        public static string ComputeSig(string id, string rev)
        {
            // The "|" separator ties the signature to this ID, so the same revision under another
            // ID signs differently.
            return Sha16(id + "|" + rev);
        }

        public static string Sha16(string s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 over the UTF-8 bytes. A null string hashes the same as an empty one.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                StringBuilder sb = new StringBuilder();
                // Keeps the first 8 bytes as 16 uppercase hex digits.
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("X2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

    }
}
