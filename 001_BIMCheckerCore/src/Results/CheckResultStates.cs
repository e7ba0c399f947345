/*
 * Defines the state enums that a check result carries, plus string reason codes explaining them.
 * ReadinessSummary groups results by rule and DisplayStatus, and tallies reason codes only from
 * NoData and Error results.
 */
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;


namespace BIMChecker.Core.Results
{
    public enum Applicability { Applies, NotApplies, Unknown }

    public enum DataState { Complete, Missing, Estimated, Conflicting }

    public enum ExecutionState { Completed, Skipped, Error }

    /// <summary>
    /// Three orthogonal axes. Verdict = normative judgment;
    /// DisplayStatus = what the user sees; ReasonCodes = why.
    /// </summary>
    public enum Verdict { Pass, Fail, Undetermined, Manual }

    /// <summary>
    /// ReadinessSummary counts a rule as decided only when every one of its results is Pass or
    /// Fail.
    /// </summary>
    public enum DisplayStatus
    {
        Pass, Fail,
        Warning,      // present but measurement is indeterminate (estimate / boundary / invalid interval)
        NoData,       // data insufficiency -> Undetermined on the result layer
        Manual,       // user-confirmed
        /// <summary>
        /// A single NotApplicable result marks its whole rule as blocked in the readiness counts.
        /// </summary>
        NotApplicable,
        Error         // calculator failure
    }

    /// <summary>
    /// These are plain string constants. ReadinessSummary strips everything from the first '('
    /// before grouping, so a code can carry a parenthesized suffix. Only some of these codes get a
    /// remediation hint there.
    /// </summary>
    public static class ReasonCode
    {
        public const string ApplicabilityUnknown = "ApplicabilityUnknown";
        public const string ScopeIncomplete = "ScopeIncomplete";
        public const string LinkUnavailable = "LinkUnavailable";
        public const string NoRoom = "NoRoom";
        public const string NoMapping = "NoMapping";
        public const string EmptyValue = "EmptyValue";
        public const string MissingGeometry = "MissingGeometry";
        public const string MissingRelation = "MissingRelation";
        public const string MeaningMismatch = "MeaningMismatch";
        public const string UnitMismatch = "UnitMismatch";
        public const string ValueConflict = "ValueConflict";
        public const string AmbiguousParameter = "AmbiguousParameter";
        public const string EstimatedValue = "EstimatedValue";
        public const string BoundaryUncertain = "BoundaryUncertain";
        public const string InvalidMeasurementInterval = "InvalidMeasurementInterval";
        public const string RequiredElementAbsent = "RequiredElementAbsent";
        public const string RuleDefinitionError = "RuleDefinitionError";
        public const string CalculationError = "CalculationError";
    }
}
