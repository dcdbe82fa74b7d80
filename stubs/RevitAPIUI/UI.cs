// Stand-in for the Revit API (RevitAPIUI.dll), not Autodesk's code: add-in entry points, the ribbon
// (recorded, not drawn), the UI document and its selection, and TaskDialog (printed to the console).
// Members marked "stand-in" let a host or test play the user's and Revit's part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }   // stand-in
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application, UIDocument active)   // stand-in
        {
            Application = application;
            ActiveUIDocument = active;
        }

        public UIDocument ActiveUIDocument { get; }
        /// <summary>
        /// Always zero in this stub, where Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public ApplicationServices.Application Application { get; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(); }   // stand-in
        public Document Document { get; }
        public Selection.Selection Selection { get; }
    }

    public class UIControlledApplication
    {
        /// <summary>stand-in: the tabs and panels the add-in made.</summary>
        public readonly List<string> Tabs = new List<string>();
        public readonly List<RibbonPanel> Panels = new List<RibbonPanel>();

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            Tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName)) throw new Exceptions.ArgumentException("There is no tab named " + tabName + ".");
            // Panel names are not checked for repeats here, while Revit throws an
            // ArgumentException when the tab already has a panel of that name.
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Name { get; }
        public string Tab { get; }   // stand-in
        /// <summary>stand-in: the buttons added, in order.</summary>
        public readonly List<RibbonItemData> Items = new List<RibbonItemData>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            Items.Add(itemData);
            return new RibbonItem(itemData.Name);
        }
    }

    public class RibbonItem
    {
        internal RibbonItem(string name) { Name = name; }
        public string Name { get; }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        private object image, largeImage;   // held as object, so the class loads where WPF doesn't

        public string Text { get; set; }
        public ImageSource Image { get => (ImageSource)image; set => image = value; }
        public ImageSource LargeImage { get => (ImageSource)largeImage; set => largeImage = value; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2 }

    public class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            // Prints a line instead of showing a dialog and always returns Ok, while Revit waits
            // for the user and returns the button they pressed.
            Console.WriteLine("[" + title + "] " + mainInstruction);
            return TaskDialogResult.Ok;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        private List<ElementId> selected = new List<ElementId>();

        internal Selection() { }

        /// <summary>stand-in: the elements the user clicks when asked to pick, before Finish.</summary>
        public List<Element> UserPicks { get; } = new List<Element>();

        public ICollection<ElementId> GetElementIds() => selected.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) { selected = elementIds.ToList(); }

        /// <summary>The user's picks that the filter allows; nothing picked cancels.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            // Takes the picks from UserPicks rather than asking the user, ignores objectType and
            // statusPrompt, and consults only the filter's AllowElement.
            var refs = UserPicks.Where(e => selectionFilter == null || selectionFilter.AllowElement(e))
                                .Select(e => new Reference(e)).ToList();
            if (refs.Count == 0) throw new Exceptions.OperationCanceledException("The user cancelled the pick.");
            return refs;
        }
    }
}
