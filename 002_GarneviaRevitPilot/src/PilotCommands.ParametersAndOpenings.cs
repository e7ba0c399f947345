/*
 * Edits a Revit document from JSON arguments: it retypes placed elements, writes one parameter
 * only if the caller saw its current value, and places doors or windows in a wall after checking
 * each one fits. Each command adds the UniqueId of every element it touches to the caller's
 * changed or created array and returns a JArray of records describing the result. Placing openings
 * collects the spans already taken along the wall and the wall's vertical extent once, then adds
 * each accepted opening to those spans, so later placements in the same call are checked against
 * earlier ones. Smaller helpers cut a UniqueId out of a subject key, round numbers, gather CAD
 * items and pick a length parameter, and a failures preprocessor rolls a transaction back on any
 * error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;

namespace Garnevia.Revit.Pilot;

static partial class PilotCommands
{
    // Change the type of the given elements.
    static JArray ChangeType(Document doc, JObject a, JArray changed)
    {
        var elements = Targets(doc, a, 200);
        // A missing type_id becomes id -1, which resolves to no element, so it fails with the same
        // message as an id that is not a type.
        var type = doc.GetElement(new ElementId(a["type_id"]?.Value<long>() ?? -1)) as ElementType
            ?? throw new ArgumentException("type_id must be a type (list_elements with include_types)");

        var records = new JArray();
        foreach (var e in elements)
        {
            if (e is ElementType)
                throw new ArgumentException("unique_ids must be placed elements, not types");
            // Revit refuses a type of another kind, so check before asking.
            if (!e.IsValidType(type.Id))
                throw new ArgumentException(
                    $"{type.FamilyName} : {type.Name} is not a valid type for {e.Category?.Name} {e.Name} [{e.Id.Value}]");

            var record = Brief(doc, e);
            // The record from Brief carries the current type under "type"; it is copied to
            // from_type here and removed below, so each record ends with from_type and to_type.
            record["from_type"] = record["type"];

            // An inactive symbol is activated and the document regenerated before it is assigned;
            // after the first element IsActive is true, so this runs at most once per call.
            if (type is FamilySymbol s && !s.IsActive)
            {
                s.Activate();
                doc.Regenerate();
            }

            // An element already of this type is left alone but still reported and counted as
            // changed.
            if (e.GetTypeId() != type.Id)
                e.ChangeTypeId(type.Id);

            record["to_type"] = $"{type.FamilyName} : {type.Name}";
            record.Remove("type");
            records.Add(record);
            changed.Add(e.UniqueId);
        }
        return records;
    }

    // Write one parameter. A number comes with its unit. The value is only
    // written if what is there is what the caller saw.
    static JArray SetParameter(Document doc, JObject a, JArray changed)
    {
        var e = doc.GetElement((string?)a["unique_id"] ?? "")
            ?? throw new ArgumentException("Element not found");
        var name = (string?)a["parameter"] ?? "";
        IList<Parameter> ps = e.GetParameters(name);
        // Several parameters can share a name; if exactly one of them is writable it is taken. For
        // example, a read-only and a writable "Mark" resolve to the writable one, while two
        // writable ones are refused.
        if (ps.Count > 1)
        {
            var writable = ps.Where(x => !x.IsReadOnly).ToList();
            if (writable.Count == 1) ps = writable;
        }
        if (ps.Count != 1)
            throw new ArgumentException(ps.Count == 0
                ? "No parameter of that name on this element; a type parameter is set on the type"
                : "More than one parameter has that name");
        var p = ps[0];
        if (p.IsReadOnly) throw new ArgumentException("The parameter is read-only");

        // What is there now
        var old = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
        // A null current value and an empty expected_value both become "" and match; a missing
        // expected_value is always refused, so the caller must read the parameter first.
        if (a["expected_value"] == null || ((string?)a["expected_value"] ?? "") != (old ?? ""))
            throw new InvalidOperationException(
                $"Parameter changed or expected_value missing; current value is \"{old}\". Read it again before editing");

        bool ok;
        switch (p.StorageType)
        {
            case StorageType.String:
                ok = p.Set((string?)a["value_text"] ?? throw new ArgumentException("value_text required for a text parameter"));
                break;
            case StorageType.Integer:
                // Yes/no parameters are stored as integers, so the bool is written as 1 or 0.
                if (p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
                    ok = p.Set((a["value_bool"]?.Value<bool>() ?? throw new ArgumentException("value_bool required for a yes/no parameter")) ? 1 : 0);
                else
                    ok = p.Set(a["value_integer"]?.Value<int>() ?? throw new ArgumentException("value_integer required for an integer parameter"));
                break;
            case StorageType.Double:
                var d = Number(a["value_number"]);
                var u = (string?)a["unit"] ?? throw new ArgumentException("unit required for a number: m, mm, m2, m3, deg or raw");
                var type = p.Definition.GetDataType();
                // Each unit name picks the unit to convert from and the spec the parameter must
                // have. For example, value_number 2400 with unit "mm" on a length parameter is
                // written as about 7.874 internal feet.
                var (unit, spec) = u switch
                {
                    "m" => (UnitTypeId.Meters, SpecTypeId.Length),
                    "mm" => (UnitTypeId.Millimeters, SpecTypeId.Length),
                    "m2" => (UnitTypeId.SquareMeters, SpecTypeId.Area),
                    "m3" => (UnitTypeId.CubicMeters, SpecTypeId.Volume),
                    "deg" => (UnitTypeId.Degrees, SpecTypeId.Angle),
                    "raw" => ((ForgeTypeId?)null, (ForgeTypeId?)null),
                    _ => throw new ArgumentException("unit must be m, mm, m2, m3, deg or raw"),
                };
                // A named unit must match the parameter's data type exactly, so an area given for
                // a length parameter is refused.
                if (spec != null && type != spec)
                    throw new ArgumentException($"unit {u} does not fit this parameter ({type.TypeId})");
                // raw writes the number unconverted, in internal units, and is refused for length,
                // area, volume and angle parameters.
                if (spec == null && (type == SpecTypeId.Length || type == SpecTypeId.Area ||
                        type == SpecTypeId.Volume || type == SpecTypeId.Angle))
                    throw new ArgumentException("This parameter has a unit; do not use raw");
                ok = p.Set(unit == null ? d : UnitUtils.ConvertToInternalUnits(d, unit));
                break;
            default:
                // The remaining storage kinds, ElementId and None, are not written by this
                // command.
                throw new ArgumentException("Element reference parameters are not set here; use change_type for a type");
        }
        // Set returns false when Revit does not accept the value; this turns that into an error
        // instead of reporting a change.
        if (!ok) throw new InvalidOperationException("Revit refused the value");

        // Regenerating first makes the read-back "to" value show what Revit actually stored, in
        // the same form as "from".
        doc.Regenerate();
        changed.Add(e.UniqueId);
        var record = Brief(doc, e);
        record["parameter"] = p.Definition.Name;
        record["from"] = old;
        record["to"] = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
        return new JArray(record);
    }

    // A wall that Revit keeps for itself rather than one that was built: it lacks
    // parameter -1001107 or has no created phase.
    static bool IsInternalPiece(Element e)
    {
        // Anything that is not a wall is never treated as an internal piece.
        if (!(e is Wall w)) return false;
        return !w.Parameters.Cast<Parameter>().Any(p => p.Id.Value == -1001107L)
            || w.CreatedPhaseId == ElementId.InvalidElementId;
    }

    // Every element the wall hosts, as its span along the wall from its start.
    static List<(Element element, double from, double to)> Hosted(Document doc, Wall wall, Curve curve)
    {
        var runs = new List<(Element, double, double)>();
        var length = curve.Length;
        // The flags ask for rectangular openings and embedded walls but not shadows or shared
        // embedded inserts.
        foreach (var id in wall.FindInserts(true, false, true, false))
            if (doc.GetElement(id) is FamilyInstance fi &&
                (fi.Location as LocationPoint)?.Point is { } point)
            {
                // The insert's point is projected onto the wall curve and its normalized parameter
                // scaled by length, giving a distance from the start; for example, 0.25 on a 32 ft
                // wall gives 8 ft.
                var center = curve.ComputeNormalizedParameter(curve.Project(point).Parameter) * length;
                // The span is centred on that distance with the opening's width; a width of 0
                // leaves a zero-length span.
                var width = OpeningSize(fi, curve).Item1;
                runs.Add((fi, center - width / 2, center + width / 2));
            }
            else if (doc.GetElement(id) is Wall piece && !IsInternalPiece(piece) &&
                     (piece.Location as LocationCurve)?.Curve is { } pc)
            {
                // An embedded wall's two ends are projected and sorted, so the span runs from low
                // to high whatever the piece's direction.
                var ends = new[] { 0, 1 }.Select(i =>
                    curve.ComputeNormalizedParameter(curve.Project(pc.GetEndPoint(i)).Parameter) * length)
                    .OrderBy(x => x).ToList();
                runs.Add((piece, ends[0], ends[1]));
            }
        return runs;
    }

    // The wall's vertical extent: its bounding box, or else its level with the
    // base offset and the height.
    static (double low, double high) WallExtent(Document doc, Wall wall)
    {
        var box = wall.get_BoundingBox(null);
        // With no view given, the bounding box is the model box; its Z range is used directly.
        if (box != null) return (box.Min.Z, box.Max.Z);
        // Without a box, a missing level, base offset or height each count as 0.
        var baseElevation = ((doc.GetElement(wall.LevelId) as Level)?.ProjectElevation ?? 0)
            + (wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
        return (baseElevation, baseElevation + (wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0));
    }

    // Doors or windows in one wall, each at an offset along it or at a point
    // near it. Every placement is checked against the wall's length, the
    // openings already in it and its height.
    static JArray PlaceOpenings(Document doc, JObject a, JArray created)
    {
        var wall = doc.GetElement((string?)a["host_wall_unique_id"] ?? "") as Wall
            ?? throw new ArgumentException("host_wall_unique_id must be a wall");
        var type = doc.GetElement(new ElementId(a["type_id"]?.Value<long>() ?? -1)) as FamilySymbol
            ?? throw new ArgumentException("type_id must be a door or window type (list_elements with include_types)");
        var cat = type.Category?.BuiltInCategory;
        if (cat != BuiltInCategory.OST_Doors && cat != BuiltInCategory.OST_Windows)
            throw new ArgumentException("type_id is not a door or window type");
        if (type.Family.FamilyPlacementType != FamilyPlacementType.OneLevelBasedHosted)
            throw new ArgumentException("This family is not placed in a wall");
        if (IsInternalPiece(wall))
            throw new ArgumentException("This is an internal wall piece that Revit keeps for an opening, not a wall to build in; choose the real wall");
        // Openings are placed in basic walls only.
        if (wall.WallType.Kind == WallKind.Curtain)
            throw new ArgumentException("A curtain wall cannot host a door or window this way; choose a basic wall");

        if (!(wall.Location is LocationCurve lc))
            throw new ArgumentException("The wall has no location curve");
        // Without level_id the wall's own level is used.
        var level = a["level_id"] == null
            ? doc.GetElement(wall.LevelId) as Level ?? throw new ArgumentException("The wall has no level; pass level_id")
            : doc.GetElement(new ElementId((long)a["level_id"])) as Level
                ?? throw new ArgumentException("Valid level_id required");
        var placements = a["placements"] as JArray ?? throw new ArgumentException("placements required");
        if (placements.Count < 1 || placements.Count > 50)
            throw new ArgumentException("Use 1-50 placements per transaction");

        if (!type.IsActive)
        {
            type.Activate();
            doc.Regenerate();
        }
        var curve = lc.Curve;
        var length = curve.Length;
        var done = new JArray();

        // Openings already in the wall, and the wall's own extent, so a placement
        // that lands on one is refused rather than left stacked in the model.
        var hosted = Hosted(doc, wall, curve)
            .Select(h => (from: h.from, to: h.to)).ToList();
        var (wallLow, wallHigh) = WallExtent(doc, wall);

        foreach (var pl in placements)
        {
            double offset;
            if (pl["offset_m"] != null)
            {
                // offset_m is converted from meters to Revit's internal feet.
                offset = Number(pl["offset_m"]) / MetersPerFoot;
            }
            else
            {
                var proj = curve.Project(Point(pl["point"]))
                    ?? throw new ArgumentException("point cannot be projected onto the wall");
                // 1.0 / MetersPerFoot is one meter in feet, so points farther than 1 m from the
                // wall line are refused.
                if (proj.Distance > 1.0 / MetersPerFoot)
                    throw new ArgumentException("point is more than 1 m away from the wall; use offset_m or a point on the wall");
                offset = curve.ComputeNormalizedParameter(proj.Parameter) * length;
            }
            // This only checks the centre; whether the full width fits is checked after the
            // instance exists and its size is known.
            if (offset < 0 || offset > length)
                throw new ArgumentException($"offset_m {offset * MetersPerFoot:0.###} is outside the wall of length {length * MetersPerFoot:0.###} m");

            // Evaluate with normalized set to true takes 0 to 1, so offset / length is used; for
            // example, 3 ft on a 12 ft wall gives 0.25.
            var pt = curve.Evaluate(offset / length, true);
            // The insertion point keeps the curve's X and Y but takes its Z from the level's
            // elevation.
            var placed = new XYZ(pt.X, pt.Y, level.ProjectElevation);
            var fi = doc.Create.NewFamilyInstance(placed, type, wall, level, StructuralType.NonStructural);

            // Without a phase given, the opening takes the wall's.
            if (a["phase"] != null) ApplyPhase(doc, fi, a);
            else if (fi.ArePhasesModifiable() && fi.CreatedPhaseId != wall.CreatedPhaseId)
                fi.CreatedPhaseId = wall.CreatedPhaseId;

            // A window's sill goes on before the check, so an opening that sits
            // out of the wall can be refused.
            if (pl["sill_height_m"] != null)
            {
                if (cat != BuiltInCategory.OST_Windows)
                    throw new ArgumentException("sill_height_m applies to windows only");
                var sill = Number(pl["sill_height_m"]);
                if (sill < 0 || sill > 50) throw new ArgumentException("sill_height_m must be 0-50");
                var sp = fi.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                if (sp == null || sp.IsReadOnly) throw new ArgumentException("This window type has no writable sill height");
                sp.Set(sill / MetersPerFoot);
            }
            doc.Regenerate();

            // The size is read after regeneration so it reflects the type and any sill height just
            // set.
            var (newWidth, newHeight) = OpeningSize(fi, curve);
            // For example, a 0.9 m wide opening centred at 0.3 m would start at -0.15 m and is
            // refused.
            if (offset - newWidth / 2 < 0 || offset + newWidth / 2 > length)
                throw new ArgumentException(
                    $"Opening at {offset * MetersPerFoot:0.###} m (width {newWidth * MetersPerFoot:0.###} m) does not fit in the wall of length {length * MetersPerFoot:0.###} m");
            // Overlap is strict, so spans that only touch are allowed: [1, 2] and [2, 3] pass
            // because 2 < 2 is false. A zero-length existing span gets the message about covering
            // a hosted element.
            foreach (var (lo, hi) in hosted)
                if (offset - newWidth / 2 < hi && lo < offset + newWidth / 2)
                    throw new ArgumentException(
                        hi - lo < 1e-6
                            ? $"Opening at {offset * MetersPerFoot:0.###} m (width {newWidth * MetersPerFoot:0.###} m) covers an element the wall already hosts at {lo * MetersPerFoot:0.###} m; see get_element location.hosted"
                            : $"Opening at {offset * MetersPerFoot:0.###} m (width {newWidth * MetersPerFoot:0.###} m) overlaps an opening between {lo * MetersPerFoot:0.###} and {hi * MetersPerFoot:0.###} m");
            // The accepted span joins the list, so later placements in the same request cannot
            // overlap it.
            hosted.Add((offset - newWidth / 2, offset + newWidth / 2));

            // With no sill height parameter the opening is taken to start at the level's
            // elevation.
            var sillElevation = level.ProjectElevation
                + (fi.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.AsDouble() ?? 0);
            // A tolerance of 0.01 ft is allowed at each end, and an opening with no measured
            // height skips the vertical check.
            if (newHeight > 0 && (sillElevation < wallLow - 0.01 || sillElevation + newHeight > wallHigh + 0.01))
                throw new ArgumentException(
                    $"Opening from {sillElevation * MetersPerFoot:0.###} to {(sillElevation + newHeight) * MetersPerFoot:0.###} m elevation " +
                    $"does not fit in the wall, which spans {wallLow * MetersPerFoot:0.###} to {wallHigh * MetersPerFoot:0.###} m. " +
                    "Choose another wall, level or sill_height_m");

            // A flip is done only if the family allows it; otherwise the request is passed over
            // without error.
            if (pl["flip_hand"]?.Value<bool>() == true && fi.CanFlipHand) fi.flipHand();
            if (pl["flip_facing"]?.Value<bool>() == true && fi.CanFlipFacing) fi.flipFacing();

            created.Add(fi.UniqueId);
            done.Add(new JObject
            {
                ["offset_m"] = Math.Round(offset * MetersPerFoot, 4),
                ["point"] = Meters(placed),
                ["width_m"] = Math.Round(newWidth * MetersPerFoot, 4),
                ["height_m"] = Math.Round(newHeight * MetersPerFoot, 4),
                ["type"] = $"{type.FamilyName} : {type.Name}",
                ["category"] = type.Category.Name,
                ["level"] = level.Name,
                ["sill_height_m"] = pl["sill_height_m"],
            });
        }
        return done;
    }

    // The last segment of a subject key when it looks like a UniqueId, at least
    // 40 characters with a dash; null otherwise.
    internal static string? ExtractSubjectId(string? subjectKey)
    {
        // With no '/' LastIndexOf gives -1, so the whole key is taken; a null key gives null.
        var last = subjectKey?[(subjectKey.LastIndexOf('/') + 1)..];
        return last is { Length: >= 40 } && last.Contains('-') ? last : null;
    }

    // A number rounded to four places; anything else gives null.
    internal static JToken? ToRoundedNumber(JToken? value)
        => value?.Type is JTokenType.Integer or JTokenType.Float
            ? (JToken)Math.Round(value!.Value<double>(), 4)
            : null;

    /// <summary>
    /// Appends one item to context.data, converting length from feet to meters and flattening the
    /// points into x, y pairs in meters rounded to four places; Z is dropped.
    /// </summary>
    static void AddCadItem(string kind, bool closed, double length, XYZ[] points, ref CadBlockRef context, ref CadLayerInfo layerInfo)
    {
        context.data.Items.Add(new CadItem
        {
            Kind = kind,
            Layer = layerInfo.layer,
            Closed = closed,
            Block = context.block,
            Length = length * MetersPerFoot,
            Points = points.SelectMany(p => new[] { Math.Round(p.X * MetersPerFoot, 4), Math.Round(p.Y * MetersPerFoot, 4) }).ToArray(),
        });
    }

    // The first of the given parameters that holds a positive length, on the
    // type first and then on the instance.
    static double FirstPositiveLength(BuiltInParameter[] ids, ref InstanceRef instanceRef)
    {
        // Ids are tried in the given order, each on the type and then on the instance, so an
        // earlier id on the instance wins over a later id on the type. If none holds more than
        // 1e-6, the result is 0.
        foreach (var id in ids)
            foreach (var element in new Element[] { instanceRef.Instance.Symbol, instanceRef.Instance })
            {
                var p = element.get_Parameter(id);
                if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                    return p.AsDouble();
            }
        return 0;
    }

    /// <summary>
    /// Reads the room's ROOM_NAME parameter as text; a null room or missing parameter gives null.
    /// </summary>
    internal static string? GetRoomTextParameter(Room r) => r?.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();

    /// <summary>
    /// State starts as "applied" and Created as an empty list; Blocked stays null unless set.
    /// </summary>
    sealed class ChangeRecord { public string Label = "", Time = ""; public string? Blocked; public int Steps; public string State = "applied"; public List<string> Created = new(); }

    /// <summary>
    /// Points holds flat x, y pairs in meters as filled by AddCadItem; Block is -1 unless the item
    /// is given a block index.
    /// </summary>
    sealed class CadItem { public string Kind = ""; public bool Closed; public string Layer = ""; public double Length; public double[] Points = Array.Empty<double>(); public int Block = -1; }
    sealed class CadBlock { public string? Name; public double X, Y, Rotation, Scale; public int Curves; public string Layer = ""; public double[] Box = Array.Empty<double>(); }
    sealed class CadData { public string Key = "", UnitUsed = ""; public int Other; public List<CadItem> Items = new(); public List<CadBlock> Blocks = new(); public List<string> Warnings = new(); }

    /// <summary>
    /// Collects Revit failure texts during a transaction commit: error descriptions go to Messages
    /// and all other severities to Warnings.
    /// </summary>
    sealed class RollBackErrors : IFailuresPreprocessor
    {
        public List<string> Messages { get; } = new();
        public List<string> Warnings { get; } = new();
        /// <summary>
        /// Init-only, so whether warnings are deleted is fixed when the preprocessor is created.
        /// </summary>
        public bool DeleteWarnings { get; init; }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            // Errors roll the transaction back; warnings are collected and, when
            // asked, deleted.
            foreach (var m in failures.GetFailureMessages())
            {
                bool error = m.GetSeverity() == FailureSeverity.Error;
                (error ? Messages : Warnings).Add(m.GetDescriptionText());
                // Each warning is recorded before it is deleted, so Warnings still lists it even
                // though Revit no longer reports it.
                if (!error && DeleteWarnings) failures.DeleteWarning(m);
            }
            // A single error is enough to roll back the whole transaction; with only warnings the
            // commit goes on.
            return Messages.Count > 0
                ? FailureProcessingResult.ProceedWithRollBack
                : FailureProcessingResult.Continue;
        }
    }
}
