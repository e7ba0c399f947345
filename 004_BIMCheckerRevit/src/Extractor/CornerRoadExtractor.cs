/*
 * Reads up to four corner-road definitions from project information parameters and turns each into
 * two road rays that meet at one shared endpoint, in meters. Capture walks the suffixes "", "2",
 * "3" and "4". For each, CaptureCorner resolves two string parameters to model lines by unique ID,
 * reads two length widths, and finds the endpoint the lines share in plan. Problems go into the
 * record's Issues list instead of being thrown, so a partly invalid corner is still returned and
 * can be reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;

namespace BIMChecker.Revit.Extractor;

internal static class CornerRoadExtractor
{
    internal static void Capture(Document document, ExtractModel model)
    {
        var project = model.ProjectQuantities;
        if (project == null) return;
        // The first corner has no suffix, so its parameters are named "BIMChecker_CornerRoadA" and
        // so on; corners 2 to 4 append their number to every name.
        for (int i = 1; i <= 4; i++)
        {
            var data = CaptureCorner(document, project, i == 1 ? "" : i.ToString());
            if (data == null) continue;
            // Only the unsuffixed corner can fill CornerRoad. Every other corner, or the first one
            // when CornerRoad is already set, goes to the lazily created AdditionalCornerRoads
            // list.
            if (project.CornerRoad == null && i == 1) project.CornerRoad = data;
            else (project.AdditionalCornerRoads ??= new()).Add(data);
        }
    }

    private static CornerRoadData? CaptureCorner(Document document, ProjectQuantityInfo project, string suffix)
    {
        var source = document.ProjectInformation;
        var data = new CornerRoadData();
        Pt Convert(XYZ p) => new()
        {
            X = UnitUtils.ConvertFromInternalUnits(p.X, UnitTypeId.Meters),
            Y = UnitUtils.ConvertFromInternalUnits(p.Y, UnitTypeId.Meters),
            Z = UnitUtils.ConvertFromInternalUnits(p.Z, UnitTypeId.Meters),
        };
        string? readRef(string name)
        {
            var ps = source.GetParameters(name).Where(p => p.HasValue).ToList();
            if (ps.Count == 0) return null;
            // Any valued duplicate or non-text parameter counts as a conflict. The conflict is
            // recorded, and the record survives the empty-key check below.
            if (ps.Count != 1 || ps[0].StorageType != StorageType.String) { data.Issues.Add("CornerReferenceConflict:" + name); return null; }
            return ps[0].AsString();
        }
        double readWidth(string name)
        {
            var ps = source.GetParameters(name).Where(p => p.HasValue).ToList();
            // A width must be exactly one valued Double parameter with the Length spec. Anything
            // else records an issue and yields NaN, which later checks can detect.
            if (ps.Count != 1 || ps[0].StorageType != StorageType.Double || ps[0].Definition.GetDataType() != SpecTypeId.Length) { data.Issues.Add("CornerRoadWidthMissingOrInvalid:" + name); return double.NaN; }
            return UnitUtils.ConvertFromInternalUnits(ps[0].AsDouble(), UnitTypeId.Meters);
        }
        ModelCurve? reference(string? key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            Element? element;
            try { element = document.GetElement(key); }
            catch (ArgumentException) { return null; }
            // Only a bound straight model line that is not in a secondary design option qualifies
            // as a ray.
            if (element is not ModelCurve curve || curve.GeometryCurve is not Line line || !line.IsBound || (curve.DesignOption != null && !curve.DesignOption.IsPrimary)) return null;
            data.SourceKeys.Add(new ElementKey { DocumentId = project.Key.DocumentId, UniqueId = curve.UniqueId }.ToString());
            return curve;
        }
        string? keyA = readRef("BIMChecker_CornerRoadA" + suffix), keyB = readRef("BIMChecker_CornerRoadB" + suffix);
        // Returns null only when neither key is set and nothing was wrong. A conflict alone still
        // produces a record that carries its issue.
        if (string.IsNullOrWhiteSpace(keyA) && string.IsNullOrWhiteSpace(keyB) && data.Issues.Count == 0) return null;
        var a = reference(keyA); var b = reference(keyB);
        // Widths are read only after both rays resolve to two different elements, so width issues
        // are never reported for a corner without valid rays.
        if (a == null || b == null || a.Id == b.Id) { data.Issues.Add("TwoDistinctCornerRoadRaysRequired"); return data; }
        data.WidthA = readWidth("BIMChecker_CornerRoadWidthA" + suffix);
        data.WidthB = readWidth("BIMChecker_CornerRoadWidthB" + suffix);
        var a0 = Convert(a.GeometryCurve.GetEndPoint(0)); var a1 = Convert(a.GeometryCurve.GetEndPoint(1));
        var b0 = Convert(b.GeometryCurve.GetEndPoint(0)); var b1 = Convert(b.GeometryCurve.GetEndPoint(1));
        var shared = new List<(int i, int j)>();
        var endpointsA = new[] { a0, a1 }; var endpointsB = new[] { b0, b1 };
        // Endpoints are matched in plan only, on X and Y within 1e-6 m, and Z is ignored. For
        // example, A (0,0)-(10,0) and B (0,0)-(0,5) give shared = [(0,0)].
        for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) if (System.Math.Abs(endpointsA[i].X - endpointsB[j].X) < 1e-6 && System.Math.Abs(endpointsA[i].Y - endpointsB[j].Y) < 1e-6) shared.Add((i, j));
        // Zero matches means the lines do not touch. Two matches means both ends coincide, as with
        // a reversed duplicate line.
        if (shared.Count != 1) { data.Issues.Add("CornerRaysMustShareExactlyOneEndpoint"); return data; }
        var s = shared[0];
        // The corner takes A's matching point, including its Z. Each ray is represented by its far
        // endpoint, which is (10,0) and (0,5) in the example above.
        data.Intersection = endpointsA[s.i];
        data.RoadRayA = endpointsA[1 - s.i];
        data.RoadRayB = endpointsB[1 - s.j];
        return data;
    }
}
