// Plays Revit's part for valmeVo, with the Revit API stand-in from stubs/: reads valmeVo.addin, loads
// the assembly it names, creates its application class and calls OnStartup, then prints the ribbon the
// add-in made. Given a button's class name, it creates that command and runs Execute on a small
// stand-in project (or with no project open: --no-project).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    static int Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        var addin = XDocument.Load(Path.Combine(dir, "valmeVo.addin")).Root.Element("AddIn");
        var asm = Assembly.LoadFrom(Path.Combine(dir, (string)addin.Element("Assembly")));
        var app = (IExternalApplication)asm.CreateInstance((string)addin.Element("FullClassName"));

        var ui = new UIControlledApplication();
        try { Console.WriteLine("OnStartup: " + app.OnStartup(ui)); }
        catch (Exception e) { Console.WriteLine("OnStartup stopped: " + Inner(e)); }
        foreach (var panel in ui.Panels)
        {
            Console.WriteLine("Tab '" + panel.Tab + "', panel '" + panel.Name + "'");
            foreach (PushButtonData b in panel.Items)
                Console.WriteLine("  " + b.Text.Replace("\n", " ") + ": " + b.ToolTip + " (" + b.ClassName + ")");
        }

        string cls = args.FirstOrDefault(a => !a.StartsWith("--"));
        if (cls == null) return 0;
        var command = (IExternalCommand)asm.CreateInstance(cls) ?? throw new ArgumentException("No class " + cls + " in " + asm.GetName().Name);
        var uidoc = args.Contains("--no-project") ? null : new UIDocument(SampleProject());
        var data = new ExternalCommandData(new UIApplication(new Application(Environment.UserName, "2024"), uidoc));
        string message = "";
        try { Console.WriteLine("Result: " + command.Execute(data, ref message, new ElementSet()) + " " + message); }
        catch (Exception e) { Console.WriteLine("Execute stopped: " + Inner(e)); return 1; }
        return 0;
    }

    static string Inner(Exception e)
    {
        while (e.InnerException != null) e = e.InnerException;
        return e.GetType().Name + ": " + e.Message;
    }

    /// <summary>Two levels; a pair and three singles with marks, sizes, ratings, rooms, comments and a "Hardware Set" parameter.</summary>
    static Document SampleProject()
    {
        var doc = new Document("Sample Clinic");
        var phase = doc.NewPhase("New Construction");
        var l1 = doc.NewLevel("Level 1", 0);
        var l2 = doc.NewLevel("Level 2", 14);
        var lobby = doc.NewRoom("Lobby");
        var corridor = doc.NewRoom("Corridor");
        var exam = doc.NewRoom("Exam 1");
        var stair = doc.NewRoom("Stair 1");
        var single = doc.NewDoorType("Single-Flush", "36\" x 84\"", 3.0, 7.0);
        var rated = doc.NewDoorType("Single-Flush", "36\" x 84\" 90 MIN", 3.0, 7.0, "90 MIN");
        var pair = doc.NewDoorType("Double-Flush", "72\" x 84\"", 6.0, 7.0, "");
        foreach (var (type, level, mark, from, to, comment) in new[]
        {
            (pair, l1, "100", (Autodesk.Revit.DB.Architecture.Room)null, lobby, "Main entrance, card access"),
            (single, l1, "101", corridor, exam, ""),
            (single, l2, "201", corridor, exam, ""),
            (rated, l2, "202", corridor, stair, "Hold open on magnet"),
        })
        {
            var door = doc.NewDoor(type, level, mark, new XYZ(0, 0, level.Elevation), from, to, phase);
            door.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set(comment);
            door.AddParameter("Hardware Set", "");
        }
        return doc;
    }
}
