using System.Collections.Generic;
using App.Redaction;
using Xunit;

namespace TelraNia.Tests
{
    public class EditingTests
    {
        // ---------- tally groups (setting "tally_groups") ----------

        [Fact]
        public void TallyGroups_RoundTripThroughTheSetting()
        {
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
            var back = GroupEntry.Deserialize("[{\"name\":\"A\",\"code\":\"1\"},{\"name\":\" \"},{\"name\":\"a\",\"code\":\"2\"},7]");
            var only = Assert.Single(back);
            Assert.Equal("1", only.Code);
            Assert.Null(GroupEntry.CreateEntry("   ", "x"));
        }

        [Fact]
        public void TallyGroups_MergeAddsOnlyNewNamesIgnoringCase()
        {
            var target = new List<GroupEntry> { GroupEntry.CreateEntry("Door", "D") };
            var incoming = new List<GroupEntry> { GroupEntry.CreateEntry(" door ", "X"), GroupEntry.CreateEntry("Window", "W"), null };
            Assert.Equal(1, GroupEntry.MergeInto(target, incoming));
            Assert.Equal(new[] { "Door", "Window" }, target.ConvertAll(g => g.Name));
            Assert.Equal("D", GroupEntry.FindByName(target, "DOOR ").Code);
            Assert.Null(GroupEntry.FindByName(target, ""));
        }
    }
}
