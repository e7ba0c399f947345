/*
 * Counts places where MEP runs cross wall-type barriers in plan without a matching protection
 * device, and returns the count with evidence and a quality rating. It first checks and filters
 * the snapshot. It then tests every run segment against every non-floor barrier and sorts each hit
 * as a crossing, a touch, a barrier-end meeting or a collinear overlap. Hits excluded by height
 * are dropped. Hits close together on the same run are merged, and only crossings of barriers
 * whose fire status is Confirmed are kept. Each remaining crossing is matched to nearby protection
 * devices and given a status, and the Candidate count becomes the result value. Any exception,
 * including the input checks that throw, is turned into a Missing result with a CalculationError
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using BIMChecker.Core.Extract;

namespace BIMChecker.Core.Spatial
{
    /// <summary>S-06: 경계를 가로지르는 설비 경로 중 보호 장치가 없는 관통부 수.</summary>
    public static class PenetrationCalculator
    {
        /// <summary>
        /// Calculator id, version and measure id are stamped on every result, including the Missing
        /// results returned on early exits and in the catch block.
        /// </summary>
        public const string CalculatorId = "S-06.Penetration";
        public const string Version = "1.2";
        public const string MeasureId = "spatial.unprotected_penetration_count";
        /// <summary>
        /// Used when the caller passes a tolerance that is zero, negative or not finite.
        /// </summary>
        public const double DefaultMatchTolerance = 0.5;

        /// <summary>
        /// One plan-view intersection of a single run segment with one barrier. It is mutable so
        /// that merging can add the keys of duplicate barriers and a conflict flag to the crossing
        /// that is kept.
        /// </summary>
        private sealed class Crossing
        {
            public MepRunGeometry Run;
            public BarrierSegment Barrier;
            public double X, Y;
            public CrossingKind Kind;
            public Relevance Height;
            public string HeightNote = "";
            /// <summary>
            /// Keys of other barriers whose crossings were merged into this one; they also count as
            /// valid hosts when a device is matched.
            /// </summary>
            public List<string> DuplicateBarrierKeys = new List<string>();
            /// <summary>
            /// Set when a merged barrier's fire status differs from the kept one; this forces the
            /// status to Conflict.
            /// </summary>
            public bool DuplicateConflict;
            public FireStatus Fire;
        }

        /// <param name="matchTolerance">교차점·폴리라인 끝점과 보호 장치 배치점의 최대 거리(m).</param>
        /// <param name="runKeys">설비 경로 필터(null/빈 컬렉션 = 전체).</param>
        /// <param name="barrierKeys">경계 요소 필터(null/빈 컬렉션 = 전체).</param>
        public static SpatialResult Compute(SpatialSnapshot snapshot, GridSpec spec, double matchTolerance = DefaultMatchTolerance,
            IEnumerable<string> runKeys = null, IEnumerable<string> barrierKeys = null)
        {
            // A null spec is replaced by a default one so that BoundaryTolerance can be read
            // below.
            spec = spec ?? new GridSpec();
            // Null or empty keys are dropped. If nothing is left, the empty set filters nothing,
            // just like null, because the filters at the run and barrier selection test Count ==
            // 0.
            var runFilter = runKeys == null ? null : new HashSet<string>(runKeys.Where(k => !string.IsNullOrEmpty(k)));
            var barrierFilter = barrierKeys == null ? null : new HashSet<string>(barrierKeys.Where(k => !string.IsNullOrEmpty(k)));
            // Computed before the try block so that the catch handler can use it. With a run
            // filter, the subject is the joined run keys; otherwise it is the snapshot id, or
            // empty if there is no snapshot.
            string subject = runFilter != null && runFilter.Count > 0
                ? string.Join(",", runFilter)
                : (snapshot?.SnapshotId ?? string.Empty);
            try
            {
                if (snapshot == null || snapshot.MepRuns == null || snapshot.MepRuns.Count == 0)
                    return SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, "count", "MissingGeometry", "설비 경로(MepRun) 형상이 없습니다.");
                if (snapshot.Barriers == null || snapshot.Barriers.Count == 0)
                    return SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, "count", "MissingGeometry", "경계 요소(Barrier) 형상이 없습니다.");
                // For example, a tolerance of -1 or NaN becomes 0.5 m.
                if (matchTolerance <= 0 || !SpatialGeometry.IsFinite(matchTolerance)) matchTolerance = DefaultMatchTolerance;

                var res = new SpatialResult { MeasureId = MeasureId, SubjectKey = subject, Unit = "count", CalculatorId = CalculatorId, CalculatorVersion = Version, Source = BIMChecker.Core.Measures.MeasurementSource.Relation };
                // Runs need at least two polyline points to form a segment; null runs and null
                // polylines are skipped.
                var runs = snapshot.MepRuns.Where(r => r?.Polyline != null && r.Polyline.Count >= 2 && (runFilter == null || runFilter.Count == 0 || runFilter.Contains(r.Key))).ToList();
                // Floor barriers are left out because the test only looks at intersections in the
                // XY plane.
                var barriers = snapshot.Barriers.Where(b => b != null && (barrierFilter == null || barrierFilter.Count == 0 || barrierFilter.Contains(b.Key)) && !string.Equals(b.Kind, "floor", StringComparison.OrdinalIgnoreCase)).ToList();

                // 입력 유효성 검사: NaN 좌표는 모든 교차 검사에서 false라 조용히 누락/음성으로 간다
                foreach (var r in runs)
                    if (!SpatialGeometry.AllFinite(r.Polyline) || !SpatialGeometry.IsFinite(r.BottomHeight) || !SpatialGeometry.IsFinite(r.Diameter))
                        throw new SpatialInputException("설비 경로 " + r.Key + " 좌표·높이·지름이 비정상입니다.");
                // A SpatialInputException thrown here is caught at the end and becomes a
                // CalculationError result, not a partial count.
                foreach (var b in barriers)
                    if (!SpatialGeometry.AllFinite(new[] { b.Start, b.End }) || !SpatialGeometry.IsFinite(b.Thickness))
                        throw new SpatialInputException("경계 " + b.Key + " 좌표·두께가 비정상입니다.");

                // Counted over the whole snapshot barrier list, so floors outside the barrier
                // filter are included in this diagnostic.
                int floorSkipped = (snapshot.Barriers ?? new List<BarrierSegment>()).Count(b => b != null && string.Equals(b.Kind, "floor", StringComparison.OrdinalIgnoreCase));
                if (floorSkipped > 0) res.Diagnostics.Add(string.Format("바닥(floor) 경계 {0}개는 평면 교차 검사에서 제외했습니다.", floorSkipped));

                // Reached when filtering or the two-point rule removes everything. The result
                // still carries the relation source and units but gets no count or evidence.
                if (runs.Count == 0 || barriers.Count == 0)
                {
                    res.AddReason("MissingGeometry");
                    res.Diagnostics.Add("검사할 설비 경로 또는 경계 요소가 없습니다(폴리라인 2점 미만 또는 필터 불일치).");
                    return res;
                }

                // Protection coordinates are checked only after the early exits, so a bad device
                // location matters only when there is something to test.
                var protections = (snapshot.Protections ?? new List<ProtectionDevice>()).Where(p => p != null).ToList();
                foreach (var p in protections)
                    if (!SpatialGeometry.AllFinite(new[] { p.Location })) throw new SpatialInputException("보호 장치 " + p.Key + " 좌표가 비정상입니다.");
                // The endpoint tolerance is at least 1 cm, even when the spec's boundary tolerance
                // is smaller.
                double endTol = Math.Max(spec.BoundaryTolerance, 0.01);

                var crossings = new List<Crossing>();
                var uncertainArr = new JArray();
                var collinearArr = new JArray();
                int unrated = 0, negatedCross = 0, conflictCross = 0;
                int heightExcluded = 0;
                foreach (var r in runs)
                {
                    // A polyline with n points gives n-1 segments. The first and last segment are
                    // flagged because only there can a run endpoint count as a touch.
                    for (int i = 0; i < r.Polyline.Count - 1; i++)
                    {
                        var p1 = r.Polyline[i]; var p2 = r.Polyline[i + 1];
                        bool isFirstSeg = (i == 0);
                        bool isLastSeg = (i == r.Polyline.Count - 2);
                        foreach (var b in barriers)
                        {
                            // The barrier's half thickness widens the tolerance. For example, a
                            // 0.3 m wall gives max(0.01, 0.15) = 0.15 m.
                            double tol = Math.Max(endTol, b.Thickness / 2);
                            double ix, iy;
                            var rel = SpatialGeometry.Relate(p1.X, p1.Y, p2.X, p2.Y, b.Start.X, b.Start.Y, b.End.X, b.End.Y, tol, out ix, out iy);
                            if (rel == SegmentRelation.None) continue;
                            if (rel == SegmentRelation.Collinear)
                            {
                                // 공선 겹침 = 교차가 아님(경로가 경계를 따라 지나감) → 별도 기록 후 건너뜀
                                collinearArr.Add(new JObject { ["run_key"] = r.Key, ["barrier_key"] = b.Key, ["point"] = SpatialGeometry.PointJson(ix, iy), ["note"] = "경로가 경계와 평행·공선으로 겹침(매립 배관 가능): 관통 아님, 수동 확인" });
                                continue;
                            }

                            // Cross stays Cross, and AtSecondEnd (meeting at the barrier's end)
                            // becomes BarrierEnd. Any other relation counts as Touch only if the
                            // point is within tol of the run's own start on the first segment or
                            // the run's own end on the last segment. A point at an inner polyline
                            // vertex counts as Cross.
                            CrossingKind kind;
                            if (rel == SegmentRelation.Cross) kind = CrossingKind.Cross;
                            else if (rel == SegmentRelation.AtSecondEnd) kind = CrossingKind.BarrierEnd;
                            else kind = (isFirstSeg && SpatialGeometry.Dist(p1.X, p1.Y, ix, iy) <= tol + 1e-9 ||
                                         isLastSeg && SpatialGeometry.Dist(p2.X, p2.Y, ix, iy) <= tol + 1e-9)
                                        ? CrossingKind.Touch : CrossingKind.Cross;

                            var fire = b.FireStatus;
                            string heightNote;
                            // An Excluded height result drops the hit before it is counted in any
                            // fire-status tally.
                            var hr = VerticalScope.RunCrossesBarrierHeight(r, b, out heightNote);
                            if (hr == Relevance.Excluded) { heightExcluded++; continue; }   // 천장 아래 경로 등 → 후보 아님

                            // These tallies include every Cross hit before merging and before the
                            // Confirmed filter, so they count crossings that never become
                            // candidates.
                            if (kind == CrossingKind.Cross)
                            {
                                if (fire == FireStatus.Negated) negatedCross++;
                                else if (fire == FireStatus.Conflict) conflictCross++;
                                else if (fire == FireStatus.Unknown) unrated++;
                            }
                            crossings.Add(new Crossing { Run = r, Barrier = b, X = ix, Y = iy, Kind = kind, Height = hr, HeightNote = heightNote, Fire = fire });
                        }
                    }
                }

                // 같은 지점 근접 중복 경계 병합(띄어 둔 두 면의 벽을 병합하지 않음). 방화 속성이 서로 다르면 충돌로 표시한다.
                var merged = new List<Crossing>();
                // Sorting puts Confirmed barriers first within each run and kind, so the crossing
                // kept for a group is a Confirmed one when any is. A later hit is merged into the
                // first kept crossing on the same run object and of the same kind within max
                // thickness + endTol. For example, two 0.2 m walls with hits 0.15 m apart and
                // endTol 0.01 give a 0.21 m limit, so the hits merge.
                foreach (var c in crossings.OrderBy(c => c.Run.Key).ThenBy(c => c.Kind).ThenBy(c => c.Fire == FireStatus.Confirmed ? 0 : 1))
                {
                    var dup = merged.FirstOrDefault(m => ReferenceEquals(m.Run, c.Run) && m.Kind == c.Kind && SpatialGeometry.Dist(m.X, m.Y, c.X, c.Y) <= Math.Max(m.Barrier.Thickness, c.Barrier.Thickness) + endTol);
                    if (dup == null) merged.Add(c);
                    else
                    {
                        dup.DuplicateBarrierKeys.Add(c.Barrier.Key);
                        // Only the kept crossing is marked as a conflict; the barrier keys merged
                        // into it are kept in its DuplicateBarrierKeys list.
                        if (dup.Fire != c.Fire) dup.DuplicateConflict = true;
                    }
                }
                // Crossings of Negated, Conflict or Unknown barriers are dropped here; they were
                // already counted earlier for diagnostics.
                merged = merged.Where(m => m.Fire == FireStatus.Confirmed).ToList();

                var relations = new JArray();
                int cand = 0, comply = 0, missingAttr = 0, conflict = 0, unverified = 0;
                int touchCount = 0, barrierEndCount = 0, dupCount = 0, heightUnknown = 0;
                var deviceUse = new Dictionary<string, int>();
                foreach (var c in merged)
                {
                    var r = c.Run; var b = c.Barrier;
                    // Touch and barrier-end hits are recorded as uncertain and add sources, but
                    // they never count toward the total or the candidates.
                    if (c.Kind != CrossingKind.Cross)
                    {
                        if (c.Kind == CrossingKind.Touch) touchCount++; else barrierEndCount++;
                        uncertainArr.Add(new JObject
                        {
                            ["run_key"] = r.Key, ["barrier_key"] = b.Key,
                            ["point"] = SpatialGeometry.PointJson(c.X, c.Y), ["kind"] = c.Kind.ToString(),
                            ["note"] = c.Kind == CrossingKind.Touch
                                ? "경로 끝점이 경계에 닿음(접함): 관통인지 연결부인지 불명"
                                : "경계 끝점(벽 끝·모서리)에서 만남: 관통 위치 불명",
                            ["duplicate_barrier_keys"] = new JArray(c.DuplicateBarrierKeys)
                        });
                        res.AddSource(r.Key); res.AddSource(b.Key);
                        continue;
                    }
                    if (c.Height == Relevance.Unknown) heightUnknown++;
                    if (c.DuplicateBarrierKeys.Count > 0) dupCount++;

                    // Every device within matchTolerance of the crossing point matches. deviceUse
                    // counts how many crossings each device key matched, so one device can serve
                    // several crossings.
                    var nearby = protections.Where(p => SpatialGeometry.Dist(p.Location.X, p.Location.Y, c.X, c.Y) <= matchTolerance).ToList();
                    foreach (var p in nearby) deviceUse[p.Key] = deviceUse.TryGetValue(p.Key, out int u) ? u + 1 : 1;

                    PenetrationStatus status; string note;
                    var allBarrierKeys = new List<string> { b.Key }; allBarrierKeys.AddRange(c.DuplicateBarrierKeys);
                    // Status order: a duplicate fire conflict, then no device (Candidate), then
                    // several devices (Conflict), then checks on the single device.
                    if (c.DuplicateConflict) { status = PenetrationStatus.Conflict; note = "같은 지점의 중복 경계 방화 상태가 서로 다름"; }
                    else if (nearby.Count == 0) { status = PenetrationStatus.Candidate; note = "보호 장치 없음"; }
                    else if (nearby.Count > 1) { status = PenetrationStatus.Conflict; note = string.Format("보호 장치 {0}개 매칭", nearby.Count); }
                    else
                    {
                        var dev = nearby[0];
                        // An empty host key on the device places no limit. A non-empty one must
                        // name the crossing's barrier or one of its merged duplicates.
                        bool hostMismatch = !string.IsNullOrEmpty(dev.HostBarrierKey) && !allBarrierKeys.Contains(dev.HostBarrierKey);
                        bool runMismatch = !string.IsNullOrEmpty(dev.HostRunKey) && dev.HostRunKey != r.Key;
                        var devFire = dev.RatingStatus;
                        if (hostMismatch || runMismatch) { status = PenetrationStatus.Conflict; note = hostMismatch ? "장치 HostBarrierKey(" + dev.HostBarrierKey + ") 가 다른 경계를 가리킴" : "장치 HostRunKey(" + dev.HostRunKey + ") 가 다른 경로를 가리킴"; }
                        else if (devFire == FireStatus.Conflict) { status = PenetrationStatus.Conflict; note = "보호 장치 등급 속성 충돌"; }
                        else if (devFire == FireStatus.Confirmed) { status = PenetrationStatus.Confirmed; note = "보호 장치 확인(검수된 등급)"; }
                        else if (FireAttributes.ClassifyRating(dev.FireRating) == RatingClass.Positive) { status = PenetrationStatus.RatingUnverified; note = "보호 장치 등급 문자열 있음, 검수(IsVerified) 없음"; }
                        else { status = PenetrationStatus.AttributeMissing; note = "보호 장치 FireRating 누락 또는 부정값"; }
                    }

                    // The default case counts every Conflict status, whatever its cause.
                    switch (status)
                    {
                        case PenetrationStatus.Candidate: cand++; break;
                        case PenetrationStatus.Confirmed: comply++; break;
                        case PenetrationStatus.AttributeMissing: missingAttr++; break;
                        case PenetrationStatus.RatingUnverified: unverified++; break;
                        default: conflict++; break;
                    }
                    res.AddSource(r.Key);
                    foreach (var k in allBarrierKeys) res.AddSource(k);
                    foreach (var p in nearby) res.AddSource(p.Key);

                    relations.Add(new JObject
                    {
                        ["run_key"] = r.Key, ["barrier_key"] = b.Key,
                        ["duplicate_barrier_keys"] = new JArray(c.DuplicateBarrierKeys),
                        ["point"] = SpatialGeometry.PointJson(c.X, c.Y),
                        ["status"] = status.ToString(), ["crossing_kind"] = c.Kind.ToString(),
                        ["device_keys"] = new JArray(nearby.Select(p => p.Key)), ["note"] = note,
                        ["barrier_fire_rating"] = b.FireRating, ["barrier_fire_status"] = b.FireStatus.ToString(),
                        ["height_relevance"] = c.Height.ToString(), ["height_note"] = c.HeightNote,
                        ["run_system"] = r.System, ["run_bottom_height"] = r.BottomHeight
                    });
                }

                // Devices matched by more than one crossing are only reported. Devices matched by
                // no crossing go into the evidence as unmatched.
                var multiMatched = deviceUse.Where(kv => kv.Value > 1).Select(kv => kv.Key).ToList();
                var unmatchedDevices = protections.Where(p => !deviceUse.ContainsKey(p.Key)).Select(p => p.Key).ToList();
                // The total covers only Cross-kind crossings of Confirmed barriers that passed the
                // height check.
                int total = cand + comply + missingAttr + conflict + unverified;
                // Only unprotected candidates make up the value; confirmed, unverified, missing
                // and conflict statuses are reported in the evidence.
                res.Value = cand;
                res.ErrorBound = 0;
                res.Quality = BIMChecker.Core.Measures.MeasurementQuality.Validated;

                // Conflicts take priority over missing or unverified attributes when setting
                // quality. The Estimated downgrades below are added apart from this choice.
                if (conflict > 0 || conflictCross > 0) { res.Quality = BIMChecker.Core.Measures.MeasurementQuality.Conflicting; res.AddReason("ValueConflict"); res.Diagnostics.Add(string.Format("보호 장치 관계 충돌 {0}건, 방화 속성 충돌 경계 교차 {1}건.", conflict, conflictCross)); }
                else if (missingAttr > 0 || unverified > 0) { res.Quality = BIMChecker.Core.Measures.MeasurementQuality.Missing; res.AddReason("EmptyValue"); if (missingAttr > 0) res.Diagnostics.Add(string.Format("보호 장치 속성 누락 {0}건(FireRating 없음 또는 부정값).", missingAttr)); if (unverified > 0) res.Diagnostics.Add(string.Format("보호 장치 등급 미검수 {0}건(IsVerified 필요): 확정 보류.", unverified)); }
                // Unknown-rated barrier crossings were dropped at the Confirmed filter, so the
                // reported count may be too low.
                if (unrated > 0) { SpatialInputs.Downgrade(res, BIMChecker.Core.Measures.MeasurementQuality.Estimated); res.AddReason("EstimatedValue"); res.Diagnostics.Add(string.Format("방화 성능 미확인 경계와의 교차 {0}건은 후보에서 제외했으므로 미보호 관통 수가 실제보다 적을 수 있습니다.", unrated)); }
                if (heightUnknown > 0) { SpatialInputs.Downgrade(res, BIMChecker.Core.Measures.MeasurementQuality.Estimated); res.AddReason("EstimatedValue"); res.Diagnostics.Add(string.Format("경계 높이 구간이 불명한 교차 {0}건을 후보로 포함했습니다(XY 교차만 확인).", heightUnknown)); }
                if (touchCount + barrierEndCount > 0) { SpatialInputs.Downgrade(res, BIMChecker.Core.Measures.MeasurementQuality.Estimated); res.AddReason("EstimatedValue"); res.Diagnostics.Add(string.Format("관통 여부가 불명한 접함 {0}건·벽 끝 {1}건은 후보로 승격하지 않고 별도 기록했습니다(수동 확인).", touchCount, barrierEndCount)); }
                if (dupCount > 0) res.Diagnostics.Add(string.Format("같은 지점의 중복 경계 {0}건을 하나의 후보로 합쳤습니다.", dupCount));
                if (collinearArr.Count > 0) res.Diagnostics.Add(string.Format("경계와 평행·공선인 경로 {0}건은 관통으로 보지 않았습니다(매립 배관 가능, 수동 확인).", collinearArr.Count));
                if (multiMatched.Count > 0) res.Diagnostics.Add(string.Format("여러 관통 후보에 매칭된 장치 {0}개: {1}", multiMatched.Count, string.Join(", ", multiMatched)));

                res.Diagnostics.Add(string.Format("관통 후보 {0}건: 미보호 {1}, 확인 {2}, 속성누락 {3}, 등급미검수 {4}, 충돌 {5} (허용거리 {6:0.##}m). 높이 제외 {7}, 부정 경계 교차 {8}.",
                    total, cand, comply, missingAttr, unverified, conflict, matchTolerance, heightExcluded, negatedCross));
                // Each snapshot collection is recorded as a required input of this result.
                SpatialInputs.Apply(res, snapshot, "MepRuns", InputRequirement.Required);
                SpatialInputs.Apply(res, snapshot, "Barriers", InputRequirement.Required);
                SpatialInputs.Apply(res, snapshot, "Protections", InputRequirement.Required);
                // Relations hold one entry per counted crossing with its status, matched devices,
                // fire and height details. Uncertain and collinear hits are stored apart so they
                // can be checked by hand.
                res.Evidence["relations"] = relations;
                res.Evidence["uncertain_crossings"] = uncertainArr;
                res.Evidence["collinear_runs"] = collinearArr;
                res.Evidence["total_count"] = total;
                res.Evidence["candidate_count"] = cand;
                res.Evidence["confirmed_count"] = comply;
                res.Evidence["attribute_missing_count"] = missingAttr;
                res.Evidence["rating_unverified_count"] = unverified;
                res.Evidence["conflict_count"] = conflict;
                res.Evidence["touch_count"] = touchCount;
                res.Evidence["barrier_end_count"] = barrierEndCount;
                res.Evidence["duplicate_barrier_count"] = dupCount;
                res.Evidence["unrated_crossing_count"] = unrated;
                res.Evidence["negated_barrier_crossing_count"] = negatedCross;
                res.Evidence["barrier_conflict_crossing_count"] = conflictCross;
                res.Evidence["height_excluded_count"] = heightExcluded;
                res.Evidence["height_unknown_count"] = heightUnknown;
                res.Evidence["unmatched_device_keys"] = new JArray(unmatchedDevices);
                res.Evidence["multi_matched_device_keys"] = new JArray(multiMatched);
                // The tolerance stored here is the normalized value actually used for matching,
                // not the value the caller passed.
                res.Evidence["match_tolerance"] = matchTolerance;
                return res;
            }
            catch (Exception ex) { return SpatialResult.Missing(MeasureId, subject, CalculatorId, Version, "count", "CalculationError", "관통부 계산 중 오류: " + ex.Message); }
        }
    }
}
