/*
 * Checks, for five length measures, that extracting only the fields one measure needs gives the
 * same findings as a full extraction. For each measure it builds a one-rule test package, extracts
 * a partial snapshot, and runs CheckEngine on both that snapshot and the given full one, comparing
 * the results row by row. It also checks which native geometry and relation data the partial
 * snapshot kept, and that the field manifest survives an archive save and reload. Any mismatch
 * throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;

namespace BIMChecker.Revit.Mapping;

/// <summary>TEST-ONLY: same pack must produce identical findings via full and one-measure extraction.</summary>
internal static class PilotExtractionFieldsFixture
{
    public static object Verify(Autodesk.Revit.DB.Document document, BIMChecker.Core.Extract.ExtractModel full,
        ProjectContext context, string folder)
    {
        var checks = 0;
        var archives = new List<string>();
        // Four element-scoped measures on rooms and stairs, and one project-scoped measure; the
        // Project category sets the project scope below.
        foreach (var (measure, category) in new[]
        {
            ("room.height", "Rooms"), ("stair.clear_width", "Stairs"), ("stair.riser_height", "Stairs"),
            ("stair.tread_depth", "Stairs"), ("building.height", "Project")
        })
        {
            var package = new RulePackage { PackageId = "TEST-ONLY-fields-" + measure };
            package.Measures.Add(new MeasureDefinition
            {
                MeasureId = measure, Status = "verified", TargetCategory = category,
                Scope = category == "Project" ? "project" : "element", ValueType = "length", CanonicalUnit = "m"
            });
            package.Rules.Add(new RuleDefinition
            {
                RuleId = "TEST-ONLY-" + measure, MeasureId = measure, Status = "verified",
                SourceType = "test", Operator = ">=", Threshold = 0.1, Unit = "m"
            });
            var partial = RevitExtractor.ExtractForRules(document, context, package, null);
            var a = CheckEngine.Run(package, full, context, new BuiltInMeasureResolver());
            var b = CheckEngine.Run(package, partial, context, new BuiltInMeasureResolver());
            // Both lists are sorted by SubjectKey so that rows can be paired by index.
            var left = a.Results.OrderBy(r => r.SubjectKey).ToList();
            var right = b.Results.OrderBy(r => r.SubjectKey).ToList();
            // An empty full run also fails, so a measure that matches nothing cannot pass. Paired
            // rows must agree on subject, exact measured value, status and reason-code order.
            if (left.Count == 0 || left.Count != right.Count || left.Where((r, i) =>
                r.SubjectKey != right[i].SubjectKey || r.Measured != right[i].Measured || r.Status != right[i].Status
                || !r.ReasonCodes.SequenceEqual(right[i].ReasonCodes)).Any())
                throw new InvalidOperationException("Native field plan changed results: " + measure);
            var usesGeometry = measure == "building.height";
            // Building height must keep spatial geometry and relations with a null manifest. The
            // other measures must have no stair runs, landings, level keys, room boundaries,
            // perimeter or area, and both flags false.
            if (usesGeometry)
            {
                if (partial.SpatialGeometry == null || partial.Project.RelationsIncluded != true
                    || partial.Project.ExtractedMeasures != null)
                    throw new InvalidOperationException("Building height omitted required finish geometry");
            }
            else if (partial.Stairs.Any(s => s.Runs.Count > 0 || s.LandingKeys.Count > 0 || s.BaseLevelKey != null
                        || s.TopLevelKey != null)
                    || partial.Rooms.Any(r => r.Boundary.Count > 0 || r.Perimeter != 0 || r.Area != 0)
                    || partial.Project.RelationsIncluded != false || partial.Project.LevelsIncluded != false)
                throw new InvalidOperationException("Unused native geometry/relations retained: " + measure);
            checks += right.Count;
            var path = new RunArchive { Run = b, Snapshot = partial, Context = context, Package = package }.Save(folder);
            var loaded = RunArchive.Load(path).Snapshot.Project.ExtractedMeasures;
            // The geometry case needs a null manifest after reload; the others need exactly their
            // own measure id.
            if (usesGeometry ? loaded != null : loaded == null || !loaded.SequenceEqual(new[] { measure }))
                throw new InvalidOperationException("Partial field manifest lost on archive reload");
            archives.Add(path);
        }
        // The counts and flags are literals; reaching this line means every check in the loop
        // passed.
        return new { ok = true, cases = 5, compared_checks = checks, identical = true,
            partial_field_cases = 4, geometry_field_cases = 1, unused_native_fields_omitted = true,
            archive_partial_fields_valid = true, archives };
    }
}
