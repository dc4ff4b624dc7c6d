/*
 * Turns a parsed plot document into canvas objects. CreateTransform fits the drawing's extents to
 * the canvas, then BuildVisuals maps every pen path and label through that transform and styles
 * each one by its pen number.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Licensing;
using TelraNia;

namespace Rendering
{
    /// <summary>
    /// PLT / HPGL 轨迹 → 画布图元：每笔轨迹一条折线（两点为直线），LB 标签为文本标注；
    /// 按 1 绘图仪单位 = 0.025 mm 1:1 出图（画布单位 pt），图层按笔号分。
    /// </summary>
    internal static class PltImporter
    {
        public static CanvasTransform CreateTransform(PlotDocument doc, double margin)
        {
            // With no bounds, a 4000 by 4000 unit area is assumed.
            double minX = 0, minY = 0, maxX = 4000, maxY = 4000;
            if (doc != null && doc.HasBounds)
            {
                minX = doc.MinX; minY = doc.MinY; maxX = doc.MaxX; maxY = doc.MaxY;
            }
            // Each extent is at least 1, so a single point or a straight line still gives a usable
            // size; minX with maxY is passed as the top-left corner, the top being the largest Y.
            double w = Math.Max(maxX - minX, 1), h = Math.Max(maxY - minY, 1);
            return DxfConverter.Fit(minX, maxY, w, h, PlotDocument.MmPerUnit, margin);
        }

        public static List<BaseVisual> BuildVisuals(PlotDocument doc, CanvasTransform t)
        {
            List<BaseVisual> visuals = new List<BaseVisual>();
            if (doc == null || t == null) return visuals;
            foreach (PlotPath path in doc.Paths)
            {
                // Paths of one point draw nothing and are skipped.
                if (path.Points.Count < 2) continue;
                List<Point> pts = new List<Point>(path.Points.Count);
                foreach (Point p in path.Points) pts.Add(t.ToCanvas(p.X, p.Y));
                BaseVisual v = pts.Count == 2
                    ? new LineVisual { P1 = pts[0], P2 = pts[1], StartStyle = "无", EndStyle = "无" }
                    : (BaseVisual)new PolylineVisual { Points = pts };
                Finish(v, doc, path.Pen);
                visuals.Add(v);
            }
            // A non-positive scale falls back to 1 so that label sizes stay positive.
            double s = t.Scale > 0 ? t.Scale : 1.0;
            foreach (PlotLabel label in doc.Labels)
            {
                // Text height becomes a canvas size of at least 1. The box centre is then moved
                // right by 0.3 size per character and up by 0.6 size, so for "AB" at size 10 it
                // sits 6 right and 6 up from the pen point.
                double size = Math.Max(1, label.Height * s);
                Point at = t.ToCanvas(label.At.X, label.At.Y);
                // LB text starts at the pen position, on its baseline.
                SmartAnnotationVisual text = new SmartAnnotationVisual
                {
                    ShapeType = "文本(矩形)",
                    HideTail = true,
                    TipOffset = new Point(0, 0),
                    Center = new Point(at.X + label.Text.Length * size * 0.3, at.Y - size * 0.6),
                    TextContent = label.Text,
                    FontSize = size,
                    TextColor = PenColor(doc, label.Pen)
                };
                Finish(text, doc, label.Pen);
                visuals.Add(text);
            }
            return visuals;
        }

        private static void Finish(BaseVisual v, PlotDocument doc, int pen)
        {
            v.MainColor = PenColor(doc, pen);
            v.LineWidth = 1;
            // Layers follow pen numbers, so pen 3 goes to layer "P3".
            v.LayerName = "P" + pen.ToString();
            v.IsDocumentContent = true;
            v.IsImportedGeometry = true;
        }

        /// <summary>PC 给过的笔色优先；否则按常见绘图仪笔序：1 黑、2 红、3 绿、4 蓝、5 品红、6 青、7 黄。</summary>
        private static Color PenColor(PlotDocument doc, int pen)
        {
            Color c;
            // Pen 1, and any pen below 2 or above 7 without a colour from the document, falls
            // through to black.
            if (doc.PenColors.TryGetValue(pen, out c)) return c;
            switch (pen)
            {
                case 2: return Color.FromRgb(255, 0, 0);
                case 3: return Color.FromRgb(0, 160, 0);
                case 4: return Color.FromRgb(0, 0, 255);
                case 5: return Color.FromRgb(255, 0, 255);
                case 6: return Color.FromRgb(0, 170, 170);
                case 7: return Color.FromRgb(200, 160, 0);
                default: return Color.FromRgb(0, 0, 0);
            }
        }
    }
}
