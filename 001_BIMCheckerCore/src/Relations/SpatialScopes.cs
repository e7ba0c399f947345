/*
 * Holds a registry of confirmed building, floor and unit scopes with per-element assignments, and
 * groups elements into registered scopes of a requested kind. TryResolve first validates the whole
 * registry: unique confirmed ids with evidence, buildings at the root, floors under buildings, and
 * units under floors or buildings. It then maps each element through its single assignment,
 * derives its floor and walks up parent links. Any inconsistency fails the whole call instead of
 * dropping the element; the one exception is confirmed floor common spaces, which are skipped when
 * units are requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;

namespace BIMChecker.Core.Relations;

public sealed class SpatialScope
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? ParentId { get; set; }
    public string Name { get; set; } = "";
    public bool Confirmed { get; set; }
    public string Evidence { get; set; } = "";
}
public sealed class SpatialAssignment
{
    public string ElementKey { get; set; } = "";
    public string ScopeId { get; set; } = "";
    /// <summary>
    /// Optional explicit floor. It is required for a unit directly under a building, and otherwise
    /// must agree with the derived floor.
    /// </summary>
    public string? FloorScopeId { get; set; }
    /// <summary>
    /// Marks a floor-level common area. It is rejected on unit and building assignments.
    /// </summary>
    public bool CommonSpaceConfirmed { get; set; }
    public bool Confirmed { get; set; }
    public string Evidence { get; set; } = "";
}
public sealed class SpatialRegistry
{
    public List<SpatialScope> Scopes { get; set; } = new();
    public List<SpatialAssignment> Assignments { get; set; } = new();
}

public sealed class ResolvedScope
{
    public string Key { get; set; } = "";
    public List<ElementInfo> Elements { get; set; } = new();
}

public sealed class StairTraversalReview
{
    public string StairKey { get; set; } = "";
    public bool Traversable { get; set; }
    public string Evidence { get; set; } = "";
}

/// <summary>Resolves only registered immutable ids. No display name or overlap guesswork.</summary>
public static class ScopeResolver
{
    /// <summary>
    /// Document id and scope id are URI-escaped so their slashes cannot be mistaken for separators;
    /// kind is inserted as-is.
    /// </summary>
    public static string Key(string documentId, string kind, string id) => "scope/" + Uri.EscapeDataString(documentId) + "/" + kind + "/" + Uri.EscapeDataString(id);

    /// <summary>
    /// On any failure it returns false with empty groups and the generic confirmation-needed
    /// message, because groups are set only on success. Requested scopes that end up with no
    /// elements still appear as empty groups.
    /// </summary>
    public static bool TryResolve(ExtractModel model, string kind, IEnumerable<ElementInfo> subjects, out List<ResolvedScope> groups, out string error)
    {
        groups = new List<ResolvedScope>();
        error = "동·층·세대 범위의 명시적 확인 필요";
        var list = subjects.ToList();
        // The project scope needs no registry: all subjects form one group.
        if (kind == "project")
        {
            groups.Add(new ResolvedScope { Key = "project", Elements = list });
            error = "";
            return true;
        }
        if (kind is not ("building" or "floor" or "unit") || string.IsNullOrWhiteSpace(model.Project.DocumentId)) return false;
        var registry = model.Spatial;
        // One unconfirmed, evidence-less or duplicate scope anywhere in the registry fails every
        // request, not just the elements that use it.
        if (registry.Scopes.Any(s => string.IsNullOrWhiteSpace(s.Id) || !s.Confirmed || string.IsNullOrWhiteSpace(s.Evidence)) || registry.Scopes.GroupBy(s => s.Id).Any(g => g.Count() != 1)) return false;
        var scopes = registry.Scopes.ToDictionary(s => s.Id);
        // These parent rules keep the hierarchy acyclic and at most three levels deep. That is
        // what lets the upward walk below index parents without checks.
        foreach (var scope in scopes.Values)
        {
            if (scope.Kind == "building") { if (!string.IsNullOrEmpty(scope.ParentId)) return false; continue; }
            if (scope.Kind is not ("floor" or "unit") || scope.ParentId == null || !scopes.TryGetValue(scope.ParentId, out var parent)) return false;
            if (scope.Kind == "floor" && parent.Kind != "building") return false;
            if (scope.Kind == "unit" && parent.Kind is not ("floor" or "building")) return false;
        }
        var requested = scopes.Values.Where(s => s.Kind == kind).ToList();
        if (requested.Count == 0) return false;
        var byId = requested.ToDictionary(s => s.Id, s => new ResolvedScope { Key = Key(model.Project.DocumentId, kind, s.Id) });
        foreach (var element in list)
        {
            // Zero assignment rows and several rows both fail.
            var rows = registry.Assignments.Where(a => a.ElementKey == element.Key.ToString()).ToList();
            if (rows.Count != 1 || !rows[0].Confirmed || string.IsNullOrWhiteSpace(rows[0].Evidence) || !scopes.TryGetValue(rows[0].ScopeId, out var leaf)) return false;
            var assigned = rows[0];
            SpatialScope? floor = null;
            if (assigned.FloorScopeId != null && (!scopes.TryGetValue(assigned.FloorScopeId, out floor) || floor.Kind != "floor")) return false;
            // A unit takes its floor from its parent; a unit directly under a building
            // needs an explicit floor scope of that building. A floor-wide common area
            // must state the floor scope explicitly.
            if (leaf.Kind == "unit")
            {
                if (assigned.CommonSpaceConfirmed) return false;
                // The validation loop above already guaranteed this parent exists.
                var unitParent = scopes[leaf.ParentId!];
                if (unitParent.Kind == "floor")
                {
                    if (floor != null && floor.Id != unitParent.Id) return false;
                    floor = unitParent;
                }
                else if (floor == null || floor.ParentId != unitParent.Id) return false;
            }
            else if (leaf.Kind == "floor")
            {
                if (floor != null && floor.Id != leaf.Id) return false;
                floor = leaf;
            }
            else if (floor != null || assigned.CommonSpaceConfirmed) return false;
            // A requested scope is exact. Descendants receive their own ids; a unit
            // assignment must never collapse to its floor/building requested group.
            if (kind == "unit" && leaf.Kind != "unit") { if (assigned.CommonSpaceConfirmed && leaf.Kind == "floor") continue; return false; }
            // For a floor request, a unit is grouped under its derived floor. For a unit directly
            // under a building, that is the explicit floor scope rather than its registry parent.
            if (kind == "floor" && leaf.Kind == "unit") leaf = floor!;
            // Walk up from the registered leaf without falling back to a broad
            // matching category or guessing the parent by display name.
            while (leaf.Kind != kind && leaf.ParentId != null) leaf = scopes[leaf.ParentId];
            // A building-level assignment cannot satisfy a floor request, for example, and fails
            // here.
            if (leaf.Kind != kind) return false;
            byId[leaf.Id].Elements.Add(element);
        }
        // Ordering by key ordinally gives a stable group order.
        groups = byId.Values.OrderBy(g => g.Key, StringComparer.Ordinal).ToList(); error = ""; return true;
    }
}
