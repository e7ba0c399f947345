/*
 * Builds a synthetic floor-scoped room-count check over copies of the extracted model, then
 * exercises the check engine, run archives, room scope windows and Revit context storage against
 * it. Any mismatch throws InvalidOperationException, so reaching the end means every check held.
 * One copy gets a test building scope, one floor scope per room level and one assignment per room,
 * and a one-rule package counts rooms per floor. That package is then rerun with the extraction
 * diagnostics, a duplex unit configuration, a saved and reloaded context, and one assignment
 * removed. The removal comes last because it mutates the model the first runs used.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Results;
using BIMChecker.Revit.Storage;
using BIMChecker.Revit.UI;

namespace BIMChecker.Revit.Mapping;
internal static class PilotScopeFixture
{
    /// <summary>
    /// Requires every room in source to be unlinked with a level matching the live Revit element,
    /// and writes three run archives into folder before returning a summary of their paths and
    /// counts.
    /// </summary>
    public static object Run(Document document, ExtractModel source, string folder)
    {
        ExtractModel model = ProfileEditorService.Copy(source);
        // Diagnostics, spatial and completeness data are reset on the copy so the first run sees
        // only the fixture's own scopes and no extraction diagnostics.
        model.Diagnostics.Clear(); model.Spatial = new SpatialRegistry(); model.Completeness = new CompletenessRegistry();
        model.Spatial.Scopes.Add(new SpatialScope { Id = "TEST-ONLY-building", Kind = "building", Confirmed = true, Evidence = "Synthetic fixture; not an actual building assignment" });
        foreach (RoomInfo room in model.Rooms)
        {
            // Each extracted room must resolve to a Room in this document whose level UniqueId
            // equals its LevelKey; a linked room, a missing level or a level drift aborts, since
            // the floor grouping would not reflect the real model.
            Room? actual = document.GetElement(room.Key.UniqueId) as Room;
            if (room.Key.IsLinked || room.LevelKey == null || actual?.Level?.UniqueId != room.LevelKey.UniqueId) throw new InvalidOperationException("ROOM source level identity mismatch");
            string floor = room.LevelKey.ToString();
            // Floor scopes are keyed by the level key string, so rooms on the same level share one
            // scope and one completeness entry; for example five rooms on two levels give two
            // floor scopes and five assignments.
            if (!model.Spatial.Scopes.Any(s => s.Id == floor))
            {
                model.Spatial.Scopes.Add(new SpatialScope { Id = floor, Kind = "floor", ParentId = "TEST-ONLY-building", Confirmed = true, Evidence = "TEST ONLY: actual ROOM.Level, synthetic building" });
                model.Completeness.Entries.Add(new CompletenessEntry { ScopeKey = ScopeResolver.Key(model.Project.DocumentId, "floor", floor), Category = "Rooms", State = CompletenessState.Complete, Evidence = "Synthetic ROOM count fixture only" });
            }
            model.Spatial.Assignments.Add(new SpatialAssignment { ElementKey = room.Key.ToString(), ScopeId = floor, Confirmed = true, Evidence = "TEST ONLY: Revit ROOM.Level.UniqueId" });
        }
        RulePackage package = new() { PackageId = "TEST-ONLY-scoped-room-count", Note = "Synthetic grouping, not legal or building confirmation" };
        package.Measures.Add(new MeasureDefinition { MeasureId = "test.room.count", Status = "verified", Scope = "floor", TargetCategory = "Rooms", ValueType = "integer", CanonicalUnit = "ea", CalculatorId = "element_count" });
        package.Rules.Add(new RuleDefinition { RuleId = "TEST-SCOPE", Status = "verified", MeasureId = "test.room.count", Scope = "floor", TargetCategory = "Rooms", Aggregation = "distinct_count", Operator = ">=", Threshold = 1, Unit = "ea" });
        ProjectContext context = new();
        // When the real extraction reported diagnostics, a copy carrying them must produce at
        // least one result, and every result must be NoData with ScopeIncomplete; an empty result
        // list also fails.
        if (source.Diagnostics.Count > 0)
        {
            ExtractModel blocked = ProfileEditorService.Copy(model); blocked.Diagnostics = source.Diagnostics.ToList();
            CheckRun blockedRun = CheckEngine.Run(package, blocked, context, new BuiltInMeasureResolver());
            if (blockedRun.Results.Count == 0 || blockedRun.Results.Any(r => r.Status != DisplayStatus.NoData || !r.ReasonCodes.Contains("ScopeIncomplete"))) throw new InvalidOperationException("Actual extraction diagnostics did not block scope completeness");
        }
        CheckRun run = CheckEngine.Run(package, model, context, new BuiltInMeasureResolver());
        // Expected verdicts map each floor scope key to its room count; LevelKey is non-null here
        // because the loop above already threw for any room without one.
        Dictionary<string, int> expected = model.Rooms.GroupBy(r => r.LevelKey!.ToString()).ToDictionary(g => ScopeResolver.Key(model.Project.DocumentId, "floor", g.Key), g => g.Count());
        // Every result must Pass the >= 1 threshold and measure exactly its floor's room count,
        // and the result count must equal the floor count, so extra or missing floors fail.
        if (run.Results.Count != expected.Count || run.Results.Any(r => r.Status != DisplayStatus.Pass || r.ScopeKey == null || !expected.TryGetValue(r.ScopeKey, out int n) || r.Measured != n)) throw new InvalidOperationException("Actual ROOM floor grouping differs from reference");
        string runPath = new RunArchive { Run = run, Snapshot = model, Package = package, Context = context }.Save(folder);
        // One assignment was added per room, so a reloaded archive with fewer assignments than
        // rooms means the save or load dropped some.
        if (RunArchive.Load(runPath).Snapshot.Spatial.Assignments.Count != model.Rooms.Count) throw new InvalidOperationException("Scope archive lost assignments");
        // Scope Settings and saved-current flow: default scopes are visible and persist through Revit storage.
        RoomScopeWindow settingsWindow = new(source, null);
        RoomScopeConfiguration defaultScopes = settingsWindow.VerifySaveForTest(); settingsWindow.Close();
        // The context built from the window's default configuration is cloned and reused for both
        // the Revit storage check and the saved-scope run below.
        ProjectContext settingsContext = new ProjectContext { RoomScopes = defaultScopes }.Clone();
        RoomScopeWindow duplexWindow = new(source, null);
        RoomScopeConfiguration duplex = duplexWindow.VerifyDuplexForTest(); duplexWindow.Close();
        ExtractModel actualScoped = ProfileEditorService.Copy(source);
        actualScoped.Diagnostics.Clear();
        // The duplex configuration must apply, resolve to exactly one unit scope holding two
        // rooms, and place its non-common assignments on two distinct floors, meaning the unit
        // spans two levels.
        if (!duplex.Apply(actualScoped) || !ScopeResolver.TryResolve(actualScoped, "unit", actualScoped.Rooms, out List<ResolvedScope> scoped, out _) || scoped.Count != 1 || scoped[0].Elements.Count != 2 || duplex.Registry.Assignments.Where(a => !a.CommonSpaceConfirmed).Select(a => a.FloorScopeId).Distinct().Count() != 2) throw new InvalidOperationException("Actual multi-level ROOM fixture lost duplex/common membership");
        RulePackage duplexPackage = ProfileEditorService.Copy(package); duplexPackage.PackageId = "TEST-ONLY-duplex-count";
        // The chained assignment switches both the rule and the measure of the copied package to
        // unit scope, leaving the original package at floor scope for the later runs.
        MeasureDefinition duplexMeasure = duplexPackage.Measures[0]; duplexPackage.Rules[0].Scope = duplexMeasure.Scope = "unit";
        CheckRun duplexRun = CheckEngine.Run(duplexPackage, actualScoped, context, new BuiltInMeasureResolver());
        // A measured count of 2 confirms that rooms marked as common space were not counted in the
        // unit.
        if (duplexRun.Results.Count != 1 || duplexRun.Results[0].Measured != 2 || duplexRun.Results[0].Status != DisplayStatus.Pass) throw new InvalidOperationException("Common ROOM leaked into duplex unit count");
        string duplexRunPath = new RunArchive { Run = duplexRun, Snapshot = actualScoped, Package = duplexPackage, Context = new ProjectContext { RoomScopes = duplex } }.Save(folder);
        // A new imperial project document is used only as a storage target; the finally block
        // closes it without saving even when a check throws.
        Document fixtureDocument = document.Application.NewProjectDocument(UnitSystem.Imperial);
        try
        {
            if (!ProjectContextStore.Save(fixtureDocument, settingsContext)) throw new InvalidOperationException("Scope context could not be stored in Revit");
            ProjectContext restored = ProjectContextStore.Load(fixtureDocument);
            // The reloaded default configuration must keep one assignment per source room and the
            // same membership fingerprint.
            if (restored.RoomScopes?.Registry.Assignments.Count != source.Rooms.Count || restored.RoomScopes.MembershipFingerprint != defaultScopes.MembershipFingerprint) throw new InvalidOperationException("Revit context store lost scope configuration");
            if (!ProjectContextStore.Save(fixtureDocument, new ProjectContext { RoomScopes = duplex })) throw new InvalidOperationException("Duplex configuration could not be saved");
            RoomScopeConfiguration? restoredDuplex = ProjectContextStore.Load(fixtureDocument).RoomScopes;
            // In the duplex configuration every room except the two unit rooms is confirmed common
            // space, so the count must be rooms minus two, and the restored configuration must
            // still apply to a fresh copy.
            if (restoredDuplex == null || restoredDuplex.Registry.Assignments.Count(a => a.CommonSpaceConfirmed) != source.Rooms.Count - 2 || !restoredDuplex.Apply(ProfileEditorService.Copy(source))) throw new InvalidOperationException("Duplex/common membership lost in Revit storage");
        }
        finally { fixtureDocument.Close(false); }
        ExtractModel saved = ProfileEditorService.Copy(source);
        saved.Diagnostics.Clear();
        if (!settingsContext.RoomScopes.Apply(saved)) throw new InvalidOperationException("Saved scope configuration did not apply");
        CheckRun savedRun = CheckEngine.Run(package, saved, settingsContext, new BuiltInMeasureResolver());
        // Summing Measured across all floor results, with null counted as 0, must give back the
        // total room count.
        if (savedRun.Results.Sum(r => r.Measured ?? 0) != source.Rooms.Count || savedRun.Results.Any(r => r.Status != DisplayStatus.Pass)) throw new InvalidOperationException("Scope settings flow changed count");
        string savedRunPath = new RunArchive { Run = savedRun, Snapshot = saved, Package = package, Context = settingsContext }.Save(folder);
        // Missing membership must be a blocking editing state, not an apparently partial report.
        model.Spatial.Assignments.RemoveAt(0);
        // With the first room's assignment gone, the run must give a single NoData result with
        // MissingRelation rather than counts for the rooms that remain.
        CheckRun missingRun = CheckEngine.Run(package, model, context, new BuiltInMeasureResolver());
        if (missingRun.Results.Count != 1 || missingRun.Results[0].Status != DisplayStatus.NoData || !missingRun.Results[0].ReasonCodes.Contains("MissingRelation")) throw new InvalidOperationException("Missing membership generated a partial verdict");
        // The boolean fields are constants because any failed check has already thrown before this
        // point.
        return new { Passed = true, RunPath = runPath, ScopedRunPath = savedRunPath, ScopesMatch = true, ScopedSaved = true, DuplexRunPath = duplexRunPath, DuplexRooms = 2, DuplexConfirmedRooms = source.Rooms.Count - 2, RestoredConfigurationSaved = true, Combined = source.Rooms.Count, Distinct = expected.Count, MissingBlocked = true, ActualRooms = true, ActualDiagnostics = source.Diagnostics.Count, ActualDuplexCommon = true };
    }
}
