using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VALMEVO.Core
{
    // Persistent library state in %APPDATA%\valmeVo: saved hardware sets per model, a shared
    // library of hardware sets (name -> text/picks), the hardware catalog, and settings.
    public static class Storage
    {
        /// <summary>
        /// Not readonly. Every path here, and license.json, is built from it on each access, so
        /// reassigning it moves all of them.
        /// </summary>
        public static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "valmeVo");
        private static string LibraryPath { get { return Path.Combine(Dir, "hardware_sets.json"); } }
        private static string CatalogPath { get { return Path.Combine(Dir, "catalog.json"); } }
        private static string SettingsPath { get { return Path.Combine(Dir, "settings.json"); } }

        // ---- the library ------------------------------------------------------------------
        // Each entry is { "picks": {item_id: option_id}, "text": str, "operation": str }. The older
        // shape - name straight to a text string - is migrated lazily by LibEntry.

        public static JObject LoadLibrary()
        {
            return JsonFile.Read<JObject>(LibraryPath) ?? new JObject();
        }

        public static void SaveLibrary(JObject library)
        {
            JsonFile.Write(LibraryPath, library);
        }

        // (picks, text) of one library entry, whatever its shape.
        public static (Dictionary<string, string> Picks, string Text) LibEntry(JObject library, string name)
        {
            var token = library[name];
            var entry = token as JObject;
            if (entry != null)
            {
                var picks = entry["picks"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
                return (picks, (string)entry["text"] ?? "");
            }
            // An entry in the older shape, a plain string, becomes text with no picks. A missing
            // name or any other token gives empty picks and "".
            return (new Dictionary<string, string>(), token != null && token.Type == JTokenType.String ? (string)token : "");
        }

        public static string LibOperation(JObject library, string name)
        {
            var entry = library[name] as JObject;
            // Entries in the older string shape have no operation and give "".
            return entry == null ? "" : ((string)entry["operation"] ?? "");
        }

        // ---- value / label / book-order --------------------------------------------------
        // The created value: the Number when the user set one, otherwise the Name, which Assign
        // then normalizes like a hand-typed value. Blank number = unnumbered set.
        public static string SetValue(HardwareSet s)
        {
            var number = (s.Number ?? "").Trim();
            // Number " 03 " gives "03". With a blank number and name "Stair Doors" the value is
            // "Stair Doors".
            return number.Length > 0 ? number : (s.Name ?? "").Trim();
        }

        public static string SetLabel(HardwareSet s)
        {
            return SetLabel(s.Name, s.Number);
        }

        public static string SetLabel(string name, string number)
        {
            var number2 = (number ?? "").Trim();
            // ("03", "Stair") gives "03 - Stair"; a blank number gives the name alone.
            return number2.Length > 0 ? (number2 + " - " + name) : (name ?? "");
        }

        // The next unused set number, as two digits (01, 02 -> 03).
        public static string NextNumber(IEnumerable<HardwareSet> all)
        {
            var sets = all.ToList();
            int high = 0;
            foreach (var s in sets)
            {
                var number = (s.Number ?? "").Trim();
                if (number.Length == 0) continue;
                // Only all-digit numbers raise the high mark. "3A" is ignored here but still
                // counts as used below.
                if (number.All(char.IsDigit) && int.TryParse(number, out int value))
                {
                    if (value > high) high = value;
                }
            }
            var used = new HashSet<string>(sets.Select(s => (s.Number ?? "").Trim()));
            // Starts one above the highest. With 01 and 02 the result is "03", and with "7" alone
            // it is "08".
            int n = high + 1;
            while (used.Contains(n.ToString("00"))) n++;
            return n.ToString("00");
        }

        // A set-box entry that reads as a NUMBER rather than a name: no spaces, short.
        public static bool LooksLikeNumber(string value)
        {
            var v = (value ?? "").Trim();
            // "03" and "D-101" read as numbers; "Stair Doors" and anything over 10 characters read
            // as names.
            return v.Length > 0 && v.Length <= 10 && !v.Contains(" ");
        }

        // A set saved for this model matching the box text, by number first, then name, else null.
        public static HardwareSet MatchSet(IEnumerable<HardwareSet> all, string value)
        {
            var v = (value ?? "").Trim().ToLowerInvariant();
            if (v.Length == 0) return null;
            var sets = all.ToList();
            // Trimmed and case-insensitive. A number match anywhere wins over any name match, so a
            // set numbered "03" beats one named "03".
            return sets.FirstOrDefault(s => (s.Number ?? "").Trim().ToLowerInvariant() == v)
                ?? sets.FirstOrDefault(s => (s.Name ?? "").Trim().ToLowerInvariant() == v);
        }

        // ---- the catalog ------------------------------------------------------------------

        public static HardwareCatalog LoadCatalog()
        {
            return JsonFile.Read<HardwareCatalog>(CatalogPath); // null when there is no catalog yet
        }

        public static void SaveCatalog(HardwareCatalog cat)
        {
            JsonFile.Write(CatalogPath, cat);
        }

        // ---- per-model project state ------------------------------------------------------

        // The state file key is the model title; characters other than letters, digits, '_', '.' and '-' become '_'.
        private static string StatePath(string modelTitle)
        {
            // "Tower A.rvt" becomes sets_Tower_A.rvt.json. Titles that differ only in replaced
            // characters share one file.
            var safe = Regex.Replace(string.IsNullOrEmpty(modelTitle) ? "untitled" : modelTitle, @"[^A-Za-z0-9_.-]", "_");
            return Path.Combine(Dir, "sets_" + safe + ".json");
        }

        // Saved sets for one model; missing keys default rather than failing.
        public static ProjectState LoadState(string modelTitle)
        {
            var st = JsonFile.Read<ProjectState>(StatePath(modelTitle)) ?? new ProjectState();
            // Old or hand-edited files may lack these lists; later code adds to them without null
            // checks.
            st.Sets = st.Sets ?? new List<HardwareSet>();
            st.Released = st.Released ?? new List<string>();
            foreach (var s in st.Sets) Normalize(s);
            return st;
        }

        public static void SaveState(string modelTitle, ProjectState state)
        {
            JsonFile.Write(StatePath(modelTitle), state);
        }

        // Default missing fields on a set (e.g. sets saved by an older version of this tool).
        public static HardwareSet Normalize(HardwareSet s)
        {
            s.Name = s.Name ?? "";
            s.Number = s.Number ?? "";
            s.Uids = s.Uids ?? new List<string>();
            s.Picks = s.Picks ?? new Dictionary<string, string>();
            s.Text = s.Text ?? "";
            s.Operation = s.Operation ?? "";
            s.Ignored = s.Ignored ?? new List<string>();
            return s;
        }

        // Add doors to the set matching `name` (by hand-typed number when given, else by name),
        // creating it if new - with picks, text and operation from the library entry of that name,
        // numbered with `number` when given, otherwise with the next free number. Returns
        // (set, was_new, doors_moved_out_of_another_set) - doors that were in another set are MOVED.
        public static (HardwareSet, bool, int) AddToSet(string modelTitle, string name, IList<string> uids, string number = null)
        {
            var st = LoadState(modelTitle);
            // A given number is matched first (MatchSet also compares names); failing that, the
            // name is matched.
            HardwareSet existing = string.IsNullOrEmpty(number) ? null : MatchSet(st.Sets, number);
            if (existing == null) existing = MatchSet(st.Sets, name);
            bool isNew = existing == null;
            if (isNew)
            {
                var lib = LoadLibrary();
                // The library lookup uses the name exactly as given, which is a case-sensitive
                // key.
                var entry = LibEntry(lib, name);
                existing = new HardwareSet
                {
                    Name = name,
                    Number = string.IsNullOrEmpty(number) ? NextNumber(st.Sets) : number,
                    Picks = entry.Picks, Text = entry.Text, Operation = LibOperation(lib, name), Open = true
                };
                st.Sets.Add(existing);
            }
            var uidSet = new HashSet<string>(uids);
            int moved = 0;
            foreach (var s in st.Sets)
                if (!ReferenceEquals(s, existing)) moved += s.Uids.RemoveAll(uidSet.Contains);
            // Existing members keep their order, and doors already present are not added twice.
            foreach (var u in uids) if (!existing.Uids.Contains(u)) existing.Uids.Add(u);
            existing.Open = true;
            // Doors just grouped are no longer released.
            st.Released.RemoveAll(uidSet.Contains);
            SaveState(modelTitle, st);
            return (existing, isNew, moved);
        }

        // ---- settings -----------------------------------------------------------------------

        private static JObject Settings()
        {
            return JsonFile.Read<JObject>(SettingsPath) ?? new JObject();
        }

        public static string SavedParam(string modelTitle)
        {
            var settings = Settings();
            // Keyed by the raw model title, unlike the sanitized state file names.
            var byModel = (string)settings["by_model"]?[modelTitle];
            if (!string.IsNullOrEmpty(byModel)) return byModel;
            return (string)settings["param"] ?? "";
        }

        public static void SaveParam(string modelTitle, string name)
        {
            var settings = Settings();
            var byModel = settings["by_model"] as JObject;
            if (byModel == null) { settings["by_model"] = byModel = new JObject(); }
            byModel[modelTitle] = name;
            // Also becomes the default for models that have no entry of their own.
            settings["param"] = name;
            JsonFile.Write(SettingsPath, settings);
        }

        // The firm library last picked: a folder of .drvtsets files, or a single one ("" when not set).
        public static string FirmLibrary()
        {
            return (string)Settings()["firm_library"] ?? "";
        }

        public static void SaveFirmLibrary(string path)
        {
            var settings = Settings();
            settings["firm_library"] = path ?? "";
            JsonFile.Write(SettingsPath, settings);
        }

        // Each door family's size parameters, remembered as confirmed:
        // { family: { "width": ..., "height": ... } }. Names vary by family (W1/H1,
        // Width/Length, Cabinet Width...), so they are PICKED ONCE per family and saved.
        public static Dictionary<string, (string Width, string Height)> SizeParams()
        {
            var map = new Dictionary<string, (string, string)>();
            var section = Settings()["size_params"] as JObject;
            if (section != null)
                foreach (var p in section.Properties())
                    if (p.Value is JObject v)
                        map[p.Name] = ((string)v["width"] ?? "", (string)v["height"] ?? "");
            return map;
        }

        public static void SaveSizeParams(string family, string width, string height)
        {
            var settings = Settings();
            var section = settings["size_params"] as JObject;
            if (section == null) { settings["size_params"] = section = new JObject(); }
            section[family] = new JObject { ["width"] = width, ["height"] = height };
            JsonFile.Write(SettingsPath, settings);
        }
    }
}
