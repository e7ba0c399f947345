/*
 * Counts, for each fixed inspection field, how many package rules apply to a project on its base
 * date and how many of those have definition problems. Build filters the rules by the project's
 * domains and assigns each rule to a field with Classify on its measure ID. It then validates each
 * selected rule against its measure definition. Summary renders one line per field.
 */
using System.Collections.Generic;
using System.Linq;

namespace BIMChecker.Core.Rules
{
    public sealed class InspectionCoverage
    {
        public string Field { get; set; } = "";
        public int SelectedRules { get; set; }
        public int DefinitionIssues { get; set; }

        /// <summary>
        /// For example, 3 rules with 1 issue give the field name, the count 3 and an appended issue
        /// count of 1. With zero rules, the issue count is ignored.
        /// </summary>
        public string Summary => SelectedRules == 0
            ? Field + ": 포함 규칙 없음"
            : Field + $": {SelectedRules}개 규칙" +
              (DefinitionIssues > 0 ? $" · 정의 확인 {DefinitionIssues}건" : "");

        public static List<InspectionCoverage> Build(RulePackage package, ProjectContext project)
        {
            // This order fixes the order of the returned list, and every field appears even with
            // zero rules. Each string must equal a value Classify returns, or that field never
            // receives rules.
            string[] fields =
            {
                "천장·채광·환기",
                "계단·난간",
                "문·복도",
                "건축면적·연면적",
                "건폐율·용적률",
                "주차",
                "대지·배치·높이",
                "피난·방화"
            };
            // An empty Domains list means every domain is included.
            var rules = package.RulesAt(project.BaseDate, true).Where(r =>
                project.Domains.Count == 0 || project.Domains.Contains(r.Domain)).ToList();
            return fields.Select(field =>
            {
                // A rule whose Classify result is null belongs to no field and is counted nowhere.
                var selected = rules.Where(r => Classify(r.MeasureId) == field).ToList();
                return new InspectionCoverage
                {
                    Field = field,
                    SelectedRules = selected.Count,
                    DefinitionIssues = selected.Count(r =>
                        RuleValidator.Validate(r, package.FindMeasure(r.MeasureId)).Count > 0)
                };
            }).ToList();
        }

        /// <summary>
        /// The checks run in order and the first match wins. "stair.type" lands in the
        /// evacuation/fire field before the general stair prefix is tested. "door.u_value" fails
        /// the door test and, with no later match, returns null. "building.height" goes to the site
        /// field. Apart from the first check, the StartsWith calls use the culture-sensitive
        /// overload.
        /// </summary>
        public static string Classify(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (id.StartsWith("room.legal_", System.StringComparison.Ordinal))
                return "천장·채광·환기";
            if (new[] { "stair.direct_count", "stair.walk_distance",
                "stair.exit_separation", "stair.type" }.Contains(id)
                || id.StartsWith("fire.") || id.StartsWith("egress."))
                return "피난·방화";
            if (id.StartsWith("stair.") || id.StartsWith("railing."))
                return "계단·난간";
            if ((id.StartsWith("door.") && !id.EndsWith("u_value"))
                || id.StartsWith("corridor."))
                return "문·복도";
            if (new[] { "building.coverage_ratio", "building.floor_area_ratio" }.Contains(id))
                return "건폐율·용적률";
            if (new[] { "building.gross_area", "building.footprint_area",
                "building.residential_floor_area_sum", "building.upper_floor_area_5f" }.Contains(id))
                return "건축면적·연면적";
            if (id.StartsWith("parking."))
                return "주차";
            if (id.StartsWith("site.") || id == "building.height"
                || id == "building.retaining_wall_offset")
                return "대지·배치·높이";
            return null;
        }
    }
}
