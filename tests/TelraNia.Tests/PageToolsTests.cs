/*
 * Tests the PDFsharp-based page tools: cutting pages in two, extracting pages along with their
 * bookmarks, applying and reading back protection plans, reading Tesseract TSV output, writing
 * bookmarks under guards, cleaning OCR text and looking up page sizes. MakeRawPdf writes a minimal
 * PDF by hand. MakeDoc opens that file in modify mode for tests that add bookmarks, security or a
 * form entry, and Save turns the document back into bytes. Open reads results in import mode, with
 * a password when one is needed. PdfiumTests reuses MakeDoc and Save.
 */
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
            // Modify mode lets callers change the document and then write it out with Save.
            return PdfReader.Open(new MemoryStream(MakeRawPdf(pageCount, w, h)), PdfDocumentOpenMode.Modify);
        }

        /// <summary>
        /// The same file written by hand: PDFsharp's own writer adds XMP metadata, whose loss note
        /// goes through Localizer, which needs WPF.
        /// </summary>
        internal static byte[] MakeRawPdf(int pageCount, double w, double h)
        {
            // An object's number is its list position plus one: the catalog is 1, and the page
            // tree is 2. The page tree starts as a null placeholder and is filled in after the
            // loop, once the kids are known.
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
            var kids = new StringBuilder();
            for (int i = 0; i < pageCount; i++)
            {
                // Each page takes two objects, the page and its content stream. For the first page
                // objs.Count is 2, so the page is object 3 and its contents object 4.
                int page = objs.Count + 1;
                // The content sets a blue stroke 2 pt wide and draws one line from (10,10) to
                // (w-10,h-10), so every page has content.
                string ops = "0 0 1 RG 2 w 10 10 m " + (w - 10) + " " + (h - 10) + " l S";
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + w + " " + h + "] /Contents " + (page + 1) + " 0 R >>");
                // /Length has to match the stream's size. The operators are ASCII, so the
                // character count equals the byte count.
                objs.Add("<< /Length " + ops.Length + " >>\nstream\n" + ops + "\nendstream");
                kids.Append(page).Append(" 0 R ");
            }
            objs[1] = "<< /Type /Pages /Kids [" + kids + "] /Count " + pageCount + " >>";
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                // Each offset is taken before its object is written, giving the byte position the
                // xref table needs. This holds because the whole file is ASCII.
                offsets.Add(sb.Length);
                sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = sb.Length;
            // Entry 0 is the free-list head. Each following entry is the object's 10-digit offset
            // in the fixed 20-byte row format.
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            // startxref points at the position where the xref keyword begins.
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        internal static byte[] Save(PdfDocument doc)
        {
            using (var ms = new MemoryStream())
            {
                // Passing false leaves the stream open for ToArray; the using block disposes it.
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }

        static PdfDocument Open(byte[] bytes, string password = null)
        {
            // Import mode is enough for reading results, and the password overload is used only
            // when a password is given.
            return password == null
                ? PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import)
                : PdfReader.Open(new MemoryStream(bytes), password, PdfDocumentOpenMode.Import);
        }

        [Fact]
        public void SplitPlanAndSplitCutEachSelectedPageInTwo()
        {
            byte[] src = MakeRawPdf(2, 600, 400);

            // Left/right mode at 0.5 with an empty range takes every page. A 600 pt page gives two
            // 300 pt cells, so 2 pages become 4.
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
                // Output page 1 is the right half of the first source page: its MediaBox starts at
                // X1 = 300 and keeps the full 400 pt height.
                Assert.Equal(300, outDoc.Pages[1].MediaBox.Width, 3);
                Assert.Equal(400, outDoc.Pages[1].MediaBox.Height, 3);
                Assert.Equal(300, outDoc.Pages[1].MediaBox.X1, 3);
            }

            // Only page 2, cut top / bottom at 25 %: page 1 stays whole.
            ExportResult part = PdfSplitter.SplitPdf(src, PdfSplitter.ModeTopBottom, 0.25, "2", null, null);
            using (PdfDocument outDoc = Open(part.Bytes))
            {
                // Only page 2 is cut, so there are 3 pages: the whole first page (400 high), then
                // 25 % of 400 = 100, then the remaining 300.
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
            // "1-x" cannot be parsed and gives ErrRange. "5-9" parses but lies beyond 2 pages, so
            // it selects nothing and gives ErrEmptyRange.
            Assert.Equal(PdfSplitter.ErrRange, PdfSplitter.BuildSplitPlan(src, 0, 0.5, "1-x", null).Error);
            Assert.Equal(PdfSplitter.ErrEmptyRange, PdfSplitter.BuildSplitPlan(src, 0, 0.5, "5-9", null).Error);

            PdfDocument form = MakeDoc(1, 600, 400);
            // An empty /AcroForm dictionary in the catalog is enough for the plan to refuse the
            // file.
            form.Internals.Catalog.Elements["/AcroForm"] = new PdfDictionary(form);
            Assert.Equal(PdfSplitter.ErrAcroForm, PdfSplitter.BuildSplitPlan(Save(form), 0, 0.5, "", null).Error);
        }

        [Fact]
        public void PageExtractionKeepsTheBookmarksThatPointAtKeptPages()
        {
            // Outline tree: A to page 1; B to page 2 with child B1 to page 3; C to page 1 with
            // child C1 to page 3.
            PdfDocument doc = MakeDoc(3, 300, 200);
            doc.Outlines.Add("A", doc.Pages[0]);
            PdfOutline b = doc.Outlines.Add("B", doc.Pages[1]);
            b.Outlines.Add("B1", doc.Pages[2]);
            PdfOutline c = doc.Outlines.Add("C", doc.Pages[0]);
            c.Outlines.Add("C1", doc.Pages[2]);
            byte[] src = Save(doc);

            // Indexes are given as 2 then 1, yet the asserts below show source index 1 becoming
            // output page 0 and index 2 becoming page 1.
            var r = Licensing.PdfPageExtractor.ExtractPagesDetailed(src, new List<int> { 2, 1 }, null);
            using (PdfDocument outDoc = Open(r.Bytes))
            {
                Assert.Equal(2, outDoc.PageCount);
                List<OutlineNode> nodes = OutlineHelper.ExtractOutlines(outDoc);
                // A (page 1) is gone, B keeps its child, C's page is gone but its child moves up.
                Assert.Equal(new[] { "B", "C1" }, nodes.ConvertAll(n => n.Title).ToArray());
                // B pointed at source index 1, now 0. B1 and C1 pointed at source index 2, now 1.
                Assert.Equal(0, nodes[0].PageIndex);
                Assert.Equal("B1", nodes[0].Children[0].Title);
                Assert.Equal(1, nodes[0].Children[0].PageIndex);
                Assert.Equal(1, nodes[1].PageIndex);
            }
        }

        [Fact]
        public void AProtectionPlanAppliedOnSaveNeedsItsPasswordAndKeepsItsPermissions()
        {
            // An open password, an owner password and a mix of allowed and denied permissions, so
            // that both states can be read back.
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
            // Cutting the one-page file gives two pages, and the plan encrypts the result when it
            // is saved.
            ExportResult res = PdfSplitter.SplitPdf(MakeRawPdf(1, 600, 400), 0, 0.5, "", null, plan);
            Assert.Null(res.Error);

            // Without the open password the result must fail to open.
            Assert.ThrowsAny<System.Exception>(() => Open(res.Bytes));
            using (PdfDocument opened = Open(res.Bytes, "open-me"))
                Assert.Equal(2, opened.PageCount);

            // Opening with the owner password is what makes the permission bits readable.
            PdfSecurityReader read = PdfSecurityReader.Open(res.Bytes, "owner-pw");
            Assert.True(read.IsEncrypted);
            Assert.True(read.NeedsPasswordToOpen);
            Assert.True(read.PermissionsReadable);
            Assert.False(read.PermitPrint);
            Assert.False(read.PermitExtractContent);
            Assert.True(read.PermitModifyDocument);
            Assert.True(read.PermitAnnotations);
            // VerifyPermissions checks the saved bits against the plan and puts the reason in err
            // when they differ.
            Assert.True(PdfSecurityReader.VerifyPermissions(res.Bytes, plan, out string err), err);

            // Kept protection: the source's bits come back, and its open password stays needed.
            PdfSecurityPlan kept = PdfSecurityReader.BuildPlan(read, "open-me");
            Assert.Equal("open-me", kept.UserPassword);
            Assert.False(kept.PermitPrint);
            Assert.True(kept.PermitModifyDocument);
            // An empty open password gives no plan.
            Assert.Null(PdfSecurityReader.BuildPlan(read, ""));
        }

        [Fact]
        public void APermissionsOnlySourceIsKeptWithoutAnOpenPassword()
        {
            // Only an owner password is set, so the file is encrypted for its permissions yet
            // opens without a password.
            PdfDocument doc = MakeDoc(1, 300, 200);
            doc.SecuritySettings.OwnerPassword = "owner";
            doc.SecuritySettings.PermitExtractContent = false;
            byte[] src = Save(doc);

            // The plan from this source keeps its permission bits, has an empty open password and
            // still carries an owner password.
            PdfSecurityPlan plan = PdfSecurityReader.PlanFromSource(src, out PdfSecurityReader reader, out string error);
            Assert.Null(error);
            Assert.False(reader.NeedsPasswordToOpen);
            Assert.Equal("", plan.UserPassword);
            Assert.NotEqual("", plan.OwnerPassword);
            Assert.False(plan.PermitExtractContent);

            // An unencrypted source gives a null plan with no error, so null here means nothing to
            // keep rather than a failure.
            Assert.Null(PdfSecurityReader.PlanFromSource(Save(MakeDoc(1, 300, 200)), out reader, out error));
            Assert.Null(error);
            Assert.False(reader.IsEncrypted);
        }

        [Fact]
        public void TesseractTsvIsReadIntoLines()
        {
            // In Tesseract's TSV, level 5 rows are words, while the level 1 and level 4 rows hold
            // no text. One word row has a blank text with confidence -1, and one ends in \r\n, so
            // trailing carriage returns must not reach the text.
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
            // Six word rows minus the blank one leave 5 words.
            List<TesseractRunner.TsvWord> words = TesseractRunner.ReadTsvWords(tsv);
            Assert.Equal(5, words.Count);
            Assert.Equal(80, words[1].Left);
            // Words on the same line are joined by a space, except that the two CJK words join
            // with none. A new line starts where line_num changes (1 to 2) or the block changes
            // (block 2 holds "2.0"), giving 3 lines.
            Assert.Equal("Hello world\n版本\n2.0", TesseractRunner.JoinLines(words, out int lines));
            Assert.Equal(3, lines);
        }

        [Fact]
        public void BookmarksOutsideTheDocumentOrTooDeepAreReportedNotWritten()
        {
            // A chain 20 nodes deep, each node the only child of the one before, all pointing at
            // page 0.
            var deep = new OutlineNode("0", 0) { Target = OutlineTarget.Page };
            OutlineNode at = deep;
            for (int i = 1; i < 20; i++) { var n = new OutlineNode(i.ToString(), 0); at.Children.Add(n); at = n; }
            // "gone" targets page index 7 in a one-page document.
            var nodes = new List<OutlineNode> { new OutlineNode("gone", 7), deep };
            var report = new ImportReport();
            // The return value is how many nodes were written. Of 21 nodes, "gone" is dropped for
            // its target and 4 of the deepest nodes by the guard, leaving 20 - 4 = 16.
            Assert.Equal(16, OutlineHelper.WriteOutlines(MakeDoc(1, 300, 200), nodes, 1, report));
            Assert.Equal(1, report.DroppedBadTarget);
            Assert.Equal(4, report.DroppedByGuard);
        }

        [Fact]
        public void OcrTextIsCleanedAndNoiseIsRecognised()
        {
            // Spaces between CJK characters are removed, other runs of spaces collapse to one,
            // lines are trimmed, CRLF becomes \n and blank lines are dropped.
            Assert.Equal("识别结果 ok\nline two", OcrTextCleaner.Clean("  识 别  结果 ok \r\n\r\n line   two "));
            // Text made only of punctuation and bars counts as noise; a word with a digit does
            // not.
            Assert.True(OcrTextCleaner.IsNoiseOnly(OcrTextCleaner.Clean(" .,-— \n | ")));
            Assert.False(OcrTextCleaner.IsNoiseOnly("页 3"));
        }

        [Fact]
        public void PageSizesFallBackToA4()
        {
            // The lowercase id is accepted. The width is 297 mm at 72 pt per 25.4 mm, about 841.89
            // pt.
            PageSizes.GetPageSizePoints("a3", 0, 0, out double w, out double h);
            Assert.Equal(297 * 72 / 25.4, w, 3);
            // An unknown id normalizes to A4.
            Assert.Equal("A4", PageSizes.NormalizeId("B17"));
            // The 5 by 5 custom size is not taken, and the width falls back to A4's 210 mm.
            PageSizes.GetPageSizePoints(PageSizes.CustomId, 5, 5, out w, out h);
            Assert.Equal(210 * 72 / 25.4, w, 3);
        }
    }
}
