#if MAIN_WINDOW_COMPILES
// These tests run the page tools through the first commit's own code (PdfSplitter, PdfPageExtractor,
// PdfSecurityReader, TesseractRunner). That code compiles only once Localizer does, and Localizer
// needs ColorAlphaRow, which needs MainWindow: define MAIN_WINDOW_COMPILES (or drop this #if) when
// the whole program builds. They pass against the code as written (checked with stand-ins for the
// missing foundation types); on Linux they avoid Localizer, whose static fields are WPF types.
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfTools;
using Xunit;

namespace TelraNia.Tests
{
    public class PageToolsPendingTests
    {
        static PdfDocument MakeDoc(int pageCount, double w, double h) => PageToolsTests.MakeDoc(pageCount, w, h);
        static byte[] MakeRawPdf(int pageCount, double w, double h) => PageToolsTests.MakeRawPdf(pageCount, w, h);
        static byte[] Save(PdfDocument doc) => PageToolsTests.Save(doc);

        static PdfDocument Open(byte[] bytes, string password = null)
        {
            return password == null
                ? PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import)
                : PdfReader.Open(new MemoryStream(bytes), password, PdfDocumentOpenMode.Import);
        }

        [Fact]
        public void SplitPlanAndSplitCutEachSelectedPageInTwo()
        {
            byte[] src = MakeRawPdf(2, 600, 400);

            SplitResult plan = PdfSplitter.BuildSplitPlan(src, PdfSplitter.ModeLeftRight, 0.5, "", null);
            Assert.Null(plan.Error);
            Assert.Equal(2, plan.SourcePageCount);
            Assert.Equal(4, plan.OutputPageCount);
            Assert.Equal(300, plan.Pages[0].Cells[0].DisplayW, 3);

            ExportResult res = PdfSplitter.ExecuteSplit(src, plan, null, null);
            Assert.True(res.Error == null, res.Error + ": " + res.ErrorDetail);
            using (PdfDocument outDoc = Open(res.Bytes))
            {
                Assert.Equal(4, outDoc.PageCount);
                Assert.Equal(300, outDoc.Pages[1].MediaBox.Width, 3);
                Assert.Equal(400, outDoc.Pages[1].MediaBox.Height, 3);
                Assert.Equal(300, outDoc.Pages[1].MediaBox.X1, 3);
            }

            // Only page 2, cut top / bottom at 25 %: page 1 stays whole.
            ExportResult part = PdfSplitter.SplitPdf(src, PdfSplitter.ModeTopBottom, 0.25, "2", null, null);
            using (PdfDocument outDoc = Open(part.Bytes))
            {
                Assert.Equal(3, outDoc.PageCount);
                Assert.Equal(400, outDoc.Pages[0].MediaBox.Height, 3);
                Assert.Equal(100, outDoc.Pages[1].MediaBox.Height, 3);
                Assert.Equal(300, outDoc.Pages[2].MediaBox.Height, 3);
            }
        }

        [Fact]
        public void SplitRefusesABadRangeAndAFormPdf()
        {
            byte[] src = Save(MakeDoc(2, 600, 400));
            Assert.Equal(PdfSplitter.ErrRange, PdfSplitter.BuildSplitPlan(src, 0, 0.5, "1-x", null).Error);
            Assert.Equal(PdfSplitter.ErrEmptyRange, PdfSplitter.BuildSplitPlan(src, 0, 0.5, "5-9", null).Error);

            PdfDocument form = MakeDoc(1, 600, 400);
            form.Internals.Catalog.Elements["/AcroForm"] = new PdfDictionary(form);
            Assert.Equal(PdfSplitter.ErrAcroForm, PdfSplitter.BuildSplitPlan(Save(form), 0, 0.5, "", null).Error);
        }

        [Fact]
        public void PageExtractionKeepsTheBookmarksThatPointAtKeptPages()
        {
            PdfDocument doc = MakeDoc(3, 300, 200);
            doc.Outlines.Add("A", doc.Pages[0]);
            PdfOutline b = doc.Outlines.Add("B", doc.Pages[1]);
            b.Outlines.Add("B1", doc.Pages[2]);
            PdfOutline c = doc.Outlines.Add("C", doc.Pages[0]);
            c.Outlines.Add("C1", doc.Pages[2]);
            byte[] src = Save(doc);

            var r = Licensing.PdfPageExtractor.ExtractPagesDetailed(src, new List<int> { 2, 1 }, null);
            using (PdfDocument outDoc = Open(r.Bytes))
            {
                Assert.Equal(2, outDoc.PageCount);
                List<OutlineNode> nodes = OutlineHelper.ExtractOutlines(outDoc);
                // A (page 1) is gone, B keeps its child, C's page is gone but its child moves up.
                Assert.Equal(new[] { "B", "C1" }, nodes.ConvertAll(n => n.Title).ToArray());
                Assert.Equal(0, nodes[0].PageIndex);
                Assert.Equal("B1", nodes[0].Children[0].Title);
                Assert.Equal(1, nodes[0].Children[0].PageIndex);
                Assert.Equal(1, nodes[1].PageIndex);
            }
        }

        [Fact]
        public void AProtectionPlanAppliedOnSaveNeedsItsPasswordAndKeepsItsPermissions()
        {
            var plan = new PdfSecurityPlan
            {
                UserPassword = "open-me",
                OwnerPassword = "owner-pw",
                PermitPrint = false,
                PermitExtractContent = false,
                PermitModifyDocument = true,
                PermitAnnotations = true,
                PermitFormsFill = false,
                PermitAssembleDocument = false,
                PermitFullQualityPrint = false,
            };
            ExportResult res = PdfSplitter.SplitPdf(MakeRawPdf(1, 600, 400), 0, 0.5, "", null, plan);
            Assert.Null(res.Error);

            Assert.ThrowsAny<System.Exception>(() => Open(res.Bytes));
            using (PdfDocument opened = Open(res.Bytes, "open-me"))
                Assert.Equal(2, opened.PageCount);

            PdfSecurityReader read = PdfSecurityReader.Open(res.Bytes, "owner-pw");
            Assert.True(read.IsEncrypted);
            Assert.True(read.NeedsPasswordToOpen);
            Assert.True(read.PermissionsReadable);
            Assert.False(read.PermitPrint);
            Assert.False(read.PermitExtractContent);
            Assert.True(read.PermitModifyDocument);
            Assert.True(read.PermitAnnotations);
            Assert.True(PdfSecurityReader.VerifyPermissions(res.Bytes, plan, out string err), err);

            // Kept protection: the source's bits come back, and its open password stays needed.
            PdfSecurityPlan kept = PdfSecurityReader.BuildPlan(read, "open-me");
            Assert.Equal("open-me", kept.UserPassword);
            Assert.False(kept.PermitPrint);
            Assert.True(kept.PermitModifyDocument);
            Assert.Null(PdfSecurityReader.BuildPlan(read, ""));
        }

        [Fact]
        public void APermissionsOnlySourceIsKeptWithoutAnOpenPassword()
        {
            PdfDocument doc = MakeDoc(1, 300, 200);
            doc.SecuritySettings.OwnerPassword = "owner";
            doc.SecuritySettings.PermitExtractContent = false;
            byte[] src = Save(doc);

            PdfSecurityPlan plan = PdfSecurityReader.PlanFromSource(src, out PdfSecurityReader reader, out string error);
            Assert.Null(error);
            Assert.False(reader.NeedsPasswordToOpen);
            Assert.Equal("", plan.UserPassword);
            Assert.NotEqual("", plan.OwnerPassword);
            Assert.False(plan.PermitExtractContent);

            Assert.Null(PdfSecurityReader.PlanFromSource(Save(MakeDoc(1, 300, 200)), out reader, out error));
            Assert.Null(error);
            Assert.False(reader.IsEncrypted);
        }

        [Fact]
        public void TesseractTsvIsReadIntoLines()
        {
            string tsv =
                "level\tpage_num\tblock_num\tpar_num\tline_num\tword_num\tleft\ttop\twidth\theight\tconf\ttext\n" +
                "1\t1\t0\t0\t0\t0\t0\t0\t800\t600\t-1\t\n" +
                "4\t1\t1\t1\t1\t0\t10\t10\t200\t20\t-1\t\n" +
                "5\t1\t1\t1\t1\t1\t10\t10\t60\t20\t95.5\tHello\n" +
                "5\t1\t1\t1\t1\t2\t80\t10\t60\t20\t91\tworld\n" +
                "5\t1\t1\t1\t2\t1\t10\t40\t20\t20\t88\t版\n" +
                "5\t1\t1\t1\t2\t2\t30\t40\t20\t20\t87\t本\r\n" +
                "5\t1\t1\t1\t2\t3\t50\t40\t30\t20\t-1\t \n" +
                "5\t1\t2\t1\t1\t1\t10\t90\t30\t20\t80\t2.0\n";
            List<TesseractRunner.TsvWord> words = TesseractRunner.ReadTsvWords(tsv);
            Assert.Equal(5, words.Count);
            Assert.Equal(80, words[1].Left);
            Assert.Equal("Hello world\n版本\n2.0", TesseractRunner.JoinLines(words, out int lines));
            Assert.Equal(3, lines);
        }
    }
}
#endif
