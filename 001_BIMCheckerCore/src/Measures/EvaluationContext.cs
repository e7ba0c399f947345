/*
 * Holds the model, project, rule package, mapping profile and per-room and per-panel inputs used
 * to evaluate rules, and memoizes measurements for each request. MemoMeasure serializes a
 * description of the request to JSON and hashes it into a key. On a hit it returns the cached
 * Measurement; on a miss it calls the caller's factory. For a fixed set of element-local measures
 * it goes through an element measurement cache instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;
using Newtonsoft.Json;

namespace BIMChecker.Core.Measures {
    public sealed class EvaluationContext {
        public ExtractModel Model { get; set; } = new ExtractModel();
        public ProjectContext Project { get; set; } = new ProjectContext();
        public RulePackage Package { get; set; } = new RulePackage();
        public Rules.MappingProfile Profile { get; set; }
        public Dictionary<string, (bool? Value, string Evidence)> RoomTargetHints { get; set; } = new Dictionary<string, (bool?, string)>();
        public Dictionary<string, bool> PanelOpeningInputs { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, Relations.RoomLegalInput> RoomLegalInputs { get; set; } = new Dictionary<string, Relations.RoomLegalInput>();
        /// <summary>
        /// Per-context memo keyed by the Base64 SHA-256 hash built in MemoMeasure; it is never
        /// cleared here.
        /// </summary>
        readonly Dictionary<string, Measurement> _cache = new Dictionary<string, Measurement>();
        /// <summary>
        /// Defaults to one static cache that every context not given its own shares, so
        /// element-local results can be reused across contexts.
        /// </summary>
        public IncrementalMeasurementCache ElementMeasurements { get; set; } = SharedElementMeasurements;
        static readonly IncrementalMeasurementCache SharedElementMeasurements = new IncrementalMeasurementCache();
        static readonly HashSet<string> ElementLocalCalculators = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "room.area", "room.height", "door.nominal_width", "window.sill_height", "stair.clear_width", "stair.riser_height", "stair.tread_depth", "railing.height" };
        public Measurement MemoMeasure(MeasureRequest request, string resolverVersion, bool mapped, Func<Measurement> make) {
            var def = Package.FindMeasure(request.MeasureId);
            // Without an explicit ScopeKey, the scope is a JSON array of three parts: the rule
            // scope (else the measure definition's scope, else "project"), the subject's document
            // id (else the project's), and the link path (else empty).
            string scope = request.ScopeKey ?? JsonConvert.SerializeObject(new[] { request.Rule.Scope ?? def?.Scope ?? "project", request.Subject?.Key.DocumentId ?? Model.Project.DocumentId, request.Subject?.Key.LinkPath ?? "" });
            // The profile enters the key only for mapped requests, so changing it does not split
            // entries for unmapped ones.
            string raw = JsonConvert.SerializeObject(new object[] { request.MeasureId, request.Subject?.Key.ToString() ?? "project", scope, Model.SnapshotId, Project, def, resolverVersion, mapped ? Profile : null });
            string key;
            // Hashing gives a fixed 44-character key however long the serialized request is.
            using (SHA256 sha = SHA256.Create()) key = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)));
            if (!_cache.TryGetValue(key, out var value)) {
                // Only unmapped requests that have a subject and one of the listed measure ids
                // reach the element cache; all others call the factory directly.
                if (!mapped && request.Subject != null && ElementLocalCalculators.Contains(request.MeasureId)) {
                    // This dependency key leaves out Model.SnapshotId, so a result stored under an
                    // earlier snapshot matches when every listed input is equal.
                    string dependency = JsonConvert.SerializeObject(new object[] { "element-local-v1", resolverVersion, request.MeasureId, request.Subject, def, Project, Model.Project.DocumentId, Model.Project.Phase, Model.Project.ExtractedCategories, Model.Project.ExtractedMeasures });
                    value = ElementMeasurements.Get(dependency, make);
                    // Restamped with the current snapshot because the dependency key does not
                    // carry it.
                    value.SnapshotId = Model.SnapshotId;
                } else value = make();
                // Every new entry gets the scope from above, whichever path produced it.
                value.ScopeKey = scope;
                _cache[key] = value;
            }
            return value;
        }
    }
}
