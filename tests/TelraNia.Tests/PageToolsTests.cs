using System.Collections.Generic;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfTools;
using Xunit;

namespace TelraNia.Tests
{
    public class PageToolsTests
    {
        /// <summary>A PDF of pageCount pages (w × h pt), each with a line so it has content.</summary>
        internal static PdfDocument MakeDoc(int pageCount, double w, double h)
        {
            return PdfReader.Open(new MemoryStream(MakeRawPdf(pageCount, w, h)), PdfDocumentOpenMode.Modify);
        }

        /// <summary>
        /// The same file written by hand: PDFsharp's own writer adds XMP metadata, whose loss note
        /// goes through Localizer, which needs WPF.
        /// </summary>
        internal static byte[] MakeRawPdf(int pageCount, double w, double h)
        {
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
            var kids = new StringBuilder();
            for (int i = 0; i < pageCount; i++)
            {
                int page = objs.Count + 1;
                string ops = "0 0 1 RG 2 w 10 10 m " + (w - 10) + " " + (h - 10) + " l S";
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + w + " " + h + "] /Contents " + (page + 1) + " 0 R >>");
                objs.Add("<< /Length " + ops.Length + " >>\nstream\n" + ops + "\nendstream");
                kids.Append(page).Append(" 0 R ");
            }
            objs[1] = "<< /Type /Pages /Kids [" + kids + "] /Count " + pageCount + " >>";
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                offsets.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        internal static byte[] Save(PdfDocument doc)
        {
            using (var ms = new MemoryStream())
            {
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }

        static PdfDocument Open(byte[] bytes)
        {
            return PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
        }

        /// <summary>
        /// Page extraction's outline step (PdfPageExtractor: extract, prune to the kept pages with
        /// their new numbers, write): bookmarks on dropped pages go, their kept children move up.
        /// </summary>
        [Fact]
        public void ExtractedPagesKeepTheBookmarksThatPointAtThem()
        {
            PdfDocument doc = MakeDoc(3, 300, 200);
            doc.Outlines.Add("A", doc.Pages[0]);
            PdfOutline b = doc.Outlines.Add("B", doc.Pages[1]);
            b.Outlines.Add("B1", doc.Pages[2]);
            PdfOutline c = doc.Outlines.Add("C", doc.Pages[0]);
            c.Outlines.Add("C1", doc.Pages[2]);
            PdfDocument src = Open(Save(doc));

            List<OutlineNode> nodes = OutlineHelper.ExtractOutlines(src);
            Assert.Equal(5, OutlineHelper.CountOutlines(nodes));
            var map = new Dictionary<int, int> { { 1, 0 }, { 2, 1 } };
            OutlineHelper.PruneUnmappedOutlines(nodes, p => map.TryGetValue(p, out int to) ? to : (int?)null);
            var dst = new PdfDocument();
            dst.AddPage(src.Pages[1]);
            dst.AddPage(src.Pages[2]);
            Assert.Equal(3, OutlineHelper.WriteOutlines(dst, nodes, dst.PageCount));

            List<OutlineNode> back = OutlineHelper.ExtractOutlines(Open(Save(dst)));
            Assert.Equal(new[] { "B", "C1" }, back.ConvertAll(n => n.Title).ToArray());
            Assert.Equal(0, back[0].PageIndex);
            Assert.Equal("B1", back[0].Children[0].Title);
            Assert.Equal(1, back[0].Children[0].PageIndex);
            Assert.Equal(1, back[1].PageIndex);
        }

        [Fact]
        public void BookmarksOutsideTheDocumentOrTooDeepAreReportedNotWritten()
        {
            var deep = new OutlineNode("0", 0) { Target = OutlineTarget.Page };
            OutlineNode at = deep;
            for (int i = 1; i < 20; i++) { var n = new OutlineNode(i.ToString(), 0); at.Children.Add(n); at = n; }
            var nodes = new List<OutlineNode> { new OutlineNode("gone", 7), deep };
            var report = new ImportReport();
            Assert.Equal(16, OutlineHelper.WriteOutlines(MakeDoc(1, 300, 200), nodes, 1, report));
            Assert.Equal(1, report.DroppedBadTarget);
            Assert.Equal(4, report.DroppedByGuard);
        }

        [Fact]
        public void OcrTextIsCleanedAndNoiseIsRecognised()
        {
            Assert.Equal("识别结果 ok\nline two", OcrTextCleaner.Clean("  识 别  结果 ok \r\n\r\n line   two "));
            Assert.True(OcrTextCleaner.IsNoiseOnly(OcrTextCleaner.Clean(" .,-— \n | ")));
            Assert.False(OcrTextCleaner.IsNoiseOnly("页 3"));
        }

        [Fact]
        public void PageSizesFallBackToA4()
        {
            PageSizes.GetPageSizePoints("a3", 0, 0, out double w, out double h);
            Assert.Equal(297 * 72 / 25.4, w, 3);
            Assert.Equal("A4", PageSizes.NormalizeId("B17"));
            PageSizes.GetPageSizePoints(PageSizes.CustomId, 5, 5, out w, out h);
            Assert.Equal(210 * 72 / 25.4, w, 3);
        }
    }
}
