/*
 * Collects the outcome of checking a rule package before it runs: identity and checksum, rule
 * counts, base date and profile, signature verification, errors, warnings and coverage summaries.
 * CanRun gates execution on those errors and a loaded package, and Describe renders the record as
 * chooser text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Rules
{
    /// <summary>사용자가 패키지를 확인하고 제품에 승인해 둔 뒤에만 실행하는 절차입니다.</summary>
    public sealed class ReviewedPackageReport
    {
        public string Path { get; set; }
        public string PackageId { get; set; }
        public string Checksum { get; set; }
        public int PackageRules { get; set; }
        public int SelectedRules { get; set; }
        public int ExcludedRules { get; set; }
        public DateTime BaseDate { get; set; }
        public string ProfileName { get; set; }
        public SignatureReport Verification { get; set; } = new SignatureReport();
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<InspectionCoverage> Coverage { get; set; } = new List<InspectionCoverage>();
        /// <summary>
        /// Errors alone block a run; warnings do not.
        /// </summary>
        public bool CanRun => Errors.Count == 0 && Package != null;
        /// <summary>
        /// Left out of JSON, so a deserialized report has no package and CanRun is false.
        /// </summary>
        [JsonIgnore] public RulePackage Package { get; set; }

        /// <summary>
        /// Null package id and profile show fallback text; error, warning and coverage blocks
        /// appear only when non-empty.
        /// </summary>
        public string Describe() =>
            (CanRun ? "검사 준비 완료" : "적용할 수 없습니다")
            + $"\n패키지 {PackageId ?? "없음"} · 전체 {PackageRules}건 · 기준일·검토 범위 선택 {SelectedRules}건 · 빌드 제외 {ExcludedRules}건"
            + $"\n검토 기준일 {BaseDate:yyyy-MM-dd} · 프로필 {ProfileName ?? "일반 (시스템값·형상만)"}"
            + $"\n{Verification.Describe()}"
            + (Errors.Count == 0 ? "" : "\n\n" + string.Join("\n", Errors))
            + (Warnings.Count == 0 ? "" : "\n\n" + string.Join("\n", Warnings))
            // exact coverage belongs in the result report; this chooser shows the compact counts.
            + (Coverage.Count == 0 ? "" :
                "\n\n검사 범위 (선택 패키지 기준)\n" + string.Join("\n", Coverage.Select(c => c.Summary))
                + "\n규칙 포함 여부이며, 모델 자료와 적용 조건에 따라 판정이 보류될 수 있습니다.");
    }
}
