/*
 * Finds the minimum clear height of one space: the lowest underside of the overhead elements above
 * the space, measured from the space's floor elevation. The space is rasterised into a grid, and
 * at each cell centre the lowest covering overhead is kept. A second pass adds overheads that
 * touch no cell centre but still overlap the space boundary, so narrow members can set the
 * minimum. The result carries evidence per overhead kind and a coverage ratio, and is downgraded
 * to Estimated when some cells have no overhead above them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;

namespace BIMChecker.Core.Spatial
{
    /// <summary>
    /// S-03 유효높이(최소). 격자 **셀 중심**에서
    /// 그 점을 덮는 Overhead 하부 높이 중 가장 낮은 값을 셀별로 구하고(셀 안에서 여럿이면
    /// 가장 낮은 쪽이 그 셀의 유효높이), 전체 최솟값이 유효높이가 된다. 가장 낮은 셀이 대표점이다.
    ///
    /// 유효높이 = 하부 높이 − <see cref="SpaceGeometry.FloorElevation"/>(바닥 마감면 기준).
    /// 천장(ceiling)이 없으면 Missing 이다.
    ///
    /// 격자 셀 중심에 닿지 않는 좁은 Overhead 는 공간 경계와의 **폴리곤 교차**로 포함해
    /// 유효높이에서 누락되지 않게 한다.
    ///
    /// Overhead 가 덮지 않는 셀이 남으면 결과 품질을 Estimated 로 내린다.
    /// </summary>
    public static class ClearHeightCalculator
    {
        /// <summary>
        /// These identifiers are stamped on every result, including the Missing results from the
        /// early exits and the catch blocks, so a result can be traced to this calculator.
        /// </summary>
        public const string CalculatorId = "S-03.ClearHeight";
        public const string Version = "1.1";
        public const string MeasureId = "spatial.clear_height";

        public static SpatialResult Compute(SpatialSnapshot snapshot, string spaceKey, GridSpec spec)
        {
            // A null spec falls back to a default GridSpec, so the resolution read next always has
            // a value for the catch blocks to report.
            spec = spec ?? new GridSpec();
            double resolution = spec.EffectiveResolution;

            try
            {
                if (snapshot == null || snapshot.Spaces == null || snapshot.Spaces.Count == 0)
                {
                    return SpatialResult.Missing(MeasureId, spaceKey, CalculatorId, Version, "m",
                        "MissingGeometry", "공간 형상 스냅샷이 비어 있습니다.");
                }
                SpaceGeometry space = snapshot.FindSpace(spaceKey);
                if (space == null || !space.HasPolygon)
                {
                    return SpatialResult.Missing(MeasureId, spaceKey, CalculatorId, Version, "m",
                        "MissingGeometry", "공간 폴리곤이 없습니다: " + spaceKey);
                }

                var result = new SpatialResult
                {
                    MeasureId = MeasureId,
                    SubjectKey = spaceKey,
                    Unit = "m",
                    CalculatorId = CalculatorId,
                    CalculatorVersion = Version,
                    Resolution = resolution,
                    Source = MeasurementSource.Geometry,
                };
                result.AddSource(spaceKey);

                // If the polygon rasterises to nothing, the method returns early with a
                // MissingGeometry reason and no Value.
                SpaceRaster raster = SpaceRaster.Build(space, resolution, null, spec.MaxCells);
                if (raster == null || raster.InRegionCount == 0)
                {
                    result.AddReason("MissingGeometry");
                    result.Diagnostics.Add("격자화된 셀이 없습니다(폴리곤 퇴화).");
                    return result;
                }

                // 공간 바운딩 박스와 겹치는 Overhead 를 모두 모으고, 수직 범위에서 제외되는 것은 근거로 남긴다.
                var allOverheads = new List<OverheadGeometry>();
                var allBounds = new List<double[]>();
                var excluded = new JArray();
                double rMinX, rMinY, rMaxX, rMaxY;
                // Only the outer ring Boundary[0] is used for the bounding-box prefilter. The
                // exact overlap test later looks at every ring.
                SpatialGeometry.Bounds(space.Boundary[0], out rMinX, out rMinY, out rMaxX, out rMaxY);
                if (snapshot.Overheads != null)
                {
                    foreach (OverheadGeometry oh in snapshot.Overheads)
                    {
                        // Footprints with fewer than three points cannot form a polygon, so they
                        // are skipped without leaving any evidence.
                        if (oh?.Footprint == null || oh.Footprint.Count < 3) continue;
                        double oMinX, oMinY, oMaxX, oMaxY;
                        SpatialGeometry.Bounds(oh.Footprint, out oMinX, out oMinY, out oMaxX, out oMaxY);
                        // The comparisons are strict, so a box that only touches the space box
                        // along an edge is still kept.
                        if (oMaxY < rMinY || oMinY > rMaxY || oMaxX < rMinX || oMinX > rMaxX) continue;
                        string reason;
                        // Overheads rejected by the vertical scope are listed in
                        // excluded_overheads with their reason, and they take no part in coverage
                        // or in the minimum.
                        if (VerticalScope.Overhead(space, oh, out reason) == Relevance.Excluded)
                        {
                            excluded.Add(new JObject { ["key"] = oh.Key, ["note"] = reason });
                            continue;
                        }
                        allOverheads.Add(oh);
                        // allBounds is filled in step with allOverheads, so index i in one always
                        // refers to the same overhead in the other.
                        allBounds.Add(new[] { oMinX, oMinY, oMaxX, oMaxY });
                    }
                }
                result.Evidence["excluded_overheads"] = excluded;
                // At least one kept overhead must have the kind "ceiling". Beams or ducts alone
                // end the calculation as MissingGeometry, even if they cover the whole space.
                bool hasCeilingInput = false;
                foreach (OverheadGeometry oh in allOverheads)
                {
                    if (IsCeiling(oh)) { hasCeilingInput = true; break; }
                }
                if (!hasCeilingInput)
                {
                    result.AddReason("MissingGeometry");
                    result.Diagnostics.Add("천장(ceiling) 형상이 없어 유효높이를 확정할 수 없습니다.");
                    result.Evidence["overhead_count"] = allOverheads.Count;
                    SpatialInputs.Apply(result, snapshot, "Overheads",
                        InputRequirement.Required, spaceKey);
                    return result;
                }

                // 유효높이 = 최솟값. 하부 높이는 하부 표고 − 바닥 마감면 표고다.
                double floorElev = space.FloorElevation;
                int covered = 0;
                int minCell = -1;
                double minVal = double.MaxValue;
                int minIdx = -1;
                // perKind maps each kind to its lowest (overhead index, height) pair, and
                // perKindCell keeps the cell where that lowest value was found. Both use
                // case-insensitive keys, and a null kind is stored under the empty string.
                var perKind = new Dictionary<string, KeyValuePair<int, double>>(StringComparer.OrdinalIgnoreCase);
                var perKindCell = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                // A flag is set for each overhead that covers at least one cell centre. The second
                // pass uses it to find overheads the grid missed.
                var cellCovered = new bool[allOverheads.Count]; // 격자 셀 중심을 덮은 Overhead

                for (int cell = 0; cell < raster.CellCount; cell++)
                {
                    if (!raster.InRegion[cell]) continue;
                    double px = raster.CenterX(raster.ColOf(cell));
                    double py = raster.CenterY(raster.RowOf(cell));

                    double best = double.MaxValue;
                    int bestIdx = -1;
                    for (int i = 0; i < allOverheads.Count; i++)
                    {
                        double[] b = allBounds[i]; // 바운딩 박스 사전 판정
                        // This is a cheap inclusive bounding-box check that runs before the exact
                        // point-in-polygon test.
                        if (px < b[0] || px > b[2] || py < b[1] || py > b[3]) continue;
                        if (!SpatialGeometry.PointInPolygon(px, py, allOverheads[i].Footprint)) continue;
                        cellCovered[i] = true;
                        // For example, BottomHeight 3.20 with floorElev 0.15 gives hh = 3.05.
                        double hh = allOverheads[i].BottomHeight - floorElev;
                        string kind = allOverheads[i].Kind ?? string.Empty;
                        KeyValuePair<int, double> ck;
                        // The comparison is strict, so on a tie the first overhead and cell in
                        // scan order stay as the kind's control point.
                        if (!perKind.TryGetValue(kind, out ck) || hh < ck.Value)
                        {
                            perKind[kind] = new KeyValuePair<int, double>(i, hh);
                            perKindCell[kind] = cell;
                        }
                        // 같은 셀 안에서는 가장 낮은 Overhead 쪽을, 공간에서는 가장 낮은 셀을 고른다.
                        if (hh < best)
                        {
                            best = hh;
                            bestIdx = i;
                        }
                    }
                    // A cell counts as covered when at least one overhead contains its centre. The
                    // minimum over the space is the lowest of the per-cell minimums.
                    if (bestIdx >= 0)
                    {
                        covered++;
                        if (best < minVal)
                        {
                            minVal = best;
                            minCell = cell;
                            minIdx = bestIdx;
                        }
                    }
                }

                // 어떤 셀 중심도 덮지 않은 Overhead 는 공간 경계와의 폴리곤 교차로 포함한다.
                int smallCount = 0;
                for (int i = 0; i < allOverheads.Count; i++)
                {
                    if (cellCovered[i]) continue; // 앞 루프에서 이미 반영
                    // The overlap is tested against all boundary rings. An overhead that lies
                    // inside the bounding box but outside the polygon is dropped here.
                    if (!OverlapsRegion(allOverheads[i].Footprint, space.Boundary)) continue; // 공간과 겹치지 않는 부재는 제외
                    double hh = allOverheads[i].BottomHeight - floorElev;
                    string kindB = allOverheads[i].Kind ?? string.Empty;
                    KeyValuePair<int, double> cb;
                    if (!perKind.TryGetValue(kindB, out cb) || hh < cb.Value)
                    {
                        perKind[kindB] = new KeyValuePair<int, double>(i, hh);
                        // A cell of -1 marks a value that came from polygon overlap and not from a
                        // grid cell, so the evidence falls back to the footprint centroid.
                        perKindCell[kindB] = -1; // 격자 셀 밖이다(폴리곤 겹침으로 포함)
                    }
                    // This pass can lower the minimum. For example, a 0.3 m wide duct that misses
                    // every centre on a 0.5 m grid, with hh 2.4 under a ceiling at 2.7, sets the
                    // minimum to 2.4.
                    if (hh < minVal)
                    {
                        minVal = hh;
                        minCell = -1;
                        minIdx = i;
                    }
                    // Each overhead that overlaps the space here is counted, whether or not it
                    // changed the minimum.
                    smallCount++;
                    result.Diagnostics.Add("격자 셀보다 작은 Overhead " + allOverheads[i].Key + " 를 폴리곤 교차로 포함했습니다.");
                }

                // This happens when ceilings exist inside the bounding box but neither pass finds
                // one over the space itself.
                if (minIdx < 0)
                {
                    result.AddReason("MissingGeometry");
                    result.Diagnostics.Add("공간을 덮는 Overhead 가 없습니다.");
                    return result;
                }

                // For example, 200 in-region cells with 180 covered give uncovered = 0.1.
                // Overheads added in the second pass do not change this ratio.
                double uncovered = raster.InRegionCount == 0 ? 0.0
                                 : (raster.InRegionCount - covered) / (double)raster.InRegionCount;

                // 최솟값 위치: 최소 셀의 중심, 격자 밖이면 그 Overhead 폴리곤의 중심
                Pt repPoint = minCell >= 0 ? raster.Center(minCell) : SpatialGeometry.Centroid(allOverheads[minIdx].Footprint);

                // The value is rounded to six decimals, while the evidence copies below are
                // rounded to four.
                result.Value = Math.Round(minVal, 6);
                result.ErrorBound = 0.0;
                result.Quality = MeasurementQuality.Validated;
                if (uncovered > 0)
                {
                    // Overhead 가 덮지 않는 셀이 남으면 그 영역의 유효높이는 알 수 없으므로 추정으로 낮춘다.
                    result.Quality = MeasurementQuality.Estimated;
                    result.AddReason("EstimatedValue");
                    result.Diagnostics.Add(string.Format(
                        "높이 정보가 없는 셀 {0:P1} ({1}/{2}): 그 영역의 유효높이는 알 수 없습니다.",
                        uncovered, raster.InRegionCount - covered, raster.InRegionCount));
                }
                // This check comes after the Estimated check so that a non-positive minimum
                // overrides it and the result ends as Missing.
                if (minVal <= 0)
                {
                    result.Quality = MeasurementQuality.Missing;
                    result.AddReason("MissingGeometry");
                    result.Diagnostics.Add("최소 유효높이가 0 이하입니다: 바닥 표고 또는 하부 높이 기준(절대 표고)이 잘못됐을 수 있습니다.");
                }
                // Overheads is declared a required input here, as it is on the no-ceiling exit.
                SpatialInputs.Apply(result, snapshot, "Overheads",
                    InputRequirement.Required, spaceKey);
                result.Diagnostics.Add(string.Format("격자 {0:0.###}m, 최소 유효높이 {1:0.###}m (바닥 표고 {2:0.###}m 기준), 원인 {3} {4}.",
                                                     resolution, minVal, floorElev,
                                                     allOverheads[minIdx].Kind, allOverheads[minIdx].Key));
                // Sources list every kept overhead, including ones that set no height.
                foreach (OverheadGeometry oh in allOverheads)
                {
                    result.AddSource(oh.Key);
                }

                // 근거: 유형(종류)별 최소 높이와 그 위치.
                var byKind = new JArray();
                foreach (KeyValuePair<string, KeyValuePair<int, double>> kv in perKind)
                {
                    OverheadGeometry oh = allOverheads[kv.Value.Key];
                    // perKindCell is always written whenever perKind is written, so this lookup
                    // always finds its key.
                    int ctrl = perKindCell[kv.Key];
                    Pt controlPoint = ctrl >= 0 ? raster.Center(ctrl) : SpatialGeometry.Centroid(oh.Footprint);
                    byKind.Add(new JObject {
                        ["kind"] = kv.Key,
                        ["key"] = oh.Key,
                        ["height"] = Math.Round(kv.Value.Value, 4),
                        ["point"] = SpatialGeometry.PointJson(controlPoint),
                    });
                }
                result.Evidence["min_height"] = Math.Round(minVal, 4);
                result.Evidence["min_height_point"] = SpatialGeometry.PointJson(repPoint);
                result.Evidence["min_height_overhead_key"] = allOverheads[minIdx].Key;
                result.Evidence["min_height_overhead_kind"] = allOverheads[minIdx].Kind;
                result.Evidence["min_by_kind"] = byKind;
                result.Evidence["uncovered_ratio"] = Math.Round(uncovered, 4);
                result.Evidence["cell_count"] = raster.InRegionCount;
                result.Evidence["covered_cell_count"] = covered;
                result.Evidence["small_overhead_count"] = smallCount;
                result.Evidence["floor_elevation"] = floorElev;
                return result;
            }
            catch (SpatialLimitException ex)
            {
                // 한도 초과는 고정 코드로 닫는다.
                SpatialResult limited = SpatialResult.Missing(MeasureId, spaceKey, CalculatorId, Version, "m",
                    "CalculationError", "자원 한도: " + ex.Message);
                // Resource-limit failures are caught before the general handler. They keep the
                // resolution and add a resource_limit flag so they can be told apart from other
                // calculation errors.
                limited.Resolution = resolution;
                limited.Evidence["resource_limit"] = true;
                return limited;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a Missing result with CalculationError instead of
                // propagating to the caller.
                SpatialResult failed = SpatialResult.Missing(MeasureId, spaceKey, CalculatorId, Version, "m",
                    "CalculationError", "유효높이 계산 중 오류: " + ex.Message);
                failed.Resolution = resolution;
                return failed;
            }
        }

        /// <summary>Overhead 폴리곤과 공간 경계가 평면에서 겹치는지(꼭짓점 포함 또는 변 교차) 판정한다.</summary>
        private static bool OverlapsRegion(IList<Pt> poly, IList<List<Pt>> boundary)
        {
            // First, any overhead vertex that lies inside the space region means the two overlap.
            foreach (Pt p in poly)
            {
                if (SpatialGeometry.PointInRegion(p.X, p.Y, boundary)) return true;
            }
            foreach (List<Pt> ring in boundary)
            {
                // Degenerate rings are skipped. Each remaining ring is then checked for a vertex
                // inside the overhead, which catches a space that lies entirely under a larger
                // overhead.
                if (ring == null || ring.Count < 3) continue;
                foreach (Pt p in ring)
                {
                    if (SpatialGeometry.PointInPolygon(p.X, p.Y, poly)) return true;
                }
                // The edge test catches crossings with no vertex inside either shape, such as two
                // thin rectangles laid over each other in a plus shape. The modulo wraps around to
                // include the closing edge.
                int pn = poly.Count;
                int rn = ring.Count;
                for (int i = 0; i < pn; i++)
                {
                    Pt a1 = poly[i];
                    Pt a2 = poly[(i + 1) % pn];
                    for (int j = 0; j < rn; j++)
                    {
                        Pt b1 = ring[j];
                        Pt b2 = ring[(j + 1) % rn];
                        double tA, tB;
                        if (SpatialGeometry.SegmentsIntersect(a1.X, a1.Y, a2.X, a2.Y, b1.X, b1.Y, b2.X, b2.Y, out tA, out tB))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private static bool IsCeiling(OverheadGeometry oh)
        {
            // A null Kind compares unequal, so overheads without a kind never count as a ceiling.
            return "ceiling".Equals(oh.Kind, StringComparison.OrdinalIgnoreCase);
        }
    }
}
