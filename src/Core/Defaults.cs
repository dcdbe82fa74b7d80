using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VALMEVO.Core
{
    /// <summary>A starter hardware set: each pick a catalog category, item and option.</summary>
    public class DefaultSet
    {
        /// <summary>
        /// Stop is optional: null or empty adds no stop pick; otherwise it is an option name under
        /// the "Stop / holder" item.
        /// </summary>
        public readonly string Name, Desc, Stop;
        public readonly (string Category, string Item, string Option)[] Picks;
        public readonly string[] Notes;
        public DefaultSet(string name, string desc, (string Category, string Item, string Option)[] picks, string[] notes, string stop)
        {
            Name = name; Desc = desc; Picks = picks; Notes = notes; Stop = stop;
        }
    }

    /// <summary>Starter hardware sets shipped with valmeVo: every (category, item, option) is resolved
    /// against the catalog.</summary>
    public static class Defaults
    {
        public const string Prefix = "valmeVo - ";
        public static IReadOnlyList<DefaultSet> Sets => DefaultsData.Sets;

        /// <summary>Resolve a set's picks, and its stop, to catalog entries.</summary>
        public static Dictionary<string, string> Resolve(HardwareCatalog cat, DefaultSet d, ref bool changed)
        {
            var picks = new Dictionary<string, string>();
            foreach (var (category, item, option) in d.Picks)
            {
                var (itemId, optionId) = Catalog.Ensure(cat, category, item, option, ref changed);
                // Keyed by item id, so a later pick that resolves to the same item replaces the
                // earlier option.
                picks[itemId] = optionId;
            }
            if (!string.IsNullOrEmpty(d.Stop))
            {
                // Resolved after the picks, so the stop wins over any pick that lands on the same
                // item id.
                var (itemId, optionId) = Catalog.Ensure(cat, "Control", "Stop / holder", d.Stop, ref changed);
                picks[itemId] = optionId;
            }
            return picks;
        }

        /// <summary>The set's description plus its notes, as shipped on the library entry.</summary>
        public static string Text(DefaultSet d)
        {
            // Desc "D" with notes ["a","b"] gives D, a blank line, NOTES:, - a, - b, joined by
            // CRLF; with no notes the text ends at NOTES:.
            return string.Join("\r\n", new[] { d.Desc, "", "NOTES:" }.Concat(d.Notes.Select(n => "- " + n)));
        }

        /// <summary>The starter-set names, in library form (prefixed).</summary>
        public static List<string> Names() => Sets.Select(d => Prefix + d.Name).ToList();

        /// <summary>The starter sets resolved for a library entry: (name, {item id: option id}, description)
        /// for each (or just the named ones).</summary>
        public static List<(string Name, Dictionary<string, string> Picks, string Text)> Build(
            HardwareCatalog cat, ICollection<string> wanted = null)
        {
            var rows = new List<(string, Dictionary<string, string>, string)>();
            // One flag covers all sets, so the catalog is saved at most once, and only if some
            // Ensure call reported a change.
            var changed = false;
            foreach (var d in Sets)
            {
                var name = Prefix + d.Name;
                if (wanted == null || wanted.Contains(name))
                    rows.Add((name, Resolve(cat, d, ref changed), Text(d)));
            }
            if (changed) Catalog.Save(cat);
            return rows;
        }

        /// <summary>Make sure every starter set is present in the hardware library (adding only missing
        /// ones); returns the library.</summary>
        public static JObject SeedLibrary(HardwareCatalog cat)
        {
            var lib = Storage.LoadLibrary();
            // This checks only whether an entry exists: entries already in the library are never
            // rewritten, even if the set has changed.
            var missing = Names().Where(n => lib[n] == null).ToList();
            if (missing.Count > 0)
            {
                foreach (var (name, picks, text) in Build(cat, new HashSet<string>(missing)))
                    lib[name] = new JObject { ["picks"] = JObject.FromObject(picks), ["text"] = text };
                Storage.SaveLibrary(lib);
            }
            return lib;
        }
    }
}
