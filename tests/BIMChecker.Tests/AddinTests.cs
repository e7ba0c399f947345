using Autodesk.Revit.DB;
using BIMChecker.Core.Rules;
using BIMChecker.Revit;
using BIMChecker.Revit.Extractor;
using BIMChecker.Revit.Storage;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace BIMChecker.Tests;

/// <summary>004's jobs that run without WPF, on the Revit stand-in.</summary>
public class AddinTests
{
    static readonly string SampleModel = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "RevitHost", "sample-model.json");

    [Fact]
    public void ProjectContext_is_kept_in_the_saved_model()
    {
        var file = Path.Combine(Path.GetTempPath(), "addin-context-" + Guid.NewGuid().ToString("N") + ".rvt");
        var doc = new RevitApplication().NewProjectDocument(UnitSystem.Metric);
        Assert.True(ProjectContextStore.Save(doc, new ProjectContext { PhaseName = "New Construction", SiteArea = 812.5 }));
        doc.SaveAs(file, new SaveAsOptions());
        // A new session opens the file: the context comes from the model's own storage, not from
        // the backup written under the unsaved title.
        var reopened = new RevitApplication().OpenDocumentFile(file);
        var loaded = ProjectContextStore.Load(reopened);
        Assert.Equal("New Construction", loaded.PhaseName);
        Assert.Equal(812.5, loaded.SiteArea);
        File.Delete(file);
    }

    [Fact]
    public void RevitExtractor_extracts_rooms_doors_and_the_spatial_snapshot()
    {
        RevitThreadGuard.Initialize();
        var doc = new RevitApplication().OpenDocumentFile(SampleModel);
        var model = RevitExtractor.Extract(doc, "New Construction", null);
        var room = Assert.Single(model.Rooms);
        Assert.Equal("101", room.Number);
        Assert.Equal(29.5 * 19.5 * 0.09290304, room.Area, 3); // the boundary runs on the wall faces
        var door = Assert.Single(model.Doors);
        Assert.Equal(0.9144, door.Width, 4);
        Assert.Equal(4, model.Walls.Count);
        var space = Assert.Single(model.SpatialGeometry.Spaces);
        Assert.Equal(room.Key.ToString(), space.Key);
        var opening = Assert.Single(model.SpatialGeometry.Openings);
        Assert.Equal(0.9144, BIMChecker.Core.Spatial.SpatialGeometry.Dist(opening.Start, opening.End), 4);
        Assert.Contains(space.Key, new[] { opening.FromSpaceKey, opening.ToSpaceKey });
        Assert.Equal(4, model.SpatialGeometry.Barriers.Count);
    }
}
