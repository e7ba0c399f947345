/*
 * Keeps a graph in which each node lists the nodes it reads, and derives a fixed build order and
 * the set of nodes downstream of a change. TopologicalOrder checks every key and input, then
 * repeatedly emits the ordinally smallest node whose inputs are all emitted. AffectedBy walks that
 * order, so each node is checked after all of its inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BIMChecker.Core.Extract {
    public sealed class DependencyGraph {
        public Dictionary<string, List<string>> Inputs { get; set; } = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        public IReadOnlyList<string> TopologicalOrder() {
            var indegree = new Dictionary<string, int>(StringComparer.Ordinal);
            var outgoing = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var pair in Inputs) {
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value == null)
                    throw new InvalidOperationException("Missing dependency node: " + pair.Key);
                var distinctInputs = pair.Value.Distinct(StringComparer.Ordinal).ToList();
                // Duplicate inputs are dropped first so the in-degree equals the number of
                // decrements a node will receive; inputs [A, A] give an in-degree of 1, not 2.
                indegree[pair.Key] = distinctInputs.Count;
                foreach (var input in distinctInputs) {
                    if (string.IsNullOrWhiteSpace(input) || !Inputs.ContainsKey(input))
                        throw new InvalidOperationException("Missing dependency node: " + input);
                    List<string> dependants;
                    if (!outgoing.TryGetValue(input, out dependants)) outgoing[input] = dependants = new List<string>();
                    dependants.Add(pair.Key);
                }
            }
            // A sorted set breaks ties by ordinal name, so the same graph always yields the same
            // order.
            var ready = new SortedSet<string>(indegree.Where(p => p.Value == 0).Select(p => p.Key), StringComparer.Ordinal);
            while (ready.Count > 0) {
                string node = ready.Min; ready.Remove(node); order.Add(node);
                List<string> dependants;
                if (outgoing.TryGetValue(node, out dependants)) foreach (string dependant in dependants) { if (--indegree[dependant] == 0) ready.Add(dependant); }
            }
            // Nodes on a cycle never reach in-degree zero and are never emitted, so fewer nodes
            // than keys means a cycle.
            if (order.Count != Inputs.Count) throw new InvalidOperationException("Dependency cycle");
            return order;
        }
        public HashSet<string> AffectedBy(IEnumerable<string> changed) {
            var current = TopologicalOrder(); var affected = new HashSet<string>(changed, StringComparer.Ordinal);
            if (affected.Any(node => !Inputs.ContainsKey(node))) throw new InvalidOperationException("Unknown changed dependency");
            // One pass is enough because every input comes before its readers; with changed {A}, B
            // reading A and C reading B, B joins the set and then C.
            foreach (string node in current) if (Inputs[node].Any(affected.Contains)) affected.Add(node);
            return affected;
        }
    }
}
