/*
 * Opens the settings window for the active document and, once saved, persists both the add-in
 * settings and the project context. The window is given callbacks that re-estimate the project for
 * a phase, scan candidates for a category and phase, extract a snapshot without a profile, and
 * bind law parameters. The same loaded context instance passed to the window is saved afterwards,
 * so the saved values are whatever it holds when the dialog closes. If writing to the document
 * fails, a message explains the fallback location.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.Mapping;
using BIMChecker.Revit.Storage;
using BIMChecker.Revit.UI;

namespace BIMChecker.Revit.Commands;

/// <summary>
/// 법규 설정 창. 저장하면 프로젝트 문서에 ProjectContext를 저장한다.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class SettingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument?.Document;
        if (doc is null)
        {
            MessageWindow.Show("법규 설정", "열린 문서가 없습니다.", null, "S");
            return Result.Cancelled;
        }

        var loaded = ProjectContextStore.Load(doc);
        // The first estimate uses the saved phase. The window calls EstimateFor again whenever a
        // different phase is chosen.
        var estimate = EstimateFor(doc, loaded.PhaseName);

        var settings = AddinSettings.Load();
        var window = new SettingsWindow(doc.Title, loaded, estimate, settings,
            phase => EstimateFor(doc, phase),
            (category, phase) => CandidateScanner.Scan(doc, category, phase),
            phase => RevitExtractor.Extract(doc, phase, null))
        {
            AddLawParameters = groups => BindLawParameters(doc, groups)
        };
        // The dialog is modal. Closing it without saving returns Cancelled and writes nothing.
        window.ShowDialog();
        if (!window.Saved)
        {
            return Result.Cancelled;
        }

        // The opening percent is stored per document path, so it is skipped for a document never
        // saved to disk or when there are no room legal inputs.
        if (loaded.RoomLegalInputs is not null && !string.IsNullOrWhiteSpace(doc.PathName))
        {
            settings.SetOpeningPercent(doc.PathName, loaded.RoomLegalInputs.DefaultOpenablePercent);
        }
        settings.DefaultProfile = loaded.ProfileName;
        settings.Save();
        // A false result only triggers the message below; the command still returns Succeeded.
        bool docSaved = ProjectContextStore.Save(doc, loaded);
        Log.Info($"ProjectContext saved: stored={docSaved}, " +
                 $"use={loaded.BuildingUse}, jur={loaded.JurisdictionCode}, floors={loaded.FloorsAbove}");

        if (!docSaved)
        {
            MessageWindow.Show("법규 설정",
                "프로젝트 조건을 문서에 저장하지 못해 사용자 폴더에만 저장했습니다.",
                $"읽기 전용 문서이거나 워크셰어링 잠금일 수 있습니다. " +
                $"저장 위치: {RulePackageLocator.RootFolder}\\projects",
                "S");
        }
        return Result.Succeeded;
    }

    /// <summary>
    /// A failing estimator is logged and replaced by an estimate whose FloorsSource carries the
    /// failure note, so the window can still open.
    /// </summary>
    private static ProjectEstimate EstimateFor(Document doc, string? phase)
    {
        try
        {
            return BIMChecker.Revit.Extractor.ProjectEstimator.Estimate(doc, phase);
        }
        catch (Exception ex)
        {
            Log.Error(nameof(ProjectEstimator), ex);
            return new ProjectEstimate { FloorsSource = "추출 실패: 로그 확인 필요" };
        }
    }

    /// <summary>
    /// The same summary is logged and returned to the window for display.
    /// </summary>
    private static string BindLawParameters(Document doc, System.Collections.Generic.IReadOnlyList<string> groups)
    {
        var report = LawParameterBinder.Bind(doc, groups);
        Log.Info("법규 파라미터 추가: " + report.Summary());
        return report.Summary();
    }
}
