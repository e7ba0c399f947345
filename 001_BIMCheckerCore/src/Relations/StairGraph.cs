/*
 * Builds a graph of stair links between levels from the extracted stairs and answers whether two
 * levels are joined by confirmed stairs. Build validates each stair and attaches a traversal
 * review only when that review belongs to the current snapshot. HasConfirmedConnection then
 * searches only the edges whose review confirmed traversal and carries evidence.
 */
using System.Collections.Generic;
using System.Linq;
using BIMChecker.Core.Extract;

namespace BIMChecker.Core.Relations
{
    public sealed class StairFloorReference
    {
        public string StairKey { get; set; } = ""; public string AssemblyKey { get; set; } = "";
        public string BaseLevelKey { get; set; } = ""; public string TopLevelKey { get; set; } = "";
        public string Source { get; set; } = "Revit.Stairs.BaseTopLevel";
        public string TraversalState { get; set; } = "Unknown";
        public string? ReviewEvidence { get; set; }
    }
    public sealed class StairFloorGraph
    {
        public List<StairFloorReference> References { get; set; } = new List<StairFloorReference>();
        public List<string> UnresolvedStairs { get; set; } = new List<string>();
        /// <summary>
        /// Members of one multistory stair share an AssemblyKey, so they are counted once.
        /// </summary>
        public int ModelAssemblyCount => References.Select(r => r.AssemblyKey).Distinct().Count();
        public int? IndependentEgressCount => null;
        public static StairFloorGraph Build(ExtractModel model)
        {
            var graph = new StairFloorGraph();
            foreach (var group in model.Stairs.GroupBy(s => s.Key.ToString()))
            {
                var first = group.First();
                // A stair stays unresolved when its key string occurs more than once or it lacks a
                // UniqueId. It is also rejected when a level key is missing, blank or from another
                // document or link, or when base and top are the same level. Topology issues or a
                // multistory assembly from another document or link reject it too.
                if (group.Count() != 1 || string.IsNullOrWhiteSpace(first.Key.UniqueId) || !Same(first.Key, first.BaseLevelKey) || !Same(first.Key, first.TopLevelKey) || first.BaseLevelKey.ToString() == first.TopLevelKey.ToString() || first.TopologyIssues.Count > 0 || (first.MultistoryStairsKey != null && !Same(first.Key, first.MultistoryStairsKey))) { graph.UnresolvedStairs.Add(group.Key); continue; }
                var reviews = model.StairTraversalReviews.Where(r => r.StairKey == group.Key).ToList();
                // A review counts only when its snapshot matches a non-blank model snapshot and
                // the stair has exactly one review with non-blank evidence. Otherwise the state is
                // Unknown and no evidence is kept.
                bool fresh = model.StairReviewSnapshotId == model.SnapshotId && !string.IsNullOrWhiteSpace(model.SnapshotId) && reviews.Count == 1 && !string.IsNullOrWhiteSpace(reviews[0].Evidence);
                graph.References.Add(new StairFloorReference { StairKey = group.Key, AssemblyKey = (first.MultistoryStairsKey ?? first.Key).ToString(), BaseLevelKey = first.BaseLevelKey.ToString(), TopLevelKey = first.TopLevelKey.ToString(), TraversalState = fresh ? (reviews[0].Traversable ? "Confirmed" : "Blocked") : "Unknown", ReviewEvidence = fresh ? reviews[0].Evidence : null });
            }
            return graph;
        }
        /// <summary>
        /// Checks only that b exists, has a UniqueId and shares a's document and link path; the
        /// UniqueIds themselves are not compared.
        /// </summary>
        internal static bool Same(ElementKey a, ElementKey? b) => b != null && !string.IsNullOrWhiteSpace(b.UniqueId) && a.DocumentId == b.DocumentId && a.LinkPath == b.LinkPath;
        public bool HasConfirmedConnection(string fromLevel, string toLevel)
        {
            if (string.IsNullOrWhiteSpace(fromLevel) || string.IsNullOrWhiteSpace(toLevel) || fromLevel == toLevel) return false;
            var adjacency = new Dictionary<string, List<string>>();
            static void Link(string a, string b, ref Dictionary<string, List<string>> m) { if (!m.TryGetValue(a, out var l)) m[a] = l = new List<string>(); l.Add(b); }
            // Each confirmed stair adds an edge in both directions, so the search ignores which
            // level is base and which is top.
            foreach (var edge in References.Where(r => r.TraversalState == "Confirmed" && !string.IsNullOrWhiteSpace(r.ReviewEvidence))) { Link(edge.BaseLevelKey, edge.TopLevelKey, ref adjacency); Link(edge.TopLevelKey, edge.BaseLevelKey, ref adjacency); }
            var seen = new HashSet<string> { fromLevel }; var queue = new Queue<string>(); queue.Enqueue(fromLevel);
            // This is a breadth-first search. With edges L1–L2 and L2–L3, a query from L1 to L3
            // reaches L2 first, then finds L3 and returns true.
            while (queue.Count > 0) { string current = queue.Dequeue(); if (!adjacency.TryGetValue(current, out var next)) continue; foreach (string other in next) { if (other == toLevel) return true; if (seen.Add(other)) queue.Enqueue(other); } }
            return false;
        }
    }
}
