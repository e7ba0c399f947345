/*
 * Runs a law review of the open Revit model against a rule package and shows the results.
 * PackageAccess loads the configured package and verifies it. ShowResultsCommand only opens the
 * docked results pane. RunCheckCommand reaches ReviewedLawCheck.Run in one of two ways, and both
 * first pass the login gate in EnsureLoggedIn: through a package-selection dialog, or directly
 * with no path. ExecutePackage extracts a snapshot, applies saved scopes and inputs, runs
 * CheckEngine, fills the outcome, archives the run, and shows it; a pane failure there becomes
 * only a warning.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMChecker.Core;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Results;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.Licensing;
using BIMChecker.Revit.UI;
using System.Collections.Generic;
using System.Linq;

namespace BIMChecker.Revit.Commands;

internal static class PackageAccess
{
    /// <summary>
    /// Both failure paths return null, with message as the headline and detail as the packages
    /// folder or the exception text. On success, message is the file name and detail is the package
    /// summary plus which verification applied.
    /// </summary>
    public static RulePackage? LoadCurrent(out string message, out string? detail)
    {
        detail = null;
        var path = AddinSettings.Load().ResolvePackagePath();
        if (path is null)
        {
            message = "규칙 패키지가 없습니다. 사내 도구(BIMChecker.Tools)로 만든 "
                + "rules_package_*.json 을 아래 폴더에 넣어 주세요.";
            detail = RulePackageLocator.PackagesFolder;
            return null;
        }
        try
        {
            // The trust file's presence only chooses the suffix in detail: signature verified, or
            // checksum only. Any exception from loading is logged and turned into a null result.
            var rootTrust = Path.Combine(RulePackageLocator.RootFolder,
                "package-trust.json");
            var package = PackageSignature.LoadWithTrust(path, rootTrust);
            message = Path.GetFileName(path);
            detail = package.Summary() + (File.Exists(rootTrust)
                ? " · 전자서명 검증됨" : " · 체크섬 검증만 수행 (신뢰 공개키 미설정)");
            return package;
        }
        catch (System.Exception e)
        {
            message = "규칙 패키지를 읽지 못했습니다.";
            detail = e.Message;
            Log.Error("PackageAccess", e);
            return null;
        }
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class ShowResultsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message,
        ElementSet elements)
    {
        try
        {
            // Without a pane instance there is nothing to show, so the throw routes into the
            // catch, which logs the error and points the user at the log file.
            if (ResultsPane.Instance is null)
                throw new System.InvalidOperationException(
                    "검토 결과 화면을 초기화하지 못했습니다. Revit을 다시 실행해 주세요.");
            commandData.Application.GetDockablePane(ResultsPane.PaneId).Show();
            Log.Info("검토 결과 패널 열기");
            return Result.Succeeded;
        }
        catch (System.Exception e)
        {
            Log.Error("ShowResults", e);
            MessageWindow.Show("검토 결과", "결과 화면을 열지 못했습니다.",
                e.Message + "\n로그: " + Log.Path);
            return Result.Failed;
        }
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class RunCheckCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message,
        ElementSet elements)
    {
        // Any false from the dialog maps to Cancelled, not Failed: no open document, login
        // declined, dialog dismissed, or a run that did not succeed.
        return ShowReviewDialog(commandData.Application)
            ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>Reviewed current-law screen.</summary>
    public static bool ShowReviewDialog(UIApplication app)
    {
        // message is assigned only in the catch; every path through the try returns, so the final
        // MessageWindow call is reached only after an exception.
        string message;
        try
        {
            if (app.ActiveUIDocument == null)
            {
                MessageWindow.Show("법규 검토", "먼저 검사할 RVT 도면을 열어 주세요.");
                return false;
            }
            if (!EnsureLoggedIn(app)) return false;

            // Inspecting with a null path yields the path to preselect. The dialog gets two
            // callbacks: one re-inspects a chosen path, and the other returns either a readiness
            // report or the inspection errors when the check cannot run.
            var initialPath = ReviewedLawCheck.Inspect(app, null).Path;
            var dialog = new ReviewedPackageWindow(initialPath,
                path => ReviewedLawCheck.Inspect(app, path),
                path =>
                {
                    var check = ReviewedLawCheck.Inspect(app, path);
                    if (!check.CanRun)
                        return "모델 점검을 진행할 수 없습니다.\n" +
                            string.Join("\n", check.Errors);
                    return ReadinessCommand.BuildReport(app, check.Package,
                        "", "");
                });
            // Setting Owner to Revit's main window handle parents the modal WPF window to Revit.
            new System.Windows.Interop.WindowInteropHelper(dialog)
                { Owner = app.MainWindowHandle };
            if (!dialog.ShowDialog().GetValueOrDefault()) return false;
            // Runs with exactly the path and checksum the user confirmed in the dialog.
            var outcome = ReviewedLawCheck.Run(app, dialog.SelectedPath,
                false, dialog.SelectedChecksum);
            if (!outcome.Success)
                MessageWindow.Show("법규 검토", "검토를 완료하지 못했습니다.",
                    string.Join("\n", outcome.Errors));
            return outcome.Success;
        }
        catch (System.Exception e)
        {
            Log.Error("LawReviewDialog", e);
            message = e.Message;
        }
        MessageWindow.Show("법규 검토", "검토 창을 열거나 실행하지 못했습니다.", message);
        return false;
    }

    internal static bool EnsureLoggedIn(UIApplication app)
    {
        // When the license check passes, no window appears. Otherwise the login window shows the
        // reason, and closing it without a true dialog result counts as not logged in.
        if (LicenseManager.CanRunCheck(out var reason)) return true;
        var login = new LoginWindow(reason);
        new System.Windows.Interop.WindowInteropHelper(login)
            { Owner = app.MainWindowHandle };
        return login.ShowDialog().GetValueOrDefault();
    }

    /// <summary>Runs a check (license gated) and shows the results window.
    /// Returns true if the run completed.</summary>
    public static bool RunAndShow(UIApplication app)
    {
        try
        {
            return RunAndShowCore(app);
        }
        catch (System.Exception e)
        {
            Log.Error("RunCheck failed", e);
            // Any exception, whether from login or from the run, is logged, flagged on the pane if
            // one exists, and shown; the caller then gets false.
            ResultsPane.Instance?.MarkExecutionFailed();
            MessageWindow.Show("법규 검토", "검토를 완료하지 못했습니다.", e.Message);
            return false;
        }
    }

    private static bool RunAndShowCore(UIApplication app)
    {
        if (!EnsureLoggedIn(app)) return false;
        // With no path and no dialog, the run relies on ReviewedLawCheck to find the package. On
        // failure the user is sent to the ribbon review window to choose one.
        var outcome = ReviewedLawCheck.Run(app, null, false);
        if (!outcome.Success)
            MessageWindow.Show("법규 검토",
                "검수된 운영 패키지가 필요하거나 검사 중 문제가 발생했습니다.",
                string.Join("\n", outcome.Errors) +
                "\n리본의 ‘법규 검토’ 창에서 검수 패키지를 선택·확인해 주세요.");
        return outcome.Success;
    }

    internal static void ExecutePackage(UIApplication app, RulePackage pkg,
        ProjectContext ctx, LawCheckOutcome outcome)
    {
        var doc = app.ActiveUIDocument.Document;
        // The stopwatch is read before CheckEngine runs, so the logged time covers extraction and
        // scope application only.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The profile is matched by exact name and is null when none matches. It is passed to both
        // extractors and to the engine.
        var profile = pkg.Profiles.FirstOrDefault(p => p.Name == ctx.ProfileName);
        // Full extraction is used when room legal inputs exist, any dimension input exists, or any
        // rule in force at the base date uses a measure RoomLegalInputConfiguration supports; a
        // null MeasureId is tested as "". For example, with no room inputs, zero dimension inputs
        // and no such rule, the rule-scoped ExtractForRules is used.
        var snapshot = ctx.RoomLegalInputs != null ||
            ctx.DimensionInputs.Count > 0 ||
            pkg.RulesAt(ctx.BaseDate).Any(r =>
                RoomLegalInputConfiguration.Supports(r.MeasureId ?? ""))
            ? RevitExtractor.Extract(doc, ctx.PhaseName, profile)
            : RevitExtractor.ExtractForRules(doc, ctx, pkg, profile);
        // Room scopes apply when Rooms were extracted or when no category list was recorded
        // (null). A failed Apply adds a diagnostic instead of stopping the run.
        if (ctx.RoomScopes != null &&
            (snapshot.Project.ExtractedCategories is null ||
             snapshot.Project.ExtractedCategories.Contains("Rooms")))
        {
            if (!ctx.RoomScopes.Apply(snapshot))
                snapshot.Diagnostics.Add(
                    "저장된 ROOM 범위가 현재 문서·공정·ROOM 구성과 다릅니다. " +
                    "공간 범위 재확인 필요");
        }
        // A mismatch in the saved review inputs is likewise recorded as a diagnostic, and the
        // check still runs.
        if (ctx.ReviewInputs != null && !ctx.ReviewInputs.Apply(snapshot))
            snapshot.Diagnostics.Add(
                "저장된 검토 입력의 문서·공정·모델·범위 정보가 변경되었습니다. " +
                "검토 입력 재확인 필요");
        // Each category the user confirmed gets a project-scope Complete entry whose evidence
        // names the phase.
        foreach (var category in ctx.CompleteCategories)
            snapshot.Completeness.Entries.Add(new CompletenessEntry
            {
                Category = category, ScopeKey = "project",
                State = CompletenessState.Complete,
                Evidence = "프로젝트 설정의 사용자 범위 확인 · Phase " + ctx.PhaseName
            });
        double extractSec = sw.Elapsed.TotalSeconds;
        var run = CheckEngine.Run(pkg, snapshot, ctx,
            new MappedMeasureResolver(null), profile);
        Log.Info(string.Format(
            "RunCheck: {0} · 추출 {1:0.0}s ({2}) · {3}",
            doc.Title, extractSec, snapshot.Summary(), run.Summary()));
        // Only the first 20 diagnostics go to the log.
        foreach (var d in snapshot.Diagnostics.Take(20)) Log.Warn("extract: " + d);
        outcome.ExecutionCompleted = true;
        outcome.RunId = run.RunId;
        outcome.RuleKinds = run.ActiveRules;
        outcome.ResultRows = run.Results.Count;
        // Status keys become strings so the outcome carries plain names.
        outcome.StatusCounts = run.Counts.ToDictionary(x => x.Key.ToString(),
            x => x.Value);
        outcome.Warnings.AddRange(run.Warnings);
        // Results are grouped by rule id and version. LawKey comes from the package rule matching
        // both, or null if there is none. For example, three results for one rule version, two
        // with one status and one with another, give Count 3 and Statuses with counts 2 and 1.
        outcome.ByRule = run.Results.GroupBy(r =>
                new { r.RuleId, r.RuleVersion })
            .Select(g => (object)new
            {
                g.Key.RuleId, g.Key.RuleVersion,
                LawKey = pkg.Rules.FirstOrDefault(r => r.RuleId == g.Key.RuleId &&
                    r.Version == g.Key.RuleVersion)?.LawKey,
                Count = g.Count(),
                Statuses = g.GroupBy(r => r.Status.ToString())
                    .ToDictionary(x => x.Key, x => x.Count())
            }).ToList();
        // The context is cloned so later edits to ctx do not alter the archived copy. Save returns
        // the archive path, which is stored on the outcome.
        var archive = new RunArchive
        {
            Run = run,
            Snapshot = snapshot,
            Context = ctx.Clone(),
            Package = pkg
        }.Save(Path.Combine(RulePackageLocator.RootFolder, "runs"));
        outcome.ArchivePath = archive;
        Log.Info("검토 결과 저장: " + archive);
        // Failing to load or show the pane does not fail the run, because the results are already
        // archived.
        try
        {
            ShowResults(app, run, pkg, doc.Title, archive);
        }
        catch (System.Exception e)
        {
            outcome.Warnings.Add("검사는 저장됐지만 결과 패널을 열지 못했습니다: " + e.Message);
            Log.Error("OpenReviewedResults", e);
        }
    }

    // The pane is WPF. It stands in a method of its own so that the runs calling it compile and
    // run up to it where WPF cannot be loaded.
    internal static void ShowResults(UIApplication app, CheckRun run, RulePackage pkg, string title, string archive)
    {
        // Load is skipped when there is no pane instance, but the pane is still asked to show.
        ResultsPane.Instance?.Load(run, pkg, title, archive);
        app.GetDockablePane(ResultsPane.PaneId).Show();
    }
}
