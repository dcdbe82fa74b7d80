/*
 * Finds top-level door instances, reads each one into a Door by pulling text, level, room and size
 * values from the instance and its symbol, and writes Comments and a chosen text parameter back
 * through Revit transactions. Collect and Refresh both go through Read, which takes the per-family
 * size choices from Storage.SizeParams and converts internal feet to inches. TextParams and
 * PickDefault offer and pick the parameter name that Read and Assign are later given. Reading
 * catches exceptions and falls back to empty strings, zero or null, so one bad element does not
 * stop a whole collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using VALMEVO.Core;

namespace VALMEVO.Revit;

// Reads and writes doors: every family instance in the Doors category that has a symbol,
// never one with a SuperComponent (a nested part, not a door).
public static class Doors
{
    /// <summary>
    /// Returns "" when the parameter is missing, has no value or throws; AsString is tried before
    /// AsValueString, so string parameters keep their raw text and other kinds get their display
    /// form.
    /// </summary>
    private static string Text(Element e, BuiltInParameter bip)
    {
        try
        {
            var p = e.get_Parameter(bip);
            if (p != null && p.HasValue)
                return p.AsString() ?? p.AsValueString() ?? "";
        }
        catch (Exception)
        {
        }

        return "";
    }

    /// <summary>
    /// Turns a BuiltInParameter member name into its value; a name that does not parse gives null,
    /// so Param skips it instead of throwing.
    /// </summary>
    private static BuiltInParameter? Bip(string name)
        => Enum.TryParse(name, out BuiltInParameter bip) ? bip : null;

    // The first parameter with a value, element by element: built-in names first, then the
    // names looked up on that element.
    private static Parameter Param(IEnumerable<Element> elems, string[] bipNames, string[] names)
    {
        // Elements are tried in order, so with the pair {symbol, instance} any match on the
        // symbol, even by plain name, beats a built-in on the instance; parameters without a value
        // are passed over, and null comes back when nothing matches.
        foreach (var e in elems)
        {
            if (e == null) continue;
            foreach (var name in bipNames)
            {
                var bip = Bip(name);
                if (bip.HasValue)
                    try
                    {
                        var p = e.get_Parameter(bip.Value);
                        if (p != null && p.HasValue)
                            return p;
                    }
                    catch (Exception)
                    {
                    }
            }

            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                try
                {
                    var p = e.LookupParameter(name);
                    if (p != null && p.HasValue)
                        return p;
                }
                catch (Exception)
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Applies the same text fallback as Text to a parameter already found; null or a failed read
    /// gives "".
    /// </summary>
    private static string PText(Parameter p)
    {
        if (p == null) return "";
        try { return p.AsString() ?? p.AsValueString() ?? ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// For example, an internal 3.5 ft becomes 42.0 in, rounded to four places; a null parameter or
    /// a failed read gives 0, which is also what Size reports when no size was found.
    /// </summary>
    private static double PInches(Parameter p)
    {
        if (p == null) return 0;
        try { return Math.Round(p.AsDouble() * 12.0, 4); }   // internal units are feet
        catch (Exception) { return 0; }
    }

    // Words that mark a length as a part of the door (frame, jamb, glass, hardware offset)
    // rather than its overall size.
    private static readonly string[] NotSize = { "frame", "trim", "casing", "jamb", "stop", "head", "sill", "mullion", "glass",
        "glazing", "lite", "vision", "louver", "hardware", "offset", "depth", "thickness",
        "rough", "opening", "swing", "kick", "handle", "lever" };

    /// <summary>
    /// Checks the parameter's spec id for the length prefix; a parameter with no data type compares
    /// against "" and fails.
    /// </summary>
    private static bool IsLength(Parameter p)
    {
        try { return (p.Definition.GetDataType()?.TypeId ?? "").StartsWith("autodesk.spec.aec:length-"); }
        catch (Exception) { return false; }
    }

    // The largest length-typed parameter whose name carries the word and none of NotSize.
    private static Parameter GuessSize(IEnumerable<Element> elems, string word)
    {
        // Names are matched as lower-case substrings, so "Overall Width" counts for "width" but
        // "Frame Width" is dropped by NotSize; among the survivors the largest internal value
        // wins, and ties keep the first found, symbol before instance.
        Parameter best = null;
        foreach (var e in elems)
        {
            if (e == null) continue;
            foreach (Parameter p in e.Parameters)
            {
                try
                {
                    if (p.StorageType != StorageType.Double || !p.HasValue) continue;
                    string name = (p.Definition.Name ?? "").ToLowerInvariant();
                    if (!name.Contains(word) || NotSize.Any(name.Contains) || !IsLength(p)) continue;
                    if (best == null || p.AsDouble() > best.AsDouble()) best = p;
                }
                catch (Exception)
                {
                }
            }
        }

        return best;
    }

    // A parameter chosen for the family wins as long as the family carries it; otherwise
    // the built-ins and the plain name, then a guess, then the rough size.
    private static double Size(Element[] pair, string[] bips, string word, string chosen)
    {
        // Only the first letter is raised, so "width" becomes "Width" for the plain-name and
        // "Rough Width" lookups; word must not be empty or word[0] throws.
        string pretty = char.ToUpperInvariant(word[0]) + word.Substring(1);

        // For width the chain runs: the chosen name on either element, then DOOR_WIDTH,
        // FAMILY_WIDTH_PARAM or "Width", then GuessSize, then "Rough Width"; if every step misses,
        // PInches(null) gives 0.
        Parameter p = string.IsNullOrEmpty(chosen) ? null : Param(pair, new string[0], new[] { chosen });
        p = p ?? Param(pair, bips, new[] { pretty }) ?? GuessSize(pair, word)
            ?? Param(pair, new string[0], new[] { "Rough " + pretty });

        return PInches(p);
    }

    // Every length parameter under the symbol then the instance, named once (type wins).
    public static List<(string Name, double Inches)> LengthParams(FamilyInstance el)
    {
        // seen holds exact names, so a symbol parameter hides an instance parameter of the same
        // name, while "Width" and "width" both stay; sorting happens within each element, and the
        // whole symbol list comes before the instance list.
        var found = new List<(string, double)>();
        var seen = new HashSet<string>();
        foreach (var e in new Element[] { el.Symbol, el })
        {
            if (e == null) continue;
            foreach (Parameter p in e.Parameters.Cast<Parameter>()
                                                .OrderBy(x => (x.Definition.Name ?? "").ToLowerInvariant(), StringComparer.Ordinal))
            {
                try
                {
                    string name = p.Definition.Name;
                    if (string.IsNullOrEmpty(name) || seen.Contains(name)
                        || p.StorageType != StorageType.Double || !p.HasValue || !IsLength(p)) continue;
                    seen.Add(name);
                    found.Add((name, PInches(p)));
                }
                catch (Exception) { }
            }
        }

        return found;
    }

    /// <summary>
    /// A null room, as with a door that borders no room on that side, gives "".
    /// </summary>
    private static string RoomName(Autodesk.Revit.DB.Architecture.Room room)
        => room == null ? "" : Text(room, BuiltInParameter.ROOM_NAME);

    // The instance's own level first; its Reference Level parameter when it reads level-less.
    private static (string Name, double? Elevation) LevelOf(FamilyInstance el)
    {
        // A LevelId read that throws leaves id null, which sends the lookup to the Reference Level
        // parameter just as an invalid id does; any failure after that gives ("", null).
        ElementId id = null;
        try { id = el.LevelId; } catch (Exception) { }
        if (id == null || id == ElementId.InvalidElementId)
        {
            try
            {
                var p = el.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);    // Reference Level
                if (p != null && p.HasValue) id = p.AsElementId();
            }
            catch (Exception) { }
        }

        try
        {
            if (id != null && el.Document.GetElement(id) is Level level)
                return (level.Name, level.Elevation);
        }
        catch (Exception) { }

        return ("", null);
    }

    private static Door Read(FamilyInstance el, string paramName, Dictionary<string, (string Width, string Height)> sizeMap)
    {
        var sym = el.Symbol;
        string family = Text(sym, BuiltInParameter.ALL_MODEL_FAMILY_NAME);
        // An unmapped family leaves chosen as the default tuple with null Width and Height, so
        // Size goes straight to its fallback chain.
        sizeMap.TryGetValue(family, out var chosen);
        var pair = new Element[] { sym, el };

        var door = new Door
        {
            Element = el,
            Uid = el.UniqueId,
            Mark = Text(el, BuiltInParameter.ALL_MODEL_MARK),
            Family = family,
            TypeName = family + " : " + Text(sym, BuiltInParameter.SYMBOL_NAME_PARAM),
            Phase = Text(el, BuiltInParameter.PHASE_CREATED),
            FireRating = PText(Param(pair, new[] { "DOOR_FIRE_RATING" }, new[] { "Fire Rating" })),
            Width = Size(pair, new[] { "DOOR_WIDTH", "FAMILY_WIDTH_PARAM" }, "width", chosen.Width),
            Height = Size(pair, new[] { "DOOR_HEIGHT", "FAMILY_HEIGHT_PARAM" }, "height", chosen.Height),
        };
        (door.Level, door.LevelElevation) = LevelOf(el);

        door.CommentsRaw = Text(el, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        // Any run of whitespace, newlines included, becomes one space, so "A\n  B" turns into "A
        // B"; CommentsRaw keeps the stored text.
        door.Comments = string.Join(" ", door.CommentsRaw.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        // Each room lookup is wrapped on its own, so a failure leaves just that field unset.
        try { door.FromRoom = RoomName(el.FromRoom); } catch (Exception) { }
        try { door.ToRoom = RoomName(el.ToRoom); } catch (Exception) { }

        // The name is looked up on the instance only; HasParam needs the parameter to exist, be
        // writable and store a string, while CurrentSet is read whenever a value is present, even
        // when HasParam is false.
        var p = string.IsNullOrEmpty(paramName) ? null : el.LookupParameter(paramName);
        door.HasParam = p != null && !p.IsReadOnly && p.StorageType == StorageType.String;
        if (p is { HasValue: true })
            door.CurrentSet = p.AsString() ?? "";
        return door;
    }

    /// <summary>
    /// Runs lazily, so onNested fires only while the sequence is enumerated and Collect's counter
    /// is final only after ToList; instances without a symbol are dropped without being counted.
    /// </summary>
    private static IEnumerable<FamilyInstance> TopLevelDoors(Document doc, Action onNested = null)
    {
        var collector = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Doors)
            .WhereElementIsNotElementType();

        foreach (var el in collector)
        {
            if (!(el is FamilyInstance fi) || fi.Symbol == null) continue;
            bool nested = false;
            try { nested = fi.SuperComponent != null; } catch (Exception) { }
            if (nested) { onNested?.Invoke(); continue; }
            yield return fi;
        }
    }

    public static (List<Door> Doors, int Nested) Collect(Document doc, string paramName)
    {
        int nested = 0;
        var sizeMap = Storage.SizeParams();
        var doors = TopLevelDoors(doc, () => nested++)
            .Select(fi => Read(fi, paramName, sizeMap)).ToList();
        // Doors are ordered by Mark through NaturalComparer, with ties broken ordinally by
        // TypeName; List.Sort is not stable, so doors equal on both keys may come in any order.
        doors.Sort((a, b) =>
        {
            int c = NaturalComparer.Instance.Compare(a.Mark, b.Mark);
            return c != 0 ? c : string.CompareOrdinal(a.TypeName, b.TypeName);
        });
        return (doors, nested);
    }

    /// <summary>
    /// Re-reads the same element with a fresh size map and returns a new Door; the Door passed in
    /// is left as it was.
    /// </summary>
    public static Door Refresh(Door d, string paramName)
        => Read(d.Element, paramName, Storage.SizeParams());

    public static List<string> TextParams(Document doc)
    {
        var names = new HashSet<string>();                 // union across family instances
        var seenTypes = new HashSet<ElementId>();          // parameters are per-type, so once each type
        foreach (var fi in TopLevelDoors(doc))
        {
            if (!seenTypes.Add(fi.Symbol.Id)) continue;
            foreach (Parameter p in fi.Parameters)
            {
                try
                {
                    if (p.StorageType != StorageType.String || p.IsReadOnly) continue;
                    string name = p.Definition.Name;
                    if (string.IsNullOrEmpty(name) || name.Equals("mark", StringComparison.OrdinalIgnoreCase))
                        continue;                          // Mark is the door number

                    names.Add(name);
                }
                catch (Exception)
                {
                }
            }
        }

        // Ordered case-insensitively, while names that differ only in case remain separate
        // entries.
        return names.OrderBy(n => n.ToLowerInvariant(), StringComparer.Ordinal).ToList();
    }

    // The saved name wins if still present, then "detail hardware set" and "hardware set";
    // otherwise the first name containing both "hardware" and "set".
    public static string PickDefault(IList<string> names, string saved = "")
    {
        // Names that share a lower-case form overwrite each other, so the last one wins; matching
        // ignores case, so a saved "Hardware Set" finds "hardware set".
        var byLower = new Dictionary<string, string>();
        foreach (var name in names)
            byLower[name.ToLowerInvariant()] = name;

        string[] preferred = { saved, "detail hardware set", "hardware set" };
        foreach (var p in preferred)
        {
            if (!string.IsNullOrEmpty(p) && byLower.TryGetValue(p.ToLowerInvariant(), out string hit))
                return hit;
        }

        // Gives null when no name fits, an empty list included.
        return names
            .FirstOrDefault(n => n.ToLowerInvariant().Contains("hardware")
                              && n.ToLowerInvariant().Contains("set"));
    }

    // Writes the door's Comments in its own transaction and mirrors it into the door's data.
    public static bool SetComments(Document doc, Door door, string text)
    {
        try
        {
            // Writes only when Comments exists and is writable; if anything throws before Commit,
            // the method returns false and the door's data stays as it was.
            var p = door.Element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (p == null || p.IsReadOnly) return false;
            using (var trans = new Transaction(doc, "valmeVo: Edit door comments"))
            {
                trans.Start();
                p.Set(text);
                trans.Commit();
            }
        }
        catch (Exception)
        {
            return false;
        }

        // Applies the same whitespace collapsing as Read, so the door's data matches what a fresh
        // read would give.
        door.CommentsRaw = text;
        door.Comments = string.Join(" ", text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        return true;
    }

    // Pairs assigned in the UI. Read-only (or otherwise refusing) doors come back as
    // left-overs so the app can list them; everything else is committed in one go.
    public static (int Changed, List<Door> Skipped) Assign(Document doc,
        IEnumerable<(Door Door, string Value)> pairs, string paramName)
    {
        // A single transaction covers every pair; a skipped door does not stop the others, and
        // Commit runs even when every door was skipped. The name is looked up on each instance, as
        // in Read's HasParam check.
        int changed = 0;
        var skipped = new List<Door>();
        using (var trans = new Transaction(doc, "valmeVo: Assign hardware sets"))
        {
            trans.Start();
            foreach (var (d, value) in pairs)
            {
                try
                {
                    var p = d.Element.LookupParameter(paramName);
                    if (p == null || p.IsReadOnly) { skipped.Add(d); continue; }
                    p.Set(value);
                    changed++;
                }
                catch (Exception)
                {
                    skipped.Add(d);
                }
            }

            trans.Commit();
        }

        return (changed, skipped);
    }
}
