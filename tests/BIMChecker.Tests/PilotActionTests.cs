/*
 * Drives the pilot host over its request pipe against one shared model. pilot.Data returns a
 * reply's data, while pilot.Send and pilot.SendLine return the whole reply, whose ok and error
 * fields Error reads. The helpers turn category-and-name or room-number lookups into unique ids,
 * which the tests pass on to reads, writes and law results. Tests in the "Pilot host" collection
 * share one host and its open documents. For that reason the document test closes what it opened,
 * and the write test undoes its commit.
 */
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Measures;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BIMChecker.Tests;

/// <summary>002's actions through the pipe on pilot-model.json: two rooms on level 1 split by a wall with a door, a window, a room on level 2.</summary>
[Collection("Pilot host")]
public class PilotActionTests(PilotHost pilot)
{
    /// <summary>
    /// Takes the first element in the category whose name matches; First throws if none does, so
    /// the test fails at the lookup.
    /// </summary>
    async Task<string> Uid(string category, string name) =>
        (string)(await pilot.Data("list_elements", new { category })).SelectToken("elements").First(e => (string)e["name"] == name)["unique_id"];
    /// <summary>
    /// The same lookup for rooms, matched on room number rather than name.
    /// </summary>
    async Task<string> RoomUid(string number) =>
        (string)(await pilot.Data("list_rooms"))["rooms"].First(r => (string)r["number"] == number)["unique_id"];
    /// <summary>
    /// Reads the wall's Comments parameter as text, which is the value the write test sets and then
    /// undoes.
    /// </summary>
    async Task<string> Comments(string wall) =>
        (string)(await pilot.Data("get_element", new { unique_id = wall }))["parameters"].First(p => (string)p["name"] == "Comments")["value"];
    /// <summary>
    /// Asserts that the reply failed and returns its message, so tests can pin the host's exact
    /// error text.
    /// </summary>
    static string Error(JObject reply) { Assert.False((bool)reply["ok"]); return (string)reply["error"]; }

    [Fact]
    public async Task Documents_OpenReadOnlyRefusesWritesAndCloseReturnsToTheKeeper()
    {
        // The active document's id is kept so the others can be closed around it. It also shows
        // that an id goes stale once another document becomes active.
        var main = (string)(await pilot.Data("status"))["active"]["doc_id"];
        var readOnly = await pilot.Data("open_document", new { path = pilot.ReadOnlyPath });
        Assert.True((bool)readOnly["read_only"]);
        // The read-only document is now active, so the write is refused on the document's state,
        // not on the bogus unique id.
        Assert.Equal("Document is not available for a new transaction", Error(await pilot.Send("set_parameter", new { unique_id = "x" })));
        Assert.Equal("Read-only/cloud save is not supported", Error(await pilot.Send("save_document")));
        // The old id is refused rather than read from a document that is no longer active.
        Assert.Equal("Active document changed. Call status and use its doc_id.", Error(await pilot.Send("list_rooms", new { doc_id = main })));
        var created = await pilot.Data("create_document", new { path = Path.Combine(pilot.Folder, "new-" + Guid.NewGuid().ToString("N")[..6] + ".rvt") });
        Assert.True(File.Exists((string)created["path"]));
        // Closes both opened documents while keeping the main one; the reply lists what closed and
        // what remains.
        var closed = await pilot.Data("close_documents", new { keep_doc_id = main, doc_ids = new[] { (string)readOnly["doc_id"], (string)created["doc_id"] } });
        Assert.Equal(2, closed["closed"].Count());
        Assert.Equal(main, (string)closed["active"]["doc_id"]);
        Assert.Single(closed["documents"]);
        Assert.Equal("Unsupported action: nonsense", Error(await pilot.Send("nonsense")));
        // The stand-in host has no main window, so the restart stops at the close request.
        var restart = await pilot.Data("prepare_restart");
        Assert.Equal("Normal window close could not be requested", Error(await pilot.Send("close_for_restart", new { token = (string)restart["token"] })));
    }

    [Fact]
    public async Task Reading_RoomsOpeningsTypesAndViews()
    {
        var room = await pilot.Data("get_room", new { unique_id = await RoomUid("101") });
        Assert.Equal("Office", (string)room["name"]);
        // Connected rooms are the ones reached through the door; the store is both connected and
        // adjacent.
        Assert.Equal(new[] { "102 Store" }, room["connected_rooms"].Values<string>());
        Assert.Contains("102 Store", room["adjacent_rooms"].Values<string>());
        // This is compared exactly, so the reply already carries the area rounded to three
        // decimals.
        Assert.Equal(35.326, (double)room["area_m2"]);
        var summary = await pilot.Data("summarize_model", new { phase = "Working Drawings" });
        // Window sizes come from the window parameters of the type.
        Assert.Equal(1.219, (double)summary["window_types"][0]["width_m"]);
        Assert.Equal(1.524, (double)summary["window_types"][0]["height_m"]);
        // The width comes from the type's parameter, not the type name: 0.914 m rather than the
        // 900 in the name.
        Assert.Equal(0.914, (double)summary["door_types"].First(t => (string)t["type"] == "Single-Flush : 900 x 2100")["width_m"]);
        Assert.Equal(3, (int)summary["rooms"]["count"]);
        var threeD = await pilot.Data("list_views", new { type = "ThreeD" });
        Assert.Equal("{3D}", (string)threeD["views"].Single()["name"]);
        // The stand-in draws no images: framing a 3-D view works, the export writes nothing.
        Assert.Equal("Revit wrote no image for this view", Error(await pilot.Send("capture_view", new { view_id = 14, unique_ids = new[] { await RoomUid("101") } })));
        var wall = await pilot.Data("get_element", new { unique_id = await Uid("OST_Walls", "Generic - 150") });
        Assert.Equal("1 hr", (string)wall["parameters"].First(p => (string)p["name"] == "Fire Rating")["value"]);
        // The one hosted element is the door set in this wall.
        Assert.Single(wall["location"]["hosted"]);
        Assert.Equal("Highlighted walls overlap", (string)(await pilot.Data("diagnose_model"))["warnings"][0]["description"]);
    }

    [Fact]
    public async Task Writing_DryRunLeavesTheModelAndACommitIsRecordedAndUndone()
    {
        var wall = await Uid("OST_Walls", "Generic - 150");
        // expected_value guards the write: it goes ahead only while Comments still reads south, as
        // the last assertion shows.
        var args = new JObject { ["unique_id"] = wall, ["parameter"] = "Comments", ["expected_value"] = "south", ["value_text"] = "north" };
        // No dry_run flag is sent and nothing is committed, so a write is a dry run unless dry_run
        // is false.
        var dry = await pilot.Data("set_parameter", args);
        Assert.False((bool)dry["changes_committed"]);
        Assert.Equal("north", (string)dry["changes"][0]["to"]);
        Assert.Equal("south", await Comments(wall));
        // The same arguments are now committed. The dry run left Comments at south, so the guard
        // still passes.
        args["dry_run"] = false;
        var done = await pilot.Data("set_parameter", args);
        Assert.Equal("Garnevia Pilot: set_parameter", (string)done["undo_label"]);
        Assert.Equal("north", await Comments(wall));
        // The commit's undo label is what change_history offers as the next undo.
        Assert.Equal("Garnevia Pilot: set_parameter", (string)(await pilot.Data("change_history"))["undoable"]);
        Assert.True((bool)(await pilot.Data("undo_last_change"))["undo_requested"]);
        // Revit runs the undo after the request returns.
        for (var i = 0; i < 50 && (string)(await pilot.Data("change_history"))["changes"].Last()["state"] != "undone"; i++) await Task.Delay(50);
        Assert.Equal("undone", (string)(await pilot.Data("change_history"))["changes"].Last()["state"]);
        Assert.Equal("south", await Comments(wall));
        // The copy keeps dry_run false; with Comments back at south, expecting north is refused.
        Assert.StartsWith("Parameter changed or expected_value missing", Error(await pilot.Send("set_parameter", new JObject(args) { ["expected_value"] = "north" })));
    }

    [Fact]
    public async Task Batch_StepUsesAnEarlierStepsResult()
    {
        // Taken before the batch, to compare the view total afterwards.
        var before = (int)(await pilot.Data("list_views"))["total"];
        // The second step names the first by its id: $lv.changes[0].id stands for the level the
        // first step reports creating.
        var batch = await pilot.Data("run_batch", new
        {
            steps = new object[]
            {
                new { id = "lv", action = "create_levels", args = new { levels = new[] { new { name = "Roof", elevation_m = 9 } }, with_floor_plan = false } },
                new { action = "create_view", args = new { kind = "floor_plan", level_id = "$lv.changes[0].id", name = "Roof plan" } },
            }
        });
        Assert.Equal("Roof", (string)batch["steps"][1]["changes"][0]["level"]);
        // The batch carried no dry_run false and the view total is as before, so neither step's
        // result stays in the model.
        Assert.Equal(before, (int)(await pilot.Data("list_views"))["total"]);
        // A reference to an id that no earlier step carries is refused.
        Assert.Contains("names no earlier step", Error(await pilot.Send("run_batch", new { steps = new[] { new { action = "create_view", args = new { kind = "floor_plan", level_id = "$lv.changes[0].id" } } } })));
    }

    [Fact]
    public async Task Requests_ResentIdGetsTheSameAnswerAndShortIdsAreRefused()
    {
        // The id is "rooms-" plus 32 hex digits, 38 characters, inside the 8-100 range the host
        // enforces.
        var line = new JObject { ["request_id"] = "rooms-" + Guid.NewGuid().ToString("N"), ["action"] = "list_rooms", ["args"] = new JObject { ["doc_id"] = (string)(await pilot.Data("status"))["active"]["doc_id"] } };
        var first = await pilot.SendLine(line.ToString(Newtonsoft.Json.Formatting.None));
        Assert.True((bool)first["ok"]);
        // Resending the identical line returns a reply identical to the first.
        Assert.True(JToken.DeepEquals(first, await pilot.SendLine(line.ToString(Newtonsoft.Json.Formatting.None))));
        line["args"]["limit"] = 1;
        // The same id with changed arguments is refused rather than answered from the earlier
        // reply.
        Assert.Equal("request_id reused with different payload", Error(await pilot.SendLine(line.ToString(Newtonsoft.Json.Formatting.None))));
        // "short" has 5 characters, below the 8-character minimum.
        Assert.Equal("request_id required (8-100 characters)", Error(await pilot.SendLine("{\"request_id\":\"short\",\"action\":\"status\",\"args\":{}}")));
    }

    [Fact]
    public async Task WarningPolicy_AppliesToWritesAndItsFixturePasses()
    {
        // The level's free region overlaps the room on level 2, so a room there shares its region.
        var args = new { level_id = 11, rooms = new[] { new { point = new[] { 6.7, 3.05 }, phase = "Working Drawings" } } };
        // Sent without a warning policy, the warning is confirmed and the room is added.
        var confirm = await pilot.Send("add_room", args);
        Assert.True((bool)confirm["ok"], (string)confirm["error"]);
        Assert.Equal("Multiple Rooms are in the same enclosed region", (string)confirm["data"]["warnings"][0]);
        Assert.Equal("confirm", (string)confirm["warning_decisions"][0]["action"]);
        Assert.False((bool)confirm["warning_decisions"][0]["manual_confirmation_required"]);
        // The same request with cancel mode makes the warning roll the transaction back.
        var cancel = await pilot.Send("add_room", new JObject(JObject.FromObject(args)) { ["warning_policy"] = new JObject { ["mode"] = "cancel" } });
        Assert.Equal("Revit rolled the change back", Error(cancel));
        // Saves the document before the warning-policy fixture runs.
        await pilot.Data("save_document");
        var cases = (await pilot.Data("test_warning_policy"))["cases"];
        // Of the fixture's three cases, the middle one is rolled back and the other two commit.
        Assert.Equal(new[] { "Committed", "RolledBack", "Committed" }, cases.Select(c => (string)c["transaction_status"]));
        Assert.True((bool)cases[2]["outside_room_unplaced"]);
    }

    [Fact]
    public async Task LawResults_ReadsTheCoreRunArchive()
    {
        // Real unique ids from the host let law_results match archived rows to model elements.
        string office = await RoomUid("101"), store = await RoomUid("102");
        ElementKey Key(string uid, long id) => new() { DocumentId = "doc", UniqueId = uid, ElementId = id, HostElementId = id };
        var package = SyntheticSmokePackage.Create();
        var model = new ExtractModel();
        model.Project.DocumentId = "doc";
        // The model path is the host's, and the reply reports the run as belonging to the active
        // document.
        model.Project.Path = pilot.ModelPath;
        model.Rooms.Add(new RoomInfo { Key = Key(office, 50), Category = "Rooms", Name = "Office", Area = 12 });
        model.Rooms.Add(new RoomInfo { Key = Key(store, 51), Category = "Rooms", Name = "Store", Area = 8 });
        // 12 m² passes and 8 m² fails, the same split as the core smoke run.
        var run = CheckEngine.Run(package, model, new ProjectContext(), new BuiltInMeasureResolver());
        // Written under the root folder's runs folder, which law_results reads.
        new RunArchive { Run = run, Snapshot = model, Package = package }.Save(Path.Combine(RulePackageLocator.RootFolder, "runs"));
        var fails = await pilot.Data("law_results", new { unique_id = store });
        Assert.Equal("verified by BIMChecker", (string)fails["integrity"]);
        Assert.True((bool)fails["run"]["is_active_document"]);
        var row = fails["rows"].Single();
        Assert.Equal(store, (string)row["unique_id"]);
        Assert.Equal("Fail", (string)row["status"]);
        // max_value is the store's 8 m² area.
        Assert.Equal(8, (double)row["max_value"]);
        Assert.Equal(1, (int)fails["by_rule"].Single()["rules_run_copies"]);
        // show = passes returns the office's passing row instead.
        Assert.Equal("Pass", (string)(await pilot.Data("law_results", new { show = "passes", unique_id = office }))["rows"].Single()["status"]);
        // NoData rows hold no measurement at all; their page still answers.
        var missing = (await pilot.Data("law_results", new { show = "missing" }))["rows"];
        // This model has no doors, so the door rule yields only NoData rows, each with a null
        // source.
        Assert.Contains(missing, r => (string)r["rule"] == "TEST-DOOR-NOMINAL 1" && (string)r["status"] == "NoData" && r["source"].Type == JTokenType.Null);
    }
}
