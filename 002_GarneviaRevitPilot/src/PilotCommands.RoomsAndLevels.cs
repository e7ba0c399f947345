/*
 * Answers JSON requests about rooms in a Revit document and creates levels, converting Revit's
 * internal feet to meters on output and meters to feet on input. ListRooms gives a paged, filtered
 * room list, and GetRoom gives one room's detail. GetRoom builds the room's outline, totals the
 * boundary length per bounding element, then scans other placed rooms on the same level and phase
 * to find which of them share those elements. It also lists the doors and windows that touch the
 * room. The smaller methods check request values or summarise an element for callers. CreateLevels
 * makes levels in request order and can add a floor plan for each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;

namespace Garnevia.Revit.Pilot;

internal static partial class PilotCommands {
    /// <summary>
    /// Sorts by level elevation, then by room number as text, so "10" comes before "2" and rooms
    /// without a level sort at elevation 0. The total and placed counts cover the whole filtered
    /// list before paging. For example, a limit of 1000 becomes 500, a limit of 0 becomes 1, and an
    /// offset of -5 becomes 0.
    /// </summary>
    static JObject ListRooms(Document doc, JObject a) {
        var phase = PhaseArg(doc, a);
        // A null level_id keeps rooms on every level.
        var levelId = (long?)a["level_id"];
        int limit = Math.Clamp((int?)a["limit"] ?? 200, 1, 500);
        int offset = Math.Max(0, (int?)a["offset"] ?? 0);
        var all = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType().Cast<Room>()
            .Where(r => levelId == null || r.LevelId.Value == levelId)
            .Where(r => phase == null || RoomPhase(doc, r)?.Id == phase.Id)
            .OrderBy(r => r.Level?.ProjectElevation ?? 0).ThenBy(r => r.Number).ToList();
        // A room counts as placed only when its area is above zero, which is the same test GetRoom
        // uses before it reads an outline.
        return new JObject {
            ["total"] = all.Count,
            ["placed"] = all.Count(r => r.Area > 0),
            ["rooms"] = new JArray(all.Skip(offset).Take(limit).Select(r => new JObject {
                ["unique_id"] = r.UniqueId, ["number"] = r.Number,
                ["name"] = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "",
                ["level"] = r.Level?.Name, ["level_id"] = r.LevelId.Value,
                ["phase"] = RoomPhase(doc, r)?.Name,
                ["area_m2"] = Math.Round(r.Area * SquareMetersPerSquareFoot, 3),
                ["placed"] = r.Area > 0,
            }))
        };
    }

    static JObject GetRoom(Document doc, JObject a) {
        var room = doc.GetElement((string?)a["unique_id"] ?? "") as Room
            ?? throw new ArgumentException("unique_id must be a room (list_rooms)");
        // An unplaced or unenclosed room has zero area and no boundary, so the method stops here
        // rather than return an empty outline.
        if (room.Area <= 0)
            throw new InvalidOperationException("The room is not placed in a closed region, so it has no outline");
        var phase = RoomPhase(doc, room);
        // Finish places the boundary at the finish faces of walls. A null result becomes an empty
        // list, which gives an empty outline.
        var loops = room.GetBoundarySegments(new SpatialElementBoundaryOptions {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
        }) ?? new List<IList<BoundarySegment>>();
        var outline = new JArray();
        // Sums each element's curve lengths over every segment of every loop, so a wall that
        // bounds the room in two pieces reports their combined length.
        var bounding = new Dictionary<ElementId, (double Len, Element El)>();
        foreach (var loop in loops) {
            var pts = new JArray();
            foreach (var seg in loop) {
                var c = seg.GetCurve();
                // Tessellated curves repeat each point as the next vertex's start.
                var take = c is Line ? new List<XYZ> { c.GetEndPoint(0) }
                    : c.Tessellate().Take(Math.Max(1, c.Tessellate().Count - 1)).ToList();
                // Each vertex is converted to meters and rounded to 0.1 mm.
                foreach (var t in take) pts.Add(new JArray(Math.Round(t.X * MetersPerFoot, 4), Math.Round(t.Y * MetersPerFoot, 4)));
                var e = doc.GetElement(seg.ElementId);
                // Segments whose element cannot be found, and elements that IsInternalPiece
                // rejects, add no bounding entry, though their points still join the outline.
                if (e != null && !IsInternalPiece(e))
                    bounding[e.Id] = ((bounding.TryGetValue(e.Id, out var w) ? w.Len : 0) + c.Length, e);
            }
            outline.Add(pts);
        }
        // Rooms that share a bounding element with this one.
        var neighbours = new Dictionary<ElementId, HashSet<string>>();
        // Neighbour matching uses element ids only, so the default boundary options are enough
        // here. Each neighbour is labelled as its number, a space, then its text parameter, and
        // the sets remove repeats when a room meets the same element more than once.
        foreach (var o in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType().Cast<Room>()
                    .Where(r => r.Id != room.Id && r.Area > 0 && r.LevelId == room.LevelId
                        && RoomPhase(doc, r)?.Id == phase?.Id))
            foreach (var loop in o.GetBoundarySegments(new SpatialElementBoundaryOptions()) ?? new List<IList<BoundarySegment>>())
                foreach (var seg in loop)
                    if (bounding.ContainsKey(seg.ElementId))
                        (neighbours.TryGetValue(seg.ElementId, out var s) ? s : neighbours[seg.ElementId] = new())
                            .Add(o.Number + " " + GetRoomTextParameter(o));
        var openings = new JArray();
        // Keeps every door and window that exists in the room's phase and has this room as its
        // from room or its to room. The other side becomes opens_to, and a null other side is
        // reported as outside.
        foreach (var cat in new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows })
            foreach (var i in new FilteredElementCollector(doc).OfCategory(cat)
                        .WhereElementIsNotElementType().OfType<FamilyInstance>()
                        .Where(i => ExistsIn(doc, i, phase))) {
                var fromR = phase == null ? i.FromRoom : i.get_FromRoom(phase);
                var toR = phase == null ? i.ToRoom : i.get_ToRoom(phase);
                if (fromR?.Id != room.Id && toR?.Id != room.Id) continue;
                var other = fromR?.Id == room.Id ? toR : fromR;
                // Size is measured only for openings hosted by a wall that has a location curve.
                // Any other opening gets (0, 0), which is written out as null width and height.
                var (w, h) = i.Host is Wall wall && wall.Location is LocationCurve lc && lc.Curve != null
                    ? OpeningSize(i, lc.Curve) : (0.0, 0.0);
                openings.Add(new JObject {
                    ["unique_id"] = i.UniqueId, ["category"] = i.Category?.Name, ["type"] = TypeLabel(doc, i),
                    ["width_m"] = w > 0 ? Math.Round(w * MetersPerFoot, 3) : null,
                    ["height_m"] = h > 0 ? Math.Round(h * MetersPerFoot, 3) : null,
                    ["sill_height_m"] = i.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)
                        is Parameter sh ? Math.Round(sh.AsDouble() * MetersPerFoot, 3) : null,
                    ["host_wall"] = i.Host?.UniqueId,
                    ["opens_to"] = other == null ? "(outside or no room)" : (other.Number + " " + GetRoomTextParameter(other)),
                    ["point"] = (i.Location as LocationPoint)?.Point is XYZ pt ? Meters(pt) : null,
                });
            }
        // The room point may be null, which gives a null point in the result.
        var p = RoomPoint(room);
        // Bounding elements are listed longest first. connected_rooms is built from opens_to,
        // dropping the "(outside or no room)" entry by its leading parenthesis. adjacent_rooms
        // merges every neighbour set.
        return new JObject {
            ["unique_id"] = room.UniqueId, ["number"] = room.Number, ["name"] = GetRoomTextParameter(room),
            ["level"] = room.Level?.Name, ["level_id"] = room.LevelId.Value,
            ["phase"] = phase?.Name,
            ["area_m2"] = Math.Round(room.Area * SquareMetersPerSquareFoot, 3), ["perimeter_m"] = Math.Round(room.Perimeter * MetersPerFoot, 3),
            ["height_m"] = Math.Round(room.UnboundedHeight * MetersPerFoot, 3),
            ["point"] = p == null ? null : Meters(p),
            ["outline"] = outline,
            ["outline_note"] = "Loops of [x, y] in meters at the finish face; the first loop is the outer one",
            ["bounding_elements"] = new JArray(bounding.Values.OrderByDescending(w => w.Len).Select(w => new JObject {
                ["unique_id"] = w.El.UniqueId, ["category"] = w.El.Category?.Name, ["type"] = TypeLabel(doc, w.El),
                ["length_along_room_m"] = Math.Round(w.Len * MetersPerFoot, 3),
                ["shared_with"] = neighbours.TryGetValue(w.El.Id, out var sh) ? new JArray(sh.OrderBy(x => x)) : new JArray(),
            })),
            ["openings"] = openings,
            ["connected_rooms"] = new JArray(openings.Select(o => (string?)o["opens_to"]).Where(x => x != null && !x.StartsWith("(")).Distinct().OrderBy(x => x)),
            ["adjacent_rooms"] = new JArray(neighbours.Values.SelectMany(x => x).Distinct().OrderBy(x => x)),
        };
    }

    /// <summary>
    /// Returns null for element kinds other than level, room, floor and grid.
    /// </summary>
    static JObject Summary(Document doc, Element e) {
        if (e is Level l) return new JObject { ["kind"] = "level", ["elevation_m"] = Math.Round(l.ProjectElevation * MetersPerFoot, 4) };
        if (e is Room r) return new JObject {
            ["kind"] = "room", ["name"] = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(),
            ["number"] = r.Number, ["area_m2"] = Math.Round(r.Area * SquareMetersPerSquareFoot, 3), ["enclosed"] = r.Area > 0,
            ["level"] = r.Level?.Name,
            ["phase"] = (doc.GetElement(r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId()
                ?? ElementId.InvalidElementId) as Phase)?.Name,
        };
        // A floor with no computed area parameter reports 0 m².
        if (e is Floor f) return new JObject {
            ["kind"] = "floor", ["area_m2"] = Math.Round((f.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0) * SquareMetersPerSquareFoot, 3),
            ["level"] = (doc.GetElement(f.LevelId) as Level)?.Name,
            ["height_offset_m"] = Math.Round((f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0) * MetersPerFoot, 4),
        };
        if (e is Grid g) return new JObject { ["kind"] = "grid", ["name"] = g.Name };
        return null;
    }

    // Assign an element to a phase when "phase" is given; return its phase name either way.
    static string? ApplyPhase(Document doc, Element e, JObject a) {
        if (a["phase"] != null) {
            // Phase names are matched exactly and case-sensitively. If none matches, the error
            // lists the phase names that exist.
            var phase = doc.Phases.Cast<Phase>().FirstOrDefault(x => x.Name == (string?)a["phase"])
                ?? throw new ArgumentException("No phase named \"" + (string?)a["phase"] + "\". Phases: "
                    + string.Join(", ", doc.Phases.Cast<Phase>().Select(x => x.Name)));
            if (!e.ArePhasesModifiable())
                throw new InvalidOperationException("The phase of this element cannot be set");
            e.CreatedPhaseId = phase.Id;
        }
        // Reads the phase back from the element, so the name is returned even when no phase was
        // requested.
        return (doc.GetElement(e.CreatedPhaseId) as Phase)?.Name;
    }

    // A plan point must be a [x, y] or [x, y, z] array in meters.
    static XYZ PlanPoint(JToken? t, double z) {
        if (t is not JArray arr || arr.Count != 2 && arr.Count != 3)
            throw new ArgumentException("A plan point must be [x, y] or [x, y, z] in meters");
        // Any z value in the array is ignored and the z argument is used instead. For example,
        // [3.048, 0] becomes (10, 0, z) in feet.
        return new XYZ(Number(arr[0]) / MetersPerFoot, Number(arr[1]) / MetersPerFoot, z);
    }

    static void UniqueName(string name, IEnumerable<string> taken, string what) {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException(what + " name required");
        // Names are compared case-insensitively, so "Level 1" clashes with an existing "level 1".
        if (taken.Contains(name, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"A {what} named \"{name}\" already exists");
    }

    static JArray CreateLevels(Document doc, JObject a, JArray created) {
        var levels = a["levels"] as JArray ?? throw new ArgumentException("levels required");
        // A request must hold at least 1 and at most 20 levels, or nothing is created.
        if (levels.Count < 1 || levels.Count > 20)
            throw new ArgumentException("Use 1-20 levels per transaction");
        var existing = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        var takenLevels = existing.Select(l => l.Name).ToList();
        // elevs and takenLevels start with the existing levels and grow as levels are created.
        // Later items in the same request are therefore checked against earlier ones too.
        var elevs = existing.Select(l => l.ProjectElevation).ToList();
        bool withPlan = (bool?)a["with_floor_plan"] ?? true;
        var planType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
        if (withPlan && planType == null)
            throw new InvalidOperationException("The document has no floor plan view type; pass with_floor_plan=false");
        var takenViews = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Select(v => v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var levelRows = new JArray();
        foreach (var item in levels) {
            string name = (string?)item["name"] ?? "";
            UniqueName(name, takenLevels, "level");
            double elevation = Number(item["elevation_m"]) / MetersPerFoot;
            // Elevation is limited to ±2000 m. Two levels closer than 1 mm are rejected, so 3.0005
            // m fails when a level already exists at 3.000 m.
            if (Math.Abs(elevation) > 2000 / MetersPerFoot)
                throw new ArgumentException("elevation_m is limited to +-2000");
            if (elevs.Any(x => Math.Abs(x - elevation) < 0.001 / MetersPerFoot))
                throw new ArgumentException($"A level already exists at {elevation * MetersPerFoot:0.###} m");
            var level = Level.Create(doc, elevation);
            level.Name = name; takenLevels.Add(name); elevs.Add(elevation);
            // The created array receives the unique id of each new level.
            created.Add(level.UniqueId);
            var levelRow = new JObject {
                ["unique_id"] = level.UniqueId, ["id"] = level.Id.Value, ["name"] = name,
                ["elevation_m"] = Math.Round(elevation * MetersPerFoot, 4),
            };
            if (withPlan) {
                var plan = ViewPlan.Create(doc, planType!.Id, level.Id);
                // The plan takes the level's name only when no view already uses that name,
                // ignoring case. Otherwise, or if Revit rejects the name, the plan keeps the
                // default name Revit gave it.
                if (!takenViews.Contains(name)) {
                    try { plan.Name = name; }
                    catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                }
                // Records the name the plan actually has, so later plans in the same request avoid
                // it.
                takenViews.Add(plan.Name);
                levelRow["floor_plan"] = new JObject { ["unique_id"] = plan.UniqueId, ["name"] = plan.Name };
            }
            levelRows.Add(levelRow);
        }
        return levelRows;
    }
}
