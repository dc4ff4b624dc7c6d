/*
 * Builds a three-page PDF in memory with PdfSharp and checks WatermarkCleaner against it. The scan
 * should offer only the image drawn at the same place on every page. Cleaning with that item's key
 * should strip its Do operators from all pages and leave the other image in place. Cleaning bytes
 * that differ from the scanned ones must be refused. Each test builds a fresh document, and Image
 * registers a one-pixel grey image object that pages share by reference.
 */
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfTools;
using Xunit;

namespace TelraNia.Tests
{
    public class WatermarkCleanupTests
    {
        // Three pages that draw one shared image XObject at the same place, and one other image
        // drawn on the first page only.
        private static byte[] MakeStampedPdf()
        {
            using (var doc = new PdfDocument())
            {
                // Every page's /Wm entry points at the same indirect object, and that sharing
                // makes the stamp a repeat.
                PdfDictionary stamp = Image(doc), photo = Image(doc);
                for (int i = 0; i < 3; i++)
                {
                    PdfPage page = doc.AddPage();
                    var xobjects = new PdfDictionary(doc);
                    xobjects.Elements["/Wm"] = stamp.Reference;
                    // The matrix 120 0 0 60 200 300 scales the unit square to 120 by 60 and moves
                    // it to (200, 300), which is why the scan reports RectX 200 and RectY 300.
                    string ops = "q 120 0 0 60 200 300 cm /Wm Do Q\n";
                    if (i == 0) { xobjects.Elements["/Ph"] = photo.Reference; ops += "q 50 0 0 50 40 40 cm /Ph Do Q\n"; }
                    // The resource names /Wm and /Ph must match the names the Do operators use in
                    // the content stream.
                    page.Resources.Elements["/XObject"] = xobjects;
                    page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(ops));
                }
                // Passing false to Save leaves the MemoryStream open, so ToArray can still read
                // it.
                using (var ms = new MemoryStream()) { doc.Save(ms, false); return ms.ToArray(); }
            }
        }

        private static PdfDictionary Image(PdfDocument doc)
        {
            var img = new PdfDictionary(doc);
            img.Elements["/Type"] = new PdfName("/XObject");
            img.Elements["/Subtype"] = new PdfName("/Image");
            img.Elements["/Width"] = new PdfInteger(1);
            img.Elements["/Height"] = new PdfInteger(1);
            img.Elements["/ColorSpace"] = new PdfName("/DeviceGray");
            img.Elements["/BitsPerComponent"] = new PdfInteger(8);
            // The stream holds one byte, one 8-bit grey sample for the 1 by 1 image.
            img.CreateStream(new byte[] { 128 });
            // Adding the image as an indirect object gives it the Reference that the pages point
            // to.
            doc.Internals.AddObject(img);
            return img;
        }

        [Fact]
        public void RepeatedImageIsFoundAndRemovedFromEveryPage()
        {
            byte[] pdf = MakeStampedPdf();
            AuditReport scan = WatermarkCleaner.ScanWatermarks(pdf);
            Assert.Null(scan.Error);
            Assert.Equal(3, scan.PageCount);
            // The photo on one page of three is not a repeat, so only the stamp is offered.
            ReportItem item = Assert.Single(scan.Items);
            Assert.Equal("image", item.Kind);
            Assert.Equal(3, item.PageCount);
            Assert.Equal(200, item.RectX, 1);
            Assert.Equal(300, item.RectY, 1);

            SanitizeResult clean = WatermarkCleaner.CleanWatermarks(pdf, scan, new[] { item.Key });
            Assert.Null(clean.Error);
            // Three removals means one stamp Do per page.
            Assert.Equal(3, clean.RemovedImageOps);
            Assert.Empty(WatermarkCleaner.ScanWatermarks(clean.Bytes).Items);
            // The pages' content streams are decoded and joined, so the test can check that /Wm is
            // gone while /Ph remains.
            using (PdfDocument doc = PdfReader.Open(new MemoryStream(clean.Bytes), PdfDocumentOpenMode.Import))
            {
                Assert.Equal(3, doc.PageCount);
                string first = Encoding.ASCII.GetString(doc.Pages[0].Contents.Elements.OfType<PdfReference>()
                    .Select(r => ((PdfDictionary)r.Value).Stream.UnfilteredValue).SelectMany(b => b).ToArray());
                Assert.DoesNotContain("/Wm Do", first);
                Assert.Contains("/Ph Do", first);
            }
        }

        [Fact]
        public void CleaningWithAReportOfOtherBytesIsRefused()
        {
            byte[] pdf = MakeStampedPdf();
            AuditReport scan = WatermarkCleaner.ScanWatermarks(pdf);
            // The appended PDF comment changes only the bytes, not the pages, so this refusal
            // shows the report is tied to the exact input it scanned.
            byte[] other = MakeStampedPdf().Concat(Encoding.ASCII.GetBytes("\n% changed\n")).ToArray();
            SanitizeResult clean = WatermarkCleaner.CleanWatermarks(other, scan, new[] { scan.Items[0].Key });
            Assert.NotNull(clean.Error);
            Assert.Null(clean.Bytes);
        }
    }
}
