/*
 * Makes PNG close-ups of a door. It first finds floor plans placed on sheets whose level and crop
 * region match the door, then exports a duplicated, cropped and highlighted copy of the chosen
 * plan. All of that editing happens inside a transaction group that is rolled back, which discards
 * the copy. A caller gets a PlanCandidate from Candidates and passes it to Render. The plan list
 * is collected once per instance, and rendered files are cached by door, plan and size. Images
 * live under a per-instance temp folder that Dispose deletes, so paths returned earlier stop
 * existing after disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using VALMEVO.Core;

namespace VALMEVO.Revit
{
    /// <summary>
    /// Renders a zoomed-in image of a door in a floor plan that is placed on a sheet. The work is
    /// done on a temporary copy of the plan, and the copy is rolled back afterwards.
    /// </summary>
    public class PreviewRenderer : IDisposable
    {
        /// <summary>
        /// Side length, in feet, of the square crop centred on the door; Pixels is passed as the
        /// export PixelSize.
        /// </summary>
        public const int DefaultSizeFt = 30;
        private const int Pixels = 800;

        private readonly Document doc;
        private readonly string tmp;
        /// <summary>
        /// Render key to PNG path; a hit is used only while its file still exists.
        /// </summary>
        private readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        /// <summary>
        /// Stays null until the first PlanViews call and is reused afterwards, so plans placed on
        /// sheets later in the session are not seen.
        /// </summary>
        private List<PlanCandidate> plans;

        public PreviewRenderer(Document doc)
        {
            this.doc = doc;
            tmp = Path.Combine(Path.GetTempPath(), "valmeVo_" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
        }

        public void Dispose()
        {
            // A failed delete, for example of a file still open elsewhere, is ignored so disposal
            // never throws.
            try { Directory.Delete(tmp, true); } catch (Exception) { }
        }

        private static string ViewName(View v)
        {
            try
            {
                // Prefers the DATUM_TEXT parameter value, then the view Name, then "View".
                string n = v.get_Parameter(BuiltInParameter.DATUM_TEXT)?.AsString();
                if (!string.IsNullOrEmpty(n)) return n;
            }
            catch (Exception) { }
            try { return v.Name; } catch (Exception) { return "View"; }
        }

        /// <summary>
        /// Uses the location point when there is one, otherwise the centre of the model bounding
        /// box; returns null when neither is available.
        /// </summary>
        private static XYZ DoorPoint(Element el)
        {
            try
            {
                if (el.Location is LocationPoint lp) return lp.Point;
            }
            catch (Exception) { }
            try
            {
                var bb = el.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) / 2.0;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// With cropping off, any point counts as inside. Otherwise the point is moved into the
        /// crop box frame and only X and Y are tested. Any error also counts as inside, so the plan
        /// is kept.
        /// </summary>
        private static bool Contains(View view, XYZ pt)
        {
            try
            {
                if (!view.CropBoxActive) return true;
                var b = view.CropBox;
                XYZ p = b.Transform.Inverse.OfPoint(pt);
                return b.Min.X <= p.X && p.X <= b.Max.X && b.Min.Y <= p.Y && p.Y <= b.Max.Y;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Walks every non-placeholder sheet and keeps non-template floor plans that have a level.
        /// The seen set adds each view once, and an exception on one view skips only that view.
        /// </summary>
        private List<PlanCandidate> PlanViews()
        {
            if (plans != null) return plans;
            plans = new List<PlanCandidate>();
            var seen = new HashSet<ElementId>();
            foreach (ViewSheet sh in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                if (sh.IsPlaceholder) continue;
                foreach (ElementId vid in sh.GetAllPlacedViews())
                {
                    if (!(doc.GetElement(vid) is ViewPlan vp) || vp.IsTemplate) continue;
                    try
                    {
                        if (vp.ViewType != ViewType.FloorPlan || vp.GenLevel == null) continue;
                        if (!seen.Add(vp.Id)) continue;
                        plans.Add(new PlanCandidate
                        {
                            View = vp,
                            Sheet = sh,
                            LevelKey = vp.GenLevel.Id.ToString(),
                            Uid = vp.UniqueId,
                            Label = sh.SheetNumber + " - " + ViewName(vp),
                        });
                    }
                    catch (Exception) { }
                }
            }
            return plans;
        }

        /// <summary>
        /// Level id as a string, from LevelId first and INSTANCE_LEVEL_PARAM second, so it compares
        /// with PlanCandidate.LevelKey. Returns "" when neither gives a value.
        /// </summary>
        public string LevelKey(Door door)
        {
            try
            {
                var lid = door.Element.LevelId;
                if (lid != null && lid != ElementId.InvalidElementId) return lid.ToString();
            }
            catch (Exception) { }
            try
            {
                var p = door.Element.get_Parameter(BuiltInParameter.INSTANCE_LEVEL_PARAM);
                if (p != null && p.HasValue) return p.AsElementId().ToString();
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// Sheets whose number starts with A, checked upper-cased so "a2" counts, come first.
        /// Within each half the order follows NaturalComparer.Instance on the sheet number.
        /// </summary>
        public List<PlanCandidate> Candidates(Door door)
        {
            XYZ pt = DoorPoint(door.Element);
            if (pt == null) return new List<PlanCandidate>();
            string lvl = LevelKey(door);
            return PlanViews()
                .Where(p => p.LevelKey == lvl && Contains(p.View, pt))
                .OrderBy(p => ((p.Sheet.SheetNumber ?? "").ToUpperInvariant().StartsWith("A") ? 0 : 1))
                .ThenBy(p => p.Sheet.SheetNumber, NaturalComparer.Instance)
                .ToList();
        }

        /// <summary>
        /// Duplicates without detailing and clears the template so crop and overrides can take
        /// effect. If duplication fails the placed view itself is returned and edited, and those
        /// edits are still undone by the rollback.
        /// </summary>
        private View TempView(View view)
        {
            try
            {
                var v = (View)doc.GetElement(view.Duplicate(ViewDuplicateOption.Duplicate));
                try { v.ViewTemplateId = ElementId.InvalidElementId; } catch (Exception) { }
                return v;
            }
            catch (Exception) { return view; }
        }

        /// <summary>
        /// The crop is a square around the door in the crop box's own frame, with Z kept from the
        /// old box. For sizeFt 30, half is 15, so a local point (100, 40) gives X 85..115 and Y
        /// 25..55. The crop outline is hidden so it does not show in the image.
        /// </summary>
        private static void SetCrop(View v, XYZ pt, double sizeFt)
        {
            double half = sizeFt / 2.0;
            var cb = v.CropBox;
            try
            {
                var vtParam = v.get_Parameter(BuiltInParameter.VIEW_TEMPLATE);
                if (vtParam != null && !vtParam.IsReadOnly) vtParam.Set(ElementId.InvalidElementId);
            }
            catch (Exception) { }
            v.CropBoxActive = true;
            try { v.CropBoxVisible = false; } catch (Exception) { }
            XYZ c = cb.Transform.Inverse.OfPoint(pt);
            v.CropBox = new BoundingBoxXYZ
            {
                Transform = cb.Transform,
                Min = new XYZ(c.X - half, c.Y - half, cb.Min.Z),
                Max = new XYZ(c.X + half, c.Y + half, cb.Max.Z),
            };
        }

        /// <summary>
        /// Red lines at weight 7 for both projection and cut. A failure is ignored, so the preview
        /// still renders, just without the highlight.
        /// </summary>
        private static void Highlight(View v, Element el)
        {
            try
            {
                var red = new Autodesk.Revit.DB.Color(255, 0, 0);
                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(red);
                ogs.SetCutLineColor(red);
                ogs.SetProjectionLineWeight(7);
                ogs.SetCutLineWeight(7);
                v.SetElementOverrides(el.Id, ogs);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// force skips the cache lookup but still stores the new file. The size is part of the key,
        /// so each size is cached separately.
        /// </summary>
        public string Render(Door door, PlanCandidate plan, bool force = false, int sizeFt = DefaultSizeFt)
        {
            string key = door.Uid + "|" + plan.Uid + "|" + sizeFt;
            if (!force && cache.TryGetValue(key, out var cached) && File.Exists(cached)) return cached;
            XYZ pt = DoorPoint(door.Element) ?? throw new InvalidOperationException("Door has no location.");
            // A fresh subfolder per render means the PNG search below can only find this export.
            string dir = Path.Combine(tmp, System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);

            // Rolling the group back in finally removes the duplicate view and overrides even if
            // the export throws. The export runs before the rollback, while the view still exists.
            using (var g = new TransactionGroup(doc, "valmeVo preview"))
            {
                g.Start();
                try
                {
                    ElementId viewId;
                    using (var t = new Transaction(doc, "valmeVo preview view"))
                    {
                        t.Start();
                        var w = TempView(plan.View);
                        SetCrop(w, pt, sizeFt);
                        Highlight(w, door.Element);
                        viewId = w.Id;
                        t.Commit();
                    }
                    var o = new ImageExportOptions
                    {
                        ExportRange = ExportRange.SetOfViews,
                        FilePath = Path.Combine(dir, "preview"),
                        HLRandWFViewsFileType = ImageFileType.PNG,
                        ShadowViewsFileType = ImageFileType.PNG,
                        ImageResolution = ImageResolution.DPI_150,
                        ZoomType = ZoomFitType.FitToPage,
                        PixelSize = Pixels,
                    };
                    o.SetViewsAndSheets(new List<ElementId> { viewId });
                    doc.ExportImage(o);
                }
                finally
                {
                    g.RollBack();
                }
            }
            // Revit builds the output name from the FilePath prefix, so the first PNG in the
            // folder is taken.
            string f = Directory.GetFiles(dir, "*.png").FirstOrDefault()
                       ?? throw new InvalidOperationException("Revit did not produce an image.");
            cache[key] = f;
            return f;
        }

    }
}
