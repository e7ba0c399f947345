/*
 * Turns two captured area operands into a unitless ratio measurement, and refuses to compute
 * unless both sides agree on scope, snapshot, unit, convention and evidence. The checks run in a
 * fixed order, so the first failure decides the reason code: empty values, scope or snapshot
 * mismatch, non-m2 unit, convention or evidence gaps, conflicting quality, missing quality, then
 * numeric faults. Only when every check passes is the quotient returned, with its quality and
 * evidence taken from both operands.
 */
using Newtonsoft.Json.Linq;
using System.Linq;

namespace BIMChecker.Core.Measures {
    public static class ScopedRatio {
        public static Measurement Compute(string measureId, string scopeKey, string snapshotId,
            RatioOperand? numerator, RatioOperand? denominator, string numeratorConvention, string denominatorConvention) {
            // A null operand or a null Value gives EmptyValue before any scope check, so a missing
            // number is never reported as a scope problem.
            if (numerator is null || denominator is null || numerator.Value is null || denominator.Value is null) return Missing(measureId, scopeKey, "EmptyValue");
            // The scope key and snapshot id must be non-blank and must match on both operands
            // exactly, since plain string equality is case-sensitive.
            if (string.IsNullOrWhiteSpace(scopeKey) || string.IsNullOrWhiteSpace(snapshotId) ||
                numerator.ScopeKey != scopeKey || denominator.ScopeKey != scopeKey || numerator.SnapshotId != snapshotId || denominator.SnapshotId != snapshotId) return Missing(measureId, scopeKey, "ScopeIncomplete");
            // No unit conversion is attempted, so any unit other than m2 on either side fails,
            // even one that could be converted.
            if (numerator.Unit != "m2" || denominator.Unit != "m2") return Missing(measureId, scopeKey, "UnitMismatch");
            // Each operand's convention must equal the convention the caller expects for that
            // side, and both operands must carry evidence text; these gaps reuse the
            // ScopeIncomplete code.
            if (string.IsNullOrWhiteSpace(numeratorConvention) || string.IsNullOrWhiteSpace(denominatorConvention) ||
                numerator.Convention != numeratorConvention || denominator.Convention != denominatorConvention ||
                string.IsNullOrWhiteSpace(numerator.Evidence) || string.IsNullOrWhiteSpace(denominator.Evidence)) return Missing(measureId, scopeKey, "ScopeIncomplete");
            // Conflicting is checked before Missing and wins over it; the result is still a
            // missing measurement, but its Quality is set to Conflicting so callers can tell it
            // apart.
            if (numerator.Quality == MeasurementQuality.Conflicting || denominator.Quality == MeasurementQuality.Conflicting) { var conflict = Missing(measureId, scopeKey, "ValueConflict"); conflict.Quality = MeasurementQuality.Conflicting; return conflict; }
            if (numerator.Quality == MeasurementQuality.Missing || denominator.Quality == MeasurementQuality.Missing) return Missing(measureId, scopeKey, "EmptyValue");
            var top = numerator.Value.Value; var bottom = denominator.Value.Value;
            // A zero numerator is allowed and gives a ratio of 0, but the denominator must be
            // strictly positive; the quotient check catches overflow, such as 1e308 divided by
            // 1e-10.
            if (double.IsNaN(top) || double.IsInfinity(top) || double.IsNaN(bottom) || double.IsInfinity(bottom) ||
                top < 0 || bottom <= 0 || double.IsInfinity(top / bottom)) return Missing(measureId, scopeKey, "CalculationError");
            // The result is Estimated if either side is anything other than Validated, such as
            // Estimated.
            var estimated = numerator.Quality != MeasurementQuality.Validated || denominator.Quality != MeasurementQuality.Validated;
            // The value is the plain quotient, so 30 m2 over 120 m2 gives 0.25. Element keys from
            // both sides are joined without duplicates.
            return new Measurement {
                MeasureId = measureId, SubjectKey = scopeKey, ScopeKey = scopeKey, SnapshotId = snapshotId, Value = top / bottom, Unit = "ratio", Source = MeasurementSource.Relation,
                Quality = estimated ? MeasurementQuality.Estimated : MeasurementQuality.Validated,
                Reasons = estimated ? new System.Collections.Generic.List<string> { "EstimatedValue" } : new System.Collections.Generic.List<string>(),
                CalculatorId = "scoped_area_ratio", CalculatorVersion = "1.0",
                SourceElementKeys = numerator.ElementKeys.Concat(denominator.ElementKeys).Distinct().ToList(),
                Evidence = new JObject { ["numerator"] = JObject.FromObject(numerator), ["denominator"] = JObject.FromObject(denominator), ["ratio_scale"] = "1.0 = 100%" }
            };
        }
        private static Measurement Missing(string measureId, string scopeKey, string code) => Measurement.Missing(measureId, scopeKey, code);
    }
}
