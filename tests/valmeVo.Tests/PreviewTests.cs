/*
 * Builds one door on L1 and several floor plans, each breaking one rule, then checks which views
 * PreviewRenderer offers for that door. Only sheeted, non-placeholder, non-template floor plans of
 * L1 that show the door are kept.
 */
using System.Linq;
using Autodesk.Revit.DB;
using VALMEVO.Revit;
using Xunit;

namespace VALMEVO.Tests
{
    public class PreviewTests : Saves
    {
        [Fact]
        public void Candidates_OnlySheetedFloorPlansOfTheDoorsLevelThatShowIt_ASheetsFirst()
        {
            var p = new Project();
            p.Door(p.Single, "1", at: new XYZ(10, 10, 0));
            var doc = p.Doc;
            doc.NewSheet("M101", doc.NewFloorPlan(p.L1, "Mechanical"));
            // Enlarged spans 0–20 and holds the door at (10,10), while East Wing spans 30–60 and
            // misses it.
            doc.NewSheet("A201", doc.NewFloorPlan(p.L1, "Enlarged", new XYZ(0, 0, 0), new XYZ(20, 20, 0)));
            doc.NewSheet("A101", doc.NewFloorPlan(p.L1, "East Wing", new XYZ(30, 0, 0), new XYZ(60, 20, 0)));
            doc.NewSheet("A102", doc.NewFloorPlan(p.L2, "Level 2"));
            var ceiling = doc.NewFloorPlan(p.L1, "Ceiling");
            ceiling.ViewType = ViewType.CeilingPlan;
            doc.NewSheet("A103", ceiling);
            doc.NewFloorPlan(p.L1, "Working");                                    // on no sheet
            doc.NewSheet("A000", doc.NewFloorPlan(p.L1, "Placeholder")).IsPlaceholder = true;
            var template = doc.NewFloorPlan(p.L1, "Template");
            template.IsTemplate = true;
            doc.NewSheet("A104", template);
            var door = Doors.Collect(doc, Project.Param).Item1.Single();

            using (var r = new PreviewRenderer(doc))
                Assert.Equal(new[] { "A201 - Enlarged", "M101 - Mechanical" }, r.Candidates(door).Select(c => c.Label));
        }
    }
}
