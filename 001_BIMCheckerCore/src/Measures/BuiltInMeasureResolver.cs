/*
 * Turns a measure request for a rule and a model element into a Measurement by trying sources in a
 * fixed order: the package's measure definition and the model's extracted-measure scope,
 * user-entered dimension values, confirmed room legal inputs, automatic room and dimension values,
 * and last a built-in calculator looked up by measure id. All of it runs inside the context's
 * memo, keyed separately for registered and unregistered calls. Calculators read either the
 * request's subject, cast to the element type they expect, or project-wide values on the context.
 * Numeric results pass through one gate that sets unit, quality and reasons. Failures found here
 * come back as Measurements of quality Missing with a reason code, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;

namespace BIMChecker.Core.Measures {
    /// <summary>
    /// Input to one measurement; a null Subject stands for a project-level measure, which Base keys
    /// as "project".
    /// </summary>
    public sealed class MeasureRequest {
        public string MeasureId { get; set; } = "";
        public RuleDefinition Rule { get; set; } = new RuleDefinition();
        public ElementInfo Subject { get; set; }
        public string ScopeKey { get; set; }
    }
    public sealed class BuiltInMeasureResolver : IMeasureResolver {
        delegate Measurement Calc(MeasureRequest r, EvaluationContext c);
        /// <summary>
        /// Calculators by measure id, matched without regard to case; several ids map to the same
        /// calculator method.
        /// </summary>
        readonly Dictionary<string, Calc> _calcs;
        /// <summary>
        /// Most entries cast the subject to the element type they expect; a wrong or missing
        /// subject gives null, which Num and Text report as EmptyValue. The last argument marks a
        /// value as estimated: floors_above is estimated when the project gives no floor count and
        /// levels are counted instead, or when the project flags "floors" as approximate.
        /// </summary>
        public BuiltInMeasureResolver() { _calcs = new Dictionary<string, Calc>(StringComparer.OrdinalIgnoreCase) {
            ["stair.clear_width"] = (r, c) => Len(r, (r.Subject as StairInfo)?.RunWidth, "stair_actual_run_width", true),
            ["stair.riser_height"] = (r, c) => Len(r, (r.Subject as StairInfo)?.RiserHeight, "stair_actual_riser_height", true),
            ["stair.tread_depth"] = (r, c) => Len(r, (r.Subject as StairInfo)?.TreadDepth, "stair_actual_tread_depth", true),
            ["stair.type"] = (r, c) => Text(r, (r.Subject as StairInfo)?.StairKind, "stair_type_classify", true),
            ["stair.direct_count"] = (r, c) => (r.Subject is FloorInfo) ? FloorEgress.ResolveDirectStairs(r, c) : DirectStairs(r, c),
            ["floor.heating_insulation_resistance_ratio"] = FloorHeatingResistance.Resolve,
            ["site.corner_encroachment"] = CornerBuildingLine.Resolve,
            ["site.road_building_line_encroachment"] = RoadBuildingLine.Resolve,
            ["window.firefighter_glazing_utilization"] = FirefighterGlazing.Resolve, ["window.firefighter_float_thickness"] = FirefighterGlazing.Resolve,
            ["window.firefighter_strengthened_thickness"] = FirefighterGlazing.Resolve,
            ["window.firefighter_sill_height"] = FirefighterWindow.Resolve,
            ["window.firefighter_glass_size_ratio"] = FirefighterWindow.ResolveGlassSize,
            ["railing.height"] = (r, c) => Len(r, (r.Subject as RailingInfo)?.Height, "railing_height", true),
            ["parking.stall_width"] = (r, c) => Len(r, (r.Subject as ParkingInfo)?.Width, "parking_stall_width", true),
            ["parking.stall_length"] = (r, c) => Len(r, (r.Subject as ParkingInfo)?.Length, "parking_stall_length", true),["parking.spaces_per_household"] = ParkingPerHousehold,
            ["door.nominal_width"] = (r, c) => Len(r, (r.Subject as DoorInfo)?.Width, "door_type_width"),
            ["window.sill_height"] = (r, c) => Len(r, (r.Subject as WindowInfo)?.SillHeight, "window_sill_height"),
            ["building.floors_above"] = (r, c) => Count(r, c.Project.FloorsAbove ?? c.Model.Levels.Count(l => !l.IsBelowGrade), "building_floors_above", c.Project.FloorsAbove == null || c.Project.Approximate.Contains("floors")),
            ["building.residential_floors"] = (r, c) => Count(r, c.Project.FloorsAbove, "residential_floor_count", true),
            ["building.gross_area"] = (r, c) => Area(r, c.Project.GrossArea, "gross_floor_area", c.Project.Approximate.Contains("gross_area")),
            ["building.residential_floor_area_sum"] = (r, c) => Area(r, c.Project.GrossArea, "residential_floor_area_sum", true),
            ["building.household_count"] = (r, c) => Count(r, c.Project.HouseholdCount, "household_count", c.Project.Approximate.Contains("households")),
            ["building.height"] = (r, c) => Len(r, BuildingHeight(c.Model), "building_height", true),
            ["building.floor_area_ratio"] = ProjectAreaRatios.Resolve, ["building.coverage_ratio"] = ProjectAreaRatios.Resolve,
            ["site.area"] = (r, c) => Area(r, c.Project.SiteArea, "site_area", c.Project.Approximate.Contains("site_area")),
            ["room.area"] = (r, c) => Area(r, (r.Subject as RoomInfo)?.Area, "room_area"),
            ["room.sprinkler_count"] = (r, c) => ServedCount(r, c, "sprinkler"),
            ["room.detector_count"] = (r, c) => ServedCount(r, c, "detector"),
            ["room.height"] = (r, c) => Len(r, (r.Subject as RoomInfo)?.Height, "room_unbounded_height", true) }; }
        public Measurement Resolve(MeasureRequest req, EvaluationContext ctx) => Resolve(req, ctx, false);
        /// <summary>
        /// Skips both automatic sources and memoizes under a different key string than Resolve.
        /// </summary>
        internal Measurement ResolveRegistered(MeasureRequest req, EvaluationContext ctx) => Resolve(req, ctx, true);
        /// <summary>
        /// The first step that yields a result wins. The scope check comes before user values, so a
        /// measure left out of a non-null extracted list stays ScopeIncomplete even when the user
        /// entered a value.
        /// </summary>
        Measurement Resolve(MeasureRequest req, EvaluationContext ctx, bool registered) { return ctx.MemoMeasure(req, registered ? "builtin:registered:1.0" : "builtin:1.2", false, () => {
            var def = ctx.Package.FindMeasure(req.MeasureId);
            if (def == null) return Missing(req, "RuleDefinitionError");
            if (ctx.Model.Project.ExtractedMeasures != null && !ctx.Model.Project.ExtractedMeasures.Contains(def.MeasureId)) return Missing(req, "ScopeIncomplete");
            var user = DimensionValues.User(req, ctx); if (user != null) return user;
            // A confirmed room value wins only while its room key is still in the context's
            // RoomLegalInputs and the definition is verified with the expected unit ("m" for
            // room.legal_ceiling_height, "number" otherwise); any other case falls through to the
            // later steps.
            Relations.RoomLegalInput room = ctx.Project.RoomLegalInputs?.Rooms.FirstOrDefault(r => r.RoomKey == req.Subject?.Key.ToString());
            if (room?.Confirmed == true) { double? v = room.Value(req.MeasureId);
                if (v != null) { if (!ctx.RoomLegalInputs.ContainsKey(room.RoomKey)) return Measurement.Missing(req.MeasureId, room.RoomKey, "UserInputReconfirmationRequired");
                    var measurementDefinition = ctx.Package.FindMeasure(req.MeasureId);
                    if (measurementDefinition?.Status == "verified" && measurementDefinition.CanonicalUnit == (req.MeasureId == "room.legal_ceiling_height" ? "m" : "number")) return ctx.Project.RoomLegalInputs.Measurement(room, req.MeasureId, ctx.Model);
                } }
            // When it runs, RoomLegalAutomatic is tried before DimensionValues.Automatic.
            var automatic = !registered && !FloorHeatingResistance.NeedsProjectRegion(req) ? RoomLegalAutomatic.Resolve(req, ctx) ?? DimensionValues.Automatic(req, ctx) : null; if (automatic != null) return automatic;
            // Documentary measures are never calculated, so with no user, room or automatic value
            // they end as RuleDefinitionError.
            if (def.IsDocumentary) return Missing(req, "RuleDefinitionError");
            // Only calculator results get the model's snapshot id; a calculator exception becomes
            // CalculationError with its message added as a second reason.
            if (_calcs.TryGetValue(def.MeasureId, out var f)) { try { var v = f(req, ctx); v.SnapshotId = ctx.Model.SnapshotId; return v; }
                catch (Exception ex) { var m = Missing(req, "CalculationError"); m.Reasons.Add(ex.Message); return m; } }
            return Missing(req, "NoMapping");
        }); }
        /// <summary>
        /// Span between the lowest and highest above-grade level elevations, rounded to three
        /// decimals: elevations 0, 3.2 and 6.4 give 6.4. With fewer than two above-grade levels it
        /// returns null, reported as EmptyValue.
        /// </summary>
        static double? BuildingHeight(ExtractModel m) {
            if (m.Levels.Count < 2) return null;
            var above = m.Levels.Where(l => !l.IsBelowGrade).OrderBy(l => l.Elevation).ToList();
            if (above.Count < 2) return null;
            return Math.Round(above.Last().Elevation - above.First().Elevation, 3);
        }
        /// <summary>
        /// Used for subjects that are not floors: always Missing with MissingRelation, with the
        /// stair count, the graph's assembly count and its unresolved stairs as evidence for manual
        /// review.
        /// </summary>
        static Measurement DirectStairs(MeasureRequest r, EvaluationContext c) { var graph = BIMChecker.Core.Relations.StairFloorGraph.Build(c.Model); var m = Missing(r, "MissingRelation"); m.Evidence = Newtonsoft.Json.Linq.JObject.FromObject(new { stairFamilies = c.Model.Stairs.Count, assemblies = graph.ModelAssemblyCount, unresolved = graph.UnresolvedStairs, review = "층별 피난층까지의 연속 연결·독립 경로 확인" }); return m; }
        /// <summary>
        /// Stalls per household, estimated: 30 stall elements for 24 households give 1.25 ea. The
        /// guards ensure, before dividing, that households are known and positive, parking was
        /// extracted, at least one stall exists and every stall has a UniqueId and a distinct key.
        /// </summary>
        static Measurement ParkingPerHousehold(MeasureRequest r, EvaluationContext c) {
            if (!c.Project.HouseholdCount.HasValue) return Missing(r, "EmptyValue");
            if (c.Project.HouseholdCount <= 0) return Missing(r, "CalculationError");
            if (c.Model.Project.ExtractedCategories != null && !c.Model.Project.ExtractedCategories.Contains("Parking")) return Missing(r, "ScopeIncomplete");
            if (c.Model.Parking.Count == 0) return Missing(r, "ScopeIncomplete");
            if (c.Model.Parking.Any(p => string.IsNullOrWhiteSpace(p.Key.UniqueId)) || c.Model.Parking.GroupBy(p => p.Key.ToString()).Any(g => g.Count() > 1)) return Missing(r, "ValueConflict");
            var m = Num(r, (double)c.Model.Parking.Count / c.Project.HouseholdCount.Value, "ea", "parking_per_household", true); m.Evidence = Newtonsoft.Json.Linq.JObject.FromObject(new { parkingFamilies = c.Model.Parking.Count, households = c.Project.HouseholdCount, review = "배치된 주차 패밀리 수 기준 참고값 · 법정 주차대수 및 중복 구획 확인 필요" }); return m; }
        /// <summary>
        /// Only rooms can be served; the counting itself is done by the model's DeviceServices.
        /// </summary>
        static Measurement ServedCount(MeasureRequest r, EvaluationContext c, string kind) {
            if (!(r.Subject is RoomInfo room)) return Missing(r, "MissingRelation");
            return c.Model.DeviceServices.Count(c.Model, room, kind, r.MeasureId);
        }
        static Measurement Base(MeasureRequest r, string calc, MeasurementSource src) => new Measurement { MeasureId = r.MeasureId, SubjectKey = r.Subject?.Key.ToString() ?? "project", CalculatorId = calc, CalculatorVersion = "1.0", Source = src };
        /// <summary>
        /// No calculator id and source None; the reason code is the first reason.
        /// </summary>
        static Measurement Missing(MeasureRequest r, string reason) { var m = Base(r, "", MeasurementSource.None); m.Quality = MeasurementQuality.Missing; m.Reasons.Add(reason); return m; }
        static Measurement Len(MeasureRequest r, double? v, string calc, bool estimated = false) => Num(r, v, "m", calc, estimated);
        static Measurement Area(MeasureRequest r, double? v, string calc, bool estimated = false) => Num(r, v, "m2", calc, estimated);
        static Measurement Count(MeasureRequest r, int? v, string calc, bool estimated = false) => Num(r, v, "ea", calc, estimated);
        static Measurement Ratio(MeasureRequest r, double? a, double? b, string calc, bool estimated = false) { if (!a.HasValue || !b.HasValue) { var m = Missing(r, "EmptyValue"); m.Reasons.Add(!a.HasValue ? "분자 없음" : "분모 없음"); return m; } if (b <= 0) return Missing(r, "CalculationError"); return Num(r, a / b, "ratio", calc, estimated); }
        /// <summary>
        /// Null is EmptyValue, and so is zero except in units ea, ratio and number, where zero is a
        /// real value; values UnitConverter.IsFinite rejects, and negative ones, are
        /// CalculationError. A room height of 0 m thus reads as EmptyValue while a count of 0 ea
        /// passes. Value and raw value are the same number and unit, and the subject's key is
        /// recorded as the source element.
        /// </summary>
        static Measurement Num(MeasureRequest r, double? v, string unit, string calc, bool estimated) { if (!v.HasValue || (v.Value == 0 && unit != "ea" && unit != "ratio" && unit != "number")) return Missing(r, "EmptyValue"); if (!UnitConverter.IsFinite(v.Value) || v.Value < 0) return Missing(r, "CalculationError"); var m = Base(r, calc, MeasurementSource.BuiltIn); m.Value = v; m.Unit = unit; m.RawValue = v; m.RawUnit = unit; m.Quality = estimated ? MeasurementQuality.Estimated : MeasurementQuality.Validated; if (estimated) m.Reasons.Add("EstimatedValue"); if (r.Subject != null) m.SourceElementKeys.Add(r.Subject.Key.ToString()); return m; }
        /// <summary>
        /// Text results take Geometry as their source and, unlike Num, record no source element
        /// key.
        /// </summary>
        static Measurement Text(MeasureRequest r, string v, string calc, bool estimated) { if (string.IsNullOrEmpty(v)) return Missing(r, "EmptyValue"); var m = Base(r, calc, MeasurementSource.Geometry); m.TextValue = v; m.Quality = estimated ? MeasurementQuality.Estimated : MeasurementQuality.Validated; if (estimated) m.Reasons.Add("EstimatedValue"); return m; }
    }
}
