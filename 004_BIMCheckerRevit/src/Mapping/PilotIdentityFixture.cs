/*
 * Runs a test-only sequence of document identity checks against a Revit fixture and returns a JSON
 * report of the outcomes. It extracts and checks the fixture once, saves it under a new file name,
 * and then requires three things: the identity must change, comparing the two check runs must be
 * rejected with InvalidDataException, and the room.area measure must resolve to distinct objects
 * for the two snapshots. It then closes the fixture and reopens the saved file to confirm its
 * identity holds. Finally it creates two unsaved project documents and confirms each keeps its
 * identity when found through the application's document list, and that the two differ. Each
 * failed check throws InvalidOperationException, and the fixture document is closed before the
 * method returns.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Revit.Extractor;
using Newtonsoft.Json.Linq;

namespace BIMChecker.Revit.Mapping;

internal static class PilotIdentityFixture
{
    public static JObject Run(UIApplication app, Document fixture, string folder, string phase,
        RulePackage package, ProjectContext context)
    {
        // The identity is read before SaveAs, because reading it afterwards would already give the
        // new identity.
        var originalId = DocumentIdentity.For(fixture);
        var first = RevitExtractor.Extract(fixture, phase, package.Profiles[0]);
        var firstRun = CheckEngine.Run(package, first, context, new MappedMeasureResolver(null), package.Profiles[0]);
        var saved = Path.Combine(folder, "save_as_fixture.rvt");
        // Because OverwriteExistingFile is false, SaveAs fails if save_as_fixture.rvt is already
        // in the folder from an earlier run.
        fixture.SaveAs(saved, new SaveAsOptions { OverwriteExistingFile = false });
        var savedId = DocumentIdentity.For(fixture);
        if (originalId == savedId)
        {
            throw new InvalidOperationException("Save As retained the old document identity");
        }
        // The phase and first profile match the first extraction, so the two runs should differ
        // only in their source document.
        var second = RevitExtractor.Extract(fixture, phase, package.Profiles[0]);
        var secondRun = CheckEngine.Run(package, second, context, new MappedMeasureResolver(null), package.Profiles[0]);
        var crossBlocked = false;
        try
        {
            // Compare is expected to throw InvalidDataException for runs from different documents;
            // a normal return fails the fixture, and any other exception is not caught here.
            RunComparer.Compare(firstRun, secondRun);
        }
        catch (InvalidDataException)
        {
            crossBlocked = true;
        }
        if (!crossBlocked)
        {
            throw new InvalidOperationException("Different Save As documents were compared");
        }
        var evaluation = new EvaluationContext { Model = first, Project = context, Package = package };
        var resolver = new BuiltInMeasureResolver();
        var firstMeasure = resolver.Resolve(
            new MeasureRequest { MeasureId = "room.area", Subject = first.Rooms[0] }, evaluation);
        // Model is switched before the second Resolve so each request is evaluated against the
        // snapshot its room came from; both snapshots need at least one room.
        evaluation.Model = second;
        var secondMeasure = resolver.Resolve(
            new MeasureRequest { MeasureId = "room.area", Subject = second.Rooms[0] }, evaluation);
        // This tests object identity, not value, so equal areas from the two snapshots still pass.
        if (ReferenceEquals(firstMeasure, secondMeasure))
        {
            throw new InvalidOperationException("Save As reused cached source identity");
        }
        // Close(false) discards any unsaved changes, so the caller must not use the fixture
        // document after Run.
        fixture.Close(false);
        var reopened = app.Application.OpenDocumentFile(saved);
        try
        {
            if (DocumentIdentity.For(reopened) != savedId)
            {
                throw new InvalidOperationException("Saved identity changed on reopen");
            }
        }
        finally
        {
            // Runs even when the identity check throws, so the reopened file is never left open.
            reopened.Close(false);
        }
        var unsaved = app.Application.NewProjectDocument(UnitSystem.Imperial);
        try
        {
            var unsavedId = DocumentIdentity.For(unsaved);
            // Single throws unless exactly one open document equals the new unsaved one.
            var wrapper = app.Application.Documents.Cast<Document>().Single(d => d.Equals(unsaved));
            if (DocumentIdentity.For(wrapper) != unsavedId)
            {
                throw new InvalidOperationException("Unsaved document wrapper changed identity");
            }
            var other = app.Application.NewProjectDocument(UnitSystem.Imperial);
            try
            {
                if (DocumentIdentity.For(other) == unsavedId)
                {
                    throw new InvalidOperationException("Unsaved documents share identity");
                }
            }
            finally
            {
                other.Close(false);
            }
        }
        finally
        {
            unsaved.Close(false);
        }
        // These flags can be literal true, because every check that could make them false has
        // already thrown.
        return new JObject
        {
            ["test_only"] = true,
            ["old_id"] = originalId,
            ["save_as_id"] = savedId,
            ["save_as_path"] = saved,
            ["reopen_stable"] = true,
            ["cross_document_compare_blocked"] = crossBlocked,
            ["cache_separated"] = true,
            ["unsaved_wrapper_stable"] = true,
            ["unsaved_documents_separate"] = true
        };
    }
}
