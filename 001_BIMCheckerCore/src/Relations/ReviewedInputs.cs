/*
 * Validates reviewer-supplied inputs against an extracted model, applies them to it, and counts
 * the devices serving a room from confirmed relations. PanelOpeningTypes groups curtain panels on
 * exterior walls by room and panel type. Each group gets a SHA-256 fingerprint of its serialized
 * data, so a saved openable choice matches only while those panels are unchanged.
 * ReviewInputConfiguration.Apply first clears the model's review-derived state. It then rejects
 * the whole configuration unless document, phase, confirmation, evidence and a model-wide
 * fingerprint agree, and otherwise stamps the services, stair reviews, completeness entries and
 * ratios it sets with the model's snapshot id. DeviceServiceRegistry.Count depends on that stamp,
 * because it refuses to count when its SnapshotId differs from the model's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Rules;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Core.Relations
{
    /// <summary>
    /// Reviewed room-to-device assignments plus per-room coverage records, usable only for the
    /// snapshot whose id it carries.
    /// </summary>
    public sealed class DeviceServiceRegistry
    {
        public string SnapshotId { get; set; } = "";
        public List<DeviceServiceRelation> Relations { get; set; } = new List<DeviceServiceRelation>();
        public List<DeviceServiceCoverage> Coverage { get; set; } = new List<DeviceServiceCoverage>();
        /// <summary>
        /// Counts devices of one kind in a room, or returns a Missing measurement with a reason.
        /// For example, if a room's relations point to two sprinklers and one detector, counting
        /// "sprinkler" skips the detector and gives Value 2, with SourceElementKeys listing the
        /// room key first and then both sprinkler keys.
        /// </summary>
        public Measurement Count(ExtractModel model, RoomInfo room, string kind, string measureId)
        {
            Func<string, Measurement> missing = reason => Measurement.Missing(measureId, room.Key.ToString(), reason);
            // Refuses when the snapshot is unset or stale, relations were not extracted, any link
            // is unloaded, any diagnostic exists, or the room key matches other than exactly one
            // room.
            if (string.IsNullOrWhiteSpace(SnapshotId) || SnapshotId != model.SnapshotId
                || model.Project.RelationsIncluded == false || model.Project.LinkCount != model.Project.LinkLoaded
                || model.Diagnostics.Count > 0 || model.Rooms.Count(r => r.Key.ToString() == room.Key.ToString()) != 1)
                return missing("ScopeIncomplete");
            // Only "sprinkler" and "detector" map to a category; any other kind gives NoMapping.
            string category = kind == "sprinkler" ? "Sprinklers" : kind == "detector" ? "FireAlarmDevices" : "";
            if (category == "") return missing("NoMapping");
            // A null category list skips this check; a non-null list must contain both the device
            // category and Rooms.
            if (model.Project.ExtractedCategories != null && (!model.Project.ExtractedCategories.Contains(category)
                || !model.Project.ExtractedCategories.Contains("Rooms")))
                return missing("ScopeIncomplete");
            // Exactly one coverage record may exist for this room and kind, and it must be
            // complete and carry evidence.
            var coverage = Coverage.Where(c => c.RoomKey == room.Key.ToString() && c.Kind == kind).ToList();
            if (coverage.Count != 1 || !coverage[0].Complete || string.IsNullOrWhiteSpace(coverage[0].Evidence))
                return missing("ScopeIncomplete");
            var relations = Relations.Where(r => r.RoomKey == room.Key.ToString()).ToList();
            var devices = new List<DeviceInfo>();
            foreach (var relation in relations)
            {
                // The device key must resolve to exactly one device, and this is checked before
                // the kind. An unresolved key therefore fails the whole count even when it belongs
                // to another kind.
                var matches = model.Devices.Where(d => d.Key.ToString() == relation.DeviceKey).ToList();
                if (matches.Count != 1) return missing("MissingRelation");
                // Relations to devices of other kinds are skipped without checking confirmation or
                // duplicates.
                if (matches[0].Kind != kind) continue;
                // A counted device needs a confirmed relation with evidence and must appear only
                // once among the room's relations.
                if (!relation.Confirmed || string.IsNullOrWhiteSpace(relation.Evidence)
                    || relations.Count(r => r.DeviceKey == relation.DeviceKey) != 1)
                    return missing("MissingRelation");
                devices.Add(matches[0]);
            }
            // The assignments in the evidence are limited to relations whose device was counted.
            return new Measurement
            {
                MeasureId = measureId, SubjectKey = room.Key.ToString(), ScopeKey = room.Key.ToString(),
                SnapshotId = model.SnapshotId, Value = devices.Count, Unit = "ea",
                Quality = MeasurementQuality.Validated, Source = MeasurementSource.Relation,
                CalculatorId = "room_served_device_count", CalculatorVersion = "1.0",
                SourceElementKeys = devices.Select(d => d.Key.ToString()).Prepend(room.Key.ToString()).ToList(),
                Evidence = new JObject
                {
                    ["kind"] = kind, ["coverage_evidence"] = coverage[0].Evidence,
                    ["assignments"] = JArray.FromObject(relations.Where(r => devices.Any(d => d.Key.ToString() == r.DeviceKey)))
                }
            };
        }
    }

    /// <summary>
    /// One room's curtain panels of a single panel type, with the fingerprint that a reviewer's
    /// openable choice is tied to.
    /// </summary>
    public sealed class PanelOpeningGroup
    {
        public string RoomKey { get; set; } = "";
        public string RoomName { get; set; } = "";
        public string TypeKey { get; set; } = "";
        public string TypeName { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        public List<BuildingPartInfo> Panels { get; set; } = new List<BuildingPartInfo>();
        /// <summary>
        /// A saved choice applies only to the same room, type and fingerprint, and only if it has a
        /// save time and a reviewer. Any change to the fingerprinted panel data therefore voids it.
        /// </summary>
        public bool Matches(PanelTypeOpeningInput input)
            => input.RoomKey == RoomKey && input.TypeKey == TypeKey && input.Fingerprint == Fingerprint
            && input.SavedAtUtc != default(DateTime) && !string.IsNullOrWhiteSpace(input.Reviewer);
        /// <summary>
        /// Builds a new choice for this group, stamped with the current UTC time.
        /// </summary>
        public PanelTypeOpeningInput Choice(bool openable, string reviewer)
            => new PanelTypeOpeningInput
            {
                RoomKey = RoomKey, TypeKey = TypeKey, IsOpenable = openable, Fingerprint = Fingerprint,
                SavedAtUtc = DateTime.UtcNow, Reviewer = reviewer
            };
    }

    public static class PanelOpeningTypes
    {
        public static List<PanelOpeningGroup> Groups(ExtractModel model)
        {
            var result = new List<PanelOpeningGroup>();
            foreach (RoomInfo room in model.Rooms)
            {
                // Keeps curtain panels that have a type key and sit in this room within the same
                // document and link path. Their host wall must also be an exterior wall in that
                // same document and link path.
                var panels = model.BuildingParts.Where(p => p.Category == "CurtainPanels"
                    && !string.IsNullOrWhiteSpace(p.PanelTypeKey) && p.Room == room.Key.UniqueId
                    && p.Key.DocumentId == room.Key.DocumentId && p.Key.LinkPath == room.Key.LinkPath
                    && model.Walls.Any(w => w.Key.DocumentId == p.Key.DocumentId && w.Key.LinkPath
                        == p.Key.LinkPath && w.Key.UniqueId == p.HostWall && w.IsExterior));
                foreach (var group in panels.GroupBy(p => p.PanelTypeKey))
                {
                    // Ordinal key order keeps the fingerprint independent of enumeration order,
                    // and ordered[0] supplies the display name.
                    List<BuildingPartInfo> ordered = group.OrderBy(p => p.Key.ToString(), StringComparer.Ordinal).ToList();
                    IEnumerable<JObject> panelValues = ordered.Select(p =>
                    {
                        // Parameter data and dimension snapshot ids are removed so that they do
                        // not change the fingerprint.
                        var value = JObject.FromObject(p); value.Remove("params"); value.Remove("Parameters");
                        foreach (JToken dimension in value["Dimensions"]?.Children() ?? Enumerable.Empty<JToken>())
                            dimension["snapshot_id"] = null;
                        return value;
                    });
                    // The room area and the project phase are hashed too, so changing either voids
                    // saved choices.
                    string evidence = JsonConvert.SerializeObject(new
                    {
                        document = model.Project.DocumentId, phase = model.Project.Phase, room = room.Key.ToString(),
                        area = room.Area, panels = panelValues
                    });
                    byte[] hash;
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                        hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(evidence));
                    // The type name joins the non-blank family and type names (falling back to
                    // Name) with " / ". The fingerprint is the 64-character hex hash without
                    // dashes.
                    result.Add(new PanelOpeningGroup
                    {
                        RoomKey = room.Key.ToString(), RoomName = room.Display, TypeKey = group.Key,
                        TypeName = string.Join(" / ", new[] { ordered[0].FamilyName, ordered[0].TypeName ?? ordered[0].Name }
                            .Where(s => !string.IsNullOrWhiteSpace(s))), Fingerprint = BitConverter.ToString(hash).Replace("-", ""),
                        Panels = ordered
                    });
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Persisted review inputs, valid only for the document, phase and model fingerprint they were
    /// confirmed against.
    /// </summary>
    public sealed class ReviewInputConfiguration
    {
        public string DocumentId { get; set; } = "";
        public string Phase { get; set; }
        public DateTime ConfirmedAtUtc { get; set; }
        public string Fingerprint { get; set; } = "";
        public string Evidence { get; set; } = "";
        /// <summary>
        /// Serialized spatial scopes at review time; compared only when completeness entries exist.
        /// </summary>
        public string ScopeFingerprint { get; set; }
        public DeviceServiceRegistry Services { get; set; } = new DeviceServiceRegistry();
        public List<ScopedRatioInput> Ratios { get; set; } = new List<ScopedRatioInput>();
        public List<CompletenessEntry> Completeness { get; set; } = new List<CompletenessEntry>();
        public List<StairTraversalReview> StairTraversals { get; set; } = new List<StairTraversalReview>();
        /// <summary>
        /// Hashes document, phase, link counts, and every room, door, window, wall, stair, railing,
        /// parking and device element in ordinal key order. Parameters are removed and dimension
        /// snapshot ids nulled, and levels are included too.
        /// </summary>
        public static string ComputeFingerprint(ExtractModel model)
        {
            string json = JsonConvert.SerializeObject(new
            {
                document = model.Project.DocumentId, phase = model.Project.Phase,
                linkCount = model.Project.LinkCount, linkLoaded = model.Project.LinkLoaded,
                elements = model.Rooms.Cast<ElementInfo>().Concat(model.Doors).Concat(model.Windows)
                    .Concat(model.Walls).Concat(model.Stairs).Concat(model.Railings).Concat(model.Parking)
                    .Concat(model.Devices).OrderBy(e => e.Key.ToString(), StringComparer.Ordinal).Select(e =>
                        { var j = JObject.FromObject(e); j.Remove("Parameters"); foreach (JToken dimension
                            in j["Dimensions"]?.Children() ?? Enumerable.Empty<JToken>()) dimension["snapshot_id"] = null; return j; })
                    .ToList(),
                levels = model.Levels.OrderBy(l => l.ElementId).ThenBy(l => l.Name, StringComparer.Ordinal).ToList()
            });
            byte[] hash;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(json));
            return BitConverter.ToString(hash).Replace("-", "");
        }

        /// <summary>
        /// Review-derived state is cleared before validation, so a rejected configuration returns
        /// false and leaves none of its old inputs in the model.
        /// </summary>
        public bool Apply(ExtractModel model)
        {
            model.DeviceServices = new DeviceServiceRegistry();
            model.RatioInputs.Clear();
            model.StairTraversalReviews.Clear();
            model.StairReviewSnapshotId = null;
            model.Completeness.Entries.RemoveAll(e => e.Source == "review_inputs");
            if (DocumentId != model.Project.DocumentId || Phase != model.Project.Phase
                || ConfirmedAtUtc == default(DateTime) || string.IsNullOrWhiteSpace(Evidence)
                || Fingerprint != ComputeFingerprint(model)) return false;
            // Each stair traversal must name a stair from the floor graph, carry evidence, and be
            // the only review for that stair.
            var stairKeys = new System.Collections.Generic.HashSet<string>(
                StairFloorGraph.Build(model).References.Select(r => r.StairKey));
            if (StairTraversals.Any(r => !stairKeys.Contains(r.StairKey) || string.IsNullOrWhiteSpace(r.Evidence))
                || StairTraversals.GroupBy(r => r.StairKey).Any(g => g.Count() != 1)) return false;
            // Completeness entries additionally require the spatial scopes to serialize exactly as
            // they did at review.
            if (Completeness.Count > 0)
            {
                if (ScopeFingerprint != JsonConvert.SerializeObject(model.Spatial)) return false;
                // Allowed scope keys are confirmed scopes with evidence, plus "project".
                var scopes = new System.Collections.Generic.HashSet<string>(model.Spatial.Scopes
                    .Where(s => s.Confirmed && !string.IsNullOrWhiteSpace(s.Evidence))
                    .Select(s => ScopeResolver.Key(DocumentId, s.Kind, s.Id))) { "project" };
                // Each entry needs an allowed scope, a known domain, a defined state, evidence and
                // a listed category. The triple of scope, category and domain must also be unique.
                if (Completeness.Any(e => !scopes.Contains(e.ScopeKey) || !ProjectContext.DomainList.Any(d => d.Code == e.Domain)
                        || !Enum.IsDefined(typeof(CompletenessState), e.State) || string.IsNullOrWhiteSpace(e.Evidence)
                        || !new[] { "Rooms", "Doors", "Windows", "Walls", "Stairs", "Railings", "Parking",
                            "Sprinklers", "FireAlarmDevices", "GenericModel" }.Contains(e.Category))
                    || Completeness.GroupBy(e => new { e.ScopeKey, e.Category, e.Domain }).Any(g => g.Count() != 1)) return false;
                // Tagging the entries "review_inputs" lets the next Apply remove them before it
                // revalidates.
                foreach (CompletenessEntry entry in ProfileEditorService.Copy(Completeness))
                {
                    entry.Source = "review_inputs";
                    model.Completeness.Entries.Add(entry);
                }
            }
            // Stamping the current snapshot id is what lets DeviceServiceRegistry.Count accept
            // these relations.
            model.DeviceServices = ProfileEditorService.Copy(Services);
            model.DeviceServices.SnapshotId = model.SnapshotId;
            model.StairTraversalReviews = ProfileEditorService.Copy(StairTraversals);
            model.StairReviewSnapshotId = model.SnapshotId;
            model.RatioInputs = ProfileEditorService.Copy(Ratios);
            // Both sides of each ratio are stamped with the snapshot they were applied to.
            foreach (ScopedRatioInput ratio in model.RatioInputs)
            {
                if (ratio.Numerator != null) ratio.Numerator.SnapshotId = model.SnapshotId;
                if (ratio.Denominator != null) ratio.Denominator.SnapshotId = model.SnapshotId;
            }
            return true;
        }
    }
}
