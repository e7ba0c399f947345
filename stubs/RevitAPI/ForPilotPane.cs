// Stand-in of the Revit API (Revit is not on this machine): the members 003 (the pilot pane and
// the Draft paste) calls, written from those callers. No geometry engine: a mesh is the
// vertices and triangles a record or a creation call gives it, a face is a planar part of a
// held solid, and a DirectShape keeps the geometry it is set to in its record.
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }
    public enum ShellLayerType { Interior, Exterior }
    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Mesh, Salvage, Abort }

    public partial class Options : IDisposable
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public void Dispose() { }
    }

    public partial class FilteredElementCollector : IDisposable
    {
        public void Dispose() { }
    }

    public partial class IntersectionResult
    {
        public UV UVPoint { get; internal set; }
    }

    public abstract partial class Curve
    {
        /// <summary>The point (Origin) and first derivative (BasisX) at a parameter, the derivative by central difference.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var t = normalized ? parameter : parameter / Length; const double h = 1e-6;
            var ahead = Evaluate(Math.Min(1, t + h), true); var behind = Evaluate(Math.Max(0, t - h), true);
            return new Transform { Origin = Evaluate(t, true), BasisX = (ahead - behind) / ((Math.Min(1, t + h) - Math.Max(0, t - h)) * (normalized ? 1 : Length)) };
        }
    }

    public partial class Document
    {
        /// <summary>True while the document is open in the session.</summary>
        public bool IsValidObject => App.Documents.Contains(this);
        /// <summary>The stand-in reads no family files (.rfa), so no family is loaded.</summary>
        public bool LoadFamily(string filename, out Family family) { family = null; return false; }
    }

    public partial class Element
    {
        /// <summary>The held face a reference points at.</summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference) =>
            reference.ElementId == Id ? get_Geometry(new Options())?.OfType<Solid>().SelectMany(s => s.Faces).ElementAtOrDefault(reference.Index) : null;
    }

    public partial class ElementType
    {
        /// <summary>A copy of the type's record under a new name; names are unique within a family.</summary>
        public ElementType Duplicate(string name)
        {
            if (Doc.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Category?.Id == Category?.Id && t.FamilyName == FamilyName && t.Name == name))
                throw new Exceptions.ArgumentException("The name \"" + name + "\" is already in use");
            var copy = (JObject)Data.DeepClone();
            copy.Remove("unique_id"); copy["name"] = name;
            return Doc.Add<ElementType>(copy);
        }
    }

    public partial class Family
    {
        public ISet<ElementId> GetFamilySymbolIds() => Doc.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id).ToHashSet();
        /// <summary>The record's category, else that of its types.</summary>
        public Category FamilyCategory => Category ?? Doc.Elements.OfType<FamilySymbol>().FirstOrDefault(s => s.Family == this)?.Category;
    }

    /// <summary>The stand-in's structures are one layer of the type's width.</summary>
    public partial class CompoundStructure
    {
        public int LayerCount => 1;
        public bool IsVerticallyCompound => false;
        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment function, double width, ElementId materialId) => new(width);
    }

    public partial class HostObjAttributes
    {
        public void SetCompoundStructure(CompoundStructure structure) => Write("width", structure.GetWidth());
    }

    /// <summary>A rectangular opening cut in a wall between two corners; its box spans them.</summary>
    public class Opening : Element
    {
        internal override BoundingBoxXYZ ComputedBox()
        {
            var corners = ((JArray)Data["corners"]).Select(XYZ.FromJson).ToList();
            return Box(corners, corners.Min(c => c.Z), corners.Max(c => c.Z));
        }
    }

    public partial class Plane
    {
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ XVec { get; internal set; } = XYZ.BasisX;
        public XYZ YVec { get; internal set; } = XYZ.BasisY;
        public XYZ Normal => XVec.CrossProduct(YVec);
    }

    /// <summary>A plane element: the record's "origin", "x" and "y" directions.</summary>
    public partial class SketchPlane : Element
    {
        public Plane GetPlane() => new() { Origin = XYZ.FromJson(Data["origin"]) ?? XYZ.Zero, XVec = XYZ.FromJson(Data["x"]) ?? XYZ.BasisX, YVec = XYZ.FromJson(Data["y"]) ?? XYZ.BasisY };
    }

    /// <summary>A model or detail line: its record's "curve" drawn on its "sketch_plane".</summary>
    public class CurveElement : Element
    {
        public Curve GeometryCurve => Curve.FromJson(Data["curve"]);
        public SketchPlane SketchPlane => Doc.GetElement(Ref("sketch_plane")) as SketchPlane;
    }

    public class MeshTriangle
    {
        readonly XYZ[] _vertices;
        internal MeshTriangle(XYZ a, XYZ b, XYZ c) { _vertices = new[] { a, b, c }; }
        public XYZ get_Vertex(int index) => _vertices[index];
    }

    /// <summary>Triangles over shared vertices.</summary>
    public class Mesh : GeometryObject
    {
        public readonly List<XYZ> Vertices; internal readonly List<int> Indices;
        internal Mesh(IEnumerable<XYZ> vertices, IEnumerable<int> indices) { Vertices = vertices.ToList(); Indices = indices.ToList(); }
        public int NumTriangles => Indices.Count / 3;
        public MeshTriangle get_Triangle(int index) => new(Vertices[Indices[3 * index]], Vertices[Indices[3 * index + 1]], Vertices[Indices[3 * index + 2]]);
        /// <summary>{"vertices": [x, y, z, ...] in feet, "triangles": [i, j, k, ...]}.</summary>
        internal static Mesh FromJson(JObject o) => new(((JArray)o["vertices"]).Select(v => (double)v).Chunk(3).Select(p => new XYZ(p[0], p[1], p[2])), ((JArray)o["triangles"]).Select(i => (int)i));
        internal JObject ToJson() => new() { ["vertices"] = new JArray(Vertices.SelectMany(p => new[] { p.X, p.Y, p.Z })), ["triangles"] = new JArray(Indices) };
    }

    /// <summary>A planar face: the triangles of one side of a held solid.</summary>
    public partial class Face : GeometryObject
    {
        internal Mesh Mesh; internal bool Exterior;
        Plane Plane
        {
            get
            {
                var t = Mesh.get_Triangle(0); var o = t.get_Vertex(0); var x = (t.get_Vertex(1) - o).Normalize();
                var n = x.CrossProduct(t.get_Vertex(2) - o).Normalize();
                return new Plane { Origin = o, XVec = x, YVec = n.CrossProduct(x) };
            }
        }
        public Mesh Triangulate() => Mesh;
        public XYZ ComputeNormal(UV point) => Plane.Normal;
        /// <summary>The foot of the perpendicular on the face's plane, with its (u, v) in the plane.</summary>
        public IntersectionResult Project(XYZ point)
        {
            var p = Plane; var d = point - p.Origin;
            var uv = new UV(d.DotProduct(p.XVec), d.DotProduct(p.YVec));
            return new IntersectionResult { XYZPoint = p.Origin + p.XVec * uv.U + p.YVec * uv.V, UVPoint = uv, Distance = Math.Abs(d.DotProduct(p.Normal)) };
        }
        /// <summary>Inside one of the face's triangles.</summary>
        public bool IsInside(UV point)
        {
            var p = Plane;
            UV At(XYZ v) => new((v - p.Origin).DotProduct(p.XVec), (v - p.Origin).DotProduct(p.YVec));
            double Side(UV a, UV b, UV c) => (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);
            return Enumerable.Range(0, Mesh.NumTriangles).Select(Mesh.get_Triangle).Any(t =>
            {
                UV a = At(t.get_Vertex(0)), b = At(t.get_Vertex(1)), c = At(t.get_Vertex(2));
                double s1 = Side(a, b, point), s2 = Side(b, c, point), s3 = Side(c, a, point);
                return (s1 >= 0 && s2 >= 0 && s3 >= 0) || (s1 <= 0 && s2 <= 0 && s3 <= 0);
            });
        }
    }

    public class FaceArray : IEnumerable<Face>
    {
        readonly List<Face> _faces;
        internal FaceArray(IEnumerable<Face> faces) { _faces = faces.ToList(); }
        public int Size => _faces.Count;
        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Held faces: [{"vertices", "triangles", "exterior"?}, ...].</summary>
    public partial class Solid : GeometryObject
    {
        internal List<Face> FaceList = new();
        public FaceArray Faces => new(FaceList);
        internal static Solid FromJson(JArray faces) => new() { FaceList = faces.OfType<JObject>().Select(f => new Face { Mesh = Mesh.FromJson(f), Exterior = (bool?)f["exterior"] ?? false }).ToList() };
    }

    /// <summary>Points at the face with this index among the element's held solid faces.</summary>
    public partial class Reference
    {
        internal Reference(ElementId element, int index) { ElementId = element; Index = index; }
        public ElementId ElementId { get; }
        internal int Index { get; }
    }

    public static class HostObjectUtils
    {
        /// <summary>The held solid faces of the host marked on that side ("exterior": true or not).</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) =>
            (hostObject.get_Geometry(new Options())?.OfType<Solid>().SelectMany(s => s.FaceList) ?? Enumerable.Empty<Face>())
            .Select((f, i) => (f, i)).Where(x => x.f.Exterior == (side == ShellLayerType.Exterior)).Select(x => new Reference(hostObject.Id, x.i)).ToList();
    }

    public static class InstanceVoidCutUtils
    {
        public static bool InstanceVoidCutExists(Element element, Element cuttingInstance) =>
            element.Data["void_cuts"] is JArray cuts && cuts.Any(c => (long)c == cuttingInstance.Id.Value);
        public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            if (InstanceVoidCutExists(element, cuttingInstance)) throw new Exceptions.ArgumentException("The cut already exists");
            element.Write("void_cuts", new JArray(((element.Data["void_cuts"] as JArray) ?? new JArray()).Append(cuttingInstance.Id.Value)));
        }
    }

    /// <summary>An element that holds the geometry it is given; lines and meshes go to its record.</summary>
    public class DirectShape : Element
    {
        public string ApplicationId { get => (string)Data["application_id"]; set => Write("application_id", value); }
        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            document.Add<DirectShape>(new JObject { ["category"] = ((BuiltInCategory)categoryId.Value).ToString(), ["phase_created"] = document.Phases.Last().Id.Value });
        public void SetShape(IList<GeometryObject> shape) => Write("geometry", new JArray(shape.Select(g => g switch
        {
            Mesh m => new JObject { ["mesh"] = m.ToJson() },
            Curve c => new JObject { ["curve"] = c.ToJson() },
            _ => throw new Exceptions.ArgumentException("The shape holds geometry a DirectShape does not take"),
        })));
    }

    public class TessellatedFace
    {
        internal readonly List<List<XYZ>> Loops;
        public TessellatedFace(IList<XYZ> outerLoop, ElementId materialId) { Loops = new() { outerLoop.ToList() }; MaterialId = materialId; }
        public ElementId MaterialId { get; }
    }

    public class TessellatedShapeBuilderResult
    {
        readonly List<GeometryObject> _objects;
        internal TessellatedShapeBuilderResult(List<GeometryObject> objects, bool invalid) { _objects = objects; HasInvalidData = invalid; }
        public bool HasInvalidData { get; }
        public IList<GeometryObject> GetGeometricalObjects() => _objects.ToList();
    }

    /// <summary>Gathers faces and builds one mesh of them (each face fanned into triangles); a face of no area is invalid data, and a mesh target refuses any fallback but salvage.</summary>
    public class TessellatedShapeBuilder : IDisposable
    {
        readonly List<TessellatedFace> _faces = new();
        bool _open;
        TessellatedShapeBuilderResult _result;
        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.Solid;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;
        public void OpenConnectedFaceSet(bool isSolid) { if (_open) throw new Exceptions.InvalidOperationException("A face set is already open"); _open = true; }
        public void CloseConnectedFaceSet() { if (!_open) throw new Exceptions.InvalidOperationException("No face set is open"); _open = false; }
        public bool DoesFaceHaveEnoughLoopsAndVertices(TessellatedFace face) => face.Loops.Count > 0 && face.Loops[0].Count >= 3;
        public void AddFace(TessellatedFace face) { if (!_open) throw new Exceptions.InvalidOperationException("No face set is open"); _faces.Add(face); }
        public void Build()
        {
            if (Target == TessellatedShapeBuilderTarget.Mesh && Fallback != TessellatedShapeBuilderFallback.Salvage)
                throw new Exceptions.ArgumentException("A mesh target takes only the salvage fallback");
            var vertices = new List<XYZ>(); var indices = new List<int>(); var invalid = false;
            foreach (var loop in _faces.Select(f => f.Loops[0]))
            {
                var start = vertices.Count; vertices.AddRange(loop);
                for (var i = 1; i + 1 < loop.Count; i++) indices.AddRange(new[] { start, start + i, start + i + 1 });
                invalid |= (loop[1] - loop[0]).CrossProduct(loop[2] - loop[0]).GetLength() < 1e-12;
            }
            _result = new TessellatedShapeBuilderResult(indices.Count == 0 ? new() : new() { new Mesh(vertices, indices) }, invalid);
        }
        public TessellatedShapeBuilderResult GetBuildResult() => _result ?? throw new Exceptions.InvalidOperationException("Build has not run");
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd) =>
            _doc.Add<Opening>(new JObject { ["host"] = wall.Id.Value, ["level"] = wall.LevelId.Value, ["corners"] = new JArray(pntStart.ToJson(), pntEnd.ToJson()), ["phase_created"] = LastPhase.Value });
        /// <summary>A face-based instance on the referenced face of its host at the point, its "direction" along the face.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            if (!symbol.IsActive) throw new Exceptions.InvalidOperationException("The symbol is not active");
            return _doc.Add<FamilyInstance>(new JObject
            {
                ["category"] = (string)symbol.Data["category"], ["name"] = symbol.Name, ["type"] = symbol.Id.Value, ["host"] = reference.ElementId.Value,
                ["point"] = location.ToJson(), ["direction"] = referenceDirection.ToJson(), ["phase_created"] = LastPhase.Value,
            });
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }
    public partial class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Floating;
    }
    public partial class DockablePaneProviderData
    {
        public DockablePaneState InitialState { get; set; }
    }
    public partial class UIControlledApplication
    {
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(View previous, View current) { PreviousActiveView = previous; CurrentActiveView = current; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }
}
