/*
 * Runs the view-related agent commands and the model summary against an open Revit document,
 * returning JSON objects for the caller. Listing and capturing both accept only non-template,
 * printable views whose type is in ShownViewTypes, so any view that list_views returns can also be
 * captured. Capturing can temporarily reframe a view's crop or section box inside a transaction
 * group. That group is always rolled back after the PNG export, and the ownsTransaction flag is
 * raised for the duration and then restored. CreateView records the new view's unique id in the
 * caller's changed array, while SummarizeModel fills a ModelSummary and reads counts through its
 * helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace Garnevia.Revit.Pilot;

/// <summary>
/// The commands an agent runs against the open model.
/// </summary>
internal static partial class PilotCommands
{
    /// <summary>
    /// The optional type argument is compared case-insensitively with the ViewType enum name, so
    /// "floorplan" matches FloorPlan. Results are sorted by view type and then by name. total
    /// counts every match, but only the first 300 become rows.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject ListViews(
        Autodesk.Revit.UI.UIApplication app, Autodesk.Revit.DB.Document doc, JObject a)
    {
        // A missing type leaves the second Where clause passing every view.
        string type = (string)a["type"];
        var all = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View))
            .Cast<Autodesk.Revit.DB.View>()
            .Where(v => !v.IsTemplate && v.CanBePrinted && ShownViewTypes.Contains(v.ViewType))
            .Where(v => type == null || string.Equals(v.ViewType.ToString(), type, StringComparison.OrdinalIgnoreCase))
            .OrderBy(v => v.ViewType)
            .ThenBy(v => v.Name)
            .ToList();

        return new JObject
        {
            ["total"] = all.Count,
            ["active_view_id"] = app.ActiveUIDocument?.ActiveView?.Id.Value,
            ["views"] = new JArray(all.Take(300).Select(v => ViewRow(doc, v))),
        };
    }

    /// <summary>Where capture_view files go.</summary>
    private static string CaptureFolder => Path.Combine(PilotApplication.Root, "captures");

    /// <summary>
    /// Picks the view, optionally computes a box to frame, exports one PNG into a fresh subfolder,
    /// and then moves it into CaptureFolder under a timestamped name.
    /// </summary>
    private static Newtonsoft.Json.Linq.JObject CaptureView(Autodesk.Revit.UI.UIApplication app, Autodesk.Revit.DB.Document doc, JObject a)
    {
        // view_id wins over level_id, and the active view is used only when neither is given. An
        // id that exists but is not a view throws just like an unknown id.
        Autodesk.Revit.DB.View view = a["view_id"] != null
            ? doc.GetElement(new Autodesk.Revit.DB.ElementId((long)a["view_id"])) as Autodesk.Revit.DB.View
              ?? throw new ArgumentException("Valid view_id required; use list_views")
            : a["level_id"] != null
                ? PlanFor(doc, a)
                : app.ActiveUIDocument?.ActiveView ?? throw new InvalidOperationException("No active view");
        if (view.IsTemplate || !view.CanBePrinted || !ShownViewTypes.Contains(view.ViewType))
        {
            throw new ArgumentException($"View \"{view.Name}\" ({view.ViewType}) cannot be captured; use list_views");
        }

        // The default is 1200, and values are clamped to 400..2000, so a request of 3000 becomes
        // 2000.
        int pixels = Math.Clamp((int?)a["pixel_size"] ?? 1200, 400, 2000);
        // The margin is in meters, defaults to 1, and is clamped to 0..50.
        double margin = a["margin_m"] == null ? 1.0 : Math.Clamp(Number(a["margin_m"]), 0, 50);

        // what the image frames: the whole view, the given elements, or a window
        XYZ lo = null, hi = null;
        // unique_ids takes precedence over window. An empty unique_ids array falls through to the
        // window branch.
        if (a["unique_ids"] is JArray ids && ids.Count > 0)
        {
            if (ids.Count > 500) { throw new ArgumentException("Use at most 500 unique_ids"); }
            foreach (var id in ids)
            {
                // A null token is looked up as "" and fails with "Element not found".
                var element = doc.GetElement((string)id ?? "")
                    ?? throw new ArgumentException("Element not found: " + id);
                // The model-wide box is preferred, and the view-specific box is only a fallback.
                var box = element.get_BoundingBox(null) ?? element.get_BoundingBox(view);
                if (box == null) { continue; }   // elements without a box are skipped
                // lo and hi grow into the union of all boxes, in internal feet.
                lo = lo == null ? box.Min : new XYZ(Math.Min(lo.X, box.Min.X), Math.Min(lo.Y, box.Min.Y), Math.Min(lo.Z, box.Min.Z));
                hi = hi == null ? box.Max : new XYZ(Math.Max(hi.X, box.Max.X), Math.Max(hi.Y, box.Max.Y), Math.Max(hi.Z, box.Max.Z));
            }
            // This is reached when every element was skipped for having no box.
            if (lo == null) { throw new ArgumentException("The elements have no extent to frame"); }
        }
        else if (a["window"] is JArray w)
        {
            if (w.Count != 4) { throw new ArgumentException("window must be [xmin, ymin, xmax, ymax] in meters"); }
            var v = w.Select(Number).ToArray();
            if (v[2] <= v[0] || v[3] <= v[1])
            {
                throw new ArgumentException("window must have xmin < xmax and ymin < ymax");
            }
            // Meters are divided by MetersPerFoot to get feet. The ±10000 Z span means the window
            // never limits height.
            lo = new XYZ(v[0] / MetersPerFoot, v[1] / MetersPerFoot, -10000);
            hi = new XYZ(v[2] / MetersPerFoot, v[3] / MetersPerFoot, 10000);
            // The window is taken as the exact frame, so no margin is added, and framed_m then
            // echoes the window itself.
            margin = 0;
        }
        if (lo != null && view is not ViewPlan && view is not View3D)
        {
            throw new ArgumentException("Framing by unique_ids or window works in plan and 3D views only");
        }
        // A section box built from a window would use the ±10000 Z span, so 3D views accept only
        // unique_ids.
        if (lo != null && view is View3D && a["window"] != null)
        {
            throw new ArgumentException("A 3D view is framed by unique_ids, not by window");
        }

        bool framing = lo != null;
        if (framing)
        {
            // the view is framed inside a transaction group that is rolled back afterwards
            if (doc.IsReadOnly || doc.IsModifiable)
            {
                throw new InvalidOperationException(
                    "Document is not available: framing needs a temporary change");
            }
        }

        Directory.CreateDirectory(CaptureFolder);
        // tidy what earlier captures left behind
        foreach (var old in new DirectoryInfo(CaptureFolder).GetFiles("*.png")
            .OrderByDescending(f => f.LastWriteTimeUtc).Skip(60))
        {
            try { old.Delete(); } catch { }
        }

        // Revit chooses the exported file's name itself, so a private subfolder lets the one PNG
        // be found by extension.
        string basePath = Path.Combine(CaptureFolder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(basePath);
        // The previous value is saved and restored in finally, so a nested call leaves the flag as
        // it found it.
        bool ownedBefore = ownsTransaction;
        ownsTransaction = true;
        // The group is started only when framing, and the using statement disposes it when the
        // method ends.
        using var frame = new Autodesk.Revit.DB.TransactionGroup(doc, "Garnevia Pilot: frame view for capture");
        try
        {
            if (framing)
            {
                frame.Start();
                using (var t = new Autodesk.Revit.DB.Transaction(doc, "Garnevia Pilot: temporary view frame"))
                {
                    t.Start();
                    // warnings are deleted; what Revit reports is collected for the error message
                    var muted = new RollBackErrors { DeleteWarnings = true };
                    t.SetFailureHandlingOptions(t.GetFailureHandlingOptions()
                        .SetFailuresPreprocessor(muted).SetClearAfterRollback(true));
                    // The margin is converted to feet and padded on all sides of the box.
                    double pad = margin / MetersPerFoot;
                    if (view is View3D threeD)
                    {
                        threeD.SetSectionBox(new BoundingBoxXYZ
                        {
                            Min = new XYZ(lo.X - pad, lo.Y - pad, lo.Z - pad),
                            Max = new XYZ(hi.X + pad, hi.Y + pad, hi.Z + pad),
                        });
                    }
                    else
                    {
                        // the crop box lives in view coordinates: map the corners into them
                        BoundingBoxXYZ cropSpace = view.CropBox;
                        // The four padded plan corners are mapped into the crop box's own
                        // coordinates. Their min and max then give an axis-aligned crop even when
                        // the view is rotated, and the existing crop Z range is kept.
                        var toView = cropSpace.Transform.Inverse;
                        List<XYZ> corners = new[]
                        {
                            new XYZ(lo.X - pad, lo.Y - pad, 0), new XYZ(hi.X + pad, lo.Y - pad, 0),
                            new XYZ(hi.X + pad, hi.Y + pad, 0), new XYZ(lo.X - pad, hi.Y + pad, 0)
                        }.Select(toView.OfPoint).ToList();
                        cropSpace.Min = new XYZ(corners.Min(c => c.X), corners.Min(c => c.Y), cropSpace.Min.Z);
                        cropSpace.Max = new XYZ(corners.Max(c => c.X), corners.Max(c => c.Y), cropSpace.Max.Z);
                        view.CropBox = cropSpace;
                        view.CropBoxActive = true;
                        // The crop is applied but its boundary is not drawn in the image.
                        view.CropBoxVisible = false;
                        // annotations are cropped as well
                        Parameter annotationCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                        if (annotationCrop != null && !annotationCrop.IsReadOnly) { annotationCrop.Set(1); }
                    }
                    // When the commit fails, the messages RollBackErrors collected are joined with
                    // " | " into the exception.
                    if (t.Commit() != TransactionStatus.Committed)
                    {
                        throw new InvalidOperationException(
                            "Revit rejected the temporary view frame" + (muted.Messages.Count == 0
                                ? "" : ": " + string.Join(" | ", muted.Messages)));
                    }
                }
            }
            // With FitToPage, a horizontal fit direction and PixelSize, the image width in pixels
            // equals the pixels value.
            var options = new ImageExportOptions
            {
                ExportRange = Autodesk.Revit.DB.ExportRange.SetOfViews,
                FilePath = Path.Combine(basePath, "view"),
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = pixels,
                FitDirection = FitDirectionType.Horizontal,
            };
            options.SetViewsAndSheets(new List<ElementId> { view.Id });
            doc.ExportImage(options);
        }
        finally
        {
            // This rollback undoes the temporary crop or section box, even after an export
            // failure, which is why document_changed is reported as false.
            if (frame.GetStatus() == TransactionStatus.Started)
            {
                frame.RollBack();
            }
            ownsTransaction = ownedBefore;
        }

        var image = new DirectoryInfo(basePath).GetFiles("*.png").FirstOrDefault()
            ?? throw new InvalidOperationException("Revit wrote no image for this view");
        // Characters that are invalid in file names become '_', so a view named "A:B" yields
        // "A_B".
        string safe = string.Concat(view.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // The local timestamp includes milliseconds. File.Move throws if the target already
        // exists.
        string path = Path.Combine(CaptureFolder, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + safe + ".png");
        File.Move(image.FullName, path);
        // The empty subfolder is removed, and any failure is ignored.
        try { Directory.Delete(basePath, true); } catch { }

        // framed_m gives the plan extent in meters, with the margin added on each side, rounded to
        // 3 decimals.
        return new JObject
        {
            ["image_path"] = path,
            ["bytes"] = new FileInfo(path).Length,
            ["pixel_size"] = pixels,
            ["view"] = ViewRow(doc, view),
            ["framed_m"] = lo == null ? null : new JArray(
                Math.Round(lo.X * MetersPerFoot - margin, 3), Math.Round(lo.Y * MetersPerFoot - margin, 3),
                Math.Round(hi.X * MetersPerFoot + margin, 3), Math.Round(hi.Y * MetersPerFoot + margin, 3)),
            ["document_changed"] = false,
            ["note"] = "A plan is drawn with +X to the right and +Y up. The picture shows what the "
                + "view shows: its phase, visibility settings and cut height apply.",
        };
    }

    /// <summary>New plans and 3D views; the new view's unique id is added to changed.</summary>
    private static JArray CreateView(Autodesk.Revit.DB.Document doc, JObject a, JArray changed)
    {
        // kind must be exactly "floor_plan" or "3d", case-sensitive.
        string kind = (string)a["kind"] ?? throw new ArgumentException("kind required: floor_plan or 3d");
        Autodesk.Revit.DB.ViewFamily family = kind switch
        {
            "floor_plan" => Autodesk.Revit.DB.ViewFamily.FloorPlan,
            "3d" => Autodesk.Revit.DB.ViewFamily.ThreeDimensional,
            _ => throw new ArgumentException("kind must be floor_plan or 3d"),
        };
        // The first view family type of the family, in collector order, is used.
        ViewFamilyType viewType = new Autodesk.Revit.DB.FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == family)
            ?? throw new InvalidOperationException("The document has no view type for " + kind);

        Autodesk.Revit.DB.View view;
        if (kind == "floor_plan")
        {
            // A missing level_id becomes id -1, which matches no level and so throws.
            Autodesk.Revit.DB.Level level = doc.GetElement(
                new Autodesk.Revit.DB.ElementId(((long?)a["level_id"]) ?? -1)) as Autodesk.Revit.DB.Level
                ?? throw new ArgumentException("Valid level_id required for a floor plan");
            view = ViewPlan.Create(doc, viewType.Id, level.Id);
        }
        else
        {
            view = View3D.CreateIsometric(doc, viewType.Id);
        }
        // The name is applied only after the view exists. Duplicates are checked by exact,
        // case-sensitive comparison that excludes the new view itself.
        if (a["name"] != null)
        {
            string name = ((string)a["name"]).Trim();
            // Length is measured after trimming, so "  " is rejected.
            if (name.Length == 0 || name.Length > 100)
            {
                throw new ArgumentException("name must be 1-100 characters");
            }
            if (new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View))
                .Cast<Autodesk.Revit.DB.View>()
                .Any(v => v.Id != view.Id && v.Name == name))
            {
                throw new ArgumentException("A view named \"" + name + "\" already exists");
            }
            view.Name = name;
        }
        Autodesk.Revit.DB.Phase phase = PhaseArg(doc, a);
        if (phase != null)
        {
            Parameter p = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
            // A missing or read-only phase parameter is reported as the view template controlling
            // the phase.
            if (p == null || p.IsReadOnly) { throw new InvalidOperationException("The phase of this view is controlled by a view template"); }
            p.Set(phase.Id);
        }
        // Regenerating first lets ViewRow read the view's settled state.
        doc.Regenerate();
        changed.Add(view.UniqueId);
        var row = ViewRow(doc, view);
        // ViewRow's output is extended with unique_id, so the caller can address the new view.
        row["unique_id"] = view.UniqueId;
        return new JArray(row);
    }


    private static JObject SummarizeModel(
        Autodesk.Revit.DB.Document doc, JObject a)
    {
        // Document and phase are assigned before the rooms are collected, and before the summary's
        // methods are passed as delegates.
        var summary = new ModelSummary();
        summary.Document = doc;
        summary.phase = PhaseArg(summary.Document, a);
        summary.rooms = new Autodesk.Revit.DB.FilteredElementCollector(summary.Document)
            .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
            .Cast<Room>().Where(summary.IsRoomInPhase).ToList();

        return new JObject
        {
            ["title"] = summary.Document.Title,
            ["phase_filter"] = summary.phase?.Name,
            ["phases"] = new JArray(summary.Document.Phases.Cast<Autodesk.Revit.DB.Phase>().Select(x => x.Name)),
            ["levels"] = new JArray(new Autodesk.Revit.DB.FilteredElementCollector(summary.Document)
                .OfClass(typeof(Autodesk.Revit.DB.Level)).Cast<Autodesk.Revit.DB.Level>()
                .OrderBy(l => l.ProjectElevation).Select(summary.BuildLevelSummary)),
            ["rooms"] = new JObject
            {
                ["count"] = summary.rooms.Count,
                ["total_area_m2"] = Math.Round(summary.rooms.Sum(r => r.Area) * SquareMetersPerSquareFoot, 2),
                ["by_phase"] = JObject.FromObject(summary.rooms.GroupBy(summary.GetPhaseName).ToDictionary(g => g.Key, g => g.Count())),
            },
            ["wall_types"] = summary.BuildTypeGroups<Wall>(Autodesk.Revit.DB.BuiltInCategory.OST_Walls, w => new JObject
            {
                ["kind"] = w.WallType.Kind.ToString(),
                ["width_m"] = Math.Round(w.Width * MetersPerFoot, 3),
                ["function"] = w.WallType.Function.ToString(),
            }),
            ["door_types"] = summary.BuildTypeGroups<FamilyInstance>(Autodesk.Revit.DB.BuiltInCategory.OST_Doors, t => new JObject
            {
                ["width_m"] = Math.Round(((t.Symbol?.get_Parameter(BuiltInParameter.DOOR_WIDTH) ?? t.get_Parameter(BuiltInParameter.DOOR_WIDTH))?.AsDouble() ?? 0) * MetersPerFoot, 3),
                ["height_m"] = Math.Round(((t.Symbol?.get_Parameter(BuiltInParameter.DOOR_HEIGHT) ?? t.get_Parameter(BuiltInParameter.DOOR_HEIGHT))?.AsDouble() ?? 0) * MetersPerFoot, 3),
            }),
            ["window_types"] = summary.BuildTypeGroups<FamilyInstance>(Autodesk.Revit.DB.BuiltInCategory.OST_Windows, t => new JObject
            {
                ["width_m"] = Math.Round(((t.Symbol?.get_Parameter(BuiltInParameter.WINDOW_WIDTH) ?? t.get_Parameter(BuiltInParameter.WINDOW_WIDTH))?.AsDouble() ?? 0) * MetersPerFoot, 3),
                ["height_m"] = Math.Round(((t.Symbol?.get_Parameter(BuiltInParameter.WINDOW_HEIGHT) ?? t.get_Parameter(BuiltInParameter.WINDOW_HEIGHT))?.AsDouble() ?? 0) * MetersPerFoot, 3),
            }),
            ["floor_types"] = summary.BuildTypeGroups<Floor>(Autodesk.Revit.DB.BuiltInCategory.OST_Floors, f => new JObject
            {
                ["structure_thickness_m"] = Math.Round(f.FloorType.GetCompoundStructure()?.GetWidth() * MetersPerFoot ?? 0, 3),
            }),
            ["note"] = "Counts are placed elements" + (summary.phase == null ? " of every phase" : " that exist in the phase")
                + "; pass phase to narrow. Use list_rooms and get_room for the spaces.",
        };
    }

    /// <summary>
    /// This returns null when the room's Location is not a LocationPoint.
    /// </summary>
    private static XYZ RoomPoint(Room room) => (room.Location as LocationPoint)?.Point;
}
