/*
 * Builds a JSON summary of one archived run that holds only counts: active rules, the result
 * total, per-status totals and per-family reason code totals, plus a fixed list of the kinds of
 * data left out.
 */
using System;
using System.Linq;
using System.Reflection;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Results;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Reports
{
    /// <summary>Project diagnostic data. Element and document identities are omitted by construction.</summary>
    public static class DiagnosticSummary
    {
        public static JObject Create(RunArchive archive)
        {
            // Reason family summaries intentionally use their public vocabulary so new detail strings
            // cannot accidentally leak project names or identifiers.
            string[] known = typeof(ReasonCode).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral && f.FieldType == typeof(string))
                .Select(f => (string)f.GetRawConstantValue()).ToArray();
            // Each code is cut at its first '(' and the prefix is kept only if it equals a public
            // string constant of ReasonCode; otherwise it counts as Other. Distinct counts a
            // family once per result, so a result with X(a) and X(b) adds 1, not 2.
            var reasonCounts = archive.Run.Results
                .SelectMany(r => r.ReasonCodes.Select(code =>
                {
                    var family = code.Split('(')[0];
                    return known.Contains(family) ? family : "Other";
                }).Distinct())
                .GroupBy(s => s)
                .OrderBy(g => g.Key, StringComparer.Ordinal);
            var json = new JObject();
            json["schema"] = "bimchecker-diagnostic-1";
            json["core_version"] = typeof(DiagnosticSummary).Assembly.GetName().Version?.ToString();
            json["active_rules"] = archive.Run.ActiveRules;
            json["result_count"] = archive.Run.Results.Count;
            json["status_counts"] = new JObject(archive.Run.Counts.Select(c => new JProperty(c.Key.ToString(), c.Value)));
            // Keys come out in ordinal order from the grouping above, so the object's key order
            // does not depend on culture.
            json["reason_counts"] = new JObject(reasonCounts.Select(
                g => new JProperty(g.Key, g.Count())));
            json["excluded"] = new JArray(
                "document names and paths", "element identities and names", "parameter values",
                "rule text and evidence", "user identities", "raw logs and stack traces");
            json["transmitted"] = false;
            return json;
        }
    }
}
