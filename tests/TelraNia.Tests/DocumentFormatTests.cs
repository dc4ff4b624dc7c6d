/*
 * Checks the file-format code that runs without WPF. DXF text is written from export entities and
 * parsed back, and RoundTripVerifier compares the parse with what was written, returning null on a
 * match or a message naming the difference. Other tests feed placed glyph boxes to TextExporter,
 * which turns horizontal gaps into spaces or cell tabs and new rows into lines. They also cover
 * the converter's output naming and failed rows, decoding of DXF and Markdown files, and
 * normalisation of unit codes. Tests that touch disk use a GUID-named temp path and delete it in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Redaction;
using Licensing;
using Rendering;
using Xunit;

namespace TelraNia.Tests
{
    /// <summary>DXF writer/reader, HPGL, Markdown and text export: the parts that run without WPF.</summary>
    public class DocumentFormatTests
    {
        /// <summary>
        /// Fractional and negative coordinates plus a non-default layer show whether decimals,
        /// signs and layer names survive a round trip; each call returns a new list, so a test may
        /// add to it.
        /// </summary>
        private static List<DxfExportEntity> LineAndCircle()
        {
            return new List<DxfExportEntity>
            {
                new DxfExportEntity { Kind = "LINE", Layer = "Cut", X = 1.5, Y = -2, EndX = 100.25, EndY = 40 },
                new DxfExportEntity { Kind = "CIRCLE", Layer = "0", X = 50, Y = 60, Radius = 12.125 },
            };
        }

        [Fact]
        public void DxfWriterOutputReadsBackAsTheSameEntities()
        {
            List<DxfExportEntity> wrote = LineAndCircle();
            // Cut is passed as a declared layer, and 4 is the DXF $INSUNITS code for millimetres,
            // which the parse must return unchanged.
            string text = DxfWriter.WriteDxf(wrote, new List<string> { "Cut" }, 4);

            // ParseWithBlocks keeps entities in write order, so index 0 is the line and index 1
            // the circle.
            DxfDocument back = DxfParser.ParseWithBlocks(text);

            Assert.Equal(4, back.InsUnits);
            Assert.Equal(2, back.Entities.Count);
            DxfEntity line = back.Entities[0];
            Assert.Equal(DxfEntityKind.Line, line.Kind);
            Assert.Equal("Cut", line.Layer);
            // The end point written from EndX/EndY comes back as X2/Y2.
            Assert.Equal((1.5, -2.0, 100.25, 40.0), (line.X, line.Y, line.X2, line.Y2));
            DxfEntity circle = back.Entities[1];
            Assert.Equal(DxfEntityKind.Circle, circle.Kind);
            Assert.Equal((50.0, 60.0, 12.125), (circle.X, circle.Y, circle.Radius));
            // The null third argument means there are no blocks to compare; a null result means
            // nothing differs.
            Assert.Null(RoundTripVerifier.Verify(text, wrote, null));
        }

        [Fact]
        public void RoundTripCheckReportsAChangedValueAndAMissingEntity()
        {
            List<DxfExportEntity> wrote = LineAndCircle();
            string text = DxfWriter.WriteDxf(wrote, null, 4);

            // Group code 40 carries the circle's radius, so rewriting only that value pair turns
            // 12.125 into 12.5 and leaves the line alone; the message must name the radius.
            string changed = text.Replace("40\n12.125\n", "40\n12.5\n");
            Assert.Contains("半径", RoundTripVerifier.Verify(changed, wrote, null));

            // An extra expected entity makes the counts disagree, and Verify reports the entity
            // count even though the written text is unchanged.
            wrote.Add(new DxfExportEntity { Kind = "LINE" });
            Assert.Contains("实体数", RoundTripVerifier.Verify(text, wrote, null));
        }

        [Fact]
        public void BlocksInsertsHatchesSplinesAndEllipsesSurviveTheRoundTrip()
        {
            // The space in the name is replaced on writing, giving ANN_SYM both in the block and
            // in the INSERT that refers to it, as asserted below.
            DxfExportBlock block = new DxfExportBlock { Name = "ANN SYM" };
            DxfExportEntity dot = new DxfExportEntity { Kind = "HATCH", Layer = "0" };
            // Edge kind 2 is a circular arc in DXF hatch boundaries; 0 to 360 degrees makes it a
            // full circle, and the 360 must survive unchanged.
            dot.HatchEdges.Add(new HatchEdge { Kind = 2, CenterX = 1, CenterY = 2, Radius = 3, StartDeg = 0, EndDeg = 360, Ccw = true });
            block.Entities.Add(dot);

            DxfExportEntity ring = new DxfExportEntity { Kind = "HATCH", Layer = "Fill" };
            // Each inner list is one boundary ring: here a single line edge, then an elliptic-arc
            // edge (kind 3) with a half-length minor axis.
            ring.HatchRings.Add(new List<HatchEdge> { new HatchEdge { Kind = 1, StartX = 0, StartY = 0, EndX = 10, EndY = 0 } });
            ring.HatchRings.Add(new List<HatchEdge> { new HatchEdge { Kind = 3, CenterX = 5, CenterY = 5, AxisX = 0, AxisY = 4, Ratio = 0.5, StartDeg = 0, EndDeg = 90, Ccw = false } });
            // Degree 3 with four control points needs 4 + 3 + 1 = 8 knots; the points are flat x,y
            // pairs.
            DxfExportEntity spline = new DxfExportEntity { Kind = "SPLINE", SplineDegree = 3 };
            spline.Points.AddRange(new double[] { 0, 0, 1, 2, 3, 2, 4, 0 });
            spline.Knots.AddRange(new double[] { 0, 0, 0, 0, 1, 1, 1, 1 });
            var entities = new List<DxfExportEntity>
            {
                new DxfExportEntity { Kind = "INSERT", BlockName = "ANN SYM", X = 7, Y = 8, ScaleX = 2, ScaleY = 2, RotationDeg = 30 },
                ring,
                spline,
                new DxfExportEntity { Kind = "ELLIPSE", X = 1, Y = 1, Radius = 5, MinorRatio = 0.4, MajorAxisVertical = true },
                new DxfExportEntity { Kind = "LWPOLYLINE", Closed = true },
                new DxfExportEntity { Kind = "TEXT", X = 3, Y = 4, TextHeight = 2.5, Text = " ⌀20 ±0.1\nx " },
            };
            // Index 4 is the closed LWPOLYLINE; its three vertices are added as x,y pairs after
            // the list is built.
            entities[4].Points.AddRange(new double[] { 0, 0, 5, 0, 5, 5 });
            // The second block's name matches the first ignoring case after sanitizing.
            var blocks = new List<DxfExportBlock> { block, new DxfExportBlock { Name = "ann sym" } };

            // 99 is not a DXF unit code, so the header gets millimetres instead; the second block,
            // whose name clashes after sanitising, does not appear as a separate block.
            string text = DxfWriter.WriteDxf(entities, new List<string> { "Fill" }, 99, blocks);

            Assert.Null(RoundTripVerifier.Verify(text, entities, blocks));
            DxfDocument back = DxfParser.ParseWithBlocks(text);
            Assert.Equal(UnitConversion.Millimeters, back.InsUnits);
            Assert.Equal("ANN_SYM", back.Entities[0].BlockName);
            Assert.Single(back.Blocks);
            // Each hatch boundary path closes with its own source-object count (97) before the next path.
            Assert.Contains("\n97\n0\n92\n", text);
            // FindBlock matches ann_sym against the written ANN_SYM regardless of case, and the
            // full-circle end angle is still 360.
            Assert.Equal(360.0, back.FindBlock("ann_sym").Entities[0].HatchEdges[0].EndDeg);
            // Hatch edge angles are written in degrees, as DXF readers expect.
            Assert.Contains("\n51\n360\n", text);
            // The diameter and plus-minus signs become the DXF control codes %%c and %%p, the
            // newline becomes a space, and the leading and trailing spaces are kept.
            Assert.Equal(" %%c20 %%p0.1 x ", back.Entities[5].Text);
        }

        [Fact]
        public void ParseSkipsInsertsAndUnknownEntitiesAndCountsThem()
        {
            // Hand-built DXF: $INSUNITS 6, a DASHED linetype, block B holding a SOLID, then an
            // INSERT, two DIMENSIONs, an LWPOLYLINE whose first vertex has bulge 1 (group 42), an
            // old-style POLYLINE closed by flag 70 = 1 with two VERTEX records ended by SEQEND,
            // and an ARC.
            string text = string.Join("\n",
                "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "6", "0", "ENDSEC",
                "0", "SECTION", "2", "TABLES", "0", "TABLE", "2", "LTYPE",
                "0", "LTYPE", "2", "DASHED", "70", "0", "0", "ENDTAB", "0", "ENDSEC",
                "0", "SECTION", "2", "BLOCKS", "0", "BLOCK", "2", "B", "10", "0", "20", "0",
                "0", "SOLID", "8", "0", "0", "ENDBLK", "0", "ENDSEC",
                "0", "SECTION", "2", "ENTITIES",
                "0", "INSERT", "8", "A", "2", "B", "10", "0", "20", "0",
                "0", "DIMENSION", "8", "A",
                "0", "DIMENSION", "8", "A",
                "0", "LWPOLYLINE", "8", "A", "90", "2", "70", "0", "10", "0", "20", "0", "42", "1", "10", "5", "20", "0",
                "0", "POLYLINE", "8", "P", "66", "1", "70", "1",
                "0", "VERTEX", "8", "P", "10", "1", "20", "2",
                "0", "VERTEX", "8", "P", "10", "3", "20", "4",
                "0", "SEQEND",
                "0", "ARC", "8", "A", "10", "0", "20", "0", "40", "2", "50", "90", "51", "180",
                "0", "ENDSEC", "0", "EOF", "");

            // Plain Parse, not ParseWithBlocks, so block bodies are not returned as drawing
            // content.
            DxfDocument doc = DxfParser.Parse(text);

            Assert.Equal(6, doc.InsUnits);
            // One linetype table entry is enough to set HasCustomLinetypes.
            Assert.True(doc.HasCustomLinetypes);
            Assert.Equal(1, doc.Skipped["INSERT"]);
            Assert.Equal(2, doc.Skipped["DIMENSION"]);
            // A polyline with arc segments (bulge) is skipped, not flattened to chords.
            Assert.Equal(1, doc.Skipped["LWPOLYLINE"]);
            // The block body's SOLID is not the drawing's: the INSERT stands for it.
            Assert.False(doc.Skipped.ContainsKey("SOLID"));
            // Only the POLYLINE and the ARC are kept; the VERTEX records become the polyline's
            // points instead of separate entities.
            Assert.Equal(2, doc.Entities.Count);
            Assert.Equal(DxfEntityKind.Polyline, doc.Entities[0].Kind);
            Assert.True(doc.Entities[0].Closed);
            Assert.Equal(new List<double> { 1, 2, 3, 4 }, doc.Entities[0].Points);
            // Arc angles come back in degrees, just as groups 50 and 51 hold them.
            Assert.Equal((90.0, 180.0), (doc.Entities[1].StartDeg, doc.Entities[1].EndDeg));
        }

        [Fact]
        public void ParseRefusesBinaryAndBrokenFilesAndHonoursCancel()
        {
            // Text that starts with the binary DXF sentinel is refused instead of being read as
            // group pairs.
            Assert.Throws<InvalidDataException>(() => DxfParser.Parse("AutoCAD Binary DXF\r\n\u001a\0"));
            // XX where a numeric group code belongs makes the file malformed.
            Assert.Throws<InvalidDataException>(() => DxfParser.Parse("0\nSECTION\nXX\nENTITIES\n"));
            // Empty input is not an error; it gives a document with no entities.
            Assert.Empty(DxfParser.Parse("").Entities);
            using var cts = new CancellationTokenSource();
            cts.Cancel();
            // A token cancelled before the call makes even a minimal file throw; ThrowsAny also
            // accepts subclasses of OperationCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => DxfParser.ParseCancellable("0\nEOF\n", cts.Token));
        }

        [Fact]
        public void PlainParseLeavesHatchesAndSplinesToTheSkipCount()
        {
            DxfExportEntity spline = new DxfExportEntity { Kind = "SPLINE", SplineDegree = 1 };
            spline.Points.AddRange(new double[] { 0, 0, 1, 1 });
            DxfExportEntity hatch = new DxfExportEntity { Kind = "HATCH" };
            hatch.HatchEdges.Add(new HatchEdge { Kind = 1, EndX = 1 });
            // The spline and hatch come first so the line is the only entity plain Parse keeps;
            // the other two only raise the skip counts.
            string text = DxfWriter.WriteDxf(new List<DxfExportEntity> { spline, hatch, LineAndCircle()[0] }, null, 4);

            DxfDocument doc = DxfParser.Parse(text);

            Assert.Single(doc.Entities);
            Assert.Equal(1, doc.Skipped["SPLINE"]);
            Assert.Equal(1, doc.Skipped["HATCH"]);
        }

        [Fact]
        public void DxfFilesAreDecodedByTheirCodePageOrAsUtf8FromAc1021()
        {
            // Code page 936 is not available on .NET Core until the code-pages provider is
            // registered.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // The same DXF is written twice with {0} replaced by the $ACADVER code: first AC1015
            // in code page 936 as declared by $DWGCODEPAGE ANSI_936, then AC1024 as UTF-8 while
            // still declaring ANSI_936, so the version code alone has to select UTF-8.
            string dxf = "0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\n{0}\n9\n$DWGCODEPAGE\n3\nANSI_936\n0\nENDSEC\n"
                + "0\nSECTION\n2\nENTITIES\n0\nTEXT\n8\n图层一\n10\n0\n20\n0\n40\n2\n1\n标注\n0\nENDSEC\n0\nEOF\n";
            string path = Path.Combine(Path.GetTempPath(), "p8-" + Guid.NewGuid().ToString("N") + ".dxf");
            try
            {
                File.WriteAllBytes(path, System.Text.Encoding.GetEncoding(936).GetBytes(dxf.Replace("{0}", "AC1015")));
                // Both the layer name and the text value must decode, not only the entity text.
                DxfEntity gbk = DxfParser.ParseCancellable(DxfDocumentLoader.ReadText(path), CancellationToken.None).Entities[0];
                Assert.Equal(("图层一", "标注"), (gbk.Layer, gbk.Text));

                File.WriteAllBytes(path, System.Text.Encoding.UTF8.GetBytes(dxf.Replace("{0}", "AC1024")));
                Assert.Equal("标注", DxfParser.ParseCancellable(DxfDocumentLoader.ReadText(path), CancellationToken.None).Entities[0].Text);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Each character gets a fixed-width box starting at x; a space moves x on by one width
        /// without adding a glyph, so only gaps between boxes mark word breaks.
        /// </summary>
        private static List<TextExporter.Glyph> Glyphs(string text, double x, double top, double width = 6, double height = 10)
        {
            var list = new List<TextExporter.Glyph>();
            foreach (char c in text)
            {
                if (c != ' ') list.Add(new TextExporter.Glyph(c, x, x + width, top, top + height));
                x += width;
            }
            return list;
        }

        [Fact]
        public void TextExportWritesLinesWordGapsCellsAndPageBreaks()
        {
            var first = Glyphs("Hi", 10, 20);
            first.AddRange(Glyphs("yo", 25, 20));      // 3 pt gap: a space
            first.AddRange(Glyphs("ok", 45, 20));      // 8 pt gap: a new cell
            first.AddRange(Glyphs("2", 10, 40));       // next line
            // The null entry is page 2; it adds no text, no page separator and no page count.
            var pages = new List<TextExporter.PageContent>
            {
                new TextExporter.PageContent(1, 595, 842, first, null),
                null,
                new TextExporter.PageContent(3, 595, 842, Glyphs("P", 10, 20), null),
            };

            TextExporter.ExportResult txt = TextExporter.ExportDocument(pages, TextExporter.ExportFormat.Txt);

            // Page 1 holds three lines' worth of rows ("Hi yo\tok" and "2"), then \f on its own
            // line before page 3's single row.
            Assert.Equal("Hi yo\tok\n2\n\f\nP\n", txt.Text);
            // Chars counts glyphs only (H, i, y, o, o, k, 2, P = 8), not the inserted space, tab
            // or newlines; Pages counts the two non-null pages.
            Assert.Equal((2, 3, 8), (txt.Pages, txt.Lines, txt.Chars));
            // For Txt, Encode prefixes the UTF-8 byte order mark EF BB BF and writes \n as \r\n.
            byte[] bytes = TextExporter.Encode(txt.Text, TextExporter.ExportFormat.Txt);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'H' }, bytes[..4]);
            Assert.Contains("\r\n2\r\n", System.Text.Encoding.UTF8.GetString(bytes));
        }

        [Fact]
        public void RecognisedGlyphsOverTextAlreadyOnThePageAreDropped()
        {
            var firm = Glyphs("AB", 10, 20);
            // Each recognised glyph sits one point right and down from the page's own glyph, so
            // their boxes mostly overlap; C at x = 100 overlaps nothing.
            var ocr = Glyphs("AB", 11, 21);
            ocr.AddRange(Glyphs("C", 100, 20));

            // DropSuspectGlyphs removes overlapping glyphs from its first list in place and
            // returns how many it removed.
            Assert.Equal(2, TextExporter.DropSuspectGlyphs(ocr, firm));
            Assert.Equal('C', Assert.Single(ocr).Ch);
        }

        [Fact]
        public void ConverterOutputNamesNeverClashWithinARunOrWithKeptFiles()
        {
            string dir = Path.Combine(Path.GetTempPath(), "p8-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string input = Path.Combine(dir, "plan.pdf");
                File.WriteAllText(Path.Combine(dir, "plan.md"), "old");
                // Names handed out during this run are collected here, ignoring case.
                var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // An empty output folder means the input's folder; with the flag false the
                // existing plan.md is reused and the name becomes reserved.
                Assert.Equal(Path.Combine(dir, "plan.md"), DocumentConverter.ResolveOutputPathWithOverwrite(input, "", ".md", reserved, false));
                // The same request again in this run finds plan.md reserved, so the counter starts
                // at (2).
                Assert.Equal(Path.Combine(dir, "plan (2).md"), DocumentConverter.ResolveOutputPathWithOverwrite(input, "", ".md", reserved, false));
                // With the flag true the kept plan.md on disk blocks that name; plan (2).md was
                // never written, so it is free.
                Assert.Equal(Path.Combine(dir, "plan (2).md"), DocumentConverter.ResolveOutputPathWithOverwrite(input, dir, ".md", null, true));
                // An input named only .md has an empty base name, which becomes Untitled.
                Assert.Equal(Path.Combine(dir, "Untitled.pdf"), DocumentConverter.ResolveOutputPathWithOverwrite(Path.Combine(dir, ".md"), dir, ".pdf", null, false));
                Assert.Equal(".pdf", DocumentConverter.TargetExtension(ConversionMode.MarkdownToPdf));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ConverterReportsAMissingInputAsAFailedRow()
        {
            // (The PDF direction loads WPF types as soon as it runs, so only Markdown input is followed here.)
            string missingPath = Path.Combine(Path.GetTempPath(), "p8-" + Guid.NewGuid().ToString("N") + ".md");

            // A missing input comes back as a failed row with an empty output instead of an
            // exception.
            ConversionRow missing = DocumentConverter.ConvertFileCore(missingPath, "", ConversionMode.MarkdownToPdf, null, false, null);

            Assert.False(missing.Ok);
            Assert.Equal("", missing.Output);
            Assert.StartsWith("file not found", missing.Message);
            // The progress line is [index/total], the file name, FAIL and the message, with two
            // spaces around FAIL.
            Assert.Equal("[1/2] " + Path.GetFileName(missingPath) + "  FAIL  " + missing.Message, DocumentConverter.DescribeProgress(1, 2, missing));
        }

        [Fact]
        public void MarkdownTextIsDecodedByBomThenUtf8ThenGb18030()
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            string path = Path.Combine(Path.GetTempPath(), "p8-" + Guid.NewGuid().ToString("N") + ".md");
            try
            {
                // GBK bytes without a BOM are not valid UTF-8, so they have to be decoded by the
                // GB18030 step.
                File.WriteAllBytes(path, System.Text.Encoding.GetEncoding(936).GetBytes("# 标题"));
                Assert.Equal("# 标题", MarkdownPdfBuilder.ReadTextDecoded(path));
                // UnicodeEncoding(false, true) writes little-endian UTF-16 with a BOM, which is
                // detected before any other guess.
                File.WriteAllText(path, "# 标题", new System.Text.UnicodeEncoding(false, true));
                Assert.Equal("# 标题", MarkdownPdfBuilder.ReadTextDecoded(path));
                // UTF-8 with a BOM; the mark must not appear in the decoded text.
                File.WriteAllText(path, "# 标题", new System.Text.UTF8Encoding(true));
                Assert.Equal("# 标题", MarkdownPdfBuilder.ReadTextDecoded(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void UnitCodesOutsideTheDxfTableAreWrittenAsMillimetres()
        {
            // 0, the unitless code, is kept as written even though IsKnownUnit is false for it.
            Assert.Equal(0, UnitConversion.NormalizeUnits(0));
            Assert.Equal(1, UnitConversion.NormalizeUnits(1));
            // 21 and -3 are outside the DXF table, so both become 4, millimetres.
            Assert.Equal(4, UnitConversion.NormalizeUnits(21));
            Assert.Equal(4, UnitConversion.NormalizeUnits(-3));
            Assert.False(UnitConversion.IsKnownUnit(0));
            // Code 1 is inches: one unit is 25.4 mm.
            Assert.Equal(25.4, UnitConversion.ToMillimeters(1));
        }
    }
}
