/*
 * Produces firefighter-window measurements: a glass-size ratio against 0.9 m × 1 m, a sill-height
 * reference taken from the level, and condition facts counting panes by kind. Populate first
 * refreshes the pane-count facts. It then adds the sill reference only when an access-flag fact
 * exists and no sill measurement is present yet. ResolveGlassSize takes width and height through
 * ResolveForGlass. That helper prefers a user-confirmed value, then a single declared glass
 * dimension, then a single nominal window dimension. Resolve returns the same sill reference that
 * LevelReference builds for Populate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;

namespace BIMChecker.Core.Measures
{
    public static class FirefighterWindow
    {
        public const string AccessFlag = "window.firefighter_access";
        public const string GuardedBalconyFlag = "window.firefighter_guarded_balcony";
        public const string SillMeasure = "window.firefighter_sill_height";
        public const string PaneCount = "window.glass_pane_count";
        public const string FloatPaneCount = "window.glass_float_pane_count";
        public const string StrengthenedPaneCount = "window.glass_strengthened_pane_count";
        /// <summary>
        /// Tags the pane-count facts, so PaneFacts can remove the ones it added earlier and
        /// repeated Populate calls do not duplicate them.
        /// </summary>
        private const string FactCalculator = "firefighter_glass_pane_counts";

        // 유리 크기 — 소방관 진입창의 유리가 폭 0.9 m × 높이 1 m를 확보하는지.
        public const string GlassSizeMeasure = "window.firefighter_glass_size_ratio";
        public const string GlassWidth = "window.firefighter_glass_width";
        public const string GlassHeight = "window.firefighter_glass_height";
        public const double RequiredGlassWidth = 0.9;
        public const double RequiredGlassHeight = 1.0;

        /// <summary>유리 크기 비율 = min(폭 ÷ 0.9 m, 높이 ÷ 1 m). 1 이상이어야 유리 기준을 확보한 것.
        /// 폭/높이는 사용자 확인값, 선언된 유리 치수, 창호 명목 치수 순으로 취함. 식별되지 않으면 값 없음.</summary>
        public static Measurement ResolveGlassSize(MeasureRequest request, EvaluationContext context)
        {
            var result = Measurement.Missing(GlassSizeMeasure, request.Subject?.Key.ToString() ?? "project", "GlassSizeNotAvailable");
            result.Unit = "number"; result.Source = MeasurementSource.BuiltIn;
            result.CalculatorId = "firefighter_glass_size_ratio"; result.CalculatorVersion = "1.0"; result.SnapshotId = context.Model.SnapshotId;
            // A subject that is not a window gets the Missing result with no value.
            if (!(request.Subject is WindowInfo window)) return result;
            var wi = ResolveForGlass(GlassWidth, "window.width", window, context);
            var hi = ResolveForGlass(GlassHeight, "window.height", window, context);
            // A null item means no value was found at any of the three sources.
            if (wi.item == null || hi.item == null) return result;
            // An item that exists but has no value passes its own reasons through unchanged.
            foreach (var m in new[] { wi.item, hi.item })
                if (m.Value == null) { result.Reasons = new List<string>(m.Reasons); return result; }
            double width = wi.item.Value.Value, height = hi.item.Value.Value;
            if (!UnitConverter.IsFinite(width) || !UnitConverter.IsFinite(height) || width <= 0 || height <= 0) { result.Reasons = new List<string> { "GlassSizeInvalid" }; return result; }
            // The smaller ratio governs. For example, a 0.81 m × 1.2 m glass gives min(0.81/0.9,
            // 1.2/1.0) = min(0.9, 1.2) = 0.9, which is below 1, so the width falls short.
            result.Value = Math.Min(width / RequiredGlassWidth, height / RequiredGlassHeight);
            result.RawValue = result.Value; result.RawUnit = "number";
            bool auto = wi.usedNominal || hi.usedNominal;
            // The result counts as Validated only when both sides are user-confirmed; one
            // confirmed side alone still gives Estimated.
            bool confirmed = wi.item.Source == MeasurementSource.UserConfirmed && hi.item.Source == MeasurementSource.UserConfirmed;
            result.Quality = confirmed ? MeasurementQuality.Validated : MeasurementQuality.Estimated;
            if (confirmed) result.Source = MeasurementSource.UserConfirmed;
            result.Reasons = new List<string>();
            // The nominal-size reason takes precedence, so a nominal value on either side hides
            // the unconfirmed-semantics reason.
            if (auto) result.Reasons.Add("GlassSizeFromNominalWindowSize");
            else if (!confirmed) result.Reasons.Add("LegalMeasurementSemanticsUnconfirmed");
            result.SourceElementKeys.Add(window.Key.ToString());
            result.Evidence = new JObject { ["glass_width_m"] = width, ["glass_height_m"] = height,
                ["required_width_m"] = RequiredGlassWidth, ["required_height_m"] = RequiredGlassHeight,
                ["governing"] = width / RequiredGlassWidth <= height / RequiredGlassHeight ? "width" : "height",
                ["width_from_nominal_window"] = wi.usedNominal, ["height_from_nominal_window"] = hi.usedNominal,
                ["note"] = "유리 크기 기준 대비 비율(작은 쪽). 창호 명목 치수는 프레임을 포함하므로 유리 크기 확인 전 참고값입니다." };
            return result;
        }

        public static void Populate(WindowInfo window, string snapshot)
        {
            PaneFacts(window, snapshot);
            // A null ConditionFacts list counts as having no access flag. The existing-sill check
            // keeps repeated calls from adding a second sill measurement.
            if (!(window.ConditionFacts?.Any(f => f.MeasureId == AccessFlag) ?? false) || window.Dimensions.Any(d => d.MeasureId == SillMeasure)) return;
            window.Dimensions.Add(LevelReference(window, snapshot));
        }
        private static Measurement LevelReference(WindowInfo window, string snapshot)
        {
            // Only a single usable level-based sill height is adopted; zero or several candidates
            // leave the result Missing with its default reason.
            var candidates = window.Dimensions.Where(d => d.MeasureId == "window.sill_height" && d.Value.HasValue && d.Quality != MeasurementQuality.Missing).ToList();
            var result = Measurement.Missing(SillMeasure, window.Key.ToString(), "FinishedFloorSillHeightNotDeclared");
            result.Unit = "m"; result.Source = MeasurementSource.BuiltIn; result.CalculatorId = "firefighter_sill_level_reference"; result.CalculatorVersion = "1.0"; result.SnapshotId = snapshot;
            if (candidates.Count == 1) { result.Value = candidates[0].Value; result.RawValue = candidates[0].Value; result.RawUnit = "m"; result.Quality = MeasurementQuality.Estimated; result.SourceElementKeys.Add(window.Key.ToString()); result.Reasons = new List<string> { "FinishedFloorDatumUnconfirmed" }; result.Evidence = new JObject { ["source"] = "window.sill_height", ["note"] = "레벨 기준 창대 높이 참고값. 실내 마감바닥 기준 높이 확인 전 확정값이 아닙니다." }; }
            return result;
        }
        /// <summary>소방관 진입창의 창대 높이 참고값(레벨 기준)을 반환합니다.</summary>
        public static Measurement Resolve(MeasureRequest request, EvaluationContext context)
        {
            // Window subjects share LevelReference with Populate, so both paths give the same
            // value and reasons.
            if (request.Subject is WindowInfo window) return LevelReference(window, context.Model.SnapshotId);
            var result = Measurement.Missing(SillMeasure, request.Subject?.Key.ToString() ?? "project", "FinishedFloorSillHeightNotDeclared");
            result.Unit = "m"; result.CalculatorId = "firefighter_sill_level_reference"; result.CalculatorVersion = "1.0"; result.SnapshotId = context.Model.SnapshotId;
            return result;
        }
        private static void PaneFacts(WindowInfo window, string snapshot)
        {
            // Only facts from this calculator are removed, so other condition facts survive a
            // refresh.
            window.ConditionFacts?.RemoveAll(f => f.CalculatorId == FactCalculator);
            var data = window.FirefighterGlazing;
            // The gate matches the glazing resolver's count checks: no issues, declared count
            // equal to the pane list, and 1–3 panes. An Unknown kind or a null pane adds no facts
            // at all.
            if (data == null || data.Issues.Count > 0 || data.DeclaredPaneCount == null || data.DeclaredPaneCount != data.Panes.Count || data.Panes.Count < 1 || data.Panes.Count > 3 || data.Panes.Any(p => p == null || p.Kind == GlassPaneKind.Unknown)) return;
            // The list is created only once the data passes, so failing data leaves a null
            // ConditionFacts unchanged.
            window.ConditionFacts = window.ConditionFacts ?? new List<Measurement>();
            // 총 유리판 수, 일반판유리 수, 강화유리 계열(강화유리+열강화유리) 수.
            Add(window, snapshot, PaneCount, data.Panes.Count); Add(window, snapshot, FloatPaneCount, data.Panes.Count(p => p.Kind == GlassPaneKind.Float)); Add(window, snapshot, StrengthenedPaneCount, data.Panes.Count(p => p.Kind == GlassPaneKind.Tempered || p.Kind == GlassPaneKind.HeatStrengthened));
        }
        private static (Measurement item, bool usedNominal) ResolveForGlass(string declared, string nominal, WindowInfo window, EvaluationContext evaluation)
        {
            // This builds a temporary context whose package defines only the declared glass
            // measure, with metres as its canonical unit, for the user-confirmed lookup.
            var context = new EvaluationContext { Model = evaluation.Model, Project = evaluation.Project, Package = new RulePackage { Measures = { new MeasureDefinition { MeasureId = declared, CanonicalUnit = "m" } } } };
            var confirmed = DimensionValues.User(new MeasureRequest { Subject = window, MeasureId = declared }, context); if (confirmed != null) return (confirmed, false);
            // Conflicting declared values are skipped, and exactly one remaining value is
            // required.
            var values = window.Dimensions.Where(d => d.MeasureId == declared && d.Value.HasValue && d.Quality != MeasurementQuality.Missing && d.Quality != MeasurementQuality.Conflicting).ToList();
            if (values.Count == 1) return (values[0], false);
            var nominalValues = window.Dimensions.Where(d => d.MeasureId == nominal && d.Value.HasValue && d.Quality != MeasurementQuality.Missing).ToList();
            // usedNominal is true even when null is returned; callers stop on a null item first,
            // so the flag is ignored in that case.
            return (nominalValues.Count == 1 ? nominalValues[0] : null, true);
        }
        /// <summary>
        /// Each count is recorded as a Validated fact in "ea", tied to the window's own key.
        /// </summary>
        private static void Add(WindowInfo window, string snapshot, string id, int count) => window.ConditionFacts.Add(new Measurement { MeasureId = id, SubjectKey = window.Key.ToString(), SnapshotId = snapshot, Unit = "ea", Value = count, Quality = MeasurementQuality.Validated, Source = MeasurementSource.BuiltIn, CalculatorId = FactCalculator, CalculatorVersion = "1.0", SourceElementKeys = { window.Key.ToString() }, Evidence = new JObject { ["source"] = "declared individual glass panes" } });
    }
}
