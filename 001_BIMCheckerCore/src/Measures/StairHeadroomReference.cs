/*
 * Estimates stair headroom as the smallest vertical distance from sampled points on a stair's
 * walking faces up to the nearest overhead face above them. Calculate sorts the snapshot's finish
 * triangles into walking candidates and XY-overlapping obstacles, samples four points per
 * candidate, and asks HeightAt for each obstacle's height over each point. HasFiniteVertices and
 * IsLandingWithElevation are the shared filters for both stages. A failed precondition or an
 * oversized workload returns null rather than a measurement.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BIMChecker.Core.Measures;

public static class StairHeadroomReference {
    public static Measurement? Calculate(BIMChecker.Core.Extract.ExtractModel model,
        BIMChecker.Core.Extract.StairInfo stair) {
        var spatial = model.SpatialGeometry;
        // Walking Z and overhead Z must share one basis, so only geometry from the model's own
        // snapshot with absolute elevations is used.
        if (spatial == null || spatial.SnapshotId != model.SnapshotId || spatial.ElevationBasis != "absolute")
            return null;
        var triangles = spatial.FinishSurfaces;
        if (triangles == null) return null;

        var walkingTriangles = triangles
            .Where(f => f.Role == "stair_walk" && f.Key == stair.Key.ToString() && HasFiniteVertices(f))
            .ToList();
        // Landing faces whose three vertices all lie more than 1 mm below the declared walking
        // elevation, such as a landing's underside, are dropped as walking surfaces and reported
        // in evidence.
        var excludedLandings = walkingTriangles
            .Where(f => IsLandingWithElevation(f) && UnitConverter.IsFinite(f.WalkingElevation!.Value)
                && new[] { f.A, f.B, f.C }.All(p => p.Z < f.WalkingElevation.Value - 0.001))
            .ToList();
        var candidates = walkingTriangles.Except(excludedLandings).ToList();
        if (candidates.Count == 0 || candidates.Count > 10000) return null;
        // A landing face left among the candidates conflicts if its elevation is non-finite (such
        // faces never pass the exclusion filter) or if any vertex is more than 1 mm off that
        // elevation, for example 2 mm above it.
        if (candidates.Any(f => IsLandingWithElevation(f) && (!UnitConverter.IsFinite(f.WalkingElevation!.Value)
            || new[]{f.A,f.B,f.C}.Any(p => Math.Abs(p.Z - f.WalkingElevation.Value) > 0.001))))
            return new Measurement { MeasureId="stair.headroom", SubjectKey=stair.Key.ToString(), Unit="m",
                Quality=MeasurementQuality.Conflicting, Source=MeasurementSource.Geometry,
                SnapshotId=model.SnapshotId, CalculatorId="Stair.WalkingFaces.VerticalClearance.Reference",CalculatorVersion="1.2",
                Reasons={"StairLandingWalkingElevationConflict"},
                Evidence=new Newtonsoft.Json.Linq.JObject { ["note"]="계단참 표고와 상부 형상이 일치하지 않아 보행면을 확정할 수 없습니다." } };

        var samples = candidates.SelectMany(f => new[] { f.A, f.B, f.C }).ToList();
        var minX=samples.Min(p=>p.X); var maxX=samples.Max(p=>p.X); var minY=samples.Min(p=>p.Y); var maxY=samples.Max(p=>p.Y);
        // Only obstacles whose XY bounding box overlaps the candidates' XY box can lie above a
        // sample, so the rest are skipped before the pairwise loop.
        var obstacles = triangles.Where(f => new[] { "overhead", "stair_overhead", "stair_obstruction" }.Contains(f.Role)
            && HasFiniteVertices(f)
            && Math.Max(f.A.X, Math.Max(f.B.X, f.C.X)) >= minX && Math.Min(f.A.X, Math.Min(f.B.X, f.C.X)) <= maxX
            && Math.Max(f.A.Y, Math.Max(f.B.Y, f.C.Y)) >= minY && Math.Min(f.A.Y, Math.Min(f.B.Y, f.C.Y)) <= maxY).ToList();
        // Long arithmetic keeps this estimate from overflowing; for example 5,000 obstacles times
        // 1,001 candidates times 4 samples is 20,020,000, just over the cap, so the result is
        // null.
        if ((long)obstacles.Count * candidates.Count * 4L > 20000000L) return null;
        int total=0, hits=0, self=0; double? minClearance = null;
        var keys = new HashSet<string> { stair.Key.ToString() };
        // Each triangle is sampled at its centroid and at three points weighted 0.8 toward one
        // vertex, so every candidate gives four samples and total is never zero in the ratio
        // below.
        foreach (var tri in candidates) foreach (var w in new[]{new[]{0.33333333333333331,0.33333333333333331,0.33333333333333331},new[]{0.8,0.1,0.1},new[]{0.1,0.8,0.1},new[]{0.1,0.1,0.8}}) {
            var p = new BIMChecker.Core.Extract.Pt { X=tri.A.X*w[0]+tri.B.X*w[1]+tri.C.X*w[2],
                Y=tri.A.Y*w[0]+tri.B.Y*w[1]+tri.C.Y*w[2], Z=tri.A.Z*w[0]+tri.B.Z*w[1]+tri.C.Z*w[2] };
            total++;
            // HeightAt returns null outside a face's XY footprint, so only faces directly over the
            // point compete, and the lowest one more than 1 mm above it wins.
            var hit = obstacles.Select(o => new { Face=o, Z=HeightAt(o,p) }).Where(h => h.Z.HasValue && h.Z.Value > p.Z + 0.001).OrderBy(h => h.Z).FirstOrDefault();
            if (hit == null) continue;
            hits++;
            var clearance = hit.Z!.Value - p.Z;
            // A hit on the stair's own geometry within 5 cm counts as self contact, and any such
            // contact voids the value.
            if (hit.Face.Key == stair.Key.ToString() && clearance <= 0.05) self++;
            if (minClearance == null || clearance < minClearance) {
                minClearance = clearance;
                keys.Clear(); keys.Add(stair.Key.ToString()); keys.Add(hit.Face.Key);
            }
        }
        // Value is given only with no self contact and at least one hit; with no hits it is
        // Missing, since missing overhead is not taken as unlimited height.
        return new Measurement { MeasureId="stair.headroom", SubjectKey=stair.Key.ToString(), Value=self==0 && hits>0?minClearance:(double?)null,
            Unit="m", Source=MeasurementSource.Geometry, Quality=self>0?MeasurementQuality.Conflicting:(hits==0?MeasurementQuality.Missing:MeasurementQuality.Estimated),
            SnapshotId=model.SnapshotId, CalculatorId="Stair.WalkingFaces.VerticalClearance.Reference",CalculatorVersion="1.2",
            SourceElementKeys=keys.OrderBy(k=>k).ToList(), Reasons={self>0?"StairSelfGeometryNearContact":(hits==0?"StairOverheadNotDetected":"StairFinishAndSamplingUnconfirmed")},
            Evidence=new Newtonsoft.Json.Linq.JObject { ["sample_count"]=total, ["overhead_hit_count"]=hits, ["coverage_ratio"]=(double)hits/total,
                ["excluded_landing_face_count"]=excludedLandings.Count,
                ["excluded_landing_part_keys"]=new Newtonsoft.Json.Linq.JArray(excludedLandings.Select(f=>f.PartKey).Distinct()),
                ["landing_plane_tolerance_m"]=0.001,
                ["self_near_contact_count"]=self, ["raw_sample_minimum_m"]=hits>0?minClearance:null,
                ["self_contact_guard_m"]=0.05, ["note"]="디딤판·계단참 모델 표면에서 상부 면까지 수직거리의 표본 최소값. 미검출 구간은 무제한 높이로 대체하지 않음. 마감·좁은 장애물·미모델링 요소 확인 필요; 법정 최소높이 확정값 아님." } };
    }
    /// <summary>
    /// Solves barycentric weights for p in the triangle's XY projection, where d is twice the
    /// signed area, so vertical faces return null. Example: A(0,0,3), B(1,0,3), C(0,1,3) and
    /// p(0.2,0.2) give d=1, w1=0.6, w2=0.2, w3=0.2 and height 3.
    /// </summary>
    private static double? HeightAt(BIMChecker.Core.Spatial.FinishTriangle f, BIMChecker.Core.Extract.Pt p) {
        var d = (f.B.Y-f.C.Y)*(f.A.X-f.C.X)+(f.C.X-f.B.X)*(f.A.Y-f.C.Y);
        if (Math.Abs(d)<1e-12) return null;
        var w1 = ((f.B.Y-f.C.Y)*(p.X-f.C.X)+(f.C.X-f.B.X)*(p.Y-f.C.Y))/d;
        var w2 = ((f.C.Y-f.A.Y)*(p.X-f.C.X)+(f.A.X-f.C.X)*(p.Y-f.C.Y))/d;
        var w3 = 1-w1-w2;
        if (w1<-1e-9||w2<-1e-9||w3<-1e-9) return null;
        return w1*f.A.Z+w2*f.B.Z+w3*f.C.Z;
    }
    internal static bool HasFiniteVertices(BIMChecker.Core.Spatial.FinishTriangle f) => new[] { f.A, f.B, f.C }.All(p =>
        UnitConverter.IsFinite(p.X) && UnitConverter.IsFinite(p.Y) && UnitConverter.IsFinite(p.Z));
    internal static bool IsLandingWithElevation(BIMChecker.Core.Spatial.FinishTriangle f) => f.PartKind == "StairsLanding" && f.WalkingElevation.HasValue;
}
