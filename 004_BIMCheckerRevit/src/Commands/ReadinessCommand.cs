/*
 * Builds and shows a read-only text report on how ready the active model is for checking.
 * BuildReport extracts a snapshot using the saved phase and profile and reapplies the saved room
 * scopes, review inputs and complete categories. It then lists element counts per category along
 * with stair-level and room-door connection counts. Up to eight diagnostics follow. With a loaded
 * rule package it runs the checks and appends their summary; otherwise it appends the package load
 * message and detail.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Results;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.Storage;
using BIMChecker.Revit.UI;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Commands;

/// <summary>
/// 프로젝트 점검. 스냅샷 추출 진단과 법규 판정까지 수행한다.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ReadinessCommand : IExternalCommand
{
    /// <summary>
    /// With no active document, a message is shown and the command returns Cancelled.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var doc = commandData.Application.ActiveUIDocument?.Document;
        if (doc is null)
        {
            MessageWindow.Show("모델 점검", "열린 문서가 없습니다.", null, "M");
            return Result.Cancelled;
        }
        // pkg may be null, in which case the two out messages explain why and end up in the
        // report.
        var pkg = PackageAccess.LoadCurrent(out var pkgMsg, out var pkgDetail);
        MessageWindow.Show("모델 점검", doc.Title,
            BuildReport(commandData.Application, pkg, pkgMsg, pkgDetail), "M");
        return Result.Succeeded;
    }

    internal static string BuildReport(UIApplication app, RulePackage? pkg, string pkgMsg, string pkgDetail)
    {
        // The document is read again from the UIApplication, so callers of this internal method
        // get an exception when nothing is open.
        var doc = app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("열린 문서가 없습니다.");
        var ctx = ProjectContextStore.Load(doc);
        var snapshot = RevitExtractor.Extract(
            doc,
            ctx.PhaseName,
            pkg?.Profiles.FirstOrDefault(p => p.Name == ctx.ProfileName));
        // A failed Apply is reported as a diagnostic rather than stopping the report.
        if (ctx.RoomScopes is not null && !ctx.RoomScopes.Apply(snapshot))
        {
            snapshot.Diagnostics.Add("저장된 ROOM 범위가 현재 문서·공정·ROOM 구성과 다릅니다. 공간 범위 재확인 필요");
        }
        if (ctx.ReviewInputs is not null && !ctx.ReviewInputs.Apply(snapshot))
        {
            snapshot.Diagnostics.Add("저장된 검토 입력의 문서·공정·모델·범위 정보가 변경되었습니다. 검토 입력 재확인 필요");
        }
        // Each category saved as complete is recorded as complete for the whole project (the
        // entry's default ScopeKey "project"), citing the project settings, as the law check does.
        foreach (var category in ctx.CompleteCategories)
        {
            snapshot.Completeness.Entries.Add(new CompletenessEntry
            {
                Category = category,
                State = CompletenessState.Complete,
                Evidence = "프로젝트 설정의 사용자 범위 확인"
            });
        }
        var lines = new System.Collections.Generic.List<string>
        {
            $"추출 {snapshot.ExtractSeconds:0.0}초 · 공정 {snapshot.Project.Phase ?? "-"} · {snapshot.Summary()}",
            ""
        };
        var counts = snapshot.Project.CategoryCounts;
        // Each category gets ○ when its count is above zero and × otherwise. The key is
        // left-aligned to 9 characters and the count right-aligned to 6 with thousand separators,
        // so a key "Walls" with 1234 gives "○ Walls" padded, then " 1,234".
        lines.Add(string.Join("\n", counts.Select(kv =>
            $"{(kv.Value > 0 ? "○" : "×")} {kv.Key,-9} {kv.Value,6:N0}")));
        var graph = RoomDoorGraph.Build(snapshot);
        var flow = StairFloorGraph.Build(snapshot);
        lines.Add($"계단 레벨 참조 {flow.References.Count}건 · 미확정 {flow.UnresolvedStairs.Count}건 · 모델 계단 조립체 {flow.ModelAssemblyCount}개 (통행 가능성·독립 피난계단 수 미확정)");
        lines.Add($"\nRoom 간 문 연결 {graph.Edges.Count}건 · 양쪽 Room 연결 미확정 {graph.UnresolvedDoors.Count}건 (외부 출입문 포함 가능, 피난 통행 판정 전 단계)");
        if (snapshot.Diagnostics.Count > 0)
        {
            lines.Add("");
            lines.Add($"진단 {snapshot.Diagnostics.Count}건");
            // Only the first 8 diagnostics are listed, though the heading shows the full count.
            lines.AddRange(snapshot.Diagnostics.Take(8).Select(d => "  " + d));
        }
        if (pkg is not null)
        {
            var run = CheckEngine.Run(
                pkg, snapshot, ctx,
                new BIMChecker.Core.Measures.MappedMeasureResolver(),
                pkg.Profiles.FirstOrDefault(p => p.Name == ctx.ProfileName));
            lines.Add("");
            lines.Add(ReadinessSummary.Build(run, pkg));
            // The note about unsaved project conditions appears only when a package was loaded and
            // the checks ran.
            if (!ctx.SavedAt.HasValue)
            {
                lines.Add("");
                lines.Add("※ 프로젝트 조건이 저장되지 않았습니다. 법규 설정에서 입력하면 판단 보류(ApplicabilityUnknown)가 줄어듭니다.");
            }
        }
        else
        {
            lines.Add("");
            lines.Add(pkgMsg + "\n" + pkgDetail);
        }

        // The element total is the sum of all category counts shown above.
        var total = counts.Values.Sum();
        return $"{doc.Title}\n요소 {total:N0}개 · 링크 {snapshot.Project.LinkLoaded}/{snapshot.Project.LinkCount} 로드\n\n{string.Join("\n", lines)}";
    }
}
