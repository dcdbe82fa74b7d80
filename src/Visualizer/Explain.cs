/*
 * Explain turns a hardware item name into plain-language text: a fixed description looked up in a
 * static table, and a list of reasons worked out from the doors, the user's picks and the check
 * results. Item names are trimmed and lowercased before any lookup, so the keys in the table, the
 * flags targets and the switch cases must all be lowercase to match. Reasons first collects open
 * check issues whose id maps to this item, then appends at most one item-specific reason chosen by
 * the switch. Which doors count as rated or wide is decided through Checks, so its rules control
 * which branches fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALMEVO.Core;

namespace VALMEVO.Visualizer
{
    /// <summary>
    /// Plain-English explanations. Two kinds: what an option does (always written),
    /// and why a choice is being flagged (built from what the user actually picked).
    /// </summary>
    public class Reason
    {
        /// <summary>
        /// Reasons sets "issue" both for open check results and for its own mechanical-holder
        /// warning, so Kind alone does not tell which of the two a reason came from.
        /// </summary>
        public string Kind;   // "required" | "often" | "issue"
        public string Text;
    }

    /// <summary>
    /// HowItWorks returns an empty string for a null or unknown item rather than throwing, so
    /// callers can show nothing instead of handling an error.
    /// </summary>
    public static class Explain
    {
        /// <summary>What this hardware item does / how it works, in plain language.</summary>
        public static string HowItWorks(string item)
            => How.TryGetValue((item ?? "").Trim().ToLowerInvariant(), out var s) ? s : "";

        /// <summary>
        /// Human reasons for flagging this item, derived from the doors and chosen options
        /// rather than baked text. Open check issues come first, then item-specific reasons.
        /// </summary>
        public static List<Reason> Reasons(string item, IDictionary<string, string> picks,
                                           IList<DoorData> doors, IList<CheckResult> checks)
        {
            // A null item becomes "", which matches no flags target and no case, so Reasons
            // returns an empty list.
            string it = (item ?? "").Trim().ToLowerInvariant();
            var reasons = new List<Reason>();
            // With null doors, rated is empty and wide is false, so every rated and pair branch
            // below is skipped.
            doors = doors ?? new List<DoorData>();
            // The rated count drives the wording of ratedNote and gates the closer, latch,
            // gasketing and holder reasons.
            var rated = doors.Where(Checks.IsRated).ToList();
            // One door at or above the pair width is enough, so a single pair among many single
            // doors still makes flush bolts required.
            bool wide = doors.Any(d => d.Width >= Checks.PairMinIn);

            // A missing key or a null picks dictionary gives "", so the Contains tests below read
            // as false instead of throwing.
            string Get(string key) => picks != null && picks.TryGetValue(key, out var v) ? v : "";

            // One rated door gives "1 door is"; three give "3 doors are".
            string ratedWord = rated.Count == 1 ? "1 door is" : rated.Count + " doors are";
            string ratedList = string.Join(" / ",
                rated.Select(Checks.RatingLabel).Distinct());
            // Distinct lists each rating label once, so two doors sharing a label give "2 doors
            // are rated" followed by that label a single time. The note is empty with no rated
            // door, but every use of it sits behind rated.Count > 0.
            string ratedNote = rated.Count > 0 ? $"{ratedWord} rated {ratedList}" : "";

            // Maps a check id to the item names whose explanation should carry that check's text.
            // One check can appear under several items: an open "latch" issue is shown for the
            // lock/latch function, the exit device and push/pull. Targets must equal the
            // normalised item strings exactly.
            var flags = new Dictionary<string, string[]>
            {
                ["hinges"]         = new[] { "hinges" },
                ["latch"]          = new[] { "lock / latch function", "exit device", "push / pull" },
                ["rated_closer"]   = new[] { "closer" },
                ["rated_holdopen"] = new[] { "stop / holder" },
                ["rated_latch"]    = new[] { "lock / latch function", "exit device" },
                ["pairs"]          = new[] { "flush bolts", "exit device", "astragal", "coordinator" }
            };
            // What the real checks said - this is the specific reason, not a generic one.
            foreach (var c in Checks.OpenIssues(checks ?? new List<CheckResult>()))
            {
                // Checks whose id is not in flags are dropped. Matching issues keep the order
                // OpenIssues yields and always come before any reason from the switch.
                if (flags.TryGetValue(c.Id, out var targets) && targets.Contains(it))
                    reasons.Add(new Reason { Kind = "issue", Text = c.Text });
            }

            // Each case adds at most one reason. Items with no case, such as threshold or
            // astragal, get only the check issues gathered above.
            switch (it)
            {
                // Hinges are required whatever the doors or picks are.
                case "hinges":
                    reasons.Add(new Reason { Kind = "required",
                        Text = "Every swinging door needs something to hang it." });
                    break;

                case "closer":
                    // Without a rated door the closer gets no item-specific reason at all.
                    if (rated.Count > 0)
                        reasons.Add(new Reason { Kind = "required",
                            Text = $"{ratedNote}, and fire doors must close and latch by themselves (NFPA 80). "
                                 + "To hold one open, use a closer-holder or magnet that releases on fire alarm, "
                                 + "never a mechanical hold-open arm." });
                    break;

                case "lock / latch function":
                case "exit device":
                    // These two items always get a reason: "required" when any door is rated,
                    // otherwise an "often" suggestion.
                    if (rated.Count > 0)
                        reasons.Add(new Reason { Kind = "required",
                            Text = $"{ratedNote}: rated doors must positively latch, so fire pressure can't push them open." });
                    else
                        reasons.Add(new Reason { Kind = "often",
                            Text = "Doors need a way to latch, or a push/pull to pass through." });
                    break;

                case "flush bolts":
                    // No reason is added when every door is narrower than the pair threshold.
                    if (wide)
                        reasons.Add(new Reason { Kind = "required",
                            Text = "On a pair, the inactive leaf has to be held at head and floor so "
                                 + "the active leaf has something to latch against." });
                    break;

                case "coordinator":
                    // The else binds to the inner if. For example, an astragal pick containing
                    // "overlapping" together with an exit device containing "mullion" breaks with
                    // no reason, while the same astragal without "mullion" adds the required
                    // reason. string.Contains is ordinal and case-sensitive, so the picks must
                    // hold these words in lowercase to match.
                    if (Get("astragal").Contains("overlapping") || Get("flush bolts").Contains("automatic"))
                        if (Get("exit device").Contains("mullion"))
                            break;
                        else
                            reasons.Add(new Reason { Kind = "required",
                                Text = "The overlapping astragal or automatic flush bolts only work if the inactive leaf closes first." });
                    // Reached when neither the overlapping astragal nor automatic flush bolts is
                    // picked, or after the reason is added.
                    break;

                case "seals / gasketing":
                    // Rated doors give only an "often" hint here, never "required".
                    if (rated.Count > 0)
                        reasons.Add(new Reason { Kind = "often",
                            Text = "Rated corridor and smoke-barrier doors often also need smoke and draft "
                                 + "control - check the code path." });
                    break;

                case "stop / holder":
                    // A pick containing "holder" but also "magnetic" is not flagged, and neither
                    // is any holder when no door is rated. Only a non-magnetic holder on a job
                    // with a rated door adds this issue.
                    if (Get("stop / holder").Contains("holder") && !Get("stop / holder").Contains("magnetic") && rated.Count > 0)
                        reasons.Add(new Reason { Kind = "issue",
                            Text = "A mechanical holder can't hold a rated door open; use a magnetic holder released by the fire alarm." });
                    break;
            }

            // The list is never null; it is empty when no check issue or item rule applies.
            return reasons;
        }

        // ---------------------------------------------------------------------

        private static readonly Dictionary<string, string> How =
            new Dictionary<string, string>
        {
            ["hinges"] =
                "Two leaves joined by a pin: one leaf is screwed to the frame, the other to the door, and the door swings on the pin. "
              + "Hinges carry the door's whole weight, so heavier and busier doors get heavier hinges, or more of them.",

            ["power transfer"] =
                "A path for low-voltage wires to cross the gap between frame and door, so electrified locks and exit "
              + "devices can be powered. It has to survive the door swinging thousands of times a day.",

            ["lock / latch function"] =
                "The latch bolt springs into the strike on the frame when the door closes. The function decides which lever "
              + "retracts it and when: inside lever always free for egress, outside lever locked or free depending on the key, button or turn.",

            ["lock type"] =
                "How the lock is built into the door. A cylindrical lock drops into two bored holes; a mortise lock is a steel case set into a "
              + "pocket cut in the door edge, stronger and more serviceable.",

            ["exit device"] =
                "Pushing the bar anywhere along its length retracts the latch, so people can get out in one motion without knowing how the door works - "
              + "even in a crowd or in the dark.",

            ["exit device trim"] =
                "The exit device only works from the inside. The trim is what's on the outside: a lever (locked or free by key), a pull, or nothing at all on an exit-only door.",

            ["flush bolts"] =
                "Bolts set into the edge of the inactive leaf that shoot up into the head and down into the floor, holding that leaf still so "
              + "the active leaf has something to latch against.",

            ["cylinder / core"] =
                "The part the key turns. Interchangeable cores pop out with a control key, so the owner can rekey a door in seconds instead of replacing the lock.",

            ["electrified locking"] =
                "A solenoid or motor locks or releases the latch when it gets a signal from the access-control system. Fail-safe unlocks on power loss; fail-secure stays locked.",

            ["push / pull"] =
                "No latch at all: you push a plate on one side and pull a handle on the other. The door is held shut only by the closer.",

            ["closer"] =
                "Opening the door winds a spring inside the closer body. Oil inside the body lets that spring push the door shut slowly; two valves set the closing speed and a final quicker \"latch\" speed so the latch catches. The arm carries the force to "
              + "a shoe on the frame.",

            ["stop / holder"] =
                "Catches the door at the end of its swing so the lever doesn't punch through the wall and the hinges aren't pried out. "
              + "Holders also keep the door open; on rated doors only magnets that release on fire alarm are allowed.",

            ["coordinator"] =
                "A bar under the head (or a unit hidden in the frame) that holds the active leaf open until the inactive leaf has closed, so the two close in the right order and both latch.",

            ["access control"] =
                "You show a card (or enter a code); the access control panel checks it and signals the electrified lock, strike or maglock to release for a few seconds. Leaving never needs a card.",

            ["automatic operator"] =
                "A motor in the header opens the door when someone presses an actuator (or, on full-power doors, when a sensor sees them). Without power it works like a closer.",

            ["protective plates"] =
                "Metal plates take the scuffs from feet, carts and mops instead of the door face, so the door lasts and stays clean.",

            ["astragal"] =
                "A strip along the edge where the two leaves of a pair meet: it closes the gap against smoke, light, sound, weather or a crowbar.",

            ["seals / gasketing"] =
                "A compressible strip on the frame stop that the door closes against, sealing the gap around the door for smoke, sound, light or weather.",

            ["door bottom"] =
                "Seals the gap under the door. A sweep drags on the threshold; an automatic door bottom drops only when the door closes.",

            ["threshold"] =
                "The strip at the floor the door seals against. It bridges the floor finish change and gives the door bottom a surface to seal on, kept low for accessibility.",

            ["silencers"] =
                "Rubber bumpers in the frame stop: the door closes against them instead of metal, so it's quiet and doesn't rattle.",
        };
    }
}
