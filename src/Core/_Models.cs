/*
 * Plain data models that Newtonsoft.Json reads from and writes to JSON: a hardware catalog of
 * categories, items and options, plus the saved project state of hardware sets and released
 * entries. The file also holds DoorData, a flat record of one door's schedule fields.
 * NaturalComparer orders marks and set names with digit runs compared by value. Operation.Suggest
 * turns a set's picks into operation sentences, using Catalog.PickedNames and the OperationData
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VALMEVO.Core
{
    public class CatalogOption
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("name")] public string Name;
        /// <summary>
        /// Newtonsoft fills this with any JSON properties not matched to a field and writes them
        /// back on save, so unknown keys survive a load and save; every model class here does the
        /// same.
        /// </summary>
        [JsonExtensionData] public IDictionary<string, JToken> Extra;
    }
   
    public class CatalogItem
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("info")] public string Info;
        /// <summary>
        /// Set at construction so an item whose JSON has no "options" key still has an empty list
        /// instead of null.
        /// </summary>
        [JsonProperty("options")] public List<CatalogOption> Options = new List<CatalogOption>();
        [JsonExtensionData] public IDictionary<string, JToken> Extra;
    }
   
    public class CatalogCategory
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("items")] public List<CatalogItem> Items = new List<CatalogItem>();
        [JsonExtensionData] public IDictionary<string, JToken> Extra;
    }
   
    public class HardwareCatalog
    {
        [JsonProperty("categories")] public List<CatalogCategory> Categories = new List<CatalogCategory>();
        [JsonExtensionData] public IDictionary<string, JToken> Extra;
    }
   
    public class HardwareSet
    {
        /// <summary>
        /// String fields default to "" so a set read from JSON that lacks them still has non-null
        /// text.
        /// </summary>
        [JsonProperty("name")] public string Name = "";
        [JsonProperty("number")] public string Number = "";
        [JsonProperty("open")] public bool Open;
        [JsonProperty("uids")] public List<string> Uids = new List<string>();
        [JsonProperty("picks")] public Dictionary<string, string> Picks = new Dictionary<string, string>();
        [JsonProperty("text")] public string Text = "";
        [JsonProperty("operation")] public string Operation = "";
        [JsonProperty("ignored")] public List<string> Ignored = new List<string>();
        [JsonExtensionData] public IDictionary<string, JToken> Extra;
    }
   
    public class ProjectState
    {
        [JsonProperty("sets")] public List<HardwareSet> Sets = new List<HardwareSet>();
        [JsonProperty("released")] public List<string> Released = new List<string>();
        [JsonProperty("last_applied")] public string LastApplied = "";
        [JsonProperty("project_notes")] public string ProjectNotes = "";
        [JsonExtensionData] public IDictionary<string, JToken> Extra;
    }

    /// <summary>One door, as read from the model: identity, schedule fields, rooms, comments and
    /// the set it currently belongs to.</summary>
    public class DoorData
    {
        public string Uid = "", Mark = "", Family = "", TypeName = "", Phase = "", Level = "";
        public double? LevelElevation;   // the level's elevation (ft); null if the door had no level
        public string FireRating = "";
        public double Width, Height;      // in inches
        public bool HasParam;
        public string CommentsRaw = "", Comments = "", FromRoom = "", ToRoom = "";
        public string CurrentSet = "";    // "O27 S1", or ""
    }

    /// <summary>Natural order: "2" before "10", "S2" before "S10", "H-101" before "H-1000" -
    /// runs of digits compare by value, other text case-insensitively; blanks sort last.</summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        /// <summary>
        /// The comparer holds no state, so this one shared instance can be reused anywhere.
        /// </summary>
        public static readonly NaturalComparer Instance = new NaturalComparer();
        /// <summary>
        /// The capture group makes Regex.Split keep the digit runs in its output instead of
        /// dropping them as separators.
        /// </summary>
        static readonly Regex Digits = new Regex(@"(\d+)");

        public int Compare(string a, string b)
        {
            a = (a ?? "").Trim();
            b = (b ?? "").Trim();
            // A blank sorts after a non-blank: a = "", b = "X" gives 1 - 0 = 1. Two blanks give 0.
            if (a.Length == 0 || b.Length == 0) return (a.Length == 0 ? 1 : 0) - (b.Length == 0 ? 1 : 0);

            var ta = Tokens(a);
            var tb = Tokens(b);
            // Tokens are compared pairwise. If every shared token is equal, the shorter list sorts
            // first, so "S2" comes before "S2.1".
            for (int i = 0; i < Math.Min(ta.Count, tb.Count); i++)
            {
                int c = CompareToken(ta[i], tb[i]);
                if (c != 0) return c;
            }
            return ta.Count.CompareTo(tb.Count);
        }

        static List<string> Tokens(string s)
        {
            // split on runs of digits and keep them: "S2.1" -> S , 2 , . , 1
            var items = new List<string>();
            foreach (var t in Digits.Split(s))
                if (t.Length > 0) items.Add(t);
            return items;
        }

        static int CompareToken(string x, string y)
        {
            bool nx = char.IsDigit(x[0]), ny = char.IsDigit(y[0]);
            if (nx != ny) return nx ? -1 : 1;                // numbers before letters
            if (nx)
            {
                // Numbers are compared by length after stripping leading zeros, then ordinally, so
                // long digit runs never overflow a parse. "007" equals "7", and "0" becomes "" and
                // sorts before "1".
                string x2 = x.TrimStart('0'), y2 = y.TrimStart('0');
                return x2.Length == y2.Length ? string.CompareOrdinal(x2, y2) : x2.Length.CompareTo(y2.Length);
            }
            return string.CompareOrdinal(x.ToLowerInvariant(), y.ToLowerInvariant());
        }
    }

    // Suggests a door's operation - what happens going through it (exit device trim,
    // lock/latch function, the electric part, and so on) - a line per part, from the
    // hardware picked for its set.
    public static class Operation
    {
        /// <summary>
        /// A part that was not picked comes back as null, and the checks below read null as "none".
        /// </summary>
        static string Get(Dictionary<string, string> p, string key) =>
            p.TryGetValue(key, out var v) ? v : null;

        public static string Suggest(HardwareCatalog cat, IDictionary<string, string> picks)
        {
            var p = Catalog.PickedNames(cat, picks);
            var bits = new List<string>();

            string exitTrim = Get(p, "exit device"), function = Get(p, "lock / latch function");
            // The door counts as latched when it has an exit device or any lock function other
            // than dummy trim.
            bool latched = exitTrim != null || (function != null && function != "dummy trim");

            string electric = Get(p, "electrified locking");

            // Only one egress branch applies, in this order: an exit device first, then a lock
            // function, then push/pull hardware.
            if (exitTrim != null)
            {
                bits.Add("Free egress at all times by exit device.");
                string trim = Get(p, "exit device trim");
                // A dummy pull trim on an exit device with a known electrified lock gets the
                // credential-entry line instead of the trim table's text.
                if (trim == "pull trim (dummy)" && electric != null && OperationData.Electric.ContainsKey(electric))
                    bits.Add("Outside pull only; entry by credential.");
                else if (trim != null && OperationData.Trim.TryGetValue(trim, out var t)) bits.Add(t);
            }
            else if (function != null && OperationData.Function.TryGetValue(function, out string[] f))
                bits.AddRange(f);
            else if (Get(p, "push / pull") != null)
                bits.Add("Free ingress and egress at all times; door is not latched.");

            if (electric != null && OperationData.Electric.TryGetValue(electric, out string e))
            {
                bits.Add(e);
                // Delayed egress and maglocks skip the fail-safe reminder, which is added for
                // every other electrified lock found in the table.
                if (electric != "delayed egress" && electric != "electromagnetic lock (maglock)")
                    bits.Add("Confirm fail-safe or fail-secure operation on power loss and fire alarm.");
            }

            if (Get(p, "automatic operator") != null)
                bits.Add("Push-button actuators power the door open; it works as a normal door when not activated.");

            var bolts = Get(p, "flush bolts");
            if (bolts != null && OperationData.Bolts.TryGetValue(bolts, out string b)) bits.Add(b);

            // Both default to "" so Contains cannot throw. A magnetic hold-open is checked before
            // the plain self-closing lines.
            string stop = Get(p, "stop / holder") ?? "", closer = Get(p, "closer") ?? "";
            if (stop.Contains("magnetic") || closer.Contains("fire alarm release"))
                bits.Add("Door is held open by an electromagnetic holder; it releases and self-closes on fire alarm activation.");
            else if (Get(p, "closer") != null || Get(p, "automatic operator") != null)
                bits.Add(latched ? "Door is self-closing and normally closed and latched." : "Door is self-closing.");
            else if (latched)
                bits.Add("Door is normally closed and latched.");

            // The lines are joined with CRLF. When no rule matches, the result is an empty string.
            return string.Join("\r\n", bits);
        }
    }
}
