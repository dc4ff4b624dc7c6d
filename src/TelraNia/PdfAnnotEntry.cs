/*
 * Holds imported PDF annotation data and maps its user-space geometry onto a canvas. PdfAnnotEntry
 * is a plain record of one annotation's page, position, colors, shapes and stamp bitmap.
 * AnnotCanvasGeom captures a page's rotation, size, scale and visible-box origin once and reuses
 * them to turn entry coordinates into canvas points and rectangles. PdfAnnotSource copies the
 * locating fields of an entry and formats them as a one-line description.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;

namespace TelraNia
{
    // 一个 PDF 批注项
    public sealed class PdfAnnotEntry
    {
        public int    Page;
        public int    Index;
        public int    Subtype;
        public string SubtypeName = "";
        public bool   HasRect;
        /// <summary>
        /// Edges of the annotation rectangle in page user space. AnnotCanvasGeom subtracts its
        /// origin offset from them before mapping them to the canvas.
        /// </summary>
        public double Left, Bottom, Right, Top;
        public System.Windows.Media.Color? StrokeColor;
        public string Text = "";
        // 内部色、文字色、背景色、线宽、不透明度
        public System.Windows.Media.Color? InteriorColor;
        public System.Windows.Media.Color? TextColor;
        public System.Windows.Media.Color? BackColor;
        public double?  LineWidthPt;
        /// <summary>
        /// Defaults to fully opaque, so an entry whose opacity is never set draws at full strength.
        /// </summary>
        public double   Opacity = 1.0;
        public double?  FontSizePt;
        public System.Collections.Generic.List<double> Line;
        public System.Collections.Generic.List<System.Collections.Generic.List<double>> Strokes;
        public string StartEndL = "", StartEndR = "";
        public System.Collections.Generic.List<double> Quads;
        public string CalloutEnd = "";
        public System.Collections.Generic.List<double> Callout;
        // 图章：解码后的贴图 + 形状矩阵（BBox 本地空间 → 用户空间）
        public System.Windows.Media.Imaging.BitmapSource StampBmp;
        public double[] StampBBox;
        public double[] StampMatrix; // [a b c d e f]
        // 外部批注映射提示
        public string Target = "";
        public string Note   = "";
        public string AnnotationId        = "";
        public string AnnotationRevision  = "";
        public string AnnotationSignature = "";
        public string Name                = "";
    }

    /// <summary>
    /// 批注画布几何：用户空间 → 画布的映射。
    /// </summary>
    public struct AnnotCanvasGeom
    {
        public readonly int    Rot;
        public readonly double PdfW, PdfH;   // 用户空间宽高
        public readonly double ScaleX, ScaleY;       // 缩放（canvas = userPt * s）
        public readonly double OriginX, OriginY;       // 用户原点偏移

        /// <summary>构造。rot 为 PDF /Rotate（0/90/180/270），pdfW/pdfH 为页面宽高，
        /// sx/sy 为当前缩放。</summary>
        public AnnotCanvasGeom(int rot, double pdfW, double pdfH, double sx, double sy)
        {
            // The origin offset is zero here, so user coordinates are mapped as if the visible box
            // started at (0,0).
            Rot  = rot; PdfW = pdfW; PdfH = pdfH; ScaleX = sx; ScaleY = sy; OriginX = 0; OriginY = 0;
        }

        /// <summary>带用户原点偏移的构造。</summary>
        public AnnotCanvasGeom(int rot, double pdfW, double pdfH, double sx, double sy, double ox, double oy)
        {
            Rot = rot; PdfW = pdfW; PdfH = pdfH; ScaleX = sx; ScaleY = sy; OriginX = ox; OriginY = oy;
        }

        /// <summary>平均缩放。</summary>
        public double AverageScale { get { return (ScaleX + ScaleY) / 2.0; } }

        /// <summary>用户空间点（减去原点偏移）→ 画布点。</summary>
        public Point ToCanvasPoint(double x, double y)
        {
            // Shifts by the origin before mapping, so a point at (OriginX, OriginY) maps as user
            // point (0,0) would. Rotation and scaling are left to MapPdfPointToCanvas.
            return PdfAnnotationImport.MapPdfPointToCanvas(Rot, x - OriginX, y - OriginY, PdfW, PdfH, ScaleX, ScaleY);
        }

        /// <summary>用户空间矩形 → 画布矩形。
        /// 减去原点偏移得到 0-based 用户空间再映射。</summary>
        public Rect ToCanvasRect(PdfAnnotEntry e)
        {
            // The edges are narrowed to float for MapBoundsUserToCanvas. That method treats Rot 1,
            // 2 and 3 as quarter turns and any other value as unrotated, and it returns a
            // rectangle with non-negative size.
            return PdfElementManager.MapBoundsUserToCanvas(Rot, (float)(e.Left - OriginX), (float)(e.Bottom - OriginY), (float)(e.Right - OriginX), (float)(e.Top - OriginY),
                                                           PdfW, PdfH, ScaleX, ScaleY);
        }

        /// <summary>画布矩形中心。</summary>
        public Point Center(PdfAnnotEntry e)
        {
            Rect b = ToCanvasRect(e);
            // Example: a canvas rect at (100,50) sized 100×50 gives the centre (150,75).
            return new Point(b.X + b.Width / 2.0, b.Y + b.Height / 2.0);
        }
    }

    /// <summary>外部批注与源位置的对应信息。</summary>
    public sealed class PdfAnnotSource
    {
        public int    Page;      // 0-based
        public int    Index;     // 页内索引
        public int    Subtype;   // PDF 子类型
        public string SubtypeName;
        public string Target;    // 外部批注 raw target
        public string Note;
        public double Left, Bottom, Right, Top; // 用户空间

        public PdfAnnotSource(PdfAnnotEntry e)
        {
            // Copies values at construction time, so later changes to the entry are not seen here.
            Page = e.Page; Index = e.Index; Subtype = e.Subtype; SubtypeName = e.SubtypeName;
            Target = e.Target; Note = e.Note;
            Left = e.Left; Bottom = e.Bottom; Right = e.Right; Top = e.Top;
        }
        public string Describe()
        {
            // Page and Index are 0-based and are shown plus one, so Page 0 with Index 2 reads as
            // page 1, item 3. The note part is appended only when Note is non-empty.
            return "外部批注「" + SubtypeName + "」→ " + Target + "（第 " + (Page + 1) + " 页第 " + (Index + 1) + " 条）" + (string.IsNullOrEmpty(Note) ? "" : "｜" + Note);
        }
    }
}
