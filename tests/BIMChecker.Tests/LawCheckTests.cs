using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using BIMChecker.Revit;
using BIMChecker.Revit.Commands;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.Licensing;
using BIMChecker.Revit.Storage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BIMChecker.Tests;

/// <summary>
/// 004's law check jobs in the stand-in host beside 002, on pilot-model.json (the host's model) and law-model.json
/// (a door typed by its family width, a window, a link placed in the earlier phase, road reference curves on the project information).
/// The licence gate stays shut: the stand-in licence server refuses every login.
/// </summary>
[Collection("Pilot host")]
public class LawCheckTests
{
    const string Phase = "Working Drawings";
    const string LoginRequired = "법규 검토를 실행하려면 로그인이 필요합니다. 법규 설정 창의 오른쪽 위에서 로그인해 주세요.";
    readonly PilotHost pilot;

    public LawCheckTests(PilotHost pilot)
    {
        this.pilot = pilot;
        // 004's start set its API thread to the host's; other tests call 004 on their own threads and move it, so it is set back.
        pilot.OnRevitThread(_ => { RevitThreadGuard.Initialize(); return 0; });
    }

    /// <summary>A reviewed release package in the packages folder: rooms of at least 36 m², doors at least 0.9 m wide, each rule and measure with its review.</summary>
    internal static string InstallReviewedPackage()
    {
        var reviewed = new DateTime(2026, 1, 5, 9, 0, 0);
        var package = new RulePackage { PackageId = "law-check-test-v1", BuiltAt = reviewed, Release = new PackageReleaseInfo { Mode = PackageReleaseInfo.ReleaseMode, SourceKind = PackageReleaseInfo.SourceOperational } };
        void Add(string id, string measure, string category, string scope, string kind, string unit, double threshold)
        {
            package.Measures.Add(new MeasureDefinition { MeasureId = measure, DisplayName = measure, Status = "verified", TargetCategory = category, Scope = scope, ValueType = kind, CanonicalUnit = unit });
            package.Rules.Add(new RuleDefinition { RuleId = id, Status = "verified", Title = id, MeasureId = measure, TargetCategory = category, Scope = scope, Operator = ">=", Threshold = threshold, Unit = unit });
            package.Release.MeasureReviews.Add(new MeasureReviewEvidence { MeasureId = measure, ReviewedAt = reviewed, ReviewedBy = "reviewer" });
            package.Release.RuleReviews.Add(new RuleReviewEvidence { RuleId = id, ReviewedAt = reviewed, ReviewedBy = "reviewer", Source = "rule_history:verify" });
        }
        Add("ROOM-AREA", "room.area", "Rooms", "room", "area", "m2", 36);
        Add("DOOR-WIDTH", "door.nominal_width", "Doors", "element", "length", "m", 0.9);
        package.Release.RuleCount = package.Rules.Count;
        package.Release.MeasureCount = package.Measures.Count;
        package.Checksum = package.ComputeChecksum();
        var path = Path.Combine(Directory.CreateDirectory(RulePackageLocator.PackagesFolder).FullName, "rules_package_20260105.json");
        package.Save(path);
        return path;
    }

    [Fact]
    public async Task LawCheck_BehindTheGate_ArchivesTheRunThatLawResultsReads()
    {
        InstallReviewedPackage();
        // The code behind the licence gate of ReviewedLawCheck.Run: the package and the model are inspected, then the check runs.
        var outcome = pilot.OnRevitThread(app =>
        {
            var doc = app.ActiveUIDocument.Document;
            Assert.True(ProjectContextStore.Save(doc, new ProjectContext { PhaseName = Phase, BaseDate = new DateTime(2026, 3, 1) }));
            var package = ReviewedLawCheck.Inspect(app);
            Assert.True(package.CanRun, string.Join("; ", package.Errors));
            var result = new LawCheckOutcome();
            RunCheckCommand.ExecutePackage(app, package.Package, ProjectContextStore.Load(doc), result);
            return result;
        });
        Assert.True(outcome.ExecutionCompleted);
        Assert.Equal(new Dictionary<string, int> { ["Fail"] = 2, ["Pass"] = 3 }, outcome.StatusCounts); // two 35.3 m² rooms fail, the 37.2 m² room and both doors pass
        // The results pane is WPF and does not open here; the run is archived all the same.
        Assert.StartsWith("검사는 저장됐지만 결과 패널을 열지 못했습니다", Assert.Single(outcome.Warnings));
        var results = await pilot.Data("law_results");
        Assert.Equal(outcome.ArchivePath, (string)results["archive_path"]);
        Assert.Equal("law-check-test-v1", (string)results["run"]["package_id"]);
        Assert.True((bool)results["run"]["is_active_document"]);
        Assert.Equal(new[] { 35.3264, 35.3264 }, results["rows"].Select(r => (double)r["max_value"]));
    }

    [Fact]
    public async Task LawRunReviewed_RunThroughThePipe_IsRefusedByTheLicenceGate()
    {
        var path = InstallReviewedPackage();
        var outcome = await pilot.Data("law_run_reviewed", new { operation = "run", package_path = path, dry_run = false });
        Assert.False((bool)outcome["Success"]);
        Assert.Equal(LoginRequired, (string)outcome["Errors"].Single());
        Assert.False((bool)outcome["ExecutionCompleted"]);
        Assert.Null((string)outcome["ArchivePath"]);
    }

    [Fact]
    public async Task Login_AtTheStandInLicenceServer_IsRefusedAndTheCheckStaysLocked()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new Garnevia.LicenseServer.Server(port);
        new AddinSettings { AuthServer = "http://127.0.0.1:" + port }.Save();
        var login = await LicenseManager.LoginAsync("user@example.com", "secret");
        Assert.False(login.Ok);
        Assert.Equal(BIMChecker.Core.Licensing.LicenseFailure.NoActiveLicense, login.Failure);
        Assert.Null(LicenseManager.Current);
        Assert.False(LicenseManager.CanRunCheck(out var reason));
        Assert.Equal(LoginRequired, reason);
    }

    [Fact]
    public async Task LawRunReviewed_ContextIsReadAndPatchedAndTheSnapshotMatchesTheApi()
    {
        var read = await pilot.Data("law_run_reviewed", new { operation = "context" });
        Assert.Equal(new[] { "Existing", Phase }, read["phases"].Values<string>());
        var patch = new { phase_name = Phase, base_date = "2026-03-01" };
        var applied = await pilot.Data("law_run_reviewed", new { operation = "context", patch, dry_run = false, document_path = pilot.ModelPath, expected_context_hash = (string)read["context_hash"] });
        Assert.True((bool)applied["execution_completed"]);
        Assert.True(File.Exists((string)applied["history_path"]));
        var reread = await pilot.Data("law_run_reviewed", new { operation = "context" });
        Assert.Equal(Phase, (string)reread["context"]["phase_name"]);
        Assert.Equal((string)applied["applied_hash"], (string)reread["context_hash"]);
        // The old hash is refused: the context changed since it was read.
        Assert.False((bool)(await pilot.Send("law_run_reviewed", new { operation = "context", patch, dry_run = false, document_path = pilot.ModelPath, expected_context_hash = (string)read["context_hash"] }))["ok"]);

        var snapshot = await pilot.Data("law_run_reviewed", new { operation = "snapshot", phase = Phase });
        Assert.True((bool)snapshot["references_verified"]);
        Assert.Equal(5, JArray.Parse(File.ReadAllText((string)snapshot["references_path"])).Count); // three rooms, two doors
        Assert.False((bool)snapshot["execution_completed"]);
    }

    [Fact]
    public async Task FixtureAndSmoke_RefuseAModelThatIsNotTheirSample()
    {
        var fixture = await pilot.Send("law_run_fixture", new { phase = Phase, dry_run = false });
        Assert.Equal("Requires saved, unmodified, non-workshared basic_sample2", (string)fixture["error"]);
        var smoke = await pilot.Send("law_run_smoke", new { phase = Phase });
        Assert.Equal("Smoke test is restricted to basic_sample2", (string)smoke["error"]);
    }

    [Fact]
    public void Extraction_ReadsWindowAndFamilyWidthsEarlierPhaseLinksAndRoadCurves()
    {
        var model = pilot.OnRevitThread(app =>
        {
            var doc = app.Application.OpenDocumentFile(Path.Combine(AppContext.BaseDirectory, "law-model.json"));
            try { return RevitExtractor.Extract(doc, "New Construction", null); }
            finally { doc.Close(false); }
        });
        var window = Assert.Single(model.Windows);
        Assert.Equal(0.9144, window.Dimensions.Single(d => d.MeasureId == "window.width").Value.Value, 4);
        Assert.Equal(1.2192, window.Dimensions.Single(d => d.MeasureId == "window.height").Value.Value, 4);
        Assert.All(model.Doors, d => Assert.Equal(0.9144, d.Width, 4));
        Assert.All(model.Doors, d => Assert.Equal(0.9144, d.Dimensions.Single(x => x.MeasureId == "door.nominal_width").Value.Value, 4));
        // The link placed in the Existing phase is counted; the stand-in loads no link document.
        Assert.Equal(1, model.Project.LinkCount);
        Assert.Contains("링크 미로드: site.rvt", model.Diagnostics);
        var road = model.ProjectQuantities.RoadBuildingLine;
        Assert.DoesNotContain("RoadDatumAndSiteSideRayRequired", road.Issues);
        Assert.Equal(-6.096, road.DatumStart.Y, 3);
        Assert.Equal(4.572, road.SiteSidePoint.X, 3);
    }
}
