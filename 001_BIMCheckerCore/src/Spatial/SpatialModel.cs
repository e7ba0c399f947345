/*
 * Holds one extraction's spatial geometry as JSON-mapped types (spaces, openings, obstacles,
 * finish triangles, compartments and other element lists), plus a result type, a priority queue
 * and planar geometry helpers. The snapshot's list properties start as empty lists, except
 * FinishSurfaces and Inputs, which stay null until set. SpatialResult gathers a value, an error
 * bound, reasons and source keys, and ToMeasurement turns it into a Measurement tagged with a
 * snapshot id. MinHeap orders node indices by priority. SpatialGeometry works in the XY plane and
 * can turn points and segments into rounded JSON for evidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Spatial
{
    /// <summary>
    /// 한 추출 시점의 공간 형상(현재 공정). 목록은 빈 목록으로 시작하므로 어떤 계산도 null 목록을 읽지 않는다.
    /// 입력이 추출됐는지는 <see cref="Inputs"/> 선언(<see cref="SpatialInputs.Declare"/>)으로만 말한다:
    /// 선언이 없는 입력은 NotExtracted 로 읽히고, 목록을 null 로 두어도 여전히 NotExtracted 다(<see cref="SpatialInputs.ListIsNull"/>).
    /// </summary>
    public sealed class SpatialSnapshot
    {
        [JsonProperty("SnapshotId")]     public string SnapshotId { get; set; }
        /// <summary>높이 기준. 계산은 "absolute"(절대 표고)만 받는다.</summary>
        [JsonProperty("ElevationBasis")] public string ElevationBasis { get; set; }
        /// <summary>
        /// The list initializers run at construction, so a snapshot built in code or read from JSON
        /// that omits a list still has an empty list; only an explicit null in the data leaves the
        /// property null.
        /// </summary>
        [JsonProperty("Spaces")]         public List<SpaceGeometry> Spaces { get; set; } = new List<SpaceGeometry>();
        [JsonProperty("Openings")]       public List<OpeningGeometry> Openings { get; set; } = new List<OpeningGeometry>();
        [JsonProperty("Obstacles")]      public List<ObstacleGeometry> Obstacles { get; set; } = new List<ObstacleGeometry>();
        [JsonProperty("Overheads")]      public List<OverheadGeometry> Overheads { get; set; } = new List<OverheadGeometry>();
        [JsonProperty("Barriers")]       public List<BarrierSegment> Barriers { get; set; } = new List<BarrierSegment>();
        [JsonProperty("Devices")]        public List<DevicePoint> Devices { get; set; } = new List<DevicePoint>();
        [JsonProperty("MepRuns")]        public List<MepRunGeometry> MepRuns { get; set; } = new List<MepRunGeometry>();
        [JsonProperty("Protections")]    public List<ProtectionDevice> Protections { get; set; } = new List<ProtectionDevice>();
        /// <summary>마감면 삼각망(절대 좌표, m). null 이면 마감면을 추출하지 않았다는 뜻이다.</summary>
        [JsonProperty("FinishSurfaces")] public List<FinishTriangle> FinishSurfaces { get; set; }
        [JsonProperty("CompartmentScopes")] public List<CompartmentScope> CompartmentScopes { get; set; } = new List<CompartmentScope>();
        /// <summary>입력별 완전성 선언. <see cref="SpatialInputs.Declare"/> 가 만든다.</summary>
        [JsonProperty("Inputs")]         public Dictionary<string, InputCompletenessEntry> Inputs { get; set; }
        [JsonProperty("Diagnostics")]    public List<string> Diagnostics { get; set; } = new List<string>();

        /// <summary>키가 같은 첫 공간(없으면 null).</summary>
        public SpaceGeometry FindSpace(string key) => key == null ? null : Spaces?.FirstOrDefault(s => s != null && s.Key == key);
        /// <summary>키가 같은 첫 개구부(없으면 null).</summary>
        public OpeningGeometry FindOpening(string key) => key == null ? null : Openings?.FirstOrDefault(o => o != null && o.Key == key);
    }

    /// <summary>실(Room/Space) 하나의 평면 경계와 바닥 표고.</summary>
    public sealed class SpaceGeometry
    {
        [JsonProperty("Key")]            public string Key { get; set; } = "";
        [JsonProperty("Name")]           public string Name { get; set; }
        [JsonProperty("LevelKey")]       public string LevelKey { get; set; }
        /// <summary>바닥 마감면의 절대 표고.</summary>
        [JsonProperty("FloorElevation")] public double FloorElevation { get; set; }
        /// <summary>
        /// Nullable, so null stays distinct from a height of zero.
        /// </summary>
        [JsonProperty("UnboundedHeight")] public double? UnboundedHeight { get; set; }
        /// <summary>링 0 은 외곽, 나머지는 구멍. 링은 암묵적으로 닫힌다.</summary>
        [JsonProperty("Boundary")]       public List<List<Pt>> Boundary { get; set; } = new List<List<Pt>>();
        [JsonProperty("IsWalkable")]     public bool IsWalkable { get; set; }
        /// <summary>피난 목적지 여부. null 은 미확인(목적지로 쓰지 않는다).</summary>
        [JsonProperty("IsExitDestination")]   public bool? IsExitDestination { get; set; }
        [JsonProperty("DestinationKind")]     public string DestinationKind { get; set; }
        [JsonProperty("DestinationEvidence")] public string DestinationEvidence { get; set; }

        /// <summary>
        /// Only the outer ring is checked; it needs at least three points, and holes can be empty
        /// or null. For example, one ring of two points gives false.
        /// </summary>
        [JsonIgnore] public bool HasPolygon => Boundary != null && Boundary.Count > 0 && Boundary[0] != null && Boundary[0].Count >= 3;
    }

    /// <summary>문·개구부. 벽 중심선 위의 선분([Start]→[End])으로 나타낸다.</summary>
    public sealed class OpeningGeometry
    {
        [JsonProperty("Key")]           public string Key { get; set; } = "";
        [JsonProperty("Kind")]          public string Kind { get; set; } = "";
        /// <summary>
        /// Start and End begin as fresh points, so code that reads them needs no null check unless
        /// the data itself supplies null.
        /// </summary>
        [JsonProperty("Start")]         public Pt Start { get; set; } = new Pt();
        [JsonProperty("End")]           public Pt End { get; set; } = new Pt();
        /// <summary>명목 폭.</summary>
        [JsonProperty("Width")]         public double Width { get; set; }
        /// <summary>통과 유효너비(있으면 그대로 쓴다).</summary>
        [JsonProperty("ClearWidth")]    public double? ClearWidth { get; set; }
        [JsonProperty("FromSpaceKey")]  public string FromSpaceKey { get; set; }
        [JsonProperty("ToSpaceKey")]    public string ToSpaceKey { get; set; }
        [JsonProperty("IsPassable")]    public bool IsPassable { get; set; }
        [JsonProperty("IsExit")]        public bool? IsExit { get; set; }
        /// <summary>
        /// Has no default, unlike Start and End, so it is null whenever the data leaves it out.
        /// </summary>
        [JsonProperty("HingePoint")]    public Pt HingePoint { get; set; }
        [JsonProperty("SwingAngleDeg")] public double? SwingAngleDeg { get; set; }
        [JsonProperty("SwingIntoFrom")] public bool? SwingIntoFrom { get; set; }
        [JsonProperty("IsFireDoor")]    public bool? IsFireDoor { get; set; }
        [JsonProperty("FireRating")]    public string FireRating { get; set; }

        /// <summary>
        /// Derived on every read from IsFireDoor and FireRating, as <see cref="BarrierSegment.FireStatus"/> is.
        /// </summary>
        [JsonIgnore] public FireStatus FireDoorStatus => FireAttributes.Classify(IsFireDoor, FireRating);
    }

    /// <summary>기둥·가구 등 평면 장애물. 높이 구간과 소속 키로 공간 관련성을 가린다(<see cref="VerticalScope.Obstacle"/>).</summary>
    public sealed class ObstacleGeometry
    {
        [JsonProperty("Key")]          public string Key { get; set; } = "";
        [JsonProperty("Kind")]         public string Kind { get; set; } = "";
        [JsonProperty("Footprint")]    public List<Pt> Footprint { get; set; } = new List<Pt>();
        [JsonProperty("SpaceKey")]     public string SpaceKey { get; set; }
        [JsonProperty("LevelKey")]     public string LevelKey { get; set; }
        /// <summary>
        /// Both ends of the height range are nullable, so an obstacle can have one end, both ends
        /// or neither.
        /// </summary>
        [JsonProperty("BottomHeight")] public double? BottomHeight { get; set; }
        [JsonProperty("TopHeight")]    public double? TopHeight { get; set; }
    }

    /// <summary>마감면 삼각형 하나(절대 좌표, m).</summary>
    public sealed class FinishTriangle
    {
        /// <summary>소속 요소 키(ElementKey 문자열).</summary>
        [JsonProperty("Key")]              public string Key { get; set; } = "";
        [JsonProperty("PartKey")]          public string PartKey { get; set; }
        [JsonProperty("PartKind")]         public string PartKind { get; set; }
        /// <summary>floor, overhead, stair_walk, stair_overhead, stair_obstruction.</summary>
        [JsonProperty("Role")]             public string Role { get; set; } = "";
        [JsonProperty("Kind")]             public string Kind { get; set; } = "";
        /// <summary>
        /// Nullable; null means the data gave no walking elevation for the triangle.
        /// </summary>
        [JsonProperty("WalkingElevation")] public double? WalkingElevation { get; set; }
        [JsonProperty("A")]                public Pt A { get; set; } = new Pt();
        [JsonProperty("B")]                public Pt B { get; set; } = new Pt();
        [JsonProperty("C")]                public Pt C { get; set; } = new Pt();
    }

    /// <summary>확인된 방화구획 하나와 그 구성 공간.</summary>
    public sealed class CompartmentScope
    {
        [JsonProperty("Key")]       public string Key { get; set; } = "";
        [JsonProperty("Confirmed")] public bool Confirmed { get; set; }
        [JsonProperty("Evidence")]  public string Evidence { get; set; }
        [JsonProperty("SpaceKeys")] public List<string> SpaceKeys { get; set; } = new List<string>();
    }

    /// <summary>공간 계산기 하나의 결과. 값이 없는 동안 품질은 Missing 이다.</summary>
    public sealed class SpatialResult
    {
        public string MeasureId { get; set; } = "";
        public string SubjectKey { get; set; } = "";
        public string ScopeKey { get; set; }
        public string Unit { get; set; } = "m";
        public string CalculatorId { get; set; }
        public string CalculatorVersion { get; set; }
        /// <summary>
        /// Written into the evidence only when it is greater than zero.
        /// </summary>
        public double Resolution { get; set; }
        public MeasurementSource Source { get; set; } = MeasurementSource.None;
        public double? Value { get; set; }
        /// <summary>
        /// Only a positive bound produces the interval in ToMeasurement; zero or null gives no
        /// lower or upper bound.
        /// </summary>
        public double? ErrorBound { get; set; }
        /// <summary>
        /// Stays Missing until a caller sets another quality, even after Value is filled.
        /// </summary>
        public MeasurementQuality Quality { get; set; } = MeasurementQuality.Missing;
        /// <summary>
        /// ToMeasurement copies this object, so the result's own evidence is not changed by the
        /// keys added there.
        /// </summary>
        public JObject Evidence { get; set; } = new JObject();
        /// <summary>
        /// These lists are get-only, so they can be filled but never replaced or set to null.
        /// </summary>
        public List<string> Diagnostics { get; } = new List<string>();
        public List<string> Reasons { get; } = new List<string>();
        public List<string> Sources { get; } = new List<string>();

        /// <summary>
        /// Keeps the first-seen order and drops null, empty and repeated codes; Contains is a
        /// linear scan, which is fine for short lists.
        /// </summary>
        public void AddReason(string code) { if (!string.IsNullOrEmpty(code) && !Reasons.Contains(code)) Reasons.Add(code); }
        public void AddSource(string key) { if (!string.IsNullOrEmpty(key) && !Sources.Contains(key)) Sources.Add(key); }

        /// <summary>
        /// Builds a result with no Value, so Quality stays Missing and Source stays None. If
        /// missingCode is null or empty, no reason is added.
        /// </summary>
        public static SpatialResult Missing(string measureId, string subjectKey, string calculatorId, string calculatorVersion,
            string unit = "m", string missingCode = "MissingGeometry", string missingDetail = null)
        {
            var r = new SpatialResult { MeasureId = measureId, SubjectKey = subjectKey, CalculatorId = calculatorId, CalculatorVersion = calculatorVersion, Unit = unit };
            r.AddReason(missingCode);
            if (!string.IsNullOrEmpty(missingDetail)) r.Diagnostics.Add(missingDetail);
            return r;
        }

        /// <summary>
        /// The error bound becomes the interval [Value − ErrorBound, Value + ErrorBound], which CheckEngine
        /// reads for BoundaryUncertain; diagnostics, error bound and resolution go into the evidence.
        /// </summary>
        public Measurement ToMeasurement(string snapshotId)
        {
            // A deep clone keeps the result's Evidence unchanged when keys are added below; a null
            // Evidence starts from a new object.
            var evidence = Evidence?.DeepClone() as JObject ?? new JObject();
            if (Diagnostics.Count > 0) evidence["diagnostics"] = new JArray(Diagnostics);
            if (ErrorBound != null) evidence["error_bound"] = ErrorBound;
            if (Resolution > 0) evidence["resolution"] = Resolution;
            // `ErrorBound > 0` on a nullable is false when it is null. Example: Value 2.0 and
            // ErrorBound 0.05 give bounds 1.95 and 2.05, while ErrorBound 0 still writes
            // error_bound to the evidence but gives no interval.
            bool interval = Value != null && ErrorBound > 0;
            // Sources and Reasons are copied into new lists, so later AddReason or AddSource calls
            // on this result do not reach the Measurement.
            return new Measurement
            {
                MeasureId = MeasureId, SubjectKey = SubjectKey, ScopeKey = ScopeKey, Quality = Quality, Source = Source,
                Value = Value, LowerBound = interval ? Value - ErrorBound : null, UpperBound = interval ? Value + ErrorBound : null,
                Unit = Unit, RawValue = Value, RawUnit = Unit, CalculatorId = CalculatorId, CalculatorVersion = CalculatorVersion,
                SnapshotId = snapshotId, SourceElementKeys = new List<string>(Sources), Reasons = new List<string>(Reasons), Evidence = evidence
            };
        }
    }

    /// <summary>
    /// 최소 힙(다익스트라·최대 병목 탐색용). 같은 노드를 여러 번 넣어도 되고(호출자가 낡은 꺼냄을 건너뛴다),
    /// 우선순위가 같으면 먼저 넣은 것이 먼저 나온다.
    /// </summary>
    public sealed class MinHeap
    {
        /// <summary>
        /// The tuple key compares Priority first and then Order, so equal priorities come out in
        /// push order. Example: Push(5, 1.0) then Push(7, 1.0) pops 5 first.
        /// </summary>
        private readonly PriorityQueue<int, (double Priority, long Order)> _queue = new PriorityQueue<int, (double Priority, long Order)>();
        /// <summary>
        /// Grows by one on every push and is never reset, giving each entry a unique tie-breaker.
        /// </summary>
        private long _order;
        public int Count => _queue.Count;
        /// <summary>
        /// Does not look for an earlier entry of the same node; every push adds a new entry.
        /// </summary>
        public void Push(int node, double priority) => _queue.Enqueue(node, (priority, _order++));
        public int Pop(out double priority)
        {
            // Popping an empty heap throws; check Count first.
            if (!_queue.TryDequeue(out int node, out var key)) throw new InvalidOperationException("MinHeap is empty.");
            priority = key.Priority;
            return node;
        }
    }

    /// <summary>평면(XY) 기하 도우미. 별도 표기가 없으면 Z 는 쓰지 않는다.</summary>
    public static class SpatialGeometry
    {
        /// <summary>
        /// Sets only X and Y; Z keeps whatever default Pt gives it.
        /// </summary>
        public static Pt P(double x, double y) => new Pt { X = x, Y = y };
        public static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>X·Y·Z 가 모두 유한한지. null 점은 비정상으로 본다.</summary>
        public static bool AllFinite(IEnumerable<Pt> points)
        {
            // A null sequence counts as not finite, but an empty sequence passes because no point
            // fails.
            if (points == null) return false;
            foreach (var p in points)
                if (p == null || !IsFinite(p.X) || !IsFinite(p.Y) || !IsFinite(p.Z)) return false;
            return true;
        }
        /// <summary>
        /// The cast sends the call to the IEnumerable overload; without it, a Pt[] argument would
        /// bind back to this params overload and recurse forever.
        /// </summary>
        public static bool AllFinite(params Pt[] points) => AllFinite((IEnumerable<Pt>)points);

        /// <summary>
        /// An empty list leaves the mins at +∞ and the maxes at −∞, so callers must not use the
        /// bounds of an empty list as a box.
        /// </summary>
        public static void Bounds(IList<Pt> points, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = double.PositiveInfinity; maxX = maxY = double.NegativeInfinity;
            foreach (var p in points)
            {
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
            }
        }

        /// <summary>다각형 무게중심. 면적이 0 에 가까우면 꼭짓점 평균.</summary>
        public static Pt Centroid(IList<Pt> ring)
        {
            // A null or empty ring gives a default point rather than throwing.
            if (ring == null || ring.Count == 0) return new Pt();
            double a = 0, cx = 0, cy = 0;
            for (int i = 0, n = ring.Count; i < n; i++)
            {
                var p = ring[i]; var q = ring[(i + 1) % n];
                // Shoelace terms: a sums to twice the signed area, so dividing by 3a equals
                // dividing by 6A. For the unit square (0,0),(1,0),(1,1),(0,1), a = 2 and cx = cy =
                // 3, which gives (0.5, 0.5).
                double cross = p.X * q.Y - q.X * p.Y;
                a += cross; cx += (p.X + q.X) * cross; cy += (p.Y + q.Y) * cross;
            }
            // A ring with near-zero area, such as collinear points, would divide by about zero, so
            // it uses the plain vertex average instead.
            if (Math.Abs(a) > 1e-12) return P(cx / (3 * a), cy / (3 * a));
            return P(ring.Average(p => p.X), ring.Average(p => p.Y));
        }

        public static double Dist(Pt a, Pt b) => Dist(a.X, a.Y, b.X, b.Y);
        public static double Dist(double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>점에서 선분까지의 거리와 선분 위 최근접점.</summary>
        public static double DistToSegment(double px, double py, double ax, double ay, double bx, double by, out double cx, out double cy)
        {
            double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
            // t is the projection of P on AB as a fraction of AB, clamped to [0, 1]; a zero-length
            // segment uses A. Example: P(2,1), A(0,0), B(4,0) gives t 0.5, the nearest point (2,0)
            // and a distance of 1.
            double t = len2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / len2));
            cx = ax + t * dx; cy = ay + t * dy;
            return Dist(px, py, cx, cy);
        }

        /// <summary>닫힌 링의 변까지 최단거리(링이 비면 MaxValue).</summary>
        public static double DistToPolygonEdge(double px, double py, IList<Pt> ring)
        {
            // An empty ring also returns MaxValue because the loop never runs; a one-point ring
            // gives the distance to that point.
            double best = double.MaxValue;
            if (ring == null) return best;
            for (int i = 0, n = ring.Count; i < n; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % n];
                best = Math.Min(best, DistToSegment(px, py, a.X, a.Y, b.X, b.Y, out _, out _));
            }
            return best;
        }

        /// <summary>짝홀 규칙. 링은 암묵적으로 닫힌다.</summary>
        public static bool PointInPolygon(double x, double y, IList<Pt> ring)
        {
            // A ring with fewer than three points has no inside.
            if (ring == null || ring.Count < 3) return false;
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                var a = ring[i]; var b = ring[j];
                // The first condition holds only when the edge crosses the horizontal line through
                // y, so a.Y ≠ b.Y and the division is safe. The second tests whether the crossing
                // lies right of x. Points exactly on an edge can land either way.
                if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }

        /// <summary>링 0 안에 있고 구멍(링 1..) 밖에 있는지.</summary>
        public static bool PointInRegion(double x, double y, IList<List<Pt>> rings)
        {
            // Outside the outer ring means false at once; after that, a point inside any hole ring
            // is excluded.
            if (rings == null || rings.Count == 0 || !PointInPolygon(x, y, rings[0])) return false;
            for (int i = 1; i < rings.Count; i++)
                if (PointInPolygon(x, y, rings[i])) return false;
            return true;
        }

        /// <summary>외곽 면적 − 구멍 면적(방향 무관).</summary>
        public static double RegionArea(IList<List<Pt>> rings)
        {
            if (rings == null || rings.Count == 0) return 0;
            // Each ring's area is taken as an absolute value, so winding order does not matter.
            // Example: a 10×10 outer ring with one 2×2 hole gives 96.
            double area = Math.Abs(SignedArea(rings[0]));
            for (int i = 1; i < rings.Count; i++) area -= Math.Abs(SignedArea(rings[i]));
            return area;
        }

        private static double SignedArea(IList<Pt> ring)
        {
            if (ring == null || ring.Count < 3) return 0;
            double s = 0;
            for (int i = 0, n = ring.Count; i < n; i++)
            {
                var p = ring[i]; var q = ring[(i + 1) % n];
                // The same shoelace cross term as in Centroid; halving the sum gives the signed
                // area, positive for counter-clockwise rings.
                s += p.X * q.Y - q.X * p.Y;
            }
            return s / 2;
        }

        /// <summary>선분 AB 와 CD 가 만나는지(끝점 접촉 포함). t·u 는 각 선분 위 매개변수. 평행이면 false.</summary>
        public static bool SegmentsIntersect(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy, out double t, out double u)
        {
            double rx = bx - ax, ry = by - ay, sx = dx - cx, sy = dy - cy;
            // den is the cross product of the two directions; near zero means parallel or
            // degenerate, and the method then returns false with t and u left as NaN.
            double den = rx * sy - ry * sx;
            t = u = double.NaN;
            if (Math.Abs(den) < 1e-18) return false;
            double qx = cx - ax, qy = cy - ay;
            t = (qx * sy - qy * sx) / den;
            u = (qx * ry - qy * rx) / den;
            const double eps = 1e-12;
            // The 1e-12 slack lets endpoint touches that suffer round-off still count as
            // intersections.
            return t >= -eps && t <= 1 + eps && u >= -eps && u <= 1 + eps;
        }

        /// <summary>
        /// 첫 선분(경로) AB 와 둘째 선분(경계) CD 의 관계. 허용오차 tol(m)는 양 끝에서 선분을 늘려 본다.
        /// 경계 끝 근처 접촉이 먼저 AtSecondEnd 가 되고, 그다음 경로 끝 근처 접촉이 TouchAtFirstEnd 가 된다.
        /// (ix, iy) 는 교점(공선이면 겹친 구간의 가운데)이다.
        /// </summary>
        public static SegmentRelation Relate(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy,
            double tol, out double ix, out double iy)
        {
            // When the method returns None, the reported point stays at A.
            ix = ax; iy = ay;
            double rx = bx - ax, ry = by - ay, sx = dx - cx, sy = dy - cy;
            double lenR = Math.Sqrt(rx * rx + ry * ry), lenS = Math.Sqrt(sx * sx + sy * sy);
            // A segment shorter than 1e-12 has no direction, so it relates to nothing.
            if (lenR < 1e-12 || lenS < 1e-12) return SegmentRelation.None;
            double qx = cx - ax, qy = cy - ay;
            double den = rx * sy - ry * sx;
            // The parallel test is scaled by both lengths, so it does not depend on the units or
            // the size of the segments.
            if (Math.Abs(den) <= 1e-12 * lenR * lenS)
            {
                // Parallel: collinear only when within tol of AB's line and the projections overlap.
                if (Math.Abs(qx * ry - qy * rx) / lenR > tol) return SegmentRelation.None;
                // t0 and t1 are where C and D project onto AB, as fractions of AB; lo and hi clamp
                // the overlap to AB itself.
                double t0 = (qx * rx + qy * ry) / (lenR * lenR), t1 = ((dx - ax) * rx + (dy - ay) * ry) / (lenR * lenR);
                double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(1, Math.Max(t0, t1));
                // A gap of up to tol past AB's ends still counts as collinear. Example: AB
                // (0,0)-(4,0), CD (4.3,0)-(6,0) and tol 0.5 give lo 1.075 and hi 1; 1.075 is not
                // above 1.125, so the relation is Collinear with the point clamped to (4,0).
                if (lo > hi + tol / lenR) return SegmentRelation.None;
                double tm = Math.Max(0, Math.Min(1, (lo + hi) / 2));
                ix = ax + rx * tm; iy = ay + ry * tm;
                return SegmentRelation.Collinear;
            }
            double t = (qx * sy - qy * sx) / den, u = (qx * ry - qy * rx) / den;
            // The metre tolerance becomes a fraction of each segment, so the extension is tol
            // metres at every end whatever the segment's length.
            double tolT = tol / lenR, tolU = tol / lenS;
            if (t < -tolT || t > 1 + tolT || u < -tolU || u > 1 + tolU) return SegmentRelation.None;
            ix = ax + rx * t; iy = ay + ry * t;
            // Checked before the path-end case, so a contact that is near an end of both segments
            // is reported as AtSecondEnd. Example: AB (0,0)-(4,0) with CD (2,0)-(2,1) gives u = 0,
            // so AtSecondEnd; with CD (2,-1)-(2,1), t = u = 0.5, so Cross.
            if (u <= tolU || u >= 1 - tolU) return SegmentRelation.AtSecondEnd;
            if (t <= tolT || t >= 1 - tolT) return SegmentRelation.TouchAtFirstEnd;
            return SegmentRelation.Cross;
        }

        /// <summary>점이 선분 AB 의 띠(축에서 halfWidth 이내, 양 끝에서 endTol 만큼 연장) 안에 있는지.</summary>
        public static bool WithinBand(double px, double py, double ax, double ay, double bx, double by, double halfWidth, double endTol)
        {
            double dx = bx - ax, dy = by - ay, len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length axis turns the band into a circle of radius halfWidth + endTol around
            // A.
            if (len < 1e-12) return Dist(px, py, ax, ay) <= halfWidth + endTol;
            double ux = dx / len, uy = dy / len;
            double along = (px - ax) * ux + (py - ay) * uy;
            double across = Math.Abs((px - ax) * uy - (py - ay) * ux);
            // along is the distance of the projection from A, and across is the perpendicular
            // distance. Example: A(0,0), B(2,0), halfWidth 0.5, endTol 0.1 and point (2.05, 0.4)
            // give along 2.05 ≤ 2.1 and across 0.4, so the point is inside.
            return across <= halfWidth && along >= -endTol && along <= len + endTol;
        }

        /// <summary>
        /// 문 회전 부채꼴: 힌지에서 닫힌 문짝 방향(dirX, dirY, 단위벡터)으로부터 angleDeg 만큼 돌린 호.
        /// intoFromSide=true 는 반시계(+각), false 는 시계(−각) 방향이다.
        /// </summary>
        public static List<Pt> SwingSector(Pt hinge, double dirX, double dirY, double radius, double angleDeg, bool intoFromSide, int segments)
        {
            // Raises segments to at least 1 so the loop below never divides by zero.
            segments = Math.Max(1, segments);
            double total = (intoFromSide ? 1 : -1) * angleDeg * Math.PI / 180.0;
            // The hinge comes first and then segments + 1 arc points, so the implicitly closed
            // ring returns to the hinge. Example: 90° with 2 segments gives arc points at 0°, 45°
            // and 90°, four points in all.
            var pts = new List<Pt> { P(hinge.X, hinge.Y) };
            for (int i = 0; i <= segments; i++)
            {
                double a = total * i / segments, cos = Math.Cos(a), sin = Math.Sin(a);
                // A standard 2D rotation of the unit direction by angle a, scaled to the radius
                // and offset from the hinge.
                pts.Add(P(hinge.X + radius * (cos * dirX - sin * dirY), hinge.Y + radius * (sin * dirX + cos * dirY)));
            }
            return pts;
        }

        public static JObject PointJson(Pt p) => p == null ? null : PointJson(p.X, p.Y);
        /// <summary>
        /// Coordinates are rounded to four decimals and Z is left out.
        /// </summary>
        public static JObject PointJson(double x, double y) => new JObject { ["x"] = Math.Round(x, 4), ["y"] = Math.Round(y, 4) };
        /// <summary>
        /// A null sequence gives an empty array, and null points within it become JSON nulls.
        /// </summary>
        public static JArray PointsJson(IEnumerable<Pt> points) => new JArray((points ?? Enumerable.Empty<Pt>()).Select(PointJson));
        public static JObject SegmentJson(Pt a, Pt b) => new JObject { ["start"] = PointJson(a), ["end"] = PointJson(b) };
    }
}
