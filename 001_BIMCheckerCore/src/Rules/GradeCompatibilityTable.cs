/*
 * Holds one reviewed table of grade-pair decisions for a single measure and answers whether an
 * actual grade satisfies a required grade. ValidateFor collects every reason the table cannot be
 * used for a given measure and date. Compare runs that check first and returns null when any
 * reason exists, so an unusable table never yields true or false. Only an entry with exactly the
 * same Actual and Required is used, and nothing is inferred from the reverse pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// 등급 호환표.
    /// 호환 방향을 재해석하지 않고, Actual-Required별 검수 완료 판정만 사용한다.
    /// 누락·기간 밖 판정은 실패이며 기본 판정에 추정하지 않는다.
    /// </summary>
    public sealed class GradeCompatibilityTable
    {
        public string Id { get; set; } = "";
        public int Version { get; set; }
        public string MeasureId { get; set; } = "";
        public string ReviewedBy { get; set; } = "";
        public DateTime? ReviewedAt { get; set; }
        public string Source { get; set; } = "";
        public bool Verified { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public DateTime? EffectiveTo { get; set; }
        public List<GradeDecision> Decisions { get; set; } = new List<GradeDecision>();

        /// <summary>표 본체와 측정항목·기준일의 유효성. 비정상이면 모든 판정 조회가 실패한다.</summary>
        public List<string> ValidateFor(string measureId, DateTime date)
        {
            var reasons = new List<string>();
            if (!Verified) reasons.Add("호환표 검수 미완료");
            if (string.IsNullOrWhiteSpace(Id) || Version < 1) reasons.Add("호환표 식별자·버전 누락");
            if (string.IsNullOrWhiteSpace(measureId) || MeasureId != measureId) reasons.Add("측정항목 불일치");
            if (string.IsNullOrWhiteSpace(ReviewedBy) || ReviewedAt == null || ReviewedAt.Value == default(DateTime)
                || string.IsNullOrWhiteSpace(Source))
                reasons.Add("검수자·검수일·출처 누락");
            // The effective window is half-open: a date equal to EffectiveTo is already outside
            // it. If EffectiveTo is not after EffectiveFrom, every date fails.
            if (EffectiveFrom == default(DateTime) || date < EffectiveFrom
                || (EffectiveTo != null && EffectiveTo.Value <= EffectiveFrom)
                || (EffectiveTo != null && date >= EffectiveTo.Value))
                reasons.Add("기준일에 유효한 호환표가 아님");
            if (Decisions == null || Decisions.Count == 0)
            {
                reasons.Add("등급 쌍 검수 결과 없음");
            }
            else
            {
                if (Decisions.Any(d => d == null || string.IsNullOrWhiteSpace(d.Actual)
                        || string.IsNullOrWhiteSpace(d.Required) || string.IsNullOrWhiteSpace(d.Evidence)))
                    reasons.Add("등급 쌍 또는 근거 누락");
                // Pairs are keyed by exact, case-sensitive Actual and Required strings. Null
                // entries are skipped here because the check above already reported them.
                if (Decisions.Where(d => d != null).GroupBy(d => new { d.Actual, d.Required }).Any(g => g.Count() != 1))
                    reasons.Add("등급 쌍 중복");
            }
            return reasons;
        }

        /// <summary>
        /// 호환표에 명시된 쌍의 검수된 판정만 돌려준다. 표가 유효하지 않거나
        /// 해당 쌍이 없으면 null(판정 불능)로 실패하고, 역방향·다른 쌍을 추정하지 않는다.
        /// </summary>
        public bool? Compare(string measureId, string actual, string required, DateTime date)
        {
            if (ValidateFor(measureId, date).Count > 0) return null;
            // Validation has already rejected null entries and duplicate pairs, so this lookup
            // cannot hit a null entry or find two matches. Matching is exact and ordinal, so "A"
            // and "a" are different grades.
            var d = Decisions.SingleOrDefault(x => x.Actual == actual && x.Required == required);
            // A pair missing from the table gives null (cannot judge), not false.
            return d == null ? null : (bool?)d.Compatible;
        }
    }
}
