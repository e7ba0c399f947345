/*
 * Builds deliberately faulty Revit rooms inside a transaction group, extracts the model, and
 * verifies that the room diagnostics, usable-space totals and readiness summary all report them.
 * Run adds four temporary rooms while DiagnosticWarnings accepts only the expected room warnings
 * on those rooms. It then runs the check engine, saves an archive, loads the results pane and
 * returns a JSON report. The group rollback comes last because extraction, checking and archiving
 * all read the temporary rooms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Results;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.UI;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Mapping;

internal static class PilotRoomFixture
{
    /// <summary>
    /// Throws InvalidOperationException at the first mismatch, so a returned report means every
    /// expectation held.
    /// </summary>
    public static JObject Run(Document fixture, string phaseName, string folder, RulePackage package, ProjectContext context)
    {
        using TransactionGroup group = new(fixture, "TEST ONLY isolated ROOM diagnostics"); group.Start();
        // Single throws unless exactly one phase has this name, and First throws if the model has
        // no other phase.
        Phase phase = fixture.Phases.Cast<Phase>().Single(p => p.Name == phaseName);
        Phase other = fixture.Phases.Cast<Phase>().First(p => p.Id != phase.Id);
        // The reference room must have positive area, a point location and this phase, because the
        // new rooms are placed relative to its point and level.
        Room existing = new FilteredElementCollector(fixture).OfCategory(BuiltInCategory.OST_Rooms).OfType<Room>()
            .First(r => r.Area>0 && r.Location is LocationPoint && r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId()==phase.Id);
        long unplaced, notEnclosed, excluded, duplicateId; var warnings = new DiagnosticWarnings();
        using (Transaction tx = new(fixture, "TEST ONLY ROOM diagnostic cases"))
        {
            // The preprocessor must be attached before Commit, since Revit raises the room
            // warnings during commit.
            tx.Start(); var failure = tx.GetFailureHandlingOptions(); failure.SetFailuresPreprocessor(warnings); failure.SetClearAfterRollback(true); tx.SetFailureHandlingOptions(failure);
            unplaced=fixture.Create.NewRoom(phase).Id.Value; excluded=fixture.Create.NewRoom(other).Id.Value;
            XYZ p = ((LocationPoint)existing.Location).Point;
            // The room is offset 10000 units in X and Y from the reference point and is expected
            // to be diagnosed as NotEnclosed below.
            notEnclosed=fixture.Create.NewRoom(existing.Level, new UV(p.X+10000, p.Y+10000)).Id.Value;
            // Placing a room at the reference point puts two rooms in one region, so either room
            // may be flagged, which is why the Redundant check accepts either id.
            duplicateId=fixture.Create.NewRoom(existing.Level, new UV(p.X, p.Y)).Id.Value;
            warnings.TargetIds.UnionWith(new[]{existing.Id.Value,unplaced,notEnclosed,duplicateId,excluded});
            if(tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("ROOM diagnostic fixture did not commit");
        }
        ExtractModel snap = RevitExtractor.Extract(fixture, phaseName, package.Profiles[0]);
        var issues = snap.RoomDiagnostics!;
        void ExpectDiagnostic(long id, string code) { if(!issues.Any(d=>d.Key.ElementId==id && d.Code==code)) throw new InvalidOperationException("ROOM diagnostic differs: "+id+"/"+code+": "+string.Join(",", issues.Select(d=>d.Key.ElementId+"/"+d.Code))); }
        ExpectDiagnostic(unplaced,"Unplaced"); ExpectDiagnostic(notEnclosed,"NotEnclosed"); ExpectDiagnostic(excluded,"PhaseExcluded");
        if(!issues.Any(d=>(d.Key.ElementId==existing.Id.Value || d.Key.ElementId==duplicateId) && d.Code=="Redundant")) throw new InvalidOperationException("Redundant ROOM not diagnosed");
        // Keys are compared by their string form, so any diagnosed room still counted among usable
        // rooms fails the run.
        if(snap.Rooms.Any(r=>issues.Any(d=>d.Key.ToString()==r.Key.ToString()))) throw new InvalidOperationException("Invalid ROOM included in usable space totals");
        CheckRun run=BIMChecker.Core.Checkers.CheckEngine.Run(package,snap,context,new MappedMeasureResolver(null),package.Profiles[0]);
        string readiness=ReadinessSummary.Build(run,package);
        // Each label must appear somewhere in the summary text.
        foreach(string text in new[]{"미배치","미폐합","중복 영역","공정 제외"}) if(!readiness.Contains(text)) throw new InvalidOperationException("ROOM diagnostic summary missing: "+text);
        string archive=new RunArchive{Run=run,Snapshot=snap,Context=context,Package=package}.Save(folder); ResultsPane.Instance?.Load(run,package,"[시험 복사본·ROOM 진단] "+fixture.Title,archive);
        // Rolling back the group also undoes the inner transaction that was already committed.
        if(group.RollBack() != TransactionStatus.RolledBack) throw new InvalidOperationException("ROOM diagnostic fixture rollback failed");
        return new JObject { ["test_only"]=true, ["valid_room_count"]=snap.Rooms.Count, ["diagnostic_changes_rolled_back"]=true, ["captured_test_warnings"]=warnings.Evidence, ["issues"]=JArray.FromObject(issues), ["readiness"]=readiness, ["archive_path"]=archive };
    }
    private sealed class DiagnosticWarnings:IFailuresPreprocessor
    {
        public HashSet<long> TargetIds{get;}=new(); public JArray Evidence{get;}=new();
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            var messages=accessor.GetFailureMessages();
            // A message is expected only if its definition is one of the four room region or
            // enclosure failures.
            foreach(var m in messages){var id=m.GetFailureDefinitionId(); var ids=m.GetFailingElementIds(); bool expected=id==BuiltInFailures.RoomFailures.RoomsInSameRegionRooms||id==BuiltInFailures.RoomFailures.RoomNotEnclosedRooms||id==BuiltInFailures.RoomFailures.RoomsInSameRegion||id==BuiltInFailures.RoomFailures.RoomNotEnclosed;
             Evidence.Add(new JObject{["description"]=m.GetDescriptionText(),["failure_id"]=id.Guid.ToString(),["severity"]=m.GetSeverity().ToString(),["element_ids"]=new JArray(ids.Select(e=>e.Value)),["expected"]=expected});
             // One unexpected, non-warning, element-less or foreign-element message rolls back the
             // whole transaction, which makes the commit check throw. Evidence still keeps the
             // messages recorded before that point.
             if(!expected || m.GetSeverity()!=FailureSeverity.Warning || ids.Count==0 || ids.Any(e=>!TargetIds.Contains(e.Value))) return FailureProcessingResult.ProceedWithRollBack;}
            // Warnings are deleted only after every message passed, so the commit succeeds.
            foreach(var m in messages) accessor.DeleteWarning(m);
            return FailureProcessingResult.Continue;
        }
    }
}
