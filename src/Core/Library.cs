using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VALMEVO.Core
{
    /// <summary>A set in portable form — picks keyed by item name so it is catalog-independent.</summary>
    public class PortableSet
    {
        [JsonProperty("name")] public string Name = "";
        [JsonProperty("number")] public string Number = "";
        /// <summary>
        /// Names rather than ids, so another catalog can rebuild the picks by name.
        /// </summary>
        [JsonProperty("picks")] public List<string[]> Picks = new List<string[]>();  // {category name, item name, option name}
        [JsonProperty("text")] public string Text = "";
        [JsonProperty("operation")] public string Operation = "";

        /// <summary>
        /// Derived for display and never written to the file.
        /// </summary>
        [JsonIgnore] public string Label => Storage.SetLabel(Name, Number);
    }

    /// <summary>Export and import of function sets — whole library or a single set.</summary>
    public static class Library
    {
        public const string Ext = "drvtsets";     // file extension
        public const string Format = "valmevo-sets"; // file format tag, checked on import

        public static PortableSet ToPortable(HardwareCatalog cat, HardwareSet s)
        {
            var p = new PortableSet
            {
                Name = s.Name ?? "", Number = s.Number ?? "",
                Text = s.Text ?? "", Operation = s.Operation ?? ""
            };
            // Only picked items are written, in catalog order.
            foreach (var (category, it) in Catalog.AllItems(cat))
            {
                string opt = Catalog.Picked(it, s.Picks);
                if (!string.IsNullOrEmpty(opt))
                    p.Picks.Add(new[] { category.Name, it.Name, opt });
            }
            return p;
        }

        public static void Write(string path, HardwareCatalog cat, IEnumerable<HardwareSet> sets, string source = "")
        {
            // The version is written, but Read checks only the format tag.
            var doc = new JObject
            {
                ["format"] = Format,
                ["version"] = 1,
                ["exported"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                ["source"] = source ?? "",
                ["sets"] = JArray.FromObject(sets.Select(s => ToPortable(cat, s)))
            };
            // UTF-8 without a byte-order mark.
            File.WriteAllText(path, doc.ToString(Newtonsoft.Json.Formatting.Indented), new System.Text.UTF8Encoding(false));
        }

        /// <summary>Read a .drvtsets file.</summary>
        public static List<PortableSet> Read(string path)
        {
            // Invalid JSON throws from Parse. A valid document whose root isn't an object gets the
            // same not-a-set-file error as a wrong format tag.
            var doc = JToken.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8)) as JObject;
            if (doc == null || (string)doc["format"] != Format)
                throw new InvalidDataException(Path.GetFileName(path) + " is not a valmeVo set file.");
            var list = new List<PortableSet>();
            // A missing or non-array sets entry yields an empty list, not an error.
            if (doc["sets"] is JArray arr)
                foreach (var jo in arr.OfType<JObject>())
                {
                    var e = new PortableSet
                    {
                        Name = (string)jo["name"] ?? "", Number = (string)jo["number"] ?? "",
                        Text = (string)jo["text"] ?? "", Operation = (string)jo["operation"] ?? ""
                    };
                    if (jo["picks"] is JArray picks)
                        foreach (var pair in picks.OfType<JArray>())
                            if (pair.Count == 3 && pair.All(x => x.Type == JTokenType.String && ((string)x).Length > 0))
                                e.Picks.Add(pair.Select(x => (string)x).ToArray());
                    // Sets with a blank name are skipped.
                    if (e.Name.Trim().Length > 0)
                        list.Add(e);
                }
            return list;
        }

        /// <summary>Map a portable set onto this catalog — same-name items reuse their option, missing ones are created.</summary>
        public static Dictionary<string, string> Resolve(HardwareCatalog cat, PortableSet e, ref bool changed)
        {
            var res = new Dictionary<string, string>();
            foreach (var p in e.Picks)
            {
                // Ensure may add the category, item or option to this catalog, and then sets
                // changed.
                var (itemId, optionId) = Catalog.Ensure(cat, p[0], p[1], p[2], ref changed);
                // A later pick for the same item overwrites an earlier one.
                res[itemId] = optionId;   // one option per item
            }
            return res;
        }

        public static List<(PortableSet entry, Dictionary<string, string> res)> ResolveAll(HardwareCatalog cat, IEnumerable<PortableSet> entries)
        {
            bool changed = false;
            // ToList runs every Resolve before changed is read. The lazy Select alone would leave
            // it false and the catalog unsaved.
            var result = entries.Select(e => (e, res: Resolve(cat, e, ref changed))).ToList();
            // One save for the whole batch, and only if something was created.
            if (changed) Catalog.Save(cat);
            return result;
        }

        // === shared firms library =========================================
        /// <summary>Files in a firm-library path — a single .drvtsets file, or every .drvtsets file in a folder.</summary>
        public static List<string> FirmFiles(string path)
        {
            if (string.IsNullOrEmpty(path)) return new List<string>();
            // A path to an existing file is used as is, whatever its extension.
            if (File.Exists(path)) return new List<string> { path };
            if (Directory.Exists(path))
                return Directory.GetFiles(path).Where(f => f.EndsWith("." + Ext, StringComparison.OrdinalIgnoreCase))
                       .OrderBy(f => f, StringComparer.Ordinal).ToList();
            return new List<string>();
        }

        /// <summary>All sets in a firm library (deduplicated by name) plus any files that could not be read.</summary>
        public static (List<PortableSet> sets, List<string> errors) FirmSets(string path)
        {
            var sets = new List<PortableSet>();
            var errors = new List<string>();
            var seen = new HashSet<string>();
            foreach (var f in FirmFiles(path))
                try { foreach (var e in Read(f)) if (seen.Add(e.Name.Trim().ToLowerInvariant())) sets.Add(e); }
                catch (Exception ex) { errors.Add(Path.GetFileName(f) + ": " + ex.Message); }
            return (sets, errors);
        }
    }
}
