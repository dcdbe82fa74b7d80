/*
 * Covers the conflict rules, which work on picks keyed by lower-case item and option names. Find
 * lists conflicts, as hard or soft, for a single door or a pair. WouldRemove previews removals
 * without changing anything. Resolve removes the other side of a conflict, then any pick that
 * loses what it requires.
 */
using System.Collections.Generic;
using System.Linq;
using VALMEVO.Core;
using Xunit;

namespace VALMEVO.Tests
{
    public class ConflictsTests
    {
        /// <summary>
        /// Reads the arguments as item, option pairs into a dictionary; a repeated item keeps its
        /// last option.
        /// </summary>
        private static Dictionary<string, string> P(params string[] kv)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        [Fact]
        public void Resolve_RemovesTheOtherSideAndWhatLosesItsRequirementButNotWhatWasAlreadyMissingOne()
        {
            // Before the push/pull pick, the exit device trim already lacks an exit device, while
            // the cylinder rests on the storeroom lock function.
            var before = P("exit device trim", "pull trim (dummy)", "cylinder / core", "standard cylinder",
                "lock / latch function", "storeroom");
            var picks = new Dictionary<string, string>(before) { ["push / pull"] = "push plate & pull" };

            // Resolve first removes the lock function, which conflicts with push/pull, and then
            // the cylinder, which needs a lock function. The trim stays because it was already
            // short before the change.
            var removed = Conflicts.Resolve(picks, "push / pull", before);

            Assert.Equal(new[] { "lock / latch function", "cylinder / core" }, removed.Select(r => r.item));
            Assert.Equal(new[] { "exit device trim", "push / pull" }, picks.Keys.OrderBy(k => k));
        }

        [Fact]
        public void WouldRemove_LeavesThePicksAlone()
        {
            var picks = P("closer", "surface, parallel arm");

            // Adding a full-power operator would remove the closer, yet the picks dictionary still
            // holds the closer afterwards.
            Assert.Equal("closer", Conflicts.WouldRemove(picks, "automatic operator", "full-power operator").Single().item);
            Assert.Equal(new[] { "closer" }, picks.Keys);
        }

        [Fact]
        public void Find_PairOnlyPicksAreConflictsOnASingleDoor()
        {
            // Manual flush bolts and a rim exit device with removable mullion only make sense on a
            // pair.
            var picks = P("flush bolts", "manual flush bolts", "exit device", "rim with removable mullion");

            // On a single door both pair-only items are reported; Distinct is used because an item
            // may appear in more than one conflict.
            Assert.Equal(new[] { "exit device", "flush bolts" }, Conflicts.Find(picks, false).Select(c => c.Item).Distinct().OrderBy(x => x));
            var onPair = Conflicts.Find(picks, true);
            // On a pair the flush bolts still conflict with the exit device, and that conflict is
            // hard.
            Assert.Equal(("flush bolts", "exit device", false), (onPair.Single().Item, onPair.Single().Other, onPair.Single().Soft));
        }

        [Fact]
        public void Find_OddCombinationsAreSoftAndOnlyForItemsNotAlreadyFlagged()
        {
            // A stop arm on the closer with a wall stop, and access control with no electrified
            // locking, are unusual rather than wrong. Both are soft, and the access-control one
            // names no other item.
            var soft = Conflicts.Find(P("closer", "surface, parallel arm with stop", "stop / holder", "wall stop",
                "access control", "card reader"), false);
            Assert.Equal(new[] { ("access control", (string)null), ("closer", "stop / holder") },
                soft.Select(c => (c.Item, c.Other)).OrderBy(x => x.Item1));
            Assert.All(soft, c => Assert.True(c.Soft));

            // A stop arm with an overhead stop is a hard conflict and comes first. Spring hinges
            // with a closer add a soft one for hinges. The closer is already flagged, so it gets
            // no soft entry of its own.
            var hard = Conflicts.Find(P("closer", "surface, parallel arm with stop", "stop / holder", "overhead stop",
                "hinges", "spring hinges"), false);
            Assert.Equal(new[] { false, true }, hard.Select(c => c.Soft));
            Assert.Equal("hinges", hard[1].Item);
        }
    }
}
