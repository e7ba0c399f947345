/*
 * Resolves a dimension for a model element or for the project from two sources: inputs a reviewer
 * confirmed and dimensions already attached to the element. Project conditions serve as a fallback
 * when no subject is given. Confirmed inputs are tied to an element through a SHA-256 fingerprint
 * of its serialized state. When the element changes, the fingerprint changes and the input must be
 * confirmed again. Automatic values pass through several checks. Each check either returns an
 * existing measurement, returns a Missing one with a reason code, or returns null to mean the
 * source has nothing to offer.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;

namespace BIMChecker.Core.Measures
{
    /// <summary>
    /// Holds one value a reviewer entered for a subject and measure. The stored Fingerprint must
    /// match the subject's current Fingerprint for User to accept the value.
    /// </summary>
    public sealed class DimensionInput { public string SubjectKey { get; set; } = ""; public string MeasureId { get; set; } = ""; public string Unit { get; set; } = ""; public double? Value { get; set; } public string Evidence { get; set; } = ""; public string Fingerprint { get; set; } = ""; public string Reviewer { get; set; } = ""; public DateTime SavedAtUtc { get; set; } }
    /// <summary>
    /// Describes one edit of a dimension value: the before and after values and whether each was
    /// entered by hand.
    /// </summary>
    public sealed class DimensionChange { public string SubjectKey { get; set; } = ""; public string MeasureId { get; set; } = ""; public double? BeforeValue { get; set; } public double? AfterValue { get; set; } public string Unit { get; set; } = ""; public bool BeforeManual { get; set; } public bool AfterManual { get; set; } public string Memo { get; set; } = ""; public string Reviewer { get; set; } = ""; public DateTime ChangedAtUtc { get; set; } public string Fingerprint { get; set; } = ""; }

    public static class DimensionValues
    {
        /// <summary>
        /// Yields every extracted element in one sequence: rooms through floors, then the project
        /// quantities element when there is one.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<ElementInfo> Elements(ExtractModel m)
        {
            return m.Rooms.Cast<ElementInfo>().Concat(m.Doors).Concat(m.Windows).Concat(m.Walls)
                .Concat(m.Stairs).Concat(m.Railings).Concat(m.Parking).Concat(m.Devices).Concat(m.BuildingParts)
                .Concat(m.Floors).Concat(m.ProjectQuantities != null ? new[] { (ElementInfo)m.ProjectQuantities } : Enumerable.Empty<ElementInfo>());
        }

        /// <summary>
        /// Hashes the element's JSON after removing its parameter fields and clearing snapshot_id
        /// in its dimensions and condition facts. The same element therefore hashes the same way in
        /// every snapshot. Prefixing the phase makes the fingerprint change when the project phase
        /// changes.
        /// </summary>
        public static string Fingerprint(ElementInfo e, string phase)
        {
            var element = JObject.FromObject(e);
            element.Remove("Parameters"); element.Remove("params"); element.Remove("UnitKey");
            foreach (var item in element["Dimensions"]?.Children() ?? Enumerable.Empty<JToken>()) item["snapshot_id"] = null;
            foreach (var fact in element["condition_facts"]?.Children() ?? Enumerable.Empty<JToken>()) fact["snapshot_id"] = null;
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(phase + "|" + element.ToString(Newtonsoft.Json.Formatting.None))));
        }

        public static Measurement User(MeasureRequest request, EvaluationContext context)
        {
            if (request.Subject == null)
            {
                var pq = context.Model.ProjectQuantities;
                // When there is no subject, a confirmed input on the project quantities element
                // comes first. A null result from that lookup falls back to the project
                // conditions.
                return (pq != null ? User(new MeasureRequest { Subject = pq, MeasureId = request.MeasureId, Rule = request.Rule, ScopeKey = request.ScopeKey }, context) : null)
                    ?? Project(request, context);
            }
            var candidates = context.Project.DimensionInputs.Where(x => x.SubjectKey == request.Subject.Key.ToString() && x.MeasureId == request.MeasureId && x.Value.HasValue).ToList();
            if (candidates.Count == 0) return null;
            // Two or more confirmed inputs for the same subject and measure cannot be settled, so
            // the request is reported as a definition error.
            if (candidates.Count != 1) return Measurement.Missing(request.MeasureId, candidates[0].SubjectKey, "RuleDefinitionError");
            var input = candidates[0];
            // An input is rejected if its value is negative or not finite, or if an "ea" count is
            // not a whole number. It is also rejected if a boolean measure is not 0 or 1, if the
            // reviewer or save time is missing, or if its unit differs from the measure's
            // canonical unit.
            if ((input.Value.HasValue && (!UnitConverter.IsFinite(input.Value.Value) || input.Value < 0)) || (input.Unit == "ea" && input.Value != Math.Truncate(input.Value.Value)) || (ConditionInputs.IsBoolean(input.MeasureId) && input.Value != 0 && input.Value != 1) || string.IsNullOrWhiteSpace(input.Reviewer) || input.SavedAtUtc == default || context.Package.FindMeasure(request.MeasureId)?.CanonicalUnit != input.Unit)
                return Measurement.Missing(request.MeasureId, input.SubjectKey, "RuleDefinitionError");
            if (input.Fingerprint != Fingerprint(request.Subject, context.Model.Project.Phase)) return Measurement.Missing(request.MeasureId, input.SubjectKey, "UserInputReconfirmationRequired");
            return new Measurement { MeasureId = input.MeasureId, SubjectKey = input.SubjectKey, Value = input.Value, Unit = input.Unit, RawValue = input.Value, RawUnit = input.Unit,
                Source = MeasurementSource.UserConfirmed, Quality = MeasurementQuality.Validated, SnapshotId = context.Model.SnapshotId, SourceElementKeys = { input.SubjectKey },
                Evidence = new JObject { ["reference"] = input.Evidence, ["reviewer"] = input.Reviewer, ["saved_at_utc"] = input.SavedAtUtc, ["fingerprint"] = input.Fingerprint } };
        }

        /// <summary>
        /// Maps the four project-level measure ids to values from the project conditions. Any other
        /// id returns null, and so does a value that was not set.
        /// </summary>
        private static Measurement Project(MeasureRequest r, EvaluationContext c)
        {
            double? v; string unit, kind;
            switch (r.MeasureId) { case "building.gross_area": v = c.Project.GrossArea; unit = "m2"; kind = "gross_area"; break; case "site.area": v = c.Project.SiteArea; unit = "m2"; kind = "site_area"; break;
                case "building.floors_above": v = c.Project.FloorsAbove == null ? (double?)null : c.Project.FloorsAbove.Value; unit = "ea"; kind = "floors"; break;
                case "building.household_count": v = c.Project.HouseholdCount == null ? (double?)null : c.Project.HouseholdCount.Value; unit = "ea"; kind = "households"; break; default: return null; }
            if (v == null) return null;
            var canonical = c.Package.FindMeasure(r.MeasureId)?.CanonicalUnit;
            if (!UnitConverter.IsFinite(v.Value) || v < 0 || (canonical != null && canonical != unit)) return Measurement.Missing(r.MeasureId, "project", "RuleDefinitionError");
            return new Measurement { MeasureId = r.MeasureId, SubjectKey = "project", Value = v, Unit = unit, RawValue = v, RawUnit = unit, Source = MeasurementSource.UserConfirmed,
                Quality = c.Project.Approximate.Contains(kind) ? MeasurementQuality.Estimated : MeasurementQuality.Validated, SnapshotId = c.Model.SnapshotId,
                Evidence = new JObject { ["source"] = "project_conditions", ["saved_at"] = c.Project.SavedAt, ["adopted_model_value"] = c.Project.Estimated.Contains(kind) } };
        }

        public static Measurement Automatic(MeasureRequest request, EvaluationContext context)
        {
            // With no subject, the lookup moves to the project quantities element if one exists.
            // Otherwise the subject stays null, supplied is null, and the method returns null.
            if (request.Subject == null && context.Model.ProjectQuantities != null) return Automatic(new MeasureRequest { Subject = context.Model.ProjectQuantities, MeasureId = request.MeasureId, Rule = request.Rule, ScopeKey = request.ScopeKey }, context);
            var supplied = request.Subject?.Dimensions.Where(x => x.MeasureId == request.MeasureId).ToList();
            if (supplied == null || supplied.Count == 0) return null;
            // A Conflicting dimension takes priority over any usable value and is returned as a
            // copy.
            var conflicting = supplied.FirstOrDefault(x => x.Quality == MeasurementQuality.Conflicting); if (conflicting != null) return ProfileEditorService.Copy(conflicting);
            var candidates = supplied.Where(x => x.Value != null && x.Quality != MeasurementQuality.Missing).ToList();
            if (candidates.Count == 0)
            {
                // When no usable value exists, a failed geometry or relation calculation from this
                // snapshot is passed on. It must name a calculator and carry evidence and reasons,
                // so its diagnosis is kept rather than returning null.
                var failed = supplied.FirstOrDefault(x => x.Quality == MeasurementQuality.Missing && x.Value == null && (x.Source == MeasurementSource.Geometry || x.Source == MeasurementSource.Relation)
                    && !string.IsNullOrWhiteSpace(x.CalculatorId) && x.Evidence != null && x.Reasons.Count > 0 && x.SnapshotId == context.Model.SnapshotId);
                return failed == null ? null : ProfileEditorService.Copy(failed);
            }
            // Values from sources other than Geometry are preferred. Geometry values are used only
            // when nothing else is available.
            var preferred = candidates.Where(x => x.Source != MeasurementSource.Geometry).ToList(); if (preferred.Count == 0) preferred = candidates;
            if (preferred.Any(x => x.Value == null || !UnitConverter.IsFinite(x.Value.Value) || x.Value < 0)) return Measurement.Missing(request.MeasureId, request.Subject.Key.ToString(), "CalculationError");
            if (preferred.Any(x => x.Unit != context.Package.FindMeasure(request.MeasureId)?.CanonicalUnit)) return Measurement.Missing(request.MeasureId, request.Subject.Key.ToString(), "UnitMismatch");
            // The preferred values must agree to within 1e-9. For example, 2.4 and 2.4000001
            // disagree, and the result is a Conflicting measurement without a value.
            if (preferred.Any(x => Math.Abs(x.Value!.Value - preferred[0].Value!.Value) > 1e-9)) { var c = Measurement.Missing(request.MeasureId, request.Subject.Key.ToString(), "ValueConflict"); c.Quality = MeasurementQuality.Conflicting; return c; }
            // Because the sort key puts non-Validated entries before Validated ones, First picks a
            // non-Validated entry when one exists.
            var chosen = preferred.OrderBy(x => x.Quality == MeasurementQuality.Validated ? 1 : 0).First(); if (chosen.Value == null) return null; if (chosen.Unit != context.Package.FindMeasure(request.MeasureId)?.CanonicalUnit) return Measurement.Missing(request.MeasureId, request.Subject.Key.ToString(), "RuleDefinitionError");
            var result = ProfileEditorService.Copy(chosen); result.SnapshotId = context.Model.SnapshotId;
            // Built-in actual riser and tread measurements are lowered to Estimated, because the
            // finish and the measurement line are not confirmed.
            if (result.Source == MeasurementSource.BuiltIn && result.Quality == MeasurementQuality.Validated && ((request.MeasureId == "stair.riser_height" && result.CalculatorId == "Stairs.ActualRiserHeight") || (request.MeasureId == "stair.tread_depth" && result.CalculatorId == "Stairs.ActualTreadDepth"))) { result.Quality = MeasurementQuality.Estimated; result.Reasons.Add("StairFinishAndMeasurementLineUnconfirmed"); }
            return result;
        }
    }
}
