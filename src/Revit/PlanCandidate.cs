/*
 * Holds a plan view with its sheet, level key, id and label.
 */
using Autodesk.Revit.DB;

namespace VALMEVO.Revit;

public class PlanCandidate
{
    public ViewPlan View;
    public ViewSheet Sheet;
    public string LevelKey;
    public string Uid;
    public string Label;
}
