/*
 * Runs the rule checks for one hardware set and turns the results into card status and project
 * totals. Run reads the set's picks through Catalog.PickedNames, so every lookup below uses
 * lower-cased item and option names. It looks at the doors' ratings, sizes and comments and the
 * picked hinges, latching, closers, holders and pairs. Conflicts.Find supplies pick combinations,
 * which are split into hard and soft. Results the set lists as ignored are then flagged. Status,
 * IsComplete and Summarize only read that list, so Run must come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VALMEVO.Core
{
    /// <summary>
    /// The hardware checker: one pass over a set's picks and its doors finds conflicts,
    /// gaps and mixed ratings.
    /// </summary>
    public class CheckResult
    {
        /// <summary>
        /// Stable key per check ("rating", "hinges", ...); HardwareSet.Ignored stores these ids to
        /// silence a check.
        /// </summary>
        public string Id;
        public string Level;   // ok | warn | red | gray
        public string Text;
        public string Short;   // terse form for the group card and the sidebar
        public string Action;  // "doors": the button opens the door list
        /// <summary>
        /// Set by Run only for non-ok results whose Id is in the set's ignore list; OpenIssues
        /// skips these.
        /// </summary>
        public bool Ignored;
    }

    public class Summary
    {
        public int DoorsTotal;
        public int DoorsGrouped;
        public int SetsTotal;
        public int SetsComplete;
        public int NotApplied;
        /// <summary>
        /// Total open issues across all sets, while CheckSets counts the sets with at least one.
        /// </summary>
        public int Checks;
        public int CheckSets;
    }

    public class Conflict
    {
        public string Item;   // catalog item names, as stocked
        public string Other;
        public string Text;
        /// <summary>
        /// Soft conflicts are reported as a warn "odd_combos" result and hard ones as a red
        /// "conflicts" result.
        /// </summary>
        public bool Soft;     // a combination to eyeball, not a device conflict
    }

    public static class Checks
    {
        private static readonly Regex Digit = new Regex(@"\d");

        /// <summary>True when the door's fire rating holds a number and isn't "non-rated".</summary>
        public static bool IsRated(DoorData d)
        {
            var r = (d.FireRating ?? "").Trim().ToLowerInvariant();
            // A digit alone is not enough: "Non-rated 20" has a digit but contains "non", so it
            // counts as unrated; "N/A" has no digit and is unrated too.
            return r.Length > 0 && Digit.IsMatch(r) && !r.Contains("non");
        }

        /// <summary>The door's fire rating, trimmed, or "non-rated".</summary>
        public static string RatingLabel(DoorData d)
        {
            string r = (d.FireRating ?? "").Trim();
            return r.Length > 0 ? r : "non-rated";
        }

        /// <summary>
        /// Widths in inches: a door at least 60 wide is treated as a pair, and its leaf width is
        /// half the door width.
        /// </summary>
        public const double PairMinIn = 60.0;
        public const double WideLeafIn = 36.0;

        private static CheckResult Ok(string id, string text) =>
            new CheckResult { Id = id, Level = "ok", Text = text, Short = "" };

        private static CheckResult Issue(string id, string level, string text,
            string shortText, string action = null) =>
            new CheckResult { Id = id, Level = level, Text = text, Short = shortText, Action = action };

        private static string Plural(int n, string word) =>
            $"{n} {word}" + (n == 1 ? "" : "s");

        /// <summary>
        /// A missing key means nothing was picked for that item, which the checks read as null.
        /// </summary>
        private static string Get(Dictionary<string, string> p, string key) =>
            p.TryGetValue(key, out var v) ? v : null;

        /// <summary>Every hardware check that applies to the set's picked hardware and doors.</summary>
        public static List<CheckResult> Run(HardwareCatalog cat, HardwareSet s, IList<DoorData> doors)
        {
            var results = new List<CheckResult>();
            // With no doors there is nothing to check, so the set gets no results at all, not even
            // "operation".
            if (doors == null || doors.Count == 0) return results;
            var p = Catalog.PickedNames(cat, s.Picks);   // item → option, lower-cased
            int total = doors.Count;

            // ---- fire rating ----
            var ratings = new Dictionary<string, List<DoorData>>();
            // Keeps rating labels in first-seen order so a single rating can be named from
            // order[0].
            var order = new List<string>();
            foreach (var d in doors)
            {
                string label = RatingLabel(d);
                if (!ratings.ContainsKey(label))
                {
                    ratings[label] = new List<DoorData>();
                    order.Add(label);
                }
                ratings[label].Add(d);
            }
            var rated = doors.Where(IsRated).ToList();
            if (ratings.Count == 1)
                results.Add(Ok("rating", total > 1
                    ? $"All {total} doors have the same rating ({order[0]})"
                    : $"Rating: {order[0]}"));
            else
            {
                // The listing is sorted ordinally, for example "20 min (1), 90 min (2), non-rated
                // (1)".
                string detail = string.Join(", ",
                    order.OrderBy(k => k, StringComparer.Ordinal)
                         .Select(k => $"{k} ({ratings[k].Count})"));
                // Red only when rated and unrated doors are mixed; mixes of different ratings, or
                // of different unrated labels, only warn.
                string level = rated.Count > 0 && rated.Count < total ? "red" : "warn";
                results.Add(Issue("rating", level, "Mixed ratings: " + detail,
                    "Mixed ratings", "doors"));
            }

            // ---- hinges ----
            string hinges = Get(p, "hinges");
            if (hinges == null)
                results.Add(Issue("hinges", "red", "No hinges picked", "Missing hinges"));
            else
            {
                // Leaf width is tested, not door width: a 40" single is heavy, a 72" pair has 36"
                // leaves and is not, and an 80" pair has 40" leaves and is.
                var heavy = doors.Where(d =>
                        d.Width > 0 && d.Width / (d.Width >= PairMinIn ? 2.0 : 1.0) > WideLeafIn)
                    .ToList();
                if (hinges.Contains("standard weight") && heavy.Count > 0)
                    results.Add(Issue("hinges", "warn",
                        $"Standard-weight hinges on {Plural(heavy.Count, "door")} with leaves over 3'-0\"; heavy weight is typical",
                        "Check hinges", "doors"));
                else
                    results.Add(Ok("hinges", "Hinges suit the door sizes"));
            }

            // ---- latching and closer ----
            string latch = Get(p, "lock / latch function") ?? Get(p, "exit device") ?? Get(p, "push / pull");
            // Any one of lock function, exit device or push/pull counts as latching; they are
            // tried in that order.
            results.Add(latch == null
                ? Issue("latch", "red", "No lock function, exit device or push/pull picked", "Missing lock")
                : Ok("latch", "Locking or latching picked"));

            if (rated.Count > 0)
            {
                string closer = Get(p, "closer") ?? "";
                // An automatic operator stands in for a closer, so only having neither is red.
                if (closer.Length == 0 && Get(p, "automatic operator") == null)
                    results.Add(Issue("rated_closer", "red",
                        $"{Plural(rated.Count, "door")}{(rated.Count == 1 ? " is" : " are")} rated but no closer picked (must self-close)",
                        "Needs closer"));
                else if (closer.Contains("hold-open"))
                    results.Add(Issue("rated_closer", "red",
                        "Hold-open closer arm on rated doors; use a fire-alarm release instead",
                        "Hold-open arm"));
                else
                    results.Add(Ok("rated_closer", "Rated doors are self-closing"));

                string stop = Get(p, "stop / holder") ?? "";
                // A plain holder is red on rated doors, but a magnetic or fire-alarm holder
                // passes; an empty pick adds no result.
                if (stop.Contains("holder") && !stop.Contains("magnetic") && !stop.Contains("fire alarm"))
                    results.Add(Issue("rated_holdopen", "red",
                        "Mechanical hold-open on rated doors; use a magnetic holder or closer-holder that releases on fire alarm",
                        "Hold-open"));

                // Needs a positive latch, so a dummy trim doesn't count
                string latchKey = Get(p, "lock / latch function");
                // Red when there is neither a lock function nor an exit device, or when the lock
                // function is a dummy trim, even if an exit device is picked.
                if (latchKey == null && Get(p, "exit device") == null || latchKey == "dummy trim")
                    results.Add(Issue("rated_latch", "red", "Rated doors must positively latch", "Must latch"));
            }

            // ---- pairs ----
            var pairs = doors.Where(d => d.Width > 0 && d.Width >= PairMinIn).ToList();
            if (pairs.Count > 0)
            {
                string ex = Get(p, "exit device") ?? "";
                // Any flush bolt pick, or an exit device naming vertical rods or a mullion,
                // secures the inactive leaf.
                bool inactive = Get(p, "flush bolts") != null
                                || ex.Contains("vertical rod") || ex.Contains("mullion");
                if (!inactive)
                    results.Add(Issue("pairs", "warn",
                        Plural(pairs.Count, "pair") +
                        " with no flush bolts, vertical rods or mullion for the inactive leaf",
                        "Check pair", "doors"));
                else if ((Get(p, "astragal") ?? "").Contains("overlapping") && Get(p, "coordinator") == null)
                    results.Add(Issue("pairs", "warn",
                        "Overlapping astragal without a coordinator", "Needs coordinator"));
                else
                    results.Add(Ok("pairs", "Pairs have a way to hold the inactive leaf"));
            }

            // ---- conflicts between picks ----
            var found = Conflicts.Find(p, pairs.Count > 0);
            // Texts repeated by several conflicts appear once, but the short label counts every
            // conflict.
            var hard = found.Where(c => !c.Soft).ToList();
            if (hard.Count > 0)
                results.Add(Issue("conflicts", "red", string.Join(" ", hard.Select(c => c.Text).Distinct()),
                    hard.Count == 1 ? "Conflict" : hard.Count + " conflicts"));
            var soft = found.Where(c => c.Soft).ToList();
            if (soft.Count > 0)
                results.Add(Issue("odd_combos", "warn", string.Join(" ", soft.Select(c => c.Text).Distinct()),
                    soft.Count == 1 ? "Check combo" : soft.Count + " combos to check"));

            // ---- door sizes ----
            var unknown = doors.Where(d => !(d.Width > 0) || !(d.Height > 0)).ToList();
            // A zero or negative width or height marks the size as unknown, and the same doors
            // drop out of the hinge and pair checks.
            if (unknown.Count > 0)
                results.Add(Issue("size", "warn",
                    $"Size unknown for {Plural(unknown.Count, "door")} (map the family's size parameters)",
                    "Size unknown", "doors"));

            // ---- comments ----
            var commented = doors.Where(d => (d.Comments ?? "").Trim().Length > 0).ToList();
            if (commented.Count > 0)
                results.Add(Issue("comments", "warn",
                    $"{Plural(commented.Count, "door")}{(commented.Count == 1 ? " has" : " have")} comments to review",
                    "Comments", "doors"));

            // ---- operation ----
            results.Add((s.Operation ?? "").Trim().Length > 0
                ? Ok("operation", "Operation written")
                : Issue("operation", "warn", "Operation not written yet", "No operation"));

            // Ok results are never flagged, so ignoring a check that now passes has no effect
            // until it fails again.
            var ignored = new HashSet<string>(s.Ignored ?? new List<string>());
            foreach (var c in results)
                c.Ignored = c.Level != "ok" && ignored.Contains(c.Id);
            return results;
        }

        public static List<CheckResult> OpenIssues(IEnumerable<CheckResult> results) =>
            results.Where(c => c.Level != "ok" && !c.Ignored).ToList();

        /// <summary>(label, level) for a set card, from results the caller already ran.</summary>
        public static (string label, string level) Status(HardwareSet s, IList<CheckResult> results)
        {
            // A set with no doors is gray whatever its results say.
            if (s.Uids == null || s.Uids.Count == 0)
                return ("No doors", "gray");
            var open = OpenIssues(results);
            var red = open.FirstOrDefault(c => c.Level == "red");
            // The first red open issue in Run's order names the card, so the rating check wins
            // over the hinge check.
            if (red != null) return (red.Short, "red");
            // Warnings other than a missing operation still leave the set "Complete".
            if (open.Any(c => c.Id == "operation")) return ("No operation", "warn");
            return ("Complete", "ok");
        }

        public static bool IsComplete(HardwareSet s, IList<CheckResult> results) =>
            Status(s, results).level == "ok";

        public static Summary Summarize(IList<(HardwareSet s, List<CheckResult> results)> setsResults,
            int totalDoors, int groupedDoors, int notApplied)
        {
            // Open issues are worked out once per set and reused for both counts.
            var issues = setsResults.Select(x => OpenIssues(x.results)).ToList();
            return new Summary
            {
                DoorsTotal = totalDoors,
                DoorsGrouped = groupedDoors,
                SetsTotal = setsResults.Count,
                SetsComplete = setsResults.Count(x => IsComplete(x.s, x.results)),
                NotApplied = notApplied,
                Checks = issues.Sum(i => i.Count),
                CheckSets = issues.Count(i => i.Count > 0),
            };
        }
    }
}
