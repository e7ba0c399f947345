/*
 * Records the result of one measure for one subject, ready for JSON output. It holds a numeric or
 * text value with its unit, optional bounds, and the raw value and unit beside them. It also holds
 * provenance: the source, parameter identity, calculator and its version, mapping version and
 * snapshot. Contributing element keys, reasons and free-form evidence complete the record.
 * Defaults describe a missing value with no source, and Missing builds that form with a single
 * reason.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace BIMChecker.Core.Measures {
    public sealed class Measurement {
        [JsonProperty("measure_id")] public string MeasureId { get; set; } = string.Empty;
        [JsonProperty("subject_key")] public string SubjectKey { get; set; } = string.Empty;
        [JsonProperty("scope_key")] public string ScopeKey { get; set; }
        /// <summary>
        /// With these defaults, a Measurement that nobody fills in reads as Missing from source
        /// None.
        /// </summary>
        [JsonProperty("quality")] public MeasurementQuality Quality { get; set; } = MeasurementQuality.Missing;
        [JsonProperty("source")] public MeasurementSource Source { get; set; } = MeasurementSource.None;
        [JsonProperty("value")] public double? Value { get; set; }
        /// <summary>
        /// Both bounds are left out of the JSON when null, while the other nullable fields are
        /// written as null.
        /// </summary>
        [JsonProperty("lower_bound", NullValueHandling = NullValueHandling.Ignore)] public double? LowerBound { get; set; }
        [JsonProperty("upper_bound", NullValueHandling = NullValueHandling.Ignore)] public double? UpperBound { get; set; }
        [JsonProperty("text_value")] public string TextValue { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
        [JsonProperty("raw_value")] public double? RawValue { get; set; }
        [JsonProperty("raw_unit")] public string RawUnit { get; set; }
        [JsonProperty("parameter_identity")] public string ParameterIdentity { get; set; }
        [JsonProperty("calculator_id")] public string CalculatorId { get; set; }
        [JsonProperty("calculator_version")] public string CalculatorVersion { get; set; }
        [JsonProperty("mapping_version")] public int? MappingVersion { get; set; }
        [JsonProperty("snapshot_id")] public string SnapshotId { get; set; }
        [JsonProperty("source_element_keys")] public List<string> SourceElementKeys { get; set; } = new List<string>();
        [JsonProperty("reasons")] public List<string> Reasons { get; set; } = new List<string>();
        [JsonProperty("evidence")] public JObject Evidence { get; set; }
        /// <summary>
        /// The collection initializer adds the reason to the default empty list, so the result
        /// carries exactly one reason; ScopeKey, SnapshotId and Value stay null.
        /// </summary>
        public static Measurement Missing(string measureId, string subjectKey, string reason) => new Measurement { MeasureId=measureId, SubjectKey=subjectKey, Quality=MeasurementQuality.Missing, Reasons={reason} };
    }
}
