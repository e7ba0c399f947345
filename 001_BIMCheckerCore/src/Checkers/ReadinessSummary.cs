using BIMChecker.Core.Measures;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BIMChecker.Core.Checkers
{
    public static class ReadinessSummary
    {
        public static string Build(CheckRun run, RulePackage pkg)
        {
            // Rule-level judgment: a rule is "determined" only when every result is decisive,
            // "extractable" when at least one result measured, and blocked when any result is
            // not applicable.
            // RuleId, not NormativeSource: two active rules can legitimately quote the same
            // article (건축물의 피난·방화구조 등의 기준에 관한 규칙 제31조제1항 has at least
            // three active rules for the same object), and grouping by the shared citation
            // collapses independent rules into one line.
            var byRule = run.Results.GroupBy(r => r.RuleId).ToList();
            // A rule counts as decided only when every one of its results is Pass or Fail, so a
            // single NoData, Warning or Manual result keeps the whole rule out of this count.
            int decided = byRule.Count(g => g.All(r => r.Status == DisplayStatus.Pass || r.Status == DisplayStatus.Fail));
            // A null Measurement counts as not measured. Estimated values count as extractable as
            // well, so this count can be higher than the decided count.
            int extractable = byRule.Count(g => g.Any(r => r.Measurement?.Quality == MeasurementQuality.Validated
                || r.Measurement?.Quality == MeasurementQuality.Estimated));
            // The status counts below overlap, because one rule can hold results in several
            // statuses. Their sum can therefore be larger than ActiveRules.
            int warning = byRule.Count(g => g.Any(r => r.Status == DisplayStatus.Warning));
            int error = byRule.Count(g => g.Any(r => r.Status == DisplayStatus.Error));
            int noData = byRule.Count(g => g.Any(r => r.Status == DisplayStatus.NoData));
            int manual = byRule.Count(g => g.Any(r => r.Status == DisplayStatus.Manual));
            int blocked = byRule.Count(g => g.Any(r => r.Status == DisplayStatus.NotApplicable));

            // Unique blocking subjects per reason code (the same element may repeat across axes),
            // and a reason's impact must be counted over rules, not results — otherwise Level is
            // multiplied by every rule it happens to touch. Rules, subjects and occurrences are
            // reported; a rule summed from per-reason counts would be wrong because the same rule
            // can carry two reasons with the same shared subject key.
            var byReason = run.Results
                .Where(r => r.Status == DisplayStatus.NoData || r.Status == DisplayStatus.Error)
                .SelectMany(r => r.ReasonCodes.Select(c => c.Split('(')[0]).Distinct()
                    .Select(code => new { code, r.RuleId, r.SubjectKey, r.ScopeKey }))
                .GroupBy(x => x.code)
                .Select(g => new
                {
                    code = g.Key,
                    rules = g.Select(x => x.RuleId).Distinct().Count(),
                    occurrences = g.Count(),
                    subjects = g.Select(x => new { x.SubjectKey, x.ScopeKey }).Distinct().Count()
                })
                .OrderByDescending(x => x.rules).ThenByDescending(x => x.subjects)
                .ThenBy(x => x.code, StringComparer.Ordinal)
                .ToList();

            // Names the room exclusion codes for display. Any code not listed here falls to the
            // "area zero, cause not confirmed" label, not to an error.
            string Label(string code)
            {
                switch (code)
                {
                    case "Unplaced": return "미배치";
                    case "NotEnclosed": return "미폐합";
                    case "Redundant": return "중복 영역";
                    case "PhaseExcluded": return "공정 제외";
                    case "NonPrimaryOption": return "비주 설계옵션 제외";
                    default: return "면적 0·원인 미확정";
                }
            }

            var lines = new List<string>();
            // The counts are numbers of affected rules per status and may overlap, as the label
            // itself warns. Rules with no results at all appear in none of them.
            lines.Add($"규칙 {run.ActiveRules}건: 확정 판정 {decided} / 데이터 보완 {noData} / 수동 {manual} / 미적용 {blocked} / 판단 보류 {warning} / 오류 {error} (상태별 영향 규칙 수, 중복 가능)");
            lines.Add("");
            // Both rates divide by ActiveRules, not by the number of rules that produced results,
            // and a zero guard keeps an empty package from dividing by zero. Example: 40 active
            // rules with 30 extractable gives 75.0%.
            lines.Add($"추출 가능률 {(run.ActiveRules == 0 ? 0 : 100.0 * extractable / run.ActiveRules):0.0}% · 확정 판정률 {(run.ActiveRules == 0 ? 0 : 100.0 * decided / run.ActiveRules):0.0}% (전체 규칙 기준)");
            lines.Add("추출: 규칙 내 1개 이상 측정 성공(추정 포함). 확정: 해당 규칙의 모든 결과가 Pass/Fail. 부분 누락은 확정에 포함하지 않음.");
            lines.Add("데이터 보완 우선순위 (영향 규칙 수 → 고유 대상 수 내림차순, 원인 간 중복 가능)");
            int rank = 0;
            // Each code arrives here with any parenthesised suffix removed, so
            // "EmptyValue(Height)" is ranked as EmptyValue. Ranks start at 1.
            foreach (var e in byReason)
                lines.Add($"  {++rank}. {e.code}: 발생 {e.occurrences}건 / 고유 대상 {e.subjects}개 / 영향 규칙 {e.rules}개 — {Hint(e.code)}");

            // This section appears only when the run recorded warnings.
            if (run.Warnings.Count > 0)
            {
                lines.Add("");
                lines.Add("실행 경고");
                foreach (var w in run.Warnings) lines.Add("  " + w);
            }

            // Items that were present and visible in the model but removed from the valid
            // space aggregate. Shown here so the disclosure is unmissable next
            // to the readiness counts a reviewer reads first.
            if (run.RoomDiagnostics.Count > 0)
            {
                lines.Add("");
                lines.Add("유효 공간 집계에서 제외된 ROOM (배치별 고유 대상, 면적 합산 제외)");
                // Counts distinct keys per code, so the same room reported twice under one code is
                // counted once.
                foreach (var g in run.RoomDiagnostics.GroupBy(d => d.Code).OrderBy(g => g.Key))
                    lines.Add($"  {Label(g.Key)}: {g.Select(d => d.Key.ToString()).Distinct().Count()}개");
                // Only the first 30 diagnostics are listed individually. The note below tells the
                // reader where the remaining ones are kept.
                foreach (var d in run.RoomDiagnostics.Take(30))
                    lines.Add($"  {Label(d.Code)} · {d.Name} · {d.Phase} · {d.Key}");
                if (run.RoomDiagnostics.Count > 30)
                    lines.Add("  나머지 ROOM 원본 키는 실행 아카이브에 보존됩니다.");
            }
            // Lines are joined with "\n" only, whatever the platform's own line ending.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Gives a repair hint for a reason code. Codes without a case, such as LinkUnavailable or
        /// UnitMismatch, get an empty hint, so the ranked line ends in a bare dash.
        /// </summary>
        static string Hint(string code)
        {
            switch (code)
            {
                case "NoRoom": return "Room 작성 필요";
                case "NoMapping": return "매핑 프로필에서 획득 경로 지정 (계산기 없음)";
                case "UserInputReconfirmationRequired": return "모델·공정 변경: 상세 설정 → 요소 치수·입력값에서 사용자 값을 재확인";
                case "EmptyValue": return "파라미터·프로젝트 조건 값 비어 있음";
                case "ScopeIncomplete": return "모델 범위의 완전성 미확인 — 요소 존재 여부와 별도로 모델링 완료·링크 확인";
                case "MissingGeometry": return "공간 계산기(3단계)";
                case "ApplicabilityUnknown": return "법규 설정에서 조건 확정";
                case "RuleDefinitionError": return "측정항목 검수·규칙 정의 확인";
                default: return "";
            }
        }
    }
}
