/*
 * Runs a rule check on model data edited outside the host and merges edited project conditions
 * back into the host's current context. Run requires valid data, non-negative conditions and a
 * captured review state. It then inspects the package against the trust file and records the run,
 * its summary, the context and a snapshot hash in the manifest under draft_review. MergeContext
 * compares each EditableFields entry with the export_context baseline and throws on a field
 * changed on both sides to different values.
 */
using System.IO;
using System.Linq;
using System.Text;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Results;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Reports
{
    public static class DraftReview
    {
        /// <summary>
        /// Only these context fields take part in the merge; any other edited field is dropped, and
        /// its value comes from current.
        /// </summary>
        public static readonly string[] EditableFields = new[]
        {
            "building_use","jurisdiction_code","site_area","gross_area","floors_above",
            "floors_below","household_count","zoning"
        };

        public static CheckRun Run(MitetraModelData data, string packagePath, string trustPath)
        {
            MitetraModelDatabase.Validate(data);
            ValidateConditions(data.Context);
            // A missing review_state casts to null and also fails this check, so only data
            // explicitly marked captured is run.
            if ((string)data.Manifest["review_state"] != "captured")
                throw new InvalidDataException("Draft에서 형상이 변경되었습니다. Revit에 반영한 후 검토 자료를 다시 내보내세요.");
            var inspection = ReviewedPackage.Inspect(packagePath, trustPath, data.Context);
            if (!inspection.CanRun) throw new InvalidDataException(inspection.Describe());
            var package = inspection.Package;
            // FirstOrDefault leaves profile null when no profile matches the context's name.
            var profile = package.Profiles.FirstOrDefault(p => p.Name == data.Context.ProfileName);
            var run = CheckEngine.Run(package, data.Snapshot, data.Context,
                new MappedMeasureResolver(null), profile);
            // Inspection warnings are appended after the engine run, so they follow the run's own
            // warnings.
            run.Warnings.AddRange(inspection.Warnings);
            // This replaces any earlier draft_review entry. The hash is taken over the snapshot's
            // JSON serialization, so it changes whenever a serialized snapshot value changes.
            data.Manifest["draft_review"] = new JObject
            {
                ["schema"] = "garnevia-draft-review-1",
                ["run"] = JObject.FromObject(run),
                ["summary"] = run.Summary(),
                ["context"] = JObject.FromObject(data.Context),
                ["snapshot_hash"] = MitetraModelDatabase.Hash(Encoding.UTF8.GetBytes(
                    JsonConvert.SerializeObject(data.Snapshot))),
            };
            return run;
        }

        /// <summary>
        /// Writes only fields changed in Draft onto the latest Revit context. A field changed in both
        /// places is a conflict, not an authority decision.
        /// </summary>
        public static ProjectContext MergeContext(MitetraModelData data, ProjectContext current)
        {
            ValidateConditions(data.Context);
            var incoming = JObject.FromObject(data.Context);
            var baselineToken = data.Manifest["export_context"] as JObject;
            var merged = JObject.FromObject(current);
            // Without a baseline, any difference in an editable field throws, and identical values
            // return a copy of current.
            if (baselineToken == null)
            {
                // Older packages without a baseline cannot distinguish "unchanged" from
                // "changed elsewhere", so only identical values can safely rebaseline.
                bool hasConflict = EditableFields.Any(key => !JToken.DeepEquals(incoming[key], merged[key]));
                if (hasConflict) throw new InvalidDataException(
                        "이 파일에는 보정값 비교 기준이 없습니다. 최신 Exporter에서 다시 내보내세요.");
                return current.Clone();
            }
            foreach (string key in EditableFields)
            {
                // Per field, with a baseline site_area of 100: a draft value of 100 keeps current.
                // A draft of 120 takes 120 when current is 100 or 120, and throws when current is
                // 110.
                if (JToken.DeepEquals(incoming[key], baselineToken[key])) continue;
                if (!JToken.DeepEquals(merged[key], baselineToken[key]) &&
                    !JToken.DeepEquals(merged[key], incoming[key]))
                    throw new InvalidDataException("Revit과 Draft에서 같은 검토 조건을 수정했습니다: " + key);
                merged[key] = incoming[key]?.DeepClone();
            }
            // Returns a new object; current itself is left unchanged.
            return merged.ToObject<ProjectContext>();
        }

        private static void ValidateConditions(ProjectContext context)
        {
            // Null values pass, while NaN, infinity or any negative value, such as FloorsBelow =
            // -1, throws.
            double?[] values =
            {
                context.SiteArea, context.GrossArea,
                context.FloorsAbove == null ? (double?)null : (double)context.FloorsAbove.Value,
                context.FloorsBelow == null ? (double?)null : context.FloorsBelow.Value,
                context.HouseholdCount == null ? (double?)null : (double)context.HouseholdCount.Value,
            };
            foreach (double? value in values)
                if (value != null && (double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value < 0))
                    throw new InvalidDataException("면적·층수·세대수는 0 이상이어야 합니다.");
        }
    }
}
