/*
 * Holds the user-confirmed review settings as a JSON record. A separate record keeps values read
 * or conservatively estimated from the BIM model, and a static policy fills that estimate.
 * EstimateFloors and ApplyRoomFallbacks write into a ProjectEstimate, setting a value together
 * with its Source text and adding a key to Approximate when the value is only a reference guess.
 * When data conflict or a value is already set, they leave it alone. ParseArea, ParseCount and
 * NormalizeBuildingUse turn typed user text into a value or null, and ProjectContext is copied by
 * chaining ToJson and FromJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Relations;
using Newtonsoft.Json;

namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// 사용자가 확정한 검토 기준입니다. 자동 추정값과 섞지 않으며 결과 보고서에 함께 저장됩니다.
    /// 값이 없으면 의존 규칙은 판정하지 않고 "확인 필요"로 남깁니다.
    /// </summary>
    public sealed class ProjectContext
    {
        public const int SchemaVersion = 1;

        /// <summary>
        /// Defaults to the current schema constant for new instances; a deserialized value replaces
        /// it, so an older saved document keeps its own number.
        /// </summary>
        [JsonProperty("schema_version")] public int Version { get; set; } = SchemaVersion;
        [JsonProperty("phase_name")] public string PhaseName { get; set; }
        /// <summary>
        /// Defaults to the local date at construction, so a document without base_date deserializes
        /// to the day it is read.
        /// </summary>
        [JsonProperty("base_date")] public DateTime BaseDate { get; set; } = DateTime.Today;
        [JsonProperty("building_use")] public string BuildingUse { get; set; }
        [JsonProperty("jurisdiction_code")] public string JurisdictionCode { get; set; }
        [JsonProperty("sigungu")] public string Sigungu { get; set; }
        [JsonProperty("floors_above")] public int? FloorsAbove { get; set; }
        [JsonProperty("floors_below")] public int? FloorsBelow { get; set; }
        [JsonProperty("gross_area")] public double? GrossArea { get; set; }
        [JsonProperty("site_area")] public double? SiteArea { get; set; }
        [JsonProperty("household_count")] public int? HouseholdCount { get; set; }
        [JsonProperty("fireproof")] public bool? Fireproof { get; set; }
        [JsonProperty("sprinkler")] public bool? Sprinkler { get; set; }
        [JsonProperty("energy_region")] public string EnergyRegion { get; set; }
        [JsonProperty("zoning")] public string Zoning { get; set; }
        [JsonProperty("permit_applied_on")] public DateTime? PermitAppliedOn { get; set; }
        /// <summary>확정 당시 프로필 이름. 결과 보고서와 이력에 기록됩니다.</summary>
        [JsonProperty("profile_name")] public string ProfileName { get; set; }
        /// <summary>
        /// Replace makes a deserialized domains array stand in for the default arch and fire list
        /// instead of being appended to it, so an empty array yields no domains.
        /// </summary>
        [JsonProperty("domains", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> Domains { get; set; } = new List<string> { "arch", "fire" };
        [JsonProperty("estimated")]
        public HashSet<string> Estimated { get; set; } =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>참고 추정으로 반영한 항목. 최종 타당성을 보장하지 않음을 결과에 표시합니다.</summary>
        [JsonProperty("approximate")]
        public HashSet<string> Approximate { get; set; } =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        [JsonProperty("complete_categories")]
        public HashSet<string> CompleteCategories { get; set; } =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        [JsonProperty("note")] public string Note { get; set; }
        [JsonProperty("saved_at")] public DateTime? SavedAt { get; set; }

        [JsonProperty("dimension_inputs")]
        public List<DimensionInput> DimensionInputs { get; set; } = new List<DimensionInput>();
        [JsonProperty("dimension_history")]
        public List<DimensionChange> DimensionHistory { get; set; } = new List<DimensionChange>();

        [JsonProperty("room_scopes")]
        public RoomScopeConfiguration RoomScopes { get; set; }
        [JsonProperty("review_inputs")]
        public ReviewInputConfiguration ReviewInputs { get; set; }
        [JsonProperty("room_legal_inputs")]
        public RoomLegalInputConfiguration RoomLegalInputs { get; set; }

        public static readonly string[] BuildingUses = {
            "아파트", "연립주택", "다세대주택", "다가구주택", "단독주택", "도시형생활주택",
            "오피스텔", "업무시설", "근린생활시설", "기타",
        };
        public static readonly string[] EnergyRegions = { "중부1", "중부2", "남부", "제주" };
        public static readonly (string Code, string Name)[] DefaultSidos =
        {
            ("SEOUL", "서울특별시"), ("BUSAN", "부산광역시"), ("DAEGU", "대구광역시"),
            ("INCHEON", "인천광역시"), ("GWANGJU", "광주광역시"), ("DAEJEON", "대전광역시"),
            ("ULSAN", "울산광역시"), ("SEJONG", "세종특별자치시"), ("GYEONGGI", "경기도"),
            ("GANGWON", "강원특별자치도"), ("CHUNGBUK", "충청북도"), ("CHUNGNAM", "충청남도"),
            ("JEONBUK", "전북특별자치도"), ("JEONNAM", "전라남도"), ("GYEONGBUK", "경상북도"),
            ("GYEONGNAM", "경상남도"), ("JEJU", "제주특별자치도"),
        };
        public static readonly (string Code, string Name)[] DomainList =
        {
            ("arch", "건축"), ("fire", "소방"), ("mep", "기계"),
            ("elec", "전기"), ("site", "대지·주차·조경"), ("struct", "구조"),
        };

        /// <summary>
        /// Ignore omits null properties on write and skips null tokens on read, so property
        /// defaults survive; Replace builds fresh collections on read; the "o" format writes dates
        /// in round-trip ISO 8601 form.
        /// </summary>
        private static readonly JsonSerializerSettings ContextSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            DateFormatString = "o",
        };

        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.None, ContextSettings);
        /// <summary>
        /// When deserialization yields null, for example from the JSON literal null, a default
        /// instance is returned, so callers get a non-null context.
        /// </summary>
        public static ProjectContext FromJson(string json) =>
            JsonConvert.DeserializeObject<ProjectContext>(json, ContextSettings) ?? new ProjectContext();
        /// <summary>
        /// Copies through a serialize and deserialize pass, so the copy shares no lists, sets or
        /// nested configuration objects with the source.
        /// </summary>
        public ProjectContext Clone() => FromJson(ToJson());
    }

    /// <summary>
    /// 실제 BIM에서 합리적으로 가져올 수 있는 항목과 보수적 추정 결과입니다.
    /// 확실하지 않은 값은 비워 두며, 사용자 확정값이 가장 우선합니다.
    /// </summary>
    public sealed class ProjectEstimate
    {
        public int? RoomCount { get; set; }
        public int? FloorsAbove { get; set; }
        public int? FloorsBelow { get; set; }
        /// <summary>
        /// For floors the source text is set even when both counts stay null, then holding the
        /// reason the count was withheld.
        /// </summary>
        public string FloorsSource { get; set; }
        public double? GrossArea { get; set; }
        public string GrossAreaSource { get; set; }
        public double? SiteArea { get; set; }
        public string SiteAreaSource { get; set; }
        public int? HouseholdCount { get; set; }
        public string HouseholdSource { get; set; }
        public bool? Sprinkler { get; set; }
        public string SprinklerSource { get; set; }
        public int SprinklerCount { get; set; }
        public bool? Fireproof { get; set; }
        public string FireproofSource { get; set; }
        public string BuildingUse { get; set; }
        public string BuildingUseSource { get; set; }
        public string JurisdictionCode { get; set; }
        public string Address { get; set; }
        public string ActivePhase { get; set; }
        public List<string> Phases { get; set; } = new List<string>();
        public List<string> LevelLines { get; set; } = new List<string>();
        // Standard geometric measures. Values not present stay empty; they are never guessed.
        public double? BuildingHeight { get; set; }
        public string BuildingHeightSource { get; set; }
        public double? TopElevation { get; set; }
        public double? BottomElevation { get; set; }
        public double? ExtentX { get; set; }
        public double? ExtentY { get; set; }
        public int ExtentElementCount { get; set; }
        /// <summary>
        /// Keys of values that are only reference guesses; the policy below adds floors,
        /// gross_area, households and use.
        /// </summary>
        public HashSet<string> Approximate { get; set; } =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>테스트 가능한 보수적 후검증·참고 추정·사용자 입력 해석 정책입니다.</summary>
    public static class ProjectEstimatePolicy
    {
        /// <summary>
        /// Input for EstimateFloors describing one level: its name, elevation in metres, and
        /// whether model elements or placed rooms sit on it.
        /// </summary>
        public sealed class Story
        {
            public string Name { get; set; } = "";
            public double ElevationMeters { get; set; }
            public bool HasModelElements { get; set; }
            public bool HasRooms { get; set; }
        }

        /// <summary>층 이름에서 사용층 순서를 분류합니다. RF 등 보조명은 사용층으로 보지 않습니다.</summary>
        public static int? FloorNumber(string name)
        {
            System.Text.RegularExpressions.Match m;
            // Trimming and upper-casing first means the patterns only need upper-case Latin
            // letters; auxiliary names such as roof or pit levels return null before any number is
            // read.
            var n = name.Trim().ToUpperInvariant();
            if (IsAuxiliary(n)) return null;
            // Basement pattern: a 지하 or B prefix, a non-zero number with optional leading zeros,
            // an optional floor suffix and an optional level-type tag, returned negated; "B2"
            // gives -2 and "지하 01층" gives -1.
            m = Regex.Match(n, @"^(?:지하\s*|B\s*)(0*[1-9]\d*)\s*(?:층|FL|F)?(?:\s*[_-]?\s*(?:FL|SL|FFL|SSL))?$");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var basement)) return -basement;
            // Above-ground pattern with an optional 지상, LEVEL, LVL or L prefix; "3F" gives 3 and
            // "LEVEL 02" gives 2, while "0F" gives null because the number must be non-zero.
            m = Regex.Match(n, @"^(?:(?:지상|레벨|LEVEL|LVL|L)\s*)?(0*[1-9]\d*)\s*(?:층|FL|F)?(?:\s*[_-]?\s*(?:FL|SL|FFL|SSL))?$");
            return m.Success && int.TryParse(m.Groups[1].Value, out var above) ? above : (int?)null;
        }

        /// <summary>배치된 Room이 있는 레벨을 표고 0.6m 이내로 묶어 사용층으로 계산합니다. Room이 없으면 모델 요소가 있는 레벨의 층 이름으로 계산합니다.</summary>
        public static void EstimateFloors(IEnumerable<Story> input, ProjectEstimate result)
        {
            var levels = input.ToList();
            // Only levels with placed rooms take part in this path, sorted by elevation so
            // grouping can run in one pass.
            var roomLevels = levels.Where(s => s.HasRooms).OrderBy(s => s.ElevationMeters).ToList();
            if (roomLevels.Count > 0)
            {
                var floorGroups = new List<List<Story>>();
                foreach (var level in roomLevels)
                {
                    // A level starts a new floor when it sits more than 0.6 m above the first
                    // level of the current group, not the previous one; elevations 0.0, 0.5 and
                    // 0.9 give groups {0.0, 0.5} and {0.9}.
                    if (floorGroups.Count == 0 || level.ElevationMeters - floorGroups.Last()[0].ElevationMeters > 0.6)
                        floorGroups.Add(new List<Story>());
                    floorGroups.Last().Add(level);
                }
                // A group that mixes basement and above-ground names yields no counts, only the
                // conflict message.
                if (floorGroups.Any(g => g.Any(s => FloorNumber(s.Name) < 0) && g.Any(s => FloorNumber(s.Name) > 0)))
                {
                    result.FloorsSource = "같은 사용층의 지상·지하 이름 충돌: 확인 필요";
                    return;
                }
                // A group is basement when any of its names parses negative; every other group
                // counts above ground, including one whose names parse to nothing, so three groups
                // with one B1 name give 2 above and 1 below.
                var basement = floorGroups.Count(g => g.Any(s => FloorNumber(s.Name) < 0));
                result.FloorsAbove = floorGroups.Count - basement;
                result.FloorsBelow = basement;
                // Only this room-based path marks floors as approximate.
                result.Approximate.Add("floors");
                result.FloorsSource = $"배치 Room 바닥 표고별 사용층 {floorGroups.Count}개: " +
                    string.Join(", ", roomLevels.Select(s => s.Name).Distinct()) +
                    " (단차 0.6m 이내 병합, 지하 표기 없는 층은 지상으로 추정; Room 없는 층 제외)";
                return;
            }
            // Without rooms, levels holding model elements are used with auxiliary names dropped;
            // IsAuxiliary ignores case, so the raw name can be passed.
            var placedNumeric = levels.Where(s => s.HasModelElements && !IsAuxiliary(s.Name)).ToList();
            // A single placed level whose name yields no floor number stops the estimate and lists
            // every unreadable name.
            if (placedNumeric.Any(s => !FloorNumber(s.Name).HasValue))
            {
                result.FloorsSource = "층 구분이 불명확한 배치 레벨: " +
                    string.Join(", ", placedNumeric.Where(s => FloorNumber(s.Name) == null).Select(s => s.Name));
                return;
            }
            var groups = placedNumeric.GroupBy(s => FloorNumber(s.Name).Value).ToList();
            // The same floor number on levels more than 0.6 m apart withholds the counts.
            if (groups.Any(g => g.Max(s => s.ElevationMeters) - g.Min(s => s.ElevationMeters) > 0.6))
            {
                result.FloorsSource = "동일 층 이름이 서로 다른 표고에 있어 동·층 범위 확인 필요";
                return;
            }
            // Counts are distinct floor numbers by sign; with no qualifying levels both stay null
            // and the source asks for a manual count.
            result.FloorsAbove = groups.Count > 0 ? groups.Count(g => g.Key > 0) : (int?)null;
            result.FloorsBelow = groups.Count > 0 ? groups.Count(g => g.Key < 0) : (int?)null;
            result.FloorsSource = placedNumeric.Count == 0
                ? "층 이름과 배치된 건축 요소로 확인되는 층 없음: 전체 층수 직접 확인"
                : "현재 호스트의 배치 요소가 있는 층: " +
                  string.Join(", ", placedNumeric.Select(s => s.Name)) + "; 원본 건물의 전체 층수와 다를 수 있음";
        }

        /// <summary>공식 산정으로 채우지 못한 항목만 참고 추정합니다. 모두 원 위치에 기원문과 참고 분류를 남깁니다.</summary>
        public static void ApplyRoomFallbacks(
            IEnumerable<string> roomNames, double netArea, ProjectEstimate result,
            bool allowArea = true, bool allowHouseholds = true, bool allowUse = true)
        {
            // Upper-casing lets the Latin keywords below match in any case; Korean keywords are
            // unaffected.
            var names = roomNames.Select(s => s.ToUpperInvariant()).ToList();
            // Filled only while still empty and when the net room area is finite and positive,
            // rounded to two decimals, so 84.567 becomes 84.57.
            if (allowArea && result.GrossArea == null && netArea > 0
                && !double.IsNaN(netArea) && !double.IsInfinity(netArea))
            {
                result.GrossArea = Math.Round(netArea, 2);
                result.GrossAreaSource = "참고 추정: 현재 공정 Room 순면적 합계. 벽체·공용부·법정 산입/제외 미반영, 연면적 확정값 아님";
                result.Approximate.Add("gross_area");
            }

            // Counts are substring matches, so one room can count in several groups: "LDK" adds to
            // both kitchen and living.
            var kitchen = Count(new[] { "주방", "KITCHEN", "LDK", "L.D.K" });
            var living = Count(new[] { "거실", "LIVING", "LDK", "L.D.K" });
            var bedroom = Count(new[] { "침실", "안방", "BEDROOM" });
            var office = Count(new[] { "사무", "회의", "OFFICE" });
            // Needs as many kitchens as living rooms, at least one bedroom and no office; rooms
            // LDK, 침실1 and 침실2 give kitchen 1, living 1, bedroom 2, hence one household.
            if (allowHouseholds && result.HouseholdCount == null
                && kitchen > 0 && kitchen == living && bedroom > 0 && office == 0)
            {
                result.HouseholdCount = kitchen;
                result.HouseholdSource = $"참고 추정: 주방 {kitchen}개·거실 {living}개·침실 공간 검출. 독립된 주거 구성으로 가정 (복층·공용 주방은 확인 필요)";
                result.Approximate.Add("households");
            }
            if (allowUse && result.BuildingUse == null)
            {
                // Kitchen plus living or bedroom space with no office reads as residential;
                // office-only rooms read as 업무시설; any other mix leaves BuildingUse null.
                if (kitchen > 0 && (living > 0 || bedroom > 0) && office == 0)
                {
                    result.BuildingUse = "주거용(세부용도 확인)";
                    result.BuildingUseSource = "Room 구성의 주거 용도 후보. 아파트·단독주택 등 법규 세부용도는 직접 선택";
                    result.Approximate.Add("use");
                }
                else if (office > 0 && kitchen == 0 && bedroom == 0 && living == 0)
                {
                    result.BuildingUse = "업무시설";
                    result.BuildingUseSource = "사무·회의 Room 이름에 의한 참고 추정: 실제 용도 확인 필요";
                    result.Approximate.Add("use");
                }
            }

            // Local function over the captured upper-cased names list.
            int Count(string[] patterns) =>
                names.Count(n => patterns.Any(p => n.Contains(p)));
        }

        /// <summary>
        /// Keywords match anywhere in the name, so "ROOF LEVEL" is auxiliary, while PH must be a
        /// whole word and RF the whole name.
        /// </summary>
        private static bool IsAuxiliary(string name) =>
            Regex.IsMatch(name,
                @"옥탑|옥상|지붕|천장|기초|파라펫|ROOF|PARAPET|PIT|기준|REF|상부|하부|중간|MEZZ|\bPH\b|^RF$",
                RegexOptions.IgnoreCase);

        public static double? ParseArea(string text)
        {
            // Accepts an optional plus, plain digits or comma-grouped thousands, an optional
            // decimal part and a required unit; "1,234.5 ㎡" parses to 1234.5.
            var m = Regex.Match(text.Trim(),
                @"^([+]?(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*(㎡|m²|m2|m\^2|제곱미터|ft²|ft2|sq\.?\s*ft|평)$",
                RegexOptions.IgnoreCase);
            // Commas are stripped before parsing with invariant culture; zero, negative or
            // unparsable numbers return null.
            if (!m.Success || !double.TryParse(m.Groups[1].Value.Replace(",", ""),
                System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var value) || value <= 0) return null;
            var unit = m.Groups[2].Value.ToLowerInvariant();
            // 평 and square feet are converted to square metres, so "10평" gives about 33.06 and
            // "100 sq ft" about 9.29; the square-metre units pass unchanged.
            if (unit == "평") value *= 3.3057851239669422;
            else if (unit.StartsWith("ft") || unit.StartsWith("sq")) value *= 0.09290304;
            // A value that reaches infinity or NaN is returned as null rather than passed on.
            return double.IsInfinity(value) || double.IsNaN(value) ? (double?)null : value;
        }
        public static int? ParseCount(string text, string suffix)
        {
            // The suffix is escaped so it matches literally and is optional; "1,200세대" with suffix
            // 세대 gives 1200, while signs or decimals fail to match.
            var m = Regex.Match(text.Trim(), @"^(\d{1,3}(?:,\d{3})+|\d+)\s*(?:" + Regex.Escape(suffix) + @")?$");
            // int.TryParse fails beyond Int32 range, which returns null; zero is accepted.
            return m.Success && int.TryParse(m.Groups[1].Value.Replace(",", ""), out var n) ? n : (int?)null;
        }
        public static string NormalizeBuildingUse(string text)
        {
            // All whitespace is removed before an exact match against the known uses, so "도시형
            // 생활주택" returns 도시형생활주택 and an unknown use returns null.
            var normalized = Regex.Replace(text.Trim(), @"\s+", "");
            return ProjectContext.BuildingUses.Concat(new[] { "단독주택" })
                .FirstOrDefault(u => u == normalized);
        }
    }
}
