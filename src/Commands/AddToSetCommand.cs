using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using VALMEVO.Core;
using VALMEVO.Revit;
using VALMEVO.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using DB = Autodesk.Revit.DB;

namespace VALMEVO.Commands
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so any model change made
    /// below has to open its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AddToSetCommand : IExternalCommand
    {
        /// <summary>
        /// Built once and compared against the outermost instance's category to tell doors from
        /// other family instances.
        /// </summary>
        private static readonly DB.ElementId DoorsCategory = new DB.ElementId(DB.BuiltInCategory.OST_Doors);

        // Owning (groupable) door of the picked/selected element, or null.
        private static DB.FamilyInstance TopDoor(DB.Element el)
        {
            // Anything that is not a family instance is never a door, and that includes a null
            // element from GetElement.
            if (!(el is DB.FamilyInstance fi)) return null;
            // Walks up nested families so that a picked sub-component resolves to its outermost
            // instance. If the walk throws, the last instance reached is kept.
            try
            {
                while (fi.SuperComponent is DB.FamilyInstance up) fi = up;
            }
            catch (Exception) { }
            // Only the outermost instance's category counts, so a door nested inside a non-door
            // family is rejected.
            try { return fi.Category != null && fi.Category.Id == DoorsCategory ? fi : null; }
            catch (Exception) { return null; }
        }

        // Doors to act on: current selection filtered to doors when there is one, else
        // prompt for a pick with a Finish option.
        private static List<DB.FamilyInstance> SelectedDoors(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // Keyed by UniqueId, so a door reached both directly and through one of its
            // sub-components is listed once.
            var byUid = new Dictionary<string, DB.FamilyInstance>();
            foreach (var id in uidoc.Selection.GetElementIds())
            {
                var fi = TopDoor(doc.GetElement(id));
                if (fi != null) byUid[fi.UniqueId] = fi;
            }
            // A selection that already holds doors wins; the pick prompt appears only when it
            // holds none.
            if (byUid.Count > 0) return byUid.Values.ToList();
            IList<DB.Reference> refs;
            // Pressing Esc ends the pick with OperationCanceledException. That becomes an empty
            // list, which Execute treats as a cancel.
            try
            {
                refs = uidoc.Selection.PickObjects(ObjectType.Element, new DoorFilter(),
                    "valmeVo: select doors, then click Finish");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return new List<DB.FamilyInstance>(); }
            foreach (var r in refs)
            {
                var fi = TopDoor(doc.GetElement(r));
                if (fi != null) byUid[fi.UniqueId] = fi;
            }
            return byUid.Values.ToList();
        }

        private class DoorFilter : ISelectionFilter
        {
            public bool AllowElement(DB.Element el) { return TopDoor(el) != null; }
            /// <summary>
            /// Only whole elements can be picked, never faces or edges.
            /// </summary>
            public bool AllowReference(DB.Reference r, DB.XYZ p) { return false; }
        }

        public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            var uiapp = data.Application;
            var uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null)
            {
                TaskDialog.Show("valmeVo", "Open a project first.");
                return Result.Cancelled;
            }
            var doc = uidoc.Document;
            // Set before any of the dialogs below, including the licence ones, are shown.
            Dialogs.RevitWindow = uiapp.MainWindowHandle;
            // Soft gate: trial/expiry say so; no key entry here (that's the launcher's button).
            if (License.Check(new LicenseDialogs(null), uiapp.Application.Username, uiapp.Application.VersionNumber, false) == null)
                return Result.Cancelled;
            try
            {
                var doors = SelectedDoors(uidoc);
                if (doors.Count == 0) return Result.Cancelled;
                // The parameter the set value is written to. The one saved for this model's title
                // is offered to Doors.PickDefault along with the model's text parameters.
                string param = Doors.PickDefault(Doors.TextParams(doc), Storage.SavedParam(doc.Title));
                var allDoors = Doors.Collect(doc, param).Doors;
                // GroupBy before ToDictionary keeps the first door for a repeated Uid instead of
                // throwing.
                var byUid = allDoors.GroupBy(d => d.Uid).ToDictionary(g => g.Key, g => g.First());
                // Selected doors missing from the collected list are dropped silently, so arr can
                // be shorter than doors.
                var arr = doors.Where(e => byUid.ContainsKey(e.UniqueId)).Select(e => byUid[e.UniqueId]).ToList();
                if (arr.Count == 0)
                {
                    Dialogs.Alert(null, "No hardware-schedulable doors in the selection.", "valmeVo - Add to Set");
                    return Result.Cancelled;
                }

                var win = new AddToSetWindow(uiapp.MainWindowHandle, doc, arr, allDoors, param);
                win.ShowDialog();
                if (win.Result == null) return Result.Cancelled;
                (var chosenValue, var chosenNumber, bool writeToModel) = win.Result.Value;

                (var set, bool isNew, int moved) = Storage.AddToSet(doc.Title, chosenValue,
                    arr.Select(d => d.Uid).ToList(), chosenNumber);
                // The value as stored. Doors whose CurrentSet already equals it are skipped below.
                string value = Storage.SetValue(set);
                string msg = $"{arr.Count} door{(arr.Count == 1 ? "" : "s")} {(isNew ? "added to new set" : "added to")} "
                            + $"'{Storage.SetLabel(set)}'";
                if (moved > 0) msg += $" ({moved} moved from another set)";

                var changed = new List<Door>();
                // Without a chosen parameter nothing is written; the set then exists only in the
                // saved state.
                if (writeToModel && !string.IsNullOrEmpty(param))
                {
                    // Only doors NOT already in the set - on reruns there is nothing to write.
                    var pending = arr.Where(d => (d.CurrentSet ?? "") != value).Select(d => (d, value)).ToList();
                    // Assign returns the doors it could not write. Their count turns the toast
                    // below into an alert.
                    if (pending.Count > 0) changed = Doors.Assign(doc, pending, param).Skipped;
                    // Added even when every door already held the value and nothing was written.
                    msg += $"; written to '{param}'";
                }
                else
                {
                    msg += "; click 'Apply to model' in Door Hardware to write it";
                }

                // show what was just grouped
                uidoc.Selection.SetElementIds(arr.Select(d => d.Element.Id).ToList());

                if (changed.Count > 0)
                    Dialogs.Alert(null, $"{msg}.\n\n{changed.Count} door(s) could not be written (parameter not writable on those "
                                + "doors, or locked by another user).", "valmeVo - Add to Set");
                else
                    Toast.Show("valmeVo - Add to Set", $"{msg}.", 5);
            }
            catch (Exception e)
            {
                // Shows the full exception text, including its stack trace.
                TaskDialog.Show("valmeVo - Add to Set", "Something went wrong:\n\n" + e);
                return Result.Failed;
            }
            return Result.Succeeded;
        }
    }
}
