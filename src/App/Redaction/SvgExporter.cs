/*
 * Turns document-content visuals into one SVG string or file. Lines, polylines, simple shapes and
 * text annotations become path "d" strings. Null, hidden and non-document visuals are dropped
 * without being counted, and any other visual that yields no path is counted as skipped. BuildSvg
 * puts each path into either a stroked group or a filled group, then wraps both in an svg root
 * sized in points. SaveSvg builds that string and writes it through AtomicFile. Curves and glyph
 * outlines are flattened into straight segments by GeometryToPath, and N formats every number with
 * the invariant culture, so the output does not vary by locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using TelraNia;
using Rendering;

namespace App.Redaction
{
    internal static class SvgExporter
    {
        /// <summary>
        /// textVisualCount counts every text annotation picked for export, even when its outline
        /// fails. skippedVisualCount counts visible document visuals that ended with no path data,
        /// and this includes failed text, so one visual can raise both counts.
        /// </summary>
        public static string BuildSvg(IEnumerable<BaseVisual>? visuals, double pageWidthPoints, double pageHeightPoints, out int textVisualCount, out int skippedVisualCount)
        {
            textVisualCount = 0;
            skippedVisualCount = 0;

            // Stroke and fill paths are collected apart so that each set can take its style from
            // one shared group instead of per-path attributes.
            var strokeBody = new StringBuilder();
            var fillBody = new StringBuilder();
            if (visuals != null)
            {
                foreach (var visual in visuals)
                {
                    // Visuals filtered out here are not counted as skipped.
                    if (visual == null || !visual.IsDocumentContent || visual.IsHidden) continue;

                    string? pathData = null;
                    bool filled = false;
                    // The default only matters once filled becomes true; stroked paths never write
                    // a fill rule.
                    string fillRule = "evenodd";

                    if (visual is LineVisual line)
                    {
                        // Lines are always open two-point paths and are always stroked.
                        pathData = "M" + N(line.P1.X) + " " + N(line.P1.Y) + "L" + N(line.P2.X) + " " + N(line.P2.Y);
                    }
                    else if (visual is PolylineVisual poly)
                    {
                        if (!string.IsNullOrEmpty(poly.PathData))
                        {
                            // 含孔洞的复合路径：逐个闭合环输出，按 PathEvenOdd 选择填充规则。
                            var loops = poly.GetPathLoops();
                            var compound = new StringBuilder();
                            foreach (var loop in loops)
                            {
                                string? segment = FlattenPolyline(loop);
                                // FlattenPolyline returns null for a loop with fewer than two
                                // points, so a degenerate loop is dropped while the other loops
                                // still close with Z.
                                if (!string.IsNullOrEmpty(segment)) compound.Append(segment).Append('Z');
                            }
                            pathData = compound.Length > 0 ? compound.ToString() : null;
                            // Compound paths need no closed check before filling, because every
                            // emitted loop already ends in Z; with a transparent fill they are
                            // stroked instead.
                            if (poly.FillColor.A > 0)
                            {
                                filled = true;
                                fillRule = poly.PathEvenOdd ? "evenodd" : "nonzero";
                            }
                        }
                        else
                        {
                            pathData = FlattenPolyline(poly.Points);
                            // A polyline with more than two points counts as closed when its ends
                            // lie within 0.01 units. For example, first (0,0) and last (0.005,0)
                            // close it, while a two-point polyline is never auto-closed.
                            bool closed = poly.IsClosed || (poly.Points.Count > 2 && (poly.Points[0] - poly.Points[poly.Points.Count - 1]).Length < 0.01);
                            if (poly.FillColor.A > 0 && closed && !string.IsNullOrEmpty(pathData))
                            {
                                filled = true;
                                fillRule = poly.PathEvenOdd ? "evenodd" : "nonzero";
                            }
                            // Z is appended after the fill decision, so a closed polyline with no
                            // fill is stroked as a closed outline.
                            if (closed && !string.IsNullOrEmpty(pathData)) pathData += "Z";
                        }
                    }
                    else if (visual is ShapeVisual shape)
                    {
                        if (shape.ShapeType == "Circle")
                        {
                            // P1 is the centre and its distance to P2 is the radius. The 0.1 floor
                            // keeps a zero-size circle from producing empty geometry.
                            double radius = (shape.P2 - shape.P1).Length;
                            pathData = GeometryToPath(new EllipseGeometry(shape.P1, Math.Max(0.1, radius), Math.Max(0.1, radius)));
                        }
                        else if (shape.ShapeType == "Ellipse")
                        {
                            // Rect built from two points covers both of them in either order, so
                            // the semi-axes are half its width and height. For example, P1 (10,10)
                            // and P2 (30,20) give centre (20,15) and radii 10 and 5.
                            Rect rect = new Rect(shape.P1, shape.P2);
                            pathData = GeometryToPath(new EllipseGeometry(new Point(rect.X + rect.Width / 2.0, rect.Y + rect.Height / 2.0), Math.Max(0.1, rect.Width / 2.0), Math.Max(0.1, rect.Height / 2.0)));
                        }
                        else
                        {
                            // Every other ShapeType value, including unknown ones, is exported as
                            // a rectangle spanning P1 to P2.
                            pathData = GeometryToPath(new RectangleGeometry(new Rect(shape.P1, shape.P2)));
                        }
                    }
                    else if (visual is SmartAnnotationVisual text && (text.ShapeType ?? "").StartsWith("文本"))
                    {
                        // A null ShapeType is treated as empty, so only annotations whose type
                        // starts with "文本" reach this branch. Text is exported as filled glyph
                        // outlines and not as SVG text.
                        pathData = FormattedTextPathData(text);
                        filled = true;
                        textVisualCount++;
                    }

                    if (string.IsNullOrEmpty(pathData))
                    {
                        skippedVisualCount++;
                    }
                    else if (filled)
                    {
                        // Each filled path carries its own fill-rule, while its black colour comes
                        // from the enclosing group.
                        fillBody.Append("<path d=\"").Append(pathData).Append("\" fill-rule=\"").Append(fillRule).Append("\"/>");
                    }
                    else
                    {
                        // Stroke width is clamped: LineWidth 0 becomes 0.25 and 10 becomes 4.
                        // Visual colours are not carried, and every path is drawn black by its
                        // group.
                        double width = Math.Max(0.25, Math.Min(4.0, visual.LineWidth));
                        strokeBody.Append("<path d=\"").Append(pathData).Append("\" stroke-width=\"").Append(N(width)).Append("\"/>");
                    }
                }
            }

            // The negated comparison also catches NaN, so NaN, zero and negative sizes all fall
            // back to the defaults.
            if (!(pageWidthPoints > 0)) pageWidthPoints = 595;
            if (!(pageHeightPoints > 0)) pageHeightPoints = 842;

            var sb = new StringBuilder(strokeBody.Length + fillBody.Length + 512);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" ");
            sb.Append("width=\"").Append(N(pageWidthPoints)).Append("pt\" height=\"").Append(N(pageHeightPoints)).Append("pt\" ");
            // The viewBox matches the pt size, so one path unit equals one point.
            sb.Append("viewBox=\"0 0 ").Append(N(pageWidthPoints)).Append(' ').Append(N(pageHeightPoints)).Append("\">\n");
            // The stroke group is written even when it is empty; the fill group is written only
            // when a filled path exists.
            sb.Append("<g fill=\"none\" stroke=\"#000000\" stroke-linecap=\"round\" stroke-linejoin=\"round\">\n");
            sb.Append(strokeBody);
            sb.Append("</g>\n");
            if (fillBody.Length > 0)
            {
                sb.Append("<g fill=\"#000000\" stroke=\"none\">\n");
                sb.Append(fillBody);
                sb.Append("</g>\n");
            }
            sb.Append("</svg>\n");
            return sb.ToString();
        }

        /// <summary>
        /// The whole string is built before the write starts, so an exception while building leaves
        /// the target file untouched. The file is written as UTF-8 without a byte-order mark.
        /// </summary>
        public static void SaveSvg(string path, IEnumerable<BaseVisual>? visuals, double pageWidthPoints, double pageHeightPoints, out int textVisualCount, out int skippedVisualCount)
        {
            string svg = BuildSvg(visuals, pageWidthPoints, pageHeightPoints, out textVisualCount, out skippedVisualCount);
            AtomicFile.WriteAtomic(path, write => File.WriteAllText(write, svg, new UTF8Encoding(false)));
        }

        /// <summary>
        /// Lays out the text with its font family ("Segoe UI" when empty), bold or normal weight
        /// and a size of at least 1. Any exception yields null, which the caller counts as skipped.
        /// </summary>
        private static string? FormattedTextPathData(SmartAnnotationVisual text)
        {
            try
            {
                var typeface = new Typeface(new FontFamily(string.IsNullOrEmpty(text.FontFamily) ? "Segoe UI" : text.FontFamily), FontStyles.Normal, text.FontBold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                var formatted = new FormattedText(text.TextContent ?? " ", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, Math.Max(1.0, text.FontSize), System.Windows.Media.Brushes.Black, 1.0);
                // Centres the laid-out box on the annotation. For example, Center (100,50), width
                // 40 and height 12 give origin (80,44).
                var origin = new Point(text.Center.X - formatted.Width / 2.0, text.Center.Y - formatted.Height / 2.0);
                return GeometryToPath(formatted.BuildGeometry(origin));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for null or fewer than two points; otherwise it writes a move to the first
        /// point and a line to each later point, never closing.
        /// </summary>
        private static string? FlattenPolyline(List<Point>? points)
        {
            if (points == null || points.Count < 2) return null;
            var sb = new StringBuilder(points.Count * 14 + 8);
            sb.Append('M').Append(N(points[0].X)).Append(' ').Append(N(points[0].Y));
            for (int i = 1; i < points.Count; i++) sb.Append('L').Append(N(points[i].X)).Append(' ').Append(N(points[i].Y));
            return sb.ToString();
        }

        private static string? GeometryToPath(Geometry? geometry)
        {
            if (geometry == null) return null;
            // Absolute tolerance 0.03 turns arcs and glyph curves into straight runs. After
            // flattening, only polyline and line segments are written and any other segment type
            // is ignored.
            var flattened = geometry.GetFlattenedPathGeometry(0.03, ToleranceType.Absolute);
            var sb = new StringBuilder();
            foreach (var figure in flattened.Figures)
            {
                sb.Append('M').Append(N(figure.StartPoint.X)).Append(' ').Append(N(figure.StartPoint.Y));
                foreach (var segment in figure.Segments)
                {
                    if (segment is PolyLineSegment poly)
                    {
                        foreach (var p in poly.Points) sb.Append('L').Append(N(p.X)).Append(' ').Append(N(p.Y));
                    }
                    else if (segment is LineSegment line)
                    {
                        sb.Append('L').Append(N(line.Point.X)).Append(' ').Append(N(line.Point.Y));
                    }
                }
                if (figure.IsClosed) sb.Append('Z');
            }
            // Geometry with no figures gives null, which the caller treats as nothing to export.
            return sb.Length > 0 ? sb.ToString() : null;
        }

        private static string N(double value)
        {
            // NaN and infinities become 0 so the path stays parseable. Up to three decimals are
            // kept and trailing zeros are dropped, so 12.34567 gives "12.346" and 3.0 gives "3".
            if (double.IsNaN(value) || double.IsInfinity(value)) value = 0;
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
