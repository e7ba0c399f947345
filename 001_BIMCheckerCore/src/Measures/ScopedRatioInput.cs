/*
 * Holds the inputs to a scoped ratio, where each operand carries its value together with the
 * scope, snapshot, unit, convention and evidence that ScopedRatio.Compute checks before it
 * divides.
 */
using System.Collections.Generic;

namespace BIMChecker.Core.Measures {
    /// <summary>One already-captured scoped metric. A missing value stays missing.</summary>
    public sealed class RatioOperand {
        public double? Value { get; set; }
        /// <summary>
        /// Defaults to m2, which is the only unit Compute accepts.
        /// </summary>
        public string Unit { get; set; } = "m2";
        public string ScopeKey { get; set; } = "";
        public string SnapshotId { get; set; } = "";
        public string Convention { get; set; } = "";
        public string Evidence { get; set; } = "";
        public List<string> ElementKeys { get; set; } = new List<string>();
        /// <summary>
        /// Defaults to Missing, so an operand whose quality is never set is rejected with
        /// EmptyValue even when Value is filled.
        /// </summary>
        public MeasurementQuality Quality { get; set; } = MeasurementQuality.Missing;
    }
    public sealed class ScopedRatioInput {
        public string MeasureId { get; set; } = "";
        public string ScopeKind { get; set; } = "";
        public string ScopeKey { get; set; } = "";
        public RatioOperand? Numerator { get; set; }
        public RatioOperand? Denominator { get; set; }
    }
}
