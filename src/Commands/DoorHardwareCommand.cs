/*
 * Revit command that opens the door hardware window. It needs an open project and a licence from
 * License.Check, shows the window modally, and turns any exception the window throws into an error
 * dialog and a Failed result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using VALMEVO.Core;
using VALMEVO.UI;

namespace VALMEVO.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class DoorHardwareCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            var uiapp = data.Application;
            // Stops before any licence prompt when no project is open.
            if (uiapp.ActiveUIDocument == null)
            {
                TaskDialog.Show("valmeVo", "Open a project first.");
                return Result.Cancelled;
            }
            Dialogs.RevitWindow = uiapp.MainWindowHandle;
            // A null result means registration was cancelled, or the licence is locked, revoked or
            // not yet activated.
            var lic = License.Check(new LicenseDialogs(null), uiapp.Application.Username, uiapp.Application.VersionNumber, true);
            if (lic == null) return Result.Cancelled;
            try
            {
                var win = new DoorHardwareWindow(uiapp, lic);
                win.ShowDialog();
            }
            catch (Exception e)
            {
                TaskDialog.Show("valmeVo - Door Hardware", "Something went wrong:\n\n" + e);
                return Result.Failed;
            }
            return Result.Succeeded;
        }
    }
}
