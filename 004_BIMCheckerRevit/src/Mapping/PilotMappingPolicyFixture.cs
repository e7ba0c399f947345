/*
 * Checks the room.area mapping policy against a reference run in two ways. First, a deliberately
 * broken parameter map is tried and then a phase-conditioned copy that carries an approved
 * fallback. Second, the mapping is replaced with a registered computed calculator. The fallback
 * package is saved to a new file and reloaded before checking, so the run uses what was persisted.
 * Both runs must reproduce the reference TEST-ROOM-AREA results for 14 rooms, and the first run is
 * archived.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Mapping;

internal static class PilotMappingPolicyFixture
{
    /// <summary>
    /// reference must contain TEST-ROOM-AREA results for the same 14 rooms. They are matched by
    /// index after sorting by SubjectKey, so with fewer than 14 the indexing throws.
    /// </summary>
    public static object Run(Autodesk.Revit.DB.Document doc, string phase, string folder, CheckRun reference)
    {
        var built = SyntheticSmokePackage.Create();
        var profile = ProfileEditorService.Copy(built.Profiles[0]);
        var area = profile.Maps.Single(m => m.MeasureId == "room.area");
        var computed = ProfileEditorService.Copy(area);
        // The priority-1 map now names a parameter that does not exist, so it yields no mapping.
        // The priority-2 copy keeps the original source and adds a phase condition.
        area.BuiltInParam = null; area.SharedParamGuid = null; area.ParameterName = "__TEST_ONLY_MISSING_AREA__"; area.Priority = 1;
        computed.Priority = 2;
        computed.Condition = new JObject { ["phase"] = phase };
        computed.Fallback = new JObject { ["id"] = "TEST-ONLY-room-area", ["on"] = new JArray("NoMapping") };
        profile.Maps.Add(computed);
        var measure = built.FindMeasure("room.area");
        measure.AllowedFallbacks = new System.Collections.Generic.List<string> { "TEST-ONLY-room-area" };
        var package = ProfileEditorService.CreatePackage(built, profile);
        // A new GUID in the file name keeps SaveNew from colliding with an earlier run's file.
        var path = Path.Combine(folder, "TEST-ONLY-policy-" + Guid.NewGuid().ToString("N") + ".json");
        ProfileEditorService.SaveNew(package, path);
        package = RulePackage.Load(path, true);
        profile = package.Profiles.Single(p => p.Name == profile.Name);
        var context = new ProjectContext { BaseDate = new DateTime(2026, 9, 10), PhaseName = phase, ProfileName = profile.Name };
        var snapshot = RevitExtractor.Extract(doc, phase, profile);
        var run = CheckEngine.Run(package, snapshot, context, new MappedMeasureResolver(), profile);
        var expected = reference.Results.Where(r => r.RuleId == "TEST-ROOM-AREA").OrderBy(r => r.SubjectKey).ToList();
        var actual = run.Results.Where(r => r.RuleId == "TEST-ROOM-AREA").OrderBy(r => r.SubjectKey).ToList();
        // Each result must match the reference's Measured and Status and record exactly two
        // mapping attempts: the missing parameter, then the conditioned map.
        if (actual.Count != 14 || actual.Where((r, i) => r.Measured != expected[i].Measured || r.Status != expected[i].Status ||
            (r.Measurement?.Evidence?["mapping_attempts"] as JArray)?.Count != 2).Any())
            throw new InvalidOperationException("Approved fallback disagrees with actual ROOM area");
        var archive = new RunArchive { Package = package, Run = run, Snapshot = snapshot, Context = context }.Save(folder);
        // This temporary test registers a closed internal calculator.
        var computedProfile = ProfileEditorService.Copy(profile);
        // Both area maps are removed and replaced by a single computed map that uses the room_area
        // formula.
        computedProfile.Maps.RemoveAll(m => m.MeasureId == "room.area");
        computedProfile.Maps.Add(new MeasureMap { MeasureId = "room.area", RevitCategory = "Rooms", ValueKind = "computed", Formula = "room_area" });
        package.FindMeasure("room.area").CalculatorId = "room_area";
        var computedPackage = ProfileEditorService.CreatePackage(package, computedProfile);
        var computedProfileFromPackage = computedPackage.Profiles.Single(p => p.Name == computedProfile.Name);
        var computedRun = CheckEngine.Run(computedPackage, snapshot, context, new MappedMeasureResolver(), computedProfileFromPackage);
        var computedResults = computedRun.Results.Where(r => r.RuleId == "TEST-ROOM-AREA").OrderBy(r => r.SubjectKey).ToList();
        if (computedResults.Count != 14 || computedResults.Where((r, i) =>
            Math.Abs((r.Measured ?? -1) - (expected[i].Measured ?? -2)) > 1e-7 || r.Status != expected[i].Status).Any())
            throw new InvalidOperationException("Registered room calculator disagrees with parameter measurement");
        // equal is reached only after both comparisons pass, because every mismatch throws
        // earlier.
        return new { profile = path, archive, mapped_results = actual.Count, calculated_results = computedResults.Count, equal = true };
    }
}
