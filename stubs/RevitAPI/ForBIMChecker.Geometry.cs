// Stand-in of the Revit API (Revit is not on this machine): measures on the held meshes and
// solids (ForPilotPane.cs) that the law-check add-in (004) reads, written from its callers.
namespace Autodesk.Revit.DB
{
    public partial class Face
    {
        /// <summary>The summed area of the face's triangles.</summary>
        public double Area => Enumerable.Range(0, Mesh?.NumTriangles ?? 0).Sum(i =>
        {
            var t = Mesh.get_Triangle(i);
            return (t.get_Vertex(1) - t.get_Vertex(0)).CrossProduct(t.get_Vertex(2) - t.get_Vertex(0)).GetLength() / 2;
        });
        /// <summary>The held faces carry no material.</summary>
        public ElementId MaterialElementId => ElementId.InvalidElementId;
    }
    /// <summary>A flat face; the held faces are not classified, so none is produced.</summary>
    public class PlanarFace : Face
    {
        public XYZ FaceNormal { get; internal set; } = XYZ.BasisZ;
    }
    public partial class Solid
    {
        /// <summary>The enclosed volume of the closed triangle shell (sum of signed tetrahedra).</summary>
        public double Volume => Math.Abs(FaceList.Where(f => f.Mesh != null).Sum(f => Enumerable.Range(0, f.Mesh.NumTriangles).Sum(i =>
        {
            var t = f.Mesh.get_Triangle(i);
            return t.get_Vertex(0).DotProduct(t.get_Vertex(1).CrossProduct(t.get_Vertex(2))) / 6;
        })));
    }
    public partial class Plane
    {
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            var x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : XYZ.BasisX;
            return new Plane { Origin = origin, XVec = x, YVec = n.CrossProduct(x) };
        }
    }
    public partial class SketchPlane
    {
        public static SketchPlane Create(Document document, Plane plane) =>
            document.Add<SketchPlane>(new Newtonsoft.Json.Linq.JObject { ["name"] = "Sketch Plane", ["origin"] = plane.Origin.ToJson(), ["x"] = plane.XVec.ToJson(), ["y"] = plane.YVec.ToJson() });
    }
}

namespace Autodesk.Revit.UI
{
    public partial class DockablePaneState
    {
        public double MinimumWidth { get; set; }
    }
}
