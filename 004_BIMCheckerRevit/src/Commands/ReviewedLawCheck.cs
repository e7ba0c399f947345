/*
 * Runs reviewed rule packages against the active Revit document. Inspect checks a package against
 * the stored project context and adds document and phase errors. Run gates on the license, the
 * inspection, an optional expected checksum and dry-run mode. A real run from a new source
 * installs the package, may filter out preview rules, executes the rules, and then records the
 * installed package as the active one in settings. Results and errors are gathered in
 * LawCheckOutcome, which RunFromPilot serializes to JSON. A real run that does not succeed marks
 * the results pane as failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Licensing;
using BIMChecker.Revit.Storage;
using BIMChecker.Revit.UI;
using Newtonsoft.Json;

namespace BIMChecker.Revit.Commands;

/// <summary>
/// Run sets the flags, phase, errors and warnings itself, and passes the same instance to
/// RunCheckCommand.ExecutePackage.
/// </summary>
public sealed class LawCheckOutcome
{
    public bool Success { get; set; }
    public bool DryRun { get; set; }
    public bool PackageActivated { get; set; }
    public bool ExecutionCompleted { get; set; }
    public string Document { get; set; }
    public string Phase { get; set; }
    public string RunId { get; set; }
    public string ArchivePath { get; set; }
    public int RuleKinds { get; set; }
    public int ResultRows { get; set; }
    public Dictionary<string, int> StatusCounts { get; set; } = new();
    public List<object> ByRule { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public ReviewedPackageReport Package { get; set; }
}

public static class ReviewedLawCheck
{
    /// <summary>
    /// The same trust file is passed to both inspection and installation.
    /// </summary>
    private static string TrustPath => Path.Combine(RulePackageLocator.RootFolder, "package-trust.json");

    private static string CurrentPath()
    {
        return AddinSettings.Load().ResolvePackagePath();
    }

    /// <summary>
    /// A null path inspects the package currently set in the add-in settings. With no open
    /// document, an empty context is used, so the package is still inspected and the missing
    /// document is reported beside its findings.
    /// </summary>
    public static ReviewedPackageReport Inspect(Autodesk.Revit.UI.UIApplication app, string path = null)
    {
        var doc = app.ActiveUIDocument?.Document;
        var context = doc == null ? new ProjectContext() : BIMChecker.Revit.Storage.ProjectContextStore.Load(doc);
        var report = ReviewedPackage.Inspect(path ?? CurrentPath(), TrustPath, context);
        if (doc == null)
            report.Errors.Add("열린 Revit 문서가 없습니다.");
        else if (doc.IsFamilyDocument)
            report.Errors.Add("프로젝트 RVT에서 실행해 주세요. 패밀리 문서는 검사 대상이 아닙니다.");
        else if (string.IsNullOrWhiteSpace(context.PhaseName) ||
                 !doc.Phases.Cast<Phase>().Any(p => p.Name == context.PhaseName))
            report.Errors.Add("법규 설정에서 현재 도면의 공정(Phase)을 선택하고 저장해 주세요.");
        return report;
    }

    public static LawCheckOutcome Run(Autodesk.Revit.UI.UIApplication app, string sourcePath,
                                      bool dryRun, string expectedChecksum = null)
    {
        var doc = app.ActiveUIDocument?.Document;
        var outcome = new LawCheckOutcome { DryRun = dryRun, Document = doc?.PathName };
        try
        {
            if (!LicenseManager.CanRunCheck(out var licenseError))
            { outcome.Errors.Add(licenseError); return outcome; }
            var package = Inspect(app, sourcePath);
            outcome.Package = package;
            // A checksum mismatch is added to the package errors before CanRun is read.
            if (expectedChecksum != null && package.Checksum != expectedChecksum)
                package.Errors.Add("미리 확인한 패키지가 변경됐습니다. 다시 확인해 주세요.");
            if (!package.CanRun)
            {
                outcome.Errors.AddRange(package.Errors);
                return outcome;
            }
            var context = BIMChecker.Revit.Storage.ProjectContextStore.Load(doc);
            outcome.Phase = context.PhaseName;
            // A dry run stops after validation: nothing is installed, settings are untouched, and
            // the finally block does not mark the pane.
            if (dryRun)
            {
                outcome.Success = true;
                return outcome;
            }
            // A null sourcePath runs the configured package in place. Otherwise the package is
            // installed first, with the checksum from the inspection above.
            if (sourcePath != null)
            {
                package = ReviewedPackage.Install(sourcePath, RulePackageLocator.PackagesFolder,
                    TrustPath, context, package.Checksum);
                outcome.Package = package;
                if (!package.CanRun)
                {
                    outcome.Errors.AddRange(package.Errors);
                    return outcome;
                }
            }
            var settings = AddinSettings.Load();
            // toRun, not package.Package, is what executes. Any preview filtering is reported to
            // the caller as warnings and also logged.
            var toRun = PreviewRules.ApplyIfEnabled(package.Package, settings, RulePackageLocator.PackagesFolder, out var preview);
            if (preview != null)
            {
                outcome.Warnings.Add(preview.Describe());
                Log.Info("PreviewRules: " + preview.Describe() + " · " + preview.Path);
                foreach (var skipped in preview.Skipped)
                {
                    outcome.Warnings.Add("검수 전 규칙 제외: " + skipped);
                    Log.Warn("PreviewRules skipped: " + skipped);
                }
            }
            RunCheckCommand.ExecutePackage(app, toRun, context, outcome);
            // The new package becomes active only after execution returns without an exception.
            if (sourcePath != null)
            {
                var loaded = AddinSettings.Load();
                loaded.PackagePath = package.Path;
                loaded.Save();
                outcome.PackageActivated = true;
            }
            outcome.Success = true;
            return outcome;
        }
        catch (Exception ex)
        {
            outcome.Errors.Add(ex.Message);
            Log.Error("ReviewedLawCheck", ex);
            return outcome;
        }
        finally
        {
            // The finally block also runs after the early returns and the catch, so a license
            // failure, a package error or an exception in a real run marks the pane.
            if (!dryRun && !outcome.Success)
                MarkExecutionFailed();
        }
    }

    // The pane is WPF and stands in a method of its own, so Run compiles where WPF cannot be
    // loaded; there no pane was ever made, and none is marked.
    private static void MarkExecutionFailed()
    {
        try { MarkPane(); }
        catch (FileNotFoundException) { }
    }

    private static void MarkPane() => BIMChecker.Revit.UI.ResultsPane.Instance?.MarkExecutionFailed();

    /// <summary>
    /// No expected checksum is passed here, so pilot runs skip the checksum comparison.
    /// </summary>
    public static string RunFromPilot(Autodesk.Revit.UI.UIApplication app, string packagePath, bool dryRun)
        => JsonConvert.SerializeObject(Run(app, packagePath, dryRun), Formatting.None);
}

/// <summary>
/// The command opens in a read-only transaction and returns Cancelled when the review dialog
/// returns false.
/// </summary>
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.ReadOnly)]
public class ApplyReviewedPackageCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var app = data.Application;
        if (!RunCheckCommand.ShowReviewDialog(app)) return Result.Cancelled;
        return Result.Succeeded;
    }
}
