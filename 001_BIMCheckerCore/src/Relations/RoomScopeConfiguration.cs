/*
 * Stores a confirmed spatial scope registry for one document and phase. Apply installs it on a
 * model only while document, phase, room-membership fingerprint and confirmation evidence all
 * still hold. When RoomsComplete is set, Apply also marks room completeness for each scope.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Spatial;
using Newtonsoft.Json;

namespace BIMChecker.Core.Relations
{
    public sealed class RoomScopeConfiguration
    {
        public string DocumentId { get; set; } = "";
        public string Phase { get; set; }
        public string MembershipFingerprint { get; set; } = "";
        public SpatialRegistry Registry { get; set; } = new SpatialRegistry();
        public bool RoomsComplete { get; set; }
        public string Evidence { get; set; } = "";
        public DateTime ConfirmedAtUtc { get; set; }

        public static string Fingerprint(ExtractModel model)
        {
            // Each room contributes its key and its level key, or an empty string when it has
            // none, sorted ordinally. Reordering rooms keeps the hash, while adding, removing or
            // relevelling a room changes it. The output is lowercase hex.
            var canonical = JsonConvert.SerializeObject(model.Rooms.Select(r => new[] { r.Key.ToString(), r.LevelKey?.ToString() ?? "" }).OrderBy(r => r[0], StringComparer.Ordinal));
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-", "").ToLowerInvariant();
        }

        public bool Apply(ExtractModel model)
        {
            // The model is reset before any check, so a false return leaves it with an empty
            // registry and without the scope room-completeness entries.
            model.Spatial = new SpatialRegistry();
            model.Completeness.Entries.RemoveAll(e => e.Category == "Rooms" && e.ScopeKey.StartsWith("scope/", StringComparison.Ordinal));
            if (DocumentId != model.Project.DocumentId || Phase != model.Project.Phase || MembershipFingerprint != Fingerprint(model) || ConfirmedAtUtc == default || string.IsNullOrWhiteSpace(Evidence)) return false;
            var candidateModel = new ExtractModel { Project = model.Project, Spatial = Registry };
            // The stored registry is first tested against the current rooms on a throwaway model,
            // before it replaces model.Spatial.
            if (!ScopeResolver.TryResolve(candidateModel, "floor", model.Rooms, out _, out _)) return false;
            model.Spatial = ProfileEditorService.Copy(Registry);
            if (RoomsComplete) foreach (var scope in Registry.Scopes)
            {
                var key = ScopeResolver.Key(DocumentId, scope.Kind, scope.Id);
                // Existing room entries for this scope key are removed first, so repeated applies
                // do not stack duplicate entries.
                model.Completeness.Entries.RemoveAll(e => e.ScopeKey == key && e.Category == "Rooms");
                model.Completeness.Entries.Add(new CompletenessEntry { ScopeKey = key, Category = "Rooms", State = CompletenessState.Complete, Evidence = Evidence + " · " + ConfirmedAtUtc.ToString("o") });
            }
            return true;
        }
    }
}
