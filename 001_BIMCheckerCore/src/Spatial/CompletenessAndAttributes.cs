/*
 * Decides whether each spatial input can be trusted and how far a result's quality must drop when
 * it can't. It also classifies opening fire ratings and decides which elements are vertically
 * relevant to a space. Completeness lives in snapshot.Inputs, keyed by the input constants, but a
 * null list on the snapshot overrides any declaration. Apply records the effective state, copies
 * extraction diagnostics and then lowers quality through Downgrade. FireAttributes checks negation
 * before the positive pattern. VerticalScope tries membership keys, then stated heights, then
 * geometry Z, and stops at the first test that decides.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using Newtonsoft.Json;

namespace BIMChecker.Core.Spatial
{
    /// <summary>
    /// 입력별 추출 완전성. <see cref="SpatialInputs.Declare"/> 로 완전성을 선언하지 않은
    /// 입력이나 일부 누락(= Partial) 입력은 Calculated 로 두지 않고 Estimated/Missing 으로 강등한다.
    /// </summary>
    public sealed class InputCompletenessEntry
    {
        /// <summary>
        /// StateOf and Apply read this value; when no entry exists, both treat the input as
        /// NotExtracted.
        /// </summary>
        [JsonProperty("State")] public InputState State { get; set; }
        [JsonProperty("Evidence")] public string Evidence { get; set; }
        /// <summary>
        /// Apply copies these into the result with an input-prefixed label and skips empty strings,
        /// even when State is Complete.
        /// </summary>
        [JsonProperty("Diagnostics")] public List<string> Diagnostics { get; set; } = new List<string>();
        /// <summary>
        /// A null or empty list means EntryOf returns this entry for any scope key. A non-empty
        /// list restricts it to the listed keys. Declare never fills this list.
        /// </summary>
        [JsonProperty("ScopeKeys")] public List<string> ScopeKeys { get; set; } = new List<string>();
    }

    public static class SpatialInputs
    {
        // 계약 입력 키.
        public const string Spaces = "Spaces";
        public const string Openings = "Openings";
        public const string Obstacles = "Obstacles";
        public const string Overheads = "Overheads";
        public const string Barriers = "Barriers";
        public const string Devices = "Devices";
        public const string MepRuns = "MepRuns";
        public const string Protections = "Protections";

        /// <summary>
        /// 입력의 현재 상태(계약: <see cref="InputState"/>). 추출·합성 어느 쪽이든 현재 상태는 오직 Inputs 사전에서만 읽는다.
        /// <c>List == null</c> 은 "미추출"이라는 <b>읽기 규약</b>이다 — 그 자체가 데이터 마련이 아니다.
        /// 완전성이 선언됐어도 목록이 null 이면 <c>NotExtracted</c> 로 본다.
        /// </summary>
        public static InputState StateOf(SpatialSnapshot snapshot, string input, string scopeKey = null)
        {
            // The null-list check runs before the entry lookup, so a Complete declaration cannot
            // make a missing list count as extracted.
            if (ListIsNull(snapshot, input)) return InputState.NotExtracted;
            var e = EntryOf(snapshot, input, scopeKey);
            return e?.State ?? InputState.NotExtracted;
        }

        /// <summary>입력 목록이 null 인지(미추출)를 입력 키별로 알려 준다.</summary>
        public static bool ListIsNull(SpatialSnapshot snapshot, string input)
        {
            // A null snapshot counts as every list missing.
            if (snapshot == null) return true;
            switch (input)
            {
                case Spaces: return snapshot.Spaces == null;
                case Openings: return snapshot.Openings == null;
                case Obstacles: return snapshot.Obstacles == null;
                case Overheads: return snapshot.Overheads == null;
                case Barriers: return snapshot.Barriers == null;
                case Devices: return snapshot.Devices == null;
                case MepRuns: return snapshot.MepRuns == null;
                case Protections: return snapshot.Protections == null;
                // Unknown keys never count as a null list, so for them the result depends on the
                // declared entry alone; an undeclared unknown key still ends as NotExtracted.
                default: return false;
            }
        }

        /// <summary>공간/범위별 완전성 항목(없으면 null).</summary>
        public static InputCompletenessEntry EntryOf(SpatialSnapshot snapshot, string input, string scopeKey = null)
        {
            // Returns null when there is no dictionary, the key is absent, or a null entry is
            // stored.
            if (snapshot?.Inputs == null || !snapshot.Inputs.TryGetValue(input, out var e) || e == null)
                return null;
            // The scope filter only applies when both the caller and the entry name scopes. For
            // example, ScopeKeys ["A"] with scopeKey "B" returns null (so the input is
            // NotExtracted), while scopeKey null returns the entry.
            if (!string.IsNullOrEmpty(scopeKey) && e.ScopeKeys != null && e.ScopeKeys.Count > 0
                && !e.ScopeKeys.Contains(scopeKey))
                return null;
            return e;
        }

        /// <summary>
        /// 입력 완전성을 명시적으로 선언한다(Null = "검수 완료 0건"과 "추출 안 함"을 가른다).
        /// </summary>
        public static void Declare(SpatialSnapshot snapshot, string input, InputState state,
                                   string evidence = null, IEnumerable<string> diagnostics = null)
        {
            // The dictionary is created on first use with ordinal comparison, so input keys are
            // case-sensitive.
            if (snapshot.Inputs == null)
                snapshot.Inputs = new Dictionary<string, InputCompletenessEntry>(StringComparer.Ordinal);
            // Each call replaces any earlier entry for the key, including its ScopeKeys, so the
            // new entry applies to every scope.
            var e = new InputCompletenessEntry { State = state, Evidence = evidence };
            if (diagnostics != null) e.Diagnostics.AddRange(diagnostics);
            snapshot.Inputs[input] = e;
        }

        /// <summary>
        /// Marks all eight keys Complete without touching the lists, so any list still null keeps
        /// reading as NotExtracted.
        /// </summary>
        public static void DeclareAllComplete(SpatialSnapshot snapshot,
            string evidence = "합성 픽스처: 모든 입력 완전")
        {
            foreach (var k in new[] { Spaces, Openings, Obstacles, Overheads, Barriers, Devices, MepRuns, Protections })
                Declare(snapshot, k, InputState.Complete, evidence);
        }

        /// <summary>
        /// 입력 상태에 따라 계산 결과의 품질을 강등해 적용하고, 이유·진단을 남긴다.
        /// 완전히 준비된 입력만 있으면 아무 일도 하지 않는다. 돌려주는 값은 "강등이 적용됐는지".
        /// </summary>
        public static bool Apply(SpatialResult result, SpatialSnapshot snapshot, string input,
                                 InputRequirement requirement, string scopeKey = null)
        {
            var entry = EntryOf(snapshot, input, scopeKey);
            var state = entry?.State ?? InputState.NotExtracted;

            // Same override rule as StateOf. A diagnostic is added only when a declaration is
            // actually being ignored.
            if (ListIsNull(snapshot, input))
            {
                // 목록이 null 이면 완전성 선언이 있어도 무시한다 — 두 신호가 충돌하면 미추출로 본다.
                if (state != InputState.NotExtracted)
                    result.Diagnostics.Add($"입력 {input} 목록이 null 이라 완전성 선언({state})을 무시하고 미추출로 봅니다.");
                state = InputState.NotExtracted;
            }
            // The evidence key lowercases the input name; for example, "MepRuns" is written as
            // "input_mepruns".
            result.Evidence["input_" + input.ToLowerInvariant()] = state.ToString();

            // This runs before the Complete early return, so extraction diagnostics appear even
            // when no downgrade happens.
            if (entry != null && entry.Diagnostics != null)
                foreach (var d in entry.Diagnostics)
                    if (!string.IsNullOrEmpty(d) && !result.Diagnostics.Contains(d))
                        result.Diagnostics.Add("추출 진단(" + input + "): " + d);

            if (state == InputState.Complete) return false;

            // Any state that is neither Complete nor NotExtracted gets the partial-missing
            // wording.
            var stateWord = state == InputState.NotExtracted ? "미추출 또는 완전성 미선언" : "일부 누락";

            // Only a Required input that is NotExtracted yields Missing with MissingGeometry.
            // Partial inputs, or any other requirement level, yield Estimated with EstimatedValue.
            // For example, an optional input that was never extracted leaves the value as an
            // estimate.
            if (requirement == InputRequirement.Required && state == InputState.NotExtracted)
            {
                Downgrade(result, MeasurementQuality.Missing);
                result.AddReason("MissingGeometry");
                result.Diagnostics.Add($"필수 입력 {input} 이(가) {stateWord} 상태라 확정할 수 없습니다.");
            }
            else
            {
                Downgrade(result, MeasurementQuality.Estimated);
                result.AddReason("EstimatedValue");
                result.Diagnostics.Add(
                    $"입력 {input} 이(가) {stateWord} 상태라 값을 추정으로 둡니다(명시적 완전성 선언 필요).");
            }
            return true;
        }

        /// <summary>품질을 더 낮은 단계로만 내린다(이미 더 낮으면 유지). 충돌(Conflicting)은 절대 낮추지 않는다.</summary>
        public static void Downgrade(SpatialResult result, MeasurementQuality target)
        {
            // Conflicting is returned before ranking, so no target can replace it.
            if (result.Quality == MeasurementQuality.Conflicting) return;
            // Validated ranks 3 and Estimated ranks 2. Missing and every other value share rank 1,
            // so a target of Estimated leaves a Missing result unchanged, while a target of
            // Missing lowers an Estimated one.
            int Rank(MeasurementQuality q)
            {
                switch (q)
                {
                    case MeasurementQuality.Validated: return 3;
                    case MeasurementQuality.Estimated: return 2;
                    default: return 1;
                }
            }
            // The comparison is strict, so a target of equal rank changes nothing.
            if (Rank(target) < Rank(result.Quality)) result.Quality = target;
        }
    }

    /// <summary>
    /// 개구부 방화 성능 분류. "0h"/"0" 은 성능 표지가 없는 부정으로 본다.
    /// </summary>
    public static class FireAttributes
    {
        // 명시적 부정/부재 표지(부분 일치가 아니라 전체 일치) — 긍정 판정보다 먼저 본다.
        private static readonly string[] NegatedTokens =
        {
            "0", "0h", "0hr", "0시간", "0분", "없음", "무", "해당없음", "해당 없음", "미적용",
            "none", "no", "n/a", "na", "-", "false", "비내화", "비방화", "미검수"
        };
        /// <summary>
        /// Matched against the whole space-stripped string. It accepts a number with a time unit,
        /// the listed Korean and English labels, rei/ei/e followed by digits, fd with optional
        /// digits, or a bare integer without a leading zero. For example, "90" or "1.5h" is
        /// positive, but "1.5" with no unit is not.
        /// </summary>
        private static readonly Regex Positive = new Regex(
            @"^(?:(?:\d+(?:\.\d+)?)\s*(?:h|hr|hrs|시간|분|min)|갑종|을종|방화문|방화|내화|rei\s*\d+|ei\s*\d+|e\s*\d+|fire|fd\d*|[1-9]\d*)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>방화 속성 값이 실제 내화 등급을 표시하는지 분류한다.</summary>
        public static RatingClass ClassifyRating(string rating)
        {
            // Null, empty or whitespace-only input is Empty, not Negated.
            if (string.IsNullOrWhiteSpace(rating)) return RatingClass.Empty;
            var t = rating.Trim();
            // Tokens are compared to the trimmed text as whole strings ignoring case. "N/A"
            // matches, but "0 h" falls through to the zero-value test below.
            foreach (var n in NegatedTokens)
                if (string.Equals(t, n, StringComparison.OrdinalIgnoreCase))
                    return RatingClass.Negated;
            // 부정 수치: 0 으로만 된 값(단위 h / 시간 / 분 / min 은 붙어도 되고 없어도 된다)은 부정으로 본다.
            var tn = t.Replace(" ", "");
            // Spaces are removed first, so "0.0 시간" becomes "0.0시간" and is Negated, as is "00min".
            if (Regex.IsMatch(tn, @"^0+(?:\.0+)?\s*(?:h|hr|hrs|시간|분|min)?$", RegexOptions.IgnoreCase))
                return RatingClass.Negated;
            // Text that matches neither test, such as "1.5" or "class B", is Unrecognized rather
            // than Negated.
            if (!Positive.IsMatch(tn)) return RatingClass.Unrecognized;
            return RatingClass.Positive;
        }

        /// <summary>
        /// 등급 상태를 종합한다. verified 값(true/false/미입력)과 등급 분류로 4상태 중 하나: 확인/부정/충돌/알 수 없음.
        /// 부정 표지도 충돌로 본다.
        /// </summary>
        public static FireStatus Classify(bool? verified, string rating)
        {
            var rc = ClassifyRating(rating);
            if (verified == true)
            {
                // When verified is true, an Empty or Unrecognized rating still gives Confirmed;
                // only a Negated rating conflicts.
                if (rc != RatingClass.Negated) return FireStatus.Confirmed;
                return FireStatus.Conflict; // 검증됨(true)인데 등급 부재/부정
            }
            if (verified == false)
            {
                // When verified is false, every rating class except Positive gives Negated; a
                // Positive rating conflicts.
                if (rc != RatingClass.Positive) return FireStatus.Negated;
                return FireStatus.Conflict;
            }
            // Without a verified flag, even a Positive rating stays Unknown; only an explicit
            // negation decides.
            if (rc != RatingClass.Negated) return FireStatus.Unknown;
            return FireStatus.Negated;
        }

        /// <summary>상태 라벨(리포트/진단용).</summary>
        public static string Describe(FireStatus status)
        {
            switch (status)
            {
                case FireStatus.Confirmed: return "방화 성능 확인";
                case FireStatus.Negated: return "방화 성능 없음(부정)";
                case FireStatus.Conflict: return "방화 속성 충돌";
                default: return "방화 성능 미확인";
            }
        }
    }

    /// <summary>
    /// 수직 필터. 높이가 있는 장애물·부속 요소는 (1) 소속 공간/레벨 키,
    /// (2) 높이 구간 vs 보행 구간([바닥, 바닥+2.1m]), (3) 형상 Z 순서로 관련성을 판단한다.
    /// Z 가 없는 객체를 바닥 높이로 가정하지 않는다. 판단 근거(<c>note</c>)를 남긴다.
    /// </summary>
    public static class VerticalScope
    {
        /// <summary>
        /// The walking band runs from floor to floor plus 2.1. Ranges may reach up to 0.3 below the
        /// floor and still count. When a space has no UnboundedHeight, 3.0 stands in for its
        /// height.
        /// </summary>
        public const double WalkingBandHeight = 2.1;
        public const double FloorTolerance = 0.3;
        public const double DefaultSpaceHeight = 3.0;

        /// <summary>
        /// A space key on the element decides alone, even if the level matches. The level key is
        /// compared only when both the element and the space carry one. Otherwise the result is
        /// undecided.
        /// </summary>
        private static Relevance ByKeys(SpaceGeometry space, string spaceKey, string levelKey, out bool decided)
        {
            decided = true;
            if (!string.IsNullOrEmpty(spaceKey))
                return spaceKey == space.Key ? Relevance.Included : Relevance.Excluded;
            if (!string.IsNullOrEmpty(levelKey) && !string.IsNullOrEmpty(space.LevelKey))
                return levelKey == space.LevelKey ? Relevance.Included : Relevance.Excluded;
            decided = false;
            return Relevance.Unknown;
        }

        private static Relevance ByRange(double floor, double bandTop, double? bottom, double? top, out bool decided)
        {
            // Decided as soon as either bound is present.
            decided = bottom != null || top != null;
            if (!decided) return Relevance.Unknown;
            // 혼합 키(bottom 만 / top 만) 방어: 빠진 쪽은 무한대로 본다.
            double b = bottom ?? double.NegativeInfinity;
            double t = top ?? double.PositiveInfinity;
            // An inverted range is left undecided, so the caller falls back to geometry Z instead
            // of excluding the element.
            if (t < b) { decided = false; return Relevance.Unknown; } // 뒤집힌 구간(상단이 하단보다 낮음)은 구간 키가 아니다
            // For example, with floor 10 and bandTop 12.1, the range [9.8, 9.9] overlaps because
            // 9.9 ≥ 9.7, but [12.2, 13] is excluded because 12.2 > 12.1.
            bool overlap = b <= bandTop && t >= floor - FloorTolerance;
            return overlap ? Relevance.Included : Relevance.Excluded;
        }

        private static Relevance ByPointZ(double floor, double bandTop, IList<Pt> pts, out bool decided)
        {
            decided = false;
            if (pts == null || pts.Count == 0) return Relevance.Unknown;
            // Any point list decides, and Z values are taken as given, so Z = 0 counts as a real
            // height rather than unknown.
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var p in pts)
            {
                if (p.Z < lo) lo = p.Z;
                if (p.Z > hi) hi = p.Z;
            }
            decided = true;
            bool overlap = lo <= bandTop && hi >= floor - FloorTolerance;
            return overlap ? Relevance.Included : Relevance.Excluded;
        }

        /// <summary>장애물 1건의 공간 관련성과 판단 근거.</summary>
        public static Relevance Obstacle(SpaceGeometry space, ObstacleGeometry ob, out string note)
        {
            note = "";
            bool decided;
            var r1 = ByKeys(space, ob.SpaceKey, ob.LevelKey, out decided);
            if (decided) { note = r1 == Relevance.Excluded ? "다른 공간/레벨 소속" : "소속 키 일치"; return r1; }

            double floor = space.FloorElevation;
            double band = floor + WalkingBandHeight;
            // Obstacles are judged against the walking band only, not the full space height.
            var r2 = ByRange(floor, band, ob.BottomHeight, ob.TopHeight, out decided);
            if (decided)
            {
                note = r2 == Relevance.Excluded
                    ? $"높이 구간 [{(ob.BottomHeight == null ? "?" : ob.BottomHeight.Value.ToString("0.##"))}, {(ob.TopHeight == null ? "?" : ob.TopHeight.Value.ToString("0.##"))}] 이 보행 구간 밖"
                    : "높이 구간 겹침";
                return r2;
            }
            // Only reached when there are no usable keys and no usable height range.
            var r3 = ByPointZ(floor, band, ob.Footprint, out decided);
            if (decided)
            {
                note = r3 == Relevance.Excluded ? "형상 Z 가 보행 구간 밖" : "형상 Z 기준 포함";
                return r3;
            }
            note = "소속·높이 불명";
            return Relevance.Unknown;
        }

        /// <summary>기기·소화 장치 1건의 공간 관련성. 설치 높이(MountHeight)를 높이 구간으로 본다.</summary>
        public static Relevance Device(SpaceGeometry space, DevicePoint d, out string note)
        {
            note = "";
            bool decided;
            var r1 = ByKeys(space, d.SpaceKey, d.LevelKey, out decided);
            if (decided) { note = r1 == Relevance.Excluded ? "다른 공간/레벨 소속" : "소속 키 일치"; return r1; }

            double floor = space.FloorElevation;
            // The device band reaches 1.0 above the space top. For example, a space with floor 0
            // and no height gives a top of 4.0.
            double top = floor + (space.UnboundedHeight ?? DefaultSpaceHeight) + 1.0;
            if (d.MountHeight != null)
            {
                // The mount height is treated as a zero-length range at an elevation in the same
                // frame as FloorElevation. It is inclusive at both band ends.
                var r2 = ByRange(floor, top, d.MountHeight, d.MountHeight, out decided);
                if (decided) { note = r2 == Relevance.Excluded ? "설치 높이가 공간 높이 밖" : "설치 높이 일치"; return r2; }
            }
            // Used when there is no mount height, or when the range test did not decide.
            var r3 = ByPointZ(floor, top, new[] { d.Location }, out decided);
            if (decided)
            {
                note = r3 == Relevance.Excluded ? "위치 Z 가 공간 높이 밖" : "위치 Z 기준 포함";
                return r3;
            }
            note = "소속·높이 불명";
            return Relevance.Unknown;
        }

        /// <summary>돌출 요소 1건의 공간 관련성. 하부 높이가 공간 높이 범위 밖이면 제외한다.</summary>
        public static Relevance Overhead(SpaceGeometry space, OverheadGeometry oh, out string note)
        {
            note = "";
            bool decided;
            var r1 = ByKeys(space, oh.SpaceKey, oh.LevelKey, out decided);
            if (decided) { note = r1 == Relevance.Excluded ? "다른 공간/레벨 소속" : "소속 키 일치"; return r1; }

            double floor = space.FloorElevation;
            // The overhead band reaches 6.0 above the space top. This test never returns Unknown:
            // after the keys, the element is either Excluded or Included. For example, with floor
            // 0 and no height the ceiling is 9.0, so a bottom of 9.5 is excluded and a bottom of
            // -0.2 is included.
            double ceiling = floor + (space.UnboundedHeight ?? DefaultSpaceHeight) + 6.0;
            if (oh.BottomHeight < floor - FloorTolerance || oh.BottomHeight > ceiling)
            {
                note = "하부 높이가 공간 높이 범위 밖";
                return Relevance.Excluded;
            }
            note = "높이 범위 안";
            return Relevance.Included;
        }

        /// <summary>
        /// Barriers carry no space key, so only the level key can decide first. The height band is
        /// floor to floor plus space height, with no extra margin above.
        /// </summary>
        public static Relevance Barrier(SpaceGeometry space, BarrierSegment b, out string note)
        {
            note = "";
            bool decided;
            var r1 = ByKeys(space, null, b.LevelKey, out decided);
            if (decided)
            {
                note = r1 == Relevance.Excluded ? "다른 레벨 소속" : "레벨 키 일치";
                return r1;
            }
            double floor = space.FloorElevation;
            double top = floor + (space.UnboundedHeight ?? DefaultSpaceHeight);
            var r2 = ByRange(floor, top, b.BottomElevation, b.TopElevation, out decided);
            if (decided)
            {
                note = r2 == Relevance.Excluded ? "높이 구간이 공간 밖" : "높이 구간 겹침";
                return r2;
            }
            // The segment's two endpoints supply the Z range.
            var r3 = ByPointZ(floor, top, new[] { b.Start, b.End }, out decided);
            if (decided)
            {
                note = r3 == Relevance.Excluded ? "선분 Z 가 공간 높이 밖" : "선분 Z 기준 포함";
                return r3;
            }
            note = "소속·높이 불명";
            return Relevance.Unknown;
        }

        /// <summary>배관·덕트 경로가 경계의 높이 구간을 실제로 통과하는지(S-05 명시 기준값 판정용).</summary>
        public static Relevance RunCrossesBarrierHeight(MepRunGeometry run, BarrierSegment b, out string note)
        {
            note = "";
            // Matching level keys decide without any height test, but only when both the run and
            // the barrier carry one.
            if (!string.IsNullOrEmpty(run.LevelKey) && !string.IsNullOrEmpty(b.LevelKey))
            {
                bool sameLevel = run.LevelKey == b.LevelKey;
                note = sameLevel ? "레벨 키 일치" : "다른 레벨";
                return sameLevel ? Relevance.Included : Relevance.Excluded;
            }
            // With no barrier bounds the result is Unknown; there is no fallback to geometry.
            if (b.BottomElevation == null && b.TopElevation == null)
            {
                note = "경계 높이 구간 불명";
                return Relevance.Unknown;
            }
            double lo = b.BottomElevation ?? double.NegativeInfinity;
            double hi = b.TopElevation ?? double.PositiveInfinity;
            // The run spans its bottom height plus its diameter, with a negative diameter clamped
            // to 0. For example, a barrier over [3, ∞) and a run with bottom 2.8 and diameter 0.3
            // gives a run top of 3.1 ≥ 3, so the run crosses.
            double runTop = run.BottomHeight + Math.Max(run.Diameter, 0);
            bool crosses = run.BottomHeight <= hi && runTop >= lo;
            note = crosses ? "경로 높이가 경계 구간 안" : "경로 높이가 경계 구간 밖";
            return crosses ? Relevance.Included : Relevance.Excluded;
        }
    }
}
