/*
 * Opens a PDF from bytes for modification, draws a watermark or stamp on each selected page with
 * the editor's vector drawing routines, and returns the saved bytes with counts of pages drawn and
 * pages missed. The drawing routines may add disposables to the pending list. These are released
 * only after the document has been saved, in a finally block, so a failure still releases them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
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
            // Font resolution is set up before any page draws text.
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
                                // A page with no width or height is left undrawn and counted as
                                // missed.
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

        // Places the stamp on every page pagePred accepts (null = all), the matching corner of its
        // box at the anchor spot, and draws it as the editor's vector export does.
        public static OverlayResult ApplyStamp(byte[] bytes, StampVisual stamp, string anchor, double margin,
            Func<int, bool> pagePred, string password)
        {
            if (stamp == null) throw new ArgumentNullException("stamp");
            double fx, fy;
            // An anchor that does not parse aborts before the document is opened, and the
            // exception message is the text ComputeAnchorPoint returns for that anchor.
            if (!TryParseAnchor(anchor, out fx, out fy))
            {
                Point unused;
                throw new InvalidOperationException(ComputeAnchorPoint(anchor, 0, 0, 0, out unused));
            }
            OverlayResult result = new OverlayResult();
            List<IDisposable> pending = new List<IDisposable>();
            SystemFontResolver.EnsureInstalled();
            // The stamp is centred at the origin first, so the bounds b are offsets from the
            // centre and can be reused on every page.
            stamp.Center = new Point(0, 0);
            Rect b = stamp.GetBounds();
            try
            {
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
                                    // Moves the centre so that point (fx, fy) of the box, as
                                    // fractions of its size, lands on p. For example, with fx = fy
                                    // = 1, b = (-50, -20, 100, 40) and p = (500, 700), the centre
                                    // becomes (450, 680), so the box spans 400..500 by 660..700
                                    // and its far corner sits on p.
                                    stamp.Center = new Point(p.X - fx * b.Width - b.X, p.Y - fy * b.Height - b.Y);
                                    drawn = MainWindow.DrawStampVec(gfx, stamp, 1.0, 1.0, pending);
                                }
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

        static PdfDocument OpenForModify(byte[] bytes, string password)
        {
            if (!string.IsNullOrEmpty(password))
                return PdfReader.Open(new MemoryStream(bytes, false), password, PdfDocumentOpenMode.Modify);
            // The stream is read-only; edits are kept in the document and written out by Save.
            return PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Modify);
        }

        static byte[] Save(PdfDocument doc)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Passing false leaves the memory stream open, so ToArray can still read it.
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }
    }
}
