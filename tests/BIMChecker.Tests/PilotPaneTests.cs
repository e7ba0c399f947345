/*
 * Runs Draft import and export code inside a hosted Revit document. One test builds a native wall
 * from a Draft mesh and checks the openings cut for its holes. Another pastes a Draft selection
 * file, and two more query the selection and lookup named pipes. Each test calls Start, which
 * launches a RevitHost.Host and a background loop that ticks it every 20 ms; Dispose cancels the
 * loop and waits for it before stopping the host. Draft geometry is written in Y-up metres and
 * turned into Revit's Z-up feet with Foot.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Garnevia.DraftBridge;
using Garnevia.PilotPane;
using Xunit;

// The tests point the per-user data folder (XDG_DATA_HOME) at their own temp folders, and the
// Revit stand-in host is one per process, so test classes do not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BIMChecker.Tests;

/// <summary>003's Draft paste and Draft selection pipes, run in the Revit stand-in host.</summary>
public sealed class PilotPaneTests : IDisposable
{
    /// <summary>
    /// Metres per foot: dividing metres by it gives feet (1 m is about 3.281 ft), and multiplying
    /// feet by it gives metres.
    /// </summary>
    const double Foot = 0.3048;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty data folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("pilot-pane-").FullName;
    /// <summary>
    /// Stays null until Start runs, which is why Dispose calls host?.Stop().
    /// </summary>
    RevitHost.Host host;
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Starts out completed, so Dispose's Wait returns at once when a test never called Start.
    /// </summary>
    Task idle = Task.CompletedTask;

    /// <summary>
    /// Set before any Start, so everything resolving the per-user data folder lands in this test's
    /// folder.
    /// </summary>
    public PilotPaneTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);

    Document Start(string model)
    {
        // A fresh host per test; a null model is passed straight through to Start.
        host = new RevitHost.Host();
        host.Start(Array.Empty<string>(), model);
        // The host only moves when Tick is called; this loop keeps ticking while the test body
        // awaits paste runs and pipe replies, and it stops once the stop token is cancelled.
        idle = Task.Run(async () => { while (!stop.IsCancellationRequested) { host.Tick(); await Task.Delay(20); } });
        return host.UIApplication.ActiveUIDocument.Document;
    }

    /// <summary>
    /// The order matters: cancel, wait for the loop to exit so no Tick overlaps Stop, then stop the
    /// host.
    /// </summary>
    public void Dispose() { stop.Cancel(); idle.Wait(); host?.Stop(); }

    /// <summary>Horizontal faces of a Draft wall 0.2 m thick along x (Y-up metres): each (from, to, y) strip across the thickness.</summary>
    static (double[] Vertices, int[] Triangles) WallMesh(params (double From, double To, double Y)[] strips)
    {
        // Vertices are flat x, y, z triples, and triangles index whole vertices.
        var vertices = new List<double>(); var triangles = new List<int>();
        foreach (var (from, to, y) in strips)
        {
            // Index of the strip's first vertex: after one strip the list holds 12 doubles, so n =
            // 4 and the triangles are (4,5,6) and (4,6,7).
            int n = vertices.Count / 3;
            // The corners run round the quad, so the two triangles split it along one diagonal and
            // span the full 0.2 m thickness from z = -0.1 to 0.1.
            vertices.AddRange([from, y, -0.1, to, y, -0.1, to, y, 0.1, from, y, 0.1]);
            triangles.AddRange([n, n + 1, n + 2, n, n + 2, n + 3]);
        }
        return (vertices.ToArray(), triangles.ToArray());
    }

    // A 6 m wall, 3 m high, with a door hole at 1.0-2.0 m (floor to 2.1 m) and a window hole at 3.5-5.0 m (0.9-2.1 m).
    static readonly (double[] Vertices, int[] Triangles) TwoHoleWall = WallMesh((0, 1, 0), (2, 6, 0), (0, 6, 3), (1, 2, 2.1), (3.5, 5, 0.9), (3.5, 5, 2.1));
    /// <summary>
    /// Same wall as the mesh, in metres: 6 m along x, 3 m high, 0.2 m thick.
    /// </summary>
    const string WallData = """{"start":[0,0,0],"end":[6,0,0],"mid":null,"height":3,"thickness":0.2,"type":"Generic - 200mm"}""";

    [Fact]
    public void NativeWallFindsTwoHolesAndOpensThem()
    {
        var doc = Start(null);
        // Draft (x, y, z) becomes Revit (x, -z, y) in feet; for example (1, 2.1, 0.1) becomes
        // about (3.281, -0.328, 6.890).
        var points = TwoHoleWall.Vertices.Chunk(3).Select(v => new XYZ(v[0] / Foot, -v[2] / Foot, v[1] / Foot)).ToArray();
        // Revit only lets a document change inside a started transaction.
        using (var t = new Transaction(doc, "wall"))
        {
            t.Start();
            // No inserts are passed, so any Opening found below comes from the holes in the mesh
            // alone.
            NativeDraftWall.Create(doc, JsonDocument.Parse(WallData).RootElement, points, TwoHoleWall.Triangles, new List<JsonElement>());
            t.Commit();
        }
        // Each Opening's model bounding box is reduced to min/max X and Z, turned back into metres
        // rounded to 3 places and sorted by min X, so the door comes before the window.
        var holes = new FilteredElementCollector(doc).OfClass(typeof(Opening)).Select(o => o.get_BoundingBox(null))
            .Select(b => new[] { b.Min.X, b.Max.X, b.Min.Z, b.Max.Z }.Select(v => Math.Round(v * Foot, 3)).ToArray()).OrderBy(h => h[0]).ToList();
        Assert.Equal([[1, 2, 0, 2.1], [3.5, 5, 0.9, 2.1]], holes);
    }

    [Fact]
    public async Task DraftPasteCreatesTheWallItsInsertsAndShapesAndRefusesAnEmptySelection()
    {
        var doc = Start(null);
        // The selection file sits in the per-user data folder that the constructor pointed at this
        // test's temp folder.
        var selection = Path.Combine(folder, "selection.json");
        // The inserts name their host by the wall item's key "w1", and their centres are Draft
        // metres.
        var items = new JsonArray
        {
            new JsonObject { ["key"] = "w1", ["wall"] = JsonNode.Parse(WallData), ["vertices"] = JsonSerializer.SerializeToNode(TwoHoleWall.Vertices), ["triangles"] = JsonSerializer.SerializeToNode(TwoHoleWall.Triangles) },
            JsonNode.Parse("""{"insert":{"host":"w1","kind":"door","family":"Single-Flush","type":"0915 x 2134mm","center":[1.5,1.05,0]}}"""),
            JsonNode.Parse("""{"insert":{"host":"w1","kind":"window","family":"Fixed","type":"0915 x 1220mm","center":[4.25,1.5,0]}}"""),
            JsonNode.Parse("""{"name":"Draft line","vertices":[0,0,2,3,0,2],"lines":[0,1]}"""),
            JsonNode.Parse("""{"name":"Draft mesh","vertices":[0,0,3,1,0,3,0,1,3],"triangles":[0,1,2]}"""),
        };
        File.WriteAllText(selection, new JsonObject { ["items"] = items }.ToJsonString());
        using var bridge = new Bridge(47821, selection);
        using var paste = new DraftPaste();

        // The count matches the five items: one wall, two inserts and two shapes.
        Assert.Equal(5, await paste.Run(DraftPaste.DocumentKey(doc), CancellationToken.None));
        var wall = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>());
        var inserts = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        Assert.Equal(["Doors", "Windows"], inserts.Select(i => i.Category.Name).Order());
        // Both inserts end up hosted by the pasted wall, so the "w1" key was resolved to the new
        // wall.
        Assert.All(inserts, i => Assert.Equal(wall.Id, i.Host.Id));
        // The Draft hole is 1.0 m x 2.1 m, so the door type is duplicated and resized to it.
        var door = inserts.Single(i => i.Category.Name == "Doors").Symbol;
        // DOOR_WIDTH is read in feet and compared in metres to 6 decimals.
        Assert.Equal(1.0, door.get_Parameter(BuiltInParameter.DOOR_WIDTH).AsDouble() * Foot, 6);
        var shapes = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().ToList();
        Assert.Equal(["Draft line", "Draft mesh"], shapes.Select(s => s.Name).Order());
        // Every pasted shape carries the same ApplicationId tag.
        Assert.All(shapes, s => Assert.Equal("GarneviaPilot.Draft", s.ApplicationId));

        // Second case: the same paste over an empty item list.
        File.WriteAllText(selection, """{"items":[]}""");
        var count = new FilteredElementCollector(doc).GetElementCount();
        // The empty run throws, and the unchanged element count shows it added nothing first.
        await Assert.ThrowsAsync<InvalidDataException>(() => paste.Run(DraftPaste.DocumentKey(doc), CancellationToken.None));
        Assert.Equal(count, new FilteredElementCollector(doc).GetElementCount());
    }

    // A wall with a held box mesh and a window in it whose size is on its type (WINDOW_WIDTH/HEIGHT).
    const string SelectionModel = """
    { "title": "Draft selection", "elements": [
      { "id": 1, "class": "Phase", "name": "New Construction" },
      { "id": 2, "class": "Level", "category": "OST_Levels", "name": "Level 1", "elevation": 0 },
      { "id": 3, "class": "WallType", "category": "OST_Walls", "name": "Generic - 200mm", "kind": "Basic", "width": 0.656168 },
      { "id": 4, "class": "Family", "name": "Fixed", "placement": "OneLevelBasedHosted" },
      { "id": 5, "class": "FamilySymbol", "category": "OST_Windows", "name": "1000 x 1200mm", "family": 4, "parameters": { "WINDOW_WIDTH": 3.28084, "WINDOW_HEIGHT": 3.937008 } },
      { "id": 10, "class": "Wall", "category": "OST_Walls", "name": "Wall A", "type": 3, "level": 2, "phase_created": 1, "curve": [[0,0,0],[20,0,0]],
        "geometry": [ { "mesh": { "vertices": [0,0,0, 20,0,0, 20,0,10, 0,0,10], "triangles": [0,1,2, 0,2,3] } } ] },
      { "id": 11, "class": "FamilyInstance", "category": "OST_Windows", "name": "1000 x 1200mm", "type": 5, "host": 10, "level": 2, "phase_created": 1, "point": [10,0,0],
        "geometry": [ { "mesh": { "vertices": [9,0,3, 11,0,3, 11,0,7], "triangles": [0,1,2] } } ] }
    ] }
    """;

    static async Task<JsonNode> Ask(string pipeName, string request)
    {
        // The process id is appended so the name matches the server opened in this same process; a
        // null request opens the pipe read-only.
        using var pipe = new NamedPipeClientStream(".", $"{pipeName}-{Environment.ProcessId}", request == null ? PipeDirection.In : PipeDirection.InOut);
        await pipe.ConnectAsync(5000);
        // The request is one newline-ended line, flushed before the reply is read.
        if (request != null) { pipe.Write(System.Text.Encoding.UTF8.GetBytes(request + "\n")); pipe.Flush(); }
        // ReadToEndAsync returns only once the server closes its end, and the whole reply is
        // parsed as one JSON value.
        return JsonNode.Parse(await new StreamReader(pipe).ReadToEndAsync());
    }

    [Fact]
    public async Task SelectionPipeSendsTheSelectedWallAndWindow()
    {
        var model = Path.Combine(folder, "model.json");
        File.WriteAllText(model, SelectionModel);
        Start(model);
        // The selection is set before DraftSelection(false) is created, and the pipe reply reports
        // these two elements.
        host.UIApplication.ActiveUIDocument.Selection.SetElementIds([new ElementId(10), new ElementId(11)]);
        using var selection = new DraftSelection(false);

        var reply = await Ask("GarneviaDraftSelection", null);
        var models = reply["models"].AsArray();
        Assert.Equal(2, models.Count);
        // The wall curve ends at x = 20 ft, which is 20 × 0.3048 = 6.096 m.
        Assert.Equal(6.096, (double)models[0]["anchor"]["end"][0], 6);
        Assert.Equal(1.524, (double)models[0]["anchor"]["centerY"], 6); // half way up the 3.048 m wall
        // Two triangles × 3 corners × 3 coordinates = 18 numbers, so the mesh comes back as
        // unindexed positions.
        Assert.Equal(18, models[0]["positions"].AsArray().Count);
        // The window's size is read from its WINDOW_* type parameters, in metres.
        Assert.Equal(1.0, (double)models[1]["opening"]["width"], 5);
        // 3.28084 ft × 0.3048 ≈ 1.0 m and 3.937008 ft × 0.3048 ≈ 1.2 m, matching the tolerance of
        // 5 decimals.
        Assert.Equal(1.2, (double)models[1]["opening"]["height"], 5);
        Assert.Equal("10", (string)models[1]["host"]);
    }

    [Fact]
    public async Task LookupPipeFindsByNameAndFamilyInCamelCase()
    {
        var model = Path.Combine(folder, "model.json");
        File.WriteAllText(model, SelectionModel);
        Start(model);
        using var lookup = new DraftSelection(true);

        // "wall a" finds "Wall A", so name lookup ignores case.
        var byName = await Ask("GarneviaDraftLookup", """{"kind":"name","value":"wall a"}""");
        Assert.Equal("10", (string)Assert.Single(byName["models"].AsArray())["id"]);
        // An unknown family gives an "error" member in the reply rather than throwing.
        var missing = await Ask("GarneviaDraftLookup", """{"kind":"family","value":"No such family"}""");
        Assert.NotNull((string)missing["error"]);
    }
}
