/*
 * Serves commands that read, export and import AutoCAD drawings through Revit and answer in JSON.
 * ReadDwg takes the CAD content returned by LoadCad, checks the requested layers, then filters and
 * pages curves or block references by layer, window and length, using Box for extents. ExportDwg
 * validates the view, folder and file name and, unless dry_run is false, stops before writing
 * anything. ImportDwg links or imports a file onto the view from PlanFor and appends the new
 * instance's UniqueId to the caller's changed array. ViewRow turns one view into a summary row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace Garnevia.Revit.Pilot
{
    internal static partial class PilotCommands
    {
        // Bounding box in meters of a CAD item list.
        private static JArray Box(IEnumerable<CadItem> items)
        {
            // Points is a flat list of x,y pairs, so even positions are x and odd positions are y;
            // a line [1, 2, 4, 6] gives xs {1, 4} and ys {2, 6}, hence the box [1, 2, 4, 6]. With
            // no items the result is an empty array, which callers detect by checking for 4
            // entries.
            var xs = items.SelectMany(i => i.Points.Where((_, n) => n % 2 == 0)).ToList();
            var ys = items.SelectMany(i => i.Points.Where((_, n) => n % 2 == 1)).ToList();
            return xs.Count == 0 ? new JArray() : new JArray(
                Math.Round(xs.Min(), 3), Math.Round(ys.Min(), 3), Math.Round(xs.Max(), 3), Math.Round(ys.Max(), 3));
        }

        // Read a linked or imported AutoCAD file as geometry: a layer summary, coordinates
        // of lines, arcs, circles and polylines, or the block references.
        private static JObject ReadDwg(Document doc, JObject a)
        {
            var cad = LoadCad(doc, a);
            var mode = (string)a["mode"] ?? "layers";
            // want stays null when no layers array is passed, meaning every layer; null entries
            // become empty names, and matching ignores case.
            var want = (a["layers"] as JArray)?.Select(x => (string)x ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A requested layer is unknown only if no curve and no block reference sits on it; the
            // error message lists the curve layers only.
            var unknownLayers = want?.Where(l => cad.Items.All(i => !string.Equals(i.Layer, l, StringComparison.OrdinalIgnoreCase))
                && cad.Blocks.All(b => !string.Equals(b.Layer, l, StringComparison.OrdinalIgnoreCase))).ToList();
            if (unknownLayers?.Count > 0)
                throw new ArgumentException("No such layer: " + string.Join(", ", unknownLayers)
                    + ". Layers: " + string.Join(", ", cad.Items.Select(i => i.Layer).Distinct().OrderBy(x => x)));
            var window = a["window"] as JArray;
            // window is used only when it holds exactly four numbers, read as [minX, minY, maxX,
            // maxY]; any other shape turns the window filter off without an error.
            var box = window != null && window.Count == 4 ? window.Select(Number).ToArray() : null;
            double minLength = a["min_length_m"] == null ? 0 : Number(a["min_length_m"]);
            // limit defaults to 300 and is held to 1..1000; a negative offset is treated as 0.
            var limit = Math.Clamp((int?)a["limit"] ?? 300, 1, 1000);
            var offset = Math.Max(0, (int?)a["offset"] ?? 0);
            // Circles keep the center in Points 0-1 and a rim point in 2-3, so their length is the
            // circumference: radius 2 gives 12.566. The window test checks x and y separately:
            // some x must fall in the x range and some y in the y range. A line from (-1, 5) to
            // (11, 5) fails a [0, 0, 10, 10] window because neither endpoint x lies in 0..10.
            bool In(CadItem i) => (want == null || want.Contains(i.Layer)) && (minLength <= 0
                || (i.Kind == "circle" ? 2 * Math.PI * Math.Sqrt(Math.Pow(i.Points[2] - i.Points[0], 2) + Math.Pow(i.Points[3] - i.Points[1], 2)) : i.Length) >= minLength)
                && (box == null || i.Points.Where((_, n) => n % 2 == 0).Any(x => x >= box[0] && x <= box[2])
                && i.Points.Where((_, n) => n % 2 == 1).Any(y => y >= box[1] && y <= box[3]));
            // A block reference with no extent always passes the window; otherwise its extent must
            // overlap the window rectangle, edges touching included.
            bool InBlock(CadBlock b) => (want == null || want.Contains(b.Layer)) && (minLength <= 0
                || (double)b.Curves >= minLength)
                && (box == null || b.Box.Length == 0 || b.Box[0] <= box[2] && b.Box[2] >= box[0]
                && b.Box[1] <= box[3] && b.Box[3] >= box[1]);
            // size_m is width and height of the overall extent: extent [0, 0, 12.5, 8] gives
            // [12.5, 8]; it is null when there are no curves.
            var r = new JObject
            {
                ["file"] = Path.GetFileName(CadPath(a)), ["unit"] = cad.UnitUsed, ["extent_m"] = Box(cad.Items),
                ["size_m"] = Box(cad.Items).Count == 4 ? new JArray(
                    Math.Round((double)Box(cad.Items)[2] - (double)Box(cad.Items)[0], 3),
                    Math.Round((double)Box(cad.Items)[3] - (double)Box(cad.Items)[1], 3)) : null,
                ["curves"] = cad.Items.Count, ["block_references"] = cad.Blocks.Count,
                ["unreadable_objects"] = cad.Other, ["warnings"] = new JArray(cad.Warnings),
                ["document_changed"] = false
            };
            if (mode == "layers")
            {
                // Layers are ordered by how many curves they hold, largest first; circles count
                // under arcs, and in_blocks counts curves whose Block index is zero or more.
                r["layers"] = new JArray(cad.Items.GroupBy(i => i.Layer).OrderByDescending(g => g.Count()).Select(g => new JObject
                {
                    ["layer"] = g.Key, ["lines"] = g.Count(i => i.Kind == "line"),
                    ["arcs"] = g.Count(i => i.Kind is "arc" or "circle"), ["polylines"] = g.Count(i => i.Kind == "poly"),
                    ["in_blocks"] = g.Count(i => i.Block >= 0),
                    ["total_length_m"] = Math.Round(g.Sum(i => i.Length), 2), ["extent_m"] = Box(g)
                }));
                if (cad.Blocks.Count > 0)
                    r["blocks"] = new JArray(cad.Blocks.GroupBy(b => b.Name + "|" + b.Layer + "|" + b.Curves)
                        .OrderByDescending(g => g.Count()).Take(60).Select(g => new JObject
                    {
                        ["name"] = g.First().Name, ["layer"] = g.First().Layer,
                        ["count"] = g.Count(), ["curves_each"] = g.First().Curves
                    }));
                r["note"] = "Coordinates are meters with the CAD origin at the project origin. Check size_m against the"
                    + " real building: a wrong unit shows as a size 10x, 25.4x or 1000x off; pass unit to fix it."
                    + " Revit joins touching lines into polylines and usually dissolves blocks into their lines and arcs"
                    + " (a door block reads as a leaf line plus a swing arc: arc center = hinge, radius = leaf width)."
                    + " CAD text and dimensions cannot be read through Revit. Next: mode=geometry with layers=[...] for"
                    + " coordinates (explode=true turns polylines into segments).";
            }
            else if (mode == "geometry")
            {
                var src = (IEnumerable<CadItem>)cad.Items;
                // Exploding a polyline with k vertices gives k-1 lines when open and k when
                // closed, the modulo wrapping the last segment back to vertex 0: a closed
                // rectangle yields 4 lines, the fourth running from vertex 3 to vertex 0. Each
                // segment gets its own length and keeps the source block index.
                if ((bool?)a["explode"] == true)
                    src = src.SelectMany(i => i.Kind == "poly" ? Enumerable.Range(0, i.Points.Length / 2 - (i.Closed ? 0 : 1))
                        .Select(n => { int m = (n + 1) % (i.Points.Length / 2); return new CadItem { Kind = "line", Layer = i.Layer, Block = i.Block,
                            Points = new[] { i.Points[2 * n], i.Points[2 * n + 1], i.Points[2 * m], i.Points[2 * m + 1] },
                            Length = Math.Sqrt(Math.Pow(i.Points[2 * m] - i.Points[2 * n], 2) + Math.Pow(i.Points[2 * m + 1] - i.Points[2 * n + 1], 2)) }; })
                        : new[] { i });
                // Filtering runs after exploding, so the length and window tests judge each
                // segment on its own.
                var rows = src.Where(i => In(i)).ToList();
                // total_matching counts every match before offset and limit are applied, which
                // lets the caller page.
                r["total_matching"] = rows.Count; r["offset"] = offset;
                r["items"] = new JArray(rows.Skip(offset).Take(limit).Select(i =>
                {
                    var j = new JObject { ["t"] = i.Kind, ["layer"] = i.Layer };
                    // Arcs are stored as eight numbers (start, mid, end, center), and the radius
                    // is the distance from start to center.
                    if (i.Kind == "line") j["p"] = new JArray(i.Points.Cast<object>().ToArray());
                    else if (i.Kind == "arc") { j["start"] = new JArray(i.Points[0], i.Points[1]); j["mid"] = new JArray(i.Points[2], i.Points[3]);
                        j["end"] = new JArray(i.Points[4], i.Points[5]); j["center"] = new JArray(i.Points[6], i.Points[7]);
                        j["radius"] = Math.Round(Math.Sqrt(Math.Pow(i.Points[0] - i.Points[6], 2) + Math.Pow(i.Points[1] - i.Points[7], 2)), 4); }
                    else if (i.Kind == "circle") { j["center"] = new JArray(i.Points[0], i.Points[1]);
                        j["radius"] = Math.Round(Math.Sqrt(Math.Pow(i.Points[2] - i.Points[0], 2) + Math.Pow(i.Points[3] - i.Points[1], 2)), 4); }
                    else { j["closed"] = i.Closed; j["pts"] = new JArray(Enumerable.Range(0, i.Points.Length / 2)
                        .Select(n => new JArray(i.Points[2 * n], i.Points[2 * n + 1]))); }
                    if (i.Block >= 0) j["block"] = i.Block;
                    return j;
                }));
                r["note"] = "line p = [x1, y1, x2, y2] in meters. block = index into mode=blocks. Page with offset while"
                    + " total_matching exceeds what was returned.";
            }
            else if (mode == "blocks")
            {
                // The position is captured before filtering, so index stays the place in the full
                // block list and matches the block field from geometry mode.
                var rows = cad.Blocks.Select((b, n) => (b, n)).Where(x => InBlock(x.b)).ToList();
                r["total_matching"] = rows.Count; r["offset"] = offset;
                r["items"] = new JArray(rows.Skip(offset).Take(limit).Select(x => new JObject
                {
                    ["index"] = x.n, ["name"] = x.b.Name, ["layer"] = x.b.Layer,
                    ["at"] = new JArray(Math.Round(x.b.X, 4), Math.Round(x.b.Y, 4)),
                    ["rotation_deg"] = Math.Round(x.b.Rotation, 2), ["scale"] = Math.Round(x.b.Scale, 4),
                    ["extent_m"] = x.b.Box.Length == 4 ? new JArray(x.b.Box.Select(v => (object)Math.Round(v, 3))) : null,
                    ["curves"] = x.b.Curves
                }));
            }
            else throw new ArgumentException("mode must be layers, geometry or blocks");
            return r;
        }

        // Send a 2D view to an AutoCAD drawing.
        // Export options are fixed: millimetres, project-internal coordinates,
        // a single merged view, AutoCAD 2013 format.
        private static JObject ExportDwg(Document doc, JObject a)
        {
            // view_id wins when present; otherwise PlanFor supplies the view, and the next check
            // rejects a call that gave neither view_id nor level_id.
            var view = a["view_id"] != null ? doc.GetElement(new ElementId((long)a["view_id"])) as View
                       ?? throw new ArgumentException("Valid view_id required") : PlanFor(doc, a);
            if (a["view_id"] == null && a["level_id"] == null) throw new ArgumentException("level_id or view_id required");
            if (view.IsTemplate || !view.CanBePrinted) throw new ArgumentException("The view cannot be exported");
            var folder = Path.GetFullPath((string)a["folder"] ?? throw new ArgumentException("folder required"));
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Folder not found: " + folder);
            var name = (string)a["file_name"] ?? throw new ArgumentException("file_name required");
            // A trailing .dwg in any case is stripped because the export call takes the bare name:
            // "plan.DWG" becomes "plan", and the full path is rebuilt with .dwg.
            if (name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("file_name is not a valid file name");
            var path = Path.Combine(folder, name + ".dwg");
            if (File.Exists(path)) throw new IOException("Export will not overwrite an existing file: " + path);
            // dry_run defaults to true, so a file is written only when the caller explicitly
            // passes false.
            if ((bool?)a["dry_run"] ?? true)
                return new JObject { ["dry_run"] = true, ["view"] = view.Name, ["would_write"] = path };
            // Export is attempted only when no transaction is open on the document.
            if (doc.IsModifiable) throw new InvalidOperationException("Document is not available");
            var options = new DWGExportOptions
            {
                TargetUnit = ExportUnit.Millimeter, SharedCoords = false, MergedViews = true,
                FileVersion = ACADVersion.R2013
            };
            // Both the return value and the file on disk are checked, so a reported success that
            // left no file still raises.
            if (!doc.Export(folder, name, new List<ElementId> { view.Id }, options) || !File.Exists(path))
                throw new InvalidOperationException("Revit did not write the DWG");
            return new JObject { ["written"] = path, ["bytes"] = new FileInfo(path).Length, ["view"] = view.Name,
                ["unit"] = "mm", ["model_changed"] = false };
        }

        // Bring an AutoCAD drawing into Revit on a level's plan view.
        // link (default) keeps it a live, reloadable file, false imports a copy.
        private static JArray ImportDwg(Document doc, JObject a, JArray changed)
        {
            var path = CadPath(a);
            // CadOptions also reports, through unitUsed, which unit it applied, and that is echoed
            // back in the result.
            var options = CadOptions(a, out var unitUsed);
            var view = PlanFor(doc, a);
            if (a["level_id"] == null) throw new ArgumentException("level_id required");
            // link defaults to true; a false return or an invalid id from either call is treated
            // as failure.
            if (!((bool?)a["link"] ?? true ? doc.Link(path, options, view, out var id)
                : doc.Import(path, options, view, out id)) || id == ElementId.InvalidElementId)
                throw new InvalidOperationException("Revit could not "
                    + ((bool?)a["link"] ?? true ? "link" : "import") + " the CAD file");
            // Regenerating first lets the new instance and its bounding box be read in their
            // current state.
            doc.Regenerate();
            var cad = doc.GetElement(id) as ImportInstance
                ?? throw new InvalidOperationException("The import produced no CAD instance");
            var box = cad.get_BoundingBox(null);   // null = model extent, not one view's
            // The caller's changed array collects UniqueIds of created elements.
            changed.Add(cad.UniqueId);
            // Revit reports the bounding box in internal feet, which MetersPerFoot converts to
            // meters rounded to 3 places.
            return new JArray(new JObject
            {
                ["unique_id"] = cad.UniqueId, ["id"] = cad.Id.Value, ["file"] = Path.GetFileName(path),
                ["linked"] = cad.IsLinked, ["unit"] = unitUsed, ["level"] = view.GenLevel.Name,
                ["view"] = view.Name,
                ["extent_m"] = box == null ? null : new JArray(
                    Math.Round(box.Min.X * MetersPerFoot, 3), Math.Round(box.Min.Y * MetersPerFoot, 3),
                    Math.Round(box.Max.X * MetersPerFoot, 3), Math.Round(box.Max.Y * MetersPerFoot, 3))
            });
        }

        /// <summary>
        /// level is filled only for plan views; a view without a phase parameter falls back to
        /// InvalidElementId, which resolves to no Phase and a null phase.
        /// </summary>
        private static JObject ViewRow(Document doc, View v) => new JObject
        {
            ["id"] = v.Id.Value, ["name"] = v.Name, ["type"] = v.ViewType.ToString(),
            ["level"] = (v as ViewPlan)?.GenLevel?.Name,
            ["phase"] = (doc.GetElement(v.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId()
                ?? ElementId.InvalidElementId) as Phase)?.Name,
            ["scale"] = v.Scale
        };
    }
}
