/*
 * Computes three firefighter-window glazing measures from a window's declared individual glass
 * panes. The first is a utilization ratio for the whole assembly. The other two are the largest
 * thickness among float panes and among tempered or heat-strengthened panes. Resolve starts from a
 * Missing measurement and returns early with one reason at the first failed check: no data,
 * recorded issues, a bad pane count, or a bad pane kind or thickness. A successful value is marked
 * Estimated and keeps a reason saying material and scope are still unreviewed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;

namespace BIMChecker.Core.Measures
{
    /// <summary>
    /// Glazing data declared for one window, attached to the window and read by both Resolve here
    /// and the pane-count facts.
    /// </summary>
    public sealed class FirefighterGlazingData
    {
        /// <summary>
        /// Must equal Panes.Count before anything is computed; a null count never matches, because
        /// comparing a null int? with an int yields false.
        /// </summary>
        public int? DeclaredPaneCount { get; set; }
        public string TypeKey { get; set; } = "";
        public List<GlassPaneData> Panes { get; set; } = new List<GlassPaneData>();
        /// <summary>
        /// Any entry here makes Resolve return these strings as its reasons, with no value.
        /// </summary>
        public List<string> Issues { get; set; } = new List<string>();
    }

    public static class FirefighterGlazing
    {
        public const string AssemblyMeasure = "window.firefighter_glazing_utilization";
        public const string FloatMeasure = "window.firefighter_float_thickness";
        public const string StrengthenedMeasure = "window.firefighter_strengthened_thickness";
        public static Measurement Resolve(MeasureRequest request, EvaluationContext context)
        {
            var result = Measurement.Missing(request.MeasureId, request.Subject?.Key.ToString() ?? "project", "IndividualGlassPaneDataMissing");
            // The unit is "number" only for the assembly ratio; every other ID gets "m", including
            // an ID that is later rejected as unknown.
            result.Source = MeasurementSource.BuiltIn; result.CalculatorId = "firefighter_individual_glass_panes"; result.CalculatorVersion = "1.0"; result.Unit = request.MeasureId == AssemblyMeasure ? "number" : "m"; result.SnapshotId = context.Model.SnapshotId;
            var data = (request.Subject as WindowInfo)?.FirefighterGlazing;
            if (data == null) return result;
            // Evidence is attached before validation, so even failed results carry the serialized
            // glazing data.
            result.Evidence = new JObject { ["glazing"] = JObject.FromObject(data), ["note"] = "각 유리판/필름 검토용 계산. 소방관 진입창 대상·재료 증빙 별도 검수." };
            if (data.Issues.Count > 0) { result.Reasons = new List<string>(data.Issues); return result; }
            if (!(data.DeclaredPaneCount == data.Panes.Count && data.Panes.Count >= 1 && data.Panes.Count <= 3)) { result.Reasons = new List<string> { "GlassPaneCountMissingOrUnsupported" }; return result; }
            // Limit returns null for any kind other than float, tempered or heat-strengthened, so
            // such a pane fails here, as does a null, non-finite or non-positive thickness.
            if (data.Panes.Any(p => p == null || !Thickness(p.ThicknessMeters) || Limit(p.Kind) == null)) { result.Reasons = new List<string> { "GlassPaneKindOrThicknessMissing" }; return result; }
            double value;
            if (request.MeasureId == AssemblyMeasure)
            {
                if (data.Panes.Count < 2) { result.Reasons = new List<string> { "MultipleGlazingRequired" }; return result; }
                // This is the worst pane's thickness divided by its kind limit. For example, a 4
                // mm tempered pane gives 0.004 / 0.005 = 0.8, and a 5 mm float pane gives 0.005 /
                // 0.006 ≈ 0.83, so the value is 0.83.
                value = data.Panes.Max(p => p.ThicknessMeters.Value / Limit(p.Kind).Value);
                // Only triple glazing checks films. HasFilm must be declared; true needs a
                // positive finite film thickness, and false allows only a null or zero film. A
                // 0.0001 m film adds 0.0001 / 0.00005 = 2 to the maximum.
                if (data.Panes.Count == 3) foreach (var p in data.Panes)
                    { if (p.HasFilm == null || p.HasFilm == true && !Thickness(p.FilmThicknessMeters) || p.HasFilm == false && p.FilmThicknessMeters != null && p.FilmThicknessMeters != 0) { result.Reasons = new List<string> { "TripleGlazingFilmMissingOrConflicting" }; return result; } if (p.HasFilm == true) value = Math.Max(value, p.FilmThicknessMeters.Value / 0.00005); }
                result.Value = value;
            }
            else
            {
                if (request.MeasureId != FloatMeasure && request.MeasureId != StrengthenedMeasure) { result.Reasons = new List<string> { "UnknownGlassMeasure" }; return result; }
                Func<GlassPaneData, bool> match;
                if (request.MeasureId == FloatMeasure) match = p => p.Kind == GlassPaneKind.Float;
                else match = p => p.Kind == GlassPaneKind.Tempered || p.Kind == GlassPaneKind.HeatStrengthened;
                var matching = data.Panes.Where(match).ToList();
                if (matching.Count == 0) { result.Reasons = new List<string> { "RequestedGlassKindAbsent" }; return result; }
                // Tempered and heat-strengthened panes count together as the strengthened kind.
                result.Value = matching.Max(p => p.ThicknessMeters.Value);
            }
            // Value is always set on both branches that reach this point.
            if (!UnitConverter.IsFinite(result.Value.Value)) { result.Value = null; result.Reasons = new List<string> { "NonFiniteGlassCalculation" }; return result; }
            result.Quality = MeasurementQuality.Estimated;
            result.SourceElementKeys.Add(request.Subject.Key.ToString());
            result.Reasons = new List<string> { "GlassMaterialAndFirefighterScopeUnreviewed" };
            return result;
        }
        private static double? Limit(GlassPaneKind kind) => kind == GlassPaneKind.Tempered || kind == GlassPaneKind.HeatStrengthened ? 0.005 : kind == GlassPaneKind.Float ? 0.006 : (double?)null;
        /// <summary>
        /// This rejects null, NaN or infinite values, and zero or negative values.
        /// </summary>
        private static bool Thickness(double? value) => value.HasValue && UnitConverter.IsFinite(value.Value) && value > 0;
    }
}
