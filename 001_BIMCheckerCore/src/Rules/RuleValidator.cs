using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Measures;

namespace BIMChecker.Core.Rules
{
    /// <summary>
    /// The rule invariants the check engine relies on: once a rule passes, every field its operator
    /// reads is present. An empty list means the rule can run.
    /// </summary>
    public static class RuleValidator
    {
        public static List<string> Validate(RuleDefinition rule, MeasureDefinition def)
        {
            var errors = new List<string>();
            if (def == null) errors.Add("측정항목 정의 없음: " + (rule.MeasureId ?? "(없음)"));
            switch (rule.Operator)
            {
                case "exists":
                case "not_exists":
                    break;
                case "contains":
                case "grade_compatible":
                    if (string.IsNullOrEmpty(rule.ThresholdText)) errors.Add("threshold_text 필요: " + rule.Operator);
                    if (rule.Operator == "grade_compatible" && string.IsNullOrEmpty(rule.ExecPolicy?["grade_table"]?.ToString()))
                        errors.Add("exec_policy.grade_table 필요");
                    break;
                default:
                    // Manual items (level D, doc.* measures) are never compared, so they need no threshold.
                    if (rule.Level == "D" || (rule.MeasureId ?? "").StartsWith("doc.", System.StringComparison.Ordinal)) break;
                    if (rule.Threshold == null) errors.Add("threshold 필요: " + (rule.Operator ?? "(연산자 없음)"));
                    if (rule.Operator == "range" && rule.ThresholdMax == null) errors.Add("range는 threshold_max 필요");
                    break;
            }
            errors.AddRange(TargetSelector.Validate(rule.TargetFilter));
            var conditions = rule.Precondition?["element_conditions"];
            if (conditions != null) errors.AddRange(ElementConditions.Validate(conditions));
            return errors;
        }
    }
}
