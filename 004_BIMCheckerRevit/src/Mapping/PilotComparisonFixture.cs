/*
 * Checks, against a Revit fixture document, that run comparison tells a real fix apart from three
 * look-alikes: missing data, a failed precondition and a deleted element. It requires a
 * before/after pair with at least one Resolved change and takes a failing door-width result from
 * the after run as the target. It then builds three more runs (width measure removed, sprinkler
 * precondition not met, target element deleted) and compares each with the after run, matching on
 * RuleId and SubjectKey. Any unexpected change kind throws. The deletion is committed into the
 * fixture document, so that step comes last.
 */
using Autodesk.Revit.DB;
using BIMChecker.Core.Checkers; using BIMChecker.Core.Extract; using BIMChecker.Core.Measures; using BIMChecker.Core.Results; using BIMChecker.Core.Rules; using BIMChecker.Revit.Extractor; using Newtonsoft.Json.Linq; using System; using System.IO; using System.Linq; using static Autodesk.Revit.DB.Transaction;
namespace BIMChecker.Revit.Mapping
{
    internal static class PilotComparisonFixture
    {
        public static JObject Run(Document fixture, string phase, string folder, RulePackage package, ProjectContext context, CheckRun before, CheckRun after)
        {
            // Only Resolved changes are kept, and their count goes into the returned summary.
            var resolved = RunComparer.Compare(before, after).Where(c => c.Kind == RunChangeKind.Resolved).ToList();
            if (resolved.Count == 0) throw new InvalidOperationException("Fixture needs an actual Fail to Pass transition");
            // First throws if the after run has no failing TEST-DOOR-NOMINAL result, so the
            // fixture must contain a door that fails this rule.
            var target = after.Results.First(r => r.RuleId == "TEST-DOOR-NOMINAL" && r.Status == DisplayStatus.Fail);
            var p = SyntheticSmokePackage.Create();
            var door = p.Profiles[0].Maps.Single(m => m.MeasureId == "door.nominal_width");
            door.BuiltInParam = null; door.ParameterName = "TEST-NONEXISTENT-PARAMETER";
            var missing = RevitExtractor.Extract(fixture, phase, p.Profiles[0]);
            foreach(var d in missing.Doors) d.Dimensions.RemoveAll(d=>d.MeasureId == "door.nominal_width");
            var missingRun = CheckEngine.Run(p, missing, context, new MappedMeasureResolver(null), p.Profiles[0]);
            // Single throws unless exactly one result matches the target's rule and subject.
            var missingResult = missingRun.Results.Single(r => r.RuleId == target.RuleId && r.SubjectKey == target.SubjectKey);
            if (missingResult.Status != DisplayStatus.NoData) throw new InvalidOperationException($"Missing-data fixture produced {missingResult.Status}, expected NoData");
            var missingChange = RunComparer.Compare(after, missingRun).Single(c => c.RuleId == target.RuleId && c.SubjectKey == target.SubjectKey);
            // A Fail followed by NoData must stay NeedsReview and never count as a fix.
            if (missingChange.Kind != RunChangeKind.NeedsReview) throw new InvalidOperationException("NoData was treated as resolved");
            var preconditionPackage = SyntheticSmokePackage.Create();
            preconditionPackage.Rules.Single(r => r.RuleId == target.RuleId).Precondition = new JObject { ["sprinkler"] = true };
            // The sprinkler flag is switched off on a second context rebuilt from JSON, not on
            // context itself, because the deletion run below reuses the caller's context.
            var otherContext = ProjectContext.FromJson(context.ToJson()); otherContext.Sprinkler = false;
            // This run reuses the missing-width snapshot, so the expected NeedsReview note has to
            // come from the unmet precondition.
            var notApplicableRun = CheckEngine.Run(preconditionPackage, missing, otherContext, new MappedMeasureResolver(null), preconditionPackage.Profiles[0]);
            var notApplicable = RunComparer.Compare(after, notApplicableRun).Single(c => c.RuleId == target.RuleId && c.SubjectKey == target.SubjectKey);
            // A rule whose precondition fails must show as NeedsReview with the not-applied note,
            // not as removed or resolved.
            if (notApplicable.Kind != RunChangeKind.NeedsReview || notApplicable.Note?.Contains("미적용") != true) throw new InvalidOperationException("NotApplicable was treated as removed or resolved");
            // Single throws if the target result refers to more than one element. The committed
            // deletion stays in the fixture document after this method returns.
            using (var tx = new Transaction(fixture, "TEST ONLY deleted comparison target"))
            { tx.Start(); fixture.Delete(new ElementId(target.ElementIds.Single())); tx.Commit(); }
            // The deleted-element run uses the caller's package and profile, not the synthetic
            // one, so it can be compared directly with the after run.
            var deletedSnapshot = RevitExtractor.Extract(fixture, phase, package.Profiles[0]);
            var deletedRun = CheckEngine.Run(package, deletedSnapshot, context, new MappedMeasureResolver(null), package.Profiles[0]);
            var deleted = RunComparer.Compare(after, deletedRun).Single(c => c.RuleId == target.RuleId && c.SubjectKey == target.SubjectKey);
            if (deleted.Kind != RunChangeKind.NoLongerObserved) throw new InvalidOperationException("Deletion was treated as resolved");
            // The archive is written under folder, and the path that Save returns is included in
            // the summary.
            var archivePath = new RunArchive { Run = deletedRun, Snapshot = deletedSnapshot, Context = context, Package = package }.Save(folder);
            return new JObject { ["test_only"] = true, ["resolved_count"] = resolved.Count, ["missing_kind"] = missingChange.Kind.ToString(), ["not_applicable_kind"] = notApplicable.Kind.ToString(), ["deleted_kind"] = deleted.Kind.ToString(), ["missing"] = JObject.FromObject(missingChange), ["not_applicable"] = JObject.FromObject(notApplicable), ["deleted"] = JObject.FromObject(deleted), ["deleted_archive"] = archivePath };
        }
}}
