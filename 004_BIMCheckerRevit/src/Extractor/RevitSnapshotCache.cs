/*
 * Turns Revit document-change events into invalidations of the shared snapshot store. A deletion,
 * or an event with no added or modified ids, invalidates the document with no family list.
 * Otherwise only the touched families are named, and any failure clears the whole store.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Relations;
using System.Collections.Concurrent;
using System.Linq;

namespace BIMChecker.Revit.Extractor;

/// <summary>
/// The process-lifetime, document-scoped cached store plus revision-precise
/// invalidation subscriber for the Revit host.
/// </summary>

internal static class RevitSnapshotCache
{
    internal static readonly SnapshotCache Store = new();
    internal static bool LastReused { get; set; }

    internal static void Invalidate() => Store.Invalidate();

    internal static void Invalidate(DocumentChangedEventArgs change)
    {
        try
        {
            var document = change.GetDocument();
            // Deleted ids are not classified by element type; any deletion takes the
            // document-level path.
            if (change.GetDeletedElementIds().Count > 0)
            {
                Store.InvalidateDocument(DocumentIdentity.RuntimeFor(document), null);
                return;
            }
            var changed = change.GetAddedElementIds().Concat(change.GetModifiedElementIds())
                .ToList();
            if (changed.Count == 0)
            {
                Store.InvalidateDocument(DocumentIdentity.RuntimeFor(document), null);
                return;
            }
            // Each changed element is tagged "TextNotes" if it is a TextNote and "Model"
            // otherwise. Editing only text notes names just TextNotes; a mixed edit names both.
            var families = changed.Select(id => document.GetElement(id) is TextNote
                ? "TextNotes" : "Model").Distinct().ToList();
            Store.InvalidateDocument(DocumentIdentity.RuntimeFor(document), families);
        }
        catch
        {
            // Never reuse a snapshot after an event whose scope is unknown.
            Store.Invalidate();
        }
    }
}
