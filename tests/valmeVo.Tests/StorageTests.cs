/*
 * Tests Storage's per-model state files, the set library, set numbering and matching, and the
 * remembered parameter, all against files under Dir. AddToSet joins these: it finds the target set
 * by number or name, or else creates one from the library under the next number. It then moves the
 * uids, drops them from Released and saves.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using VALMEVO.Core;
using Xunit;

namespace VALMEVO.Tests
{
    public class StorageTests : Saves
    {
        [Fact]
        public void AddToSet_MovesDoorsIntoTheMatchedSetOrANewOneFromTheLibrary()
        {
            var st = new ProjectState();
            st.Sets.Add(new HardwareSet { Name = "Office", Number = "01", Uids = new List<string> { "u1", "u2" } });
            st.Sets.Add(new HardwareSet { Name = "Stair", Number = "02", Uids = new List<string> { "u3" } });
            st.Released.Add("u1");
            Storage.SaveState("P", st);
            var lib = Storage.LoadLibrary();
            lib["Privacy"] = new JObject { ["picks"] = new JObject { ["i1"] = "o1" }, ["text"] = "Lock inside.", ["operation"] = "Free egress." };
            Storage.SaveLibrary(lib);

            // The trailing '02' picks Stair by number, so 'Anything' plays no part. u3 is already
            // there and only u1 moves, giving moved = 1.
            var (stair, isNew, moved) = Storage.AddToSet("P", "Anything", new[] { "u1", "u3" }, "02");
            Assert.False(isNew);
            Assert.Equal("Stair", stair.Name);
            Assert.Equal(1, moved);

            var (privacy, created, _) = Storage.AddToSet("P", "Privacy", new[] { "u2" });
            Assert.True(created);
            Assert.Equal(("03", "Lock inside.", "Free egress.", "o1"), (privacy.Number, privacy.Text, privacy.Operation, privacy.Picks["i1"]));

            var saved = Storage.LoadState("P");
            // Office loses both uids but stays as an empty set, Stair appends u1 after u3, and u1
            // leaves Released once assigned.
            Assert.Equal(new[] { "", "u3,u1", "u2" }, saved.Sets.Select(s => string.Join(",", s.Uids)));
            Assert.Empty(saved.Released);
        }

        [Fact]
        public void NextNumber_FollowsTheHighestNumericNumber()
        {
            Assert.Equal("01", Storage.NextNumber(new HardwareSet[0]));
            // A9 and the empty number don't parse and are skipped. The highest, 5, plus one is
            // padded to 06, while 99 + 1 grows to 100.
            Assert.Equal("06", Storage.NextNumber(new[] { "01", "05", "A9", "" }.Select(n => new HardwareSet { Number = n })));
            Assert.Equal("100", Storage.NextNumber(new[] { new HardwareSet { Number = "99" } }));
        }

        [Fact]
        public void MatchSet_ByNumberBeforeName()
        {
            var byName = new HardwareSet { Name = "02", Number = "01" };
            var byNumber = new HardwareSet { Name = "Office", Number = "02" };
            var sets = new[] { byName, byNumber };

            // The trimmed '02' matches byNumber's number although byName's name is also 02, so
            // number wins. Names compare ignoring case, and an empty value matches nothing.
            Assert.Same(byNumber, Storage.MatchSet(sets, " 02 "));
            Assert.Same(byNumber, Storage.MatchSet(sets, "OFFICE"));
            Assert.Null(Storage.MatchSet(sets, ""));
            Assert.True(Storage.LooksLikeNumber("S-1"));
            Assert.False(Storage.LooksLikeNumber("Stair Doors"));
            Assert.False(Storage.LooksLikeNumber("ABCDEFGHIJK"));
        }

        [Fact]
        public void State_IsKeyedByModelTitleAndOldFilesGetDefaults()
        {
            Directory.CreateDirectory(Dir);
            // The colon and both spaces in the title become underscores, so 'Tower Phase 1.rvt'
            // maps to another file. Fields absent from the old JSON load as empty strings and
            // empty collections.
            File.WriteAllText(Path.Combine(Dir, "sets_Tower__Phase_1.rvt.json"), "{\"sets\":[{\"name\":\"Old\"}]}");

            var st = Storage.LoadState("Tower: Phase 1.rvt");

            var old = st.Sets.Single();
            Assert.Equal(("Old", "", 0, 0, ""), (old.Name, old.Number, old.Uids.Count, old.Picks.Count, old.Operation));
            Assert.Empty(Storage.LoadState("Tower Phase 1.rvt").Sets);
        }

        [Fact]
        public void Settings_TheParameterIsRememberedPerModel()
        {
            Storage.SaveParam("A", "Hardware Set");
            Storage.SaveParam("B", "HW Group");

            Assert.Equal("Hardware Set", Storage.SavedParam("A"));
            Assert.Equal("HW Group", Storage.SavedParam("New Model"));   // the last choice for a model not seen
        }
    }
}
