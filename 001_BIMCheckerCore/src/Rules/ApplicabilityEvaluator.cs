/*
 * Decides whether a rule applies to a project by comparing the rule's jurisdiction code and its
 * precondition JSON object against values in the project context. Evaluate runs the checks in a
 * fixed order. The first definite mismatch returns NotApplies with a single reason. Facts that are
 * missing, marked approximate or unreadable instead set a shared unknown flag and add reasons, and
 * the run ends as Unknown. CheckRange and CheckBool join in through that ref flag and the reasons
 * list, and ParseDate turns permit date bounds into whole dates.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BIMChecker.Core.Results;

namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// applicability 명시 키 평가기.
    ///
    /// 명시된 전제 키(관할·용도·층수·가구수·연면적·방화·스프링클러·지역·용도지역·
    /// 인허가 신청일)를 검사한다. 미지원 키는 자동 판단하지 않고 확인요소로 낸다.
    /// </summary>
    public static class ApplicabilityEvaluator
    {
        public const string DateFormat = "yyyy-MM-dd";

        /// <summary>
        /// Any precondition key not listed here makes the result Unknown with the reason
        /// "name:unsupported".
        /// </summary>
        public static readonly string[] SupportedKeys = new string[] {
            "use", "floors_min", "floors_max", "gross_area_min", "gross_area_max",
            "gross_area_gt", "households_min", "households_max", "element_conditions",
            "fireproof", "sprinkler", "region", "zoning",
            "permit_applied_from", "permit_applied_before",
            "raw"
        };

        /// <summary>
        /// <c>_before</c> 한계의 반개구간(from 포함, before 제외) 의미에 맞춰 날짜만
        /// 취한다. 문자열은 yyyy-MM-dd 정규형을 요구하고 JSON 날짜는 날짜부분만
        /// 사용한다. 읽을 수 없으면 null이며 호출부는 불확정 확인으로 둔다.
        /// </summary>
        public static DateTime? ParseDate(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            // Date tokens keep only their date part. A string must match yyyy-MM-dd exactly, so a
            // string that carries a time part fails the parse and yields null.
            if (token.Type == JTokenType.Date)
                return token.Value<DateTime>().Date;
            return DateTime.TryParseExact(token.ToString(), DateFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? (DateTime?)d.Date
                : null;
        }

        /// <summary>
        /// Every reason added also sets the unknown flag, so Applies always comes back with an
        /// empty reasons list.
        /// </summary>
        public static (Applicability app, List<string> unknowns) Evaluate(RuleDefinition rule, ProjectContext ctx)
        {
            var reasons = new List<string>();
            bool unknown = false;

            // 지역은 조례 교차변수라 명시될 때만 적용갈림 근거가 된다(값 없으면 미판정).
            if (!string.IsNullOrEmpty(rule.JurisdictionCode))
            {
                // A rule with no jurisdiction code skips this check. A mismatch returns before any
                // precondition is read.
                if (string.IsNullOrEmpty(ctx.JurisdictionCode))
                { unknown = true; reasons.Add("jurisdiction:unknown"); }
                else if (!string.Equals(rule.JurisdictionCode, ctx.JurisdictionCode, StringComparison.OrdinalIgnoreCase))
                    return (Applicability.NotApplies, new List<string> { "jurisdiction:mismatch" });
            }

            var p = rule.Precondition;
            // With no preconditions, the result depends only on the jurisdiction check above.
            if (p == null || !p.HasValues) return (unknown ? Applicability.Unknown : Applicability.Applies, reasons);

            // 미지원 키는 모르면서 적용대상으로 볼 근거가 아니다.
            foreach (var key in p.Properties())
            {
                // An unsupported key does not stop the later checks, so a later definite mismatch
                // still returns NotApplies.
                if (!SupportedKeys.Contains(key.Name))
                {
                    unknown = true;
                    reasons.Add(key.Name + ":unsupported");
                }
            }

            // 용도
            if (p["use"] is JArray listUse && listUse.Count > 0)
            {
                // A fact named in ctx.Approximate counts as unknown even when it has a value. An
                // empty use array skips the check.
                if (string.IsNullOrEmpty(ctx.BuildingUse) || ctx.Approximate.Contains("use"))
                { unknown = true; reasons.Add("use:unknown"); }
                else if (!listUse.Any(u => string.Equals(u.ToString(), ctx.BuildingUse, StringComparison.OrdinalIgnoreCase)))
                    return (Applicability.NotApplies, new List<string> { "use:mismatch" });
            }

            // 층수·가구수·규모는 선택자가 아니라 명시된 판단 필드
            if (!CheckRange(p, "floors_min", "floors_max", ctx.Approximate.Contains("floors") ? (int?)null : ctx.FloorsAbove, reasons, ref unknown, out var floorsMismatch) && floorsMismatch) return (Applicability.NotApplies, new List<string> { "floors:mismatch" });
            if (!CheckRange(p, "households_min", "households_max", ctx.Approximate.Contains("households") ? (int?)null : ctx.HouseholdCount, reasons, ref unknown, out var householdsMismatch) && householdsMismatch) return (Applicability.NotApplies, new List<string> { "households:mismatch" });
            if (!CheckRange(p, "gross_area_min", "gross_area_max", ctx.Approximate.Contains("gross_area") ? (double?)null : ctx.GrossArea, reasons, ref unknown, out var areaMismatch) && areaMismatch) return (Applicability.NotApplies, new List<string> { "gross_area:mismatch" });
            // The bound here is strict, unlike gross_area_min. An area of 500 against
            // gross_area_gt 500 returns "gross_area:not_greater".
            if (p["gross_area_gt"] != null && p["gross_area_gt"].Type != JTokenType.Null)
            {
                var t = p["gross_area_gt"];
                // A threshold that is not numeric, not finite or negative marks the result unknown
                // rather than deciding it.
                if ((t.Type != JTokenType.Integer && t.Type != JTokenType.Float) ||
                    !BIMChecker.Core.Measures.UnitConverter.IsFinite(t.Value<double>()) ||
                    t.Value<double>() < 0)
                {
                    unknown = true; reasons.Add("gross_area_gt:invalid");
                }
                else if (ctx.Approximate.Contains("gross_area") || !ctx.GrossArea.HasValue ||
                    !BIMChecker.Core.Measures.UnitConverter.IsFinite(ctx.GrossArea.Value) ||
                    ctx.GrossArea.Value < 0)
                { unknown = true; reasons.Add("gross_area:unknown"); }
                else if (ctx.GrossArea.Value <= t.Value<double>())
                    return (Applicability.NotApplies, new List<string> { "gross_area:not_greater" });
            }
            // CheckBool returns false only when a required flag is known and differs.
            if (!CheckBool(p, "fireproof", ctx.Fireproof, reasons, ref unknown))
                return (Applicability.NotApplies, new List<string> { "fireproof:mismatch" });
            if (!CheckBool(p, "sprinkler", ctx.Sprinkler, reasons, ref unknown))
                return (Applicability.NotApplies, new List<string> { "sprinkler:mismatch" });
            // The region is compared as a case-insensitive string. Unlike use and zoning, it is
            // not checked against ctx.Approximate.
            if (p["region"] != null && p["region"].Type != JTokenType.Null)
            {
                if (string.IsNullOrEmpty(ctx.EnergyRegion)) { unknown = true; reasons.Add("region:unknown"); }
                else if (!string.Equals(p["region"].ToString(), ctx.EnergyRegion, StringComparison.OrdinalIgnoreCase))
                    return (Applicability.NotApplies, new List<string> { "region:mismatch" });
            }
            if (p["zoning"] != null && p["zoning"].Type != JTokenType.Null)
            {
                // The zoning key may be a single string or an array of accepted zones.
                var zones = p["zoning"] is JArray azone
                    ? azone.Select(z => z.ToString()).ToList()
                    : new List<string> { p["zoning"].ToString() };
                if (string.IsNullOrEmpty(ctx.Zoning) || ctx.Approximate.Contains("zoning")) { unknown = true; reasons.Add("zoning:unknown"); }
                else if (!zones.Any(z => string.Equals(z, ctx.Zoning, StringComparison.OrdinalIgnoreCase)))
                    return (Applicability.NotApplies, new List<string> { "zoning:mismatch" });
            }

            // 인허가 신청일: `*_before`는 반개구간(from 포함, before 제외)이다. 한쪽 경계만
            // 있어도 받아들인다. 날짜 형식이 아니거나 시간이 섞인 문자열이면 읽지 않고
            // 불확정으로 둔다(오판 방지).
            if (p["permit_applied_from"] != null || p["permit_applied_before"] != null)
            {
                var from = ParseDate(p["permit_applied_from"]);
                var before = ParseDate(p["permit_applied_before"]);
                // ParseDate returns null both for an absent bound and for an unreadable one, so
                // these flags pick out only the bounds that were present and failed to parse.
                var badFrom = p["permit_applied_from"] != null
                              && p["permit_applied_from"].Type != JTokenType.Null && from == null;
                var badBefore = p["permit_applied_before"] != null
                                && p["permit_applied_before"].Type != JTokenType.Null && before == null;
                if (badFrom || badBefore) { unknown = true; reasons.Add("permit_applied:invalid_date"); }
                else if (ctx.PermitAppliedOn == null) { unknown = true; reasons.Add("permit_applied:unknown"); }
                else
                {
                    var ctxDate = ctx.PermitAppliedOn.Value.Date;
                    if (from != null && ctxDate < from.Value)
                        return (Applicability.NotApplies, new List<string> { "permit_applied:before_from" });
                    // The range includes from and excludes before: an application on the from date
                    // passes, and one on the before date returns "permit_applied:not_before".
                    if (before != null && ctxDate >= before.Value)
                        return (Applicability.NotApplies, new List<string> { "permit_applied:not_before" });
                }
            }

            // 미지원 원문 전제가 남아 있으면 자동판단 금지(불확정 확인)
            if (p["raw"] is JArray rawArr && rawArr.Count > 0)
            {
                // Because of the early returns above, any definite mismatch still wins over this
                // unknown.
                unknown = true;
                reasons.Add("raw_precondition:unstructured");
            }

            return (unknown ? Applicability.Unknown : Applicability.Applies, reasons);
        }

        /// <summary>
        /// Returns true when there are no bounds, when the value is unknown, or when the value lies
        /// within the inclusive bounds. It returns false only when it also sets mismatch. The
        /// unknown reason uses the text before the first underscore, so floors_min gives
        /// "floors:unknown" and gross_area_min gives "gross:unknown".
        /// </summary>
        private static bool CheckRange(JObject p, string minKey, string maxKey, double? value, List<string> reasons, ref bool unknown, out bool mismatch)
        {
            mismatch = false;
            var lowToken = p[minKey]; double? low = lowToken?.Type == JTokenType.Null ? null : lowToken?.Value<double?>();
            var highToken = p[maxKey]; double? high = highToken?.Type == JTokenType.Null ? null : highToken?.Value<double?>();
            if (low == null && high == null) return true;
            if (value == null) { unknown = true; reasons.Add(minKey.Split('_')[0] + ":unknown"); return true; }
            if (low != null && value < low || high != null && value > high)
            {
                mismatch = true;
                return false;
            }
            return true;
        }
        private static bool CheckBool(JObject p, string key, bool? value, List<string> reasons, ref bool unknown)
        {
            // A key that is absent or null imposes no requirement. An unknown project value sets
            // unknown but still passes.
            if (p[key] == null || p[key].Type == JTokenType.Null) return true;
            var req = p[key].Value<bool>();
            if (value == null) { unknown = true; reasons.Add(key + ":unknown"); return true; }
            return value == req;
        }
    }
}
