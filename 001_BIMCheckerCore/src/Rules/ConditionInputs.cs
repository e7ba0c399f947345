using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;

namespace BIMChecker.Core.Rules
{
    /// <summary>입력값 요구 — 사용자가 채워야 하는 조건값과 그 필요 목록.
    /// 페이지가 조건부 규칙을 그대로 보여 주려면, 규칙 구조를 나누지 않고
    /// 그 규칙이 요구하는 입력값이 필요하다는 사실을 조건값에 넣는다.
    /// 기본값은 만들지 않는다 — 빈 값은 부재(Missing)로 둔다.</summary>
    public static class ConditionInputs
    {
        /// <summary>카테고리별 조건 입력값 — (카테고리, 식별자, 한글 라벨).</summary>
        public static readonly (string Category, string Id, string Label)[] Definitions =
        {
            ("Doors", "door.accessible_main_entrance", "장애인 접근 주출입문"),
            ("Doors", "door.automatic", "자동문"),
            // 복도 양옆에 거실이 있는지.
            // 모델의 공간을 보고는 알 수 없는 사실이라 조건값으로 받는다. 기본값 없음.
            ("Rooms", "corridor.habitable_both_sides", "복도 양옆 거실"),
            // 복도 너비 특례가 승인된 경우인지.
            ("Rooms", "corridor.alternative_width_approved", "복도 너비 특례 승인"),
            // 특수용도 계단인지.
            // 모델의 계단 기하나 용도를 보고는 알 수 없는 사실이라 조건값으로 받는다. 기본값 없음.
            ("Stairs", "stair.special_purpose", "특수용도 계단"),
            // 옥내 계단인지. 모델의 계단 기하나 용도를 보고는 옥외 여부를
            // 알 수 없는 사실이라 조건값으로 받는다. 기본값 없음.
            ("Stairs", "stair.indoor", "옥내 계단"),
            // 옥상광장 또는 2층 이상 노대등의 난간인지.
            // 모델의 난간 위치를 보고는 그 구분을 알 수 없는 사실이라 조건값으로 받는다. 기본값 없음.
            ("Railings", "railing.roof_plaza", "옥상광장 난간"),
            ("Railings", "railing.balcony_floor2_plus", "2층 이상 노대등 난간"),
            // 노대등에 출입할 수 없는 구조인지. 도면의 면적 관계로는 판정하지 않고
            // 사용자가 확인한 사실을 받는다.
            ("Railings", "railing.inaccessible", "노대등 출입 불가 구조"),
            // 주차 구획 유형. 모델은 구획 유형을 보지 못하므로 사용자 선언(조건값)으로 받는다.
            ("Parking", "parking.parallel", "평행주차 구획"),
            ("Parking", "parking.accessible", "장애인 주차구획"),
            ("Parking", "parking.expanded", "확장형 주차구획"),
            ("Parking", "parking.general_nonparallel", "일반형 비평행 주차구획"),
        };

        /// <summary>지정 조건값 — (카테고리, 지정 조건값 식별자, 지정되면 필요한 조건값 식별자,
        /// 지정되면 필요한 치수 입력값(식별자, 단위)).</summary>
        private static readonly (string Category, string Id, string[] Flags, (string Id, string Unit)[] Dimensions)[] Designations =
        {
            // 소방관 진입창. 창 바닥 높이·유리 폭·높이 등은 모델이 값을 담지 않는
            // 물리량이라 입력값으로 받는다.
            ("Windows", "window.firefighter_access", new[] { "window.firefighter_guarded_balcony" }, new[]
            {
                ("window.firefighter_mark_diameter", "m"),
                ("window.firefighter_strike_mark_diameter", "m"),
                ("window.firefighter_sill_height", "m"),
                ("window.firefighter_glass_width", "m"),
                ("window.firefighter_glass_height", "m"),
            }),
            // 바닥난방 층 — 지정되면 단열재 설치 위치 면제 여부를 조건값으로 받는다.
            ("Floors", "floor.is_heated", new[] { "floor.heating_insulation_position_exempt" }, new (string, string)[0]),
            ("Levels", "floor.is_egress", new string[0], new (string, string)[0]),
            // 부설 주차장. 자주식 여부 등은 조건값으로, 전체 면수·높이는 입력값으로 받는다.
            ("Parking", "parking.attached", new[]
            {
                "parking.is_stall",
                "parking.self_propelled",
                "parking.attached_exemption_recognized",
            }, new[] { ("parking.facility_total_spaces", "ea"), ("parking.clear_height", "m") }),
        };

        /// <summary>식별자가 예/아니오 조건값 식별자인지.
        /// 지정에 딸린 치수 입력값은 조건값이 아니다.</summary>
        public static bool IsBoolean(string id) =>
            Definitions.Any(d => d.Id == id) ||
            AdditionalMeasureInputs.ParkingFlags.Any(d => d.MeasureId == id) ||
            AdditionalMeasureInputs.ConditionFlags.Any(d => d.MeasureId == id);

        /// <summary>
        /// Each table is tried in turn, and a missing entry gives a null label, so the search moves
        /// on to the next one. An unknown id comes back as itself.
        /// </summary>
        public static string Label(string id) =>
            Definitions.FirstOrDefault(d => d.Id == id).Label ??
            AdditionalMeasureInputs.ParkingFlags.FirstOrDefault(d => d.MeasureId == id).DisplayName ??
            AdditionalMeasureInputs.ConditionFlags.FirstOrDefault(d => d.MeasureId == id).DisplayName ?? id;

        /// <summary>선언되지 않은 조건값·입력값의 부재(Missing) 측정.</summary>
        internal static Measurement Undeclared(string id, string unit) => new Measurement
        {
            MeasureId = id,
            Unit = unit,
            Quality = MeasurementQuality.Missing,
            Reasons = { "ConditionNotDeclared" },
        };

        /// <summary>해당 분류의 요소가 가져야 하는 조건값. 입력이 없으면 부재(Missing)로 둔다.
        /// 기본값(false)을 만들지 않는다.</summary>
        public static IEnumerable<Measurement> ForElement(ElementInfo element)
            => ForElement(element, null);

        /// <param name="element">조건값을 모을 요소.</param>
        /// <param name="saved">저장된 지정 입력값. null이면 저장값은 보지 않는다.</param>
        public static IEnumerable<Measurement> ForElement(ElementInfo element, IEnumerable<DimensionInput> saved)
        {
            // The element key as a string is what saved inputs carry as their subject key.
            var key = element.Key.ToString();
            bool Declared(string id) => element.ConditionFacts?.Any(f => f.MeasureId == id) == true;

            foreach (var designation in Designations.Where(d => d.Category == element.Category))
            {
                // An undeclared designation yields Missing and still falls through to the
                // designated check, so a saved value of 1 can pull in the dependent inputs while
                // the designation itself is reported Missing.
                if (!Declared(designation.Id))
                {
                    yield return Undeclared(designation.Id, "number"); // 지정여부 boolean.input
                }
                // 모델의 조건값이나 저장된 입력값으로 지정된 때에만 딸린 입력값을 요구한다.
                var designated = element.ConditionFacts?.Any(f => f.MeasureId == designation.Id && f.Value == 1) == true
                    || saved?.Any(x => x.SubjectKey == key
                        && x.MeasureId == designation.Id && x.Value == 1) == true;
                if (!designated)
                {
                    continue;
                }
                foreach (var flag in designation.Flags.Where(id => !Declared(id)))
                {
                    yield return Undeclared(flag, "number");
                }
                // A dimension is asked for only when the model carries no measurement with that id
                // and the user has not declared it either. The unit comes from the designation
                // table, for example "m" for heights or "ea" for the total space count.
                foreach (var dimension in designation.Dimensions.Where(v =>
                    !element.Dimensions.Any(d => d.MeasureId == v.Id) && !Declared(v.Id)))
                {
                    yield return Undeclared(dimension.Id, dimension.Unit); // 치수
                }
            }
            // Declared parking and extra condition flags are passed through unchanged. Undeclared
            // ones are not added here as Missing, except for the Project flags below.
            foreach (var fact in element.ConditionFacts ?? new List<Measurement>())
            {
                if (AdditionalMeasureInputs.ParkingFlags.Any(d => d.MeasureId == fact.MeasureId)
                    || AdditionalMeasureInputs.ConditionFlags.Any(d => d.MeasureId == fact.MeasureId))
                {
                    yield return fact;
                }
            }
            // Only the Project element gets the Project-level condition flags; any it has not
            // declared come back as Missing, so a project with none declared yields one Missing
            // per flag.
            if (element.Category == "Project")
            {
                foreach (var definition in AdditionalMeasureInputs.ConditionFlags
                    .Where(d => d.ElementCategory == "Project"
                        && element.ConditionFacts?.Any(f => f.MeasureId == d.MeasureId) != true))
                    yield return new Measurement
                    {
                        MeasureId = definition.MeasureId,
                        Unit = "number",
                        Quality = MeasurementQuality.Missing,
                        Reasons = { "ConditionNotDeclared" },
                    };
            }
            // Room conditions apply only to rooms whose use is 복도, since they describe corridors.
            // Other categories take every definition of their own category.
            foreach (var definition in Definitions.Where(d => d.Category == element.Category
                && (d.Category != "Rooms"
                    || element is RoomInfo room && room.Use == "복도")))
            {
                var assigned = element.ConditionFacts?
                    .Where(fact => fact.MeasureId == definition.Id).ToList();
                // No declaration stays Missing rather than false. Two or more declarations of the
                // same id give one Conflicting measurement, whatever their values, so the rule
                // cannot pick between them.
                if (assigned == null || assigned.Count == 0)
                    yield return new Measurement
                    {
                        MeasureId = definition.Id,
                        Unit = "number",
                        Quality = MeasurementQuality.Missing,
                        Reasons = { "ConditionNotDeclared" },
                    };
                else if (assigned.Count != 1)
                    yield return new Measurement
                    {
                        MeasureId = definition.Id,
                        Unit = "number",
                        Quality = MeasurementQuality.Conflicting,
                        Reasons = { "ConditionParameterConflict" },
                    };
                else yield return assigned[0];
            }
        }

        /// <summary>
        /// Only exactly 1 and exactly 0 map to yes and no. Null and any other number show as 미확인.
        /// </summary>
        public static string Display(double? value) =>
            value == 1 ? "예" : value == 0 ? "아니오" : "미확인";

        /// <summary>
        /// Only the exact strings 예, 1, 아니오 and 0 are accepted, with no trimming. On failure the
        /// value is left at 0, so the caller must check the return value and not the output.
        /// </summary>
        public static bool TryParse(string text, out double value)
        {
            value = 0;
            if (text == "예" || text == "1") { value = 1; return true; }
            // value was already set to 0 above, so this branch only needs to report success.
            if (text == "아니오" || text == "0") { return true; }
            return false;
        }
    }
}
