// Stand-in of the Revit API (Revit is not on this machine): elements, parameters and their
// enums, written from what the add-ins call. Each element reads and writes its own JSON record
// (Element.Data), which is what the model file stores and what transactions snapshot.
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Imitates Revit's elements, parameters and options over JSON records: each Element holds its
/// Document (Doc) and its record (Data), and its properties read keys of that record. Setters go
/// through Write or Parameter.Write, which call Document.Edit() before changing the record. Init
/// fills defaults with Default, which adds a parameter only if it is missing. A Parameter finds its
/// value in one of three places: a record field named by its alias, the "value" of a wrapped
/// object, or a plain entry under "parameters". Its storage type comes from the wrapped object,
/// then the Known table, then the JSON token type. Bounding boxes come from a held "bbox" if there
/// is one; otherwise each subclass's ComputedBox builds one from the curve, point or boundary.
/// </summary>
public enum BuiltInCategory : long
{
    INVALID = -1,
    OST_Walls = -2000011, OST_Doors = -2000023, OST_Windows = -2000014, OST_Floors = -2000032, OST_Rooms = -2000160,
    OST_Levels = -2000240, OST_Grids = -2000220, OST_Views = -2000279, OST_ProjectInformation = -2000406,
    OST_RvtLinks = -2001352, OST_ImportObjectStyles = -2000370, OST_Phases = -2000401, OST_GenericModel = -2000151,
    // 004 (law check): further categories it collects.
    OST_Areas = -2003200, OST_Ceilings = -2000038, OST_Columns = -2000100, OST_CurtainWallPanels = -2000170, OST_FireAlarmDevices = -2008085,
    OST_Parking = -2001180, OST_Roofs = -2000035, OST_Sprinklers = -2008099, OST_Stairs = -2000120, OST_StairsRailing = -2000126,
    OST_StructuralColumns = -2001330, OST_StructuralFraming = -2001320, OST_Lines = -2000051, OST_SketchLines = -2000045,
}

/// <summary>The stand-in numbers its built-in parameters itself; -1001107 is the one 002 looks for on built walls.</summary>
public enum BuiltInParameter : long
{
    INVALID = -1,
    ROOM_NAME = -2000101, ROOM_NUMBER, ROOM_PHASE, ROOM_AREA,
    DOOR_WIDTH = -2000201, DOOR_HEIGHT, WINDOW_WIDTH, WINDOW_HEIGHT, INSTANCE_SILL_HEIGHT_PARAM,
    FLOOR_HEIGHTABOVELEVEL_PARAM = -2000301, HOST_AREA_COMPUTED,
    WALL_BASE_OFFSET = -2000401, WALL_USER_HEIGHT_PARAM, WALL_HEIGHT_TYPE, WALL_TOP_OFFSET,
    VIEW_PHASE = -2000501, VIEWER_ANNOTATION_CROP_ACTIVE,
    WALL_BUILT_MARKER = -1001107,
    // 004 (law check): further parameters it reads.
    CEILING_HEIGHTABOVELEVEL_PARAM = -2000601, CURVE_ELEM_LENGTH, DOOR_FIRE_RATING, FAMILY_HEIGHT_PARAM, FAMILY_WIDTH_PARAM, FIRE_RATING,
    FURNITURE_WIDTH, HOST_VOLUME_COMPUTED, LEVEL_PARAM, PLAN_VIEW_NORTH, PROPERTY_AREA, RAILING_RAIL_HEIGHT_PARAM, ROOM_PHASE_ID,
    ROOM_UPPER_LEVEL, ROOM_UPPER_OFFSET, SCHEDULE_LEVEL_PARAM, STAIRS_BASE_LEVEL_PARAM, STAIRS_TOP_LEVEL_PARAM, WINDOW_SILL_HEIGHT,
}

public enum StorageType { None, Integer, Double, String, ElementId }

public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
    public string TypeId { get; }
    public bool Empty() => TypeId.Length == 0;
    public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object obj) => obj is ForgeTypeId f && Equals(f);
    public override int GetHashCode() => TypeId.GetHashCode();
    public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    public override string ToString() => TypeId;
}

/// <summary>Kinds of parameter value; the ids are the stand-in's own ("spec:" + the name used in the model file).</summary>
public static partial class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("spec:length");
    public static ForgeTypeId Area { get; } = new("spec:area");
    public static ForgeTypeId Volume { get; } = new("spec:volume");
    public static ForgeTypeId Angle { get; } = new("spec:angle");
    public static ForgeTypeId Number { get; } = new("spec:number");
    public static class Boolean { public static ForgeTypeId YesNo { get; } = new("spec:yesno"); }
    public static class String { public static ForgeTypeId Text { get; } = new("spec:text"); }
    public static class Int { public static ForgeTypeId Integer { get; } = new("spec:integer"); }
    internal static ForgeTypeId Named(string name) => new("spec:" + name);
}

public static partial class UnitTypeId
{
    public static ForgeTypeId Meters { get; } = new("unit:meters");
    public static ForgeTypeId Millimeters { get; } = new("unit:millimeters");
    public static ForgeTypeId SquareMeters { get; } = new("unit:squareMeters");
    public static ForgeTypeId CubicMeters { get; } = new("unit:cubicMeters");
    public static ForgeTypeId Degrees { get; } = new("unit:degrees");
    public static ForgeTypeId Feet { get; } = new("unit:feet");
}

public static partial class UnitUtils
{
    static readonly Dictionary<string, double> PerInternal = new()
    {
        ["unit:meters"] = 0.3048, ["unit:millimeters"] = 304.8, ["unit:squareMeters"] = 0.09290304,
        ["unit:cubicMeters"] = 0.028316846592, ["unit:degrees"] = 180 / Math.PI, ["unit:feet"] = 1,
    };
    public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / PerInternal[unit.TypeId];
    public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * PerInternal[unit.TypeId];
}

public partial class Category
{
    readonly string _name;
    internal Category(BuiltInCategory c, string name = null) { BuiltInCategory = c; _name = name; }
    public BuiltInCategory BuiltInCategory { get; }
    public ElementId Id => new((long)BuiltInCategory);
    /// <summary>The category's name without its "OST_" prefix, or a CAD layer's name.</summary>
    public string Name => _name ?? BuiltInCategory.ToString().Replace("OST_", "");
    internal static Category Of(string name) => Enum.TryParse(name, out BuiltInCategory c) && c != BuiltInCategory.INVALID ? new Category(c) : null;
}

public class Definition
{
    internal Definition(string name, ForgeTypeId spec) { Name = name; Spec = spec; }
    public string Name { get; }
    internal ForgeTypeId Spec;
    public ForgeTypeId GetDataType() => Spec;
}

/// <summary>
/// One value on an element. It lives in the record's "parameters" object under its name, as a
/// plain value or as {value, storage, spec, read_only, guid, id}; ROOM_PHASE and VIEW_PHASE read
/// the record's own phase fields.
/// </summary>
public class Parameter
{
    static readonly Dictionary<BuiltInParameter, string> Aliases = new() { [BuiltInParameter.ROOM_PHASE] = "phase_created", [BuiltInParameter.ROOM_PHASE_ID] = "phase_created", [BuiltInParameter.VIEW_PHASE] = "phase" };
    static readonly Dictionary<BuiltInParameter, (StorageType storage, string spec)> Known = new()
    {
        [BuiltInParameter.ROOM_NAME] = (StorageType.String, "text"), [BuiltInParameter.ROOM_NUMBER] = (StorageType.String, "text"),
        [BuiltInParameter.ROOM_PHASE] = (StorageType.ElementId, ""), [BuiltInParameter.ROOM_PHASE_ID] = (StorageType.ElementId, ""), [BuiltInParameter.VIEW_PHASE] = (StorageType.ElementId, ""),
        [BuiltInParameter.ROOM_AREA] = (StorageType.Double, "area"), [BuiltInParameter.HOST_AREA_COMPUTED] = (StorageType.Double, "area"),
        [BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE] = (StorageType.Integer, "yesno"), [BuiltInParameter.WALL_BUILT_MARKER] = (StorageType.Integer, "integer"),
    };
    readonly Element _e; readonly string _name; readonly BuiltInParameter _bip;
    internal Parameter(Element e, string name)
    {
        _e = e; _name = name;
        _bip = Enum.TryParse(name, out BuiltInParameter b) ? b : BuiltInParameter.INVALID;
    }
    internal static bool Applies(Element e, BuiltInParameter p) =>
        p is BuiltInParameter.ROOM_PHASE or BuiltInParameter.ROOM_PHASE_ID ? e is Architecture.Room : p == BuiltInParameter.VIEW_PHASE ? e is View : e.Params?[p.ToString()] != null;
    string Alias => Aliases.GetValueOrDefault(_bip);
    JObject Meta => Alias == null ? _e.Params?[_name] as JObject : null;
    JToken Raw => Alias != null ? _e.Data[Alias] : Meta != null ? Meta["value"] : _e.Params?[_name];

    public Definition Definition => new((string)Meta?["name"] ?? _name, Meta?["spec"] != null ? SpecTypeId.Named((string)Meta["spec"])
        : Known.TryGetValue(_bip, out var k) ? SpecTypeId.Named(k.spec)
        : StorageType == StorageType.Double ? (_bip != BuiltInParameter.INVALID ? SpecTypeId.Length : SpecTypeId.Number)
        : StorageType == StorageType.String ? SpecTypeId.String.Text : StorageType == StorageType.Integer ? (Raw?.Type == JTokenType.Boolean ? SpecTypeId.Boolean.YesNo : SpecTypeId.Int.Integer) : new ForgeTypeId(""));
    public ElementId Id => _bip != BuiltInParameter.INVALID ? new ElementId((long)_bip) : new ElementId((long?)Meta?["id"] ?? 1_000_000 + Math.Abs(_name.GetHashCode() % 1_000_000));
    public bool IsReadOnly => (bool?)Meta?["read_only"] ?? false;
    public bool IsShared => Meta?["guid"] != null;
    public Guid GUID => IsShared ? Guid.Parse((string)Meta["guid"]) : throw new Exceptions.InvalidOperationException("Not a shared parameter");
    public bool HasValue => Raw != null && Raw.Type != JTokenType.Null;
    public StorageType StorageType => Meta?["storage"] != null ? Enum.Parse<StorageType>((string)Meta["storage"])
        : Known.TryGetValue(_bip, out var k) ? k.storage
        : Raw?.Type switch { JTokenType.String => StorageType.String, JTokenType.Boolean => StorageType.Integer, _ => StorageType.Double };

    public double AsDouble() => StorageType == StorageType.Double && HasValue ? (double)Raw : 0;
    public int AsInteger() => StorageType == StorageType.Integer && HasValue ? (Raw.Type == JTokenType.Boolean ? ((bool)Raw ? 1 : 0) : (int)Raw) : 0;
    public string AsString() => StorageType == StorageType.String ? (string)Raw : null;
    public ElementId AsElementId() => StorageType == StorageType.ElementId ? new ElementId(HasValue ? (long)Raw : -1) : ElementId.InvalidElementId;
    /// <summary>The value as shown to a user: lengths in metres, areas in m², yes/no, element names.</summary>
    public string AsValueString()
    {
        if (!HasValue) return null;
        var spec = Definition.GetDataType();
        // Lengths, areas, volumes and angles are always shown in metres, m², m³ and degrees with
        // fixed formats here. Revit formats them by the document's unit settings.
        return StorageType switch
        {
            StorageType.Double when spec == SpecTypeId.Length => (AsDouble() * 0.3048).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " m",
            StorageType.Double when spec == SpecTypeId.Area => (AsDouble() * 0.09290304).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m²",
            StorageType.Double when spec == SpecTypeId.Volume => (AsDouble() * 0.028316846592).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m³",
            StorageType.Double when spec == SpecTypeId.Angle => (AsDouble() * 180 / Math.PI).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "°",
            StorageType.Double => AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
            StorageType.Integer when spec == SpecTypeId.Boolean.YesNo => AsInteger() != 0 ? "Yes" : "No",
            StorageType.Integer => AsInteger().ToString(),
            StorageType.ElementId => _e.Document.GetElement(AsElementId())?.Name ?? "<None>",
            _ => AsString(),
        };
    }

    public bool Set(double value) => StorageType == StorageType.Double && Write(value);
    public bool Set(int value) => StorageType == StorageType.Integer && Write(Raw?.Type == JTokenType.Boolean ? value != 0 : value);
    public bool Set(string value) => StorageType == StorageType.String && Write(value);
    public bool Set(ElementId value) => StorageType == StorageType.ElementId && Write(value.Value);
    bool Write(JToken value)
    {
        // In this stub a read-only parameter makes Set return false. Revit's Parameter.Set throws
        // InvalidOperationException for a read-only parameter instead.
        if (IsReadOnly) return false;
        _e.Document.Edit();
        if (Alias != null) _e.Data[Alias] = value;
        else if (Meta != null) Meta["value"] = value;
        else _e.Params[_name] = value;
        return true;
    }
}

public class ParameterSet : IEnumerable<Parameter>
{
    readonly List<Parameter> _items;
    internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
    public int Size => _items.Count;
    public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

// ---------------------------------------------------------------- locations
public class Location { }
public class LocationPoint : Location
{
    readonly Element _e;
    internal LocationPoint(Element e) { _e = e; }
    public XYZ Point { get => XYZ.FromJson(_e.Data["point"]); set { _e.Document.Edit(); _e.Data["point"] = value.ToJson(); } }
    public double Rotation => (double?)_e.Data["rotation"] ?? 0;
}
public class LocationCurve : Location
{
    readonly Element _e;
    internal LocationCurve(Element e) { _e = e; }
    public Curve Curve { get => Curve.FromJson(_e.Data["curve"]); set { _e.Document.Edit(); _e.Data["curve"] = value.ToJson(); } }
}

// ---------------------------------------------------------------- elements
public partial class Element
{
    internal Document Doc;
    internal JObject Data;
    internal Element() { }
    internal static Type ClassType(string name) =>
        typeof(Element).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Element).IsAssignableFrom(t))
        ?? throw new InvalidDataException("Unknown element class in model: " + name);
    /// <summary>Fills what a new or loaded element of this class always has.</summary>
    internal virtual void Init() { }
    internal JObject Params => Data["parameters"] as JObject;
    internal void Default(string name, JToken value) { if (Data["parameters"] is not JObject p) Data["parameters"] = p = new JObject(); if (p[name] == null) p[name] = value; }
    internal ElementId Ref(string key) => Data[key]?.Type == JTokenType.Integer ? new ElementId((long)Data[key]) : ElementId.InvalidElementId;
    internal void Write(string key, JToken value) { Doc.Edit(); Data[key] = value; }

    public Document Document => Doc;
    public ElementId Id => new((long)Data["id"]);
    public string UniqueId => (string)Data["unique_id"];
    public virtual string Name
    {
        get => (string)Data["name"] ?? "";
        set
        {
            if (this is Level or View or Grid && Doc.Elements.Any(e => e != this && e.GetType() == GetType() && e.Name == value))
                throw new Exceptions.ArgumentException("The name \"" + value + "\" is already in use");
            Write("name", value);
        }
    }
    public Category Category => Category.Of((string)Data["category"]);
    public virtual ElementId LevelId => Ref("level");
    public ElementId GetTypeId() => Ref("type");
    public bool IsValidType(ElementId typeId) => Doc.GetElement(typeId) is ElementType t && t.Category?.Id == Category?.Id && t.GetType() == Doc.GetElement(GetTypeId())?.GetType();
    public Element ChangeTypeId(ElementId typeId) { if (!IsValidType(typeId)) throw new Exceptions.ArgumentException("Not a valid type for this element"); Write("type", typeId.Value); return this; }
    public ElementId CreatedPhaseId { get => Ref("phase_created"); set => Write("phase_created", value.Value); }
    public ElementId DemolishedPhaseId { get => Ref("phase_demolished"); set => Write("phase_demolished", value == ElementId.InvalidElementId ? null : value.Value); }
    public bool ArePhasesModifiable() => !(this is ElementType) && Data["phase_created"] != null;
    public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
    {
        int Seq(ElementId id) => Doc.Phases.ToList().FindIndex(p => p.Id == id);
        int at = Seq(phaseId), created = Seq(CreatedPhaseId), gone = Seq(DemolishedPhaseId);
        if (created < 0 || at < 0) return ElementOnPhaseStatus.None;
        if (created > at) return ElementOnPhaseStatus.Future;
        if (gone >= 0 && gone < at) return ElementOnPhaseStatus.Past;
        if (gone == at) return ElementOnPhaseStatus.Demolished;
        return created == at ? ElementOnPhaseStatus.New : ElementOnPhaseStatus.Existing;
    }
    public virtual Location Location => Data["curve"] != null ? new LocationCurve(this) : Data["point"] != null ? new LocationPoint(this) : null;
    public bool Pinned { get => (bool?)Data["pinned"] ?? false; set => Write("pinned", value); }
    public ElementId OwnerViewId => Ref("owner_view");
    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
    public ParameterSet Parameters => new(Applicable());
    IEnumerable<Parameter> Applicable() =>
        (Params?.Properties().Select(p => new Parameter(this, p.Name)) ?? Enumerable.Empty<Parameter>())
        .Concat(new[] { BuiltInParameter.ROOM_PHASE, BuiltInParameter.VIEW_PHASE }.Where(b => Parameter.Applies(this, b)).Select(b => new Parameter(this, b.ToString())));
    public Parameter get_Parameter(BuiltInParameter p) => Parameter.Applies(this, p) ? new Parameter(this, p.ToString()) : null;
    public Parameter get_Parameter(Guid guid) => Applicable().FirstOrDefault(p => p.IsShared && p.GUID == guid);
    public Parameter LookupParameter(string name) => GetParameters(name).FirstOrDefault();
    public IList<Parameter> GetParameters(string name) => Applicable().Where(p => p.Definition.Name == name).ToList();
    /// <summary>The record's "bbox", else a box around its curve, point or boundary.</summary>
    public virtual BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.FromJson(Data["bbox"]) ?? ComputedBox();
    internal virtual BoundingBoxXYZ ComputedBox() => null;
    internal static BoundingBoxXYZ Box(IEnumerable<XYZ> pts, double zLow, double zHigh)
    {
        var list = pts.ToList();
        return list.Count == 0 ? null : new BoundingBoxXYZ { Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), zLow), Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), zHigh) };
    }
    /// <summary>The record's "geometry": curves, polylines and nested instances (see README).</summary>
    public GeometryElement get_Geometry(Options options) => Data["geometry"] is JArray g ? Geometry(g) : null;
    GeometryElement Geometry(JArray items)
    {
        var ge = new GeometryElement();
        foreach (var item in items.OfType<JObject>())
        {
            GeometryObject o = item["instance"] is JArray nested
                ? new GeometryInstance { Geometry = Geometry(nested), Symbol = new ElementId((long?)item["symbol"] ?? -1), Transform = new Transform { Origin = XYZ.FromJson(item["origin"]) ?? XYZ.Zero, BasisX = XYZ.FromJson(item["basis_x"]) ?? XYZ.BasisX, BasisY = XYZ.FromJson(item["basis_y"]) ?? XYZ.BasisY } }
                : item["polyline"] is JArray pl ? PolyLine.Create(pl.Select(XYZ.FromJson).ToList())
                : item["circle"] is JArray c ? Arc.Create(XYZ.FromJson(c[0]), (double)c[1], 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY)
                : item["mesh"] is JObject mesh ? Mesh.FromJson(mesh) : item["solid"] is JArray faces ? Solid.FromJson(faces)
                : Curve.FromJson(item["curve"]);
            if (o == null) continue;
            o.GraphicsStyleId = new ElementId((long?)item["style"] ?? -1);
            ge.Objects.Add(o);
        }
        return ge;
    }
    internal virtual void Translate(XYZ v)
    {
        Doc.Edit();
        JArray Move(JToken p) => (XYZ.FromJson(p) + v).ToJson();
        if (Data["point"] != null) Data["point"] = Move(Data["point"]);
        if (Data["curve"] is JArray c) Data["curve"] = new JArray(c.Select(Move));
        if (Data["bbox"] is JArray b) Data["bbox"] = new JArray(b.Select(Move));
        if (Data["boundary"] is JArray loops && this is not SpatialElement)
            Data["boundary"] = new JArray(loops.Select(l => new JArray(((JArray)l).Select(s => s is JObject o ? new JObject(o) { ["curve"] = new JArray(((JArray)o["curve"]).Select(Move)) } : (JToken)new JArray(((JArray)s).Select(Move))))));
    }
    internal static JArray CurveLoops(IEnumerable<CurveLoop> loops) => new(loops.Select(l => new JArray(l.Select(c => c.ToJson()))));
}

public partial class ElementType : Element
{
    public string FamilyName => (string)Data["family_name"] ?? (Doc.GetElement(Ref("family")) as Family)?.Name ?? "";
}

public partial class ProjectInfo : Element { }

public class Phase : Element { }

public class PhaseArray : IEnumerable<Phase>
{
    readonly List<Phase> _phases;
    internal PhaseArray(IEnumerable<Phase> phases) { _phases = phases.ToList(); }
    public int Size => _phases.Count;
    public bool IsEmpty => _phases.Count == 0;
    public Phase this[int index] => _phases[index];
    public IEnumerator<Phase> GetEnumerator() => _phases.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Level : Element
{
    public double ProjectElevation => (double?)Data["elevation"] ?? 0;
    public double Elevation { get => ProjectElevation; set => Write("elevation", value); }
    public override ElementId LevelId => ElementId.InvalidElementId;
    public static Level Create(Document document, double elevation) =>
        document.Add<Level>(new JObject { ["category"] = "OST_Levels", ["name"] = "Level " + (document.Elements.OfType<Level>().Count() + 1), ["elevation"] = elevation });
}

public class Grid : Element
{
    public Curve Curve => Curve.FromJson(Data["curve"]);
    public static Grid Create(Document document, Line line) =>
        document.Add<Grid>(new JObject { ["category"] = "OST_Grids", ["name"] = (document.Elements.OfType<Grid>().Count() + 1).ToString(), ["curve"] = line.ToJson() });
}

public class GraphicsStyle : Element
{
    public Category GraphicsStyleCategory => Category.Of((string)Data["style_category"]) ?? new Category(BuiltInCategory.INVALID, (string)Data["layer"] ?? Name);
}

public class ImportInstance : Element
{
    public bool IsLinked => (bool?)Data["linked"] ?? false;
}

public partial class RevitLinkInstance : Element
{
    /// <summary>Links are not loaded by the stand-in.</summary>
    public Document GetLinkDocument() => null;
}

// ---- host objects: walls and floors
public class HostObject : Element
{
    /// <summary>
    /// Only includeEmbeddedWalls is honoured here; addRectOpenings, includeShadows and
    /// includeSharedEmbeddedInserts are ignored, whereas Revit filters the inserts on each of them.
    /// </summary>
    public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
        Doc.Elements.Where(e => e.Ref("host") == Id && (includeEmbeddedWalls || e is not Wall)).Select(e => e.Id).ToList();
}

public partial class CompoundStructure : IDisposable
{
    readonly double _width;
    internal CompoundStructure(double width) { _width = width; }
    public double GetWidth() => _width;
    public void Dispose() { }
}

public partial class HostObjAttributes : ElementType
{
    public CompoundStructure GetCompoundStructure() => Data["width"] != null ? new CompoundStructure((double)Data["width"]) : null;
}

public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }
public enum WallFunction { Interior, Exterior, Foundation, Retaining, Soffit, CoreShaft }

public class WallType : HostObjAttributes
{
    public WallKind Kind => Enum.TryParse((string)Data["kind"], out WallKind k) ? k : WallKind.Basic;
    public WallFunction Function => Enum.TryParse((string)Data["function"], out WallFunction f) ? f : WallFunction.Interior;
    public double Width => (double?)Data["width"] ?? 0;
}

public partial class Wall : HostObject
{
    public WallType WallType => Doc.GetElement(GetTypeId()) as WallType;
    public double Width => WallType?.Width ?? 0;
    public bool Flipped => (bool?)Data["flipped"] ?? false;
    /// <summary>A built wall carries the marker parameter; a record with "internal_piece": true does not.</summary>
    internal override void Init()
    {
        Default(BuiltInParameter.WALL_BASE_OFFSET.ToString(), 0.0);
        Default(BuiltInParameter.WALL_USER_HEIGHT_PARAM.ToString(), 10.0);
        Default(BuiltInParameter.WALL_HEIGHT_TYPE.ToString(), new JObject { ["value"] = -1, ["storage"] = "ElementId" });
        Default(BuiltInParameter.WALL_TOP_OFFSET.ToString(), 0.0);
        if ((bool?)Data["internal_piece"] != true) Default(BuiltInParameter.WALL_BUILT_MARKER.ToString(), new JObject { ["value"] = 1, ["read_only"] = true, ["name"] = "Built" });
    }
    internal override BoundingBoxXYZ ComputedBox()
    {
        if (Curve.FromJson(Data["curve"]) is not Curve c) return null;
        var low = ((Doc.GetElement(LevelId) as Level)?.ProjectElevation ?? 0) + (get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
        var half = Width / 2;
        return Box(c.Tessellate().SelectMany(p => new[] { p + new XYZ(-half, -half, 0), p + new XYZ(half, half, 0) }), low, low + (get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0));
    }
    /// <summary>
    /// The structural flag is ignored in this stub, while Revit uses it to set the wall's
    /// structural usage. The offset argument is stored as the base offset parameter.
    /// </summary>
    public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
    {
        var w = document.Add<Wall>(new JObject { ["category"] = "OST_Walls", ["type"] = wallTypeId.Value, ["level"] = levelId.Value, ["curve"] = curve.ToJson(), ["flipped"] = flip, ["phase_created"] = document.Phases.Last().Id.Value, ["name"] = document.GetElement(wallTypeId)?.Name });
        w.Params[BuiltInParameter.WALL_USER_HEIGHT_PARAM.ToString()] = height;
        w.Params[BuiltInParameter.WALL_BASE_OFFSET.ToString()] = offset;
        return w;
    }
}

public partial class FloorType : HostObjAttributes
{
    public bool IsFoundationSlab => (bool?)Data["foundation_slab"] ?? false;
}

public partial class Floor : HostObject
{
    public FloorType FloorType => Doc.GetElement(GetTypeId()) as FloorType;
    internal override void Init() => Default(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM.ToString(), 0.0);
    internal override BoundingBoxXYZ ComputedBox()
    {
        var z = ((Doc.GetElement(LevelId) as Level)?.ProjectElevation ?? 0) + (get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0);
        return Box((Data["boundary"] as JArray ?? new JArray()).SelectMany(l => l).SelectMany(c => c).Select(XYZ.FromJson), z - (FloorType?.GetCompoundStructure()?.GetWidth() ?? 0), z);
    }
    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
    {
        var area = Math.Abs(CurveLoop.PlanArea(profile[0])) - profile.Skip(1).Sum(l => Math.Abs(CurveLoop.PlanArea(l)));
        var f = document.Add<Floor>(new JObject { ["category"] = "OST_Floors", ["type"] = floorTypeId.Value, ["level"] = levelId.Value, ["boundary"] = CurveLoops(profile), ["phase_created"] = document.Phases.Last().Id.Value, ["name"] = document.GetElement(floorTypeId)?.Name });
        f.Params[BuiltInParameter.HOST_AREA_COMPUTED.ToString()] = new JObject { ["value"] = area, ["read_only"] = true };
        return f;
    }
}

// ---- families
public enum FamilyPlacementType { Invalid = -1, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased }

public partial class Family : Element
{
    public FamilyPlacementType FamilyPlacementType => Enum.TryParse((string)Data["placement"], out FamilyPlacementType p) ? p : FamilyPlacementType.OneLevelBased;
}

public class FamilySymbol : ElementType
{
    public Family Family => Doc.GetElement(Ref("family")) as Family;
    public bool IsActive => (bool?)Data["active"] ?? true;
    public void Activate() => Write("active", true);
}

public partial class FamilyInstance : Element
{
    public FamilySymbol Symbol { get => Doc.GetElement(GetTypeId()) as FamilySymbol; set => ChangeTypeId(value.Id); }
    public Element Host => Doc.GetElement(Ref("host"));
    public bool HandFlipped => (bool?)Data["hand_flipped"] ?? false;
    public bool FacingFlipped => (bool?)Data["facing_flipped"] ?? false;
    /// <summary>
    /// Both flips are always reported as allowed in this stub. In Revit they depend on whether the
    /// family has hand and facing flip controls.
    /// </summary>
    public bool CanFlipHand => true;
    public bool CanFlipFacing => true;
    public bool flipHand() { Write("hand_flipped", !HandFlipped); return true; }
    public bool flipFacing() { Write("facing_flipped", !FacingFlipped); return true; }
    /// <summary>Across the host wall: the side the instance faces (to) and the other side (from).</summary>
    public XYZ FacingOrientation
    {
        get
        {
            var c = (Host?.Location as LocationCurve)?.Curve;
            if (c == null) return XYZ.BasisY;
            var d = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
            var n = new XYZ(-d.Y, d.X, 0);
            return FacingFlipped ? -n : n;
        }
    }
    public Architecture.Room FromRoom => RoomAt(null, false);
    public Architecture.Room ToRoom => RoomAt(null, true);
    public Architecture.Room get_FromRoom(Phase phase) => RoomAt(phase, false);
    public Architecture.Room get_ToRoom(Phase phase) => RoomAt(phase, true);
    /// <summary>The record's "from_room"/"to_room", else the placed room just beside the host wall on that side.</summary>
    Architecture.Room RoomAt(Phase phase, bool to)
    {
        if (Data[to ? "to_room" : "from_room"] != null) return Doc.GetElement(Ref(to ? "to_room" : "from_room")) as Architecture.Room;
        if ((Location as LocationPoint)?.Point is not XYZ p) return null;
        var reach = ((Host as Wall)?.Width ?? 0) / 2 + 0.5;
        var probe = p + FacingOrientation * (to ? reach : -reach);
        var z = ((Doc.GetElement(LevelId) as Level)?.ProjectElevation ?? p.Z) + 1;
        return Doc.Elements.OfType<Architecture.Room>().FirstOrDefault(r => (phase == null || r.CreatedPhaseId == phase.Id) && r.IsPointInRoom(new XYZ(probe.X, probe.Y, z)));
    }
    internal override BoundingBoxXYZ ComputedBox()
    {
        if ((Location as LocationPoint)?.Point is not XYZ p) return null;
        double Get(BuiltInParameter a, BuiltInParameter b) => new Element[] { this, Symbol }.Select(e => e?.get_Parameter(a)?.AsDouble() ?? e?.get_Parameter(b)?.AsDouble() ?? 0).FirstOrDefault(x => x > 0);
        double w = Get(BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH), h = Get(BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_HEIGHT);
        var sill = get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.AsDouble() ?? 0;
        return Box(new[] { p - new XYZ(w / 2, w / 2, 0), p + new XYZ(w / 2, w / 2, 0) }, p.Z + sill, p.Z + sill + h);
    }
}

// ---- views
public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report, DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemBrowser, Internal }
public enum ViewFamily { Invalid, FloorPlan, CeilingPlan, Elevation, Section, ThreeDimensional, Drafting, Legend, Schedule, Sheet, AreaPlan, StructuralPlan, Detail }

public class ViewFamilyType : ElementType
{
    public ViewFamily ViewFamily => Enum.TryParse((string)Data["view_family"], out ViewFamily f) ? f : ViewFamily.Invalid;
}

public partial class View : Element
{
    public ViewType ViewType => Enum.TryParse((string)Data["view_type"], out ViewType t) ? t : ViewType.Undefined;
    public bool IsTemplate => (bool?)Data["template"] ?? false;
    public bool CanBePrinted => (bool?)Data["printable"] ?? ViewType is not (ViewType.Schedule or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal or ViewType.Undefined);
    public int Scale { get => (int?)Data["scale"] ?? 100; set => Write("scale", value); }
    /// <summary>A copy of the held crop box; setting it writes it back.</summary>
    public BoundingBoxXYZ CropBox
    {
        // When no crop box is held, this stub builds one around the other elements' boxes, from
        // -10 to 10 in z. Revit returns the view's own crop region.
        get => BoundingBoxXYZ.FromJson(Data["crop_box"]) ?? Element.Box(Doc.Elements.Select(e => e is View ? null : e.get_BoundingBox(null)).Where(b => b != null).SelectMany(b => new[] { b.Min, b.Max }), -10, 10) ?? new BoundingBoxXYZ();
        set => Write("crop_box", value.ToJson());
    }
    public bool CropBoxActive { get => (bool?)Data["crop_active"] ?? false; set => Write("crop_active", value); }
    public bool CropBoxVisible { get => (bool?)Data["crop_visible"] ?? true; set => Write("crop_visible", value); }
    internal override void Init() { if (ViewType is ViewType.FloorPlan or ViewType.ThreeD or ViewType.Section or ViewType.Elevation) Default(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE.ToString(), 0); }
    internal static T Create<T>(Document doc, ElementId typeId, string viewType, JObject extra) where T : View
    {
        if (doc.GetElement(typeId) is not ViewFamilyType) throw new Exceptions.ArgumentException("viewFamilyTypeId is not a view type");
        extra["category"] = "OST_Views"; extra["view_type"] = viewType; extra["type"] = typeId.Value; extra["phase"] = doc.Phases.Last().Id.Value;
        var v = doc.Add<T>(extra);
        var name = (string)extra["name"] ?? viewType; var n = name;
        for (var i = 1; doc.Elements.Any(e => e != v && e is View && e.Name == n); i++) n = name + " " + i;
        v.Data["name"] = n;
        return v;
    }
}

public partial class ViewPlan : View
{
    public Level GenLevel => Doc.GetElement(Ref("level")) as Level;
    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId) =>
        Create<ViewPlan>(document, viewFamilyTypeId, "FloorPlan", new JObject { ["level"] = levelId.Value, ["name"] = document.GetElement(levelId)?.Name });
}

public class View3D : View
{
    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) =>
        Create<View3D>(document, viewFamilyTypeId, "ThreeD", new JObject { ["name"] = "3D View" });
    public void SetSectionBox(BoundingBoxXYZ box) => Write("section_box", box.ToJson());
    public BoundingBoxXYZ GetSectionBox() => BoundingBoxXYZ.FromJson(Data["section_box"]);
    public bool IsSectionBoxActive => Data["section_box"] != null;
}

// ---- rooms' shared base
public class SpatialElement : Element
{
    public Level Level => Doc.GetElement(LevelId) as Level;
    public string Number { get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? ""; set => get_Parameter(BuiltInParameter.ROOM_NUMBER).Set(value); }
    public override string Name { get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? ""; set => get_Parameter(BuiltInParameter.ROOM_NAME).Set(value); }
    internal List<List<BoundarySegment>> Loops() =>
        (Data["boundary"] as JArray ?? new JArray()).Select(l => ((JArray)l).Select(s => s is JObject o
            ? new BoundarySegment(Curve.FromJson(o["curve"]), new ElementId((long?)o["element"] ?? -1))
            : new BoundarySegment(Curve.FromJson(s), ElementId.InvalidElementId)).ToList()).ToList();
    /// <summary>The outer loop's area less its holes; an element without a boundary (unplaced or unenclosed) has none.</summary>
    public double Area => Data["point"] == null ? 0 : Loops() is { Count: > 0 } l ? Math.Max(0, Math.Abs(CurveLoop.PlanArea(l[0].Select(s => s.GetCurve()))) - l.Skip(1).Sum(h => Math.Abs(CurveLoop.PlanArea(h.Select(s => s.GetCurve()))))) : 0;
    public double Perimeter => Area > 0 ? Loops().SelectMany(l => l).Sum(s => s.GetCurve().Length) : 0;
    /// <summary>The held boundary loops (the first is the outer one); null when the room has no area.</summary>
    public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
        Area > 0 ? Loops().Select(l => (IList<BoundarySegment>)l).ToList() : null;
    internal override void Init()
    {
        Default(BuiltInParameter.ROOM_NAME.ToString(), "Room");
        Default(BuiltInParameter.ROOM_NUMBER.ToString(), (Doc.Elements.OfType<SpatialElement>().Count()).ToString());
    }
    internal override BoundingBoxXYZ ComputedBox()
    {
        if (Area <= 0) return null;
        var z = Level?.ProjectElevation ?? 0;
        return Box(Loops().SelectMany(l => l).SelectMany(s => s.GetCurve().Tessellate()), z, z + ((double?)Data["height"] ?? 10));
    }
}

public class BoundarySegment
{
    readonly Curve _curve;
    internal BoundarySegment(Curve curve, ElementId element) { _curve = curve; ElementId = element; }
    public Curve GetCurve() => _curve;
    public ElementId ElementId { get; }
    public ElementId LinkElementId => ElementId.InvalidElementId;
}

public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

public class SpatialElementBoundaryOptions : IDisposable
{
    /// <summary>
    /// The boundary location has no effect in this stub: boundaries are read straight from the
    /// record. Revit computes them at the chosen location (finish, centre or core).
    /// </summary>
    public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    public bool StoreFreeBoundaryFaces { get; set; }
    public void Dispose() { }
}

/// <summary>The closed regions of a level: the level record's "circuits", else the boundaries its placed rooms hold.</summary>
public class PlanTopology
{
    readonly Document _doc; readonly Level _level; readonly Phase _phase;
    internal PlanTopology(Document doc, Level level, Phase phase) { _doc = doc; _level = level; _phase = phase; }
    public PlanCircuitSet Circuits
    {
        get
        {
            var rooms = _doc.Elements.OfType<Architecture.Room>().Where(r => r.LevelId == _level.Id && r.Area > 0).ToList();
            var loops = _level.Data["circuits"] is JArray held
                ? held.Select(c => (JToken)new JArray(c)).ToList()
                : rooms.Select(r => r.Data["boundary"]).GroupBy(b => b.ToString()).Select(g => g.First()).ToList();
            return new PlanCircuitSet(loops.Select(b => new PlanCircuit(b.DeepClone(), rooms.Any(r => (_phase == null || r.CreatedPhaseId == _phase.Id) && JToken.DeepEquals(r.Data["boundary"], b)))));
        }
    }
}

public partial class PlanCircuit
{
    internal readonly JToken Boundary;
    internal PlanCircuit(JToken boundary, bool located) { Boundary = boundary; IsRoomLocated = located; }
    public bool IsRoomLocated { get; }
}

public class PlanCircuitSet : IEnumerable<PlanCircuit>
{
    readonly List<PlanCircuit> _items;
    internal PlanCircuitSet(IEnumerable<PlanCircuit> items) { _items = items.ToList(); }
    public int Size => _items.Count;
    public IEnumerator<PlanCircuit> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

// ---------------------------------------------------------------- import / export options
public enum ImportPlacement { Origin, Centered, Shared, Site }
public enum ImportColorMode { Inverted, Preserved, BlackAndWhite }
public enum ImportUnit { Default, Foot, Inch, Meter, Decimeter, Centimeter, Millimeter }
public class BaseImportOptions
{
    public ImportPlacement Placement { get; set; }
    public bool ThisViewOnly { get; set; }
    public bool OrientToView { get; set; }
    public bool VisibleLayersOnly { get; set; }
    public bool AutoCorrectAlmostVHLines { get; set; }
    public ImportColorMode ColorMode { get; set; }
    public ImportUnit Unit { get; set; }
}
public class DWGImportOptions : BaseImportOptions { }

public enum ExportUnit { Default, Inch, Foot, Millimeter, Centimeter, Meter }
public enum ACADVersion { Default, R2007, R2010, R2013, R2018 }
public class DWGExportOptions
{
    public ExportUnit TargetUnit { get; set; }
    public bool SharedCoords { get; set; }
    public bool MergedViews { get; set; }
    public ACADVersion FileVersion { get; set; }
}

public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
public enum ZoomFitType { FitToPage, Zoom }
public enum FitDirectionType { Horizontal, Vertical }
public class ImageExportOptions
{
    internal List<ElementId> Views = new();
    public ExportRange ExportRange { get; set; }
    public string FilePath { get; set; }
    public ImageFileType HLRandWFViewsFileType { get; set; }
    public ImageFileType ShadowViewsFileType { get; set; }
    public ImageResolution ImageResolution { get; set; }
    public ZoomFitType ZoomType { get; set; }
    public int PixelSize { get; set; }
    public FitDirectionType FitDirection { get; set; }
    public void SetViewsAndSheets(IList<ElementId> views) => Views = views.ToList();
}

public enum UnitSystem { Metric, Imperial }
