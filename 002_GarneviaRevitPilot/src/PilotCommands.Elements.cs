/*
 * Creates floors, rooms and grids, moves elements and deletes elements with their dependents in a
 * Revit document, driven by JSON arguments in metres. Every action validates its whole argument
 * first where it can, then calls the Revit API, then reports each affected element through Brief
 * as a JSON array. The created or changed arrays passed in collect the UniqueId of each new or
 * touched element. Loop builds the floor outlines, and Targets resolves the unique_ids list shared
 * by the move and delete actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;

namespace Garnevia.Revit.Pilot
{
    internal static partial class PilotCommands
    {
        // A closed loop of lines through plan points given in metres, at elevation z.
        private static CurveLoop Loop(JToken points, double z, string what)
        {
            var items = points as JArray;
            // A token that is not a JArray gives null here, so it fails with the same message as a
            // wrong point count.
            if (items == null || items.Count < 3 || items.Count > 200)
            {
                throw new ArgumentException(what + " needs 3-200 points");
            }
            // Every point gets the same elevation z, so all edges of the loop lie in one
            // horizontal plane.
            var pts = items.Select(p => PlanPoint(p, z)).ToList();
            // A repeated closing point is dropped: a zero-length edge rejects the whole transaction.
            if (pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-6)
            {
                // For example, [[0,0],[5,0],[5,5],[0,5],[0,0]] leaves four points and four edges.
                pts.RemoveAt(pts.Count - 1);
            }
            // Dropping the closing point can bring three input points down to two, so the count is
            // checked again.
            if (pts.Count < 3)
            {
                throw new ArgumentException(what + " needs at least three different points");
            }
            var loop = new CurveLoop();
            for (var i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                // The modulo wraps the last index back to the start: with four points, i = 3 gives
                // b = pts[0].
                var b = pts[(i + 1) % pts.Count];
                // 0.01 / MetersPerFoot is 10 mm in feet, about 0.0328 ft; the closing edge from the last
                // point back to the first is checked too.
                if (a.DistanceTo(b) < 0.01 / MetersPerFoot)
                {
                    throw new ArgumentException(
                        $"{what}: points {i} and {(i + 1) % pts.Count} are closer than 10 mm");
                }
                // Each edge starts where the previous one ended, so the appended lines stay
                // contiguous in input order.
                loop.Append(Line.CreateBound(a, b));
            }
            return loop;
        }

        // A horizontal floor from a closed outline: level_id, floor_type_id,
        // boundary: [[x,y] ...] metres, optional holes: [[[x,y] ...], ...], height_offset_m.
        // The outline must be closed and not self-intersecting.
        private static JArray CreateFloor(Document doc, JObject a, JArray created)
        {
            // A missing level_id becomes -1, and any id that does not resolve to a Level ends in
            // this same error.
            var level = doc.GetElement(new ElementId((long?)a["level_id"] ?? -1L)) as Level
                ?? throw new ArgumentException("Valid level_id required");
            var floorType = doc.GetElement(new ElementId((long?)a["floor_type_id"] ?? -1L)) as FloorType
                ?? throw new ArgumentException("floor_type_id must be a floor type (list_elements OST_Floors with include_types)");
            if (floorType.IsFoundationSlab)
            {
                throw new ArgumentException("A foundation slab type is not used for a floor");
            }
            // The outer boundary is always the first loop and holes follow it, which is why the
            // hole count below is loops.Count - 1.
            var loops = new List<CurveLoop> { Loop(a["boundary"], level.ProjectElevation, "boundary") };
            foreach (var hole in a["holes"] as JArray ?? new JArray())
            {
                loops.Add(Loop(hole, level.ProjectElevation, "hole"));
            }
            // 21 loops are one outline plus 20 holes; this runs only after every hole has passed
            // Loop, so a malformed hole is reported first.
            if (loops.Count > 21)
            {
                throw new ArgumentException("Use at most 20 holes");
            }
            // Self-crossing outlines and misplaced holes are rejected here, before Floor.Create is
            // called.
            if (!BoundaryValidation.IsValidHorizontalBoundary(loops))
            {
                throw new ArgumentException(
                    "The outline is not a valid floor boundary: it must not cross itself, and holes must lie inside without touching");
            }
            var floor = Floor.Create(doc, loops, floorType.Id, level.Id);
            if (a["height_offset_m"] != null)
            {
                // The offset is given in metres and stored in feet; a 0.15 m offset becomes about
                // 0.49 ft.
                var offset = Number(a["height_offset_m"]);
                if (Math.Abs(offset) > 50)
                {
                    throw new ArgumentException("height_offset_m is limited to +-50");
                }
                // If the floor has no such parameter, the null-conditional skips the Set and the
                // offset is silently ignored.
                floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(offset / MetersPerFoot);
            }
            var phase = ApplyPhase(doc, floor, a);
            // Regenerating first means the values that Brief and Summary read reflect the new
            // floor and its offset.
            doc.Regenerate();
            created.Add(floor.UniqueId);
            var result = Brief(doc, floor);
            result["summary"] = Summary(doc, floor);
            result["holes"] = loops.Count - 1;
            result["phase"] = phase;
            // The single floor is wrapped in an array so this action returns the same shape as the
            // others.
            return new JArray(result);
        }

        // Bounding rooms from points: level_id, rooms: [{point: [x,y] in metres,
        // phase?, name?, number?}]. A room is created where room-bounding walls enclose the point;
        // the point is checked against rooms already placed, inside this transaction too.
        private static JArray CreateRooms(Document doc, JObject a, JArray created)
        {
            var level = doc.GetElement(new ElementId((long?)a["level_id"] ?? -1L)) as Level
                ?? throw new ArgumentException("Valid level_id required");
            var items = a["rooms"] as JArray ?? throw new ArgumentException("rooms required");
            if (items.Count < 1 || items.Count > 50)
            {
                throw new ArgumentException("Use 1-50 rooms per transaction");
            }
            // Numbers of rooms already in the document are read once; each new room's number is
            // appended later, so duplicates within one request are caught too.
            var taken = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().Cast<Room>().Select(r => r.Number).ToList();
            var result = new JArray();
            // Phase lookup compares names exactly and is case-sensitive.
            var phases = doc.Phases.Cast<Phase>().ToList();
            foreach (var item in items)
            {
                var point = PlanPoint(item["point"], level.ProjectElevation);
                // The point is shown in metres to at most three decimals, and is used only in
                // error messages.
                var where = $"[{point.X * MetersPerFoot:0.###}, {point.Y * MetersPerFoot:0.###}]";
                Phase wanted = null;
                if (item["phase"] != null)
                {
                    var phase = phases.FirstOrDefault(x => x.Name == (string)item["phase"]);
                    if (phase == null)
                    {
                        throw new ArgumentException(
                            $"No phase named \"{(string)item["phase"]}\". Phases: {string.Join(", ", phases.Select(x => x.Name))}");
                    }
                    wanted = phase;
                }
                // The test point is raised 0.5 internal units (feet) above the level, so it lies
                // inside a room's volume rather than on its bottom face.
                var inside = new XYZ(point.X, point.Y, point.Z + 0.5);
                // The query runs again for each item, so rooms placed by earlier items of this
                // request are seen; unplaced rooms (Area 0), other levels and, when a phase is
                // given, other phases are ignored.
                var existing = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType().Cast<Room>().FirstOrDefault(r =>
                        r.Area > 0 && r.LevelId == level.Id &&
                        (wanted == null || r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() == wanted.Id) &&
                        r.IsPointInRoom(inside));
                if (existing != null)
                {
                    throw new InvalidOperationException(
                        $"The point {where} is already inside room \"{existing.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()}\" {existing.Number}");
                }
                Room room;
                if (wanted == null)
                {
                    // Without a phase, the room is placed directly at the point; if no walls
                    // enclose it the room gets area 0, which the check below rejects.
                    room = doc.Create.NewRoom(level, new UV(point.X, point.Y));
                    doc.Regenerate();
                }
                else
                {
                    // An unplaced room of the phase is tried in each free circuit of the
                    // plan topology until one holds the point.
                    var draft = doc.Create.NewRoom(wanted);
                    Room placed = null;
                    // Circuits that already hold a room are skipped, so a phased room never lands
                    // on an occupied region.
                    foreach (PlanCircuit circuit in doc.get_PlanTopology(level, wanted).Circuits)
                    {
                        if (circuit.IsRoomLocated)
                        {
                            continue;
                        }
                        // The same draft room is placed into each candidate circuit; if the point
                        // is not inside, it is unplaced and the next circuit is tried.
                        var roomAtFace = doc.Create.NewRoom(draft, circuit);
                        doc.Regenerate();
                        if (roomAtFace.Area > 0 && roomAtFace.IsPointInRoom(inside))
                        {
                            placed = roomAtFace;
                            break;
                        }
                        roomAtFace.Unplace();
                        doc.Regenerate();
                    }
                    if (placed == null)
                    {
                        // Deleting the draft keeps a failed search from leaving an unplaced room
                        // behind.
                        doc.Delete(draft.Id);
                    }
                    room = placed ?? throw new InvalidOperationException(
                        $"The point {where} is not inside a free closed region on {level.Name} in phase {wanted.Name}: walls of that phase must enclose it and be room bounding");
                }
                // This check mainly concerns the unphased branch, because a phased room is
                // accepted only when its area is already positive.
                if (room.Area <= 0)
                {
                    throw new InvalidOperationException(
                        $"The point {where} is not inside a closed region on {level.Name}: walls must enclose it and be room bounding");
                }
                if (item["name"] != null)
                {
                    room.get_Parameter(BuiltInParameter.ROOM_NAME).Set((string)item["name"]);
                }
                if (item["number"] != null)
                {
                    var number = (string)item["number"];
                    // Only numbers are checked for uniqueness; names may repeat.
                    if (taken.Contains(number))
                    {
                        throw new ArgumentException($"Room number \"{number}\" is already used");
                    }
                    room.Number = number;
                }
                // The number is recorded even when Revit assigned it, so a later item in this
                // request cannot reuse it.
                taken.Add(room.Number);
                created.Add(room.UniqueId);
                var brief = Brief(doc, room);
                brief["summary"] = Summary(doc, room);
                brief["point"] = Meters(point);
                result.Add(brief);
            }
            return result;
        }

        // Grid lines from two plan points each: grids: [{start, end, name?}] metres.
        private static JArray CreateGrids(Document doc, JObject a, JArray created)
        {
            var items = a["grids"] as JArray ?? throw new ArgumentException("grids required");
            if (items.Count < 1 || items.Count > 50)
            {
                throw new ArgumentException("Use 1-50 grids per transaction");
            }
            var taken = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
                .Select(g => g.Name).ToList();
            var result = new JArray();
            foreach (var item in items)
            {
                // Grid endpoints are built at elevation 0 whatever the input holds.
                var start = PlanPoint(item["start"], 0);
                var end = PlanPoint(item["end"], 0);
                // 0.1 m is about 0.328 ft; shorter lines are rejected before Grid.Create.
                if (start.DistanceTo(end) < 0.1 / MetersPerFoot)
                {
                    throw new ArgumentException("A grid line must be at least 0.1 m long");
                }
                var grid = Grid.Create(doc, Line.CreateBound(start, end));
                if (item["name"] != null)
                {
                    var name = (string)item["name"];
                    // The requested name is passed to UniqueName along with the names already in
                    // use, before it is assigned.
                    UniqueName(name, taken, "grid");
                    grid.Name = name;
                }
                // Default names are recorded as well, so a later item cannot take a name Revit
                // gave to an earlier grid.
                taken.Add(grid.Name);
                created.Add(grid.UniqueId);
                result.Add(new JObject
                {
                    ["unique_id"] = grid.UniqueId,
                    ["id"] = grid.Id.Value,
                    ["name"] = grid.Name,
                    ["start"] = Meters(start),
                    ["end"] = Meters(end),
                });
            }
            return result;
        }

        /// <summary>
        /// Resolves unique_ids into elements for move and delete, allowing 1 to limit entries, and
        /// rejects an id that is not found or listed twice.
        /// </summary>
        private static List<Element> Targets(Document doc, JObject a, int limit)
        {
            var items = a["unique_ids"] as JArray ?? throw new ArgumentException("unique_ids required");
            if (items.Count < 1 || items.Count > limit)
            {
                throw new ArgumentException($"Use 1-{limit} elements per transaction");
            }
            // A null entry becomes an empty string; any id that does not resolve throws with the
            // offending token in the message.
            var elements = items.Select(x => doc.GetElement(x.Value<string>() ?? "") ?? throw new ArgumentException("Element not found: " + x)).ToList();
            // Duplicates are compared by ElementId, so two entries naming one element are caught.
            if (elements.Select(e => e.Id).Distinct().Count() != elements.Count)
            {
                throw new ArgumentException("unique_ids contains the same element twice");
            }
            return elements;
        }

        /// <summary>
        /// The type is written as "FamilyName : TypeName", or null when the element's type id does
        /// not resolve to an ElementType.
        /// </summary>
        private static JObject Brief(Document doc, Element e) => new JObject
        {
            ["unique_id"] = e.UniqueId,
            ["id"] = e.Id.Value,
            ["category"] = e.Category?.Name,
            ["name"] = e.Name,
            ["type"] = doc.GetElement(e.GetTypeId()) is ElementType t ? t.FamilyName + " : " + t.Name : null,
        };

        // Moves elements by a translation. A hosted element only moves along its host,
        // so each result tells whether the element actually moved.
        private static JArray MoveElements(Document doc, JObject a, JArray changed)
        {
            var elements = Targets(doc, a, 200);
            // The error names at most five pinned elements, but any pinned element blocks the
            // whole move.
            var pinned = elements.Where(e => e.Pinned).Select(e => e.Name).ToList();
            if (pinned.Count > 0)
            {
                throw new InvalidOperationException("Pinned elements are not moved: " + string.Join(", ", pinned.Take(5)));
            }
            // View-specific elements are accepted only when they belong to the active view.
            if (elements.Any(e => e is ElementType || (e.ViewSpecific && e.OwnerViewId != doc.ActiveView.Id)))
            {
                throw new ArgumentException("Types and elements of another view cannot be moved");
            }
            var vector = Point(a["translation"]);
            if (vector.GetLength() < 1e-9)
            {
                throw new ArgumentException("translation must not be zero");
            }
            // 1000 / MetersPerFoot is 1000 m in feet, about 3281 ft.
            if (vector.GetLength() > 1000 / MetersPerFoot)
            {
                throw new ArgumentException("translation is limited to 1000 m");
            }
            // Locations are captured before the move, keyed by ElementId, so each element can be
            // compared with its own position afterwards.
            var before = elements.ToDictionary(e => e.Id, e => Location(doc, e));
            // All elements are moved by one call with the same vector.
            ElementTransformUtils.MoveElements(doc, elements.Select(e => e.Id).ToList(), vector);
            doc.Regenerate();
            var result = new JArray();
            foreach (var e in elements)
            {
                // Every target is reported as changed, including a hosted element that did not
                // actually move.
                changed.Add(e.UniqueId);
                var item = Brief(doc, e);
                item["from"] = before[e.Id];
                item["to"] = Location(doc, e);
                // Moved means the serialized location differs; identical JSON before and after
                // counts as not moved.
                item["moved"] = !JToken.DeepEquals(item["from"], item["to"]);
                result.Add(item);
            }
            // The action fails only when no element moved; a partial move is returned, with each
            // item showing its own moved flag.
            if (result.All(r => (bool?)r["moved"] == false))
            {
                throw new InvalidOperationException("Nothing moved. A hosted element only moves along its host; check the direction of translation");
            }
            return result;
        }

        // Deletes elements and whatever depends on them. The dependents are listed first by
        // deleting under a transaction that is rolled back; deleting them as well needs
        // allow_dependents.
        private static JArray DeleteElements(Document doc, JObject a, JArray changed)
        {
            var elements = Targets(doc, a, 100);
            // Types are refused, so only instances reach the dependency scan.
            if (elements.Any(e => e is ElementType))
            {
                throw new ArgumentException("Types are not deleted with this action");
            }
            var requested = elements.Select(e => e.Id).ToHashSet();
            ICollection<ElementId> all;
            // Deleting inside a rolled-back SubTransaction reports every id the deletion would
            // cascade to, without keeping the deletion; a SubTransaction needs an open
            // Transaction.
            using (var scan = new SubTransaction(doc))
            {
                scan.Start();
                all = doc.Delete(requested.ToList());
                scan.RollBack();
            }
            // Only visible kinds are reported as dependents: instances, host objects, rooms,
            // views, levels and grids with a category; other cascaded elements still go with the
            // final delete but are not listed.
            var dependents = all.Where(id => !requested.Contains(id)).Select(doc.GetElement)
                .Where(e => e != null && e.Category != null && !(e is ElementType) && !IsInternalPiece(e) &&
                            (e is FamilyInstance || e is HostObject || e is Room || e is View || e is Level || e is Grid))
                .ToList();
            // The flag must be JSON true; a missing or false value gives null or false and blocks
            // the delete.
            if (dependents.Count > 0 && (bool?)a["allow_dependents"] != true)
            {
                throw new InvalidOperationException(
                    $"Deleting these also deletes {dependents.Count} dependent element(s): " +
                    string.Join(", ", dependents.Take(8).Select(e => $"{e.Category?.Name ?? "?"} {e.Name} [{e.Id.Value}]")) +
                    (dependents.Count > 8 ? " ..." : "") +
                    ". Delete or move them first, or pass allow_dependents=true after the user agrees");
            }
            // Even with allow_dependents, more than 200 reported dependents refuse the delete.
            if (dependents.Count > 200)
            {
                throw new InvalidOperationException($"Refused: {dependents.Count} dependent elements would be deleted (limit 200)");
            }
            var result = new JArray();
            // Requested elements come first and are marked requested; dependents follow with
            // false, and only the requested ones go into changed.
            foreach (var e in elements)
            {
                var item = Brief(doc, e);
                item["requested"] = true;
                result.Add(item);
                changed.Add(e.UniqueId);
            }
            foreach (var e in dependents)
            {
                var item = Brief(doc, e);
                item["requested"] = false;
                result.Add(item);
            }
            // Brief runs before this call so names and types are read while the elements still
            // exist.
            doc.Delete(requested.ToList());
            return result;
        }
    }
}
