/*
 * Exports the review data of an open project document to a database file and returns that file's
 * manifest as compact JSON. ExportModel works on a clone of the saved project context and fills in
 * the phase if none is saved. It then extracts a snapshot for that phase and reapplies the saved
 * room scopes, review inputs and complete categories. If the rule package can run, it also records
 * each rule's measurement and the measure versions. The database is written only if the document's
 * modified flag is unchanged at the end. BindVisualFiles hands a list of file paths to the
 * database.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Reports;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Commands;

public static class MitetraModelExport
{
    public static string ExportModel(Document document, string outputPath, string viewName)
    {
        RevitThreadGuard.AssertAccess();
        if (document.IsFamilyDocument) throw new InvalidOperationException("법규 검토 데이터는 프로젝트 문서에서 내보낼 수 있습니다.");
        // The flag is recorded before any extraction so the check before saving can tell whether
        // extracting or checking changed the document.
        bool wasModified = document.IsModified;
        var context = ProjectContextStore.Load(document).Clone();
        string phaseSource = "saved";
        // With no saved phase, the active view's phase is used. If there is no active view, no
        // phase parameter, or the element is not a Phase, the last phase in document.Phases is
        // used instead, and phaseSource records that fallback.
        if (string.IsNullOrWhiteSpace(context.PhaseName))
        {
            var viewPhaseId = document.ActiveView?.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
            context.PhaseName = (viewPhaseId is null ? null : document.GetElement(viewPhaseId) as Phase)?.Name
                ?? document.Phases.Cast<Phase>().LastOrDefault()?.Name;
            phaseSource = "export-view-or-last-phase";
        }
        // A saved phase must still exist by exact name. An empty result, as in a document with no
        // phases, also throws here.
        if (string.IsNullOrWhiteSpace(context.PhaseName) || !document.Phases.Cast<Phase>().Any(p => p.Name == context.PhaseName))
            throw new InvalidOperationException("저장된 검토 공정을 현재 도면에서 찾을 수 없습니다.");
        var reviewed = ReviewedPackage.Inspect(AddinSettings.Load().ResolvePackagePath(), Path.Combine(RulePackageLocator.RootFolder, "package-trust.json"), context);
        // Unlike import, a package that cannot run does not stop the export. The profile stays
        // null, no measurements are added, and reviewed.Errors go into the diagnostics.
        var package = reviewed.CanRun ? reviewed.Package : null;
        var profile = package?.Profiles.FirstOrDefault(p => p.Name == context.ProfileName);
        var snapshot = RevitExtractor.Extract(
            document,
            context.PhaseName,
            profile);
        // A failed Apply only adds a diagnostic, so the export still goes ahead with the unscoped
        // snapshot.
        if (context.RoomScopes is not null && !context.RoomScopes.Apply(snapshot)) snapshot.Diagnostics.Add("저장된 ROOM 범위 재확인 필요");
        if (context.ReviewInputs is not null && !context.ReviewInputs.Apply(snapshot)) snapshot.Diagnostics.Add("저장된 검토 입력 재확인 필요");
        foreach (var category in context.CompleteCategories)
            snapshot.Completeness.Entries.Add(new CompletenessEntry { Category = category, ScopeKey = "project", State = CompletenessState.Complete, Evidence = "저장된 프로젝트 설정의 사용자 범위 확인" });
        // The document's CreationGUID becomes the model identity that import later compares
        // against.
        var data = MitetraModelDatabase.Create(snapshot, context, document.CreationGUID.ToString());
        data.Manifest["export_context"] = JObject.FromObject(context);
        data.Profile = profile;
        data.Manifest["view_name"] = viewName;
        data.Manifest["phase_source"] = phaseSource;
        data.Manifest["producer_version"] = typeof(MitetraModelExport).Assembly.GetName().Version?.ToString();
        data.Manifest["revit_version"] = document.Application.VersionNumber;
        data.Manifest["package_id"] = package?.PackageId;
        data.Manifest["package_checksum"] = package?.ComputeChecksum();
        // Only the id and checksum identify the package; the package itself is marked as not
        // included.
        data.Manifest["package_included"] = false;
        data.Manifest["diagnostics"] = new JArray(snapshot.Diagnostics.Concat(reviewed.Errors));
        if (package is not null)
        {
            // Rules whose result has no Measurement are left out of the array.
            var run = CheckEngine.Run(package, snapshot, context, new MappedMeasureResolver(), profile);
            data.Measurements = new JArray(run.Results
                .Where(r => r.Measurement is not null)
                .Select(r => new JObject
                {
                    ["rule_id"] = r.RuleId,
                    ["rule_version"] = r.RuleVersion,
                    ["measurement"] = JObject.FromObject(r.Measurement!)
                }));
            data.Manifest["measure_versions"] = new JArray(package.Measures.Select(m => new JObject
            {
                ["measure_id"] = m.MeasureId,
                ["version"] = m.Version,
                ["calculator_id"] = m.CalculatorId,
                ["calculator_version"] = m.CalculatorVersion
            }));
        }
        // The count is taken after the optional run, so it reflects whatever Measurements holds at
        // this point.
        data.Manifest["measurement_count"] = data.Measurements.Count;
        if (document.IsModified != wasModified)
            throw new InvalidOperationException("검토 자료 수집 중 문서 변경 상태가 달라졌습니다.");
        // Saving happens only after the modified-state check, so a rejected export writes no file.
        MitetraModelDatabase.Save(data, outputPath);
        return data.Manifest.ToString(Formatting.None);
    }

    public static void BindVisualFiles(string databasePath, string[] paths)
    {
        MitetraModelDatabase.BindVisualFiles(databasePath, paths);
    }
}
