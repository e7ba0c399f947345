/*
 * Validates how a measure is mapped to model data and decides, per request, whether a mapping
 * applies. A mapping is either computed, naming a registered calculator that must agree with both
 * the table below and the measure definition, or a single parameter path whose value kind equals
 * the definition's value type. Validate returns reasons, and an empty list means valid.
 * MatchesCondition tests a mapping's condition against the subject with a three-valued result.
 * CanFallback decides whether a missing measurement may move on to the mapping's fallback.
 */
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Measures;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Rules
{
    public static class MappingPolicy
    {
        /// <summary>
        /// Several measures can share one calculator; the three firefighter window measures all use
        /// the same ID. A computed mapping for a measure absent from this table is always rejected.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Calculators =
            new Dictionary<string, string>
            {
                ["floor.heating_insulation_resistance_ratio"] = "floor_heating_layer_resistance",
                ["site.corner_encroachment"] = "site_corner_building_line",
                ["site.road_building_line_encroachment"] = "site_road_building_line",
                ["window.firefighter_glazing_utilization"] = "firefighter_individual_glass_panes",
                ["window.firefighter_float_thickness"] = "firefighter_individual_glass_panes",
                ["window.firefighter_strengthened_thickness"] = "firefighter_individual_glass_panes",
                ["stair.clear_width"] = "stair_actual_run_width",
                ["stair.riser_height"] = "stair_actual_riser_height",
                ["stair.tread_depth"] = "stair_actual_tread_depth",
                ["stair.type"] = "stair_type_classify",
                ["stair.direct_count"] = "stair_direct_count",
                ["railing.height"] = "railing_height",
                ["door.nominal_width"] = "door_type_width",
                ["window.sill_height"] = "window_sill_height",
                ["building.floors_above"] = "building_floors_above",
                ["building.residential_floors"] = "residential_floor_count",
                ["building.gross_area"] = "gross_floor_area",
                ["building.residential_floor_area_sum"] = "residential_floor_area_sum",
                ["building.household_count"] = "household_count",
                ["building.height"] = "building_height",
                ["building.floor_area_ratio"] = "floor_area_ratio",
                ["site.area"] = "site_area",
                ["room.area"] = "room_area",
                ["room.height"] = "room_unbounded_height"
            };

        /// <summary>
        /// These are the only condition keys Validate accepts and MatchesCondition reads.
        /// </summary>
        private static readonly string[] Fields =
            { "category", "family", "type", "level", "phase" };

        public static bool IsComputed(MeasureMap map)
            => map.ValueKind == "computed";

        public static List<string> Validate(
            MeasureDefinition definition,
            MeasureMap map)
        {
            var reasons = new List<string>();
            // Priority must be at least 1, and ApplyTo must be one of three exact, case-sensitive
            // values.
            if (map.Priority < 1
                || !new[] { "instance", "type", "both" }.Contains(map.ApplyTo))
                reasons.Add("우선순위/조회 범위 오류");

            // Every condition value must be a non-blank JSON string, so {"level": 3} is rejected
            // because 3 is a number.
            if (map.Condition != null && map.Condition.Properties().Any(p =>
                    !Fields.Contains(p.Name)
                    || p.Value.Type != JTokenType.String
                    || string.IsNullOrWhiteSpace((string)p.Value)))
                reasons.Add("조건은 category/family/type/level/phase의 정확한 문자열 일치만 지원합니다.");

            // HasValues is true only when the fallback object has at least one property, so an
            // empty object is not checked.
            if (map.Fallback?.HasValues == true)
            {
                var fallback = map.Fallback;
                var on = fallback["on"] as JArray;
                // The fallback may contain only "id" and "on". The id must appear in the
                // definition's AllowedFallbacks, and a null list fails. "on" must be a non-empty
                // array of the two allowed reason strings.
                if (fallback.Properties().Any(p => p.Name != "id" && p.Name != "on")
                    || fallback["id"]?.Type != JTokenType.String
                    || definition.AllowedFallbacks?.Contains((string)fallback["id"]) != true
                    || on == null || on.Count == 0
                    || on.Any(t => t.Type != JTokenType.String
                        || !new[] { "NoMapping", "EmptyValue" }.Contains((string)t)))
                    reasons.Add("대체 경로는 allowed_fallbacks의 ID와 NoMapping/EmptyValue 사유만 지원합니다.");
            }

            // Number of non-blank parameter paths among the three kinds.
            var paths = new[] { map.SharedParamGuid, map.BuiltInParam, map.ParameterName }
                .Count(s => !string.IsNullOrWhiteSpace(s));
            if (IsComputed(map))
            {
                // For "stair.type", Formula and definition.CalculatorId must both equal
                // "stair_type_classify", and no parameter path may be set.
                if (paths != 0 || !Calculators.TryGetValue(definition.MeasureId, out var calculator)
                    || map.Formula != calculator || definition.CalculatorId != calculator)
                    reasons.Add("계산식은 측정 정의와 일치하는 등록 계산기 ID만 허용하며 파라미터 경로와 혼합할 수 없습니다.");
            }
            else
            {
                // For example, setting both ParameterName and BuiltInParam gives paths 2 and is
                // rejected.
                if (map.Formula != null || paths != 1)
                    reasons.Add("파라미터 매핑은 하나의 경로만 필요하며 계산식을 함께 사용할 수 없습니다.");
                if (map.ValueKind != definition.ValueType)
                    reasons.Add("측정 정의와 매핑 자료형이 다릅니다.");
            }

            // The GUID is checked only when present. Because this check is independent of the
            // branch above, several reasons can be reported together.
            if (!string.IsNullOrWhiteSpace(map.SharedParamGuid)
                && !System.Guid.TryParse(map.SharedParamGuid, out _))
                reasons.Add("GUID 형식 오류");
            if (CandidateRecommender.IsForbidden(definition, map.ParameterName,
                map.BuiltInParam, map.SharedParamGuid))
                reasons.Add("금지 대체 파라미터");
            return reasons;
        }

        public static bool? MatchesCondition(
            MeasureMap map, MeasureRequest request, EvaluationContext context)
        {
            // A mapping without a condition applies to every request.
            if (map.Condition == null) return true;
            bool unknown = false;
            foreach (var p in map.Condition.Properties())
            {
                // A missing subject or category is treated as "Project". Phase comes from the
                // model's project, not from the subject, and any other key also falls through to
                // it.
                var actual = p.Name == "category" ? (request.Subject?.Category ?? "Project")
                    : p.Name == "family" ? request.Subject?.FamilyName
                    : p.Name == "type" ? request.Subject?.TypeName
                    : p.Name == "level" ? request.Subject?.Level : context.Model.Project.Phase;
                // An empty value only marks the result unknown, and the loop continues. A later
                // mismatch therefore still returns false: an empty level with a wrong type gives
                // false, while an empty level with all else matching gives null.
                if (string.IsNullOrEmpty(actual)) unknown = true;
                else if (!string.Equals(actual, (string)p.Value, System.StringComparison.Ordinal)) return false;
            }
            return unknown ? null : true;
        }

        public static bool CanFallback(MeasureMap map, Measurement previous)
        {
            // For example, reasons ["NoMapping"] with on ["NoMapping","EmptyValue"] give true.
            // Reasons ["NoMapping","Other"] give false. A Missing measurement with no reasons
            // never falls back.
            if (previous.Quality == MeasurementQuality.Missing && previous.Reasons.Count > 0
                && map.Fallback?["on"] is JArray on)
                return previous.Reasons.All(reason => on.Any(t => (string)t == reason));
            return false;
        }
    }
}
