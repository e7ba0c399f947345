/*
 * Finds the newest preview rule file in a packages folder, checks that it holds only unreviewed
 * draft rules, and merges those rules into a deep copy of the operational package. ApplyIfEnabled
 * runs the steps in order: FindLatest, then Load, then Merge. A shared PreviewMergeReport collects
 * the file path, preview id, added and skipped rule ids, and any error along the way. Merge clones
 * through a JSON round trip, so the operational package itself is never edited. It admits a
 * preview rule only when no operational rule has the same id and each measure the rule references
 * is either new or identical in meaning to the operational definition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BIMChecker.Core.Measures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Rules
{
    public static class PreviewRules
    {
        public const string FilePrefix = "preview_rules_";
        public const string ReasonCode = "PreviewRuleNotReviewed";

        /// <summary>
        /// Returns null when the folder is missing or holds no matching file. Otherwise it picks
        /// the file with the latest UTC write time, not the one whose name sorts last.
        /// </summary>
        public static string FindLatest(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            return Directory.GetFiles(folder, FilePrefix + "*.json")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }

        public static PreviewRuleSet Load(string path)
        {
            // TrimStart strips a leading byte-order-mark character if it is still in the text, so
            // the JSON parser does not see it.
            var set = JsonConvert.DeserializeObject<PreviewRuleSet>(
                File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF'),
                RulePackage.SerializerSettings);
            // The checks run in this order: unreadable, wrong kind, empty, non-draft, TEST-
            // prefix, duplicate ids. The first failing check throws InvalidDataException, which
            // ApplyIfEnabled turns into report.Error.
            if (set == null) throw new InvalidDataException("검수 전 규칙 파일을 읽을 수 없습니다.");
            if (set.Kind != PreviewRuleSet.KindValue) throw new InvalidDataException("검수 전 규칙 파일이 아닙니다.");
            if (set.Rules.Count == 0) throw new InvalidDataException("검수 전 규칙이 0개입니다.");
            var reviewed = set.Rules.Where(r => r.Status != "draft").Select(r => r.RuleId).ToList();
            // Only the first five offending ids are named in the message, which keeps it short
            // when many rules fail.
            if (reviewed.Count > 0) throw new InvalidDataException("draft가 아닌 규칙은 미리보기에 넣을 수 없습니다: " + string.Join(", ", reviewed.Take(5)));
            if (set.Rules.Any(r => r.RuleId.StartsWith("TEST-", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("TEST 규칙은 미리보기에 넣을 수 없습니다.");
            // GroupBy uses the default string comparer, so ids that differ only in case count as
            // distinct.
            var duplicated = set.Rules.GroupBy(r => r.RuleId).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (duplicated.Count > 0) throw new InvalidDataException("같은 규칙이 두 번 들어 있습니다: " + string.Join(", ", duplicated.Take(5)));
            return set;
        }

        /// <summary>
        /// Two definitions match when these six fields are equal. Any field not listed here is not
        /// compared.
        /// </summary>
        private static bool SameMeaning(MeasureDefinition a, MeasureDefinition b)
        {
            return a.Scope == b.Scope
                && a.TargetCategory == b.TargetCategory
                && a.CanonicalUnit == b.CanonicalUnit
                && a.ValueType == b.ValueType
                && a.CalculatorId == b.CalculatorId
                && a.CalculatorVersion == b.CalculatorVersion;
        }

        public static RulePackage Merge(RulePackage operational, PreviewRuleSet preview, PreviewMergeReport report)
        {
            // The serialize-and-deserialize round trip makes an independent copy, so adding rules
            // and measures below leaves operational unchanged.
            var merged = JsonConvert.DeserializeObject<RulePackage>(
                JsonConvert.SerializeObject(operational, RulePackage.SerializerSettings),
                RulePackage.SerializerSettings);
            // Release and checksum are cleared because the rule and measure lists are about to
            // change. For example, operational id "ops-1" and preview id "pv-7" give "ops-1+pv-7".
            merged.Release = null;
            merged.Checksum = null;
            merged.PackageId = operational.PackageId + "+" + preview.PreviewId;

            var operationalRuleIds = new HashSet<string>(operational.Rules.Select(r => r.RuleId));
            // Ordinal ordering by RuleId makes the Added and Skipped lists come out in the same
            // order whatever order the file lists its rules in.
            foreach (var rule in preview.Rules.OrderBy(r => r.RuleId, StringComparer.Ordinal))
            {
                // An operational rule with the same id always wins over the preview copy.
                if (operationalRuleIds.Contains(rule.RuleId)) { report.Skipped.Add(rule.RuleId + ": 운영 패키지에 검수된 규칙이 있음"); continue; }
                var addedMeasures = new List<MeasureDefinition>();
                string conflict = null;
                foreach (var id in MeasureIds(rule))
                {
                    // If the preview lists the same measure id twice, the first entry is used.
                    var previewM = preview.Measures.FirstOrDefault(m => m.MeasureId == id);
                    var operationalM = operational.FindMeasure(id);
                    if (operationalM != null)
                    {
                        // Same definition reused -> nothing to add. A definition
                        // silently replaced would change what a reviewed rule
                        // measures, so only an identical one is admitted.
                        if (previewM != null && !SameMeaning(operationalM, previewM)) conflict = id;
                        continue;
                    }
                    // The check against merged.Measures stops a measure from being added twice
                    // when an earlier preview rule already brought it in. An id found in neither
                    // package is simply not added, and the rule is still merged.
                    if (previewM != null && !merged.Measures.Any(m => m.MeasureId == id)) addedMeasures.Add(previewM);
                }
                // A conflict rejects the whole rule, including its new measures. Only the last
                // conflicting id is named in the message.
                if (conflict != null) { report.Skipped.Add(rule.RuleId + ": 측정 정의가 검수된 정의와 다름 (" + conflict + ")"); continue; }
                var copy = JsonConvert.DeserializeObject<RuleDefinition>(
                    JsonConvert.SerializeObject(rule, RulePackage.SerializerSettings),
                    RulePackage.SerializerSettings);
                copy.Preview = true;
                copy.EffectiveFrom = null; // active immediately in preview
                copy.EffectiveTo = null;
                merged.Rules.Add(copy);
                foreach (var m in addedMeasures)
                {
                    var mc = JsonConvert.DeserializeObject<MeasureDefinition>(JsonConvert.SerializeObject(m, RulePackage.SerializerSettings), RulePackage.SerializerSettings);
                    mc.Preview = true;
                    merged.Measures.Add(mc);
                }
                report.Added.Add(copy.RuleId);
            }

            // Trim removes the leading " · " when the operational note is empty or null, so the
            // note then starts directly with the preview sentence.
            merged.Note = (operational.Note + string.Format(
                " · 운영 패키지 {0}에 검수 전 규칙 {1}개를 미리보기로 더함({2}). 검수 전 규칙은 확정 판정을 내지 않음",
                operational.PackageId, report.Added.Count, preview.PreviewId)).Trim(' ', '·');
            return merged;
        }

        /// <summary>
        /// Collects the rule's own MeasureId plus every "measure" property on any object nested
        /// under precondition.element_conditions, then removes duplicates.
        /// </summary>
        private static IEnumerable<string> MeasureIds(RuleDefinition rule)
        {
            var ids = new List<string>();
            if (!string.IsNullOrEmpty(rule.MeasureId)) ids.Add(rule.MeasureId);
            // The `as JContainer` cast means a missing or scalar element_conditions value adds no
            // ids.
            var conditions = rule.Precondition?["element_conditions"] as JContainer;
            if (conditions != null)
                ids.AddRange(conditions.DescendantsAndSelf().OfType<JObject>()
                    .Where(j => j["measure"] != null).Select(j => (string)j["measure"]));
            return ids.Distinct();
        }

        /// <summary>
        /// Applies preview merging only when <c>PreviewRules</c> is on, and
        /// otherwise leaves the operational package untouched. Failing to read
        /// or merge the file degrades to "preview off" and records why, instead
        /// of aborting the run — a broken optional file must not take the whole
        /// check down with it.
        /// </summary>
        public static RulePackage ApplyIfEnabled(RulePackage operational, AddinSettings settings, string packagesFolder, out PreviewMergeReport report)
        {
            report = null;
            if (!settings.PreviewRules) return operational;
            // The report is null only when preview is off. Once enabled, it always exists, even
            // when no file is found.
            report = new PreviewMergeReport { Path = FindLatest(packagesFolder) };
            if (report.Path == null)
            {
                report.Error = "packages 폴더에 " + FilePrefix + "*.json 파일이 없습니다.";
                return operational;
            }
            try
            {
                var preview = Load(report.Path);
                report.PreviewId = preview.PreviewId;
                var merged = Merge(operational, preview, report);
                // When nothing was added, the original operational instance is returned, while the
                // report still lists what was skipped.
                return report.Added.Count == 0 ? operational : merged;
            }
            catch (Exception e)
            {
                report.Error = e.Message;
                return operational;
            }
        }
    }
}
