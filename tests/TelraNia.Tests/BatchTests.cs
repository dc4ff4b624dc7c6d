/*
 * Exercises the command-line batch path and the job-file loader. It covers which arguments switch
 * to batch mode and the licence check that precedes reading a job file. It also checks how jobs
 * are parsed, with paths resolved against the job file's folder, and that one bad job refuses the
 * whole file. The last test runs EraseRunner.CleanExport on a small generated PDF to check what it
 * strips and what matching text it reports as left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rendering;
using Xunit;

namespace TelraNia.Tests
{
    public class BatchTests
    {
        [Fact]
        public void AJobFileArgumentStartsBatchModeAPdfDoesNot()
        {
            // The extension check ignores case and surrounding quotes. A PDF argument, or no
            // argument at all, does not start batch mode.
            Assert.True(CommandLine.WantsBatchMode(new[] { "nightly.annojobs" }));
            Assert.True(CommandLine.WantsBatchMode(new[] { "\"C:\\jobs\\Nightly.ANNOJOBS\"" }));
            Assert.False(CommandLine.WantsBatchMode(new[] { "drawing.pdf" }));
            Assert.False(CommandLine.WantsBatchMode(new string[0]));
        }

        [Fact]
        public void WithoutAnActivationRunRefusesBeforeReadingTheJobFile()
        {
            string dir = Directory.CreateTempSubdirectory("p9-cli").FullName;
            string jobs = Path.Combine(dir, "jobs.annojobs");
            File.WriteAllText(jobs, "{ \"jobs\": [ ] }");
            var output = new StringWriter();
            // The job list here is empty, which the loader would itself refuse (see the theory
            // below). Getting ExitNotLicensed anyway shows the licence check comes before the file
            // is read.
            Assert.Equal(CommandLine.ExitNotLicensed, CommandLine.Run(new[] { jobs }, output));
            Assert.Contains("Pro feature", output.ToString());
            // An extra argument yields ExitBadJobFile instead of ExitNotLicensed, so the argument
            // shape is checked before the licence.
            Assert.Equal(CommandLine.ExitBadJobFile, CommandLine.Run(new[] { jobs, "extra.pdf" }, new StringWriter()));
        }

        /// <summary>
        /// Each call creates a fresh temporary folder, so no two tests share outputs.
        /// </summary>
        static string Folder() => Directory.CreateTempSubdirectory("p9-jobs").FullName;

        [Fact]
        public void SplitAndCompareJobsAreReadWithPathsFromTheJobFileFolder()
        {
            string dir = Folder();
            // The op name " Split " is trimmed and matched case-insensitively. Axis "tb" becomes
            // SplitMode 1, and "out/a-cut.pdf" is resolved under the job file's folder.
            List<PdfJob> jobs = JobFile.LoadJobs(@"{ ""jobs"": [
                { ""op"": "" Split "", ""in"": ""a.pdf"", ""out"": ""out/a-cut.pdf"", ""axis"": ""tb"", ""ratio"": 0.25, ""pages"": ""1-3,5"" },
                { ""op"": ""compare"", ""a"": ""a.pdf"", ""b"": ""b.pdf"", ""report"": ""diff.json"", ""pageMap"": ""offset"", ""pageOffset"": -2 } ] }", dir);
            Assert.Equal(2, jobs.Count);
            Assert.Equal(BatchOperation.Split, jobs[0].Op);
            Assert.Equal(Path.Combine(dir, "a.pdf"), jobs[0].InPath);
            Assert.Equal(Path.Combine(dir, "out", "a-cut.pdf"), jobs[0].OutPath);
            Assert.Equal(1, jobs[0].SplitMode);
            Assert.Equal(0.25, jobs[0].CutRatio);
            Assert.Equal("1-3,5", jobs[0].Pages);
            // Index counts from 1, so the second job is 2.
            Assert.Equal(2, jobs[1].Index);
            Assert.Equal(PdfTools.PageMapMode.Offset, jobs[1].PageMap);
            Assert.Equal(-2, jobs[1].PageOffset);
            // Describe shows the file names as given, not the resolved full paths.
            Assert.Equal("compare a.pdf vs b.pdf -> diff.json", jobs[1].Describe());
        }

        [Theory]
        [InlineData("{ \"jobs\": [ ")]                                                                        // not JSON
        [InlineData("{ \"jobs\": [] }")]                                                                      // no jobs
        [InlineData("{ \"jobs\": [ { \"op\": \"redact\", \"in\": \"a.pdf\", \"out\": \"b.pdf\" } ] }")]            // not a file op
        [InlineData("{ \"jobs\": [ { \"op\": \"split\", \"in\": \"a.pdf\", \"out\": \"b.png\" } ] }")]             // wrong extension
        [InlineData("{ \"jobs\": [ { \"op\": \"split\", \"in\": \"a.pdf\", \"out\": \"b.pdf\", \"ratio\": 0.99 } ] }")] // out of range
        [InlineData("{ \"jobs\": [ { \"op\": \"split\", \"in\": \"a.pdf\", \"out\": \"../b.pdf\" } ] }")]          // outside the folder
        [InlineData("{ \"jobs\": [ { \"op\": \"compare\", \"a\": \"a.pdf\", \"b\": \"b.pdf\", \"report\": \"r.json\", \"pageOffset\": 1 } ] }")]
        [InlineData("{ \"jobs\": [ { \"op\": \"split\", \"in\": \"a.pdf\", \"out\": \"c.pdf\" }, { \"op\": \"split\", \"in\": \"b.pdf\", \"out\": \"C.PDF\" } ] }")]
        public void AMalformedJobFileIsRefusedWhole(string json)
        {
            // The cases are unparsable JSON, an empty list, an op that is not a file op, and an
            // output not ending in .pdf. They also cover a cut ratio of 0.99, an output climbing
            // out of the folder, and a pageOffset without pageMap "offset". The last case is two
            // outputs differing only in case. Each one throws BatchJobError for the whole file.
            Assert.Throws<BatchJobError>(() => JobFile.LoadJobs(json, Folder()));
        }

        [Fact]
        public void AnOutputOutsideTheFolderNeedsExplicitPermission()
        {
            string dir = Folder();
            // With allowOutsideOut set, the "../" output is accepted rather than refused, and the
            // job is flagged with OutOutsideBase.
            List<PdfJob> jobs = JobFile.LoadJobs("{ \"jobs\": [ { \"op\": \"split\", \"in\": \"a.pdf\", \"out\": \"../p9-out.pdf\", \"allowOutsideOut\": true } ] }", dir);
            Assert.True(jobs[0].OutOutsideBase);
        }

        [Fact]
        public void CleanExportDropsOutlineAndDocumentInfoAndReportsWhatWasLeft()
        {
            PdfSharp.Pdf.PdfDocument doc = PageToolsTests.MakeDoc(2, 300, 200);
            // Adds a parent outline entry with one child, so OutlineRemoved counts 2. The parent
            // and the document-info Title below carry text the built-in sensitive rules are
            // expected to match.
            doc.Outlines.Add("Call 13812345678", doc.Pages[1]).Outlines.Add("child", doc.Pages[0]);
            doc.Info.Title = "mail a.b@example.com";
            byte[] src = PageToolsTests.Save(doc);
            var rules = global::App.Redaction.SensitiveRule.CreateBuiltinRules();

            // With the first two flags false, only the outline is dropped. The Title still matches
            // a rule, so it shows up in ResidualHits and in ResidualWhere as "docinfo:Title".
            byte[] outline = EraseRunner.CleanExport(src, rules, false, false, true, out EraseRunner.EraseOutcome o);
            Assert.Equal(2, o.OutlineRemoved);
            Assert.Null(o.Error);
            Assert.True(o.ResidualHits > 0);
            Assert.Contains("docinfo:Title", o.ResidualWhere);
            using (var back = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(outline), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                Assert.Equal(0, back.Outlines.Count);
                Assert.Equal(2, back.PageCount);
            }

            // With all three flags set, at least one metadata item is removed and no matching text
            // is left.
            Assert.NotNull(EraseRunner.CleanExport(src, rules, true, true, true, out o));
            Assert.True(o.MetadataRemoved >= 1);
            Assert.Equal(0, o.ResidualHits);
            // Nothing of the asked kind: the caller keeps its own bytes.
            Assert.Null(EraseRunner.CleanExport(PageToolsTests.MakeRawPdf(1, 300, 200), rules, false, true, true, out o));
        }
    }
}
