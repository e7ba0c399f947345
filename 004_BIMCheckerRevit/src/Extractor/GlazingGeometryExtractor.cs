/*
 * Measures the area of glass seen along a given horizontal direction and records it as a
 * Measurement on the element. Geometry is walked recursively through nested instances, keeping
 * only planar faces whose material class is glass and whose normal lies along that direction.
 * Their triangulated vertices are projected in meters onto the vertical plane across the direction
 * and passed to ProjectedTriangleArea.Union. Any unsupported face, a scaling transform, too many
 * triangles, no glass, or a failed union writes a diagnostic parameter instead of a measurement.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Extractor;

internal static class GlazingGeometryExtractor
{
    internal static void Capture(
        Element element,
        ElementInfo info,
        string snapshot,
        XYZ direction,
        string measure)
    {
        // An existing result for this measure id is kept, so repeated calls add nothing.
        if (info.Dimensions.Any(d => d.MeasureId == measure)) return;
        // A non-horizontal or zero-length direction records nothing, not even a diagnostic.
        if (System.Math.Abs(direction.Z) > 1e-6 || direction.GetLength() < 1e-6) return;
        var normal = direction.Normalize();
        // Z cross the normal gives the in-plane horizontal axis: for a normal of (1,0,0) it is
        // (0,1,0), so a point's projected X is its Y coordinate.
        var horizontal = XYZ.BasisZ.CrossProduct(normal).Normalize();
        var triangles = new List<ProjectedTriangleArea.Triangle>();
        var materials = new HashSet<string>();
        var unsupported = false;

        // The transform accumulates nested instance transforms. The unsupported flag is shared by
        // every level, and once set, any area found is discarded.
        void Walk(GeometryElement geometry, Transform transform)
        {
            foreach (var item in geometry)
                switch (item)
                {
                    case GeometryInstance nested:
                        Walk(nested.GetSymbolGeometry(), transform.Multiply(nested.Transform));
                        break;
                    case Solid solid when solid.Volume > 0:
                        foreach (Face face in solid.Faces)
                        {
                            if (element.Document.GetElement(face.MaterialElementId) is not Material material) continue;
                            var materialClass = (material.MaterialClass ?? "").Trim();
                            if (!materialClass.Equals("Glass", System.StringComparison.OrdinalIgnoreCase) && materialClass != "유리") continue;
                            if (face is not PlanarFace planar) { unsupported = true; continue; }
                            // A determinant other than plus or minus one means scaling, which
                            // would distort the area; mirroring is still accepted.
                            if (System.Math.Abs(System.Math.Abs(transform.Determinant) - 1.0) > 1e-6) { unsupported = true; continue; }
                            var faceNormal = transform.OfVector(planar.FaceNormal).Normalize();
                            // The absolute value lets faces on both sides of the glass count; the
                            // union removes their overlap.
                            var alignment = System.Math.Abs(faceNormal.DotProduct(normal));
                            // Faces at right angles to the direction project to zero area and are
                            // skipped.
                            if (alignment < 1e-6) continue; // 정측면이 아닌 돌출면
                            // Alignment between 1e-6 and 0.999999 marks a tilted face, whose
                            // projection would not be its true area.
                            if (alignment < 0.999999) { unsupported = true; continue; } // 곡면·경사면
                            var mesh = face.Triangulate();
                            for (var i = 0; i < mesh.NumTriangles; i++)
                            {
                                var triangle = mesh.get_Triangle(i);
                                triangles.Add(new ProjectedTriangleArea.Triangle
                                {
                                    A = ToPoint(triangle.get_Vertex(0), transform),
                                    B = ToPoint(triangle.get_Vertex(1), transform),
                                    C = ToPoint(triangle.get_Vertex(2), transform)
                                });
                                // Return leaves only the current Walk level; the flag makes the
                                // caller drop the result anyway.
                                if (triangles.Count > 1000) { unsupported = true; return; }
                            }
                            materials.Add(material.Name);
                        }
                        break;
                }
        }
        ProjectedTriangleArea.Point ToPoint(XYZ raw, Transform transform)
        {
            var point = transform.OfPoint(raw);
            // 0.3048 turns internal feet into meters, so a point 10 ft along the axis maps to X =
            // 3.048.
            return new ProjectedTriangleArea.Point { X = point.DotProduct(horizontal) * 0.3048, Y = point.Z * 0.3048 };
        }
        using var options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
        var geometry = element.get_Geometry(options);
        // With no geometry, the method returns without a diagnostic.
        if (geometry is null) return;
        Walk(geometry, Transform.Identity);
        if (unsupported || triangles.Count == 0)
        {
            info.Params["BIMChecker.GlazingDiagnostic"] = unsupported
                ? "곡면·외벽 방향과 다른 면 또는 축척 변환으로 계산 보류"
                : "유리 재료로 분류된 면 없음";
            return;
        }
        var area = ProjectedTriangleArea.Union(triangles);
        // Union returns null when the projected shape is invalid or too complex to compute.
        if (area is null) { info.Params["BIMChecker.GlazingDiagnostic"] = "유리 투영 형상 오류 또는 계산 복잡도 한도 초과"; return; }
        info.Dimensions.Add(new Measurement
        {
            MeasureId = measure, SubjectKey = info.Key.ToString(), Value = area, Unit = "m2",
            Source = MeasurementSource.Geometry, Quality = MeasurementQuality.Validated,
            CalculatorId = "Glazing.TriangleProjectionUnion.Reference", CalculatorVersion = "1.0", SnapshotId = snapshot,
            SourceElementKeys = { info.Key.ToString() },
            Evidence = new JObject
            {
                ["materials"] = new JArray(materials),
                ["projected_triangles"] = triangles.Count,
                ["note"] = "유리 면 삼각망 투영 합집합. 비직사각형·구멍 반영, 앞뒤·복층 중복 제거. 곡선 윤곽은 삼각망 근사. 법정 유효 채광면적 확정값이 아니며 개방면적에 사용하지 않음"
            }
        });
    }
}
