/*
 * Holds static tables that tie measure ids to Revit parameter names, element categories, units and
 * display labels, and turns the values read from one element's parameters into a Measurement.
 * InputParameter and Label look measure ids up in these tables: a few ids are mapped by hand, and
 * Label asks ImplementationMeasurements first. Resolve reads instance parameter values and falls
 * back to type values only when there are no instance values. It checks range, unit and agreement
 * before marking the result Validated or Conflicting. Every Measurement it builds is tagged as a
 * mapped parameter reading with a reason code saying its legal meaning is unconfirmed.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using Newtonsoft.Json.Linq; using BIMChecker.Core.Extract;
namespace BIMChecker.Core.Measures
{
    public static class AdditionalMeasureInputs
    {
        /// <summary>
        /// ElementCategory may list several categories joined by '|', which Includes splits;
        /// RevitUnit selects the checks Resolve applies, so "ea" requires whole numbers and "ratio"
        /// caps values at 1.
        /// </summary>
        public static readonly (string ElementCategory,string MeasureId,string RevitUnit,string CurrentParameter,string DisplayName)[] Numbers={
        ("Doors","parking.entrance_width","m","BIMChecker_ParkingEntranceWidth","주차장 출입구 유효폭"),("Rooms","parking.lane_clear_height","m","BIMChecker_ParkingLaneClearHeight","주차 차로 유효높이"),
        ("Rooms","parking.lane_width","m","BIMChecker_ParkingLaneWidth","주차 차로 유효폭"),("Rooms","parking.lane_width_with_road","m","BIMChecker_ParkingLaneWidthWithRoad","도로 포함 차로 유효폭"),
        ("Parking","parking.tandem_count","ea","BIMChecker_ParkingTandemCount","세로 연속 주차구획 수"),("Parking","parking.pedestrian_path_offset","m","BIMChecker_ParkingPedestrianOffset","주차 보행통로 유효폭"),
        ("Doors|Rooms|Parking","parking.facility_total_spaces","ea","BIMChecker_ParkingFacilityTotalSpaces","해당 주차장 총 주차대수"),("Rooms","parking.entrance_count","ea","BIMChecker_ParkingEntranceCount","해당 주차장 출입구 수"),
        ("Rooms","parking.adjoining_road_width","m","BIMChecker_ParkingAdjoiningRoadWidth","주차장 접도 도로 너비"),("Windows","window.firefighter_mark_diameter","m","BIMChecker_FirefighterTriangleDiameter","진입창 역삼각형 표식 지름"),
        ("Windows","window.firefighter_strike_mark_diameter","m","BIMChecker_FirefighterStrikeDiameter","진입창 원형 타격점 지름"),("Windows","window.glass_thickness","m","BIMChecker_IndividualGlassThickness","개별 유리판 두께"),
        ("Windows","window.firefighter_sill_height","m","BIMChecker_FirefighterSillHeightFromFinishedFloor","진입창 하단 높이(실내 마감바닥 기준)"),("Windows","window.firefighter_glass_width","m","BIMChecker_FirefighterGlassWidth","진입창 유리 폭"),
        ("Windows","window.firefighter_glass_height","m","BIMChecker_FirefighterGlassHeight","진입창 유리 높이"),("Levels","floor.story_number","ea","BIMChecker_StoryNumber","지상 층수(몇 층인지)"),
        ("Levels","floor.household_count","ea","BIMChecker_FloorHouseholdCount","해당 층 세대수"),("Levels","floor.habitable_area","m2","BIMChecker_FloorHabitableArea","해당 층 거실 바닥면적 합계"),
        ("Project","site.corner_setback","m","BIMChecker_CornerSetback","가각 건축선 기준거리"),("Project","site.passage_clear_width","m","BIMChecker_SitePassageClearWidth","대지 내 피난통로 유효폭"),
        ("Project","site.building_line_setback","m","BIMChecker_RequiredBuildingLineSetback","미달도로 건축선 후퇴거리"),("Project","site.daylight_setback","m","BIMChecker_DaylightSetback","높이별 일조 이격거리"),
        ("Project","building.rooftop_area_ratio","ratio","BIMChecker_RooftopAreaRatio","옥탑 투영면적 비율"),("Floors","floor.heating_insulation_resistance_ratio","ratio","BIMChecker_FloorInsulationResistanceRatio","바닥난방 단열 열저항 비율"),("GenericModel","security.recording_retention_days","day","BIMChecker_RecordingRetentionDays","영상정보 보관일수")
        };
        /// <summary>
        /// Unlike the other two tables, parking flags carry no element category or unit.
        /// </summary>
        public static readonly (string MeasureId,string CurrentParameter,string DisplayName)[] ParkingFlags={
        ("parking.attached","BIMChecker_IsAttachedParking","부설주차장"),("parking.offstreet","BIMChecker_IsOffstreetParking","노외주차장"),
        ("parking.self_propelled","BIMChecker_IsSelfPropelledParking","자주식 주차장"),("parking.motorcycle_only","BIMChecker_IsMotorcycleOnlyParking","이륜자동차 전용 주차장"),("parking.is_entrance","BIMChecker_IsParkingEntrance","주차장 출입구"),
        ("parking.is_lane","BIMChecker_IsParkingLane","주차 차로"),("parking.is_stall","BIMChecker_IsParkingStall","주차에 사용되는 구획"),("parking.underground_or_building","BIMChecker_IsUndergroundOrBuildingParking","지하식 또는 건축물식 주차장"),
        ("parking.adjacent_stalls","BIMChecker_ParkingLaneAdjacentStalls","차로에 주차구획 인접"),("parking.uses_road","BIMChecker_ParkingUsesRoadAsLane","도로를 차로로 사용"),
        ("parking.sidewalk_separated","BIMChecker_ParkingRoadSidewalkSeparated","접도 도로의 보도·차도 구분"),("parking.dead_end_road","BIMChecker_ParkingDeadEndRoad","막다른 도로에 접함"),
        ("parking.reduced_entrance_approved","BIMChecker_ReducedParkingEntranceApproved","출입구 너비 완화 승인"),("parking.pedestrian_path_required","BIMChecker_ParkingPedestrianPathRequired","보행통로 필요"),
        ("parking.perpendicular","BIMChecker_IsPerpendicularParking","직각주차")};
        /// <summary>
        /// Condition flags use the same ElementCategory names as Numbers, each entry naming a
        /// single category.
        /// </summary>
        public static readonly (string ElementCategory,string MeasureId,string CurrentParameter,string DisplayName)[] ConditionFlags={
        ("Windows","window.firefighter_access","BIMChecker_IsFirefighterAccessWindow","소방관 진입창"),
        ("Windows","window.firefighter_guarded_balcony","BIMChecker_FirefighterWindowOnGuardedBalcony","난간 설치 노대등에 불가피하게 설치한 진입창"),
        ("Project","site.road_statutory","BIMChecker_RoadIsStatutory","접도 도로가 고시·지정 공고된 법정 도로"),("Project","site.road_terrain_designated","BIMChecker_RoadTerrainDesignated","지형적 조건으로 지정·공고된 도로"),
        ("Project","site.road_dead_end","BIMChecker_RoadIsDeadEnd","막다른 도로"),("Project","site.road_motor_vehicle_only","BIMChecker_RoadMotorVehicleOnly","자동차 전용 도로"),
        ("Project","site.frontage_exemption_recognized","BIMChecker_FrontageExemptionRecognized","접도 의무 예외 인정(법 제44조제1항 단서)"),
        ("Project","building.is_factory","BIMChecker_IsFactoryBuilding","공장"),("Project","site.building_line_separately_designated","BIMChecker_BuildingLineSeparatelyDesignated","건축선 별도 지정·고시(법 제46조제2항)"),
        ("Project","site.road_below_required_width","BIMChecker_RoadBelowRequiredWidth","소요 너비에 못 미치는 도로"),("Project","site.passage_wide_use_500","BIMChecker_SitePassageWideUse500","바닥면적 합계 500㎡ 이상 문화·집회·종교·의료·위락·장례시설"),
        ("Project","site.north_daylight_exempt","BIMChecker_NorthDaylightExempt","정북 일조 높이 제한 적용 제외(시행령 제86조제2항)"),("Project","site.building_part_above_10m","BIMChecker_BuildingPartAbove10m","높이 10m를 넘는 건축물 부분이 있음"),
        ("Project","building.rooftop_excluded_from_floor_count","BIMChecker_RooftopExcludedFromFloorCount","옥탑 등을 층수·높이 산정에서 제외함"),
        ("Project","building.rooftop_one_sixth_applies","BIMChecker_RooftopOneSixthApplies","사업계획승인 대상 공동주택(세대별 전용 85㎡ 이하)으로 1/6 기준 적용"),
        ("Levels","floor.is_egress","BIMChecker_IsEgressFloor","피난층(직접 지상으로 통하는 출입구가 있는 층)"),
        ("Floors","floor.is_heated","BIMChecker_IsHeatedFloor","바닥난방 부위"),("Floors","floor.heating_insulation_position_exempt","BIMChecker_HeatingInsulationPositionExempt","욕실·현관 또는 승인된 심야전기 축열 온돌"),
        ("Parking","parking.attached_exemption_recognized","BIMChecker_AttachedParkingExemptionRecognized","단독·다세대 부설주차장 준용 제외 인정(제11조제1항 단서)")};
        /// <summary>
        /// Returns the parameter name a user must fill in for a measure. Several ids map to
        /// combined or descriptive names rather than a single parameter. Any other id is looked up
        /// in Numbers, and an id missing there yields the default tuple, so the result is null.
        /// </summary>
        public static string InputParameter(string measureId) => measureId switch
        {
            "site.road_width" => "BIMChecker_RoadWidth",
            "site.road_frontage_length" => "BIMChecker_RoadFrontageLength",
            "site.setback_from_building_line" => "BIMChecker_BuildingLineSetback",
            "site.setback_from_adjacent_lot" => "BIMChecker_AdjacentLotSetback",
            "parking.clear_height" => "BIMChecker_ParkingClearHeight",
            "site.north_setback" or "site.north_daylight_height_ratio" => "BIMChecker_NorthLotLine(북측 인접 대지경계선 ModelCurve)",
            "window.firefighter_glass_size_ratio" => "BIMChecker_FirefighterGlassWidth·BIMChecker_FirefighterGlassHeight",
            _ => Numbers.FirstOrDefault(n => n.MeasureId == measureId).CurrentParameter
        };
        /// <summary>
        /// Matching is exact and case-sensitive against each '|'-separated part, so
        /// "Doors|Rooms|Parking" includes "Rooms" but not "Room".
        /// </summary>
        public static bool Includes(string categories, string category) => categories.Split('|').Contains(category);
        /// <summary>
        /// ImplementationMeasurements takes priority, and Numbers is consulted only when it returns
        /// null; an id known to neither still gives null.
        /// </summary>
        public static string? Label(string id) => ImplementationMeasurements.Label(id) ?? Numbers.FirstOrDefault(n => n.MeasureId == id).DisplayName;
        /// <summary>
        /// Builds one measurement for one subject element, or returns null when neither the
        /// instance nor the type supplied any value.
        /// </summary>
        public static Measurement? Resolve(string id,string unit,IEnumerable<double?> instance,IEnumerable<double?> type,ElementInfo subject,string snapshot)
        {
            // Type values are used only when the instance list is empty; an instance list holding
            // nulls does not fall back and instead fails validation below.
            var values=instance.ToList(); bool fallback=values.Count==0; if(fallback) values=type.ToList(); if(values.Count==0) return null;
            // Every value must be present, finite, non-negative, whole when the unit is "ea", and
            // at most 1 when the unit is "ratio". The heating insulation resistance ratio is
            // exempt from that cap and may exceed 1. For example, 3.5 with unit "ea" fails, as
            // does 1.2 as any other ratio.
            bool ok=values.All(v=>v.HasValue&&UnitConverter.IsFinite(v.Value)&&v.Value>=0&&(unit!="ea"||Math.Truncate(v.Value)==v.Value)&&(unit!="ratio"||id=="floor.heating_insulation_resistance_ratio"||v.Value<=1));
            // Values that pass must also agree with the first within 1e-9: [2.5, 2.5] resolves to
            // 2.5, while [2.5, 2.6] makes the measurement Conflicting.
            if(ok) ok=values.All(v=>Math.Abs(v!.Value-values[0]!.Value)<1e-9);
            // A failed check still yields a measurement, with a null Value, Conflicting quality
            // and a different reason code, so callers see the input problem rather than a missing
            // result.
            var m=new Measurement { MeasureId=id,SubjectKey=subject.Key.ToString(),Value=ok?values[0]:null,Unit=unit,Quality=ok?MeasurementQuality.Validated:MeasurementQuality.Conflicting,Source=MeasurementSource.MappedParameter,SnapshotId=snapshot,CalculatorId="explicit_additional_parameter",CalculatorVersion="1.0",Reasons=ok?new(){"LegalMeasurementSemanticsUnconfirmed"}:new(){"AdditionalParameterConflictOrInvalidUnit"} };
            // Evidence records whether type values were used, next to a fixed explanatory note.
            m.SourceElementKeys.Add(subject.Key.ToString()); m.Evidence=new JObject { ["type_fallback"]=fallback,["note"]="명시 파라미터 참고값. 법정 범위·측정 의미 확인 전 적합 판정 보류." }; return m;
        }
    }
}
