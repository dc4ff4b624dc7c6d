// Text diff under the compare's change snippets (DiffHelper). FormatDiffSnippet itself
// reads Localizer, whose static fields are WPF types, so on Linux only the hunks it is built from
// are tested.
using System.Collections.Generic;
using System.Linq;
using PdfTools;
using Xunit;

namespace TelraNia.Tests
{
    public class CompareDiffTests
    {
        [Fact]
        public void AChangedWordIsOneHunkAndChangesOneTokenApartMerge()
        {
            Assert.True(DiffHelper.TryComputeDiff("the quick brown fox jumps", "the quick red fox jumps", out var hunks));
            var h = Assert.Single(hunks);
            Assert.Equal((2, 1, 2, 1), (h.StartA, h.LenA, h.StartB, h.LenB));

            Assert.True(DiffHelper.TryComputeDiff("a b c d e", "a X c Y e", out hunks));
            h = Assert.Single(hunks);
            Assert.Equal((1, 3, 1, 3), (h.StartA, h.LenA, h.StartB, h.LenB));

            // A pure insertion has LenA 0; identical texts succeed with no hunk list.
            Assert.True(DiffHelper.TryComputeDiff("page 3 of 9", "page 3 of 10 of 9", out hunks));
            h = Assert.Single(hunks);
            Assert.Equal(0, h.LenA);
            Assert.True(DiffHelper.TryComputeDiff("same", "same", out hunks));
            Assert.Null(hunks);
        }

        [Fact]
        public void NumbersStayWholeAndCjkSplitsPerCharacter()
        {
            var texts = DiffHelper.Tokenize("共 1,234.5 元abc中文 3.").Select(t => t.Text);
            Assert.Equal(new[] { "共", "1,234.5", "元", "abc", "中", "文", "3", "." }, texts);
        }

        [Fact]
        public void TextsOverTheTokenLimitAreNotDiffed()
        {
            string big = string.Join(" ", Enumerable.Range(0, 2001).Select(i => "w" + i));
            Assert.True(DiffHelper.IsDiffTooLarge(big, "short"));
            Assert.False(DiffHelper.TryComputeDiff(big, "short", out var hunks));
            Assert.Null(hunks);
            // Long texts of few tokens are still compared.
            Assert.False(DiffHelper.IsDiffTooLarge(new string('x', 3000), new string('y', 3000)));
        }
    }
}
