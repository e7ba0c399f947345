using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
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
    /// <summary>
    /// Five parent steps lead from the test output folder up to the stubs/RevitHost sample.
    /// </summary>
    static readonly string SampleModel = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "RevitHost", "sample-model.json");

    [Fact]
    public void RevitExtractor_extracts_rooms_doors_and_the_spatial_snapshot()
    {
        // Runs before the document opens, so the extractor works on this test's thread.
        RevitThreadGuard.Initialize();
        // The sample model with a kitchen on Level 2: 주방 holds 방, which the bedroom entry must not take.
        var json = JObject.Parse(File.ReadAllText(SampleModel));
        ((JArray)json["elements"]!).Add(JObject.Parse("""{ "id": 51, "class": "Room", "category": "OST_Rooms", "level": 11, "phase_created": 2, "point": [5, 5, 10], "parameters": { "ROOM_NAME": "주방", "ROOM_NUMBER": "201" }, "boundary": [[ [[0, 0, 10], [10, 0, 10]], [[10, 0, 10], [10, 10, 10]], [[10, 10, 10], [0, 10, 10]], [[0, 10, 10], [0, 0, 10]] ]] }"""));
        // A fresh name for each run keeps parallel or repeated runs from reading each other's
        // file.
        var file = Path.Combine(Path.GetTempPath(), "addin-kitchen-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, json.ToString());
        var doc = new RevitApplication().OpenDocumentFile(file);
        var model = RevitExtractor.Extract(doc, "New Construction", null);
        Assert.Equal("주방", model.Rooms.Single(r => r.Number == "201").Use);
        var room = model.Rooms.Single(r => r.Number == "101");
        Assert.Equal("사무실", room.Use);
        // 29.5 × 19.5 ft is 575.25 ft², and times 0.09290304 m² per ft² that is about 53.443 m²,
        // compared to three decimals.
        Assert.Equal(29.5 * 19.5 * 0.09290304, room.Area, 3); // the boundary runs on the wall faces
        var door = Assert.Single(model.Doors);
        // 0.9144 m is 3 ft.
        Assert.Equal(0.9144, door.Width, 4);
        Assert.Equal(4, model.Walls.Count);
        var space = model.SpatialGeometry.Spaces.Single(s => s.Key == room.Key.ToString());
        var opening = Assert.Single(model.SpatialGeometry.Openings);
        // The opening's span equals the door width of 3 ft.
        Assert.Equal(0.9144, BIMChecker.Core.Spatial.SpatialGeometry.Dist(opening.Start, opening.End), 4);
        Assert.Contains(space.Key, new[] { opening.FromSpaceKey, opening.ToSpaceKey });
        // There are as many barriers as extracted walls: four.
        Assert.Equal(4, model.SpatialGeometry.Barriers.Count);
    }
}
