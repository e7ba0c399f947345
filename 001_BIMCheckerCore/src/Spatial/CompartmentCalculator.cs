/*
 * Checks whether the spaces that make up a fire compartment are enclosed by confirmed fire
 * barriers and fire doors, and sums their polygon areas. Compute resolves the spaces from the
 * snapshot and flags overlapping pairs. It then keeps the barriers and the openings next to the
 * compartment and walks every edge of every member polygon in samples. Samples that face another
 * member are skipped through IsInterior, and the rest are graded by Classify. Consecutive samples
 * of the same kind and barrier are merged into gap segments. Quality starts as Validated or
 * Estimated, may be replaced by Conflicting, and is then downgraded for overlaps and unknown
 * vertical scope; any exception becomes a Missing result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Spatial
{
    /// <summary>방화구획 경계의 폐합 여부를 검사하고 구획 면적(구성 공간 면적의 합)을 산출합니다.</summary>
    public static class CompartmentCalculator
    {
        /// <summary>
        /// These identifiers go into every result this class builds, including the early Missing
        /// results.
        /// </summary>
        public const string CalculatorId = "S-04.Compartment";
        public const string Version = "1.1";
        public const string MeasureId = "spatial.compartment_area";

        /// <summary>
        /// Used as the maximum thickness only when no barriers remain after floor-kind and null
        /// entries are filtered out.
        /// </summary>
        private const double DefaultThickness = 0.3;

        /// <summary>
        /// 구획에 속한 공간들의 외곽 경계를 샘플링하여 검증된 방화 경계·방화문으로 덮이는지 검사하고,
        /// 공간 면적을 합산합니다. 덮이지 않은 구간과 비방화 개구부는 틈으로 보고합니다.
        /// </summary>
        public static SpatialResult Compute(
            SpatialSnapshot snapshot, IEnumerable<string> spaceKeys, GridSpec spec, string compartmentId = null)
        {
            spec = spec ?? new GridSpec();
            // Null and empty keys are dropped and duplicates removed, so a space listed twice is
            // not added to the area twice.
            var keys = (spaceKeys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
            // An explicit compartment id names the result; otherwise the joined keys do, e.g. keys
            // S1 and S2 give "S1,S2".
            var subject = !string.IsNullOrEmpty(compartmentId) ? compartmentId : string.Join(",", keys);
            // Sample spacing along edges, with a floor of 0.01: a snap tolerance of 0.05 gives
            // 0.05, and a tolerance of 0 gives 0.01.
            double sample = Math.Max(0.01, spec.CompartmentSnapTolerance);
            // The combined tolerance is the band half-width margin for barriers and doors, and it
            // also feeds the interior probes and the reported minimum detectable gap.
            double tol = spec.CompartmentSnapTolerance + spec.BoundaryTolerance;
            try
            {
                // An empty snapshot is rejected before any key lookup.
                if (snapshot == null || snapshot.Spaces == null || snapshot.Spaces.Count == 0)
                {
                    return SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, "m2",
                        "MissingGeometry", "공간 형상 스냅샷이 비어 있습니다.");
                }
                if (keys.Count == 0)
                {
                    return SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, "m2",
                        "MissingGeometry", "구획 공간 키가 없습니다.");
                }

                var result = new SpatialResult
                {
                    MeasureId = MeasureId,
                    SubjectKey = subject,
                    Unit = "m2",
                    CalculatorId = CalculatorId,
                    CalculatorVersion = Version,
                    Resolution = sample,
                    Source = BIMChecker.Core.Measures.MeasurementSource.Relation,
                };

                // Every key must resolve to a space with a polygon; a single miss stops the
                // calculation.
                var members = new List<SpaceGeometry>();
                var missingGeom = new List<string>();
                foreach (var key in keys)
                {
                    var s = snapshot.FindSpace(key);
                    if (s == null || !s.HasPolygon) missingGeom.Add(key);
                    else members.Add(s);
                    // Each key is recorded as a source even when its geometry is missing, so the
                    // early return still lists what was asked for.
                    result.AddSource(key);
                }
                if (missingGeom.Count > 0)
                {
                    result.AddReason("MissingGeometry");
                    result.Diagnostics.Add("공간 폴리곤이 없습니다: " + string.Join(", ", missingGeom));
                    // This partial result returns with no value set, carrying only the reason, the
                    // diagnostic and the sources.
                    return result;
                }

                // 겹치는 공간이 있으면 면적을 합산할 수 없습니다.
                var overlaps = new JArray();
                // Each unordered pair is tested once: it counts as overlapping when either
                // centroid lies inside the other's first boundary polygon.
                for (int a = 0; a < members.Count; a++)
                {
                    for (int b = a + 1; b < members.Count; b++)
                    {
                        var ca = SpatialGeometry.Centroid(members[a].Boundary[0]);
                        var cb = SpatialGeometry.Centroid(members[b].Boundary[0]);
                        if (SpatialGeometry.PointInPolygon(ca.X, ca.Y, members[b].Boundary[0])
                            || SpatialGeometry.PointInPolygon(cb.X, cb.Y, members[a].Boundary[0]))
                            overlaps.Add(new JObject { ["a"] = members[a].Key, ["b"] = members[b].Key });
                    }
                }

                // Reject non-finite barrier geometry or thickness before spatial predicates.
                foreach (var m in members)
                    foreach (var polyNan in m.Boundary)
                        if (!SpatialGeometry.AllFinite(polyNan))
                            throw new SpatialInputException("공간 " + m.Key + " 경계에 비정상 좌표가 있습니다.");

                // Floor-kind barriers are left out of the perimeter check, and null entries are
                // dropped.
                var barriers = (snapshot.Barriers ?? new List<BarrierSegment>())
                    .Where(b => b != null && !string.Equals(b.Kind, "floor", StringComparison.OrdinalIgnoreCase)).ToList();
                // Endpoints and thickness must be finite before they feed distances and bands; a
                // failure throws, and the catch below turns it into a Missing result.
                foreach (var bNan in barriers)
                    if (!SpatialGeometry.AllFinite(bNan.Start, bNan.End) || !SpatialGeometry.IsFinite(bNan.Thickness))
                        throw new SpatialInputException("경계 " + bNan.Key + " 좌표·두께가 비정상입니다.");
                // The thickest barrier, but at least 0.15: thicknesses 0.1 and 0.2 give 0.2, all
                // at 0.1 give 0.15, and no barriers give 0.3.
                double maxT = barriers.Count == 0 ? DefaultThickness : Math.Max(0.15, barriers.Max(b => b.Thickness));
                // Half the thickest wall plus tolerance, e.g. 0.2 / 2 + 0.05 = 0.15; it serves
                // both as the opening adjacency distance and as the door band width.
                double interiorReach = maxT / 2.0 + tol;
                var memberKeys = new HashSet<string>(members.Select(m => m.Key));
                var fireDoors = new List<OpeningGeometry>();
                var holes = new List<OpeningGeometry>();
                var conflictDoorKeys = new List<string>();
                // Openings are sorted into confirmed fire doors and holes, and only those on the
                // compartment boundary are kept.
                if (snapshot.Openings != null)
                    foreach (var o in snapshot.Openings)
                    {
                        if (o == null) continue;
                        // A null space key never matches, so such an opening falls through to the
                        // distance test.
                        bool fromMember = o.FromSpaceKey != null && memberKeys.Contains(o.FromSpaceKey);
                        bool toMember = o.ToSpaceKey != null && memberKeys.Contains(o.ToSpaceKey);
                        // 구획 내부 공간끼리를 잇는 개구부는 구획 경계가 아닙니다.
                        if (fromMember && toMember) continue;
                        bool adjacent = fromMember || toMember;
                        if (!adjacent)
                        {
                            // 소속 공간 키가 없는 개구부는 공간 경계선과의 거리로 인접 여부를 판정합니다.
                            double omx = (o.Start.X + o.End.X) / 2.0, omy = (o.Start.Y + o.End.Y) / 2.0;
                            bool hits = adjacent;
                            if (!hits)
                                foreach (var s in members)
                                    foreach (var poly in s.Boundary)
                                        if (poly != null && poly.Count >= 3 && SpatialGeometry.DistToPolygonEdge(omx, omy, poly) <= interiorReach)
                                        { hits = true; break; }
                            if (!hits) continue;
                        }
                        var fst = o.FireDoorStatus;
                        // Any status other than Confirmed makes the opening a hole, and Conflict
                        // openings are also remembered for the conflict diagnostic.
                        if (fst == FireStatus.Confirmed) fireDoors.Add(o);
                        else
                        {
                            holes.Add(o);
                            if (fst == FireStatus.Conflict) conflictDoorKeys.Add(o.Key);
                        }
                    }

                var gapsJson = new JArray();
                var barrierKeys = new HashSet<string>();
                var doorKeys = new HashSet<string>();
                var fireStatusByBarrier = new JObject();
                var excludedBarrierKeys = new List<string>();
                // Sample counters; each sample stands for one spacing of edge length in the
                // reported lengths.
                int exteriorSamples = 0;
                int gapSamples = 0;
                int holeSamples = 0;
                int conflictSamples = 0;
                int unratedSamples = 0;
                int negatedSamples = 0;
                int unknownScopeBarriers = 0;
                double calculatedArea = 0;

                foreach (var m in members)
                {
                    // Area is summed over all boundary polygons of each member, whatever the later
                    // boundary checks find.
                    calculatedArea += SpatialGeometry.RegionArea(m.Boundary);
                    // Other members are found by reference and are used to recognise shared
                    // interior edges.
                    var others = members.Where(o => o != m).ToList();
                    var perimeters = new List<BarrierSegment>();
                    foreach (var b in barriers)
                    {
                        // Barriers outside this member's vertical scope are skipped for it, and
                        // each excluded key is recorded only once across all members.
                        var scope = VerticalScope.Barrier(m, b, out _);
                        if (scope == Relevance.Excluded)
                        {
                            if (!excludedBarrierKeys.Contains(b.Key)) excludedBarrierKeys.Add(b.Key);
                            continue;
                        }
                        // 높이 정보가 없는 경계도 평가하되 결과는 추정 품질로 내립니다.
                        if (scope == Relevance.Unknown) unknownScopeBarriers++;
                        perimeters.Add(b);
                        // Keyed by barrier, so a barrier used by several members is written once
                        // per member with the same status.
                        fireStatusByBarrier[b.Key] = b.FireStatus.ToString();
                    }

                    foreach (var poly in m.Boundary)
                    {
                        // Degenerate rings with fewer than three points are ignored.
                        if (poly == null || poly.Count < 3) continue;
                        for (int i = 0, n = poly.Count; i < n; i++)
                        {
                            var a = poly[i];
                            // The modulo wraps the last vertex back to the first so the closing
                            // edge is checked.
                            var b = poly[(i + 1) % n];
                            double segLen = SpatialGeometry.Dist(a, b);
                            // Zero-length edges are skipped to avoid dividing by zero when
                            // building the unit direction.
                            if (segLen < 1e-9) continue;
                            double ux = (b.X - a.X) / segLen, uy = (b.Y - a.Y) / segLen;
                            // Right-hand normal of the edge; it is flipped when a point 0.01 along
                            // it falls inside the member, so it always points outward. Edge
                            // (0,0)→(1,0) gives u=(1,0) and n=(0,-1).
                            double nx = uy, ny = -ux;
                            var mid = SpatialGeometry.P((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                            if (SpatialGeometry.PointInRegion(mid.X + nx * 0.01, mid.Y + ny * 0.01, m.Boundary))
                            {
                                nx = -nx; ny = -ny;
                            }

                            // Edge length 1.0 with spacing 0.05 gives 20 cells, with samples at
                            // cell centres t = 0.025, 0.075, … 0.975.
                            int cells = Math.Max(1, (int)Math.Ceiling(segLen / sample));
                            string curKind = null;
                            string curKey = null;
                            int curRun = -1;
                            // The extra iteration c == cells takes no sample; it only flushes any
                            // run still open at the edge end.
                            for (int c = 0; c <= cells; c++)
                            {
                                bool terminal = c == cells;
                                string kind = null;
                                string bkey = null;
                                double t = (c + 0.5) / cells;
                                double px = a.X + ux * segLen * t;
                                double py = a.Y + uy * segLen * t;
                                // 다른 구성 공간과 맞닿은 내부 경계는 검사하지 않습니다.
                                if (!terminal && !IsInterior(px, py, nx, ny, others, maxT, tol))
                                {
                                    exteriorSamples++;
                                    Classify(px, py, perimeters, fireDoors, holes, tol, interiorReach, barrierKeys, doorKeys, out kind, out bkey);
                                    // Hole samples are counted, but their kind is cleared so they
                                    // do not form gap segments; holes are reported from the hole
                                    // list instead.
                                    if (kind == "hole") { holeSamples++; kind = null; }
                                    else if (kind == "unrated_barrier") unratedSamples++;
                                    else if (kind == "negated_barrier") negatedSamples++;
                                    else if (kind == "conflicting_barrier") conflictSamples++;
                                    else if (kind == "no_barrier") gapSamples++;
                                }
                                // 같은 종류·같은 경계로 이어진 샘플은 하나의 틈 구간으로 묶습니다.
                                if (kind == curKind && bkey == curKey) continue;
                                if (curKind != null)
                                {
                                    // With 20 cells, a run starting at c=3 and ending at c=7 spans
                                    // t 0.15–0.35, giving a length of 0.2 × edge length.
                                    double t0 = Math.Max(0, (double)curRun / cells);
                                    double t1 = Math.Min(1, (double)c / cells);
                                    var ps = SpatialGeometry.P(a.X + ux * segLen * t0, a.Y + uy * segLen * t0);
                                    var pe = SpatialGeometry.P(a.X + ux * segLen * t1, a.Y + uy * segLen * t1);
                                    var j = SpatialGeometry.SegmentJson(ps, pe);
                                    j["length"] = Math.Round(segLen * (t1 - t0), 4);
                                    j["kind"] = curKind;
                                    j["space_key"] = m.Key;
                                    if (curKey != null) j["barrier_key"] = curKey;
                                    gapsJson.Add(j);
                                }
                                // The finished run is cleared, and a new one starts at this sample
                                // only when it is itself a gap kind.
                                curKind = null;
                                curKey = null;
                                curRun = -1;
                                if (kind != null)
                                {
                                    curKind = kind;
                                    curKey = bkey;
                                    curRun = c;
                                }
                            }
                        }
                    }
                }

                // Only barriers and doors that actually covered a sample become sources.
                foreach (var bk in barrierKeys) result.AddSource(bk);
                foreach (var dk in doorKeys) result.AddSource(dk);

                var holesJson = new JArray();
                // Every boundary hole is listed and sourced, even if no sample landed in its band.
                foreach (var h in holes)
                {
                    result.AddSource(h.Key);
                    holesJson.Add(new JObject
                    {
                        ["key"] = h.Key,
                        ["kind"] = h.Kind,
                        ["width"] = Math.Round(h.Width, 4),
                        ["fire_status"] = h.FireDoorStatus.ToString(),
                        ["from_space_key"] = h.FromSpaceKey,
                        ["to_space_key"] = h.ToSpaceKey,
                        ["segment"] = SpatialGeometry.SegmentJson(h.Start, h.End),
                    });
                }

                // Any adjacent non-confirmed opening prevents closure, even when every sample is
                // otherwise covered.
                bool closed = gapsJson.Count == 0 && holes.Count == 0;
                bool hasConflict = conflictSamples > 0 || conflictDoorKeys.Count > 0;
                // The summed area is reported even when the boundary is open; quality and reasons
                // carry the doubt.
                result.Value = Math.Round(calculatedArea, 6);
                result.ErrorBound = 0;
                result.Quality = closed ? BIMChecker.Core.Measures.MeasurementQuality.Validated : BIMChecker.Core.Measures.MeasurementQuality.Estimated;
                if (!closed)
                {
                    result.AddReason("MissingRelation");
                    if (gapSamples > 0)
                        result.Diagnostics.Add($"경계 틈: 방화 경계로 덮이지 않은 구간 약 {gapSamples * sample:0.##}m (샘플 {gapSamples}개).");
                    if (unratedSamples > 0)
                        result.Diagnostics.Add($"방화 성능 미확인 경계: 검증 플래그 없이 등급 문자열만 있거나 속성이 없는 구간 약 {unratedSamples * sample:0.##}m.");
                    if (negatedSamples > 0)
                        result.Diagnostics.Add($"방화 성능 부정 경계(IsFireBarrier=false 또는 등급 0/없음) 구간 약 {negatedSamples * sample:0.##}m.");
                    if (conflictSamples > 0)
                        result.Diagnostics.Add($"방화 속성 충돌 경계(false 와 양의 등급, 또는 true 와 부정 등급) 구간 약 {conflictSamples * sample:0.##}m.");
                    if (holes.Count > 0)
                        result.Diagnostics.Add($"검증된 방화문이 아닌 개구부 {holes.Count}개가 구획 경계에 있습니다: {string.Join(", ", holes.Select(h => h.Key))}");
                    result.Diagnostics.Add("경계 누락으로 구획 면적을 확정할 수 없습니다(수동 확인 필요).");
                }
                else
                {
                    result.Diagnostics.Add($"구획 경계 폐합 확인: 외곽 샘플 {exteriorSamples}개 모두 검증된 방화 경계·방화문으로 덮임, 면적 {calculatedArea:0.###}m².");
                }
                // Conflicts replace the Validated or Estimated quality directly. The overlap and
                // unknown-scope adjustments after it go through Downgrade, so this order matters.
                if (hasConflict)
                {
                    result.Quality = BIMChecker.Core.Measures.MeasurementQuality.Conflicting;
                    result.AddReason("ValueConflict");
                    // Lists conflicting door keys together with the barrier keys of conflicting
                    // gap segments, with duplicates removed.
                    result.Diagnostics.Add("방화 속성이 충돌하는 경계·문이 있어 보류합니다: "
                        + string.Join(", ", conflictDoorKeys.Concat(gapsJson
                            .Where(g => (string)g["kind"] == "conflicting_barrier")
                            .Select(g => (string)g["barrier_key"] ?? "")).Distinct()));
                }
                if (overlaps.Count > 0)
                {
                    SpatialInputs.Downgrade(result, BIMChecker.Core.Measures.MeasurementQuality.Missing);
                    result.AddReason("MissingGeometry");
                    result.Diagnostics.Add($"겹치는 공간 {overlaps.Count}쌍이 있어 면적 합산을 확정할 수 없습니다.");
                }
                if (unknownScopeBarriers > 0)
                {
                    SpatialInputs.Downgrade(result, BIMChecker.Core.Measures.MeasurementQuality.Estimated);
                    result.AddReason("EstimatedValue");
                    result.Diagnostics.Add($"층·높이 소속이 불명한 경계 {unknownScopeBarriers}건을 포함했습니다(레벨 키 또는 높이 구간 필요).");
                }

                // Barriers and openings are passed as Required inputs and spaces as Supporting.
                SpatialInputs.Apply(result, snapshot, "Barriers", InputRequirement.Required, null);
                SpatialInputs.Apply(result, snapshot, "Openings", InputRequirement.Required, null);
                SpatialInputs.Apply(result, snapshot, "Spaces", InputRequirement.Supporting, null);
                result.Evidence["closed"] = closed;
                result.Evidence["area"] = Math.Round(calculatedArea, 4);
                result.Evidence["gaps"] = gapsJson;
                result.Evidence["holes"] = holesJson;
                result.Evidence["space_keys"] = new JArray(keys);
                result.Evidence["barrier_keys"] = new JArray(barrierKeys);
                result.Evidence["fire_door_keys"] = new JArray(doorKeys);
                result.Evidence["barrier_fire_status"] = fireStatusByBarrier;
                result.Evidence["excluded_barrier_keys"] = new JArray(excludedBarrierKeys);
                result.Evidence["overlapping_spaces"] = overlaps;
                result.Evidence["exterior_length"] = Math.Round(exteriorSamples * sample, 3);
                // Gap length counts uncovered, unrated, negated and conflicting samples; hole
                // samples are reported separately.
                result.Evidence["gap_length"] = Math.Round((gapSamples + unratedSamples + negatedSamples + conflictSamples) * sample, 3);
                result.Evidence["hole_length"] = Math.Round(holeSamples * sample, 3);
                result.Evidence["sample_spacing"] = sample;
                // Twice the tolerance plus one spacing: tol 0.05 and spacing 0.05 give 0.15.
                result.Evidence["min_detectable_gap"] = Math.Round(2 * tol + sample, 4);
                result.Diagnostics.Add($"경계 틈 탐지 보장 길이 {2 * tol + sample:0.###}m (스냅 허용오차 {tol:0.###}m, 샘플 간격 {sample:0.###}m). 이보다 좁은 틈은 이음으로 봅니다.");
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including the non-finite input checks above, returns a Missing
                // result that carries the exception message.
                return SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, "m2",
                    "CalculationError", "구획 계산 중 오류: " + ex.Message);
            }
        }

        /// <summary>경계 점이 다른 구성 공간과 맞닿은 구획 내부 경계인지 판정합니다.</summary>
        private static bool IsInterior(double px, double py, double nx, double ny, List<SpaceGeometry> others, double maxThickness, double snapTol)
        {
            // A single-space compartment has no shared edges, so every sample counts as exterior.
            if (others.Count == 0) return false;
            // Probe distances along the outward normal, chosen to reach a neighbour across a wall.
            // snapTol 0.1 and thickness 0.2 give 0.05, 0.15, 0.2 and 0.3.
            var offsets = new[] { snapTol * 0.5, snapTol + 0.05, maxThickness * 0.5 + snapTol, maxThickness + snapTol };
            foreach (var o in others)
            {
                // Only the neighbour's first polygon is probed.
                var poly = o.Boundary[0];
                if (SpatialGeometry.PointInPolygon(px, py, poly)) return true;
                foreach (var off in offsets)
                    if (SpatialGeometry.PointInPolygon(px + nx * off, py + ny * off, poly)) return true;
            }
            return false;
        }

        private static void Classify(double px, double py, List<BarrierSegment> barriers, List<OpeningGeometry> fireDoors,
            List<OpeningGeometry> holes, double snapTol, double doorTol,
            HashSet<string> coveredBarriers, HashSet<string> coveredDoors,
            out string kind, out string barrierKey)
        {
            // Null kind on return means covered. A confirmed fire door wins first, then a hole. A
            // confirmed barrier covers at once; otherwise the worst barrier status in range is
            // kept.
            kind = null;
            barrierKey = null;
            foreach (var d in fireDoors)
                if (SpatialGeometry.WithinBand(px, py, d.Start.X, d.Start.Y, d.End.X, d.End.Y, doorTol, snapTol))
                { coveredDoors.Add(d.Key); return; }
            foreach (var h in holes)
                if (SpatialGeometry.WithinBand(px, py, h.Start.X, h.Start.Y, h.End.X, h.End.Y, doorTol, snapTol))
                { kind = "hole"; return; }
            string rank = null, rankKey = null;
            int rankValue = 99;
            foreach (var b in barriers)
            {
                // Band half-width is half the wall thickness plus tolerance, e.g. 0.2 / 2 + 0.05 =
                // 0.15.
                if (SpatialGeometry.WithinBand(px, py, b.Start.X, b.Start.Y, b.End.X, b.End.Y, b.Thickness / 2.0 + snapTol, snapTol))
                {
                    var status = b.FireStatus;
                    if (status == FireStatus.Confirmed)
                    {
                        coveredBarriers.Add(b.Key);
                        return;
                    }
                    // Rank 0 (conflict) beats 1 (negated), which beats 2 (unrated); the strict
                    // comparison keeps the first barrier found among equal ranks.
                    int rr = status == FireStatus.Conflict ? 0 : status == FireStatus.Negated ? 1 : 2;
                    if (rr < rankValue)
                    {
                        rankValue = rr;
                        rankKey = b.Key;
                        rank = status == FireStatus.Conflict ? "conflicting_barrier" : status == FireStatus.Negated ? "negated_barrier" : "unrated_barrier";
                    }
                }
            }
            if (rank != null) { kind = rank; barrierKey = rankKey; return; }
            // No barrier, door or hole band contains the point.
            kind = "no_barrier";
        }
    }
}
