/*
 * Cross-checks extracted stair data against the live Revit document and throws
 * InvalidOperationException at the first mismatch instead of returning a failed result. For each
 * extracted stair it reloads the source Stairs element and compares base and top levels and run
 * and landing counts. It then compares each run's width, elevations, parent key and path kind, and
 * each landing's walking-surface triangles. Finally it builds the stair–floor graph and requires
 * that no egress connectivity is certified. Only when every check passes does it return an
 * anonymous summary of counts.
 */
using Autodesk.Revit.DB.Architecture;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Spatial;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BIMChecker.Revit.Mapping;

/// <summary>Reference-model stair topology/walking-space oracle.</summary>
internal static class PilotStairFixture
{
    public static object Verify(Autodesk.Revit.DB.Document document, ExtractModel model)
    {
        int runCount = 0, pathPointCount = 0, walkingTriangleCount = 0;
        // An empty stair list fails here, so the checks below can never pass over zero stairs.
        if (model.Stairs.Count == 0) throw new InvalidOperationException("Stair fixture has no stairs");
        foreach (var stair in model.Stairs)
        {
            var source = document.GetElement(stair.Key.UniqueId) as Stairs ?? throw new InvalidOperationException("Stair source missing");
            // Resolves a level parameter to that level's UniqueId; a missing parameter falls back
            // to InvalidElementId, so the comparison below sees null rather than throwing.
            string LevelUniqueId(Autodesk.Revit.DB.BuiltInParameter parameter) => document.GetElement(source.get_Parameter(parameter)?.AsElementId() ?? Autodesk.Revit.DB.ElementId.InvalidElementId)?.UniqueId;
            if (stair.BaseLevelKey?.UniqueId != LevelUniqueId(Autodesk.Revit.DB.BuiltInParameter.STAIRS_BASE_LEVEL_PARAM) || stair.TopLevelKey?.UniqueId != LevelUniqueId(Autodesk.Revit.DB.BuiltInParameter.STAIRS_TOP_LEVEL_PARAM) ||
                stair.Runs.Count != source.GetStairsRuns().Count || stair.LandingKeys.Count != source.GetStairsLandings().Count) throw new InvalidOperationException("Stair source topology differs");
            foreach (var run in stair.Runs)
            {
                if (document.GetElement(run.Key.UniqueId) is not StairsRun sourceRun) throw new InvalidOperationException("Run missing");
                // Width goes through UnitUtils while elevations are multiplied by 0.3048 to turn
                // Revit's internal feet into metres; for example, BaseElevation 10 ft must match
                // an extracted 3.048 m within 1e-9.
                if (Math.Abs(run.Width - Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(sourceRun.ActualRunWidth, Autodesk.Revit.DB.UnitTypeId.Meters)) > 1e-09 ||
                    Math.Abs(run.BaseOffset - sourceRun.BaseElevation * 0.3048) > 1e-09 || Math.Abs(run.TopOffset - sourceRun.TopElevation * 0.3048) > 1e-09 ||
                    run.ParentStairKey.ToString() != stair.Key.ToString() || run.PathKind != "projected_on_stair_base_plane") throw new InvalidOperationException("Run width/offset/frame differs");
                runCount++; pathPointCount += run.ProjectedPath.Count;
            }
            foreach (var id in source.GetStairsLandings())
            {
                var landing = (StairsLanding)document.GetElement(id);
                // Triangles belong to this landing when their key is the stair's key and their
                // part key ends in "/" plus the landing's UniqueId; missing spatial data yields an
                // empty list, which then fails.
                var triangles = (model.SpatialGeometry?.FinishSurfaces?.Where(f => f.Key == stair.Key.ToString() && f.PartKey?.EndsWith("/" + landing.UniqueId) == true).ToList()) ?? new List<FinishTriangle>();
                // Expected walking height is stair base plus landing base, converted to metres:
                // with a stair base of 0 ft and a landing base of 5 ft, every triangle must report
                // 1.524 m within 1e-7.
                if (triangles.Count == 0 || triangles.Any(f => f.PartKind != "StairsLanding" || f.WalkingElevation is null || Math.Abs(f.WalkingElevation!.Value - (source.BaseElevation + landing.BaseElevation) * 0.3048) > 1e-07)) throw new InvalidOperationException("Landing walking elevation/provenance differs from Revit API");
                walkingTriangleCount += triangles.Count;
            }
        }
        var graph = StairFloorGraph.Build(model);
        // Passing requires an unset independent-egress count and a traversal state of "Unknown" on
        // every reference, so extraction alone never counts as proven egress.
        if (graph.IndependentEgressCount is not null || graph.References.Any(r => r.TraversalState != "Unknown")) throw new InvalidOperationException("Model refs certified egress connectivity");
        return new { pass = true, stair_count = model.Stairs.Count, run_count = runCount, projected_path_points = pathPointCount, landing_triangles = walkingTriangleCount, stair_floor_references = graph.References.Count, stair_floor_models = graph.ModelAssemblyCount, unknown_not_counted_as_egress = true };
    }
}
