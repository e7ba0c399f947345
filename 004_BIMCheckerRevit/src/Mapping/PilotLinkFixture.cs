/*
 * Builds a test-only linked-model fixture from one source model and checks how extraction,
 * candidate scanning and result selection treat linked rooms and doors. Three copies of the source
 * are made: one becomes the host and two become link targets, and the Occupant value is changed in
 * the second target only. The host then gets three rotated and moved placements, two of the first
 * link and one of the second. Every count, coordinate, parameter sample and UI selection must
 * match before a JSON summary is returned. The finally block switches the UI back to the source
 * model before closing the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.UI;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Mapping;

internal static class PilotLinkFixture
{
    // Creates fully local linked snapshots and returns the document to its original path.
    public static JObject Run(UIApplication app, string sourcePath, string folder, string phaseName)
    {
        var hostPath = Path.Combine(folder, "link_host_fixture.rvt");
        var firstPath = Path.Combine(folder, "linked_fixture.rvt");
        var secondPath = Path.Combine(folder, "other_linked_fixture.rvt");
        // Copy is called with overwrite false, so it throws if any of the three files already
        // exist in the folder; each run needs a fresh folder.
        File.Copy(sourcePath, hostPath, false); File.Copy(sourcePath, firstPath, false); File.Copy(sourcePath, secondPath, false);
        var localParameterId = 0L;
        var secondDoc = app.Application.OpenDocumentFile(secondPath);
        try
        {
            // Revit assigns parameter element ids independently in each .rvt; the collision is intentional and test-only.
            using (var transaction = new Transaction(secondDoc, "TEST ONLY local parameter ID collision"))
            {
                transaction.Start();
                foreach (var room in new FilteredElementCollector(secondDoc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
                {
                    var locals = room.GetParameters("Occupant");
                    // Each room must have exactly one non-shared Occupant parameter with a
                    // positive id; otherwise the collision check later would prove nothing.
                    if (locals.Count != 1 || locals[0].IsShared || locals[0].Id.Value <= 0) throw new InvalidOperationException("Fixture requires a unique non-shared local Occupant parameter");
                    var parameter = locals[0]; localParameterId = parameter.Id.Value;
                    if (!parameter.Set("TEST-OTHER-DOCUMENT")) throw new InvalidOperationException("Cannot set local fixture parameter");
                }
                transaction.Commit();
            }
            // The edited value has to be saved to disk because the host loads this file as a link
            // and reads it from there.
            secondDoc.Save();
        }
        finally { if (secondDoc.IsValidObject) secondDoc.Close(false); }

        var doc = app.Application.OpenDocumentFile(hostPath);
        try
        {
            var placements = new List<RevitLinkInstance>();
            using (var transaction = new Transaction(doc, "TEST ONLY repeated transformed links"))
            {
                transaction.Start();
                var first = RevitLinkType.Create(doc, ModelPathUtils.ConvertUserVisiblePathToModelPath(firstPath), new RevitLinkOptions(false));
                var second = RevitLinkType.Create(doc, ModelPathUtils.ConvertUserVisiblePathToModelPath(secondPath), new RevitLinkOptions(false));
                // i = 0 and 1 place the first link and i = 2 places the second. The rotations are
                // 0°, 90° and 180°, and the moves are (100,0,0), (200,20,10) and (300,40,20) in
                // Revit internal units.
                for (var i = 0; i < 3; i++)
                {
                    var selected = i < 2 ? first : second;
                    var placement = RevitLinkInstance.Create(doc, selected.ElementId);
                    ElementTransformUtils.RotateElement(doc, placement.Id, Line.CreateBound(XYZ.Zero, XYZ.BasisZ), i * Math.PI / 2);
                    ElementTransformUtils.MoveElement(doc, placement.Id, new XYZ(100 * (i + 1), 20 * i, 10 * i));
                    placements.Add(placement);
                }
                transaction.Commit();
            }

            var baseline = RevitExtractor.Extract(doc, phaseName);
            var scan = CandidateScanner.Scan(doc, "Rooms", phaseName);
            // 56 rooms means the host's 14 plus 14 for each of the three placements, and the scan
            // must visit four placements in total.
            if (baseline.Rooms.Where(r => !r.Key.IsLinked).ToList().Count != 14 || baseline.Rooms.Count != 56 || scan.VisitedPlacements != 4)
                throw new InvalidOperationException($"Loaded link counts differ: {baseline.Rooms.Count}/{scan.VisitedPlacements}:{string.Join(";", baseline.Diagnostics)}");
            // Both placements of the first link point at the same file, so their room keys must
            // still differ through the placement's link path.
            if (baseline.Rooms.Select(r => r.Key.ToString()!).Distinct().Count() != 56) throw new InvalidOperationException("Repeated link identity collision");
            if (baseline.Rooms.Any(r => r.UnitKey != null)) throw new InvalidOperationException("Link placement must not become a household identifier");

            var rows = new JArray();
            foreach (var placement in placements)
            {
                var linked = placement.GetLinkDocument()!;
                var expected = RevitExtractor.Extract(linked, phaseName);
                var expectedDoor = expected.Doors.First(d => d.Location != null);
                var actualDoor = baseline.Doors.Single(d => d.Key.LinkPath == placement.UniqueId && d.Key.UniqueId == expectedDoor.Key.UniqueId);
                var p = expectedDoor.Location!; var m = actualDoor.Location!;
                // Extracted locations are in metres. The expected point is turned into feet, moved
                // through the placement's total transform, and turned back into metres on the next
                // line for comparison.
                var transformed = placement.GetTotalTransform().OfPoint(new XYZ(p.X / 0.3048, p.Y / 0.3048, p.Z / 0.3048));
                var error = new XYZ(m.X, m.Y, m.Z).DistanceTo(transformed.Multiply(0.3048));
                // The allowed error is 1e-7 m. The door's host id must also be the link instance
                // id, not the id of the element inside the link.
                if (error > 1e-7 || actualDoor.Key.HostElementId != placement.Id.Value) throw new InvalidOperationException("Link coordinate/host selection identity differs");
                var placementCandidates = scan.Candidates.Where(c => c.LinkPath == placement.UniqueId).ToList();
                // Every candidate from this placement must name the linked document as its source.
                if (placementCandidates.Count == 0 || placementCandidates.Any(c => c.SourceDocument != linked.Title)) throw new InvalidOperationException("Linked candidate source missing");
                var occupant = placementCandidates.Single(c => c.Name == "Occupant" && c.ApplyTo == "instance");
                var expectedSource = linked.Title == "other_linked_fixture";
                // Only the placement of other_linked_fixture (i = 2) may show the edited sample.
                // The two placements of the first link keep the source model's value.
                if ((occupant.Sample == "TEST-OTHER-DOCUMENT") != expectedSource) throw new InvalidOperationException("Local parameter value mixed across documents");
                var linkedRoomParameter = new FilteredElementCollector(linked).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().First().GetParameters("Occupant").Single();
                // Both linked files come from the same source, so their Occupant parameters share
                // one id. A lookup by id alone would therefore mix up the two documents' values.
                if (linkedRoomParameter.Id.Value != localParameterId) throw new InvalidOperationException("Fixture local IDs must deliberately collide");
                rows.Add(new JObject
                {
                    ["link_path"] = placement.UniqueId,
                    ["host_id"] = placement.Id.Value,
                    ["source_document"] = linked.Title,
                    ["candidate_count"] = placementCandidates.Count,
                    ["door_coordinate_error_m"] = error,
                    ["local_parameter_id"] = localParameterId,
                    ["local_parameter_sample"] = occupant.Sample,
                    ["room_count"] = baseline.Rooms.Count(r => r.Key.LinkPath == placement.UniqueId)
                });
            }
            doc.Save();

            // The host is opened in the UI so that selection can be driven through it; a
            // non-template 3D view is needed to show linked elements.
            var hostUi = app.OpenAndActivateDocument(hostPath);
            var view = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().First(v => !v.IsTemplate);
            hostUi.ActiveView = view;
            foreach (var row in rows)
            {
                var placementPath = (string)row["link_path"]!;
                var door = baseline.Doors.First(d => d.Key.LinkPath == placementPath && d.Location != null);
                // The result carries only the link instance id. The check below expects the
                // selection to resolve to the source element inside that link.
                var result = new CheckResult { SubjectKey = door.Key.ToString()!, ElementIds = { door.Key.HostElementId } };
                ResultSelection.Apply(hostUi, baseline.Project.DocumentId, result, true);
                var selectedReference = hostUi.Selection.GetReferences().Single();
                // The single selected reference must point at the link instance and, inside it, at
                // the door's own element id.
                if (selectedReference.ElementId.Value != door.Key.HostElementId || selectedReference.LinkedElementId.Value != door.Key.ElementId) throw new InvalidOperationException("UI did not select the linked source element");
                row["selected_source_id"] = selectedReference.LinkedElementId.Value;
                row["source_selection_verified"] = true;
            }
            var wrongDocumentBlocked = false;
            // A document id that does not match the active document must throw
            // InvalidOperationException; any other exception type propagates out of the fixture.
            try { ResultSelection.Apply(app.ActiveUIDocument, "wrong-document", new CheckResult { ElementIds = { placements[0].Id.Value } }, false); }
            catch (InvalidOperationException) { wrongDocumentBlocked = true; }
            if (!wrongDocumentBlocked) throw new InvalidOperationException("Cross-document selection was not blocked");
            return new JObject
            {
                ["test_only"] = true,
                ["host_path"] = hostPath,
                ["rooms"] = baseline.Rooms.Count,
                ["wrong_document_selection_blocked"] = wrongDocumentBlocked,
                ["unconfirmed_unit_ids"] = baseline.Rooms.Count(r => r.UnitKey == null),
                ["placements"] = rows,
                ["scan"] = JObject.FromObject(scan),
                ["diagnostics"] = JArray.FromObject(baseline.Diagnostics)
            };
        }
        finally
        {
            // Paths are compared case-insensitively. If the host is still the active UI document,
            // the source model is opened so the host is no longer active when it is closed.
            if (string.Equals(app.ActiveUIDocument?.Document.PathName, hostPath, StringComparison.OrdinalIgnoreCase))
                app.OpenAndActivateDocument(sourcePath);
            if (doc.IsValidObject) doc.Close(false);
        }
    }
}
