// StampImages: the stamp book's file names, free-name allocation, listing and delete guard. The tests
// touch no WPF type, so they run on Linux.
using System;
using System.IO;
using Xunit;

namespace TelraNia.Tests
{
    public class StampImagesTests : IDisposable
    {
        private readonly string _root;
        private readonly string _stamps;

        public StampImagesTests()
        {
            // GUID format N gives 32 hex digits with no hyphens, so every test instance gets its
            // own folder and parallel runs never share files.
            _root = Path.Combine(Path.GetTempPath(), "telrania-p4-stamps-" + Guid.NewGuid().ToString("N"));
            // The stamp folder sits one level under the root, so the delete test can place a
            // correctly named file just outside it.
            _stamps = Path.Combine(_root, StampImages.FolderName);
            Directory.CreateDirectory(_stamps);
        }

        public void Dispose()
        {
            // The recursive delete removes both folders, and any failure is swallowed so cleanup
            // never fails a test.
            try { Directory.Delete(_root, true); } catch { }
        }

        [Fact]
        public void NamesReadBackWithTimeAndDuplicateNumber()
        {
            // Worked example: 5 March 2024 14:07:09 becomes stamp_20240305_140709.png. A duplicate
            // number of 3 adds _3 before the extension, and the first copy has no suffix.
            var t = new DateTime(2024, 3, 5, 14, 7, 9);
            Assert.Equal("stamp_20240305_140709.png", StampImages.NameFor(t));
            Assert.Equal("stamp_20240305_140709_3.png", StampImages.NameFor(t, 3));

            Assert.True(StampImages.TryParseName(StampImages.NameFor(t, 3), out DateTime when, out int dup));
            Assert.Equal(t, when);
            Assert.Equal(3, dup);
            // Parsing ignores letter case, and a name with no suffix reads back as duplicate 1.
            Assert.True(StampImages.TryParseName("STAMP_20240305_140709.PNG", out _, out dup));
            Assert.Equal(1, dup);
        }

        [Theory]
        [InlineData("stamp_20240305_140709_1.png")]   // NameFor never writes "_1"
        [InlineData("stamp_20241305_140709.png")]     // month 13
        [InlineData("stamp_20240305_140709_.png")]
        [InlineData("sign_20240305_140709.png")]
        [InlineData("stamp_20240305_140709.jpg")]
        [InlineData("stamp_.png")]
        public void NamesNotWrittenByNameForAreRefused(string name)
        {
            // Each name is refused for its own reason, so only shapes NameFor can produce pass;
            // "_1" is refused because NameFor writes the first copy without a suffix, leaving each
            // file exactly one name.
            Assert.False(StampImages.IsStampFile(name));
        }

        [Fact]
        public void AllocationSkipsTakenNamesAndListShowsNewestFirst()
        {
            var t = new DateTime(2024, 3, 5, 14, 7, 9);
            // In an empty folder the plain name is free, and once that file exists the next call
            // moves on to _2.
            string first = StampImages.AllocatePath(_stamps, t);
            Assert.Equal(Path.Combine(_stamps, StampImages.NameFor(t)), first);
            File.WriteAllBytes(first, new byte[] { 1 });
            string second = StampImages.AllocatePath(_stamps, t);
            Assert.Equal(Path.Combine(_stamps, StampImages.NameFor(t, 2)), second);
            File.WriteAllBytes(second, new byte[] { 2 });
            // A file without the stamp name pattern must be left out of the listing, which is why
            // the count is 2.
            File.WriteAllText(Path.Combine(_stamps, "notes.txt"), "x");

            // Both names carry the same time, and first gets the later write time, so it must be
            // listed ahead of second.
            File.SetLastWriteTime(first, new DateTime(2024, 1, 1));
            File.SetLastWriteTime(second, new DateTime(2023, 1, 1));
            var items = StampImages.List(_stamps);
            Assert.Equal(2, items.Count);
            Assert.Equal(first, items[0].Path);
            Assert.Equal(second, items[1].Path);
        }

        [Fact]
        public void DeleteWorksOnlyInsideTheStampFolder()
        {
            // This file has a valid stamp name but lies outside the stamp folder, so it must be
            // refused with an error and left on disk.
            string outside = Path.Combine(_root, "stamp_20240305_140709.png");
            File.WriteAllBytes(outside, new byte[] { 1 });
            Assert.False(StampImages.TryDelete(outside, out string err));
            Assert.NotNull(err);
            Assert.True(File.Exists(outside));

            string inside = Path.Combine(_stamps, "stamp_20240305_140709.png");
            File.WriteAllBytes(inside, new byte[] { 1 });
            Assert.True(StampImages.TryDelete(inside, out err));
            Assert.False(File.Exists(inside));
            // A second delete of a file that is already gone still returns true.
            Assert.True(StampImages.TryDelete(inside, out err));   // already gone counts as deleted
        }
    }
}
