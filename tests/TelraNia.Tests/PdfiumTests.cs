/*
 * Drives pdfium through PdfNativeApi and the program's own helpers to check opening, reading text,
 * editing and saving PDFs natively. The static constructor starts the library once, before any
 * test in the class runs. Test files are built with PDFsharp by MakePdf and MakeImageAndAnnotPdf.
 * NativeDoc passes bytes through PdfProcessor.CompactPdf, pins them and opens them in pdfium.
 * Tests load pages from its handle, change objects, save with SaveToBytes and reopen the result to
 * see that changes stick. Other tests check CompactPdf and HasSignature on raw bytes, with
 * WithIncrementalUpdate appending a second revision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfTools;
using Xunit;

namespace TelraNia.Tests
{
    /// <summary>Opens, reads and saves PDFs through pdfium (libpdfium.so from bblanchon.PDFium.Linux).</summary>
    public class PdfiumTests
    {
        /// <summary>
        /// Every FPDF call needs the library started, and a static constructor runs once before the
        /// class is first used.
        /// </summary>
        static PdfiumTests() => PdfNativeApi.FPDF_InitLibrary();

        /// <summary>A PDF with one page per text, each drawn in Helvetica (no font files needed).</summary>
        internal static byte[] MakePdf(string userPassword, params string[] pageTexts)
        {
            var doc = new PdfDocument();
            // A single Helvetica Type1 font object, one of the standard 14 fonts, shared by
            // reference from every page, so no font program is embedded.
            var font = new PdfDictionary(doc);
            font.Elements.SetName("/Type", "/Font");
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", "/Helvetica");
            font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
            doc.Internals.AddObject(font);
            foreach (string text in pageTexts)
            {
                PdfPage page = doc.AddPage();
                page.Width = PdfSharp.Drawing.XUnit.FromPoint(300);
                page.Height = PdfSharp.Drawing.XUnit.FromPoint(200);
                var fonts = new PdfDictionary(doc);
                fonts.Elements["/F1"] = font.Reference;
                page.Resources.Elements["/Font"] = fonts;
                // The text goes at (20,150) in 12 pt, with a blue 2 pt line below it. The text is
                // placed raw inside parentheses and encoded as ASCII, so it has to be plain ASCII
                // with no parentheses or backslashes.
                string ops = "BT /F1 12 Tf 20 150 Td (" + text + ") Tj ET 0 0 1 RG 2 w 20 40 m 280 40 l S";
                page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(ops));
            }
            // A null password leaves the file unencrypted. Otherwise the owner password is derived
            // so that it differs from the user password.
            if (userPassword != null)
            {
                doc.SecuritySettings.UserPassword = userPassword;
                doc.SecuritySettings.OwnerPassword = userPassword + "-owner";
            }
            using (var ms = new MemoryStream())
            {
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }

        /// <summary>One 300×300 page: a 2×2 RGB image, a horizontal and a diagonal stroked line and two square annotations.</summary>
        private static byte[] MakeImageAndAnnotPdf()
        {
            var doc = new PdfDocument();
            var img = new PdfDictionary(doc);
            img.Elements.SetName("/Type", "/XObject");
            img.Elements.SetName("/Subtype", "/Image");
            img.Elements.SetInteger("/Width", 2);
            img.Elements.SetInteger("/Height", 2);
            img.Elements.SetName("/ColorSpace", "/DeviceRGB");
            img.Elements.SetInteger("/BitsPerComponent", 8);
            // Two rows of two pixels at three 8-bit components each is 12 bytes, with no row
            // padding.
            img.CreateStream(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 });
            doc.Internals.AddObject(img);
            PdfPage page = doc.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(300);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(300);
            var xo = new PdfDictionary(doc);
            xo.Elements["/Im1"] = img.Reference;
            page.Resources.Elements["/XObject"] = xo;
            // cm maps the unit image to a 50 by 50 square at (100,200). Then come two paths, one
            // horizontal at y = 40 and one diagonal from (10,250) to (100,290), both using the
            // blue 2 pt stroke set once.
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(
                "q 50 0 0 50 100 200 cm /Im1 Do Q 0 0 1 RG 2 w 20 40 m 280 40 l S 10 250 m 100 290 l S"));
            var annots = new PdfArray(doc);
            // The first rect lists its corners reversed (50,60 then 10,10); the second is in
            // normal order.
            foreach (var r in new[] { new[] { 50.0, 60, 10, 10 }, new[] { 100.0, 100, 120, 130 } })
            {
                var annot = new PdfDictionary(doc);
                annot.Elements.SetName("/Type", "/Annot");
                annot.Elements.SetName("/Subtype", "/Square");
                annot.Elements["/Rect"] = new PdfArray(doc, new PdfReal(r[0]), new PdfReal(r[1]), new PdfReal(r[2]), new PdfReal(r[3]));
                doc.Internals.AddObject(annot);
                annots.Elements.Add(annot.Reference);
            }
            page.Elements["/Annots"] = annots;
            using (var ms = new MemoryStream())
            {
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns the object of the given type that comes after skip earlier matches, or
        /// IntPtr.Zero when there is none. skip-- compares before it decrements: with skip 1, the
        /// first match sees 1 and leaves 0, and the second match is returned.
        /// </summary>
        private static IntPtr FirstOfType(IntPtr page, int type, int skip = 0)
        {
            for (int i = 0; i < PdfNativeApi.FPDFPage_CountObjects(page); i++)
            {
                IntPtr o = PdfNativeApi.FPDFPage_GetObject(page, i);
                if (PdfNativeApi.FPDFPageObj_GetType(o) == type && skip-- == 0) return o;
            }
            return IntPtr.Zero;
        }

        /// <summary>A pdfium document over pinned bytes, closed with the pin.</summary>
        private sealed class NativeDoc : IDisposable
        {
            /// <summary>
            /// pdfium reads the document from this memory while it is open, so Dispose frees the
            /// pin only after closing the document.
            /// </summary>
            private GCHandle _pin;
            public IntPtr Handle;
            public uint Error;

            /// <summary>Opens the way PdfElementManager.Load does: PdfProcessor.CompactPdf first, then pdfium.</summary>
            public NativeDoc(byte[] bytes, string password)
            {
                // CompactPdf gives null when it leaves the file as it is, in which case the
                // original bytes are kept. Whichever array results is the one pinned and measured.
                bytes = PdfProcessor.CompactPdf(bytes, password) ?? bytes;
                _pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                Handle = PdfNativeApi.FPDF_LoadMemDocument_Ptr(_pin.AddrOfPinnedObject(), bytes.Length, password);
                // A zero handle means the load failed; the error is read at once, before any other
                // pdfium call can replace it.
                if (Handle == IntPtr.Zero) Error = PdfNativeApi.FPDF_GetLastError();
            }

            /// <summary>The page's text as the program reads it (PdfTextPage.ReadChars).</summary>
            public string PageText(int index)
            {
                // The text page is closed before the page it came from, in the finally block, even
                // if reading throws.
                IntPtr page = PdfNativeApi.FPDF_LoadPage(Handle, index);
                IntPtr tp = PdfNativeApi.FPDFText_LoadPage(page);
                try
                {
                    return new string(PdfTextPage.ReadChars(tp, PdfNativeApi.FPDFText_CountChars(tp)));
                }
                finally
                {
                    PdfNativeApi.FPDFText_ClosePage(tp);
                    PdfNativeApi.FPDF_ClosePage(page);
                }
            }

            public void Dispose()
            {
                // Closing the document comes before freeing the pin. After one call Handle is zero
                // and the pin is no longer allocated, so a second call does nothing.
                if (Handle != IntPtr.Zero) PdfNativeApi.FPDF_CloseDocument(Handle);
                Handle = IntPtr.Zero;
                if (_pin.IsAllocated) _pin.Free();
            }
        }

        [Fact]
        public void ATwoPagePdfOpensWithItsPageCountAndText()
        {
            byte[] pdf = MakePdf(null, "First page text", "Second page text");
            using (var doc = new NativeDoc(pdf, null))
            {
                Assert.NotEqual(IntPtr.Zero, doc.Handle);
                Assert.Equal(2, PdfNativeApi.FPDF_GetPageCount(doc.Handle));
                Assert.Equal("First page text", doc.PageText(0));
                Assert.Equal("Second page text", doc.PageText(1));
            }
        }

        [Fact]
        public void AWrongPasswordGivesThePasswordError()
        {
            byte[] pdf = MakePdf("secret", "Locked");
            // A wrong password gives a zero handle and the password error, and Dispose still frees
            // the pin.
            using (var wrong = new NativeDoc(pdf, "guess"))
            {
                Assert.Equal(IntPtr.Zero, wrong.Handle);
                Assert.Equal(PdfNativeApi.FPDF_ERR_PASSWORD, wrong.Error);
            }
            using (var right = new NativeDoc(pdf, "secret"))
                Assert.Equal("Locked", right.PageText(0));
        }

        [Fact]
        public void AnEditedPageRoundTripsThroughSaveToBytes()
        {
            byte[] pdf = MakePdf(null, "Old words", "Page two");
            byte[] saved;
            using (var doc = new NativeDoc(pdf, null))
            {
                IntPtr page = PdfNativeApi.FPDF_LoadPage(doc.Handle, 0);
                try
                {
                    // The loop keeps the last text object it finds; the page has only one.
                    IntPtr text = IntPtr.Zero;
                    for (int i = 0; i < PdfNativeApi.FPDFPage_CountObjects(page); i++)
                    {
                        IntPtr o = PdfNativeApi.FPDFPage_GetObject(page, i);
                        if (PdfNativeApi.FPDFPageObj_GetType(o) == PdfNativeApi.FPDF_PAGEOBJ_TEXT) text = o;
                    }
                    Assert.True(PdfNativeApi.FPDFText_SetText(text, "New words"));
                    // GenerateContent rewrites the page's content stream from the edited objects,
                    // so the saved file carries the new text.
                    Assert.True(PdfNativeApi.FPDFPage_GenerateContent(page));
                }
                finally { PdfNativeApi.FPDF_ClosePage(page); }
                // The save happens after the page is closed but before the document is disposed,
                // while the handle is still valid.
                saved = PdfNativeApi.SaveToBytes(doc.Handle);
            }
            Assert.NotNull(saved);
            Assert.Null(PdfNativeApi.LastSaveError);
            // The saved bytes must be readable by PDFsharp as well as by pdfium.
            using (var reread = PdfReader.Open(new MemoryStream(saved), PdfDocumentOpenMode.Import))
                Assert.Equal(2, reread.PageCount);
            using (var again = new NativeDoc(saved, null))
            {
                Assert.Equal("New words", again.PageText(0));
                Assert.Equal("Page two", again.PageText(1));
            }
        }

        [Fact]
        public void ThePdfiumCopyOfAnEncryptedPdfOpensInPdfSharpModifyMode()
        {
            PdfDocument permissionsOnly = PageToolsTests.MakeDoc(1, 300, 200);
            permissionsOnly.SecuritySettings.OwnerPassword = "owner";
            permissionsOnly.SecuritySettings.PermitModifyDocument = false;
            // Two cases: a file encrypted only for permissions with no open password, and one
            // opened with the password "secret".
            foreach (var (pdf, password) in new[] { (PageToolsTests.Save(permissionsOnly), (string)null), (MakePdf("secret", "Locked"), "secret") })
            {
                // The copy MainWindow.TryNormalizePdfViaPdfium makes for PdfSharp.
                byte[] copy;
                using (var native = new NativeDoc(pdf, password))
                    copy = PdfNativeApi.SaveToBytes(native.Handle, PdfNativeApi.FPDF_REMOVE_SECURITY);
                using (var doc = PdfReader.Open(new MemoryStream(copy), PdfDocumentOpenMode.Modify))
                    Assert.Equal(1, doc.PageCount);
            }
        }

        /// <summary>Appends a real incremental update that gives the document a new /Info title.</summary>
        private static byte[] WithIncrementalUpdate(byte[] pdf, string title)
        {
            // Latin1 maps each byte to one character, so string positions are byte offsets and the
            // bytes round-trip exactly.
            string text = Encoding.Latin1.GetString(pdf);
            // prev is the offset of the last xref section, read from the final startxref before
            // %%EOF.
            int prev = int.Parse(Regex.Match(text, @"startxref\s+(\d+)\s+%%EOF\s*$").Groups[1].Value);
            string root = Regex.Match(text, @"/Root (\d+ \d+ R)").Groups[1].Value;
            // /Size is the next free object number, so the new /Info object takes it. With Size 6,
            // object 6 is added under subsection "6 1" and the new trailer gives Size 7 and /Prev
            // pointing at the old xref.
            int size = int.Parse(Regex.Match(text, @"/Size (\d+)").Groups[1].Value);
            var sb = new StringBuilder(text);
            int objAt = sb.Length;
            sb.Append(size + " 0 obj\n<</Title(" + title + ")>>\nendobj\n");
            int xrefAt = sb.Length;
            sb.Append("xref\n" + size + " 1\n" + objAt.ToString("D10") + " 00000 n \n");
            sb.Append("trailer\n<</Size " + (size + 1) + "/Root " + root + "/Info " + size + " 0 R/Prev " + prev + ">>\n");
            sb.Append("startxref\n" + xrefAt + "\n%%EOF\n");
            return Encoding.Latin1.GetBytes(sb.ToString());
        }

        private static int CountOf(byte[] data, string token)
        {
            // Splitting on the token gives one more piece than there are occurrences.
            return Encoding.Latin1.GetString(data).Split(token).Length - 1;
        }

        [Fact]
        public void IncrementalUpdatesAreMergedIntoOneRevisionBeforeOpening()
        {
            byte[] updated = WithIncrementalUpdate(MakePdf(null, "Body"), "Second revision");
            // Two %%EOF markers mean two revisions.
            Assert.Equal(2, CountOf(updated, "%%EOF"));
            byte[] merged = PdfProcessor.CompactPdf(updated, null);
            Assert.NotNull(merged);
            // After merging there is one revision, and the title comes from the newer /Info.
            Assert.Equal(1, CountOf(merged, "%%EOF"));
            using (var doc = PdfReader.Open(new MemoryStream(merged), PdfDocumentOpenMode.Import))
                Assert.Equal("Second revision", doc.Info.Title);
            // A plain single-revision file is left as it is.
            Assert.Null(PdfProcessor.CompactPdf(MakePdf(null, "Body"), null));
        }

        [Fact]
        public void BytesAroundThePdfAreTrimmedButEncryptedFilesAreNotRewritten()
        {
            byte[] pdf = MakePdf(null, "Body");
            // Five junk bytes go before the PDF and 12 - 5 = 7 zero bytes after it.
            byte[] padded = new byte[pdf.Length + 12];
            Encoding.ASCII.GetBytes("junk\n").CopyTo(padded, 0);
            pdf.CopyTo(padded, 5);
            // Trimming gives back exactly the original file.
            Assert.Equal(pdf, PdfProcessor.CompactPdf(padded, null));
            byte[] locked = WithIncrementalUpdate(MakePdf("pw", "Body"), "x");
            // An encrypted file with two revisions gives null and is not rewritten.
            Assert.Null(PdfProcessor.CompactPdf(locked, "pw"));
        }

        [Fact]
        public void ASignatureIsFoundByItsByteRange()
        {
            byte[] pdf = MakePdf(null, "Body");
            Assert.False(PdfProcessor.HasSignature(pdf));
            byte[] signed = WithIncrementalUpdate(pdf, "x");
            // The update's object becomes a signature dictionary with /Type/Sig, a /ByteRange
            // array and /Contents.
            string s = Encoding.Latin1.GetString(signed).Replace("<</Title(x)>>", "<</Type/Sig/ByteRange [0 10 20 30]/Contents<00>>>");
            Assert.True(PdfProcessor.HasSignature(Encoding.Latin1.GetBytes(s)));
            // The key alone (e.g. in a text string) is not a signature.
            Assert.False(PdfProcessor.HasSignature(Encoding.ASCII.GetBytes("%PDF-1.7 (/ByteRange) %%EOF")));
        }

        [Fact]
        public void ErasedImagePixelsAreWrittenBackAndSaved()
        {
            byte[] saved;
            using (var doc = new NativeDoc(MakeImageAndAnnotPdf(), null))
            {
                IntPtr page = PdfNativeApi.FPDF_LoadPage(doc.Handle, 0);
                IntPtr image = FirstOfType(page, PdfNativeApi.FPDF_PAGEOBJ_IMAGE);
                // Pixels come back in BGR order with each row padded to 4 bytes: 2 pixels at 3
                // bytes is 6, padded to 8.
                Assert.True(PdfNativeApi.TryGetImagePixels(image, out int w, out int h, out int format, out byte[] px));
                Assert.Equal((2, 2, PdfNativeApi.FPDFBitmap_BGR), (w, h, format));
                Assert.Equal(new byte[] { 0, 0, 255, 0, 255, 0 }, px[..6]);   // BGR rows padded to 4 bytes
                // The fingerprint is taken over the image's raw data, so it must change once new
                // pixels are written.
                Assert.True(PdfNativeApi.TryGetImageRawFingerprint(image, out string before));
                px[0] = px[1] = px[2] = 255;                                    // paint the red pixel white
                Assert.True(PdfNativeApi.SetImageObjectBitmap(new[] { page }, image, w, h, px, format));
                Assert.True(PdfNativeApi.TryGetImageRawFingerprint(image, out string after));
                Assert.NotEqual(before, after);
                // The content is regenerated before the page is closed and the document saved, so
                // the new image data is kept.
                Assert.True(PdfNativeApi.FPDFPage_GenerateContent(page));
                PdfNativeApi.FPDF_ClosePage(page);
                saved = PdfNativeApi.SaveToBytes(doc.Handle);
            }
            using (var doc = new NativeDoc(saved, null))
            {
                IntPtr page = PdfNativeApi.FPDF_LoadPage(doc.Handle, 0);
                Assert.True(PdfNativeApi.TryGetImagePixels(FirstOfType(page, PdfNativeApi.FPDF_PAGEOBJ_IMAGE), out _, out _, out _, out byte[] px));
                // After reopening, the first pixel is white and the second is still as before.
                Assert.Equal(new byte[] { 255, 255, 255, 0, 255, 0 }, px[..6]);
                PdfNativeApi.FPDF_ClosePage(page);
            }
        }

        [Fact]
        public void ConvertedAnnotationsAreRemovedOnceEachAndStayRemoved()
        {
            byte[] saved;
            using (var doc = new NativeDoc(MakeImageAndAnnotPdf(), null))
            {
                IntPtr page = PdfNativeApi.FPDF_LoadPage(doc.Handle, 0);
                Assert.Equal(2, PdfNativeApi.TryGetAnnotCount(page));
                // The rect comes back ordered even when the file gives it upside down.
                Assert.True(PdfNativeApi.TryGetAnnotRect(page, 0, out float l, out float b, out float r, out float t));
                // The first rect, stored as 50,60,10,10, reads back as left 10, bottom 10, right
                // 50, top 60.
                Assert.Equal((10f, 10f, 50f, 60f), (l, b, r, t));
                Assert.Equal(5, PdfNativeApi.TryGetAnnotSubtype(page, 1));
                // Index 1 appears twice but is removed once, so 2 annotations are removed in all.
                Assert.Equal(2, PdfNativeApi.RemoveAnnots(page, new List<int> { 0, 1, 1 }));
                Assert.Equal(0, PdfNativeApi.TryGetAnnotCount(page));
                PdfNativeApi.FPDF_ClosePage(page);
                saved = PdfNativeApi.SaveToBytes(doc.Handle);
            }
            using (var doc = new NativeDoc(saved, null))
            {
                IntPtr page = PdfNativeApi.FPDF_LoadPage(doc.Handle, 0);
                Assert.Equal(0, PdfNativeApi.TryGetAnnotCount(page));
                PdfNativeApi.FPDF_ClosePage(page);
            }
        }

        [Fact]
        public void ThinLineRenderingNarrowsStrokesOnlyWhileItLasts()
        {
            using (var doc = new NativeDoc(MakeImageAndAnnotPdf(), null))
            {
                IntPtr page = PdfNativeApi.FPDF_LoadPage(doc.Handle, 0);
                IntPtr flat = FirstOfType(page, PdfNativeApi.FPDF_PAGEOBJ_PATH, 0);
                IntPtr diagonal = FirstOfType(page, PdfNativeApi.FPDF_PAGEOBJ_PATH, 1);
                // The thin-line settings are static and shared, so they are saved here and put
                // back in finally.
                float oldWidth = PdfNativeApi.ThinLineWidth, oldDiag = PdfNativeApi.ThinLineDiagonalOpacity;
                try
                {
                    PdfNativeApi.ThinLineWidth = 1f;
                    PdfNativeApi.ThinLineDiagonalOpacity = 0.5f;
                    // 300 pt drawn as 600 px: a 2 pt stroke is 4 px, drawn 1 px wide = 0.5 pt.
                    using (PdfNativeApi.BeginThinLineRender(page, 600, 600, doc.Handle, 0))
                    {
                        Assert.True(PdfNativeApi.FPDFPageObj_GetStrokeWidth(flat, out float w));
                        Assert.Equal(0.5f, w, 3);
                        PdfNativeApi.FPDFPageObj_GetStrokeColor(flat, out _, out _, out _, out uint flatAlpha);
                        PdfNativeApi.FPDFPageObj_GetStrokeColor(diagonal, out _, out _, out _, out uint diagAlpha);
                        // The horizontal line keeps full alpha, while the diagonal gets 0.5
                        // opacity: 0.5 × 255 = 127.5, read back as 128.
                        Assert.Equal((255u, 128u), (flatAlpha, diagAlpha));
                        // A stable (compare) render ignores the display setting, at any zoom.
                        using (PdfNativeApi.StableRenderScope())
                        using (PdfNativeApi.BeginThinLineRender(page, 6000, 6000))
                            Assert.True(PdfNativeApi.FPDFPageObj_GetStrokeWidth(flat, out w) && w == 0.5f);
                    }
                    // Once the render scope is disposed, the original 2 pt width and full alpha
                    // come back.
                    Assert.True(PdfNativeApi.FPDFPageObj_GetStrokeWidth(flat, out float restored));
                    Assert.Equal(2f, restored);
                    PdfNativeApi.FPDFPageObj_GetStrokeColor(diagonal, out _, out _, out _, out uint alpha);
                    Assert.Equal(255u, alpha);
                }
                finally
                {
                    PdfNativeApi.ThinLineWidth = oldWidth;
                    PdfNativeApi.ThinLineDiagonalOpacity = oldDiag;
                    PdfNativeApi.FPDF_ClosePage(page);
                }
            }
        }

        [Fact]
        public void SavingAClosedDocumentReportsWhy()
        {
            // A zero handle gives null and leaves a reason in LastSaveError.
            Assert.Null(PdfNativeApi.SaveToBytes(IntPtr.Zero));
            Assert.NotNull(PdfNativeApi.LastSaveError);
        }
    }
}
