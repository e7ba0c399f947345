/*
 * Resolves one measure request for a subject into a Measurement by trying sources in a fixed
 * order: spatial resolution for level C rules, manual dimension values, room legal inputs, profile
 * parameter maps, and then automatic or built-in fallbacks. Profile maps are filtered by measure
 * and normalized category and grouped by ascending priority. They are evaluated inside a closure
 * passed to context.MemoMeasure under the "mapped:2.0" key. Each priority group tried adds an
 * attempt entry, and that list is copied into the returned measurement's evidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Relations;
using BIMChecker.Core.Rules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Measures
{
    public sealed class MappedMeasureResolver : IMeasureResolver
    {
        /// <summary>
        /// Used when no map qualifies and for computed maps; defaults to a new
        /// BuiltInMeasureResolver.
        /// </summary>
        private readonly IMeasureResolver _builtIn;
        public MappedMeasureResolver(IMeasureResolver builtIn = null) { _builtIn = builtIn ?? new BuiltInMeasureResolver(); }
        public Measurement Resolve(MeasureRequest request, EvaluationContext context)
        {
            var definition = context.Package.FindMeasure(request.MeasureId);
            // Level C rules bypass manual values, legal inputs and maps, even when the definition
            // lookup returned null.
            if (request.Rule.Level == "C") return SpatialMeasureResolver.Resolve(request, context);
            var manual = DimensionValues.User(request, context); if (manual != null) return manual;
            var legal = context.Project.RoomLegalInputs?.Rooms.FirstOrDefault(r => r.RoomKey == request.Subject?.Key.ToString());
            // A confirmed stored legal value that is absent from this context's inputs is reported
            // missing rather than used.
            if (legal?.Confirmed == true && legal.Value(request.MeasureId).HasValue && !context.RoomLegalInputs.ContainsKey(legal.RoomKey))
                return Measurement.Missing(request.MeasureId, legal.RoomKey, "UserInputReconfirmationRequired");
            // Context legal inputs count only for verified room measures of the expected shape:
            // ceiling height must be a length in m, and every other supported measure must be a
            // number with unit number.
            if (definition != null && definition.Status == "verified" && request.Subject is RoomInfo && RoomLegalInputConfiguration.Supports(request.MeasureId))
                if (definition.CanonicalUnit == (request.MeasureId == "room.legal_ceiling_height" ? "m" : "number"))
                if (definition.ValueType == (request.MeasureId == "room.legal_ceiling_height" ? "length" : "number")
                    && context.RoomLegalInputs.TryGetValue(request.Subject.Key.ToString(), out var input) && input.Value(request.MeasureId).HasValue)
                    return context.Project.RoomLegalInputs.Measurement(input, request.MeasureId, context.Model);
            // When the snapshot lists its extracted measures, a known definition outside that list
            // is reported as outside the extraction scope.
            if (definition != null && context.Model.Project.ExtractedMeasures != null && !context.Model.Project.ExtractedMeasures.Contains(definition.MeasureId))
                return Measurement.Missing(request.MeasureId, request.Subject?.Key.ToString() ?? "project", "ScopeIncomplete");
            // A map qualifies if its id matches directly or its Measure reference resolves to the
            // same definition; categories compare after stripping OST_, and a request without a
            // subject matches Project maps.
            var maps = context.Profile?.Maps.Where(m => (m.MeasureId == definition?.MeasureId || context.Package.FindMeasure(m.Measure)?.MeasureId == definition?.MeasureId)
                && NormalizeCategory(m.RevitCategory) == NormalizeCategory(request.Subject?.Category ?? "Project"))
                .OrderBy(m => m.Priority).ToList();
            // An unknown definition, an absent profile or no qualifying map sends the request to
            // the built-in resolver.
            if (definition == null || maps == null || maps.Count == 0) return _builtIn.Resolve(request, context);
            var subject = request.Subject?.Key.ToString() ?? "project";
            return context.MemoMeasure(request, "mapped:2.0", true, () =>
            {
                // A map under a different measure is a configuration defect, not "no candidate".
                if (maps.Any(m => BIMChecker.Core.Rules.CandidateRecommender.IsForbidden(definition, m.ParameterName, m.BuiltInParam, m.SharedParamGuid)))
                    return Missing("MeaningMismatch");
                // One map that fails policy validation rejects the whole request rather than being
                // skipped.
                if (maps.Any(m => BIMChecker.Core.Rules.MappingPolicy.Validate(definition, m).Count > 0))
                    return Missing("RuleDefinitionError");
                var attempts = new JArray();
                Measurement previous = null;
                // GroupBy keeps first-occurrence order, so groups run in the ascending priority
                // order from the sort above.
                foreach (var priorityGroup in maps.GroupBy(m => m.Priority))
                {
                    var conditions = priorityGroup.Select(map => new { map, applies = MappingPolicy.MatchesCondition(map, request, context) }).ToList();
                    // A single undecidable condition stops resolution instead of guessing which
                    // maps apply.
                    if (conditions.Any(item => !item.applies.HasValue)) return Missing("ApplicabilityUnknown");
                    var applicableMaps = conditions.Where(item => item.applies == true).Select(item => item.map).ToList();
                    if (applicableMaps.Count == 0) { attempts.Add(new JObject { ["priority"] = priorityGroup.Key, ["condition"] = "false" }); continue; }
                    // A later group may replace an earlier missing result only if every applicable
                    // map allows fallback from it; otherwise the earlier result stands.
                    if (previous != null && applicableMaps.Any(map => !MappingPolicy.CanFallback(map, previous))) return previous;
                    var result = Evaluate(applicableMaps);
                    attempts.Add(new JObject { ["priority"] = priorityGroup.Key, ["quality"] = result.Quality.ToString(), ["reasons"] = JArray.FromObject(result.Reasons), ["fallback_ids"] = JArray.FromObject(applicableMaps.Where(m => m.Fallback?.HasValues ?? false).Select(m => (string)m.Fallback["id"])) });
                    // Attempts go onto a deep-cloned evidence object, and they are cloned again
                    // because the attempts array keeps growing in later groups.
                    result.Evidence = result.Evidence == null ? new JObject() : (JObject)result.Evidence.DeepClone();
                    result.Evidence["mapping_attempts"] = attempts.DeepClone();
                    // A result is final unless it is Missing with no reasons or only NoMapping or
                    // EmptyValue reasons; for example, UnitMismatch stops the loop while
                    // EmptyValue moves on to the next group.
                    if (result.Quality != MeasurementQuality.Missing || result.Reasons.Any(reason => reason != "NoMapping" && reason != "EmptyValue")) return result;
                    previous = result;
                }
                // After all groups, automatic room legal and dimension values outrank the last
                // missing map result.
                return RoomLegalAutomatic.Resolve(request, context) ?? DimensionValues.Automatic(request, context) ?? previous ?? Missing("NoMapping");
            });
            Measurement Missing(string reason) => Measurement.Missing(request.MeasureId, subject, reason);
            Measurement Evaluate(List<MeasureMap> applicableMaps)
            {
                // A calculator map is keyed by the calculator id; the guard and the return below must agree.
                if (applicableMaps.Any(m => m.ValueKind == "computed"))
                {
                    // A computed map cannot share its priority group with another map.
                    if (applicableMaps.Count != 1) return Missing("RuleDefinitionError");
                    var builtIn = _builtIn as BuiltInMeasureResolver;
                    // ResolveRegistered is used when the wrapped resolver is the concrete built-in
                    // type; its result goes through ProfileEditorService.Copy before
                    // MappingVersion is stamped on it.
                    var computed = ProfileEditorService.Copy(builtIn != null ? builtIn.ResolveRegistered(request, context) : _builtIn.Resolve(request, context));
                    computed.MappingVersion = context.Profile.Version;
                    return computed.Quality == MeasurementQuality.Missing
                        ? computed
                        : (computed.CalculatorId == applicableMaps[0].Formula ? computed : Missing("RuleDefinitionError"));
                }
                if (request.Subject == null) return Missing("NoMapping");
                // Samples matched by several maps in the group are pooled once each.
                var samples = applicableMaps.SelectMany(map => request.Subject.Parameters.Where(p => Matches(map, p))).Distinct().ToList();
                if (samples.Count == 0) return Missing("NoMapping");
                var values = new List<double>();
                bool text = definition.ValueType == "text";
                foreach (var sample in samples)
                {
                    if (BIMChecker.Core.Rules.CandidateRecommender.IsForbidden(definition, sample.Name, sample.BuiltIn, sample.SharedGuid))
                        return Missing("MeaningMismatch");
                    if (text)
                    {
                        if (sample.ValueKind != "text") return Missing("UnitMismatch");
                        if (string.IsNullOrWhiteSpace(sample.Text)) return Missing("EmptyValue");
                        continue;
                    }
                    if (!sample.Value.HasValue) return Missing("EmptyValue");
                    // Numbers are converted into the definition's canonical unit first, so samples
                    // given in different units can agree.
                    if (!UnitConverter.TryConvert(sample.Value.Value, sample.Unit, definition.CanonicalUnit, out double si)) return Missing("UnitMismatch");
                    values.Add(si);
                }
                // Ambiguity means a name-based map matches more than one parameter with the same
                // ApplyTo value.
                bool ambiguous = applicableMaps.Any(map => !string.IsNullOrEmpty(map.ParameterName)
                    && request.Subject.Parameters.Where(p => Matches(map, p)).GroupBy(p => p.ApplyTo).Any(g => g.Count() > 1));
                // Numbers conflict when they differ from the first value by more than 1e-9: 2.4
                // and 2.4000000001 agree, while 2.4 and 2.45 conflict. Text compares
                // case-insensitively, so "A" and "a" agree.
                bool conflict = ambiguous || (text ? samples.Select(p => p.Text).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1 : values.Any(v => Math.Abs(v - values[0]) > 1e-9));
                var firstSample = samples[0];
                // The first sample supplies the value, raw value and source; identity prefers the
                // shared GUID, then the built-in parameter, then the name, and is null when
                // ambiguous.
                var measurement = new Measurement { MeasureId = definition.MeasureId, SubjectKey = subject, SnapshotId = context.Model.SnapshotId,
                    ParameterIdentity = ambiguous ? null : firstSample.SharedGuid ?? firstSample.BuiltIn ?? firstSample.Name, MappingVersion = context.Profile.Version,
                    CalculatorId = "mapped_parameter", CalculatorVersion = "1.0",
                    Source = firstSample.SharedGuid != null ? MeasurementSource.SharedParameter : firstSample.BuiltIn != null ? MeasurementSource.BuiltIn : MeasurementSource.MappedParameter,
                    Quality = conflict ? MeasurementQuality.Conflicting : MeasurementQuality.Validated, Value = text ? (double?)null : values[0], TextValue = text ? firstSample.Text : null, Unit = definition.CanonicalUnit,
                    RawValue = firstSample.RawValue, RawUnit = firstSample.RawUnit, SourceElementKeys = { subject },
                    Evidence = new JObject { ["parameters"] = JArray.FromObject(samples) } };
                if (conflict) measurement.Reasons.Add(ambiguous ? "AmbiguousParameter" : "ValueConflict");
                return measurement;
            }
        }
        /// <summary>
        /// Strips a leading OST_ so that "OST_Rooms" and "Rooms" compare equal.
        /// </summary>
        public static string NormalizeCategory(string category) => category.StartsWith("OST_", StringComparison.Ordinal) ? category.Substring(4) : category;
        /// <summary>
        /// A map matches by the first identifier it defines: shared GUID, else built-in parameter,
        /// else name, with the name compared case-sensitively.
        /// </summary>
        private static bool Matches(MeasureMap map, ParameterSample sample)
        {
            if (map.ApplyTo != "both" && map.ApplyTo != sample.ApplyTo) return false;
            // GUIDs compare after parsing, so formatting such as braces does not matter; a map
            // GUID that fails to parse matches nothing and does not fall through to the other
            // identifiers.
            if (!string.IsNullOrEmpty(map.SharedParamGuid)) return Guid.TryParse(map.SharedParamGuid, out var m) && Guid.TryParse(sample.SharedGuid, out var s) && m == s;
            if (!string.IsNullOrEmpty(map.BuiltInParam)) return map.BuiltInParam == sample.BuiltIn;
            return !string.IsNullOrEmpty(map.ParameterName) && map.ParameterName == sample.Name;
        }
    }
}
