// Stand-in of the Revit API (Revit is not on this machine): document, element, geometry and
// parameter-binding members the law-check add-in (004) calls, written from its callers. Plain
// behaviour on the JSON element records; no geometry engine, so no solids or faces are produced.
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public ApplicationServices.Application Application => App;
        public Guid CreationGUID => Guid.TryParse((string)ProjectInformation.Data["creation_guid"], out var g) ? g : Guid.Empty;
        public BindingMap ParameterBindings => new(this);
        public ProjectLocation ActiveProjectLocation => new(ProjectInformation);
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            Elements.OfType<ElementType>().FirstOrDefault(t => (string)t.Data["type_group"] == group.ToString())?.Id ?? ElementId.InvalidElementId;
        /// <summary>
        /// With a null phase this stub takes the first room in any phase that holds the point,
        /// unlike Revit, which searches the final phase of the project.
        /// </summary>
        public Room GetRoomAtPoint(XYZ point, Phase phase) =>
            Elements.OfType<Room>().FirstOrDefault(r => (phase == null || r.CreatedPhaseId == phase.Id) && r.IsPointInRoom(point));
        public Room GetRoomAtPoint(XYZ point) => GetRoomAtPoint(point, null);
    }

    public partial class Element
    {
        public DesignOption DesignOption => Doc.GetElement(Ref("design_option")) as DesignOption;
        public bool HasPhases() => Data["phase_created"] != null;
        public ElementId CreatedPhaseIdOrInvalid => CreatedPhaseId;
    }

    public class DesignOption : Element
    {
        public bool IsPrimary => (bool?)Data["primary"] ?? false;
    }

    public partial class Category
    {
        /// <summary>
        /// Every category reports true in this stub, unlike Revit, where only some categories
        /// accept bound parameters.
        /// </summary>
        public bool AllowsBoundParameters => true;
        public static Category GetCategory(Document document, BuiltInCategory category) => new(category);
    }

    public partial class ProjectInfo
    {
        public string Address { get => (string)Data["address"] ?? ""; set => Write("address", value); }
    }

    public enum ElementTypeGroup { TextNoteType, WallType, FloorType }
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
    public enum MaterialAspect { Appearance, Structural, Thermal }
    public enum ThermalMaterialType { Undefined, Gas, Liquid, Solid }
    public enum CompoundStructureError { None }

    public partial class Transform
    {
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public Transform Multiply(Transform right) => new()
        {
            Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ)
        };
    }

    public partial class GeometryInstance
    {
        public GeometryElement GetSymbolGeometry() => Geometry;
    }

    public partial class TransactionGroup
    {
        public bool HasEnded() => GetStatus() is TransactionStatus.Committed or TransactionStatus.RolledBack;
    }

    public partial class PlanCircuit
    {
        /// <summary>The centre of the circuit's outer loop.</summary>
        public UV GetPointInside()
        {
            // The inside point is the average of the outer loop's vertices, which may fall outside
            // a concave circuit, unlike Revit, which returns a point inside the circuit.
            var pts = ((JArray)Boundary).First().Select(s => s is JObject o ? o["curve"] : s).SelectMany(c => (JArray)c).Select(XYZ.FromJson).ToList();
            return new UV(pts.Average(p => p.X), pts.Average(p => p.Y));
        }
    }

    // ---- walls, floors, ceilings, compound structures
    public enum WallUsage { NonBearing, Bearing }
    public partial class Wall
    {
        public Structure.StructuralWallUsage StructuralUsage => Enum.TryParse((string)Data["structural_usage"], out Structure.StructuralWallUsage u) ? u : Structure.StructuralWallUsage.NonBearing;
        public XYZ Orientation
        {
            get
            {
                var c = (Location as LocationCurve)?.Curve;
                if (c == null) return XYZ.BasisY;
                var d = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
                var n = new XYZ(d.Y, -d.X, 0);
                return Flipped ? -n : n;
            }
        }
        /// <summary>Only curtain walls have a grid; its panels are the elements hosted on the wall.</summary>
        public CurtainGrid CurtainGrid => WallType?.Kind == WallKind.Curtain ? new CurtainGrid(this) : null;
    }
    public class CurtainGrid
    {
        readonly Wall _wall;
        internal CurtainGrid(Wall wall) { _wall = wall; }
        public ICollection<ElementId> GetPanelIds() => _wall.Document.Elements.Where(e => e.Ref("host") == _wall.Id && e is Panel).Select(e => e.Id).ToList();
    }
    public class Panel : FamilyInstance
    {
        public PanelType PanelType => Doc.GetElement(GetTypeId()) as PanelType;
    }
    public class PanelType : FamilySymbol { }

    public partial class CompoundStructure
    {
        List<CompoundStructureLayer> _layers;
        public int StructuralMaterialIndex { get; set; } = -1;
        public int VariableLayerIndex => -1;
        public IList<CompoundStructureLayer> GetLayers() => _layers ??= new List<CompoundStructureLayer> { new(_width, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId) };
        public void SetLayers(IList<CompoundStructureLayer> layers) => _layers = layers.ToList();
        public bool SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers) => numLayers >= 0 && numLayers <= GetLayers().Count;
        /// <summary>
        /// Both error maps come back empty even when the result is false, unlike Revit, which
        /// reports the offending layers in them.
        /// </summary>
        public bool IsValid(Document document, out IDictionary<int, CompoundStructureError> errMap, out IDictionary<int, int> twoLayerErrorsMap)
        {
            errMap = new Dictionary<int, CompoundStructureError>(); twoLayerErrorsMap = new Dictionary<int, int>();
            return GetLayers().Count > 0 && GetLayers().All(l => l.Width >= 0);
        }
    }
    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { Width = width; Function = function; MaterialId = materialId; }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }
    public partial class Floor
    {
        public SlabShapeEditor GetSlabShapeEditor() => new((bool?)Data["shape_edited"] ?? false);
    }
    public class SlabShapeEditor : IDisposable
    {
        internal SlabShapeEditor(bool enabled) { IsEnabled = enabled; }
        public bool IsEnabled { get; }
        public void Dispose() { }
    }
    public class CeilingType : HostObjAttributes { }
    public class Ceiling : HostObject
    {
        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId) =>
            document.Add<Ceiling>(new JObject { ["category"] = "OST_Ceilings", ["type"] = ceilingTypeId.Value, ["level"] = levelId.Value, ["boundary"] = CurveLoops(profile), ["phase_created"] = document.Phases.Last().Id.Value });
    }
    public class Area : SpatialElement
    {
        public AreaScheme AreaScheme => Doc.GetElement(Ref("area_scheme")) as AreaScheme;
    }
    public class AreaScheme : Element
    {
        public bool IsGrossBuildingArea => (bool?)Data["gross_building"] ?? false;
    }
    public class PropertyLine : Element { }

    // ---- materials and thermal assets
    public class Material : Element
    {
        public string MaterialClass { get => (string)Data["material_class"] ?? ""; set => Write("material_class", value); }
        public ElementId ThermalAssetId => Ref("thermal_asset");
        /// <summary>
        /// No uniqueness check on the name here, unlike Revit, which throws when a material of that
        /// name already exists.
        /// </summary>
        public static ElementId Create(Document document, string name) => document.Add<Material>(new JObject { ["category"] = "OST_Materials", ["name"] = name }).Id;
        /// <summary>
        /// Only the thermal aspect is stored; structural and appearance assignments are ignored,
        /// unlike Revit, which assigns each aspect.
        /// </summary>
        public void SetMaterialAspectByPropertySet(MaterialAspect aspect, ElementId propertySetId) { if (aspect == MaterialAspect.Thermal) Write("thermal_asset", propertySetId.Value); }
    }
    public class ThermalAsset : IDisposable
    {
        public ThermalAsset(string name, ThermalMaterialType type) { Name = name; ThermalMaterialType = type; }
        public string Name { get; }
        public ThermalMaterialType ThermalMaterialType { get; }
        public double ThermalConductivity { get; set; }
        public void Dispose() { }
    }
    public class PropertySetElement : Element
    {
        public static PropertySetElement Create(Document document, ThermalAsset asset) =>
            document.Add<PropertySetElement>(new JObject { ["name"] = asset.Name, ["thermal_conductivity"] = asset.ThermalConductivity, ["material_type"] = asset.ThermalMaterialType.ToString() });
        public ThermalAsset GetThermalAsset() => new((string)Data["name"], Enum.TryParse((string)Data["material_type"], out ThermalMaterialType t) ? t : ThermalMaterialType.Undefined) { ThermalConductivity = (double?)Data["thermal_conductivity"] ?? 0 };
    }

    // ---- family instances, views, text
    public partial class FamilyInstance
    {
        /// <summary>
        /// Basis Z is always vertical and the hand direction is always derived from the facing, so
        /// mirrored or tilted instances get a different transform than Revit gives.
        /// </summary>
        public Transform GetTransform()
        {
            var p = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            var facing = FacingOrientation;
            var hand = new XYZ(facing.Y, -facing.X, 0);
            return new Transform { Origin = p, BasisX = hand, BasisY = facing, BasisZ = XYZ.BasisZ };
        }
        public Room get_Room(Phase phase)
        {
            if ((Location as LocationPoint)?.Point is not XYZ p) return null;
            // The room is probed one foot above the level's elevation, unlike Revit, which uses
            // the instance's own location or room calculation point.
            var z = ((Doc.GetElement(LevelId) as Level)?.ProjectElevation ?? p.Z) + 1;
            return Doc.GetRoomAtPoint(new XYZ(p.X, p.Y, z), phase);
        }
        public Room Room => get_Room(null);
    }
    public partial class View
    {
        /// <summary>
        /// This is fixed at +Y for every view, unlike Revit, which gives each view's actual up
        /// direction (for example Z in sections).
        /// </summary>
        public XYZ UpDirection => XYZ.BasisY;
        public ElementId ViewTemplateId { get => Ref("view_template"); set => Write("view_template", value == ElementId.InvalidElementId ? null : value.Value); }
        /// <summary>
        /// The option argument is ignored here, unlike Revit, where the answer depends on the
        /// duplicate option.
        /// </summary>
        public bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate && ViewType is not (ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal);
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            var record = (JObject)Data.DeepClone();
            record["name"] = Name + " 사본";
            return Doc.Add<View>(record).Id;
        }
    }
    public class TextNote : Element
    {
        public string Text => (string)Data["text"] ?? "";
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
            document.Add<TextNote>(new JObject { ["category"] = "OST_TextNotes", ["owner_view"] = viewId.Value, ["point"] = position.ToJson(), ["text"] = text, ["type"] = typeId.Value });
    }

    // ---- locations and project position
    public class ProjectLocation
    {
        readonly ProjectInfo _info;
        internal ProjectLocation(ProjectInfo info) { _info = info; }
        /// <summary>
        /// The point is ignored, so every point gets the same stored position, unlike Revit, which
        /// computes the position at the given point.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => _info.Data["project_position"] is JObject p
            ? new ProjectPosition((double?)p["east_west"] ?? 0, (double?)p["north_south"] ?? 0, (double?)p["elevation"] ?? 0, (double?)p["angle"] ?? 0)
            : new ProjectPosition(0, 0, 0, 0);
        public void SetProjectPosition(XYZ point, ProjectPosition position) =>
            _info.Write("project_position", new JObject { ["east_west"] = position.EastWest, ["north_south"] = position.NorthSouth, ["elevation"] = position.Elevation, ["angle"] = position.Angle });
    }
    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle) { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle; }
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    // ---- links
    public partial class RevitLinkInstance
    {
        public Transform GetTotalTransform() => Data["origin"] != null
            ? new Transform { Origin = XYZ.FromJson(Data["origin"]), BasisX = XYZ.FromJson(Data["basis_x"]) ?? XYZ.BasisX, BasisY = XYZ.FromJson(Data["basis_y"]) ?? XYZ.BasisY }
            : Transform.Identity;
        public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId) =>
            document.Add<RevitLinkInstance>(new JObject { ["category"] = "OST_RvtLinks", ["type"] = revitLinkTypeId.Value, ["name"] = document.GetElement(revitLinkTypeId)?.Name });
    }
    public class RevitLinkType : ElementType
    {
        public AttachmentType AttachmentType { get => Enum.TryParse((string)Data["attachment"], out AttachmentType a) ? a : AttachmentType.Attachment; set => Write("attachment", value.ToString()); }
        public bool IsNestedLink => (bool?)Data["nested"] ?? false;
        public ICollection<ElementId> GetChildIds() => Doc.Elements.OfType<RevitLinkType>().Where(t => t.Ref("parent") == Id).Select(t => t.Id).ToList();
        public ExternalFileReference GetExternalFileReference() => new((string)Data["path"] ?? "");
        /// <summary>The record's "phase_map" of host phase id → link phase id.</summary>
        public IDictionary<ElementId, ElementId> GetPhaseMap() =>
            (Data["phase_map"] as JObject ?? new JObject()).Properties().ToDictionary(p => new ElementId(long.Parse(p.Name)), p => new ElementId((long)p.Value));
        public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
        {
            var type = document.Add<RevitLinkType>(new JObject { ["category"] = "OST_RvtLinks", ["name"] = Path.GetFileName(path.Path), ["path"] = path.Path });
            return new LinkLoadResult(type.Id);
        }
    }
    public class LinkLoadResult
    {
        internal LinkLoadResult(ElementId id) { ElementId = id; }
        public ElementId ElementId { get; }
    }
    public class RevitLinkOptions { public RevitLinkOptions(bool relative) { Relative = relative; } public bool Relative { get; } }
    public class ExternalFileReference
    {
        readonly string _path;
        internal ExternalFileReference(string path) { _path = path; }
        public ModelPath GetAbsolutePath() => new(_path);
    }
    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
        public int Compare(ModelPath other) => string.Compare(System.IO.Path.GetFullPath(Path), System.IO.Path.GetFullPath(other.Path), StringComparison.OrdinalIgnoreCase);
    }
    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new(path);
    }

    // ---- copying and rotating
    public class CopyPasteOptions : IDisposable
    {
        IDuplicateTypeNamesHandler _handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => _handler = handler;
        internal IDuplicateTypeNamesHandler Handler => _handler;
        public void Dispose() { }
    }
    public static partial class ElementTransformUtils
    {
        /// <summary>Copies the records into the destination; a type whose name is already there is taken from the destination.</summary>
        public static ICollection<ElementId> CopyElements(Document source, ICollection<ElementId> ids, Document destination, Transform transform, CopyPasteOptions options)
        {
            var map = new Dictionary<long, long>();
            var copies = new List<ElementId>();
            foreach (var element in ids.Select(source.GetElement).Where(e => e != null).OrderBy(e => e is ElementType ? 0 : 1))
            {
                if (element is ElementType t && destination.Elements.OfType<ElementType>().FirstOrDefault(d => d.Name == t.Name && d.GetType() == t.GetType()) is ElementType existing)
                {
                    options?.Handler?.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs(new List<ElementId> { existing.Id }));
                    map[t.Id.Value] = existing.Id.Value; continue;
                }
                var record = (JObject)element.Data.DeepClone();
                record.Remove("unique_id");
                foreach (var key in new[] { "type", "host", "level" })
                    if (record[key]?.Type == JTokenType.Integer && map.TryGetValue((long)record[key], out var mapped)) record[key] = mapped;
                var copy = destination.Add<Element>(record);
                // Only the transform's origin is applied as a translation; its rotation is
                // dropped, unlike Revit, which applies the full transform to each copy.
                if (transform != null) copy.Translate(transform.Origin);
                map[element.Id.Value] = copy.Id.Value; copies.Add(copy.Id);
            }
            return copies;
        }
        /// <summary>Turns a point-located element about a vertical axis.</summary>
        public static void RotateElement(Document document, ElementId id, Line axis, double angle)
        {
            // Only point-located elements move, and the axis is treated as vertical through its
            // first end point, unlike Revit, which also rotates curve-based elements about any
            // axis.
            var e = document.GetElement(id);
            if (e.Location is LocationPoint lp)
            {
                var c = axis.GetEndPoint(0); var p = lp.Point - c;
                lp.Point = c + new XYZ(p.X * Math.Cos(angle) - p.Y * Math.Sin(angle), p.X * Math.Sin(angle) + p.Y * Math.Cos(angle), p.Z);
                e.Write("rotation", ((double?)e.Data["rotation"] ?? 0) + angle);
            }
        }
    }

    // ---- units and specs used by parameter binding
    public static partial class SpecTypeId
    {
        public static ForgeTypeId HeatTransferCoefficient { get; } = new("spec:heatTransferCoefficient");
    }
    public static partial class UnitTypeId
    {
        public static ForgeTypeId WattsPerMeterKelvin { get; } = new("unit:wattsPerMeterKelvin");
        public static ForgeTypeId WattsPerSquareMeterKelvin { get; } = new("unit:wattsPerSquareMeterKelvin");
    }
    public static partial class UnitUtils
    {
        static UnitUtils()
        {
            // Internal thermal units: W/(m·K) and W/(m²·K) in Revit's feet-based system.
            PerInternal["unit:wattsPerMeterKelvin"] = 1 / 0.3048 * 0.3048 * 0.3048 / 0.3048;
            PerInternal["unit:wattsPerSquareMeterKelvin"] = 1 / (0.3048 * 0.3048) * 0.3048 * 0.3048;
        }
    }
    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new("group:data");
    }

    // ---- filters
    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<string> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = categories.Select(c => c.ToString()).ToHashSet(); }
        internal override bool Passes(Element e) => _categories.Contains((string)e.Data["category"] ?? "");
    }

    /// <summary>A selected element; a link reference also names the element inside the link.</summary>
    public partial class Reference
    {
        public Reference(Element element) : this(element.Id, -1) { }
        public ElementId LinkedElementId { get; private set; } = ElementId.InvalidElementId;
        public Reference CreateLinkReference(RevitLinkInstance instance) => new(instance.Id, -1) { LinkedElementId = ElementId };
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralWallUsage { NonBearing, Bearing, Shear, Combined }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        public double BaseOffset => (double?)Data["base_offset"] ?? 0;
        /// <summary>
        /// Volume is floor area times unbounded height here, unlike Revit, which measures the
        /// room's actual enclosed volume.
        /// </summary>
        public double Volume => Area * UnboundedHeight;
    }
    public class Stairs : Element
    {
        public double ActualRiserHeight => (double?)Data["riser_height"] ?? 0;
        public double ActualTreadDepth => (double?)Data["tread_depth"] ?? 0;
        public double BaseElevation => (double?)Data["base_elevation"] ?? 0;
        public double Height => (double?)Data["height"] ?? 0;
        public ElementId MultistoryStairsId => Ref("multistory");
        public ICollection<ElementId> GetStairsRuns() => Doc.Elements.OfType<StairsRun>().Where(r => r.Ref("stairs") == Id).Select(r => r.Id).ToList();
        public ICollection<ElementId> GetStairsLandings() => Doc.Elements.OfType<StairsLanding>().Where(r => r.Ref("stairs") == Id).Select(r => r.Id).ToList();
    }
    public class StairsRun : Element
    {
        public double ActualRunWidth => (double?)Data["run_width"] ?? 0;
        public double BaseElevation => (double?)Data["base_elevation"] ?? 0;
        public double TopElevation => (double?)Data["top_elevation"] ?? 0;
        public CurveLoop GetStairsPath()
        {
            var loop = new CurveLoop();
            if (Curve.FromJson(Data["curve"]) is Curve c) loop.Append(c);
            return loop;
        }
    }
    public class StairsLanding : Element
    {
        public double BaseElevation => (double?)Data["base_elevation"] ?? 0;
    }
    public class Railing : Element
    {
        public bool HasHost => Ref("host") != ElementId.InvalidElementId;
        public ElementId HostId => Ref("host");
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    public partial class Document
    {
        public ModelCurve NewModelCurve(Curve curve, SketchPlane sketchPlane) =>
            _doc.Add<ModelCurve>(new JObject { ["category"] = "OST_Lines", ["curve"] = curve.ToJson(), ["sketch_plane"] = sketchPlane.Id.Value, ["phase_created"] = _doc.Phases.Last().Id.Value });
    }
}
