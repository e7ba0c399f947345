/*
 * Measures how much floor area in the requested spaces is not reached by any device of one kind,
 * and returns it in square metres with an error bound and JSON evidence. Compute checks its
 * inputs, looks up the target spaces and assigns each matching device to a space. It then marks
 * each floor cell as covered, either by shortest walking distance over a walk graph or by
 * straight-line radius with optional sight blocking. Summarize turns each space's cell flags into
 * area and adds them to running totals, a frontier count and a capped list of uncovered cells.
 * Failures and resource-limit exceptions are returned as Missing results rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Spatial
{
    /// <summary>
    /// S-05 장치 커버리지 계산기. 공간 내부를 격자화하고, 각 잠재 바닥 칸의 중심에서 같은 공간에 배정된
    /// 장치까지의 거리가 한도 이내이고 정책상 가림이 없는 경우를 커버됨으로 본다.
    /// </summary>
    public static class CoverageCalculator
    {
        public const string CalculatorId = "S-05.Coverage";
        public const string Version = "1.1";
        public const string MeasureId = "spatial.uncovered_area";

        /// <summary>근거용 미커버 셀 목록의 최대 개수. 전체 면적 집계에는 영향이 없다.</summary>
        public const int MaxEvidenceCells = 20000;

        /// <summary>
        /// Builds one SpatialResult for the whole key set. The value is the summed uncovered area
        /// of the spaces that could be rasterised. Quality is lowered to Estimated whenever
        /// assignment or obstacle scope had to be guessed.
        /// </summary>
        public static SpatialResult Compute(SpatialSnapshot snapshot, IEnumerable<string> spaceKeys,
            string deviceKind, double limit, CoveragePolicy policy, GridSpec spec)
        {
            // A null spec falls back to defaults, so the resolution always passes through the
            // EffectiveResolution checks.
            spec = spec ?? new GridSpec();
            double resolution = spec.EffectiveResolution;
            // Blank keys are dropped and duplicates removed before the subject is joined, so input
            // "A", "", "A", "B" gives the subject "A,B".
            var keys = (spaceKeys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
            string subject = string.Join(",", keys);
            try
            {
                // Each of these early exits returns a Missing result before any grid is built; the
                // checks run in this order: empty snapshot, then no keys, then a non-positive
                // limit.
                if (snapshot == null || snapshot.Spaces == null || snapshot.Spaces.Count == 0)
                    return SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, "m2",
                        "MissingGeometry", "공간 형상 스냅샷이 비어 있습니다.");
                if (keys.Count == 0)
                    return SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, "m2", "MissingGeometry", "대상 공간 키가 없습니다.");
                if (limit <= 0)
                    return SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, "m2", "RuleDefinitionError", "반경 또는 보행거리 한도가 0 이하입니다.");

                // Walking distance is marked as a Relation measurement and the planar policies as
                // Geometry.
                var result = new SpatialResult
                {
                    MeasureId = MeasureId, SubjectKey = subject, Unit = "m2",
                    CalculatorId = CalculatorId, CalculatorVersion = Version, Resolution = resolution,
                    Source = policy == CoveragePolicy.WalkingDistance
                        ? Measures.MeasurementSource.Relation : Measures.MeasurementSource.Geometry,
                };

                // ---- 대상 공간 조회 및 폴리곤 보유 확인 ----
                var spaces = new List<SpaceGeometry>();
                var missingGeometry = new List<string>();
                foreach (var key in keys)
                {
                    var space = snapshot.FindSpace(key);
                    if (space == null || !space.HasPolygon) missingGeometry.Add(key); else spaces.Add(space);
                    // Every requested key is recorded as a source, including keys whose polygon is
                    // missing.
                    result.AddSource(key);
                }
                // A single target space without a polygon aborts the whole measure; the result
                // carries the MissingGeometry reason and no value.
                if (missingGeometry.Count > 0)
                {
                    result.AddReason("MissingGeometry");
                    result.Diagnostics.Add("공간 폴리곤이 없습니다: " + string.Join(", ", missingGeometry));
                    return result;
                }

                // ---- 장치 배정 ----
                // 배정 1순위는 장치의 담당 공간 키가 가리키는 공간이다. 키가 없으면 높이가 맞고 위치가 들어가는 공간에
                // 위치로 배정하되 출처를 남긴다. 층·높이가 분명히 다른 공간에는 배정하지 않는다.
                var devices = (snapshot.Devices ?? new List<DevicePoint>())
                    .Where(d => d != null && string.Equals(d.Kind, deviceKind, StringComparison.OrdinalIgnoreCase)).ToList();
                // usedDevices holds the keys that actually contribute coverage; the three lists
                // feed diagnostics and evidence.
                var usedDevices = new HashSet<string>();
                var excludedDevices = new List<string>();
                var positionalDevices = new List<string>();
                var otherLevelDevices = new List<string>();
                var assignments = new JArray();
                double totalArea = 0, uncoveredArea = 0;
                int frontier = 0;
                var spacesJson = new JArray();
                var uncoveredCells = new JArray();
                bool cellListTruncated = false;

                // 장치 배정 후보 공간: 보행거리 정책은 통행 가능한 모든 공간과 대상 공간, 그 밖에는 대상 공간만.
                var evalSpaces = policy == CoveragePolicy.WalkingDistance
                    ? snapshot.Spaces.Where(sp => sp != null && sp.HasPolygon && sp.IsWalkable).ToList()
                    : spaces;
                // Non-walkable target spaces are appended so that they still get a device list.
                // For the planar policies evalSpaces is the same list as spaces, so nothing is
                // added.
                foreach (var sp in spaces) { if (!evalSpaces.Contains(sp)) evalSpaces.Add(sp); }
                var spaceDevices = new Dictionary<string, List<DevicePoint>>();
                // Every candidate space starts with an empty list, so later lookups by a target
                // space key always find an entry.
                foreach (var sp in evalSpaces) spaceDevices[sp.Key] = new List<DevicePoint>();
                foreach (var d in devices)
                {
                    // 장치 키가 가리키는 공간을 우선하고, 키가 없으면 위치가 들어가는 마지막 공간에 배정한다.
                    SpaceGeometry target = null;
                    string basis = "";
                    bool positional = false;
                    bool nearButOtherLevel = false;
                    // A key match stops the scan at once. A position match does not stop it, so a
                    // keyless device inside both A and B ends up in B. A device whose key names a
                    // different space is never placed by position.
                    foreach (var sp in evalSpaces)
                    {
                        var rel = VerticalScope.Device(sp, d, out var note);
                        if (rel == Relevance.Excluded)
                        {
                            // 층이 분명히 다른 장치 — 비슷한 좌표의 다른 층 공간을 끼워 넣지 않는다.
                            if (note.Contains("레벨") || note.Contains("높이")) nearButOtherLevel = true;
                            continue;
                        }
                        bool inside = SpatialGeometry.PointInRegion(d.Location.X, d.Location.Y, sp.Boundary);
                        if (d.SpaceKey == sp.Key) // 1순위: 장치 키가 직접 가리키는 공간
                        {
                            target = sp;
                            basis = "담당 공간 키 확인";
                            break;
                        }
                        if (d.SpaceKey == null && inside)
                        {
                            target = sp;
                            basis = rel == Relevance.Unknown ? "위치 기반 배정(소속·높이 불명)" : "위치 기반 배정(담당 공간 미확인)";
                            positional = true;
                        }
                    }
                    // Unassigned devices are recorded only when they have no key, or when their
                    // key names a candidate space that the vertical scope ruled out. A key naming
                    // a space outside the candidates is skipped silently.
                    if (target == null)
                    {
                        if (d.SpaceKey == null || evalSpaces.Any(t => t.Key == d.SpaceKey)) // 키가 없거나 후보 공간을 가리키는데 배정되지 않은 경우
                        {
                            if (nearButOtherLevel) otherLevelDevices.Add(d.Key); else excludedDevices.Add(d.Key);
                            assignments.Add(new JObject { ["key"] = d.Key, ["space_key"] = null, ["basis"] = nearButOtherLevel ? "다른 층·높이" : "대상 공간 밖 또는 소속 불명" });
                        }
                        continue;
                    }
                    spaceDevices[target.Key].Add(d);
                    usedDevices.Add(d.Key);
                    if (positional) positionalDevices.Add(d.Key);
                    assignments.Add(new JObject { ["key"] = d.Key, ["space_key"] = target.Key, ["basis"] = basis });
                }

                if (policy == CoveragePolicy.WalkingDistance)
                {
                    // ---- 통행 그래프와 Dijkstra ----
                    var graph = WalkGraph.Build(snapshot, spec);
                    result.Diagnostics.AddRange(graph.Diagnostics);
                    var sources = new List<int>();
                    // Snap radius is one cell diagonal plus the opening tolerance; at 0.3 m cells
                    // with a 0.3 m tolerance that is 0.3×1.414+0.3 ≈ 0.72 m.
                    double snap = resolution * Math.Sqrt(2) + spec.OpeningSnapTolerance;
                    foreach (var kv in spaceDevices)
                        foreach (var d in kv.Value)
                        {
                            int node = graph.FindNode(kv.Key, d.Location, snap);
                            // A device with no graph node in reach is moved from used to excluded,
                            // but its assignment entry still names the space it was assigned to.
                            if (node < 0) { usedDevices.Remove(d.Key); excludedDevices.Add(d.Key); continue; }
                            sources.Add(node);
                        }
                    // With no source nodes there are no distances at all, so every walkable cell
                    // below counts as uncovered.
                    var dist = sources.Count == 0 ? null : graph.Dijkstra(sources, out _);
                    foreach (var space in spaces)
                    {
                        var raster = graph.RasterOf(space.Key);
                        // A target space with no raster in the graph adds nothing to the totals
                        // and marks the result MissingRelation.
                        if (raster == null) { result.Diagnostics.Add("통행 불가 공간은 보행거리 정책으로 평가할 수 없습니다: " + space.Key); result.AddReason("MissingRelation"); continue; }
                        var floorArr = new bool[raster.CellCount]; var coveredArr = new bool[raster.CellCount];
                        for (int i = 0; i < raster.CellCount; i++)
                        {
                            if (!raster.Walkable[i]) continue;
                            floorArr[i] = true;
                            int node = graph.NodeOfCell(space.Key, i);
                            // A cell is covered when its graph node's shortest distance from any
                            // device node is within the limit; cells without a node stay
                            // uncovered.
                            coveredArr[i] = dist != null && node >= 0 && dist[node] <= limit;
                        }
                        Summarize(raster, floorArr, coveredArr, space, spaceDevices[space.Key].Count, spacesJson, uncoveredCells,
                            ref totalArea, ref uncoveredArea, ref frontier, ref cellListTruncated);
                    }
                    // Uncertain obstacles anywhere in the graph downgrade the whole result once,
                    // not per space.
                    if (graph.UncertainObstacleKeys.Count > 0)
                    {
                        SpatialInputs.Downgrade(result, MeasurementQuality.Estimated);
                        result.AddReason("EstimatedValue");
                    }
                }
                else
                {
                    foreach (var space in spaces)
                    {
                        // 장애물 분류: 층이 확실히 다른(Excluded) 장애물은 시선을 막지 않으므로
                        // 제외하고, 층을 알 수 없는(Unknown) 장애물은 가림이 만들어지는 방향으로만 보수적으로 포함한다.
                        var columns = new List<List<Extract.Pt>>();
                        // Obstacles with fewer than three footprint points are ignored. Those
                        // ruled Excluded are dropped, and those of Unknown scope are counted but
                        // still used as blockers. Footprints of kind "column" are also passed to
                        // the raster builder.
                        var blockers = new List<List<Extract.Pt>>();
                        int unknownScope = 0;
                        foreach (var ob in snapshot.Obstacles ?? new List<ObstacleGeometry>())
                        {
                            if (ob?.Footprint == null || ob.Footprint.Count < 3) continue;
                            var scope = VerticalScope.Obstacle(space, ob, out _);
                            if (scope == Relevance.Excluded) continue;
                            if (scope == Relevance.Unknown) unknownScope++;
                            blockers.Add(ob.Footprint);
                            if (string.Equals(ob.Kind, "column", StringComparison.OrdinalIgnoreCase)) columns.Add(ob.Footprint);
                        }
                        // A space whose raster is null or has no in-region cells is reported and
                        // skipped, so it contributes neither area nor frontier.
                        var raster = SpaceRaster.Build(space, resolution, columns, spec.MaxCells);
                        if (raster == null || raster.InRegionCount == 0)
                        {
                            result.Diagnostics.Add("격자화된 셀이 없습니다: " + space.Key);
                            continue;
                        }
                        var devs = spaceDevices[space.Key];
                        // 시선 차단물 후보: 공간 경계 윤곽과 범위가 겹치는 장애물 윤곽(윤곽선 단위의 보수적 가림 판정).
                        var segBlockers = policy == CoveragePolicy.PlanarRadiusLineOfSight ? BlockersFor(space, blockers) : null;
                        var floorArr = new bool[raster.CellCount]; var coveredArr = new bool[raster.CellCount];
                        // Squared distances avoid a square root. With limit 5, r2 is 25, and a
                        // device offset by (3, 4) gives exactly 25, which is not greater, so the
                        // cell is covered.
                        double r2 = limit * limit;
                        for (int i = 0; i < raster.CellCount; i++)
                        {
                            if (!raster.Walkable[i]) continue;
                            floorArr[i] = true;
                            double cx = raster.CenterX(raster.ColOf(i)), cy = raster.CenterY(raster.RowOf(i));
                            foreach (var d in devs)
                            {
                                double dx = d.Location.X - cx, dy = d.Location.Y - cy;
                                if (dx * dx + dy * dy > r2) continue;
                                // A blocked device is skipped, but any later device in range and
                                // in sight can still cover the cell.
                                if (segBlockers != null && Blocked(d.Location.X, d.Location.Y, cx, cy, segBlockers)) continue;
                                coveredArr[i] = true; break;
                            }
                        }
                        Summarize(raster, floorArr, coveredArr, space, devs.Count, spacesJson, uncoveredCells,
                            ref totalArea, ref uncoveredArea, ref frontier, ref cellListTruncated);
                        // The downgrade applies only under the line-of-sight policy, because only
                        // that policy consults the blockers.
                        if (unknownScope > 0 && policy == CoveragePolicy.PlanarRadiusLineOfSight)
                        {
                            SpatialInputs.Downgrade(result, MeasurementQuality.Estimated);
                            result.AddReason("EstimatedValue");
                            result.Diagnostics.Add($"소속·높이 불명 장애물 {unknownScope}개를 {space.Key} 의 시선 차단물에 보수적으로 포함했습니다.");
                        }
                    }
                }

                // If no target space yielded a raster, there is no area to report, so the result
                // ends as MissingGeometry.
                if (spacesJson.Count == 0)
                {
                    result.AddReason("MissingGeometry");
                    result.Diagnostics.Add("평가할 수 있는 공간 격자가 없습니다.");
                    return result;
                }

                // ---- 불확실성: 커버 경계 셀 수 × 셀 면적 / 4 ----
                double bound = frontier * resolution * resolution * 0.25;
                result.Value = Math.Round(uncoveredArea, 6);
                result.ErrorBound = Math.Round(bound, 6);
                // Quality is raised to Validated only from Missing, so a downgrade applied earlier
                // is kept, and the downgrades below can still lower it.
                if (result.Quality == MeasurementQuality.Missing) result.Quality = MeasurementQuality.Validated;
                if (positionalDevices.Count > 0)
                {
                    SpatialInputs.Downgrade(result, MeasurementQuality.Estimated);
                    result.AddReason("EstimatedValue");
                    result.Diagnostics.Add($"담당 공간이 확인되지 않아 위치로 배정한 장치 {positionalDevices.Count}개: {string.Join(", ", positionalDevices)}");
                }
                if (excludedDevices.Count > 0)
                {
                    SpatialInputs.Downgrade(result, MeasurementQuality.Estimated);
                    result.AddReason("EstimatedValue");
                    result.Diagnostics.Add($"공간을 확정할 수 없어 제외한 장치 {excludedDevices.Count}개: {string.Join(", ", excludedDevices)}");
                }
                if (otherLevelDevices.Count > 0)
                {
                    result.Diagnostics.Add($"다른 층·높이의 장치 {otherLevelDevices.Count}개는 제외했습니다: {string.Join(", ", otherLevelDevices)}");
                }
                // Zero used devices is not an error; the uncovered area is then the whole
                // evaluated floor.
                if (usedDevices.Count == 0) result.Diagnostics.Add($"대상 공간에 {deviceKind} 장치가 없습니다(장치 입력 완전성에 따라 확정/추정).");
                // Used device keys are appended as sources after the space keys.
                foreach (var id in usedDevices) result.AddSource(id);
                SpatialInputs.Apply(result, snapshot, "Devices", InputRequirement.Required, null);
                // Obstacles count as supporting input for both non-planar-radius policies;
                // Openings only for walking distance.
                if (policy != CoveragePolicy.PlanarRadius)
                    SpatialInputs.Apply(result, snapshot, "Obstacles", InputRequirement.Supporting, null);
                if (policy == CoveragePolicy.WalkingDistance)
                    SpatialInputs.Apply(result, snapshot, "Openings", InputRequirement.Supporting, null);

                result.Diagnostics.Add($"격자 {resolution:0.###}m, 정책 {policy}, 한도 {limit:0.##}m, 미커버 {uncoveredArea:0.###}m² / {totalArea:0.###}m² (오차 ±{bound:0.###}m²).");
                result.Evidence["uncovered_area"] = Math.Round(uncoveredArea, 4);
                // The ratio is guarded so a zero total area reports 0 instead of dividing by zero.
                result.Evidence["uncovered_ratio"] = totalArea > 0 ? Math.Round(uncoveredArea / totalArea, 4) : 0;
                result.Evidence["total_area"] = Math.Round(totalArea, 4);
                result.Evidence["policy"] = policy.ToString();
                result.Evidence["device_kind"] = deviceKind;
                result.Evidence["limit"] = limit;
                result.Evidence["unit"] = "m2";
                result.Evidence["cell_size"] = resolution;
                result.Evidence["spaces"] = spacesJson;
                result.Evidence["uncovered_cells"] = uncoveredCells;
                result.Evidence["uncovered_cells_truncated"] = cellListTruncated;
                result.Evidence["device_keys"] = new JArray(usedDevices);
                result.Evidence["excluded_device_keys"] = new JArray(excludedDevices);
                result.Evidence["other_level_device_keys"] = new JArray(otherLevelDevices);
                result.Evidence["positional_device_keys"] = new JArray(positionalDevices);
                result.Evidence["device_assignments"] = assignments;
                result.Evidence["frontier_cell_count"] = frontier;
                result.Evidence["error_basis"] = "경계 셀 수 × 셀 면적 / 4";
                return result;
            }
            catch (SpatialLimitException ex)
            {
                // Resource-limit failures are flagged in evidence so they can be told apart from
                // other calculation errors.
                var r = SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, "m2", "CalculationError", "자원 한도: " + ex.Message);
                r.Resolution = resolution;
                r.Evidence["resource_limit"] = true;
                return r;
            }
            catch (Exception ex)
            {
                var r = SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, "m2", "CalculationError", "커버리지 계산 중 오류: " + ex.Message);
                r.Resolution = resolution;
                return r;
            }
        }

        /// <summary>공간 경계 윤곽과, 외곽 범위가 공간의 외곽 범위와 겹치는 장애물 윤곽을 시선 차단 선분으로 모은다.</summary>
        private static List<double[]> BlockersFor(SpaceGeometry space, List<List<Extract.Pt>> obstacles)
        {
            var segs = new List<double[]>();
            // The space's extent is taken from its first boundary loop only. Obstacles whose boxes
            // merely touch it, for example bx1 equal to sx0, are still kept because the
            // comparisons are strict.
            SpatialGeometry.Bounds(space.Boundary[0], out var sx0, out var sy0, out var sx1, out var sy1);
            foreach (var loop in obstacles)
            {
                SpatialGeometry.Bounds(loop, out var bx0, out var by0, out var bx1, out var by1);
                if (bx1 < sx0 || bx0 > sx1 || by1 < sy0 || by0 > sy1) continue;
                AddLoop(segs, loop);
            }
            // Every boundary loop of the space, not only the first, is added as blocking segments.
            foreach (var loop in space.Boundary) AddLoop(segs, loop);
            return segs;
        }

        private static void AddLoop(List<double[]> segs, IList<Extract.Pt> loop)
        {
            if (loop == null || loop.Count < 2) return;
            // The modulo closes the loop, so n points give n segments; a triangle yields three,
            // the last running from the third point back to the first.
            for (int i = 0, n = loop.Count; i < n; i++)
            {
                var p = loop[i]; var q = loop[(i + 1) % n];
                segs.Add(new[] { p.X, p.Y, q.X, q.Y });
            }
        }

        /// <summary>
        /// A sight line counts as blocked as soon as it intersects any one segment; the
        /// intersection point is discarded.
        /// </summary>
        private static bool Blocked(double ax, double ay, double bx, double by, List<double[]> segs)
        {
            foreach (var s in segs)
                if (SpatialGeometry.SegmentsIntersect(ax, ay, bx, by, s[0], s[1], s[2], s[3], out _, out _)) return true;
            return false;
        }

        private static void Summarize(SpaceRaster raster, bool[] floor, bool[] covered, SpaceGeometry space,
            int deviceCount, JArray spacesJson, JArray uncoveredCells,
            ref double totalArea, ref double uncoveredArea, ref int frontier, ref bool truncated)
        {
            // Only cells flagged as floor are counted; the uncovered-cell list is shared across
            // spaces, so its cap applies to the whole result.
            int cells = 0, uncovered = 0;
            for (int i = 0; i < raster.CellCount; i++)
            {
                if (!floor[i]) continue;
                cells++;
                if (!covered[i])
                {
                    uncovered++;
                    if (uncoveredCells.Count < MaxEvidenceCells)
                        uncoveredCells.Add(new JObject
                        {
                            ["x"] = Math.Round(raster.CenterX(raster.ColOf(i)), 4),
                            ["y"] = Math.Round(raster.CenterY(raster.RowOf(i)), 4),
                            ["size"] = raster.Resolution, ["space_key"] = space.Key
                        });
                    else truncated = true;
                }
                // 경계 셀: 4방향 이웃 바닥 칸 중 커버 여부가 다른 칸이 있으면 경계 셀로 센다.
                int col = raster.ColOf(i), row = raster.RowOf(i);
                // Neighbour indexes assume row-major order with Cols cells per row. The else-if
                // chain counts a cell once even when several neighbours differ. Non-floor
                // neighbours never create a frontier.
                bool boundary = false;
                if (col > 0 && floor[i - 1] && covered[i - 1] != covered[i]) boundary = true;
                else if (col < raster.Cols - 1 && floor[i + 1] && covered[i + 1] != covered[i]) boundary = true;
                else if (row > 0 && floor[i - raster.Cols] && covered[i - raster.Cols] != covered[i]) boundary = true;
                else if (row < raster.Rows - 1 && floor[i + raster.Cols] && covered[i + raster.Cols] != covered[i]) boundary = true;
                if (boundary) frontier++;
            }
            // Uncovered area scales the space's exact area by the cell ratio rather than using
            // cell count times cell area: 25 of 100 cells over 9.2 m² gives 2.3 m².
            double ratio = cells == 0 ? 0 : (double)uncovered / cells;
            double area = raster.ExactArea;
            double uArea = ratio * area;
            // Totals accumulate through the ref parameters across all spaces summarised by
            // Compute.
            totalArea += area; uncoveredArea += uArea;
            spacesJson.Add(new JObject
            {
                ["key"] = space.Key, ["name"] = space.Name,
                ["area"] = Math.Round(area, 4), ["cell_count"] = cells,
                ["uncovered_cell_count"] = uncovered, ["uncovered_area"] = Math.Round(uArea, 4),
                ["uncovered_ratio"] = Math.Round(ratio, 4), ["device_count"] = deviceCount
            });
        }
    }
}
