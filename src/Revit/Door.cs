using Autodesk.Revit.DB;
using VALMEVO.Core;

namespace VALMEVO.Revit;

// A door's data (DoorData) together with the FamilyInstance it was read from.
public class Door : DoorData
{
    /// <summary>
    /// Kept so Refresh and the writers can reach the model instance again.
    /// </summary>
    public FamilyInstance Element;
}
