/*
 * Runs each user job end to end through the same calls the add-in's commands and window make, in
 * the same order, against the Project model and a temporary Storage folder. Jobs include adding
 * doors to a set, reading the door list, choosing the parameter to write, importing and applying
 * sets, and picking hardware with conflicts. Other jobs are editing the catalog, running checks,
 * drafting operations, sharing a firm library, previewing plans, fixing door sizes, writing
 * comments and the licence prompt. LicenseUi stands in for the licence dialogs with queued
 * answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using VALMEVO.Commands;
using VALMEVO.Core;
using VALMEVO.Revit;
using VALMEVO.Visualizer;
using Xunit;

namespace VALMEVO.Tests
{
    /// <summary>One test a job, through the classes the command or window calls, in its order.</summary>
    public class JobTests : Saves
    {
        /// <summary>
        /// SelectedDoors is private and static, so it is reached by reflection and invoked with a
        /// null target. If the method is renamed, GetMethod returns null and every caller fails.
        /// </summary>
        internal static List<FamilyInstance> SelectedDoors(UIDocument uidoc) =>
            (List<FamilyInstance>)typeof(AddToSetCommand).GetMethod("SelectedDoors", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { uidoc });

        [Fact]
        public void AddToSet_GroupsThePickedDoorsAndWritesTheSetNumber()
        {
            var p = new Project();
            var d1 = p.Door(p.Single, "101", from: p.Office, to: p.Corridor);
            var d2 = p.Door(p.Single, "102");
            // A nested leaf whose SuperComponent is d1, so picking the leaf must count as picking
            // d1.
            var leaf = p.Doc.Add(new FamilyInstance { Category = d1.Category, Symbol = p.Single, SuperComponent = d1 });
            var uidoc = new UIDocument(p.Doc);
            // The picks are the leaf, d2 and a room. The room is not a door and is dropped.
            uidoc.Selection.UserPicks.AddRange(new Element[] { leaf, d2, p.Office });

            var picked = SelectedDoors(uidoc);
            // No parameter has been saved for this title yet, so the default falls to "Hardware
            // Set".
            string param = Doors.PickDefault(Doors.TextParams(p.Doc), Storage.SavedParam(p.Doc.Title));
            var all = Doors.Collect(p.Doc, param).Item1;
            // The Revit elements are matched to collected door data by UniqueId. The result
            // follows Collect's mark order, not the order of the picks.
            var arr = all.Where(d => picked.Any(f => f.UniqueId == d.Uid)).ToList();
            // A set named "Office" does not exist yet, so it is created as set 01 with isNew true.
            // No door was in another set, so moved is 0.
            var (set, isNew, moved) = Storage.AddToSet(p.Doc.Title, "Office", arr.Select(d => d.Uid).ToList());
            // The value written to the doors is the set's number, "01".
            string value = Storage.SetValue(set);
            var failed = Doors.Assign(p.Doc, arr.Select(d => (d, value)).ToList(), param).Item2;

            Assert.Equal(new[] { "101", "102" }, arr.Select(d => d.Mark));
            Assert.True(isNew);
            Assert.Equal(0, moved);
            Assert.Equal("01", value);
            Assert.Empty(failed);
            Assert.Equal("01", p.Value(d1));
            Assert.Equal("01", p.Value(d2));
            Assert.Equal(2, Storage.LoadState(p.Doc.Title).Sets.Single().Uids.Count);
        }

        [Fact]
        public void DoorList_ReadsEachDoorsScheduleFields()
        {
            var p = new Project();
            p.Door(p.Single, "10", from: p.Office, to: p.Corridor);
            var d = p.Door(p.Rated, "2", p.L2, p.Stair, null, "S1");
            d.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("needs  panic\n hardware");

            var doors = Doors.Collect(p.Doc, Project.Param).Item1;

            // Marks sort by number, so "2" comes before "10".
            Assert.Equal(new[] { "2", "10" }, doors.Select(x => x.Mark));
            var two = doors[0];
            // The Rated type is 3.0 by 7.0 ft, which becomes 36 by 84 in.
            Assert.Equal((36.0, 84.0), (two.Width, two.Height));
            Assert.Equal("3'-0\" x 7'-0\"", Units.SizeText(two));
            Assert.Equal("90 MIN", two.FireRating);
            Assert.Equal(("Level 2", (double?)12), (two.Level, two.LevelElevation));
            // A missing to-room reads as an empty string, not null.
            Assert.Equal(("Stair", ""), (two.FromRoom, two.ToRoom));
            // Runs of spaces and line breaks in comments collapse to single spaces.
            Assert.Equal("needs panic hardware", two.Comments);
            Assert.Equal("New Construction", two.Phase);
            // TypeName is "family : type".
            Assert.Equal("Single-Flush : 36x84 rated", two.TypeName);
            // CurrentSet is the door's "Hardware Set" value as written by Project.Door.
            Assert.Equal("S1", two.CurrentSet);
            Assert.True(two.HasParam);
        }

        [Fact]
        public void WritesTo_DefaultsToTheHardwareSetParameterAndRemembersTheChoicePerModel()
        {
            var p = new Project();
            p.Door(p.Single, "1");
            var names = Doors.TextParams(p.Doc);

            Assert.Equal("Hardware Set", Doors.PickDefault(names, Storage.SavedParam(p.Doc.Title)));
            // The choice is saved under the model title, so only this model's default changes.
            Storage.SaveParam(p.Doc.Title, "Comments");
            Assert.Equal("Comments", Doors.PickDefault(names, Storage.SavedParam(p.Doc.Title)));
        }

        [Fact]
        public void HardwareSets_AreReadBackFromTheModelsValuesAndSavedPerModel()
        {
            var p = new Project();
            var a = p.Door(p.Single, "1", set: "01");
            var b = p.Door(p.Single, "2", set: "Stair Doors");
            var c = p.Door(p.Single, "3", set: "B7");
            var state = Storage.LoadState(p.Doc.Title);
            state.Sets.Add(new HardwareSet { Name = "Office", Number = "01" });
            Storage.SaveState(p.Doc.Title, state);
            var lib = Storage.LoadLibrary();
            lib["Stair Doors"] = new JObject { ["picks"] = new JObject(), ["text"] = "Stair notes", ["operation"] = "Free egress." };
            Storage.SaveLibrary(lib);

            // as the window's LoadState and ImportFromModel do
            state = Storage.LoadState(p.Doc.Title);
            // Each door's current value is matched to a saved set. Values with no matching set
            // become new sets, filled from the library entry of the same name.
            var sets = state.Sets;
            foreach (var d in Doors.Collect(p.Doc, Project.Param).Item1)
            {
                string cur = d.CurrentSet.Trim();
                var s = Storage.MatchSet(sets, cur);
                if (s == null)
                {
                    var (picks, text) = Storage.LibEntry(lib, cur);
                    // A value that looks like a set number becomes the set's number. Otherwise
                    // NextNumber gives the next free number: here "02", after Office's "01".
                    s = new HardwareSet { Name = cur, Number = Storage.LooksLikeNumber(cur) ? cur : Storage.NextNumber(sets),
                        Picks = picks, Text = text, Operation = Storage.LibOperation(lib, cur) };
                    sets.Add(s);
                }
                s.Uids.Add(d.Uid);
            }
            Storage.SaveState(p.Doc.Title, state);

            var saved = Storage.LoadState(p.Doc.Title).Sets;
            // "01" matched Office by number. "Stair Doors" became set 02 with the library's text
            // and operation. "B7" kept B7 as both number and name.
            Assert.Equal(new[] { "01 - Office", "02 - Stair Doors", "B7 - B7" }, saved.Select(Storage.SetLabel));
            Assert.Equal(new[] { a.UniqueId }, saved[0].Uids);
            Assert.Equal(("Stair notes", "Free egress."), (saved[1].Text, saved[1].Operation));
            Assert.Equal(new[] { c.UniqueId }, saved[2].Uids);
            // State is stored per model title, so another title starts with no sets.
            Assert.Empty(Storage.LoadState("Other Project").Sets);
        }

        [Fact]
        public void PickHardware_APickRemovesWhatItConflictsWith()
        {
            var cat = Catalog.Load();
            var s = Pick.Set(cat, "Lock / latch function", "Storeroom", "Lock type", "Mortise lever", "Hinges", "Butt hinges, heavy weight");
            var (exit, rim) = Pick.Of(cat, "Exit device", "Rim");

            // Rim exit devices conflict with the lock function and the lock type. Both are
            // removed, and the note lists them in that order.
            string note = Conflicts.Apply(cat, s, exit, rim);

            Assert.StartsWith("Removed Lock / latch function, Lock type: ", note);
            var names = Catalog.PickedNames(cat, s.Picks);
            Assert.Equal(new[] { "exit device", "hinges" }, names.Keys.OrderBy(k => k));
            // An empty option clears the pick. Nothing else is removed, so the note is null.
            Assert.Null(Conflicts.Apply(cat, s, exit, ""));
            Assert.False(s.Picks.ContainsKey(exit.Id));

            // a change or a clearing that leaves another pick short of what it requires removes that pick too
            s = Pick.Set(cat, "Lock / latch function", "Storeroom", "Cylinder / core", "Standard cylinder");
            var (lockFn, passage) = Pick.Of(cat, "Lock / latch function", "Passage");
            // Changing the lock function to Passage leaves the cylinder without what it requires,
            // so the cylinder is removed too.
            Assert.StartsWith("Removed Cylinder / core: ", Conflicts.Apply(cat, s, lockFn, passage));
            s = Pick.Set(cat, "Exit device", "Rim", "Exit device trim", "Pull trim (dummy)");
            // Clearing the exit device leaves its trim with nothing to mount on, so the set ends
            // up empty.
            Assert.StartsWith("Removed Exit device trim: ", Conflicts.Apply(cat, s, exit, ""));
            Assert.Empty(s.Picks);
        }

        [Fact]
        public void EditCatalog_AddedItemsOptionsAndDescriptionsAreSaved()
        {
            var cat = Catalog.Load();
            var secure = cat.Categories.First(c => c.Name == "Secure");
            // NewId gives new ids for the item and its option. The item's Info is what ItemInfo
            // later returns as its description.
            var it = new CatalogItem { Id = Catalog.NewId(), Name = "Door position switch", Info = "Tells access control the door is shut." };
            string oid = Catalog.NewId();
            it.Options.Add(new CatalogOption { Id = oid, Name = "Concealed" });
            secure.Items.Add(it);
            Catalog.Save(cat);

            var again = Catalog.Load();
            var (home, found) = Catalog.FindItem(again, it.Id);
            Assert.Equal("Secure", home.Name);
            Assert.Equal("Concealed", Catalog.OptionName(found, oid));
            Assert.Equal(it.Info, HwInfo.ItemInfo(found).info);
            // Built-in items also carry a description and notes keyed by lower-case option name.
            var (hinges, notes) = HwInfo.ItemInfo(Pick.Of(again, "Hinges", "Spring hinges").item);
            Assert.NotEmpty(hinges);
            Assert.NotEmpty(notes["spring hinges"].body);
        }

        [Fact]
        public void Checks_AnIgnoredCheckNoLongerCountsAndTheSetIsComplete()
        {
            var cat = Catalog.Load();
            var s = Pick.Set(cat, "Hinges", "Butt hinges, standard weight", "Lock / latch function", "Office / Entry",
                "Closer", "Surface, parallel arm");
            s.Uids = new List<string> { "u1", "u2" };
            // Two rated doors with hinges, a lock function and a closer pass every rated check, so
            // the only open issue is the missing operation.
            var doors = new List<DoorData> { Pick.Door("1", rating: "90 MIN"), Pick.Door("2", rating: "90 MIN") };

            var results = Checks.Run(cat, s, doors);
            Assert.Equal(new[] { "operation" }, Checks.OpenIssues(results).Select(c => c.Id));
            Assert.Equal(("No operation", "warn"), Checks.Status(s, results));

            // The ignored list is set directly, as the window's ignore action does.
            s.Ignored = new List<string> { "operation" };   // SetIgnored
            results = Checks.Run(cat, s, doors);
            Assert.Equal(("Complete", "ok"), Checks.Status(s, results));
            var sum = Checks.Summarize(new List<(HardwareSet, List<CheckResult>)> { (s, results) }, 3, 2, 1);
            // The one set counts as complete, with no open checks.
            Assert.Equal((1, 1, 0, 0, 1), (sum.SetsTotal, sum.SetsComplete, sum.Checks, sum.CheckSets, sum.NotApplied));
        }

        [Fact]
        public void DraftOperation_FromTheHardware()
        {
            var cat = Catalog.Load();
            var s = Pick.Set(cat, "Lock / latch function", "Office / Entry", "Closer", "Surface, parallel arm");

            Assert.Equal("Free egress at all times.\r\n"
                + "Outside lever locked by the inside push button or by key; key retracts the latch from outside.\r\n"
                + "Door is self-closing and normally closed and latched.", Operation.Suggest(cat, s.Picks));
        }

        [Fact]
        public void ApplyToModel_WritesSetNumbersClearsRemovedDoorsAndRemembersTheSet()
        {
            var p = new Project();
            var cat = Catalog.Load();
            var d1 = p.Door(p.Single, "1");
            var d2 = p.Door(p.Single, "2", set: "05");
            var doors = Doors.Collect(p.Doc, Project.Param).Item1;
            var office = Pick.Set(cat, "Lock / latch function", "Office / Entry");
            office.Name = "Office";
            office.Text = "Notes";
            office.Uids.Add(d1.UniqueId);
            var released = new HashSet<string> { d2.UniqueId };

            // as the window's PendingChanges and on_apply do
            var assign = doors.Where(d => office.Uids.Contains(d.Uid) && d.CurrentSet != Storage.SetValue(office))
                              .Select(d => (d, Storage.SetValue(office))).ToList();
            // Doors released from their set are cleared only when they still hold a value; writing
            // "" counts as a change, so n is 2.
            var clear = doors.Where(d => released.Contains(d.Uid) && d.CurrentSet != "").Select(d => (d, "")).ToList();
            var (n, failed) = Doors.Assign(p.Doc, assign.Concat(clear), Project.Param);
            var library = Storage.LoadLibrary();
            // The library entry is keyed by set name and holds picks, text and operation, with a
            // null operation saved as "".
            library[office.Name] = new JObject { { "picks", JObject.FromObject(office.Picks) }, { "text", office.Text }, { "operation", office.Operation ?? "" } };
            Storage.SaveLibrary(library);

            Assert.Equal((2, 0), (n, failed.Count));
            Assert.Equal(("01", ""), (p.Value(d1), p.Value(d2)));
            var (picks, text) = Storage.LibEntry(Storage.LoadLibrary(), "Office");
            Assert.Equal(office.Picks, picks);
            Assert.Equal("Notes", text);
        }

        [Fact]
        public void Library_ExportedSetsImportIntoAnotherCatalog()
        {
            var cat = Catalog.Load();
            var lib = Defaults.SeedLibrary(cat);
            // Takes the first three seeded library sets and turns them into hardware sets.
            var sets = Defaults.Names().Take(3).Select(n =>
            {
                var (picks, text) = Storage.LibEntry(lib, n);
                return new HardwareSet { Name = n, Picks = picks, Text = text };
            }).ToList();
            string file = Path.Combine(Dir, "firm", "sets." + Library.Ext);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The export carries the source project's title alongside the sets.
            Library.Write(file, cat, sets, "Test Project");
            Storage.SaveFirmLibrary(Path.GetDirectoryName(file));
            string firm = Storage.FirmLibrary();

            // The new Dir is inside the test folder, so Saves still deletes it afterwards. The
            // catalog loaded here is separate from the one used to write the file.
            Storage.Dir = Path.Combine(Dir, "elsewhere");   // another computer: a catalog of its own
            var other = Catalog.Load();
            var (entries, errors) = Library.FirmSets(firm);
            // Entries are resolved against the other catalog by names, not by the writing
            // catalog's ids.
            var resolved = Library.ResolveAll(other, entries);

            Assert.Empty(errors);
            Assert.Equal(sets.Select(s => s.Name), resolved.Select(r => r.entry.Name));
            for (int i = 0; i < sets.Count; i++)
                Assert.Equal(Catalog.PickedNames(cat, sets[i].Picks), Catalog.PickedNames(other, resolved[i].res));
        }

        [Fact]
        public void PlanPreview_RendersTheDoorOnItsSheetedPlanAndLeavesTheModelAsItWas()
        {
            var p = new Project();
            var el = p.Door(p.Single, "1", at: new XYZ(10, 10, 0));
            // The plan's crop box runs from (0,0,-10) to (50,50,10), around the door placed at
            // (10,10,0).
            var plan = p.Doc.NewFloorPlan(p.L1, "Level 1", new XYZ(0, 0, -10), new XYZ(50, 50, 10));
            p.Doc.NewSheet("A101", plan);
            var door = Doors.Collect(p.Doc, Project.Param).Item1.Single();
            int before = new FilteredElementCollector(p.Doc).Count();

            using (var r = new PreviewRenderer(p.Doc))
            {
                var cands = r.Candidates(door);
                // The plan is placed on sheet A101, so it is offered labelled as "sheet - view".
                Assert.Equal("A101 - Level 1", cands.Single().Label);
                string png = r.Render(door, cands[0], false, 20);
                Assert.True(File.Exists(png));
                // A PNG file begins with byte 0x89 followed by the letters PNG.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
            }
            // The same element count and an unchanged crop box show that whatever the renderer
            // changes to draw the preview is undone.
            Assert.Equal(before, new FilteredElementCollector(p.Doc).Count());
            Assert.Equal(50, plan.CropBox.Max.X);
        }

        [Fact]
        public void Visualizer_ExplainsWhyARatedDoorNeedsItsCloser()
        {
            var cat = Catalog.Load();
            var s = Pick.Set(cat, "Closer", "Surface, hold-open arm", "Stop / holder", "Overhead stop / holder");
            var picks = Catalog.PickedNames(cat, s.Picks);
            var doors = new List<DoorData> { Pick.Door("1", rating: "90 MIN") };

            // Reasons combines the check results, which give the hold-open issue, with the doors,
            // which give the rating that requires the closer.
            var reasons = Explain.Reasons("closer", picks, doors, Checks.Run(cat, s, doors));

            Assert.Contains(reasons, r => r.Kind == "issue" && r.Text.StartsWith("Hold-open closer arm"));
            Assert.Contains(reasons, r => r.Kind == "required" && r.Text.StartsWith("1 door is rated 90 MIN"));
            // For lists the closer's conflicts. A hold-open arm with an overhead holder conflicts
            // with the stop or holder pick.
            Assert.Equal("stop / holder", Conflicts.For("closer", picks, false).Single().Other);
            Assert.NotEmpty(Explain.HowItWorks("Closer"));
        }

        [Fact]
        public void SizeFix_TheMappedParametersGiveTheFamilysSize()
        {
            var p = new Project();
            var custom = p.Doc.NewDoorType("Barn Door", "Large");
            custom.AddParameter("W1", 4.0);
            custom.AddParameter("H1", 8.0);
            var el = p.Door(custom, "1");
            var door = Doors.Collect(p.Doc, Project.Param).Item1.Single();
            // "W1" and "H1" are not names Collect recognizes, so both sizes read as 0.
            Assert.Equal((0.0, 0.0), (door.Width, door.Height));

            // LengthParams lists length parameters in inches, sorted by name: H1 8 ft is 96 and W1
            // 4 ft is 48.
            Assert.Equal(new[] { ("H1", 96.0), ("W1", 48.0) }, Doors.LengthParams(door.Element));
            // The mapping is saved per family name, so every door of "Barn Door" uses W1 for width
            // and H1 for height.
            Storage.SaveSizeParams(door.Family, "W1", "H1");
            door = Doors.Collect(p.Doc, Project.Param).Item1.Single();

            Assert.Equal((48.0, 96.0), (door.Width, door.Height));
            Assert.Equal(("W1", "H1"), Storage.SizeParams()["Barn Door"]);
        }

        [Fact]
        public void Comments_AreWrittenToTheDoor()
        {
            var p = new Project();
            var el = p.Door(p.Single, "1");
            var door = Doors.Collect(p.Doc, Project.Param).Item1.Single();

            Assert.True(Doors.SetComments(p.Doc, door, "keep  closed"));

            Assert.Equal("keep  closed", el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            // The raw text keeps the double space; Comments shows it collapsed.
            Assert.Equal(("keep  closed", "keep closed"), (door.CommentsRaw, door.Comments));
        }

        [Fact]
        public void Licence_CancellingRegistrationStopsTheCommand()
        {
            var ui = new LicenseUi();

            // No answers are queued, so the first registration prompt is cancelled and Check
            // returns null.
            Assert.Null(License.Check(ui, "user", "2024", false));
            Assert.StartsWith("Welcome to valmeVo.", ui.Asked.Single());
        }
    }

    /// <summary>The licence dialogs as a user answers them: each registration form in turn, then cancel.</summary>
    public class LicenseUi : ILicenseUi
    {
        /// <summary>
        /// Answers are given out in queue order. Once the queue is empty, each prompt is answered
        /// as cancelled with null.
        /// </summary>
        public readonly Queue<Registration> Answers = new Queue<Registration>();
        public readonly List<string> Asked = new List<string>();

        public Registration AskToRegister(string why, Registration last)
        {
            Asked.Add(why);
            return Answers.Count > 0 ? Answers.Dequeue() : null;
        }

        /// <summary>
        /// The key prompt is always cancelled; only its message is recorded.
        /// </summary>
        public string AskForKey(string why) { Asked.Add(why); return null; }
        public void Alert(string message) { }
    }
}
