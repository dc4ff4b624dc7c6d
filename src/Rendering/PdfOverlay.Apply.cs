using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TelraNia;
using TelraNia.Widgets;

namespace Rendering
{
    internal static partial class PdfOverlay
    {
        // Tiles the watermark over every page its scope matches, below the content unless the
        // spec says above; the drawing is the one the editor's vector export uses.
        public static OverlayResult ApplyWatermark(byte[] bytes, WatermarkSpec spec, string password)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            OverlayResult result = new OverlayResult();
            List<IDisposable> pending = new List<IDisposable>();
            SystemFontResolver.EnsureInstalled();
            try
            {
                using (PdfDocument doc = OpenForModify(bytes, password))
                {
                    int total = doc.PageCount;
                    for (int i = 0; i < total; i++)
                    {
                        if (!spec.AppliesToPage(i, total)) continue;
                        bool drawn = false;
                        try
                        {
                            using (XGraphics gfx = XGraphics.FromPdfPage(doc.Pages[i],
                                spec.AboveContent ? XGraphicsPdfPageOptions.Append : XGraphicsPdfPageOptions.Prepend))
                            {
                                double w = gfx.PageSize.Width, h = gfx.PageSize.Height;
                                if (w > 0 && h > 0)
                                    drawn = MainWindow.DrawWatermarkVec(gfx, new WatermarkVisual(spec, w, h, 1.0), 1.0, 1.0, pending);
                            }
                        }
                        catch { drawn = false; }
                        if (drawn) result.PagesApplied++; else result.PagesMissed++;
                    }
                    result.Bytes = Save(doc);
                }
            }
            finally
            {
                foreach (IDisposable d in pending) { try { d.Dispose(); } catch { } }
            }
            return result;
        }

        // Draws the stamp once into a bitmap (the visual's own rendering) and places it on every
        // page pagePred accepts (null = all), its matching corner at the anchor spot.
        public static OverlayResult ApplyStamp(byte[] bytes, StampVisual stamp, string anchor, double margin,
            Func<int, bool> pagePred, string password)
        {
            if (stamp == null) throw new ArgumentNullException("stamp");
            double fx, fy;
            if (!TryParseAnchor(anchor, out fx, out fy))
            {
                Point unused;
                throw new InvalidOperationException(ComputeAnchorPoint(anchor, 0, 0, 0, out unused));
            }
            OverlayResult result = new OverlayResult();
            double bw, bh;
            using (MemoryStream png = RenderStampPng(stamp, out bw, out bh))
            {
                if (png == null || !(bw > 0) || !(bh > 0))
                    throw new InvalidOperationException("The stamp could not be drawn (empty stamp or unreadable image).");
                using (XImage img = XImage.FromStream(png))
                using (PdfDocument doc = OpenForModify(bytes, password))
                {
                    for (int i = 0; i < doc.PageCount; i++)
                    {
                        if (pagePred != null && !pagePred(i)) continue;
                        bool drawn = false;
                        try
                        {
                            using (XGraphics gfx = XGraphics.FromPdfPage(doc.Pages[i], XGraphicsPdfPageOptions.Append))
                            {
                                double w = gfx.PageSize.Width, h = gfx.PageSize.Height;
                                Point p;
                                if (w > 0 && h > 0 && ComputeAnchorPoint(anchor, w, h, margin, out p) == null)
                                {
                                    gfx.DrawImage(img, new XRect(p.X - fx * bw, p.Y - fy * bh, bw, bh));
                                    drawn = true;
                                }
                            }
                        }
                        catch { drawn = false; }
                        if (drawn) result.PagesApplied++; else result.PagesMissed++;
                    }
                    result.Bytes = Save(doc);
                }
            }
            return result;
        }

        // 4× the point size, so the stamp stays sharp in print.
        const double StampRenderScale = 4.0;

        static MemoryStream RenderStampPng(StampVisual stamp, out double widthPt, out double heightPt)
        {
            widthPt = heightPt = 0;
            stamp.Center = new Point(0, 0);
            stamp.Render();
            Rect b = stamp.GetBounds();
            if (b.IsEmpty || !(b.Width > 0) || !(b.Height > 0) || stamp.Drawing == null) return null;
            widthPt = b.Width;
            heightPt = b.Height;
            int pw = Math.Max(1, (int)Math.Ceiling(b.Width * StampRenderScale));
            int ph = Math.Max(1, (int)Math.Ceiling(b.Height * StampRenderScale));
            DrawingVisual host = new DrawingVisual();
            using (DrawingContext dc = host.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(StampRenderScale, StampRenderScale));
                dc.PushTransform(new TranslateTransform(-b.X, -b.Y));
                dc.DrawDrawing(stamp.Drawing);
                dc.Pop();
                dc.Pop();
            }
            RenderTargetBitmap rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(host);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            MemoryStream ms = new MemoryStream();
            enc.Save(ms);
            ms.Position = 0;
            return ms;
        }

        static PdfDocument OpenForModify(byte[] bytes, string password)
        {
            if (!string.IsNullOrEmpty(password))
                return PdfReader.Open(new MemoryStream(bytes, false), password, PdfDocumentOpenMode.Modify);
            return PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Modify);
        }

        static byte[] Save(PdfDocument doc)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }
    }
}
