using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BIMChecker.Core.Rules
{
    /// <summary>패키지에 포함된 개별 규칙의 검수 근거 원자료.</summary>
    public sealed class RuleReviewEvidence
    {
        [JsonProperty("rule_id")] public string RuleId { get; set; } = string.Empty;
        [JsonProperty("version")] public int Version { get; set; } = 1;
        [JsonProperty("reviewed_at")] public DateTime ReviewedAt { get; set; }
        [JsonProperty("reviewed_by")] public string ReviewedBy { get; set; } = string.Empty;
        [JsonProperty("note")] public string Note { get; set; }
        /// <summary>검수 기준이 된 규칙 정의의 최근 작성 시각.</summary>
        [JsonProperty("rule_updated_at", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? RuleUpdatedAt { get; set; }
        /// <summary>검수 이후에 가한 정의 변경 기록(rule_history operation).</summary>
        [JsonProperty("later_changes", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> LaterChanges { get; set; }
        /// <summary>검수 시 대조한 기존 위반 기록 건수 — 설명용이며 검수 효력의 근거가 아니다.</summary>
        [JsonProperty("record_count", NullValueHandling = NullValueHandling.Ignore)]
        public int? RecordCount { get; set; }
        /// <summary>검수 기록 출처(rule_history:verify).</summary>
        [JsonProperty("source")] public string Source { get; set; } = string.Empty;
    }

    /// <summary>측정항목 정의의 검수 원자료.</summary>
    public sealed class MeasureReviewEvidence
    {
        [JsonProperty("measure_id")] public string MeasureId { get; set; } = string.Empty;
        [JsonProperty("reviewed_at")] public DateTime ReviewedAt { get; set; }
        [JsonProperty("reviewed_by")] public string ReviewedBy { get; set; } = string.Empty;
        [JsonProperty("note")] public string Note { get; set; }
        /// <summary>검수 기준이 된 정의의 최근 변경 시각.</summary>
        [JsonProperty("definition_updated_at", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? DefinitionUpdatedAt { get; set; }
    }

    /// <summary>문제가 있어 운영 패키지에서 제외된 규칙과 사유.</summary>
    public sealed class ExcludedRule
    {
        [JsonProperty("rule_id")] public string RuleId { get; set; } = string.Empty;
        [JsonProperty("version")] public int Version { get; set; } = 1;
        [JsonProperty("reasons")] public List<string> Reasons { get; set; } = new List<string>();
        /// <summary>"excluded" = 운영 제외(허용), "blocking" = 측정불가·기간 만료 등 발행 중단(반드시 해소).</summary>
        [JsonProperty("status")] public string Status { get; set; }
    }

    /// <summary>
    /// 운영(release) 규칙 패키지의 출고 정보. 개발/검토용 패키지에는 없다(null).
    ///
    /// <para>건물 정보서는 일상 업무 도구라, 실행 때마다 "개발용 불러옴"이라는
    /// 정보가 뜨면 무시하는 버릇이 든다. 그래서 installer가 찍은 이 정보가
    /// 있으면 검토 진단 대신 "운영 규칙 v…" 정상 알림을 올린다.</para>
    ///
    /// <para>서명이 아니라 생성기가 기록한 체인이다. 신원 확인에는 별도 .sig
    /// 파일과 신뢰 설정이 필요하다(별도 결정).</para>
    /// </summary>
    public sealed class PackageReleaseInfo
    {
        /// <summary>운영 승인을 받은 패키지의 상태값.</summary>
        public const string ReleaseMode = "release";
        public const string DevelopmentMode = "development";

        /// <summary>규칙 원천 종류. 운영 배포 절차는 <see cref="SourceOperational"/>만 출고한다.</summary>
        public const string SourceOperational = "operational";
        /// <summary>테스트·시연 전용 합성 규칙. 운영 환경으로 배포하면 항상 차단한다.</summary>
        public const string SourceSyntheticTest = "synthetic_test";
        public const string SourceUnknown = "unknown";

        /// <summary>출처 식별값의 정직한 한계. 운영 표시·보고서·가이드가 같은 문장을 낸다.</summary>
        public const string IdentityBasisText =
            "self-declared: reviewed_by/built_by 는 DB 기록·빌드 환경의 문자열이며 신원 확인이 아니다. 발행자 확인은 별도 .sig 서명과 신뢰 설정(package-trust.json)으로만 한다.";

        /// <summary>"release" 또는 "development". 알 수 없는 값은 development로 본다.</summary>
        [JsonProperty("mode")] public string Mode { get; set; } = DevelopmentMode;
        [JsonProperty("rule_count")] public int RuleCount { get; set; }
        [JsonProperty("measure_count")] public int MeasureCount { get; set; }
        /// <summary>DB 정합성 진단(SqliteRulePackage.Verify). 깨지면 패키지는 열리지 않는다.</summary>
        [JsonProperty("db_summary")] public string DbSummary { get; set; }
        /// <summary>
        /// 규칙 파일의 원천 종류. 구형 패키지에는 값이 없고, 운영 경로는 "operational"만
        /// 받아들인다.
        /// </summary>
        [JsonProperty("source_kind", NullValueHandling = NullValueHandling.Ignore)] public string SourceKind { get; set; }

        /// <summary>생성기 식별값 — reviewed_by/verified_by 와 같은 종류의 self-declared 값.</summary>
        [JsonProperty("built_by", NullValueHandling = NullValueHandling.Ignore)] public string BuiltBy { get; set; }

        /// <summary>built_by 를 왜 신원으로 보지 않는지, 산출물 안에 남는 한 줄.</summary>
        [JsonProperty("identity_basis", NullValueHandling = NullValueHandling.Ignore)] public string IdentityBasis { get; set; }
        /// <summary>규칙 근거에 쓴 항목이 어느 검수자·시각·대상을 가리키는지.</summary>
        [JsonProperty("rule_reviews")] public List<RuleReviewEvidence> RuleReviews { get; set; } = new List<RuleReviewEvidence>();
        [JsonProperty("measure_reviews")] public List<MeasureReviewEvidence> MeasureReviews { get; set; } = new List<MeasureReviewEvidence>();
        [JsonProperty("review_source")] public string ReviewSource { get; set; } = "rule_history:verify + measure_definition.reviewed_by";
        [JsonProperty("excluded")] public List<ExcludedRule> Excluded { get; set; } = new List<ExcludedRule>();

        /// <summary>
        /// Mode is compared without regard to case, so "Release" also counts. A null or unknown
        /// Mode gives false, and the package is then treated as development.
        /// </summary>
        [JsonIgnore] public bool IsRelease
            => string.Equals(Mode, ReleaseMode, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A missing source_kind (older packages) gives false here, so the synthetic check does not
        /// catch it. The operational-only rule has to be applied where SourceKind is read.
        /// </summary>
        [JsonIgnore] public bool IsSyntheticSource
            => string.Equals(SourceKind, SourceSyntheticTest, StringComparison.OrdinalIgnoreCase);

        /// <summary>규칙 하나의 검수 근거가 운영 기준을 충족하지 않는 이유들.</summary>
        public static List<string> ReviewProblems(RuleReviewEvidence r)
        {
            // This returns an empty list when the evidence meets the release bar, and callers
            // treat empty as passing. The staleness check allows one second of slack. A definition
            // updated at 10:00:00.8 against a review at 10:00:00 still passes, but one updated at
            // 10:00:01.5 is reported as a stale review.
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(r.ReviewedBy)) problems.Add("검수자 없음");

            // 검수 시각이 기본값(= 기록 누락)이면 "정의 변경 이후 검수" 검사를 통과시키지 않는다.
            // DateTime.MinValue 를 허용하면 낡은 검수가 자동 통과되는 구멍이 된다.
            if (r.ReviewedAt == default(DateTime) || r.ReviewedAt == DateTime.MinValue)
                problems.Add("검수 시각 누락");

            // 정의가 검수 이후에 바뀌었다면 검수는 낡은 것이다.
            if (r.RuleUpdatedAt.HasValue && r.ReviewedAt != default(DateTime)
                && r.RuleUpdatedAt.Value > r.ReviewedAt.AddSeconds(1))
                problems.Add($"정의 변경({r.RuleUpdatedAt:yyyy-MM-dd HH:mm}) 후 낡은 검수 기록({r.ReviewedAt:yyyy-MM-dd HH:mm})");

            // A null or empty LaterChanges passes. Only the first three change entries go into the
            // message, to keep it short.
            if (r.LaterChanges != null && r.LaterChanges.Count > 0)
                problems.Add($"검수 이후 변경 기록 있음: {string.Join(", ", r.LaterChanges.Take(3))}");

            return problems;
        }

        /// <summary>
        /// This follows the same rules as the rule overload. Measure evidence has no version and no
        /// later-change list, so only reviewer, review time and definition staleness are checked.
        /// </summary>
        public static List<string> ReviewProblems(MeasureReviewEvidence m)
        {
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(m.ReviewedBy)) problems.Add("검수자 없음");
            if (m.ReviewedAt == default(DateTime) || m.ReviewedAt == DateTime.MinValue)
                problems.Add("검수 시각 누락");
            if (m.DefinitionUpdatedAt.HasValue && m.ReviewedAt != default(DateTime)
                && m.DefinitionUpdatedAt.Value > m.ReviewedAt.AddSeconds(1))
                problems.Add($"정의 변경({m.DefinitionUpdatedAt:yyyy-MM-dd HH:mm}) 후 낡은 검수 기록({m.ReviewedAt:yyyy-MM-dd HH:mm})");
            return problems;
        }

        /// <summary>
        /// 운영 패키지의 진짜 출고 검사. 이전에는 "verified면 리뷰가 있는가"만 봤다.
        /// 리뷰 기록의 필드를 비우거나, 아주 오래되어 정의가 바뀐 규칙도 운영 규칙으로 로드됐다.
        /// 여기서는 개별 규칙의 검수 근거가 운영 기준을 충족하는지까지 확인한다.
        /// </summary>
        public static List<string> Validate(RulePackage package)
        {
            // Problems are gathered, not thrown, so one run reports every failing rule and
            // measure. Callers decide what a non-empty list means.
            var problems = new List<string>();
            var release = package.Release;
            // 운영 패키지가 아니면(개발/검토용) 이 검사는 적용하지 않는다.
            if (release == null || !release.IsRelease) return problems;

            // A release package must not carry drafts. This flag is checked separately from
            // per-rule status.
            if (package.IncludeDraft) problems.Add("운영 패키지에 include_draft 가 설정됨");
            // The declared counts must equal the lists actually shipped. This catches rules or
            // measures added or dropped after the release info was written.
            if (release.RuleCount != package.Rules.Count)
                problems.Add($"규칙 수 불일치: release.rule_count {release.RuleCount} / rules {package.Rules.Count}");
            if (release.MeasureCount != package.Measures.Count)
                problems.Add($"측정항목 수 불일치: release.measure_count {release.MeasureCount} / measures {package.Measures.Count}");

            // 검수 근거는 id+version 단위로, 측정항목은 id 단위로 존재해야 한다.
            foreach (var g in release.RuleReviews
                .GroupBy(r => r.RuleId + "\n" + r.Version).Where(g => g.Count() > 1))
                problems.Add($"규칙 검수 기록 중복: {g.First().RuleId} v{g.First().Version}");
            // Duplicates are reported here because the lookups below silently keep only the first
            // entry of each group.
            foreach (var g in release.MeasureReviews
                .GroupBy(m => m.MeasureId).Where(g => g.Count() > 1))
                problems.Add($"측정항목 검수 기록 중복: {g.Key}");

            // The key joins id and version with a newline, for example "R1\n2". A duplicate beyond
            // the first is ignored here, but it was already reported above.
            var ruleReviewByKey = release.RuleReviews
                .GroupBy(r => r.RuleId + "\n" + r.Version)
                .ToDictionary(g => g.Key, g => g.First());
            var measureReviewById = release.MeasureReviews
                .GroupBy(m => m.MeasureId)
                .ToDictionary(g => g.Key, g => g.First());

            // 규칙보다 먼저 검사한다.
            foreach (var m in package.Measures)
            {
                // The status check is ordinal and case-sensitive, so "Verified" is reported as
                // unreviewed.
                if (m.Status != "verified")
                    problems.Add($"미검수 측정항목 포함: {m.MeasureId}"); // 운영 패키지에는 들어가지 않는다

                // A blank reviewer is treated as no record at all. The evidence then skips
                // ReviewProblems, so a single "no review record" message is produced instead of
                // two.
                if (!measureReviewById.TryGetValue(m.MeasureId, out var mr) || string.IsNullOrWhiteSpace(mr.ReviewedBy))
                    problems.Add($"측정항목 검수 기록 없음: {m.MeasureId}");
                else
                    foreach (var p in ReviewProblems(mr))
                        problems.Add($"측정항목 {m.MeasureId}: {p}");
            }

            // Rules are checked after measures, so measure problems appear first in the list.
            foreach (var r in package.Rules)
            {
                if (r.Status != "verified")
                    problems.Add($"미검수 규칙 포함: {r.RuleId}"); // 운영 패키지에는 들어가지 않는다

                var key = r.RuleId + "\n" + r.Version;
                // Evidence must match both id and version. A review of v1 does not cover v2 of the
                // same rule.
                if (!ruleReviewByKey.TryGetValue(key, out var rr) || string.IsNullOrWhiteSpace(rr.ReviewedBy))
                    problems.Add($"규칙 검수 기록 없음: {r.RuleId} v{r.Version}");
                else
                    foreach (var p in ReviewProblems(rr))
                        problems.Add($"규칙 {r.RuleId}: {p}");

                // 생성 시의 위험 규칙 불변식을 로드 경계에서 다시 강제한다.
                foreach (var note in RuleValidator.Validate(r, package.FindMeasure(r.MeasureId)))
                    problems.Add($"{r.RuleId}: {note}");
            }

            // 발행 중단(blocking) 상태의 제외 규칙은 해소되기 전까지 출고할 수 없다.
            foreach (var x in release.Excluded.Where(x => string.Equals(x.Status, "blocking", StringComparison.OrdinalIgnoreCase)))
                problems.Add($"발행 중단 제외 규칙: {x.RuleId} v{x.Version}");
            return problems;
        }
    }
}
