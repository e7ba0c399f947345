/*
 * Builds a two-level link fixture from file copies of an open Revit model, extracts rooms and link
 * candidates from it, and checks them against fixed counts and link paths. Run writes a middle
 * model that links one copy as Attachment and one as Overlay through CreateLink, saves it, and
 * then places it twice in a host copy. Both opened copies are closed without saving in finally
 * blocks, so a failed check still releases them. Any mismatch throws InvalidOperationException. On
 * success the evidence JSON path and summary figures are returned.
 */
namespace BIMChecker.Revit.Mapping;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Extract;
using BIMChecker.Revit.Extractor;
using Newtonsoft.Json.Linq;

/// <summary>Gate-only two-level AttachedLink/Overlay fixture; works on copies in a scratch folder.</summary>
internal static class PilotNestedLinkFixture
{
    /// <summary>
    /// The source document is only read: its PathName feeds the file copies, its Application opens
    /// the copies, and its rooms supply expected boundary points.
    /// </summary>
    public static object Run(Document source, string folder)
    {
        // A fresh GUID suffix keeps each run in its own folder, so the fixed file names below
        // cannot collide with an earlier run.
        var work = Path.Combine(folder, "TEST-ONLY-nested-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var attachedPath = Path.Combine(work, "attached.rvt");
        var overlayPath = Path.Combine(work, "overlay.rvt");
        // The attached and overlay files must exist before CreateLink builds link types on their
        // paths.
        File.Copy(source.PathName, attachedPath);
        File.Copy(source.PathName, overlayPath);
        var middlePath = Path.Combine(work, "middle.rvt");
        var parentPath = Path.Combine(work, "host.rvt");
        File.Copy(source.PathName, middlePath);
        // The attached and overlay link ids returned here are the suffixes that identify nested
        // rooms and candidates in the host checks.
        var middle = source.Application.OpenDocumentFile(middlePath);
        string attachedId;
        string overlayId;
        try
        {
            using (var tx = new Transaction(middle, "TEST ONLY nested attachment and overlay"))
            {
                tx.Start();
                attachedId = CreateLink(middle, attachedPath, AttachmentType.Attachment);
                overlayId = CreateLink(middle, overlayPath, AttachmentType.Overlay);
                if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Nested fixture transaction did not commit");
            }
            // The save must follow the commit, because the host loads middle.rvt from disk and
            // only sees links that were written to the file.
            middle.Save();
        }
        finally { middle.Close(false); }
        File.Copy(source.PathName, parentPath);
        var parent = source.Application.OpenDocumentFile(parentPath);
        try
        {
            var placements = new List<RevitLinkInstance>();
            using (var tx = new Transaction(parent, "TEST ONLY parent link"))
            {
                tx.Start();
                // Both host instances share this single link type to the saved middle model.
                var parentType = RevitLinkType.Create(parent, ModelPathUtils.ConvertUserVisiblePathToModelPath(middlePath), new RevitLinkOptions(false));
                for (var i = 0; i < 2; i++)
                {
                    var link = RevitLinkInstance.Create(parent, parentType.ElementId);
                    // Gate-only fixture pins the link to the "Working Drawings" phase; the source document is never written.
                    if (link.HasPhases()) link.CreatedPhaseId = parent.Phases.Cast<Phase>().Single(p => p.Name == "Working Drawings").Id;
                    // Instance 0 is not rotated; instance 1 is rotated 90 degrees about the
                    // vertical axis through the origin.
                    ElementTransformUtils.RotateElement(parent, link.Id, Line.CreateBound(XYZ.Zero, XYZ.BasisZ), i * Math.PI / 2);
                    // Instance 0 stays at the origin and instance 1 moves by (150, 15, 10) feet,
                    // so the two placements of the same middle model get different transforms.
                    ElementTransformUtils.MoveElement(parent, link.Id, new XYZ(i * 150d, i * 15d, i * 10d));
                    placements.Add(link);
                }
                if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Parent fixture transaction did not commit");
            }
            const string phaseName = "Working Drawings";
            var extract = RevitExtractor.Extract(parent, phaseName);
            var required = CandidateScanner.Scan(parent, "Rooms", phaseName);
            // A nested room is expected under the path "<host instance UniqueId>/<attached link
            // UniqueId>", one path for each of the two placements.
            var attached = placements.Select(p => p.UniqueId + "/" + attachedId).ToList();
            var attachedRooms = extract.Rooms.Where(r => attached.Contains(r.Key.LinkPath)).ToList();
            // Also requires 28 attached rooms (the two placements of 14 each, checked again
            // below), 70 distinct keys, no path ending in the overlay id, and for each placement a
            // diagnostic with the marker text and that placement's overlay path.
            var nestedExact = extract.Rooms.Count == 70 && attachedRooms.Count == 28 && extract.Rooms.Select(r => r.Key.ToString()).Distinct().Count() == 70
                && !extract.Rooms.Any(r => r.Key.LinkPath.EndsWith("/" + overlayId))
                && required.VisitedPlacements == 5
                && attached.All(path => required.Candidates.Any(c => c.LinkPath == path))
                && !required.Candidates.Any(c => c.LinkPath.EndsWith("/" + overlayId))
                && placements.All(p => required.Diagnostics.Any(d => d.Contains("중첩 Overlay 제외") && d.Contains(p.UniqueId + "/" + overlayId)));
            if (!nestedExact) throw new InvalidOperationException("Nested inclusion policy mismatch: " + extract.Rooms.Count + "/" + required.VisitedPlacements + "/" + string.Join(";", extract.Diagnostics.Concat(required.Diagnostics)));
            // A room with a null LevelKey fails this check whenever its own LinkPath is not null.
            if (extract.Rooms.Any(r => r.LevelKey?.LinkPath != r.Key.LinkPath || r.UnitKey != null)) throw new InvalidOperationException("Nested level/household identity mismatch");
            var transformDrift = 0d;
            foreach (var placement in placements)
            {
                var perParent = extract.Rooms.Where(r => r.Key.LinkPath == placement.UniqueId + "/" + attachedId).ToList();
                if (perParent.Count != 14) throw new InvalidOperationException("Nested repeated placement count mismatch");
                foreach (var room in perParent.Where(r => r.Boundary.Count > 0))
                {
                    // The attached file is a plain copy of the source, so a nested room's UniqueId
                    // finds the same room in the source.
                    var nested = source.GetElement(room.Key.UniqueId) as Autodesk.Revit.DB.Architecture.Room ?? throw new InvalidOperationException("Room reference missing");
                    // Evidence-only expected coordinate, unrelated to the extractor mathematics.
                    using var boundaryOptions = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
                    var first = nested.GetBoundarySegments(boundaryOptions)[0][0].GetCurve().GetEndPoint(0);
                    // The attached link inside the middle model is never moved, so only the host
                    // placement's transform is applied; feet become metres by 0.3048. Example:
                    // (1,0,0) ft under instance 1 becomes (150,16,10) ft, or (45.72, 4.8768,
                    // 3.048) m.
                    var expectedMetre = placement.GetTotalTransform().OfPoint(first).Multiply(0.3048);
                    var actualMetre = room.Boundary[0][0];
                    transformDrift = Math.Max(transformDrift, new XYZ(actualMetre.X, actualMetre.Y, actualMetre.Z).DistanceTo(expectedMetre));
                }
            }
            // The largest drift over all rooms may reach 0.0001 m (0.1 mm).
            if (transformDrift > 0.0001) throw new InvalidOperationException("Nested transform mismatch: " + transformDrift);
            var evidence = JObject.FromObject(new { gate = true, extract, scan = required });
            var evidencePath = Path.Combine(work, "evidence.json");
            File.WriteAllText(evidencePath, evidence.ToString());
            // The flags are literal true because each one reaches this line only after its check
            // above has passed.
            return new { ok = true, evidencePath, rooms = attachedRooms.Count, totalRooms = extract.Rooms.Count, placements = required.VisitedPlacements, nestedExact = true, sameParentDistinct = true, transformExact = true, keyUnique = true, transformDrift };
        }
        finally { parent.Close(false); }
    }
    /// <summary>
    /// Creates a link type for the file at path, sets its attachment kind, places one instance at
    /// the origin and returns that instance's UniqueId.
    /// </summary>
    private static string CreateLink(Document doc, string path, AttachmentType kind)
    {
        var type = RevitLinkType.Create(doc, ModelPathUtils.ConvertUserVisiblePathToModelPath(path), new RevitLinkOptions(false));
        ((RevitLinkType)doc.GetElement(type.ElementId)).AttachmentType = kind;
        var link = RevitLinkInstance.Create(doc, type.ElementId);
        // Gate-only fixture pins the link to the "Working Drawings" phase; the source document is never written.
        if (link.HasPhases()) link.CreatedPhaseId = doc.Phases.Cast<Phase>().Single(p => p.Name == "Working Drawings").Id;
        return link.UniqueId;
    }
}
