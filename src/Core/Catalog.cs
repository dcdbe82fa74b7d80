using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VALMEVO.Core
{
    /// <summary>
    /// The hardware catalog: the categories, items and options a sheet can be made from.
    /// Ships with a default list; users edit their own copy.
    /// </summary>
    public static class Catalog
    {
        public static readonly string[] Categories =
            { "Hang", "Secure", "Control", "Protect" };

        /// <summary>
        /// The first 10 of the GUID's 32 hex digits; not checked against ids already in use.
        /// </summary>
        public static string NewId() =>
            Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Every call mints new ids, so two default catalogs never share item or option ids.
        /// </summary>
        private static HardwareCatalog BuildDefaults()
        {
            var cat = new HardwareCatalog();
            foreach (var (cn, items) in CatalogData.Defaults)
            {
                var cc = new CatalogCategory { Name = cn, Items = new List<CatalogItem>() };
                foreach (var (name, options) in items)
                {
                    cc.Items.Add(new CatalogItem
                    {
                        Id = NewId(),
                        Name = name,
                        Options = options.Select(opt => new CatalogOption
                        {
                            Id = NewId(), Name = opt,
                        }).ToList(),
                    });
                }
                cat.Categories.Add(cc);
            }
            return cat;
        }

        /// <summary>
        /// Entries added after a user first saved their catalog, each slotted in after a
        /// named item (null = at the end of the category): category, after item, item,
        /// option. Entries already present or applied once are remembered in Extra so
        /// removing one stays removed.
        /// </summary>
        private static readonly (string category, string after, string item, string option)[]
            Added =
        {
            ("Control", null, "Coordinator", "Concealed coordinator"),
            ("Secure", null, "Electrified locking", "Electromagnetic lock (maglock)"),
            ("Secure", "Electrified locking", "Access control", "Card reader"),
            ("Secure", "Electrified locking", "Access control", "Card reader with keypad"),
            ("Secure", "Electrified locking", "Access control", "Keypad"),
            ("Control", null, "Closer", "Closer-holder (fire alarm release)"),
        };

        /// <summary>
        /// Only a is trimmed, so pass the stored name first and the literal second. Two nulls count
        /// as the same.
        /// </summary>
        internal static bool SameName(string a, string b) =>
            string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);

        public static HardwareCatalog Load()
        {
            var cat = Storage.LoadCatalog();
            // A missing or empty catalog is replaced by the defaults and saved at once.
            if (cat?.Categories == null || cat.Categories.Count == 0)
            {
                cat = BuildDefaults();
                Storage.SaveCatalog(cat);
            }
            // Make sure every canonical category exists, canonical ones in order first.
            var have = new Dictionary<string, CatalogCategory>();
            foreach (var c in cat.Categories)
            {
                // Null entries are skipped; when a name repeats, the last one wins.
                if (c != null && c.Name != null) have[c.Name] = c;
            }
            // Only the four canonical categories survive, in this order. A stored category with
            // any other name, or a different case, is dropped.
            cat.Categories = Categories.Select(n =>
                have.TryGetValue(n, out var c) ? c : new CatalogCategory { Name = n }).ToList();
            foreach (var c in cat.Categories)
            {
                // Filling missing lists here lets the rest of the class iterate without null
                // checks.
                c.Items = c.Items ?? new List<CatalogItem>();
                foreach (var it in c.Items) it.Options = it.Options ?? new List<CatalogOption>();
            }
            if (AddNewOptions(cat)) Storage.SaveCatalog(cat);
            return cat;
        }

        /// <summary>
        /// Stocks new defaults into catalogs made before they existed, using the
        /// remember-what-was-applied pattern: an entry is added once per user, a spot the
        /// owner already stocked themselves is left alone, and deleting one sticks.
        /// </summary>
        private static bool AddNewOptions(HardwareCatalog cat)
        {
            cat.Extra = cat.Extra ?? new Dictionary<string, JToken>();
            List<string> added = cat.Extra.TryGetValue("added_options", out var tok)
                                 && tok is JArray ja
                ? ja.Select(t => (string)t).ToList() : new List<string>();
            bool changed = false;

            foreach (var (category, after, item, option) in Added)
            {
                // Keyed by item and option only, compared case-sensitively; renaming either in
                // Added makes the entry apply again.
                string key = $"{item} / {option}";
                // The key is recorded before the catalog is examined. An entry the owner already
                // stocked, or one whose category is missing, therefore counts as applied and is
                // never tried again. On the first run this also saves the catalog just to store
                // the keys.
                if (added.Contains(key)) continue;
                added.Add(key);
                changed = true;

                // Searches every category, so an item the owner moved elsewhere gets the option
                // where it now lives.
                var have = AllItems(cat).Select(x => x.item)
                    .FirstOrDefault(x => SameName(x.Name, item));
                if (have == null)
                {
                    var c = cat.Categories.FirstOrDefault(x => SameName(x.Name, category));
                    if (c == null) continue;
                    have = new CatalogItem { Id = NewId(), Name = item, Options = new List<CatalogOption>() };
                    // Entry order matters here. "Electrified locking" is appended to Secure first,
                    // so "Access control", placed after it, lands right next to it, and all three
                    // of its options join that one item. A null or unmatched after gives -1, and
                    // the item is appended at the end.
                    int at = c.Items.FindIndex(x => SameName(x.Name, after));
                    c.Items.Insert(at < 0 ? c.Items.Count : at + 1, have);
                }
                if (have != null && !have.Options.Any(o => SameName(o.Name, option)))
                    have.Options.Add(new CatalogOption { Id = NewId(), Name = option });
            }
            if (changed) cat.Extra["added_options"] = new JArray(added);
            return changed;
        }

        public static void Save(HardwareCatalog cat) => Storage.SaveCatalog(cat);

        /// <summary>Every item in the catalog with its category name.</summary>
        public static IEnumerable<(CatalogCategory category, CatalogItem item)> AllItems(HardwareCatalog cat)
        {
            foreach (var c in cat.Categories)
                foreach (var it in c.Items)
                    yield return (c, it);
        }

        public static (CatalogCategory category, CatalogItem item) FindItem(HardwareCatalog cat, string itemId)
        {
            // Returns the first item with that id; (null, null) when none matches.
            foreach (var (c, it) in AllItems(cat))
                if (it.Id == itemId) return (c, it);
            return (null, null);
        }

        /// <summary>The option's name, or null when unknown or removed.</summary>
        public static string OptionName(CatalogItem item, string optionId) =>
            optionId == null ? null : item.Options.FirstOrDefault(o => o.Id == optionId)?.Name;

        public static string Picked(CatalogItem item, IDictionary<string, string> picks) =>
            picks != null && picks.TryGetValue(item.Id, out var oid) ? OptionName(item, oid) : null;

        /// <summary>Picks that still point at a real catalog option.</summary>
        public static Dictionary<string, string> CleanPicks(HardwareCatalog cat, IDictionary<string, string> picks)
        {
            var clean = new Dictionary<string, string>();
            foreach (var kv in picks ?? new Dictionary<string, string>())
            {
                var (_, item) = FindItem(cat, kv.Key);
                // Drops picks whose item or option was deleted; a null map gives an empty result.
                if (item != null && OptionName(item, kv.Value) != null) clean[kv.Key] = kv.Value;
            }
            return clean;
        }

        /// <summary>item name → option name for the checks to read, lower-cased.</summary>
        public static Dictionary<string, string> PickedNames(HardwareCatalog cat, IDictionary<string, string> picks)
        {
            var names = new Dictionary<string, string>();
            foreach (var (_, item) in AllItems(cat))
            {
                string o = Picked(item, picks);
                if (o != null)
                    names[item.Name.Trim().ToLowerInvariant()] = o.Trim().ToLowerInvariant();
            }
            return names;
        }

        /// <summary>The picks as lines: category heading, then "Item: Option".</summary>
        public static List<string> ContentsLines(HardwareCatalog cat, IDictionary<string, string> picks)
        {
            var lines = new List<string>();
            foreach (var c in cat.Categories)
            {
                // Categories with no picked option are left out entirely. Example: "CONTROL" then
                // "  Closer: Closer-holder (fire alarm release)".
                var rows = c.Items.Select(it => (item: it, option: Picked(it, picks)))
                    .Where(x => x.option != null).Select(x => $"  {x.item.Name}: {x.option}").ToList();
                if (rows.Count > 0)
                {
                    lines.Add(c.Name.ToUpperInvariant());
                    lines.AddRange(rows);
                }
            }
            return lines;
        }

        /// <summary>
        /// Makes sure the named item and option exist in the catalog, adding the item to
        /// the given category when needed. Returns (item_id, option_id); changed set true
        /// when anything was added.
        /// </summary>
        public static (string itemId, string optionId) Ensure(
            HardwareCatalog cat, string cname, string iname, string oname, ref bool changed)
        {
            CatalogItem item = null;
            // No break: with duplicate names the last match wins. Names are not trimmed here,
            // unlike in SameName.
            foreach (var (_, it) in AllItems(cat))
                if (string.Equals(it.Name, iname, StringComparison.OrdinalIgnoreCase)) item = it;
            if (item == null)
            {
                // An unknown category falls back to the first one, which is "Hang" after Load.
                CatalogCategory home = cat.Categories.FirstOrDefault(c =>
                                          string.Equals(c.Name, cname, StringComparison.OrdinalIgnoreCase))
                                      ?? cat.Categories[0];
                item = new CatalogItem { Id = NewId(), Name = iname };
                home.Items.Add(item);
                // changed is only ever set true, so one flag can gather results across several
                // calls.
                changed = true;
            }
            var option = item.Options.FirstOrDefault(o =>
                string.Equals(o.Name, oname, StringComparison.OrdinalIgnoreCase));
            if (option == null)
            {
                option = new CatalogOption { Id = NewId(), Name = oname };
                item.Options.Add(option);
                changed = true;
            }
            return (item.Id, option.Id);
        }
    }
}
