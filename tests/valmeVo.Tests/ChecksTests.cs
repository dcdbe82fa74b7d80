/*
 * Exercises Checks.Run, which turns a hardware set plus its doors into check results keyed by id
 * with a level (ok, warn, red or gray), short and long text. It also exercises Checks.Status,
 * which reduces those results to one status for the set, and Operation.Suggest, which drafts the
 * operation text from the picks. Each test builds sets by item and option name through Pick and a
 * fresh default catalog loaded into the temporary Storage.Dir.
 */
using System.Collections.Generic;
using System.Linq;
using VALMEVO.Core;
using Xunit;

namespace VALMEVO.Tests
{
    public class ChecksTests : Saves
    {
        private readonly HardwareCatalog cat;

        /// <summary>
        /// A fresh default catalog for each test, loaded after Saves has pointed Storage.Dir at a
        /// new folder.
        /// </summary>
        public ChecksTests() { cat = Catalog.Load(); }

        /// <summary>
        /// Indexes the results by check id so a test can look up one check. A check that did not
        /// apply is simply absent, which the ContainsKey asserts rely on.
        /// </summary>
        private Dictionary<string, CheckResult> Run(HardwareSet s, params DoorData[] doors) =>
            Checks.Run(cat, s, doors).ToDictionary(c => c.Id);

        private const string Hinges = "Hinges", Lock = "Lock / latch function", Closer = "Closer";

        [Fact]
        public void MixedRatings_RedWhenRatedAndNonRatedMix()
        {
            var s = Pick.Set(cat, Hinges, "Butt hinges, heavy weight", Lock, "Passage");

            // A 90 MIN door, a blank-rated door and one rated "Non-rated 20" give one count per
            // rating label. Rated and non-rated doors together make the check red.
            var mixed = Run(s, Pick.Door("1", rating: "90 MIN"), Pick.Door("2"), Pick.Door("3", rating: "Non-rated 20"));
            Assert.Equal(("red", "Mixed ratings: 90 MIN (1), Non-rated 20 (1), non-rated (1)"), (mixed["rating"].Level, mixed["rating"].Text));
            // Two different ratings that are both rated only warn.
            Assert.Equal("warn", Run(s, Pick.Door("1", rating: "90 MIN"), Pick.Door("2", rating: "45 MIN"))["rating"].Level);
            // A rating text starting with "Non-rated" is not rated, even though it is not empty.
            Assert.False(Checks.IsRated(Pick.Door("3", rating: "Non-rated 20")));
        }

        [Fact]
        public void RatedDoors_NeedACloserAPositiveLatchAndNoMechanicalHoldOpen()
        {
            var rated = Pick.Door("1", rating: "90 MIN");

            // Dummy trim has no latch and the set has no closer, so a rated door fails both
            // checks.
            var bare = Run(Pick.Set(cat, Hinges, "Butt hinges, heavy weight", Lock, "Dummy trim"), rated);
            Assert.Equal(("red", "red"), (bare["rated_closer"].Level, bare["rated_latch"].Level));

            // A hold-open arm counts as the closer problem. The overhead holder is a mechanical
            // hold-open and is red. A storeroom lock latches, so no latch result appears.
            var holdOpen = Run(Pick.Set(cat, Lock, "Storeroom", Closer, "Surface, hold-open arm", "Stop / holder", "Overhead stop / holder"), rated);
            Assert.Equal("Hold-open arm", holdOpen["rated_closer"].Short);
            Assert.Equal("red", holdOpen["rated_holdopen"].Level);
            Assert.False(holdOpen.ContainsKey("rated_latch"));

            // A full-power operator satisfies the closer check. A magnetic holder that releases on
            // fire alarm raises no hold-open result, and the exit device latches.
            var magnet = Run(Pick.Set(cat, "Exit device", "Rim", "Automatic operator", "Full-power operator", "Stop / holder", "Magnetic hold-open (fire alarm release)"), rated);
            Assert.Equal("ok", magnet["rated_closer"].Level);
            Assert.False(magnet.ContainsKey("rated_holdopen") || magnet.ContainsKey("rated_latch"));
            // A door without a rating gets none of the rated checks.
            Assert.False(Run(Pick.Set(cat, Lock, "Storeroom"), Pick.Door("2")).ContainsKey("rated_closer"));
        }

        [Fact]
        public void StandardHinges_WarnOnLeavesOver36Inches()
        {
            var s = Pick.Set(cat, Hinges, "Butt hinges, standard weight", Lock, "Passage");

            // A 42" leaf is wider than 36", so standard-weight hinges warn.
            Assert.Equal("warn", Run(s, Pick.Door("1", 42))["hinges"].Level);
            Assert.Equal("ok", Run(s, Pick.Door("1", 72))["hinges"].Level);    // a pair of 36" leaves
            // 84" is read as a pair of 42" leaves, so it warns like a single 42" leaf.
            Assert.Equal("warn", Run(s, Pick.Door("1", 84))["hinges"].Level);
            // A set with no hinges at all is red, not a warning.
            Assert.Equal("red", Run(Pick.Set(cat, Lock, "Passage"), Pick.Door("1"))["hinges"].Level);
        }

        [Fact]
        public void Pairs_NeedAWayToHoldTheInactiveLeafAndACoordinatorWithAnOverlappingAstragal()
        {
            var pair = Pick.Door("1", 72);

            // A 72" door counts as a pair. A lock alone gives no means of holding the inactive
            // leaf, so the check asks for the pair to be checked.
            Assert.Equal("Check pair", Run(Pick.Set(cat, Lock, "Passage"), pair)["pairs"].Short);
            // Flush bolts with an overlapping astragal hold the inactive leaf, but without a
            // coordinator the leaves can close in the wrong order.
            Assert.Equal("Needs coordinator", Run(Pick.Set(cat, Lock, "Passage", "Flush bolts", "Automatic flush bolts",
                "Astragal", "Overlapping astragal"), pair)["pairs"].Short);
            // Concealed vertical rods hold both leaves, so the pair check passes with nothing else
            // picked.
            Assert.Equal("ok", Run(Pick.Set(cat, "Exit device", "Concealed vertical rod"), pair)["pairs"].Level);
            Assert.False(Run(Pick.Set(cat, Lock, "Passage"), Pick.Door("2")).ContainsKey("pairs"));
        }

        [Fact]
        public void Status_NoDoorsThenRedThenOperation()
        {
            var s = Pick.Set(cat, Lock, "Passage");

            // With no doors nothing is checked, and a set with no uids reports "No doors" in gray.
            Assert.Empty(Checks.Run(cat, s, new List<DoorData>()));
            Assert.Equal(("No doors", "gray"), Checks.Status(s, new List<CheckResult>()));
            s.Uids.Add("u1");
            var results = Checks.Run(cat, s, new[] { Pick.Door("1") });
            // With one uid and one door, the missing-hinges red outranks the missing-operation
            // warning in the status.
            Assert.Equal(("Missing hinges", "red"), Checks.Status(s, results));
            // An ignored check id no longer counts, so the next open issue, the warning for no
            // operation, becomes the status.
            s.Ignored.Add("hinges");
            Assert.Equal(("No operation", "warn"), Checks.Status(s, Checks.Run(cat, s, new[] { Pick.Door("1") })));
        }

        [Fact]
        public void Operation_IsDraftedFromExitDevicesElectrifiedLockingAndHolders()
        {
            // Op builds a set from alternating item and option names and drafts its operation
            // text.
            string Op(params string[] picks) => Operation.Suggest(cat, Pick.Set(cat, picks).Picks);

            // Sentences are joined with CRLF. Egress comes from the exit device, entry from the
            // night-latch trim, and closing from the closer.
            Assert.Equal("Free egress at all times by exit device.\r\nOutside lever always locked; entry by key.\r\nDoor is self-closing and normally closed and latched.",
                Op("Exit device", "Rim", "Exit device trim", "Lever trim (night latch)", Closer, "Surface, parallel arm"));
            // Electrified locking with dummy pull trim changes entry to a credential and adds a
            // line asking to confirm fail-safe or fail-secure. With no closer, the door is
            // described only as normally closed and latched.
            Assert.Equal("Free egress at all times by exit device.\r\nOutside pull only; entry by credential.\r\n"
                + "A valid credential retracts the latch for entry.\r\nConfirm fail-safe or fail-secure operation on power loss and fire alarm.\r\n"
                + "Door is normally closed and latched.",
                Op("Exit device", "Rim", "Exit device trim", "Pull trim (dummy)", "Electrified locking", "Electrified exit device"));
            Assert.Equal("Free ingress and egress at all times; door is not latched.\r\n"
                + "Electromagnetic lock holds the door closed; a valid credential, the motion sensor or the push-to-exit button releases it, and it releases on fire alarm and power loss.\r\n"
                + "Door is held open by an electromagnetic holder; it releases and self-closes on fire alarm activation.",
                Op("Push / pull", "Pull handle", "Electrified locking", "Electromagnetic lock (maglock)", "Stop / holder", "Magnetic hold-open (fire alarm release)"));
            // No picks give an empty draft, not a placeholder sentence.
            Assert.Equal("", Op());
        }
    }
}
