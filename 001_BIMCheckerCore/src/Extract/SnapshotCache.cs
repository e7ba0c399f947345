/*
 * Keeps up to four extracted snapshots as JSON strings under caller keys. Each hit deserializes a
 * fresh ExtractModel, so changes a caller makes never reach the stored text. A generation counter,
 * bumped by both invalidation methods, stops a snapshot built during an invalidation from being
 * stored afterwards. An insertion-order queue runs beside the dictionary and decides which entry
 * is evicted first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BIMChecker.Core.Extract
{
    /// <summary>
    /// ExtractModel snapshots keyed by the caller's key.
    /// Cached entries are never handed out directly, so callers cannot poison the cache.
    /// </summary>
    public sealed class SnapshotCache
    {
        /// <summary>
        /// One lock guards _entries, _order and _generation together; the factory call in
        /// GetOrCreate runs outside it.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Dictionary<string, string> _entries = new Dictionary<string, string>();
        /// <summary>
        /// Keys in insertion order for eviction; it must only ever hold keys that are in _entries.
        /// </summary>
        private readonly Queue<string> _order = new Queue<string>();
        private long _generation;

        public void Invalidate()
        {
            lock (_gate)
            {
                _generation++;
                _entries.Clear();
                _order.Clear();
            }
        }

        /// <summary>Selectively remove snapshots tied to one document whose inputs intersect
        /// <paramref name="changedCategories"/>; snapshots without lineage are dropped.</summary>
        public void InvalidateDocument(string documentId, IEnumerable<string> changedCategories)
        {
            lock (_gate)
            {
                _generation++;
                // Prefixed so the names match the dependency graph's input names; a null argument
                // leaves changed null.
                var changed = changedCategories != null
                    ? changedCategories.Distinct().Select(c => "category:" + c).ToList()
                    : null;
                foreach (var key in _entries.Keys.ToList())
                {
                    bool remove = true;
                    try
                    {
                        // Any snapshot that cannot be deserialized or read keeps remove = true and
                        // is dropped. A snapshot whose sources do not include documentId is kept.
                        // A same-document snapshot is kept only when a non-empty change list and a
                        // graph with a "snapshot" input show it is unaffected.
                        var p = JsonConvert.DeserializeObject<ExtractModel>(_entries[key]).Project;
                        // A snapshot without lineage is dropped rather than risk staleness.
                        if (p.SourceDocumentIds == null || p.SourceDocumentIds.Count == 0) { remove = true; }
                        else if (!p.SourceDocumentIds.Contains(documentId)) { remove = false; }
                        else if (changed != null && changed.Count > 0 && p.Dependencies != null
                                 && p.Dependencies.Inputs.ContainsKey("snapshot"))
                        {
                            remove = p.Dependencies.AffectedBy(changed).Contains("snapshot");
                        }
                    }
                    catch { }
                    if (remove) _entries.Remove(key);
                }
                // Rebuilds the queue from surviving keys, keeping their order, so later eviction
                // never dequeues a key that is already gone.
                var kept = _order.Where(_entries.ContainsKey).ToList();
                _order.Clear();
                foreach (var k in kept) _order.Enqueue(k);
            }
        }

        public ExtractModel GetOrCreate(
            string key,
            Func<ExtractModel> factory,
            out bool reused)
        {
            long start;
            lock (_gate)
            {
                // Records the generation before building; any invalidation while the factory runs
                // changes it.
                start = _generation;
                if (_entries.TryGetValue(key, out var json))
                {
                    reused = true;
                    return JsonConvert.DeserializeObject<ExtractModel>(json);
                }
            }

            // The factory runs unlocked, so two callers can build the same key at once; only the
            // first to finish stores its result.
            var builtJson = JsonConvert.SerializeObject(factory());
            lock (_gate)
            {
                // A build that overlaps an invalidation, or loses the race for the key, is still
                // returned but not stored. Before storing, the oldest entries are evicted until
                // fewer than four remain.
                if (start == _generation && !_entries.ContainsKey(key))
                {
                    while (_entries.Count >= 4) _entries.Remove(_order.Dequeue());
                    _entries.Add(key, builtJson);
                    _order.Enqueue(key);
                }
            }
            reused = false;
            // The caller gets a deserialized copy, not the object the factory returned.
            return JsonConvert.DeserializeObject<ExtractModel>(builtJson);
        }
    }
}
