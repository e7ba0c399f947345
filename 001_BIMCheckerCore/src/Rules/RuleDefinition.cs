/*
 * Defines the JSON shapes for rules, name-mapping profiles, jurisdictions and law entries, bound
 * through Newtonsoft attributes to snake_case keys. RuleDefinition is one version of one rule,
 * carrying its legal citation, target, measure, comparison and effective period. MappingProfile
 * groups MeasureMap entries that tie a measure to a Revit category, parameter or formula.
 * Initializers act as defaults when a key is absent from the JSON, but an explicit JSON null still
 * overwrites them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// 규칙 정의.
    /// </summary>
    public sealed class RuleDefinition
    {
        /// <summary>
        /// Defaults to an empty string rather than null, so string calls on it such as the "TEST-"
        /// prefix check do not meet a null id.
        /// </summary>
        [JsonProperty("rule_id")] public string RuleId { get; set; } = string.Empty;
        /// <summary>
        /// Several versions of one rule id can exist; they are distinguished by their effective
        /// periods.
        /// </summary>
        [JsonProperty("version")] public int Version { get; set; } = 1;
        [JsonProperty("category")] public string? Category { get; set; }
        [JsonProperty("subcategory")] public string? Subcategory { get; set; }
        [JsonProperty("title")] public string? Title { get; set; }
        [JsonProperty("domain")] public string Domain { get; set; } = "arch";
        [JsonProperty("source_type")] public string SourceType { get; set; } = "law";
        [JsonProperty("law_reference")] public string? LawReference { get; set; }
        [JsonProperty("law_key")] public string? LawKey { get; set; }
        [JsonProperty("article_no")] public string? ArticleNo { get; set; }
        [JsonProperty("branch_no")] public string? BranchNo { get; set; }
        [JsonProperty("annex_no")] public string? AnnexNo { get; set; }
        [JsonProperty("related_law")] public string? RelatedLaw { get; set; }
        [JsonProperty("jurisdiction_code")] public string? JurisdictionCode { get; set; }
        [JsonProperty("evidence_excerpt")] public string? EvidenceExcerpt { get; set; }
        [JsonProperty("target_category")] public string? TargetCategory { get; set; }
        /// <summary>
        /// Kept as raw JSON objects, with no schema enforced at load time.
        /// </summary>
        [JsonProperty("target_filter")] public JObject? TargetFilter { get; set; }
        [JsonProperty("measure_id")] public string? MeasureId { get; set; }
        [JsonProperty("measure")] public string? MeasureAlias { get; set; }
        [JsonProperty("scope")] public string? Scope { get; set; }
        [JsonProperty("exec_policy")] public JObject? ExecPolicy { get; set; }
        /// <summary>수준이 A·B·C이면 자동 검사 대상이다.</summary>
        [JsonIgnore] public bool IsAutomatable => Level == "A" || Level == "B" || Level == "C";
        /// <summary>
        /// Defaults to "A", so a rule without a level counts as automatable; the comparison is
        /// case-sensitive, so "a" does not.
        /// </summary>
        [JsonProperty("level")] public string Level { get; set; } = "A";
        [JsonProperty("description")] public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "each" when the key is missing.
        /// </summary>
        [JsonProperty("aggregation")] public string Aggregation { get; set; } = "each";
        [JsonProperty("operator")] public string? Operator { get; set; }
        /// <summary>
        /// Nullable, so a rule can carry a text threshold, a single bound, or both bounds.
        /// </summary>
        [JsonProperty("threshold")] public double? Threshold { get; set; }
        [JsonProperty("threshold_max")] public double? ThresholdMax { get; set; }
        [JsonProperty("threshold_text")] public string? ThresholdText { get; set; }
        [JsonProperty("unit")] public string? Unit { get; set; }
        [JsonProperty("params")] public JObject? Params { get; set; }
        [JsonProperty("precondition")] public JObject? Precondition { get; set; }
        /// <summary>
        /// Severity defaults to "major" and Status to "draft" when absent.
        /// </summary>
        [JsonProperty("severity")] public string Severity { get; set; } = "major";
        [JsonProperty("building_use")] public string? BuildingUse { get; set; }
        [JsonProperty("building_type")] public string? BuildingType { get; set; }
        [JsonProperty("region")] public string? Region { get; set; }
        [JsonProperty("status")] public string Status { get; set; } = "draft";
        /// <summary>
        /// Because of DefaultValueHandling.Ignore, a false value is left out when the rule is
        /// written to JSON.
        /// </summary>
        [JsonProperty("preview", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Preview { get; set; }
        // 시행·폐지 — 검사는 기준일에 시행 중인 버전만 수행한다
        [JsonProperty("effective_from")] public DateTime? EffectiveFrom { get; set; }
        /// <summary>
        /// A null end date leaves the version open-ended; a null start is also permitted by the
        /// type.
        /// </summary>
        [JsonProperty("effective_to")] public DateTime? EffectiveTo { get; set; }
        /// <summary>
        /// Starts as an empty list, so reading tags needs no null check unless the JSON holds an
        /// explicit null.
        /// </summary>
        [JsonProperty("tags")] public List<string> Tags { get; set; } = new();

        /// <summary>
        /// Falls back to Description when Title is null, for example "R-1 v2 [arch/A] text".
        /// </summary>
        public override string ToString() => $"{RuleId} v{Version} [{Domain}/{Level}] {Title ?? Description}";
    }

    /// <summary>
    /// 명칭 매핑 프로필
    /// </summary>
    public sealed class MappingProfile
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
        [JsonProperty("version")] public int Version { get; set; } = 1;
        [JsonProperty("description")] public string? Description { get; set; }
        [JsonProperty("maps")] public List<MeasureMap> Maps { get; set; } = new();
        [JsonProperty("template_file")] public string? TemplateFile { get; set; }
        /// <summary>
        /// Null is skipped in both directions, so a profile without a names list is written without
        /// the key and stays null when read back.
        /// </summary>
        [JsonProperty("names", NullValueHandling = NullValueHandling.Ignore)]
        public List<NameMapping>? Names { get; set; }
    }

    public sealed class MeasureMap
    {
        [JsonProperty("measure_id")] public string? MeasureId { get; set; }
        [JsonProperty("measure")] public string Measure { get; set; } = string.Empty;
        [JsonProperty("revit_category")] public string RevitCategory { get; set; } = string.Empty;
        [JsonProperty("parameter_name")] public string? ParameterName { get; set; }
        [JsonProperty("builtin_param")] public string? BuiltInParam { get; set; }
        [JsonProperty("shared_param_guid")] public string? SharedParamGuid { get; set; }
        [JsonProperty("formula")] public string? Formula { get; set; }
        [JsonProperty("fallback")] public JObject? Fallback { get; set; }
        [JsonProperty("cond")] public JObject? Condition { get; set; }
        /// <summary>
        /// ApplyTo defaults to "both" and Priority to 1 when the entry omits them.
        /// </summary>
        [JsonProperty("apply_to")] public string ApplyTo { get; set; } = "both";
        [JsonProperty("priority")] public int Priority { get; set; } = 1;
        /// <summary>
        /// Defaults to "length" when no kind is given.
        /// </summary>
        [JsonProperty("value_kind")] public string ValueKind { get; set; } = "length";
    }

    /// <summary>
    /// 지역 정보
    /// </summary>
    public sealed class JurisdictionInfo
    {
        [JsonProperty("code")] public string Code { get; set; } = string.Empty;
        [JsonProperty("name")] public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "sido"; ParentCode stays null for an entry without a parent.
        /// </summary>
        [JsonProperty("level")] public string Level { get; set; } = "sido";
        [JsonProperty("parent_code")] public string? ParentCode { get; set; }
    }

    public sealed class LawInfo
    {
        [JsonProperty("law_key")] public string LawKey { get; set; } = string.Empty;
        [JsonProperty("source")] public string Source { get; set; } = "law";
        /// <summary>
        /// Both dates are nullable and stay null when the JSON omits them.
        /// </summary>
        [JsonProperty("effective_on")] public DateTime? EffectiveOn { get; set; }
        [JsonProperty("promulgated_on")] public DateTime? PromulgatedOn { get; set; }
    }
}
