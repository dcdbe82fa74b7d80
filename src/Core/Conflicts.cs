/*
 * Checks a door's hardware picks against fixed rules and reports or removes the ones that clash.
 * Picks arrive as a map from item name to option text, and the rules match lowercase words, so
 * they only fire when the map holds text in that case. Find runs four rule tables in order and
 * returns hard and soft conflicts; For filters that list to one item. Apply, WouldRemove and
 * Resolve share one path: snapshot the picks, make a change, then let Resolve drop exclusion
 * partners and picks left without what they need.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEVO.Core
{
    /// <summary>Rules for hardware picks that fight each other.</summary>
    public static class Conflicts
    {
        /// <summary>How a rule recognises one side of the pair, from the option's text.</summary>
        private static Func<string, bool> Has(params string[] words)
        {
            // Case-sensitive substring test, true if any word appears: Has("holder", "magnetic")
            // matches "magnetic hold-open (fire alarm release)" through "magnetic".
            return o => words.Any(o.Contains);
        }

        /// <summary>
        /// Matches any option, so the rule fires whenever the item is picked at all.
        /// </summary>
        private static readonly Func<string, bool> Any = o => true;
        /// <summary>
        /// True for electrified options other than the frame-mounted strike and maglock, e.g.
        /// "electrified lockset" or "delayed egress".
        /// </summary>
        private static readonly Func<string, bool> OnDoor =
            o => !o.Contains("strike") && !o.Contains("maglock");

        /// <summary>Two picks that can't be on the same door. Each is (item, rule on its
        /// option, other item, rule on its option, text).</summary>
        private static readonly (string item, Func<string, bool> opt, string other, Func<string, bool> otherOpt, string text)[] Excludes =
        {
            ("push / pull", Any, "exit device", Any,
                "An exit device is the push side of the door and its trim is the pull side, " +
                "so a push/pull doubles up."),
            ("push / pull", Any, "lock / latch function", Any,
                "Push/pull is for doors that don't latch; a lockset's levers already open the door."),
            ("lock / latch function", Any, "exit device", Any,
                "A lockset and an exit device would both latch the same door. Pick the lock " +
                "function with the exit device trim."),
            ("closer", Any, "automatic operator", Any,
                "The operator closes the door itself; a separate closer would fight it."),
            ("closer", Has("with stop"), "stop / holder", Has("overhead"),
                "The closer's stop arm already stops the door at the same spot on the frame " +
                "as an overhead stop."),
            ("closer", Has("concealed"), "stop / holder", Has("overhead"),
                "A concealed closer's arm runs in the top of the door, where an overhead " +
                "stop's arm would go."),
            ("astragal", Any, "exit device", Has("mullion"),
                "A mullion sits between the leaves, so there are no meeting edges for an " +
                "astragal to cover. Seal the mullion instead."),
            ("closer", Has("hold-open"), "stop / holder", Has("holder", "magnetic"),
                "Both hold the door open; pick one."),
            ("closer", Has("closer-holder"), "stop / holder", Has("holder", "magnetic"),
                "The closer-holder already holds the door open and releases it on fire alarm; " +
                "a second holder doubles up."),
            ("flush bolts", Any, "exit device", Has("vertical rod", "mullion"),
                "Vertical rods or a mullion already hold the inactive leaf, so flush bolts " +
                "double up."),
            ("power transfer", Has("electric hinge"), "hinges", Has("continuous", "pivot"),
                "An electric hinge is a butt hinge; with a continuous hinge or pivots use " +
                "concealed power transfer."),
            ("electrified locking", Has("strike"), "exit device", Has("vertical rod"),
                "Vertical rods latch at the head and floor, not the jamb, so there's no " +
                "strike to electrify."),
        };

        /// <summary>One pick that can't be on this door at all: the option's rule fails on
        /// the rest of the door's hardware. Text is for this item on its own.</summary>
        private static readonly (string item, Func<string, bool> opt,
            Func<IDictionary<string, string>, bool> ok, string text)[] Requires =
        {
            ("exit device trim", Any, p => p.ContainsKey("exit device"),
                "Exit device trim goes on an exit device; there's none on this door."),
            ("lock type", Any, p => p.ContainsKey("lock / latch function"),
                "A lock type needs a lock / latch function."),
            ("cylinder / core", Any, p => p.ContainsKey("exit device") ||
                (p.TryGetValue("lock / latch function", out var n) &&
                    !new[] { "passage", "privacy", "dummy trim" }.Contains(n)),
                "A cylinder needs a keyed lock or exit device; passage, privacy and dummy " +
                "trim have no key."),
            ("electrified locking", Has("exit device", "delayed egress"),
                p => p.ContainsKey("exit device"),
                "An electrified exit device or delayed egress needs an exit device."),
            ("electrified locking", Has("lockset"), p => p.ContainsKey("lock / latch function"),
                "An electrified lockset needs a lock / latch function."),
        };

        /// <summary>A combination that's legal but odd, so it's flagged with a softer tone.</summary>
        private static readonly (string item, Func<string, bool> opt, string other,
            Func<IDictionary<string, string>, bool> when, string text)[] Odd =
        {
            ("closer", Has("with stop"), "stop / holder", p => Picked(p, "stop / holder", Has("wall", "floor")),
                "The closer's stop arm already limits the swing, so a wall or floor stop " +
                "doubles up. Keep one only as a deliberate backup."),
            ("coordinator", Any, "exit device", p => Picked(p, "exit device", Has("mullion")),
                "With a mullion each leaf closes against it on its own, so there's no closing " +
                "order to coordinate."),
            ("coordinator", Any, null, p =>
                    !Picked(p, "astragal", Has("overlapping")) &&
                    !Picked(p, "flush bolts", Has("automatic", "self-latching")) &&
                    !Picked(p, "exit device", Has("mullion")),
                "A coordinator is only needed when the inactive leaf must close first: with " +
                "an overlapping astragal or automatic / self-latching flush bolts."),
            ("hinges", Has("spring"), "closer", p => p.ContainsKey("closer"),
                "Spring hinges already close the door; with a closer they fight each other. " +
                "Use standard hinges, or drop the closer."),
            ("hinges", Has("spring"), "automatic operator", p => p.ContainsKey("automatic operator"),
                "Spring hinges would fight the operator; use standard hinges."),
            ("closer", Has("floor"), "hinges", p => Picked(p, "hinges", o => !o.Contains("center hung")),
                "A floor closer carries the door on a center-hung pivot, so it usually " +
                "replaces the hinges."),
            ("power transfer", Any, "electrified locking", p => !Picked(p, "electrified locking", OnDoor),
                "Power transfer carries wires into the door, but nothing on the door is " +
                "electrified (an electric strike or maglock is on the frame)."),
            ("electrified locking", OnDoor, "power transfer", p => !p.ContainsKey("power transfer"),
                "Electrified hardware on the door needs power transfer (electric hinge or " +
                "concealed transfer) to get the wires across."),
            ("access control", Any, "electrified locking", p => !p.ContainsKey("electrified locking"),
                "A card reader or keypad needs something to unlock: an electric strike, " +
                "electrified lockset or exit device, or a maglock."),
            ("electrified locking", Has("maglock"), null, p =>
                    !p.ContainsKey("exit device") &&
                    !Picked(p, "lock / latch function", o => o != "dummy trim"),
                "A maglock is the only thing holding this door. Fine where allowed, but it must " +
                "release on a motion sensor, push-to-exit button, fire alarm and power loss; " +
                "rated doors also need their own latch."),
        };

        /// <summary>Picks that only make sense on a pair of doors.</summary>
        private static readonly (string item, Func<string, bool> opt, string text)[] PairOnly =
        {
            ("flush bolts", Any,
                "Flush bolts hold the inactive leaf of a pair; a single door has none."),
            ("coordinator", Any,
                "A coordinator sequences the two leaves of a pair; a single door has nothing " +
                "to coordinate."),
            ("astragal", Any,
                "An astragal covers the gap between the two leaves of a pair."),
            ("exit device", Has("mullion"),
                "A removable mullion sits between the two leaves of a pair."),
        };

        /// <summary>
        /// False when the item isn't picked; a null option is tested as "", so Any still passes but
        /// every Has rule fails.
        /// </summary>
        private static bool Picked(IDictionary<string, string> p, string item, Func<string, bool> opt)
        {
            return p.TryGetValue(item, out var v) && opt(v ?? "");
        }

        /// <summary>Every conflict on a map of item to option, including pair-only picks on
        /// a single door. Odd ones are only added for items not already flagged; Soft marks
        /// them (legal, but suboptimal).</summary>
        public static List<Conflict> Find(IDictionary<string, string> picks, bool pair)
        {
            // Hard conflicts are collected first so the Odd pass below can skip items they already
            // cover.
            var r = new List<Conflict>();
            // Each rule fires only when both sides are picked and each side's option passes its
            // own test; "closer" with stop plus "wall stop" fails the overhead test and falls
            // through to the soft rule.
            foreach (var e in Excludes)
                if (Picked(picks, e.item, e.opt) && Picked(picks, e.other, e.otherOpt))
                    r.Add(new Conflict { Item = e.item, Other = e.other, Text = e.text });
            // The rule applies only to the options it names: an electrified strike skips both
            // electrified-locking requirements.
            foreach (var c in Requires)
                if (Picked(picks, c.item, c.opt) && !c.ok(picks))
                    r.Add(new Conflict { Item = c.item, Text = c.text });
            // On a pair these picks are legal, so the table is skipped entirely.
            if (!pair)
                foreach (var p in PairOnly)
                    if (Picked(picks, p.item, p.opt))
                        r.Add(new Conflict { Item = p.item, Text = p.text });
            // Built once before the Odd loop, so soft conflicts never hide each other, only hard
            // ones hide them.
            var flagged = new HashSet<string>(r.SelectMany(c => new[] { c.Item, c.Other })
                .Where(x => x != null));
            // Other is named only if that item is actually picked; rules with a null other, or an
            // unpicked other such as a missing power transfer, yield a conflict with Other null.
            foreach (var d in Odd)
                if (Picked(picks, d.item, d.opt) && d.when(picks) && !flagged.Contains(d.item))
                    r.Add(new Conflict
                    {
                        Item = d.item,
                        Other = d.other != null && picks.ContainsKey(d.other) ? d.other : null,
                        Text = d.text,
                        Soft = true
                    });
            // Entries keep table order: excludes, requires, pair-only, then soft.
            return r;
        }

        /// <summary>Conflicts involving one item.</summary>
        public static List<Conflict> For(string item, IDictionary<string, string> picks, bool pair)
        {
            // Runs the full check and keeps entries where the item is either side, so an item can
            // appear as Other of another item's conflict.
            return Find(picks, pair).Where(c => c.Item == item || c.Other == item).ToList();
        }

        /// <summary>Changes a pick and removes whatever it makes impossible. Returns a
        /// message, or null.</summary>
        public static string Apply(HardwareCatalog cat, HardwareSet s, CatalogItem it, string optionId)
        {
            // Snapshot of the name map before the change; Resolve uses it to spare picks that were
            // already missing a requirement.
            var before = Catalog.PickedNames(cat, s.Picks);
            // An empty or null option id clears the pick instead of storing it.
            if (string.IsNullOrEmpty(optionId))
                s.Picks.Remove(it.Id);
            else
                s.Picks[it.Id] = optionId;
            // The changed item is passed by its trimmed lowercase name, the same form used when
            // matching removals back to catalog items below.
            var removed = Resolve(Catalog.PickedNames(cat, s.Picks), it.Name.Trim().ToLowerInvariant(), before);
            // Null means the change removed nothing else and no message is shown.
            if (removed.Count == 0) return null;
            var names = new List<string>();
            // Removals from Resolve are applied to s.Picks here by matching catalog names; Remove
            // returns false for unpicked items, so only picks that were really there are listed.
            foreach (var (_, o) in Catalog.AllItems(cat))
                if (removed.Any(r => r.item == o.Name.Trim().ToLowerInvariant())
                    && s.Picks.Remove(o.Id))
                    names.Add(o.Name);
            // Distinct drops repeated reasons when one rule removed several things or several
            // rules gave the same text.
            return "Removed " + string.Join(", ", names) + ": "
                + string.Join(" ", removed.Select(r => r.reason).Distinct());
        }

        /// <summary>Which picks would go if an item were set to an option, without changing
        /// anything.</summary>
        public static List<(string item, string reason)> WouldRemove(
            IDictionary<string, string> picks, string item, string option)
        {
            // A copy, so Resolve's removals land on p and the caller's picks stay as they are.
            var p = new Dictionary<string, string>(picks);
            p[item] = option;
            // The untouched picks serve as the before state, so the preview spares the same
            // already-broken picks a real change would.
            return Resolve(p, item, picks);
        }

        /// <summary>After a pick has changed (or been cleared), removes every pick that conflicts
        /// with it and then any pick left without what it requires; picks already short of a
        /// requirement before the change stay. Mutates picks; returns what it removed, each with
        /// the conflict text to show the user.</summary>
        public static List<(string item, string reason)> Resolve(IDictionary<string, string> picks, string item,
            IDictionary<string, string> before)
        {
            // Each entry pairs the removed item with the rule text that caused it.
            var removed = new List<(string item, string reason)>();
            // Nothing to resolve when the item was neither picked before nor now, e.g. clearing an
            // item that was never set.
            if (!picks.ContainsKey(item) && !before.ContainsKey(item)) return removed;
            // Items whose requirement already failed before the change are left alone, so one edit
            // doesn't sweep away unrelated older problems.
            var exempt = new HashSet<string>(Requires
                .Where(r => Picked(before, r.item, r.opt) && !r.ok(before)).Select(r => r.item));

            // The other side of a pair is removed, not the item that was just picked.
            foreach (var e in Excludes)
            {
                // A cleared item is not in picks, so clearing never triggers an exclusion.
                if (!Picked(picks, e.item, e.opt) || !Picked(picks, e.other, e.otherOpt)) continue;
                // Only rules touching the changed item remove anything; a clash between two other
                // picks is left for Find to report.
                var victim = e.item == item ? e.other : e.other == item ? e.item : null;
                // Picking a lock function while an exit device is picked removes the exit device,
                // then the loop below removes its trim.
                if (victim != null && picks.Remove(victim)) removed.Add((victim, e.text));
            }

            bool changed = true;
            // Repeats until a full pass removes nothing, since a removal can leave another pick
            // short of what it requires.
            while (changed) // removing one pick can make another option impossible
            {
                changed = false;
                // The changed item itself is never removed for a missing requirement; its conflict
                // stays visible to Find instead.
                foreach (var r in Requires)
                    if (r.item != item && !exempt.Contains(r.item) && Picked(picks, r.item, r.opt) && !r.ok(picks))
                    {
                        // Once removed, the item no longer passes Picked, so its second rule
                        // (electrified locking has two) can't remove or report it twice.
                        picks.Remove(r.item);
                        removed.Add((r.item, r.text));
                        changed = true;
                    }
            }
            // Empty when the change broke nothing.
            return removed;
        }
    }
}
