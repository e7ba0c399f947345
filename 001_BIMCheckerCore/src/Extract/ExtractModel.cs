/*
 * Defines the plain data shapes that one extraction produces, gathered under ExtractModel as one
 * list per element kind plus project metadata, relation registries and diagnostics. Element types
 * extend ElementInfo and add the measured values that checks read. Optional sub-objects are marked
 * to be left out of JSON when null, which keeps serialized snapshots small.
 * ExtractModel.ByCategory is how checks turn a category name into the elements to inspect.
 * SnapshotCache stores and returns these objects as JSON, so every property must survive a
 * Newtonsoft round trip.
 */
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Measures;
using Newtonsoft.Json;

namespace BIMChecker.Core.Extract
{
    /// <summary>건물·설비 공통 정보.</summary>
    public sealed class BuildingPartInfo : ElementInfo
    {
        /// <summary>
        /// Left out of the JSON when null, so after deserialization a missing value is null again;
        /// readers must treat null as "not extracted".
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public FloorHeatingData Heating { get; set; }

        /// <summary>비상용승강기 전용 승강장 패널 opening 합집합의 유형 지문. 문 객체로 파생하지 않는다.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PanelTypeKey { get; set; }

        /// <summary>승강로 실제 base level elevation.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? ReferenceLevelElevation { get; set; }

        /// <summary>
        /// Room and HostWall are plain string references, not keys, and are also left out of the
        /// JSON when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Room { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string HostWall { get; set; }
    }

    public sealed class RoomInfo : ElementInfo
    {
        /// <summary>
        /// Starts as an empty string rather than null, so string comparisons on Use need no null
        /// check.
        /// </summary>
        public string Use { get; set; } = "";
        public double Area { get; set; }
        public double Perimeter { get; set; }
        public double Height { get; set; }
        public double BaseElevation { get; set; }
        /// <summary>
        /// These three flags are nullable, so an unset value stays distinct from an explicit false.
        /// </summary>
        public bool? IsHabitable { get; set; }
        public bool? IsDaylightRequired { get; set; }
        public bool? IsVentilationRequired { get; set; }
        public string LegalReviewEvidence { get; set; }
        /// <summary>방 번호.</summary>
        public string Number { get; set; }
        /// <summary>Use 파라미터 대신 이름에서 추정했는지.</summary>
        public bool UseInferredFromName { get; set; }
        /// <summary>Room.Name과 Use가 서로 다른 값을 가진다.</summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool UseConflict { get; set; }
        /// <summary>외곽 경계와 내부 구멍 루프.</summary>
        public List<List<Pt>> Boundary { get; set; } = new List<List<Pt>>();

        /// <summary>ApartmentRooms unit key. Nonresidential and pending units intentionally have no key.</summary>
        public string UnitKey { get; set; }
    }

    public sealed class DoorInfo : ElementInfo
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public string FireRating { get; set; }
        public string FromRoom { get; set; }
        public string ToRoom { get; set; }
        public string HostWall { get; set; }
        /// <summary>
        /// Location is a single point; rules that need the door opening size use Width and Height.
        /// </summary>
        public Pt Location { get; set; }
    }

    public sealed class WindowInfo : ElementInfo
    {
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// SillHeight is kept beside Width and Height so rules can judge the opening's vertical
        /// position as well as its size.
        /// </summary>
        public double SillHeight { get; set; }
        public string Room { get; set; }
        public string HostWall { get; set; }

        /// <summary>화재 현장 진입 창 정보.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public FirefighterGlazingData FirefighterGlazing { get; set; }
    }

    public sealed class WallInfo : ElementInfo
    {
        public double Thickness { get; set; }
        public string FireRating { get; set; }
        public bool IsExterior { get; set; }
        public bool IsStructural { get; set; }
        public double Length { get; set; }
    }

    public sealed class StairInfo : ElementInfo
    {
        /// <summary>
        /// StairKind defaults to an empty string. The level data is kept twice, as names
        /// (BaseLevel/TopLevel) and as keys (BaseLevelKey/TopLevelKey).
        /// </summary>
        public string StairKind { get; set; } = "";
        public double RunWidth { get; set; }
        public double RiserHeight { get; set; }
        public double TreadDepth { get; set; }
        public double Height { get; set; }
        public string BaseLevel { get; set; }
        public string TopLevel { get; set; }
        public ElementKey BaseLevelKey { get; set; }
        public ElementKey TopLevelKey { get; set; }
        public ElementKey MultistoryStairsKey { get; set; }
        /// <summary>
        /// Runs, LandingKeys and TopologyIssues start as empty lists, so a freshly built stair can
        /// be enumerated before anything is added.
        /// </summary>
        public List<StairRunData> Runs { get; set; } = new List<StairRunData>();
        public List<ElementKey> LandingKeys { get; set; } = new List<ElementKey>();
        public List<string> TopologyIssues { get; set; } = new List<string>();
    }

    public sealed class RailingInfo : ElementInfo
    {
        public double Height { get; set; }
    }

    /// <summary>층(바닥).</summary>
    public sealed class FloorInfo : ElementInfo
    {
        public double Elevation { get; set; }

        /// <summary>지하층 여부.</summary>
        public bool IsBelowGrade { get; set; }
    }

    /// <summary>
    /// Every sub-object here is optional and is left out of the JSON when null;
    /// AdditionalCornerRoads lists further road candidates beside CornerRoad.
    /// </summary>
    public sealed class ProjectQuantityInfo : ElementInfo
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public NorthDaylightData NorthDaylight { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public RoadBuildingLineData RoadBuildingLine { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public CornerRoadData CornerRoad { get; set; }

        /// <summary>추가 전면도로 후보.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<CornerRoadData> AdditionalCornerRoads { get; set; }
    }

    public sealed class ParkingInfo : ElementInfo
    {
        public double Width { get; set; }
        public double Length { get; set; }
    }

    public sealed class DeviceInfo : ElementInfo
    {
        /// <summary>
        /// Kind selects which check category a device answers to in ByCategory: "sprinkler",
        /// "detector", "elevator" or "extinguisher".
        /// </summary>
        public string Kind { get; set; } = "";
        public Pt Location { get; set; }
        public string Room { get; set; }
    }

    public sealed class ProjectInfoData
    {
        public string Path { get; set; }
        public string Title { get; set; } = "";
        public string DocumentId { get; set; } = "";
        public string Address { get; set; }

        /// <summary>현재 프로젝트 단계.</summary>
        public string Phase { get; set; }
        /// <summary>
        /// LinkCount is the total and LinkLoaded the part that loaded; Summary prints them as
        /// loaded/total.
        /// </summary>
        public int LinkCount { get; set; }
        public int LinkLoaded { get; set; }
        public Dictionary<string, int> CategoryCounts { get; set; } = new Dictionary<string, int>();
        public List<string> ExtractedCategories { get; set; }

        /// <summary>관계 해석 입력 팩트 목록.</summary>
        public List<string> ExtractedMeasures { get; set; }

        /// <summary>
        /// These inclusion flags are nullable, so "not recorded" stays distinct from "excluded".
        /// </summary>
        public bool? RelationsIncluded { get; set; }

        public bool? LevelsIncluded { get; set; }

        public bool? RoomBoundariesIncluded { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ExtractionPlanNote { get; set; }
        /// <summary>
        /// SourceDocumentIds and Dependencies are what SnapshotCache.InvalidateDocument reads to
        /// decide whether a cached snapshot depends on a changed document.
        /// </summary>
        public List<string> SourceDocumentIds { get; set; }
        public bool SnapshotReused { get; set; }
        public DependencyGraph Dependencies { get; set; }
    }

    public sealed class RoomDiagnostic
    {
        public ElementKey Key { get; set; } = new ElementKey();
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";

        /// <summary>This collection belongs to the current phase.</summary>
        public string Phase { get; set; }
    }

    /// <summary>추출 결과 전체.</summary>
    public sealed class ExtractModel
    {
        /// <summary>
        /// New models take this version; a deserialized model keeps whatever version its JSON
        /// holds.
        /// </summary>
        public const string CurrentSchemaVersion = "1.0";

        public string SchemaVersion { get; set; } = CurrentSchemaVersion;
        /// <summary>
        /// A new instance gets a 12-hex-character id from a fresh GUID; on deserialization the
        /// stored value replaces it when present.
        /// </summary>
        public string SnapshotId { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 12);
        public System.DateTime CapturedAt { get; set; } = System.DateTime.Now;

        public ProjectInfoData Project { get; set; } = new ProjectInfoData();
        public Relations.CompletenessRegistry Completeness { get; set; } = new Relations.CompletenessRegistry();
        public Relations.SpatialRegistry Spatial { get; set; } = new Relations.SpatialRegistry();
        public Relations.DeviceServiceRegistry DeviceServices { get; set; } = new Relations.DeviceServiceRegistry();
        public List<Relations.StairTraversalReview> StairTraversalReviews { get; set; } = new List<Relations.StairTraversalReview>();
        public List<ScopedRatioInput> RatioInputs { get; set; } = new List<ScopedRatioInput>();
        /// <summary>Current-phase spatial geometry.</summary>
        public BIMChecker.Core.Spatial.SpatialSnapshot SpatialGeometry { get; set; }
        /// <summary>
        /// Levels and Floors are separate lists: Summary counts Levels, but ByCategory("Levels")
        /// returns Floors.
        /// </summary>
        public List<LevelInfo> Levels { get; set; } = new List<LevelInfo>();
        public List<FloorInfo> Floors { get; set; } = new List<FloorInfo>();
        public List<BuildingPartInfo> BuildingParts { get; set; } = new List<BuildingPartInfo>();
        /// <summary>
        /// ProjectQuantities has no default instance and stays null until extraction sets it.
        /// </summary>
        public ProjectQuantityInfo ProjectQuantities { get; set; }
        public List<RoomInfo> Rooms { get; set; } = new List<RoomInfo>();
        public List<RoomDiagnostic> RoomDiagnostics { get; set; } = new List<RoomDiagnostic>();
        public List<DoorInfo> Doors { get; set; } = new List<DoorInfo>();
        public List<WindowInfo> Windows { get; set; } = new List<WindowInfo>();
        public List<WallInfo> Walls { get; set; } = new List<WallInfo>();
        public List<StairInfo> Stairs { get; set; } = new List<StairInfo>();
        public List<RailingInfo> Railings { get; set; } = new List<RailingInfo>();
        public List<ParkingInfo> Parking { get; set; } = new List<ParkingInfo>();
        public List<DeviceInfo> Devices { get; set; } = new List<DeviceInfo>();
        public List<string> Diagnostics { get; set; } = new List<string>();
        public double ExtractSeconds { get; set; }
        public string StairReviewSnapshotId { get; set; }

        /// <summary>체크 대상 카테고리로 추출 요소를 꺼낸다.</summary>
        public IEnumerable<ElementInfo> ByCategory(string category)
        {
            // A null category becomes "" and falls to the empty default. Surrounding spaces are
            // trimmed, but matching is case-sensitive, so "rooms" returns nothing. The filtered
            // cases are lazy Where queries, evaluated only when the caller enumerates them.
            switch ((category ?? "").Trim())
            {
                // Floors and Ceilings both come from BuildingParts, split by each part's own
                // Category string.
                case "Floors": return BuildingParts.Where(x => x.Category == "Floors");
                case "Ceilings": return BuildingParts.Where(x => x.Category == "Ceilings");
                case "Levels": return Floors;
                case "Rooms": return Rooms;
                case "Doors": return Doors;
                case "Windows": return Windows;
                case "Walls": return Walls;
                case "Stairs": return Stairs;
                case "Railings": return Railings;
                case "Parking": return Parking;
                case "Sprinklers": return Devices.Where(d => d.Kind == "sprinkler");
                case "FireAlarmDevices": return Devices.Where(d => d.Kind == "detector");
                // GenericModel merges two device kinds; a device with any other Kind is reachable
                // through none of these categories.
                case "GenericModel": return Devices.Where(d => d.Kind == "elevator" || d.Kind == "extinguisher");
                default: return Enumerable.Empty<ElementInfo>();
            }
        }

        /// <summary>요약 한 줄.</summary>
        public string Summary()
        {
            // The last pair prints as loaded/total links, for example "링크 2/3" when three links
            // exist and two loaded.
            return string.Format("레벨 {0} · Room {1} · 문 {2} · 창 {3} · 벽 {4} · 계단 {5} · 난간 {6} · 주차 {7} · 설비 {8} · 링크 {9}/{10}",
                Levels.Count, Rooms.Count, Doors.Count, Windows.Count, Walls.Count, Stairs.Count,
                Railings.Count, Parking.Count, Devices.Count, Project.LinkLoaded, Project.LinkCount);
        }
    }
}
