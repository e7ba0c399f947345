/*
 * Plain data records for spatial checks, read and written by Json.NET under fixed JSON property
 * names, so the stored keys do not change with the C# member names. Records refer to one another
 * only by string keys, such as LevelKey, SpaceKey, HostBarrierKey and HostRunKey, and never hold
 * object references. Fire status on barrier segments and protection devices is not stored. It is
 * computed on each read from the stored flag and rating through FireAttributes.Classify, and is
 * marked JsonIgnore so it is never serialized.
 */
using System.Collections.Generic;

namespace BIMChecker.Core.Spatial
{
    /// <summary>
    /// 넓은 지붕·바닥 같은 상부 형상. 닫힌 윤곽(Footprint)과 하단 높이(BottomHeight)를 가진다.
    /// </summary>
    public sealed class OverheadGeometry
    {
        /// <summary>
        /// Key defaults to an empty string rather than null, so a newly constructed record has a
        /// usable key before any value is assigned.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Key")]       public string Key { get; set; } = "";
        /// <summary>어떤 건물 형상(바닥·지붕 등)인지 근거에 남긴다.</summary>
        [Newtonsoft.Json.JsonProperty("Kind")]      public string Kind { get; set; } = "";
        /// <summary>
        /// The footprint starts as an empty list, so points can be added without a null check. An
        /// empty list means no outline.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Footprint")] public List<BIMChecker.Core.Extract.Pt> Footprint { get; set; } = new List<BIMChecker.Core.Extract.Pt>();
        /// <summary>
        /// This is non-nullable, so when the value is absent it stays 0 and cannot be told apart
        /// from a real zero height.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("BottomHeight")] public double BottomHeight { get; set; }
        /// <summary>
        /// SpaceKey and LevelKey have no default and stay null when no value is given.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("SpaceKey")]  public string SpaceKey { get; set; }
        [Newtonsoft.Json.JsonProperty("LevelKey")]  public string LevelKey { get; set; }
    }

    /// <summary>차단 부재(벽·슬래브 등)의 한 조각. 벽은 중심선([Start]→[End])으로 나타낸다.
    /// 상태는 <see cref="FireAttributes.Classify"/>로 분류한다(<see cref="FireStatus"/>).</summary>
    public sealed class BarrierSegment
    {
        [Newtonsoft.Json.JsonProperty("Key")]            public string Key { get; set; } = "";
        /// <summary>
        /// Kind defaults to "wall", matching the centerline representation described above.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Kind")]           public string Kind { get; set; } = "wall";
        /// <summary>
        /// Start and End each get their own new Pt, so a fresh segment has non-null endpoints.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Start")]          public BIMChecker.Core.Extract.Pt Start { get; set; } = new BIMChecker.Core.Extract.Pt();
        [Newtonsoft.Json.JsonProperty("End")]            public BIMChecker.Core.Extract.Pt End { get; set; } = new BIMChecker.Core.Extract.Pt();
        [Newtonsoft.Json.JsonProperty("Thickness")]      public double Thickness { get; set; }
        [Newtonsoft.Json.JsonProperty("FireRating")]     public string FireRating { get; set; }
        /// <summary>
        /// Nullable so that an unknown barrier flag stays distinct from false. It is passed
        /// unchanged, together with FireRating, to Classify.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("IsFireBarrier")]  public bool? IsFireBarrier { get; set; }
        /// <summary>구역 식별 근거.</summary>
        [Newtonsoft.Json.JsonProperty("CompartmentId")]  public string CompartmentId { get; set; }

        /// <summary>부재의 수직 구간(레벨 키, 하단·상단 고도).</summary>
        [Newtonsoft.Json.JsonProperty("LevelKey")]         public string LevelKey { get; set; }
        /// <summary>
        /// Both elevations are nullable so that a missing vertical extent is not read as elevation
        /// 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("BottomElevation")]  public double? BottomElevation { get; set; }
        [Newtonsoft.Json.JsonProperty("TopElevation")]     public double? TopElevation { get; set; }

        /// <summary>호환을 위한 파생값. [FireStatus]이 정본이다.</summary>
        [Newtonsoft.Json.JsonIgnore]                                       public bool IsRated => FireStatus == FireStatus.Confirmed;
        /// <summary>
        /// Recomputed on every read, so it always reflects the current IsFireBarrier and
        /// FireRating. IsRated is true only when this value is Confirmed.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public FireStatus FireStatus => FireAttributes.Classify(IsFireBarrier, FireRating);
    }

    /// <summary>화재감지기·수신기 위치(IfcSensor/IfcAlarm).</summary>
    public sealed class DevicePoint
    {
        [Newtonsoft.Json.JsonProperty("Key")]        public string Key { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("Kind")]       public string Kind { get; set; } = "";
        /// <summary>
        /// Location is initialized to a new Pt, so it is non-null by default.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Location")]   public BIMChecker.Core.Extract.Pt Location { get; set; } = new BIMChecker.Core.Extract.Pt();
        /// <summary>기기가 배치된 레벨 키.</summary>
        [Newtonsoft.Json.JsonProperty("LevelKey")]   public string LevelKey { get; set; }
        /// <summary>기기 위치에서 배치 레벨 바닥까지의 수직 거리.</summary>
        [Newtonsoft.Json.JsonProperty("MountHeight")] public double? MountHeight { get; set; }

        /// <summary>기기가 놓인 공간 키.</summary>
        [Newtonsoft.Json.JsonProperty("SpaceKey")] public string SpaceKey { get; set; }
    }

    /// <summary>배관/덕트 실제 경로(IfcPipeSegment/IfcDuctSegment + Tag).</summary>
    public sealed class MepRunGeometry
    {
        [Newtonsoft.Json.JsonProperty("Key")]       public string Key { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("System")]    public string System { get; set; } = "";
        /// <summary>
        /// Ordered points of the actual run. It starts empty, which means the run has no path yet.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Polyline")]  public List<BIMChecker.Core.Extract.Pt> Polyline { get; set; } = new List<BIMChecker.Core.Extract.Pt>();
        /// <summary>
        /// Diameter and BottomHeight are non-nullable, so absent values read as 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Diameter")]  public double Diameter { get; set; }
        [Newtonsoft.Json.JsonProperty("BottomHeight")] public double BottomHeight { get; set; }
        [Newtonsoft.Json.JsonProperty("LevelKey")]  public string LevelKey { get; set; }
    }

    /// <summary>
    /// 관통부 보호 장치. 위치·속성·내화 등급과 장치가 걸린 벽·경로를 가진다.
    /// </summary>
    public sealed class ProtectionDevice
    {
        [Newtonsoft.Json.JsonProperty("Key")]            public string Key { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("Kind")]           public string Kind { get; set; } = "";
        [Newtonsoft.Json.JsonProperty("Location")]       public BIMChecker.Core.Extract.Pt Location { get; set; } = new BIMChecker.Core.Extract.Pt();
        /// <summary>
        /// Free-form attributes, starting as an empty dictionary so lookups need no null check.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Attributes")]     public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
        [Newtonsoft.Json.JsonProperty("FireRating")]     public string FireRating { get; set; }
        /// <summary>
        /// The nullable verification flag and FireRating are the two inputs that Classify turns
        /// into RatingStatus.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("IsVerified")]     public bool? IsVerified { get; set; }
        /// <summary>보호 장치가 통과하는 벽.</summary>
        [Newtonsoft.Json.JsonProperty("HostBarrierKey")] public string HostBarrierKey { get; set; }
        /// <summary>보호 장치가 놓인 배관/덕트.</summary>
        [Newtonsoft.Json.JsonProperty("HostRunKey")]     public string HostRunKey { get; set; }

        /// <summary>보고용 내화 상태 분류.</summary>
        [Newtonsoft.Json.JsonIgnore] public FireStatus RatingStatus => FireAttributes.Classify(IsVerified, FireRating);
    }
}
