using System;
using BIMChecker.Core.Measures;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Spatial
{
    /// <summary>
    /// 해상도 정밀도 정책. 기본 해상도로는 <b>끊김(차단)으로 판정하지 않는다</b>.
    /// 판정에 영향을 주는 결과(경로를 찾지 못해 해상도 탓일 수 있음 / 측정값이 기준값 경계에 걸림)만
    /// 해상도를 반으로 줄여 다시 계산한다. 재계산 횟수와 최소 해상도는 격자 설정을 따른다.
    /// </summary>
    public static class ResolutionPolicy
    {
        /// <summary>
        /// 계산기(<paramref name="compute"/>)를 정밀도를 올려 다시 부른다. 재계산이 예외/예상치 못한 null 을
        /// 넘겨도 <b>이전 결과를 돌려주고 이유를 진단에 남긴다</b>.
        /// 측정값이 <paramref name="threshold"/>(기준값, 예: 통과 폭 800mm) 경계에 걸리면
        /// 결과에 <c>BoundaryUncertain</c> 을 덧붙여 수동 확인으로 올린다.
        /// </summary>
        public static SpatialResult Refine(Func<double, SpatialResult> compute, GridSpec spec,
                                           double? threshold, double? tolerance)
        {
            // A null spec falls back to a default GridSpec, so callers may omit grid settings.
            spec = spec ?? new GridSpec();
            double res = spec.EffectiveResolution;
            // Tolerance is taken as a magnitude; a negative value widens the band the same as its
            // positive twin.
            double tol = Math.Abs(tolerance ?? 0);

            var refinements = new JArray();

            SpatialResult result;
            try
            {
                // A null from the first compute becomes a Missing result rather than a null
                // return, so later steps always have a result to annotate.
                result = compute(res) ?? SpatialResult.Missing("", "", "S-07.ResolutionPolicy", "1.0", "m",
                    "CalculationError", "계산기가 null 을 반환했습니다.");
            }
            catch (Exception ex)
            {
                // 첫 계산부터 실패하면 거짓 가능으로 내리지 말고 CalculationError.
                return SpatialResult.Missing("", "", "S-07.ResolutionPolicy", "1.0", "m",
                    "CalculationError", "정밀 재계산 중 오류: " + ex.Message);
            }
            // Sanitize runs before the boundary test so a NaN value cannot be compared against the
            // threshold.
            Sanitize(result);

            int refinementCount = 0;
            int failedRefinements = 0;
            bool onBoundary = IsOnBoundary(result, threshold, tol);
            refinements.Add(Entry(res, result, onBoundary));

            // 경계(측정 불확실)에 걸리면 한계까지 더 정밀하게 본다 — 판정은 확정하지 않고 확인 필요로 올린다.
            bool mayBeResolution = result.Value == null
                && result.Evidence["path_missing_may_be_resolution"]?.Type == JTokenType.Boolean
                    ? (bool)result.Evidence["path_missing_may_be_resolution"]
                    : false;

            // Refinement runs only while the value sits on the limit or a missing path is flagged
            // as possibly caused by grid size, and stops after MaxRefinements halvings.
            while ((onBoundary || mayBeResolution) && refinementCount < spec.MaxRefinements)
            {
                double finer = res / 2.0;
                // Halving stops once it would go below the minimum resolution; for example 0.1
                // with a floor of 0.05 allows one step to 0.05, then 0.025 breaks. The 1e-12 slack
                // keeps an exact hit on the floor from being rejected by rounding.
                if (finer < spec.MaxRefinementResolution - 1e-12) break;

                SpatialResult next;
                try
                {
                    next = compute(finer);
                }
                catch (Exception ex)
                {
                    // A failed refinement keeps the coarser result and stops refining, so one
                    // exception cannot discard a usable earlier value.
                    failedRefinements++;
                    result.Diagnostics.Add(
                        $"해상도 {finer:0.###}m 재계산 중 오류: {ex.Message}. 이전 해상도 결과를 유지합니다.");
                    break;
                }
                if (next == null)
                {
                    failedRefinements++;
                    result.Diagnostics.Add(
                        $"해상도 {finer:0.###}m 재계산이 null 을 돌려줘 이전 결과를 유지합니다.");
                    break;
                }
                // Each refined result is sanitized as well, so a non-finite value at a finer
                // resolution shows up here as a null Value.
                Sanitize(next);

                // 재계산이 값을 못 냈는데 이전 결과가 값이 있으면 이전 결과를 유지한다(정보 후퇴 방지).
                if (next.Value == null && result.Value != null)
                {
                    // A finer run that yields no value while the coarser one did counts as a
                    // failed refinement; its entry is logged but the coarser result is kept.
                    failedRefinements++;
                    refinements.Add(Entry(finer, next, false));
                    result.Diagnostics.Add(
                        $"해상도 {finer:0.###}m 재계산이 값을 내지 못해({string.Join(",", next.Reasons)}) "
                        + "이전 해상도 결과를 유지합니다.");
                    foreach (var d in next.Diagnostics)
                        if (!result.Diagnostics.Contains(d)) result.Diagnostics.Add("재계산 진단: " + d);
                    break;
                }

                // The finer result is accepted only past this point, so res always matches the
                // resolution that produced result.
                refinementCount++;
                res = finer;
                result = next;
                onBoundary = IsOnBoundary(result, threshold, tol);
                mayBeResolution = result.Value == null
                    && result.Evidence["path_missing_may_be_resolution"]?.Type == JTokenType.Boolean
                        ? (bool)result.Evidence["path_missing_may_be_resolution"]
                        : false;
                refinements.Add(Entry(res, result, onBoundary));
            }

            // A value still on the limit after all refinement is not decided either way; it is
            // flagged for manual checking.
            if (onBoundary)
            {
                result.AddReason("BoundaryUncertain");
                result.Diagnostics.Add(
                    $"측정값 {result.Value:0.###}{result.Unit} 이 기준 {threshold:0.###} ± (허용오차 {tol:0.###} + 오차상한 {result.ErrorBound ?? 0:0.###}) 경계에 걸쳐 있어 수동 확인 필요.");
            }
            if (refinementCount > 0)
            {
                result.Diagnostics.Add(
                    $"정밀 재계산 {refinementCount}회 수행(최종 해상도 {res:0.###}m).");
            }
            if (mayBeResolution)
            {
                // The may-be-resolution message is added only when even the finest resolution
                // found no value.
                if (result.Value == null)
                {
                    // 최대 정밀도에서도 못 찾았을 때만 이 메시지를 더한다(끊김으로 단정하지 않고 확인 요청).
                    result.Diagnostics.Add(
                        $"최대 정밀도({res:0.###}m)에서도 경로를 찾지 못했습니다. 단절로 볼 수 있으나 수동 확인이 필요합니다.");
                }
            }

            // The refinement trail includes the first computation, so there is always at least one
            // entry.
            result.Evidence["refinements"] = refinements;
            result.Evidence["refinement_count"] = refinementCount;
            result.Evidence["failed_refinement_count"] = failedRefinements;
            result.Evidence["boundary_uncertain"] = onBoundary;
            result.Evidence["final_resolution"] = Math.Round(res, 6);
            return result;
        }

        /// <summary>
        /// 계산 결과의 비정상 수치(NaN/Infinity)를 <b>결과로 내지 않는다</b>.
        /// NaN 이 value 로 들어가면 비교식이 모두 false 가 되어 Inconclusive/Info 로 통과하므로, 확인 불가(Missing)로 돌린다.
        /// </summary>
        public static void Sanitize(SpatialResult r)
        {
            if (r == null) return;
            // Value and error bound are checked separately; either one being non-finite voids
            // both.
            bool badValue = r.Value.HasValue && !SpatialGeometry.IsFinite(r.Value.Value);
            bool badErr = r.ErrorBound.HasValue && !SpatialGeometry.IsFinite(r.ErrorBound.Value);
            if (!badValue && !badErr) return;
            r.Diagnostics.Add(
                $"비정상 수치(값 {r.Value}, 오차 {r.ErrorBound})를 결과로 쓰지 않습니다.");
            r.Value = null;
            r.ErrorBound = null;
            // Marking the result Missing makes a non-finite number surface as unknown instead of
            // passing by failed comparisons.
            r.Quality = MeasurementQuality.Missing;
            r.AddReason("CalculationError");
        }

        /// <summary>측정값이 기준값 경계에 걸렸는지(오차 밴드 포함).</summary>
        public static bool IsOnBoundary(SpatialResult result, double? threshold, double tolerance)
        {
            if (result == null || threshold == null || result.Value == null) return false;
            if (!SpatialGeometry.IsFinite(threshold.Value) || !SpatialGeometry.IsFinite(result.Value.Value)) return false;
            // The band is tolerance plus the result's own error bound; for example, 800 with
            // tolerance 10 and error 25 counts 765 through 835 as on the limit.
            double band = Math.Abs(tolerance) + Math.Abs(result.ErrorBound ?? 0);
            // 1e-12 keeps a value exactly on the band edge inside it despite floating rounding.
            return Math.Abs(result.Value.Value - threshold.Value) <= band + 1e-12;
        }

        private static JObject Entry(double res, SpatialResult r, bool onBoundary)
        {
            return new JObject
            {
                ["resolution"] = Math.Round(res, 6),
                ["value"] = r.Value,
                ["error_bound"] = r.ErrorBound,
                ["quality"] = r.Quality.ToString(),
                ["on_boundary"] = onBoundary,
            };
        }
    }
}
