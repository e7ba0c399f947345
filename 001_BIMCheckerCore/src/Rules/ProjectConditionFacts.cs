/*
 * Turns saved project conditions into 0/1 measurements for measure ids beginning with "project.".
 * Resolve returns null for an unknown id, an empty source field, or a field listed in Approximate.
 * Only confirmed facts become Validated, UserConfirmed measurements, tagged with the model
 * snapshot id and evidence naming the source field.
 */
using System;
using System.Linq;
using BIMChecker.Core.Measures;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Rules
{
    /// <summary>Read-only addressing of saved project conditions.</summary>
    /// <remarks>The value range is {0, 1}.</remarks>
    public static class ProjectConditionFacts
    {
        public const string DetachedHouse = "project.use_detached_house";
        public const string CommercialZoning = "project.zoning_commercial";
        public const string Sprinkler = "project.sprinkler";
        public const string MultiHouseholdHouse = "project.use_multi_household_house";
        public const string ApartmentHouse = "project.use_apartment_house";
        public const string NorthDaylightZoning = "project.zoning_north_daylight";

        /// <summary>
        /// The ordinal prefix test is true even for "project." ids that Resolve does not know.
        /// Resolve returns null for those.
        /// </summary>
        public static bool Handles(string id) { return id.StartsWith("project.", StringComparison.Ordinal); }

        public static Measurement Resolve(string id, EvaluationContext context)
        {
            var project = context.Project;
            bool? value = null;
            // The field name goes into the evidence, and each zoning or sprinkler case overrides
            // it.
            var field = "building_use";
            switch (id)
            {
                case DetachedHouse:
                    // All three building-use cases share the same guards: the use is non-empty,
                    // not marked approximate under "use", and not "기타". A detached-house fact is
                    // true for both 단독주택 and 다가구주택.
                    if (!string.IsNullOrEmpty(project.BuildingUse) && !project.Approximate.Contains("use") && project.BuildingUse != "기타") value = project.BuildingUse == "단독주택" || project.BuildingUse == "다가구주택";
                    break;
                case MultiHouseholdHouse:
                    if (!string.IsNullOrEmpty(project.BuildingUse) && !project.Approximate.Contains("use") && project.BuildingUse != "기타") value = project.BuildingUse == "다가구주택";
                    break;
                case ApartmentHouse:
                    if (!string.IsNullOrEmpty(project.BuildingUse) && !project.Approximate.Contains("use") && project.BuildingUse != "기타") value = new[] { "아파트", "연립주택", "다세대주택", "도시형생활주택" }.Contains(project.BuildingUse);
                    break;
                case NorthDaylightZoning:
                    field = "zoning";
                    // This is a substring match, so any zoning text containing either phrase
                    // counts as true.
                    if (!string.IsNullOrWhiteSpace(project.Zoning) && !project.Approximate.Contains("zoning")) value = project.Zoning.Contains("전용주거지역") || project.Zoning.Contains("일반주거지역");
                    break;
                case CommercialZoning:
                    field = "zoning";
                    if (!string.IsNullOrWhiteSpace(project.Zoning) && !project.Approximate.Contains("zoning")) value = project.Zoning.Contains("상업지역");
                    break;
                case Sprinkler:
                    field = "sprinkler";
                    // The saved sprinkler value is taken directly, so only the approximate flag
                    // can suppress it.
                    if (!project.Approximate.Contains("sprinkler")) value = project.Sprinkler;
                    break;
                default:
                    return null;
            }
            // Null means the fact is unknown, which is different from a 0 (false) measurement.
            if (!value.HasValue) return null;
            return new Measurement
            {
                MeasureId = id,
                SubjectKey = "project",
                Unit = "number",
                Value = value.Value ? 1 : 0,
                RawValue = value.Value ? 1 : 0,
                RawUnit = "number",
                Quality = MeasurementQuality.Validated,
                Source = MeasurementSource.UserConfirmed,
                SnapshotId = context.Model.SnapshotId,
                CalculatorId = "project_condition_fact",
                CalculatorVersion = "1.0",
                Evidence = new JObject { { "source", "project_conditions" }, { "field", field }, { "saved_at", project.SavedAt } },
            };
        }
    }
}
