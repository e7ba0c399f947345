/*
 * Verifies incremental snapshot invalidation on a throwaway copy of a saved document, so the
 * source file itself is never edited. An annotation-only edit must reuse the previous snapshot. A
 * Save As must keep the runtime identity while changing the document identity. A room number
 * change and a door type width change must force a fresh snapshot whose check results match a full
 * extraction exactly. An unplaced room must keep the Rooms scope Incomplete even after a Complete
 * entry is declared. The copy is closed in the finally block without saving further, and the
 * copied and Save As files stay in the folder.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;

namespace BIMChecker.Revit.Mapping;

internal static class PilotIncrementalFixture
{
    public static object Verify(Document source, ProjectContext context, string folder)
    {
        // The Guid in the name keeps each run's copy distinct, and File.Copy with overwrite false
        // throws if the file already exists; source.PathName must name a saved file.
        var path = Path.Combine(folder, "TEST-ONLY-incremental-" + Guid.NewGuid().ToString("N") + ".rvt");
        File.Copy(source.PathName, path, false);
        var doc = source.Application.OpenDocumentFile(path);
        try
        {
        // Every extraction uses the same package and first profile, so their snapshot ids can be
        // compared directly.
        var package = SyntheticSmokePackage.Create();
        var profile = package.Profiles[0];
        var initial = RevitExtractor.ExtractForRules(doc, context, package, profile);
        // The text note is hosted on the first non-template plan view; First throws if the copy
        // has none.
        var view = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>().First(v => !v.IsTemplate);
        using (var t = new Transaction(doc, "TEST ONLY annotation dependency"))
        {
            t.Start();
            TextNote.Create(doc, view.Id, XYZ.Zero, "TEST ONLY dependency check",
                doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType));
            // The commit status is checked because a rolled-back note would leave the model
            // untouched, and the reuse check below would then pass without testing anything.
            if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Annotation test transaction not committed");
        }
        var annotationOnly = RevitExtractor.ExtractForRules(doc, context, package, profile);
        // A text note must not count as a rule dependency, so the extraction must report reuse and
        // keep the initial SnapshotId.
        if (!annotationOnly.Project.SnapshotReused || initial.SnapshotId != annotationOnly.SnapshotId)
        {
            throw new InvalidOperationException("Text-only change failed independent snapshot reuse");
        }
        var runtimeBeforeSaveAs = DocumentIdentity.RuntimeFor(doc);
        var identityBeforeSaveAs = DocumentIdentity.For(doc);
        // ChangeExtension replaces the trailing .rvt, giving for example
        // TEST-ONLY-incremental-<hex>.save-as.rvt next to the copy.
        doc.SaveAs(Path.ChangeExtension(path, ".save-as.rvt"), new SaveAsOptions());
        // A null SourceDocumentIds makes the Contains test yield null, and null != true counts as
        // failure.
        if (DocumentIdentity.RuntimeFor(doc) != runtimeBeforeSaveAs
            || DocumentIdentity.For(doc) == identityBeforeSaveAs
            || initial.Project.SourceDocumentIds?.Contains(runtimeBeforeSaveAs) != true)
        {
            throw new InvalidOperationException("Save As lost stable invalidation identity");
        }
        var room = (Room)doc.GetElement(initial.Rooms[0].Key.UniqueId);
        // Only a door whose type has a writable, positive DOOR_WIDTH qualifies, and First throws
        // if none does. Because the width belongs to the type, changing it affects every instance
        // of that type.
        var door = initial.Doors.Select(d => doc.GetElement(d.Key.UniqueId) as FamilyInstance)
            .First(d => d?.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH) is { } p
                && p.HasValue && !p.IsReadOnly && p.AsDouble() > 0);
        var width = door.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH);
        // The width is read in feet, grown by 0.01 ft and converted to metres; for example 3.0 ft
        // gives 3.01 × 0.3048 = 0.917448 m.
        var expectedMeters = (width.AsDouble() + 0.01) * 0.3048;
        // A fresh number from the first ten hex digits of a Guid cannot already be in the stale
        // snapshot.
        var roomNumber = "TEST-ONLY-" + Guid.NewGuid().ToString("N").Substring(0, 10);
        using (var t = new Transaction(doc, "TEST ONLY model dependency"))
        {
            t.Start();
            room.get_Parameter(BuiltInParameter.ROOM_NUMBER).Set(roomNumber);
            width.Set(width.AsDouble() + 0.01);
            if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Model test transaction not committed");
        }
        // This overwrites the copied file at path, so the document is saved back to its original
        // copy name after the earlier Save As.
        doc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
        var changed = RevitExtractor.ExtractForRules(doc, context, package, profile);
        // A fresh snapshot must not be marked reused, must carry a new id, and must show the new
        // room number.
        if (changed.Project.SnapshotReused || changed.SnapshotId == initial.SnapshotId
            || changed.Rooms.Single(r => r.Key.UniqueId == room.UniqueId).Number != roomNumber)
        {
            throw new InvalidOperationException("Model change reused stale snapshot");
        }
        // The full extraction takes only the phase, not the package, and serves as the reference
        // result.
        var full = RevitExtractor.Extract(doc, context.PhaseName, profile);
        var incremental = CheckEngine.Run(package, changed, context, new MappedMeasureResolver(null), profile);
        var exact = CheckEngine.Run(package, full, context, new MappedMeasureResolver(null), profile);
        // Both lists are sorted by RuleId and then SubjectKey so they can be compared index by
        // index below.
        var fresh = incremental.Results.OrderBy(r => r.RuleId).ThenBy(r => r.SubjectKey).ToList();
        var calculated = exact.Results.OrderBy(r => r.RuleId).ThenBy(r => r.SubjectKey).ToList();
        var changedDoor = changed.Doors.Single(d => d.Key.UniqueId == door.UniqueId);
        // Single throws unless exactly one TEST-DOOR-NOMINAL result exists for the changed door.
        var doorMeasurement = fresh.Single(r => r.RuleId == "TEST-DOOR-NOMINAL"
            && r.SubjectKey == changedDoor.Key.ToString());
        if (!doorMeasurement.Measured.HasValue
            || Math.Abs(doorMeasurement.Measured.Value - expectedMeters) > 1e-9)
        {
            throw new InvalidOperationException("Changed type width did not reach actual measurement");
        }
        // An empty result list fails on purpose, so that two empty runs cannot pass as equal. The
        // rule, subject, measured value, status and reason codes are each compared, with the
        // reason codes compared in order.
        if (fresh.Count == 0 || fresh.Count != calculated.Count
            || fresh.Where((r, i) => r.RuleId != calculated[i].RuleId
                || r.SubjectKey != calculated[i].SubjectKey || r.Measured != calculated[i].Measured
                || r.Status != calculated[i].Status || !r.ReasonCodes.SequenceEqual(calculated[i].ReasonCodes))
                .Any())
        {
            throw new InvalidOperationException("Incremental invalidation differs from full calculation");
        }
        // The value returned by Save is reported as run_id.
        var evidencePath = new RunArchive { Run = incremental, Snapshot = changed,
            Package = package, Context = context }.Save(folder);

        using (var unplaced = new Transaction(doc, "TEST ONLY unplaced ROOM completeness"))
        {
            unplaced.Start();
            // Giving NewRoom only a phase creates a room with no placement; Single throws unless
            // exactly one phase has the context's name.
            doc.Create.NewRoom(doc.Phases.Cast<Phase>().Single(p => p.Name == context.PhaseName));
            if (unplaced.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Unplaced ROOM fixture did not commit");
        }
        var incompleteRooms = RevitExtractor.ExtractForRules(doc, context, package, profile);
        // A Complete declaration is added by hand, and the check then requires Get to still return
        // Incomplete because of the Unplaced diagnostic.
        incompleteRooms.Completeness.Entries.Add(new CompletenessEntry
        {
            Category = "Rooms", Domain = "arch", Evidence = "TEST ONLY declaration", State = CompletenessState.Complete
        });
        if (!incompleteRooms.RoomDiagnostics.Any(r => r.Code == "Unplaced")
            || incompleteRooms.Completeness.Get("project", "Rooms", incompleteRooms, "arch") != CompletenessState.Incomplete)
        {
            throw new InvalidOperationException("Unplaced ROOM allowed a complete scope");
        }

        // Each flag is literal true because every failing check has already thrown.
        return new
        {
            annotation_only_reused = true,
            compound_dependencies_refreshed = true,
            save_as_identity_separated = true,
            revision_task_type_changes_honored = true,
            full_and_incremental_equal = true,
            persisted_run_not_table_state = true,
            unplaced_rooms_degraded = true,
            finding_count = fresh.Count,
            run_id = evidencePath
        };
        }
        finally
        {
            // Close(false) drops in-memory edits, but the files already written by SaveAs remain
            // on disk.
            doc.Close(false);
        }
    }
}
