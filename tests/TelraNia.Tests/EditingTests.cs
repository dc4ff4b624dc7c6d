/*
 * Exercises the program's editing helpers directly, with no window involved. It covers tally group
 * entries stored as JSON in a setting, the undo manager with its two recorded command kinds, the
 * .annox object-exchange package, and the CSV helpers behind quantity and tally exports. Each test
 * builds its own input in memory, calls static methods or a fresh manager, and asserts on what
 * comes back, so the tests share no state. The undo tests get their manager from NewManager, whose
 * page callback fixes the page number that the manager stamps on each record.
 */
using System.Collections.Generic;
using System.Linq;
using App.Redaction;
using Editing;
using History;
using Licensing;
using PdfTools;
using Xunit;

namespace TelraNia.Tests
{
    public class EditingTests
    {
        // ---------- tally groups (setting "tally_groups") ----------

        [Fact]
        public void TallyGroups_RoundTripThroughTheSetting()
        {
            // Names and codes carry spaces around them and one name holds quotes, so the round
            // trip checks trimming in CreateEntry as well as escaping in the stored JSON.
            var groups = new List<GroupEntry>
            {
                GroupEntry.CreateEntry("  门窗 ", " M1 "),
                GroupEntry.CreateEntry("Pipe \"A\"", ""),
            };
            var back = GroupEntry.Deserialize(GroupEntry.Serialize(groups));
            Assert.Equal(2, back.Count);
            Assert.Equal("门窗", back[0].Name);
            Assert.Equal("M1", back[0].Code);
            Assert.Equal("Pipe \"A\"", back[1].Name);
            Assert.Equal("", back[1].Code);
        }

        /// <summary>
        /// Each stored value is unreadable in a different way: empty, not JSON at all, and a single
        /// JSON object where a list is expected. All three must give an empty list instead of
        /// throwing.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("not json")]
        [InlineData("{\"name\":\"x\"}")]
        public void TallyGroups_UnreadableSettingGivesAnEmptyList(string stored)
        {
            Assert.Empty(GroupEntry.Deserialize(stored));
        }

        [Fact]
        public void TallyGroups_BlankAndRepeatedNamesAreDropped()
        {
            // The array mixes a good entry, a blank name, "a" (a repeat of "A" in another case)
            // and a bare number. Only the first survives, so repeats are matched ignoring case and
            // the first one wins.
            var back = GroupEntry.Deserialize("[{\"name\":\"A\",\"code\":\"1\"},{\"name\":\" \"},{\"name\":\"a\",\"code\":\"2\"},7]");
            var only = Assert.Single(back);
            Assert.Equal("1", only.Code);
            // CreateEntry gives null when the name is blank after trimming, which is why callers
            // such as the merge test can meet null entries.
            Assert.Null(GroupEntry.CreateEntry("   ", "x"));
        }

        [Fact]
        public void TallyGroups_MergeAddsOnlyNewNamesIgnoringCase()
        {
            var target = new List<GroupEntry> { GroupEntry.CreateEntry("Door", "D") };
            // " door " equals "Door" after trimming and case folding, so it is skipped and its
            // code X is not applied. The null is skipped too, which leaves Window as the single
            // addition that MergeInto returns.
            var incoming = new List<GroupEntry> { GroupEntry.CreateEntry(" door ", "X"), GroupEntry.CreateEntry("Window", "W"), null };
            Assert.Equal(1, GroupEntry.MergeInto(target, incoming));
            Assert.Equal(new[] { "Door", "Window" }, target.ConvertAll(g => g.Name));
            // The lookup trims and ignores case on the query as well; an empty query finds
            // nothing.
            Assert.Equal("D", GroupEntry.FindByName(target, "DOOR ").Code);
            Assert.Null(GroupEntry.FindByName(target, ""));
        }

        // ---------- undo / redo (UndoManager with the commands the program records) ----------

        private static UndoManager NewManager(int page = 3) => new UndoManager(() => null, () => page);

        [Fact]
        public void Undo_RunsNewestFirstAndRedoReplaysInOrder()
        {
            var log = new List<string>();
            var um = NewManager();
            // TryExecute and Record both push onto the same undo stack. The delegates only log, so
            // the log shows the order in which undo and redo callbacks fire.
            um.TryExecute(new AnnotationActionCommand(() => log.Add("undo A"), () => log.Add("redo A")));
            um.Record(new PdfActionCommand(0, () => log.Add("undo B"), () => log.Add("redo B")));

            // Peek gives the top command and UndoOne is handed it explicitly. The expected "undo
            // B" before "undo A" shows last-in first-out order, and redo then replays A before B.
            um.UndoOne(um.Peek());
            um.UndoOne(um.Peek());
            Assert.False(um.CanUndo);
            um.RedoOne(um.PeekRedo());
            um.RedoOne(um.PeekRedo());

            Assert.Equal(new[] { "undo B", "undo A", "redo A", "redo B" }, log);
            Assert.True(um.CanUndo);
            Assert.False(um.CanRedo);
        }

        [Fact]
        public void Undo_ANewRecordClearsTheRedoStack()
        {
            var um = NewManager();
            um.TryExecute(new AnnotationActionCommand(() => { }, () => { }));
            um.UndoOne(um.Peek());
            Assert.True(um.CanRedo);

            // Any new command after an undo empties the redo stack, so the undone command can no
            // longer be redone and PeekRedo returns null.
            um.TryExecute(new AnnotationActionCommand(() => { }, () => { }));
            Assert.False(um.CanRedo);
            Assert.Null(um.PeekRedo());
        }

        [Fact]
        public void Undo_OnlyTheTopCommandRuns()
        {
            int runs = 0;
            var um = NewManager();
            var first = new AnnotationActionCommand(() => runs++, () => { });
            um.TryExecute(first);
            um.TryExecute(new AnnotationActionCommand(() => { }, () => { }));
            um.UndoOne(first);               // not on top: ignored
            // runs stays 0 because UndoOne ignores a command that is not on top, so nothing is
            // undone out of order.
            Assert.Equal(0, runs);
            um.Clear();
            Assert.False(um.CanUndo);
        }

        [Fact]
        public void Undo_RecordsAreBoundToTheCurrentPageUnlessWholeDocument()
        {
            // Page 5 is what the manager's page callback reports while commands are recorded.
            var um = NewManager(page: 5);
            var onPage = new AnnotationActionCommand(() => { }, () => { });
            var whole = new AnnotationActionCommand(() => { }, () => { }) { WholeDocument = true };
            var pdf = new PdfActionCommand(2, () => { }, () => { });
            um.TryExecute(onPage);
            um.TryExecute(whole);
            um.Record(pdf);
            // Recording stamps the command with the manager's current page. A WholeDocument
            // command gets -1 instead, and a PdfActionCommand keeps the page given to its
            // constructor (2, not 5).
            Assert.Equal(5, onPage.Page);
            Assert.Equal(-1, whole.Page);
            Assert.Equal(2, pdf.Page);
            Assert.Equal(EditLayer.Pdf, pdf.Layer);
            Assert.Equal(EditLayer.Annotation, onPage.Layer);
        }

        // ---------- object exchange (.annox) and quantity CSV ----------

        [Fact]
        public void Annox_EveryVisualTypeHasAStableCodeThatReadsBack()
        {
            Assert.Equal("dim_linear", DocumentPackage.KindNameOf("DimensionVisual"));
            Assert.Equal("poly_measure", DocumentPackage.KindNameOf("PolylineMeasureVisual"));
            var codes = new HashSet<string>();
            // Every known visual type must have a unique kind code: HashSet.Add returns false on a
            // repeat and the assert then fails with the type name as its message.
            // NormalizeTypeName must also map each code back to the same type.
            foreach (var type in DocumentPackage.TypeNames)
            {
                string code = DocumentPackage.KindNameOf(type);
                Assert.True(codes.Add(code), type);
                Assert.Equal(type, DocumentPackage.NormalizeTypeName(code));
            }
        }

        [Fact]
        public void Annox_PageFramesAndHeaderRoundTrip()
        {
            // Frames exist only for pages 0 and 2 while PageCount says 3, so frames are sparse and
            // keyed by page index.
            var meta = new DocumentPackage.PackageMeta { PageCount = 3, AppVersion = "1.0.4", DocType = "pdf", DocName = "plan.pdf", ExportedAt = "2026-01-02" };
            var pages = new Dictionary<int, DocumentPackage.PageInfo>
            {
                [0] = new DocumentPackage.PageInfo { Page = 0, PdfW = 595, PdfH = 842, CanvasW = 1240, CanvasH = 1754 },
                [2] = new DocumentPackage.PageInfo { Page = 2, PdfW = 842, PdfH = 595, CanvasW = 1754, CanvasH = 1240, Unit = "img" },
            };
            string json = DocumentPackage.SerializePackage(meta, pages, new List<DocumentPackage.ObjectRecord>());
            // The header is matched literally, spacing after the colon included, so a change in
            // JSON formatting fails here.
            Assert.Contains("\"kind\": \"TelraNia.Objects\"", json);

            var back = DocumentPackage.ReadPackage(json);
            Assert.Equal(3, back.Meta.PageCount);
            Assert.Equal("plan.pdf", back.Meta.DocName);
            // Dictionary key order is not guaranteed, so the keys are sorted before they are
            // compared.
            Assert.Equal(new[] { 0, 2 }, back.Frames.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(1754, back.Frames[2].CanvasW);
            Assert.Equal("img", back.Frames[2].Unit);
            Assert.Empty(back.Records);
        }

        [Fact]
        public void Annox_ImportRescalesByTheRatioOfThePageFrames()
        {
            // Canvas units per PDF point are 1190/595 = 2 in the source and 892.5/595 = 1.5 in the
            // target, and 1.5 / 2 = 0.75, compared to 9 decimal places.
            var source = new DocumentPackage.PageInfo { PdfW = 595, CanvasW = 1190 };
            var target = new DocumentPackage.PageInfo { PdfW = 595, CanvasW = 892.5 };
            Assert.Equal(0.75, DocumentPackage.GetPageScaleRatio(source, target), 9);
            // A target with PdfW 0 has no usable frame, and the ratio falls back to 1.0, which
            // leaves coordinates unscaled.
            Assert.Equal(1.0, DocumentPackage.GetPageScaleRatio(source, new DocumentPackage.PageInfo { PdfW = 0, CanvasW = 10 }));
        }

        [Fact]
        public void QuantityCsv_QuotesSeparatorsAndDefusesFormulas()
        {
            // A field with a comma is wrapped in quotes, and inner quotes are doubled as in "say
            // ""hi""". Plain text passes unchanged.
            Assert.Equal("\"a,b\"", MeasurementCsv.EscapeCsvField("a,b"));
            Assert.Equal("\"say \"\"hi\"\"\"", MeasurementCsv.EscapeCsvField("say \"hi\""));
            Assert.Equal("plain", MeasurementCsv.EscapeCsvField("plain"));
            // A leading = or @ gets a space in front, so a spreadsheet reads the cell as text. A
            // plain number is left alone.
            Assert.Equal(" =SUM(A1)", MeasurementCsv.NeutralizeFormula("=SUM(A1)"));
            Assert.Equal(" @x", MeasurementCsv.NeutralizeFormula("@x"));
            Assert.Equal("12", MeasurementCsv.NeutralizeFormula("12"));
            // The expected bytes are the three-byte UTF-8 byte order mark followed by the
            // character's UTF-8 encoding.
            var bytes = MeasurementCsv.ToUtf8WithBom("米");
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, 0xE7, 0xB1, 0xB3 }, bytes);
        }

        [Fact]
        public void TallyCsv_GroupsCountInOrderOfFirstAppearanceIgnoringCase()
        {
            // "door" repeats "Door" in another case and is counted with it, and the null row is
            // skipped.
            var rows = new List<TallyEntry>
            {
                new TallyEntry { Group = "Door", Code = "D" },
                new TallyEntry { Group = "Window", Code = "W" },
                new TallyEntry { Group = "door", Code = "x" },
                null,
            };
            var groups = TallyReport.SummarizeGroups(rows);
            Assert.Equal(new[] { "Door", "Window" }, groups.ConvertAll(g => g.Group));
            Assert.Equal(new[] { 2, 1 }, groups.ConvertAll(g => g.Count));
            // A group keeps the code of its first row, D, not the later x.
            Assert.Equal("D", groups[0].Code);
        }
    }
}
