/*
 * Checks page-range text handling: 1-based user ranges become sorted, merged 0-based indexes
 * clipped to the page count, and back again.
 */
using PdfTools;
using Xunit;

namespace TelraNia.Tests
{
    public class PageRangesTests
    {
        [Fact]
        public void RangesAreClippedSortedAndMerged()
        {
            // 8-12 is clipped to 10 pages, and the full-width comma separates parts like the ASCII
            // one.
            Assert.Equal(new[] { 0, 1, 2, 4, 7, 8, 9 }, PageRanges.GetPages("5, 1-3，8-12", 10));
            Assert.Equal("1-3, 5, 8-10", PageRanges.FormatPages(new[] { 9, 0, 1, 2, 4, 7, 8 }));
        }

        [Fact]
        public void ABadPartRefusesTheWholeRange()
        {
            Assert.Null(PageRanges.GetPages("1-3,x", 10));
            Assert.Null(PageRanges.GetPages("1-2-3", 10));
            // A negative part fails the whole range, so no page is reported as contained.
            Assert.False(PageRanges.ContainsPage("2,-3", 10, 1));
        }
    }
}
