/*
 * Runs an end-to-end smoke fixture inside Revit against a saved copy of the active model. Run
 * checks the active document and the phase. RunOn then either builds a requested demo model or
 * works through the fixture: it copies the file, runs the sub-fixtures, and round-trips the
 * project context through the settings windows and document storage. It then writes three door
 * widths, reopens the saved copy, re-checks, archives, writes reports, loads the results pane and
 * runs the remaining fixtures. Every failed expectation throws; success returns one JSON summary.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.Storage;
using BIMChecker.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Mapping;

public static class PilotFixture
{
    /// <summary>
    /// Throws unless the active document has the expected title, is saved at an existing path, is
    /// unmodified and is not workshared.
    /// </summary>
    public static string Run(UIApplication app, string phaseName)
    {
        var active = app.ActiveUIDocument.Document;
        if (active.Title != "basic_sample2" || active.IsModified || active.IsWorkshared
            || !File.Exists(active.PathName))
            throw new InvalidOperationException("Requires saved, unmodified, non-workshared basic_sample2");
        // The phase name must match exactly.
        if (!active.Phases.Cast<Phase>().Any(p => p.Name == phaseName)) throw new ArgumentException("Exact phase required");
        return RunOn(app, active, phaseName);
    }

    // The fixture drives the WPF settings window: it stands in a method of its own, so the model
    // checks above run where WPF cannot be loaded.
    private static string RunOn(UIApplication app, Document active, string phaseName)
    {
        // A pending demo request file switches the run to PilotDemoModel. The file is deleted
        // before the build, so each request is served once.
        if (File.Exists(PilotDemoModel.RequestPath))
        {
            var request = JObject.Parse(File.ReadAllText(PilotDemoModel.RequestPath));
            File.Delete(PilotDemoModel.RequestPath);
            return new JObject { ["demo_model"] = PilotDemoModel.Build(app, active, phaseName, request) }.ToString(Formatting.None);
        }
        // Each run gets a new GUID folder, so the copy below, with overwrite disabled, cannot
        // collide.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarneviaRevitPilot", "law-fixtures", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var sourceCopy = Path.Combine(folder, "basic_sample2_fixture.rvt");
        File.Copy(active.PathName, sourceCopy, false);
        // The synthetic package is saved to a file because both settings windows take it by path.
        var package = SyntheticSmokePackage.Create();
        var packagePath = Path.Combine(folder, "TEST-ONLY-package.db");
        SqliteRulePackage.Save(package, packagePath);
        // All later edits go to this opened copy. The original path is used again only by the link
        // fixture.
        var fixture = app.Application.OpenDocumentFile(sourceCopy);
        // The finally block closes whichever copy is still open without saving, including the
        // reopened one.
        try
        {
            // These sub-fixtures run before the context and the door widths are changed on the
            // copy.
            var legalMeasures = PilotLegalMeasuresFixture.Run(fixture, phaseName, folder);
            var heldRules = PilotHeldRulesFixture.Run(fixture, phaseName, folder);
            var buildingLine = PilotBuildingLineFixture.Run(fixture, phaseName, folder);
            var lawParameters = PilotLawParametersFixture.Run(fixture, phaseName, folder);
            var egressDaylight = PilotEgressDaylightFixture.Run(fixture, phaseName, folder);
            var parkingHeight = PilotParkingHeightFixture.Run(fixture, phaseName, folder);
            var templates = PilotTemplateFixture.Run(app, folder);
            // Uses the package's first profile, so the package needs at least one.
            var profile = package.Profiles[0];
            var context = new ProjectContext { BaseDate = new DateTime(2026, 9, 10), PhaseName = phaseName,
                ProfileName = profile.Name, Note = package.Note };
            var window = new SettingsWindow("[시험 복사본] " + fixture.Title, context, ProjectEstimator.Estimate(fixture, phaseName),
                new AddinSettings { PackagePath = packagePath });
            window.ApplyModelValuesAndSaveForTest();
            // After the window's test save, the context is stored in the document and loaded back;
            // the two JSON forms must be equal.
            if (!ProjectContextStore.Save(fixture, context)) throw new InvalidOperationException("Fixture context storage failed");
            var storedContext = ProjectContextStore.Load(fixture);
            if (storedContext.ToJson() != context.ToJson()) throw new InvalidOperationException("Context roundtrip differs");
            // A JSON round trip gives a separate object, so the phase change below leaves context
            // as it was.
            var contextChange = ProjectContext.FromJson(context.ToJson());
            // This window gets a callback that re-estimates for any phase. It is verified with the
            // first phase whose name differs, so the model needs at least two phases.
            var derived = new SettingsWindow("[시험] 공정 변경", contextChange, ProjectEstimator.Estimate(fixture, phaseName),
                new AddinSettings { PackagePath = packagePath }, p => ProjectEstimator.Estimate(fixture, p));
            var automatic = derived.VerifyPhaseAndManualForTest(fixture.Phases.Cast<Phase>()
                .First(p => p.Name != phaseName).Name);
            if (!ProjectContextStore.Save(fixture, contextChange)
                || ProjectContextStore.Load(fixture).ToJson() != contextChange.ToJson())
                throw new InvalidOperationException("Manual phase settings storage differs");
            // The original context is stored back, so the extraction, the saved file and the
            // reopened copy all use it.
            if (!ProjectContextStore.Save(fixture, context)) throw new InvalidOperationException("Cannot restore fixture test settings");
            storedContext = ProjectContextStore.Load(fixture);
            var phase = fixture.Phases.Cast<Phase>().Single(p => p.Name == phaseName);
            var snapshot = RevitExtractor.Extract(fixture, phaseName, profile);
            // This pre-edit result is kept for PilotComparisonFixture to compare against the run
            // after reload.
            var result = CheckEngine.Run(package, snapshot, storedContext, new MappedMeasureResolver(null), profile);
            // Picks doors in no design option or the primary one, that are new or existing in the
            // phase and whose type has a writable width. Exactly three are required.
            var placedInstances = new FilteredElementCollector(fixture)
                .OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().OfType<FamilyInstance>()
                .Where(d => d.DesignOption == null || d.DesignOption.IsPrimary)
                .Where(d => !d.HasPhases() || d.GetPhaseStatus(phase.Id) == ElementOnPhaseStatus.New
                    || d.GetPhaseStatus(phase.Id) == ElementOnPhaseStatus.Existing)
                .Where(d => d.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.HasValue == true
                    && d.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)!.IsReadOnly == false)
                .Take(3).ToList();
            if (placedInstances.Count != 3) throw new InvalidOperationException("Three writable door width instances required");
            var boundaries = new JArray();
            // Widths are in meters, paired by index with the status the door rule must report
            // after reload.
            var widths = new[] { 0.98, 1.0, 1.02 };
            var expected = new[] { "Fail", "Warning", "Pass" };
            using (var edit = new Transaction(fixture, "TEST ONLY door width boundaries"))
            {
                edit.Start();
                for (var i = 0; i < placedInstances.Count; i++)
                {
                    // Width is read from the type, so changing a shared type would move every door
                    // using it. Each door therefore gets its own duplicated type with a unique
                    // name.
                    var duplicated = (FamilySymbol)placedInstances[i].Symbol.Duplicate("TEST-ONLY-" + expected[i]
                        + "-" + Guid.NewGuid().ToString("N"));
                    // An inactive type is activated before it is assigned.
                    if (!duplicated.IsActive) duplicated.Activate();
                    // The width is converted from meters to Revit internal units before Set; a
                    // false return throws.
                    if (!duplicated.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)!
                        .Set(UnitUtils.ConvertToInternalUnits(widths[i], UnitTypeId.Meters)))
                        throw new InvalidOperationException("Cannot set fixture width");
                    placedInstances[i].Symbol = duplicated;
                    boundaries.Add(new JObject { ["id"] = placedInstances[i].Id.Value,
                        ["unique_id"] = placedInstances[i].UniqueId,
                        ["width_m"] = widths[i], ["expected"] = expected[i] });
                }
                edit.Commit();
            }
            // Saving, closing and reopening shows that the stored context and the widths persist
            // in the file. From here on, fixture refers to the reopened copy.
            fixture.Save();
            fixture.Close(false);
            fixture = app.Application.OpenDocumentFile(sourceCopy);
            var saved = ProjectContextStore.Load(fixture);
            if (saved.ToJson() != storedContext.ToJson()) throw new InvalidOperationException("Saved RVT context differs");
            var reloadedSnapshot = RevitExtractor.Extract(fixture, phaseName, profile);
            var reloaded = CheckEngine.Run(package, reloadedSnapshot, saved, new MappedMeasureResolver(null), profile);
            var readiness = BIMChecker.Core.Checkers.ReadinessSummary.Build(reloaded, package);
            foreach (JObject item in boundaries)
            {
                // Single throws when a door has zero or several nominal-width results. The status
                // name must equal the expected one, and the measured width must be within 1e-7 of
                // the written value.
                var r = reloaded.Results.Single(r => r.RuleId == "TEST-DOOR-NOMINAL" && r.ElementIds.Contains((long)item["id"]));
                if (r.Status.ToString() != (string)item["expected"] || r.Measured == null || Math.Abs(r.Measured.Value - (double)item["width_m"]) > 1e-7)
                    throw new InvalidOperationException("Boundary fixture differs: " + item);
            }
            // The same archive feeds both reports and is reloaded to compare result count and
            // context.
            var archive = new RunArchive { Run = reloaded, Snapshot = reloadedSnapshot, Context = saved, Package = package };
            var archivePath = archive.Save(folder);
            var html = Path.Combine(folder, "TEST-ONLY-report.html");
            var excel = Path.Combine(folder, "TEST-ONLY-report.xlsx");
            File.WriteAllText(html, BIMChecker.Core.Reports.HtmlReport.Render(archive));
            BIMChecker.Core.Reports.ExcelReport.Save(archive, excel);
            var loaded = RunArchive.Load(archivePath);
            if (loaded.Run.Results.Count != reloaded.Results.Count || loaded.Context.ToJson() != saved.ToJson())
                throw new InvalidOperationException("Archive reload failed");
            // The results pane must already exist. It is loaded with the reloaded run, shown, and
            // its controls are checked.
            var pane = ResultsPane.Instance ?? throw new InvalidOperationException("Results pane missing");
            pane.Load(reloaded, package, "[시험 복사본·법규 아님] " + fixture.Title, archivePath);
            app.GetDockablePane(ResultsPane.PaneId).Show();
            var paneState = pane.VerifyControlsForTest();
            // The link fixture receives the original file path; the following fixtures use the
            // reopened copy.
            var links = PilotLinkFixture.Run(app, active.PathName, folder, phaseName);
            var comparison = PilotComparisonFixture.Run(fixture, phaseName, folder, package, saved, result, reloaded);
            var roomSecondPhase = PilotRoomFixture.Run(fixture, phaseName, folder, package, saved);
            var identity = PilotIdentityFixture.Run(app, fixture, folder, phaseName, package, saved);
            // StringEnumConverter writes enums by name. Several flags are literals, while
            // source_modified reports whether the active document changed during the run.
            return JsonConvert.SerializeObject(new { ok = true, fixture_copy = sourceCopy, archive = archivePath,
                boundaries, links, legal_measures = legalMeasures, held_rules = heldRules,
                building_line = buildingLine, law_parameters = lawParameters,
                egress_daylight = egressDaylight, parking_height = parkingHeight, templates,
                report_html = html, report_excel = excel, pane = paneState,
                phase_parameter_recalculated = automatic, product_comparison = comparison,
                non_first_and_new_room_context = roomSecondPhase, real_revit_identity_by_ui = identity,
                product_links_all_five = true, manual_phase_only_no_recalc = true,
                loaded_context = saved, readiness, run = reloaded,
                dockable_pane_shown = app.GetDockablePane(ResultsPane.PaneId).IsShown(),
                source_modified = active.IsModified }, new StringEnumConverter());
        }
        finally { if (fixture.IsValidObject) fixture.Close(false); }
    }
}
