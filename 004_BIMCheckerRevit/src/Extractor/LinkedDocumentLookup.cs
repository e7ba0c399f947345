/*
 * Finds the linked document and the host's link type for a link instance that may sit in the host
 * or inside another linked model. The constructor indexes the host's link instances by type id
 * once. Resolve then matches a nested link's type by absolute path among the child link types of
 * its parent type. It falls back to the documents loaded by host instances of that type when the
 * nested one has none loaded.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DBDocument = Autodesk.Revit.DB.Document;

namespace BIMChecker.Revit.Extractor;

internal sealed class LinkedDocumentLookup
{
    private readonly DBDocument _host;
    private readonly Dictionary<long, List<RevitLinkInstance>> _instances;
    public LinkedDocumentLookup(DBDocument host)
    {
        _host = host;
        // Instances sharing a link type are grouped under that type's id value for the fallback
        // lookup.
        _instances = new FilteredElementCollector(host)
            .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
            .GroupBy(i => i.GetTypeId().Value).ToDictionary(g => g.Key, g => g.ToList());
    }
    public DBDocument? Resolve(RevitLinkInstance source, ElementId hostParentType, out ElementId hostType)
    {
        hostType = ElementId.InvalidElementId;
        var active = source.GetLinkDocument();
        // An instance owned by the host needs no matching, and its own type is the host type.
        if (source.Document.Equals(_host))
        {
            hostType = source.GetTypeId();
            return active;
        }
        // Without a host parent type, the source's document is returned while hostType stays
        // invalid.
        if (_host.GetElement(hostParentType) is not RevitLinkType parent) return active;
        if (source.Document.GetElement(source.GetTypeId()) is not RevitLinkType observedType) return null;
        ModelPath observedPath;
        try { observedPath = observedType.GetExternalFileReference().GetAbsolutePath(); }
        catch { return active; }
        // A child type whose path cannot be read is left out instead of failing the whole match.
        var candidates = parent.GetChildIds().Select(id => _host.GetElement(id)).OfType<RevitLinkType>()
            .Where(t => { try { return t.GetExternalFileReference().GetAbsolutePath().Compare(observedPath) == 0; } catch { return false; } })
            .ToList();
        // No match or more than one match yields null with hostType left invalid.
        if (candidates.Count != 1) return null;
        hostType = candidates[0].Id;
        if (active is not null) return active;
        if (!_instances.TryGetValue(hostType.Value, out var matching)) return null;
        // The fallback succeeds only when all host instances of the type load one and the same
        // document.
        var documents = matching.Select(i => i.GetLinkDocument()).Where(d => d is not null).Select(d => d!)
            .Distinct().ToList();
        return documents.Count == 1 ? documents[0] : null;
    }
}
