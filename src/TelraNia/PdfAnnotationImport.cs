/*
 * Reads the standard annotations of a PDF through PDFsharp and turns each one into drawing objects
 * for the canvas. Scan walks every page's /Annots array and maps each /Subtype name to an integer
 * code with SubOfName. It keeps only codes that TargetName knows and that have a usable /Rect, and
 * fills a PdfAnnotEntry through TryRect and ReadDetails. BuildVisuals later converts one entry
 * into BaseVisual objects, mapping coordinates through an AnnotCanvasGeom. The integer codes are
 * shared by SubtypeName, SubOfName, TargetName, ApproxNote, ReadDetails and BuildVisuals, so a
 * code changed in one switch must be changed in all of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace TelraNia
{
    public static class PdfAnnotationImport
    {
        // /Subtype 的整数编号 → 名称
        public static string SubtypeName(int sub)
        {
            // Inverse of SubOfName for codes 1 to 19; for example, 9 gives "Highlight". Code 0 is
            // shared by unknown names and PolyLine3D, so it yields a placeholder label rather than
            // a real subtype name.
            switch (sub)
            {
                case 0: return "(未知/签章)";
                case 1: return "Text";
                case 2: return "Link";
                case 3: return "FreeText";
                case 4: return "Line";
                case 5: return "Square";
                case 6: return "Circle";
                case 7: return "Polygon";
                case 8: return "PolyLine";
                case 9: return "Highlight";
                case 10: return "Underline";
                case 11: return "Squiggly";
                case 12: return "StrikeOut";
                case 13: return "Stamp";
                case 14: return "Caret";
                case 15: return "Ink";
                case 16: return "Popup";
                case 17: return "FileAttachment";
                case 18: return "Redact";
                case 19: return "Widget";
                default: return "(越界)";
            }
        }

        // PDF /Subtype 名 → 整数编号（与上面 SubtypeName 反向对齐）；PolyLine3D 没有对应，退成 0。
        public static int SubOfName(string name)
        {
            // A null name is treated as empty and whitespace is trimmed, but the match is
            // case-sensitive. Every name not listed falls into 0, so code 0 cannot be mapped back
            // to a single name.
            switch ((name ?? "").Trim())
            {
                case "Text": return 1;
                case "Link": return 2;
                case "FreeText": return 3;
                case "Line": return 4;
                case "Square": return 5;
                case "Circle": return 6;
                case "Polygon": return 7;
                case "PolyLine": return 8;
                case "PolyLine3D": return 0;
                case "Highlight": return 9;
                case "Underline": return 10;
                case "Squiggly": return 11;
                case "StrikeOut": return 12;
                case "Stamp": return 13;
                case "Caret": return 14;
                case "Ink": return 15;
                case "Popup": return 16;
                case "FileAttachment": return 17;
                case "Redact": return 18;
                case "Widget": return 19;
                default: return 0;
            }
        }

        /// <summary>
        /// 这一类 PDF 注释能读出来，并且知道它落到我们这儿对应哪种图形对象。
        /// 其余一律只读提示不自动导入（Popup、附件、音视频、功能性批注、按钮/单选这类窗体域……）。
        /// </summary>
        public static string TargetName(int sub)
        {
            // Codes 10 and 11 map to the same target label. Codes 0, 1, 2 and 16 to 19 return
            // null, which makes SubImportable false and makes Scan skip the annotation while still
            // counting it.
            switch (sub)
            {
                case 3: return "文本框";
                case 4: return "线段";
                case 5: return "矩形";
                case 6: return "椭圆";
                case 7: return "闭合折线";
                case 8: return "折线";
                case 9: return "高亮块";
                case 10: return "下划线";
                case 11: return "下划线";
                case 12: return "删除线";
                case 15: return "手绘线";
                case 13: return "图片印章";
                case 14: return "插入符";
                default: return null;
            }
        }

        /// <summary>能导入但外观会有差别，列表里冒头提醒。</summary>
        public static string ApproxNote(int sub)
        {
            // Returns an empty string, never null, for subtypes that import without visible
            // differences. Scan copies the result into the entry's Note, and ReadDetails may
            // overwrite it for a FreeText annotation that has a callout.
            switch (sub)
            {
                case 3: return "框大小按文字重排；底色按原边框色近似";
                case 11: return "波浪形状用直线近似";
                case 9: return "正片叠底用半透明填充近似";
                case 13: return "印章按外观位图还原为图片对象";
                case 14: return "插入符按实心三角近似（原外观是两条曲线勾出的尖角）";
                default: return "";
            }
        }

        /// <summary>
        /// An annotation is importable exactly when TargetName has a target for its code.
        /// </summary>
        public static bool SubImportable(int sub) { return TargetName(sub) != null; }

        /// <summary>
        /// 把 PDF 坐标系里的一个点（原点在左下、y 朝上）换算成画布坐标（原点在左上、y 朝下），
        /// 同时把页面自带的 /Rotate 旋转角（以 90° 为单位）一起算进去。
        /// </summary>
        public static Point MapPdfPointToCanvas(int rot, double px, double py,
                                                double pdfW, double pdfH, double sx, double sy)
        {
            // Normalises rot to quarter turns in the range 0 to 3, including negative values: rot
            // = -1 gives ((-1 % 4) + 4) % 4 = 3, and rot = 5 gives 1. The value is a count of
            // quarter turns, not degrees.
            int r = ((rot % 4) + 4) % 4;
            // 旋转 r*90° 之后的页面宽高
            double W = (r % 2 == 0) ? pdfW : pdfH;
            double H = (r % 2 == 0) ? pdfH : pdfW;
            double x, y;
            // sx and sy scale along the canvas axes after rotation. Example for r = 0: px = 100,
            // py = 700, pdfH = 792 and sx = sy = 1 gives (100, 792 - 700) = (100, 92). Case 1 only
            // swaps the axes, and case 2 flips x while y needs no flip because the two flips
            // cancel.
            switch (r)
            {
                case 1: x = py * sx; y = px * sy; break;
                case 2: x = (W - px) * sx; y = py * sy; break;
                case 3: x = (W - py) * sx; y = (H - px) * sy; break;
                default: x = px * sx; y = (H - py) * sy; break;
            }
            return new Point(x, y);
        }

        /// <summary>
        /// 复合变换：先 X 后 M（行向量约定）。
        /// </summary>
        internal static PdfNativeApi.PdfMatrix MultiplyMatrix(PdfNativeApi.PdfMatrix X, PdfNativeApi.PdfMatrix M)
        {
            // Computes the product X·M for matrices of the form [a b 0; c d 0; e f 1] acting on
            // row vectors [x y 1]. The translation of X is passed through the linear part of M
            // before M's own translation is added.
            return new PdfNativeApi.PdfMatrix()
            {
                a = M.a * X.a + M.c * X.b,
                b = M.b * X.a + M.d * X.b,
                c = M.a * X.c + M.c * X.d,
                d = M.b * X.c + M.d * X.d,
                e = M.a * X.e + M.c * X.f + M.e,
                f = M.b * X.e + M.d * X.f + M.f
            };
        }

        /// <summary>
        /// 从印章外观的 /BBox 经 /Matrix 变换后的边界算出 pdfW、pdfH 两个缩放，
        /// 让外观完整贴进注释 Rect，并给出对应的整体变换矩阵。
        /// </summary>
        internal static bool TryGetStampTransform(PdfAnnotEntry e, out PdfNativeApi.PdfMatrix transform, out double pdfW, out double pdfH)
        {
            // Both outputs are set to identity and zero first, so callers get defined values on
            // every false return.
            transform = new PdfNativeApi.PdfMatrix() { a = 1, b = 0, c = 0, d = 1, e = 0, f = 0 };
            pdfW = pdfH = 0;
            if (e == null || e.StampBBox == null || e.StampBBox.Length < 4) return false;
            double[] mm = e.StampMatrix;
            // A missing or short /Matrix is treated as identity.
            if (mm == null || mm.Length < 6) mm = new double[] { 1, 0, 0, 1, 0, 0 };
            // The annotation's own rectangle must have a positive size, or there is nothing to fit
            // the appearance into.
            if (!(e.Right - e.Left > 0.001 && e.Top - e.Bottom > 0.001)) return false;
            double bl = e.StampBBox[0], bb = e.StampBBox[1], br = e.StampBBox[2], bt = e.StampBBox[3];
            if (!(br - bl > 1e-6 && bt - bb > 1e-6)) return false;
            // Applies /Matrix to a point in the same row-vector form [x y 1]·M that MultiplyMatrix
            // uses.
            Func<double, double, Point> Tx = (x, y) => new Point(mm[0] * x + mm[2] * y + mm[4], mm[1] * x + mm[3] * y + mm[5]);
            // All four BBox corners are transformed because a rotating or skewing /Matrix can move
            // any corner to an extreme.
            Point p00 = Tx(bl, bb), p10 = Tx(br, bb), p01 = Tx(bl, bt), p11 = Tx(br, bt);
            double mx = Math.Min(Math.Min(p00.X, p10.X), Math.Min(p01.X, p11.X));
            double Mx = Math.Max(Math.Max(p00.X, p10.X), Math.Max(p01.X, p11.X));
            double my = Math.Min(Math.Min(p00.Y, p10.Y), Math.Min(p01.Y, p11.Y));
            double My = Math.Max(Math.Max(p00.Y, p10.Y), Math.Max(p01.Y, p11.Y));
            if (!(Mx - mx > 1e-6 && My - my > 1e-6)) return false;
            // pdfW and pdfH are scale factors, not page sizes. Example: a rectangle 200 wide over
            // a transformed BBox 100 wide gives pdfW = 2, so the appearance is stretched to fill
            // the rectangle.
            pdfW = (e.Right - e.Left) / (Mx - mx);
            pdfH = (e.Top - e.Bottom) / (My - my);
            if (!(pdfW > 0 && pdfH > 0)) return false;
            // Chosen so that the transformed minimum corner lands on the rectangle's left-bottom
            // corner, because mx * pdfW + tx = Left and my * pdfH + ty = Bottom.
            double tx = e.Left - mx * pdfW, ty = e.Bottom - my * pdfH;
            // The result is /Matrix followed by scale(pdfW, pdfH) and then translate(tx, ty).
            // Coefficients a, c and e produce x and are scaled by pdfW; b, d and f produce y and
            // are scaled by pdfH. The values are narrowed to float.
            transform = new PdfNativeApi.PdfMatrix()
            {
                a = (float)(mm[0] * pdfW),
                b = (float)(mm[1] * pdfH),
                c = (float)(mm[2] * pdfW),
                d = (float)(mm[3] * pdfH),
                e = (float)(mm[4] * pdfW + tx),
                f = (float)(mm[5] * pdfH + ty)
            };
            return true;
        }

        // 解引用（PdfReference 最多套几层）
        static PdfItem Deref(PdfItem it)
        {
            // Follows at most four levels of indirection. A deeper chain is returned still as a
            // PdfReference, which the typed casts in the callers then reject.
            for (int guard = 0; guard < 4 && it is PdfReference; guard++) it = ((PdfReference)it).Value;
            return it;
        }
        static PdfItem GetItem(PdfDictionary d, string key)
        {
            // A missing key, or any exception while reading it, gives null, so callers only need
            // null checks.
            try { return d.Elements.ContainsKey(key) ? Deref(d.Elements[key]) : null; } catch { return null; }
        }
        static PdfArray GetArray(PdfDictionary d, string key) { return GetItem(d, key) as PdfArray; }
        static string GetString(PdfDictionary d, string key)
        {
            PdfString s = GetItem(d, key) as PdfString;
            // Only a PdfString counts; names, numbers and other types give null.
            return s != null ? s.Value : null;
        }
        static string GetName(PdfDictionary d, string key)
        {
            // Strips a leading slash so that callers can compare bare names such as "Widget" or
            // "Sig".
            PdfName n = GetItem(d, key) as PdfName;
            if (n == null) return null;
            string v = n.Value ?? "";
            return v.StartsWith("/") ? v.Substring(1) : v;
        }
        // 数值：PdfReal/PdfInteger，经间接引用存放的也认
        static bool TryGetNumber(PdfItem it, out double v)
        {
            // Integers are widened to double. Any other type returns false with v = 0.
            it = Deref(it);
            PdfReal r = it as PdfReal;
            if (r != null) { v = r.Value; return true; }
            PdfInteger i = it as PdfInteger;
            if (i != null) { v = i.Value; return true; }
            v = 0; return false;
        }
        static bool TryGetNumber(PdfArray a, int i, out double v)
        {
            v = 0;
            if (a == null || i < 0 || i >= a.Elements.Count) return false;
            return TryGetNumber(a.Elements[i], out v);
        }
        static bool TryGetNumber(PdfDictionary d, string key, out double v)
        {
            v = 0;
            PdfItem it = GetItem(d, key);
            if (it == null) return false;
            return TryGetNumber(it, out v);
        }
        // 数值数组（间接引用或者裸值都认）→ List<double>
        static List<double> ToDoubleList(PdfArray a)
        {
            // All-or-nothing: a single non-numeric element makes the whole result null, while an
            // empty array gives an empty list.
            if (a == null) return null;
            List<double> list = new List<double>(a.Elements.Count);
            for (int i = 0; i < a.Elements.Count; i++)
            {
                double v;
                if (!TryGetNumber(a, i, out v)) return null;
                list.Add(v);
            }
            return list;
        }

        /// <summary>
        /// 读 /Rect：优先读原数组（数值经解引用），再读 PdfRectangle，最后才试 API。
        /// </summary>
        public static bool TryRect(PdfAnnotation a, out double l, out double b, out double r, out double t)
        {
            // Corners are reordered so that l ≤ r and b ≤ t whatever order the file uses. For
            // example, [300 700 100 650] gives l = 100, b = 650, r = 300, t = 700.
            l = b = r = t = 0;
            if (a == null) return false;
            PdfArray arr = GetArray((PdfDictionary)a, "/Rect");
            if (arr != null && arr.Elements.Count >= 4)
            {
                double x1, y1, x2, y2;
                if (TryGetNumber(arr, 0, out x1) && TryGetNumber(arr, 1, out y1) && TryGetNumber(arr, 2, out x2) && TryGetNumber(arr, 3, out y2))
                {
                    l = Math.Min(x1, x2); r = Math.Max(x1, x2);
                    b = Math.Min(y1, y2); t = Math.Max(y1, y2);
                    return true;
                }
            }
            // Second path, used when /Rect is held as a PdfRectangle item rather than an array of
            // four numbers.
            PdfRectangle pr = GetItem((PdfDictionary)a, "/Rect") as PdfRectangle;
            if (pr != null)
            {
                l = Math.Min(pr.X1, pr.X2); r = Math.Max(pr.X1, pr.X2);
                b = Math.Min(pr.Y1, pr.Y2); t = Math.Max(pr.Y1, pr.Y2);
                return true;
            }
            // 兜底：直接用 API 的 Rectangle
            try
            {
                // Last resort through the API property. It returns false only when left or bottom
                // is NaN, and Scan then applies HasValidRect to the result.
                PdfRectangle r2 = a.Rectangle;
                l = Math.Min(r2.X1, r2.X2); r = Math.Max(r2.X1, r2.X2);
                b = Math.Min(r2.Y1, r2.Y2); t = Math.Max(r2.Y1, r2.Y2);
                return !(double.IsNaN(l) || double.IsNaN(b));
            }
            catch { return false; }
        }

        /// <summary>灰度/RGB/CMYK 数组 → 颜色。</summary>
        static bool TryGetColor(PdfArray a, out Color c)
        {
            // The element count picks the colour space: 1 means gray, 3 means RGB and 4 means
            // CMYK. Any other count, including 0, returns false and leaves the colour black.
            c = Colors.Black;
            if (a == null) return false;
            int n = a.Elements.Count;
            if (n == 1) { double g; if (!TryGetNumber(a, 0, out g)) return false; c = GrayColor(g); return true; }
            if (n == 3)
            {
                double rr, g, b;
                if (!TryGetNumber(a, 0, out rr) || !TryGetNumber(a, 1, out g) || !TryGetNumber(a, 2, out b)) return false;
                c = RgbColor(rr, g, b); return true;
            }
            if (n == 4)
            {
                double cc, m, y, k;
                if (!TryGetNumber(a, 0, out cc) || !TryGetNumber(a, 1, out m) || !TryGetNumber(a, 2, out y) || !TryGetNumber(a, 3, out k)) return false;
                c = CmykColor(cc, m, y, k); return true;
            }
            return false;
        }
        static Color GrayColor(double gray)
        {
            // The value is clamped to 0..1 and scaled to a byte. For example, 0.5 becomes
            // Math.Round(127.5) = 128.
            byte g = (byte)Math.Round(Clamp01(gray) * 255);
            return Color.FromRgb(g, g, g);
        }
        static Color RgbColor(double r, double g, double b)
        {
            return Color.FromRgb((byte)Math.Round(Clamp01(r) * 255), (byte)Math.Round(Clamp01(g) * 255), (byte)Math.Round(Clamp01(b) * 255));
        }
        static Color CmykColor(double c, double m, double y, double k)
        {
            c = Clamp01(c); m = Clamp01(m); y = Clamp01(y); k = Clamp01(k);
            // A plain conversion with no colour profile: each channel is 255·(1−ink)·(1−k). For
            // example, C = 1 with M = Y = K = 0 gives (0, 255, 255).
            return Color.FromRgb((byte)Math.Round(255 * (1 - c) * (1 - k)),
                                 (byte)Math.Round(255 * (1 - m) * (1 - k)),
                                 (byte)Math.Round(255 * (1 - y) * (1 - k)));
        }
        static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        /// <summary>线宽：读 /BS 字典的 /W（或 /BS 本身的数值）；读不到返回 null，由调用方按 PDF 默认的 1pt 处理。</summary>
        static double? GetBorderWidth(PdfAnnotation a)
        {
            // /BS may be a dictionary carrying /W or a bare number. A dictionary without /W gives
            // null. The value is returned unchanged, including 0, which BuildVisuals treats as no
            // border.
            PdfItem bs = GetItem((PdfDictionary)a, "/BS");
            PdfDictionary d = bs as PdfDictionary;
            if (d != null)
            {
                double w;
                if (TryGetNumber(d, "/W", out w)) return w;
                return null;
            }
            double v;
            if (bs != null && TryGetNumber(bs, out v)) return v;
            return null;
        }

        /// <summary>
        /// 把 FreeText 注释的 /DA（默认外观，例如 "0 0 0 rg /Helv 12 Tf"）里的前景色和字号读出来。
        /// 少了它文本框的字号就只能用固定的 12pt。
        /// </summary>
        public static bool ParseDefaultAppearance(string da, out Color? color, out double? fontSize)
        {
            // Splits the string on whitespace and treats each operator token as taking the tokens
            // just before it as operands. Fill operators (rg, g, k) and stroke operators (RG, G,
            // K) both set the colour, and a later operator overwrites an earlier one. Example: "0
            // 0 1 rg /Helv 12 Tf" gives colour (0, 0, 255) and size 12. A font size that is not
            // positive is ignored.
            color = null; fontSize = null;
            if (string.IsNullOrEmpty(da)) return false;
            string[] tok = da.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tok.Length; i++)
            {
                string t = tok[i];
                if (t == "Tf" && i >= 1)
                {
                    double size;
                    if (double.TryParse(tok[i - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out size) && size > 0)
                        fontSize = size;
                }
                else if ((t == "rg" || t == "RG") && i >= 3)
                {
                    double r, g, b;
                    // An operand that does not parse skips only this operator; scanning continues
                    // with the next token.
                    if (!TryParseNumber(tok[i - 3], out r) || !TryParseNumber(tok[i - 2], out g) || !TryParseNumber(tok[i - 1], out b)) continue;
                    color = RgbColor(r, g, b);
                }
                else if ((t == "g" || t == "G") && i >= 1)
                {
                    double v;
                    if (!TryParseNumber(tok[i - 1], out v)) continue;
                    color = GrayColor(v);
                }
                else if ((t == "k" || t == "K") && i >= 4)
                {
                    double c, m, y, k;
                    if (!TryParseNumber(tok[i - 4], out c) || !TryParseNumber(tok[i - 3], out m) || !TryParseNumber(tok[i - 2], out y) || !TryParseNumber(tok[i - 1], out k)) continue;
                    color = CmykColor(c, m, y, k);
                }
            }
            return color != null || fontSize != null;
        }

        static bool TryParseNumber(string s, out double v)
        {
            // The invariant culture keeps "0.5" parsing as one half whatever the system locale is.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// 读 /DS（默认样式，一串 key:value 的 CSS 风格文本，FreeText 标准字段）里某个 key 对应的 #rrggbb 颜色。
        /// 只抽颜色字段，框和边线本来就能用 /Rect /BS 读出来。
        /// </summary>
        static Color? GetStyleColor(string s, string key)
        {
            // Looks for an occurrence of key that is not the tail of a longer property name. When
            // IndexOf finds nothing, i becomes -1, the loop ends and the check below returns null.
            // Example: with key "color" in "background-color:#ffffff; color:#ff0000", the first
            // hit follows '-' and is skipped; the second follows a space and is accepted.
            if (string.IsNullOrEmpty(s)) return null;
            int i = 0;
            while ((i = s.IndexOf(key, i, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                // key 前面必须是字符串开头或非字母的分隔符（别误命中别的 key 后缀）
                char prev = i > 0 ? s[i - 1] : '\0';
                if (!char.IsLetter(prev) && prev != '-' && prev != '_') break;
                i += key.Length;
            }
            if (i < 0) return null;
            // After the matched key, it takes the first colon and then the first '#' after that
            // colon.
            int colon = s.IndexOf(':', i + key.Length);
            if (colon < 0) return null;
            int hash = s.IndexOf('#', colon);
            // Exactly six characters after '#' are read as three two-digit hex pairs. If fewer
            // than six remain, or any pair is not hex, the result is null.
            if (hash < 0 || hash + 7 > s.Length) return null;
            string hex = s.Substring(hash + 1, 6);
            int rr, gg, bb;
            if (int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rr)
                && int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out gg)
                && int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bb))
                return Color.FromRgb((byte)rr, (byte)gg, (byte)bb);
            return null;
        }

        /// <summary>
        /// Ink 的 /InkList（每笔一个点坐标数组）或 /Vertices（一个扁平的点坐标数组）→ 每笔一组坐标。
        /// isInput=true 时按 InkList 读：第二层必须是一个点坐标数组。
        /// </summary>
        static List<List<double>> ReadStrokes(PdfArray a, bool isInput)
        {
            // Always returns a list, never null. With isInput set, each element of the outer array
            // is resolved and read as one stroke, and a stroke with fewer than two points or an
            // odd count is dropped on its own. Otherwise the whole array is one stroke.
            List<List<double>> list = new List<List<double>>();
            if (a == null) return list;
            if (isInput)
            {
                for (int i = 0; i < a.Elements.Count; i++)
                {
                    List<double> stroke = ToDoubleList(Deref(a.Elements[i]) as PdfArray);
                    if (stroke != null && stroke.Count >= 4 && stroke.Count % 2 == 0) list.Add(stroke);
                }
            }
            else
            {
                List<double> flat = ToDoubleList(a);
                if (flat != null && flat.Count >= 4 && flat.Count % 2 == 0) list.Add(flat);
            }
            return list;
        }

        /// <summary>
        /// 扫描文档里能导入的标准注释，全程只读，不改动原 PDF。
        /// 注释上的 ANNX_ID/ANNX_REV/ANNX_SIG 和 /NM 一并读出，供导入时去重。
        /// </summary>
        public static List<PdfAnnotEntry> Scan(PdfDocument doc)
        {
            // The overloads chain down to the three-output version and discard the extra outputs.
            bool _;
            return Scan(doc, out _);
        }

        /// <summary>同 Scan，但额外告诉调用方：文档里有没有找着数字签名域。</summary>
        public static List<PdfAnnotEntry> Scan(PdfDocument doc, out bool hasSignature)
        {
            Dictionary<int, int> _;
            return Scan(doc, out hasSignature, out _);
        }

        /// <summary>同 Scan，再额外给出每页的注释总数（按 Subtype 过滤之前的计数），
        /// 用来告诉用户文件里原本有多少条注释，包括不能自动导入的那些。</summary>
        public static List<PdfAnnotEntry> Scan(PdfDocument doc, out bool hasSignature,
            out Dictionary<int, int> countByPage)
        {
            // Both outputs are assigned before any early return, so callers always receive a
            // non-null list and a non-null dictionary.
            List<PdfAnnotEntry> list = new List<PdfAnnotEntry>();
            Dictionary<int, int> count = new Dictionary<int, int>();
            hasSignature = false;
            countByPage = count;
            if (doc == null) return list;
            int pages;
            // If the page count cannot be read, the result is empty rather than an exception.
            try { pages = doc.PageCount; } catch { return list; }
            for (int p = 0; p < pages; p++)
            {
                PdfAnnotations anns = null;
                try { anns = doc.Pages[p].Annotations; }
                catch (Exception)
                {
                    // 页字典里 /Annots 指到个不是数组的东西时会抛异常——一页损坏的注释不该让整份文件的扫描失败
                    continue;
                }
                if (anns == null) continue;
                int annCount;
                try { annCount = anns.Elements.Count; } catch { continue; }
                // totalHere counts every non-null annotation of any subtype. A page whose count
                // stays at zero gets no key in countByPage.
                int totalHere = 0;
                for (int i = 0; i < annCount; i++)
                {
                    // An exception while reading one annotation drops only that annotation. If the
                    // exception comes after the counter has been increased, the annotation still
                    // counts toward the page total.
                    try
                    {
                        PdfAnnotation a = anns[i];
                        if (a == null) continue;
                        totalHere++;
                        // A missing /Subtype becomes "" and then code 0, which TargetName rejects.
                        string sn = GetName(a, "/Subtype") ?? "";
                        int sub = SubOfName(sn);
                        // /Annots 里挂着的字段级数字签名（/FT /Sig 的 Widget），顺手记一笔
                        if (!hasSignature && sn == "Widget" && GetName(a, "/FT") == "Sig") hasSignature = true;
                        string target = TargetName(sub);
                        if (target == null) continue;
                        PdfAnnotEntry e = new PdfAnnotEntry();
                        e.Page = p;
                        // Index is the position in the page's /Annots array, counting skipped
                        // annotations, so it points back at the same entry in the file.
                        e.Index = i;
                        e.Subtype = sub;
                        // The raw /Subtype name is kept when present; the table name is used only
                        // when the name is empty.
                        e.SubtypeName = sn.Length > 0 ? sn : SubtypeName(sub);
                        e.Target = target;
                        e.Note = ApproxNote(sub);
                        // The four bounds are passed as out arguments, so they are fields of
                        // PdfAnnotEntry. If they cannot be read, the entry is dropped before
                        // ReadDetails runs.
                        if (!TryRect(a, out e.Left, out e.Bottom, out e.Right, out e.Top)) continue;
                        if (!e.HasValidRect()) continue; // 空框/NaN/反向框不是真批注（签章隐形占位）
                        e.HasRect = true;
                        ReadDetails(a, e);
                        // The deduplication keys default to "" when absent, so callers can compare
                        // them without null checks.
                        e.AnnotationId = GetString(a, "/ANNX_ID") ?? "";
                        e.AnnotationRevision = GetString(a, "/ANNX_REV") ?? "";
                        e.AnnotationSignature = GetString(a, "/ANNX_SIG") ?? "";
                        e.Name = GetString(a, "/NM") ?? "";
                        list.Add(e);
                    }
                    catch (Exception)
                    {
                    }
                }
                // 总数里也算上自动导入不了的东西——Popup/附件/Link/Redact 等等，
                // 好让调用方先说清楚有这些，而不是静悄悄忽略。
                if (totalHere > 0) count[p] = totalHere;
            }
            return list;
        }

        /// <summary>
        /// Requires no NaN and a size above 0.001 on both axes. Since TryRect already orders the
        /// corners, only empty or NaN rectangles fail here.
        /// </summary>
        static bool HasValidRect(this PdfAnnotEntry e)
        {
            return !double.IsNaN(e.Left) && !double.IsNaN(e.Bottom) && !double.IsNaN(e.Right) && !double.IsNaN(e.Top)
                && (e.Right - e.Left) > 0.001 && (e.Top - e.Bottom) > 0.001;
        }

        /// <summary>
        /// Fills optional fields only when the file supplies them. Fields left unset let the
        /// defaults in BuildVisuals apply.
        /// </summary>
        static void ReadDetails(PdfAnnotation a, PdfAnnotEntry e)
        {
            // Contents（正文）
            try { e.Text = a.Contents ?? ""; } catch { e.Text = ""; }
            // 正文里的 \r\n、\r 统一成 \n 再用。
            e.Text = e.Text.Replace("\r\n", "\n").Replace("\r", "\n");
            Color col;
            // /C supplies the stroke colour and /IC the interior colour. A colour array that
            // cannot be read leaves the field untouched.
            PdfArray ca = GetArray((PdfDictionary)a, "/C");
            if (ca != null && TryGetColor(ca, out col)) e.StrokeColor = col;
            PdfArray ia = GetArray((PdfDictionary)a, "/IC");
            if (ia != null && TryGetColor(ia, out col)) e.InteriorColor = col;
            e.LineWidthPt = GetBorderWidth(a);
            // 不透明度：/CA，1 是完全不透明。
            PdfItem ca4 = GetItem((PdfDictionary)a, "/CA");
            double alpha;
            // /CA is clamped to 0..1. When it is absent, Opacity is left as it is.
            if (ca4 != null && TryGetNumber(ca4, out alpha)) e.Opacity = Clamp01(alpha);
            Color? da;
            double? daSize;
            if (ParseDefaultAppearance(GetString(a, "/DA"), out da, out daSize))
            {
                if (da != null) e.TextColor = da;
                if (daSize != null) e.FontSizePt = daSize;
            }
            // /DS only fills gaps: the text colour from /DA takes precedence, and the search for
            // "color" does not match inside "background-color" because that hit follows '-'.
            string ds = GetString(a, "/DS");
            if (ds != null)
            {
                Color? dsBg = GetStyleColor(ds, "background-color");
                if (dsBg != null) e.BackColor = dsBg;
                if (e.TextColor == null) e.TextColor = GetStyleColor(ds, "color");
            }
            switch (e.Subtype)
            {
                case 3: // FreeText：/CL 是引线挂点（4 或 6 个坐标，即 2~3 个点的折线）；/LE 是引线尾端样式
                    // Only 4 or 6 numbers, which means 2 or 3 points, are accepted as a callout.
                    // Any other count leaves Callout unset, and the box is placed on its /Rect.
                    List<double> cl = ToDoubleList(GetArray((PdfDictionary)a, "/CL"));
                    if (cl != null && (cl.Count == 4 || cl.Count == 6)) e.Callout = cl;
                    if (e.Callout != null)
                    {
                        e.CalloutEnd = GetLineEnding(a, "/LE");
                        // This replaces the Note that Scan took from ApproxNote, because a callout
                        // changes how the import differs from the original.
                        e.Note = "框贴着引线挂点排（大小按文字重排）；底色按原边框色近似；引线和箭头按 /CL、/LE 重绘为线段对象";
                    }
                    break;
                case 4: // Line：/L 是起点、终点两对 x,y
                    PdfArray la = GetArray((PdfDictionary)a, "/L");
                    List<double> l = la != null ? ToDoubleList(la) : null;
                    // At least four numbers are needed for two endpoints. Without them,
                    // BuildVisuals draws the diagonal of /Rect instead.
                    if (l != null && l.Count >= 4) e.Line = l;
                    PdfArray lea = GetArray((PdfDictionary)a, "/LE"); // LineEndingStyle 两个：/LE[0] 起点样式、/LE[1] 终点样式
                    // Both ending styles are read only when both entries exist; otherwise the ends
                    // map to the default style.
                    if (lea != null && lea.Elements.Count >= 2)
                    {
                        e.StartEndL = GetNameAt(lea, 0);
                        e.StartEndR = GetNameAt(lea, 1);
                    }
                    break;
                case 8: // PolyLine：/Vertices 是一串顶点坐标，至少 2 个点
                case 7: // Polygon：顶点同上，闭合在生成图形对象时补
                    // The whole /Vertices array becomes one stroke. BuildVisuals closes a Polygon
                    // by appending its first point.
                    e.Strokes = ReadStrokes(GetArray((PdfDictionary)a, "/Vertices"), false);
                    break;
                case 15: // Ink：/InkList 每一笔单独一组点
                    e.Strokes = ReadStrokes(GetArray((PdfDictionary)a, "/InkList"), true);
                    break;
                case 9: // Highlight
                case 10: // Underline
                case 11: // Squiggly
                case 12: // StrikeOut：/QuadPoints 每 8 个数是一个四边形（4 个点，各 2 个数）
                    PdfArray qa = GetArray((PdfDictionary)a, "/QuadPoints");
                    List<double> qp = qa != null ? ToDoubleList(qa) : null;
                    // The array must be a non-empty multiple of 8. Otherwise Quads stays unset,
                    // and BuildVisuals falls back to a single shape built from /Rect.
                    if (qp == null || qp.Count < 8 || qp.Count % 8 != 0) break;
                    e.Quads = qp;
                    break;
                case 13: // Stamp：读 /AP /N（正常外观）流的边界框和变换矩阵，用来把位图贴回原位
                    // If /N is not a dictionary, or lacks /BBox, StampBBox stays unset and
                    // TryGetStampTransform returns false for this entry.
                    PdfDictionary apd = GetItem((PdfDictionary)a, "/AP") as PdfDictionary;
                    PdfDictionary npd = apd != null ? GetItem(apd, "/N") as PdfDictionary : null;
                    if (npd != null)
                    {
                        List<double> bbox = ToDoubleList(GetArray(npd, "/BBox"));
                        // The BBox is stored in normalised order (min x, min y, max x, max y),
                        // which TryGetStampTransform relies on.
                        if (bbox != null && bbox.Count >= 4)
                            e.StampBBox = new double[] { Math.Min(bbox[0], bbox[2]), Math.Min(bbox[1], bbox[3]),
                                                         Math.Max(bbox[0], bbox[2]), Math.Max(bbox[1], bbox[3]) };
                        List<double> mat = ToDoubleList(GetArray(npd, "/Matrix"));
                        // Once /N exists, StampMatrix is always set, falling back to identity when
                        // /Matrix is missing or has fewer than six numbers.
                        e.StampMatrix = mat != null && mat.Count >= 6
                            ? new double[] { mat[0], mat[1], mat[2], mat[3], mat[4], mat[5] }
                            : new double[] { 1, 0, 0, 1, 0, 0 };
                    }
                    break;
            }
        }

        // /LE 的样式名可能是 PdfName，也可能存成指向它的间接引用，先解引用再认
        static string GetNameAt(PdfArray a, int i)
        {
            // No bounds check is done here; both callers check the element count first. A non-name
            // element gives "".
            PdfName n = Deref(a.Elements[i]) as PdfName;
            string v = n != null ? (n.Value ?? "") : "";
            return v.StartsWith("/") ? v.Substring(1) : v;
        }
        // /LE 可以是单个名字，也可以是数组（取最后一个元素，即终点样式）
        static string GetLineEnding(PdfDictionary d, string key)
        {
            // A single name is used directly. For an array, only the last element is used, because
            // it is the end style.
            PdfItem it = GetItem(d, key);
            PdfName n = it as PdfName;
            if (n != null) { var v = n.Value ?? ""; return v.StartsWith("/") ? v.Substring(1) : v; }
            PdfArray arr = it as PdfArray;
            if (arr != null && arr.Elements.Count > 0) return GetNameAt(arr, arr.Elements.Count - 1);
            return "";
        }

        // 标准端点样式名(/LE) → 本程序的样式名
        internal static string MapArrowStyle(string name, string dflt)
        {
            // An empty or null name gives the caller's default, while any unrecognised name gives
            // "无". The two cases therefore differ whenever dflt is not "无".
            switch ((name ?? "").Trim())
            {
                case "": return dflt;
                case "None": return "无";
                case "ClosedArrow": return "实心箭头";
                case "OpenArrow": return "开式箭头";
                case "Circle":
                case "Oval": return "实心圆点";
                default: return "无"; // Diamond/Square/Butt/Slash/ROpenArrow/RClosedArrow 等没有对应样式
            }
        }

        // 开式箭头用参考比例
        internal static void ApplyOpenArrowRatio(LineVisual l)
        {
            // If either end is an open arrow, the whole line takes the reference ratio for
            // arrowheads.
            if (l == null) return;
            if (l.EndStyle == "开式箭头" || l.StartStyle == "开式箭头")
                l.ArrowRatio = BaseVisual.OpenArrowRefRatio;
        }

        public static List<BaseVisual> BuildVisuals(PdfAnnotEntry e, AnnotCanvasGeom g)
        {
            // A null entry gives an empty list. A missing width falls back to 1pt, then pw is
            // scaled and clamped to 1..60. Example: 2pt at AverageScale 1.5 gives 3, while 0.2pt
            // at scale 1 is raised to 1.
            List<BaseVisual> list = new List<BaseVisual>();
            if (e == null) return list;
            double lw = e.LineWidthPt ?? 1.0;
            // Only a width explicitly at or below 0.001 removes the border; a missing width still
            // draws one. A missing /C gives a red stroke, and a missing /IC gives a transparent
            // fill.
            bool noBorder = e.LineWidthPt.HasValue && e.LineWidthPt.Value <= 0.001;
            double pw = Math.Max(1.0, Math.Min(60.0, lw * g.AverageScale));
            Color stroke = noBorder ? Colors.Transparent : (e.StrokeColor ?? Colors.Red);
            Color fill = e.InteriorColor ?? Colors.Transparent;
            switch (e.Subtype)
            {
                case 3: // FreeText
                {
                    // 线宽明确为 0 时文本框不加边框；否则边框色按文字色、再按 /C 推，不另外杜撰颜色。
                    bool hasBorder = !e.LineWidthPt.HasValue || e.LineWidthPt.Value > 0.001;
                    double textBorderWidth = hasBorder ? Math.Max(1.0, Math.Min(60.0, e.LineWidthPt.GetValueOrDefault(1) * g.AverageScale)) : 0;
                    Color textBorderColor = hasBorder ? (e.TextColor ?? e.StrokeColor ?? Colors.Black) : Colors.Transparent;
                    // /DS 有明确的 background-color 就用它，没有就用白底
                    SmartAnnotationVisual t = new SmartAnnotationVisual()
                    {
                        ShapeType = "文本(矩形)",
                        HideTail = true,
                        TipOffset = new Point(0, 0),
                        // 锚点取框中心
                        Center = g.Center(e),
                        TextContent = string.IsNullOrEmpty(e.Text) ? " " : e.Text,
                        FontSize = Math.Max(6.0, Math.Min(200.0, (e.FontSizePt ?? 12.0) * g.AverageScale)),
                        TextColor = e.TextColor ?? Colors.Black,
                        MainColor = stroke,
                        LineWidth = pw,
                        TextBorderColor = textBorderColor,
                        TextBorderWidth = textBorderWidth,
                        TextBgColor = e.BackColor ?? Colors.White
                    };
                    // 引线：/CL=[x1 y1 …] 挂点，/LE=引线尾端样式（开式箭头/实心箭头/无）
                    List<Point> calloutPts = null;
                    Point? balloonCalloutPt = null;
                    // ReadDetails already limits Callout to 4 or 6 numbers, so this repeats that
                    // guard for entries filled elsewhere.
                    if (e.Callout != null && (e.Callout.Count == 4 || e.Callout.Count == 6))
                    {
                        calloutPts = ToCanvasPoints(e.Callout, g);
                        // 相邻几乎重合（不到 0.5）的点合并掉
                        List<Point> sanitized = new List<Point>() { calloutPts[0] };
                        for (int i = 1; i < calloutPts.Count; i++)
                        {
                            if ((calloutPts[i] - sanitized[sanitized.Count - 1]).Length >= 0.5) sanitized.Add(calloutPts[i]);
                        }
                        calloutPts = sanitized;
                        if (calloutPts.Count >= 2)
                        {
                            // 离 /Rect 中心近的那头当作挂在文本框上的一端，排到最前面
                            Point center = g.Center(e);
                            // On a tie in distance, the list is also reversed.
                            if ((calloutPts[calloutPts.Count - 1] - center).Length <= (calloutPts[0] - center).Length)
                                calloutPts.Reverse();
                            balloonCalloutPt = calloutPts[0];
                            // 文本框挪到挂点外侧：沿引线离开的方向（取主轴）偏出一个框的尺寸
                            Vector eDir = calloutPts[0] - calloutPts[1];
                            if (eDir.Length < 0.5) eDir = calloutPts[0] - calloutPts[calloutPts.Count - 1];
                            if (eDir.Length > 0.5)
                            {
                                Size boxSize = t.GetGeomSize();
                                if (Math.Abs(eDir.X) >= Math.Abs(eDir.Y))
                                    t.Center = new Point(balloonCalloutPt.Value.X + Math.Sign(eDir.X) * boxSize.Width, balloonCalloutPt.Value.Y);
                                else
                                    t.Center = new Point(balloonCalloutPt.Value.X, balloonCalloutPt.Value.Y + Math.Sign(eDir.Y) * boxSize.Height);
                            }
                        }
                    }
                    // The text box is added before the leader line, so the line comes after it in
                    // the returned list.
                    list.Add(t);
                    if (calloutPts != null && calloutPts.Count >= 2)
                    {
                        // 引线颜色跟文字色、再跟边框色走
                        Color calloutColor = e.TextColor ?? e.StrokeColor ?? Colors.Red;
                        // A leader line with all three channels above 245 is treated as near-white
                        // and replaced with red.
                        if (calloutColor.R > 245 && calloutColor.G > 245 && calloutColor.B > 245)
                            calloutColor = Colors.Red; // 近白色的引线在白底上看不见
                        calloutColor = WithOpacity(calloutColor, e.Opacity); // 不透明度 < 1 的批注
                        string calloutEndStyle = MapArrowStyle(e.CalloutEnd, "无");
                        // The end nearest the box is P1 and the far end is P2. The points between
                        // them become bends.
                        LineVisual call = new LineVisual()
                        {
                            P1 = calloutPts[0], P2 = calloutPts[calloutPts.Count - 1],
                            Bends = calloutPts.Count > 2 ? calloutPts.GetRange(1, calloutPts.Count - 2) : new List<Point>(),
                            MainColor = calloutColor, LineWidth = pw, StartStyle = "无", EndStyle = calloutEndStyle
                        };
                        ApplyOpenArrowRatio(call);
                        list.Add(call);
                    }
                    break;
                }
                case 4: // Line：/L 是原样两个端点
                {
                    // A missing or unknown ending name maps to "无".
                    LineVisual l = new LineVisual() { MainColor = stroke, LineWidth = pw, StartStyle = MapArrowStyle(e.StartEndL, "无"), EndStyle = MapArrowStyle(e.StartEndR, "无") };
                    if (e.Line != null && e.Line.Count >= 4) { l.P1 = g.ToCanvasPoint(e.Line[0], e.Line[1]); l.P2 = g.ToCanvasPoint(e.Line[2], e.Line[3]); }
                    else { Rect r = g.ToCanvasRect(e); l.P1 = r.TopLeft; l.P2 = r.BottomRight; }
                    ApplyOpenArrowRatio(l);
                    list.Add(l);
                    break;
                }
                case 5:
                case 6:
                {
                    Rect r = g.ToCanvasRect(e);
                    // Code 5 becomes a rectangle and code 6 an ellipse. Only the fill carries the
                    // annotation's opacity; the outline keeps the stroke colour as is.
                    list.Add(new ShapeVisual()
                    {
                        ShapeType = e.Subtype == 5 ? "Rect" : "Ellipse",
                        P1 = r.TopLeft, P2 = r.BottomRight, MainColor = stroke, LineWidth = pw,
                        FillColor = WithOpacity(fill, e.Opacity)
                    });
                    break;
                }
                case 7:
                case 8:
                    // Each stroke becomes its own polyline. A Polygon is closed by repeating its
                    // first point, but only when it has at least three points.
                    if (e.Strokes == null || e.Strokes.Count == 0) break;
                    foreach (List<double> stroke0 in e.Strokes)
                    {
                        List<Point> pts = ToCanvasPoints(stroke0, g);
                        if (pts.Count < 2) continue;
                        if (e.Subtype == 7 && pts.Count >= 3) pts.Add(pts[0]);
                        list.Add(new PolylineVisual() { Points = pts, MainColor = stroke, LineWidth = pw, FillColor = WithOpacity(fill, e.Opacity) });
                    }
                    break;
                case 9: // Highlight：QuadPoints 每个四边形一块（多行高亮不糊成一个大矩形），颜色取 /C 的半透明填充
                {
                    // Each quad gives its own rectangle, so multi-line highlights stay separate.
                    // If there are no usable quads, the single /Rect is used.
                    List<Rect> hlRects = QuadRects(e, g);
                    if (hlRects.Count == 0) hlRects.Add(g.ToCanvasRect(e));
                    // 半透明填充近似正片叠底，文字还看得清
                    Color hlFill = WithOpacity(stroke, Math.Min(1.0, e.Opacity) * 0.42);
                    foreach (Rect hr in hlRects)
                        list.Add(new ShapeVisual()
                        {
                            ShapeType = "Rect", P1 = hr.TopLeft, P2 = hr.BottomRight,
                            MainColor = Color.FromArgb(1, hlFill.R, hlFill.G, hlFill.B), LineWidth = 1,
                            FillColor = hlFill
                        }); // 边框几乎透明，不画边框线
                    break;
                }
                case 10:
                case 11:
                case 12: // Underline / Squiggly（用直线近似）/ StrikeOut（删除线）
                {
                    // Only StrikeOut asks for the midline; Underline and Squiggly both get a plain
                    // straight line.
                    List<Tuple<Point, Point>> segs = QuadLines(e, g, e.Subtype == 12);
                    if (segs.Count == 0)
                    {
                        Rect r = g.ToCanvasRect(e);
                        // The fallback uses the rectangle's vertical middle for StrikeOut and
                        // r.Bottom for the other two.
                        double yy = e.Subtype == 12 ? r.Y + r.Height / 2 : r.Bottom;
                        segs.Add(new Tuple<Point, Point>(new Point(r.Left, yy), new Point(r.Right, yy)));
                    }
                    foreach (Tuple<Point, Point> seg in segs) list.Add(new LineVisual() { P1 = seg.Item1, P2 = seg.Item2, MainColor = stroke, LineWidth = pw, StartStyle = "无", EndStyle = "无" });
                    break;
                }
                case 15: // Ink：/InkList 里每一笔一组点
                    // Each stroke with at least two points becomes one freehand object.
                    if (e.Strokes == null) break;
                    foreach (List<double> inkPts0 in e.Strokes)
                    {
                        List<Point> pts = ToCanvasPoints(inkPts0, g);
                        if (pts.Count < 2) continue;
                        FreehandVisual f = new FreehandVisual() { MainColor = stroke, LineWidth = pw };
                        foreach (Point p in pts) f.Points.Add(p);
                        list.Add(f);
                    }
                    break;
                case 13: // Stamp：外观位图按 Rect 贴回
                    // Nothing is drawn unless the entry already carries a bitmap.
                    if (e.StampBmp == null) break;
                    Rect ir = g.ToCanvasRect(e);
                    list.Add(new PastedImageVisual() { Image = e.StampBmp, OriginalImage = e.StampBmp, P1 = ir.TopLeft, P2 = ir.BottomRight });
                    break;
                case 14: // Caret：按实心三角近似
                {
                    Rect r = g.ToCanvasRect(e);
                    if (r.Width <= 0 || r.Height <= 0) break;
                    // The apex sits at the middle of the top edge and the base runs along the
                    // bottom edge. The triangle is filled with the stroke colour at the
                    // annotation's opacity.
                    List<Point> pts = new List<Point>() { new Point(r.Left, r.Bottom), new Point(r.Left + r.Width * 0.5, r.Top), new Point(r.Right, r.Bottom) };
                    list.Add(new PolylineVisual() { Points = pts, IsClosed = true, MainColor = stroke, LineWidth = pw, FillColor = WithOpacity(stroke, e.Opacity) });
                    break;
                }
            }
            return list;
        }

        /// <summary>把不透明度乘进颜色的 alpha</summary>
        static Color WithOpacity(Color c, double o)
        {
            // Opacities of 0.999 and above return the colour unchanged. Otherwise the existing
            // alpha is multiplied: A = 255 with o = 0.5 gives round(127.5) = 128.
            if (o >= 0.999) return c;
            return Color.FromArgb((byte)Math.Round(Clamp01(o) * c.A), c.R, c.G, c.B);
        }

        static List<Point> ToCanvasPoints(List<double> a, AnnotCanvasGeom g)
        {
            List<Point> list = new List<Point>();
            if (a == null) return list;
            // A trailing odd number with no partner is ignored.
            for (int i = 0; i + 1 < a.Count; i += 2) list.Add(g.ToCanvasPoint(a[i], a[i + 1]));
            return list;
        }

        // 一个四边形 = 四组 x,y，取轴对齐包围盒
        static List<Rect> QuadRects(PdfAnnotEntry e, AnnotCanvasGeom g)
        {
            List<Rect> list = new List<Rect>();
            if (e.Quads == null) return list;
            // Numbers left over after the last full group of eight are ignored. Each quad becomes
            // the axis-aligned bounding box of its four canvas points, and boxes narrower or
            // shorter than 0.5 canvas units are discarded.
            for (int i = 0; i + 7 < e.Quads.Count; i += 8)
            {
                List<Point> pts = new List<Point>();
                for (int v = 0; v < 8; v += 2) pts.Add(g.ToCanvasPoint(e.Quads[i + v], e.Quads[i + v + 1]));
                double l = pts.Min(p => p.X), r = pts.Max(p => p.X), b = pts.Min(p => p.Y), t = pts.Max(p => p.Y);
                if (r - l < 0.5 || t - b < 0.5) continue;
                list.Add(new Rect(l, b, r - l, t - b));
            }
            return list;
        }
        static List<Tuple<Point, Point>> QuadLines(PdfAnnotEntry e, AnnotCanvasGeom g, bool middle)
        {
            List<Tuple<Point, Point>> list = new List<Tuple<Point, Point>>();
            if (e.Quads == null) return list;
            for (int i = 0; i + 7 < e.Quads.Count; i += 8)
            {
                // The underline uses the third and fourth points of each quad. The midline pairs
                // the first point with the third and the second with the fourth, and joins their
                // midpoints.
                Point bl = g.ToCanvasPoint(e.Quads[i], e.Quads[i + 1]), br = g.ToCanvasPoint(e.Quads[i + 2], e.Quads[i + 3]);
                Point tl = g.ToCanvasPoint(e.Quads[i + 4], e.Quads[i + 5]), tr = g.ToCanvasPoint(e.Quads[i + 6], e.Quads[i + 7]);
                list.Add(middle ? new Tuple<Point, Point>(Mid(bl, tl), Mid(br, tr)) : new Tuple<Point, Point>(tl, tr));
            }
            return list;
        }
        static Point Mid(Point a, Point b) { return new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2); }

        /// <summary>
        /// 两个矩形的四条边都在容差 tol 之内即视为同一位置。
        /// </summary>
        public static bool SameRectSignature(double al, double ab, double ar, double at, double bl, double bb, double br, double bt, double tol = 0.7)
        {
            // Inclusive on every edge. Example: (100, 200, 300, 400) against (100.5, 199.6, 300.2,
            // 400.7) matches at tol = 0.7, while any edge that differs by 0.71 breaks the match.
            return Math.Abs(al - bl) <= tol && Math.Abs(ab - bb) <= tol
                && Math.Abs(ar - br) <= tol && Math.Abs(at - bt) <= tol;
        }
    }
}
