using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace Garnevia.Revit.Pilot;

/// <summary>
/// The write pipeline's steps and the change history, plus the small readers the other parts
/// share (locations, phases, type labels, opening sizes).
/// </summary>
internal static partial class PilotCommands
{
    /// <summary>The running request's warning policy, set by PilotApplication; its transaction options go on every write step.</summary>
    internal static WarningPolicy? Policy;

    /// <summary>Each write helper under its action name.</summary>
    static readonly Dictionary<string, Func<Document, JObject, JArray, JArray>> Writers = new()
    {
        ["set_parameter"] = SetParameter, ["move_element"] = MoveElements, ["delete_element"] = DeleteElements,
        ["add_room"] = CreateRooms, ["add_floor"] = CreateFloor, ["import_drawing"] = ImportDwg,
        ["place_openings"] = PlaceOpenings, ["change_type"] = ChangeType,
        ["create_levels"] = CreateLevels, ["create_grids"] = CreateGrids, ["create_view"] = CreateView,
    };

    /// <summary>
    /// One write step in its own transaction, named like the single-action undo label. Errors that
    /// Revit reports roll the step back and are thrown; warnings are returned.
    /// </summary>
    static (JArray uids, JToken changes, List<string> warnings) RunWrite(Document doc, string action, JObject args, bool dryRun)
    {
        var write = Writers.GetValueOrDefault(action) ?? throw new ArgumentException("Unsupported action: " + action);
        var changed = new JArray();
        var errors = new RollBackErrors();
        using var t = new Transaction(doc, "Garnevia Pilot: " + action);
        t.Start();
        t.SetFailureHandlingOptions(t.GetFailureHandlingOptions().SetFailuresPreprocessor(errors).SetClearAfterRollback(true));
        Policy?.Prepare(t);
        var changes = write(doc, args, changed);
        if (t.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit rolled the change back" + (errors.Messages.Count == 0 ? "" : ": " + string.Join(" | ", errors.Messages)));
        return (new JArray(changed.Distinct(JToken.EqualityComparer)), changes, errors.Warnings);
    }

    /// <summary>The steps of run_batch: [{id?, action, args}], 1-50, each a write action; ids default to s1, s2, ...</summary>
    static List<(string id, string act, JObject args)> BatchSteps(JObject a)
    {
        var steps = a["steps"] as JArray ?? throw new ArgumentException("steps required: [{id, action, args}]");
        if (steps.Count < 1 || steps.Count > 50) throw new ArgumentException("Use 1-50 steps per batch");
        var list = new List<(string id, string act, JObject args)>();
        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i] as JObject ?? throw new ArgumentException($"Step {i + 1} must be an object");
            var act = (string?)step["action"] ?? throw new ArgumentException($"Step {i + 1} needs an action");
            if (!WriteActions.Contains(act)) throw new ArgumentException($"Step {i + 1}: unsupported action: {act}");
            var id = (string?)step["id"] ?? "s" + (i + 1);
            if (list.Any(s => s.id == id)) throw new ArgumentException($"Step id \"{id}\" is used twice");
            list.Add((id, act, step["args"] as JObject ?? new JObject()));
        }
        return list;
    }

    /// <summary>The caller's title, or the step actions in order.</summary>
    static string BatchTitle(JObject a)
    {
        var title = ((string?)a["title"])?.Trim();
        if (string.IsNullOrEmpty(title)) title = string.Join(", ", BatchSteps(a).Select(s => s.act).Distinct());
        return title.Length > 80 ? title[..80] : title;
    }

    /// <summary>
    /// A copy of a step's args in which every string "$step.path" is replaced by that value of an
    /// earlier step's result, e.g. "$s1.unique_ids[0]" or "$walls.changes[0].id".
    /// </summary>
    static JToken Resolve(JObject stepArgs, Dictionary<string, JObject> results)
    {
        var copy = stepArgs.DeepClone();
        foreach (var value in copy.SelectTokens("$..*").OfType<JValue>().Where(v => v.Type == JTokenType.String && ((string)v!)!.StartsWith('$')).ToList())
        {
            var text = (string)value!;
            var cut = text.IndexOfAny(new[] { '.', '[' });
            var step = cut < 0 ? text[1..] : text[1..cut];
            if (!results.TryGetValue(step, out var result)) throw new ArgumentException($"{text} names no earlier step");
            var found = cut < 0 ? result : result.SelectToken(text[cut..].TrimStart('.'))
                ?? throw new ArgumentException($"{text} is not in the result of step {step}");
            if (value.Parent is JProperty p) p.Value = found.DeepClone(); else value.Replace(found.DeepClone());
        }
        return copy;
    }

    /// <summary>Keeps a committed pilot change so change_history can list it and undo_last_change can undo it.</summary>
    static void Record(Document doc, string title, int steps, JArray ids)
    {
        var key = DocumentKey(doc);
        if (!History.TryGetValue(key, out var records)) History[key] = records = new List<ChangeRecord>();
        records.Add(new ChangeRecord { Label = title, Time = DateTime.UtcNow.ToString("O"), Steps = steps, Created = ids.Select(x => (string?)x ?? "").Distinct().ToList() });
        if (records.Count > 50) records.RemoveAt(0);
    }

    /// <summary>
    /// Follows the model's changes: an undo of a pilot change marks it undone; any other change made
    /// outside the pilot blocks undo of the earlier pilot changes, since Revit's undo would now
    /// take back that change instead.
    /// </summary>
    internal static void Changed(DocumentChangedEventArgs e)
    {
        var doc = e.GetDocument();
        if (doc == null || !History.TryGetValue(DocumentKey(doc), out var records)) return;
        var names = e.GetTransactionNames();
        var last = records.LastOrDefault(r => r.State != "undone");
        if (e.Operation == UndoOperation.TransactionUndone && last != null && names.Contains(last.Label))
        {
            last.State = "undone";
            if (_pendingUndo?.record == last) _pendingUndo = null;
            return;
        }
        if (ownsTransaction) return;
        foreach (var r in records.Where(r => r.State != "undone" && r.Blocked == null))
            r.Blocked = (e.Operation == UndoOperation.TransactionUndone ? "undo of " : "") + string.Join(", ", names) + " at " + DateTime.UtcNow.ToString("O");
    }

    static JToken ChangeHistory(Document doc)
    {
        var records = History.GetValueOrDefault(DocumentKey(doc)) ?? new List<ChangeRecord>();
        var last = records.LastOrDefault(r => r.State != "undone");
        return new JObject
        {
            ["doc_id"] = Id(doc),
            ["changes"] = new JArray(records.Select(r => new JObject
            {
                ["label"] = r.Label, ["time_utc"] = r.Time, ["steps"] = r.Steps, ["state"] = r.State,
                ["blocked_by"] = r.Blocked, ["unique_ids"] = new JArray(r.Created),
            })),
            ["undoable"] = last != null && last.State == "applied" && last.Blocked == null ? last.Label : null,
            ["note"] = "Only the newest pilot change can be undone, and only while nothing else changed the model after it.",
        };
    }

    /// <summary>Asks Revit to undo the newest pilot change; Revit runs the undo after this request returns, and change_history shows it confirmed.</summary>
    static JToken UndoLastChange(UIApplication app, Document doc, JObject a)
    {
        var records = History.GetValueOrDefault(DocumentKey(doc)) ?? new List<ChangeRecord>();
        var last = records.LastOrDefault(r => r.State != "undone") ?? throw new InvalidOperationException("No pilot change to undo in this document");
        if (last.State != "applied") throw new InvalidOperationException("An undo of \"" + last.Label + "\" is already waiting; call change_history");
        if (last.Blocked != null) throw new InvalidOperationException("The model changed after \"" + last.Label + "\" (" + last.Blocked + "); undo it in Revit by hand");
        if ((string?)a["label"] is string label && label != last.Label) throw new InvalidOperationException("The newest pilot change is \"" + last.Label + "\", not \"" + label + "\"");
        if (doc.IsModifiable) throw new InvalidOperationException("Document is not available for undo");
        app.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Undo));
        last.State = "undo_requested";
        _pendingUndo = (Id(doc), last);
        return new JObject { ["undo_requested"] = true, ["label"] = last.Label, ["unique_ids"] = new JArray(last.Created), ["note"] = "Revit undoes the change once this request has returned; change_history shows state undone." };
    }

    /// <summary>Where an element is: its point or curve in metres (a wall also lists what it hosts), else its box; null when it has none.</summary>
    static JToken Location(Document doc, Element e)
    {
        switch (e.Location)
        {
            case LocationPoint lp:
                return new JObject { ["point"] = Meters(lp.Point), ["rotation_deg"] = Math.Round(lp.Rotation * 180 / Math.PI, 3) };
            case LocationCurve lc when lc.Curve is Curve c:
                var result = new JObject { ["start"] = Meters(c.GetEndPoint(0)), ["end"] = Meters(c.GetEndPoint(1)), ["length_m"] = Math.Round(c.Length * MetersPerFoot, 4) };
                if (e is Wall wall)
                    result["hosted"] = new JArray(Hosted(doc, wall, c).Select(h => new JObject
                    {
                        ["unique_id"] = h.element.UniqueId, ["category"] = h.element.Category?.Name,
                        ["from_m"] = Math.Round(h.from * MetersPerFoot, 4), ["to_m"] = Math.Round(h.to * MetersPerFoot, 4),
                    }));
                return result;
        }
        var box = e.get_BoundingBox(null);
        return box == null ? null : new JObject { ["box_min"] = Meters(box.Min), ["box_max"] = Meters(box.Max) };
    }

    /// <summary>The phase named by args.phase, or null when none is given.</summary>
    static Phase? PhaseArg(Document doc, JObject a)
    {
        if (a["phase"] == null) return null;
        return doc.Phases.Cast<Phase>().FirstOrDefault(x => x.Name == (string?)a["phase"])
            ?? throw new ArgumentException("No phase named \"" + (string?)a["phase"] + "\". Phases: " + string.Join(", ", doc.Phases.Cast<Phase>().Select(x => x.Name)));
    }

    static JArray Meters(XYZ p) => new(Math.Round(p.X * MetersPerFoot, 4), Math.Round(p.Y * MetersPerFoot, 4), Math.Round(p.Z * MetersPerFoot, 4));

    static string? TypeLabel(Document doc, Element e) => doc.GetElement(e.GetTypeId()) is ElementType t ? t.FamilyName + " : " + t.Name : null;

    static Phase? RoomPhase(Document doc, Room r) => doc.GetElement(r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() ?? ElementId.InvalidElementId) as Phase;

    /// <summary>True when the element is new or existing in the phase; every element counts when no phase is given.</summary>
    static bool ExistsIn(Document doc, Element e, Phase? phase) =>
        phase == null || e.GetPhaseStatus(phase.Id) is ElementOnPhaseStatus.New or ElementOnPhaseStatus.Existing;

    /// <summary>Width and height in feet: the type's or instance's size parameters, else the box measured along the host curve.</summary>
    static (double width, double height) OpeningSize(FamilyInstance fi, Curve hostCurve)
    {
        var instance = new InstanceRef { Instance = fi };
        var window = fi.Category?.BuiltInCategory == BuiltInCategory.OST_Windows;
        var width = FirstPositiveLength(window ? [BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.DOOR_WIDTH] : [BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH], ref instance);
        var height = FirstPositiveLength(window ? [BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.DOOR_HEIGHT] : [BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_HEIGHT], ref instance);
        var box = fi.get_BoundingBox(null);
        if (box != null && width <= 0)
        {
            var along = new[] { box.Min, new XYZ(box.Max.X, box.Min.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0), box.Max }
                .Select(p => hostCurve.Project(p).Parameter).ToList();
            width = along.Max() - along.Min();
        }
        if (box != null && height <= 0) height = box.Max.Z - box.Min.Z;
        return (width, height);
    }

    struct CadBlockRef { public CadData data; public int block; }
    struct CadLayerInfo { public string layer; }
    struct InstanceRef { public FamilyInstance Instance; }

    /// <summary>What summarize_model reports per level and per type, limited to a phase when one is given.</summary>
    sealed class ModelSummary
    {
        public Document Document = null!;
        public Phase? phase;
        public List<Room> rooms = new();

        public bool IsRoomInPhase(Room r) => phase == null || RoomPhase(Document, r)?.Id == phase.Id;

        public string GetPhaseName(Room r) => RoomPhase(Document, r)?.Name ?? "(no phase)";

        public JToken BuildLevelSummary(Level level)
        {
            var onLevel = rooms.Where(r => r.LevelId == level.Id).ToList();
            return new JObject
            {
                ["id"] = level.Id.Value, ["name"] = level.Name,
                ["elevation_m"] = Math.Round(level.ProjectElevation * MetersPerFoot, 4),
                ["rooms"] = onLevel.Count,
                ["room_area_m2"] = Math.Round(onLevel.Sum(r => r.Area) * SquareMetersPerSquareFoot, 2),
                ["floor_plans"] = new JArray(new FilteredElementCollector(Document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .Where(v => !v.IsTemplate && v.GenLevel?.Id == level.Id).Select(v => v.Name)),
            };
        }

        /// <summary>Placed elements of the category grouped by type, largest group first, with the first element's details.</summary>
        public JToken BuildTypeGroups<T>(BuiltInCategory category, Func<T, JObject> details) where T : Element =>
            new JArray(new FilteredElementCollector(Document).OfCategory(category).WhereElementIsNotElementType().OfType<T>()
                .Where(e => ExistsIn(Document, e, phase))
                .GroupBy(e => TypeLabel(Document, e) ?? e.Name)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
                .Select(g => { var row = new JObject { ["type"] = g.Key, ["count"] = g.Count() }; row.Merge(details(g.First())); return row; }));
    }
}
