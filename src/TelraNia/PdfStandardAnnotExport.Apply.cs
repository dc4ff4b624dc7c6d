/*
 * Writes canvas visuals into an existing PDF as standard annotations, one page at a time. Apply
 * handles the requested pages in index order. On each page it removes annotations that carry the
 * private ID key, counts the remaining ones, and then processes each visual. For every visual it
 * calls Classify, asks ComputeAnnoData for an AnnotationPayload, and hands that payload to
 * WriteAnnotObject to append. ComputeAnnoData fills in the rectangle, identity keys and
 * measurement data, then either builds a vector content stream itself or lets FillRasterAppearance
 * attach a bitmap. Everything goes into one StdAnnotExportResult: each visual lands in Records or
 * Skipped, and the per-page counts are summed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Pdf;
using PdfTools;

namespace TelraNia
{
    public static partial class PdfStandardAnnotExport
    {
        // ============================================================ Apply
        public static StdAnnotExportResult Apply(PdfDocument doc, IReadOnlyList<StdAnnotPage> pages,
                                                  StdAnnotExportOptions options)
        {
            // The result is returned on every path. On an early failure only Error is set and
            // every count keeps its default.
            StdAnnotExportResult result = new StdAnnotExportResult();
            if (doc == null) { result.Error = "没有 PDF 文档"; return result; }
            if (pages == null) pages = new List<StdAnnotPage>();
            if (options == null) options = new StdAnnotExportOptions();
            int pageCount;
            // Any exception while reading the page count aborts the export before any page is
            // touched.
            try { pageCount = doc.PageCount; } catch { result.Error = "PDF 页数读不到"; return result; }
            result.PageCount = pageCount;
            // Pages are processed in ascending PageIndex, whatever order the caller passed.
            foreach (StdAnnotPage page in pages.OrderBy(p => p.PageIndex))
            {
                // Indexes outside the document, and pages that cannot be fetched just below, are
                // skipped without a record or a count.
                if (page.PageIndex < 0 || page.PageIndex >= pageCount) continue;
                PdfPage pdfPage;
                try { pdfPage = doc.Pages[page.PageIndex]; } catch { continue; }
                PdfArray annots = pdfPage.Elements.GetArray("/Annots");
                // A page without /Annots gets a new empty array attached, so the appends below
                // always reach the page.
                if (annots == null)
                {
                    annots = new PdfArray(doc);
                    pdfPage.Elements["/Annots"] = annots;
                }

                // 先数原有注释：上次导出的自有注释移除，第三方注释只计数
                int external = 0, ownedBefore = 0, noAp = 0;
                // Walking backwards keeps RemoveAt from shifting entries not yet visited. Removing
                // index 3 of 5 leaves entries 0 to 2 where the loop will find them.
                for (int i = annots.Elements.Count - 1; i >= 0; i--)
                {
                    PdfDictionary ad = ResolveDict(annots.Elements[i]);
                    // Entries that do not resolve to a dictionary stay in place and are counted
                    // nowhere.
                    if (ad == null) continue;
                    // Ownership rests only on the private ID key. Annotations written with
                    // IncludePrivateKeys off lack it, so the next run treats them as third-party.
                    if (ad.Elements.ContainsKey(PrivateId))
                    {
                        ownedBefore++;
                        annots.Elements.RemoveAt(i);
                    }
                    else
                    {
                        external++;
                        // Counts third-party annotations whose /AP has no /N dictionary.
                        if (!HasAp(ad)) noAp++;
                    }
                }

                result.ThirdPartyBefore += external;
                result.OwnedBefore += ownedBefore;
                result.ExternalNoAppearance += noAp;

                foreach (BaseVisual v in page.Visuals ?? new List<BaseVisual>())
                {
                    StdAnnotMappingInfo map = Classify(v);
                    // Skipped starts as the negation of Exported. It changes only if the geometry
                    // step below fails.
                    StdAnnotRecord rec = new StdAnnotRecord
                    {
                        Visual = v, PageIndex = page.PageIndex,
                        Subtype = map.Subtype, Subject = map.Category,
                        Exported = map.Exported, Degraded = map.Degraded,
                        Skipped = !map.Exported, Note = map.Note,
                    };
                    if (!map.Exported)
                    {
                        result.Skipped.Add(rec);
                        continue;
                    }

                    // 先算出注释数据（几何 / rev / sig），几何退化则跳过
                    AnnotationPayload data = ComputeAnnoData(v, page, options, rec);
                    // Null covers three cases: bounds under half a unit, a freehand stroke with
                    // fewer than two points, or a type with no vector branch. All three get the
                    // same note.
                    if (data == null)
                    {
                        rec.Skipped = true; rec.Exported = false; rec.Note = "几何退化，未导出";
                        result.Skipped.Add(rec);
                        continue;
                    }
                    WriteAnnotObject(doc, pdfPage, annots, data, options);
                    rec.Left = data.Left; rec.Bottom = data.Bottom; rec.Right = data.Right; rec.Top = data.Top;
                    // WriteAnnotObject always attaches /AP /N, so every exported record has an
                    // appearance.
                    rec.HasAppearance = true;
                    result.Records.Add(rec);
                    // A degraded record is listed both in Records and in Degraded.
                    if (rec.Degraded) result.Degraded.Add(rec);
                }

                // 导出后再数一遍：第三方注释 + TelraNia 注释
                int ext2 = 0;
                // OwnedAfter is the array length minus resolvable dictionaries without the private
                // key. Unresolvable entries therefore count toward OwnedAfter.
                foreach (PdfItem it in annots.Elements)
                {
                    PdfDictionary ad = ResolveDict(it);
                    if (ad != null && !ad.Elements.ContainsKey(PrivateId)) ext2++;
                }
                result.ThirdPartyAfter += ext2;
                result.OwnedAfter += annots.Elements.Count - ext2;
            }
            return result;
        }

        /// <summary>
        /// Returns null when the geometry cannot form an annotation. It writes Id, Rev and Sig into
        /// the caller's record before any later branch can return null.
        /// </summary>
        static AnnotationPayload ComputeAnnoData(BaseVisual v, StdAnnotPage page,
                                                 StdAnnotExportOptions options,
                                                 StdAnnotRecord rec)
        {
            Rect bounds = v.GetBounds();
            if (bounds.IsEmpty || bounds.Width < 0.5 || bounds.Height < 0.5)
                return null;
            // The ExistingIdFor callback lets a re-export keep the earlier /NM. A missing callback
            // or an empty answer produces a fresh ID.
            string existing = options != null ? options.ExistingIdFor?.Invoke(v) : null;
            string id = string.IsNullOrEmpty(existing) ? NewId() : existing;
            string rev = ComputeRev(v, page);
            // The signature hashes the ID and the revision together, so a change in either one
            // changes it.
            string sig = ComputeSig(id, rev);
            rec.Id = id;
            rec.Rev = rev;
            rec.Sig = sig;
            AnnotationPayload data = new AnnotationPayload
            {
                Rec = rec, Subtype = rec.Subtype, KeyId = id, KeyRev = rev, KeySig = sig,
            };

            // 注释矩形：对象包围盒外扩线宽（至少 2）
            double pad = Math.Max(2, v.LineWidth);
            // Example: bounds (10,20,100,50) with line width 1 use pad 2 and give (8,18,104,54).
            // The same padded canvas box later sizes any bitmap.
            Rect padded = new Rect(bounds.Left - pad, bounds.Top - pad, bounds.Width + pad * 2, bounds.Height + pad * 2);
            Rect pdfRect = page.ToPdfRect(padded);
            data.Left = pdfRect.Left;
            // A WPF Rect is normalized so that Top is its smaller Y. Assigning crosswise puts the
            // minimum Y in Bottom and the maximum in Top, which is what /Rect needs.
            data.Bottom = pdfRect.Top;
            data.Right = pdfRect.Right;
            data.Top = pdfRect.Bottom;

            // 测量注释：尺寸写 /L，面积写 /Vertices
            if (rec.Subtype == "Line" && v is DimensionVisual dv
                && SupportsMeasurement(dv.IsAutoText, dv.ScaleUnit, dv.GetRawLength() >= 0.5))
            {
                // /L spans the dimension's own measure segment in absolute page coordinates, not
                // its bounds.
                dv.GetMeasureLine(out Point a, out Point b);
                Point pa = page.ToPdf(a);
                Point pb = page.ToPdf(b);
                data.LArray = new double[] { pa.X, pa.Y, pb.X, pb.Y };
                data.Measure = true;
                data.MeasureUnit = DimTextMarkup.Strip(dv.ScaleUnit);
                // Example: ScaleFactor 0.5 with PtPerCanvas 0.75 gives about 0.667 units per
                // point. The 1e-09 floor prevents division by zero.
                data.UnitsPerPoint = dv.ScaleFactor / Math.Max(1e-09, page.PtPerCanvas);
            }
            else if (rec.Subtype == "Polygon" && v is AreaDimensionVisual adv
                && SupportsMeasurement(adv.IsAutoText, adv.ScaleUnit,
                       adv.Pts != null && adv.Pts.Count >= 3 && (adv.Holes == null || adv.Holes.Count == 0)))
            {
                List<double> verts = new List<double>();
                foreach (Point pt in adv.Pts)
                {
                    Point pp = page.ToPdf(pt);
                    verts.Add(pp.X);
                    verts.Add(pp.Y);
                }
                data.Strokes = new List<List<double>> { verts };
                data.Measure = true;
                data.MeasureUnit = DimTextMarkup.Strip(adv.ScaleUnit);
                data.UnitsPerPoint = adv.ScaleFactor / Math.Max(1e-09, page.PtPerCanvas);
            }

            // Text, stamp and measurement annotations use a bitmap appearance and never reach the
            // vector branches.
            if (rec.Subtype == "FreeText" || rec.Subtype == "Stamp" || data.Measure)
            {
                FillRasterAppearance(data, v, page, padded, pdfRect, options);
                return data;
            }

            // 矢量外观：坐标换成以注释矩形左下角为原点的 PDF 局部坐标
            StringBuilder sb = new StringBuilder();
            double strokePt = Math.Max(0.1, v.LineWidth * page.PtPerCanvas);
            double ox = pdfRect.Left;
            // The local origin is the lower-left corner of /Rect, which matches the /BBox that
            // WriteAnnotObject starts at 0,0.
            double oy = pdfRect.Top;
            Func<Point, Point> loc = pt =>
            {
                Point pp = page.ToPdf(pt);
                return new Point(pp.X - ox, pp.Y - oy);
            };
            Color fill = v.FillColor;
            Color main = v.MainColor;
            // Highlights take their opacity from the fill color and use multiply blending. Every
            // other shape takes opacity from the main color.
            data.Alpha = v is HighlightVisual ? fill.A / 255.0 : main.A / 255.0;
            data.Multiply = v is HighlightVisual;

            if (v is LineVisual lv)
            {
                List<Point> pts = lv.GetPathPoints().Select(loc).ToList();
                VecPath(sb, pts, false, null, main, strokePt, 1.0);
                AppendLineEnds(sb, lv, page, loc, strokePt, main);
                // Only a line without bends gets /L. Adding ox and oy back turns the local end
                // points into page coordinates, the same form that Strokes holds.
                data.LArray = lv.Bends == null || lv.Bends.Count == 0
                    ? new double[] { pts[0].X + ox, pts[0].Y + oy, pts[pts.Count - 1].X + ox, pts[pts.Count - 1].Y + oy }
                    : null;
                data.Strokes = new List<List<double>> { ToDoubles(pts, ox, oy) };
                data.LeStart = ToLineEndingName(lv.EffectiveStartStyle);
                data.LeEnd = ToLineEndingName(lv.EffectiveEndStyle);
            }
            else if (v is ShapeVisual sv)
            {
                // "Circle" treats P1 as the center, and "Rect" uses the box. Any other ShapeType
                // becomes an ellipse inscribed in P1–P2.
                List<Point> outline = sv.ShapeType == "Circle" ? CirclePoints(sv)
                    : sv.ShapeType == "Rect" ? RectPoints(sv.P1, sv.P2)
                    : EllipsePoints(sv);
                List<Point> pts = outline.Select(loc).ToList();
                VecPath(sb, pts, true, fill.A <= 0 ? (Color?)null : fill, main, strokePt, data.Alpha);
                data.Strokes = new List<List<double>> { ToDoubles(pts, ox, oy) };
            }
            else if (v is RegularPolygonVisual rp)
            {
                List<Point> pts = rp.ComputeVertices().Select(loc).ToList();
                VecPath(sb, pts, true, fill.A <= 0 ? (Color?)null : fill, main, strokePt, data.Alpha);
                data.Strokes = new List<List<double>> { ToDoubles(pts, ox, oy) };
            }
            else if (v is PolylineVisual plv)
            {
                List<List<Point>> loops = plv.GetPathLoops().Select(l => l.Select(loc).ToList()).ToList();
                // Non-empty PathData forces the loops closed even when IsClosed is false.
                bool closed = plv.IsClosed || !string.IsNullOrEmpty(plv.PathData);
                VecPath(sb, loops, closed, fill.A <= 0 ? (Color?)null : fill, main, strokePt, data.Alpha, plv.PathEvenOdd);
                if (loops.Count > 0)
                    data.Strokes = loops.Select(l => ToDoubles(l, ox, oy)).ToList();
            }
            else if (v is FreehandVisual fv)
            {
                List<Point> pts = (fv.Points ?? new List<Point>()).Select(loc).ToList();
                if (pts.Count < 2)
                    return null;
                VecPath(sb, pts, false, null, main, strokePt, 1.0);
                data.Strokes = new List<List<double>> { ToDoubles(pts, ox, oy) };
            }
            else if (v is HighlightVisual hv)
            {
                List<double> quads = new List<double>();
                foreach (Rect band in hv.GetBands())
                {
                    Point[] corners = { band.TopLeft, band.TopRight, band.BottomLeft, band.BottomRight };
                    // Sorting by PDF Y descending puts the upper edge first whatever the page
                    // orientation. Each pair of corners is then ordered by X.
                    List<Point> sorted = corners.Select(pt => page.ToPdf(pt))
                        .OrderByDescending(pt => pt.Y).ThenBy(pt => pt.X).ToList();
                    List<Point> upper = sorted.Take(2).OrderBy(pt => pt.X).ToList();
                    List<Point> lower = sorted.Skip(2).OrderBy(pt => pt.X).ToList();
                    if (upper.Count != 0 && lower.Count >= 2)
                    {
                        // /QuadPoints 顺序：左上、右上、左下、右下
                        quads.AddRange(new double[]
                        {
                            upper[0].X, upper[0].Y, upper[1].X, upper[1].Y,
                            lower[0].X, lower[0].Y, lower[1].X, lower[1].Y,
                        });
                        // Indexes 0,1,3,2 trace top-left, top-right, bottom-right, bottom-left, so
                        // the filled quad does not cross itself.
                        List<Point> local = corners.Select(loc).ToList();
                        sb.Append("q ").Append(ColorRgb(fill)).Append(" rg ")
                          .Append(F(local[0].X)).Append(' ').Append(F(local[0].Y)).Append(" m ")
                          .Append(F(local[1].X)).Append(' ').Append(F(local[1].Y)).Append(" l ")
                          .Append(F(local[3].X)).Append(' ').Append(F(local[3].Y)).Append(" l ")
                          .Append(F(local[2].X)).Append(' ').Append(F(local[2].Y)).Append(" l h f Q\n");
                    }
                }
                // Each band adds eight numbers. With no bands the array stays empty and
                // /QuadPoints is not written.
                data.Quads = quads.ToArray();
            }
            else
            {
                return null;
            }
            data.VectorContent = sb.ToString();
            return data;
        }

        // 位图外观：图章/符号/测量注释直接拍下对象本身，其余按文字渲染
        static void FillRasterAppearance(AnnotationPayload data, BaseVisual v, StdAnnotPage page,
                                         Rect canvasRect, Rect pdfRect, StdAnnotExportOptions options)
        {
            // Stamps, symbols and measurements capture the visual's own drawing. This branch
            // derives only the /Contents text, using computed auto-text where it exists.
            if (v is StampVisual || v is SymbolVisual || data.Measure)
            {
                string text = v.TextContent;
                if (v is DimensionVisual dv && dv.IsAutoText)
                    text = dv.ComputeAutoText();
                else if (v is AreaDimensionVisual adv && adv.IsAutoText)
                    text = adv.ComputeAutoText();
                data.ImageRgb = RenderVisualBitmap(v, canvasRect, out int w, out int h, out byte[] mask);
                data.ImageW = w;
                data.ImageH = h;
                data.ImageMask = mask;
                string plain = DimTextMarkup.Strip(text);
                // When there is no text, stamps fall back to the stamp word. Symbols and
                // measurements fall back to the symbol word.
                data.Rec.Contents = string.IsNullOrEmpty(plain) ? (v is StampVisual ? "图章" : "符号") : plain;
            }
            else
            {
                string text = DimTextMarkup.Strip(v.TextContent ?? "");
                string contents = text;
                if (v is TallyVisual tv)
                {
                    // Tallies show their number, followed by the code after a slash when one is
                    // set. /Contents adds a count prefix.
                    text = string.IsNullOrEmpty(tv.CodeText)
                        ? "编号 " + tv.NumberText
                        : "编号 " + tv.NumberText + " / " + tv.CodeText;
                    contents = "点数：" + text;
                }
                else if (v is AngleDimensionVisual)
                {
                    // An empty angle text becomes the angle word on the bitmap and in /Contents.
                    // Otherwise /Contents gets a labelled form.
                    bool empty = string.IsNullOrEmpty(text);
                    if (empty) text = "角度";
                    contents = empty ? "角度" : "角度：" + text;
                }
                else if (v is AreaDimensionVisual)
                {
                    text = string.IsNullOrEmpty(text) ? "面积" : text;
                    contents = text;
                }
                else if (v is DimensionVisual)
                {
                    text = string.IsNullOrEmpty(text) ? "尺寸" : text;
                    contents = text;
                }
                data.Rec.Contents = contents;

                SmartAnnotationVisual sa = v as SmartAnnotationVisual;
                DimensionVisual dim = v as DimensionVisual;
                // Only SmartAnnotationVisual supplies text, background and border styling. Other
                // types draw in their main color on a transparent box with no border.
                Color textColor = sa != null ? sa.TextColor : v.MainColor;
                Color bgColor = sa != null ? sa.TextBgColor : Colors.Transparent;
                Color borderColor = sa != null ? sa.TextBorderColor : Colors.Transparent;
                double borderWidth = sa != null ? sa.TextBorderWidth : 0;
                string fontFamily = sa != null ? sa.FontFamily : dim != null ? dim.FontFamily : "仿宋";
                bool bold = sa != null ? sa.FontBold : dim != null && dim.FontBold;
                // The font size is at least 8 canvas units, and rotation applies only to text
                // boxes.
                data.ImageRgb = RenderTextBitmap(text, canvasRect, Math.Max(8, v.FontSize), fontFamily, bold,
                    textColor, bgColor, borderColor, borderWidth, sa != null ? sa.TextDirection : 0,
                    out int w, out int h, out byte[] mask);
                data.ImageW = w;
                data.ImageH = h;
                data.ImageMask = mask;
            }
            // Each side is kept at 0.1 or more so the cm matrix never collapses.
            double boxW = Math.Max(0.1, pdfRect.Width);
            double boxH = Math.Max(0.1, pdfRect.Height);
            // An image XObject fills the unit square, so this cm stretches it over the whole form
            // box. The name /Im0 must match the resources built in WriteAnnotObject.
            data.VectorContent = "q " + F(boxW) + " 0 0 " + F(boxH) + " 0 0 cm /Im0 Do Q\n";
            data.Right = pdfRect.Right;
            data.Top = pdfRect.Bottom;
        }
    }
}
