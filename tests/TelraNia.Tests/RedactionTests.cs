/*
 * Covers the redaction side: sensitive-data rules and their storage in RuleStore, scanning a PDF
 * for content the redaction does not reach (attachments, outline, document info, XMP) and how that
 * marks an audit record, per-folder PDF and CSV summaries, keyword audits that keep only a salted
 * hash, template packs and settings templates, and VersionStore's copies of earlier saves. A
 * module initializer supplies a font file before any test runs. Each test instance points
 * AppSettings at its own temp folder and restores it in Dispose. Where a path reaches Localizer,
 * whose WPF type initializer fails on Linux, the test catches TypeInitializationException and
 * checks what happened before that point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using App.Redaction;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfTools;
using Xunit;

namespace TelraNia.Tests
{
    // The PDF writers embed fonts that SystemFontResolver looks up as Windows font files
    // (arial.ttf ...) in the user font folder, which .NET puts at $HOME/.fonts off Windows. Before
    // any test runs, HOME points at a temporary folder whose .fonts holds a system TrueType font
    // under that name, so the reports can be written on Linux.
    internal static class TestFonts
    {
        [ModuleInitializer]
        internal static void ProvideArial()
        {
            // On Windows the real font folder is used, and without /usr/share/fonts there is
            // nothing to copy.
            if (OperatingSystem.IsWindows() || !Directory.Exists("/usr/share/fonts")) return;
            // DejaVuSans.ttf sorts first when it exists; otherwise the first TrueType file found
            // is used.
            string font = Directory.EnumerateFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories)
                .OrderBy(f => Path.GetFileName(f) == "DejaVuSans.ttf" ? 0 : 1).FirstOrDefault();
            if (font == null) return;
            // The process id in the folder name keeps concurrent test processes apart.
            string home = Path.Combine(Path.GetTempPath(), "telrania-test-home-" + Environment.ProcessId);
            Directory.CreateDirectory(Path.Combine(home, ".fonts"));
            // Overwrite is allowed, so a leftover folder with the same process id does not make
            // the copy fail.
            File.Copy(font, Path.Combine(home, ".fonts", "arial.ttf"), true);
            // This changes HOME for the whole test process, so every later font lookup sees the
            // temporary folder.
            Environment.SetEnvironmentVariable("HOME", home);
            // The folder is removed at process exit; a failed delete is ignored.
            AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(home, true); } catch { } };
        }
    }

    // RuleStore and VersionStore keep their files under AppSettings.DirectoryPath, which the tests
    // point at a temporary folder; the collection keeps them from running in parallel.
    [Collection("AppSettings")]
    public class RedactionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own empty GUID-named folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "telrania-redaction-" + Guid.NewGuid().ToString("N"));

        public RedactionTests()
        {
            Directory.CreateDirectory(_dir);
            // From here on, settings-folder files such as RuleStore.FilePath resolve inside _dir.
            AppSettings.DirOverride = _dir;
        }

        public void Dispose()
        {
            // Cleared first so that code outside this class falls back to the normal settings
            // folder; delete errors are ignored.
            AppSettings.DirOverride = null;
            try { Directory.Delete(_dir, true); } catch { }
        }

        private static List<string> Find(SensitiveRule rule, string text)
        {
            // A compile failure fails the test and shows the compile error as the message.
            Assert.True(rule.TryCompile(out string error), error);
            // Each match is an [index, length] pair, turned into the matched substring; the
            // time-out flag is ignored.
            return rule.FindMatches(text, out bool timedOut).Select(m => text.Substring(m[0], m[1])).ToList();
        }

        [Fact]
        public void BuiltInRulesFindEmailMobileAndIdNumber()
        {
            // Holds one valid 18-digit identity number, one with a bad check digit, and a 13-digit
            // run that starts like a mobile number but must not match as one.
            const string page = "联系人 zhang.san@example.com，手机 13812345678，身份证 11010519491231002X；"
                              + "错号 110105194912310021，长串 1381234567890。";
            RuleCatalog catalog = RuleCatalog.CreateDefault();
            Assert.Equal(new[] { "zhang.san@example.com" }, Find(catalog.FindRule(SensitiveRule.Email), page));
            Assert.Equal(new[] { "13812345678" }, Find(catalog.FindRule(SensitiveRule.Mobile), page));
            // The second 18-digit number fails the checksum and is dropped.
            Assert.Equal(new[] { "11010519491231002X" }, Find(catalog.FindRule(SensitiveRule.IdCard), page));
            // Amount and date ship disabled, so only the three above are compiled.
            List<SensitiveRule> enabled = catalog.CompileEnabledRules(out List<string> errors);
            Assert.Empty(errors);
            // Compiled rules come back in the order idcard, mobile, email.
            Assert.Equal(new[] { "idcard", "mobile", "email" }, enabled.Select(r => r.Id));
        }

        [Fact]
        public void CustomRegexFindsAndInvalidRegexIsRefused()
        {
            var custom = new SensitiveRule { Id = "contract", Name = "合同号", Pattern = @"HT-\d{4}-\d{3}" };
            // HT-24-1 has too few digits in each group for the pattern, so only two matches come
            // back.
            Assert.Equal(new[] { "HT-2024-001", "HT-2025-117" }, Find(custom, "合同 HT-2024-001 与 HT-2025-117，非 HT-24-1"));
            // Here MaskText keeps the first two and last two characters and masks each of the
            // other 7 with one asterisk: 2 + 7 + 2 = 11 characters.
            Assert.Equal("HT*******17", SensitiveRule.MaskText("HT-2025-117"));

            // An unclosed group makes the pattern invalid.
            var broken = new SensitiveRule { Id = "bad", Name = "坏规则", Pattern = @"([0-9]+" };
            bool accepted;
            // The refusal message goes through Localizer, whose WPF type initializer cannot run on
            // Linux; reaching it means the pattern was refused.
            try { accepted = broken.TryCompile(out _); }
            catch (TypeInitializationException) { accepted = false; }
            Assert.False(accepted);
            // A refused rule keeps no compiled cache, and matching with it returns no matches
            // instead of throwing.
            Assert.Null(broken.Cache);
            Assert.Empty(broken.FindMatches("12345", out _));
        }

        [Fact]
        public void RuleStoreSavesAndReloadsTheLibrary()
        {
            // With an empty settings folder, Load returns the factory library and no note.
            RuleStore.RuleLibrary lib = RuleStore.Load(out string note);
            Assert.Null(note);
            lib.Rules.FindRule(SensitiveRule.Amount).Enabled = true;
            lib.Rules.FindRule(SensitiveRule.Email).Enabled = false;
            lib.Rules.Backup = false;
            lib.Rules.Rules.Add(new SensitiveRule { Id = "c1", Name = "工号", Pattern = @"E\d{6}", HighRisk = true });
            var preset = new RuleStore.Preset { Name = "只查证件" };
            preset.Ids.Add(SensitiveRule.IdCard);
            lib.Presets.Add(preset);
            // Records which rule ids were used on a.pdf, keyed by its path.
            RuleStore.RecordDocument(lib, Path.Combine(_dir, "a.pdf"), new[] { "idcard", "c1" });
            RuleStore.Save(lib);

            RuleStore.RuleLibrary back = RuleStore.Load(out note);
            Assert.Null(note);
            Assert.True(back.Rules.FindRule(SensitiveRule.Amount).Enabled);
            Assert.False(back.Rules.FindRule(SensitiveRule.Email).Enabled);
            Assert.False(back.Rules.Backup);
            SensitiveRule c1 = back.Rules.FindRule("c1");
            Assert.False(c1.Builtin);
            Assert.Equal(@"E\d{6}", c1.Pattern);
            Assert.True(c1.HighRisk);
            Assert.Equal("只查证件", Assert.Single(back.Presets).Name);
            // A lookup through a path with a . segment still finds the record, so the stored key
            // and the lookup key agree after normalising.
            Assert.Equal(new[] { "idcard", "c1" }, RuleStore.GetDocumentIds(back, Path.Combine(_dir, ".", "a.pdf")));
        }

        [Fact]
        public void RuleStoreRenamesACorruptFileAndStartsFromTheFactoryRules()
        {
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(RuleStore.FilePath, "{ \"version\": 1, \"rules\": [");
            RuleStore.RuleLibrary lib = null;
            // The notice text goes through Localizer (WPF), which cannot run on Linux; the file
            // has been moved aside before that.
            try { lib = RuleStore.Load(out _); }
            catch (TypeInitializationException) { }
            Assert.False(File.Exists(RuleStore.FilePath));
            // The unreadable file is kept under FileName.bad-* with its original content.
            string bad = Assert.Single(Directory.GetFiles(_dir, RuleStore.FileName + ".bad-*"));
            Assert.StartsWith("{ \"version\": 1", File.ReadAllText(bad));
            // Checked only when Load returned; the factory library then holds five rules.
            if (lib != null) Assert.Equal(5, lib.Rules.Rules.Count);
        }

        /// <summary>
        /// The PDF has a title and author, a one-entry outline, and one file listed in the
        /// catalog's /Names /EmbeddedFiles tree; the file spec carries only a name.
        /// </summary>
        private static byte[] MakeCarrierPdf()
        {
            using (var doc = new PdfDocument())
            {
                PdfPage page = doc.AddPage();
                doc.Info.Title = "Quarterly figures";
                doc.Info.Author = "Zhang San";
                doc.Outlines.Add("Chapter 1", page);
                var spec = new PdfDictionary(doc);
                spec.Elements["/Type"] = new PdfName("/Filespec");
                spec.Elements["/F"] = new PdfString("secret.txt");
                doc.Internals.AddObject(spec);
                var names = new PdfArray(doc);
                names.Elements.Add(new PdfString("secret.txt"));
                names.Elements.Add(spec.Reference);
                var embedded = new PdfDictionary(doc);
                embedded.Elements["/Names"] = names;
                var nameTree = new PdfDictionary(doc);
                nameTree.Elements["/EmbeddedFiles"] = embedded;
                doc.Internals.Catalog.Elements["/Names"] = nameTree;
                // Saving with false leaves the MemoryStream open so ToArray can still read it.
                using (var ms = new MemoryStream()) { doc.Save(ms, false); return ms.ToArray(); }
            }
        }

        [Fact]
        public void CarrierScannerFindsOutlineAttachmentAndDocInfo()
        {
            CarrierScanner.CarrierScanResult scan = CarrierScanner.ScanCarriers(MakeCarrierPdf());
            Assert.False(scan.Unreadable);
            Assert.Equal(1, scan.Attachments);
            Assert.True(scan.Outline);
            Assert.Equal(1, scan.OutlineTopLevel);
            // DocInfoContent lists the keys of filled entries, not their values.
            Assert.Equal(new[] { "Title", "Author" }, scan.DocInfoContent);
            // PDFsharp also writes the title into XMP metadata.
            Assert.True(scan.Xmp);

            // The audit record lists the carriers by name only and drops to partial.
            var record = new AuditRecord { Status = "ok" };
            // RecordCarriers takes the PDF bytes, so a second copy is built.
            CarrierScanner.RecordCarriers(record, MakeCarrierPdf());
            Assert.Equal("partial", record.Status);
            // All carriers go into one note, each with a count or with field names joined by +.
            Assert.Equal("carriers_not_scanned=attachments=1,outline=1,docinfo=Title+Author,xmp=1", record.Notes[0]);
            Assert.DoesNotContain(record.Notes, n => n.Contains("Zhang San") || n.Contains("Quarterly"));

            // Bytes that are not a PDF set Unreadable instead of throwing.
            Assert.True(CarrierScanner.ScanCarriers(Encoding.ASCII.GetBytes("not a pdf")).Unreadable);
        }

        [Fact]
        public void CarrierScannerCountsAttachmentsInNestedNameTreeNodes()
        {
            byte[] pdf;
            using (var doc = new PdfDocument())
            {
                doc.AddPage();
                var names = new PdfArray(doc);
                names.Elements.Add(new PdfString("a.txt"));
                names.Elements.Add(new PdfString("a"));
                names.Elements.Add(new PdfString("b.txt"));
                names.Elements.Add(new PdfString("b"));
                var leaf = new PdfDictionary(doc);
                leaf.Elements["/Names"] = names;
                doc.Internals.AddObject(leaf);
                // The root's kid is an intermediate node whose own /Kids holds the leaf.
                var middle = new PdfDictionary(doc);
                middle.Elements["/Kids"] = new PdfArray(doc, leaf.Reference);
                doc.Internals.AddObject(middle);
                var embedded = new PdfDictionary(doc);
                embedded.Elements["/Kids"] = new PdfArray(doc, middle.Reference);
                var nameTree = new PdfDictionary(doc);
                nameTree.Elements["/EmbeddedFiles"] = embedded;
                doc.Internals.Catalog.Elements["/Names"] = nameTree;
                using (var ms = new MemoryStream()) { doc.Save(ms, false); pdf = ms.ToArray(); }
            }
            // A name tree lists files as name/value pairs, so the leaf's four elements are two
            // files, found two /Kids levels below the root.
            Assert.Equal(2, CarrierScanner.ScanCarriers(pdf).Attachments);
        }

        [Fact]
        public void AuditReportPdfIsAPdfThatPdfSharpOpens()
        {
            var ok = new AuditRecord { SoftwareVersion = "1.0.4", SourcePath = "/data/in.pdf", OutputPath = "/data/out.pdf", PageCount = 3 };
            ok.Notes.Add("mode=keyword-batch");
            // Failed builds a record for a file that was not processed, holding its path, status
            // and reason.
            AuditRecord failed = AuditRecord.Failed("/data/other.pdf", "failed", "encrypted");
            byte[] pdf = AuditReportPdf.CreatePdf(new List<AuditRecord> { ok, failed }, "Batch Redaction Summary");
            // Import mode is enough to read the page count and document info.
            using (PdfDocument doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import))
            {
                Assert.True(doc.PageCount >= 1);
                Assert.Equal("Batch Redaction Summary", doc.Info.Title);
            }
        }

        [Fact]
        public void BatchSummaryIsWrittenIntoEachOutputFolderAndHidesPaths()
        {
            // The nested folder name must not leak into a summary when paths are hidden.
            string a = Path.Combine(_dir, "vol-a", "secret-client"), b = Path.Combine(_dir, "vol-b");
            Directory.CreateDirectory(a);
            Directory.CreateDirectory(b);
            var done = new AuditRecord { SourcePath = Path.Combine(a, "in.pdf"), OutputPath = Path.Combine(a, "in.redacted.pdf"), SourceSha256 = "aa11" };
            AuditRecord failed = AuditRecord.Failed(Path.Combine(b, "x.pdf"), "failed", "encrypted");
            var options = new ReportOptions { HidePaths = true };
            // One summary goes to each folder in the batch: vol-a for the finished file and vol-b
            // for the failed one.
            Assert.True(AuditRecord.BuildVolumeSummaries(new List<AuditRecord> { done, failed }, options, out List<VolumeSummary> folders, out string err), err);

            Assert.Equal(2, folders.Count);
            Assert.All(folders, f => Assert.True(f.Ok && File.Exists(f.PdfPath) && File.Exists(f.CsvPath)));
            string csv = File.ReadAllText(Path.Combine(a, "_redact-summary.csv"));
            Assert.StartsWith("File,Status,Page,Rule", csv);
            // A hidden path keeps only the last folder and the file name behind an ellipsis.
            Assert.Contains("…/secret-client/in.pdf,OK", csv);
            Assert.DoesNotContain(_dir, csv);
            // Each folder's summary names the other folders of the batch.
            Assert.Matches("Other volumes: …/[^/,]+/vol-b,", csv);
            Assert.Contains("x.pdf,Failed", File.ReadAllText(Path.Combine(b, "_redact-summary.csv")));
            using (PdfDocument doc = PdfReader.Open(Path.Combine(b, "_redact-summary.pdf"), PdfDocumentOpenMode.Import))
                Assert.True(doc.PageCount >= 1);

            // A reason naming two paths keeps both, each shortened on its own.
            AuditRecord copyFailed = AuditRecord.Failed("x.pdf", "failed", @"copy C:\jobs\in\a.pdf to D:\out\b.pdf");
            Assert.Contains("copy …/in/a.pdf to …/out/b.pdf", AuditRecord.BuildCsvWithOptions(new List<AuditRecord> { copyFailed }, options));

            // An empty batch is an error, not an empty success.
            Assert.False(AuditRecord.BuildVolumeSummaries(new List<AuditRecord>(), null, out folders, out err));
        }

        [Fact]
        public void KeywordAuditHoldsASaltedHashAndNotTheKeyword()
        {
            const string word = "Project Falcon";
            byte[] input = Encoding.ASCII.GetBytes("before"), output = Encoding.ASCII.GetBytes("after");
            // Among the arguments, new[] { 2 } lists a failed OCR page counted from 0, and the
            // last argument is the keyword itself.
            AuditRecord rec = KeywordRedaction.BuildKeywordAudit(input, output, "/data/x.pdf", 4,
                null, null, new[] { 2 }, 1, 2, 0, word);
            string json = rec.ToJson();
            Assert.DoesNotContain(word, json);
            Assert.DoesNotContain(word, string.Join("\n", rec.Notes));

            string hash = rec.Notes.Single(n => n.StartsWith("keyword_sha256=")).Substring("keyword_sha256=".Length);
            string salt = rec.Notes.Single(n => n.StartsWith("keyword_salt=")).Substring("keyword_salt=".Length);
            // 32 hex characters are 16 salt bytes.
            Assert.Equal(32, salt.Length);
            byte[] saltBytes = Convert.FromHexString(salt);
            byte[] mixed = saltBytes.Concat(Encoding.UTF8.GetBytes(word)).ToArray();
            // The hash is SHA-256 over the salt bytes followed by the keyword's UTF-8 bytes.
            Assert.Equal(RedactionRecord.ComputeSha256(mixed), hash);
            // The plain hash of the keyword differs, so a dictionary of unsalted hashes does not
            // match it.
            Assert.NotEqual(RedactionRecord.ComputeSha256(Encoding.UTF8.GetBytes(word)), hash);
            // keyword_length counts characters: 14 for this keyword.
            Assert.Contains("keyword_length=14", rec.Notes);
            // A failed OCR page turns the record into partial, listed 1-based.
            Assert.Equal("partial", rec.Status);
            Assert.Contains("ocr_failed=3", rec.Notes);

            // A second record of the same keyword gets a new salt, so the two hashes differ.
            AuditRecord again = KeywordRedaction.BuildKeywordAudit(input, output, "/data/x.pdf", 4, null, null, null, 0, 0, 0, word);
            Assert.DoesNotContain("keyword_sha256=" + hash, again.Notes);
            Assert.True(KeywordRedaction.WriteKeywordAudit(Path.Combine(_dir, "x.pdf"), again, out string file, out string err), err);
            // The sidecar path is the PDF path with .redact.json appended.
            Assert.Equal(Path.Combine(_dir, "x.pdf.redact.json"), file);
            string sidecar = File.ReadAllText(file);
            Assert.DoesNotContain(word, sidecar);
            // The sidecar holds the same salted hash as the record's notes.
            Assert.Contains(again.Notes.Single(n => n.StartsWith("keyword_sha256=")), sidecar);
        }

        [Fact]
        public void TemplatePackExportedAndImportedGivesTheSameTemplates()
        {
            var a = new DocumentRecord { Name = "图纸审阅", File = "tpl_a.annotpl", Note = "红线" };
            var b = new DocumentRecord { Name = "Site survey", File = "tpl_b.annotpl", Note = "" };
            var members = new List<KeyValuePair<DocumentRecord, string>>
            {
                new KeyValuePair<DocumentRecord, string>(b, "{\"kind\":\"b\"}"),
                new KeyValuePair<DocumentRecord, string>(a, "{\"kind\":\"a\",\"text\":\"中文\"}"),
            };
            var zip = new MemoryStream();
            // The members are given b first; the manifest below lists them as tpl_a then tpl_b.
            TemplateStorage.WritePackArchive(zip, "我的模板包", new DateTime(2026, 1, 2, 3, 4, 5), members);

            // The writer leaves the stream open, so it is rewound here before the archive is read.
            zip.Position = 0;
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Read))
            {
                // Every entry, the manifest included, is accepted by IsTemplatePackFile.
                Assert.All(archive.Entries, e => Assert.True(TemplateStorage.IsTemplatePackFile(e.FullName)));
                string manifest = TemplateStorage.ReadPackMemberText(archive.GetEntry(TemplateStorage.ManifestFileName).Open(), "manifest.json");
                Assert.True(TemplateStorage.TryReadPackManifest(manifest, out string packName, out List<DocumentRecord> entries, out string error), error);
                Assert.Equal("我的模板包", packName);
                Assert.Equal(new[] { "tpl_a.annotpl", "tpl_b.annotpl" }, entries.Select(e => e.File));
                Assert.Equal(new[] { "图纸审阅", "Site survey" }, entries.Select(e => e.Name));
                Assert.Equal(new[] { "红线", "" }, entries.Select(e => e.Note));
                // Each member's text, including non-ASCII characters, comes back exactly as
                // written.
                foreach (var m in members)
                    Assert.Equal(m.Value, TemplateStorage.ReadPackMemberText(archive.GetEntry(m.Key.File).Open(), m.Key.File));
            }
            // A parent-folder step and a drive-relative name are both refused as member paths.
            Assert.False(TemplateStorage.IsSafeRelativePath("../evil.annotpl"));
            Assert.False(TemplateStorage.IsSafeRelativePath("C:evil.annotpl"));
        }

        [Fact]
        public void SettingsTemplateWrittenAndReadBackKeepsSettingsAndDropsTheLicence()
        {
            // Style tables are left out: their values may be WPF colours, which cannot load here.
            var source = new Rendering.TemplateCodec.TemplateSource { AppVersion = "1.0.4" };
            source.Settings["wm_text"] = "DRAFT";
            source.Settings["license_code"] = "ABC-123";
            source.Settings["redact_hide_paths"] = "1";
            source.Untouched.Add("线性标注");
            source.Untouched.Add("图章");
            string text = Rendering.TemplateCodec.WriteTemplate(source, out List<string> skipped);
            Assert.Empty(skipped);
            // The licence code is left out of the written template.
            Assert.DoesNotContain("ABC-123", text);
            // The untouched style group 线性标注 is written under its code dim_linear.
            Assert.Contains("\"dim_linear\"", text);

            // The reader is given the group names this build knows; 文本 was not in the template, so
            // it does not come back.
            var back = Rendering.TemplateCodec.ReadTemplate(text, new[] { "线性标注", "图章", "文本" });
            Assert.Equal("DRAFT", back.Settings["wm_text"]);
            Assert.False(back.Settings.ContainsKey("license_code"));
            // redact_hide_paths is dropped on reading as well.
            Assert.False(back.Settings.ContainsKey("redact_hide_paths"));
            // Style groups travel under their codes and come back as the groups this build knows.
            Assert.Equal(new[] { "线性标注", "图章" }, back.Untouched);
        }

        [Fact]
        public void VersionStoreKeepsThePreviousVersionAndFindsIt()
        {
            string doc = Path.Combine(_dir, "drawing.pdf");
            File.WriteAllText(doc, "%PDF-1.4 first version");
            // Copies the file as it is before the save; Skipped with a Note would mean no copy was
            // taken.
            VersionStore.PendingCapture cap = VersionStore.CaptureBeforeSave(doc);
            Assert.NotNull(cap);
            Assert.False(cap.Skipped, cap.Note);
            File.WriteAllText(doc, "%PDF-1.4 second version");
            // Called after the new content is written; null means the earlier copy was archived.
            Assert.Null(VersionStore.ArchiveCapturedVersion(cap));

            VersionStore.VersionLookup prev = VersionStore.FindPreviousVersion(doc);
            // On failure Path is null and Reason says why, which becomes the assertion message.
            Assert.True(prev.Path != null, prev.Reason);
            Assert.Equal("%PDF-1.4 first version", File.ReadAllText(prev.Path));

            // A save that leaves the content unchanged records nothing new.
            VersionStore.PendingCapture same = VersionStore.CaptureBeforeSave(doc);
            // Null again, although nothing new is stored.
            Assert.Null(VersionStore.ArchiveCapturedVersion(same));
            VersionStore.ReadStoreUsage(out int count, out int files, out bool usable);
            Assert.True(usable);
            // Two captures leave one stored version in one file, because the second capture
            // matched the stored content.
            Assert.Equal(1, count);
            Assert.Equal(1, files);
        }
    }
}
