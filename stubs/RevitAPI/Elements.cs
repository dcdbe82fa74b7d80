// Stand-in for the Revit API (RevitAPI.dll), not Autodesk's code: the types and members that valmeVo
// calls, working on an in-memory model so the add-in runs without Revit. Names and signatures follow
// Revit 2024; enum values are the stand-in's own. Members marked "stand-in" build the model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory { INVALID = -1, OST_Doors = -2000023 }

    public enum BuiltInParameter
    {
        INVALID = -1, ALL_MODEL_FAMILY_NAME, ALL_MODEL_INSTANCE_COMMENTS, ALL_MODEL_MARK, DATUM_TEXT,
        FAMILY_LEVEL_PARAM, INSTANCE_LEVEL_PARAM, PHASE_CREATED, ROOM_NAME, SYMBOL_NAME_PARAM, VIEW_TEMPLATE,
        DOOR_FIRE_RATING, DOOR_WIDTH, DOOR_HEIGHT, FAMILY_WIDTH_PARAM, FAMILY_HEIGHT_PARAM
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) : this((long)category) { }

        public long Value { get; }

        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Category
    {
        public Category(BuiltInCategory id, string name) { Id = new ElementId(id); Name = name; }   // stand-in
        public ElementId Id { get; }
        public string Name { get; }
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
    }

    public class Definition
    {
        private readonly ForgeTypeId type;
        internal Definition(string name, ForgeTypeId type) { Name = name; this.type = type; }
        public string Name { get; }
        public ForgeTypeId GetDataType() => type;
    }

    public class Parameter
    {
        /// <summary>The spec of a length parameter, as Revit reports it.</summary>
        public const string LengthSpec = "autodesk.spec.aec:length-2.0.0";   // stand-in
        private readonly Element owner;
        private object value;

        internal Parameter(Element owner, Definition definition, StorageType type, object value,
            BuiltInParameter builtIn, bool readOnly)
        {
            this.owner = owner;
            Definition = definition;
            StorageType = type;
            this.value = value;
            BuiltIn = builtIn;
            IsReadOnly = readOnly;
        }

        internal BuiltInParameter BuiltIn { get; }
        internal Parameter CopyFor(Element e) => new Parameter(e, Definition, StorageType, value, BuiltIn, IsReadOnly);

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public bool HasValue => value != null;

        public string AsString() => StorageType == StorageType.String ? (string)value : null;
        public double AsDouble() => value is double d ? d : 0.0;
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>
        /// Revit formats a double in the project's display units; this stub gives the bare
        /// invariant number, so a width of 3.0 reads "3". An ElementId value gives the named
        /// element's name, or null when it is not in the document.
        /// </summary>
        public string AsValueString()
        {
            if (value is double d) return d.ToString(CultureInfo.InvariantCulture);
            if (value is ElementId id) return owner.Document?.GetElement(id)?.Name;
            return value as string;
        }

        /// <summary>
        /// Revit throws when a parameter is set outside an open transaction. This stub sets it at
        /// any time and returns false only for a read-only parameter or a storage type that does
        /// not match.
        /// </summary>
        public bool Set(string text) => Store(StorageType.String, text);
        public bool Set(ElementId id) => Store(StorageType.ElementId, id);

        private bool Store(StorageType type, object v)
        {
            if (IsReadOnly || type != StorageType) return false;
            value = v;
            return true;
        }
    }

    /// <summary>The parameters of an element, enumerable as Parameter.</summary>
    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> items;
        internal ParameterSet(List<Parameter> items) { this.items = items; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class Element
    {
        private List<Parameter> parameters = new List<Parameter>();

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = "";
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public Document Document { get; internal set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }
        /// <summary>stand-in: the box get_BoundingBox returns.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }

        public ParameterSet Parameters => new ParameterSet(parameters);
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.INVALID ? null : parameters.FirstOrDefault(p => p.BuiltIn == parameterId);
        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
        /// <summary>
        /// The view argument is ignored, so every view gets the same box, null unless BoundingBox
        /// was set; Revit gives the box as seen in that view.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;

        /// <summary>stand-in: adds a parameter; its storage follows the value (string, double, ElementId).
        /// Doubles are lengths in feet unless another spec is given.</summary>
        public Parameter AddParameter(string name, object value, BuiltInParameter builtIn = BuiltInParameter.INVALID,
            bool readOnly = false, string spec = null)
        {
            var type = value is double ? StorageType.Double : value is ElementId ? StorageType.ElementId : StorageType.String;
            spec = spec ?? (type == StorageType.Double ? Parameter.LengthSpec : "autodesk.spec:spec.string-2.0.0");
            var p = new Parameter(this, new Definition(name, new ForgeTypeId(spec)), type, value, builtIn, readOnly);
            parameters.Add(p);
            return p;
        }

        internal Element Copy()
        {
            var copy = (Element)MemberwiseClone();
            copy.parameters = parameters.Select(p => p.CopyFor(copy)).ToList();
            return copy;
        }
    }

    public class ElementType : Element { }
    public class FamilySymbol : ElementType { }
    public class Instance : Element { }

    public class FamilyInstance : Instance
    {
        public FamilySymbol Symbol { get; set; }
        public Element SuperComponent { get; set; }
        public Architecture.Room FromRoom { get; set; }
        public Architecture.Room ToRoom { get; set; }
    }

    public class SpatialElement : Element { }
    public class Phase : Element { }

    public class Level : Element
    {
        public double Elevation { get; set; }
    }

    /// <summary>The phases of a document, in order.</summary>
    public class PhaseArray : IEnumerable
    {
        internal readonly List<Phase> Items = new List<Phase>();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class ElementSet { }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }   // stand-in
        public ElementId ElementId { get; }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> items;

        /// <summary>
        /// Revit throws when a collector with no filter applied is iterated; this stub then yields
        /// every element. The element list is copied here, so elements added later are not seen.
        /// </summary>
        public FilteredElementCollector(Document document) { items = document.Elements.ToList(); }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            var id = new ElementId(category);
            items = items.Where(e => e.Category != null && e.Category.Id == id);
            return this;
        }

        public FilteredElementCollector OfClass(Type type)
        {
            items = items.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            items = items.Where(e => !(e is ElementType));
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    /// <summary>Changes to a document; RollBack, or Dispose while started, removes the elements added since Start.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document doc;
        private int mark = -1;

        public Transaction(Document document, string name) { doc = document; }

        /// <summary>
        /// Revit refuses to start a transaction while another is open, but this stub allows it. Its
        /// RollBack only removes elements appended since Start, so parameter values set in between
        /// stay changed, where Revit undoes every change.
        /// </summary>
        public TransactionStatus Start() { mark = doc.Elements.Count; return TransactionStatus.Started; }
        public TransactionStatus Commit() { mark = -1; return TransactionStatus.Committed; }
        public TransactionStatus RollBack() { doc.RemoveFrom(mark); mark = -1; return TransactionStatus.RolledBack; }
        public void Dispose() { if (mark >= 0) RollBack(); }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document doc;
        private int mark = -1;

        public TransactionGroup(Document document, string name) { doc = document; }

        public TransactionStatus Start() { mark = doc.Elements.Count; return TransactionStatus.Started; }
        public TransactionStatus Commit() { mark = -1; return TransactionStatus.Committed; }
        public TransactionStatus RollBack() { doc.RemoveFrom(mark); mark = -1; return TransactionStatus.RolledBack; }
        public void Dispose() { if (mark >= 0) RollBack(); }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public Application(string username, string versionNumber) { Username = username; VersionNumber = versionNumber; }   // stand-in
        public string Username { get; }
        public string VersionNumber { get; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException : Exception
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class OperationCanceledException : Exception
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
