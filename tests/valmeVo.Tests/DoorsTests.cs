/*
 * Tests the Revit side of door handling on the Project model. Doors.Collect reads each door's
 * schedule fields and guesses sizes from length parameters. TextParams and PickDefault choose the
 * text parameter that sets are written to. Assign and SetComments write to the model and skip
 * doors they cannot change.
 */
using System.Linq;
using Autodesk.Revit.DB;
using VALMEVO.Revit;
using Xunit;

namespace VALMEVO.Tests
{
    public class DoorsTests : Saves
    {
        [Fact]
        public void Collect_GuessesSizesSkipsNestedPartsAndFallsBackToTheReferenceLevel()
        {
            var p = new Project();
            // A type with no built-in width or height, so the size has to be guessed from its
            // named parameters.
            var custom = p.Doc.NewDoorType("Custom", "A");
            custom.AddParameter("Overall Width", 3.5);
            custom.AddParameter("Panel Width", 3.0);
            custom.AddParameter("Frame Width", 4.0);                                   // a part of the door, not its size
            // A number spec rather than a length, so its 9.0 is ignored even though its name has
            // "Width".
            custom.AddParameter("Width Count", 9.0, spec: "autodesk.spec:spec.number-2.0.0");   // not a length
            custom.AddParameter("Rough Height", 7.5);
            var door = p.Door(custom, "1");
            // Without a level, the door's level comes from its FAMILY_LEVEL_PARAM "Reference
            // Level", here Level 2.
            door.LevelId = ElementId.InvalidElementId;
            door.AddParameter("Reference Level", p.L2.Id, BuiltInParameter.FAMILY_LEVEL_PARAM);
            // A nested instance under the door is counted in nested but not returned as a door.
            p.Doc.Add(new FamilyInstance { Category = door.Category, Symbol = custom, SuperComponent = door });

            var (doors, nested) = Doors.Collect(p.Doc, Project.Param);

            Assert.Equal(1, nested);
            var d = doors.Single();
            // Overall Width 3.5 ft gives 42 in and Rough Height 7.5 ft gives 90 in. Panel Width
            // and Frame Width lose to Overall Width.
            Assert.Equal((42.0, 90.0), (d.Width, d.Height));
            Assert.Equal("Level 2", d.Level);
        }

        [Fact]
        public void TextParams_LeaveOutMarkAndReadOnlyOnes()
        {
            var p = new Project();
            var d = p.Door(p.Single, "1");
            d.AddParameter("Locked Note", "x", readOnly: true);
            d.AddParameter("Detail Hardware Set", "");

            // Mark and the read-only "Locked Note" are left out, and the rest comes back sorted by
            // name.
            Assert.Equal(new[] { "Comments", "Detail Hardware Set", "Hardware Set" }, Doors.TextParams(p.Doc));
        }

        [Fact]
        public void PickDefault_SavedThenDetailHardwareSetThenHardwareSetThenBothWords()
        {
            var names = new[] { "Comments", "HW Set (hardware)", "Hardware Set", "DETAIL HARDWARE SET" };

            // A saved name is matched case-insensitively, so "comments" returns "Comments".
            Assert.Equal("Comments", Doors.PickDefault(names, "comments"));
            // When the saved name is gone, "Detail Hardware Set" wins in any letter case.
            Assert.Equal("DETAIL HARDWARE SET", Doors.PickDefault(names, "Gone"));
            Assert.Equal("Hardware Set", Doors.PickDefault(names.Take(3).ToList()));
            // Without either exact name, the first name containing both words, "hardware" and
            // "set", is taken.
            Assert.Equal("HW Set (hardware)", Doors.PickDefault(names.Take(2).ToList()));
            // Nothing that fits gives null rather than a guess.
            Assert.Null(Doors.PickDefault(new[] { "Comments" }));
        }

        [Fact]
        public void Assign_SkipsDoorsThatCantBeWrittenAndReportsThem()
        {
            var p = new Project();
            var ok = p.Door(p.Single, "1");
            var locked = p.Doc.NewDoor(p.Single, p.L1, "2");
            locked.AddParameter(Project.Param, "", readOnly: true);
            p.Doc.NewDoor(p.Single, p.L1, "3");                                    // no such parameter
            var doors = Doors.Collect(p.Doc, Project.Param).Item1;

            // Each door is paired with the value "07"; Assign returns how many doors it wrote and
            // the doors it skipped.
            var (changed, skipped) = Doors.Assign(p.Doc, doors.Select(d => (d, "07")), Project.Param);

            Assert.Equal(1, changed);
            Assert.Equal(new[] { "2", "3" }, skipped.Select(d => d.Mark));
            Assert.Equal(("07", ""), (p.Value(ok), p.Value(locked)));
            // A read-only parameter counts as not having the parameter, the same as a missing one.
            Assert.Equal(new[] { true, false, false }, doors.Select(d => d.HasParam));
        }

        [Fact]
        public void SetComments_RefusesReadOnlyComments()
        {
            var p = new Project();
            var el = p.Doc.NewDoor(p.Single, p.L1, "1");
            var fresh = p.Doc.NewDoorType("Plain", "A", 3, 7);
            // This door's comments parameter is read-only, so it cannot be written.
            var locked = p.Doc.Add(new FamilyInstance { Category = el.Category, Symbol = fresh, LevelId = p.L1.Id });
            locked.AddParameter("Comments", "old", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, readOnly: true);
            var door = Doors.Collect(p.Doc, "").Item1.Single(d => d.Element == locked);

            // SetComments reports failure and leaves both the model value and the door's raw
            // comments as they were.
            Assert.False(Doors.SetComments(p.Doc, door, "new"));
            Assert.Equal("old", door.CommentsRaw);
        }
    }
}
