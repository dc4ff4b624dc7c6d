/*
 * Converts a parsed vector document into visuals in a fixed order: shapes first, then texts, then
 * images. Two-point shapes become lines, longer ones become polylines, texts become
 * rectangle-style text annotations, and images with a positive destination size become pasted
 * images. Every returned visual is marked as document content and as imported geometry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TelraNia;

namespace App.Redaction
{
    /// <summary>
    /// 把导入的矢量文档（路径、文字、图片）转换成可编辑的文档内容图元。
    /// </summary>
    internal static class VisualImporter
    {
        public static List<BaseVisual> ToVisuals(SvgDocument document)
        {
            var visuals = new List<BaseVisual>();
            // A null document gives an empty list.
            if (document == null) return visuals;

            foreach (PathShape shape in document.Shapes)
            {
                // Shapes with fewer than two points are dropped.
                if (shape.Points.Count < 2) continue;
                BaseVisual visual;
                if (shape.Points.Count == 2)
                {
                    // Both line ends are given the style "无".
                    visual = new LineVisual { P1 = shape.Points[0], P2 = shape.Points[1], StartStyle = "无", EndStyle = "无" };
                }
                else
                {
                    // The points are copied into a new list, so later edits to the polyline do not
                    // change the imported shape's list.
                    visual = new PolylineVisual { Points = new List<Point>(shape.Points) };
                }
                visual.MainColor = shape.Color;
                visual.LineWidth = shape.WidthPt;
                visual.LayerName = shape.Layer;
                visual.IsDocumentContent = true;
                visuals.Add(visual);
            }

            foreach (TextItem text in document.Texts)
            {
                // The tail is hidden, colours are forced to black, and the centre is moved 0.35 ×
                // font size toward smaller Y from the anchor. For example, anchor Y 100 at size 10
                // gives centre Y 96.5.
                var annotation = new SmartAnnotationVisual
                {
                    ShapeType = "文本(矩形)",
                    HideTail = true,
                    TipOffset = new Point(0, 0),
                    Center = new Point(text.Anchor.X, text.Anchor.Y - text.FontSizePt * 0.35),
                    TextContent = text.Text,
                    FontSize = text.FontSizePt,
                    FontFamily = text.FontFamily,
                    FontBold = text.Bold,
                    TextColor = Colors.Black,
                    MainColor = Colors.Black,
                    LineWidth = 1,
                    LayerName = text.Layer,
                    IsDocumentContent = true
                };
                visuals.Add(annotation);
            }

            foreach (ImageItem image in document.Images)
            {
                // Images without a bitmap, or with zero or negative destination width or height,
                // are dropped.
                if (image.Bitmap == null || image.Dest.Width <= 0 || image.Dest.Height <= 0) continue;
                visuals.Add(new PastedImageVisual
                {
                    Image = image.Bitmap,
                    OriginalImage = image.Bitmap,
                    P1 = image.Dest.TopLeft,
                    P2 = image.Dest.BottomRight,
                    LayerName = image.Layer,
                    IsDocumentContent = true
                });
            }

            foreach (var visual in visuals)
            {
                // Set in one pass after creation, so it covers lines, polylines, text annotations
                // and images alike.
                visual.IsImportedGeometry = true;
            }
            return visuals;
        }
    }
}
