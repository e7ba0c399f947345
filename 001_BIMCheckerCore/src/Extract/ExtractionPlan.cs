/*
 * Decides how much of the model must be extracted for a rule package and project: either a full
 * extraction with a recorded reason, or a narrowed list of categories and measure ids. Build walks
 * the rules in force at the project base date, filtered by domain and applicability. Any rule
 * whose measure depends on geometry, rooms, relations, element conditions or extra inputs switches
 * the plan to full. BuildDependencies turns a narrowed plan into a graph where each measure reads
 * the model category and a snapshot node reads every measure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;

namespace BIMChecker.Core.Extract {
    public sealed class ExtractionPlan {
        /// <summary>
        /// A narrowed plan may only name these categories; a rule targeting any other category
        /// forces full extraction.
        /// </summary>
        private static readonly string[] Supported = new string[] { "Rooms", "Doors", "Windows", "Walls", "Stairs", "Railings", "Parking", "Sprinklers", "FireAlarmDevices", "GenericModel" };
        public List<string> Categories { get; } = new List<string>();
        public List<string> MeasureIds { get; } = new List<string>();
        public bool Full { get; private set; }
        public string FullReason { get; private set; }
        public bool RoomBoundaries => Full;
        public bool Relations => Full;
        public bool Levels => NeedsMeasure("building.height") || NeedsMeasure("building.floors_above");
        /// <summary>
        /// Measure ids match case-insensitively here, while Includes uses the list's default
        /// case-sensitive string equality for categories.
        /// </summary>
        public bool NeedsMeasure(string id) => Full || MeasureIds.Contains(id, StringComparer.OrdinalIgnoreCase);
        public bool Includes(string category) => Full || Categories.Contains(category);
        public DependencyGraph BuildDependencies() {
            // A full plan has no graph, so callers must handle null.
            if (Full) return null;
            var graph = new DependencyGraph();
            graph.Inputs.Add("category:Model", new List<string>()); graph.Inputs.Add("category:TextNotes", new List<string>());
            foreach (string id in MeasureIds) graph.Inputs.Add("measure:" + id, new List<string> { "category:Model" });
            graph.Inputs.Add("snapshot", MeasureIds.Select(id => "measure:" + id).Concat(new[] { "category:Model" }).ToList());
            // The order is computed only to validate the graph, which throws on a missing node or
            // a cycle; the result is discarded.
            graph.TopologicalOrder(); return graph;
        }
        public static ExtractionPlan Build(RulePackage package, ProjectContext project) {
            var plan = new ExtractionPlan();
            // Later calls overwrite the reason, so FullReason holds the last trigger; nothing sets
            // Full back to false.
            Action<string> requireFull = reason => { plan.Full = true; plan.FullReason = reason; };
            if (project.ReviewInputs != null) requireFull("저장된 검토 입력의 모델 변경 확인은 전체 추출 필요");
            var rules = package.RulesAt(project.BaseDate, true)
                .Where(r => project.Domains.Count == 0 || project.Domains.Contains(r.Domain));
            foreach (RuleDefinition rule in rules) {
                // Only NotApplies skips a rule; every other applicability outcome still
                // contributes its measure.
                if (ApplicabilityEvaluator.Evaluate(rule, project).Item1 == Applicability.NotApplies) continue;
                MeasureDefinition measure = package.FindMeasure(rule.MeasureId);
                if (measure == null) { requireFull("측정 정의 없음"); continue; }
                // Level D rules and documentary measures add no measure id and cannot force full
                // extraction, though a missing measure definition already has.
                if (rule.Level == "D" || measure.IsDocumentary) continue;
                // The id is recorded before the checks below, so it stays listed even when one of
                // them forces full extraction.
                if (!plan.MeasureIds.Contains(measure.MeasureId)) plan.MeasureIds.Add(measure.MeasureId);
                if (measure.MeasureId == "site.corner_encroachment" || measure.MeasureId == "site.road_building_line_encroachment") {
                    requireFull("건축선·바닥 투영면 계산은 전체 형상 추출 필요");
                } else if (RoomLegalInputConfiguration.Supports(measure.MeasureId)) {
                    requireFull("Room 대상 판단과 자동 수치 계산의 경계·문·창 관계는 전체 추출 필요");
                } else if (rule.Precondition?["element_conditions"] != null) {
                    requireFull("요소 적용조건의 측정값·명시 속성 의존성은 전체 추출 필요");
                } else if (new[] { "building.footprint_area", "building.gross_area", "building.height", "building.coverage_ratio", "building.floor_area_ratio", "corridor.clear_width", "stair.walk_distance", "stair.headroom" }
                    .Contains(measure.MeasureId, StringComparer.OrdinalIgnoreCase)) {
                    requireFull("형상 참고값의 바닥·레벨·장애물·연결 경로는 전체 추출 필요");
                } else if (measure.MeasureId == "room.sprinkler_count" || measure.MeasureId == "room.detector_count") {
                    requireFull("실별 설비 담당 관계와 입력 완전성 필요");
                } else if (rule.Level == "C" || measure.RequiredInputs?.Count > 0 || rule.ExecPolicy?["required_relations"] != null
                    || !new[] { "element", "room", "project", "building", "site" }.Contains(rule.Scope ?? measure.Scope)) {
                    requireFull("공간/관계/추가 입력 의존성은 전체 추출 유지");
                } else {
                    string category = MappedMeasureResolver.NormalizeCategory(rule.TargetCategory ?? measure.TargetCategory ?? "");
                    if (category != "" && category != "Project") {
                        if (!Supported.Contains(category)) { requireFull("추출 카테고리 계약 확인 필요: " + category); continue; }
                        if (!plan.Categories.Contains(category)) plan.Categories.Add(category);
                    }
                    // Stair and parking measures also pull in their own category whatever the rule
                    // targets; the stair id compares case-insensitively, the parking id exactly.
                    if (string.Equals(measure.MeasureId, "stair.direct_count", StringComparison.OrdinalIgnoreCase) && !plan.Categories.Contains("Stairs"))
                        plan.Categories.Add("Stairs");
                    if (measure.MeasureId == "parking.spaces_per_household" && !plan.Categories.Contains("Parking"))
                        plan.Categories.Add("Parking");
                }
            }
            // Sorting makes the plan independent of the order in which rules were visited.
            plan.Categories.Sort(); plan.MeasureIds.Sort();
            return plan;
        }
    }
}
