/*
 * Shared test setup. Saves gives each test its own Storage folder. Project builds a small Revit
 * model with levels, rooms, three door types and doors that carry a writable "Hardware Set" text
 * parameter. Pick builds catalog picks, sets and door data by name, so tests can be written in the
 * words a user sees.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using VALMEVO.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // Storage.Dir and License's settings are static

namespace VALMEVO.Tests
{
    /// <summary>Points Storage.Dir at a new temporary folder for the test, and back after.</summary>
    public abstract class Saves : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the previous Dir is captured
        /// before Saves replaces it.
        /// </summary>
        private readonly string old = Storage.Dir;
        /// <summary>
        /// A GUID in "N" format gives a fresh folder name for every test object, so saved files
        /// never carry over between tests.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "valmeVo-test-" + Guid.NewGuid().ToString("N"));

        protected Saves() { Storage.Dir = Dir; }

        public virtual void Dispose()
        {
            Storage.Dir = old;
            // Dir is restored before the delete, so a failed delete, for example of a folder never
            // created, cannot leave Storage pointing at the temporary folder.
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }

    /// <summary>A small model: two levels, three rooms, a plain, a rated and a pair door type; doors carry a
    /// writable "Hardware Set" text parameter.</summary>
    public sealed class Project
    {
        public const string Param = "Hardware Set";
        public readonly Document Doc;
        public readonly Phase NewConstruction;
        public readonly Level L1, L2;
        public readonly Room Office, Corridor, Stair;
        public readonly FamilySymbol Single, Rated, Pair;

        public Project(string title = "Test Project")
        {
            Doc = new Document(title);
            NewConstruction = Doc.NewPhase("New Construction");
            L1 = Doc.NewLevel("Level 1", 0);
            // Level 2 sits at 12, which Collect reads back as the level elevation.
            L2 = Doc.NewLevel("Level 2", 12);
            Office = Doc.NewRoom("Office");
            Corridor = Doc.NewRoom("Corridor");
            Stair = Doc.NewRoom("Stair");
            // Sizes are in feet: 3.0 by 7.0 is read back as 36 by 84 inches.
            Single = Doc.NewDoorType("Single-Flush", "36x84", 3.0, 7.0);
            Rated = Doc.NewDoorType("Single-Flush", "36x84 rated", 3.0, 7.0, "90 MIN");
            Pair = Doc.NewDoorType("Double-Flush", "72x84", 6.0, 7.0, "90 MIN");
        }

        public FamilyInstance Door(FamilySymbol type, string mark, Level level = null, Room from = null, Room to = null,
            string set = "", XYZ at = null)
        {
            // Doors default to Level 1 and New Construction. The "Hardware Set" parameter is added
            // afterwards with the given value, empty by default.
            var d = Doc.NewDoor(type, level ?? L1, mark, at, from, to, NewConstruction);
            d.AddParameter(Param, set);
            return d;
        }

        public string Value(Element door) => door.LookupParameter(Param).AsString();
    }

    public static class Pick
    {
        /// <summary>The catalog item and the id of its option, by their names.</summary>
        public static (CatalogItem item, string option) Of(HardwareCatalog cat, string item, string option)
        {
            // Looks items up across all categories case-insensitively and takes the first match.
            // First throws if no item or option has that name.
            var it = Catalog.AllItems(cat).Select(x => x.item).First(x => string.Equals(x.Name, item, StringComparison.OrdinalIgnoreCase));
            return (it, it.Options.First(o => string.Equals(o.Name, option, StringComparison.OrdinalIgnoreCase)).Id);
        }

        /// <summary>A set picking each (item, option) pair.</summary>
        public static HardwareSet Set(HardwareCatalog cat, params string[] itemOption)
        {
            var s = new HardwareSet { Name = "Test", Number = "01" };
            // Arguments are taken as item, option pairs; a second pick for the same item replaces
            // the first.
            for (int i = 0; i < itemOption.Length; i += 2)
            {
                var (it, o) = Of(cat, itemOption[i], itemOption[i + 1]);
                s.Picks[it.Id] = o;
            }
            return s;
        }

        /// <summary>
        /// Height is fixed at 84 in and the uid is "u" plus the mark, which matches uids such as
        /// "u1" that tests add to sets.
        /// </summary>
        public static DoorData Door(string mark, double widthIn = 36, string rating = "") =>
            new DoorData { Uid = "u" + mark, Mark = mark, Width = widthIn, Height = 84, FireRating = rating };
    }
}
