/*
 * Runs an end-to-end smoke check of extraction, rule checking, mapping edits, archives, manual
 * review and the results pane against one sample Revit model. It throws InvalidOperationException
 * at the first expectation that does not hold, and otherwise returns a JSON report. RunSmoke
 * guards the active document and hands off to Smoke. Smoke first extracts a full snapshot and runs
 * the engine. That baseline run is what the later variants (saved mapping, planned extraction,
 * threshold copy, interval resolver) must match or must deliberately differ from. Archives and
 * diagnostics go to a per-user local application data folder, and the results pane must already
 * exist.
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
using BIMChecker.Core.Reports;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.Storage;
using BIMChecker.Revit.UI;

namespace BIMChecker.Revit.Mapping;

/// <summary>
/// Diagnostic entry points; the only state is what Smoke writes to disk and loads into the shared
/// ResultsPane.
/// </summary>
public static class PilotDiagnostics
{
    /// <summary>
    /// Passes the arguments straight to CandidateScanner and serializes its result with default
    /// Json.NET settings.
    /// </summary>
    public static string ScanCandidates(Document document, string category, string phaseName)
    {
        return Newtonsoft.Json.JsonConvert.SerializeObject(CandidateScanner.Scan(document, category, phaseName));
    }

    public static string RunSmoke(UIApplication app, string phaseName)
    {
        var doc = app.ActiveUIDocument.Document;
        // The title must match exactly, because the rule IDs and the expected count of 14 rooms
        // below hold only for that sample model.
        if (doc.Title != "basic_sample2") throw new InvalidOperationException("Smoke test is restricted to basic_sample2");
        return Smoke(app, doc, phaseName);
    }

    // The smoke run drives WPF windows and the results pane: it stands in a method of its own, so
    // the model check above runs where WPF cannot be loaded.
    private static string Smoke(UIApplication app, Document doc, string phaseName)
    {
        // The phase name must match exactly. SingleOrDefault also throws if two phases share the
        // name, and no match becomes ArgumentException.
        var phase = doc.Phases.Cast<Phase>().SingleOrDefault(p => p.Name == phaseName)
                    ?? throw new ArgumentException("Exact phase required");
        var package = SyntheticSmokePackage.Create();
        // The profile is the package's first; every extraction and run below uses it unless a copy
        // is made.
        var profile = package.Profiles[0];
        var estimate = ProjectEstimator.Estimate(doc, phaseName);
        // The stored context is only echoed in the report; checking uses the fresh context built
        // next.
        var storedContext = ProjectContextStore.Load(doc);
        // The fixed BaseDate keeps the context identical for every run in this method.
        var context = new ProjectContext
        {
            BaseDate = new DateTime(2026, 9, 10), PhaseName = phaseName,
            ProfileName = profile.Name, Note = package.Note,
        };
        // This full snapshot and the baseline run are reused by most later steps and fixtures.
        var snapshot = RevitExtractor.Extract(doc, phaseName, profile);
        bool missingRejected = false;
        // The check passes only when the extractor rejects an unknown phase with ArgumentException
        // naming phaseName; any other exception propagates and aborts the smoke run.
        try { RevitExtractor.Extract(doc, "__TEST_ONLY_NONEXISTENT_PHASE__", profile); }
        catch (ArgumentException ex) when (ex.ParamName == "phaseName") { missingRejected = true; }
        if (!missingRejected) throw new InvalidOperationException("Missing phase silently used another phase");
        var run = CheckEngine.Run(package, snapshot, context, new MappedMeasureResolver(), profile);
        // These counts are read straight from Revit and only reported; nothing compares them with
        // the engine results.
        var counts = new Newtonsoft.Json.Linq.JArray();
        // Count exact fields independently instead of reading checker output.
        foreach (var room in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().Cast<Room>())
            if (room.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() == phase.Id && room.Area > 0 &&
                (room.DesignOption == null || room.DesignOption.IsPrimary))
                counts.Add(new Newtonsoft.Json.Linq.JObject { ["category"] = "Rooms", ["id"] = room.Id.Value, ["value"] = UnitUtils.ConvertFromInternalUnits(room.Area, UnitTypeId.SquareMeters) });
        // OfType keeps only FamilyInstance doors, so other door elements are skipped rather than
        // failing the cast.
        foreach (var door in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().OfType<FamilyInstance>())
        {
            bool primary = door.DesignOption == null || door.DesignOption.IsPrimary;
            // A door counts only if it has phases and is New or Existing in this phase; any other
            // status excludes it.
            bool phaseClaims = door.HasPhases() && door.GetPhaseStatus(phase.Id) is ElementOnPhaseStatus.New or ElementOnPhaseStatus.Existing;
            // Width is read from the door type, not the instance, and converted to meters; value
            // is null whenever has_value is false.
            if (primary && phaseClaims) counts.Add(new Newtonsoft.Json.Linq.JObject { ["category"] = "Doors", ["id"] = door.Id.Value,
                ["has_value"] = door.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH)?.HasValue ?? false,
                ["value"] = door.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH)?.HasValue == true ? UnitUtils.ConvertFromInternalUnits(door.Symbol.get_Parameter(BuiltInParameter.DOOR_WIDTH).AsDouble(), UnitTypeId.Meters) : null });
        }
        // The archive is built now but saved only after the mapping round trip succeeds.
        var archive = new RunArchive { Run = run, Snapshot = snapshot, Context = context, Package = package };
        var diagnosticDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarneviaRevitPilot", "law-smoke-tests");
        Directory.CreateDirectory(diagnosticDirectory);
        var modelFixture = PilotMitetraModelFixture.Verify(doc, diagnosticDirectory);
        // The 32-hex-digit GUID makes each mapping file unique, so repeated smoke runs never
        // overwrite one another.
        var path = Path.Combine(diagnosticDirectory, "TEST-ONLY-mapping-" + Guid.NewGuid().ToString("N") + ".json");
        // The window's candidate source is a callback bound to this document and phase.
        var window = new MappingEditorWindow(package, profile, category => CandidateScanner.Scan(doc, category, phaseName));
        // Saves the mapping of room.area to ROOM_AREA into the package file at path.
        window.VerifyCandidateSaveForTest("room.area", "ROOM_AREA", path);
        // Reloading with checksum verification makes a save with an inconsistent checksum fail
        // here.
        var reloaded = RulePackage.Load(path, verifyChecksum: true);
        var editedProfile = reloaded.Profiles.Single(p => p.Name == profile.Name);
        var revised = RevitExtractor.Extract(doc, phaseName, editedProfile);
        var revisedRun = CheckEngine.Run(reloaded, revised, context, new MappedMeasureResolver(), editedProfile);
        var actualRooms = revisedRun.Results.Where(r => r.RuleId == "TEST-ROOM-AREA").OrderBy(r => r.SubjectKey).ToList();
        var fullRooms = run.Results.Where(r => r.RuleId == "TEST-ROOM-AREA").OrderBy(r => r.SubjectKey).ToList();
        // Both lists are sorted by SubjectKey and compared pairwise on Measured and Status. An
        // empty baseline also fails, so the check cannot pass with no rooms; 14 baseline rooms
        // against 13 reloaded ones fails on the count.
        if (fullRooms.Count == 0 || fullRooms.Count != actualRooms.Count || fullRooms.Where((r, i) => r.Measured != actualRooms[i].Measured || r.Status != actualRooms[i].Status).Any())
            throw new InvalidOperationException("Saved mapping changed room measurements");
        var archivePath = archive.Save(diagnosticDirectory);
        // Planned extraction pulls only what the package's rules need for this profile, unlike the
        // full Extract above.
        var plannedSnapshot = RevitExtractor.ExtractForRules(doc, context, package, profile);
        var plannedRun = CheckEngine.Run(package, plannedSnapshot, context, new MappedMeasureResolver(), profile);
        var plannedResults = plannedRun.Results.OrderBy(r => r.RuleId).ThenBy(r => r.SubjectKey).ToList();
        var fullResults = run.Results.OrderBy(r => r.RuleId).ThenBy(r => r.SubjectKey).ToList();
        // Planned results must equal the full run in order, status, measurement, data state and
        // reason codes. The planned snapshot must also hold no walls, no windows and no room
        // boundaries.
        if (plannedResults.Count != fullResults.Count || plannedResults.Where((r, i) =>
                r.RuleId != fullResults[i].RuleId || r.SubjectKey != fullResults[i].SubjectKey ||
                r.Status != fullResults[i].Status || r.Measured != fullResults[i].Measured ||
                r.DataState != fullResults[i].DataState || !r.ReasonCodes.SequenceEqual(fullResults[i].ReasonCodes)).Any() ||
            plannedSnapshot.Walls.Count != 0 || plannedSnapshot.Windows.Count != 0 ||
            plannedSnapshot.Rooms.Any(r => r.Boundary.Count > 0))
            throw new InvalidOperationException("Planned extraction changed results or retained unused geometry");
        var plannedArchive = new RunArchive { Run = plannedRun, Snapshot = plannedSnapshot, Package = package, Context = context };
        var plannedPath = plannedArchive.Save(diagnosticDirectory);
        // Working on a copy keeps the baseline package unchanged for the later runs.
        var thresholdPackage = ProfileEditorService.Copy(package);
        // Only the threshold changes, and every TEST-ROOM-AREA result must then Fail. This shows
        // the verdicts are recomputed while extraction is skipped.
        thresholdPackage.Rules.Single(rule => rule.RuleId == "TEST-ROOM-AREA").Threshold = 1000;
        var thresholdSnapshot = RevitExtractor.ExtractForRules(doc, context, thresholdPackage, profile);
        // Reuse requires both the reuse flag and the same snapshot ID as the planned snapshot.
        bool snapshotReused = thresholdSnapshot.Project.SnapshotReused && thresholdSnapshot.SnapshotId == plannedSnapshot.SnapshotId;
        var thresholdRun = CheckEngine.Run(thresholdPackage, thresholdSnapshot, context, new MappedMeasureResolver(), profile);
        if (!snapshotReused || thresholdRun.Results.Where(r => r.RuleId == "TEST-ROOM-AREA").Any(r => r.Status != DisplayStatus.Fail))
            throw new InvalidOperationException("Threshold-only change failed snapshot reuse or verdict recomputation");
        var semanticProfile = ProfileEditorService.Copy(profile);
        // Bumping the version of a copied profile must force a new extraction with a new snapshot
        // ID.
        semanticProfile.Version++;
        var semanticSnapshot = RevitExtractor.ExtractForRules(doc, context, package, semanticProfile);
        bool semanticReuseRejected = !semanticSnapshot.Project.SnapshotReused && semanticSnapshot.SnapshotId != plannedSnapshot.SnapshotId;
        if (!semanticReuseRejected)
            throw new InvalidOperationException("Profile change reused an incompatible snapshot");
        // Each fixture returns a value that goes into the report; those given diagnosticDirectory
        // may write files there.
        var mappingFixture = PilotMappingPolicyFixture.Run(doc, phaseName, diagnosticDirectory, run);
        var scopeFixture = PilotScopeFixture.Run(doc, snapshot, diagnosticDirectory);
        var stairFixture = PilotStairFixture.Verify(doc, snapshot);
        var siteAreaFixture = PilotSiteAreaFixture.Verify(doc, snapshot);
        var extractionFieldsFixture = PilotExtractionFieldsFixture.Verify(doc, snapshot, context, diagnosticDirectory);
        var incrementalFixture = PilotIncrementalFixture.Verify(doc, context, diagnosticDirectory);
        var parameterIdentityFixture = PilotParameterIdentityFixture.Verify(doc, context, diagnosticDirectory);
        var nestedLinkFixture = PilotNestedLinkFixture.Run(doc, diagnosticDirectory);
        // The summary sits beside the archive: for example run.json becomes run.diagnostic.json.
        var diagnosticPath = Path.ChangeExtension(archivePath, ".diagnostic.json");
        var summary = DiagnosticSummary.Create(archive);
        File.WriteAllText(diagnosticPath, summary.ToString());
        // The export must report the real result count and must not contain the model's file path.
        if ((int)summary["result_count"] != run.Results.Count || summary.ToString().Contains(doc.PathName))
            throw new InvalidOperationException("Diagnostic allowlist export failed");
        var reloadedArchive = RunArchive.Load(archivePath);
        if (reloadedArchive.Run.Results.Count != run.Results.Count) throw new InvalidOperationException("Archive roundtrip mismatch");
        // Same snapshot and package as the baseline; only the resolver differs, adding bounds to
        // room areas.
        var intervalRun = CheckEngine.Run(package, snapshot, context, new TestIntervalResolver(), profile);
        var intervalRooms = intervalRun.Results.Where(r => r.RuleId == "TEST-ROOM-AREA").ToList();
        // A bounded interval per room must replace point verdicts. All 14 rooms must come out
        // Warning and carry BoundaryUncertain.
        if (intervalRooms.Count != 14 || intervalRooms.Any(r => r.Status != DisplayStatus.Warning || !r.ReasonCodes.Contains("BoundaryUncertain")))
            throw new InvalidOperationException("Synthetic interval did not withhold point verdicts");
        var intervalPath = new RunArchive { Run = intervalRun, Snapshot = snapshot, Context = context, Package = package }.Save(diagnosticDirectory);
        // Manual review must append to a saved result; engine Verdict remains Undetermined.
        var manualPackage = ProfileEditorService.Copy(package);
        // This level D rule records a manual review. The engine must leave it Undetermined, and the
        // review is stored beside the archive rather than written into the result.
        manualPackage.Rules.Add(new RuleDefinition { RuleId = "TEST-MANUAL", Level = "D", Status = "verified", Scope = "project", MeasureId = "room.area", Title = "[시험 전용] 수동 검토 기록" });
        // The added rule is evaluated on the unchanged baseline snapshot.
        var manualRun = CheckEngine.Run(manualPackage, snapshot, context, new MappedMeasureResolver(), profile);
        var manualResult = manualRun.Results.Single(r => r.RuleId == "TEST-MANUAL");
        var manualPath = new RunArchive { Run = manualRun, Snapshot = snapshot, Context = context, Package = manualPackage }.Save(diagnosticDirectory);
        // The window is tied to the saved archive path, so the review record is stored against
        // that archive.
        var manualWindow = new ManualReviewWindow(manualPath, manualResult);
        manualWindow.Reviewer.Text = "TEST ONLY Pilot"; manualWindow.Evidence.Text = "시험 전용 근거: 실제 법규 검토자가 확인한 기록이 아님";
        manualWindow.Checklist.Text = "시험 항목 1\n시험 항목 2"; manualWindow.Confirmed.IsChecked = true;
        // Raising ClickEvent runs the save handler directly, without showing the window or waiting
        // for user input.
        manualWindow.SaveButton.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        manualWindow.Close();
        var records = ManualReviewStore.Load(manualPath);
        // Exactly one record with two checklist lines must exist, and the archived verdict must
        // still read Undetermined afterwards.
        if (manualWindow.SavedPath == null || records.Count != 1 || records[0].Checklist.Count != 2 ||
            RunArchive.Load(manualPath).Run.Results.Single(r => r.RuleId == "TEST-MANUAL").Verdict != Verdict.Undetermined)
            throw new InvalidOperationException("Manual review append did not preserve engine verdict");
        // The pane must already be registered; the freshness and failure checks below all go
        // through this one instance.
        var pane = ResultsPane.Instance ?? throw new InvalidOperationException("Results pane missing");
        // Off-thread access now fails closed instead of entering Revit API code.
        bool backgroundGuardPassed = System.Threading.Tasks.Task.Run(() =>
        {
            // Null arguments are passed on purpose: the thread guard must throw before they are
            // used. A return of false means the guard let the call through, and other exception
            // types surface through GetResult.
            try { RevitExtractor.Extract(null!, null!, null!); return false; }
            catch (InvalidOperationException ex) { return ex.Message.Contains("Revit API 스레드"); }
        }).GetAwaiter().GetResult();
        if (!backgroundGuardPassed) throw new InvalidOperationException("Background Revit access guard failed");
        // True revision staleness uses a separate test document, never the active Pilot model.
        var temporaryDoc = app.Application.NewProjectDocument(UnitSystem.Imperial);
        // Assigned only inside the try; any throw there skips the report but still closes the
        // document.
        bool revisionStale;
        try
        {
            // The copied run is bound to the temporary document's identity, so the pane tracks
            // that document and not the sample model.
            var temporaryRun = ProfileEditorService.Copy(run);
            temporaryRun.DocumentId = DocumentIdentity.For(temporaryDoc);
            pane.Load(temporaryRun, package, "TEST-ONLY freshness");
            // A change notice for a different document ID must leave the pane current.
            pane.MarkDocumentChanged("another-document");
            if (pane.IsSnapshotStale) throw new InvalidOperationException("Unrelated document marked stale");
            using (var transaction = new Transaction(temporaryDoc, "TEST ONLY freshness"))
            {
                // Committing a new room in the temporary document must by itself mark the loaded
                // snapshot stale.
                transaction.Start(); temporaryDoc.Create.NewRoom(temporaryDoc.Phases[0]); transaction.Commit();
            }
            revisionStale = pane.IsSnapshotStale;
            if (!revisionStale) throw new InvalidOperationException("Model change did not mark prior snapshot");
        }
        finally { temporaryDoc.Close(false); }
        // At this point extraction must not hand back the cached planned snapshot.
        var invalidatedSnapshot = RevitExtractor.ExtractForRules(doc, context, package, profile);
        bool documentCacheInvalidated = !invalidatedSnapshot.Project.SnapshotReused && invalidatedSnapshot.SnapshotId != plannedSnapshot.SnapshotId;
        if (!documentCacheInvalidated) throw new InvalidOperationException("Document change did not invalidate snapshot cache");
        pane.Load(run, package, "[임시] " + doc.Title, archivePath);
        // Returns true when a failed execution is not presented as the current successful result.
        var failure = pane.VerifyExecutionFailureForTest();
        if (!failure) throw new InvalidOperationException("Failed execution looked like current successful results");
        // Intermediate execution failures must fail closed; reset this test pane to its
        // last successful result before asking Revit to bring it into view.
        pane.Load(run, package, "[임시] " + doc.Title, archivePath);
        // Showing the pane comes last, after it has been reset to the baseline run.
        app.GetDockablePane(ResultsPane.PaneId).Show();
        // Flags such as results_match and verdict_preserved are constant true, since any mismatch
        // threw earlier. StringEnumConverter writes enum values by name.
        return Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            ok = true, archive = archivePath, categories = counts, run,
            mapping = new { path, observed = actualRooms.Count, profile_version = editedProfile.Version, reloaded = true },
            freshness = new { background_revit_guard = backgroundGuardPassed, model_revision_stale = revisionStale, current_after_reload = !pane.IsSnapshotStale },
            diagnostic = new { path = diagnosticPath, result_count = run.Results.Count, allowlist_ok = true },
            interval = new { archive = intervalPath, point_verdicts_withheld = true, bounded_results = intervalRooms.Count, package_hash = intervalRun.PackageContentHash },
            manual_review = new { archive = manualPath, saved_path = manualWindow.SavedPath, saved = true, records = records.Count, verdict_preserved = true },
            missing_phase_rejected = missingRejected,
            mapping_policy = mappingFixture, scope_fixture = scopeFixture, stair_projection_fixture = stairFixture,
            site_area_fixture = siteAreaFixture, extraction_fields_fixture = extractionFieldsFixture,
            incremental_fixture = incrementalFixture,
            parameter_identity_fixture = parameterIdentityFixture,
            nested_link_fixture = nestedLinkFixture,
            model_fixture = modelFixture,
            planned = new
            {
                archive = plannedPath, full_seconds = snapshot.ExtractSeconds, planned_seconds = plannedSnapshot.ExtractSeconds,
                full_walls = snapshot.Walls.Count, planned_walls = plannedSnapshot.Walls.Count,
                planned_fields = plannedSnapshot.Project.ExtractedCategories, results_match = true, unused_geometry_dropped = true
            },
            snapshot_cache = new { snapshot_reused = snapshotReused, semantic_snapshot_invalidated = semanticReuseRejected, document_cache_invalidated = documentCacheInvalidated },
            failed_execution_not_presented = failure,
            estimate, context = storedContext, readiness = ReadinessSummary.Build(run, package),
            category_diagnostics = snapshot.Project.CategoryCounts, issue_queue = snapshot.Diagnostics,
            floating_pane = app.GetDockablePane(ResultsPane.PaneId).IsShown() },
            new Newtonsoft.Json.Converters.StringEnumConverter());
    }

    /// <summary>
    /// Delegates every request to MappedMeasureResolver and widens only room.area measurements that
    /// have a value. A room of 35 m² gets bounds 0 to 55, which the smoke check expects to produce
    /// Warning with BoundaryUncertain.
    /// </summary>
    private sealed class TestIntervalResolver : IMeasureResolver
    {
        private readonly MappedMeasureResolver _inner = new MappedMeasureResolver();
        public Measurement Resolve(MeasureRequest request, EvaluationContext context)
        {
            var measurement = _inner.Resolve(request, context);
            // Measurements without a value and all other measure IDs come back exactly as the
            // inner resolver returned them.
            if (request.MeasureId == "room.area" && measurement.Value.HasValue)
            { measurement.LowerBound = 0; measurement.UpperBound = measurement.Value.Value + 20; }
            return measurement;
        }
    }
}
