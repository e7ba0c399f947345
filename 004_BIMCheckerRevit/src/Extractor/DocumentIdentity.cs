using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;

namespace BIMChecker.Revit.Extractor;

/// <summary>
/// Stable identity for a Revit file: the project's own UniqueId qualified with its
/// file path. The same file always yields the same identity and a Save As yields a new one.
/// </summary>
internal static class DocumentIdentity
{
    /// <summary>
    /// Returns the hashed identity of a saved document, or a session identity for an
    /// unsaved one.
    /// </summary>
    public static string For(Document doc)
    {
        if (string.IsNullOrEmpty(doc.PathName))
        {
            return RuntimeFor(doc);
        }
        // The path is lowercased, so paths differing only in letter case give the same identity.
        string id = doc.ProjectInformation.UniqueId + "|" + doc.PathName.ToLowerInvariant();
        using (SHA256 sha256 = SHA256.Create())
        {
            return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(id)))
                               .Replace("-", "")
                               .ToLowerInvariant();
        }
    }

    private static readonly List<(Document Document, string Id)> Unsaved = new();

    /// <summary>
    /// Identity for an unsaved document, stable for the rest of the session.
    /// </summary>
    public static string RuntimeFor(Document doc)
    {
        // Closed documents are pruned on each call so the list does not hold dead handles.
        Unsaved.RemoveAll(entry => !entry.Document.IsValidObject);
        foreach (var entry in Unsaved)
        {
            if (entry.Document.Equals(doc)) return entry.Id;
        }
        // A new random ID each session, so an unsaved document gets a different identity after
        // restart.
        string id = "session-" + Guid.NewGuid().ToString("N");
        Unsaved.Add((doc, id));
        return id;
    }
}
