/*
 * Turns an AnnotationPayload into PDF objects and supplies the drawing and formatting helpers the
 * payload needs. WriteAnnotObject builds the annotation dictionary and a Form XObject appearance
 * that holds the payload's content stream. Bitmap payloads also get an RGB image XObject, with an
 * optional gray soft mask, exposed to the form as /Im0. Each object is registered as indirect
 * before its reference is used, and the annotation is appended to /Annots last. The path helpers
 * append PDF operators in form-local coordinates. The bitmap helpers render through WPF at
 * BitmapScale and split premultiplied pixels into the planes the image and the mask need.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfTools;

namespace TelraNia
{
    public static partial class PdfStandardAnnotExport
    {
        // ============================================================ 注释对象
        static void WriteAnnotObject(PdfDocument doc, PdfPage page, PdfArray annots,
                                      AnnotationPayload f, StdAnnotExportOptions options)
        {
            PdfDictionary annot = new PdfDictionary(doc);
            annot.Elements["/Type"] = new PdfName("/Annot");
            annot.Elements["/Subtype"] = new PdfName("/" + f.Subtype);
            annot.Elements["/Rect"] = RectArray(doc, f.Left, f.Bottom, f.Right, f.Top);
            // /P links the annotation back to the page whose /Annots receives it.
            annot.Elements["/P"] = page.Reference;
            // Only the Print flag is set; Hidden, NoView and the other flags stay off.
            annot.Elements["/F"] = new PdfInteger((int)PdfAnnotationFlags.Print);
            // /NM carries the same ID as the private key, so the ID is still present when private
            // keys are left out.
            annot.Elements["/NM"] = Str(f.KeyId);
            // A caller-supplied date string wins. Otherwise the current local time is written in
            // PDF date form.
            annot.Elements["/M"] = new PdfString(options != null && options.CreationDate != null
                ? options.CreationDate : NowDate());
            annot.Elements["/T"] = Str(options != null && options.Author != null
                ? options.Author : "TelraNia");
            annot.Elements["/Subj"] = Str(f.Rec.Subject);
            if (!string.IsNullOrEmpty(f.Rec.Contents))
                annot.Elements["/Contents"] = Str(f.Rec.Contents);
            // 对象主色写 /C
            Color c = f.Rec.Visual != null ? f.Rec.Visual.MainColor : Colors.Black;
            // /C takes the main color's RGB channels scaled to the range 0 to 1. Alpha is handled
            // separately below.
            annot.Elements["/C"] = RectArray(doc, c.R / 255.0, c.G / 255.0, c.B / 255.0);
            // 透明度 /CA（高亮写 /ca）+ 高亮正片叠底 /BM
            if (f.Alpha < 0.999)
            {
                // Highlights are filled, so their opacity goes into the fill constant /ca. Other
                // subtypes set the stroke constant /CA. Values of 0.999 or more count as opaque
                // and are left out.
                if (f.Multiply)
                    annot.Elements["/ca"] = new PdfReal(f.Alpha);
                else
                    annot.Elements["/CA"] = new PdfReal(f.Alpha);
            }
            if (f.Multiply)
                annot.Elements["/BM"] = new PdfName("/Multiply");

            // /L 直线两端
            if (f.LArray != null)
                annot.Elements["/L"] = RectArray(doc, f.LArray);
            // /Vertices / /InkList
            if (f.Strokes != null)
            {
                // Only the first loop goes into /Vertices, while the appearance stream still draws
                // every loop.
                if (f.Subtype == "Polygon" || f.Subtype == "PolyLine")
                {
                    // 多回路导出：/Vertices 用**首个**回路（标准只支持一条折线），
                    // 剩下的回路画进外观流
                    List<double> verts = f.Strokes[0];
                    annot.Elements["/Vertices"] = RectArray(doc, verts.ToArray());
                }
                else if (f.Subtype == "Ink")
                {
                    // Ink keeps each stroke as its own number array inside /InkList.
                    PdfArray arr = new PdfArray(doc);
                    foreach (List<double> s in f.Strokes)
                        arr.Elements.Add(RectArray(doc, s.ToArray()));
                    annot.Elements["/InkList"] = arr;
                }
            }
            // /QuadPoints（高亮）
            if (f.Quads != null && f.Quads.Length >= 8)
                annot.Elements["/QuadPoints"] = RectArray(doc, f.Quads);
            // Measurements get an intent name chosen by subtype plus a measure dictionary.
            // Measurement lines always end in closed arrows, whatever the visual's styles say.
            if (f.Measure)
            {
                // /IT /LineDimension + /Measure 让 Acrobat 按测量重算数值。
                annot.Elements["/IT"] = new PdfName(f.Subtype == "Line" ? "/LineDimension" : "/PolygonDimension");
                annot.Elements["/Measure"] = MakeMeasure(doc, f.MeasureUnit, f.UnitsPerPoint);
                // 测量线两端写实心箭头。
                if (f.Subtype == "Line")
                    annot.Elements["/LE"] = RectArray(doc, "/ClosedArrow", "/ClosedArrow");
            }
            else if ((f.Subtype == "Line" || f.Subtype == "PolyLine")
                && (!string.IsNullOrEmpty(f.LeStart) || !string.IsNullOrEmpty(f.LeEnd)))
            {
                // For line visuals both names come from ToLineEndingName, which always returns a
                // name. Such lines therefore always get /LE, possibly with /None entries.
                annot.Elements["/LE"] = RectArray(doc, f.LeStart, f.LeEnd);
            }
            // /DA 默认外观（FreeText 有内容时写）
            if (!string.IsNullOrEmpty(f.Subtype == "FreeText" ? f.Rec.Contents : null))
                annot.Elements["/DA"] = Str("0 g /Helv "
                    + F(Math.Max(8, f.Rec.Visual.FontSize)) + " Tf");

            // 外观流 /AP /N：Form XObject（形状自绘）
            PdfDictionary form = new PdfDictionary(doc);
            form.Elements["/Type"] = new PdfName("/XObject");
            form.Elements["/Subtype"] = new PdfName("/Form");
            // /BBox starts at 0,0 because the content stream measures from the lower-left corner
            // of /Rect. Each side is at least 0.1.
            form.Elements["/BBox"] = RectArray(doc, 0, 0,
                Math.Max(0.1, f.Right - f.Left), Math.Max(0.1, f.Top - f.Bottom));

            if (f.ImageRgb != null)
            {
                PdfDictionary img = new PdfDictionary(doc);
                img.Elements["/Type"] = new PdfName("/XObject");
                img.Elements["/Subtype"] = new PdfName("/Image");
                img.Elements["/Width"] = new PdfInteger(f.ImageW);
                img.Elements["/Height"] = new PdfInteger(f.ImageH);
                img.Elements["/ColorSpace"] = new PdfName("/DeviceRGB");
                img.Elements["/BitsPerComponent"] = new PdfInteger(8);
                // The stream is raw RGB, 3 bytes per pixel in rows, and must match /Width, /Height
                // and 8 bits per component.
                img.CreateStream(f.ImageRgb);
                // /SMask 承载位图透明度
                if (f.ImageMask != null && f.ImageMask.Length == f.ImageW * f.ImageH)
                {
                    // A soft mask is added only when it holds exactly one alpha byte per pixel.
                    // Otherwise the image draws opaque.
                    PdfDictionary mask = new PdfDictionary(doc);
                    mask.Elements["/Type"] = new PdfName("/XObject");
                    mask.Elements["/Subtype"] = new PdfName("/Image");
                    mask.Elements["/Width"] = new PdfInteger(f.ImageW);
                    mask.Elements["/Height"] = new PdfInteger(f.ImageH);
                    mask.Elements["/ColorSpace"] = new PdfName("/DeviceGray");
                    mask.Elements["/BitsPerComponent"] = new PdfInteger(8);
                    mask.CreateStream(f.ImageMask);
                    // The mask must be an indirect object before its reference can go into /SMask.
                    // The image is registered the same way next.
                    doc.Internals.AddObject(mask);
                    img.Elements["/SMask"] = mask.Reference;
                }
                doc.Internals.AddObject(img);
                // Form 内部资源：位图 XObject /Im0
                PdfDictionary apResources = new PdfDictionary(doc);
                PdfDictionary xobjects = new PdfDictionary(doc);
                xobjects.Elements["/Im0"] = img.Reference;
                apResources.Elements["/XObject"] = xobjects;
                form.Elements["/Resources"] = apResources;
            }
            // 外观流只含 ASCII 操作符
            byte[] stream = Encoding.ASCII.GetBytes(f.VectorContent ?? "");
            // The content is ASCII operators and formatted numbers. A null stream produces an
            // empty form.
            form.CreateStream(stream);
            // Form 注册为间接对象，/AP /N 才能引用
            doc.Internals.AddObject(form);
            // /AP /N points at the form, which gives viewers a ready normal appearance.
            PdfDictionary apN = new PdfDictionary(doc);
            apN.Elements["/N"] = form.Reference;
            annot.Elements["/AP"] = apN;

            // TelraNia 私有身份字段
            if (options == null || options.IncludePrivateKeys)
            {
                // Without these keys Apply cannot recognize the annotation on a later run and
                // leaves it as third-party.
                annot.Elements[PrivateId] = Str(f.KeyId);
                annot.Elements[PrivateRev] = Str(f.KeyRev);
                annot.Elements[PrivateSig] = Str(f.KeySig);
            }
            doc.Internals.AddObject(annot);
            // The page array receives the reference, not the dictionary itself, so the annotation
            // stays one shared indirect object.
            annots.Elements.Add(annot.Reference);
        }


        // =========== geometry helpers ===========
        static void VecPath(StringBuilder Sb, List<Point> pts, bool close,
                            Color? fillRgb, Color? strokeRgb,
                            double strokeWPt, double fillAlpha)
        {
            // Treats the points as a single loop and fills with the nonzero rule.
            VecPath(Sb, new List<List<Point>> { pts }, close, fillRgb, strokeRgb,
                strokeWPt, fillAlpha, false);
        }

        /// <summary>
        /// Emits all loops as one painted path inside q/Q, so the color and width settings do not
        /// leak into later drawing.
        /// </summary>
        static void VecPath(StringBuilder Sb, IList<List<Point>> loops, bool close,
                            Color? fillRgb, Color? strokeRgb,
                            double strokeWPt, double fillAlpha, bool evenOdd)
        {
            if (loops == null) return;
            // Loops with fewer than two points are dropped. If none remain, nothing is emitted,
            // not even q/Q.
            List<List<Point>> usable = loops.Where(l => l != null && l.Count >= 2).ToList();
            if (usable.Count == 0) return;
            Sb.Append("q\n");
            if (fillRgb.HasValue)
                Sb.Append(ColorRgb(fillRgb.Value)).Append(" rg\n");
            if (strokeRgb.HasValue)
                Sb.Append(ColorRgb(strokeRgb.Value)).Append(" RG ").Append(F(strokeWPt)).Append(" w 1 J 1 j\n");
            foreach (List<Point> loop in usable)
            {
                Sb.Append(F(loop[0].X)).Append(' ').Append(F(loop[0].Y)).Append(" m\n");
                for (int i = 1; i < loop.Count; i++)
                    Sb.Append(F(loop[i].X)).Append(' ').Append(F(loop[i].Y)).Append(" l\n");
                // Each loop gets its own h, so every subpath is closed separately.
                if (close)
                    Sb.Append("h\n");
            }
            // A single operator paints all loops: fill-and-stroke, fill only, or stroke only. The
            // starred forms use even-odd, so inner loops become holes. With neither color given,
            // the path is stroked in the current color.
            if (fillRgb.HasValue && strokeRgb.HasValue)
                Sb.Append(evenOdd ? "B*\n" : "B\n");
            else if (fillRgb.HasValue)
                Sb.Append(evenOdd ? "f*\n" : "f\n");
            else
                Sb.Append("S\n");
            Sb.Append("Q\n");
        }

        // 线段端点：箭头画成三角，圆点画成小方块
        static void AppendLineEnds(StringBuilder sb, LineVisual lv, StdAnnotPage page,
                                   Func<Point, Point> loc, double strokePt, Color color)
        {
            List<Point> pts = lv.GetPathPoints();
            if (pts.Count < 2) return;
            // Arrow size is in points with a minimum of 3. Example: ArrowSize 10 with PtPerCanvas
            // 0.75 gives 7.5.
            double size = Math.Max(3, lv.ArrowSize * page.PtPerCanvas);
            // The direction comes from the final segment, so on a bent line the arrow follows the
            // last leg.
            if (IsArrowStyle(lv.EffectiveEndStyle))
                AppendArrowHead(sb, loc(pts[pts.Count - 2]), loc(pts[pts.Count - 1]), size, color);
            if (IsArrowStyle(lv.EffectiveStartStyle))
                AppendArrowHead(sb, loc(pts[1]), loc(pts[0]), size, color);
            // A style containing the circle character gets a filled square whose half-side is
            // three stroke widths.
            if (lv.EffectiveEndStyle != null && lv.EffectiveEndStyle.Contains("圆"))
                AppendEndDot(sb, loc(pts[pts.Count - 1]), strokePt * 3, color);
            if (lv.EffectiveStartStyle != null && lv.EffectiveStartStyle.Contains("圆"))
                AppendEndDot(sb, loc(pts[0]), strokePt * 3, color);
        }

        static bool IsArrowStyle(string style)
        {
            // Matches the Chinese word for arrow or the English "Arrow" anywhere in the style.
            return !string.IsNullOrEmpty(style) && (style.Contains("箭头") || style.Contains("Arrow"));
        }

        internal static string ToLineEndingName(string style)
        {
            // Open arrows are recognized in either language, and any other arrow is closed. Circle
            // styles map to /Circle. Null, empty and unknown styles map to /None.
            string s = style ?? "";
            if (IsArrowStyle(s))
                return s.Contains("开式") || s.Contains("Open") ? "/OpenArrow" : "/ClosedArrow";
            if (s.Contains("圆"))
                return "/Circle";
            return "/None";
        }

        static void AppendArrowHead(StringBuilder sb, Point from, Point tip, double size, Color color)
        {
            // Draws a filled triangle whose tip is at tip, whose base sits one size back along the
            // segment, and whose half-width is 0.38 × size. Example: from (0,0) to (10,0) with
            // size 5 gives corners (10,0), (5,1.9) and (5,-1.9).
            double dx = tip.X - from.X;
            double dy = tip.Y - from.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A segment of near-zero length has no direction, so no arrow is drawn.
            if (len < 1e-06) return;
            double ux = dx / len;
            double uy = dy / len;
            // (nx,ny) is the unit direction turned a quarter turn, used to spread the base
            // corners.
            double nx = -uy;
            double ny = ux;
            double baseX = tip.X - ux * size;
            double baseY = tip.Y - uy * size;
            double half = size * 0.38;
            sb.Append("q ").Append(ColorRgb(color)).Append(" rg ").Append(ColorRgb(color)).Append(" RG ")
              .Append(F(Math.Max(1, size * 0.12))).Append(" w ")
              .Append(F(tip.X)).Append(' ').Append(F(tip.Y)).Append(" m ")
              .Append(F(baseX + nx * half)).Append(' ').Append(F(baseY + ny * half)).Append(" l ")
              .Append(F(baseX - nx * half)).Append(' ').Append(F(baseY - ny * half)).Append(" l h f Q\n");
        }

        static void AppendEndDot(StringBuilder sb, Point center, double radius, Color color)
        {
            // A square built with re, with side twice the radius, centered on the end point.
            sb.Append("q ").Append(ColorRgb(color)).Append(" rg ")
              .Append(F(center.X - radius)).Append(' ').Append(F(center.Y - radius)).Append(' ')
              .Append(F(radius * 2)).Append(' ').Append(F(radius * 2)).Append(" re f Q\n");
        }

        static List<Point> RectPoints(Point a, Point b)
        {
            // Rect(a, b) normalizes the corners, so the outline runs top-left, top-right,
            // bottom-right, bottom-left whichever corners P1 and P2 are.
            Rect r = new Rect(a, b);
            return new List<Point> { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };
        }

        // 椭圆：按 P1/P2 围成的矩形内切，48 段折线近似
        static List<Point> EllipsePoints(ShapeVisual sv)
        {
            Rect r = new Rect(sv.P1, sv.P2);
            double cx = r.X + r.Width / 2;
            double cy = r.Y + r.Height / 2;
            double rx = r.Width / 2;
            double ry = r.Height / 2;
            List<Point> pts = new List<Point>();
            for (int i = 0; i < 48; i++)
            {
                // 48 steps of 7.5 degrees each. The last point stops one step short of the first,
                // and VecPath's h closes the gap.
                double t = i * Math.PI * 2 / 48;
                pts.Add(new Point(cx + rx * Math.Cos(t), cy + ry * Math.Sin(t)));
            }
            return pts;
        }

        // 圆：P1 为圆心，|P2 - P1| 为半径，48 段折线近似
        static List<Point> CirclePoints(ShapeVisual sv)
        {
            // P2 sets only the radius; its direction from P1 does not matter.
            double radius = (sv.P2 - sv.P1).Length;
            Point center = sv.P1;
            List<Point> pts = new List<Point>();
            for (int i = 0; i < 48; i++)
            {
                double t = i * Math.PI * 2 / 48;
                pts.Add(new Point(center.X + radius * Math.Cos(t), center.Y + radius * Math.Sin(t)));
            }
            return pts;
        }

        static List<double> ToDoubles(List<Point> pts, double ox, double oy)
        {
            // Flattens the points to x,y pairs and adds the origin back, turning form-local
            // coordinates into page coordinates.
            List<double> list = new List<double>(pts.Count * 2);
            foreach (Point p in pts)
            {
                list.Add(p.X + ox);
                list.Add(p.Y + oy);
            }
            return list;
        }

        // =========== bitmap helpers ===========
        static byte[] RenderTextBitmap(string text, Rect rect, double fontSize, string fontFamily, bool bold,
                                       Color textColor, Color bgColor, Color borderColor, double borderWidth,
                                       double rotationDeg, out int width, out int height, out byte[] mask)
        {
            // Example: width 104.3 at scale 2 gives ceil(208.6) = 209 pixels. Each side is at
            // least 1 pixel.
            int scale = (int)Math.Round(BitmapScale);
            width = Math.Max(1, (int)Math.Ceiling(rect.Width * scale));
            height = Math.Max(1, (int)Math.Ceiling(rect.Height * scale));
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                if (bgColor.A > 0)
                    dc.DrawRectangle(new SolidColorBrush(bgColor), null, new Rect(0, 0, width, height));
                if (borderColor.A > 0 && borderWidth > 0)
                    dc.DrawRectangle(null, new Pen(new SolidColorBrush(borderColor), Math.Max(1, borderWidth * scale)),
                        new Rect(0.5, 0.5, width - 1, height - 1));
                if (!string.IsNullOrEmpty(text))
                {
                    Typeface typeface = MakeTypeface(fontFamily, bold);
                    FormattedText ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        typeface, Math.Max(4, fontSize * scale), new SolidColorBrush(textColor), 1.0);
                    // Text wraps 8 pixels short of the width, matching the 4-pixel inset at which
                    // it is drawn.
                    ft.MaxTextWidth = Math.Max(1, width - 8);
                    ft.Trimming = TextTrimming.None;
                    if (rotationDeg != 0)
                        dc.PushTransform(new RotateTransform(-rotationDeg, width / 2.0, height / 2.0));
                    dc.DrawText(ft, new Point(4, 4));
                    if (rotationDeg != 0)
                        dc.Pop();
                }
            }
            // At 96 DPI one device-independent unit is one pixel, so the coordinates drawn above
            // are pixels.
            RenderTargetBitmap bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            return SplitRgbAlpha(bmp, out mask);
        }

        static byte[] RenderVisualBitmap(BaseVisual v, Rect rect, out int width, out int height, out byte[] mask)
        {
            int scale = (int)Math.Round(BitmapScale);
            width = Math.Max(1, (int)Math.Ceiling(rect.Width * scale));
            height = Math.Max(1, (int)Math.Ceiling(rect.Height * scale));
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // 取消选中再渲染，避免把选中态画进外观
                bool wasSelected = v.IsSelected;
                v.IsSelected = false;
                try
                {
                    // A failing Render is ignored, and whatever Drawing then holds is captured.
                    v.Render();
                }
                catch
                {
                }
                finally
                {
                    // The selection flag is restored even when Render throws.
                    v.IsSelected = wasSelected;
                    if (wasSelected)
                    {
                        try { v.Render(); } catch { }
                    }
                }
                // With no Drawing, the bitmap stays fully transparent.
                DrawingGroup drawing = v.Drawing;
                if (drawing != null)
                {
                    // Scale is pushed first, so the translation applies inside it. Canvas point
                    // (rect.X, rect.Y) lands at pixel 0,0, and one canvas unit spans scale pixels.
                    dc.PushTransform(new ScaleTransform(scale, scale));
                    dc.PushTransform(new TranslateTransform(-rect.X, -rect.Y));
                    dc.DrawDrawing(drawing);
                    dc.Pop();
                    dc.Pop();
                }
            }
            RenderTargetBitmap bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            return SplitRgbAlpha(bmp, out mask);
        }

        static Typeface MakeTypeface(string fontFamily, bool bold)
        {
            // A blank family name, or one whose construction throws below, falls back to a fixed
            // default font.
            string name = string.IsNullOrWhiteSpace(fontFamily) ? "微软雅黑" : fontFamily;
            FontWeight weight = bold ? FontWeights.Bold : FontWeights.Normal;
            try
            {
                return new Typeface(new FontFamily(name), FontStyles.Normal, weight, FontStretches.Normal);
            }
            catch
            {
                return new Typeface(new FontFamily("微软雅黑"), FontStyles.Normal, weight, FontStretches.Normal);
            }
        }

        // Pbgra32 预乘像素拆成 RGB（去预乘）+ 单独的 alpha 通道
        static byte[] SplitRgbAlpha(RenderTargetBitmap bmp, out byte[] alpha)
        {
            int w = bmp.PixelWidth;
            int h = bmp.PixelHeight;
            byte[] bgra = new byte[w * h * 4];
            // The stride is four bytes per pixel with no padding, which matches the buffer size.
            bmp.CopyPixels(bgra, w * 4, 0);
            byte[] rgb = new byte[w * h * 3];
            alpha = new byte[w * h];
            int src = 0;
            int dst = 0;
            int px = 0;
            while (src < bgra.Length)
            {
                // Pbgra32 stores B, G, R, A for each pixel. The output reorders the color bytes to
                // R, G, B.
                int a = bgra[src + 3];
                alpha[px] = (byte)a;
                // Fully transparent pixels keep RGB at 0 from array initialization, which avoids
                // dividing by zero.
                if (a != 0)
                {
                    // Un-premultiplies with rounding. Example: alpha 128 and stored 64 give (16320
                    // + 64) / 128 = 128. Min keeps rounding overshoot at 255.
                    rgb[dst] = (byte)Math.Min(255, (bgra[src + 2] * 255 + a / 2) / a);
                    rgb[dst + 1] = (byte)Math.Min(255, (bgra[src + 1] * 255 + a / 2) / a);
                    rgb[dst + 2] = (byte)Math.Min(255, (bgra[src] * 255 + a / 2) / a);
                }
                src += 4;
                dst += 3;
                px++;
            }
            return rgb;
        }

        // =========== PDF helpers ===========
        static PdfDictionary MakeMeasure(PdfDocument doc, string unit, double unitsPerPoint)
        {
            // Builds a rectilinear measure dictionary. /R is a label of one unit per unit, and /X
            // carries the points-to-units factor. /D and /A use factor 1 for distance and area,
            // with a squared suffix on the area unit.
            PdfDictionary measure = new PdfDictionary(doc);
            measure.Elements["/Type"] = new PdfName("/Measure");
            measure.Elements["/Subtype"] = new PdfName("/RL");
            measure.Elements["/R"] = Str("1 " + unit + " = 1 " + unit);
            PdfArray x = new PdfArray(doc);
            x.Elements.Add(MakeNumberFormat(doc, unitsPerPoint, unit));
            measure.Elements["/X"] = x;
            PdfArray d = new PdfArray(doc);
            d.Elements.Add(MakeNumberFormat(doc, 1, unit));
            measure.Elements["/D"] = d;
            PdfArray a = new PdfArray(doc);
            a.Elements.Add(MakeNumberFormat(doc, 1, unit + "²"));
            measure.Elements["/A"] = a;
            return measure;
        }

        static PdfDictionary MakeNumberFormat(PdfDocument doc, double factor, string unit)
        {
            PdfDictionary nf = new PdfDictionary(doc);
            nf.Elements["/C"] = new PdfReal(factor);
            // /D 100 with /F /D means two decimal places. The decimal separator is a period, and
            // the thousands separator and suffix are empty.
            nf.Elements["/D"] = new PdfInteger(100);
            nf.Elements["/F"] = new PdfName("/D");
            nf.Elements["/RD"] = new PdfString(".");
            nf.Elements["/RT"] = new PdfString("");
            nf.Elements["/SS"] = new PdfString("");
            nf.Elements["/U"] = Str(unit);
            return nf;
        }

        static PdfDictionary ResolveDict(PdfItem item)
        {
            // Follows an indirect reference once to its object. Anything that is not a dictionary
            // gives null.
            if (item is PdfReference reference)
                return reference.Value as PdfDictionary;
            return item as PdfDictionary;
        }

        static bool HasAp(PdfDictionary annot)
        {
            // True only when /AP exists and its /N resolves to a dictionary, either a form stream
            // or a state sub-dictionary.
            PdfDictionary ap = ResolveDict(annot.Elements["/AP"]);
            if (ap == null) return false;
            return ResolveDict(ap.Elements["/N"]) != null;
        }

        static PdfArray RectArray(PdfDocument doc, params double[] vals)
        {
            // A generic array of reals in the given order. It serves rectangles, colors, /L,
            // /Vertices and /QuadPoints.
            PdfArray arr = new PdfArray(doc);
            foreach (double d in vals)
                arr.Elements.Add(new PdfReal(d));
            return arr;
        }

        static PdfArray RectArray(PdfDocument doc, string first, string second)
        {
            // Builds a two-name array, used for /LE.
            PdfArray arr = new PdfArray(doc);
            arr.Elements.Add(new PdfName(first));
            arr.Elements.Add(new PdfName(second));
            return arr;
        }

        static PdfString Str(string s)
        {
            // A null text becomes an empty PDF string.
            return new PdfString(s ?? "");
        }

        static string F(double d)
        {
            // Up to three decimals in invariant culture, so the separator is always a period. For
            // example, 1.5 gives "1.5" and 2.0004 gives "2".
            return d.ToString("0.###", CultureInfo.InvariantCulture);
        }

        static string F(Color c)
        {
            // Eight uppercase hex digits in alpha, red, green, blue order. ComputeRev uses them
            // for fingerprints.
            return c.A.ToString("X2") + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        static string ColorRgb(Color c)
        {
            // Channels are scaled to the range 0 to 1 for the rg and RG operators; alpha is
            // dropped.
            return F(c.R / 255.0) + " " + F(c.G / 255.0) + " " + F(c.B / 255.0);
        }
    }
}
