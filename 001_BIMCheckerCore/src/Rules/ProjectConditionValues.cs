/*
 * Returns a copy of the project conditions whose gross area comes from the measured building
 * snapshot. It builds a throwaway context with a one-measure package, tries the user-entered
 * dimension before the automatic one, and accepts the area only when it is validated, exact,
 * convertible to m2, finite and non-negative.
 */
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;

namespace BIMChecker.Core.Rules
{
    /// <summary>Conditions seed their visible gross-area value from the measured building snapshot.</summary>
    public static class ProjectConditionValues
    {
        public static ProjectContext ForEvaluation(ExtractModel model, ProjectContext project)
        {
            var view = project.Clone();
            var context = new EvaluationContext { Model = model, Project = project, Package = new RulePackage { Measures = { new MeasureDefinition { MeasureId = "building.gross_area", CanonicalUnit = "m2" } } } };
            var request = new MeasureRequest { MeasureId = "building.gross_area" };
            var measurement = DimensionValues.User(request, context) ?? DimensionValues.Automatic(request, context);
            // With no measurement at all, the clone keeps the saved gross area. If a measurement
            // exists but fails any check, the area is cleared to null.
            if (measurement == null) return view;
            view.GrossArea = null;
            if (measurement.Quality == MeasurementQuality.Validated && measurement.Value.HasValue && !measurement.LowerBound.HasValue && !measurement.UpperBound.HasValue && UnitConverter.TryConvert(measurement.Value.Value, measurement.Unit, "m2", out var area) && UnitConverter.IsFinite(area) && area >= 0d) { view.GrossArea = area; view.Approximate.Remove("gross_area"); }
            return view;
        }
    }
}
