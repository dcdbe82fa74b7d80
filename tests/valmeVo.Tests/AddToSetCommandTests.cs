/*
 * Tests how the add-in picks the doors a command works on. It calls the private SelectedDoors
 * through JobTests' reflection helper, on a UI document whose selection and queued user picks are
 * set by hand.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace VALMEVO.Tests
{
    public class AddToSetCommandTests
    {
        [Fact]
        public void SelectedDoors_TheSelectionWinsAndAPickWithNothingPickedIsCancelled()
        {
            var p = new Project();
            var door = p.Door(p.Single, "1");
            var other = p.Door(p.Single, "2");
            var uidoc = new UIDocument(p.Doc);
            uidoc.Selection.UserPicks.Add(other);
            uidoc.Selection.SetElementIds(new[] { door.Id, p.Office.Id });

            // The selection holds a door and a room. The room is dropped, and the queued pick of
            // the other door is never used, because a non-empty selection is taken as it is.
            Assert.Equal(new[] { door }, JobTests.SelectedDoors(uidoc));

            // Both the selection and the queued picks are emptied, so the pick prompt returns
            // nothing and the result is an empty list rather than an exception.
            uidoc.Selection.SetElementIds(new ElementId[0]);
            uidoc.Selection.UserPicks.Clear();
            Assert.Empty(JobTests.SelectedDoors(uidoc));
        }
    }
}
