using System.IO.Compression;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Reports;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit;
using BIMChecker.Revit.Commands;
using BIMChecker.Revit.Storage;
using Newtonsoft.Json.Linq;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace BIMChecker.Tests;

/// <summary>
/// 004's jobs behind its windows (settings, readiness, reports, run comparison, manual review, Mitetra export and
/// import) on a copy of the sample model. The add-in's folder (XDG_CONFIG_HOME) is a temp folder per test.
/// </summary>
public sealed class AddinJobTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("addin-jobs-").FullName;
    readonly string previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public AddinJobTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        RevitThreadGuard.Initialize();
    }

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);

    static UIApplication Open(string file)
    {
        var ui = new UIApplication(new RevitApplication());
        ui.OpenAndActivateDocument(file);
        return ui;
    }

    /// <summary>A copy of the sample model, opened with a saved context: the phase and the categories declared complete.</summary>
    UIApplication OpenSample(params string[] complete)
    {
        var file = Path.Combine(folder, "model-" + Guid.NewGuid().ToString("N") + ".rvt");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "RevitHost", "sample-model.json"), file);
        var ui = Open(file);
        var context = new ProjectContext { PhaseName = "New Construction" };
        context.CompleteCategories.UnionWith(complete);
        Assert.True(ProjectContextStore.Save(ui.ActiveUIDocument.Document, context));
        return ui;
    }

    /// <summary>The law check behind its licence and package gates (ExecutePackage); the archive the results pane reads.</summary>
    static string Run(UIApplication ui, RulePackage package)
    {
        var outcome = new LawCheckOutcome();
        RunCheckCommand.ExecutePackage(ui, package, ProjectContextStore.Load(ui.ActiveUIDocument.Document), outcome);
        Assert.True(outcome.ExecutionCompleted);
        return outcome.ArchivePath;
    }

    [Fact]
    public void Settings_come_back_from_the_backup_and_from_the_saved_model()
    {
        var ui = OpenSample();
        var doc = ui.ActiveUIDocument.Document;
        var context = ProjectContextStore.Load(doc);
        context.SiteArea = 812.5;
        context.RoomLegalInputs = new RoomLegalInputConfiguration { DefaultOpenablePercent = 30 };
        // What SettingsCommand does once the window is saved.
        var settings = AddinSettings.Load();
        settings.SetOpeningPercent(doc.PathName, context.RoomLegalInputs.DefaultOpenablePercent);
        settings.DefaultProfile = context.ProfileName;
        settings.Save();
        Assert.True(ProjectContextStore.Save(doc, context));
        // The model was not saved: a new session reads the backup JSON kept under the model's path.
        var fromBackup = ProjectContextStore.Load(Open(doc.PathName).ActiveUIDocument.Document);
        Assert.Equal(812.5, fromBackup.SiteArea);
        Assert.Equal(30, fromBackup.RoomLegalInputs.DefaultOpenablePercent);
        // The model is saved and the backups are gone: the model's own storage, with the opening percent kept by path.
        doc.Save();
        Directory.Delete(Path.Combine(RulePackageLocator.RootFolder, "projects"), true);
        var fromModel = ProjectContextStore.Load(Open(doc.PathName).ActiveUIDocument.Document);
        Assert.Equal("New Construction", fromModel.PhaseName);
        Assert.Equal(812.5, fromModel.SiteArea);
        Assert.Equal(30, fromModel.RoomLegalInputs.DefaultOpenablePercent);
    }

    [Fact]
    public void Readiness_report_judges_the_declared_categories_as_the_law_check_does()
    {
        var ui = OpenSample("Doors");
        var package = SyntheticSmokePackage.Create();
        var report = ReadinessCommand.BuildReport(ui, package, "", "");
        var run = RunArchive.Load(Run(ui, package)).Run;
        // Doors are declared complete for the project, so the existence rule is decided on both paths.
        Assert.Equal(DisplayStatus.Pass, run.Results.Single(r => r.RuleId == "TEST-DOOR-EXISTS-INCOMPLETE").Status);
        Assert.Contains(ReadinessSummary.Build(run, package), report);
        Assert.Contains("규칙 4건: 확정 판정 3", report);
        Assert.Contains("Room 간 문 연결 0건 · 양쪽 Room 연결 미확정 1건", report);
    }

    [Fact]
    public void Comparison_with_an_earlier_run_finds_the_resolved_failure()
    {
        var ui = OpenSample();
        // 004's DocumentChanged handler drops the cached snapshots of a changed model (OnStartup subscribes it).
        ui.Application.DocumentChanged += (_, e) => BIMChecker.Revit.Extractor.RevitSnapshotCache.Invalidate(e);
        var package = SyntheticSmokePackage.Create();
        var before = RunArchive.Load(Run(ui, package));
        // The 0.91 m door type is widened to 1.07 m, over the 1 m threshold.
        var doc = ui.ActiveUIDocument.Document;
        using (var t = new Transaction(doc, "widen"))
        {
            t.Start();
            doc.GetElement(new ElementId(23)).get_Parameter(BuiltInParameter.DOOR_WIDTH).Set(3.5);
            t.Commit();
        }
        var after = RunArchive.Load(Run(ui, package));
        var change = Assert.Single(RunComparer.Compare(before.Run, after.Run));
        Assert.Equal(("TEST-DOOR-NOMINAL", RunChangeKind.Resolved), (change.RuleId, change.Kind));
    }

    [Fact]
    public void Manual_review_is_saved_beside_the_run()
    {
        var package = SyntheticSmokePackage.Create();
        package.Rules[2].Level = "D"; // a level D rule is left to a manual review
        package.Checksum = package.ComputeChecksum();
        var archivePath = Run(OpenSample(), package);
        var target = RunArchive.Load(archivePath).Run.Results.Single(r => r.Status == DisplayStatus.Manual);
        // ManualReviewWindow.SaveConfirmed: the checklist is the text's lines, the conclusion the list's index.
        ManualReviewStore.Append(archivePath, target, "Kim", "Door schedule checked", "clear width\r\nswing".Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), (ManualReviewConclusion)0);
        var record = Assert.Single(ManualReviewStore.Load(archivePath));
        Assert.Equal((target.RuleId, target.SubjectKey, ManualReviewConclusion.Satisfied), (record.RuleId, record.SubjectKey, record.Conclusion));
        Assert.Equal(new[] { "clear width", "swing" }, record.Checklist);
    }

    [Fact]
    public void Mitetra_export_and_the_review_import()
    {
        var ui = OpenSample("Doors");
        var doc = ui.ActiveUIDocument.Document;
        doc.Save();
        var database = Path.Combine(folder, "model.db");
        var manifest = JObject.Parse(MitetraModelExport.ExportModel(doc, database, "Level 1"));
        Assert.Equal("saved", (string)manifest["phase_source"]);
        Assert.Equal(0, (int)manifest["measurement_count"]); // no reviewed package: no measurements
        var data = MitetraModelDatabase.Load(database);
        Assert.Single(data.Snapshot.Rooms);
        var entry = Assert.Single(data.Snapshot.Completeness.Entries, e => e.Category == "Doors");
        Assert.Equal(("project", CompletenessState.Complete), (entry.ScopeKey, entry.State));

        // Draft binds its display model and records its review; the import then needs a reviewed package.
        var visual = Path.Combine(folder, "model.glb");
        File.WriteAllText(visual, "glTF");
        MitetraModelExport.BindVisualFiles(database, new[] { visual });
        data = MitetraModelDatabase.Load(database);
        data.Manifest["draft_review"] = new JObject { ["schema"] = "garnevia-draft-review-1" };
        MitetraModelDatabase.Save(data, database);
        var error = Assert.Throws<InvalidOperationException>(() => MitetraReviewImport.ImportReview(doc, database, data.Manifest["visual_files"].ToString()));
        Assert.Contains("검수된 규칙 패키지 파일을 선택해 주세요", error.Message);
        Assert.False(doc.IsModified); // refused before its transaction

        // With a reviewed package installed the rules are run again on the model, and the run and the review are kept.
        LawCheckTests.InstallReviewedPackage();
        var summary = MitetraReviewImport.ImportReview(doc, database, data.Manifest["visual_files"].ToString());
        Assert.Contains(RunArchive.Load(Directory.GetFiles(Path.Combine(RulePackageLocator.RootFolder, "runs")).Single()).Run.Summary(), summary);
        Assert.True(doc.IsModified);
    }
}
