/*
 * Holds one rule evaluation with snake_case JSON names. The displayed status is not stored but
 * recomputed on every read from execution state, applicability, verdict and data state.
 * ProvisionalVerdict, measured values and evidence travel alongside the result but do not affect
 * the status.
 */
using System.Collections.Generic;
using BIMChecker.Core.Measures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Results
{
    /// <summary>
    /// A single evaluation of one rule against one element or one project-level check. The display status is
    /// derived from the execution state, applicability, data state and verdict.
    /// </summary>
    public sealed class CheckResult
    {
        [JsonProperty(PropertyName = "rule_id")] public string RuleId { get; set; } = string.Empty;
        [JsonProperty(PropertyName = "rule_version")] public int RuleVersion { get; set; } = 1;
        [JsonProperty(PropertyName = "applicability")] public Applicability Applicability { get; set; } = Applicability.Unknown;
        [JsonProperty(PropertyName = "data_state")] public DataState DataState { get; set; } = DataState.Missing;
        [JsonProperty(PropertyName = "verdict")] public Verdict Verdict { get; set; } = Verdict.Undetermined;
        [JsonProperty(PropertyName = "execution_state")] public ExecutionState ExecutionState { get; set; } = ExecutionState.Skipped;
        [JsonProperty(PropertyName = "reason_codes")] public List<string> ReasonCodes { get; set; } = new List<string>();
        [JsonProperty(PropertyName = "provisional_verdict")] public Verdict? ProvisionalVerdict { get; set; }
        /// <summary>
        /// Omitted from JSON when false.
        /// </summary>
        [JsonProperty(PropertyName = "preview", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Preview { get; set; }
        [JsonProperty(PropertyName = "scope_key")] public string ScopeKey { get; set; }
        [JsonProperty(PropertyName = "subject_key")] public string SubjectKey { get; set; }
        [JsonProperty(PropertyName = "element_ids")] public List<long> ElementIds { get; set; } = new List<long>();
        [JsonProperty(PropertyName = "level_name")] public string LevelName { get; set; }
        [JsonProperty(PropertyName = "room_name")] public string RoomName { get; set; }
        [JsonProperty(PropertyName = "measured")] public double? Measured { get; set; }
        [JsonProperty(PropertyName = "threshold")] public double? Threshold { get; set; }
        [JsonProperty(PropertyName = "unit")] public string Unit { get; set; }
        [JsonProperty(PropertyName = "message")] public string Message { get; set; }
        [JsonProperty(PropertyName = "measurement")] public Measurement Measurement { get; set; }
        [JsonProperty(PropertyName = "evidence")] public JObject Evidence { get; set; }
        [JsonProperty(PropertyName = "status")]
        public DisplayStatus Status
        {
            // The checks run in priority order, so earlier states win. An error hides everything
            // else, and a Manual verdict wins over unknown applicability and missing data. With
            // all defaults (Skipped, Unknown, Missing, Undetermined), the status is Warning,
            // because unknown applicability is checked before missing data.
            get
            {
                if (ExecutionState == ExecutionState.Error) return DisplayStatus.Error;
                if (Applicability == Applicability.NotApplies) return DisplayStatus.NotApplicable;
                if (Verdict == Verdict.Manual) return DisplayStatus.Manual;
                if (Applicability == Applicability.Unknown) return DisplayStatus.Warning;
                // Missing data is reported as NoData only once applicability is known and the
                // verdict is not Manual.
                if (DataState == DataState.Missing) return DisplayStatus.NoData;
                if (DataState == DataState.Estimated || DataState == DataState.Conflicting) return DisplayStatus.Warning;
                // Only Pass and Fail map directly; any other verdict on complete data, such as
                // Undetermined, shows as Warning.
                return Verdict == Verdict.Pass ? DisplayStatus.Pass : Verdict == Verdict.Fail ? DisplayStatus.Fail : DisplayStatus.Warning;
            }
        }
    }
}
