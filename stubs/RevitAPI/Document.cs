// Stand-in for the Revit API (RevitAPI.dll), not Autodesk's code: the document, its views and sheets,
// geometry, and an image export that writes a blank placeholder PNG in place of Revit's renderer.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly List<Element> elements = new List<Element>();
        private long nextId = 1000;
        private static readonly Category Doors = new Category(BuiltInCategory.OST_Doors, "Doors");

        public Document(string title) { Title = title; }   // stand-in

        public string Title { get; }
        public PhaseArray Phases { get; } = new PhaseArray();
        internal List<Element> Elements => elements;

        public Element GetElement(ElementId id) => id == null ? null : elements.FirstOrDefault(e => e.Id == id);
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        internal void RemoveFrom(int count)
        {
            if (count >= 0 && count < elements.Count) elements.RemoveRange(count, elements.Count - count);
        }

        // --- stand-in: building a model -------------------------------------------------

        /// <summary>stand-in: adds an element to the model, giving it an id and a unique id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(nextId++);
            element.UniqueId = Guid.NewGuid().ToString("D") + "-" + element.Id.Value.ToString("x8");
            element.Document = this;
            elements.Add(element);
            if (element is Phase phase) Phases.Items.Add(phase);
            return element;
        }

        public Phase NewPhase(string name) => Add(new Phase { Name = name });
        public Level NewLevel(string name, double elevationFt) => Add(new Level { Name = name, Elevation = elevationFt });

        public Architecture.Room NewRoom(string name)
        {
            var room = Add(new Architecture.Room { Name = name });
            room.AddParameter("Name", name, BuiltInParameter.ROOM_NAME);
            return room;
        }

        /// <summary>stand-in: a door type with its family and type names; sizes (feet) and rating are added when given.</summary>
        public FamilySymbol NewDoorType(string family, string type, double? widthFt = null, double? heightFt = null, string fireRating = null)
        {
            var sym = Add(new FamilySymbol { Name = type, Category = Doors });
            sym.AddParameter("Family Name", family, BuiltInParameter.ALL_MODEL_FAMILY_NAME, readOnly: true);
            sym.AddParameter("Type Name", type, BuiltInParameter.SYMBOL_NAME_PARAM, readOnly: true);
            if (widthFt.HasValue) sym.AddParameter("Width", widthFt.Value, BuiltInParameter.DOOR_WIDTH);
            if (heightFt.HasValue) sym.AddParameter("Height", heightFt.Value, BuiltInParameter.DOOR_HEIGHT);
            if (fireRating != null) sym.AddParameter("Fire Rating", fireRating, BuiltInParameter.DOOR_FIRE_RATING);
            return sym;
        }

        /// <summary>stand-in: a door of the type on the level, with its mark, an empty Comments, the phase
        /// it was created in and its location point.</summary>
        public FamilyInstance NewDoor(FamilySymbol type, Level level, string mark, XYZ at = null,
            Architecture.Room from = null, Architecture.Room to = null, Phase phase = null)
        {
            var door = Add(new FamilyInstance
            {
                Name = type.Name, Category = Doors, Symbol = type, LevelId = level?.Id ?? ElementId.InvalidElementId,
                FromRoom = from, ToRoom = to, Location = new LocationPoint(at ?? new XYZ(0, 0, 0)),
            });
            door.AddParameter("Mark", mark, BuiltInParameter.ALL_MODEL_MARK);
            door.AddParameter("Comments", "", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (phase != null) door.AddParameter("Phase Created", phase.Id, BuiltInParameter.PHASE_CREATED);
            return door;
        }

        /// <summary>stand-in: a floor plan of the level; a crop box (min and max corners) makes it show only that area.</summary>
        public ViewPlan NewFloorPlan(Level level, string name, XYZ cropMin = null, XYZ cropMax = null)
        {
            var plan = Add(new ViewPlan { Name = name, ViewType = ViewType.FloorPlan, GenLevel = level });
            plan.AddParameter("View Name", name, BuiltInParameter.DATUM_TEXT);
            plan.AddParameter("View Template", ElementId.InvalidElementId, BuiltInParameter.VIEW_TEMPLATE);
            if (cropMin != null && cropMax != null)
            {
                plan.CropBoxActive = true;
                plan.CropBox = new BoundingBoxXYZ { Min = cropMin, Max = cropMax };
            }
            return plan;
        }

        public ViewSheet NewSheet(string number, params View[] placed)
        {
            var sheet = Add(new ViewSheet { Name = number, SheetNumber = number, ViewType = ViewType.DrawingSheet });
            foreach (var v in placed) sheet.Placed.Add(v.Id);
            return sheet;
        }

        // --- image export -----------------------------------------------------------------

        /// <summary>Writes each exported view as a blank white PNG of PixelSize square, named from FilePath.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            // Revit renders the views using the chosen file types, resolution and zoom. This stub
            // ignores ExportRange, both file types, ImageResolution and ZoomType and always writes
            // a square PNG, raising a PixelSize below 1 to 1. Each file is named FilePath, then "
            // - ", then the view name with invalid file-name characters turned into '_'.
            int side = Math.Max(1, options.PixelSize);
            foreach (var id in options.Views)
            {
                // An id with no element in the document is named by its number.
                var name = GetElement(id)?.Name ?? id.ToString();
                var path = options.FilePath + " - " + string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".png";
                File.WriteAllBytes(path, BlankPng(side));
            }
        }

        private static byte[] BlankPng(int side)
        {
            var rows = new byte[side * (side + 1)];            // each row: filter byte 0, then white pixels
            for (int i = 0; i < rows.Length; i++) rows[i] = i % (side + 1) == 0 ? (byte)0 : (byte)255;
            var deflated = new MemoryStream();
            using (var z = new DeflateStream(deflated, CompressionMode.Compress, true)) z.Write(rows, 0, rows.Length);
            uint a = 1, b = 0;                                 // Adler-32, closing the zlib stream
            foreach (var v in rows) { a = (a + v) % 65521; b = (b + a) % 65521; }
            var idat = new List<byte> { 0x78, 0x01 };
            idat.AddRange(deflated.ToArray());
            idat.AddRange(BigEndian((b << 16) | a));

            var png = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            var ihdr = BigEndian((uint)side).Concat(BigEndian((uint)side)).Concat(new byte[] { 8, 0, 0, 0, 0 }).ToArray();
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", idat.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(List<byte> png, string type, byte[] data)
        {
            var body = type.Select(c => (byte)c).Concat(data).ToArray();
            png.AddRange(BigEndian((uint)data.Length));
            png.AddRange(body);
            uint crc = 0xFFFFFFFF;
            foreach (var v in body)
            {
                crc ^= v;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            png.AddRange(BigEndian(~crc));
        }

        private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }

    public enum ViewType { Undefined = 0, FloorPlan = 1, CeilingPlan = 2, DrawingSheet = 6 }
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }

    public class View : Element
    {
        private Dictionary<ElementId, OverrideGraphicSettings> overrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; } = true;
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; }
        public Level GenLevel { get; set; }

        /// <summary>
        /// Revit's Duplicate honours the option, making a dependent view or copying detailing, and
        /// needs an open transaction. This stub ignores both, clones every parameter, clears the
        /// copy's overrides and always names it Name + " Copy 1".
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            var copy = (View)Copy();
            copy.overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
            copy.Name = Name + " Copy 1";
            return Document.Add(copy).Id;
        }

        /// <summary>
        /// Revit throws when this is called outside a transaction; this stub stores the settings at
        /// any time, replacing any earlier ones for the same element.
        /// </summary>
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) =>
            overrides[elementId] = overrideGraphicSettings;
    }

    public class ViewPlan : View { }

    public class ViewSheet : View
    {
        internal readonly HashSet<ElementId> Placed = new HashSet<ElementId>();
        public bool IsPlaceholder { get; set; }
        public string SheetNumber { get; set; } = "";
        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(Placed);
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator /(XYZ p, double d) => new XYZ(p.X / d, p.Y / d, p.Z / d);
    }

    public class Location { }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }   // stand-in
        public XYZ Point { get; }
    }

    /// <summary>A move by Origin (the stand-in's transforms don't rotate).</summary>
    public class Transform
    {
        public static Transform Identity => new Transform();
        public XYZ Origin { get; set; } = new XYZ(0, 0, 0);
        public Transform Inverse => new Transform { Origin = new XYZ(-Origin.X, -Origin.Y, -Origin.Z) };
        public XYZ OfPoint(XYZ point) => point + Origin;
    }

    public class BoundingBoxXYZ
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public XYZ Min { get; set; } = new XYZ(-100, -100, -100);
        public XYZ Max { get; set; } = new XYZ(100, 100, 100);
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor, CutLineColor;   // stand-in: what was set
        public int ProjectionLineWeight, CutLineWeight;
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int weight) { CutLineWeight = weight; return this; }
    }

    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum ImageFileType { BMP, JPEGLossless, PNG }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ZoomFitType { FitToPage, Zoom }

    public class ImageExportOptions
    {
        internal IList<ElementId> Views = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { Views = viewsAndSheets.ToList(); }
    }
}
