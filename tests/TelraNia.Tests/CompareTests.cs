/*
 * Checks how PageAligner pairs the pages of two documents. Content alignment must cope with
 * inserted, edited and reordered pages. The fixed-offset and same-index modes are checked too,
 * along with a fallback on grey thumbnails for pages with no text. Page builds an element of one
 * fixed size whose bigrams come from its normalised text, so the aligner compares like with like.
 */
using PdfTools;
using Xunit;

namespace TelraNia.Tests
{
    public class CompareTests
    {
        private static PageAligner.PageElement Page(string text)
        {
            string t = PageAligner.NormalizeText(text);
            return new PageAligner.PageElement { Width = 595, Height = 842, Text = t, Bigrams = PageAligner.ComputeBigrams(t) };
        }

        private static PageAligner.PageElement[] Pages(params string[] texts)
        {
            var r = new PageAligner.PageElement[texts.Length];
            for (int i = 0; i < texts.Length; i++) r[i] = Page(texts[i]);
            return r;
        }

        [Fact]
        public void AnInsertedPageIsLeftUnmappedAndTheRestPairByContent()
        {
            var a = Pages("Chapter one: scope of the works", "Chapter two: materials and finishes", "Chapter three: drawings list");
            var b = Pages("Chapter one: scope of the works", "Inserted page: revision notes", "Chapter two: materials and finishes", "Chapter three: drawings list");

            var m = PageAligner.SelectMapping(a.Length, b.Length, PageMapMode.AutoContent, 0, a, b);

            // MapB[i] is the B index paired with A page i. A pages 0, 1 and 2 pair with B 0, 2 and
            // 3, which leaves B page 1, the inserted page, as the one unmapped.
            Assert.Equal(new[] { 0, 2, 3 }, m.MapB);
            Assert.Equal(0, m.UnmappedA);
            Assert.Equal(1, m.UnmappedB);
            Assert.Empty(m.Moved);
            Assert.False(m.LowConfidence);
        }

        [Fact]
        public void AnEditedPageStillPairsAndASwappedPageCountsAsMoved()
        {
            // Page 2 differs by one word, so it has no anchor and pairs by bigram similarity.
            var a = Pages("General notes for the structural drawings", "Foundation plan, grid lines A to F", "Roof plan and drainage layout");
            var b = Pages("Roof plan and drainage layout", "General notes for the structural drawings", "Foundation plan, grid lines A to G");

            var m = PageAligner.ComputeMapping(a, b);

            // A0 pairs with B1 and A2 with B0 by exact text. The edited A1 pairs with B2 by
            // similarity. The pair (2, 0) is listed as moved.
            Assert.Equal(new[] { 1, 2, 0 }, m.MapB);
            Assert.Contains((2, 0), m.Moved);
            Assert.Equal(0, m.UnmappedA + m.UnmappedB);
        }

        [Fact]
        public void FixedOffsetAndSameIndexModes()
        {
            var a = Pages("aaaaaaaaaa", "bbbbbbbbbb", "cccccccccc");
            var b = Pages("xxxxxxxxxx", "aaaaaaaaaa", "bbbbbbbbbb");

            var off = PageAligner.SelectMapping(3, 3, PageMapMode.Offset, 1, a, b);
            // Offset 1 pairs A page i with B page i+1: A0→B1 and A1→B2. A2 would need B3, which
            // does not exist, so it gets -1. That leaves A2 and B0 unmapped, one on each side.
            Assert.Equal(new[] { 1, 2, -1 }, off.MapB);
            Assert.Equal(1, off.UnmappedA);
            Assert.Equal(1, off.UnmappedB);
            // Same-index is the "no mapping" mode: the caller compares page i with page i.
            Assert.Null(PageAligner.SelectMapping(3, 3, PageMapMode.SameIndex, 0, a, b));
            // None and Identity, and AutoContent and Auto, are the same enum values under two
            // names.
            Assert.Equal(PageMapMode.None, PageMapMode.Identity);
            Assert.Equal(PageMapMode.AutoContent, PageMapMode.Auto);
        }

        [Fact]
        public void PagesWithoutTextPairByTheirGreyThumbnail()
        {
            // A GrayCells × GrayCells thumbnail with every cell at 255 stands for a blank page.
            byte[] blank = new byte[PageAligner.GrayCells * PageAligner.GrayCells];
            for (int i = 0; i < blank.Length; i++) blank[i] = 255;
            byte[] ink = (byte[])blank.Clone();
            // Sets 200 even-indexed cells (0, 2, …, 398) to 0. Identical thumbnails score 1.0, and
            // blank against inked scores 0.0.
            for (int i = 0; i < 200; i++) ink[i * 2] = 0;
            var a = new[] { new PageAligner.PageElement { Gray = ink }, new PageAligner.PageElement { Gray = blank } };
            var b = new[] { new PageAligner.PageElement { Gray = blank }, new PageAligner.PageElement { Gray = ink } };

            var m = PageAligner.ComputeMapping(a, b);

            // The pairing is crossed by thumbnail alone: A0 (ink) goes with B1 (ink), and A1
            // (blank) with B0 (blank).
            Assert.Equal(new[] { 1, 0 }, m.MapB);
            Assert.Equal(1.0, PageAligner.GrayscaleSimilarity(blank, blank));
            Assert.Equal(0.0, PageAligner.GrayscaleSimilarity(blank, ink));
        }
    }
}
