/*
 * Measures the narrowest clear width along a walking route between two openings of one space,
 * using a raster grid. Compute checks the snapshot and both openings, gathers obstacle footprints
 * and optional door-swing sectors, and rasterises the space. Each walkable cell gets a width of
 * twice its distance to the nearest wall or obstacle edge, with the two openings cut out of the
 * walls. A widest-path Dijkstra over 8-connected cells then finds the route whose smallest cell
 * width is largest. Opening widths may override that value, and quality is downgraded when the
 * value is within grid error or rests on assumed inputs; Compute returns failures as results with
 * reason codes.
 */
using System;
using System.Collections.Generic;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Spatial
{
    /// <summary>공간 유효너비 계산기(결정적 격자 탐색)</summary>
    public static class WidthCalculator
    {
        /// <summary>
        /// Identifier, version and measure id are copied into every result, including the Missing
        /// results built for early exits and caught exceptions.
        /// </summary>
        public const string CalculatorId = "S-01.Width";
        public const string Version = "1.1";
        public const string MeasureId = "spatial.effective_width";

        /// <summary>
        /// Neighbour offsets read pairwise with Dy: indices 0–3 are the four orthogonal steps and
        /// 4–7 the diagonals, which the search relies on when it checks corner cutting for d &gt;=
        /// 4.
        /// </summary>
        private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] Dy = { 0, 0, 1, -1, 1, -1, 1, -1 };

        /// <summary>대상 공간에서 두 출입구 사이 최소 단절폭(병목) 계산.
        /// 문이 스윙 스위프트 구간을 가지면 장애물로 포함(보수). 오차 상한 = 격자 대각 길이.</summary>
        public static SpatialResult Compute(SpatialSnapshot snapshot, string spaceKey, string startOpeningKey, string endOpeningKey, GridSpec spec, bool includeDoorSwing = true)
        {
            // A null spec falls back to defaults so that res is known before the try block, which
            // lets both catch branches still record the resolution.
            spec = spec ?? new GridSpec();
            double res = spec.EffectiveResolution;
            try
            {
                // An empty snapshot and a missing polygon both end with MissingGeometry, before
                // any evidence or sources are attached.
                if (snapshot == null || snapshot.Spaces == null || snapshot.Spaces.Count == 0)
                    return SpatialResult.Missing(MeasureId, spaceKey, CalculatorId, Version, "m", "MissingGeometry", "공간 형상 스냅샷이 비어 있습니다.");
                var space = snapshot.FindSpace(spaceKey);
                if (space == null || !space.HasPolygon)
                    return SpatialResult.Missing(MeasureId, spaceKey, CalculatorId, Version, "m", "MissingGeometry", "공간 폴리곤이 없습니다: " + spaceKey);

                // From here on the result is returned with a reason code instead of a Missing
                // result, so the space key already recorded as a source stays on every later exit.
                var result = new SpatialResult { MeasureId = MeasureId, SubjectKey = spaceKey, Unit = "m", CalculatorId = CalculatorId, CalculatorVersion = Version, Resolution = res, Source = MeasurementSource.Geometry };
                result.AddSource(spaceKey);

                // Every boundary ring, holes included, must be finite; the exception thrown here
                // is turned into a CalculationError result by the catch at the bottom.
                foreach (var ring in space.Boundary)
                    if (!SpatialGeometry.AllFinite(ring)) throw new SpatialInputException("공간 " + spaceKey + " 경계에 비정상 좌표가 있습니다.");

                var startOpening = snapshot.FindOpening(startOpeningKey);
                var endOpening = snapshot.FindOpening(endOpeningKey);
                // Coordinates are checked only for openings that were found; a missing opening is
                // reported just below as MissingRelation rather than as an error.
                if (startOpening != null && !SpatialGeometry.AllFinite(new[] { startOpening.Start, startOpening.End })) throw new SpatialInputException("개구부 " + startOpeningKey + " 좌표가 비정상입니다.");
                if (endOpening != null && !SpatialGeometry.AllFinite(new[] { endOpening.Start, endOpening.End })) throw new SpatialInputException("개구부 " + endOpeningKey + " 좌표가 비정상입니다.");

                if (startOpening == null || endOpening == null)
                {
                    result.AddReason("MissingRelation");
                    result.Diagnostics.Add("시작 또는 종료 개구부를 찾을 수 없습니다: " + startOpeningKey + " / " + endOpeningKey);
                    return result;
                }
                // An opening must name this space as its From or To side, or, when it names
                // neither, lie near the outer boundary (see RelatesToSpace).
                if (!RelatesToSpace(startOpening, space) || !RelatesToSpace(endOpening, space))
                {
                    result.AddReason("MissingRelation");
                    result.Diagnostics.Add("시작/종료 개구부의 From/To 공간이 대상 공간 " + spaceKey + " 이(가) 아닙니다.");
                    return result;
                }
                result.AddSource(startOpeningKey);
                result.AddSource(endOpeningKey);

                var obstaclePolys = new List<List<Pt>>();
                var obstacleKeys = new List<string>();
                var relationEvidence = new JArray();
                int unknownHeightObstacles = 0;
                // Only the outer ring's bounding box is used to drop obstacles that cannot overlap
                // the space; footprints with fewer than three points are skipped before this test.
                SpatialGeometry.Bounds(space.Boundary[0], out double minX, out double minY, out double maxX, out double maxY);
                if (snapshot.Obstacles != null)
                    foreach (var ob in snapshot.Obstacles)
                    {
                        if (ob?.Footprint == null || ob.Footprint.Count < 3) continue;
                        SpatialGeometry.Bounds(ob.Footprint, out double obMinX, out double obMinY, out double obMaxX, out double obMaxY);
                        // Box test: an obstacle is skipped only when its box lies wholly left,
                        // right, below or above the space's box, so touching boxes still count.
                        if (obMaxX < minX || obMinX > maxX || obMaxY < minY || obMinY > maxY) continue;
                        // Every obstacle that passes the box test is logged in the relevance
                        // evidence, including those then excluded, so the evidence explains why
                        // each nearby obstacle was or was not used.
                        var relevance = VerticalScope.Obstacle(space, ob, out string why);
                        relationEvidence.Add(new JObject { ["key"] = ob.Key, ["relevance"] = relevance.ToString(), ["note"] = why });
                        if (relevance == Relevance.Excluded) continue;
                        // Unknown relevance is kept as an obstacle (the cautious choice) and
                        // counted, which later downgrades quality to Estimated.
                        if (relevance == Relevance.Unknown) unknownHeightObstacles++;
                        obstaclePolys.Add(ob.Footprint);
                        obstacleKeys.Add(ob.Key);
                    }

                var swingEvidence = new JArray();
                int unknownDirectionDoors = 0;
                if (includeDoorSwing && snapshot.Openings != null)
                    foreach (var op in snapshot.Openings)
                    {
                        // Every opening in the snapshot is tried, not only the two route openings,
                        // so any door swinging into this space can narrow it; swing sectors join
                        // the same obstacle lists as footprints.
                        var sector = BuildSwingSector(op, space, spec, out bool directionUnknown);
                        if (sector == null) continue;
                        if (directionUnknown) unknownDirectionDoors++;
                        obstaclePolys.Add(sector);
                        obstacleKeys.Add(op.Key);
                        swingEvidence.Add(new JObject { ["key"] = op.Key, ["polygon"] = SpatialGeometry.PointsJson(sector) });
                    }
                // Obstacle and swing keys are added as sources only after both lists are complete,
                // so sources follow the same order as obstaclePolys.
                foreach (var key in obstacleKeys) result.AddSource(key);

                // The snap tolerance is never finer than the grid, e.g. res 0.1 with
                // OpeningSnapTolerance 0.05 gives 0.1.
                double snapTol = Math.Max(res, spec.OpeningSnapTolerance);
                var raster = SpaceRaster.Build(space, res, obstaclePolys, spec.MaxCells);
                if (raster == null || raster.WalkableCount == 0)
                {
                    result.AddReason("MissingGeometry");
                    result.Diagnostics.Add("격자화된 통행 셀이 없습니다(폴리곤 퇴화 또는 전부 장애물).");
                    if (raster != null && raster.InRegionCount > 0)
                        result.Diagnostics.Add($"해상도 {res:0.###}m 이하의 좁은 통로는 격자에 잡히지 않을 수 있습니다(정밀 재계산 대상).");
                    // Set true only when some cells lay inside the region and the grid is coarser
                    // than MaxRefinementResolution; the 1e-12 slack keeps equal resolutions from
                    // counting as coarser.
                    result.Evidence["path_missing_may_be_resolution"] = raster != null && raster.InRegionCount > 0 && res > spec.MaxRefinementResolution + 1e-12;
                    return result;
                }

                // 셀 폭 = 벽·장애물까지 최단거리 × 2, 출입구 구간은 벽에서 제외
                var walls = new List<double[]>();
                // Walls are built from every ring, then the two route openings are cut out so that
                // cells in a doorway are not measured against the door line itself.
                foreach (var ring in space.Boundary) AddLoop(walls, ring);
                walls = SubtractOpenings(walls, new[] { startOpening, endOpening }, snapTol);
                // Obstacles are appended after the subtraction, so an obstacle edge lying on an
                // opening line is kept as a wall.
                foreach (var poly in obstaclePolys) AddLoop(walls, poly);

                int n = raster.CellCount;
                double[] width = new double[n];
                // Blocked cells get NaN; a walkable cell 0.4 from the nearest wall gets width 0.8,
                // treating it as the centre of a corridor.
                for (int i = 0; i < n; i++)
                {
                    if (!raster.Walkable[i]) { width[i] = double.NaN; continue; }
                    int col = raster.ColOf(i), row = raster.RowOf(i);
                    double d = MinDist(raster.CenterX(col), raster.CenterY(row), walls, out _, out _);
                    width[i] = 2 * d;
                }

                // Start cells are first taken within three quarters of a cell of the opening line,
                // and only if none are found does the search widen to snapTol.
                var startCells = raster.CellsNearSegment(startOpening.Start, startOpening.End, res * 0.75);
                if (startCells.Count == 0) startCells = raster.CellsNearSegment(startOpening.Start, startOpening.End, snapTol);
                var endCells = raster.CellsNearSegment(endOpening.Start, endOpening.End, res * 0.75);
                if (endCells.Count == 0) endCells = raster.CellsNearSegment(endOpening.Start, endOpening.End, snapTol);
                if (startCells.Count == 0 || endCells.Count == 0)
                {
                    result.AddReason("MissingRelation");
                    result.Diagnostics.Add(startCells.Count == 0 ? "시작 개구부가 통행 영역에 닿지 않습니다: " + startOpeningKey : "종료 개구부가 통행 영역에 닿지 않습니다: " + endOpeningKey);
                    return result;
                }

                // routeWidth = 경로상 최소 폭(병목폭). 병목폭을 최대화하는 다익스트라(우선순위는 음수 폭).
                var routeWidth = new double[n];
                var prev = new int[n];
                var done = new bool[n];
                // routeWidth starts at negative infinity so that any real candidate width replaces
                // it; prev of -1 ends the path walk-back.
                for (int i = 0; i < n; i++) { routeWidth[i] = double.NegativeInfinity; prev[i] = -1; }
                var endSet = new bool[n];
                foreach (var c in endCells) endSet[c] = true;
                var heap = new MinHeap();
                // Each start cell seeds the search with its own width; the priority is the negated
                // width, so wider routes get lower priority values.
                foreach (var s in startCells) { routeWidth[s] = width[s]; heap.Push(s, -width[s]); }
                int found = -1;
                while (heap.Count > 0)
                {
                    int cur = heap.Pop(out _);
                    // A cell may be pushed several times as better widths arrive; only its first
                    // pop is final and stale entries are skipped.
                    if (done[cur]) continue;
                    done[cur] = true;
                    // The search stops at the first end cell popped, which carries the largest
                    // bottleneck width reachable among end cells.
                    if (endSet[cur]) { found = cur; break; }
                    int curCol = raster.ColOf(cur), curRow = raster.RowOf(cur);
                    for (int d = 0; d < 8; d++)
                    {
                        int nc = curCol + Dx[d], nr = curRow + Dy[d];
                        if (nc < 0 || nr < 0 || nc >= raster.Cols || nr >= raster.Rows) continue;
                        int next = raster.Index(nc, nr);
                        if (!raster.Walkable[next] || done[next]) continue;
                        // A diagonal step needs both orthogonal neighbours walkable, so the route
                        // cannot slip between two blocked cells touching at a corner.
                        if (d >= 4 && (!raster.Walkable[raster.Index(curCol + Dx[d], curRow)] || !raster.Walkable[raster.Index(curCol, curRow + Dy[d])]))
                            continue; // 대각 이동 시 코너커팅 금지
                        // A route's width is its narrowest cell: reaching a 1.0 cell from a route
                        // of 0.8 gives 0.8, and the neighbour is updated only if that beats its
                        // current value.
                        double cand = Math.Min(routeWidth[cur], width[next]);
                        if (cand > routeWidth[next]) { routeWidth[next] = cand; prev[next] = cur; heap.Push(next, -cand); }
                    }
                }
                // Swing and relevance evidence is stored before the no-path check so that both the
                // failure and the success result carry it.
                result.Evidence["swing_polygons"] = swingEvidence;
                result.Evidence["obstacle_relevance"] = relationEvidence;
                if (found < 0)
                {
                    result.AddReason("MissingRelation");
                    result.Diagnostics.Add("시작 개구부와 종료 개구부 사이에 통행 경로가 없습니다(장애물 또는 구멍으로 단절).");
                    // Same resolution test as above: a disconnection may come from a passage
                    // narrower than one cell rather than a real blockage.
                    bool possBorderline = res > spec.MaxRefinementResolution + 1e-12;
                    if (possBorderline) result.Diagnostics.Add($"해상도 {res:0.###}m 보다 좁은 통로가 있으면 격자에 잡히지 않습니다. 단절 확정 전에 정밀 재계산이 필요합니다.");
                    result.Evidence["path_missing_may_be_resolution"] = possBorderline;
                    result.Evidence["obstacle_keys"] = new JArray(obstacleKeys);
                    return result;
                }

                var pathCells = new List<int>();
                // Walking prev from the end cell back to a seed (prev -1) and reversing gives the
                // path from start to end.
                for (int c = found; c >= 0; c = prev[c]) pathCells.Add(c);
                pathCells.Reverse();
                // The minimum cell width on the reconstructed path; e.g. cells of 1.2, 0.8 and 1.0
                // give 0.8.
                double bestWidth = double.MaxValue;
                foreach (int c in pathCells) if (width[c] < bestWidth) bestWidth = width[c];

                int firstBottleneck = -1;
                double segStartX = 0, segStartY = 0, segEndX = 0, segEndY = 0;
                double bestPointClearance = double.MaxValue;
                // Among the cells that share the bottleneck width, the one whose
                // wall-to-opposite-wall crossing is shortest locates the bottleneck segment.
                foreach (int c in pathCells)
                {
                    // The 1e-9 slack keeps cells equal to the minimum up to rounding; wider cells
                    // are skipped.
                    if (width[c] > bestWidth + 1e-9) continue;
                    var pt = raster.Center(c);
                    MinDist(pt.X, pt.Y, walls, out double npx, out double npy);
                    double oppositeX, oppositeY;
                    FindOppositePoint(pt.X, pt.Y, npx, npy, walls, out oppositeX, out oppositeY);
                    double segLength = SpatialGeometry.Dist(npx, npy, oppositeX, oppositeY);

                    // Strict comparison keeps the earliest cell along the path when crossing
                    // lengths tie.
                    if (segLength < bestPointClearance)
                    {
                        bestPointClearance = segLength;
                        firstBottleneck = c;
                        segStartX = npx;
                        segStartY = npy;
                        segEndX = oppositeX;
                        segEndY = oppositeY;
                    }
                }
                // The cause is sought near the crossing's first end, then its second, each within
                // one cell, then near the bottleneck centre within two cells; it stays null if no
                // obstacle or swing sector is that close.
                var bottleneck = raster.Center(firstBottleneck);
                // 병목 원인 귀속: 구간 양 끝점 각각의 최근접 장애물(개구부 회전반경 포함) → 병목점 주변 순
                string causeKey = NearestObstacleKey(segStartX, segStartY, obstaclePolys, obstacleKeys, res)
                               ?? NearestObstacleKey(segEndX, segEndY, obstaclePolys, obstacleKeys, res)
                               ?? NearestObstacleKey(bottleneck.X, bottleneck.Y, obstaclePolys, obstacleKeys, res * 2);
                var pts = new List<Pt>();
                var cellWidths = new JArray();
                foreach (int c in pathCells)
                {
                    pts.Add(raster.Center(c));
                    cellWidths.Add(Math.Round(width[c], 4));
                }

                // Path evidence is split into pieces of roughly 1.0 path length each, each
                // carrying its own minimum width.
                var segments = BuildSegments(pts, pathCells, width, 1.0);

                // 개구부 명목 폭이 경로 병목폭보다 작으면 개구부 폭을 병목 원인으로 사용
                string causeKind = "geometry";
                // The grid error bound is one cell diagonal, e.g. res 0.1 gives about 0.1414.
                double gridBoundError = res * Math.Sqrt(2);
                foreach (var op in new[] { startOpening, endOpening })
                {
                    double nomWidth = SpatialGeometry.Dist(op.Start, op.End);
                    // The distance between an opening's end points caps the result when it is
                    // positive and narrower than the grid bottleneck; both openings are checked in
                    // order against the updated value.
                    if (nomWidth > 0 && nomWidth < bestWidth)
                    {
                        bestWidth = nomWidth;
                        causeKey = op.Key;
                        causeKind = "opening_geometry";
                        bottleneck = SpatialGeometry.P((op.Start.X + op.End.X) / 2, (op.Start.Y + op.End.Y) / 2);
                        segStartX = op.Start.X; segStartY = op.Start.Y; segEndX = op.End.X; segEndY = op.End.Y;
                    }
                }

                foreach (var op in new[] { startOpening, endOpening })
                {
                    // A positive, finite clear width is checked after the nominal widths and wins
                    // only if narrower than the value reached so far.
                    if (op.ClearWidth.HasValue && SpatialGeometry.IsFinite(op.ClearWidth.Value) && op.ClearWidth.Value > 0)
                    {
                        if (op.ClearWidth.Value < bestWidth)
                        {
                            bestWidth = op.ClearWidth.Value;
                            causeKey = op.Key;
                            causeKind = "opening_clear_width";
                            // A clear width is a stated value, not a grid measurement, so its
                            // error bound is set to zero.
                            gridBoundError = 0;
                            bottleneck = SpatialGeometry.P((op.Start.X + op.End.X) / 2, (op.Start.Y + op.End.Y) / 2);
                            segStartX = op.Start.X; segStartY = op.Start.Y; segEndX = op.End.X; segEndY = op.End.Y;
                            result.Diagnostics.Add($"개구부 {op.Key} 의 통과 유효너비 {op.ClearWidth.Value:0.###}m 가 통로 병목보다 좁습니다.");
                        }
                    }
                }

                result.Value = Math.Round(bestWidth, 6);
                result.ErrorBound = Math.Round(gridBoundError, 6);
                result.Quality = MeasurementQuality.Validated;
                // Only a grid-derived value is downgraded here: with res 0.1 the bound is 0.141,
                // so a 0.1 bottleneck becomes Estimated.
                if (causeKind == "geometry" && gridBoundError >= bestWidth)
                {
                    SpatialInputs.Downgrade(result, MeasurementQuality.Estimated);
                    result.AddReason("EstimatedValue");
                    result.Diagnostics.Add($"병목 폭 {bestWidth:0.###}m 가 오차 상한 {gridBoundError:0.###}m 이하라 값의 보장이 약합니다(정밀 재계산 권장).");
                }
                result.Evidence["bottleneck_cause_kind"] = causeKind;
                // Doors of unknown swing direction and obstacles of unknown relevance both still
                // count as obstacles, so each lowers quality and adds a diagnostic with its count.
                if (unknownDirectionDoors > 0) { SpatialInputs.Downgrade(result, MeasurementQuality.Estimated); result.AddReason("EstimatedValue"); result.Diagnostics.Add($"회전 방향이 불명한 문 {unknownDirectionDoors}개의 회전 반경을 보수적으로 장애물에 포함했습니다."); }
                if (unknownHeightObstacles > 0) { SpatialInputs.Downgrade(result, MeasurementQuality.Estimated); result.AddReason("EstimatedValue"); result.Diagnostics.Add($"소속·높이가 불명한 장애물 {unknownHeightObstacles}개를 보수적으로 포함했습니다(층·공간 키 또는 높이 구간 필요)."); }
                // Obstacles are always recorded as supporting inputs; openings only when door
                // swings took part.
                SpatialInputs.Apply(result, snapshot, "Obstacles", InputRequirement.Supporting, spaceKey);
                if (includeDoorSwing) SpatialInputs.Apply(result, snapshot, "Openings", InputRequirement.Supporting, spaceKey);
                result.Diagnostics.Add($"격자 {res:0.###}m, 통행 셀 {raster.WalkableCount}개, 병목 폭 {bestWidth:0.###}m (오차 ±{result.ErrorBound:0.###}m).");

                result.Evidence["bottleneck_width"] = Math.Round(bestWidth, 4);
                result.Evidence["bottleneck_point"] = SpatialGeometry.PointJson(bottleneck);

                result.Evidence["bottleneck_segment"] = new JObject {
                    ["start"] = SpatialGeometry.PointJson(segStartX, segStartY),
                    ["end"] = SpatialGeometry.PointJson(segEndX, segEndY)
                };
                result.Evidence["bottleneck_crossing_length"] = Math.Round(SpatialGeometry.Dist(segStartX, segStartY, segEndX, segEndY), 4);

                result.Evidence["bottleneck_cause_key"] = causeKey;

                result.Evidence["path"] = SpatialGeometry.PointsJson(pts);
                result.Evidence["path_widths"] = cellWidths;
                result.Evidence["segments"] = segments;
                result.Evidence["start_opening_key"] = startOpeningKey;
                result.Evidence["end_opening_key"] = endOpeningKey;
                result.Evidence["obstacle_keys"] = new JArray(obstacleKeys);
                result.Evidence["cell_count"] = raster.WalkableCount;
                // The nominal widths recorded here come from each opening's Width property, while
                // the comparison above used the distance between its end points.
                result.Evidence["opening_nominal_widths"] = new JObject { [startOpeningKey] = Math.Round(startOpening.Width, 4), [endOpeningKey] = Math.Round(endOpening.Width, 4) };
                result.Evidence["opening_clear_widths"] = new JObject { [startOpeningKey] = startOpening.ClearWidth, [endOpeningKey] = endOpening.ClearWidth };
                return result;
            }
            catch (SpatialLimitException ex)
            {
                // Resource-limit failures are told apart from other errors by the resource_limit
                // evidence flag.
                var r = SpatialResult.Missing(MeasureId, spaceKey, CalculatorId, Version, "m", "CalculationError", "자원 한도: " + ex.Message);
                r.Resolution = res; r.Evidence["resource_limit"] = true;
                return r;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a CalculationError result carrying the message and
                // the resolution.
                var r = SpatialResult.Missing(MeasureId, spaceKey, CalculatorId, Version, "m", "CalculationError", "유효너비 계산 중 오류: " + ex.Message);
                r.Resolution = res;
                return r;
            }
        }

        /// <summary>
        /// Decides whether an opening belongs to the space: by key when either side is set, and by
        /// geometry only when both sides are null.
        /// </summary>
        private static bool RelatesToSpace(OpeningGeometry op, SpaceGeometry space)
        {
            if (op.FromSpaceKey == space.Key || op.ToSpaceKey == space.Key) return true;
            // Once any side key is set and none matches, geometry is not consulted, even if the
            // opening lies on this space's boundary.
            if (op.FromSpaceKey != null || op.ToSpaceKey != null) return false;
            // 관계 미지정: 시작·끝점 중 하나가 공간 경계에서 허용오차 안에 있으면 대상 공간의 출입구로 본다.
            return Math.Min(SpatialGeometry.DistToPolygonEdge(op.Start.X, op.Start.Y, space.Boundary[0]),
                            SpatialGeometry.DistToPolygonEdge(op.End.X, op.End.Y, space.Boundary[0])) <= 0.5;
        }

        /// <summary>
        /// Returns the key of the obstacle whose edge is strictly closer than maxDist, or null when
        /// none is; on equal distances the earlier entry wins.
        /// </summary>
        private static string NearestObstacleKey(double x, double y, List<List<Pt>> polys, List<string> keys, double maxDist)
        {
            string best = null; double bestDist = maxDist;
            for (int i = 0; i < polys.Count; i++)
            {
                double d = SpatialGeometry.DistToPolygonEdge(x, y, polys[i]);
                if (d < bestDist) { bestDist = d; best = keys[i]; }
            }
            return best;
        }

        /// <summary>문 스윙 부채꼴 폴리곤(도어 힌지 기준). 정의 불가·공간 밖이면 null.
        /// SwingIntoFrom이 불명이면 directionUnknown=true로 두고 보수적으로 부채꼴을 반환한다.</summary>
        public static List<Pt> BuildSwingSector(OpeningGeometry op, SpaceGeometry space, GridSpec spec, out bool directionUnknown)
        {
            // Applies the same relation rules as RelatesToSpace, but with the spec's snap
            // tolerance instead of 0.5 for unkeyed openings.
            directionUnknown = false;
            // No hinge, no positive swing angle or no positive width means no sector; the same
            // holds for openings that are not passable.
            if (op == null || op.HingePoint == null || op.SwingAngleDeg == null || op.SwingAngleDeg.Value <= 0 || op.Width <= 0)
                return null;
            if (!op.IsPassable) return null; // 창 등 통행 불가 개구부는 스윙 없음
            if (!(op.FromSpaceKey == space.Key || op.ToSpaceKey == space.Key))
            {
                if (op.FromSpaceKey != null || op.ToSpaceKey != null) return null;
                if (Math.Min(SpatialGeometry.DistToPolygonEdge(op.Start.X, op.Start.Y, space.Boundary[0]),
                             SpatialGeometry.DistToPolygonEdge(op.End.X, op.End.Y, space.Boundary[0])) > spec.OpeningSnapTolerance)
                    return null;
            }
            // A known swing direction pointing into a named other space yields no sector here;
            // unnamed sides do not rule the door out.
            if (op.SwingIntoFrom == true && op.FromSpaceKey != space.Key && op.FromSpaceKey != null) return null;
            if (op.SwingIntoFrom == false && op.ToSpaceKey != space.Key && op.ToSpaceKey != null) return null;
            // An unknown direction still yields a sector, so this space is treated as if the door
            // swings into it.
            if (op.SwingIntoFrom == null) directionUnknown = true;
            var hinge = op.HingePoint;
            // The leaf direction runs from the hinge to the opening end farther from it; a
            // zero-length leaf falls back to the +X axis.
            var far = SpatialGeometry.Dist(hinge, op.Start) >= SpatialGeometry.Dist(hinge, op.End) ? op.Start : op.End;
            double dx = far.X - hinge.X, dy = far.Y - hinge.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) { dx = 1; dy = 0; } else { dx /= len; dy /= len; }
            double w = op.Width;
            // Half the swing angle in radians, e.g. 90° gives π/4, used to aim two probe points on
            // either side of the leaf.
            double angle = op.SwingAngleDeg.Value * Math.PI / 360.0;
            bool intoFromSpace = true;
            double half = w * 0.5;
            // The leaf direction is rotated by +angle and −angle; each probe lies half the door
            // width from the hinge, 0.45 for a 0.9 door.
            double aoX = Math.Cos(angle) * dx - Math.Sin(angle) * dy, aoY = Math.Sin(angle) * dx + Math.Cos(angle) * dy;
            double alX = Math.Cos(-angle) * dx - Math.Sin(-angle) * dy, alY = Math.Sin(-angle) * dx + Math.Cos(-angle) * dy;
            bool allowedInside1 = SpatialGeometry.PointInRegion(hinge.X + aoX * half, hinge.Y + aoY * half, space.Boundary);
            bool allowedInside2 = SpatialGeometry.PointInRegion(hinge.X + alX * half, hinge.Y + alY * half, space.Boundary);
            // The side whose probe lies inside the space is taken; if both are inside the first
            // side is kept, and if neither is the door has no sector here.
            if (allowedInside1 && !allowedInside2) intoFromSpace = true;
            else if (!allowedInside1 && allowedInside2) intoFromSpace = false;
            else if (!allowedInside1 && !allowedInside2) return null;
            return SpatialGeometry.SwingSector(hinge, dx, dy, w, op.SwingAngleDeg.Value, intoFromSpace, 10);
        }

        /// <summary>
        /// Turns a point loop into closed wall segments [x1, y1, x2, y2], joining the last point
        /// back to the first.
        /// </summary>
        private static void AddLoop(List<double[]> segs, IList<Pt> loop)
        {
            if (loop == null || loop.Count < 2) return;
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % n];
                segs.Add(new[] { a.X, a.Y, b.X, b.Y });
            }
        }

        /// <summary>개구부 선분을 벽체에서 제외한다(선분별로 겹치는 구간을 잘라냄).</summary>
        public static List<double[]> SubtractOpenings(List<double[]> segs, System.Collections.Generic.IEnumerable<OpeningGeometry> openings, double tol)
        {
            // Null openings are dropped; with none left, the input list itself is returned
            // unchanged.
            var ops = new List<OpeningGeometry>();
            foreach (var o in openings) if (o != null) ops.Add(o);
            if (ops.Count == 0) return segs;
            var result = new List<double[]>();
            foreach (var s in segs)
            {
                double dx = s[2] - s[0], dy = s[3] - s[1];
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Zero-length segments are kept as they are, since they have no direction to
                // project onto.
                if (len < 1e-9) { result.Add(s); continue; }
                double ux = dx / len, uy = dy / len;
                var parts = new List<double[]> { new[] { 0.0, len } };
                foreach (var op in ops)
                {
                    // An opening is cut from a segment only if both its end points lie within tol
                    // of the segment's infinite line, measured perpendicular to it.
                    double dStart = Math.Abs((op.Start.X - s[0]) * uy - (op.Start.Y - s[1]) * ux);
                    double dEnd = Math.Abs((op.End.X - s[0]) * uy - (op.End.Y - s[1]) * ux);
                    if (dStart > tol || dEnd > tol) continue;
                    // The opening's end points are projected onto the segment as distances from
                    // its start, then clamped to [0, len].
                    double t1 = (op.Start.X - s[0]) * ux + (op.Start.Y - s[1]) * uy;
                    double t2 = (op.End.X - s[0]) * ux + (op.End.Y - s[1]) * uy;
                    double lo = Math.Max(0, Math.Min(t1, t2)), hi = Math.Min(len, Math.Max(t1, t2));
                    if (hi - lo <= 1e-9) continue;
                    var next = new List<double[]>();
                    foreach (var pr in parts)
                    {
                        // Each remaining interval loses the part overlapping [lo, hi]: segment
                        // (0,0)-(5,0) with an opening from x=2 to x=3 leaves [0,2] and [3,5].
                        if (hi <= pr[0] || lo >= pr[1]) { next.Add(pr); continue; }
                        if (lo > pr[0]) next.Add(new[] { pr[0], lo });
                        if (hi < pr[1]) next.Add(new[] { hi, pr[1] });
                    }
                    parts = next;
                }
                // Pieces of length 1e-9 or less are dropped; the rest are turned back into world
                // coordinates along the unit direction.
                foreach (var pr in parts)
                    if (pr[1] - pr[0] > 1e-9)
                        result.Add(new[] { s[0] + ux * pr[0], s[1] + uy * pr[0], s[0] + ux * pr[1], s[1] + uy * pr[1] });
            }
            return result;
        }

        /// <summary>
        /// Returns the smallest distance from the point to any segment and the nearest point found;
        /// with no segments it returns double.MaxValue and the query point itself.
        /// </summary>
        private static double MinDist(double x, double y, List<double[]> segs, out double nx, out double ny)
        {
            double best = double.MaxValue; nx = x; ny = y;
            foreach (var s in segs)
            {
                double d = SpatialGeometry.DistToSegment(x, y, s[0], s[1], s[2], s[3], out double sx, out double sy);
                if (d < best) { best = d; nx = sx; ny = sy; }
            }
            return best;
        }

        /// <summary>
        /// Finds the nearest wall point lying on the far side of (x, y) from p1, i.e. whose
        /// direction from the point makes a negative dot product with the direction to p1; if none
        /// exists, p2 stays at the query point.
        /// </summary>
        private static void FindOppositePoint(double x, double y, double p1x, double p1y, List<double[]> segs, out double p2x, out double p2y)
        {
            double vx = p1x - x, vy = p1y - y;
            double minD2 = double.MaxValue;
            p2x = x; p2y = y;
            foreach (var s in segs)
            {
                double d = SpatialGeometry.DistToSegment(x, y, s[0], s[1], s[2], s[3], out double tx, out double ty);
                double wx = tx - x, wy = ty - y;
                if (vx * wx + vy * wy < -1e-9 && d < minD2) { minD2 = d; p2x = tx; p2y = ty; }
            }
        }

        /// <summary>
        /// Groups consecutive path points into pieces of at least chunk length, the last piece
        /// taking whatever remains; a single point yields no pieces.
        /// </summary>
        private static JArray BuildSegments(List<Pt> pts, List<int> cells, double[] width, double chunk)
        {
            var segs = new JArray();
            if (pts.Count == 0) return segs;
            // Each piece's minimum includes the cell it starts on, because the running minimum
            // restarts from the cell where the previous piece ended.
            int segStart = 0; double acc = 0; double cellMin = width[cells[0]];
            for (int i = 1; i < pts.Count; i++)
            {
                acc += SpatialGeometry.Dist(pts[i - 1], pts[i]);
                cellMin = Math.Min(cellMin, width[cells[i]]);
                if (acc >= chunk || i == pts.Count - 1)
                {
                    segs.Add(new JObject { ["from"] = SpatialGeometry.PointJson(pts[segStart]), ["to"] = SpatialGeometry.PointJson(pts[i]), ["min_width"] = Math.Round(cellMin, 4) });
                    segStart = i; acc = 0; cellMin = width[cells[i]];
                }
            }
            return segs;
        }
    }
}
