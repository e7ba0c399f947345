/*
 * Validates and evaluates a JSON condition tree against one element using three-valued logic,
 * where null means undecidable. Validate walks the tree and collects one error per bad node: all
 * or any lists of 1 to 64 children, a not wrapper, or a leaf with exactly measure, unit, op and
 * value. Evaluate returns null for an invalid tree; otherwise leaves fetch a measurement and
 * append it to the evidence. They yield null unless the value is validated, convertible, finite
 * and, when it has bounds, gives the same comparison result across the whole range.
 */
using System;
using System.Collections.Generic;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace BIMChecker.Core.Rules;

// 전체·대상 치수만 사용하고 실패를 집계상 안전한 값으로 만들지 않는다.
public static class ElementConditions
{
    /// <summary>
    /// Carries a merged dimension list into automatic measurement without altering the source
    /// element.
    /// </summary>
    private sealed class Operand : ElementInfo { }

    public static List<string> Validate(JToken expression)
    {
        var errors = new List<string>();
        ValidateNode(expression, 0, errors);
        return errors;
    }
    public static bool? Evaluate(
        JToken expression, ElementInfo subject, EvaluationContext context,
        out JObject evidence)
    {
        var samples = new JArray();
        evidence = new JObject { ["conditions"] = expression.DeepClone(), ["measurements"] = samples };
        // An invalid tree leaves evidence with the conditions but no measurements.
        if (Validate(expression).Count > 0) return null;
        return Node((JObject)expression);

        bool? Node(JObject node)
        {
            var not = node["not"] as JObject;
            // Negating an unknown stays unknown.
            if (not != null) { var inner = Node(not); return inner == null ? null : !inner; }
            var list = (node["all"] ?? node["any"]) as JArray;
            if (list != null)
            {
                // ToList evaluates every child with no short-circuit, so each leaf's measurement
                // reaches the evidence.
                var values = list.Cast<JObject>().Select(Node).ToList();
                var isAll = node["all"] != null;
                // Kleene logic: all of true, null, false is false; all of true, null is null; any
                // of null, true is true.
                if (values.Contains(!isAll)) return !isAll;
                return values.Any(v => v == null) ? null : isAll;
            }
            string measureId = (string)node["measure"];
            string unit = (string)node["unit"];
            string op = (string)node["op"];
            // A null measure list means full extraction. A listed extraction that omits this
            // measure cannot decide it.
            if (!ProjectConditionFacts.Handles(measureId) &&
                context.Model.Project.ExtractedMeasures != null &&
                !context.Model.Project.ExtractedMeasures.Contains(measureId))
            {
                samples.Add(new JObject { ["measure_id"] = measureId, ["reason"] = "ScopeIncomplete" });
                return null;
            }
            // A one-measure package carrying the leaf's unit lets the lookup work in that unit.
            var unitContext = new EvaluationContext
            {
                Model = context.Model,
                Project = context.Project,
                Package = new RulePackage { Measures = { new MeasureDefinition { MeasureId = measureId, CanonicalUnit = unit } } }
            };
            var request = new MeasureRequest { Subject = subject, MeasureId = measureId };
            var value = ProjectConditionFacts.Handles(measureId)
                ? ProjectConditionFacts.Resolve(measureId, context)
                : DimensionValues.User(request, unitContext);
            // Automatic measurement is a fallback when no user value exists. It uses project
            // quantities when there is no subject, and adds condition facts to the dimensions.
            if (value == null && !ProjectConditionFacts.Handles(measureId))
            {
                var source = subject ?? context.Model.ProjectQuantities;
                var operand = source == null ? null : new Operand
                {
                    Key = source.Key,
                    Dimensions = source.Dimensions.Concat(source.ConditionFacts ?? new List<Measurement>()).ToList()
                };
                value = DimensionValues.Automatic(new MeasureRequest { Subject = operand, MeasureId = measureId }, unitContext);
            }
            samples.Add(value == null
                ? JObject.FromObject(new { measure_id = measureId, reason = "EmptyValue" })
                : JObject.FromObject(value));
            // Any value below validated quality, or one that cannot be converted to the leaf's
            // unit, is undecidable.
            if (value == null || value.Quality != MeasurementQuality.Validated || value.Value == null ||
                !UnitConverter.TryConvert(value.Value.Value, value.Unit, unit, out double actual) ||
                !UnitConverter.IsFinite(actual)) return null;
            // Counts must be non-negative whole numbers; 2.5 ea is undecidable.
            if (unit == "ea" && (actual < 0 || actual != Math.Truncate(actual))) return null;
            double expected = (double)node["value"];
            // No bounds uses the value alone. Both bounds must convert, be finite and enclose the
            // value. One bound, or a value outside its range, gives null.
            if (value.LowerBound == null && value.UpperBound == null) { }
            else if (value.LowerBound != null && value.UpperBound != null &&
                UnitConverter.TryConvert(value.LowerBound.Value, value.Unit, unit, out double low) &&
                UnitConverter.TryConvert(value.UpperBound.Value, value.Unit, unit, out double high) &&
                UnitConverter.IsFinite(low) && UnitConverter.IsFinite(high) &&
                !(low > actual || high < actual))
            {
                // Equality is undecidable when expected falls inside a non-degenerate range: low
                // 2, high 3, == 2.5 gives null.
                if ((op == "==" || op == "!=") && low <= expected && high >= expected && low != high) return null;
                // For ordering ops, differing endpoint results mean the range straddles expected:
                // low 9, high 11, > 10 gives false versus true, so null.
                if (Compare(low, op, expected) != Compare(high, op, expected)) return null;
            }
            else return null;
            return Compare(actual, op, expected);
        }
    }

    /// <summary>
    /// Validation limits op to six values, so the default arm only handles &lt;=.
    /// </summary>
    static bool Compare(double value, string op, double expected) =>
        op switch
        {
            "==" => value == expected,
            "!=" => value != expected,
            ">" => value > expected,
            ">=" => value >= expected,
            "<" => value < expected,
            _ => value <= expected
        };

    private static void ValidateNode(JToken token, int depth, List<string> e)
    {
        // The root is depth 0, so nesting deeper than 16 levels below it is rejected.
        if (depth > 16 || token is not JObject node) { e.Add("요소 적용조건 객체/깊이 오류"); return; }
        var names = node.Properties().ToList();
        if (names.Count == 1 && (names[0].Name == "all" || names[0].Name == "any"))
        {
            if (names[0].Value is not JArray items || items.Count == 0 || items.Count > 64) { e.Add("요소 적용조건 목록 오류"); return; }
            foreach (var item in items) ValidateNode(item, depth + 1, e);
            return;
        }
        if (names.Count == 1 && names[0].Name == "not") { ValidateNode(names[0].Value, depth + 1, e); return; }
        if (names.Count == 4 && !names.Any(p => !new[] { "measure", "unit", "op", "value" }.Contains(p.Name)) &&
            node["measure"]?.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)node["measure"]) &&
            node["unit"]?.Type == JTokenType.String &&
            new[] { "m", "m2", "m3", "number", "ratio", "ea" }.Contains((string)node["unit"]) &&
            node["op"]?.Type == JTokenType.String &&
            new[] { "==", "!=", ">", ">=", "<", "<=" }.Contains((string)node["op"]) &&
            node["value"]?.Type is JTokenType.Integer or JTokenType.Float &&
            UnitConverter.IsFinite((double)node["value"])) return;
        // Any other shape, including mixed or extra keys, adds this single error.
        e.Add("요소 적용조건 측정·단위·연산·기준값 오류");
    }
}
