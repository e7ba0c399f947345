/*
 * Turns the JSON evidence saved with a measurement into polylines for display: a one-point
 * minimum-height marker, a walking path, two-point measurement segments and closed squares for
 * uncovered cells. Build first rejects evidence whose document or snapshot differs from the active
 * one, or whose coordinates are not declared as host metres. It then checks the shape of each
 * evidence entry before converting anything. Every vertex goes through a shared counter capped at
 * MaximumPoints, and each coordinate must be a finite JSON number. Z comes from the point itself,
 * then from a caller-supplied space elevation, then from the evidence's floor elevation.
 */
using System;
using System.Collections.Generic;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using Newtonsoft.Json.Linq;
namespace BIMChecker.Core.Results
{
    /// <summary>Polylines are expressed in host-model metre coordinates.</summary>
    public sealed class DisplayPolyline
    {
        /// <summary>
        /// Build emits minimum_height, walking_path, measurement_segment or uncovered_cell here.
        /// </summary>
        public string Kind { get; set; } = "";
        public List<Pt> Points { get; set; } = new List<Pt>();
    }
    /// <summary>Reconstructs visual primitives from the saved evidence.</summary>
    public sealed class SpatialDisplayPlan
    {
        // Every vertex in saved path/segment/cell evidence counts, including the
        // start/end vertices that already belong to another primitive.
        public const int MaximumPoints = 20000;
        /// <summary>
        /// Copied from the evidence's uncovered_cells_truncated flag. True means the saved cell
        /// list was already cut short; Build itself throws rather than dropping points.
        /// </summary>
        public bool Truncated { get; private set; }
        public List<DisplayPolyline> Primitives { get; } = new List<DisplayPolyline>();

        /// <summary>
        /// Throws InvalidOperationException on any mismatch or malformed evidence instead of
        /// returning a partial plan. Null evidence yields an empty plan.
        /// </summary>
        public static SpatialDisplayPlan Build(Measurement measurement, string resultDocumentId, string activeDocumentId,
            string activeSnapshotId, string coordinateSystem, string coordinateUnit, IReadOnlyDictionary<string, double> spaceElevations = null)
        {
            if (string.IsNullOrWhiteSpace(activeDocumentId) || resultDocumentId != activeDocumentId ||
                string.IsNullOrWhiteSpace(activeSnapshotId) || measurement.SnapshotId != activeSnapshotId)
                throw new InvalidOperationException("표시 결과와 현재 문서·스냅샷이 일치하지 않습니다.");
            if (coordinateSystem != "host" || coordinateUnit != "m") throw new InvalidOperationException("호스트 좌표와 미터 단위가 명시되어야 합니다.");
            var plan = new SpatialDisplayPlan();
            JObject evidence = measurement.Evidence;
            if (evidence == null) return plan;
            // Types are checked up front so a wrongly shaped entry fails before any primitive is
            // built.
            foreach (var key in new[] { "path", "segments", "uncovered_cells" })
                if (evidence[key] != null && !(evidence[key] is JArray)) throw new InvalidOperationException("표시 근거 배열 형식 오류: " + key);
            if (evidence["min_height_point"] != null && !(evidence["min_height_point"] is JObject))
                throw new InvalidOperationException("최소 높이 좌표 형식 오류");
            int points = 0;
            // This local function shares the points counter. Example: a token with x, y and
            // space_key "S1" but no z takes z from spaceElevations["S1"]. A token with neither z
            // nor space_key uses floor_elevation, which must then be a finite number.
            Pt Point(JToken token)
            {
                // The counter is incremented first, so the 20001st vertex throws before it is
                // parsed.
                if (++points > MaximumPoints) throw new InvalidOperationException("표시 좌표 수가 제한을 초과했습니다.");
                double z;
                if (token["z"] != null) z = Finite(token["z"]);
                else if (token["space_key"] != null)
                {
                    if (spaceElevations == null || !spaceElevations.TryGetValue(token["space_key"].ToString(),out z) || !UnitConverter.IsFinite(z))
                        throw new InvalidOperationException("공간의 호스트 표고가 필요합니다.");
                }
                else z = Finite(evidence["floor_elevation"]);
                return new Pt { X = Finite(token["x"]), Y = Finite(token["y"]), Z = z };
            }
            void Add(string kind, params Pt[] vertices)
            { plan.Primitives.Add(new DisplayPolyline { Kind = kind, Points = new List<Pt>(vertices) }); }

            if (evidence["min_height_point"] is JObject minimum) Add("minimum_height", Point(minimum));
            if (evidence["path"] is JArray path && path.Count > 0)
            {
                // An empty path is ignored, but a path with a single point is rejected.
                if (path.Count < 2) throw new InvalidOperationException("보행 경로에는 좌표가 두 개 이상 필요합니다.");
                var polyline = new DisplayPolyline { Kind = "walking_path" };
                foreach (var token in path) polyline.Points.Add(Point(token));
                plan.Primitives.Add(polyline);
            }
            // Each segment needs both "from" and "to"; if either is missing the call throws
            // instead of drawing half a segment.
            if (evidence["segments"] is JArray segments)
                foreach (var segment in segments)
                    Add("measurement_segment", Point(segment["from"] ?? throw new InvalidOperationException("구간 시작점 없음")),
                        Point(segment["to"] ?? throw new InvalidOperationException("구간 끝점 없음")));
            if (evidence["uncovered_cells"] is JArray cells)
                foreach (var token in cells)
                {
                    // The centre counts as one point. Example: size 1 at (2, 3) gives corners
                    // (1.5, 2.5), (2.5, 2.5), (2.5, 3.5) and (1.5, 3.5).
                    Pt center = Point(token);
                    double size = Finite(token["size"]);
                    if (size <= 0) throw new InvalidOperationException("미커버 셀 크기는 양수여야 합니다.");
                    // Four corners are counted although five vertices are emitted, because the
                    // closing vertex repeats the start.
                    points += 4;
                    if (points > MaximumPoints) throw new InvalidOperationException("표시 좌표 수가 제한을 초과했습니다.");
                    double half = size / 2.0;
                    Pt Corner(double x, double y)
                    {
                        // Centre plus or minus half the size can overflow to infinity even when
                        // both values are finite, so each corner is checked again.
                        if (!UnitConverter.IsFinite(x) || !UnitConverter.IsFinite(y)) throw new InvalidOperationException("셀 좌표 범위 초과");
                        return new Pt { X = x, Y = y, Z = center.Z };
                    }
                    Pt start = Corner(center.X - half, center.Y - half);
                    // The last vertex repeats the first to close the square, and every corner
                    // takes the centre's Z.
                    Add("uncovered_cell",
                        start,
                        Corner(center.X + half, center.Y - half),
                        Corner(center.X + half, center.Y + half),
                        Corner(center.X - half, center.Y + half),
                        Corner(start.X, start.Y));
                }
            // A missing flag leaves Truncated false.
            plan.Truncated = evidence["uncovered_cells_truncated"]?.Value<bool>() == true;
            return plan;
        }
        /// <summary>
        /// Accepts only JSON integer or float tokens, so a numeric string such as "1.5" is rejected
        /// rather than parsed.
        /// </summary>
        internal static double Finite(JToken token)
        {
            if (token == null || token.Type != JTokenType.Integer && token.Type != JTokenType.Float) throw new InvalidOperationException("표시 좌표가 없습니다.");
            double value = token.Value<double>();
            if (!UnitConverter.IsFinite(value)) throw new InvalidOperationException("표시 좌표가 유한수가 아닙니다.");
            return value;
        }
    }
}
