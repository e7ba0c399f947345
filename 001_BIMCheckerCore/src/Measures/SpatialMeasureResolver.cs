/*
 * Maps a rule's measure request to a registered calculator and returns a Measurement. Resolve
 * first checks the package's measure definition against a fixed registry. The four site
 * calculators go to their own resolvers, and a user-entered dimension is tried before each of
 * them. Every other calculator needs a spatial snapshot with the model's snapshot id; its rule
 * parameters are checked against an allowed list, and ResolutionPolicy.Refine is given a callback
 * that runs the chosen calculator on a grid of a given resolution. Model or snapshot diagnostics
 * then lower the final quality.
 */
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Spatial;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace BIMChecker.Core.Measures {
    public static class SpatialMeasureResolver {
        // Calculator binding is defined explicitly by the package/rule, not by accidental string collisions.
        private static readonly Dictionary<string, (string Version, string Unit, string Scope)> Registry = new Dictionary<string, (string Version, string Unit, string Scope)>(System.StringComparer.Ordinal) {
            ["S-01.Width"] = ("1.1", "m", "room"), ["S-02.WalkDistance"] = ("1.1", "m", "room"), ["S-03.ClearHeight"] = ("1.1", "m", "room"), ["S-05.Coverage"] = ("1.1", "m2", "room"),
            ["S-04.Compartment"] = ("1.1", "m2", "project"), ["S-06.Penetration"] = ("1.2", "count", "project"), ["site_corner_building_line"] = ("1.0", "m", "site"), ["site_road_building_line"] = ("1.0", "m", "site"), ["site_north_setback_low_parts"] = ("1.0", "m", "site"), ["site_north_daylight_high_parts"] = ("1.0", "number", "site")
        };
        /// <summary>
        /// All conditions must hold: the id is known, and the version, unit and scope match the
        /// registry entry and the requested scope. For example, S-05.Coverage declared with unit m
        /// instead of m2 is rejected.
        /// </summary>
        public static bool Supports(MeasureDefinition definition, string scope) => definition.CalculatorId != null && Registry.TryGetValue(definition.CalculatorId, out var expected) &&
            definition.CalculatorVersion == expected.Version && definition.CanonicalUnit == expected.Unit && definition.Scope == scope && scope == expected.Scope;
        public static Measurement Resolve(MeasureRequest request, EvaluationContext context) {
            string subject = request.Subject?.Key.ToString() ?? "project";
            MeasureDefinition def = context.Package.FindMeasure(request.MeasureId);
            // A scope set on the rule overrides the definition's own scope when checking support.
            if (def == null || !Supports(def, request.Rule.Scope ?? def.Scope)) return Missing(request.MeasureId, subject, "NoMapping");
            // The north-side calculators need their paired measure id, no subject and no
            // parameters at all, and a user-supplied dimension takes precedence over the computed
            // one.
            if (def.CalculatorId == "site_north_setback_low_parts" || def.CalculatorId == "site_north_daylight_high_parts") { bool ratio = def.CalculatorId == "site_north_daylight_high_parts"; if (request.MeasureId != (ratio ? "site.north_daylight_height_ratio" : "site.north_setback") || request.Subject != null || (request.Rule.Params?.HasValues ?? false)) return Missing(request.MeasureId, subject, "RuleDefinitionError"); return DimensionValues.User(request, context) ?? (ratio ? NorthDaylight.ResolveHigh(request, context) : NorthDaylight.ResolveLow(request, context)); }
            // The corner calculator allows only a single corner_case parameter, an integer from 1
            // to 8, so {"corner_case": 9} fails. caseOk is false for the road calculator, so it
            // fails on any parameter.
            if (def.CalculatorId == "site_corner_building_line" || def.CalculatorId == "site_road_building_line") { bool corner = def.CalculatorId == "site_corner_building_line"; JObject prm = request.Rule.Params; bool caseOk = corner && prm?.Count == 1 && prm["corner_case"]?.Type == JTokenType.Integer && (int)prm["corner_case"] >= 1 && (int)prm["corner_case"] <= 8; if (request.MeasureId != (corner ? "site.corner_encroachment" : "site.road_building_line_encroachment") || request.Subject != null || (prm != null && prm.HasValues && !caseOk)) return Missing(request.MeasureId, subject, "RuleDefinitionError"); return DimensionValues.User(request, context) ?? (corner ? CornerBuildingLine.Resolve(request, context) : RoadBuildingLine.Resolve(request, context)); }
            SpatialSnapshot snapshot = context.Model.SpatialGeometry;
            // A snapshot taken from a different extraction snapshot is treated as no geometry at
            // all.
            if (snapshot == null || snapshot.SnapshotId != context.Model.SnapshotId) return Missing(request.MeasureId, subject, "MissingGeometry");
            if (def.Scope == "room" && request.Subject is not RoomInfo) return Missing(request.MeasureId, subject, "MissingRelation");
            JObject p = request.Rule.Params ?? new JObject();
            string[] allowed = { "grid_m", "device_kind", "coverage_limit_m", "coverage_policy", "compartment_id" };
            // Any unknown parameter key rejects the whole request, even for calculators that would
            // ignore it.
            if (p.Properties().Any(x => !allowed.Contains(x.Name))) return Missing(request.MeasureId, subject, "RuleDefinitionError");
            // The grid defaults to 0.15, and a given grid_m must be numeric and lie between 0.005
            // and 1.
            double resolution = 0.15;
            if (p["grid_m"] != null) {
                if (!Number(p["grid_m"], out resolution) || resolution < .005 || resolution > 1) return Missing(request.MeasureId, subject, "RuleDefinitionError");
            }
            // The threshold is converted to the canonical unit; if conversion fails, limit stays
            // null and Refine receives no limit.
            double? limit = null; if (request.Rule.Threshold.HasValue && UnitConverter.TryConvert(request.Rule.Threshold.Value, request.Rule.Unit, def.CanonicalUnit, out var converted)) limit = converted;
            SpatialResult result = ResolutionPolicy.Refine(res => {
                var grid = new GridSpec { Resolution = res };
                switch (def.CalculatorId) {
                    case "S-01.Width": {
                        var openings = snapshot.Openings.Where(o => o.IsPassable && (o.FromSpaceKey == subject || o.ToSpaceKey == subject)).ToList();
                        // Width needs exactly two passable openings touching the room; the first
                        // one in snapshot order is the start and the second is the end.
                        return openings.Count != 2 ? Fail("MissingRelation", "폭 측정 시작·종료 개구부를 확정할 수 없습니다.") : WidthCalculator.Compute(snapshot, subject, openings[0].Key, openings[1].Key, grid, true);
                    }
                    case "S-02.WalkDistance": return WalkDistanceCalculator.Compute(snapshot, subject, grid);
                    case "S-03.ClearHeight": return ClearHeightCalculator.Compute(snapshot, subject, grid);
                    case "S-05.Coverage": {
                        JToken device = p["device_kind"]; bool deviceKindInvalid = device?.Type != JTokenType.String;
                        // Coverage needs a non-blank string device_kind, a positive numeric
                        // coverage_limit_m and a coverage_policy string naming a defined enum
                        // member. IsDefined rejects numeric strings that TryParse accepts. Any
                        // failure falls through to RuleDefinitionError.
                        if (!deviceKindInvalid && !string.IsNullOrWhiteSpace((string)p["device_kind"]) && Number(p["coverage_limit_m"], out double cover) && cover > 0) { JToken policyToken = p["coverage_policy"]; if (policyToken?.Type == JTokenType.String && System.Enum.TryParse<CoveragePolicy>((string)p["coverage_policy"], out var policy) && System.Enum.IsDefined(typeof(CoveragePolicy), policy)) return CoverageCalculator.Compute(snapshot, new[] { subject }, (string)p["device_kind"], cover, policy, grid); }
                        return Fail("RuleDefinitionError", "설비 종류·거리 한도·커버리지 정책 검수 필요"); }
                    // If compartment_id is absent, id is null, so no group matches and
                    // MissingRelation results. Otherwise exactly one confirmed group with evidence
                    // must match, and all of its spaces must exist in the snapshot.
                    case "S-04.Compartment": { string id = (string)p["compartment_id"]; var groups = snapshot.CompartmentScopes.Where(g => g.Key == id && g.Confirmed && !string.IsNullOrWhiteSpace(g.Evidence)).ToList(); return groups.Count != 1 || groups[0].SpaceKeys.Count == 0 || groups[0].SpaceKeys.Any(k => snapshot.FindSpace(k) == null) ? Fail("MissingRelation", "방화구획 소속 공간·확인 근거가 필요합니다.") : CompartmentCalculator.Compute(snapshot, groups[0].SpaceKeys, grid, id); }
                    case "S-06.Penetration": return PenetrationCalculator.Compute(snapshot, grid, PenetrationCalculator.DefaultMatchTolerance, null, null);
                    default: return Fail("NoMapping", "등록 계산기 없음");
                }
            }, new GridSpec { Resolution = resolution }, limit, 0d);
            // The calculator's keys are overwritten so that the result always reports the
            // request's measure and subject.
            result.MeasureId = request.MeasureId; result.SubjectKey = subject; result.ScopeKey = subject;
            // Any model or snapshot diagnostic downgrades Validated to Estimated and adds
            // ScopeIncomplete.
            if (context.Model.Diagnostics.Count > 0 || snapshot.Diagnostics.Count > 0) { if (result.Quality == MeasurementQuality.Validated) result.Quality = MeasurementQuality.Estimated; result.AddReason("ScopeIncomplete"); result.Diagnostics.AddRange(context.Model.Diagnostics.Concat(snapshot.Diagnostics).Distinct()); }
            return result.ToMeasurement(context.Model.SnapshotId);
            // Carries the definition's calculator id, version and unit into each failed spatial
            // result.
            SpatialResult Fail(string r, string t) => SpatialResult.Missing(request.MeasureId, subject, def.CalculatorId, def.CalculatorVersion, def.CanonicalUnit, r, t);
            Measurement Missing(string id, string sk, string r) => Measurement.Missing(id, sk, r);
        }
        /// <summary>
        /// Only JSON integer or float tokens count, so the string "0.2" fails; non-finite values
        /// are rejected as well.
        /// </summary>
        static bool Number(Newtonsoft.Json.Linq.JToken token, out double value) { value = 0; if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)) return false; value = token.Value<double>(); return UnitConverter.IsFinite(value); }
    }
}
