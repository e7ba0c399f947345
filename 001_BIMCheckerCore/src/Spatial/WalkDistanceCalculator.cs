/*
 * Computes the longest walking distance from any walkable grid cell of the origin spaces to its
 * nearest exit destination, and packs it into a SpatialResult with a value in metres, an error
 * bound, quality, reasons, diagnostics and evidence. Inputs are validated first, then a WalkGraph
 * is built from the whole snapshot. Destinations are chosen from spaces marked as exit
 * destinations and from doors. One Dijkstra run seeded from every destination gives each cell its
 * distance to the nearest one, and the worst origin cell becomes the result. If any origin cell
 * cannot reach a destination, no value is set. Unknown, unlinked or cross-level doors, uncertain
 * obstacles and ambiguous destination spaces lower the quality, and exceptions become missing
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using Newtonsoft.Json.Linq;
using MeasurementReasonCode = BIMChecker.Core.Results.ReasonCode;

namespace BIMChecker.Core.Spatial
{
    public static class WalkDistanceCalculator
    {
        /// <summary>
        /// CalculatorId and Version are stamped on every result, including the missing and error
        /// results.
        /// </summary>
        public const string CalculatorId = "S-02.WalkDistance";
        /// <summary>1.1 — 출발 공간의 모든 통행 셀 가운데 목적지까지 가장 먼 셀의 보행거리를 쓴다.</summary>
        public const string Version = "1.1";
        public const string MeasureId = "spatial.walk_distance";

        /// <summary>
        /// Single-origin convenience overload. A null or empty key is filtered out later and yields
        /// the "no origin key" missing result.
        /// </summary>
        public static SpatialResult Compute(SpatialSnapshot snapshot, string originSpaceKey, GridSpec spec) =>
            Compute(snapshot, new[] { originSpaceKey }, spec);

        public static SpatialResult Compute(SpatialSnapshot snapshot, IEnumerable<string> originSpaceKeys, GridSpec spec)
        {
            // Resolution is read before the try block so that both catch handlers can still record
            // it.
            spec = spec ?? new GridSpec();
            var resolution = spec.EffectiveResolution;
            // A null sequence is treated as empty, and empty keys are dropped. Distinct keeps the
            // first-seen order, so ["A", "", "A", "B"] becomes ["A", "B"] and the subject is
            // "A,B".
            var origins = (originSpaceKeys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
            var subject = string.Join(",", origins);
            try
            {
                if (snapshot == null || snapshot.Spaces == null || snapshot.Spaces.Count == 0)
                    return SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, missingCode: MeasurementReasonCode.MissingGeometry, missingDetail: "공간 형상 스냅샷이 비어 있습니다.");
                if (origins.Count == 0)
                    return SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, missingCode: MeasurementReasonCode.MissingGeometry, missingDetail: "출발 공간 키가 없습니다.");

                var result = new SpatialResult
                {
                    MeasureId = MeasureId,
                    SubjectKey = subject,
                    Unit = "m",
                    CalculatorId = CalculatorId,
                    CalculatorVersion = Version,
                    Resolution = resolution,
                    Source = MeasurementSource.Relation,
                };
                foreach (var key in origins) result.AddSource(key);

                // Every origin must exist and have a polygon. A single failing key aborts the
                // whole measure with no value, instead of measuring only the remaining origins.
                var missingGeometry = origins.Where(k =>
                {
                    var space = snapshot.FindSpace(k);
                    return space == null || !space.HasPolygon;
                }).ToList();
                if (missingGeometry.Count > 0)
                {
                    result.AddReason(MeasurementReasonCode.MissingGeometry);
                    result.Diagnostics.Add("출발 공간 폴리곤이 없습니다: " + string.Join(", ", missingGeometry));
                    return result;
                }

                // The graph is built once from the whole snapshot. Its diagnostics and linked door
                // keys are carried into the result.
                var graph = WalkGraph.Build(snapshot, spec);
                result.Diagnostics.AddRange(graph.Diagnostics);
                foreach (var key in graph.LinkedDoorKeys) result.AddSource(key);

                // Origins that have polygons but no cells in the graph are dropped. The measure
                // aborts only when none remain, and the kept keys are reported later as
                // origin_space_keys.
                var start = origins.Where(graph.HasSpace).ToList();
                if (start.Count == 0)
                {
                    result.AddReason(MeasurementReasonCode.MissingGeometry);
                    result.Diagnostics.Add("출발 공간을 격자화하지 못했습니다(통행 불가 또는 셀 없음).");
                    return result;
                }

                // 목적지는 IsExitDestination이 명시적으로 true인 공간만 쓴다.
                var destinations = new List<int>();
                // Only an explicit true qualifies: both false and null are excluded. The HashSet
                // removes duplicate keys.
                var destinationKeys = new HashSet<string>(snapshot.Spaces
                    .Where(s => s != null && s.IsExitDestination == true)
                    .Select(s => s.Key));
                // A space with a null flag but a DestinationKind is listed as ambiguous and never
                // used as a destination. Later it lowers the quality to Estimated.
                var ambiguousSpaces = snapshot.Spaces
                    .Where(s => s != null && s.IsExitDestination == null && !string.IsNullOrEmpty(s.DestinationKind))
                    .Select(s => s.Key).ToList();
                var selected = new JArray();
                // Every cell of a destination space becomes a Dijkstra source. A destination space
                // with no cells adds no sources, but it still appears in the selection evidence.
                foreach (var key in destinationKeys)
                {
                    destinations.AddRange(graph.CellNodes(key));
                    var destination = snapshot.FindSpace(key);
                    selected.Add(new JObject
                    {
                        ["key"] = key,
                        ["kind"] = "space",
                        ["destination_kind"] = destination?.DestinationKind,
                        ["evidence"] = destination?.DestinationEvidence ?? "IsExitDestination=true",
                    });
                }
                // A door is a source if it is flagged as an exit or touches a destination space.
                // Only IsExit doors get their own evidence entry, because the space entry already
                // covers the others.
                foreach (var door in graph.Doors)
                {
                    if (door.Opening.IsExit == true || door.SpaceKeys.Any(destinationKeys.Contains))
                    {
                        destinations.Add(door.Node);
                        if (door.Opening.IsExit == true)
                        {
                            selected.Add(new JObject
                            {
                                ["key"] = door.Opening.Key,
                                ["kind"] = "door",
                                ["evidence"] = "IsExit=true",
                            });
                        }
                    }
                }
                result.Evidence["destination_selection"] = selected;
                result.Evidence["origin_selection"] = "출발 공간의 모든 통행 셀 가운데 목적지까지 가장 먼 셀(거실 각 부분 기준)";
                if (ambiguousSpaces.Count > 0)
                {
                    result.Evidence["ambiguous_destination_keys"] = new JArray(ambiguousSpaces);
                    result.Diagnostics.Add($"목적지 자격이 불명한 공간 {ambiguousSpaces.Count}개(IsExitDestination=null, 종류만 있음)는 목적지로 쓰지 않았습니다: {string.Join(", ", ambiguousSpaces)}");
                }
                // This can happen even when spaces are flagged, for example when no flagged space
                // has any cells and no exit door exists.
                if (destinations.Count == 0)
                {
                    result.AddReason(MeasurementReasonCode.MissingRelation);
                    result.Diagnostics.Add("피난 목적지(IsExitDestination 공간 또는 IsExit 문)가 없습니다.");
                    return result;
                }
                foreach (var key in destinationKeys) result.AddSource(key);

                // Seeding with all destinations at once makes dist[node] the distance to the
                // nearest destination. The predecessor map is what PathFrom later uses to walk
                // back.
                var dist = graph.Dijkstra(destinations, out var previous);
                // The sentinels start at -1 so that any reachable cell replaces them, including a
                // cell at distance 0.
                var worstNode = -1;
                var worst = -1.0;
                var unreachable = 0;
                Pt unreachableSample = null;
                var totalCells = 0;
                foreach (var key in start)
                {
                    foreach (var node in graph.CellNodes(key))
                    {
                        totalCells++;
                        var d = dist[node];
                        // Infinite distance marks an unreachable cell. Only the first such cell is
                        // kept as a sample point.
                        if (double.IsPositiveInfinity(d))
                        {
                            unreachable++;
                            if (unreachableSample == null) unreachableSample = graph.PointOf(node);
                        }
                        else if (d > worst) { worst = d; worstNode = node; }
                    }
                }

                // Unknown and unlinked doors are counted together, because neither was used to
                // connect spaces.
                var unknownDoors = graph.UnknownDoorKeys.Count + graph.UnlinkedDoorKeys.Count;
                result.Evidence["cross_level_door_keys"] = new JArray(graph.CrossLevelDoorKeys);
                result.Evidence["origin_space_keys"] = new JArray(start);
                result.Evidence["destination_space_keys"] = new JArray(destinationKeys);
                result.Evidence["unknown_door_keys"] = new JArray(graph.UnknownDoorKeys.Concat(graph.UnlinkedDoorKeys));
                result.Evidence["origin_cell_count"] = totalCells;
                result.Evidence["unreachable_cell_count"] = unreachable;

                // Any unreachable cell rejects the measure, since a maximum taken over only the
                // reachable cells could understate the real worst case. A worstNode below 0 covers
                // the case where the origins yielded no cells at all.
                if (unreachable > 0 || worstNode < 0)
                {
                    result.AddReason(MeasurementReasonCode.MissingRelation);
                    result.Diagnostics.Add($"도달 불가: 출발 공간 셀 {unreachable}개가 어떤 목적지에도 닿지 않습니다." +
                        (unreachableSample != null ? $" 예: ({unreachableSample.X:0.##}, {unreachableSample.Y:0.##})" : ""));
                    if (unknownDoors > 0) result.Diagnostics.Add($"연결 불명 문 {unknownDoors}개가 도달 불가의 원인일 수 있습니다.");
                    if (graph.CrossLevelDoorKeys.Count > 0)
                        result.Diagnostics.Add("다른 레벨을 잇는 문은 평면 경로로 쓰지 않으므로 계단 연결이 필요한 경로는 별도 확인이 필요합니다.");
                    // Example: with 100 origin cells and 25 unreachable, the ratio is 0.75. With
                    // no cells, the ratio is 0 and there is no division by zero.
                    result.Evidence["reachable_ratio"] = totalCells == 0 ? 0 : Math.Round((totalCells - unreachable) / (double)totalCells, 4);
                    if (unreachableSample != null) result.Evidence["unreachable_sample"] = SpatialGeometry.PointJson(unreachableSample);
                    if (worstNode >= 0) result.Evidence["reachable_max_distance"] = Math.Round(worst, 4);
                    return result;
                }

                // PathFrom follows the predecessor links from the worst cell and reports the
                // destination node it reaches.
                var path = graph.PathFrom(previous, worstNode, out var destNode);
                // Falls back to an empty string when the node has no space key. That empty key is
                // still added as a source at the end.
                var destKey = graph.IsDoorNode(destNode) ? graph.DoorKeyOf(destNode) : (graph.SpaceKeyOf(destNode) ?? "");
                var destKind = graph.IsDoorNode(destNode) ? "door" : "space";

                // 보행거리 오차: 이동 비용 상대오차(2.8%) × 거리 + 이산화 경계 오차(격자크기 × √2).
                var errorBound = WalkGraph.GridOverestimateRatio * worst + resolution * Math.Sqrt(2);

                // Example for the error bound: with worst = 50 m and resolution 0.5 m, the grid
                // term is 0.5 × √2 ≈ 0.707 m, added to GridOverestimateRatio × 50. The value is
                // rounded to 6 decimals here, but to 4 in evidence.
                result.Value = Math.Round(worst, 6);
                result.ErrorBound = Math.Round(errorBound, 6);
                // The result starts as Validated, and each condition below can only lower it.
                // Unknown doors set Estimated directly, while the other conditions go through
                // Downgrade.
                result.Quality = MeasurementQuality.Validated;
                if (unknownDoors > 0)
                {
                    result.Quality = MeasurementQuality.Estimated;
                    result.AddReason(MeasurementReasonCode.EstimatedValue);
                    result.Diagnostics.Add($"연결 불명 문 {unknownDoors}개를 연결에 쓰지 않았으므로 실제 거리가 더 짧을 수 있습니다.");
                }
                // Uncertain obstacles lower the quality without adding a diagnostic line of their
                // own here.
                if (graph.UncertainObstacleKeys.Count > 0)
                {
                    SpatialInputs.Downgrade(result, MeasurementQuality.Estimated);
                    result.AddReason(MeasurementReasonCode.EstimatedValue);
                }
                if (graph.CrossLevelDoorKeys.Count > 0)
                {
                    SpatialInputs.Downgrade(result, MeasurementQuality.Estimated);
                    result.AddReason(MeasurementReasonCode.EstimatedValue);
                    result.Diagnostics.Add($"다른 레벨을 잇는 문 {graph.CrossLevelDoorKeys.Count}개를 경로에 쓰지 않았으므로 실제 경로가 다를 수 있습니다.");
                }
                if (ambiguousSpaces.Count > 0) { SpatialInputs.Downgrade(result, MeasurementQuality.Estimated); result.AddReason(MeasurementReasonCode.EstimatedValue); }

                SpatialInputs.Apply(result, snapshot, "Obstacles", InputRequirement.Supporting);
                SpatialInputs.Apply(result, snapshot, "Openings", InputRequirement.Supporting);
                SpatialInputs.Apply(result, snapshot, "Spaces", InputRequirement.Supporting);

                // The path is flagged as a planar projection, so it should not be used as a
                // three-dimensional evacuation distance.
                result.Evidence["path_is_planar_projection"] = true;
                result.Evidence["path_note"] = "격자 평면 경로. 계단 통행 연결·경사 길이는 포함하지 않으며 3차원 피난거리로 쓰지 않는다.";
                result.Diagnostics.Add($"격자 {resolution:0.###}m, 최장 보행거리 {worst:0.###}m (오차 ±{errorBound:0.###}m), 목적지 {destKey}.");
                result.Evidence["distance"] = Math.Round(worst, 4);
                result.Evidence["start_point"] = SpatialGeometry.PointJson(graph.PointOf(worstNode));
                result.Evidence["start_space_key"] = graph.SpaceKeyOf(worstNode);
                result.Evidence["destination_key"] = destKey;
                result.Evidence["destination_kind"] = destKind;
                result.Evidence["path"] = SpatialGeometry.PointsJson(path);
                result.Evidence["path_point_count"] = path.Count;
                result.AddSource(destKey);
                return result;
            }
            catch (SpatialLimitException ex)
            {
                // SpatialLimitException is caught before the general handler and is marked with
                // resource_limit, so resource limits can be told apart from other failures.
                var r = SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, missingCode: MeasurementReasonCode.CalculationError, missingDetail: "자원 한도: " + ex.Message);
                r.Resolution = resolution;
                r.Evidence["resource_limit"] = true;
                return r;
            }
            catch (Exception ex)
            {
                // Any other exception also becomes a missing result carrying the message, so
                // Compute does not throw for errors raised inside the try block.
                var r = SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, missingCode: MeasurementReasonCode.CalculationError, missingDetail: "보행거리 계산 중 오류: " + ex.Message);
                r.Resolution = resolution;
                return r;
            }
        }
    }
}
