/*
 * Holds one measure definition read from snake_case JSON keys. The resolver matches maps on
 * MeasureId, accepts room legal inputs only when Status is "verified", converts numeric samples
 * into CanonicalUnit, and treats ValueType "text" as string data.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BIMChecker.Core.Measures
{
    public sealed class MeasureDefinition
    {
        [JsonProperty("measure_id")] public string MeasureId { get; set; } = string.Empty;
        [JsonProperty("display_name")] public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// When a key is absent from the JSON, these defaults make the definition an element-scoped
        /// draft length measure at version 1.
        /// </summary>
        [JsonProperty("value_type")] public string ValueType { get; set; } = "length";
        [JsonProperty("scope")] public string Scope { get; set; } = "element";
        [JsonProperty("quality_policy")] public string QualityPolicy { get; set; } = "validated_only";
        [JsonProperty("status")] public string Status { get; set; } = "draft";
        [JsonProperty("version")] public int Version { get; set; } = 1;
        [JsonProperty("definition")] public string Definition { get; set; }
        [JsonProperty("definition_source")] public string DefinitionSource { get; set; }
        [JsonProperty("convention_note")] public string ConventionNote { get; set; }
        [JsonProperty("canonical_unit")] public string CanonicalUnit { get; set; }
        [JsonProperty("target_category")] public string TargetCategory { get; set; }
        [JsonProperty("required_inputs")] public List<string> RequiredInputs { get; set; }
        [JsonProperty("calculator_id")] public string CalculatorId { get; set; }
        [JsonProperty("calculator_version")] public string CalculatorVersion { get; set; }
        [JsonProperty("allowed_fallbacks")] public List<string> AllowedFallbacks { get; set; }
        [JsonProperty("forbidden_substitutes")] public List<string> ForbiddenSubstitutes { get; set; }
        /// <summary>
        /// Left out of serialized output while false.
        /// </summary>
        [JsonProperty("preview", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Preview { get; set; }
        /// <summary>
        /// Ordinal, case-sensitive prefix test, so "doc.area" is documentary and "Doc.area" is not.
        /// </summary>
        [JsonIgnore] public bool IsDocumentary => MeasureId.StartsWith("doc.", System.StringComparison.Ordinal);
    }
}
